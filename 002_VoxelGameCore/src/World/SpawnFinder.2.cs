namespace VoxelGame.Core.World;

///
/// <summary>
/// Looks upland for a good start: a reasonable bit of hill, with coal and iron signs near it, and copper and clay
/// too where it can find them.
/// </summary>
///
internal sealed class SpawnFinder
{
    /// <summary>How far a deposit's sign may lie from the spot and still count as in reach.</summary>
    public const int CoalReach = 300;
    public const int IronReach = 300;
    /// <summary>
    /// Copper may lie twice as far as coal or iron.
    /// </summary>
    public const int CopperReach = 600;
    /// <summary>How far the nearest clay ground may lie from the spot.</summary>
    public const int ClayReach = 500;

    /// <summary>The spacing of the columns the clay search samples within a tile.</summary>
    public const int ClayStep = 16;

    /// <summary>How far the candidates reach from where the player is dropped; the search walks them nearest first.</summary>
    private const int SearchReach = 1500;

    /// <summary>The spacing of the candidate spots.</summary>
    private const int CandidateStep = 32;

    /// <summary>How many candidates are checked against the ground before taking the best so far.</summary>
    private const int MaxChecks = 800;

    /// <summary>The clay search's tile, settled once however many spawns ask.</summary>
    private const int ClayTile = 128;

    /// <summary>The highest a candidate's rough surface may rise above sea level.</summary>
    private const int MaxRoughHeight = 48;

    private readonly TerrainGenerator _terrain;
    private readonly DepositGenerator _deposits;
    private readonly int _seaLevel;
    private readonly System.Collections.Generic.Dictionary<Deposit, bool> _shows = new System.Collections.Generic.Dictionary<Deposit, bool>();
    private readonly System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<(int X, int Z)>> _clay =
        new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<(int X, int Z)>>();

    public SpawnFinder(TerrainGenerator terrain, DepositGenerator deposits, int seaLevel)
    {
        _terrain = terrain;
        _deposits = deposits;
        _seaLevel = seaLevel;
    }

    /// <summary>
    /// The spawn for a world: the nearest spot that suits life with coal, iron, copper and clay in reach of it; else
    /// the nearest with coal and iron; else a dry column near the drop.
    /// </summary>
    public SpawnSite Find(int x, int z)
    {
        // Without deposits, the search goes straight to a dry column near the drop.
        if (_deposits.HasDeposits)
        {
            var candidates = new System.Collections.Generic.List<(long distance, int X, int Z)>();
            // Offsets step by 32 from -1500, so they run from -1500 to 1476, and the drop point
            // itself is never a candidate. Corners beyond 1500 are cut to a circle.
            for (int dz = -SearchReach; dz <= SearchReach; dz += CandidateStep)
            {
                for (int dx = -SearchReach; dx <= SearchReach; dx += CandidateStep)
                {
                    long distance = (long)dx * dx + (long)dz * dz;
                    if (distance <= (long)SearchReach * SearchReach)
                    {
                        candidates.Add((distance, x + dx, z + dz));
                    }
                }
            }
            // Nearest first, ties settled by position, so the same world always gets the same spawn.
            candidates.Sort((a, b) => a.distance != b.distance ? a.distance.CompareTo(b.distance)
                : a.X != b.X ? a.X.CompareTo(b.X) : a.Z.CompareTo(b.Z));

            SpawnSite fallback = default;
            bool have = false;
            int checks = 0;
            foreach ((_, int cx, int cz) in candidates)
            {
                // The rough height of 2 to 48 above sea, and the coal and iron signs, filter
                // before anything else.
                int height = _terrain.RoughSurface(cx, cz) - _seaLevel;
                if (height < 2 || height > MaxRoughHeight
                    || !SignWithin(DepositShape.SmallCoal, cx, cz, CoalReach, out (int X, int Z) coal)
                    || !SignWithin(DepositShape.SmallIron, cx, cz, IronReach, out (int X, int Z) iron))
                {
                    continue;
                }
                (int X, int Z) clay = default;
                // Clay is only looked for once copper is found, so clay stays default otherwise.
                bool full = SignWithin(DepositShape.SmallCopper, cx, cz, CopperReach, out (int X, int Z) copper)
                    && ClayWithin(cx, cz, ClayReach, out clay);
                // Once a coal-and-iron spot exists, only full candidates are still tried. The
                // fallback is therefore the nearest such spot that suits.
                if (!full && have)
                {
                    continue;
                }
                // A check is counted before Suits, so Suits runs at most MaxChecks times. Past
                // that, the best so far, or a dry column, is used.
                if (++checks > MaxChecks)
                {
                    break;
                }
                if (Suits(cx, cz))
                {
                    // Candidates run nearest first, so the first full spot that suits is the
                    // nearest.
                    if (full)
                    {
                        return new SpawnSite(cx, cz, SpawnQuality.Full, coal, iron, copper, clay);
                    }
                    fallback = new SpawnSite(cx, cz, SpawnQuality.CoalAndIron, coal, iron, default, default);
                    have = true;
                }
            }
            if (have)
            {
                return fallback;
            }
        }

        (int wx, int wz) = _terrain.DryColumnNear(x, z);
        return new SpawnSite(wx, wz, SpawnQuality.Fallback, default, default, default, default);
    }

