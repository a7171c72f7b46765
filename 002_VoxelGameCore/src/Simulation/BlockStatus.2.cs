using System;
using VoxelGame.Core.Items;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// What a block says about itself when a player reads it: an installation's status line.
///
/// One value for every kind of block that has something to say, carrying the fields its
/// <see cref="Kind"/> uses and defaults for the rest.
/// </summary>
public sealed class BlockStatus
{
    /// <summary>
    /// Only the factories below make one, each setting its own kind's fields and leaving the rest
    /// at default.
    /// </summary>
    private BlockStatus(BlockStatusKind kind, int torchTicksLeft = 0, int saplingGrown = 0,
        int saplingNeeded = 0,
        SaplingWait saplingWait = SaplingWait.None, MachineState machine = default,
        MachineWait machineWait = MachineWait.None, int wellUnits = 0, PowerReading power = default,
        int wheelFalling = 0, int wheelFlowing = 0, int wheelWatts = 0, int pipeLiters = 0,
        int pipePumps = 0, int pipeTargets = 0, PumpWait pumpWait = PumpWait.None,
        int[]? siteDelivered = null)
    {
        Kind = kind;
        // A null array becomes an empty list, so SiteDelivered is never null. OfSite hands in a
        // copy, so the caller's array cannot change it later.
        SiteDelivered = Array.AsReadOnly(siteDelivered ?? Array.Empty<int>());
        PipeLiters = pipeLiters;
        PipePumps = pipePumps;
        PipeTargets = pipeTargets;
        PumpWait = pumpWait;
        Power = power;
        WheelFalling = wheelFalling;
        WheelFlowing = wheelFlowing;
        WheelWatts = wheelWatts;
        WellUnits = wellUnits;
        TorchTicksLeft = torchTicksLeft;
        SaplingGrown = saplingGrown;
        SaplingNeeded = saplingNeeded;
        SaplingWait = saplingWait;
        Machine = machine;
        MachineWait = machineWait;
    }

    public static BlockStatus OfTorch(int ticksLeft) => new(BlockStatusKind.Torch,
        torchTicksLeft: ticksLeft);
    public static BlockStatus OfSapling(int grown, int needed, SaplingWait wait) => new(
        BlockStatusKind.Sapling, saplingGrown: grown, saplingNeeded: needed, saplingWait: wait);
    /// <summary>
    /// Power defaults to the reading of a block in no network.
    /// </summary>
    public static BlockStatus OfMachine(MachineState machine, MachineWait wait,
        PowerReading power = default) => new(BlockStatusKind.Machine, machine: machine,
            machineWait: wait, power: power);
    /// <summary>A block that takes watts and keeps nothing, at the block turning them.</summary>
    public static BlockStatus OfPowerPart(PowerReading power) => new(BlockStatusKind.PowerPart,
        power: power);
    public static BlockStatus OfWaterWheel(int falling, int flowing, int watts,
        PowerReading power) => new(BlockStatusKind.WaterWheel, wheelFalling: falling,
            wheelFlowing: flowing, wheelWatts: watts, power: power);
    public static BlockStatus OfPipe(int litersPerSecond, int pumps, int targets, PumpWait wait,
        PowerReading power = default) => new(BlockStatusKind.Pipe, pipeLiters: litersPerSecond,
            pipePumps: pumps, pipeTargets: targets, pumpWait: wait, power: power);
    public static BlockStatus OfWell(int units) => new(BlockStatusKind.Well, wellUnits: units);
    /// <summary>A build site's state, and a copy of what each of its kinds of material has been
    /// given.</summary>
    public static BlockStatus OfSite(MachineState site, MachineWait wait,
        int[]? delivered) => new(
            BlockStatusKind.BuildSite, machine: site, machineWait: wait,
            siteDelivered: (int[]?)delivered?.Clone());
    /// <summary>What each of a build site's kinds of material has been given, in its order.</summary>
    public System.Collections.Generic.IReadOnlyList<int> SiteDelivered { get; }
    /// <summary>
    /// The electrical state, for a block that has one: a wire, a generator or a machine, and nothing
    /// for one with nothing to say.
    /// </summary>
    public PowerReading Power { get; }

    /// <summary>What a water wheel's two flows are turned into, for what the block says of itself.</summary>
    public int WheelFalling { get; }
    public int WheelFlowing { get; }
    public int WheelWatts { get; }

    /// <summary>What a pipe is moving, for what the block says of itself.</summary>
    public int PipeLiters { get; }
    public int PipePumps { get; }
    public int PipeTargets { get; }
    public PumpWait PumpWait { get; }
    public BlockStatusKind Kind { get; }
    public int WellUnits { get; }
    public int TorchTicksLeft { get; }
    public int SaplingGrown { get; }
    public int SaplingNeeded { get; }
    public SaplingWait SaplingWait { get; }
    public MachineState Machine { get; }
    public MachineWait MachineWait { get; }
    /// <summary>
    /// The default kind with every field at default, for a block with nothing to say.
    /// </summary>
    public static BlockStatus Nothing { get; } = new(default);
}
