using System;
using System.Numerics;

namespace VoxelGame.Core.World;

/// <summary>
/// Conversions between world space, chunk columns, and block positions.
///
/// <para>
/// Everything here uses floor semantics so that the responsibility for a block at a
/// chunk boundary is defined unambiguously — including for negative coordinates, where
/// truncating division would hand block -1 to chunk 0 instead of chunk -1.
/// </para>
/// </summary>
public static class VoxelMath
{
    /// <summary>Floored division: the quotient rounds towards negative infinity.</summary>
    public static int FloorDiv(int value, int divisor)
    {
        int quotient = value / divisor;
        // C# division truncates towards zero, so a non-zero remainder with mixed signs needs one
        // step down. FloorDiv(-1, 16) is 0 - 1 = -1, and FloorDiv(-17, 16) is -2. A zero divisor
        // throws.
        if (value % divisor != 0 && (value < 0) != (divisor < 0))
            quotient--;
        return quotient;
    }

    /// <summary>The remainder of <see cref="FloorDiv"/>; always in [0, divisor).</summary>
    public static int FloorMod(int value, int divisor)
    {
        int rem = value % divisor;
        // A negative remainder is shifted up by the divisor: FloorMod(-1, 16) is 15, matching
        // FloorDiv(-1, 16) = -1.
        return rem < 0 ? rem + divisor : rem;
    }

    /// <summary>Block containing a world-space point (floored on each axis).</summary>
    public static BlockPos WorldToBlock(Vector3 position)
        => new((int)Math.Floor(position.X), (int)Math.Floor(position.Y), (int)Math.Floor(position.Z));

    public static ChunkPos BlockToChunk(int blockX, int blockZ)
        => new(FloorDiv(blockX, ChunkData.Size), FloorDiv(blockZ, ChunkData.Size));

    public static ChunkPos BlockToChunk(BlockPos block) => BlockToChunk(block.X, block.Z);

    /// <summary>
    /// Floors the point before dividing, so -0.5 lands in block -1 and hence chunk -1.
    /// </summary>
    public static ChunkPos WorldToChunk(Vector3 position) => BlockToChunk(WorldToBlock(position));

    /// <summary>The column-local position of a world block; Y is unchanged.</summary>
    public static BlockPos BlockToLocal(BlockPos block)
        => new(FloorMod(block.X, ChunkData.Size), block.Y, FloorMod(block.Z, ChunkData.Size));

    /// <summary>The world block of a column's minimum corner.</summary>
    public static BlockPos ChunkOrigin(ChunkPos chunk) => new(chunk.X * ChunkData.Size, 0, chunk.Z * ChunkData.Size);
}
