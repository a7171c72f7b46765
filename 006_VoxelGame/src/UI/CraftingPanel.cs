/*
 * Builds and runs a hand-crafting panel placed to the right of its parent, with category tabs, a
 * scrolling five-column recipe grid, a details block and a craft queue view. Build runs once in
 * Awake and creates every widget. Start subscribes Redraw to inventory changes and selects the
 * first category. SelectCategory fills _shown from the hand recipes, and each index i in _shown
 * lines up with _recipeSlots[i] and with gamepad id FirstRecipeTarget + i. Mouse clicks and
 * gamepad presses both go through ClickRecipe, which counts what can be made and asks
 * PlayerCrafting for the craft.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VoxelGame.Core.Items;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Simulation;
using VoxelGame.Looks;
using VoxelGame.Player;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The hand-crafting panel beside the inventory window: recipes by category, the
    /// selected recipe's details, and the craft queue. Left-clicking a recipe makes
    /// one, right-clicking makes five, shift-clicking as many as the ingredients allow.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class CraftingPanel : MonoBehaviour, IGamepadTargets
    {
        // Gamepad targets: the tabs, the recipe slots, the queued orders and
        // the recipe tree button.
        public const int FirstTabTarget = 0;
        /// <summary>
        /// Gamepad ids are split into bands by these offsets. A recipe's id is 100 plus its index
        /// in _shown. TargetAt checks tabs before recipes and recipes before orders, so the bands
        /// stay apart only while there are fewer than 100 tabs and fewer than 400 shown recipes.
        /// </summary>
        public const int FirstRecipeTarget = 100;
        public const int FirstOrderTarget = 500;
        public const int RecipeTreeTarget = 900;
        /// <summary>
        /// Right-click asks for this many crafts whether or not the ingredients cover all of them;
        /// only shift-click ties the count to what can be made.
        /// </summary>
        public const int RightClickCount = 5;

        [Header("Layout")]

        [SerializeField, Tooltip("Size of the panel in reference pixels.")]
        private Vector2 _size = new Vector2(380, 572);

        [SerializeField, Min(0), Tooltip("Gap between the inventory panel's right edge and this one.")]
        private float _gap = 16;

        [SerializeField, Tooltip("The inventory window whose panel this one sits beside.")]
        private InventoryWindow _window;

        [SerializeField] private PlayerCrafting _crafting;
        [SerializeField, Tooltip("Whose ingredients count.")] private PlayerInventory _playerInventory;
        [SerializeField, Tooltip("Source of the swatch colours.")] private BlockAppearance _blockAppearance;
        [SerializeField, Tooltip("Source of the 3D block icons.")] private BlockIcons _blockIcons;
        /// <summary>
        /// When this is null, OpenRecipeTree does nothing and ListTargets leaves the tree button
        /// out, but Build still creates the button.
        /// </summary>
        [SerializeField, Tooltip("Optional. The recipe tree its button opens (the inventory comes back when it closes).")]
        private RecipeTreeWindow _recipeTree;

        private const float Padding = 16f;
        private const float SlotSize = 64f;      // recipe grid
        private const float SlotSpacing = 6f;
        /// <summary>
        /// Five 64-pixel slots with four 6-pixel gaps make the grid 344 wide.
        /// </summary>
        private const int Columns = 5;
        private const int GridRows = 2;
        private const float DetailSlotSize = 48f;
        private const int MaxInputs = 3;
        /// <summary>
        /// Used both for the details block's height and to work out where the hint and queue start
        /// below it.
        /// </summary>
        private const float DetailsHeight = 136f; // name row + inputs row + craftable row

        /// <summary>
        /// Recipes of the current category, in the order the hand recipe list gives them. It is
        /// rebuilt on every SelectCategory.
        /// </summary>
        private readonly List<Recipe> _shown = new List<Recipe>();
        /// <summary>
        /// Only grows. Slots past _shown.Count are deactivated, not destroyed, so a later larger
        /// category reuses them.
        /// </summary>
        private readonly List<CraftSlotView> _recipeSlots = new List<CraftSlotView>();
        /// <summary>
        /// Parallel to _inputCounts, with MaxInputs entries each. Inputs past the third have no
        /// slot and no count label.
        /// </summary>
        private readonly List<CraftSlotView> _inputSlots = new List<CraftSlotView>();
        private readonly List<Text> _inputCounts = new List<Text>();
        private readonly Dictionary<RecipeCategory, (Image background, Text label)> _tabs
            = new Dictionary<RecipeCategory, (Image, Text)>();
        /// <summary>
        /// Tab order as built (sorted), so tab gamepad id i maps to _tabOrder[i].
        /// </summary>
        private readonly List<RecipeCategory> _tabOrder = new List<RecipeCategory>();
        // The recipe list scrolls: a grid two rows high showing the whole
        // category, and this view with its bar once there are more than ten.
        private RectTransform _grid;
        private ScrollRect _recipeScroll;
        private Scrollbar _recipeBar;
        // The slot-group cycling moment the detail rows currently show; the
        // rows redraw when the cycle moves on without anything else changing.
        private int _shownGroupStep = -1;
        private Text _detailName;
        private Text _detailTime;
        private Text _detailCraftable;
        private Text _arrow;
        private CraftSlotView _outputSlot;
        private CraftQueueView _queue;
        /// <summary>
        /// Set at the end of Build. Redraw does nothing until it is true, and a second Build call
        /// returns early.
        /// </summary>
        private bool _built;

        /// <summary>
        /// Taken from _playerInventory in Start, or fetched on the spot by ClickRecipe if a click
        /// comes first.
        /// </summary>
        private Inventory _inventory;
        private RecipeCategory _category;
        private Recipe _detailRecipe;

        public RecipeCategory Category => _category;
        public IReadOnlyList<Recipe> ShownRecipes => _shown;
        public IReadOnlyList<CraftSlotView> RecipeSlots => _recipeSlots;

        /// <summary>True once a category's recipes fill the grid rows, and the view scrolls.</summary>
        public bool IsScrollbarShown =>
            _recipeBar != null && _recipeBar.gameObject.activeInHierarchy;

        /// <summary>Whether recipe <paramref name="index"/> sits inside the
        /// visible part of the grid right now.</summary>
        public bool IsRecipeInSight(int index)
        {
            // The row is index / Columns, and offset is that row's top minus the grid's scroll
            // position. For example, index 12 is row 2, whose top is at 140; scrolled by 70 that
            // gives an offset of 70, and 70 + 64 fits the 134-high view, so the slot counts as in
            // sight. The half-pixel slack absorbs float drift in the scroll position.
            if (_grid == null || index < 0 || index >= _shown.Count) return false;
            float offset = (index / Columns) * (SlotSize + SlotSpacing)
                           - _grid.anchoredPosition.y;
            float viewHeight = ((RectTransform)_recipeScroll.transform).sizeDelta.y;
            return offset >= -0.5f && offset + SlotSize <= viewHeight + 0.5f;
        }

        /// <summary>Scroll the recipe list by <paramref name="rows"/> -- whole rows,
        /// as the wheel scrolls the rows it shows.</summary>
        public void ScrollRows(int rows)
        {
            // The scroll range is the grid height minus the view height. With 13 recipes the grid
            // is 3 rows (204) and the view is 134, so the maximum is 70, exactly one 70-pixel row.
            // ScrollRows(1) from the top lands on 70, and a second call stays clamped there.
            if (_grid == null) return;
            float pitch = SlotSize + SlotSpacing;
            float maxOffset = Mathf.Max(0, _grid.sizeDelta.y
                                           - ((RectTransform)_recipeScroll.transform).sizeDelta.y);
            float offset = Mathf.Clamp(_grid.anchoredPosition.y + rows * pitch, 0, maxOffset);
            // Stopping the ScrollRect's inertia first keeps it from carrying on and overriding the
            // position set on the next line.
            _recipeScroll.StopMovement();
            _grid.anchoredPosition = new Vector2(_grid.anchoredPosition.x, offset);
        }
        public Recipe DetailRecipe => _detailRecipe;

        /// <summary>What the detail block shows -- name, time, the input counts,
        /// the craftable line -- for tooltips to copy.</summary>
        public string DetailText
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine(_detailName.text).AppendLine(_detailTime.text);
                // Capped by the number of count labels, so a recipe with more than MaxInputs
                // inputs never indexes past the three labels.
                int rows = _detailRecipe != null
                    ? Mathf.Min(_detailRecipe.Inputs.Count, _inputCounts.Count) : 0;
                for (int i = 0; i < rows; i++) sb.AppendLine(_inputCounts[i].text);
                return sb.Append(_detailCraftable.text).ToString();
            }
        }

        public CraftQueueView Queue => _queue;

        // ---- model -------------------------------------------------------

        private int Craftable(Recipe recipe, int limit) =>
            _inventory == null || _crafting == null
                ? 0
                : CraftPlanner.MostCrafts(_crafting.Recipes, MakerId.Hand, _inventory, recipe, limit);

        /// <summary>
        /// Empty when no crafting component is set. BuildTabs reads this during Awake, so tabs are
        /// built only for recipes known by then.
        /// </summary>
        private IReadOnlyList<Recipe> HandRecipes =>
            _crafting != null ? _crafting.HandRecipes : Array.Empty<Recipe>();

        /// <summary>Wired from code (the game scene builder).</summary>
        public void Configure(InventoryWindow window, PlayerCrafting crafting, PlayerInventory playerInventory,
                              BlockAppearance blockAppearance, BlockIcons blockIcons,
                              RecipeTreeWindow recipeTree = null)
        {
            // The queue exists only after Build. If Build has already run, the queue is configured
            // again here; otherwise Build configures it later with these same fields. The tabs are
            // not rebuilt.
            _window = window;
            _crafting = crafting;
            _playerInventory = playerInventory;
            _blockAppearance = blockAppearance;
            _blockIcons = blockIcons;
            _recipeTree = recipeTree;
            if (_queue != null) _queue.Configure(crafting, blockAppearance, blockIcons,
                DetailSlotSize, 6, 10, cancelOnClick: true);
        }

        /// <summary>Its one button: opens the recipe tree window -- the inventory
        /// closes and comes back when the tree does.</summary>
        public Button RecipeTreeButton { get; private set; }

        /// <summary>Opens the recipe tree window (its button's job; the hotkey's
        /// too) and puts the inventory back when it closes. No-op while open.</summary>
        public void OpenRecipeTree()
        {
            if (_recipeTree == null || _recipeTree.IsOpen) return;
            // Whether the inventory was open is read before closing it, so the reopen callback is
            // handed over only in that case and null otherwise.
            bool wasOpen = _window != null && _window.IsOpen;
            if (wasOpen) _window.Close();
            _recipeTree.Open(wasOpen ? new Action(() => _window.Open()) : null);
        }

        /// <summary>Show one category's recipes -- categories are sets of recipes, not
        /// where they get made.</summary>
        public void SelectCategory(RecipeCategory category)
        {
            // For example, 13 recipes in a category grow the slots to 13 and give (13 + 4) / 5 = 3
            // rows, a 204-high grid; 4 recipes still give 2 rows, 134 high. The scroll resets to
            // the top, the selected tab is recoloured, and the details switch to the first recipe,
            // or clear when the category is empty.
            _category = category;

            _shown.Clear();
            foreach (var recipe in HandRecipes)
                if (recipe.Category == category) _shown.Add(recipe);

            while (_recipeSlots.Count < _shown.Count) AddRecipeSlot();
            for (int i = 0; i < _recipeSlots.Count; i++)
                _recipeSlots[i].gameObject.SetActive(i < _shown.Count);

            // Never fewer than two rows -- the window's shape doesn't change
            // with how many are in the category.
            if (_grid != null)
            {
                int rows = Mathf.Max(GridRows, (_shown.Count + Columns - 1) / Columns);
                _grid.sizeDelta = new Vector2(_grid.sizeDelta.x,
                    rows * SlotSize + (rows - 1) * SlotSpacing);
                _recipeScroll.StopMovement();
                _grid.anchoredPosition = Vector2.zero;
            }

            foreach (var pair in _tabs)
            {
                bool selected = pair.Key == category;
                pair.Value.background.color = selected ? UiPalette.CopperOrange : UiPalette.ButtonFrame;
                pair.Value.label.color = selected ? UiPalette.BoneWhite : UiPalette.MutedText;
            }

            _detailRecipe = _shown.Count > 0 ? _shown[0] : null;
            Redraw();
        }

        /// <summary>Left-click craft 1, right-click craft 5, shift-click as many as the
        /// ingredients allow -- and show it in the details either way, so you can read one
        /// before spending the materials.</summary>
        public void ClickRecipe(int index, PointerEventData.InputButton button, bool shift)
        {
            // Covers a click that arrives before Start has cached the inventory.
            if (_inventory == null && _playerInventory != null) _inventory = _playerInventory.Inventory;
            if (index < 0 || index >= _shown.Count || _crafting == null || _inventory == null) return;

            var recipe = _shown[index];
            ShowDetails(recipe);

            // Shift requests every craft the ingredients allow, up to the 999 cap. Left and right
            // clicks ask for 1 or RightClickCount. Nothing is requested when none can be made, but
            // the details still switch to the recipe.
            int craftable = Craftable(recipe, 999);
            int want = shift ? craftable
                       : button == PointerEventData.InputButton.Right ? RightClickCount
                       : 1;
            if (craftable > 0) _crafting.RequestCraft(recipe.Id, want);
        }

        public void HoverRecipe(int index)
        {
            if (index >= 0 && index < _shown.Count) ShowDetails(_shown[index]);
        }

        private void ShowDetails(Recipe recipe)
        {
            _detailRecipe = recipe;
            RedrawDetails();
        }

        // ---- life --------------------------------------------------------

        private void Awake()
        {
            // Building in Awake means the widgets exist before Start, and before any other
            // component's Start calls into this panel.
            Build();
        }

        private void Start()
        {
            if (_playerInventory != null)
            {
                _inventory = _playerInventory.Inventory;
                // Every inventory change refreshes the slots' usable state and the detail counts.
                // OnDestroy removes this handler.
                _inventory.Changed += Redraw;
            }

            if (_window != null)
            {
                // Registers the panel's rect as part of the inventory window's area and adds this
                // panel as a gamepad target source.
                _window.AddWindowArea((RectTransform)transform);
                _window.AddGamepadTargets(this);
            }

            // Builds the rows for the first category's recipes.
            SelectCategory(_category);
        }

        // ---- gamepad navigation (IGamepadTargets) ---------------------------

        public void ListTargets(List<(int id, RectTransform target)> into)
        {
            // Tabs are always listed, but recipes are listed only while IsRecipeInSight holds, so
            // scrolled-off slots cannot be focused directly. Orders go up to the queue's shown
            // count, and the tree button is listed only when both it and the tree window exist.
            for (int i = 0; i < _tabOrder.Count; i++)
                into.Add((FirstTabTarget + i, (RectTransform)_tabs[_tabOrder[i]].background.transform));
            for (int i = 0; i < _shown.Count; i++)
                if (IsRecipeInSight(i))
                    into.Add((FirstRecipeTarget + i, (RectTransform)_recipeSlots[i].transform));
            if (_queue != null)
                for (int i = 0; i < _queue.ShownOrders; i++)
                    into.Add((FirstOrderTarget + i, (RectTransform)_queue.Slots[i].transform));
            if (_recipeTree != null && RecipeTreeButton != null)
                into.Add((RecipeTreeTarget, (RectTransform)RecipeTreeButton.transform));
        }

        public RectTransform TargetAt(int target)
        {
            // Each band is tried in turn: tabs, then recipes, then queue orders, then the tree
            // button. An id that matches none returns null.
            int tab = target - FirstTabTarget;
            if (tab >= 0 && tab < _tabOrder.Count)
                return (RectTransform)_tabs[_tabOrder[tab]].background.transform;
            int index = target - FirstRecipeTarget;
            if (index >= 0 && index < _shown.Count) return (RectTransform)_recipeSlots[index].transform;
            int order = target - FirstOrderTarget;
            if (_queue != null && order >= 0 && order < _queue.ShownOrders)
                return (RectTransform)_queue.Slots[order].transform;
            return target == RecipeTreeTarget && _recipeTree != null && RecipeTreeButton != null
                ? (RectTransform)RecipeTreeButton.transform : null;
        }

        /// <summary>Through the visible grid; off an edge stays put.</summary>
        public bool TryStep(int target, int dx, int dy, out int next)
        {
            // Only recipe ids can step, and a horizontal move wins when dx and dy are both set. dx
            // stays inside the row: index 4 (column 4) with dx +1 fails. A positive dy moves up a
            // row. With 13 recipes, index 7 (row 1, column 2) with dy -1 reaches row 2, giving 12,
            // and index 8 would give 13, clamped to 12. Stepping into a short last row therefore
            // lands on its last recipe.
            next = target;
            int index = target - FirstRecipeTarget;
            if (index < 0 || index >= _shown.Count) return false;
            int col = index % Columns;
            if (dx != 0)
            {
                int to = index + dx;
                if (col + dx < 0 || col + dx >= Columns || to >= _shown.Count) return false;
                next = FirstRecipeTarget + to;
                return true;
            }
            int row = index / Columns - dy;
            int rows = (_shown.Count + Columns - 1) / Columns;
            if (dy == 0 || row < 0 || row >= rows) return false;
            next = FirstRecipeTarget + Mathf.Min(row * Columns + col, _shown.Count - 1);
            return true;
        }

        /// <summary>Brings the step's recipe into the grid's view -- a whole
        /// row at a time, just as the wheel scrolls -- and shows it.</summary>
        public void PointTarget(int target)
        {
            // The first visible row is the scroll position divided by the 70-pixel pitch and
            // rounded. A row above it scrolls up by the difference, and a row below the second
            // visible row scrolls down just far enough. For example, at the top (first row 0),
            // index 12 (row 2) calls ScrollRows(1), moving the view to 70.
            int index = target - FirstRecipeTarget;
            if (index < 0 || index >= _shown.Count) return;
            if (_grid != null && !IsRecipeInSight(index))
            {
                float pitch = SlotSize + SlotSpacing;
                int first = Mathf.RoundToInt(_grid.anchoredPosition.y / pitch);
                int row = index / Columns;
                ScrollRows(row < first ? row - first : row - (first + GridRows - 1));
            }
            HoverRecipe(index);
        }

        public void PressTarget(int target, PointerEventData.InputButton button, bool shift)
        {
            // Presses are routed by id band. Tabs select their category, recipes craft as a click
            // would, and orders go to the queue with the same button and shift state.
            int tab = target - FirstTabTarget;
            if (tab >= 0 && tab < _tabOrder.Count) SelectCategory(_tabOrder[tab]);
            else if (target >= FirstRecipeTarget && target < FirstRecipeTarget + _shown.Count)
                ClickRecipe(target - FirstRecipeTarget, button, shift);
            else if (_queue != null && target >= FirstOrderTarget
                     && target < FirstOrderTarget + _queue.ShownOrders)
                _queue.ClickOrder(target - FirstOrderTarget, button, shift);
            else if (target == RecipeTreeTarget) OpenRecipeTree();
        }
        private void OnDestroy()
        {
            // Undoes the subscription made in Start.
            if (_inventory != null) _inventory.Changed -= Redraw;
        }

        private void Redraw()
        {
            // Guarded because the slots and detail texts exist only after Build. Each shown slot
            // gets its output's look and is marked usable when at least one craft is possible,
            // then the details are redrawn.
            if (!_built) return;

            for (int i = 0; i < _shown.Count; i++)
            {
                var output = _shown[i].Output;
                _recipeSlots[i].Show(
                    output,
                    SlotDisplay.LookOf(_crafting.Content, _blockAppearance, _blockIcons, output),
                    false);
                _recipeSlots[i].SetUsable(Craftable(_shown[i], 1) > 0);
            }

            RedrawDetails();
        }

        private void Update()
        {
            // Group rotation moves the icons between frames, with nothing
            // else redrawing them -- so the panel keeps up.
            if (_detailRecipe != null
                && _shownGroupStep != SlotDisplay.GroupStep
                && SlotDisplay.TakesAGroup(_detailRecipe))
                RedrawDetails();
        }

        private void RedrawDetails()
        {
            // With no recipe, the texts are cleared and the arrow, output and input slots are
            // hidden. Otherwise the current cycling step is recorded, so Update only redraws once
            // that step moves on.
            var recipe = _detailRecipe;
            _arrow.gameObject.SetActive(recipe != null);
            _outputSlot.gameObject.SetActive(recipe != null);

            if (recipe == null)
            {
                _detailName.text = _detailTime.text = _detailCraftable.text = string.Empty;
                foreach (var slot in _inputSlots) slot.gameObject.SetActive(false);
                return;
            }
            var content = _crafting.Content;
            _shownGroupStep = SlotDisplay.GroupStep;

            int craftable = Craftable(recipe, 999);
            _detailName.text = SlotDisplay.ItemName(content, recipe.Output.Item);
            // The tick count is shown as seconds at 50 ticks each: 125 ticks becomes "2.5", 100
            // becomes "2.0" and 133 becomes "2.66". The invariant culture keeps the decimal point
            // fixed.
            _detailTime.text = Texts.Get("craft.seconds", (recipe.Ticks / 50f).ToString("0.0#", CultureInfo.InvariantCulture));

            for (int i = 0; i < _inputSlots.Count; i++)
            {
                // Every slot's count text is cleared first, so unused slots keep no stale count.
                // An input count is muted when enough is held, shown in the warning colour when it
                // is short but the recipe can still be crafted, and shown in the danger colour
                // otherwise.
                bool hasInput = i < recipe.Inputs.Count;
                _inputSlots[i].gameObject.SetActive(hasInput);
                _inputCounts[i].text = string.Empty;
                if (!hasInput) continue;

                var input = recipe.Inputs[i];
                int have = _inventory != null ? ItemGroups.CountIn(_inventory, input.Item) : 0;
                _inputSlots[i].Show(
                    input,
                    SlotDisplay.LookOf(content, _blockAppearance, _blockIcons, input), false);
                _inputCounts[i].text = $"{have} / {input.Count}";
                _inputCounts[i].color = have >= input.Count ? UiPalette.MutedText
                                      : craftable > 0 ? UiPalette.Warning : UiPalette.Danger;
            }

            // The arrow follows the last input slot. With 2 inputs it sits at 12 + 2 × 58 = 128
            // and the output at 158; with 3 inputs they sit at 186 and 216.
            float arrowX = 12f + recipe.Inputs.Count * (DetailSlotSize + 10f);
            ((RectTransform)_arrow.transform).anchoredPosition = new Vector2(arrowX, _arrow.rectTransform.anchoredPosition.y);
            var outputRect = (RectTransform)_outputSlot.transform;
            outputRect.anchoredPosition = new Vector2(arrowX + 30f, outputRect.anchoredPosition.y);

            _outputSlot.Show(recipe.Output,
                SlotDisplay.LookOf(content, _blockAppearance, _blockIcons, recipe.Output), false);
            _detailCraftable.text = craftable > 0 ? Texts.Get("craft.can_craft", craftable.ToString(CultureInfo.InvariantCulture))
                                                  : Texts.Get("craft.missing");
            _detailCraftable.color = craftable > 0 ? UiPalette.ElectricCyan : UiPalette.MutedText;
        }

        // ---- construction ------------------------------------------------

        private void Build()
        {
            // The panel is anchored to the middle of the parent's right edge with its pivot on its
            // own left edge, so it grows rightward from there.
            if (_built) return;

            var panel = (RectTransform)transform;
            panel.anchorMin = panel.anchorMax = new Vector2(1f, 0.5f);
            panel.pivot = new Vector2(0f, 0.5f);
            panel.anchoredPosition = new Vector2(_gap, 0);
            panel.sizeDelta = _size;

            // Existing Image and Outline components are reused rather than added again, so a
            // GameObject that already carries them keeps one of each.
            var surface = gameObject.GetComponent<Image>();
            if (surface == null) surface = gameObject.AddComponent<Image>();
            surface.color = UiPalette.Panel;
            var outline = gameObject.GetComponent<Outline>();
            if (outline == null) outline = gameObject.AddComponent<Outline>();
            outline.effectColor = UiPalette.PanelStroke;
            outline.effectDistance = new Vector2(1, -1);

            var accent = CreateImage("Accent", panel, UiPalette.CopperOrange);
            accent.anchorMin = new Vector2(0, 1);
            accent.anchorMax = new Vector2(1, 1);
            accent.pivot = new Vector2(0.5f, 1);
            accent.sizeDelta = new Vector2(0, 4);
            accent.anchoredPosition = Vector2.zero;

            float inner = _size.x - Padding * 2;
            var title = CreateText(panel, "Title", string.Empty, UiPalette.BoneWhite, 28, FontStyle.Bold,
                TextAnchor.MiddleLeft);
            LocalizedLabel.Attach(title, "craft.title");
            Place(title.rectTransform, Padding, -12, inner, 36);

            // The recipe tree sits in the same row, right-aligned.
            RecipeTreeButton = UiButtons.Create(panel, "Recipe Tree Button", "recipes.title",
                UiIcon.None, false, 14, out var treeLabel);
            treeLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
            Place((RectTransform)RecipeTreeButton.transform,
                _size.x - Padding - 170f, -14f, 170f, 32f);
            RecipeTreeButton.onClick.AddListener(OpenRecipeTree);

            BuildTabs(panel, inner, -58f);

            // Two rows of recipes show at a time; the view scrolls through the rest.
            float gridHeight = SlotSize * GridRows + SlotSpacing;
            const float gridWidth = Columns * SlotSize + (Columns - 1) * SlotSpacing;
            _recipeScroll = ScrollViews.CreateView(panel, "Recipe View", SlotSize + SlotSpacing);
            Place((RectTransform)_recipeScroll.transform, Padding, -102f, gridWidth, gridHeight);
            _grid = new GameObject("Recipe Grid", typeof(RectTransform)).GetComponent<RectTransform>();
            _grid.SetParent(_recipeScroll.transform, false);
            // The grid starts at the view's size. SelectCategory later sets its height from the
            // recipe count, which is what makes it scroll.
            Place(_grid, 0, 0, gridWidth, gridHeight);
            _recipeScroll.content = _grid;
            _recipeBar = ScrollViews.AddScrollbar(_recipeScroll);

            // The rows stack downward from here: details at -102 - 134 - 12 = -248, the hint at
            // -248 - 136 - 8 = -392, the queue label at -420 and the queue at -446. The queue is
            // 120 high and ends at -566, inside the 572-pixel panel.
            float detailTop = -102f - gridHeight - 12f;
            BuildDetails(panel, inner, detailTop);

            float queueTop = detailTop - DetailsHeight - 8f;
            var hint = CreateText(panel, "Hint", string.Empty, UiPalette.MutedText, 14, FontStyle.Normal,
                TextAnchor.MiddleLeft);
            LocalizedLabel.Attach(hint, "craft.hint");
            Place(hint.rectTransform, Padding, queueTop, inner, 20);

            var queueTitle = CreateText(panel, "Queue Label", string.Empty, UiPalette.MutedText, 16,
                FontStyle.Bold, TextAnchor.MiddleLeft);
            LocalizedLabel.Attach(queueTitle, "craft.queue");
            Place(queueTitle.rectTransform, Padding, queueTop - 28f, inner, 22);
            var queueRect = new GameObject("Craft Queue", typeof(RectTransform)).GetComponent<RectTransform>();
            queueRect.SetParent(panel, false);
            Place(queueRect, Padding, queueTop - 54, inner, 120);
            _queue = queueRect.gameObject.AddComponent<CraftQueueView>();
            _queue.Configure(_crafting, _blockAppearance, _blockIcons, DetailSlotSize, 6, 10, cancelOnClick: true);

            _built = true;
        }

        /// <summary>One tab per category the hand recipes cover, in category order.</summary>
        private void BuildTabs(RectTransform parent, float inner, float top)
        {
            // Each category appears once, then they are sorted by the type's default ordering. The
            // first one becomes the starting category, which Start then selects.
            var categories = new List<RecipeCategory>();
            foreach (var recipe in HandRecipes)
                if (!categories.Contains(recipe.Category)) categories.Add(recipe.Category);
            categories.Sort();
            if (categories.Count > 0) _category = categories[0];

            const float gap = 8f;
            // The gaps are shared out and the rest split evenly: 4 categories give (348 - 24) / 4
            // = 81 each. The Max guard avoids dividing by zero when there are no categories.
            float width = (inner - gap * (categories.Count - 1)) / Mathf.Max(1, categories.Count);
            for (int i = 0; i < categories.Count; i++)
            {
                var category = categories[i];
                var tab = CreateImage($"Tab {category}", parent, UiPalette.ButtonFrame);
                Place(tab, Padding + i * (width + gap), top, width, 32);
                var background = tab.GetComponent<Image>();
                // CreateImage turns raycasting off, so it is turned back on here for the tab to
                // receive clicks. SelectCategory recolours this background, while the inset fill
                // is the button's own target graphic.
                background.raycastTarget = true;
                var fillRect = CreateImage("Fill", tab, UiPalette.Control);
                fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = Vector2.one;
                fillRect.offsetMin = new Vector2(2, 2); fillRect.offsetMax = new Vector2(-2, -2);
                var button = tab.gameObject.AddComponent<Button>();
                button.targetGraphic = fillRect.GetComponent<Image>();
                // category is a fresh local each iteration, so each tab's listener selects its own
                // category.
                button.onClick.AddListener(() => SelectCategory(category));

                var label = CreateText(tab, "Label", string.Empty, UiPalette.MutedText, 16, FontStyle.Bold,
                    TextAnchor.MiddleCenter);
                LocalizedLabel.Attach(label, TextKeys.Category(category));
                Stretch(label.rectTransform);
                _tabs[category] = (background, label);
                _tabOrder.Add(category);
            }
        }

        private void BuildDetails(RectTransform parent, float inner, float top)
        {
            float height = DetailsHeight;
            var details = CreateImage("Details", parent, UiPalette.ListWell);
            Place(details, Padding, top, inner, height);
            // Electric cyan -- the informational colour. Only the output arrow is copper.
            var frame = details.gameObject.AddComponent<Outline>();
            frame.effectColor = UiPalette.ElectricCyan;
            frame.effectDistance = new Vector2(1, -1);

            _detailName = CreateText(details, "Name", string.Empty, UiPalette.BoneWhite, 20, FontStyle.Bold,
                TextAnchor.MiddleLeft);
            // The name takes the left side (248 wide at inner 348), and the time is right-aligned
            // in the 80 pixels after it.
            Place(_detailName.rectTransform, 12f, -8, inner - 100, 26);
            _detailTime = CreateText(details, "Time", string.Empty, UiPalette.MutedText, 16, FontStyle.Normal,
                TextAnchor.MiddleRight);
            Place(_detailTime.rectTransform, inner - 92, -8, 80, 26);

            for (int i = 0; i < MaxInputs; i++)
            {
                var slot = CraftSlotView.Create(details, $"Input {i + 1}", DetailSlotSize);
                // Input slots sit at x 12, 70 and 128. Each has a count label hung below its
                // bottom edge.
                PlaceSlot(slot, 12f + i * (DetailSlotSize + 10), -40);
                _inputSlots.Add(slot);

                var count = CreateText(slot.transform, "Have", string.Empty, UiPalette.MutedText, 13,
                    FontStyle.Normal, TextAnchor.UpperCenter);
                var rect = count.rectTransform;
                rect.anchorMin = new Vector2(0, 0); rect.anchorMax = new Vector2(1, 0); rect.pivot = new Vector2(0.5f, 1);
                rect.sizeDelta = new Vector2(16, 18); rect.anchoredPosition = new Vector2(0, -2);
                _inputCounts.Add(count);
            }

            // Copper, connecting inputs to output.
            _arrow = CreateText(details, "Arrow", "»", UiPalette.CopperOrange, 30, FontStyle.Bold,
                TextAnchor.MiddleCenter);
            Place(_arrow.rectTransform, 0, -40, 24, DetailSlotSize);

            _outputSlot = CraftSlotView.Create(details, "Output", DetailSlotSize);
            PlaceSlot(_outputSlot, 0, -40);

            _detailCraftable = CreateText(details, "Craftable", string.Empty, UiPalette.ElectricCyan, 14,
                FontStyle.Normal, TextAnchor.MiddleLeft);
            Place(_detailCraftable.rectTransform, 12f, -110f, inner - 24, 20);
        }

        private void AddRecipeSlot()
        {
            int index = _recipeSlots.Count;
            // index is copied before the slot is created, so each slot's click and hover closures
            // keep their own position. For example, index 7 sits at column 2, row 1, giving (140,
            // -70). Hover reacts only on enter, not on leave.
            var slot = CraftSlotView.Create(_grid, $"Recipe {index + 1}", SlotSize, clickable: true);
            PlaceSlot(slot, (index % Columns) * (SlotSize + SlotSpacing), -(index / Columns) * (SlotSize + SlotSpacing));
            slot.Bind(
                (button, shift) => ClickRecipe(index, button, shift),
                hovered => { if (hovered) HoverRecipe(index); });
            _recipeSlots.Add(slot);
        }

        private static void PlaceSlot(CraftSlotView slot, float x, float y)
        {
            var rect = (RectTransform)slot.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// All of Build's layout uses top-left anchor and pivot, so y values are negative going
        /// down from the parent's top.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        private static Text CreateText(Transform parent, string name, string value, Color color, int size,
            FontStyle style, TextAnchor alignment)
        {
            var text = GameFont.CreateText(parent, name, color, size);
            text.text = value;
            text.fontStyle = style;
            text.alignment = alignment;
            return text;
        }

        private static RectTransform CreateImage(string name, Transform parent, Color color)
        {
            // Raycasting is off by default so decorative images never block clicks meant for
            // widgets beneath them.
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return (RectTransform)go.transform;
        }
    }
}
