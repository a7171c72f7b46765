using System;
using System.Collections.Generic;

namespace VoxelGame.Core.World;

/// <summary>How good the ground around a spawn point is — see <see cref="SpawnFinder.Find"/>.</summary>
public enum SpawnQuality : byte
{
    /// <summary>No suitable spot within reach — dry ground near the point asked for.</summary>
    Poor,

    /// <summary>Coal and iron in reach, but no copper or no clay.</summary>
    Mediocre,

    /// <summary>Coal, iron, copper and clay in reach.</summary>
    Full,
}

/// <summary>
/// Where the original machines stand: a close look around the point a world is looked for at,
/// so the start is never a walk away from what makes it work.
/// </summary>
internal sealed class SpawnFinder
{
    /// <summary>How close the coal is wanted to be.</summary>
    public const int CoalReach = 300;

    /// <summary>How close the iron is wanted to be.</summary>
    public const int IronReach = 300;

    /// <summary>How close the copper is wanted to be for a full spawn.</summary>
    public const int CopperReach = 600;

    /// <summary>How close the clay is wanted to be for a full spawn.</summary>
    public const int ClayReach = 500;

    /// <summary>The clay search's own grid.</summary>
    public const int ClayStep = 16;

    /// <summary>How far a spawn may be looked for in each direction.</summary>
    private const int SearchReach = 1500;

    /// <summary>The spacing of the spawns considered.</summary>
    private const int CandidateStep = 32;

    /// <summary>The most candidates checked closely before the search gives up.</summary>
    private const int MaxChecks = 800;

    /// <summary>The size of the tiles the clay search caches its columns by.</summary>
    private const int ClayTile = 128;

    /// <summary>The highest rough surface above sea level a candidate may have.</summary>
    private const int MaxRoughHeight = 48;

    private readonly TerrainGenerator _terrain;
    private readonly DepositGenerator _deposits;
    private readonly int _seaLevel;

    /// <summary>
    /// Both caches are locked, so the finder may be used from several threads at once.
    /// </summary>
    private readonly Dictionary<Deposit, bool> _shows = new();
    private readonly Dictionary<long, List<(int X, int Z)>> _clay = new();

    public SpawnFinder(TerrainGenerator terrain, DepositGenerator deposits, int seaLevel)
    {
        _terrain = terrain;
        _deposits = deposits;
        _seaLevel = seaLevel;
    }

