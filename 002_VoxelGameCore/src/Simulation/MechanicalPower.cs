using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// Keeps the shaft networks, weighs what their wheels and engines supply against what machines
/// demand each tick, and tells clients how each network turns and which machines work.
/// </summary>
internal sealed class MechanicalPower : WorldSubsystem
{
    /// <summary>The most water a wheel is driven by, in liters per second.</summary>
    public const int WheelMostLitersPerSecond = 400;

    /// <summary>Milliwatts per liter-second of water falling onto a wheel, and of water flowing past it.</summary>
    public const int OvershotMilliwattsPerLiterSecond = 20601;
    /// <summary>
    /// A liter-second flowing past yields a seventh of one falling: 2943 against 20601.
    /// </summary>
    public const int UndershotMilliwattsPerLiterSecond = 2943;

    /// <summary>What a wheel supplies when all of its water falls onto it.</summary>
    public const int WheelFullWatts = WheelMostLitersPerSecond * OvershotMilliwattsPerLiterSecond / 1000;

    /// <summary>How far the turning has to vary before a network says so.</summary>
    public const int TurningAnnouncedStep = 50;

    private readonly GameSimulation _simulation;
    private readonly BlockNetworks<Network> _networks;
    private readonly IPowerSource[] _sourceKinds;
    /// <summary>
    /// Set when a refresh rebuilt any network; the next Announce then sends every network in full
    /// instead of only the changes.
    /// </summary>
    private bool _rebuilt;

    // ---- the state every water wheel was placed with, kept by its axle, and the cells it covers ----
    private readonly Dictionary<BlockPos, byte> _wheels = new();
    /// <summary>
    /// Reused by TryGetWheel for one wheel's cells: the first three count as rim, the next two as
    /// shaft, the rest as face.
    /// </summary>
    private readonly List<BlockPos> _wheelCells = new(8);

    /// <summary>The machines doing something, as last announced.</summary>
    private readonly HashSet<BlockPos> _workingTold = [];
    /// <summary>
    /// Reused by every Announce to gather the working set before it is compared with what was told.
    /// </summary>
    private readonly List<BlockPos> _workingNow = [];

    /// <summary>The machines that asked for power this tick, and the engines that offered some with what
    /// they offered.</summary>
    private readonly HashSet<BlockPos> _drawing = [];
    private readonly Dictionary<BlockPos, int> _governed = [];

    public MechanicalPower(GameSimulation simulation)
    {
        _simulation = simulation;
        BlockCatalog blocks = simulation.World.Blocks;
        _networks = new BlockNetworks<Network>(
            block => PowerGrid.IsPart(blocks, block),
            position => PowerGrid.IsConductor(blocks, simulation.World.GetBlock(position)),
            Build);
        // Order matters: a block is counted by the first kind that accepts it, so a block with a
        // fixed supply that is also an engine counts as steady.
        _sourceKinds = [new SteadySource(this), new EngineSource(this)];
    }

    public int NetworkCount
    {
        get
        {
            Refresh();
            return _networks.All.Count;
        }
    }

    /// <summary>Rebuilds the networks that changed and remembers to announce them anew.</summary>
    private void Refresh()
    {
        if (_networks.Refresh())
        {
            _rebuilt = true;
        }
    }

    public override void OnBlockChanged(BlockPos position, BlockId block, byte state)
    {
        _networks.OnBlockChanged(position, block);

        // A metered wheel that was replaced or placed with another state loses its meter.
        if (_wheels.TryGetValue(position, out byte standing))
        {
            // A changed state removes the meter here, and the check below then meters the same
            // wheel again with its new state.
            if (block != BlockId.WaterWheel || state != standing)
            {
                MeterWheel(position, standing, false);
            }
        }

        // A wheel that does not have its meter gets one.
        if (block == BlockId.WaterWheel && !_wheels.ContainsKey(position))
        {
            MeterWheel(position, state, true);
        }
    }

    // ---- the save ----

    public override void AddSought(BlockCatalog blocks, ICollection<BlockId> sought)
    {
        foreach (BlockType type in blocks.Types)
        {
            if (PowerGrid.IsPart(blocks, type.Id) && !sought.Contains(type.Id))
            {
                sought.Add(type.Id);
            }
        }
    }

