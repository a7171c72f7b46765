using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Physics;

namespace VoxelGame.Core.World;

/// <summary>
/// What a block's state byte says for each shape and block that keeps one, and the boxes a shaped
/// block fills in its cell.
/// <list type="bullet">
/// <item>Water: the units (eighths of a block, 1 to 8) in the low four bits, 16 when it falls, 32 for the sea.</item>
/// <item>Soaking ground: the soaked units (0 to 3) in the low two bits, 4 once it is sealed.</item>
/// <item>Well: its turn in the low two bits, the units of water it holds (0 to 8) above them.</item>
/// <item>Tap: the index of its facing in <see cref="TapFacings"/> in the low three bits, 8 while it is open.</item>
/// <item>Spring: a stepped spring's strength (0 to <see cref="MostSpringStrength"/>), or, with 128 set, a fine spring's thousandths.</item>
/// <item>Stairs and sites: the yaw quarter. Shafts and girders: the axis, 0 for X, 1 for Y, 2 for Z.</item>
/// <item>Torch: 0 standing, 1 to 4 hanging on a wall, by <see cref="Facings"/>.</item>
/// <item>Pipe and tube: the joined sides, bit i for <see cref="BlockPos.AllSides"/>[i].</item>
/// </list>
/// </summary>
public static class BlockShapes
{
    private const int UnitsMask = 15;
    private const int FallingBit = 16;
    private const int SeaBit = 32;
    private const int SealedBit = 4;
    private const int OpenBit = 8;
    private const int FineBit = 128;

    /// <summary>The units of water a full cell holds.</summary>
    public const int FullUnits = 8;

    /// <summary>The strongest a stepped spring gets; each step of strength gives an eighth of a block a water step.</summary>
    public const int MostSpringStrength = 4;

    /// <summary>The four level facings, by yaw quarter: north (+Z), east (+X), south, west.</summary>
    public static readonly BlockPos[] Facings = { BlockPos.North, BlockPos.East, BlockPos.South, BlockPos.West };

    /// <summary>The ways a tap's spout can face: the four of <see cref="Facings"/>, then down.</summary>
    public static readonly BlockPos[] TapFacings = { BlockPos.North, BlockPos.East, BlockPos.South, BlockPos.West, BlockPos.Down };

    /// <summary>A cell full of still water.</summary>
    public static readonly byte FullWater = WaterState(FullUnits);

    /// <summary>A cell of the sea.</summary>
    public static readonly byte FullSea = (byte)(FullWater | SeaBit);

    // ---- Water

    public static byte WaterState(int units, bool falling = false)
        => (byte)(Math.Clamp(units, 0, FullUnits) | (falling ? FallingBit : 0));

    public static int WaterUnits(byte state) => state & UnitsMask;

    public static bool IsSea(byte state) => (state & SeaBit) != 0;

    /// <summary>Water too shallow to dim the light through it: less than half a cell, and not the sea.</summary>
    public static bool IsThinWater(byte state) => !IsSea(state) && WaterUnits(state) < FullUnits / 2;

    // ---- Soaking ground

    /// <summary>The units of water soaked into the ground, 0 to 3.</summary>
    public static int SoakedUnits(byte state) => state & 3;

    /// <summary>Whether the ground is sealed and takes no more water in.</summary>
    public static bool IsSealed(byte state) => (state & SealedBit) != 0;

    // ---- Well

    /// <summary>A well of <paramref name="units"/> water that keeps the turn of <paramref name="state"/>.</summary>
    public static byte WellState(byte state, int units) => (byte)((state & 3) | Math.Clamp(units, 0, FullUnits) << 2);

    public static int WellUnits(byte state) => state >> 2 & 15;

    // ---- Tap

    public static byte TapState(int facing, bool opened) => (byte)((facing & 7) | (opened ? OpenBit : 0));

    public static int TapFacingIndex(byte state) => Math.Min(state & 7, TapFacings.Length - 1);

    /// <summary>The way the tap's spout points.</summary>
    public static BlockPos TapFacing(byte state) => TapFacings[TapFacingIndex(state)];

