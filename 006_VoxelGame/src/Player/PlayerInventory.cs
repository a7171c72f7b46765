using System;
using UnityEngine;
using VoxelGame.Core.Client;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Networking;

namespace VoxelGame.Player
{
    /// <summary>
    /// The player's own inventory as the client knows it: most recently reported by the server, with the
    /// hotbar pick applied early and the server corrects it when it disagrees.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerInventory : GameConnectionListener
    {
        [SerializeField] private PlayerInputReader _input;
        [SerializeField, Tooltip("Gives the direction items are thrown in. Found on this object when empty.")]
        private PlayerMotor _motor;

        /// <summary>
        /// While a pulling machine is open, this asks for power at most twice a second.
        /// </summary>
        private const float PowerAskSeconds = 0.5f;
        /// <summary>
        /// Negative infinity makes the first Update after opening ask at once. ShowContainer resets
        /// it for each new container.
        /// </summary>
        private float _powerAskedAt = float.NegativeInfinity;
        private TickProgress _work;
        private TickProgress _fire;

        /// <summary>The local player's inventory, as last reported by the server.</summary>
        public Inventory Inventory { get; private set; }

        /// <summary>The open container's contents; the block is <see cref="OpenContainerKind"/>.</summary>
        public Inventory OpenContainer { get; private set; }

        /// <summary>Where the open container stands; <c>null</c> while none is open.</summary>
        public BlockPos? OpenContainerBlock { get; private set; }
        public bool OpenContainerIsMachine => OpenMachineType != null;

        /// <summary>Which machine is open; <c>null</c> for a plain chest.</summary>
        public MachineType OpenMachineType => OpenContainer == null
            ? null
            : Content.Blocks.MachineTypeOf(OpenContainerKind);
        public int OpenContainerWater { get; private set; }
        /// <summary>
        /// A running recipe the content does not know gives zero needed ticks, so progress shows 0.
        /// </summary>
        public float OpenContainerProgress =>
            OpenContainer == null || _work.NeededTicks <= 0 ? 0f : _work.FractionAt(Time.time);

        /// <summary>
        /// Shown as fuel left: 0.25 of the burn elapsed reads 0.75.
        /// </summary>
        public float OpenContainerFuel =>
            OpenContainer == null || _fire.NeededTicks <= 0 ? 0f : 1f - _fire.FractionAt(Time.time);

        /// <summary>Which block the open container is.</summary>
        public BlockId OpenContainerKind { get; private set; }
        public RecipeId OpenMachineRecipe { get; private set; }
        public MachineState OpenMachineState { get; private set; }

        /// <summary>The recipe the player picked for the open machine.</summary>
        public RecipeId OpenMachineChosen { get; private set; }

        /// <summary>
        /// Asks the server to run another recipe in the open machine.
        /// </summary>
        public bool ChooseRecipe(RecipeId recipe)
        {
            // Choosing the recipe that is already chosen sends nothing. The choice is set ahead of
            // the server; the next ContainerEvent overwrites it.
            if (!CanSend || !OpenContainerIsMachine || recipe == OpenMachineChosen)
            {
                return false;
            }

            Connection.Send(new ChooseRecipeCommand(recipe));
            OpenMachineChosen = recipe;
            return true;
        }
        public PowerReading OpenMachinePower { get; private set; }
        public bool HasOpenMachinePower { get; private set; }

        public event Action ContainerOpened;
        public event Action ContainerClosed;
        public event Action ContainerChanged;

        public bool RequestTake(ItemId item, int slot, int count)
        {
            // Short-circuit order matters. The local slot is filled only when connected and
            // allowed. If nothing fits, nothing is sent. The server's InventoryEvent later
            // replaces this guess.
            if (!CanSend || !Abilities.MayTakeAnyItem ||
                Inventory.PutIntoSlot(slot, item, count) == 0)
            {
                return false;
            }

            Connection.Send(new TakeItemCommand(item, slot, count));
            return true;
        }

        public bool RequestMove(int fromSlot, int toSlot, int count)
        {
            return RequestMove(ContainerSide.Player, fromSlot, ContainerSide.Player, toSlot, count);
        }

        public bool RequestMove(ContainerSide fromSide, int fromSlot, ContainerSide toSide, int toSlot, int count)
        {
            MoveItemCommand command = new MoveItemCommand(fromSlot, toSlot, count, fromSide, toSide);
            // Sent only when the shared move rules accept it against the current local view.
            if (!CanSend || !InteractionRules.TryMove(Content, command, Inventory, OpenContainer,
                    OpenContainerKind, OpenMachineChosen))
            {
                return false;
            }

            Connection.Send(command);
            return true;
        }

        /// <summary>Takes the block's item into the hand, moving it from the hotbar or a backpack slot, or taking one from creative.</summary>
        public bool RequestPick(BlockId block)
        {
            if (!CanSend)
            {
                return false;
            }

            ItemPick pick = ItemPicking.Plan(Inventory, Content.Items, block, Abilities);
            switch (pick.Action)
            {
                case PickAction.Select:
                    // Selecting a slot needs no extra move; Select sends the slot choice when
                    // connected.
                    Select(pick.Slot);
                    return true;
                case PickAction.Move:
                    // Moves the whole stack from the source slot into the chosen slot.
                    return RequestMove(pick.FromSlot, pick.Slot, Inventory.GetSlot(pick.FromSlot).Count);
                case PickAction.Take:
                    // When the plan names a place for the target slot's stack, move it there first.
                    if (pick.FromSlot >= 0 && !RequestMove(pick.Slot, pick.FromSlot,
                            Inventory.GetSlot(pick.Slot).Count))
                    {
                        return false;
                    }

                    // Asks for a full stack of the picked item.
                    return RequestTake(pick.Item, pick.Slot, Inventory.MaxStackOf(pick.Item));
                default:
                    return false;
            }
        }

        /// <summary>The inventory on one side of the container view: the player's own or the open container.</summary>
        public Inventory InventoryOf(ContainerSide side)
        {
            // The container side is null while nothing is open.
            return side == ContainerSide.Player ? Inventory : OpenContainer;
        }

        /// <summary>
        /// Asks the server for a block's contents. The answer comes back as an <see cref="ContainerEvent"/>;
        /// until then the lid does not open.
        /// </summary>
        public bool RequestOpenContainer(BlockPos block)
        {
            if (!CanSend)
            {
                return false;
            }

            Connection.Send(new OpenContainerCommand(block));
            return true;
        }

        /// <summary>
        /// Asks the server to serve from a block. Nothing changes until its answer comes back as an update.
        /// </summary>
        public bool RequestServe(BlockPos block, ServeAction action)
        {
            if (!CanSend)
            {
                return false;
            }

            Connection.Send(new ServeBlockCommand(block, action));
            return true;
        }

        /// <summary>Asks for every matching stack in the player's backpack to be merged into this chest.</summary>
        public bool RequestStoreAlike()
        {
            if (!CanSend || OpenContainer == null || OpenContainerIsMachine)
            {
                return false;
            }

            Connection.Send(new StoreAlikeCommand());
            return true;
        }

        /// <summary>Closes the open container's lid. The contents are re-sent when it is next opened.</summary>
        public void RequestCloseContainer()
        {
            if (OpenContainer == null)
            {
                return;
            }

            // The view closes locally even when disconnected, so it never stays open with no
            // server.
            if (CanSend)
            {
                Connection.Send(new CloseContainerCommand());
            }

            SetClosed();
        }

        /// <summary>
        /// Throws out part of a stack, forwards it as a <c>DropItemCommand</c> with the current view yaw.
        /// </summary>
        public bool RequestDrop(int slot, int count)
        {
            // Rejects out-of-range slots, counts below 1 and empty slots. The count may exceed the
            // stack, as a whole-stack throw does.
            if (!CanSend || slot < 0 || slot >= Inventory.SlotCount ||
                count < 1 || Inventory.GetSlot(slot).IsEmpty)
            {
                return false;
            }

            // Without a motor, the object's own yaw is used.
            float yaw = _motor != null ? _motor.ViewYawDegrees : transform.eulerAngles.y;
            Connection.Send(new DropItemCommand(slot, count, yaw));
            return true;
        }

        public GameRules Rules => GameConnections.RulesOrDefault(Connection);
        private bool CanSend => Connection != null && Connection.IsConnected;
        public ModeAbilities Abilities => GameConnections.LocalAbilities(Connection);
        public GameContent Content => GameConnections.ContentOrDefault(Connection);

        private void Awake()
        {
            if (_input == null)
            {
                _input = GetComponent<PlayerInputReader>();
            }

            if (_motor == null)
            {
                _motor = GetComponent<PlayerMotor>();
            }

            // Before the server has been heard from: the shape the authoritative
            // start will take, shown until it overwrites it.
            GameRules rules = GameRules.Default;
            Inventory = new Inventory(
                rules.InventorySlots,
                rules.MaxStackSize,
                rules.HotbarSlots,
                null
            );
        }

        private void Update()
        {
            if (CanSend)
            {
                // Only mechanically powered machines are polled; the answer arrives as a
                // BlockStatusEvent.
                if (OpenContainerBlock.HasValue && OpenMachineType?.Power == PowerKind.Mechanical &&
                    Time.unscaledTime - _powerAskedAt >= PowerAskSeconds)
                {
                    _powerAskedAt = Time.unscaledTime;
                    Connection.Send(new InspectBlockCommand(OpenContainerBlock.Value));
                }
            }

            if (_input == null)
            {
                return;
            }

            // A direct pick is applied before the scroll step, so a step in the same frame counts
            // from the picked slot.
            int picked = _input.ConsumeSlotSelection();
            if (picked >= 0)
            {
                Select(picked);
            }

            int step = _input.ConsumeSelectionStep();
            if (step != 0)
            {
                // Double modulo keeps the result non-negative. With 9 slots, slot 0 − 1 gives -1 %
                // 9 = -1, then +9 = 8. Slot 8 + 1 wraps to 0.
                Select(((Inventory.SelectedSlot + step) % Inventory.HotbarSize + Inventory.HotbarSize) %
                       Inventory.HotbarSize);
            }

            if (_input.ConsumeDropRequest(out bool wholeStack))
            {
                // A whole-stack throw asks for MaxStackSize, the most a slot holds.
                RequestDrop(Inventory.SelectedSlot, wholeStack ? Inventory.MaxStackSize : 1);
            }
        }

        private void Select(int slot)
        {
            // Out-of-range and already-selected slots are ignored, so no redundant
            // SelectSlotCommand is sent. The local selection changes even offline.
            if (slot < 0 || slot >= Inventory.HotbarSize || slot == Inventory.SelectedSlot)
            {
                return;
            }

            Inventory.SelectSlot(slot);
            if (CanSend)
            {
                Connection.Send(new SelectSlotCommand(slot));
            }
        }

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            if (gameEvent is InventoryEvent inventory && inventory.PlayerId == Connection.LocalPlayerId)
            {
                // The server's selected slot overwrites any pick made locally.
                Inventory.SetContents(inventory.Slots, inventory.SelectedSlot);
                return;
            }

            if (gameEvent is ContainerEvent container && container.PlayerId == Connection.LocalPlayerId)
            {
                ShowContainer(container);
                return;
            }

            // A status for a block that is no longer open, or arriving after close, is ignored.
            if (gameEvent is BlockStatusEvent status && status.PlayerId == Connection.LocalPlayerId &&
                status.Position == OpenContainerBlock)
            {
                OpenMachinePower = status.Status.Power;
                HasOpenMachinePower = true;
            }
        }

