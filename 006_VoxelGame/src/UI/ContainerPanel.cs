using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using VoxelGame.World;

namespace VoxelGame.UI;

/// <summary>
/// The container side of the inventory window: a chest's contents, a machine's inputs,
/// fuel, progress, and outputs, or a build site's materials.
/// </summary>
internal sealed class ContainerPanel : IGamepadTargets
{
    /// <summary>The first container slot's index; container slots are numbered from here.</summary>
    public const int FirstSlot = 10000;
    private const int Columns = 5;
    private const float Gap = 16f;
    private const float Padding = 18f;
    private const float TitleHeight = 56f;
    private const float MachineRowGap = 14f;
    private const float BarHeight = 14f;
    private const float FlameSize = 30f;
    private const float StatusHeight = 30f;
    private const float RecipesGap = 10f;
    private const float RecipesHeaderHeight = 28f;
    private const float RecipeRowHeight = 48f;
    private const float RecipeRowGap = 6f;
    private const float RecipeIconSize = 40f;
    private const float RecipeSeparatorWidth = 16f;
    private const float RecipeArrowWidth = 26f;
    private const float HintGap = 8f;
    private const float HintHeight = 36f;
    private const int HintFontSize = 13;
    private readonly RectTransform _windowPanel;
    private readonly InventorySlotView _slotTemplate;
    // the crafting grid's own geometry; the panel's slots match it
    private readonly RectTransform _likeGrid;
    private readonly List<InventorySlotView> _views = new();
    private RectTransform _rect;
    private Text _title;
    private RectTransform _progressFill;
    private RectTransform _fuelFill;
    private RawImage _flame;
    private int _shownWater = -1;
    private Text _tankText;
    private Text _powerText;
    private RectTransform _tankFill;
    private int _tankCapacity;
    private MachineType _builtFor;
    private sealed class RecipeRow
    {
        public Recipe Recipe;
        public RectTransform Rect;
        public CanvasGroup Group;
        public Outline Frame;
        public Image Background;
        public readonly List<CraftSlotView> Icons = new();
        public readonly List<ItemStack> Stacks = new();
    }
    private InventoryWindow _window;
    private readonly List<RecipeRow> _rows = new();
    private const float ButtonHeight = 40f;
    private RecipeId _builtBuild;
    private IReadOnlyList<Recipe> _recipes;
    private int _slotCount;
    private int _groupStep = -1;
    private RectTransform _siteBody;
    private Recipe _siteBuild;
    private readonly List<SiteRow> _siteRows = new();

    private sealed class SiteRow
    {
        public CraftSlotView Icon;
        public ItemStack Stack;
        public Text Count;
    }

    private Text _siteHeader;
    private Button _storeAlike;
    private Text _serveHint;

    /// <summary>
    /// Builds the panel above the window's panel, its slots a copy of the window's slot.
    /// </summary>
    public ContainerPanel(RectTransform windowPanel, InventorySlotView slotTemplate,
        RectTransform likeGrid)
    {
        _windowPanel = windowPanel;
        _slotTemplate = slotTemplate;
        _likeGrid = likeGrid;
    }

    /// <summary>Whether the panel is up.</summary>
    public bool IsShown => _rect != null && _rect.gameObject.activeSelf;

    /// <summary>The view each container slot is drawn in.</summary>
    public IReadOnlyList<InventorySlotView> Views => _views;

    /// <summary>The panel's rect.</summary>
    public RectTransform Rect => _rect;
    /// <summary>The fill the container shows, for tests.</summary>
    public float ShownProgress { get; private set; }
    public float ShownFuel { get; private set; }
    public string ShownTankText => _tankText != null ? _tankText.text : string.Empty;
    public string ShownPowerText => _powerText != null ? _powerText.text : string.Empty;
    public void SetPower(string text)
    {
        // Null is shown as empty, and the text is only assigned when it changes.
        if (_powerText != null && _powerText.text != (text ?? string.Empty))
            _powerText.text = text ?? string.Empty;
    }
    public float ShownTank { get; private set; }

    /// <summary>The recipes the rows show, for tests.</summary>
    public IReadOnlyList<Recipe> ShownRecipes
    {
        get
        {
            var recipes = new List<Recipe>(_rows.Count);
            foreach (var row in _rows)
                recipes.Add(row.Recipe);
            return recipes;
        }
    }

    /// <summary>Whether a recipe row's inputs are on hand, for tests.</summary>
    public bool IsRecipeUsable(int index) =>
        index >= 0 && index < _rows.Count && _rows[index].Group.alpha >= 1f;

    /// <summary>Whether a recipe row is marked as the one being made, for tests.</summary>
    public bool IsRecipeMarked(int index) =>
        index >= 0 && index < _rows.Count
        && _rows[index].Frame.effectColor == UiPalette.CopperOrange;

    /// <summary>Whether a recipe row is picked out to be made next, for tests.</summary>
    public bool IsRecipeChosen(int index) =>
        index >= 0 && index < _rows.Count && _rows[index].Background.color == UiPalette.HoverFill;