    public static bool TapIsOpen(byte state) => (state & OpenBit) != 0;

    // ---- Spring

    /// <summary>A stepped spring of the given strength.</summary>
    public static byte SpringState(int strength) => (byte)Math.Clamp(strength, 0, MostSpringStrength);

    /// <summary>A fine spring giving <paramref name="thousandths"/> of a block a water step, at least one.</summary>
    public static byte FineSpringState(int thousandths) => (byte)(FineBit | Math.Clamp(thousandths, 1, FineBit - 1));

    public static bool IsFineSpring(byte state) => (state & FineBit) != 0;

    /// <summary>A stepped spring one strength on, from the strongest back to none.</summary>
    public static byte SteppedSpringState(byte state)
        => IsFineSpring(state) ? state : SpringState(state >= MostSpringStrength ? 0 : state + 1);

    /// <summary>Thousandths of a block the spring gives a water step.</summary>
    public static int SpringThousandths(byte state)
        => IsFineSpring(state) ? state & (FineBit - 1) : Math.Min((int)state, MostSpringStrength) * 1000 / FullUnits;

    // ---- Placing

    /// <summary>The yaw quarter, 0 to 3, of a facing in degrees: 0 toward +Z, 1 toward +X.</summary>
    public static byte StairStateFor(float yawDegrees)
        => (byte)(((int)Math.Round(yawDegrees / 90.0) % 4 + 4) % 4);

    /// <summary>A shaft lies along the axis of the face it is put against.</summary>
    public static byte ShaftStateFor(BlockPos face) => face.X != 0 ? (byte)0 : face.Y != 0 ? (byte)1 : (byte)2;

    /// <summary>The axis a shaft or girder lies along, as a step the positive way.</summary>
    public static BlockPos ShaftAxis(byte state) => (state % 3) switch
    {
        0 => BlockPos.East,
        1 => BlockPos.Up,
        _ => BlockPos.North,
    };

    /// <summary>A girder put against a wall sticks out of it; one laid on a floor or a ceiling runs the way the player looks.</summary>
    public static byte GirderStateFor(BlockPos face, float yawDegrees)
        => face.Y != 0 ? (byte)(StairStateFor(yawDegrees) % 2 == 0 ? 2 : 0) : ShaftStateFor(face);

    /// <summary>A torch stands on a floor or hangs on a wall; none goes under a ceiling.</summary>
    public static byte? TorchStateFor(BlockPos face)
    {
        if (face == BlockPos.Up) return 0;
        int index = Array.IndexOf(Facings, face);
        return index < 0 ? null : (byte)(index + 1);
    }

    /// <summary>The step from the torch to the block that holds it.</summary>
    public static BlockPos TorchWall(byte state)
        => state >= 1 && state <= 4 ? -Facings[state - 1] : BlockPos.Down;

    /// <summary>The joined sides of a pipe or tube, and a lone one standing upright.</summary>
    public static int SidesOrLone(int sides) => sides != 0 ? sides : 1 << 0 | 1 << 1;

    // ---- Boxes

    private static readonly IReadOnlyList<Aabb>?[] _boxes = new IReadOnlyList<Aabb>?[8 * 256];

    /// <summary>The boxes, inside its own cell, a block of this shape and state fills; null for a cube.</summary>
    public static IReadOnlyList<Aabb> BoxesOf(BlockShape shape, byte state)
    {
        if (shape == BlockShape.Cube) return null;
        int key = (int)shape * 256 + state;
        if ((uint)key >= (uint)_boxes.Length) return null;
        return _boxes[key] ??= MakeBoxes(shape, state);
    }

