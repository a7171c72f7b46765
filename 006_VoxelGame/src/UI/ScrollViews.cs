using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace VoxelGame.UI
{
    /// <summary>
    /// Shared scroll-view construction for modal lists: a clipped viewport with a <see cref="ScrollRect"/>, and a
    /// vertical scrollbar placed in its own strip to the right of the viewport, outside the mask.
    /// </summary>
    internal static class ScrollViews
    {
        /// <summary>Breadth of the vertical scrollbar.</summary>
        public const float BarWidth = 8f;

        /// <summary>Gap between the mask and the scrollbar.</summary>
        public const float BarGap = 4f;

        /// <summary>Builds a borderless vertical scroll surface. Callers add the content and, if wanted, a bar.</summary>
        /// <param name="rowStep">Vertical distance between list rows, divided by the input module's scroll delta per
        /// tick so the wheel moves a whole row per notch.</param>
        public static ScrollRect CreateView(Transform parent, string name, float rowStep)
        {
            // The clear Image gives the view a raycast target, so wheel and drag input over empty
            // parts of the list still reach the ScrollRect. RectMask2D clips the content to the
            // view.
            RectTransform view = new GameObject(name, typeof(RectTransform), typeof(RectMask2D), typeof(Image), typeof(ScrollRect)).GetComponent<RectTransform>();
            view.SetParent(parent, false);
            view.GetComponent<Image>().color = Color.clear;

            ScrollRect scroll = view.GetComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped with no inertia makes the content stop exactly at either end, so wheel steps
            // stay aligned to rows.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.viewport = view;

            // Convert the wheel's UI ticks to content pixels so the wheel moves one row a notch, whatever
            // the row height. The conversion uses the active Input System module's scrollDeltaPerTick,
            // falling back to 6 when there is none.
            BaseInputModule activeModule = EventSystem.current != null ? EventSystem.current.currentInputModule : null;
            InputSystemUIInputModule input = activeModule as InputSystemUIInputModule;
            // A missing module or a non-positive delta falls back to 6, which also keeps the
            // division below from dividing by zero.
            float deltaPerTick = input != null && input.scrollDeltaPerTick > 0f ? input.scrollDeltaPerTick : 6f;
            // For example, a 72-pixel row step with 6 per tick gives a sensitivity of 12, and one
            // notch then moves 6 × 12 = 72 pixels.
            scroll.scrollSensitivity = rowStep / deltaPerTick;
            return scroll;
        }

        /// <summary>Adds a scrollbar in its own strip to the right of the view, and registers it with the scroll
        /// rect's <see cref="ScrollRect.verticalScrollbar"/> slot so its value tracks the content. Hidden while the
        /// content already fits.</summary>
        public static Scrollbar AddScrollbar(ScrollRect scroll)
        {
            RectTransform view = (RectTransform)scroll.transform;
            Scrollbar bar = new GameObject(view.name + " Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar)).GetComponent<Scrollbar>();
            RectTransform rect = (RectTransform)bar.transform;
            // The bar is a sibling of the view rather than a child, so the view's mask never clips
            // it.
            rect.SetParent(view.parent, false);
            rect.anchorMin = view.anchorMin;
            rect.anchorMax = view.anchorMax;
            // With pivot x at 0, anchoredPosition.x is the bar's left edge. Copying the anchors
            // keeps both rects in the same coordinate frame.
            rect.pivot = new Vector2(0f, view.pivot.y);
            rect.sizeDelta = new Vector2(BarWidth, view.sizeDelta.y);
            // This treats sizeDelta as the view's width, which holds only while the view's
            // anchorMin equals its anchorMax. For example, x 100, pivot 0.5 and width 400 put the
            // right edge at 300 and the bar at 304.
            rect.anchoredPosition = new Vector2(
                view.anchoredPosition.x + ((1f - view.pivot.x) * view.sizeDelta.x) + BarGap,
                view.anchoredPosition.y);
            bar.GetComponent<Image>().color = UiPalette.ListWell;

            RectTransform slidingArea = new GameObject("Sliding Area", typeof(RectTransform)).GetComponent<RectTransform>();
            slidingArea.SetParent(rect, false);
            slidingArea.anchorMin = Vector2.zero;
            slidingArea.anchorMax = Vector2.one;
            slidingArea.offsetMin = new Vector2(1f, 1f);
            slidingArea.offsetMax = new Vector2(-1f, -1f);

            RectTransform handle = new GameObject("Handle", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            handle.SetParent(slidingArea, false);
            handle.anchorMin = Vector2.zero;
            handle.anchorMax = Vector2.one;
            handle.offsetMin = handle.offsetMax = Vector2.zero;
            Image thumb = handle.GetComponent<Image>();
            thumb.color = Color.white;
            bar.handleRect = handle;
            bar.targetGraphic = thumb;
            bar.direction = Scrollbar.Direction.BottomToTop;
            ColorBlock colors = bar.colors;
            colors.normalColor = UiPalette.SteelGray;
            colors.highlightedColor = UiPalette.BoneWhite;
            colors.pressedColor = UiPalette.CopperOrange;
            colors.selectedColor = UiPalette.SteelGray;
            colors.disabledColor = UiPalette.SteelGray;
            bar.colors = colors;
            // The bar never takes keyboard or gamepad focus, so directional input moves between
            // list items and never lands on the bar.
            bar.navigation = new Navigation { mode = Navigation.Mode.None };
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return bar;
        }
    }
}