    /// <summary>
    /// Shows a container of <paramref name="slots"/> slots, rebuilding the panel only when the
    /// size or the kind changes, and always for a site.
    /// </summary>
    /// <param name="window">The window the slots report to.</param>
    /// <param name="slots">How many container slots to show.</param>
    /// <param name="title">The panel's heading.</param>
    /// <param name="machine">What sits below the slots: a gauge, a tank and controls.</param>
    /// <param name="recipes">The recipes the machine can run, shown below its slots.</param>
    /// <param name="siteBuild">The build a site is being raised toward, or 0.</param>
    public void Show(InventoryWindow window, int slots, string title, MachineType machine,
        IReadOnlyList<Recipe> recipes = null, RecipeId siteBuild = 0)
    {
        if (_windowPanel == null || _slotTemplate == null)
            return;
        // A site always rebuilds because its body depends on the chosen build. Its
        // choice-of-builds body also holds no slot views, so the count test alone would never
        // match.
        if (_rect == null || _views.Count != slots || _builtFor != machine
            || (machine is { IsSite: true }))
            Build(window, slots, machine, recipes, siteBuild);
        // The gauges are reset on every show, whether or not the panel was rebuilt.
        SetProgress(0f);
        SetFuel(0f);
        SetTank(0);
        _title.text = title;
        _rect.gameObject.SetActive(true);
    }

    /// <summary>Hides the panel.</summary>
    public void Hide()
    {
        if (_rect != null)
            _rect.gameObject.SetActive(false);
    }

    /// <summary>Shows a tank's contents; redraws only when they change. Zero when there is none.</summary>
    public void SetTank(int liters)
    {
        // _shownWater starts at -1 so the first call always draws, even for zero liters.
        if (_tankText == null || liters == _shownWater)
            return;
        _shownWater = liters;
        // For example, 250 of 1000 liters fills a quarter (0.25). A capacity of zero shows an
        // empty bar instead of dividing by zero, and over-full tanks clamp at 1.
        ShownTank = _tankCapacity > 0 ? Mathf.Clamp01(liters / (float)_tankCapacity) : 0f;
        _tankFill.anchorMax = new Vector2(ShownTank, 1f);
        // Culture-independent digits.
        var culture = CultureInfo.InvariantCulture;
        _tankText.text = Texts.Get("status.water", liters.ToString(culture),
            _tankCapacity.ToString(culture));
    }

    /// <summary>
    /// Re-points the icon of every recipe input or output that names a group to the item that
    /// group turned up — the same cycle the window's slots follow, stepped on its timer.
    /// </summary>
    public void TurnGroupIcons(GameContent content, BlockAppearance appearance, BlockIcons icons)
    {
        // Returns early unless the shared cycle has stepped, so icons repaint once per step rather
        // than every frame.
        var step = SlotDisplay.GroupStep;
        if (step == _groupStep)
            return;
        _groupStep = step;
        foreach (var row in _rows)
            for (int i = 0; i < row.Icons.Count; i++)
                if (ItemGroups.IsGroup(row.Stacks[i].Item))
                    row.Icons[i].Show(row.Stacks[i],
                        SlotDisplay.LookOf(content, appearance, icons, row.Stacks[i]), false);
        foreach (var row in _siteRows)
            if (ItemGroups.IsGroup(row.Stack.Item))
                row.Icon.Show(row.Stack, SlotDisplay.LookOf(content, appearance, icons, row.Stack), false);
    }

    /// <summary>The wanted counts a site panel shows, materials order, for tests.</summary>
    public IReadOnlyList<string> ShownSiteCounts
    {
        get
        {
            var counts = new List<string>(_siteRows.Count);
            foreach (var row in _siteRows)
                counts.Add(row.Count.text);
            return counts;
        }
    }

    /// <summary>Lists each recipe row and the Store Alike button for the controller.</summary>
    public void ListTargets(List<(int id, RectTransform target)> into)
    {
        if (!IsShown)
            return;
        // Rows take ids from 0, and the Store Alike button takes the next one. TargetAt and
        // PressTarget use the same numbering.
        for (int i = 0; i < _rows.Count; i++)
            into.Add((i, _rows[i].Rect));
        if (_storeAlike != null)
            into.Add((_rows.Count, _storeAlike.transform as RectTransform));
    }

    /// <summary>The recipe row (or Store Alike button) at an id, or null.</summary>
    public RectTransform TargetAt(int target)
    {
        if (!IsShown || target < 0)
            return null;
        if (target < _rows.Count)
            return _rows[target].Rect;
        return target == _rows.Count && _storeAlike != null
            ? _storeAlike.transform as RectTransform : null;
    }

    /// <summary>Recipe rows form a list, not a grid, so the stick does not cross them.</summary>
    public bool TryStep(int target, int dx, int dy, out int next)
    {
        next = target;
        return false;
    }

    /// <summary>Draws nothing; the rows have no glow of their own.</summary>
    public void PointTarget(int target)
    {
    }

    /// <summary>Loads a recipe row, exactly as clicking it does, or presses the Store Alike button.</summary>
    public void PressTarget(int target, PointerEventData.InputButton button, bool shift)
    {
        if (_window != null && target >= 0 && target < _rows.Count)
            _window.LoadRecipe(_rows[target].Recipe, button, shift);
        else if (_window != null && target == _rows.Count && _storeAlike != null)
            _window.StoreAlike();
    }

