using System;
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>Pipes joined together, the pumps on them and the machines and taps they lead to: powered pumps
/// take water units from beside them and hand them to the targets in turn.</summary>
internal sealed class PipeNetworks : WorldSubsystem
{
    /// <summary>The progress a pump needs for one unit; a turning pump gains up to 1000 a tick.</summary>
    public const int ThousandthsPerUnit = 50000;

    /// <summary>The liters in one unit of water.</summary>
    private const int LitersPerUnit = 125;

    private readonly GameSimulation _simulation;
    private readonly BlockNetworks<Network> _networks;
    /// <summary>
    /// Saved progress per pump toward its next unit, in thousandths; dropped whenever the pump
    /// stops lifting.
    /// </summary>
    private readonly Dictionary<BlockPos, int> _progress = new();

    /// <summary>Why the pumps that are not lifting are not; a lifting pump has None.</summary>
    private readonly Dictionary<BlockPos, PumpWait> _waits = new();

    /// <summary>The pumps drawing this tick — told by AddDemand, used by Tick.</summary>
    private readonly HashSet<BlockPos> _lifting = new();

    /// <summary>How many units each block moved, counted over 50 ticks and read by the information center.
    /// Two dictionaries swapped each 50 ticks: the older one is reset cheaply.</summary>
    private Dictionary<BlockPos, int> _movedNow = new();
    private Dictionary<BlockPos, int> _movedLast = new();

    public PipeNetworks(GameSimulation simulation)
    {
        _simulation = simulation;
        BlockCatalog blocks = simulation.World.Blocks;
        _networks = new BlockNetworks<Network>(
            block => PipeGrid.IsPart(blocks, block),
            position => PipeGrid.IsPipe(simulation.World.GetBlock(position)),
            Build);
    }

    /// <summary>How many networks there are.</summary>
    public int NetworkCount => _networks.Count;

    public override void OnBlockChanged(BlockPos position, BlockId block, byte state)
    {
        if (!_networks.OnBlockChanged(position, block))
        {
            // When the networks answer false for the change, the position's saved progress and
            // wait go too.
            _progress.Remove(position);
            _waits.Remove(position);
        }
    }

    // ---- the save ----

    public override void AddSought(BlockCatalog blocks, ICollection<BlockId> sought)
    {
        foreach (BlockType type in blocks.Types)
        {
            if (PipeGrid.IsPart(blocks, type.Id) && !sought.Contains(type.Id))
            {
                sought.Add(type.Id);
            }
        }
    }

    public override void Restore(FoundBlocks found)
    {
        BlockCatalog blocks = _simulation.World.Blocks;
        _networks.Restore(found.Where(block => PipeGrid.IsPart(blocks, block)));
    }

    /// <returns>Only for the parts of a pipe network.</returns>
    public override bool TryGetStatus(BlockPos position, out BlockStatus status)
    {
        status = BlockStatus.Nothing;
        if (!PipeGrid.IsPart(_simulation.World.Blocks, _simulation.World.GetBlock(position))
            || !TryGetStatus(position, out int litersPerSecond, out int pumps, out int targets, out PumpWait wait))
        {
            return false;
        }
        status = BlockStatus.OfPipe(litersPerSecond, pumps, targets, wait,
            _simulation.Power.ReadingAt(position));
        return true;
    }

    /// <summary>Every network is visited and its pumps that have water beside them and a target that takes
    /// it ask for their power — which is why this runs before the power distribution.</summary>
    public void AddDemand(MechanicalPower power)
    {
        // Tick does not refresh, so the networks built here are the ones it walks in the same
        // tick.
        _networks.Refresh();
        _lifting.Clear();

        // Every 50 ticks the counts move from "now" to "last" and the older buffer is reused from scratch.
        if (_simulation.CurrentTick % 50L == 0L)
        {
            (_movedLast, _movedNow) = (_movedNow, _movedLast);
            // After the swap _movedNow holds counts from two windows ago and is cleared, while
            // _movedLast keeps the window just ended. Tick 0 swaps too.
            _movedNow.Clear();
            foreach (Network n in _networks.All)
            {
                n.MovedLast = n.MovedNow;
                n.MovedNow = 0;
            }
        }

        BlockCatalog blocks = _simulation.World.Blocks;
        foreach (Network network in _networks.All)
        {
            // -1 means not yet checked: HasTarget runs at most once per network, and only once a
            // pump has water beside it.
            int reached = -1;
            foreach (BlockPos pump in network.Pumps)
            {
                // Only a pump held by this network lifts for it.
                if (_networks.TryGet(pump, out Network? holder) && holder != network)
                {
                    continue;
                }

                // A pump that no network holds is not skipped above and lifts for the network
                // listing it.
                bool beside = _simulation.ContainerBlocks.HasUnitBeside(pump);
                reached = beside && reached < 0 ? (HasTarget(network) ? 1 : 0) : reached;
                // A dry pump reads NoWater even when no target takes; only pumps with water can
                // read NoTarget.
                PumpWait wait = !beside ? PumpWait.NoWater : reached == 0 ? PumpWait.NoTarget : PumpWait.None;
                _waits[pump] = wait;
                if (wait != PumpWait.None)
                {
                    continue;
                }

                MachineType? type = blocks.MachineTypeOf(_simulation.World.GetBlock(pump));
                // A pump whose block has no machine type asks for 0 W.
                power.AddDemand(pump, type?.PowerWatts ?? 0);
                _lifting.Add(pump);
            }
        }
    }

