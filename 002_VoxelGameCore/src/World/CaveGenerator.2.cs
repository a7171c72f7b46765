using System;
using System.Collections.Generic;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World;

/// <summary>
/// Cuts limestone cave systems (see <see cref="CaveSystem"/>) and narrow fissures into generated
/// terrain. Every decision comes from the seed and the terrain columns alone, so a chunk and its
/// neighbours agree on each system.
/// </summary>
internal sealed class CaveGenerator
{
    /// <summary>
    /// Each 512 by 512 column cell decides at most one system; see Place.
    /// </summary>
    public const int CellSize = 512;
    public const int Candidates = 12;
    public const int MinBedThickness = 5;

    private const double SystemChance = 0.5;
    private const double FissureChance = 0.125;
    private const int FissureCell = 64;
    /// <summary>
    /// The cache is emptied whole once it holds this many cells. Entries are rebuilt identically
    /// from the seed, so clearing costs only time.
    /// </summary>
    private const int CacheLimit = 4096;
    private const ulong Salt = 14591198897557733377UL;
    private const ulong FissureSalt = 17389818592861618178UL;

    /// <summary>How many layers below the top of the stone a limestone bed is searched for.</summary>
    public const int ShallowDepth = 24;

    private readonly TerrainGenerator _terrain;
    private readonly Geology _geology;
    private readonly int _seed;
    private readonly int _seaLevel;
    private readonly int _minY;
    private readonly Dictionary<long, CaveSystem?> _systems = new();

    public CaveGenerator(TerrainGenerator terrain, Geology geology, TerrainSettings settings)
    {
        _terrain = terrain;
        _geology = geology;
        _seed = settings.Seed;
        // Without a sea, int.MinValue keeps every "at or below sea level" test false.
        _seaLevel = settings.HasSea ? settings.SeaLevel : int.MinValue;
        _minY = settings.MinY;
    }

    public bool HasCaves => _geology != null;

    /// <summary>
    /// Final block at a generated position once cave systems and fissures are cut.
    /// </summary>
    public BlockId Apply(int x, int y, int z, TerrainColumn column, BlockId generated)
    {
        // Air, water and bedrock are never cut, and neither is anything at or below the world
        // floor or above the column's surface.
        if (!HasCaves || !IsSolid(generated) || y <= _minY || y > column.Surface) return generated;
        CaveSystem? system = SystemAt(x, z);
        // The spring test runs before the cut tests, so a spring keeps its block even inside a
        // cut.
        if (system?.Spring is { } spring && spring.X == x && spring.Y == y && spring.Z == z)
            return BlockId.Spring;
        bool cut = system != null && system.Cuts(x, y, z, column, generated);
        // Fissures only open where the system has no passage or dome.
        if (!cut && (system == null || !system.Covers(x, z)))
        {
            cut = FissureCuts(x, y, z, column, generated);
        }

        if (!cut) return generated;
        // A cut at or below sea level fills with water whether or not it reaches the open sea.
        if (y <= _seaLevel) return BlockId.Water;
        // Above the sea, a cut beside standing water keeps its generated block, so it does not
        // open onto that water.
        if (TouchesWater(x, y, z, column)) return generated;
        // A cut above the sea that does not open onto water is air.
        return BlockId.Air;
    }

    /// <summary>Whether a block at or below sea level is cut by a cave system.</summary>
    public bool IsFloodedSystem(int x, int y, int z, TerrainColumn column, BlockId generated)
    {
        // Only the system cut counts here. Fissures and the spring block are never reported as
        // flooded.
        if (!HasCaves || y > _seaLevel || !IsSolid(generated) || y <= _minY || y > column.Surface) return false;
        CaveSystem? system = SystemAt(x, z);
        if (system == null || system.Spring is { } spring && spring.X == x && spring.Y == y && spring.Z == z) return false;
        return system.Cuts(x, y, z, column, generated);
    }

