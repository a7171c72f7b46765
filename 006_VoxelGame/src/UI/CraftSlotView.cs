using Object = UnityEngine.Object;
using System;
using VoxelGame.Core.Items;
using VoxelGame.Looks;
using VoxelGame.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VoxelGame.UI
{
    /// <summary>
    /// An item square that reports clicks and hovers to whoever bound it, and can be dimmed when
    /// not usable. It's an inventory slot with a click hook and a "usable" dim, nothing more.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CraftSlotView : SlotView,
        IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// These stay null until Bind, so an unbound square ignores pointer events.
        /// </summary>
        Action<PointerEventData.InputButton, bool> _clicked;
        Action<bool> _hovered;
        CanvasGroup _group;

        /// <summary>Who wants to know when this square is clicked or hovered; wired once, when
        /// the square is built.</summary>
        public void Bind(Action<PointerEventData.InputButton, bool> clicked, Action<bool> hovered)
        {
            // Bind replaces earlier callbacks instead of adding to them.
            _clicked = clicked;
            _hovered = hovered;
        }

        /// <summary>Whether this square shows as usable (full brightness) rather than dimmed.</summary>
        public bool IsUsable { get; private set; } = true;

        public void SetUsable(bool usable)
        {
            IsUsable = usable;
            // _group is set only by Create. On a square made otherwise, IsUsable changes but
            // nothing dims.
            if (_group != null) _group.alpha = usable ? 1f : 0.35f;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Releasing a drag over the square is not a click. Shift is read when the click
            // arrives.
            if (!eventData.dragging && _clicked != null)
                _clicked(eventData.button, InventoryWindow.IsShiftHeld());
        }

        public void OnPointerEnter(PointerEventData eventData) { if (_hovered != null) _hovered(true); }
        public void OnPointerExit(PointerEventData eventData) { if (_hovered != null) _hovered(false); }

        /// <summary>
        /// Builds one square under <paramref name="parent"/> and wires the look and count into
        /// it. `clickable` decides whether the square's plate takes raycasts.
        /// </summary>
        /// <remarks>
        /// The count reads over the bottom-right corner, like the HUD's hotbar count.
        /// </remarks>
        public static CraftSlotView Create(Transform parent, string name, float size, bool clickable = false)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = new Vector2(size, size);
            var plate = go.GetComponent<Image>();
            plate.color = UiPalette.Control;
            // The plate is the square's raycast target. Children built by CreateChild take none.
            plate.raycastTarget = clickable;
            var engraving = go.AddComponent<Outline>();
            engraving.effectColor = UiPalette.PanelStroke;
            engraving.effectDistance = new Vector2(1f, -1f);

            // At a 40 edge, the swatch is 24 and the icon about 33. The icon is created later, so
            // it draws over the swatch.
            var swatch = CreateChild<Image>(rect, "Swatch", size * 0.6f);
            var iconView = CreateChild<RawImage>(rect, "Icon", size * 0.82f);

            // The count is created after the icon, so it draws on top.
            var countText = GameFont.CreateText(rect, "Count", UiPalette.BoneWhite,
                Mathf.RoundToInt(size * 0.3f));
            countText.alignment = TextAnchor.LowerRight;
            countText.fontStyle = FontStyle.Bold;
            var countRect = countText.rectTransform;
            countRect.anchorMin = Vector2.zero;
            countRect.anchorMax = Vector2.one;
            countRect.offsetMin = new Vector2(2f, 1f);
            // This insets the count 2 left, 1 bottom, 4 right and 2 top, keeping it off the
            // outline.
            countRect.offsetMax = new Vector2(-4f, -2f);
            countText.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.8f);

            // The component is added last, once the graphics it is handed exist.
            var view = go.AddComponent<CraftSlotView>();
            view.Configure(swatch, countText, null, iconView);
            view._group = go.GetComponent<CanvasGroup>();
            return view;
        }

        /// <summary>One square child graphic of the given edge that takes no raycasts.</summary>
        static T CreateChild<T>(RectTransform parent, string name, float size) where T : Graphic
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(T));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = new Vector2(size, size);
            var graphic = go.GetComponent<T>();
            graphic.raycastTarget = false;
            return graphic;
        }
    }
}