    /// <summary>Whether the Store Alike button is up, for tests.</summary>
    public bool HasStoreAlike => IsShown && _storeAlike != null;
    /// <summary>The hint line, for tests.</summary>
    public string ShownServeHint => _serveHint != null ? _serveHint.text : string.Empty;
    /// <summary>
    /// Repaints the contents from the container's stacks and its gauges. The slot being dragged
    /// from shows what is left behind. For a machine, the recipe rows dim or light to
    /// <paramref name="player"/>'s stock, and the one being made is marked.
    /// </summary>
    public void Redraw(GameContent content, BlockAppearance appearance,
        BlockIcons icons, Inventory contents, int draggedSlot, int draggedCount,
        Inventory player = null, RecipeId active = 0, GameRules rules = null,
        RecipeId chosen = 0)
    {
        if (contents == null)
            return;
        // The site is repainted before the slots because it may rebuild its body and replace every
        // entry in _views; the slot loop below must then draw the new views, not ones already
        // queued for destruction.
        if (_builtFor != null && _builtFor.IsSite)
            RedrawSite(content, appearance, icons, contents, chosen);
        // Bounded by both counts, so a container with more or fewer slots than views draws only
        // the slots both have.
        for (int i = 0; i < _views.Count && i < contents.SlotCount; i++)
        {
            if (_views[i] == null)
                continue;
            var stack = contents.GetSlot(i);
            if (i == draggedSlot)
                stack = new ItemStack(stack.Item, stack.Count - draggedCount, stack.Wear);
            _views[i].Show(stack, SlotDisplay.LookOf(content, appearance, icons, stack, rules));
        }
        foreach (var row in _rows)
        {
            for (int i = 0; i < row.Icons.Count; i++)
                row.Icons[i].Show(row.Stacks[i], SlotDisplay.LookOf(content, appearance, icons, row.Stacks[i]));
            // Rows fade to 0.35 when the player lacks the inputs. IsRecipeUsable treats only full
            // alpha as usable, so a lit row must stay at 1.
            row.Group.alpha = InventoryActions.HoldsInputsFor(player, row.Recipe) ? 1f : 0.35f;
            // A zero id means nothing is being made, so no row is marked even if a recipe's own id
            // is zero.
            bool making = active != RecipeId.None && row.Recipe.Id == active;
            // IsRecipeMarked tests for exactly this colour, so the marking colour and that check
            // must change together.
            row.Frame.effectColor = making ? UiPalette.CopperOrange : UiPalette.PanelStroke;
            row.Frame.effectDistance = making ? new Vector2(2f, -2f) : new Vector2(1f, -1f);
            // IsRecipeChosen tests for HoverFill, so this colour and that check must change
            // together.
            row.Background.color = chosen != RecipeId.None && row.Recipe.Id == chosen
                ? UiPalette.HoverFill : UiPalette.ListWell;
        }
    }

    /// <summary>Shows the machine's progress.</summary>
    public void SetProgress(float progress)
    {
        // Without a progress bar, such as in a chest, the shown progress stays 0.
        ShownProgress = _progressFill != null ? Mathf.Clamp01(progress) : 0f;
        if (_progressFill != null)
            _progressFill.anchorMax = new Vector2(ShownProgress, 1f);
    }

    /// <summary>Shows the burning fuel; the flame glows while anything is alight.</summary>
    public void SetFuel(float fuel)
    {
        ShownFuel = _fuelFill != null ? Mathf.Clamp01(fuel) : 0f;
        if (_fuelFill != null)
            _fuelFill.anchorMax = new Vector2(ShownFuel, 1f);
        if (_flame != null)
            _flame.color = ShownFuel > 0f ? UiPalette.Warning : UiPalette.SteelGray;
    }