    public override void Restore(FoundBlocks found)
    {
        BlockCatalog blocks = _simulation.World.Blocks;
        // Every power part found goes to the networks, not only wheels; the wheels are picked out
        // below.
        List<BlockPos> wheels = new(found.Where(block => PowerGrid.IsPart(blocks, block)));
        _networks.Restore(wheels);

        // Every loaded water wheel gets its meter back.
        foreach (BlockPos wheel in wheels)
        {
            if (_simulation.World.GetBlock(wheel) == BlockId.WaterWheel && !_wheels.ContainsKey(wheel))
            {
                MeterWheel(wheel, _simulation.World.GetState(wheel), true);
            }
        }
    }

    /// <returns>Only for water wheels and conductors.</returns>
    public override bool TryGetStatus(BlockPos position, out BlockStatus status)
    {
        if (TryGetWheel(position, out int falling, out int flowing, out int watts))
        {
            status = BlockStatus.OfWaterWheel(falling, flowing, watts, ReadingAt(position));
            return true;
        }
        if (PowerGrid.IsConductor(_simulation.World.Blocks, _simulation.World.GetBlock(position)))
        {
            status = BlockStatus.OfPowerPart(ReadingAt(position));
            return true;
        }
        status = BlockStatus.Nothing;
        return false;
    }

    public override void AddJoinSnapshot(List<IGameEvent> destination)
    {
        MechanicalTurningEvent turning = Snapshot();
        // Empty events are not sent to a joining client.
        if (turning.Networks.Count > 0)
        {
            destination.Add(turning);
        }

        MachinesWorkingEvent working = WorkingSnapshot();
        if (working.Working.Count > 0)
        {
            destination.Add(working);
        }
    }

    /// <summary>The supply, demand and speed of the network at a position; nothing where it stands in
    /// no network.</summary>
    public PowerReading ReadingAt(BlockPos position) =>
        TryGetNetwork(position, out int supplyWatts, out int demandWatts, out int speed)
            ? new PowerReading(supplyWatts, demandWatts, speed)
            : default;

    /// <summary>Starts or stops metering the wheel on an axle, remembering the state it was placed with.</summary>
    private void MeterWheel(BlockPos axle, byte state, bool on)
    {
        if (on)
        {
            _wheels[axle] = state;
        }
        else
        {
            _wheels.Remove(axle);
        }
    }

    /// <summary>What a water wheel is worth:</summary>
    public bool TryGetWheel(BlockPos axle, out int fallingLitersPerSecond, out int flowingLitersPerSecond,
        out int watts)
    {
        fallingLitersPerSecond = flowingLitersPerSecond = watts = 0;
        if (!_wheels.TryGetValue(axle, out byte state))
        {
            return false;
        }

        // The cell's index decides which group its falling water counts toward.
        InteractionRules.WheelCells(axle, state, _wheelCells);
        int rimFalling = 0;
        int shaftFalling = 0;
        int faceFalling = 0;
        for (int i = 0; i < _wheelCells.Count; i++)
        {
            _simulation.WaterFlowThrough(_wheelCells[i], out int falling, out int flowing);
            if (i < 3)
            {
                rimFalling += falling;
            }
            else if (i < 5)
            {
                shaftFalling += falling;
            }
            else
            {
                faceFalling += falling;
                flowingLitersPerSecond = Math.Max(flowingLitersPerSecond, flowing);
            }
        }

        // The wheel takes the best-fed group, not the sum of them. Only face cells count flowing
        // water, and only the strongest one.
        fallingLitersPerSecond = Math.Max(rimFalling, Math.Max(shaftFalling, faceFalling));
        // Falling water is used first; flowing water only fills what is left of 400 l/s. Example:
        // 300 falling and 250 flowing give 300 + 100, so (300 × 20601 + 100 × 2943) / 1000 = 6474
        // W.
        int overshot = Math.Min(fallingLitersPerSecond, WheelMostLitersPerSecond);
        int undershot = Math.Min(flowingLitersPerSecond, WheelMostLitersPerSecond - overshot);
        watts = (int)((overshot * (long)OvershotMilliwattsPerLiterSecond
                       + undershot * (long)UndershotMilliwattsPerLiterSecond) / 1000);
        return true;
    }