    /// <summary>
    /// The spot whose surroundings suit the machines the most, closest first: signed coal and iron in reach,
    /// and suitable ground to stand on. The first such spot that also has signed copper and clay in reach is
    /// <see cref="SpawnQuality.Full"/>; otherwise the first spot with coal and iron alone is
    /// <see cref="SpawnQuality.Mediocre"/>; with none, dry ground near the point is <see cref="SpawnQuality.Poor"/>.
    /// </summary>
    public SpawnSite Find(int x, int z)
    {
        // With no deposits at all, the search is skipped and the result is Poor.
        if (_deposits.HasDeposits)
        {
            var candidates = new List<(long Distance, int X, int Z)>();
            // A 32-block grid clipped to a circle of radius 1500, about 6,900 candidates.
            for (var dz = -SearchReach; dz <= SearchReach; dz += CandidateStep)
                for (var dx = -SearchReach; dx <= SearchReach; dx += CandidateStep)
                {
                    var distance = (long)dx * dx + (long)dz * dz;
                    if (distance > (long)SearchReach * SearchReach) continue;
                    candidates.Add((distance, x + dx, z + dz));
                }
            // Ties are broken by X, then Z, so the order, and so the spot chosen, is the same
            // every run.
            candidates.Sort((a, b) => a.Distance != b.Distance ? a.Distance.CompareTo(b.Distance)
                                      : a.X != b.X ? a.X.CompareTo(b.X)
                                      : a.Z.CompareTo(b.Z));
            var stand = default(SpawnSite);
            bool found = false;
            var checks = 0;
            foreach (var (_, centreX, centreZ) in candidates)
            {
                var surface = _terrain.RoughSurface(centreX, centreZ) - _seaLevel;
                // A cheap rough-height filter first; Suits later asks for the exact column, 2 to
                // 40 above the sea.
                if (surface < 2 || surface > MaxRoughHeight) continue;
                if (!SignWithin(DepositShape.SmallCoal, centreX, centreZ, CoalReach, out var coal)) continue;
                if (!SignWithin(DepositShape.SmallIron, centreX, centreZ, IronReach, out var iron)) continue;
                (int X, int Z) clay = default;
                // The clay search, the costliest, runs only once copper is found.
                var full = SignWithin(DepositShape.SmallCopper, centreX, centreZ, CopperReach, out var copper)
                           && ClayWithin(centreX, centreZ, ClayReach, out clay);
                // With a Mediocre spot already held, only full candidates are looked at further,
                // and the rest don't count as checks.
                if (!full && found) continue;
                // At most 800 candidates reach Suits; when the limit is hit, a held Mediocre spot
                // is kept, otherwise the result is Poor.
                if (++checks > MaxChecks) break;

                if (!Suits(centreX, centreZ)) continue;
                // Candidates come nearest first, so the first full spot that suits is the nearest
                // full one checked.
                if (full)
                    return new SpawnSite(centreX, centreZ, SpawnQuality.Full, coal, iron, copper, clay);
                // Only the first Mediocre spot is kept, since found makes every later one without
                // copper and clay be skipped.
                stand = new SpawnSite(centreX, centreZ, SpawnQuality.Mediocre, coal, iron, default, default);
                found = true;
            }
            if (found) return stand;
        }
        var (dryX, dryZ) = _terrain.DryColumnNear(x, z);
        return new SpawnSite(dryX, dryZ, SpawnQuality.Poor, default, default, default, default);
    }

    /// <summary>
    /// The nearest shallow deposit of the <paramref name="shape"/> within <paramref name="reach"/> blocks whose
    /// sign block shows on the surface, if any.
    /// </summary>
    private bool SignWithin(DepositShape shape, int x, int z, int reach, out (int X, int Z) nearest)
    {
        nearest = default;
        var best = long.MaxValue;
        foreach (var deposit in _deposits.Near(x, z, reach, shape))
        {
            var distance = Distance2(deposit.X, deposit.Z, x, z);
            // The squared reach is checked again here, and Shows is checked last because it reads
            // the terrain.
            if (deposit.IsShallow && distance <= (long)reach * reach && distance < best && Shows(deposit))
            {
                best = distance;
                nearest = (deposit.X, deposit.Z);
            }
        }
        return best != long.MaxValue;
    }

    /// <summary>Whether the deposit's sign block is on the surface at its centre, remembered per deposit.</summary>
    private bool Shows(Deposit deposit)
    {
        // The lock is not held during the terrain lookup, so two callers may both work out the
        // same deposit; both store the same value.
        lock (_shows)
            if (_shows.TryGetValue(deposit, out var shows)) return shows;
        var shows_world = _terrain.GetBlock(deposit.X, _terrain.ColumnAt(deposit.X, deposit.Z).Surface,
                                            deposit.Z) == deposit.Kind.Sign;
        lock (_shows)
            _shows[deposit] = shows_world;
        return shows_world;
    }