    /// <summary>
    /// Paints every block a cave system or fissure cuts in a chunk.
    /// </summary>
    public void Fill(ChunkData chunk, TerrainColumn[] columns)
    {
        if (!HasCaves) return;
        BlockPos origin = VoxelMath.ChunkOrigin(chunk.Coordinate);
        // Only the system of the origin's cell is painted here. Apply still looks up each column's
        // own cell.
        CaveSystem? own = SystemAt(origin.X, origin.Z);
        // A system whose bounds miss this chunk does not claim it.
        if (own != null && !own.MeetsChunk(origin.X, origin.Z)) own = null;
        Fissure fissure = FissureAt(origin.X, origin.Z);
        if (own == null && !fissure.Exists) return;
        for (int lz = 0; lz < 16; lz++)
        {
            for (int lx = 0; lx < 16; lx++)
            {
                int x = origin.X + lx;
                int z = origin.Z + lz;
                TerrainColumn column = columns[lx + lz * 16];
                // An empty range (low above high) skips the column when neither the system nor the
                // fissure reaches it.
                int low = int.MaxValue, high = int.MinValue;
                if (own != null) own.Range(x, z, column, out low, out high);
                // This follows the same order as Apply: the fissure range is added only where the
                // system does not cover the column.
                if (fissure.Exists && (own == null || !own.Covers(x, z)) && fissure.Near(x, z))
                {
                    low = Math.Min(low, fissure.Bottom);
                    high = Math.Max(high, fissure.Bottom + fissure.Height - 1);
                }

                // Clamp to what Apply can change: above the world floor, not above the surface,
                // and inside the chunk's heights.
                low = Math.Max(low, Math.Max(_minY + 1, chunk.Heights.MinY));
                high = Math.Min(high, Math.Min(column.Surface, chunk.Heights.MaxY - 1));
                for (int y = low; y <= high; y++)
                {
                    BlockId generated = chunk.GetBlock(lx, y, lz);
                    BlockId final = Apply(x, y, z, column, generated);
                    // Only changed blocks are written. Water also gets the full water shape.
                    if (final != generated)
                    {
                        if (final == BlockId.Water)
                            chunk.SetBlock(lx, y, lz, BlockId.Water, BlockShapes.FullWater);
                        else
                            chunk.SetBlock(lx, y, lz, final);
                    }
                }
            }
        }

        // The spring lies one block under the floor, below the range the loop visits, so it is
        // placed here with its strength state. It is skipped when it falls outside this chunk's
        // columns or heights, lies above the surface, or is no longer solid.
        if (own is { Spring: { } spring })
        {
            int px = spring.X - origin.X, pz = spring.Z - origin.Z;
            if (px >= 0 && px < 16 && pz >= 0 && pz < 16 && chunk.Heights.Contains(spring.Y)
                && spring.Y <= columns[px + pz * 16].Surface && IsSolid(chunk.GetBlock(px, spring.Y, pz)))
            {
                int strength = spring.Strength; // 1 or 2
                chunk.SetBlock(px, spring.Y, pz, BlockId.Spring, BlockShapes.SpringState(strength));
            }
        }
    }

    /// <summary>
    /// Systems whose cells lie within reach of a block.
    /// </summary>
    public List<CaveSystem> Near(int x, int z, int reach)
    {
        var found = new List<CaveSystem>();
        if (!HasCaves) return found;
        // These are the cells that overlap the square of half-width reach. For example, x 1000
        // with reach 200 gives cells 1 to 2 along x.
        int minX = VoxelMath.FloorDiv(x - reach, CellSize), maxX = VoxelMath.FloorDiv(x + reach, CellSize);
        int minZ = VoxelMath.FloorDiv(z - reach, CellSize), maxZ = VoxelMath.FloorDiv(z + reach, CellSize);
        for (int cellZ = minZ; cellZ <= maxZ; cellZ++)
        {
            for (int cellX = minX; cellX <= maxX; cellX++)
            {
                CaveSystem? system = SystemOf(cellX, cellZ);
                if (system != null) found.Add(system);
            }
        }

        return found;
    }

    /// <summary>The system of the cell this horizontal position is in, if any (deterministic).</summary>
    public CaveSystem? SystemAt(int x, int z) => SystemOf(VoxelMath.FloorDiv(x, CellSize), VoxelMath.FloorDiv(z, CellSize));

