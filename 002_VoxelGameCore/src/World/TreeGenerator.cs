using System;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World;

/// <summary>
/// Places trees deterministically without keeping neighbouring chunks. Trees are chosen
/// per cell of a fixed grid, and every chunk asks which cells could reach it (cells lie
/// <see cref="CellSize"/> apart). The pick is a pure function of seed, position and biome, so
/// the same tree is produced by whichever chunk asks.
/// </summary>
internal sealed class TreeGenerator
{
    /// <summary>Edge of a tree cell.</summary>
    public const int CellSize = 6;

    /// <summary>
    /// Trees in neighbouring cells can stand as little as 3 blocks apart, so crowns overlap; every
    /// cell search below widens by this radius.
    /// </summary>
    public const int CrownRadius = 2;

    /// <summary>
    /// Forest noise. Outside biomes with a high tree chance, it thins the trees into clumps.
    /// The share ramps from 0 to 1 between the two edges.
    /// </summary>
    private const double ForestFrequency = 0.11;
    private const double ForestOffset = 0.37;
    private const double ForestEdgeLow = 0.42;
    private const double ForestEdgeHigh = 0.58;

    private readonly TerrainGenerator _terrain;
    private readonly int _seed;
    private readonly double _density;
    private readonly bool _flat;
    private readonly PerlinNoise _forest;

    public TreeGenerator(TerrainGenerator terrain, TerrainSettings settings)
    {
        _terrain = terrain;
        _seed = settings.Seed;
        _flat = settings.IsFlat;
        _density = settings.TreeDensity;
        _forest = new PerlinNoise(settings.Seed * 31 + 0x7EE5);
    }

    public bool HasTrees => _density > 0;

    /// <summary>
    /// Trunk and leaves resolved by world position, so a crown cannot be cut at a seam.
    /// </summary>
    public BlockId GetBlock(int x, int y, int z)
    {
        if (!HasTrees) return BlockId.Air;

        BlockId foliage = BlockId.Air;
        // The cells whose tree could reach this column, e.g. x = 13 spans FloorDiv(11, 6) = 1 to
        // FloorDiv(15, 6) = 2.
        int minCell = VoxelMath.FloorDiv(x - CrownRadius, CellSize);
        int maxCell = VoxelMath.FloorDiv(x + CrownRadius, CellSize);
        int minCellZ = VoxelMath.FloorDiv(z - CrownRadius, CellSize);
        int maxCellZ = VoxelMath.FloorDiv(z + CrownRadius, CellSize);
        // The loop order must match Fill, so the foliage kept here is the same foliage Fill lets
        // stay.
        for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
        for (int cellX = minCell; cellX <= maxCell; cellX++)
        {
            Locate(cellX, cellZ, out int treeX, out int treeZ, out ulong bits);
            // The cell range is wider than the crown, so each candidate is checked against its own
            // trunk.
            if (Math.Abs(x - treeX) <= CrownRadius && Math.Abs(z - treeZ) <= CrownRadius
                && TryGrow(cellX, cellZ, treeX, treeZ, bits, out TreeShape tree))
            {
                BlockId block = tree.BlockAtOffset(x - treeX, y, z - treeZ);
                // Wood beats any leaves; among leaves, the first cell in loop order wins, as Stamp
                // fills only air.
                if (Trees.IsWood(block)) return block;
                if (Trees.IsFoliage(block) && foliage == BlockId.Air) foliage = block;
            }
        }
        return foliage;
    }

    public bool TryGetTree(int x, int y, int z, out TreeShape tree)
    {
        tree = default;
        if (!HasTrees) return false;
        int cellX = VoxelMath.FloorDiv(x, CellSize), cellZ = VoxelMath.FloorDiv(z, CellSize);
        Locate(cellX, cellZ, out int treeX, out int treeZ, out ulong bits);
        // Only the trunk column of the cell's own tree can match; any other x or z gives false.
        if (treeX != x || treeZ != z || !TryGrow(cellX, cellZ, treeX, treeZ, bits, out tree)) return false;
        return tree.IsTrunk(new BlockPos(x, y, z));
    }

    /// <summary>
    /// Stamps every tree whose crown can reach the chunk. Logs overwrite what is there,
    /// leaves only fill air.
    /// </summary>
    public void Fill(ChunkData chunk)
    {
        if (!HasTrees) return;

        BlockPos origin = VoxelMath.ChunkOrigin(chunk.Coordinate);
        int minCell = VoxelMath.FloorDiv(origin.X - CrownRadius, CellSize);
        // 16 is the chunk edge, so this covers crowns touching x from origin - 2 to origin + 17.
        int maxCell = VoxelMath.FloorDiv(origin.X + 16 - 1 + CrownRadius, CellSize);
        int minCellZ = VoxelMath.FloorDiv(origin.Z - CrownRadius, CellSize);
        int maxCellZ = VoxelMath.FloorDiv(origin.Z + 16 - 1 + CrownRadius, CellSize);
        for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
        for (int cellX = minCell; cellX <= maxCell; cellX++)
        {
            Locate(cellX, cellZ, out int treeX, out int treeZ, out ulong bits);
            if (TryGrow(cellX, cellZ, treeX, treeZ, bits, out TreeShape tree))
                Stamp(chunk, origin, treeX, treeZ, tree);
        }
    }

