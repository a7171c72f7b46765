using UnityEngine;
using UnityEngine.UI;

namespace VoxelGame.UI
{
    /// <summary>
    /// A gamepad cursor drawn as a thick frame around the focused slot, since the basic one-pixel
    /// outline is invisible at the panel's scale. The panel's buttons stay the single authority for
    /// what is focused and what activation does; this only shows where that is, and turns the stick
    /// into discrete steps.
    /// </summary>
    internal sealed class GamepadSlotCursor
    {
        /// <summary>
        /// An axis counts only past half deflection, and a diagonal gives a step on both axes.
        /// </summary>
        private const float StickThreshold = 0.5f;
        private const float Thickness = 4f;

        private readonly RectTransform _frame;
        private Vector2Int _heldDirection;
        private float _nextRepeat;

        public GamepadSlotCursor(RectTransform frame, RectTransform panel)
        {
            // Unity's == treats a destroyed frame as missing. If the panel is null as well, the
            // frame stays null and every method here does nothing.
            _frame = frame != null ? frame : CreateFrame(panel);
            if (_frame != null)
            {
                _frame.gameObject.SetActive(false);
            }
        }

        /// <summary>Whether the frame is showing; the panel turns its own outline off while it is.</summary>
        public bool IsShown { get; private set; }

        public void Show()
        {
            // Show does nothing when already shown, while Hide always applies.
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

        /// <summary>Forget a held stick, so the first movement back is a press rather than a repeat.</summary>
        public void ResetRepeat()
        {
            _heldDirection = Vector2Int.zero;
        }

        /// <summary>Move the frame around the slot: same size, a little proud of it.</summary>
        public void FrameSlot(RectTransform slot)
        {
            if (_frame == null || slot == null)
            {
                return;
            }

            // Placed in world space at the slot's centre, so the slot's pivot and parent do not
            // matter.
            _frame.position = slot.TransformPoint(slot.rect.center);
            // Four units on each side. For example, a 64×64 slot gets a 72×72 frame.
            _frame.sizeDelta = slot.rect.size + Vector2.one * (2f * Thickness);
            // Last sibling, so it draws over the slots.
            _frame.SetAsLastSibling();
        }

        /// <summary>
        /// One discrete step for the stick: a step when it first passes the threshold, then another
        /// each repeat interval while it stays passed.
        /// </summary>
        public Vector2Int Step(Vector2 stick, float now, float repeatDelay, float repeatInterval)
        {
            Vector2Int direction = new Vector2Int(
                stick.x > StickThreshold ? 1 : stick.x < -StickThreshold ? -1 : 0,
                stick.y > StickThreshold ? 1 : stick.y < -StickThreshold ? -1 : 0);

            // Any change in direction, including a release back to zero, restarts the delay and
            // returns the new direction, which is zero on release. For example, with delay 0.4 and
            // interval 0.1, a held stick steps at 0, 0.4, 0.5, 0.6 and so on.
            if (direction != _heldDirection)
            {
                _heldDirection = direction;
                _nextRepeat = now + repeatDelay;
                return direction;
            }

            if (direction != Vector2Int.zero && now >= _nextRepeat)
            {
                _nextRepeat = now + repeatInterval;
                return direction;
            }

            return Vector2Int.zero;
        }

        // The frame: four electric-cyan edges around an empty centre so the slot shows through.
        private static RectTransform CreateFrame(RectTransform panel)
        {
            if (panel == null)
            {
                return null;
            }

            var framePanel = new GameObject("Gamepad Cursor", typeof(RectTransform));
            var frame = (RectTransform)framePanel.transform;
            frame.SetParent(panel, false);

            // Each edge's pivot is on its outer side, so it lies inside the frame's rect. With the
            // frame 2 × Thickness larger than the slot, the hole is exactly the slot's size.
            AddEdge(frame, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, Thickness));
            AddEdge(frame, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, Thickness));
            AddEdge(frame, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(Thickness, 0f));
            AddEdge(frame, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(Thickness, 0f));
            return frame;
        }

        private static void AddEdge(RectTransform frame, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size)
        {
            var edgePanel = new GameObject("Edge", typeof(RectTransform), typeof(Image));
            var edge = (RectTransform)edgePanel.transform;
            edge.SetParent(frame, false);
            edge.anchorMin = anchorMin;
            edge.anchorMax = anchorMax;
            edge.pivot = pivot;
            edge.sizeDelta = size;
            edge.anchoredPosition = Vector2.zero;

            var image = edgePanel.GetComponent<Image>();
            image.color = UiPalette.ElectricCyan;
            image.raycastTarget = false;
        }
    }
}