    /// <summary>Every network starts the tick without demand — rebuilding first where the world said it had
    /// to — and offers what its sources have this tick.</summary>
    public void BeginTick()
    {
        Refresh();
        // What was drawn and offered last tick is dropped, so machines and engines must ask and
        // offer again every tick.
        _drawing.Clear();
        _governed.Clear();
        foreach (Network network in _networks.All)
        {
            network.DemandWatts = 0;
            long free = 0;
            long engines = 0;
            foreach ((BlockPos position, IPowerSource source) in network.Sources)
            {
                int offered = source.Offer(position);
                // A source offering nothing stays out of _governed, so an engine that is not ready
                // reads as not ready.
                if (offered <= 0)
                {
                    continue;
                }
                if (source.IsGoverned)
                {
                    _governed[position] = offered;
                    engines += offered;
                }
                else
                {
                    free += offered;
                }
            }

            // Both sums are built in long and clamped, so many sources cannot wrap around int.
            network.GovernedWatts = (int)Math.Min(int.MaxValue, engines);
            network.SupplyWatts = (int)Math.Min(int.MaxValue, free + engines);
        }
    }

    /// <summary>Whether an engine offered power this tick, whether its network is drawn on at all, and the
    /// share of the engines' power, per mille, that the demand takes beyond what the other sources cover.</summary>
    public void EngineLoad(BlockPos engine, out bool ready, out bool drawn, out int loadPermille)
    {
        drawn = false;
        loadPermille = 0;
        ready = false;
        // An engine that offered nothing this tick, or stands in no network, reports not ready and
        // no load.
        if (!_governed.ContainsKey(engine) || !_networks.TryGet(engine, out Network? network))
        {
            return;
        }

        ready = true;
        drawn = network.DemandWatts > 0;
        if (!drawn || network.GovernedWatts <= 0)
        {
            return;
        }

        // The engines carry only the demand the steady sources leave over. Example: 3000 W steady,
        // 2000 W from engines and 4000 W demand leave 1000 W, a load of 500; demand beyond all
        // supply caps it at 1000.
        long freeSurplus = (long)network.SupplyWatts - network.GovernedWatts;
        long governed = Math.Max(0L, network.DemandWatts - freeSurplus);
        loadPermille = (int)Math.Min(1000L, governed * 1000L / network.GovernedWatts);
    }

    /// <summary>Whether an engine offered power this tick.</summary>
    public bool IsEngineReady(BlockPos engine) => _governed.ContainsKey(engine);

    /// <summary>A placed machine needing <paramref name="watts"/> of the network it stands in and turning
    /// by it.</summary>
    public void AddDemand(BlockPos machine, int watts)
    {
        // A machine in no network adds nothing and is not recorded as drawing.
        if (_networks.TryGet(machine, out Network? network))
        {
            // Demand from many machines saturates at int.MaxValue instead of wrapping.
            network.DemandWatts = (int)Math.Min(int.MaxValue, (long)network.DemandWatts + watts);
            _drawing.Add(machine);
        }
    }

    /// <summary>How fast a placed machine's network is turning, per mille; 0 where it stands in no network.</summary>
    public int SpeedOf(BlockPos machine) =>
        _networks.TryGet(machine, out Network? network) ? network.Speed : 0;

    /// <summary>Supply, demand and turning of a network, for the inspector. Builds what is missing first so the
    /// answer does not depend on whether any device asked this tick.</summary>
    public bool TryGetNetwork(BlockPos position, out int supplyWatts, out int demandWatts, out int speed)
    {
        Refresh();
        bool found = _networks.TryGet(position, out Network? network);
        supplyWatts = found ? network!.SupplyWatts : 0;
        demandWatts = found ? network!.DemandWatts : 0;
        speed = found ? network!.Speed : 0;
        return found;
    }

    /// <summary>A network's turning for the clients, per mille of a fully driven wheel at its speed; a
    /// network that turns at all is announced as at least 1.</summary>
    public static int TurningOf(int supplyWatts, int speed)
    {
        if (supplyWatts <= 0 || speed <= 0)
        {
            return 0;
        }
        // WheelFullWatts is 400 × 20601 / 1000 = 8240 W, so a supply of 4120 W gives 500 and
        // anything from 8240 W up gives 1000.
        long power = Math.Min(1000L, supplyWatts * 1000L / WheelFullWatts);
        // A turning network never rounds down to 0 here, so clients are not told it stopped.
        // Example: 5 W gives power 0, announced as 1.
        return (int)Math.Max(1L, power * speed / 1000);
    }

