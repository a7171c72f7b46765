using System;

namespace VoxelGame.Core.World;

/// <summary>A chunk column's position: block x and z divided by <see cref="ChunkData.Size"/>, rounded down.</summary>
public readonly struct ChunkPos : IEquatable<ChunkPos>
{
    public ChunkPos(int x, int z)
    {
        X = x;
        Z = z;
    }

    public int X { get; }
    public int Z { get; }

    /// <summary>The chunk <paramref name="dx"/> east and <paramref name="dz"/> north of this one.</summary>
    public ChunkPos Offset(int dx, int dz) => new(X + dx, Z + dz);

    /// <summary>The square of the distance in chunks, as a long so far-apart chunks can't overflow.</summary>
    public long SqrDistanceTo(ChunkPos other)
    {
        long dx = (long)X - other.X;
        long dz = (long)Z - other.Z;
        return dx * dx + dz * dz;
    }

    public static bool operator ==(ChunkPos a, ChunkPos b) => a.Equals(b);
    public static bool operator !=(ChunkPos a, ChunkPos b) => !a.Equals(b);

    public bool Equals(ChunkPos other) => X == other.X && Z == other.Z;
    public override bool Equals(object? obj) => obj is ChunkPos other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Z);
    public override string ToString() => $"[{X}, {Z}]";
}
