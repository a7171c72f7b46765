using System;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World;

/// <summary>
/// Places trees directly into chunk block storage as they generate.
///
/// There are no overlay voxels: a tree is stamped into the chunk's own <see cref="ChunkData"/>,
/// so everything downstream — meshing, light, collision, raycasts, persistence — sees a
/// normal block. The stamping pass only has to decide which blocks of each nearby tree fall
/// inside this chunk.
///
/// Placement is a pure function of the seed and the cell, so every chunk derives the same
/// trees without any cross-chunk state.
/// </summary>
internal sealed class TreeGenerator
{
    /// <summary>Trees sit on a grid of 6-block cells, one jittered tree per cell.</summary>
    public const int CellSize = TreeShape.CrownRadius * 3;

    /// <summary>Horizontal canopy reach of a tree, learned from its foliage boxes.</summary>
    public const int CrownRadius = TreeShape.CrownRadius;

    /// <summary>
    /// Wavelength of the forest map: a coarse noise over the plane, so woodland gathers into
    /// distinct wooded areas (see <see cref="ForestShare"/>).
    /// </summary>
    private const double ForestFrequency = 0.11;
    /// <summary>
    /// Shifts every sample by the same amount on both axes, so cell 0, 0 does not read the noise at
    /// its origin.
    /// </summary>
    private const double ForestOffset = 0.37;