    /// <summary>Whether a block of this shape and state fills the whole of its side facing <paramref name="side"/>.</summary>
    public static bool CoversSide(BlockShape shape, byte state, BlockPos side)
    {
        IReadOnlyList<Aabb> boxes = BoxesOf(shape, state);
        if (boxes == null) return true;
        int axis = side.X != 0 ? 0 : side.Y != 0 ? 1 : 2;
        bool positive = side[axis] > 0;
        foreach (Aabb box in boxes)
        {
            bool onWall = positive ? Get(box.Max, axis) >= 1f : Get(box.Min, axis) <= 0f;
            int a1 = (axis + 1) % 3, a2 = (axis + 2) % 3;
            if (onWall && Get(box.Min, a1) <= 0f && Get(box.Max, a1) >= 1f && Get(box.Min, a2) <= 0f && Get(box.Max, a2) >= 1f)
                return true;
        }
        return false;
    }

    private static float Get(Vector3 v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;

    private static Aabb Box(float x0, float y0, float z0, float x1, float y1, float z1)
        => new(new Vector3(x0, y0, z0), new Vector3(x1, y1, z1));

    private static IReadOnlyList<Aabb> MakeBoxes(BlockShape shape, byte state)
    {
        const float s = 1f / 16f;
        switch (shape)
        {
            case BlockShape.Stairs:
            {
                // A half slab below, and the upper half on the side the stairs climb towards.
                BlockPos f = Facings[state & 3];
                float x0 = f.X > 0 ? 0.5f : 0f, x1 = f.X < 0 ? 0.5f : 1f;
                float z0 = f.Z > 0 ? 0.5f : 0f, z1 = f.Z < 0 ? 0.5f : 1f;
                return new[] { Box(0, 0, 0, 1, 0.5f, 1), Box(x0, 0.5f, z0, x1, 1, z1) };
            }
            case BlockShape.Torch:
            {
                if (state == 0) return new[] { Box(7 * s, 0, 7 * s, 9 * s, 10 * s, 9 * s) };
                // A wall torch leans out from the wall that holds it.
                BlockPos wall = TorchWall(state);
                float cx = 0.5f + wall.X * 5 * s, cz = 0.5f + wall.Z * 5 * s;
                return new[] { Box(cx - s, 3 * s, cz - s, cx + s, 13 * s, cz + s) };
            }
            case BlockShape.Sapling:
                return new[] { Box(3 * s, 0, 3 * s, 13 * s, 13 * s, 13 * s) };
            case BlockShape.Layer:
                return new[] { Box(0, 0, 0, 1, 2 * s, 1) };
            case BlockShape.Shaft:
            {
                BlockPos axis = ShaftAxis(state);
                return new[] { Along(axis, 6 * s, 10 * s, 0, 1) };
            }
            case BlockShape.Pipe:
            {
                // The middle, and an arm out to each joined side.
                var boxes = new List<Aabb> { Box(5 * s, 5 * s, 5 * s, 11 * s, 11 * s, 11 * s) };
                for (int i = 0; i < BlockPos.AllSides.Length; i++)
                {
                    if ((state & 1 << i) == 0) continue;
                    BlockPos side = BlockPos.AllSides[i];
                    boxes.Add(side[Axis(side)] > 0 ? Along(side, 5 * s, 11 * s, 11 * s, 1) : Along(side, 5 * s, 11 * s, 0, 5 * s));
                }
                return boxes.ToArray();
            }
            case BlockShape.Tap:
            {
                // The body runs from the wall behind to past the middle, the way the spout points.
                BlockPos facing = TapFacing(state);
                return facing[Axis(facing)] > 0
                    ? new[] { Along(facing, 6 * s, 10 * s, 0, 10 * s) }
                    : new[] { Along(facing, 6 * s, 10 * s, 6 * s, 1) };
            }
            default:
                return null;
        }
    }

    private static int Axis(BlockPos step) => step.X != 0 ? 0 : step.Y != 0 ? 1 : 2;

    /// <summary>A box from <paramref name="from"/> to <paramref name="to"/> along the step's axis, and <paramref name="low"/> to <paramref name="high"/> across it.</summary>
    private static Aabb Along(BlockPos step, float low, float high, float from, float to) => Axis(step) switch
    {
        0 => Box(from, low, low, to, high, high),
        1 => Box(low, from, low, high, to, high),
        _ => Box(low, low, from, high, high, to),
    };
}
