using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Looks;
using VoxelGame.Player;
using VoxelGame.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VoxelGame.UI
{
    /// <summary>
    /// The crafting queue shown as a strip of result slots: one square per waiting order, each reading
    /// the order's amount over its result's 3D icon, with a thin progress bar along the first and a "+N"
    /// past the row. It draws on the crafting machine's queue model (<see cref="PlayerCrafting.Orders"/>)
    /// and builds its own slots as orders need them; <see cref="UiBuilder"/> creates and configures it.
    ///
    /// In the HUD the slots are display only; in the crafting panel a click on an order cancels crafts
    /// of it. Progress animates every frame on the model's <see cref="PlayerCrafting.CurrentProgress"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CraftQueueView : MonoBehaviour
    {
        [Header("Layout")][SerializeField][Tooltip("Edge of one order's slot in reference pixels.")][Min(16f)]
        private float _slotSize = 40f;
        [SerializeField][Min(0f)] private float _spacing = 6f;
        [SerializeField][Min(1f)] private int _columns = 4;
        [SerializeField][Min(1f)][Tooltip("Orders shown; more read as \"+N\".")] private int _maxShown = 4;
        /// <summary>How many crafts of an order one right click cancels.</summary>
        public const int RightClickCount = 5;
        private const float BarHeight = 5f;

        [SerializeField] private PlayerCrafting _crafting;
        [SerializeField][Tooltip("Source of the swatch colours.")] private BlockAppearance _blockAppearance;
        [SerializeField][Tooltip("Source of the 3D block icons.")] private BlockIcons _blockIcons;
        [SerializeField][Tooltip("Clicking an order cancels crafts of it (the crafting panel's queue). Off in the HUD.")]
        private bool _cancelOnClick;

        private readonly List<CraftSlotView> _slots = new List<CraftSlotView>();

        private RectTransform _bar;
        private RectTransform _barFill;
        private Text _more;
        private PlayerCrafting _subscribed;

        /// <summary>The order slots, for tests and layout.</summary>
        public IReadOnlyList<CraftSlotView> Slots => _slots;
        /// <summary>How many order slots currently show (the rest hide).</summary>
        public int ShownOrders { get; private set; }
        /// <summary>The order progress the bar shows (what <see cref="PlayerCrafting.CurrentProgress"/> was
        /// when it was last drawn).</summary>
        public float ShownProgress { get; private set; }

        /// <summary>Wires the view after <see cref="UiBuilder"/> has built it: the crafting folk to draw,
        /// the result look sources, the slot geometry, and the click-to-cancel switch. Safe to call before
        /// <c>Awake</c>.</summary>
        public void Configure(PlayerCrafting crafting, BlockAppearance blockAppearance, BlockIcons blockIcons,
            float slotSize, int columns, int maxShown, bool cancelOnClick)
        {
            _crafting = crafting;
            _blockAppearance = blockAppearance;
            _blockIcons = blockIcons;
            _slotSize = slotSize;
            // Columns is an integer divisor in SlotPosition, so it may never reach 0.
            _columns = Mathf.Max(1, columns);
            _maxShown = Mathf.Max(1, maxShown);
            _cancelOnClick = cancelOnClick;
        }

        /// <summary>Cancels crafts of an order: left click 1, right click <see cref="RightClickCount"/>,
        /// shift-click the whole order.</summary>
        public void ClickOrder(int index, PointerEventData.InputButton button, bool shift)
        {
            // A square outlives the order it was drawn for, so the index is checked against the
            // queue as it stands now.
            if (!_cancelOnClick || _crafting == null || index < 0 || index >= _crafting.Orders.Count) return;
            // Shift wins over the button. Any button other than right cancels 1.
            int amount = shift ? _crafting.Orders[index].Count
                : button == PointerEventData.InputButton.Right ? RightClickCount : 1;
            _crafting.RequestCancel(index, amount);
        }

        /// <summary>
        /// OnEnable runs before Start, so a Configure call between them is picked up here.
        /// Subscribe does nothing if the model is unchanged, so the second call is harmless.
        /// </summary>
        private void Start()
        {
            Subscribe();
            Redraw();
        }

        private void OnEnable()
        {
            Subscribe();
            Redraw();
        }

        /// <summary>
        /// The hook is kept while disabled, so a hidden view keeps its slots current. It is only
        /// released here.
        /// </summary>
        private void OnDestroy()
        {
            if (_subscribed != null) _subscribed.Changed -= Redraw;
        }

        private void Subscribe()
        {
            if (_crafting == _subscribed) return;
            if (_subscribed != null) _subscribed.Changed -= Redraw;
            _subscribed = _crafting;
            if (_subscribed != null) _subscribed.Changed += Redraw;
        }

        private void Update()
        {
            // The model's progress beats at the craft cadence; the bar reads it every frame.
            ShownProgress = _crafting != null && ShownOrders > 0 ? _crafting.CurrentProgress : 0f;
            // anchorMax.x is the fill's share of the bar's width, so a progress of 0.25 fills the
            // left quarter. The value is taken as it comes, with no clamping.
            if (_barFill != null) _barFill.anchorMax = new Vector2(ShownProgress, 1f);
        }

        private void Redraw()
        {
            // With no model, the last drawing stays as it was.
            if (_crafting == null) return;
            var orders = _crafting.Orders;
            // For example, 7 orders with 4 shown draws 4 squares and "+3".
            ShownOrders = Mathf.Min(orders.Count, _maxShown);
            while (_slots.Count < ShownOrders) AddSlot();
            for (int i = 0; i < _slots.Count; i++)
            {
                bool visible = i < ShownOrders;
                _slots[i].gameObject.SetActive(visible);
                if (!visible) continue;
                // An unknown recipe falls back to an empty output, but the square still shows the
                // order's count.
                ItemStack output = _crafting.Recipes.TryGet(orders[i].Recipe, out Recipe recipe)
                    ? recipe.Output : ItemStack.Empty;
                // The amount shown is the order's craft count, not the recipe's output size.
                var shown = new ItemStack(output.Item, orders[i].Count, 0);
                _slots[i].Show(shown, SlotDisplay.LookOf(_crafting.Content, _blockAppearance, _blockIcons, shown, null), false);
            }

            // After this call, _bar and _more are never null.
            EnsureBarAndMore();
            _bar.gameObject.SetActive(ShownOrders > 0);
            if (ShownOrders > 0) PlaceUnder(_bar, _slots[0]);
            int extra = orders.Count - ShownOrders;
            _more.gameObject.SetActive(extra > 0);
            _more.text = "+" + extra;
            // Past the last visible slot: the slot position of the first hidden order.
            if (extra > 0) _more.rectTransform.anchoredPosition =
                SlotPosition(ShownOrders) + new Vector2(0f, -_slotSize * 0.5f);
        }

        private void AddSlot()
        {
            int index = _slots.Count;
            var slot = CraftSlotView.Create(transform, "Order " + (index + 1), _slotSize, _cancelOnClick);
            var rect = slot.transform as RectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = SlotPosition(index);
            // index is a local copy, so each square always cancels the order at its own position,
            // whatever order sits there at click time.
            if (_cancelOnClick) slot.Bind((button, shift) => ClickOrder(index, button, shift), null);
            _slots.Add(slot);
        }

        /// <summary>
        /// Rows step down by the bar height as well, so a bar under a slot clears the next row.
        /// With the defaults (40, 6, 4 columns), index 5 sits at (46, -51).
        /// </summary>
        private Vector2 SlotPosition(int index) => new Vector2(
            (index % _columns) * (_slotSize + _spacing),
            -(index / _columns) * (_slotSize + _spacing + BarHeight));

        /// <summary>The shared bar and "+N" label, built on first show.</summary>
        private void EnsureBarAndMore()
        {
            if (_bar != null) return;
            _bar = CreateImage("Progress", transform, UiPalette.Panel);
            _barFill = CreateImage("Fill", _bar, UiPalette.ElectricCyan);
            _barFill.anchorMin = Vector2.zero;
            _barFill.anchorMax = new Vector2(0f, 1f);
            // Zero offsets leave the fill's width set by anchorMax.x alone.
            _barFill.offsetMin = _barFill.offsetMax = Vector2.zero;
            _more = GameFont.CreateText(transform, "More", UiPalette.MutedText,
                Mathf.RoundToInt(_slotSize * 0.4f));
            _more.alignment = TextAnchor.MiddleLeft;
            _more.fontStyle = FontStyle.Bold;
            var rect = _more.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            // The left-middle pivot starts the label at the slot's left edge.
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(_slotSize * 1.5f, _slotSize);
        }

        /// <summary>Places the bar under the first slot: the squares read as one control, the bar under
        /// its first job.</summary>
        private void PlaceUnder(RectTransform bar, CraftSlotView slot)
        {
            var rect = slot.transform as RectTransform;
            bar.anchorMin = bar.anchorMax = new Vector2(0f, 1f);
            bar.pivot = new Vector2(0f, 1f);
            bar.sizeDelta = new Vector2(_slotSize, BarHeight);
            // A 1-pixel gap sits between the square and its bar.
            bar.anchoredPosition = rect.anchoredPosition + new Vector2(0f, -_slotSize - 1f);
        }

        private static RectTransform CreateImage(string name, Transform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.color = color;
            // Bar and fill take no raycasts, so they never catch clicks meant for the squares.
            image.raycastTarget = false;
            return go.transform as RectTransform;
        }
    }
}
