using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using VoxelGame.App;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Looks;
using VoxelGame.Player;
using VoxelGame.World;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace VoxelGame.UI
{
    // - Keeps one slot view per inventory slot, hotbar first.
    // - Redraws from the Inventory on every change; the dragged stack is drawn reduced
    //   from its slot, so cancel restores it.
    // - Routes drops to RequestMove/RequestTake/RequestDrop; the server decides what moves.
    // - A stack from the player's inventory released outside the window is thrown with RequestDrop.
    [DisallowMultipleComponent]
    public sealed class InventoryWindow : MonoBehaviour, IModalWindow
    {
        [SerializeField, Min(0.05f), Tooltip("Seconds a held direction waits before the cursor starts repeating.")]
        private float _repeatDelay = 0.35f;
        [SerializeField, Min(0.02f), Tooltip("Seconds between steps while a direction is held.")]
        private float _repeatInterval = 0.1f;
        [Header("Gamepad")]
        [SerializeField, Tooltip("Marks the slot the gamepad points at. Created in code when empty. Must not be a raycast target.")]
        private RectTransform _gamepadCursor;

        [SerializeField, Tooltip("Shown while the window is open. Dropping a stack outside it throws the stack.")]
        private RectTransform _panel;
        [SerializeField, Tooltip("Copied once per slot. Kept inactive.")]
        private InventorySlotView _slotTemplate;
        [SerializeField, Tooltip("Receives the backpack slots (e.g. a GridLayoutGroup).")]
        private RectTransform _backpackGrid;
        [SerializeField, Tooltip("Receives the hotbar slots.")]
        private RectTransform _hotbarRow;

        [Header("Drag Icon")]
        [SerializeField, Tooltip("Follows the pointer while a stack is dragged. Its graphics must not be raycast targets.")]
        private RectTransform _dragIcon;
        [SerializeField, Tooltip("Shows the dragged block's 3D icon.")] private RawImage _dragImage;
        [SerializeField, Tooltip("Shown instead of the icon when there is none.")] private Image _dragSwatch;
        [SerializeField] private Text _dragCount;

        [Header("Scene")]
        [SerializeField] private PlayerInventory _playerInventory;
        [SerializeField, Tooltip("Source of the swatch colours.")] private BlockAppearance _blockAppearance;
        [SerializeField, Tooltip("Source of the 3D block icons. Without it the slots show colour swatches.")]
        private BlockIcons _blockIcons;
        [SerializeField, Tooltip("Lets one window open at a time (not over the pause menu or the chat) and silences the player while one is.")]
        private ModalWindows _modals;

        private readonly List<InventorySlotView> _slots = new List<InventorySlotView>();
        private readonly List<RectTransform> _windowAreas = new List<RectTransform>();
        private readonly List<IGamepadTargets> _targets = new List<IGamepadTargets>();
        private readonly List<(int Target, RectTransform Rect)> _listedTargets = new List<(int Target, RectTransform Rect)>();
        private readonly List<InputAction> _windowActions = new List<InputAction>();
        private readonly List<InventoryActions.LoadMove> _loadMoves = new List<InventoryActions.LoadMove>();
        private Vector3 _cursorPoint;
        private SandboxPicker _picker;
        private ContainerPanel _container;
        private GamepadSlotCursor _cursor;
        private SlotTooltip _tooltip;
        private InputAction _toggleAction;
        private InputAction _navigateAction;
        private Inventory _inventory;
        private int _dragSlot = -1;
        private int _dragCountValue;
        private bool _dropHandled;
        private int _cursorSlot;
        private int _hoveredSlot = -1;
        private int _pointedSlot = -1;
        private ItemStack _tooltipStack;
        private ItemStack _pointedRecipeItem;

        /// <summary>
        /// The slot ids share one int space. Player slots run from 0 to SlotCount - 1. The picker
        /// follows right after them. The open container uses ids from 10000 to 19999, and panel
        /// targets start at 20000.
        /// </summary>
        public const int FirstContainerSlot = 10000;

        public const int FirstTargetSlot = 20000;

        public const int TargetsPerPanel = 1000;

        public bool IsOpen => _panel != null && _panel.gameObject.activeSelf;

        public RectTransform Panel => _panel;

        public bool IsDragging => _dragSlot >= 0;

        public int CursorSlot => _cursorSlot;

        public int HoveredSlot => _hoveredSlot;

        public bool IsCursorShown => _cursor != null && _cursor.IsShown;

        public bool IsTooltipShown => _tooltip != null && _tooltip.IsShown;

        public string TooltipName => _tooltip == null ? string.Empty : _tooltip.Name;

        public string TooltipDetail => _tooltip == null ? string.Empty : _tooltip.Detail;

        public IReadOnlyList<InventorySlotView> Slots => _slots;

        // The picker's slots, or empty before the window is set up.
        public IReadOnlyList<InventorySlotView> PickerSlots =>
            _picker == null ? System.Array.Empty<InventorySlotView>() : _picker.Views;

        public bool IsPickerShown => _picker != null && _picker.IsShown;

        public PickerCategory PickerTab => _picker == null ? PickerCategory.All : _picker.Tab;

        public string PickerSearchText => _picker == null ? string.Empty : _picker.SearchText;

        public bool IsTypingInPicker => _picker != null && _picker.IsTyping;

        public void ShowPickerTab(PickerCategory tab)
        {
            _picker?.ShowTab(tab);
        }

        public void SearchPicker(string text)
        {
            _picker?.Search(text);
        }

        public bool IsPickerScrollbarShown => IsPickerShown && _picker.IsScrollbarShown;

        public IReadOnlyList<InventorySlotView> ContainerSlots =>
            _container == null || !_container.IsShown ? System.Array.Empty<InventorySlotView>()
                : _container.Views;

        public bool IsContainerShown => _container != null && _container.IsShown;

        public float ContainerProgress =>
            _container == null || !_container.IsShown ? 0f : _container.ShownProgress;

        public float ContainerFuel =>
            _container == null || !_container.IsShown ? 0f : _container.ShownFuel;

        public string ContainerTankText =>
            _container == null || !_container.IsShown ? string.Empty : _container.ShownTankText;

        public string ContainerPowerText =>
            _container == null || !_container.IsShown ? string.Empty : _container.ShownPowerText;

        public float ContainerTank =>
            _container == null || !_container.IsShown ? 0f : _container.ShownTank;

        public IReadOnlyList<Recipe> ContainerRecipes =>
            _container == null || !_container.IsShown ? System.Array.Empty<Recipe>()
                : _container.ShownRecipes;

        // Whether a recipe row of the shown container can be used.
        public bool IsContainerRecipeUsable(int index)
        {
            return _container != null && _container.IsShown && _container.IsRecipeUsable(index);
        }

        // Whether the shown container marks a recipe row.
        public bool IsContainerRecipeMarked(int index)
        {
            return _container != null && _container.IsShown && _container.IsRecipeMarked(index);
        }

        // Whether a recipe row of the shown container is the chosen one.
        public bool IsContainerRecipeChosen(int index)
        {
            return _container != null && _container.IsShown && _container.IsRecipeChosen(index);
        }

        // Chooses a recipe and moves its inputs from the player's inventory into the open machine:
        // a right press loads five runs, any other press one; shift is passed on.
        // Returns the moves made.
        public int LoadRecipe(Recipe recipe, PointerEventData.InputButton button, bool shift)
        {
            if (!IsOpen || _playerInventory == null || !_playerInventory.OpenContainerIsMachine)
            {
                return 0;
            }

            // The recipe is chosen before the inputs are loaded.
            _playerInventory.ChooseRecipe(recipe.Id);
            // A right press loads five runs and any other button loads one.
            int times = button == PointerEventData.InputButton.Right ? 5 : 1;
            InventoryActions.RecipeLoad(_inventory, _playerInventory.OpenContainer,
                _playerInventory.OpenMachineType, recipe, times, shift, _loadMoves);
            // Only requests the player inventory accepted are counted.
            int made = 0;
            foreach (InventoryActions.LoadMove move in _loadMoves)
            {
                if (_playerInventory.RequestMove(
                    ContainerSide.Player, move.FromSlot, ContainerSide.Open, move.ToSlot, move.Count))
                {
                    ++made;
                }
            }

            return made;
        }

        // Clears the chosen recipe when the open machine is a site.
        public void CancelSiteBuild()
        {
            if (IsOpen && _playerInventory != null && _playerInventory.OpenMachineType is { IsSite: true })
            {
                _playerInventory.ChooseRecipe(RecipeId.None);
            }
        }

        // Asks to store the player's stacks alike those in the open container.
        public void StoreAlike()
        {
            if (IsOpen && _playerInventory != null)
            {
                _playerInventory.RequestStoreAlike();
            }
        }

        public bool ShowsStoreAlike => _container != null && _container.HasStoreAlike;

        public string ShownServeHint =>
            _container == null || !_container.IsShown ? string.Empty : _container.ShownServeHint;

        // The shown site's counts, or empty when no container is shown.
        public IReadOnlyList<string> ContainerSiteCounts =>
            _container == null || !_container.IsShown ? System.Array.Empty<string>()
                : _container.ShownSiteCounts;

        // The stack the tooltip shows while a recipe item is pointed at.
        public void PointRecipeItem(ItemStack stack)
        {
            _pointedRecipeItem = stack;
        }

        // Whether a slot id addresses the open container rather than the player's
        // inventory. Container slots carry ids from FirstContainerSlot up to FirstTargetSlot.
        public bool IsContainerSlot(int slot)
        {
            // The container range is at most 10000 slots.
            return slot >= FirstContainerSlot && slot < FirstTargetSlot;
        }

        // The gamepad cursor's id for a recipe row of the container panel, or -1 before the
        // window starts.
        public int ContainerRecipeSlot(int row)
        {
            return _container == null ? -1 : TargetSlot(_container, row);
        }

        // The gamepad cursor's id for one of a panel's targets.
        public int TargetSlot(IGamepadTargets panel, int target)
        {
            int index = _targets.IndexOf(panel);
            // Ids for targets are packed per panel. For example, panel 1 and target 7 give 20000 +
            // 1 * 1000 + 7 = 21007. A target outside 0..999, or a panel that was never registered,
            // gives -1.
            return index < 0 || target < 0 || target >= TargetsPerPanel
                ? -1
                : FirstTargetSlot + (index * TargetsPerPanel) + target;
        }

        private bool TryTarget(int slot, out IGamepadTargets panel, out int target)
        {
            // This is the reverse of TargetSlot: 21007 gives offset 1007, panel 1 and target 7.
            // Ids below FirstTargetSlot give a negative offset and are rejected.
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

        // The container a slot id addresses.
        private ContainerSide SideOf(int slot)
        {
            return IsContainerSlot(slot) ? ContainerSide.Open : ContainerSide.Player;
        }

        // The id without its offset.
        private static int IndexOf(int slot)
        {
            return slot < FirstContainerSlot ? slot : slot - FirstContainerSlot;
        }

        // What a slot id reads.
        private Inventory InventoryAt(int slot)
        {
            return IsContainerSlot(slot) ? _playerInventory.OpenContainer : _inventory;
        }

        // Whether a slot id holds an item: a player slot, or an open container's.
        private bool IsItemSlot(int slot)
        {
            // Negative ids read nothing. Container ids count only while a container is open and
            // the index is within its slot count.
            Inventory inventory = slot >= 0 ? InventoryAt(slot) : null;
            return inventory != null && IndexOf(slot) < inventory.SlotCount;
        }

        // Picker slots carry the ids right after the player's inventory slots.
        public bool IsPickerSlot(int slot)
        {
            // Picker ids count only after setup. The picker's view count bounds them even while it
            // is hidden.
            return _inventory != null && slot >= _inventory.SlotCount
                && slot < _inventory.SlotCount + PickerSlots.Count;
        }

        private ItemId PickerItem(int slot)
        {
            return _picker == null ? ItemId.None : _picker.ItemAt(slot - _inventory.SlotCount);
        }

        // The stack in the cursor; a picker grab holds the picker's item.
        private ItemStack DraggedStack
        {
            get
            {
                // A picker grab builds a fresh stack. Otherwise the slot's stack is used with its
                // count replaced by the amount in hand.
                return IsPickerSlot(_dragSlot)
                    ? new ItemStack(PickerItem(_dragSlot), _dragCountValue)
                    : InventoryAt(_dragSlot).GetSlot(IndexOf(_dragSlot)).WithCount(_dragCountValue);
            }
        }

        // Sets the serialized references from code, for a window built at runtime.
        public void Configure(RectTransform panel, InventorySlotView slotTemplate,
            RectTransform backpackGrid, RectTransform hotbarRow,
            RectTransform dragIcon, Image dragSwatch, Text dragCount,
            PlayerInventory playerInventory, BlockAppearance blockAppearance,
            ModalWindows modals, BlockIcons blockIcons = null, RawImage dragImage = null)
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

        public void AddWindowArea(RectTransform area)
        {
            if (area != null && !_windowAreas.Contains(area))
            {
                _windowAreas.Add(area);
            }
        }

        // Registers something for the gamepad cursor to visit.
        public void AddGamepadTargets(IGamepadTargets panel)
        {
            if (panel != null && !_targets.Contains(panel))
            {
                _targets.Add(panel);
            }
        }

        // Opening takes a modal slot. Nested modals are unsupported: when another holds
        // one this one cannot open, so the inventory never covers the pause menu.
        public void Open()
        {
            // Without a modal manager, the window always opens. TryOpen is only asked when the
            // window is closed.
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

        // Begins dragging slot.
        public void BeginDrag(int slot, bool half)
        {
            // Any earlier drag is dropped first, so at most one stack is ever in hand.
            CancelDrag();
            if (_inventory == null || !IsOpen || slot < 0)
            {
                return;
            }

            // A picker grab takes a new stack from the picker while it is shown.
            if (IsPickerSlot(slot))
            {
                if (!IsPickerShown)
                {
                    return;
                }

                _dragSlot = slot;
                // A half grab from the picker takes one item. A full grab takes a whole stack of
                // the inventory's maximum size.
                _dragCountValue = half ? 1 : _inventory.MaxStackSize;
                _dropHandled = false;
                Redraw();
                return;
            }

            if (!IsItemSlot(slot))
            {
                return;
            }

            // A grab from an empty slot, or one giving a count of 0, starts no drag.
            int count = InventoryActions.DragCount(InventoryAt(slot).GetSlot(IndexOf(slot)), half);
            if (count <= 0)
            {
                return;
            }

            _dragSlot = slot;
            _dragCountValue = count;
            _dropHandled = false;
            Redraw();
        }

        // A drop onto a slot view: a picker stack is taken into a player slot; any other
        // stack moves to the slot, across containers too.
        public void DropOnSlot(int slot)
        {
            if (!IsDragging)
            {
                return;
            }

            _dropHandled = true;
            // These are read before CancelDrag, because it clears the drag slot and count that
            // DraggedStack reads.
            int dragged = _dragSlot;
            int count = _dragCountValue;
            ItemId carried = DraggedStack.Item;
            CancelDrag();
            if (IsPickerSlot(dragged))
            {
                // A picker stack lands only on a player slot. Dropped anywhere else, it is
                // discarded.
                if (slot >= 0 && slot < _inventory.SlotCount)
                {
                    _playerInventory.RequestTake(carried, slot, count);
                }

                return;
            }

            // Dropping back on the source slot does nothing. The server decides how much actually
            // moves.
            if (slot != dragged && IsItemSlot(slot))
            {
                _playerInventory.RequestMove(SideOf(dragged), IndexOf(dragged), SideOf(slot), IndexOf(slot), count);
            }
        }

        // Ends a drag: a stack from the player's inventory released outside the window is thrown;
        // picker and container stacks are just put back.
        public void EndDrag(Vector2 screenPosition, Camera eventCamera)
        {
            if (!IsDragging)
            {
                return;
            }

            int dragged = _dragSlot;
            int count = _dragCountValue;
            // Releases over the panel or a registered area count as inside. With no panel, nothing
            // is thrown.
            bool fromPlayer = !_dropHandled && _panel != null
                && !IsOverWindow(screenPosition, eventCamera);
            CancelDrag();
            // Only a player slot is thrown, and its id is the player slot index passed to
            // RequestDrop. Picker and container stacks are only put back.
            if (fromPlayer && !IsPickerSlot(dragged) && !IsContainerSlot(dragged))
            {
                _playerInventory.RequestDrop(dragged, count);
            }
        }

        // Throws the held stack onto the ground, unless it came from the picker or a container.
        public void DropOutside()
        {
            if (!IsDragging)
            {
                return;
            }

            int dragged = _dragSlot;
            int count = _dragCountValue;
            CancelDrag();
            if (!IsPickerSlot(dragged)
                && !IsContainerSlot(dragged))
            {
                _playerInventory.RequestDrop(dragged, count);
            }
        }

        // Quick-moves a slot: a player slot lands in the open container when one is open or the
        // hotbar-backpack way otherwise; a container slot lands in the player's inventory;
        // a picker slot in the player's inventory.
        public void QuickMove(int slot)
        {
            if (_inventory == null || !IsOpen)
            {
                return;
            }

            Inventory container = _playerInventory.OpenContainer;
            if (container != null && IsItemSlot(slot))
            {
                ItemStack stack = InventoryAt(slot).GetSlot(IndexOf(slot));
                ContainerSide side = IsContainerSlot(slot) ? ContainerSide.Player : ContainerSide.Open;
                // Into a machine the item goes to the slot the machine picks for it.
                int target = side == ContainerSide.Open && _playerInventory.OpenContainerIsMachine
                    ? InventoryActions.MachineTarget(container, _playerInventory.OpenMachineType,
                        _playerInventory.Content, stack)
                    : InventoryActions.TransferTarget(
                        _playerInventory.InventoryOf(side), stack);
                if (target >= 0)
                {
                    _playerInventory.RequestMove(
                        SideOf(slot), IndexOf(slot), side, target, stack.Count);
                }

                return;
            }

            if (IsPickerSlot(slot))
            {
                if (!IsPickerShown)
                {
                    return;
                }

                ItemId item = PickerItem(slot);
                int target = InventoryActions.TakeTarget(_inventory, item);
                if (target >= 0)
                {
                    // A picker quick-move takes a full stack of the item.
                    _playerInventory.RequestTake(item, target, _inventory.MaxStackOf(item));
                }

                return;
            }

            // With no container open, the move follows the inventory's own hotbar/backpack rule.
            int move = InventoryActions.QuickMoveTarget(_inventory, slot);
            if (move >= 0)
            {
                _playerInventory.RequestMove(slot, move, _inventory.GetSlot(slot).Count);
            }
        }

        // Moves the drag icon with the pointer.
        public void MoveDragIcon(Vector2 screenPosition)
        {
            if (_dragIcon != null)
            {
                _dragIcon.position = screenPosition;
            }
        }

        // Whether a shift key is held.
        public static bool IsShiftHeld()
        {
            // This is false when there is no keyboard.
            return Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
        }

        // Steps the gamepad cursor one slot in a direction.
        public void MoveCursor(int dx, int dy)
        {
            if (_inventory == null || !IsOpen)
            {
                return;
            }

            ShowCursor();
            int next = _cursorSlot;
            if (TryTarget(_cursorSlot, out IGamepadTargets panel, out int target))
            {
                if (panel.TryStep(target, dx, dy, out int moved))
                {
                    next = TargetSlot(panel, moved);
                }
            }
            else if (!IsContainerShown)
            {
                // Without a container the inventory's own layout decides the step.
                next = InventoryActions.NavigateSlot(
                    _cursorSlot, dx, dy, _inventory.HotbarSize, _inventory.SlotCount,
                    IsPickerShown ? PickerSlots.Count : 0);
            }

            // Where no step was found, the slot next on screen in that direction is taken.
            if (next == _cursorSlot)
            {
                next = InventoryActions.NavigateByPosition(_cursorSlot, dx, dy, CursorCentres());
            }

            _cursorSlot = next;
            // A scroller keeps the cursor in view: reveal before placing, so the rect is final.
            if (IsPickerSlot(_cursorSlot))
            {
                _picker.Reveal(_cursorSlot - _inventory.SlotCount);
            }

            if (TryTarget(_cursorSlot, out panel, out target))
            {
                panel.PointTarget(target);
            }

            PlaceCursor();
        }

        // Puts the gamepad cursor on a slot that has a rect to frame.
        public void PointCursor(int slot)
        {
            if (_inventory == null || !IsOpen || CursorRect(slot) == null)
            {
                return;
            }

            ShowCursor();
            // Only a slot or target with a rect to frame can take the cursor.
            _cursorSlot = slot; if (TryTarget(slot, out IGamepadTargets panel, out int target)) panel.PointTarget(target); PlaceCursor();
        }

        // Whether a picker item is scrolled into sight.
        public bool IsPickerItemInSight(int pickerIndex)
        {
            return IsPickerShown && _picker.IsInSight(pickerIndex);
        }

        // The gamepad take/drop button: on a slot, pickup/drop like a left or right click; on a
        // panel target, a press of it.
        public void PressCursor(bool half)
        {
            if (_inventory == null || !IsOpen)
            {
                return;
            }

            ShowCursor();
            if (TryTarget(_cursorSlot, out IGamepadTargets panel, out int target))
            {
                // Targets ignore presses while a stack is held.
                if (!IsDragging)
                {
                    // A half press reaches targets as a right click, so they see the same buttons
                    // as the mouse.
                    panel.PressTarget(target, half ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left, false);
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

        // Closes the window, or puts the dragged stack back first.
        public void CursorBack()
        {
            // Back puts the stack in hand back first. A second press closes the window.
            if (IsDragging)
            {
                CancelDrag();
                return;
            }

            Close();
        }

        // Throws the held stack, or the whole stack of the player slot the cursor is on.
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

        // Tracks the slot under the pointer; only player slots count as hovered.
        public void SetHovered(int slot, bool hovered)
        {
            if (hovered)
            {
                _pointedSlot = slot;
            }
            else if (_pointedSlot == slot)
            {
                _pointedSlot = -1;
            }

            // _pointedSlot tracks any slot, for the tooltip. _hoveredSlot keeps only player slots,
            // because it decides what the keyboard throw drops.
            if (_inventory == null || slot >= _inventory.SlotCount)
            {
                return;
            }

            if (hovered)
            {
                _hoveredSlot = slot;
                return;
            }

            if (_hoveredSlot == slot)
            {
                _hoveredSlot = -1;
            }
        }

        // The keyboard throw: drops from the slot the cursor or the pointer is on, else the
        // selected one; the whole stack or a single item.
        public void ThrowFromPointedSlot(bool wholeStack)
        {
            if (_inventory == null || !IsOpen || IsDragging)
            {
                return;
            }

            // The throw's source is chosen in order: the gamepad cursor's slot, then the hovered
            // slot, then the selected hotbar slot.
            int slot = IsCursorShown ? _cursorSlot
                : _hoveredSlot >= 0 ? _hoveredSlot : _inventory.SelectedSlot;
            if (slot < 0 || slot >= _inventory.SlotCount)
            {
                return;
            }

            ItemStack stack = _inventory.GetSlot(slot);
            if (!stack.IsEmpty)
            {
                _playerInventory.RequestDrop(slot, wholeStack ? stack.Count : 1);
            }
        }

        // The gamepad quick-move button: on a slot, its quick-move; on a panel target, a
        // shifted press of it.
        public void QuickMoveAtCursor()
        {
            ShowCursor();
            if (IsDragging)
            {
                return;
            }

            if (TryTarget(_cursorSlot, out IGamepadTargets panel, out int target))
            {
                panel.PressTarget(target, PointerEventData.InputButton.Left, true);
                return;
            }

            QuickMove(_cursorSlot);
        }

        private void Awake()
        {
            // The toggle lives while the component is enabled. The actions in _windowActions are
            // enabled only while the window is open.
            _toggleAction = CodeInputActions.Button("Inventory", OnTogglePerformed,
                "<Keyboard>/e", "<Gamepad>/buttonNorth");
            _navigateAction = new InputAction("Inventory Navigate", expectedControlType: "Vector2");
            _navigateAction.AddBinding("<Gamepad>/dpad");
            _navigateAction.AddBinding("<Gamepad>/leftStick");
            _windowActions.Add(_navigateAction);
            AddGamepadButton("Inventory Take", "<Gamepad>/buttonSouth", () => PressCursor(false));
            AddGamepadButton("Inventory Take Half", "<Gamepad>/buttonWest", () => PressCursor(true));
            AddGamepadButton("Inventory Back", "<Gamepad>/buttonEast", CursorBack);
            // The right shoulder quick-moves, the left one throws.
            AddGamepadButton("Inventory Quick Move", "<Gamepad>/rightShoulder", QuickMoveAtCursor);
            AddGamepadButton("Inventory Throw", "<Gamepad>/leftShoulder", ThrowAtCursor);
            _windowActions.Add(CodeInputActions.Button("Inventory Throw Key", context =>
            {
                if (!IsTypingInPicker)
                {
                    // Ctrl held on the keyboard throws the whole stack, otherwise one item. The
                    // key is ignored while the search is typed in, so "q" reaches the field.
                    ThrowFromPointedSlot(context.control?.device is Keyboard kb && kb.ctrlKey.isPressed);
                }
            }, "<Keyboard>/q"));
        }

        private void AddGamepadButton(string actionName, string binding, System.Action onPress)
        {
            _windowActions.Add(CodeInputActions.Button(
                actionName, _ => onPress(), binding));
        }

        private void Update()
        {
            // _cursor is made in Start, so nothing here runs before setup or while closed.
            if (!IsOpen || _cursor == null)
            {
                return;
            }

            if (_container != null && _container.IsShown)
            {
                _container.SetProgress(_playerInventory.OpenContainerProgress);
                _container.SetFuel(_playerInventory.OpenContainerFuel);
                _container.SetTank(_playerInventory.OpenContainerWater);
                // The open machine's power, when it reports one.
                _container.SetPower(_playerInventory.HasOpenMachinePower
                    ? TargetInfoView.MachinePowerText(_playerInventory.OpenMachineType,
                        _playerInventory.OpenMachinePower, _playerInventory.OpenMachineState)
                    : null);
                _container.TurnGroupIcons(_playerInventory.Content, _blockAppearance, _blockIcons);
            }

            // Any mouse movement hands control back to the pointer by hiding the gamepad cursor,
            // which also moves the tooltip to the mouse.
            if (_cursor.IsShown && Mouse.current != null && Mouse.current.delta.ReadValue().sqrMagnitude > 0f)
            {
                _cursor.Hide();
            }

            // The cursor steps like a held direction: one step on press, then repeats on its delay.
            Vector2Int direction = _cursor.Step(_navigateAction.ReadValue<Vector2>(), Time.unscaledTime,
                _repeatDelay, _repeatInterval);
            if (direction != Vector2Int.zero)
            {
                MoveCursor(direction.x, direction.y);
            }

            if (_cursor.IsShown)
            {
                PlaceCursor();
            }

            UpdateTooltip();
        }

        // Shows the tooltip for the slot the pointer or the gamepad cursor is on.
        private void UpdateTooltip()
        {
            if (_tooltip == null)
            {
                return;
            }

            // The slot under the pointer, or under the gamepad cursor when that is the one in use.
            int hovered = IsDragging ? -1 : IsCursorShown ? _cursorSlot : _pointedSlot;
            ItemStack shown = hovered >= 0 ? StackShownAt(hovered)
                : !IsDragging && !IsCursorShown && IsContainerShown ? _pointedRecipeItem
                : ItemStack.Empty;
            if (shown.IsEmpty)
            {
                _tooltip.Hide();
                _tooltipStack = ItemStack.Empty;
                return;
            }

            // The text is rebuilt only when the stack changes or the tooltip was hidden, not every
            // frame.
            if (!shown.Equals(_tooltipStack) || !_tooltip.IsShown)
            {
                _tooltipStack = shown;
                GameContent content = _playerInventory.Content;
                _tooltip.SetText(SlotDisplay.ItemName(content, shown.Item),
                    SlotDisplay.TooltipDetail(content, shown, _playerInventory.Rules));
            }

            // The tooltip pins to the slot's top-right corner when the gamepad cursor is in use or
            // there is no mouse. Otherwise it follows the mouse. A null camera reads the world
            // point as screen space, as on an overlay canvas.
            InventorySlotView anchor = IsCursorShown || Mouse.current == null ? SlotViewAt(hovered) : null;
            if (anchor != null)
            {
                RectTransform rect = (RectTransform)anchor.transform;
                _tooltip.ShowAt(RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(new Vector2(rect.rect.xMax, rect.rect.yMax))));
            }
            else if (Mouse.current != null)
            {
                _tooltip.ShowAt(Mouse.current.position.ReadValue());
            }
        }

        // The stack shown at a slot: an item slot's stack, or a picker slot's item.
        private ItemStack StackShownAt(int slot)
        {
            if (IsPickerSlot(slot))
            {
                // A picker slot shows its item as a single-count stack.
                return IsPickerShown ? new ItemStack(PickerItem(slot), 1) : ItemStack.Empty;
            }

            if (IsContainerSlot(slot) && !IsContainerShown)
            {
                return ItemStack.Empty;
            }

            return IsItemSlot(slot) ? InventoryAt(slot).GetSlot(IndexOf(slot)) : ItemStack.Empty;
        }

        private void ShowCursor()
        {
            if (_cursor != null)
            {
                _cursor.Show();
            }
        }

        // Frames the cursor around the slot it stands on.
        private void PlaceCursor()
        {
            if (_cursor == null)
            {
                return;
            }

            RectTransform slot = CursorRect(_cursorSlot);
            // The target is gone from sight: the cursor moves to the slot nearest where it was.
            if (slot == null && TryTarget(_cursorSlot, out _, out _))
            {
                _cursorSlot = NearestTo(_cursorPoint);
                if (TryTarget(_cursorSlot, out IGamepadTargets panel, out int target))
                {
                    panel.PointTarget(target);
                }

                slot = CursorRect(_cursorSlot);
            }

            if (slot == null)
            {
                return;
            }

            // The centre is remembered for NearestTo, which needs it once the current rect has
            // gone.
            _cursorPoint = slot.TransformPoint(slot.rect.center);
            _cursor.FrameSlot(slot);
            // The held stack's icon follows the cursor, offset toward the slot's corner.
            if (IsDragging && _cursor.IsShown)
            {
                MoveDragIcon(slot.TransformPoint(slot.rect.center + (slot.rect.size * 0.3f)));
            }
        }

        // The rect the cursor frames: the slot itself, or a target's art.
        private RectTransform CursorRect(int slot)
        {
            if (TryTarget(slot, out IGamepadTargets panel, out int target))
            {
                RectTransform rect = panel.TargetAt(target);
                return rect != null && rect.gameObject.activeInHierarchy ? rect : null;
            }

            InventorySlotView view = SlotViewAt(slot);
            return view == null ? null : (RectTransform)view.transform;
        }

        // The cursor-reachable slot whose centre lies closest to point.
        private int NearestTo(Vector3 point)
        {
            // The fallback used when nothing is reachable.
            int nearest = _inventory != null ? _inventory.SelectedSlot : 0;
            float best = float.MaxValue;
            foreach ((int slot, float cx, float cy, _, _) in CursorCentres())
            {
                // Squared distance is enough for comparing. With no centres at all, the selected
                // hotbar slot is returned.
                float distance = ((cx - point.x) * (cx - point.x)) + ((cy - point.y) * (cy - point.y));
                if (distance < best)
                {
                    best = distance;
                    nearest = slot;
                }
            }

            return nearest;
        }

        // Every cursor-reachable slot with its screen centre and half-sizes: the player's slots,
        // the picker and the open container first, then every registered panel's targets.
        private List<(int Slot, float CX, float CY, float HalfW, float HalfH)> CursorCentres()
        {
            var centres = new List<(int Slot, float CX, float CY, float HalfW, float HalfH)>();
            for (int i = 0; i < _slots.Count; i++)
            {
                Consider(i, _slots[i] != null ? (RectTransform)_slots[i].transform : null);
            }

            if (IsPickerShown)
            {
                for (int i = 0; i < PickerSlots.Count; i++)
                {
                    // Only slots in sight count, and the one the cursor is on.
                    if (!_picker.IsInSight(i) && _cursorSlot != _inventory.SlotCount + i)
                    {
                        continue;
                    }

                    Consider(_inventory.SlotCount + i, PickerSlots[i] != null ? (RectTransform)PickerSlots[i].transform : null);
                }
            }

            if (IsContainerShown)
            {
                for (int i = 0; i < _container.Views.Count; i++)
                {
                    Consider(FirstContainerSlot + i, _container.Views[i] != null ? (RectTransform)_container.Views[i].transform : null);
                }
            }

            for (int p = 0; p < _targets.Count; p++)
            {
                // A panel destroyed with its card keeps its list slot; it is skipped.
                if (_targets[p] is UnityEngine.Object unityPanel && unityPanel == null)
                {
                    continue;
                }

                _listedTargets.Clear();
                _targets[p].ListTargets(_listedTargets);
                foreach ((int target, RectTransform rect) in _listedTargets)
                {
                    Consider(TargetSlot(_targets[p], target), rect);
                }

                // The target the cursor is on stays reachable even when the panel no longer lists it.
                if (TryTarget(_cursorSlot, out IGamepadTargets panel, out int cursor) && panel == _targets[p] && !Listed(cursor))
                {
                    Consider(_cursorSlot, panel.TargetAt(cursor));
                }
            }

            void Consider(int slot, RectTransform rect)
            {
                if (rect == null || !rect.gameObject.activeInHierarchy)
                {
                    return;
                }

                Vector3 min = rect.TransformPoint(rect.rect.min);
                Vector3 max = rect.TransformPoint(rect.rect.max);
                // The corners are transformed to world space. Abs keeps the half-sizes positive
                // when a flip or rotation swaps min and max.
                centres.Add((slot, (min.x + max.x) * 0.5f, (min.y + max.y) * 0.5f, Mathf.Abs(max.x - min.x) * 0.5f, Mathf.Abs(max.y - min.y) * 0.5f));
            }

            return centres;
        }

        private bool Listed(int target)
        {
            foreach ((int index, _) in _listedTargets)
            {
                if (index == target)
                {
                    return true;
                }
            }

            return false;
        }

        private InventorySlotView SlotViewAt(int slot)
        {
            if (slot >= 0 && slot < _slots.Count)
            {
                return _slots[slot];
            }

            if (IsContainerSlot(slot))
            {
                int index = slot - FirstContainerSlot;
                return IsContainerShown && index < _container.Views.Count ? _container.Views[index] : null;
            }

            int picker = _inventory != null ? slot - _inventory.SlotCount : -1;
            return IsPickerShown && picker >= 0 && picker < PickerSlots.Count ? PickerSlots[picker] : null;
        }

        // Whether a screen point is over the window or any registered area of it.
        private bool IsOverWindow(Vector2 screenPosition, Camera eventCamera)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(_panel, screenPosition, eventCamera))
            {
                return true;
            }

            foreach (RectTransform area in _windowAreas)
            {
                // Hidden areas do not count as part of the window.
                if (area != null && area.gameObject.activeInHierarchy
                    && RectTransformUtility.RectangleContainsScreenPoint(area, screenPosition, eventCamera))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Setup happens here, not in Awake, so Configure can set the references after AddComponent
        /// and before the first frame.
        /// </summary>
        private void Start()
        {
            if (_playerInventory == null || _slotTemplate == null)
            {
                Debug.LogError("InventoryWindow needs a PlayerInventory and a slot template.", this);
                enabled = false;
                return;
            }

            _inventory = _playerInventory.Inventory;
            // The template stays inactive so it never shows as a slot itself. Its copies are
            // activated one by one.
            _slotTemplate.gameObject.SetActive(false);

            // Views are added in slot order, hotbar first, so _slots[i] always draws inventory
            // slot i.
            for (int i = 0; i < _inventory.SlotCount; i++)
            {
                RectTransform parent = i < _inventory.HotbarSize ? _hotbarRow : _backpackGrid;
                InventorySlotView view = Instantiate(_slotTemplate, parent != null ? parent : _panel);
                view.name = i < _inventory.HotbarSize
                    ? string.Format("Hotbar Slot {0}", i + 1)
                    : string.Format("Backpack Slot {0}", i - _inventory.HotbarSize + 1);
                view.gameObject.SetActive(true);
                view.Bind(this, i);
                _slots.Add(view);
            }

            _picker = new SandboxPicker(_panel, _slotTemplate, _backpackGrid);
            _container = new ContainerPanel(_panel, _slotTemplate, _backpackGrid);
            AddGamepadTargets(_container);
            _cursor = new GamepadSlotCursor(_gamepadCursor, _panel);
            RectTransform tooltipParent = _panel.parent as RectTransform;
            _tooltip = new SlotTooltip(tooltipParent != null ? tooltipParent : _panel);
            // These handlers are removed in OnDestroy, as the window may outlive neither.
            _inventory.Changed += Redraw;
            _playerInventory.ContainerOpened += OnContainerOpened;
            _playerInventory.ContainerClosed += OnContainerClosed;
            _playerInventory.ContainerChanged += Redraw;
            SetOpen(false);
        }

        // A container opened: its slots show beside the player's and the window opens.
        private void OnContainerOpened()
        {
            Inventory container = _playerInventory.OpenContainer;
            if (container == null || _container == null)
            {
                return;
            }

            // The container's block name is shown upper-cased as the panel title.
            string name = SlotDisplay.BlockName(_playerInventory.Content, _playerInventory.OpenContainerKind).ToUpperInvariant();
            _container.Show(this, container.SlotCount, name, _playerInventory.OpenMachineType,
                InventoryActions.MachineRecipes(_playerInventory.Content.Recipes,
                    _playerInventory.OpenMachineType),
                _playerInventory.OpenMachineChosen);
            // AddWindowArea ignores repeats, so opening containers again does not grow the list.
            // The area makes releases over the container panel count as inside the window.
            AddWindowArea(_container.Rect);
            if (!IsOpen)
            {
                Open();
            }

            // The modal manager refused the window, so nothing would show the container. It is
            // asked closed again rather than left open on the server.
            if (!IsOpen)
            {
                _playerInventory.RequestCloseContainer();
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

            // Container slot ids stop reading anything once the container is gone, so a drag from
            // one is put back.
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
            // Awake has created the actions before this runs. A panel already active in the scene
            // gets its window keys at once.
            _toggleAction.Enable();
            // An open window's own keys come back with it.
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

            _toggleAction.performed -= OnTogglePerformed;
            _toggleAction.Dispose();
            foreach (InputAction action in _windowActions) action.Dispose();
        }

        // A keyboard toggle is ignored while the picker's search is being typed in, so the
        // letters belong to the field. Opening from a gamepad shows the cursor.
        private void OnTogglePerformed(InputAction.CallbackContext context)
        {
            // Only keyboard presses are ignored while typing. A gamepad toggle still works.
            if (IsTypingInPicker && context.control?.device is Keyboard)
            {
                return;
            }

            bool opening = !IsOpen;
            Toggle();
            // IsOpen is checked again because the modal manager may have refused the open.
            if (opening && IsOpen && context.control?.device is Gamepad)
            {
                ShowCursor();
                PlaceCursor();
            }
        }

        // Enters or leaves the open state: cancel backs out of a drag on the way.
        private void SetOpen(bool open)
        {
            // The drag is cancelled and hover cleared before the panel hides, so no stack stays in
            // hand across a close.
            if (!open)
            {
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

            // Closing gives the modal slot back.
            if (!open && _modals != null)
            {
                _modals.NotifyClosed(this);
            }

            // Closing also closes the open container.
            if (!open && _playerInventory != null)
            {
                // Every close asks the container closed, including the one Start makes. Leaving
                // the window never leaves a container open.
                _playerInventory.RequestCloseContainer();
            }

            // The window's own actions live only while it is open.
            SetWindowActions(open);
            // The cursor is hidden on open too. It appears only after gamepad input, or when a
            // gamepad opened the window.
            if (_cursor != null)
            {
                _cursor.Hide();
                _cursor.ResetRepeat();
            }

            if (open)
            {
                // The gamepad cursor starts on the slot in hand.
                if (_inventory != null)
                {
                    _cursorSlot = _inventory.SelectedSlot;
                }

                // The picker shows only to players who may take any item.
                if (_picker != null)
                {
                    // The picker shows only to players who may take any item.
                    _picker.SetShown(_inventory != null && _playerInventory.Abilities.MayTakeAnyItem,
                        this, _inventory.HotbarSize, _inventory.SlotCount, _playerInventory.Content);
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
            // A redraw is needed only when a drag actually ended, to show its source slot whole
            // again.
            bool wasDragging = IsDragging;
            _dragSlot = -1;
            _dragCountValue = 0;
            if (wasDragging)
            {
                Redraw();
            }
        }

        // Redraws every slot and the drag icon.
        private void Redraw()
        {
            if (_inventory == null)
            {
                return;
            }

            // A drag never carries more than its slot still holds.
            if (IsDragging && !IsPickerSlot(_dragSlot))
            {
                Inventory source = InventoryAt(_dragSlot);
                int remaining = source != null && IndexOf(_dragSlot) < source.SlotCount
                    ? source.GetSlot(IndexOf(_dragSlot)).Count : 0;
                if (remaining < _dragCountValue)
                {
                    _dragCountValue = remaining;
                }
            }

            if (IsDragging && _dragCountValue == 0)
            {
                _dragSlot = -1;
            }

            if (_container != null && _container.IsShown)
            {
                // The container draws its own dragged slot reduced, so it is given the index, or
                // -1 when the drag is not from it.
                _container.Redraw(_playerInventory.Content, _blockAppearance, _blockIcons, _playerInventory.OpenContainer,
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
                // The source slot is drawn without the part in hand, so ending the drag only needs
                // a redraw to show the full stack again. For example, 64 in the slot with 32
                // dragged shows 32.
                if (i == _dragSlot)
                {
                    stack = new ItemStack(stack.Item, stack.Count - _dragCountValue, stack.Wear);
                }

                _slots[i].Show(stack,
                    SlotDisplay.LookOf(_playerInventory.Content, _blockAppearance, _blockIcons, stack, _playerInventory.Rules),
                    i == _inventory.SelectedSlot);
            }

            if (_dragIcon != null)
            {
                _dragIcon.gameObject.SetActive(IsDragging);
            }

            if (IsDragging)
            {
                ItemStack stack = DraggedStack;
                SlotDisplay.Show(_dragImage, _dragSwatch, _dragCount, null, stack,
                    SlotDisplay.LookOf(_playerInventory.Content, _blockAppearance, _blockIcons, stack, _playerInventory.Rules), false);
            }
        }
    }
}