    /// <summary>
    /// Builds the panel for a container: a machine gets its slots, gauges and recipes; a site,
    /// its build body; a chest, its plain grid with a Store Alike button below.
    /// </summary>
    /// <param name="window">The window the slots report to.</param>
    /// <param name="slots">The container's slot count.</param>
    /// <param name="machine">What sits below the slots.</param>
    /// <param name="recipes">The recipes a machine can run, listed below; null for a chest.</param>
    /// <param name="siteBuild">The build a site is being raised toward, or 0.</param>
    private void Build(InventoryWindow window, int slots, MachineType machine,
        IReadOnlyList<Recipe> recipes, RecipeId siteBuild = 0)
    {
        // Object.Destroy takes effect at the end of the frame, so every field is reset below so
        // that nothing keeps pointing into the old panel.
        if (_rect != null)
            Object.Destroy(_rect.gameObject);
        _window = window;
        _views.Clear();
        _rows.Clear();
        _siteRows.Clear();
        _siteBody = null;
        _siteBuild = null;
        _siteHeader = null;
        _recipes = recipes;
        _slotCount = slots;
        _builtBuild = siteBuild;
        // Recipes are ignored when there is no machine.
        int recipeCount = machine != null && recipes != null ? recipes.Count : 0;
        _progressFill = null;
        _fuelFill = null;
        _flame = null;
        _tankText = null;
        _tankFill = null;
        _tankCapacity = 0;
        _powerText = null;
        _storeAlike = null;
        _serveHint = null;
        _builtFor = machine;

        // The crafting grid's slots set the size: whatever it is scaled to, the panel's slots
        // match it.
        var likeLayout = _likeGrid != null ? _likeGrid.GetComponent<GridLayoutGroup>() : null;
        // Without a crafting grid to copy, cells fall back to 64 by 64 with 6 spacing. RedrawSite
        // uses the same fallbacks, and the two must agree.
        var cell = likeLayout != null ? likeLayout.cellSize : new Vector2(64f, 64f);
        var spacing = likeLayout != null ? likeLayout.spacing : new Vector2(6f, 6f);
        // Rows round up, and there is always at least one. For example, 12 slots gives 3 rows, and
        // 0 slots still keeps one row's height.
        int rows = Mathf.Max(1, (slots + Columns - 1) / Columns);
        // For example, five 64-wide cells with four 6-wide gaps gives 344.
        float contentWidth = Columns * cell.x + (Columns - 1) * spacing.x;
        float fuelHeight = machine != null && machine.BurnsFuel ? cell.y + MachineRowGap : 0f;
        // When a machine has both a tank and power, the two status lines stack, so the status
        // space doubles.
        float statusHeight = machine != null && machine.HasTank
            && machine.Power != default(PowerKind) ? StatusHeight * 2f
            : StatusHeight;
        float sidesHeight = (machine != null ? SidesHeight(machine, cell, spacing) : 0f)
            + fuelHeight + statusHeight;
        // For example, 3 recipes takes 10 + 28 + 3 × (48 + 6) = 200.
        float recipesHeight = recipeCount > 0 ? RecipesGap + RecipesHeaderHeight + recipeCount * (RecipeRowHeight + RecipeRowGap) : 0f;
        float contentHeight = machine != null && machine.IsSite
            ? SiteHeight(recipes, siteBuild, slots, cell, spacing)
            : machine != null ? sidesHeight + recipesHeight
                : rows * cell.y + (rows - 1) * spacing.y;
        // Only a chest gets room below its grid for the Store Alike button.
        float hintExtra = machine == null ? ButtonHeight + MachineRowGap : 0f;

        _rect = new GameObject("Container Panel", typeof(RectTransform), typeof(Image),
            typeof(Outline)).GetComponent<RectTransform>();
        _rect.SetParent(_windowPanel, false);
        // Anchored to the window panel's top-left but pivoting on its own top-right, so the panel
        // hangs to the left of the window, Gap away.
        _rect.anchorMin = _rect.anchorMax = new Vector2(0f, 1f);
        _rect.pivot = new Vector2(1f, 1f);
        _rect.anchoredPosition = new Vector2(-Gap, 0f);
        // The 36 added to the width is Padding 18 on each side.
        _rect.sizeDelta = new Vector2(contentWidth + HintHeight, PanelHeight(contentHeight + hintExtra));
        _rect.GetComponent<Image>().color = UiPalette.Panel;
        var outline = _rect.GetComponent<Outline>();
        outline.effectColor = UiPalette.PanelStroke;
        outline.effectDistance = new Vector2(1f, -1f);
        var accent = new GameObject("Accent", typeof(RectTransform), typeof(Image))
            .GetComponent<RectTransform>();
        accent.SetParent(_rect, false);
        accent.anchorMin = new Vector2(0f, 1f);
        accent.anchorMax = new Vector2(1f, 1f);
        accent.pivot = new Vector2(0.5f, 1f);
        accent.sizeDelta = new Vector2(0f, 4f);
        var accentImage = accent.GetComponent<Image>();
        accentImage.color = UiPalette.CopperOrange;
        accentImage.raycastTarget = false;

        _title = GameFont.CreateText(_rect, "Title", UiPalette.BoneWhite, 28);
        _title.fontStyle = FontStyle.Bold;
        _title.alignment = TextAnchor.MiddleLeft;
        Place(_title.rectTransform, Padding, -12f, contentWidth, HintHeight);
        _serveHint = GameFont.CreateText(_rect, "Serve Hint", UiPalette.MutedText, HintFontSize);
        _serveHint.alignment = TextAnchor.UpperLeft;
        _serveHint.horizontalOverflow = HorizontalWrapMode.Wrap;
        var r = _serveHint.rectTransform;
        r.anchorMin = r.anchorMax = r.pivot = Vector2.zero;
        r.anchoredPosition = new Vector2(Padding, 9f);
        r.sizeDelta = new Vector2(contentWidth, HintHeight);
        LocalizedLabel.Attach(_serveHint, machine == null ? "container.serve_hint_chest"
            : machine.IsSite ? "container.serve_hint_site" : "container.serve_hint_machine");
        // A site is checked before the plain machine branch because a site is also a non-null
        // MachineType.
        if (machine is { IsSite: true })
        {
            BuildSiteBody(window, slots, recipes, siteBuild, cell, spacing, contentWidth, contentHeight);
            return;
        }
        if (machine != null)
        {
            BuildMachine(window, machine, cell, spacing, contentWidth);
            if (recipeCount > 0)
                BuildRecipes(window, recipes, -TitleHeight - sidesHeight - RecipesGap, contentWidth);
            return;
        }

        var grid = new GameObject("Container Grid", typeof(RectTransform), typeof(GridLayoutGroup))
            .GetComponent<RectTransform>();
        grid.SetParent(_rect, false);
        Place(grid, Padding, -TitleHeight, contentWidth, contentHeight);
        var layout = grid.GetComponent<GridLayoutGroup>();
        layout.cellSize = cell;
        layout.spacing = spacing;
        layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        layout.constraintCount = Columns;
        for (int i = 0; i < slots; i++)
        {
            var view = Object.Instantiate(_slotTemplate, grid, false);
            view.name = $"Container Slot {i + 1}";
            view.gameObject.SetActive(true);
            // Numbering from FirstSlot lets the window tell container slots from the player's own.
            view.Bind(window, FirstSlot + i);
            _views.Add(view);
        }

        // The control under a chest: a way to file everything of a plain stack away.
        _storeAlike = UiButtons.Create(_rect, "Store Alike", "container.store_alike", UiIcon.None, primary: false, fontSize: 16, label: out _);
        Place(_storeAlike.transform as RectTransform, Padding,
            -TitleHeight - contentHeight - MachineRowGap,
            contentWidth, ButtonHeight);
        _storeAlike.onClick.AddListener(window.StoreAlike);
    }
    /// <summary>
    /// The panel's height for a body of <paramref name="content"/> under its slots: the heading,
    /// the body, the help line, and a margin.
    /// </summary>
    private static float PanelHeight(float content) =>
        TitleHeight + content + HintGap + HintHeight + Padding;

