using System;
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Looks;

/// <summary>How a machine block's moving parts turn: the block, the model
/// that moves, what drives it, and how fast it turns.</summary>
public sealed class MovingPartLook {
    public MovingPartLook(BlockId block, MovingModel model, PartDrive drive,
                          bool turnsOnItsAxis = false, bool isOpenModel = false,
                          float turnsPerSecond = 0.6f) {
        Block = block;
        Model = model;
        Drive = drive;
        TurnsOnItsAxis = turnsOnItsAxis;
        IsOpenModel = isOpenModel;
        TurnsPerSecond = turnsPerSecond;
    }

    public BlockId Block { get; }
    public MovingModel Model { get; }
    public PartDrive Drive { get; }

    /// <summary>True when the part turns on the machine's own axis.</summary>
    public bool TurnsOnItsAxis { get; }

    /// <summary>True when the machine block's model has an open part.</summary>
    public bool IsOpenModel { get; }

    /// <summary>Full turns per second at full speed.</summary>
    public float TurnsPerSecond { get; }
}

/// <summary>The machine blocks whose models turn, with lookup by
/// <see cref="BlockId"/>.</summary>
public static class MovingPartLooks {
    public const float ShaftTurnsPerSecond = 0.6f;
    /// <summary>
    /// 0.15 turns per second is one full turn about every 6.7 seconds, against 0.6 (36 turns a
    /// minute) for shafts.
    /// </summary>
    public const float WheelTurnsPerSecond = 0.15f;

    /// <summary>All of the looks.</summary>
    public static IReadOnlyList<MovingPartLook> All { get; } = Array.AsReadOnly(new[] {
        new MovingPartLook(BlockId.Shaft, MovingModel.Shaft,
            PartDrive.Network, turnsOnItsAxis: true, isOpenModel: true,
            turnsPerSecond: ShaftTurnsPerSecond),
        new MovingPartLook(BlockId.WaterWheel, MovingModel.WaterWheel,
            PartDrive.Network, turnsOnItsAxis: true, isOpenModel: true,
            turnsPerSecond: WheelTurnsPerSecond),
        new MovingPartLook(BlockId.AngleGear, MovingModel.AngleGear,
            PartDrive.Network, isOpenModel: true,
            turnsPerSecond: ShaftTurnsPerSecond),
        new MovingPartLook(BlockId.Tap, MovingModel.Tap,
            PartDrive.Lever, isOpenModel: true,
            turnsPerSecond: ShaftTurnsPerSecond),
        new MovingPartLook(BlockId.StampMill, MovingModel.StampStems,
            PartDrive.Working, turnsPerSecond: ShaftTurnsPerSecond),
        new MovingPartLook(BlockId.Sawmill, MovingModel.SawBlade,
            PartDrive.Working, turnsPerSecond: ShaftTurnsPerSecond),
        new MovingPartLook(BlockId.Smithy, MovingModel.TripHammer,
            PartDrive.Working, turnsPerSecond: ShaftTurnsPerSecond),
        new MovingPartLook(BlockId.Washer, MovingModel.WasherPump,
            PartDrive.Working, turnsPerSecond: ShaftTurnsPerSecond),
        new MovingPartLook(BlockId.Pump, MovingModel.PipePump,
            PartDrive.Working, turnsPerSecond: ShaftTurnsPerSecond),
        new MovingPartLook(BlockId.SteamEngine, MovingModel.SteamEngine,
            PartDrive.Engine, turnsPerSecond: ShaftTurnsPerSecond)
    });

    /// <summary>
    /// Indexed by the numeric BlockId, so every block value must lie in 0..255; anything outside
    /// throws IndexOutOfRangeException in every lookup here. Empty slots stay null and mean the
    /// block has no moving parts.
    /// </summary>
    private static readonly MovingPartLook[] Lookup = new MovingPartLook[256];

    static MovingPartLooks() {
        // Field initializers run before this body, so All is already filled. If two looks share a
        // block, the later one in All wins.
        foreach (var look in All) Lookup[(int)look.Block] = look;
    }

    public static bool TryGet(BlockId block, out MovingPartLook look) {
        // Left null when the block has no look, matching the false return.
        look = Lookup[(int)block];
        return look != null;
    }

    public static bool HasMovingParts(BlockId block) => Lookup[(int)block] != null;

    /// <summary>True when <paramref name="block"/> has a look with an open
    /// model.</summary>
    public static bool IsOpenModel(BlockId block)
        => Lookup[(int)block] is { IsOpenModel: true };
}