    private static void Stamp(ChunkData chunk, BlockPos origin, int treeX, int treeZ, TreeShape tree)
    {
        int minimum = -CrownRadius, maximum = CrownRadius;
        for (int dz = minimum; dz <= maximum; dz++)
        {
            int localZ = treeZ + dz - origin.Z;
            if (localZ < 0 || localZ >= 16) continue;
            for (int dx = minimum; dx <= maximum; dx++)
            {
                int localX = treeX + dx - origin.X;
                if (localX < 0 || localX >= 16) continue;
                // Surface + 1 is the lowest trunk block and Top + 1 the cap or tip, so every crown
                // level falls inside.
                for (int y = tree.Surface + 1; y <= tree.Top + 1; y++)
                {
                    BlockId block = tree.BlockAtOffset(dx, y, dz);
                    if (Trees.IsWood(block)) chunk.SetBlock(localX, y, localZ, block);
                    else if (Trees.IsFoliage(block) && chunk.GetBlock(localX, y, localZ) == BlockId.Air)
                        chunk.SetBlock(localX, y, localZ, block);
                }
            }
        }
    }

    private void Locate(int cellX, int cellZ, out int treeX, out int treeZ, out ulong bits)
    {
        // Casting to uint before widening keeps negative cells deterministic; the multiplications
        // wrap in unsigned arithmetic.
        ulong cellBits = (uint)_seed * 0x9E3779B97F4A7C15UL
                         ^ (uint)cellX * 0xC2B2AE3D27D4EB4FUL
                         ^ (uint)cellZ * 0x165667B19E3779F9UL;
        bits = DeterministicRandom.Mix(cellBits);
        // The low two bits place the trunk 1 to 4 blocks into the 6-wide cell, e.g. cell 2 gives x
        // 13 to 16.
        treeX = cellX * CellSize + 1 + (int)(bits & 3);
        treeZ = cellZ * CellSize + 1 + (int)((bits >> 2) & 3);
    }

    /// <summary>
    /// How forest-like the ground at a cell is, 0 to 1: the forest noise ramped between
    /// its two edges.
    /// </summary>
    private double ForestShare(int cellX, int cellZ)
    {
        double noise = _forest.Sample(
            cellX * ForestFrequency + ForestOffset,
            cellZ * ForestFrequency + ForestOffset);
        // A ramp between the edges, e.g. noise 0.5 gives (0.5 - 0.42) / 0.16 = 0.5.
        return Math.Clamp((noise - ForestEdgeLow) / (ForestEdgeHigh - ForestEdgeLow), 0.0, 1.0);
    }

    private bool TryGrow(int cellX, int cellZ, int treeX, int treeZ, ulong bits, out TreeShape tree)
    {
        tree = default;
        // The constant gives the roll its own mix of the cell bits. The density test comes first
        // so most cells skip the terrain lookup; the same roll is tested again below.
        double roll = DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(bits ^ 0x5DEECE66DUL));
        if (roll >= _density) return false;

        TerrainColumn column = _terrain.ColumnAt(treeX, treeZ);
        // The biome's tree chance scales the density; biomes with a low chance only grow
        // trees inside forest clumps.
        double chance = _flat ? 1.0 : BiomeTable.TreeChance(column.Biome);
        // Flat worlds always go through the forest share. Example: density 0.4, chance 0.3, share
        // 0.5 give a threshold of 0.06.
        double threshold = _density * chance * (!_flat && chance >= 0.5 ? 1.0 : ForestShare(cellX, cellZ));
        if (roll >= threshold) return false;

        // Only on dirt, and not under snow.
        if (column.Soil != BlockId.Dirt || column.SoilDepth < 1 || column.SnowLayer) return false;
        if (!_flat && _terrain.OpensToCave(treeX, treeZ, column)) return false;
        if (!_flat && _terrain.CrownWouldReachWater(treeX, treeZ, CrownRadius)) return false;

        int surface = column.Surface;
        // Flat worlds always grow broadleaf; in mixed forest, bit 40 picks spruce.
        TreeKind kind = _flat || !(BiomeTable.IsConiferous(column.Biome)
                                   || (column.Biome == Biome.MixedForest && (bits & (1UL << 40)) != 0))
            ? TreeKind.Broadleaf
            : TreeKind.Spruce;
        int height = TreeShape.TrunkHeightOf(kind, bits);
        int top = surface + height;
        // Top + 1 is the highest crown level, so it must stay below the world's top.
        if (top + 1 >= _terrain.Heights.MaxY) return false;

        // Bits 8 to 15 become the corner mask.
        tree = new TreeShape(treeX, treeZ, surface, top, (byte)(bits >> 8), kind);
        return true;
    }
}