    /// <summary>
    /// The body's height for a site: the line showing what is built, the materials in full, the
    /// container, the controls — or the choice of builds with 0 chosen, its rows grid-sized so
    /// the picked cells can copy their size.
    /// </summary>
    private static float SiteHeight(IReadOnlyList<Recipe> recipes, RecipeId build,
        int slots, Vector2 cell, Vector2 spacing)
    {
        // With no build chosen, or an id not in the list, the body is the choice grid. For
        // example, 7 recipes makes 2 rows: 28 + 2 × (64 + 6) = 168.
        if (build == 0 || recipes == null || !TryFind(recipes, build, out var recipe))
        {
            int cells = recipes != null ? recipes.Count : 0;
            int rows = Mathf.Max(1, (cells + Columns - 1) / Columns);
            return RecipesHeaderHeight + rows * (cell.y + spacing.y);
        }
        // Unlike the chest grid, zero slots here gives zero slot rows.
        int slotRows = (slots + Columns - 1) / Columns;
        // This sum must mirror BuildSiteBody's layout step for step: header, one row per material,
        // gap, bar, gap, slot rows, gap, button. Changing one without the other clips or pads the
        // panel.
        return RecipesHeaderHeight + recipe.Inputs.Count * (RecipeRowHeight + RecipeRowGap) + MachineRowGap
            + BarHeight + MachineRowGap
            + slotRows * (cell.y + spacing.y) + MachineRowGap + ButtonHeight;
    }

    private static bool TryFind(IReadOnlyList<Recipe> recipes, RecipeId id, out Recipe found)
    {
        foreach (var recipe in recipes)
            if (recipe.Id == id)
            {
                found = recipe;
                return true;
            }
        found = null;
        return false;
    }

    /// <summary>
    /// Fills the body beneath the heading: the choice of builds, or — once the site has one —
    /// what to haul there with how much has come, the progress bar, the container, and the
    /// cancel button. It is rebuilt whenever <see cref="Redraw"/> sees the chosen build change.
    /// </summary>
    private void BuildSiteBody(InventoryWindow window, int slots, IReadOnlyList<Recipe> recipes, RecipeId build,
        Vector2 cell, Vector2 spacing, float width, float height)
    {
        _siteBody = new GameObject("Site", typeof(RectTransform)).GetComponent<RectTransform>();
        _siteBody.SetParent(_rect, false);
        Place(_siteBody, Padding, -TitleHeight, width, height);
        // Records the build so RedrawSite can tell when the chosen one has changed.
        _builtBuild = build;
        // The views and rows belonged to the old body, which is being destroyed.
        _views.Clear();
        _rows.Clear();
        _siteRows.Clear();
        _progressFill = null;

        var line = GameFont.CreateText(_siteBody, "Site Header", UiPalette.MutedText, 18);
        line.fontStyle = FontStyle.Bold;
        line.alignment = TextAnchor.MiddleLeft;
        line.raycastTarget = false;
        Place(line.rectTransform, 0f, 0f, width, RecipesHeaderHeight);
        float y = -RecipesHeaderHeight;
        // An id missing from the list falls back to the choice of builds, as SiteHeight does.
        if (build == 0 || recipes == null || !TryFind(recipes, build, out var recipe))
        {
            _siteBuild = null;
            LocalizedLabel.Attach(line, "site.builds", upperCase: true);
            for (int i = 0; recipes != null && i < recipes.Count; i++)
            {
                var made = recipes[i];
                var row = new GameObject($"Build {made.Id}", typeof(RectTransform), typeof(Image),
                    typeof(CanvasGroup), typeof(Outline)).GetComponent<RectTransform>();
                row.SetParent(_siteBody, false);
                // Cells fill left to right, Columns per row. For example, build 7 sits in column 2
                // of row 1.
                Place(row, i % Columns * (cell.x + spacing.x), y - i / Columns * (cell.y + spacing.y),
                    cell.x, cell.y);
                var result = new RecipeRow { Recipe = made, Rect = row,
                    Background = row.GetComponent<Image>(), Group = row.GetComponent<CanvasGroup>(),
                    Frame = row.GetComponent<Outline>() };
                result.Background.color = UiPalette.ListWell;
                result.Frame.effectColor = UiPalette.PanelStroke;
                var icon = CraftSlotView.Create(row, $"Item {made.Output.Item}", cell.x - 8f);
                Place(icon.transform as RectTransform, 4f, -4f, cell.x - 8f, cell.y - 8f);
                var output = made.Output;
                icon.Bind(
                    (button, shift) => window.LoadRecipe(made, button, shift),
                    hovered => window.PointRecipeItem(hovered ? output : ItemStack.Empty));
                result.Icons.Add(icon);
                result.Stacks.Add(output);
                _rows.Add(result);
            }
            return;
        }
        // _siteHeader is set only once a build is chosen. RedrawSite returns on a null _siteBuild
        // before touching it.
        _siteBuild = recipe;
        _siteHeader = line;
        foreach (var wanted in recipe.Inputs)
        {
            var span = new GameObject($"Material {wanted.Item}", typeof(RectTransform), typeof(Image))
                .GetComponent<RectTransform>();
            span.SetParent(_siteBody, false);
            Place(span, 0f, y, width, RecipeRowHeight);
            var back = span.GetComponent<Image>();
            back.color = UiPalette.ListWell;
            back.raycastTarget = false;
            var icon = CraftSlotView.Create(span, $"Item {wanted.Item}", RecipeIconSize);
            Place(icon.transform as RectTransform, 6f, -4f, RecipeIconSize, RecipeIconSize);
            var stack = wanted;
            icon.Bind(null, hovered => window.PointRecipeItem(hovered ? stack : ItemStack.Empty));
            var count = GameFont.CreateText(span, "Count", UiPalette.BoneWhite, 20);
            count.alignment = TextAnchor.MiddleRight;
            count.raycastTarget = false;
            Place(count.rectTransform, RecipeIconSize + 12f, 0f,
                width - RecipeIconSize - 12f * 2f, RecipeRowHeight);
            _siteRows.Add(new SiteRow { Icon = icon, Stack = wanted, Count = count });
            y -= RecipeRowHeight + RecipeRowGap;
        }
        y -= MachineRowGap;
        // AddBar places the bar under _rect. It is moved into the site body and placed again
        // there, so the first position does not matter.
        _progressFill = AddBar("Progress", Padding, -TitleHeight + y, width, UiPalette.CopperOrange);
        var barRect = (RectTransform)_progressFill.transform.parent;
        barRect.SetParent(_siteBody, false);
        Place(barRect, 0f, y, width, BarHeight);
        // Drops 28, which is BarHeight 14 plus MachineRowGap 14. This keeps the slots' top in step
        // with the BarHeight + MachineRowGap that SiteHeight counts.
        y -= RecipesHeaderHeight;
        for (int i = 0; i < slots; i++)
        {
            var view = Object.Instantiate(_slotTemplate, _siteBody, false);
            view.name = $"Site Slot {i + 1}";
            view.gameObject.SetActive(true);
            view.Bind(window, FirstSlot + i);
            Place(view.transform as RectTransform, (i % Columns) * (cell.x + spacing.x),
                y - (i / Columns) * (cell.y + spacing.y), cell.x, cell.y);
            _views.Add(view);
        }
        int slotRows = (slots + Columns - 1) / Columns;
        y -= slotRows * (cell.y + spacing.y) + MachineRowGap;
        var cancel = UiButtons.Create(_siteBody, "Cancel Build", "site.cancel",
            UiIcon.None, primary: false, fontSize: 18, label: out _);
        Place(cancel.transform as RectTransform, 0f, y, width, ButtonHeight);
        cancel.onClick.AddListener(window.CancelSiteBuild);
    }

