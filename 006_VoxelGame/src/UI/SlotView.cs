/*
 * Draws one hotbar or inventory slot from an ItemStack and a SlotLook. The icon, swatch, count and
 * selection frame come from serialized fields or from Configure, and Show passes them to
 * SlotDisplay.Show. Show then draws the wear bar from look.DurabilityLeft. The bar is created
 * lazily the first time a value of zero or more arrives, and after that it is only shown or
 * hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.Localization;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>En hotbar- eller inventariruta.
    /// Visar item-ikonen (RawImage) eller swatchen (Image) — en slot har ett av dem —
    /// samt antal, markering och en mätare för slitage.</summary>
    public abstract class SlotView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Shows the block's 3D icon.")]
        private RawImage _icon;

        [SerializeField]
        [Tooltip("Shown instead of the icon when there is none.")]
        private Image _swatch;

        [SerializeField]
        private Text _count;

        [SerializeField]
        [Tooltip("Enabled while this slot is the selected hotbar slot.")]
        private Graphic _selectionFrame;

        /// <summary>Rutans ikonbild.</summary>
        public RawImage Icon => _icon;

        /// <param name="icon">Blockets 3d-ikon i rutan; saknas den visas swatchen.</param>
        public void Configure(Image swatch, Text count, Graphic selectionFrame, RawImage icon = null)
        {
            // These assignments replace any references set in the inspector. Because icon defaults
            // to null, a slot configured without one falls back to the swatch.
            _swatch = swatch;
            _count = count;
            _selectionFrame = selectionFrame;
            _icon = icon;
        }

        // -1 = ingen mätare; sätts av Show.
        public float ShownDurability { get; private set; } = -1f;

        public void Show(ItemStack stack, SlotLook look, bool selected = false)
        {
            SlotDisplay.Show(_icon, _swatch, _count, _selectionFrame, stack, look, selected);
            // Any negative value hides the bar, so a look with no meter also removes a bar left
            // over from an earlier stack.
            ShowWear(look.DurabilityLeft);
        }

        /// <summary>Mätare nere vid slottens botten när stacken är sliten.</summary>
        private void ShowWear(float left)
        {
            // Stores the value exactly as given, including -1, so callers can read what the slot
            // currently shows.
            ShownDurability = left;
            if (left < 0f)
            {
                if (_wearBar != null)
                {
                    _wearBar.gameObject.SetActive(false);
                }
                return;
            }
            if (_wearBar == null)
            {
                // Slots that never show a worn stack never create the extra objects.
                BuildWearBar();
            }
            _wearBar.gameObject.SetActive(true);
            // Called on every Show so the bar stays above any children added later.
            _wearBar.SetAsLastSibling(); // allra överst, över rutans övriga barn
            // The fill's width follows the remaining durability: 0.3 covers 30% of the bar and is
            // coloured Warning, while 0.6 is cyan.
            _wearFill.anchorMax = new Vector2(left, 1f);
            _wearFillImage.color = SlotDisplay.WearColor(left);
        }

        private void BuildWearBar()
        {
            // The bar spans 12% to 88% of the slot's width, is 5 pixels tall and sits 6 pixels
            // above the bottom edge.
            _wearBar = CreateBarPart("Wear Bar", transform, UiPalette.Graphite, out _);
            _wearBar.anchorMin = new Vector2(0.12f, 0f);
            _wearBar.anchorMax = new Vector2(0.88f, 0f);
            _wearBar.pivot = new Vector2(0.5f, 0f);
            _wearBar.sizeDelta = new Vector2(0f, WearBarHeight);
            _wearBar.anchoredPosition = new Vector2(0f, 6f);

            _wearFill = CreateBarPart("Fill", _wearBar, UiPalette.ElectricCyan, out _wearFillImage);
            _wearFill.anchorMin = Vector2.zero;
            _wearFill.anchorMax = Vector2.one;
            // The 1-pixel inset leaves a graphite border around the fill.
            _wearFill.offsetMin = new Vector2(1f, 1f);
            _wearFill.offsetMax = new Vector2(-1f, -1f);
        }

        private static RectTransform CreateBarPart(string name, Transform parent, Color color, out Image image)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return rect;
        }

        private const float WearBarHeight = 5f;

        private RectTransform _wearBar;
        private RectTransform _wearFill;
        private Image _wearFillImage;
    }
}