    private bool SignWithin(DepositShape shape, int x, int z, int reach, out (int X, int Z) nearest)
    {
        nearest = default;
        long best = long.MaxValue;
        foreach (Deposit listed in _deposits.Near(x, z, reach, shape))
        {
            long distance = Distance2(listed.X, listed.Z, x, z);
            // The reach is checked again here against the exact distance. A deposit no nearer than
            // the best so far is skipped before Shows, so the first of two equally near signs is
            // kept.
            if (!listed.IsShallow || distance > (long)reach * reach || distance >= best)
            {
                continue;
            }
            if (Shows(listed))
            {
                best = distance;
                nearest = (listed.X, listed.Z);
            }
        }
        return best != long.MaxValue;
    }

    /// <summary>Whether the sign still shows at the surface of its column, remembered per deposit.</summary>
    private bool Shows(Deposit deposit)
    {
        // Only the dictionary is locked. Two threads may both read the surface, but they write the
        // same answer. Entries rely on Deposit's equality.
        lock (_shows)
        {
            if (_shows.TryGetValue(deposit, out bool known))
            {
                return known;
            }
        }
        BlockId surface = _terrain.GetBlock(deposit.X, _terrain.ColumnAt(deposit.X, deposit.Z).Surface, deposit.Z);
        bool shows = surface == deposit.Kind.Sign;
        lock (_shows)
        {
            _shows[deposit] = shows;
        }
        return shows;
    }

    private bool ClayWithin(int x, int z, int reach, out (int X, int Z) nearest)
    {
        nearest = default;
        // Starting one past reach squared lets a column exactly at reach count.
        long best = reach * (long)reach + 1;
        var tiles = new System.Collections.Generic.List<(long distance, int X, int Z)>();
        // FloorDiv keeps negative coordinates in the right tile. For example, x = 0 with reach 500
        // spans tiles -4 to 3.
        int minTileX = VoxelMath.FloorDiv(x - reach, ClayTile);
        int maxTileX = VoxelMath.FloorDiv(x + reach, ClayTile);
        int minTileZ = VoxelMath.FloorDiv(z - reach, ClayTile);
        int maxTileZ = VoxelMath.FloorDiv(z + reach, ClayTile);
        // The nearest any column of a tile can lie to the spot.
        for (int tz = minTileZ; tz <= maxTileZ; tz++)
        {
            for (int tx = minTileX; tx <= maxTileX; tx++)
            {
                // This is the distance to the tile's nearest column, zero along an axis where the
                // spot lies inside the tile. For example, tile 0 spans 0 to 127, so x = 200 gives
                // 73.
                long dx = System.Math.Max(0, System.Math.Max(tx * ClayTile - x, x - (tx * ClayTile + ClayTile - 1)));
                long dz = System.Math.Max(0, System.Math.Max(tz * ClayTile - z, z - (tz * ClayTile + ClayTile - 1)));
                tiles.Add((dx * dx + dz * dz, tx, tz));
            }
        }
        // In an order that does not depend on the tiles' storage, so which of two equally near columns is named
        // is the same however it was reached.
        tiles.Sort((a, b) => a.distance != b.distance ? a.distance.CompareTo(b.distance)
            : a.X != b.X ? a.X.CompareTo(b.X) : a.Z.CompareTo(b.Z));
        foreach ((long bound, int tileX, int tileZ) in tiles)
        {
            // Tiles are sorted by this lower bound, so once it reaches best, no later tile can
            // hold a nearer column.
            if (bound >= best)
            {
                break;
            }
            foreach ((int cx, int cz) in ClayIn(tileX, tileZ))
            {
                long distance = Distance2(cx, cz, x, z);
                // A strict less-than keeps the first of two equally near columns, which is why the
                // tile order is fixed.
                if (distance < best)
                {
                    best = distance;
                    nearest = (cx, cz);
                }
            }
        }
        return best <= (long)reach * reach;
    }