    /// <summary>
    /// Repaints the site: rebuilds its body when the chosen build changes, then shows the
    /// build's name and how much of each material has been delivered.
    /// </summary>
    private void RedrawSite(GameContent content, BlockAppearance appearance, BlockIcons icons,
        Inventory contents, RecipeId chosen)
    {
        if (chosen != _builtBuild && _window != null)
        {
            // Only the body is destroyed; the panel, heading and hint line stay.
            Object.Destroy(_siteBody.gameObject);
            var grid = _likeGrid != null ? _likeGrid.GetComponent<GridLayoutGroup>() : null;
            var cell = grid != null ? grid.cellSize : new Vector2(64f, 64f);
            var spacing = grid != null ? grid.spacing : new Vector2(6f, 6f);
            float contentWidth = Columns * cell.x + (Columns - 1) * spacing.x;
            float height = SiteHeight(_recipes, chosen, _slotCount, cell, spacing);
            // The panel is resized to fit the new body before the body is built into it.
            _rect.sizeDelta = new Vector2(contentWidth + HintHeight,
                PanelHeight(height));
            BuildSiteBody(_window, _slotCount, _recipes, chosen, cell, spacing, contentWidth, height);
            // Forces the next TurnGroupIcons to repaint, since the new body's icons have never
            // been stepped through the group cycle.
            _groupStep = -1;
        }
        if (_siteBuild == null)
            return;
        _siteHeader.text = SlotDisplay.ItemName(content, _siteBuild.Output.Item).ToUpperInvariant();
        var delivered = InteractionRules.SiteDelivered(_siteBuild, contents);
        var culture = CultureInfo.InvariantCulture;
        // Bounded by both lengths, so a delivered array of a different length cannot index past
        // either list.
        for (int i = 0; i < _siteRows.Count && i < delivered.Length; i++)
        {
            var row = _siteRows[i];
            row.Icon.Show(row.Stack, SlotDisplay.LookOf(content, appearance, icons, row.Stack));
            // For example, "3 / 10", with digits the same in every culture.
            row.Count.text = delivered[i].ToString(culture) + " / " + row.Stack.Count.ToString(culture);
            // Materials fully delivered are muted so the ones still wanted stand out.
            row.Count.color = delivered[i] >= row.Stack.Count ? UiPalette.MutedText : UiPalette.BoneWhite;
        }
    }

    private static float SidesHeight(MachineType machine, Vector2 cell, Vector2 spacing)
    {
        int rows = Mathf.Max(machine.Inputs, machine.Outputs);
        // With no inputs and no outputs this returns -MachineRowGap, so the gap added after the
        // slots cancels out. For example, 2 rows of 64 with 6 spacing gives 134.
        return rows <= 0 ? -MachineRowGap : rows * cell.y + (rows - 1) * spacing.y;
    }