    private bool TouchesWater(int x, int y, int z, TerrainColumn column)
    {
        // The surface block of a submerged column touches its water.
        if (column.IsUnderWater && y == column.Surface) return true;
        for (int i = 0; i < 4; i++)
        {
            // i = 0..3 selects +x, -x, +z, -z.
            int dx = i == 0 ? 1 : i == 1 ? -1 : i == 2 ? 0 : 0;
            int dz = i == 2 ? 1 : i == 3 ? -1 : 0;
            TerrainColumn neighbour = _terrain.ColumnAt(x + dx, z + dz);
            // y lies within the neighbour's water, above its surface and up to its water level.
            if (neighbour.IsUnderWater && y > neighbour.Surface && y <= neighbour.WaterLevel) return true;
        }

        return false;
    }

    private static bool IsSolid(BlockId block) => block != BlockId.Air && block != BlockId.Water && block != BlockId.Bedrock;

    private CaveSystem? SystemOf(int cellX, int cellZ)
    {
        // cellX fills the high 32 bits and cellZ, cast to uint, fills the low 32 bits, so a
        // negative cellZ cannot sign-extend into cellX.
        long key = ((long)cellX << 32) ^ (uint)cellZ;
        // The lock is not held while Place runs, so two threads may build the same cell. Place
        // depends only on the seed and the cell, so both get the same result. Null results are
        // cached too, so empty cells are not rolled again.
        lock (_systems)
            if (_systems.TryGetValue(key, out CaveSystem? cached))
                return cached;

        CaveSystem? built = Place(cellX, cellZ);
        lock (_systems)
        {
            if (_systems.Count >= CacheLimit) _systems.Clear();
            _systems[key] = built;
        }

        return built;
    }

    /// <summary>Decides the system of one cell: chance, candidates, dry land under open sky.</summary>
    private CaveSystem? Place(int cellX, int cellZ)
    {
        // The cell hash depends only on the seed, the cell coordinates and Salt.
        ulong h = DeterministicRandom.Mix(
            unchecked((uint)_seed * 0x9E3779B97F4A7C15UL) ^ unchecked((uint)cellX * 0xC4CEB9FE1A85EC53UL) ^
            unchecked((uint)cellZ * 0x165667B19E3779F9UL) ^ Salt);
        // Half of the cells get no system, decided before any terrain is sampled.
        if (DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(h ^ 0x0000_0005_DEEC_E66DUL)) >= SystemChance)
            return null;
        const int margin = 186; // ≥ 170 (max reach) keeps systems disjoint; see CaveSystem.MaxReach
        // span = 512 - 372 = 140. A site therefore lies 186 to 325 blocks into its cell, and sites
        // in adjacent cells are at least 373 apart.
        int span = CellSize - 2 * margin;
        for (int attempt = 0; attempt < Candidates; attempt++)
        {
            // Each candidate draws its own bits, and z uses the bits 24 places higher than x.
            ulong bits = DeterministicRandom.Mix(h + unchecked((ulong)(attempt + 1) * 15485907386658061715UL));
            int x = cellX * CellSize + margin + (int)(bits % (ulong)span);
            int z = cellZ * CellSize + margin + (int)((bits >> 24) % (ulong)span);
            TerrainColumn surface = _terrain.ColumnAt(x, z);
            // A site needs dry land, a basement and a shallow limestone bed under it.
            if (!DryLand(surface) || surface.BasementTop == int.MinValue || !ShallowLimestone(surface, out int bottom, out int top))
                continue;
            // Sinkholes and shafts open only on open dry land where the bed floor lies more than
            // three blocks underground.
            var system = new CaveSystem(x, z, bottom, top, DeterministicRandom.Mix(bits ^ 841551901686038529UL),
                (cx, cz) => OpenLand(cx, cz) && BedUnderGround(cx, cz, bottom));
            // A system without a sinkhole is rejected and the next candidate is tried. If all 12
            // fail, the cell stays empty.
            if (!system.IsOpen) continue;
            system.Spring = FindSpring(system, DeterministicRandom.Mix(bits ^ 6562336628126253059UL));
            return system;
        }