    /// <summary>Every pump that can lift this tick gains progress by its network's speed and lifts a unit
    /// for each full share of it. Pumps that cannot lift lose what they had saved.</summary>
    public void Tick(MechanicalPower power)
    {
        foreach (Network network in _networks.All)
        {
            foreach (BlockPos pump in network.Pumps)
            {
                // Only a pump held by this network lifts for it.
                if (_networks.TryGet(pump, out Network? holder) && holder != network)
                {
                    continue;
                }

                if (!_lifting.Contains(pump))
                {
                    // A pump that is not lifting loses its saved progress and starts again from 0.
                    _progress.Remove(pump);
                    continue;
                }

                int speed = power.SpeedOf(pump);
                if (speed <= 0)
                {
                    // Without power the wait becomes NoPower, but the saved progress is kept.
                    _waits[pump] = PumpWait.NoPower;
                    continue;
                }

                _progress.TryGetValue(pump, out int progress);
                // Speed is per mille of full turning, so a full-speed pump lifts one unit of 125
                // liters every 50 ticks; at 500 it takes 100 ticks.
                progress += Math.Min(speed, 1000);
                for (; progress >= ThousandthsPerUnit; progress -= ThousandthsPerUnit)
                {
                    // A failed lift clears progress, so it does not pile up into a burst once a
                    // target frees up.
                    if (!Lift(network, pump))
                    {
                        progress = 0;
                        break;
                    }
                }
                _progress[pump] = progress;
            }
        }
    }

    /// <summary>Moves one unit from beside a pump to the next target that can take it, going round the
    /// network's targets in turn.</summary>
    private bool Lift(Network network, BlockPos pump)
    {
        // With no targets the loop does not run, nothing is taken, and no modulo by zero happens.
        int count = network.Targets.Count;
        for (int i = 0; i < count; i++)
        {
            int at = (network.Next + i) % count;
            BlockPos target = network.Targets[at];
            // The target is checked before the unit is taken, so no unit leaves the pump's side
            // without somewhere to go.
            if (!Takes(target))
            {
                continue;
            }

            if (!_simulation.ContainerBlocks.TakeUnitBeside(pump))
            {
                return false;
            }
            Give(target);
            // Next moves past the target just served, so the following unit is offered to the next
            // target first.
            network.Next = (at + 1) % count;

            // The unit is counted both where it is taken and where it is given.
            Count(pump);
            Count(target);
            network.MovedNow++;
            return true;
        }
        return false;
    }

    /// <summary>One unit counted into a block's throughput, for the information center.</summary>
    private void Count(BlockPos position)
    {
        _movedNow.TryGetValue(position, out int n);
        _movedNow[position] = n + 1;
    }