    /// <summary>Every network's turning after a rebuild, or otherwise, where asked to, those whose turning
    /// has moved far enough, stopped, started or reached full speed.</summary>
    public void Announce(List<IGameEvent> events, bool checkChanges)
    {
        AnnounceWorking(events);
        if (_rebuilt)
        {
            // After a rebuild every network is sent in full and the change check is skipped on
            // this call.
            _rebuilt = false;
            List<NetworkTurning> networks = new(_networks.All.Count);
            foreach (Network network in _networks.All)
            {
                network.Announced = TurningOf(network.SupplyWatts, network.Speed);
                // A network is named to clients by its first conductor, so every network is
                // expected to hold at least one.
                networks.Add(new NetworkTurning(network.Conductors[0], network.Announced));
            }
            events.Add(new MechanicalTurningEvent(networks, true));
            return;
        }

        if (!checkChanges)
        {
            return;
        }
        List<NetworkTurning>? changed = null;
        foreach (Network network in _networks.All)
        {
            int turning = TurningOf(network.SupplyWatts, network.Speed);
            int announced = network.Announced;
            // Small moves are held back, but moving to or from 0 and reaching 1000 are always
            // sent. Example: 500 to 530 is held and 500 to 550 is sent; leaving 1000 by less than
            // 50 is held too.
            if (turning == announced
                || (Math.Abs(turning - announced) < TurningAnnouncedStep
                    && turning != 0 && announced != 0 && turning != 1000))
            {
                continue;
            }
            network.Announced = turning;
            (changed ??= new List<NetworkTurning>()).Add(new NetworkTurning(network.Conductors[0], turning));
        }
        if (changed != null)
        {
            events.Add(new MechanicalTurningEvent(changed, false));
        }
    }

    /// <summary>The machines moving on their network's power, announced only when that set changes.</summary>
    private void AnnounceWorking(List<IGameEvent> events)
    {
        _workingNow.Clear();
        foreach (Network network in _networks.All)
        {
            foreach (BlockPos machine in network.Machines)
            {
                // A machine listed by two networks is counted only by the one holding it, so it
                // appears once.
                if (_networks.TryGet(machine, out Network? standing)
                    && standing == network && MovesOnPower(machine, network))
                {
                    _workingNow.Add(machine);
                }
            }
        }

        // With each machine listed once, an equal count and every current machine already told
        // mean the same set, and nothing is sent.
        bool same = _workingNow.Count == _workingTold.Count;
        for (int i = 0; same && i < _workingNow.Count; i++)
        {
            same = _workingTold.Contains(_workingNow[i]);
        }
        if (same)
        {
            return;
        }

        _workingTold.Clear();
        foreach (BlockPos machine in _workingNow)
        {
            _workingTold.Add(machine);
        }
        events.Add(new MachinesWorkingEvent(_workingNow.ToArray()));
    }

    /// <summary>A pump moves while it draws power and its network turns; any other machine decides by its
    /// process.</summary>
    private bool MovesOnPower(BlockPos machine, Network network)
    {
        if (_simulation.World.Blocks.MachineTypeOf(_simulation.World.GetBlock(machine))?.IsPipePump ?? false)
        {
            // A pump needs both to have asked for power this tick and a turning network.
            return _drawing.Contains(machine) && network.Speed > 0;
        }
        return _simulation.ContainerBlocks.TryGetMachine(machine, out MachineProcess? process)
               && process.MovesOnPower(_drawing.Contains(machine), network.Speed);
    }

    /// <summary>The machines working as last announced.</summary>
    public MachinesWorkingEvent WorkingSnapshot() => new([.. _workingTold]);

    /// <summary>
    /// Sends the last announced turning, not a fresh one; a network built by the refresh here
    /// carries 0 until Announce sends it in full.
    /// </summary>
    public MechanicalTurningEvent Snapshot()
    {
        Refresh();
        List<NetworkTurning> networks = new(_networks.All.Count);
        foreach (Network network in _networks.All)
        {
            networks.Add(new NetworkTurning(network.Conductors[0], network.Announced));
        }
        return new MechanicalTurningEvent(networks, true);
    }