    /// <summary>
    /// The forest map's values at which woodland begins and at which it reaches its full share.
    /// </summary>
    private const double ForestEdgeLow = 0.42;
    /// <summary>
    /// Between the edges the share rises linearly: a sample of 0.5 gives (0.5 - 0.42) / 0.16 = 0.5.
    /// </summary>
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
        // The forest map gets its own seed derived from the world seed. unchecked lets the
        // multiply wrap instead of throwing.
        _forest = new PerlinNoise(unchecked(settings.Seed * 31 + 32485));
    }

    /// <summary>Whether this world grows trees at all; false lets callers skip the work.</summary>
    public bool HasTrees => _density > 0;

    /// <summary>The tree block at a position, or air.</summary>
    public BlockId GetBlock(int x, int y, int z)
    {
        if (!HasTrees) return BlockId.Air;

        BlockId foliage = BlockId.Air;
        // Trees sit 1..4 blocks into their 6-block cell and reach 2 blocks out, so only cells
        // overlapping x ± 2 can cover x. For x = 10 that is cells 1 and 2.
        int minCell = VoxelMath.FloorDiv(x - CrownRadius, CellSize);
        int maxCell = VoxelMath.FloorDiv(x + CrownRadius, CellSize);
        int minCellZ = VoxelMath.FloorDiv(z - CrownRadius, CellSize);
        int maxCellZ = VoxelMath.FloorDiv(z + CrownRadius, CellSize);
        for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
        for (int cellX = minCell; cellX <= maxCell; cellX++)
        {
            Locate(cellX, cellZ, out int treeX, out int treeZ, out ulong bits);

            // A cheap Chebyshev test before TryGrow, which looks up the terrain column.
            if (Math.Abs(x - treeX) > CrownRadius || Math.Abs(z - treeZ) > CrownRadius)
                continue;
            if (!TryGrow(cellX, cellZ, treeX, treeZ, bits, out TreeShape tree))
                continue;

            // Wood wins over foliage; the first foliage found is kept otherwise.
            BlockId block = tree.BlockAtOffset(x - treeX, y, z - treeZ);
            // Every cell puts its tree inside itself, so a column holds at most one trunk and the
            // first wood found is the only one.
            if (Trees.IsWood(block)) return block;
            // Cells are scanned in the same order as Fill, so where two crowns overlap, the
            // foliage kept here is the one Fill leaves.
            if (Trees.IsFoliage(block) && foliage == BlockId.Air) foliage = block;
        }

        return foliage;
    }

    /// <summary>
    /// The tree whose trunk holds the block at <paramref name="x"/>, <paramref name="y"/>,
    /// <paramref name="z"/>, if there is one.
    /// </summary>
    public bool TryGetTree(int x, int y, int z, out TreeShape tree)
    {
        tree = default;
        if (!HasTrees) return false;

        // A trunk at x, z can only belong to the cell containing x, z.
        int cellX = VoxelMath.FloorDiv(x, CellSize);
        int cellZ = VoxelMath.FloorDiv(z, CellSize);
        Locate(cellX, cellZ, out int treeX, out int treeZ, out ulong bits);
        if (treeX != x || treeZ != z) return false;
        if (!TryGrow(cellX, cellZ, treeX, treeZ, bits, out tree)) return false;

        return tree.IsTrunk(new BlockPos(x, y, z));
    }

    /// <summary>Stamps the trees that can reach this chunk into its block storage.</summary>
    public void Fill(ChunkData chunk)
    {
        if (!HasTrees) return;

        BlockPos origin = VoxelMath.ChunkOrigin(chunk.Coordinate);
        int minCell = VoxelMath.FloorDiv(origin.X - CrownRadius, CellSize);
        // The chunk's last block is origin + Size - 1. Adding the reach catches trees in
        // neighbouring cells whose crowns cross the seam.
        int maxCell = VoxelMath.FloorDiv(origin.X + ChunkData.Size - 1 + CrownRadius, CellSize);
        int minCellZ = VoxelMath.FloorDiv(origin.Z - CrownRadius, CellSize);
        int maxCellZ = VoxelMath.FloorDiv(origin.Z + ChunkData.Size - 1 + CrownRadius, CellSize);
        for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
        for (int cellX = minCell; cellX <= maxCell; cellX++)
        {
            Locate(cellX, cellZ, out int treeX, out int treeZ, out ulong bits);
            if (!TryGrow(cellX, cellZ, treeX, treeZ, bits, out TreeShape tree))
                continue;

            Stamp(chunk, origin, treeX, treeZ, tree);
        }
    }

    /// <summary>
    /// Writes the blocks of one tree that fall inside the chunk.
    /// </summary>
    private static void Stamp(ChunkData chunk, BlockPos origin, int treeX, int treeZ, TreeShape tree)
    {
        for (int dz = -CrownRadius; dz <= CrownRadius; dz++)
        {
            int localZ = treeZ + dz - origin.Z;
            if (localZ < 0 || localZ >= ChunkData.Size) continue;
            for (int dx = -CrownRadius; dx <= CrownRadius; dx++)
            {
                int localX = treeX + dx - origin.X;
                if (localX < 0 || localX >= ChunkData.Size) continue;
                // From the first trunk block up to the crown's cap.
                for (int y = tree.Surface + 1; y <= tree.Top + 1; y++)
                {
                    // Rows from Surface + 1 to CrownTop cover every trunk and crown block of
                    // either species.
                    BlockId block = tree.BlockAtOffset(dx, y, dz);
                    if (Trees.IsWood(block))
                    {
                        // Wood replaces whatever the chunk holds there, including foliage stamped
                        // earlier by a neighbouring tree.
                        chunk.SetBlock(localX, y, localZ, block);
                        continue;
                    }
                    // Wood wins; foliage only fills air, so one foliage block never
                    // overwrites another.
                    if (Trees.IsFoliage(block) && chunk.GetBlock(localX, y, localZ) == BlockId.Air)
                        chunk.SetBlock(localX, y, localZ, block);
                }
            }
        }
    }

    /// <summary>
    /// The cell's tree: one per 6-block cell, jittered so trees never form a visible grid.
    /// Everything downstream is a function of these bits — kind, size, crown corners and
    /// whether the cell grows at all — so they are the tree's identity.
    /// </summary>
    private void Locate(int cellX, int cellZ, out int treeX, out int treeZ, out ulong bits)
    {
        // Casting to uint first keeps negative cells from sign-extending into the high bits before
        // the multiply.
        ulong seed = (ulong)(uint)_seed * 0x9E3779B97F4A7C15UL
                   ^ (uint)cellX * 0xC2B2AE3D27D4EB4FUL
                   ^ (uint)cellZ * 0x165667B19E3779F1UL;
        bits = DeterministicRandom.Mix(seed);
        // Bits 0-1 and 2-3 place the tree 1..4 blocks into its cell: for cellX = -1, treeX is
        // -5..-2. Bits 4 and up set the trunk height, bits 8-15 the corner mask, and bit 40 the
        // mixed-forest species.
        treeX = cellX * CellSize + 1 + (int)(bits & 3);
        treeZ = cellZ * CellSize + 1 + (int)((bits >> 2) & 3);
    }

    /// <summary>
    /// How wooded this cell's region is, from 0 to 1. A smooth noise over the plane makes
    /// woodland clump, and since it depends only on the cell, every chunk agrees on it.
    /// Below <see cref="ForestEdgeLow"/> the share is 0, above <see cref="ForestEdgeHigh"/> 1.
    /// </summary>
    private double ForestShare(int cellX, int cellZ) =>
        Math.Clamp((_forest.Sample(cellX * ForestFrequency + ForestOffset,
                                   cellZ * ForestFrequency + ForestOffset) - ForestEdgeLow)
                   / (ForestEdgeHigh - ForestEdgeLow), 0, 1);

    /// <summary>Grows the cell's tree if it honestly sits on the surface.</summary>
    private bool TryGrow(int cellX, int cellZ, int treeX, int treeZ, ulong bits,
                         out TreeShape tree)
    {
        tree = default;

        // Remixed so the roll does not track the position bits. The test against the bare density
        // only skips the column lookup. The same roll is tested again below, so a cell grows a
        // tree when the roll is under the smaller of the two bounds.
        double roll = DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(bits ^ 0x5DEECE66DUL));
        if (roll >= _density) return false;

        TerrainColumn column = _terrain.ColumnAt(treeX, treeZ);
        // The density setting is the base; on a generated world the biome scales it.
        double biomeDensity = _flat ? 1.0 : BiomeTable.TreeChance(column.Biome);
        // Well-wooded biomes keep their full count; elsewhere the forest map scales it too.
        bool coreArea = !_flat && biomeDensity >= 0.5;
        // Example: density 1, biome chance 0.3 and forest share 0.5 give a threshold of 0.15.
        double threshold = _density * biomeDensity * (coreArea ? 1 : ForestShare(cellX, cellZ));
        if (roll >= threshold) return false;

        // A tree needs dirt that reaches the surface, with no snow layer on it.
        if (column.Soil != BlockId.Dirt || column.SoilDepth < 1 || column.SnowLayer) return false;

        // A tree planted over a cave opening would hang its trunk over the shaft.
        if (!_flat && _terrain.OpensToCave(treeX, treeZ, column)) return false;

        // No crown may reach into water.
        if (!_flat && _terrain.CrownWouldReachWater(treeX, treeZ, TreeShape.CrownRadius)) return false;

        int surface = column.Surface;
        // Spruce in coniferous biomes and, on a coin flip, in mixed forest.
        TreeKind kind = !_flat && (BiomeTable.IsConiferous(column.Biome)
                      || (column.Biome == Biome.MixedForest && (bits & (1UL << 40)) != 0))
            ? TreeKind.Spruce
            : TreeKind.Broadleaf;
        int height = TreeShape.TrunkHeightOf(kind, bits);

        // Top + 1 is the crown's cap or tip, and MaxY is exclusive.
        int top = surface + height;
        // Keep the crown inside the world's vertical extent.
        if (top + 1 >= _terrain.Heights.MaxY) return false;

        tree = new TreeShape(treeX, treeZ, surface, top, (byte)(bits >> 8), kind);
        return true;
    }
}