        /// <summary>
        /// Shows an opened container, replacing one that was already on display.
        /// </summary>
        private void ShowContainer(ContainerEvent container)
        {
            // A container event with no position means the server closed it.
            if (!container.Position.HasValue)
            {
                SetClosed();
                return;
            }

            // A changed slot count is treated as a new container and the grid is rebuilt.
            bool differentContainer = OpenContainer == null ||
                                      OpenContainerBlock != container.Position ||
                                      OpenContainer.SlotCount != container.Slots.Count;
            if (differentContainer)
            {
                SetClosed();
                // Containers have no hotbar, hence a hotbar size of 0.
                OpenContainer = new Inventory(container.Slots.Count, Inventory.MaxStackSize,
                    0, Content.Items);
                // Unsubscribed by SetClosed, which is the only place that drops this grid.
                OpenContainer.Changed += OnContainerChanged;
                OpenContainerBlock = container.Position;
                OpenContainerKind = container.Block;
                _powerAskedAt = float.NegativeInfinity;
            }

            MachineState machine = container.Machine;
            OpenMachineState = machine;
            OpenMachineRecipe = machine.Recipe;
            OpenMachineChosen = machine.Chosen;
            OpenContainerWater = machine.WaterLiters;
            // An unknown recipe gives 0 needed ticks, so progress reads 0.
            int workNeeded = Content.Recipes.TryGet(machine.Recipe, out Recipe running) ? running.Ticks : 0;
            _work = new TickProgress(machine.ProgressTicks, workNeeded,
                Time.time, machine.IsWorking, machine.SpeedPermille);
            bool supplies = Content.Blocks.MachineTypeOf(container.Block)?.IsSupplier == true;
            // Suppliers burn at the machine speed but never below 100 (40 becomes 100); every
            // other machine at a fixed 1000.
            int fireCapacity = supplies ? Mathf.Max(100, machine.SpeedPermille) : 1000;
            // Elapsed burn: 200 burn ticks with 50 left gives 150 elapsed.
            _fire = new TickProgress(machine.BurnTicks - machine.BurnTicksLeft, machine.BurnTicks,
                Time.time, machine.IsWorking, fireCapacity);

            OpenContainer.SetContents(container.Slots, 0);

            // Listeners get Opened for a new grid and Changed for a refresh of the same one.
            if (differentContainer)
            {
                ContainerOpened?.Invoke();
            }
            else
            {
                ContainerChanged?.Invoke();
            }
        }

        private void OnContainerChanged()
        {
            ContainerChanged?.Invoke();
        }

        private void SetClosed()
        {
            // Safe to call repeatedly; ContainerClosed fires only when something was open.
            if (OpenContainer == null)
            {
                return;
            }

            // Unsubscribes before dropping the grid, matching the subscription in ShowContainer.
            OpenContainer.Changed -= OnContainerChanged;
            OpenContainer = null;
            OpenContainerBlock = null;
            OpenContainerKind = BlockId.Air;
            OpenMachineState = default;
            OpenMachineRecipe = RecipeId.None;
            OpenMachineChosen = RecipeId.None;
            OpenContainerWater = 0;
            OpenMachinePower = default;
            HasOpenMachinePower = false;
            ContainerClosed?.Invoke();
        }
    }
}
