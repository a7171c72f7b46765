using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using BlockId = VoxelGame.Core.World.BlockId;
using BlockPos = VoxelGame.Core.World.BlockPos;
using BlockShapes = VoxelGame.Core.World.BlockShapes;
using BuildPort = VoxelGame.Core.World.BuildPort;
using MachineType = VoxelGame.Core.World.MachineType;

namespace VoxelGame.Core.Simulation
{
    /// Container blocks keep their contents, and machine blocks run a process beside
    /// them. Contents come into existence lazily, the first time anybody looks at the
    /// block. When a block turns into another kind, its contents drop into the world.
    /// Machine and site positions are kept on sorted lists as blocks appear and go, so
    /// nobody scans them all.
    internal sealed class BlockContainers : WorldSubsystem
    {
        /// <summary>
        /// Always set in the constructor; the world, block table, rules and content are read
        /// through it.
        /// </summary>
        private readonly GameSimulation _simulation;
        private readonly Func<BlockPos, BlockId> _getBlock;
        private readonly Dictionary<BlockPos, Inventory> _containers = new();
        private readonly Dictionary<BlockPos, MachineProcess> _machines = new();
        /// <summary>
        /// Kept sorted by Order at all times; TryGet inserts at the binary-search position and
        /// OnBlockChanged removes.
        /// </summary>
        private readonly List<BlockPos> _machineOrder = new();
        /// Sort order of the machine and site lists: the networks' order.
        private static readonly IComparer<BlockPos> Order =
            Comparer<BlockPos>.Create(BlockNetworks<Inventory>.Compare);
        /// Sites are kept on their own sorted list, apart from the machines.
        private readonly List<BlockPos> _siteOrder = new();
        public BlockContainers(GameSimulation simulation)
        {
            _simulation = simulation;
            _getBlock = position => simulation.World.GetBlock(position);
        }

        /// Every position with contents, with what's in it - for the saved world.
        public IEnumerable<KeyValuePair<BlockPos, Inventory>> All => _containers;

        /// The contents at a position, when the block there holds any - one container per
        /// position, shared by whoever looks.
        /// The first look makes the container for a block that should have one; what isn't
        /// a container stays without one.
        public bool TryGet(BlockPos position, out Inventory contents)
        {
            // A container made on an earlier look is returned as is, so every caller shares one
            // Inventory per position.
            if (_containers.TryGetValue(position, out contents)) return true;
            var block = _simulation.World.GetBlock(position);
            var slots = _simulation.World.Blocks.ContainerSlotsOf(block);
            // Nothing is cached for a block without slots, so each look at it asks the block table
            // again.
            if (slots <= 0) return false;
            contents = new Inventory(
                slots, _simulation.Rules.MaxStackSize, 0, _simulation.Content.Items);
            // The lookup above missed, so this Add never meets a key already present.
            _containers.Add(position, contents);
            // The handler keeps the position, so listeners learn which container changed; with no
            // listeners nothing is raised.
            contents.Changed += () => ContentsChanged?.Invoke(position);
            var machine = _simulation.World.Blocks.MachineTypeOf(block);
            if (machine != null)
            {
                var process = new MachineProcess(machine);
                _machines.Add(position, process);
                // Sites and machines each keep their own sorted list.
                var group = machine.IsSite ? _siteOrder : _machineOrder;
                // BinarySearch gives the complement of the insertion point when the position is
                // absent. With [A, C] and B between them it returns -2, and ~(-2) = 1 puts B
                // between A and C.
                int index = group.BinarySearch(position, Order);
                group.Insert(index < 0 ? ~index : index, position);
                // A machine's changes mark its activity; a site's don't.
                if (!machine.IsSite)
                    process.Changed += () =>
                        _simulation.Activities.Mark(position);
            }
            return true;
        }

        /// Whether a machine (not a site) is working and whether it burns; sites and
        /// blocks without a machine read as none.
        internal MachineActivity WorksAndLitAt(BlockPos position) =>
            _machines.TryGetValue(position, out var machine) && !machine.Type.IsSite
                ? (machine.IsWorking ? MachineActivity.Works : MachineActivity.None)
                    | (machine.BurnTicksLeft > 0 ? MachineActivity.Lit : MachineActivity.None)
                : MachineActivity.None;

        /// Positions with a machine, in sorted order; sites are not among them.
        public IReadOnlyList<BlockPos> Machines => _machineOrder;

        /// Positions with a site, in sorted order.
        public IReadOnlyList<BlockPos> Sites => _siteOrder;

        /// The process and the contents at a machine position; the position must hold
        /// a machine whose container has been made.
        public MachineProcess MachineAt(BlockPos position, out Inventory contents)
        {
            // Both indexers throw KeyNotFoundException when the position has no container or no
            // process yet; nothing is made here.
            contents = _containers[position];
            return _machines[position];
        }