    private void BuildMachine(InventoryWindow window, MachineType machine,
        Vector2 cell, Vector2 spacing, float width)
    {
        float sidesHeight = SidesHeight(machine, cell, spacing);
        float gaugeX = Padding + cell.x + Gap;
        // The gauges fill the space between the input and output columns. For example, 344 − 128 −
        // 32 = 184.
        float gaugeWidth = width - cell.x * 2f - Gap * 2f;
        float rowY = -TitleHeight - sidesHeight - MachineRowGap;
        float yBelow;
        for (int i = 0; i < machine.Inputs; i++)
            AddMachineSlot(window, machine.InputSlot(i), $"Input Slot {i + 1}", Padding,
                -TitleHeight - i * (cell.y + spacing.y), cell);
        if (machine.Inputs > 0)
            _progressFill = AddBar("Progress", gaugeX, -TitleHeight - (sidesHeight - BarHeight) * 0.5f,
                gaugeWidth, UiPalette.CopperOrange);
        for (int i = 0; i < machine.Outputs; i++)
            AddMachineSlot(window, machine.OutputSlot(i), $"Output Slot {i + 1}",
                Padding + width - cell.x, -TitleHeight - i * (cell.y + spacing.y), cell);

        // Without fuel, the status lines start just below the slots. With fuel, they move below
        // the fuel row.
        yBelow = -TitleHeight - sidesHeight - 4f;
        if (machine.BurnsFuel)
        {
            AddMachineSlot(window, machine.FuelSlot, "Fuel Slot", Padding, rowY, cell);
            _flame = new GameObject("Flame", typeof(RectTransform), typeof(RawImage))
                .GetComponent<RawImage>();
            _flame.transform.SetParent(_rect, false);
            Place(_flame.rectTransform, gaugeX, rowY - (cell.y - FlameSize) * 0.5f, FlameSize, FlameSize);
            _flame.texture = ButtonIcon.TextureOf(UiIcon.Flame);
            _flame.raycastTarget = false;
            float fireX = gaugeX + FlameSize + 8f;
            _fuelFill = AddBar("Fire", fireX, rowY - (cell.y - BarHeight) * 0.5f,
                gaugeX + gaugeWidth - fireX, UiPalette.Warning);
            yBelow = rowY - cell.y - 4f;
        }
        if (machine.Power == PowerKind.Mechanical)
        {
            // With a tank, its line takes yBelow and the power line sits one status line lower.
            float addY = machine.HasTank ? yBelow - StatusHeight : yBelow;
            var iconImage = new GameObject("Gear", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            iconImage.transform.SetParent(_rect, false);
            Place(iconImage.rectTransform, Padding, addY - 5f, 16f, 16f);
            iconImage.texture = ButtonIcon.TextureOf(UiIcon.Gear);
            iconImage.color = UiPalette.MutedText;
            iconImage.raycastTarget = false;
            _powerText = GameFont.CreateText(_rect, "Power", UiPalette.MutedText, 16);
            _powerText.alignment = TextAnchor.MiddleLeft;
            _powerText.raycastTarget = false;
            _powerText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _powerText.verticalOverflow = VerticalWrapMode.Truncate;
            _powerText.resizeTextForBestFit = true;
            _powerText.resizeTextMinSize = HintFontSize;
            _powerText.resizeTextMaxSize = 16;
            Place(_powerText.rectTransform, Padding + 16f + 6f, addY, width - 16f - 6f, RecipeArrowWidth);
        }
        if (machine.HasTank)
        {
            _tankCapacity = machine.TankLiters;

            _tankText = GameFont.CreateText(_rect, "Tank", UiPalette.BoneWhite, 16);
            _tankText.alignment = TextAnchor.MiddleLeft;
            _tankText.raycastTarget = false;
            _tankText.horizontalOverflow = HorizontalWrapMode.Overflow;
            Place(_tankText.rectTransform, Padding, yBelow, 190f,
                RecipeArrowWidth);
            // 208 is Padding 18 plus the 190-wide tank text, so the bar starts where the text
            // ends.
            _tankFill = AddBar("Tank Gauge", 208f, yBelow - (RecipeArrowWidth - BarHeight) * 0.5f,
                width - 190f, UiPalette.ElectricCyan);
            // Resetting the cache makes SetTank(0) below draw the text, which would otherwise be
            // skipped if 0 was last shown.
            _shownWater = -1;
            SetTank(0);
        }
    }

    /// <summary>
    /// The machine's recipes, one row each below its slots: every input, the outputs likewise,
    /// and how long the run takes. A framed row marks the recipe the machine is making; the
    /// others dim until the player holds what they need. Clicking a row loads its recipe.
    /// </summary>
    private void BuildRecipes(InventoryWindow window, IReadOnlyList<Recipe> recipes,
        float top, float width)
    {
        var heading = GameFont.CreateText(_rect, "Recipes Header", UiPalette.MutedText, 18);
        heading.fontStyle = FontStyle.Bold;
        heading.alignment = TextAnchor.MiddleLeft;
        heading.raycastTarget = false;
        Place(heading.rectTransform, Padding, top, width, RecipesHeaderHeight);
        LocalizedLabel.Attach(heading, "machine.recipes", upperCase: true);

        float y = top - RecipesHeaderHeight;
        var culture = CultureInfo.InvariantCulture;
        foreach (var recipe in recipes)
        {
            var row = new RecipeRow { Recipe = recipe };
            var rect = new GameObject($"Recipe {recipe.Id}", typeof(RectTransform), typeof(Image),
                typeof(CanvasGroup), typeof(Outline)).GetComponent<RectTransform>();
            rect.SetParent(_rect, false);
            Place(rect, Padding, y, width, RecipeRowHeight);
            row.Rect = rect;
            row.Background = rect.GetComponent<Image>();
            row.Background.color = UiPalette.ListWell;
            row.Group = rect.GetComponent<CanvasGroup>();
            row.Frame = rect.GetComponent<Outline>();
            row.Frame.effectColor = UiPalette.PanelStroke;
            row.Frame.effectDistance = new Vector2(1f, -1f);
            // Clicking a row, but not dragging across it, loads that recipe.
            var clickedRecipe = recipe;
            var trigger = rect.gameObject.AddComponent<EventTrigger>();
            var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
            entry.callback.AddListener(data =>
            {
                var pointer = (PointerEventData)data;
                // A click that ends a drag does not load the recipe.
                if (!pointer.dragging)
                    window.LoadRecipe(clickedRecipe, pointer.button, InventoryWindow.IsShiftHeld());
            });
            trigger.triggers.Add(entry);
            // x advances as each icon and separator is placed, and the time label takes whatever
            // width is left.
            float x = RecipeRowGap;
            for (int i = 0; i < recipe.Inputs.Count; i++)
            {
                if (i > 0)
                    x = AddSeparator(rect, "+", x, RecipeSeparatorWidth);
                x = AddRecipeIcon(window, row, rect, recipe.Inputs[i], x);
            }
            x = AddSeparator(rect, "»", x, RecipeArrowWidth);
            for (int i = 0; i < recipe.Outputs.Count; i++)
            {
                if (i > 0)
                    x = AddSeparator(rect, "+", x, RecipeSeparatorWidth);
                x = AddRecipeIcon(window, row, rect, recipe.Outputs[i], x);
            }
            var time = GameFont.CreateText(rect, "Time", UiPalette.MutedText, 16);
            time.alignment = TextAnchor.MiddleRight;
            time.raycastTarget = false;
            Place(time.rectTransform, x, 0f, width - x - 8f, RecipeRowHeight);
            // Ticks are shown as seconds at 50 per second. For example, 125 ticks shows 2.5, and
            // 100 shows 2.
            time.text = Texts.Get("craft.seconds", (recipe.Ticks / 50f).ToString("0.#", culture));
            _rows.Add(row);
            y -= RecipeRowHeight + RecipeRowGap;
        }
    }
    /// <summary>Adds one recipe stack's icon to a row and returns the x after it.</summary>
    private float AddRecipeIcon(InventoryWindow window, RecipeRow row, RectTransform parent,
        ItemStack stack, float x)
    {
        var icon = CraftSlotView.Create(parent, $"Item {stack.Item}", RecipeIconSize);
        Place(icon.transform as RectTransform, x, -4f, RecipeIconSize, RecipeIconSize);
        // The recipe loads when the icon is pressed, as when the row is.
        var recipe = row.Recipe;
        icon.Bind(
            (button, shift) =>
            {
                window.LoadRecipe(recipe, button, shift);
            },
            hovered => window.PointRecipeItem(hovered ? stack : ItemStack.Empty));
        // Icons and Stacks stay index-parallel; Redraw and TurnGroupIcons pair them by index.
        row.Icons.Add(icon);
        row.Stacks.Add(stack);
        return x + RecipeIconSize;
    }

    private static float AddSeparator(RectTransform parent, string text, float x, float width)
    {
        var sign = GameFont.CreateText(parent, "Separator", UiPalette.SteelGray, 20);
        sign.alignment = TextAnchor.MiddleCenter;
        sign.raycastTarget = false;
        sign.text = text;
        Place(sign.rectTransform, x, 0f, width, RecipeRowHeight);
        return x + width;
    }

    /// <summary>
    /// Adds a gauge's background bar, its fill, and returns the fill — stretched along its
    /// width to the progress shown.
    /// </summary>
    private RectTransform AddBar(string name, float x, float y, float width, Color colour)
    {
        var bar = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
        bar.SetParent(_rect, false);
        Place(bar, x, y, width, BarHeight);
        var barImage = bar.GetComponent<Image>();
        barImage.color = UiPalette.ListWell;
        barImage.raycastTarget = false;

        var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image))
            .GetComponent<RectTransform>();
        fill.SetParent(bar, false);
        // The fill starts empty. Its right anchor is set to the shown fraction, and its zero
        // offsets make it span exactly the anchors.
        fill.anchorMin = Vector2.zero;
        fill.anchorMax = new Vector2(0f, 1f);
        fill.offsetMin = fill.offsetMax = Vector2.zero;
        var fillImage = fill.GetComponent<Image>();
        fillImage.color = colour;
        fillImage.raycastTarget = false;
        return fill;
    }

    private void AddMachineSlot(InventoryWindow window, int slot, string name, float x, float y,
        Vector2 cell)
    {
        var view = Object.Instantiate(_slotTemplate, _rect, false);
        view.name = name;
        view.gameObject.SetActive(true);
        view.Bind(window, FirstSlot + slot);
        Place(view.transform as RectTransform, x, y, cell.x, cell.y);
        // Pads _views with nulls so that a view's index always equals its container slot index,
        // whatever order the slots are added in. Redraw skips the nulls, and a second view for the
        // same slot replaces the first.
        while (_views.Count <= slot)
            _views.Add(null);
        _views[slot] = view;
    }

    /// <summary>Pins a rect's top-left corner to a position and fixes its size.</summary>
    private static void Place(RectTransform rect, float x, float y, float width, float height)
    {
        // y grows upward, so positions below the top are negative.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
    }

}