    /// <summary>
    /// The columns clay may be dug from in a tile — floodplain, wetland or lake ground not far below sea level —
    /// worked out once per tile however many spawns ask.
    /// </summary>
    private System.Collections.Generic.List<(int X, int Z)> ClayIn(int tileX, int tileZ)
    {
        // tileX goes in the high half and tileZ as uint in the low half, so a negative Z does not
        // spill sign bits over X.
        long key = ((long)tileX << 32) ^ (uint)tileZ;
        lock (_clay)
        {
            if (_clay.TryGetValue(key, out var settled))
            {
                return settled;
            }
        }

        var grounds = new System.Collections.Generic.List<(int X, int Z)>();
        // The columns sampled sit at offsets 8, 24, up to 120 in the tile, which is 8 per axis and
        // 64 per tile.
        for (int z = tileZ * ClayTile + ClayStep / 2; z < tileZ * ClayTile + ClayTile; z += ClayStep)
        {
            for (int x = tileX * ClayTile + ClayStep / 2; x < tileX * ClayTile + ClayTile; x += ClayStep)
            {
                // The ground may lie at most 20 below sea level.
                if (_terrain.RoughSurface(x, z) >= _seaLevel - 20)
                {
                    Biome biome = _terrain.ColumnAt(x, z).Biome;
                    if (biome is Biome.Floodplain or Biome.Wetland or Biome.Lake)
                    {
                        grounds.Add((x, z));
                    }
                }
            }
        }
        lock (_clay)
        {
            _clay[key] = grounds;
        }
        return grounds;
    }

    /// <summary>Whether a spot is dry enough and flat enough for pioneers, growing things and building on.</summary>
    private bool Suits(int x, int z)
    {
        TerrainColumn col = _terrain.ColumnAt(x, z);
        int height = col.Surface - _seaLevel;
        // The actual surface must lie 2 to 40 above sea, stricter than the rough 48. The column
        // must also not be under water, must have a slope of at most 1, and must have no peat.
        if (col.IsUnderWater || height < 2 || height > 40
            || col.Slope > 1 || col.PeatDepth > 0)
        {
            return false;
        }
        switch (col.Biome)
        {
            case Biome.Meadow:
            case Biome.MixedForest:
            case Biome.DeciduousForest:
            case Biome.ConiferousForest:
                break;
            default:
                return false;
        }

        // A surface of dirt with clear air for ten blocks above it.
        BlockId surface = _terrain.GetBlock(x, col.Surface, z);
        if (surface != BlockId.Dirt)
        {
            return false;
        }
        // These are the ten blocks from one above the surface, all of which must be Empty.
        for (int y = col.Surface + 1; y <= col.Surface + 10; y++)
        {
            if (_terrain.GetBlock(x, y, z) != BlockId.Empty)
            {
                return false;
            }
        }
        return true;
    }

    private static long Distance2(int ax, int az, int bx, int bz)
    {
        long dx = ax - bx;
        long dz = az - bz;
        return dx * dx + dz * dz;
    }
}

///
/// <summary>
/// What quality the spawn settled at, and the nearest sign of each kind within reach of it.
/// </summary>
///
public readonly struct SpawnSite
{
    /// <summary>
    /// A sign that was not found stays at (0,0), which is a real position too. Copper and Clay are
    /// only set for Full, and none of the four are set for Fallback, so read them by Quality.
    /// </summary>
    internal SpawnSite(int x, int z, SpawnQuality quality,
        (int X, int Z) coal, (int X, int Z) iron, (int X, int Z) copper, (int X, int Z) clay)
    {
        X = x;
        Z = z;
        Quality = quality;
        Coal = coal;
        Iron = iron;
        Copper = copper;
        Clay = clay;
    }

    public int X { get; }

    public int Z { get; }

    public SpawnQuality Quality { get; }

    public (int X, int Z) Coal { get; }

    public (int X, int Z) Iron { get; }

    public (int X, int Z) Copper { get; }

    public (int X, int Z) Clay { get; }
}
