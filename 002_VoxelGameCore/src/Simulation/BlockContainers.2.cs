using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// The inventories that blocks own, and the machines among them.
/// </summary>
internal sealed class BlockContainers : WorldSubsystem
{
    /// <summary>
    /// The same bottom-up order as the networks (by Y, then Z, then X). The machine list is kept
    /// sorted by it, so changing the comparison changes the order a save keeps machines in.
    /// </summary>
    private static readonly IComparer<BlockPos> Order =
        Comparer<BlockPos>.Create(BlockNetworks<Inventory>.Compare);

    private readonly GameSimulation _simulation;

    /// <summary>What the block at this spot carries.</summary>
    private readonly Dictionary<BlockPos, Inventory> _containers = new();

    /// <summary>The machine at this spot. Absent for a chest.</summary>
    private readonly Dictionary<BlockPos, MachineProcess> _machines = new();

    /// <summary>
    /// Every machine, in the order a save keeps them in. Kept sorted, so reading a thousand campfires
    /// is an array walk instead of a tree seek each, and putting one down is one insert.
    /// </summary>
    private readonly List<BlockPos> _machineOrder = new();

    private readonly System.Func<BlockPos, BlockId> _getBlock;

    public BlockContainers(GameSimulation simulation)
    {
        _simulation = simulation;
        // Built once so the water search can ask for blocks without a new delegate on every call.
        _getBlock = position => _simulation.World.GetBlock(position);
    }

    /// <summary>
    /// Every inventory that is in use, by position.
    /// </summary>
    public IEnumerable<KeyValuePair<BlockPos, Inventory>> All => _containers;

    /// <summary>Puts an inventory where nothing with a reason to keep one has asked yet. One that
    /// is already there is not touched.</summary>
    public bool TryGet(BlockPos position, out Inventory? contents)
    {
        // An inventory that already exists is returned as is. Otherwise one is made, but only for
        // a block whose kind has slots.
        if (_containers.TryGetValue(position, out contents))
            return true;

        var block = _simulation.World.GetBlock(position);
        var slots = _simulation.World.Blocks.ContainerSlotsOf(block);
        // A block with no slots gets no inventory, and nothing is added.
        if (slots <= 0)
        {
            contents = null;
            return false;
        }

        contents = new Inventory(slots, _simulation.Rules.MaxStackSize, items: _simulation.Content.Items);
        _containers.Add(position, contents);

        // A machine kind also gets a process. Its position is inserted where the sort order puts
        // it, so the list stays sorted without a re-sort.
        var machine = _simulation.World.Blocks.MachineTypeOf(block);
        if (machine != null)
        {
            _machines.Add(position, new MachineProcess(machine));
            var order = _machineOrder.BinarySearch(position, Order);
            // When the position is absent, BinarySearch returns the complement of where it
            // belongs, e.g. ~3 means insert at index 3.
            _machineOrder.Insert(order < 0 ? ~order : order, position);
        }

        return true;
    }

    /// <summary>Every machine, in the order a save keeps them in. Kept sorted, so reading a thousand
    /// campfires is an array walk instead of a tree seek each.</summary>
    public IReadOnlyList<BlockPos> Machines => _machineOrder;

    /// <summary>The machine at this spot, to see how far along it is. The inventory is looked out by
    /// position.</summary>
    public MachineProcess MachineAt(BlockPos position, out Inventory contents)
    {
        // Both lookups throw for a position with no machine, so callers check with TryGetMachine
        // first.
        contents = _containers[position]; // every machine has one
        return _machines[position];
    }

    public override bool TryGetStatus(BlockPos position, out BlockStatus status)
    {
        // A build site reports no machine status here; only other machines do.
        if (!TryGetMachine(position, out var machine) || machine.Type.IsSite)
        {
            status = BlockStatus.Nothing;
            return false;
        }
        status = BlockStatus.OfMachine(machine.State, machine.Waiting,
            _simulation.Power.ReadingAt(position));
        return true;
    }

    /// <summary>
    /// The machine at this spot, to see how far along it is and if it is waiting. <c>false</c> for a
    /// chest, or a block that carries nothing.
    /// </summary>
    public bool TryGetMachine(BlockPos position, out MachineProcess process)
    {
        process = null!;
        // TryGet makes the inventory if the block has slots, so this call can add entries. On
        // false, process is null.
        return TryGet(position, out _) && _machines.TryGetValue(position, out process!);
    }

    /// <summary>What a save put back, to what a block carries and what a machine has cooked. A slot
    /// the machine cannot place is dropped where the block is.</summary>
    public void Restore(BlockPos position, IReadOnlyList<ItemStack> slots, MachineState machine)
    {
        // A block without slots restores nothing, and the saved slots are ignored.
        if (!TryGet(position, out var contents) || contents == null)
            return;

        var hasProcess = _machines.TryGetValue(position, out var process);
        var cast = ItemStack.Empty;
        // A machine lays the saved slots out its own way and hands back in cast a stack it could
        // not place. A chest takes the slots as they are.
        var whatItFits = hasProcess ? process!.Type.ArrangeSaved(slots, out cast) : slots;
        contents.SetContents(whatItFits);
        if (hasProcess)
            process!.Restore(machine);
        if (cast.IsEmpty)
            return;

        // The leftover stack is dropped still, with no pickup delay.
        _simulation.SpawnItem(cast, CentreOf(position), Vector3.Zero, 0, 0);
    }