        return null;
    }

    /// <summary>
    /// Where a passage crosses between an open room and ground at or below its floor, the lowest
    /// such crossing above the sea holds the spring, one block under the floor. Its strength is 1 or 2.
    /// </summary>
    private (int X, int Y, int Z, int Strength)? FindSpring(CaveSystem system, ulong bits)
    {
        (int X, int Floor, int Z)? best = null;
        // This walks the passages two blocks at a time, watching for a step between a room column
        // (surface at least two above the floor, not submerged) and a column whose surface is at
        // or below the floor. The room side of such a step is the candidate. A column without a
        // basement breaks the chain.
        bool connected = false, roomTop = false, bedTop = false;
        int pastX = 0, pastZ = 0, pastFloor = 0;
        foreach ((double sx, double sz) in system.PassagePoints(2.0))
        {
            int x = (int)Math.Floor(sx), z = (int)Math.Floor(sz);
            TerrainColumn column = _terrain.ColumnAt(x, z);
            if (column.BasementTop == int.MinValue) { connected = false; continue; }
            // This is the absolute y of the bed floor. Bed layers count from one above the
            // basement top.
            int floor = column.BasementTop + 1 + system.BedBottom;
            bool inRoom = column.Surface >= floor + 2 && !column.IsUnderWater;
            bool overBed = column.Surface <= floor;
            if (connected && overBed && roomTop) best = Lower(best, pastX, pastFloor, pastZ);
            else if (connected && inRoom && bedTop) best = Lower(best, x, floor, z);
            connected = true;
            roomTop = inRoom;
            bedTop = overBed;
            pastX = x;
            pastZ = z;
            pastFloor = floor;
        }

        if (best == null) return null;
        // The spring sits one block under the floor, and one bit of bits picks strength 1 or 2.
        return (best.Value.X, best.Value.Floor - 1, best.Value.Z, 1 + (int)(bits % 2));
    }

    private (int X, int Floor, int Z)? Lower((int X, int Floor, int Z)? best, int x, int floor, int z)
    {
        // Floors at or below sea level + 1 are skipped, so a spring always lies above the sea. A
        // spring at or below the world floor is skipped too. Ties keep the earlier crossing.
        if (floor <= _seaLevel + 1 || floor - 1 <= _minY) return best;
        if (best != null && floor >= best.Value.Floor) return best;
        return (x, floor, z);
    }

    /// <summary>Water strength of a position: 1 or 2 for a spring block, 0 for anything else.</summary>
    public int SpringStrengthAt(int x, int y, int z)
    {
        if (!HasCaves) return 0;
        CaveSystem? system = SystemAt(x, z);
        if (system?.Spring is not { } spring) return 0;
        return spring.X == x && spring.Y == y && spring.Z == z ? spring.Strength : 0;
    }

    /// <summary>
    /// Dry means the column is not submerged and its surface is at least two blocks above sea
    /// level.
    /// </summary>
    private bool DryLand(TerrainColumn column) => !column.IsUnderWater && column.Surface > _seaLevel + 1;

    /// <summary>The bed's floor lies more than three blocks below the surface.</summary>
    private bool BedUnderGround(int x, int z, int bottom)
    {
        TerrainColumn column = _terrain.ColumnAt(x, z);
        return column.BasementTop != int.MinValue && column.BasementTop + 1 + bottom < column.Surface - 3;
    }

    private bool OpenLand(int x, int z)
    {
        // This samples a 5 by 5 grid three blocks apart, reaching 6 blocks each way.
        for (int dz = -6; dz <= 6; dz += 3)
            for (int dx = -6; dx <= 6; dx += 3)
                if (!DryLand(_terrain.ColumnAt(x + dx, z + dz))) return false;

        return true;
    }

    /// <summary>
    /// The first limestone bed within <see cref="ShallowDepth"/> layers below the top of the stone
    /// that is at least <see cref="MinBedThickness"/> thick and lies well above the world floor.
    /// </summary>
    private bool ShallowLimestone(TerrainColumn column, out int bottom, out int top)
    {
        bottom = top = 0;
        // This is the layer index of the top stone layer, counted from one above the basement top.
        // bottom and top are returned in the same layer terms.
        int substrate = column.StoneTop - column.BasementTop - 1;
        // At most ShallowDepth + 1 layers are searched, never below layer 0.
        for (int y = substrate; y >= Math.Max(0, substrate - ShallowDepth); y--)
        {
            if (_geology.BedAt(y, out int lowest, out int highest) != BlockId.Limestone) continue;
            // A bed must be at least five layers thick, and its bottom must lie more than four
            // blocks above the world floor.
            if (highest - lowest + 1 >= MinBedThickness && lowest >= 0
                && lowest + column.BasementTop + 1 > _minY + 4)
            {
                bottom = lowest;
                top = highest;
                return true;
            }

            y = lowest; // the whole deposit decides once
        }

        return false;
    }

    /// <summary>
    /// Fissures: short narrow splits deep in the rock, at most one per 64-column cell, through the
    /// same cut test every chunk applies.
    /// </summary>
    private bool FissureCuts(int x, int y, int z, TerrainColumn column, BlockId generated)
    {
        // Only rock at least three blocks below the stone top is split.
        if (!Geology.IsRock(generated) || y >= column.StoneTop - 2) return false;
        Fissure fissure = FissureAt(x, z);
        return fissure.Exists && y >= fissure.Bottom && y < fissure.Bottom + fissure.Height && fissure.Near(x, z);
    }

    private Fissure FissureAt(int x, int z)
    {
        int cellX = VoxelMath.FloorDiv(x, FissureCell), cellZ = VoxelMath.FloorDiv(z, FissureCell);
        ulong h = DeterministicRandom.Mix(
            unchecked((uint)_seed * 0x9E3779B97F4A7C15UL) ^ unchecked((uint)cellX * 0xC4CEB9FE1A85EC53UL) ^
            unchecked((uint)cellZ * 0x165667B19E3779F9UL) ^ FissureSalt);
        // One fissure cell in eight has a fissure. Fissures are recomputed on every call.
        if (DeterministicRandom.ToUnitDouble(h) >= FissureChance) return default;
        // The centre lies 16 to 47 blocks into the 64-block cell, so a fissure reaching under 8
        // each way stays inside its cell.
        double x0 = cellX * FissureCell + 16 + (int)((h >> 8) % (FissureCell - 32));
        double z0 = cellZ * FissureCell + 16 + (int)((h >> 20) % (FissureCell - 32));
        // An angle in [0, π) covers every direction of a line.
        double angle = DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(h + 1)) * Math.PI;
        // Half length is 3 to 8 and height is 3 to 7 blocks. All columns share one bottom, 12 to
        // 60 blocks below the stone top at the centre column.
        double halfLength = 3 + DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(h + 2)) * 5;
        int height = 3 + (int)(DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(h + 3)) * 5);
        int depth = Candidates + (int)(DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(h + 4)) * 49);
        TerrainColumn column = _terrain.ColumnAt((int)x0, (int)z0);
        return new Fissure(x0 - Math.Cos(angle) * halfLength, z0 - Math.Sin(angle) * halfLength,
            x0 + Math.Cos(angle) * halfLength, z0 + Math.Sin(angle) * halfLength,
            column.StoneTop - depth, height);
    }

    /// <summary>
    /// default(Fissure) has Exists false, and FissureAt returns that for a cell without a fissure.
    /// </summary>
    private readonly struct Fissure(double ax, double az, double bx, double bz, int bottom, int height)
    {
        public bool Exists { get; } = true;
        public double Ax { get; } = ax;
        public double Az { get; } = az;
        public double Bx { get; } = bx;
        public double Bz { get; } = bz;
        public int Bottom { get; } = bottom;
        public int Height { get; } = height;

        public bool Near(int x, int z)
        {
            double px = x + 0.5, pz = z + 0.5;
            double vx = Bx - Ax, vz = Bz - Az;
            // The segment is at least 6 long, so the divisor is never zero.
            double t = Math.Max(0, Math.Min(1, ((px - Ax) * vx + (pz - Az) * vz) / (vx * vx + vz * vz)));
            double dx = Ax + vx * t - px, dz = Az + vz * t - pz;
            // The column centre must lie within 0.6 blocks of the segment (0.36 is 0.6 squared).
            return dx * dx + dz * dz <= 0.36;
        }
    }
}