    private bool HasTarget(Network network)
    {
        foreach (BlockPos target in network.Targets)
        {
            if (Takes(target))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether a target can take a unit: a machine with tank room for a whole unit, or an open tap
    /// facing air or water that is not sea and not yet full.</summary>
    private bool Takes(BlockPos target)
    {
        GameWorld world = _simulation.World;
        if (world.GetBlock(target) != BlockId.Tap)
        {
            return _simulation.ContainerBlocks.TryGetMachine(target, out MachineProcess? machine)
                   && machine.TankRoom >= LitersPerUnit;
        }
        byte state = world.GetState(target);
        if (!BlockShapes.TapIsOpen(state))
        {
            return false;
        }
        BlockPos outside = target + BlockShapes.TapFacing(state);
        BlockId block = world.GetBlock(outside);
        if (block == BlockId.Air)
        {
            return true;
        }
        byte sideState = world.GetState(outside);
        // Water outside below 8 units still takes a unit; sea water never does.
        return block == BlockId.Water && !BlockShapes.IsSea(sideState)
               && BlockShapes.WaterUnits(sideState) < 8;
    }

    private void Give(BlockPos target)
    {
        GameWorld world = _simulation.World;
        if (world.GetBlock(target) != BlockId.Tap)
        {
            if (_simulation.ContainerBlocks.TryGetMachine(target, out MachineProcess? machine))
            {
                machine.AddWater(LitersPerUnit);
            }
            return;
        }

        BlockPos outside = target + BlockShapes.TapFacing(world.GetState(target));
        // Air counts as 0 units, so the first unit makes water of 1; Takes keeps the count below 8
        // before this step.
        int held = world.GetBlock(outside) == BlockId.Water
            ? BlockShapes.WaterUnits(world.GetState(outside)) : 0;
        _simulation.SetBlockByNobody(outside, BlockId.Water,
            BlockShapes.WaterState(held + 1, false));
    }

    /// <summary>The throughput, pumps, targets and pump wait at a position, for the information center.
    /// False where the position is in no network and is neither a pump nor a tap.</summary>
    public bool TryGetStatus(BlockPos position, out int litersPerSecond, out int pumps, out int targets,
        out PumpWait wait)
    {
        _networks.Refresh();
        litersPerSecond = pumps = targets = 0;
        wait = PumpWait.None;
        BlockId block = _simulation.World.GetBlock(position);
        bool inNetwork = _networks.TryGet(position, out Network? network);
        if (PipeGrid.IsPump(_simulation.World.Blocks, block))
        {
            // A pump in no network reads NoTarget; one in a network whose pumps have not been
            // visited yet reads NoWater.
            wait = !inNetwork ? PumpWait.NoTarget : _waits.TryGetValue(position, out PumpWait founded) ? founded : PumpWait.NoWater;
        }
        else if (!inNetwork && block != BlockId.Tap)
        {
            // A tap outside any network still answers, with zero pumps, targets and throughput.
            return false;
        }
        if (inNetwork)
        {
            pumps = network!.Pumps.Count;
            targets = network.Targets.Count;
        }
        // A pipe reads what its whole network moved; any other block what it moved itself.
        if (PipeGrid.IsPipe(block))
        {
            // Example: 4 units moved by the network in the last window read as 4 × 125 = 500
            // liters.
            litersPerSecond = inNetwork ? network!.MovedLast * LitersPerUnit : 0;
        }
        else
        {
            litersPerSecond = (_movedLast.TryGetValue(position, out int moved) ? moved : 0) * LitersPerUnit;
        }
        return true;
    }

    private Network Build(BlockPos start, HashSet<BlockPos> visited)
    {
        Network network = new();
        List<BlockPos> stations = new();
        List<BlockPos> taps = new();
        PipeGrid.Gather(_simulation.World, start, visited,
            network.Pipes, network.Pumps, stations, taps);
        foreach (BlockPos pipe in network.Pipes)
        {
            _networks.Claim(pipe, network);
        }

        // Pumps and targets are kept in a fixed order, so every network serves its targets the same way.
        network.Pumps.Sort(BlockNetworks<Network>.Compare);
        // Taps and machines are mixed and then sorted by position, so the order of service does
        // not depend on their kind.
        network.Targets.AddRange(taps);
        network.Targets.AddRange(stations);
        network.Targets.Sort(BlockNetworks<Network>.Compare);
        foreach (BlockPos pump in network.Pumps)
        {
            _networks.Claim(pump, network);
        }
        foreach (BlockPos target in network.Targets)
        {
            _networks.Claim(target, network);
        }
        return network;
    }

    /// <summary>The units all pumps lifted over the last 50 ticks.</summary>
    internal int MovedLastSecond
    {
        get
        {
            int total = 0;
            foreach (KeyValuePair<BlockPos, int> moved in _movedLast)
            {
                if (PipeGrid.IsPump(_simulation.World.Blocks, _simulation.World.GetBlock(moved.Key)))
                {
                    // Only pumps are summed, since every unit is also counted at its target.
                    total += moved.Value;
                }
            }
            return total;
        }
    }

    private sealed class Network
    {
        /// <summary>The target the next unit is offered to first.</summary>
        public int Next;

        public int MovedNow;
        public int MovedLast;

        public readonly List<BlockPos> Pipes = new();
        public readonly List<BlockPos> Pumps = new();
        public readonly List<BlockPos> Targets = new();
    }
}