    /// <summary>True if a pail can come from water beside this block.</summary>
    internal bool HasUnitBeside(BlockPos position)
    {
        var world = _simulation.World;
        return InteractionRules.TryFindWaterBeside(world.Blocks, _getBlock, position, out var source)
            && (world.GetBlock(source) != BlockId.Well || BlockShapes.WellUnits(world.GetState(source)) >= 1);
    }

    /// <summary>
    /// The unit a pail takes. A well loses one, a dry one gives none. Water loses one, unless it is
    /// sea and seas are infinite.
    /// </summary>
    internal bool TakeUnitBeside(BlockPos position)
    {
        var world = _simulation.World;
        if (!InteractionRules.TryFindWaterBeside(world.Blocks, _getBlock, position, out var water))
            return false;

        var block = world.GetBlock(water);
        var state = world.GetState(water);
        if (block == BlockId.Well)
        {
            var units = BlockShapes.WellUnits(state);
            if (units < 1)
                return false;
            // A well gives one unit and keeps the rest, e.g. 3 units become 2.
            _simulation.SetBlockByNobody(water, BlockId.Well, BlockShapes.WellState(units - 1));
            return true;
        }
        if (block == BlockId.Water)
        {
            // A tile of the sea gives a unit without losing one when seas are infinite.
            if (_simulation.Rules.SeasAreInfinite && BlockShapes.IsSea(state))
                return true;
            if (!_simulation.Water.CanGiveUnit(water))
                return false;
            // One unit is taken. The last one leaves air, e.g. 1 becomes 0 and the tile is
            // cleared, while 3 becomes 2.
            var left = BlockShapes.WaterUnits(state) - 1;
            if (left <= 0)
                _simulation.SetBlockByNobody(water, BlockId.Air, 0);
            else
                _simulation.SetBlockByNobody(water, BlockId.Water, BlockShapes.WaterState(left));
            return true;
        }
        return false;
    }
    public override void OnBlockChanged(BlockPos position, BlockId block, byte state)
    {
        // Only a block that no longer carries anything loses its inventory. A change to a kind
        // that still has slots keeps the items.
        if (!_containers.TryGetValue(position, out var contents) || _simulation.World.Blocks.ContainerSlotsOf(block) > 0)
            return;

        _containers.Remove(position);
        if (_machines.Remove(position))
            _machineOrder.Remove(position);
        // Players with this container open are closed, so none keeps a view of an inventory that
        // is gone.
        foreach (var other in _simulation.Players)
        {
            if (other.OpenContainer == position)
                Close(other);
        }

        var center = CentreOf(position);
        var rules = _simulation.Rules;
        for (var i = 0; i < contents.SlotCount; i++)
        {
            var dropped = contents.GetSlot(i);
            if (dropped.IsEmpty)
                continue;
            // Each non-empty slot pops up like a mined item, with the same speed and pickup delay.
            _simulation.SpawnItem(dropped, center, new Vector3(0f, rules.MinedItemPopSpeed, 0f),
                rules.MinedItemPickupDelayTicks);
        }
    }

    /// <summary>
    /// The middle of the block, lowered by an eighth, e.g. a block at (2, 5, 7) gives (2.5, 5.375,
    /// 7.5).
    /// </summary>
    private static Vector3 CentreOf(BlockPos position) =>
        new Vector3(position.X + 0.5f, position.Y + 0.5f - 0.125f, position.Z + 0.5f);

    public bool Open(PlayerEntity player, BlockPos position)
    {
        if (!TryGet(position, out var contents) || contents == null)
            return false;

        // Whatever was open is closed first, so its handlers are unhooked. Opening the same one
        // twice does not hook them twice.
        Close(player);
        player.OpenContainer = position;
        player.OpenContainerContents = contents;
        contents.Changed += player.ContainerAnnouncer.Mark;
        if (_machines.TryGetValue(position, out var machine))
            machine.Changed += player.ContainerAnnouncer.Mark;
        // Marked at once, so the player is sent the new contents without waiting for a change.
        player.ContainerAnnouncer.Mark();
        return true;
    }

    public void Close(PlayerEntity player)
    {
        // Nothing open, nothing to do.
        if (player.OpenContainerContents == null)
            return;

        player.OpenContainerContents.Changed -= player.ContainerAnnouncer.Mark;
        if (player.OpenContainer is { } open && _machines.TryGetValue(open, out var machine))
            machine.Changed -= player.ContainerAnnouncer.Mark;
        player.OpenContainer = null;
        player.OpenContainerContents = null;
        player.ContainerAnnouncer.Mark();
    }

    public ContainerEvent EventOf(PlayerEntity player)
    {
        // No open container gives an event with no position, which stands for closed.
        if (player.OpenContainer is not { } position)
            return new ContainerEvent(player.Id, null);

        // A chest carries the default machine state.
        var machine = _machines.TryGetValue(position, out var process) ? process.State : default;
        return new ContainerEvent(
            player.Id,
            position,
            _simulation.World.GetBlock(position),
            player.OpenContainerContents!.GetSnapshot(),
            machine);
    }
}
