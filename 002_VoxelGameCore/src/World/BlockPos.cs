using System;

namespace VoxelGame.Core.World;

/// <summary>
/// A block's whole-number position in the world, or a step between two positions. North is +Z,
/// East is +X, Up is +Y.
/// </summary>
public readonly struct BlockPos : IEquatable<BlockPos>
{
    public static readonly BlockPos Zero = new(0, 0, 0);
    public static readonly BlockPos Up = new(0, 1, 0);
    public static readonly BlockPos Down = new(0, -1, 0);
    public static readonly BlockPos North = new(0, 0, 1);
    public static readonly BlockPos South = new(0, 0, -1);
    public static readonly BlockPos East = new(1, 0, 0);
    public static readonly BlockPos West = new(-1, 0, 0);

    /// <summary>The six face neighbours' steps, in the faces' order: up, down, north, south, east, west.</summary>
    public static readonly BlockPos[] AllSides = { Up, Down, North, South, East, West };

    /// <summary>The four level steps: north, south, east, west.</summary>
    public static readonly BlockPos[] Horizontal = { North, South, East, West };

    public BlockPos(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public int X { get; }
    public int Y { get; }
    public int Z { get; }

    /// <summary>The coordinate along an axis: 0 is X, 1 is Y, 2 is Z.</summary>
    public int this[int axis] => axis switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(axis)) };

    /// <summary>This position with the coordinate along <paramref name="axis"/> (0 X, 1 Y, 2 Z) set to <paramref name="value"/>.</summary>
    public BlockPos With(int axis, int value) => axis switch
    {
        0 => new(value, Y, Z),
        1 => new(X, value, Z),
        2 => new(X, Y, value),
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    /// <summary>The number of single steps along the axes from zero to here.</summary>
    public int ManhattanLength => Math.Abs(X) + Math.Abs(Y) + Math.Abs(Z);

    public static BlockPos operator +(BlockPos a, BlockPos b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static BlockPos operator -(BlockPos a, BlockPos b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static BlockPos operator -(BlockPos a) => new(-a.X, -a.Y, -a.Z);
    public static BlockPos operator *(BlockPos a, int k) => new(a.X * k, a.Y * k, a.Z * k);
    public static bool operator ==(BlockPos a, BlockPos b) => a.Equals(b);
    public static bool operator !=(BlockPos a, BlockPos b) => !a.Equals(b);

    public bool Equals(BlockPos other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is BlockPos other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"({X}, {Y}, {Z})";
}