        public override bool TryGetStatus(
            BlockPos position, out BlockStatus status)
        {
            // Blocks without a machine and sites have no status here.
            if (!TryGetMachine(position, out var machine) || machine.Type.IsSite)
            { status = BlockStatus.Nothing; return false; }
            // The reading is taken from the power system at this position when the status is asked
            // for.
            status = BlockStatus.OfMachine(machine.State, machine.Waiting,
                _simulation.Power.ReadingAt(position));
            return true;
        }

        /// The process at a position when there is one; the container is made on the
        /// first look, as with <see cref="TryGet"/>.
        public bool TryGetMachine(BlockPos position, out MachineProcess process)
        {
            process = null;
            // TryGet runs first so a machine block gets its process on this look; when it returns
            // false the machine lookup is skipped.
            return TryGet(position, out _) && _machines.TryGetValue(position, out process);
        }

        /// <summary>
        /// Put a stack into a container by the container's own rules.
        /// Returns what was placed.
        /// </summary>
        public int PutIn(BlockPos position, ItemStack stack) =>
            PutIn(position, stack, BuildPort.Any);

        /// A put through one side of the block.
        public int PutIn(BlockPos position, ItemStack stack, BuildPort port)
        {
            // The empty-stack check comes first, so an empty put never makes a container.
            if (stack.IsEmpty || !TryGet(position, out var contents)) return 0;
            return InteractionRules.PutStack(_simulation.Content, stack, contents,
                _simulation.World.Blocks.MachineTypeOf(_simulation.World.GetBlock(position)),
                port);
        }

        /// <summary>
        /// Take the first output from a container, by the machine's own
        /// rules. Empty when there is none.
        /// </summary>
        public ItemStack TakeFirstOut(BlockPos position) =>
            TakeFirstOut(position, BuildPort.Any);

        /// A take through one side of the block.
        public ItemStack TakeFirstOut(BlockPos position, BuildPort port)
        {
            // This look may make the container, as TryGet does.
            if (!TryGet(position, out var contents)) return ItemStack.Empty;
            return InteractionRules.TakeFirst(contents,
                _simulation.World.Blocks.MachineTypeOf(_simulation.World.GetBlock(position)),
                port);
        }

        public ItemStack FirstOut(BlockPos position, BuildPort port)
        {
            if (!TryGet(position, out var contents)) return ItemStack.Empty;
            var machine = _simulation.World.Blocks.MachineTypeOf(
                _simulation.World.GetBlock(position));
            // FirstGiven gives a slot index, or a negative one when nothing can be taken. The slot
            // is only read here and stays in the container.
            int found = InteractionRules.FirstGiven(contents, machine, port);
            return found < 0 ? ItemStack.Empty : contents.GetSlot(found);
        }

        public ItemStack FirstOut(BlockPos position) => FirstOut(position, BuildPort.Any);

        /// Raised with the position when a container's contents change.
        public event Action<BlockPos> ContentsChanged;

        /// <summary>The saved contents and machine state back into a container the block grew.</summary>
        public void Restore(BlockPos position,
            IReadOnlyList<ItemStack> slots, MachineState machine)
        {
            // A block with no slots gets nothing restored, and the saved state is dropped.
            if (!TryGet(position, out var contents)) return;
            contents.SetContents(slots, 0);
            if (_machines.TryGetValue(position, out var process))
            {
                process.Restore(machine);
                // A restored process, site or machine, is marked as active at its position.
                _simulation.Activities.Mark(position);
            }
        }

        /// Whether a unit of water can be taken from beside a position - water, or a
        /// well with at least one unit in it.
        internal bool HasUnitBeside(BlockPos position)
        {
            var world = _simulation.World;
            // Plain water always counts; a well counts only with one unit or more.
            return InteractionRules.TryFindWaterBeside(world, position, out var at)
                && (world.GetBlock(at) != BlockId.Well
                    || BlockShapes.WellUnits(world.GetState(at)) >= 1);
        }

        /// Takes one unit of water from beside a position; seas stay endless when the
        /// rules say so. False when there's nothing to take.
        internal bool TakeUnitBeside(BlockPos position)
        {
            var world = _simulation.World;
            if (!InteractionRules.TryFindWaterBeside(world, position, out var at))
                return false;
            var block = world.GetBlock(at);
            var state = world.GetState(at);
            if (block == BlockId.Well)
            {
                // A well gives a unit only while it holds one.
                int level = BlockShapes.WellUnits(state);
                // An empty well gives nothing and stays unchanged.
                if (level < 1) return false;
                // The well drops one level and stays a well even at zero units.
                _simulation.SetBlockByNobody(at, BlockId.Well,
                    BlockShapes.WellState(state, level - 1));
                return true;
            }
            // Anything else beside the position gives nothing.
            if (block != BlockId.Water) return false;
            // A sea under infinite-sea rules gives a unit and stays unchanged.
            if (!(block == BlockId.Water && BlockShapes.IsSea(state)
                  && _simulation.Rules.SeasAreInfinite))
            {
                // Other water gives a unit only when the water system allows it.
                if (!_simulation.Water.CanGiveUnit(at)) return false;
                // Water holding 3 units becomes 2; water holding 1 becomes air.
                int units = BlockShapes.WaterUnits(state) - 1;
                if (units <= 0) _simulation.SetBlockByNobody(at, BlockId.Air, 0);
                else _simulation.SetBlockByNobody(at, BlockId.Water,
                    BlockShapes.WaterState(units, false));
            }
            return true;
        }