    /// <summary>Whether there is clay within <paramref name="reach"/>, and the nearest of it.</summary>
    private bool ClayWithin(int x, int z, int reach, out (int X, int Z) nearest)
    {
        nearest = default;
        // Starts one past reach², so a column at exactly the reach still counts, and the tile loop
        // stops at tiles no nearer than that.
        var best = (long)reach * reach + 1;
        var tiles = new List<(long Closest, int X, int Z)>();
        // A tile's columns are no closer than its nearest edge to `x, z`.
        var minX = VoxelMath.FloorDiv(x - reach, ClayTile);
        var maxX = VoxelMath.FloorDiv(x + reach, ClayTile);
        var minZ = VoxelMath.FloorDiv(z - reach, ClayTile);
        var maxZ = VoxelMath.FloorDiv(z + reach, ClayTile);
        for (var tzIterator = minZ; tzIterator <= maxZ; tzIterator++)
            for (var txIterator = minX; txIterator <= maxX; txIterator++)
            {
                var tileWest = txIterator * ClayTile;
                var tileSouth = tzIterator * ClayTile;
                // The gap is how far x is from the tile's nearest column along X, 0 inside it;
                // with x = 300, tile 2 (256–383) gives 0 and tile 3 (384–511) gives 84.
                var gapX = Math.Max(0, Math.Max(tileWest - x, x - (tileWest + ClayTile - 1)));
                var gapZ = Math.Max(0, Math.Max(tileSouth - z, z - (tileSouth + ClayTile - 1)));
                tiles.Add((gapX * (long)gapX + gapZ * (long)gapZ, txIterator, tzIterator));
            }
        tiles.Sort((a, b) => a.Closest != b.Closest ? a.Closest.CompareTo(b.Closest)
                                       : a.X != b.X ? a.X.CompareTo(b.X)
                                       : a.Z.CompareTo(b.Z));
        foreach (var (closest, tx, tz) in tiles)
        {
            // Tiles come in order of their nearest edge, so once one can't beat the best, no later
            // tile can.
            if (closest >= best) break;
            foreach (var column in ClayIn(tx, tz))
            {
                var distance = Distance2(column.X, column.Z, x, z);
                if (distance < best)
                {
                    best = distance;
                    nearest = column;
                }
            }
        }
        return best <= (long)reach * reach;
    }

    private List<(int X, int Z)> ClayIn(int tileX, int tileZ)
    {
        // tileX fills the high 32 bits; tileZ goes through uint, so a negative tileZ sets no high
        // bits.
        var key = (long)tileX << 32 ^ (uint)tileZ;
        lock (_clay)
            if (_clay.TryGetValue(key, out var cached)) return cached;
        var found = new List<(int X, int Z)>();
        // Samples at 8, 24, …, 120 from the tile's corner: 8 by 8, so 64 columns per tile.
        for (var z = tileZ * ClayTile + ClayStep / 2; z < tileZ * ClayTile + ClayTile; z += ClayStep)
            for (var x = tileX * ClayTile + ClayStep / 2; x < tileX * ClayTile + ClayTile; x += ClayStep)
            {
                // A column more than 20 below sea level is not counted as clay.
                if (_terrain.RoughSurface(x, z) < _seaLevel - 20) continue;
                var biome = _terrain.ColumnAt(x, z).Biome;
                if (biome == Biome.Floodplain || biome == Biome.Wetland || biome == Biome.Lake)
                    found.Add((x, z));
            }
        lock (_clay)
            _clay[key] = found;
        return found;
    }

    /// <summary>Whether the spot itself is dry, flat, open dirt in a meadow or a forest, a little above the sea.</summary>
    private bool Suits(int x, int z)
    {
        var column = _terrain.ColumnAt(x, z);
        var surface = column.Surface - _seaLevel;
        // Above the water, 2 to 40 above the sea, a slope of at most 1 and no peat.
        if (column.IsUnderWater || surface < 2 || surface > 40 || column.Slope > 1 || column.PeatDepth > 0)
            return false;
        var biome = column.Biome;
        if (biome != Biome.Meadow && biome != Biome.MixedForest && biome != Biome.DeciduousForest
            && biome != Biome.ConiferousForest)
            return false;
        if (_terrain.GetBlock(x, column.Surface, z) != BlockId.Dirt) return false;
        // The ten blocks above the dirt must all be air.
        for (var y = column.Surface + 1; y <= column.Surface + 10; y++)
            if (_terrain.GetBlock(x, y, z) != BlockId.Air) return false;
        return true;
    }

    /// <summary>
    /// The differences are widened to long before they are multiplied, so the squares can't
    /// overflow an int.
    /// </summary>
    private static long Distance2(int ax, int az, int bx, int bz)
        => (long)(ax - bx) * (ax - bx) + (long)(az - bz) * (az - bz);
}
