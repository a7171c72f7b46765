using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Looks;
using VoxelGame.Player;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// Opens with E, shows the inventory, and lets items be dragged around.
    /// Builds its slots from a template so no slot needs to be placed by hand,
    /// and works from <see cref="PlayerInventory"/> alone, so the same window
    /// serves singleplayer and a server.
    ///
    /// Dropping a stack onto a slot requests a move; dropping it outside the
    /// window requests a drop. The inventory does not change here. The
    /// simulation answers, and the inventory's Changed event brings the slots
    /// up to date.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class InventoryWindow : MonoBehaviour, IModalWindow
    {
        [SerializeField]
        [Tooltip("Shown while the window is open. Dropping a stack outside it throws the stack.")]
        private RectTransform _panel;

        [SerializeField]
        [Tooltip("Copied once per slot. Kept inactive.")]
        private InventorySlotView _slotTemplate;

        [SerializeField]
        [Tooltip("Receives the backpack slots (e.g. a GridLayoutGroup).")]
        private RectTransform _backpackGrid;

        [SerializeField]
        [Tooltip("Receives the hotbar slots.")]
        private RectTransform _hotbarRow;

        [Header("Drag Icon")]
        [SerializeField]
        [Tooltip("Follows the pointer while a stack is dragged. Its graphics must not be raycast targets.")]
        private RectTransform _dragIcon;

        [SerializeField]
        [Tooltip("Shows the dragged block's 3D icon.")]
        private RawImage _dragImage;

        [SerializeField]
        [Tooltip("Shown instead of the icon when there is none.")]
        private Image _dragSwatch;

        [SerializeField] private Text _dragCount;

        [Header("Scene")]
        [SerializeField] private PlayerInventory _playerInventory;

        [SerializeField]
        [Tooltip("Source of the swatch colours.")]
        private BlockAppearance _blockAppearance;

        [SerializeField]
        [Tooltip("Source of the 3D block icons. Without it the slots show colour swatches.")]
        private BlockIcons _blockIcons;

        [SerializeField]
        [Tooltip("Lets one window open at a time (not over the pause menu or the chat) and silences the player while one is.")]
        private ModalWindows _modals;

        private readonly List<InventorySlotView> _slots = new List<InventorySlotView>();
        private readonly List<RectTransform> _windowAreas = new List<RectTransform>();

        [Header("Gamepad")]
        [SerializeField]
        [Tooltip("Seconds a held direction waits before the cursor starts repeating.")]
        [Min(0.05f)]
        private float _repeatDelay = 0.35f;

        [SerializeField]
        [Tooltip("Seconds between steps while a direction is held.")]
        [Min(0.02f)]
        private float _repeatInterval = 0.1f;

        [SerializeField]
        [Tooltip("Marks the slot the gamepad points at. Created in code when empty. Must not be a raycast target.")]
        private RectTransform _gamepadCursor;

        private InputAction _toggleAction;
        private InputAction _navigateAction;
        private readonly List<InputAction> _windowActions = new List<InputAction>();
        private Inventory _inventory;
        private SlotTooltip _tooltip;
        private ItemStack _tooltipStack;

        private int _dragSlot = -1;
        private int _dragCountValue;
        private bool _dropHandled;
        private int _hoveredSlot = -1;
        private int _pointedSlot = -1;
        private Vector3 _cursorPoint;
        private int _cursorSlot;
        private SandboxPicker _picker;
        private ContainerPanel _container;
        private readonly List<IGamepadTargets> _targets = new List<IGamepadTargets>();

        // Container slots and each panel's targets are numbered from these
        // bases, so any number of panels shares the one cursor slot.
        public const int FirstContainerSlot = 10_000;
        /// <summary>
        /// Slot numbers share one integer space. Player slots come first, then the picker's cells
        /// from SlotCount up, container slots from 10_000, and panel targets from 20_000, with
        /// 1_000 numbers per panel. For example, target 7 of the third panel in _targets is 20_000
        /// + 2 * 1_000 + 7 = 22_007.
        /// </summary>
        public const int FirstTargetSlot = 20_000;
        public const int TargetsPerPanel = 1_000;
        private GamepadSlotCursor _cursor;
        private readonly List<(int Target, RectTransform Rect)> _listedTargets =
            new List<(int Target, RectTransform Rect)>();
        private readonly List<InventoryActions.LoadMove> _loadMoves = new List<InventoryActions.LoadMove>();

        public void MoveCursor(int dx, int dy)
        {
            if (_inventory == null || !IsOpen)
            {
                return;
            }

            ShowCursor();
            // from starts as the current slot. If it is still equal after the rules below, no
            // layout rule moved the cursor, and the position fallback takes over.
            int from = _cursorSlot;

            // A panel that owns its own targets reports the next one across;
            // once it runs out the cursor moves to the nearest box that way.
            if (TryTarget(_cursorSlot, out IGamepadTargets panel, out int target))
            {
                if (panel.TryStep(target, dx, dy, out int next))
                {
                    from = TargetSlot(panel, next);
                }
            }
            else if (!IsContainerShown)
            {
                from = InventoryActions.NavigateSlot(_cursorSlot, dx, dy, _inventory.HotbarSize,
                    _inventory.SlotCount, IsPickerShown ? PickerSlots.Count : 0);
            }

            // The slot may not be in the list: the picker shows fewer cells
            // than it has, and a container can be scrolled off screen. Move to
            // the nearest one the way that list is laid out.
            if (from == _cursorSlot)
            {
                from = InventoryActions.NavigateByPosition(_cursorSlot, dx, dy, CursorCentres());
            }

            _cursorSlot = from;
            if (IsPickerSlot(_cursorSlot))
            {
                // The picker's own index is the slot minus SlotCount, so with 36 player slots,
                // slot 40 is picker item 4.
                _picker.Reveal(_cursorSlot - _inventory.SlotCount);
            }

            if (TryTarget(_cursorSlot, out panel, out target))
            {
                // Tells the owning panel which target is now pointed at, so it can follow. Player
                // slots have no owner to tell.
                panel.PointTarget(target);
            }

            PlaceCursor();
        }

        /// <summary>
        /// Moves the cursor onto a slot it has reported.
        /// </summary>
        public void PointCursor(int slot)
        {
            if (_inventory == null || !IsOpen || CursorRect(slot) == null)
            {
                return;
            }

            ShowCursor();
            _cursorSlot = slot;
            if (TryTarget(slot, out IGamepadTargets panel, out int target))
            {
                panel.PointTarget(target);
            }

            PlaceCursor();
        }

        /// <summary>
        /// Whether a picker item is still on screen. The tooltip checks this
        /// before it follows that item down, so a changed search or a new tab
        /// can not leave it describing something the window no longer shows.
        /// </summary>
        public bool IsPickerItemInSight(int pickerIndex)
            => IsPickerShown && _picker.IsInSight(pickerIndex);

        /// <summary>
        /// A click at the cursor: Take on the slot it points at, place the
        /// carried stack when one is in hand, or begin a carry otherwise.
        /// </summary>
        public void PressCursor(bool half)
        {
            if (_inventory == null || !IsOpen)
            {
                return;
            }

            ShowCursor();
            // A half press on a target becomes a right-button press. The target gets the press
            // without shift.
            if (TryTarget(_cursorSlot, out IGamepadTargets panel, out int target))
            {
                // While a stack is carried the click does not reach the panel.
                if (!IsDragging)
                {
                    panel.PressTarget(target, half ? PointerEventData.InputButton.Right
                        : PointerEventData.InputButton.Left, false);
                }
            }
            else if (IsDragging)
            {
                DropOnSlot(_cursorSlot);
            }
            else
            {
                BeginDrag(_cursorSlot, half);
            }

            PlaceCursor();
        }

        public void StepTabs(int step)
        {
            if (_inventory == null || !IsOpen)
            {
                return;
            }

            if (IsPickerShown && IsPickerSlot(_cursorSlot))
            {
                _picker.StepTab(step);
            }
            else
            {
                // A panel with a switcher of its own (the crafting station)
                // sees the press even with the cursor elsewhere.
                foreach (IGamepadTargets panel in _targets)
                {
                    // Unity's == reports a destroyed page as null even though the reference in
                    // _targets is not.
                    if (panel is UnityEngine.Object page && page == null)
                    {
                        continue;
                    }

                    if (panel is IGamepadTabs tabs)
                    {
                        tabs.StepTab(step);
                    }
                }
            }

            if (IsCursorShown)
            {
                PlaceCursor();
            }
        }

        /// <summary>Opens the crafting station's recipe tree.</summary>
        public void OpenRecipeTree()
        {
            if (_inventory == null || !IsOpen || IsDragging)
            {
                return;
            }

            foreach (IGamepadTargets panel in _targets)
            {
                // Only the first crafting panel with a recipe-tree button is opened.
                if (panel is CraftingPanel crafting && crafting != null
                    && crafting.RecipeTreeButton != null)
                {
                    crafting.OpenRecipeTree();
                    return;
                }
            }
        }

        /// <summary>
        /// Leaves the picker's search, puts a carried stack back, or closes
        /// the window when neither applies.
        /// </summary>
        public void CursorBack()
        {
            // The order matters. Back first leaves the search, then puts the carry back, and only
            // then closes.
            if (_picker != null && _picker.LeaveSearch())
            {
                return;
            }

            if (IsDragging)
            {
                CancelDrag();
                return;
            }

            Close();
        }

        /// <summary>
        /// Throws what the cursor holds, or what the slot it points at holds.
        /// </summary>
        public void ThrowAtCursor()
        {
            if (_inventory == null || !IsOpen)
            {
                return;
            }

            ShowCursor();
            if (IsDragging)
            {
                DropOutside();
            }
            else if (_cursorSlot < _inventory.SlotCount && !_inventory.GetSlot(_cursorSlot).IsEmpty)
            {
                _playerInventory.RequestDrop(_cursorSlot, _inventory.GetSlot(_cursorSlot).Count);
            }
        }

        private void ShowCursor()
        {
            if (_cursor != null)
            {
                _cursor.Show();
            }
        }

        /// <summary>
        /// Frames the slot the cursor points at and parks the carried stack's
        /// icon over its corner.
        /// </summary>
        private void PlaceCursor()
        {
            if (_cursor == null)
            {
                return;
            }

            RectTransform rect = CursorRect(_cursorSlot);

            // The slot may have been scrolled off screen, hidden, or torn
            // away since the cursor was pointed at it. Settle it on the
            // nearest one there is.
            if (rect == null && TryTarget(_cursorSlot, out _, out _))
            {
                // _cursorPoint is the last framed centre, so the cursor lands on whatever is now
                // closest to where it was.
                _cursorSlot = NearestTo(_cursorPoint);
                if (TryTarget(_cursorSlot, out IGamepadTargets owner, out int where))
                {
                    owner.PointTarget(where);
                }

                rect = CursorRect(_cursorSlot);
            }

            if (rect == null)
            {
                return;
            }

            // Kept in world space so a later reseat can measure from it even after the box itself
            // is gone.
            _cursorPoint = rect.TransformPoint(rect.rect.center);
            _cursor.FrameSlot(rect);
            if (IsDragging && _cursor.IsShown)
            {
                // 0.3 of the size from the centre puts the icon towards the upper right. On a 64
                // by 64 slot that is 19.2 units right and up of the centre, before the transform.
                MoveDragIcon(rect.TransformPoint(rect.rect.center + rect.rect.size * 0.3f));
            }
        }

        /// <summary>The box the cursor is framing, or null when the slot has none of its own.</summary>
        private RectTransform CursorRect(int slot)
        {
            if (TryTarget(slot, out IGamepadTargets panel, out int target))
            {
                RectTransform rect = panel.TargetAt(target);
                // An inactive target counts as having no box, so the cursor never frames something
                // hidden.
                return rect != null && rect.gameObject.activeInHierarchy ? rect : null;
            }

            InventorySlotView view = SlotViewAt(slot);
            return view != null ? (RectTransform)view.transform : null;
        }

        /// <summary>The shown slot whose centre is nearest the point.</summary>
        private int NearestTo(Vector3 point)
        {
            // With nothing shown, the selected hotbar slot is the answer.
            int best = _inventory != null ? _inventory.SelectedSlot : 0;
            float bestDistance = float.MaxValue;
            foreach ((int slot, float x, float y, _, _) in CursorCentres())
            {
                // Squared distance is enough for comparing and needs no square root. Because the
                // test is strict, the first slot listed wins a tie, which puts player slots ahead
                // of later ones.
                float d = (x - point.x) * (x - point.x) + (y - point.y) * (y - point.y);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = slot;
                }
            }

            return best;
        }

        /// <summary>
        /// Every slot the cursor can rest on, with where it sits and how big
        /// its box is. Containers are included because the cursor reaches
        /// their boxes. One list serves finding a target and reseating it.
        /// </summary>
        private List<(int Slot, float X, float Y, float HalfWidth, float HalfHeight)> CursorCentres()
        {
            var centres = new List<(int, float, float, float, float)>();
            void Add(int slot, RectTransform rect)
            {
                // Null and inactive boxes are left out, so a scrolled-away or hidden box is never
                // a move target.
                if (rect == null || !rect.gameObject.activeInHierarchy)
                {
                    return;
                }

                Vector3 min = rect.TransformPoint(rect.rect.min);
                Vector3 max = rect.TransformPoint(rect.rect.max);
                // Abs keeps the half sizes positive even when the transform flips the corners. For
                // example, min (100, 200) and max (164, 264) give centre (132, 232) and half sizes
                // 32 and 32.
                centres.Add((slot, (min.x + max.x) * 0.5f, (min.y + max.y) * 0.5f,
                    Mathf.Abs(max.x - min.x) * 0.5f, Mathf.Abs(max.y - min.y) * 0.5f));
            }

            for (int i = 0; i < _slots.Count; i++)
            {
                Add(i, _slots[i] != null ? (RectTransform)_slots[i].transform : null);
            }

            if (IsPickerShown)
            {
                for (int i = 0; i < PickerSlots.Count; i++)
                {
                    // Picker cells out of sight are skipped, but the one the cursor rests on stays
                    // in the list, so the position search can still leave it.
                    if (_picker.IsInSight(i) || _cursorSlot == _inventory.SlotCount + i)
                    {
                        Add(_inventory.SlotCount + i, PickerSlots[i] != null
                            ? (RectTransform)PickerSlots[i].transform : null);
                    }
                }
            }

            if (IsContainerShown)
            {
                for (int i = 0; i < _container.Views.Count; i++)
                {
                    Add(FirstContainerSlot + i, _container.Views[i] != null
                        ? (RectTransform)_container.Views[i].transform : null);
                }
            }

            for (int p = 0; p < _targets.Count; p++)
            {
                // Unity's == reports a destroyed object as null even though the interface
                // reference still holds it.
                if (_targets[p] is UnityEngine.Object page && page == null) // a destroyed page is skipped
                {
                    continue;
                }

                // One buffer is reused for each panel in turn. Listed reads it, so it must be
                // called before the next Clear.
                _listedTargets.Clear();
                _targets[p].ListTargets(_listedTargets);
                foreach ((int target, RectTransform rect) in _listedTargets)
                {
                    Add(TargetSlot(_targets[p], target), rect);
                }

                // The target the cursor rests on still counts when the panel
                // does not list it.
                if (TryTarget(_cursorSlot, out IGamepadTargets owner, out int owned) && owner == _targets[p]
                    && !Listed(owned))
                {
                    Add(_cursorSlot, owner.TargetAt(owned));
                }
            }

            return centres;
        }

        /// <summary>
        /// Every slot the cursor could rest on.
        /// </summary>
        public List<int> CursorSlotsShown()
        {
            var shown = new List<int>();
            foreach ((int slot, _, _, _, _) in CursorCentres())
            {
                shown.Add(slot);
            }

            return shown;
        }

        /// <summary>A slot's box on screen.</summary>
        public RectTransform CursorRectOf(int slot)
            => CursorRect(slot);

        private bool Listed(int target)
        {
            foreach ((int listed, _) in _listedTargets)
            {
                if (listed == target)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The view a slot number names, when it names one of this window's
        /// own. The cursor can also rest on a panel's target.
        /// </summary>
        private InventorySlotView SlotViewAt(int slot)
        {
            if (slot >= 0 && slot < _slots.Count)
            {
                return _slots[slot];
            }

            if (IsContainerSlot(slot))
            {
                int view = slot - FirstContainerSlot;
                return !IsContainerShown || view >= _container.Views.Count ? null : _container.Views[view];
            }

            int cell = _inventory != null ? slot - _inventory.SlotCount : -1;
            return IsPickerShown && cell >= 0 && cell < PickerSlots.Count ? PickerSlots[cell] : null;
        }

        /// <summary>The player's inventory panel.</summary>
        public RectTransform Panel => _panel;

        /// <summary>Whether the window is showing.</summary>
        public bool IsOpen
            => _panel != null && _panel.gameObject.activeSelf;

        /// <summary>Whether a stack is being dragged.</summary>
        public bool IsDragging => _dragSlot >= 0;

        /// <summary>The slot the gamepad cursor is resting on.</summary>
        public int CursorSlot => _cursorSlot;

        /// <summary>
        /// The inventory slot under the pointer, or -1.
        /// </summary>
        public int HoveredSlot => _hoveredSlot;
        public bool IsCursorShown => _cursor != null && _cursor.IsShown;

        /// <summary>Whether the description is showing, and what it says.</summary>
        public bool IsTooltipShown => _tooltip != null && _tooltip.IsShown;
        public string TooltipName => _tooltip != null ? _tooltip.Name : string.Empty;
        public string TooltipDetail => _tooltip != null ? _tooltip.Detail : string.Empty;

        /// <summary>The slot widgets, in index order.</summary>
        public IReadOnlyList<InventorySlotView> Slots => _slots;

        /// <summary>
        /// The sandbox picker's slot widgets, in item order, or none.
        /// </summary>
        public IReadOnlyList<InventorySlotView> PickerSlots
            => _picker != null ? _picker.Views : Array.Empty<InventorySlotView>();

        /// <summary>Whether the picker is showing.</summary>
        public bool IsPickerShown
            => _picker != null && _picker.IsShown;

        /// <summary>Which category the picker is showing.</summary>
        public PickerCategory PickerTab
            => _picker != null ? _picker.Tab : PickerCategory.All;

        /// <summary>The Search row's text, as the player has typed it.</summary>
        public string PickerSearchText => _picker != null ? _picker.SearchText : string.Empty;

        /// <summary>Whether the Search row is open and taking keystrokes.</summary>
        public bool IsTypingInPicker => _picker != null && _picker.IsTyping;

        /// <summary>A category's grid, as a tab press would choose it.</summary>
        public void ShowPickerTab(PickerCategory tab) => _picker?.ShowTab(tab);

        /// <summary>Filters every category as though the row had been keyed.</summary>
        public void SearchPicker(string text) => _picker?.Search(text);

        /// <summary>Whether the picker's items outgrew a page.</summary>
        public bool IsPickerScrollbarShown => IsPickerShown && _picker.IsScrollbarShown;

        /// <summary>The open container's slot widgets, in index order, or none.</summary>
        public IReadOnlyList<InventorySlotView> ContainerSlots
            => _container != null && _container.IsShown ? _container.Views : Array.Empty<InventorySlotView>();

        /// <summary>Whether a container is open in the window.</summary>
        public bool IsContainerShown => _container != null && _container.IsShown;

        /// <summary>The open container's machine progress.</summary>
        public float ContainerProgress => _container != null && _container.IsShown ? _container.ShownProgress : 0f;

        /// <summary>The open container's machine fuel.</summary>
        public float ContainerFuel => _container != null && _container.IsShown ? _container.ShownFuel : 0f;

        /// <summary>The open machine's water tank, as the gauge words it; empty when it words none.</summary>
        public string ContainerTankText
            => _container != null && _container.IsShown ? _container.ShownTankText : string.Empty;

        /// <summary>The open machine's power line; empty when it has none.</summary>
        public string ContainerPowerText
            => _container != null && _container.IsShown ? _container.ShownPowerText : string.Empty;

        /// <summary>The open machine's tank fill.</summary>
        public float ContainerTank => _container != null && _container.IsShown ? _container.ShownTank : 0f;

        /// <summary>The recipes the open crafting machine is showing, or none.</summary>
        public IReadOnlyList<Recipe> ContainerRecipes
            => _container != null && _container.IsShown ? _container.ShownRecipes : Array.Empty<Recipe>();

        /// <summary>Whether a shown recipe currently holds all its inputs and room for its outputs.</summary>
        public bool IsContainerRecipeUsable(int index)
            => _container != null && _container.IsShown && _container.IsRecipeUsable(index);

        /// <summary>Whether a shown recipe currently holds every input it needs.</summary>
        public bool IsContainerRecipeMarked(int index)
            => _container != null && _container.IsShown && _container.IsRecipeMarked(index);

        /// <summary>Whether the machine's chooser has picked a shown recipe.</summary>
        public bool IsContainerRecipeChosen(int index)
            => _container != null && _container.IsShown && _container.IsRecipeChosen(index);

        /// <summary>
        /// Makes the open machine's chooser select the recipe, then sends the
        /// moves that load its materials into the machine: Left loads one,
        /// Right five, and Shift is passed on to the loading plan. Through the
        /// server like every other move, so it works in both worlds. Returns
        /// how many moves were sent.
        /// </summary>
        public int LoadRecipe(Recipe recipe, PointerEventData.InputButton button, bool shift)
        {
            if (!IsOpen || _playerInventory == null || !_playerInventory.OpenContainerIsMachine)
            {
                return 0;
            }

            // The recipe is chosen before the loading moves are sent.
            _playerInventory.ChooseRecipe(recipe.Id);
            // Right loads five rounds of the recipe and Left loads one.
            int target = button == PointerEventData.InputButton.Right ? 5 : 1;
            InventoryActions.RecipeLoad(_inventory, _playerInventory.OpenContainer,
                _playerInventory.OpenMachineType, recipe, target, shift, _loadMoves);
            int sent = 0;
            // Only moves the player inventory accepted are counted. A rejected one does not stop
            // the rest.
            foreach (InventoryActions.LoadMove load in _loadMoves)
            {
                if (_playerInventory.RequestMove(ContainerSide.Player, load.FromSlot,
                    ContainerSide.Container, load.ToSlot, load.Count))
                {
                    sent++;
                }
            }

            return sent;
        }

        /// <summary>
        /// Takes the site's chosen recipe back out.
        /// </summary>
        public void CancelSiteBuild()
        {
            if (IsOpen && _playerInventory != null && _playerInventory.OpenMachineType != null
                && _playerInventory.OpenMachineType.IsSite)
            {
                // Choosing default(RecipeId) takes the site's choice back.
                _playerInventory.ChooseRecipe(default(RecipeId));
            }
        }

        /// <summary>
        /// Sets every stack the player holds of a kind the open container
        /// also holds down into it; what there is no room for stays.
        /// </summary>
        public void StoreAlike()
        {
            if (IsOpen && _playerInventory != null)
            {
                _playerInventory.RequestStoreAlike();
            }
        }

        /// <summary>Whether the Store Alike link is shown for the open container.</summary>
        public bool ShowsStoreAlike => _container != null && _container.HasStoreAlike;

        /// <summary>The open container's serving tally; empty unless a serving stand is open.</summary>
        public string ShownServeHint
            => _container != null && _container.IsShown ? _container.ShownServeHint : string.Empty;
        /// <summary>The building site's shown stack counts, or none.</summary>
        public IReadOnlyList<string> ContainerSiteCounts
            => _container != null && _container.IsShown ? _container.ShownSiteCounts : Array.Empty<string>();
        public void PointRecipeItem(ItemStack stack) => _pointedRecipeItem = stack;

        private ItemStack _pointedRecipeItem;

        /// <summary>Whether a slot is one of the open container's, not the player's.</summary>
        public bool IsContainerSlot(int slot) => slot >= FirstContainerSlot && slot < FirstTargetSlot;

        /// <summary>The target number a slot of the cursor names, for the machine's detail.</summary>
        public int ContainerRecipeSlot(int row)
            => _container != null ? TargetSlot(_container, row) : -1;

        /// <summary>The target number an item cell names, for the site to report as shown.</summary>
        public int ContainerSiteMaterialSlot(int index)
            => _container != null && _container.SiteMaterialTarget(index) >= 0
                ? TargetSlot(_container, _container.SiteMaterialTarget(index)) : -1;
        /// <summary>The target number the site's cancel line names, or -1 when none is shown.</summary>
        public int ContainerSiteCancelSlot => _container != null && _container.SiteCancelTarget >= 0
            ? TargetSlot(_container, _container.SiteCancelTarget) : -1;

        /// <summary>
        /// The slot number a panel's target has in the cursor's list, or -1.
        /// </summary>
        public int TargetSlot(IGamepadTargets panel, int target)
        {
            int first = _targets.IndexOf(panel);
            // Returns -1 when the panel was never added or the target does not fit in its 1_000
            // numbers. Without that limit, one panel's targets would run into the next panel's
            // range.
            return first < 0 || target < 0 || target >= TargetsPerPanel
                ? -1 : FirstTargetSlot + first * TargetsPerPanel + target;
        }

        private bool TryTarget(int slot, out IGamepadTargets panel, out int target)
        {
            // This undoes TargetSlot. Slot 22_007 gives offset 2_007, so panel index 2 and target
            // 7. Slots below 20_000 give a negative offset, and slots past the last panel's range
            // give an index outside _targets; both return false.
            int offset = slot - FirstTargetSlot;
            int index = offset >= 0 ? offset / TargetsPerPanel : -1;
            if (index >= 0 && index < _targets.Count)
            {
                panel = _targets[index];
                target = offset % TargetsPerPanel;
                return true;
            }

            panel = null;
            target = -1;
            return false;
        }

        private ContainerSide SideOf(int slot) => IsContainerSlot(slot) ? ContainerSide.Container : ContainerSide.Player;

        /// <summary>
        /// Player and picker numbers pass through unchanged, and container numbers lose their base,
        /// so 10_003 becomes 3. Use it only together with SideOf or InventoryAt, because 3 alone
        /// does not say which inventory is meant.
        /// </summary>
        private static int IndexOf(int slot) => slot < FirstContainerSlot ? slot : slot - FirstContainerSlot;

        private Inventory InventoryAt(int slot) => IsContainerSlot(slot) ? _playerInventory.OpenContainer : _inventory;

        private bool IsItemSlot(int slot)
        {
            // False for negative numbers, for picker cells (their index is at least SlotCount),
            // and for container numbers while no container is open (OpenContainer is then null).
            Inventory inventory = slot >= 0 ? InventoryAt(slot) : null;
            return inventory != null && IndexOf(slot) < inventory.SlotCount;
        }

        /// <summary>Whether a slot is one of the picker's own.</summary>
        public bool IsPickerSlot(int slot)
            => _inventory != null && slot >= _inventory.SlotCount
            && slot < _inventory.SlotCount + PickerSlots.Count;

        private ItemId PickerItem(int slot) => _picker != null ? _picker.ItemAt(slot - _inventory.SlotCount) : ItemId.Unset;

        private ItemStack DraggedStack
            => IsPickerSlot(_dragSlot)
                ? new ItemStack(PickerItem(_dragSlot), _dragCountValue)
                : InventoryAt(_dragSlot).GetSlot(IndexOf(_dragSlot)).WithCount(_dragCountValue);

        /// <summary>
        /// Supplies every scene reference at once. For a host that builds the
        /// window rather than having it wired in the inspector.
        /// </summary>
        public void Configure(RectTransform panel,
                              InventorySlotView slotTemplate,
                              RectTransform backpackGrid,
                              RectTransform hotbarRow,
                              RectTransform dragIcon,
                              Image dragSwatch,
                              Text dragCount,
                              PlayerInventory playerInventory,
                              BlockAppearance blockAppearance,
                              ModalWindows modals,
                              BlockIcons blockIcons = null,
                              RawImage dragImage = null)
        {
            _blockIcons = blockIcons;
            _dragImage = dragImage;
            _panel = panel;
            _slotTemplate = slotTemplate;
            _backpackGrid = backpackGrid;
            _hotbarRow = hotbarRow;
            _dragIcon = dragIcon;
            _dragSwatch = dragSwatch;
            _dragCount = dragCount;
            _playerInventory = playerInventory;
            _blockAppearance = blockAppearance;
            _modals = modals;
        }

        /// <summary>
        /// Extends the area that does not send a dragged stack outside. For
        /// example the crafting recipe list, which is not part of the inventory panel.
        /// </summary>
        public void AddWindowArea(RectTransform area)
        {
            if (area != null && !_windowAreas.Contains(area))
            {
                _windowAreas.Add(area);
            }
        }

        /// <summary>Extends what the gamepad can point at, after the slots.</summary>
        public void AddGamepadTargets(IGamepadTargets panel)
        {
            if (panel != null && !_targets.Contains(panel))
            {
                _targets.Add(panel);
            }
        }

        /// <summary>
        /// Opens the window, through the shared modal rule so it and the
        /// pause menu and the chat do not cover one another, and so the player
        /// stops moving while it is up. Does nothing when another window holds
        /// the screen.
        /// </summary>
        public void Open()
        {
            // && binds tighter than ||. An open window returns at once. Without _modals the window
            // always opens, and with them it opens only when TryOpen agrees.
            if (IsOpen || _modals != null && !_modals.TryOpen(this))
            {
                return;
            }

            SetOpen(true);
        }

        public void Close()
        {
            SetOpen(false);
        }

        public void Toggle()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// Picks a stack up. With <paramref name="half"/> set only part of it
        /// is taken (right-click).
        /// </summary>
        public void BeginDrag(int slot, bool half)
        {
            // Any earlier carry ends first, so a failed pick still leaves nothing in hand.
            CancelDrag();

            if (_inventory == null || !IsOpen || slot < 0)
            {
                return;
            }

            if (IsPickerSlot(slot))
            {
                if (!IsPickerShown)
                {
                    return;
                }

                // A picked stack is a full one, or a single item on right-click.
                _dragSlot = slot;
                // The full count is the inventory-wide MaxStackSize, not the item's own limit.
                _dragCountValue = half ? 1 : _inventory.MaxStackSize;
                _dropHandled = false;
                Redraw();
                return;
            }

            if (!IsItemSlot(slot))
            {
                return;
            }

            ItemStack stack = InventoryAt(slot).GetSlot(IndexOf(slot));
            int count = InventoryActions.DragCount(stack, half);
            // An empty slot yields no count, so nothing is carried.
            if (count <= 0)
            {
                return;
            }

            _dragSlot = slot;
            _dragCountValue = count;
            _dropHandled = false;
            Redraw();
        }

        /// <summary>
        /// Sends the carried stack towards a slot.
        /// </summary>
        public void DropOnSlot(int slot)
        {
            if (!IsDragging)
            {
                return;
            }

            _dropHandled = true;

            int from = _dragSlot;
            int count = _dragCountValue;
            // Read before CancelDrag, because DraggedStack needs _dragSlot, which CancelDrag
            // resets.
            ItemId carried = DraggedStack.Item;
            CancelDrag();

            // A picked stack is only taken into the player's own slots.
            if (IsPickerSlot(from))
            {
                // Only the player's slots 0 to SlotCount - 1 accept a picked item. Drops anywhere
                // else end the carry with no request.
                if (slot >= 0 && slot < _inventory.SlotCount)
                {
                    _playerInventory.RequestTake(carried, slot, count);
                }

                return;
            }

            // Dropping where it came from changes nothing.
            if (slot != from && IsItemSlot(slot))
            {
                // SideOf and IndexOf split each number into inventory and index, so one request
                // covers moves within the player's slots, within the container, or between the
                // two.
                _playerInventory.RequestMove(SideOf(from), IndexOf(from), SideOf(slot), IndexOf(slot), count);
            }
        }

        /// <summary>
        /// Drops the carried stack. Somewhere on the window it goes back to
        /// the slot it was lifted from; away from the window it is thrown out
        /// for good.
        ///
        /// A drop a slot already accepted is left alone.
        /// </summary>
        public void EndDrag(Vector2 screenPosition, Camera eventCamera)
        {
            if (!IsDragging)
            {
                return;
            }

            int from = _dragSlot;
            int count = _dragCountValue;
            // Outside counts only when no slot took the drop, and the pointer is over neither the
            // panel nor any active extra area.
            bool free = !_dropHandled && _panel != null
                && !IsOverWindow(screenPosition, eventCamera);
            CancelDrag();

            // A picked stack has no slot to go back to and a container's slot
            // is another inventory's, so where the pointer is gone only
            // counts from the player's own.
            if (free && !IsPickerSlot(from) && !IsContainerSlot(from))
            {
                _playerInventory.RequestDrop(from, count);
            }
        }

        /// <summary>
        /// Throws the carried stack out for good.
        /// </summary>
        public void DropOutside()
        {
            if (!IsDragging)
            {
                return;
            }

            int from = _dragSlot;
            int count = _dragCountValue;
            CancelDrag();

            // A picked stack or a container's stack is not thrown.
            if (!IsPickerSlot(from) && !IsContainerSlot(from))
            {
                _playerInventory.RequestDrop(from, count);
            }
        }

        /// <summary>
        /// Shift-drop. To the container when one is open, otherwise between
        /// hotbar and backpack.
        /// </summary>
        public void QuickMove(int slot)
        {
            if (_inventory == null || !IsOpen)
            {
                return;
            }

            Inventory open = _playerInventory.OpenContainer;

            // The container first: a slot of it moves out, one of the
            // player's own moves in.
            if (open != null && IsItemSlot(slot))
            {
                ItemStack stack = InventoryAt(slot).GetSlot(IndexOf(slot));
                ContainerSide to = IsContainerSlot(slot) ? ContainerSide.Player : ContainerSide.Container;

                // Into a machine the stack goes where the machine takes it.
                // Otherwise it goes to the first place that takes it.
                int target = to == ContainerSide.Container && _playerInventory.OpenContainerIsMachine
                    ? InventoryActions.MachineTarget(open, _playerInventory.OpenMachineType,
                          _playerInventory.Content, stack)
                    : InventoryActions.TransferTarget(_playerInventory.InventoryOf(to), stack);
                // A negative target means nothing can take the stack, so no request is sent.
                if (target >= 0)
                {
                    _playerInventory.RequestMove(SideOf(slot), IndexOf(slot), to, target, stack.Count);
                }

                return;
            }

            // A picked item is taken as a full stack into the slot the
            // inventory offers for it.
            if (IsPickerSlot(slot))
            {
                if (!IsPickerShown)
                {
                    return;
                }

                ItemId item = PickerItem(slot);
                int took = InventoryActions.TakeTarget(_inventory, item);
                // A negative slot means the inventory has no room for the item.
                if (took >= 0)
                {
                    // The take uses the item's own stack limit.
                    _playerInventory.RequestTake(item, took, _inventory.MaxStackOf(item));
                }

                return;
            }

            // No container is open here. The move stays inside the player's inventory, so the
            // plain-slot request is used.
            int target2 = InventoryActions.QuickMoveTarget(_inventory, slot);
            if (target2 >= 0)
            {
                _playerInventory.RequestMove(slot, target2, _inventory.GetSlot(slot).Count);
            }
        }

        /// <summary>
        /// Moves the icon to follow a screen position. Call this while
        /// <see cref="IsDragging"/> is true.
        /// </summary>
        public void MoveDragIcon(Vector2 screenPosition)
        {
            if (_dragIcon != null)
            {
                _dragIcon.position = screenPosition;
            }
        }

        /// <summary>Whether shift is held (drop / quick-move modifier).</summary>
        public static bool IsShiftHeld()
            => Keyboard.current != null && Keyboard.current.shiftKey.isPressed;

        /// <summary>Called by slot widgets when the pointer enters / leaves them.</summary>
        public void SetHovered(int slot, bool hovered)
        {
            // Every slot may need a description, not only the inventory's own.
            if (hovered)
            {
                _pointedSlot = slot;
            }
            else if (_pointedSlot == slot)
            {
                _pointedSlot = -1;
            }

            // The picker and a container have their own numbering above the
            // inventory's; neither may be taken for a slot of it.
            if (_inventory == null || slot >= _inventory.SlotCount)
            {
                return;
            }

            if (hovered)
            {
                _hoveredSlot = slot;
            }
            else if (_hoveredSlot == slot)
            {
                _hoveredSlot = -1;
            }
        }

        /// <summary>
        /// Throws the stack in the pointed slot. The gamepad cursor wins over
        /// the mouse hover, and with neither the selected hotbar slot does,
        /// so the throw key always has something to act on.
        ///
        /// By default one item goes; <paramref name="wholeStack"/> throws the
        /// lot.
        /// </summary>
        public void ThrowFromPointedSlot(bool wholeStack)
        {
            if (_inventory == null || !IsOpen || IsDragging)
            {
                return;
            }

            // A shown cursor wins, then the mouse hover, then the selected hotbar slot.
            int slot = IsCursorShown ? _cursorSlot
                : _hoveredSlot >= 0 ? _hoveredSlot
                : _inventory.SelectedSlot;

            // A cursor on a picker cell, a container slot or a target is outside this range, so
            // nothing is thrown.
            if (slot >= 0 && slot < _inventory.SlotCount)
            {
                ItemStack stack = _inventory.GetSlot(slot);
                if (!stack.IsEmpty)
                {
                    _playerInventory.RequestDrop(slot, wholeStack ? stack.Count : 1);
                }
            }
        }

        /// <summary>Quick-move, on the gamepad: a panel's target gets a shifted press, a slot a quick-move.</summary>
        public void QuickMoveAtCursor()
        {
            ShowCursor();
            if (IsDragging)
            {
                return;
            }

            // Shift on a target is what a mouse shift-click said; what that
            // means is the target's to say.
            if (TryTarget(_cursorSlot, out IGamepadTargets panel, out int target))
            {
                panel.PressTarget(target, PointerEventData.InputButton.Left, true);
                return;
            }

            QuickMove(_cursorSlot);
        }

        private void Awake()
        {
            // The toggle lives outside _windowActions. It stays enabled while the window is
            // closed, so E can open it.
            _toggleAction = CodeInputActions.Button("Inventory",
                OnTogglePerformed, "<Keyboard>/e", "<Gamepad>/buttonNorth");

            // The gamepad drives the window while it is open.
            _navigateAction = new InputAction("Inventory Navigate", InputActionType.Value, expectedControlType: "Vector2");
            foreach (string binding in GamepadBindings.Window.InventoryNavigate)
            {
                _navigateAction.AddBinding(binding);
            }

            _windowActions.Add(_navigateAction);
            AddGamepadButton("Inventory Take", "<Gamepad>/buttonSouth", () => PressCursor(false));
            AddGamepadButton("Inventory Take Half", "<Gamepad>/buttonWest", () => PressCursor(true));
            AddGamepadButton("Inventory Back", "<Gamepad>/buttonEast", CursorBack);
            AddGamepadButton("Inventory Quick Move", "<Gamepad>/rightShoulder", QuickMoveAtCursor);
            AddGamepadButton("Inventory Throw", "<Gamepad>/leftShoulder", ThrowAtCursor);
            AddGamepadButton("Inventory Previous Tab", "<Gamepad>/leftTrigger", () => StepTabs(-1));
            AddGamepadButton("Inventory Next Tab", "<Gamepad>/rightTrigger", () => StepTabs(1));
            AddGamepadButton("Inventory Recipe Tree", "<Gamepad>/select", OpenRecipeTree);

            // The keyboard's own throw key: Q throws one, Ctrl+Q the lot.
            _windowActions.Add(CodeInputActions.Button("Inventory Throw Key", context =>
                {
                    // A Q typed into the picker's search is text, not a throw.
                    if (!IsTypingInPicker)
                    {
                        // Ctrl is read on the keyboard that fired the key.
                        ThrowFromPointedSlot(context.control?.device is Keyboard keyboard
                            && keyboard.ctrlKey.isPressed);
                    }
                },
                "<Keyboard>/q"));

            // Paired with Let in OnDestroy.
            DeviceInUse.Hold();
            DeviceInUse.Changed += OnDeviceChanged;
        }

        /// <summary>
        /// Gives the inventory's instruction line its gamepad wording. Looked
        /// up by its key under the panel rather than by a reference that may
        /// not be set.
        /// </summary>
        private void AttachGamepadHint()
        {
            if (_panel == null)
            {
                return;
            }

            foreach (LocalizedLabel label in _panel.GetComponentsInChildren<LocalizedLabel>(true))
            {
                if (label.Key == "inventory.hint")
                {
                    GamepadHint.Attach(label.GetComponent<Text>(), "inventory.hint.gamepad", false);
                }
            }
        }

        private void OnDeviceChanged()
        {
            // Back on the mouse, the cursor marks slots no mouse cares about
            // and would only get in the way.
            if (!DeviceInUse.Gamepad && _cursor != null && _cursor.IsShown)
            {
                _cursor.Hide();
            }
        }

        private void AddGamepadButton(string actionName, string binding, System.Action onPress)
            => _windowActions.Add(CodeInputActions.Button(actionName,
                _ => onPress(), binding));

        private void Update()
        {
            // _cursor exists only after Start. Until then, gauges, navigation and the tooltip are
            // skipped too.
            if (!IsOpen || _cursor == null)
            {
                return;
            }

            // The container's gauges follow the machine while it is open, the
            // way the stack counts do.
            if (_container != null && _container.IsShown)
            {
                _container.SetProgress(_playerInventory.OpenContainerProgress);
                _container.SetFuel(_playerInventory.OpenContainerFuel);
                _container.SetTank(_playerInventory.OpenContainerWater);
                _container.SetPower(_playerInventory.HasOpenMachinePower
                    ? TargetInfoView.MachinePowerText(_playerInventory.OpenMachineType,
                          _playerInventory.OpenMachinePower, _playerInventory.OpenMachineState)
                    : null);

                // The turn groups' icons too.
                _container.TurnGroupIcons(_playerInventory.Content, _blockAppearance, _blockIcons);
            }

            // Unscaled time keeps the repeat working while game time is paused with a zero time
            // scale.
            Vector2Int step = _cursor.Step(_navigateAction.ReadValue<Vector2>(), Time.unscaledTime,
                _repeatDelay, _repeatInterval);
            if (step != Vector2Int.zero)
            {
                MoveCursor(step.x, step.y);
            }

            if (_cursor.IsShown)
            {
                // The frame is replaced every frame, so it follows layout changes and scrolling
                // even without input.
                PlaceCursor();
            }

            UpdateTooltip();
        }

        /// <summary>
        /// Shows or moves the description for the slot the mouse or the
        /// gamepad cursor rests on, and hides it once neither does. What it
        /// says is the one <see cref="SlotDisplay"/> gives.
        /// </summary>
        private void UpdateTooltip()
        {
            if (_tooltip == null)
            {
                return;
            }

            // No description is shown while carrying. The gamepad cursor, when shown, wins over
            // the mouse's pointed slot.
            int slot = IsDragging ? -1 : IsCursorShown ? _cursorSlot : _pointedSlot;
            // The container's own numbering is its target list's, not the
            // player's slots: asking the inventory about one answers about
            // whatever inventory slot happens to carry that number.
            ItemStack stack = slot >= 0 && TryTarget(slot, out IGamepadTargets owner, out int where)
                ? owner == _container ? _container.ItemAtTarget(where) : ItemStack.Empty
                : slot >= 0 ? StackShownAt(slot)
                : !IsDragging && !IsCursorShown && IsContainerShown
                    ? _pointedRecipeItem : ItemStack.Empty;

            if (stack.IsEmpty)
            {
                _tooltip.Hide();
                _tooltipStack = ItemStack.Empty;
                return;
            }

            // Retyped only when the stack changes.
            if (!stack.Equals(_tooltipStack) || !_tooltip.IsShown)
            {
                _tooltipStack = stack;
                GameContent content = _playerInventory.Content;
                _tooltip.SetText(SlotDisplay.ItemName(content, stack.Item),
                    SlotDisplay.TooltipDetail(content, stack, _playerInventory.Rules));
            }

            // The conditional binds looser than ||. Either a shown cursor or no mouse at all gives
            // the slot's box.
            RectTransform rect = IsCursorShown
                // With the cursor, or without a mouse, it sits by the slot;
                // otherwise it follows the pointer.
                || Mouse.current == null ? CursorRect(slot) : null;
            if (rect != null)
            {
                _tooltip.ShowAt(RectTransformUtility.WorldToScreenPoint(null,
                    rect.TransformPoint(new Vector2(rect.rect.xMax, rect.rect.yMax))));
            }
            else if (Mouse.current != null)
            {
                _tooltip.ShowAt(Mouse.current.position.ReadValue());
            }
        }

        /// <summary>The stack a slot shows, whichever inventory it belongs to.</summary>
        private ItemStack StackShownAt(int slot)
        {
            if (IsPickerSlot(slot))
            {
                return IsPickerShown ? new ItemStack(PickerItem(slot)) : ItemStack.Empty;
            }

            if (IsContainerSlot(slot) && !IsContainerShown)
            {
                return ItemStack.Empty;
            }

            return IsItemSlot(slot) ? InventoryAt(slot).GetSlot(IndexOf(slot)) : ItemStack.Empty;
        }

        private bool IsOverWindow(Vector2 screenPosition, Camera eventCamera)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(_panel, screenPosition, eventCamera))
            {
                return true;
            }

            foreach (RectTransform area in _windowAreas)
            {
                if (area != null && area.gameObject.activeInHierarchy
                    && RectTransformUtility.RectangleContainsScreenPoint(area, screenPosition, eventCamera))
                {
                    return true;
                }
            }

            return false;
        }

        private void Start()
        {
            if (_playerInventory == null || _slotTemplate == null)
            {
                Debug.LogError("InventoryWindow needs a PlayerInventory and a slot template.", this);
                enabled = false;
                return;
            }

            _inventory = _playerInventory.Inventory;
            // The template stays inactive so it never shows as a slot itself. Each clone inherits
            // that state and is switched on after it is named.
            _slotTemplate.gameObject.SetActive(false);
            AttachGamepadHint();

            for (int i = 0; i < _inventory.SlotCount; i++)
            {
                // The first HotbarSize slots go to the hotbar row and the rest to the backpack.
                // With a hotbar of 9 and 36 slots that gives Hotbar Slot 1 to 9 and Backpack Slot
                // 1 to 27. A missing parent falls back to the panel.
                RectTransform parent = i < _inventory.HotbarSize ? _hotbarRow : _backpackGrid;
                var view = Instantiate(_slotTemplate, parent != null ? (Transform)parent : _panel);
                view.name = i < _inventory.HotbarSize
                    ? "Hotbar Slot " + (i + 1)
                    : "Backpack Slot " + (i - _inventory.HotbarSize + 1);
                view.gameObject.SetActive(true);
                view.Bind(this, i);
                _slots.Add(view);
            }

            _picker = new SandboxPicker(_panel, _slotTemplate, _backpackGrid);

            _container = new ContainerPanel(_panel, _slotTemplate, _backpackGrid);
            // The container's targets are numbered by its position in _targets, which is fixed
            // once here.
            AddGamepadTargets(_container);
            _cursor = new GamepadSlotCursor(_gamepadCursor, _panel);

            // The description must not live inside its own page: the picker's
            // swaps two pages and the container's come and go, and a child of
            // one of those would turn itself off on the next tab press.
            var tooltipParent = _panel.parent as RectTransform;
            _tooltip = new SlotTooltip(tooltipParent != null ? tooltipParent : _panel);

            // Handlers are attached only after the slots exist, because Redraw indexes _slots.
            _inventory.Changed += Redraw;
            _playerInventory.ContainerOpened += OnContainerOpened;
            _playerInventory.ContainerClosed += OnContainerClosed;
            _playerInventory.ContainerChanged += Redraw;
            // Starting closed also tells the modal rule and asks for any container to close.
            SetOpen(false);
        }

        private void OnContainerOpened()
        {
            Inventory container = _playerInventory.OpenContainer;
            if (container == null || _container == null)
            {
                return;
            }

            string title = SlotDisplay.BlockName(_playerInventory.Content,
                _playerInventory.OpenContainerKind).ToUpperInvariant();

            _container.Show(this, container.SlotCount, title, _playerInventory.OpenMachineType,
                InventoryActions.MachineRecipes(_playerInventory.Content.Recipes, _playerInventory.OpenMachineType),
                _playerInventory.OpenMachineChosen);

            // Repeat opens add nothing, because AddWindowArea ignores a rect it already has.
            AddWindowArea(_container.Rect);

            if (!IsOpen)
            {
                Open();

                // A container only means something while the player can reach
                // it, so interacting opens the window. When another window
                // holds the screen, the container closes again.
                if (!IsOpen)
                {
                    _playerInventory.RequestCloseContainer();
                }
            }

            Redraw();
        }

        private void OnContainerClosed()
        {
            _pointedRecipeItem = ItemStack.Empty;
            if (_container != null)
            {
                _container.Hide();
            }

            // A carry lifted from the container has nowhere to come from once it is closed.
            if (IsDragging && IsContainerSlot(_dragSlot))
            {
                CancelDrag();
            }

            if (IsOpen)
            {
                Close();
            }
        }

        private void OnEnable()
        {
            // OnEnable runs before Start, so the actions built in Awake are used here.
            _toggleAction.Enable();
            if (IsOpen)
            {
                SetWindowActions(true);
            }
        }

        private void OnDisable()
        {
            _toggleAction.Disable();
            SetWindowActions(false);
        }

        private void OnDestroy()
        {
            if (_inventory != null)
            {
                _inventory.Changed -= Redraw;
            }

            if (_playerInventory != null)
            {
                _playerInventory.ContainerOpened -= OnContainerOpened;
                _playerInventory.ContainerClosed -= OnContainerClosed;
                _playerInventory.ContainerChanged -= Redraw;
            }

            // The handler is detached before the action is disposed.
            _toggleAction.performed -= OnTogglePerformed;
            _toggleAction.Dispose();

            foreach (InputAction action in _windowActions)
            {
                action.Dispose();
            }

            DeviceInUse.Changed -= OnDeviceChanged;
            DeviceInUse.Let();
        }

        private void OnTogglePerformed(InputAction.CallbackContext context)
        {
            // E is typed into the picker's search while it takes keystrokes.
            if (IsTypingInPicker && context.control?.device is Keyboard)
            {
                return;
            }

            bool wasOpen = IsOpen;
            Toggle();

            // A gamepad's key opens the window to work the page, so the cursor
            // is on it straight away rather than after a first press.
            if (!wasOpen && IsOpen && context.control?.device is Gamepad)
            {
                ShowCursor();
                PlaceCursor();
            }
        }

        private void SetOpen(bool open)
        {
            if (!open)
            {
                // The carry and the pointed slots are cleared before the panel hides, so nothing
                // stays pointed at a hidden slot.
                CancelDrag();
                _hoveredSlot = -1;
                _pointedSlot = -1;
                if (_tooltip != null)
                {
                    _tooltip.Hide();
                }
            }

            if (_panel != null)
            {
                _panel.gameObject.SetActive(open);
            }

            if (!open && _modals != null)
            {
                _modals.NotifyClosed(this);
            }

            // A container still offered while the window is shut would sit
            // over the whole world with no way to get it off again, and
            // would still answer the player's moves.
            if (!open && _playerInventory != null)
            {
                _playerInventory.RequestCloseContainer();
            }

            SetWindowActions(open);

            if (_cursor != null)
            {
                // The cursor starts hidden on every open and close, and its repeat timer restarts.
                _cursor.Hide();
                _cursor.ResetRepeat();
            }

            if (open)
            {
                if (_inventory != null)
                {
                    // Each open starts the cursor on the selected hotbar slot.
                    _cursorSlot = _inventory.SelectedSlot;
                }

                if (_picker != null)
                {
                    // The picker shows only to a player who may take any item.
                    _picker.SetShown(_inventory != null && _playerInventory.Abilities.MayTakeAnyItem, this,
                        _inventory.HotbarSize, _inventory.SlotCount, _playerInventory.Content);
                }

                Redraw();
            }
        }

        private void SetWindowActions(bool enabled)
        {
            foreach (InputAction action in _windowActions)
            {
                if (enabled)
                {
                    action.Enable();
                }
                else
                {
                    action.Disable();
                }
            }
        }

        private void CancelDrag()
        {
            bool wasDragging = IsDragging;
            _dragSlot = -1;
            _dragCountValue = 0;
            // The redraw runs only when something was carried, so extra calls cost nothing.
            if (wasDragging)
            {
                Redraw();
            }
        }

        private void Redraw()
        {
            if (_inventory == null)
            {
                return;
            }

            // The stack may have changed meanwhile. Whatever is still
            // actually there is all that can be carried.
            if (IsDragging && !IsPickerSlot(_dragSlot))
            {
                // The slot's inventory may be gone (a closed container) or smaller now. Both count
                // as nothing left there.
                int atSlot = InventoryAt(_dragSlot) is not Inventory inv || IndexOf(_dragSlot) >= inv.SlotCount
                    ? 0 : inv.GetSlot(IndexOf(_dragSlot)).Count;
                // The carry is clamped to what the slot still holds. Carrying 10 from a slot that
                // now holds 4 leaves a carry of 4, and a slot that empties ends the carry.
                if (atSlot < _dragCountValue)
                {
                    _dragCountValue = atSlot;
                }
            }

            if (IsDragging && _dragCountValue == 0)
            {
                _dragSlot = -1;
            }

            if (_container != null && _container.IsShown)
            {
                _container.Redraw(_playerInventory.Content, _blockAppearance, _blockIcons,
                    _playerInventory.OpenContainer,
                    IsDragging && IsContainerSlot(_dragSlot) ? IndexOf(_dragSlot) : -1, _dragCountValue,
                    _inventory, _playerInventory.OpenMachineRecipe, _playerInventory.Rules,
                    _playerInventory.OpenMachineChosen);
            }

            if (_picker != null)
            {
                _picker.Redraw(_playerInventory.Content, _blockAppearance, _blockIcons);
            }

            for (int i = 0; i < _slots.Count; i++)
            {
                ItemStack stack = _inventory.GetSlot(i);

                // What is carried still shows in its slot, lifted off it.
                if (i == _dragSlot)
                {
                    // Wear is kept. A slot of 12 carrying 5 shows 7.
                    stack = new ItemStack(stack.Item, stack.Count - _dragCountValue, stack.Wear);
                }

                _slots[i].Show(stack, SlotDisplay.LookOf(_playerInventory.Content, _blockAppearance, _blockIcons, stack, _playerInventory.Rules), i == _inventory.SelectedSlot);
            }

            // The icon is active only while a stack is carried.
            if (_dragIcon != null)
            {
                _dragIcon.gameObject.SetActive(IsDragging);
            }

            if (IsDragging)
            {
                ItemStack dragged = DraggedStack;
                SlotDisplay.Show(_dragImage, _dragSwatch, _dragCount, null, dragged,
                    SlotDisplay.LookOf(_playerInventory.Content, _blockAppearance, _blockIcons, dragged, _playerInventory.Rules), false);
            }
        }
    }
}