        public override void OnBlockChanged(
            BlockPos position, BlockId block, byte state)
        {
            // No contents means nothing changed for it - most block changes are like this
            // one, and they don't allocate anything.
            if (!_containers.TryGetValue(position, out var contents)) return;
            // A block still of the same kind keeps its container.
            if (IsOfKind(position, contents, block)) return;
            // The local reference still holds the items, so they can drop after the entry is gone.
            _containers.Remove(position);
            // A machine block's process goes with it.
            if (_machines.TryGetValue(position, out var machine))
            {
                _machines.Remove(position);
                (machine.Type.IsSite ? _siteOrder : _machineOrder).Remove(position);
                // Unlike a site's own changes, losing a site marks activity too.
                _simulation.Activities.Mark(position);
            }
            // A player holding this one open must not keep it open.
            foreach (var player in _simulation.Players)
                if (player.OpenContainer == position) Close(player);
            // And whatever it held comes out into the world instead of vanishing with it.
            for (int slot = 0; slot < contents.SlotCount; slot++)
            {
                var stack = contents.GetSlot(slot);
                // Each non-empty slot drops as its own stack.
                if (!stack.IsEmpty) DroppedItems.PopFrom(_simulation, position, stack);
            }
        }

        /// Whether the block at a position still belongs to the kind this container was
        /// made for - same slot count, same machine type.
        private bool IsOfKind(BlockPos position, Inventory contents, BlockId block)
        {
            var blocks = _simulation.World.Blocks;
            // A changed slot count is a different kind, even for the same machine type.
            if (blocks.ContainerSlotsOf(block) != contents.SlotCount) return false;
            // With a process, the new block must have the same machine type. Without one, it must
            // have no machine type.
            return _machines.TryGetValue(position, out var machine)
                ? machine.Type == blocks.MachineTypeOf(block)
                : blocks.MachineTypeOf(block) == null;
        }

        /// <summary>Open a container by a player; closes any other one still open. Returns whether it did.</summary>
        public bool Open(PlayerEntity player, BlockPos position, BlockPos? openedFrom = null)
        {
            // When there is no container, whatever the player had open stays open.
            if (!TryGet(position, out var contents)) return false;
            // Closing first drops the old handlers. Reopening the same container so never
            // subscribes the announcer twice.
            Close(player);
            player.OpenContainer = position;
            // Without openedFrom, the container counts as opened from its own position.
            player.OpenedFrom = openedFrom ?? position;
            player.OpenContainerContents = contents;
            // Close removes this handler; every Open is paired with one Close.
            contents.Changed += player.ContainerAnnouncer.Mark;
            if (_machines.TryGetValue(position, out var machine))
                machine.Changed += player.ContainerAnnouncer.Mark;
            // The opening itself is a change for the player.
            player.ContainerAnnouncer.Mark();
            return true;
        }

        /// Close whatever container a player has open, if any.
        public void Close(PlayerEntity player)
        {
            // With nothing open, nothing is marked.
            if (player.OpenContainerContents == null) return;
            player.OpenContainerContents.Changed -= player.ContainerAnnouncer.Mark;
            if (player.OpenContainer is { } openPosition &&
                _machines.TryGetValue(openPosition, out var machine))
                machine.Changed -= player.ContainerAnnouncer.Mark;
            player.OpenContainer = null;
            player.OpenedFrom = null;
            player.OpenContainerContents = null;
            // Closing is a change the player is told about, like opening.
            player.ContainerAnnouncer.Mark();
        }

        /// What a player with a container open should be shown (<see cref="ContainerEvent"/>);
        /// a player without one gets an event for nothing (machine state zero).
        public ContainerEvent EventOf(PlayerEntity player)
        {
            // The empty event carries air and a default machine state.
            if (player.OpenContainer is not { } position)
                return new ContainerEvent(player.Id, null, BlockId.Air, null, default);
            // A plain container with no machine shows a default machine state.
            var machine = _machines.TryGetValue(position, out var process)
                ? process.State
                : new MachineState();
            return new ContainerEvent(player.Id, position,
                _simulation.World.GetBlock(position),
                player.OpenContainerContents.GetSnapshot(), machine);
        }
    }
}