    private Network Build(BlockPos start, HashSet<BlockPos> visited)
    {
        GameWorld world = _simulation.World;
        Network network = new();
        PowerGrid.Gather(world, start, visited, network.Conductors, network.Machines);
        foreach (BlockPos conductor in network.Conductors)
        {
            _networks.Claim(conductor, network);
            AddIfSource(network, conductor);
        }

        foreach (BlockPos machine in network.Machines)
        {
            // A machine touching two networks stays with the first network built around it.
            if (!_networks.TryGet(machine, out _))
            {
                _networks.Claim(machine, network);
                AddIfSource(network, machine);
            }
        }
        return network;
    }

    private void AddIfSource(Network network, BlockPos position)
    {
        BlockId block = _simulation.World.GetBlock(position);
        if (!_simulation.World.Blocks.TryGet(block, out BlockType? type))
        {
            return;
        }

        foreach (IPowerSource kind in _sourceKinds)
        {
            if (kind.IsSource(block, type))
            {
                // Only the first kind that accepts the block is kept.
                network.Sources.Add((position, kind));
                return;
            }
        }
    }

    private interface IPowerSource
    {
        /// <summary>Whether a block of this kind is such a source. Checked once, when the block is found as
        /// part of a network.</summary>
        bool IsSource(BlockId block, BlockType type);

        /// <summary>Its supply this tick.</summary>
        int Offer(BlockPos position);

        /// <summary>Whether this source trades supply for speed: an engine raises its rate until load and
        /// supply meet. Every other source supplies what it supplies.</summary>
        bool IsGoverned { get; }
    }

    /// <summary>
    /// One connected set of shafts. Example: 3000 W of supply against 4000 W of demand turns at
    /// 750; any supply with no demand turns at 1000.
    /// </summary>
    private sealed class Network
    {
        /// <summary>What this network's sources are supplying this tick.</summary>
        public int SupplyWatts;

        /// <summary>What this network's machines are demanding.</summary>
        public int DemandWatts;

        /// <summary>The part of the supply the engines offer.</summary>
        public int GovernedWatts;

        /// <summary>How fast it is turning, per mille: nothing without supply, full speed without demand,
        /// and otherwise the share of the demand the supply covers.</summary>
        public int Speed =>
            SupplyWatts <= 0 ? 0 : DemandWatts <= 0 ? 1000 : (int)Math.Min(1000L, SupplyWatts * 1000L / DemandWatts);

        /// <summary>The turning last announced to the clients.</summary>
        public int Announced;

        public readonly List<BlockPos> Conductors = [];
        public readonly List<BlockPos> Machines = [];
        public readonly List<(BlockPos Position, IPowerSource Kind)> Sources = [];
    }

    // ---- the power sources ----

    /// <summary>The water wheel and anything else with a fixed power supply.</summary>
    private sealed class SteadySource(MechanicalPower power) : IPowerSource
    {
        public bool IsGoverned => false;

        /// <summary>
        /// A wheel is a source even with no fixed supply, since its water is measured every tick.
        /// </summary>
        public bool IsSource(BlockId block, BlockType type) =>
            block == BlockId.WaterWheel || type.PowerSupplyWatts > 0;

        public int Offer(BlockPos position)
        {
            GameWorld world = power._simulation.World;
            BlockId block = world.GetBlock(position);
            int watts = world.Blocks.TryGet(block, out BlockType? type) ? type.PowerSupplyWatts : 0;
            if (block == BlockId.WaterWheel
                && power.TryGetWheel(position, out _, out _, out int wheel))
            {
                // A wheel's water power comes on top of any fixed supply of its block type.
                watts += wheel;
            }
            return watts;
        }
    }

    /// <summary>The engine: it offers its full power whenever it is ready to run.</summary>
    private sealed class EngineSource(MechanicalPower power) : IPowerSource
    {
        public bool IsGoverned => true;

        public bool IsSource(BlockId block, BlockType type) => type.Machine is { IsSupplier: true };

        public int Offer(BlockPos position)
        {
            GameSimulation simulation = power._simulation;
            // All or nothing: a ready engine offers its type's full power, which BeginTick records
            // as governed.
            return simulation.ContainerBlocks.TryGetMachine(position, out MachineProcess? engine)
                   && simulation.ContainerBlocks.TryGet(position, out Inventory? inventory)
                   && engine.IsEngineReady(simulation.Content.Items, inventory)
                ? engine.Type.PowerWatts
                : 0;
        }
    }
}
