/*
 * Converts between world positions, block positions and chunk columns that are 16 blocks wide on X
 * and Z, with Y passed through unchanged. Floor division and floor modulo keep negative
 * coordinates in the right chunk and local slot.
 */
using System;
using System.Numerics;

namespace VoxelGame.Core.World;

public static class VoxelMath
{
    public static int FloorDiv(int value, int divisor)
    {
        int quotient = value / divisor;
        // C# division truncates toward zero, so the quotient is lowered by one when there is a
        // remainder and the signs differ: -1 / 16 gives 0, corrected to -1.
        return value % divisor != 0 && (value < 0) != (divisor < 0) ? quotient - 1 : quotient;
    }

    public static int FloorMod(int value, int divisor)
    {
        int modulo = value % divisor;
        return modulo < 0 ? modulo + divisor : modulo;
    }

    public static BlockPos WorldToBlock(Vector3 position) =>
        new((int)Math.Floor(position.X), (int)Math.Floor(position.Y), (int)Math.Floor(position.Z));

    public static ChunkPos BlockToChunk(int blockX, int blockZ) =>
        new(FloorDiv(blockX, 16), FloorDiv(blockZ, 16));

    public static ChunkPos BlockToChunk(BlockPos block) => BlockToChunk(block.X, block.Z);

    public static ChunkPos WorldToChunk(Vector3 position) => BlockToChunk(WorldToBlock(position));

    public static BlockPos BlockToLocal(BlockPos block) =>
        new(FloorMod(block.X, 16), block.Y, FloorMod(block.Z, 16));

    public static BlockPos ChunkOrigin(ChunkPos chunk) => new(chunk.X * 16, 0, chunk.Z * 16);
}
