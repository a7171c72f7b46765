using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Looks;
using VoxelGame.World;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VoxelGame.UI
{
    /// <summary>
    /// The sandbox item picker: every item the content registers, searchable and
    /// split into tabs. Four rows are shown, the rest behind a scrollbar, so a
    /// long item list cannot make the window run off the screen.
    /// 
    /// It shares the inventory slots instead of owning look-alikes: the grid is
    /// built once from the item list and cycled when the filter changes, so a
    /// click can be answered from the view's `ItemId` without tracking buttons.
    /// </summary>
    internal sealed class SandboxPicker
    {
        private const float LabelHeight = 44f;

        private const float Gap = 8f;
        private const float TabsHeight = 34f;
        private const float SearchWidth = 230f;
        /// <summary>
        /// The grid is sized to all items, but the view shows at most this many rows.
        /// </summary>
        public const int MaxVisibleRows = 4;
        // A clear top, and bottom clearance for the hotbar.
        private const float TopMargin = 16f;
        private const float BottomClearance = 100f;
        private readonly RectTransform _panel;
        private readonly InventorySlotView _slotTemplate;
        private readonly RectTransform _likeGrid;
        /// <summary>
        /// One slot per registered item type, made once in Build and never destroyed.
        /// </summary>
        private readonly List<InventorySlotView> _allViews = new List<InventorySlotView>();
        /// <summary>
        /// The first slots of _allViews that are live under the current filter. The slot at index i
        /// shows _items[i].
        /// </summary>
        private readonly List<InventorySlotView> _views = new List<InventorySlotView>();
        private readonly List<ItemId> _items = new List<ItemId>();
        private readonly List<Image> _tabFrames = new List<Image>();
        private RectTransform _label;
        private RectTransform _tabs;
        private InputField _search;
        /// <summary>
        /// Starts at 1 so the row arithmetic cannot divide by zero.
        /// </summary>
        private int _columns = 1;
        private GameContent _content;
        private BlockAppearance _appearance;
        private BlockIcons _icons;
        private float _cellHeight;
        private RectTransform _view;
        private RectTransform _grid;
        private ScrollRect _scroll;
        private Scrollbar _bar;
        private float _rowStep;
        private float _rowGap;
        private float _viewHeight;
        /// <summary>
        /// The height added to the panel on showing and taken off again on hiding.
        /// </summary>
        private float _extra;
        /// <summary>
        /// The panel's place before showing, restored when it closes.
        /// </summary>
        private Vector2 _shownFrom;

        /// <summary>
        /// Wraps the panel the design already has for this location. `likeGrid`
        /// is the grid whose look it copies: its cell size, gap and corner,
        /// instead of carrying numbers of its own.
        /// </summary>
        public SandboxPicker(RectTransform panel, InventorySlotView slotTemplate, RectTransform likeGrid)
        {
            _panel = panel;
            _slotTemplate = slotTemplate;
            _likeGrid = likeGrid;
        }

        /// <summary>The filled slots, in item order.</summary>
        public IReadOnlyList<InventorySlotView> Views { get { return _views; } }

        /// <summary>Whether the window is up.</summary>
        public bool IsShown { get; private set; }

        /// <summary>The category being shown.</summary>
        public PickerCategory Tab { get; private set; }

        /// <summary>What has been typed, for the tests and the screen.</summary>
        public string SearchText { get { return _search != null ? _search.text : string.Empty; } }

        /// <summary>Whether a field has the keyboard, so a typed letter is not also a hotkey.</summary>
        public bool IsTyping { get { return _search != null && _search.isFocused; } }

        /// <summary>Shows one category.</summary>
        public void ShowTab(PickerCategory tab)
        {
            Tab = tab;
            // _tabFrames was filled in PickerCategories.Tabs order, so the same index names the
            // same tab.
            for (int index = 0; index < _tabFrames.Count; index++)
            {
                _tabFrames[index].color = PickerCategories.Tabs[index] == tab
                    ? UiPalette.CopperOrange : UiPalette.ButtonFrame;
            }
            ApplyFilter();
        }

        /// <summary>What the search field holds, set from a test without the keyboard.</summary>
        public void Search(string text)
        {
            if (_search == null)
            {
                return;
            }
            // Set without notify so onValueChanged does not run ApplyFilter as well as the call
            // below. Null counts as empty.
            _search.SetTextWithoutNotify(text ?? string.Empty);
            ApplyFilter();
        }

        // Re-deals the cycling window against the filter, so only the matching
        // items are shown, in order, and resets the scroll to the top each time.
        private void ApplyFilter()
        {
            // Nothing exists to filter before Build.
            if (_grid == null || _content == null)
            {
                return;
            }
            List<ItemId> shown =
                PickerCategories.Filter(_content, Tab, SearchText,
                    item => SlotDisplay.ItemName(_content, item));
            _items.Clear();
            _items.AddRange(shown);
            _views.Clear();
            // Slots are not tied to items. The first N are switched on, and Redraw gives each one
            // the item at its index.
            for (int index = 0; index < _allViews.Count; index++)
            {
                bool live = index < _items.Count;
                _allViews[index].gameObject.SetActive(live);
                if (live)
                {
                    _views.Add(_allViews[index]);
                }
            }
            // Rows round up, and an empty result still counts as one row. For example, 10 items in
            // 4 columns make 3 rows.
            int rows = Mathf.Max(1, (_items.Count + _columns - 1) / _columns);
            // With 64 cells and a 6 gap, 3 rows are 3 * 64 + 2 * 6 = 204 high.
            _grid.sizeDelta = new Vector2(_grid.sizeDelta.x, rows * _cellHeight + (rows - 1) * _rowGap);
            // Stopped before the reset, so scroll inertia does not carry the grid off the top
            // again.
            _scroll.StopMovement();
            _grid.anchoredPosition = new Vector2(_grid.anchoredPosition.x, 0f);
            // _appearance is only known after the first Redraw. Until then, filtering changes
            // which slots are live but draws nothing into them.
            if (_appearance != null)
            {
                Redraw(_content, _appearance, _icons);
            }
        }

        /// <summary>The block a filled slot shows, or none past the filter.</summary>
        public ItemId ItemAt(int index)
        {
            return index >= 0 && index < _items.Count ? _items[index] : ItemId.None;
        }

        /// <summary>Builds the grid if needed and opens or closes the window.</summary>
        public void SetShown(bool show, InventoryWindow window, int columns, int firstSlot, GameContent content)
        {
            // Asking for the state already in force returns early, so the panel never grows or
            // shrinks twice.
            if (show == IsShown || _panel == null)
            {
                return;
            }
            // The arguments are only used by this first build. Later calls reuse that grid and
            // ignore them.
            if (show && _grid == null)
            {
                Build(window, columns, firstSlot, content);
            }
            // Showing and hiding apply the same amount with opposite signs, so a show followed by
            // a hide leaves the size as it was.
            float delta = show ? _extra : -_extra;
            _panel.sizeDelta += new Vector2(0f, delta);
            if (show)
            {
                // Moved only as far as needed to fit between the top margin
                // and the hotbar, and put back where it was when closed.
                _shownFrom = _panel.anchoredPosition;
                RectTransform parent = _panel.parent as RectTransform;
                // Without a parent RectTransform, the fit is worked out against a height of 0.
                float parentHeight = parent != null ? parent.rect.height : 0f;
                float centre = InventoryActions.FitPanelCentre(_shownFrom.y, _panel.sizeDelta.y,
                    parentHeight, TopMargin, BottomClearance);
                _panel.anchoredPosition = new Vector2(_shownFrom.x, centre);
            }
            else
            {
                _panel.anchoredPosition = _shownFrom;
            }
            // Every other child anchored to the top rides the growth, so none of
            // them have to know it. Children anchored lower keep their place;
            // the picker's own objects are skipped by name.
            foreach (Transform child in _panel)
            {
                RectTransform rect = child as RectTransform;
                // Only children with both anchors at the top edge are moved. The picker's own
                // parts already sit where they belong.
                if (rect == null || rect == _view || rect == _label || rect == _tabs
                    || rect == (RectTransform)_search.transform || rect == (RectTransform)_bar.transform
                    || rect.anchorMin.y < 1f || rect.anchorMax.y < 1f)
                {
                    continue;
                }
                // On showing this is negative delta, so they move down by _extra. On hiding they
                // move back up.
                rect.anchoredPosition -= new Vector2(0f, delta);
            }
            _view.gameObject.SetActive(show);
            _label.gameObject.SetActive(show);
            _tabs.gameObject.SetActive(show);
            _search.gameObject.SetActive(show);
            if (!show && _search.isFocused)
            {
                _search.DeactivateInputField();
            }
            _bar.gameObject.SetActive(show);
            IsShown = show;
        }

        /// <summary>Fills the filled slots.</summary>
        public void Redraw(GameContent content, BlockAppearance appearance, BlockIcons icons)
        {
            _content = content;
            _appearance = appearance;
            _icons = icons;
            for (int index = 0; index < _views.Count; index++)
            {
                // Always one, whatever the item stacks to: the picker owns no
                // items, it only shows them.
                ItemStack sample = new ItemStack(ItemAt(index), 1);
                _views[index].Show(sample, SlotDisplay.LookOf(content, appearance, icons, sample, null), false);
            }
        }

        /// <summary>Scrolls just enough that a shown slot is on screen.</summary>
        public void Reveal(int index)
        {
            if (_scroll == null || index < 0 || index >= _views.Count)
            {
                return;
            }
            // Rows start at row * _rowStep below the grid's top. For example, with 4 columns, 64
            // cells and a 6 gap, index 9 is in row 2, from 140 down to 204.
            float top = index / _columns * _rowStep;
            float bottom = top + _rowStep - _rowGap;
            float offset = _grid.anchoredPosition.y;
            // The view moves only when the row lies above or below it, and then just far enough to
            // bring that edge in.
            if (top < offset)
            {
                offset = top;
            }
            else if (bottom > offset + _viewHeight)
            {
                offset = bottom - _viewHeight;
            }
            _scroll.StopMovement();
            _grid.anchoredPosition = new Vector2(_grid.anchoredPosition.x, offset);
        }

        /// <summary>Whether the scrollbar is showing, for the tests.</summary>
        public bool IsScrollbarShown
        {
            get { return _bar != null && _bar.gameObject.activeInHierarchy; }
        }

        /// <summary>Whether a shown slot is currently on screen, for the tests.</summary>
        public bool IsInSight(int index)
        {
            if (_grid == null || index < 0 || index >= _views.Count)
            {
                return false;
            }
            float top = index / _columns * _rowStep - _grid.anchoredPosition.y;
            // Half a unit of slack keeps float rounding from marking an exactly fitting row as out
            // of sight.
            return top >= -0.5f && top + _rowStep - _rowGap <= _viewHeight + 0.5f;
        }

        private void Build(InventoryWindow window, int columns, int firstSlot, GameContent content)
        {
            IReadOnlyList<ItemType> types = content.Items.Types;
            GridLayoutGroup like = _likeGrid != null ? _likeGrid.GetComponent<GridLayoutGroup>() : null;
            // Without a grid to copy, cells are 64 by 64 with a 6 gap.
            Vector2 cell = like != null ? like.cellSize : new Vector2(64f, 64f);
            Vector2 gap = like != null ? like.spacing : new Vector2(6f, 6f);
            columns = Mathf.Max(1, columns);
            // Sized for every item type, the largest any filter can show.
            int rows = Mathf.Max(1, (types.Count + columns - 1) / columns);
            int visible = Mathf.Min(rows, MaxVisibleRows);
            float width = columns * cell.x + (columns - 1) * gap.x;
            float height = rows * cell.y + (rows - 1) * gap.y;

            _columns = columns;
            _content = content;
            _cellHeight = cell.y;
            _rowStep = cell.y + gap.y;
            _rowGap = gap.y;
            // For example, 4 visible rows of 64 cells with a 6 gap give a view 274 high.
            _viewHeight = visible * cell.y + (visible - 1) * gap.y;
            // With a 274 high view, the panel grows by 102 + 274 + 10 = 386.
            _extra = 102f + _viewHeight + 10f;

            // The label is left only the width the search field and the gap do not take.
            _label = CreateLabel(width - SearchWidth - Gap);
            _label.anchoredPosition += new Vector2(-119f, 0f);
            CreateSearch(width);
            CreateTabs(width);
            _view = CreateView(width);

            _grid = new GameObject("Picker Grid", typeof(RectTransform), typeof(GridLayoutGroup))
                .GetComponent<RectTransform>();
            _grid.SetParent(_view, false);
            // Anchored and pivoted at the top, so the grid's anchoredPosition.y is how far it has
            // scrolled down, as ApplyFilter, Reveal and IsInSight read it.
            _grid.anchorMin = _grid.anchorMax = new Vector2(0.5f, 1f);
            _grid.pivot = new Vector2(0.5f, 1f);
            _grid.sizeDelta = new Vector2(width, height);
            _grid.anchoredPosition = Vector2.zero;
            _scroll.content = _grid;
            _bar = ScrollViews.AddScrollbar(_scroll);

            GridLayoutGroup layout = _grid.GetComponent<GridLayoutGroup>();
            layout.cellSize = cell;
            layout.spacing = gap;
            // A fixed column count keeps the layout in step with the row arithmetic in
            // ApplyFilter, Reveal and IsInSight.
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = columns;
            layout.childAlignment = like != null
                ? like.childAlignment : TextAnchor.UpperLeft;

            // Slot indices run on from firstSlot, one per item type.
            for (int index = 0; index < types.Count; index++)
            {
                InventorySlotView slot = Object.Instantiate(_slotTemplate, _grid, false);
                slot.name = "Picker " + types[index].Id;
                slot.gameObject.SetActive(true);
                // Beyond the hotbar and the backpack, where looking never spends
                // anything, so several windows of the same slots are harmless.
                slot.Bind(window, firstSlot + index);
                _allViews.Add(slot);
                _views.Add(slot);
                _items.Add(types[index].Id);
            }

            // Hidden here. SetShown, which called Build, turns them on straight after.
            _view.gameObject.SetActive(false);
            _label.gameObject.SetActive(false);
            _tabs.gameObject.SetActive(false);
            _search.gameObject.SetActive(false);
            _bar.gameObject.SetActive(false);
            // Filters to All. No Redraw happens yet, since _appearance is still unset.
            ShowTab(PickerCategory.All);
        }

        private void CreateSearch(float width)
        {
            // Hotkeys stand down while it is focused, so a letter typed here is
            // a letter and not also a hotkey.
            const string key = "inventory.picker_search";
            _search = WindowStyle.Field(_panel, "Picker Search", Texts.Get(key), 15);
            LocalizedLabel.Attach((Text)_search.placeholder, key, false);
            RectTransform rect = (RectTransform)_search.transform;
            PlaceAtTop(rect, new Vector2(SearchWidth, 36f), -32f,
                new Vector2(0.5f, 0.5f));
            // Moved right so the field's right edge meets the right edge of a width-wide row. For
            // example, width 454 moves it 112.
            rect.anchoredPosition += new Vector2((width - SearchWidth) / 2f, 0f);
            _search.characterLimit = 40;
            _search.onValueChanged.AddListener(_ => ApplyFilter());
        }

        // A row of small buttons, the chosen one copper.
        private void CreateTabs(float width)
        {
            _tabs = new GameObject("Picker Tabs", typeof(RectTransform)).GetComponent<RectTransform>();
            PlaceAtTop(_tabs, new Vector2(width, TabsHeight), -62f, new Vector2(0.5f, 1f));
            int tabs = PickerCategories.Tabs.Length;
            // Equal tabs with 6 between them fill the width. For example, 454 across 5 tabs gives
            // (454 - 24) / 5 = 86 each.
            float tabWidth = (width - (tabs - 1) * 6f) / tabs;
            for (int index = 0; index < tabs; index++)
            {
                // Declared inside the loop, so each button's click captures its own tab and not
                // the last one.
                PickerCategory tab = PickerCategories.Tabs[index];
                string key = PickerCategories.KeyOf(tab);
                Text label;
                Image frame;
                Button button = WindowStyle.SmallButton(_tabs, "Tab " + tab, Texts.Get(key), 15,
                    () => ShowTab(tab), out label, out frame, 4);
                LocalizedLabel.Attach(label, key, false);
                WindowStyle.TopLeft((RectTransform)button.transform, index * (tabWidth + 6f), 0f, tabWidth, TabsHeight);
                _tabFrames.Add(button.GetComponent<Image>());
            }
        }

        // The scroll view the shared builder assembles, one row step per
        // wheel click.
        private RectTransform CreateView(float width)
        {
            // Needs _rowStep and _viewHeight, which Build sets before calling this.
            _scroll = ScrollViews.CreateView(_panel, "Picker View", _rowStep);
            RectTransform view = (RectTransform)_scroll.transform;
            PlaceAtTop(view, new Vector2(width, _viewHeight), -104f, new Vector2(0.5f, 1f));
            return view;
        }

        private RectTransform CreateLabel(float width)
        {
            // The look of the panel's first label, or the game's defaults
            // where it has none.
            Text font = _panel.GetComponentInChildren<Text>(false);
            Text label = GameFont.CreateText(_panel, "Picker Label", font != null ? font.color : UiPalette.BoneWhite,
                font != null ? font.fontSize : 30);
            label.fontStyle = font != null ? font.fontStyle : FontStyle.Bold;
            label.alignment = TextAnchor.MiddleCenter;
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 16;
            // The largest size is the starting size, so best fit only ever shrinks the text.
            label.resizeTextMaxSize = label.fontSize;
            LocalizedLabel.Attach(label, "inventory.picker", false);
            RectTransform rect = (RectTransform)label.transform;
            PlaceAtTop(rect, new Vector2(width, LabelHeight), -32f, new Vector2(0.5f, 0.5f));
            return rect;
        }

        private void PlaceAtTop(RectTransform rect, Vector2 size, float y, Vector2 pivot)
        {
            rect.SetParent(_panel, false);
            // Anchored at the top centre, so y is measured from the panel's top edge.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = pivot;
            rect.sizeDelta = size;
            rect.anchoredPosition = new Vector2(0f, y);
        }
    }
}
