using UnityEngine;
using UnityEngine.UI;

namespace VoxelGame.UI
{
    /// <summary>
    ///     A stick-driven cursor over a grid of slots: turns the stick into repeating steps and draws a frame on the current slot.
    /// </summary>
    internal sealed class GamepadSlotCursor
    {
        private const float StickThreshold = 0.5f;
        private const float Thickness = 4f;

        private readonly RectTransform _frame;
        private Vector2Int _heldDirection;
        private float _nextRepeat;

        public GamepadSlotCursor(RectTransform frame, RectTransform panel)
        {
            // Without a given frame, the cursor builds its own under the panel. If both are null,
            // _frame stays null and every member skips drawing.
            _frame = frame != null ? frame : CreateFrame(panel);
            if (_frame != null)
            {
                _frame.gameObject.SetActive(false);
            }
        }

        public bool IsShown { get; private set; }

        public void Show()
        {
            if (IsShown)
            {
                return;
            }

            IsShown = true;
            if (_frame != null)
            {
                _frame.gameObject.SetActive(true);
            }
        }

        public void Hide()
        {
            IsShown = false;
            if (_frame != null)
            {
                _frame.gameObject.SetActive(false);
            }
        }

        public void ResetRepeat()
        {
            // With no held direction, the next push counts as new and steps at once.
            _heldDirection = Vector2Int.zero;
        }

        /// <summary>
        ///     Frames a slot with the edge thickness around it and keeps the frame on top.
        /// </summary>
        public void FrameSlot(RectTransform slot)
        {
            if (_frame == null || slot == null)
            {
                return;
            }

            _frame.position = slot.TransformPoint(slot.rect.center);
            // The edges lie inside the frame, so it grows by Thickness on each side. For example,
            // a 64×64 slot gives a 72×72 frame.
            _frame.sizeDelta = slot.rect.size + Vector2.one * (Thickness * 2);
            _frame.SetAsLastSibling();
        }

        /// <summary>
        ///     One step of the stick - a new direction steps at once, a held one again after the delay and then every interval.
        /// </summary>
        public Vector2Int Step(Vector2 stick, float now, float repeatDelay, float repeatInterval)
        {
            // Each axis past 0.5 becomes ±1, and diagonals step on both axes. For example, a stick
            // at (0.7, -0.3) gives (1, 0).
            Vector2Int direction = new(stick.x > StickThreshold ? 1 : stick.x < -StickThreshold ? -1 : 0,
                                       stick.y > StickThreshold ? 1 : stick.y < -StickThreshold ? -1 : 0);

            // Letting go is also a change: it returns zero and rearms the delay.
            if (direction != _heldDirection)
            {
                _heldDirection = direction;
                _nextRepeat = now + repeatDelay;
                return direction;
            }

            // For example, with a delay of 0.4 and an interval of 0.1, a push held from time 0
            // steps at 0, then at the first frame at or after 0.4, then every 0.1 after that.
            if (direction != Vector2Int.zero && now >= _nextRepeat)
            {
                _nextRepeat = now + repeatInterval;
                return direction;
            }

            return Vector2Int.zero;
        }

        /// <summary>
        ///     Builds a frame of four cyan edges under the panel. Null without a panel.
        /// </summary>
        internal static RectTransform CreateFrame(RectTransform panel)
        {
            if (panel == null)
            {
                return null;
            }

            GameObject obj = new("Gamepad Cursor", typeof(RectTransform));
            RectTransform frame = (RectTransform)obj.transform;
            frame.SetParent(panel, false);

            // Each edge stretches along one side, with its pivot on that side, so it lies inside
            // the frame's rect.
            AddEdge(frame, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, Thickness));
            AddEdge(frame, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, Thickness));
            AddEdge(frame, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(Thickness, 0f));
            AddEdge(frame, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(Thickness, 0f));

            return frame;
        }

        private static void AddEdge(RectTransform frame, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size)
        {
            GameObject obj = new("Edge", typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)obj.transform;
            rect.SetParent(frame, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.sizeDelta = size;
            rect.anchoredPosition = Vector2.zero;

            Image image = obj.GetComponent<Image>();
            image.color = UiPalette.ElectricCyan;
            image.raycastTarget = false;
        }
    }
}
