using System;
using System.Collections.Generic;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World;

/// <summary>Deterministic terrain.</summary>
public sealed class TerrainGenerator
{
    /// <summary>
    /// The column cache is cleared whole once it holds this many entries, rather than dropping
    /// entries one at a time.
    /// </summary>
    private const int CacheLimit = 16384;

    /// <summary>How high above the sea a beach reaches.</summary>
    public const int BeachHeight = 3;

    /// <summary>Further than this from land is open sea floor.</summary>
    private const double CoastReach = 0.06;

    /// <summary>What running water adds to the ground it wets.</summary>
    private const double RiverHumidity = 0.15;

    /// <summary>Humidity above which flooded ground is marsh rather than floodplain.</summary>
    private const double WetlandHumidity = 0.72;

    /// <summary>How deep flood sediment settles over a plain or a shore.</summary>
    private const int FloodClayDepth = 3;

    /// <summary>Peat below a marsh's surface.</summary>
    private const int WetlandPeatDepth = 3;

    /// <summary>Peat under a floodplain where it has any.</summary>
    private const int FloodPeatDepth = 2;

    /// <summary>Noise value above which a floodplain lies over peat.</summary>
    private const double BogShare = 0.5;

    /// <summary>Scale of the noise that places floodplain peat.</summary>
    private const double BogScale = 0.025;

    /// <summary>The temperature of a flat world.</summary>
    private const double FlatTemperature = 10.0;

    /// <summary>Height above which mountain tops are softened.</summary>
    private const double SoftTopFrom = 170.0;

    /// <summary>The state of a river bed sealed under its water.</summary>
    private const byte SealedBedState = 64;

    private readonly TerrainSettings _settings;
    private readonly HeightRange _heights;
    private readonly Landscape _landscape;
    private readonly Climate _climate;
    private readonly PerlinNoise _bogs;
    private readonly TreeGenerator _trees;
    private readonly DepositGenerator _deposits;
    private readonly CaveGenerator _caves;
    private readonly SpawnFinder _spawns;
    private readonly ColumnRiverNetwork _rivers;
    private readonly Geology _geology;
    /// <summary>
    /// Set only together with _rivers, so it is null in flat and sealess worlds.
    /// </summary>
    private Func<int, int, int> _rawColumn;
    private readonly Dictionary<long, SpawnSite> _spawnSites = new();
    private readonly Dictionary<long, TerrainColumn> _columns = new();
    /// <summary>
    /// Whole chunks of carved river columns, keyed the same way as the column cache.
    /// </summary>
    private readonly Dictionary<long, RiverColumn[]> _carved = new();
    /// <summary>
    /// Counts single-column asks about chunks that are not carved yet; see WholeChunkAfter.
    /// </summary>
    private readonly Dictionary<long, int> _carvedMisses = new();
    private const int CarvedLimit = 2048;

    /// <summary>
    /// Every deposit whose centre lies within <paramref name="reach"/> blocks,
    /// restricted to one <paramref name="shape"/> when given.
    /// </summary>
    public IReadOnlyList<Deposit> DepositsNear(
        int blockX, int blockZ, int reach, DepositShape? shape = null)
    {
        return _deposits.Near(blockX, blockZ, reach, shape);
    }

    /// <summary>A player's spawn at a point: dry and solid, found once and kept.</summary>
    public SpawnSite SpawnNear(int blockX, int blockZ)
    {
        // X goes in the high 32 bits and Z, cast to uint, in the low 32, so a negative Z cannot
        // sign-extend over X: (1, -1) packs to 0x00000001_FFFFFFFF.
        var key = ((long)blockX << 32) ^ (uint)blockZ;
        lock (_spawnSites)
        {
            if (_spawnSites.TryGetValue(key, out var known)) return known;
        }

        // The search runs outside the lock so it does not hold up other lookups. Two callers may
        // both search the same point, and the later result is the one kept.
        var site = _spawns.Find(blockX, blockZ);
        lock (_spawnSites)
        {
            _spawnSites[key] = site;
        }

        return site;
    }

    /// <summary>
    /// The generator for a world's settings, shared so its caches are reused;
    /// up to <see cref="SharedLimit"/> generators are kept.
    /// </summary>
    public static TerrainGenerator Shared(TerrainSettings settings)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));
        lock (SharedGenerators)
        {
            // A linear search by value, so a caller's own settings object matches a generator
            // built from an equal copy.
            foreach (var generator in SharedGenerators)
                if (Same(generator._settings, settings)) return generator;

            var fresh = new TerrainGenerator(settings);
            // When full, the oldest generator (the first added) is dropped.
            if (SharedGenerators.Count >= 8) SharedGenerators.RemoveAt(0);
            SharedGenerators.Add(fresh);
            return fresh;
        }
    }

    /// <summary>The game opened or loaded something else; let its generator go.</summary>
    public static void ReleaseShared(TerrainSettings settings)
    {
        // Null is ignored here, where Shared throws.
        if (settings is null) return;
        lock (SharedGenerators)
            SharedGenerators.RemoveAll(generator => Same(generator._settings, settings));
    }

    /// <summary>
    /// Two settings count as one world when all of these fields match.
    /// </summary>
    private static bool Same(TerrainSettings a, TerrainSettings b) =>
        a.Seed == b.Seed && a.MinY == b.MinY && a.MaxY == b.MaxY &&
        a.SeaLevel == b.SeaLevel && a.TreeDensity == b.TreeDensity &&
        a.OreDensity == b.OreDensity && a.FlatSurface == b.FlatSurface;

    private const int SharedLimit = 8;

    private static readonly List<TerrainGenerator> SharedGenerators = new();

    /// <summary>
    /// A water level and a full-water top of int.MinValue mark a column with no water.
    /// </summary>
    private static readonly RiverColumn Untouched = new() { Water = int.MinValue, FullTo = int.MinValue };

    public TerrainGenerator(TerrainSettings settings)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));

        // The generator keeps a copy, so later changes to the caller's object neither alter its
        // output nor its match in Shared.
        _settings = settings.Clone();
        _heights = _settings.Heights;
        _landscape = new Landscape(_settings.Seed);
        _climate = new Climate(_landscape, _settings.Seed);
        _bogs = new PerlinNoise(Landscape.Salted(_settings.Seed, 81));
        _trees = new TreeGenerator(this, _settings);
        // A flat world has no geology, so rock falls back to plain stone. Without a sea, geology
        // is given level 0.
        _geology = _settings.IsFlat ? null : new Geology(_landscape, _settings.Seed, _settings.HasSea ? _settings.SeaLevel : 0);
        _deposits = new DepositGenerator(this, _settings, _geology);
        _caves = new CaveGenerator(this, _geology, _settings);
        _spawns = new SpawnFinder(this, _deposits, _settings.HasSea ? _settings.SeaLevel : 0);
        // Rivers exist only in a shaped world with a sea. Everywhere else _rivers is null and
        // surfaces come straight from the height noise.
        if (!_settings.IsFlat && _settings.HasSea)
        {
            _rivers = new ColumnRiverNetwork(
                _settings.Seed,
                _settings.SeaLevel,
                RawHeight,
                ClampHeight);
            // Single-column carving reads land through the same clamped height as CarveChunk's
            // grid.
            _rawColumn = (x, z) => ClampHeight(RawHeight(x, z));
        }
    }

    /// <summary>The world's levels.</summary>
    public HeightRange Heights => _heights;

    /// <summary>The sea's level, or <see cref="int.MinValue"/> with no sea.</summary>
    public int SeaLevel => _settings.HasSea ? _settings.SeaLevel : int.MinValue;

    /// <summary>The topmost solid block of the column.</summary>
    public int GetSurfaceHeight(int blockX, int blockZ)
    {
        // The flat surface is kept above the bedrock row and two below the top: MinY 0, MaxY 64
        // and FlatSurface 100 give 62.
        if (_settings.IsFlat) return Math.Clamp(_settings.FlatSurface, _heights.MinY + 1, _heights.MaxY - 2);
        if (_rivers is null) return ClampHeight(RawHeight(blockX, blockZ));
        return CarvedAt(blockX, blockZ).Surface;
    }

    /// <summary>The unclipped land height.</summary>
    private double RawHeight(double x, double z) => SoftTop(_landscape.Height(x, z));

    /// <summary>
    /// Land height with no rivers and nothing under it, for asking around a cell
    /// that is carving one: rivers are read back from this, and assembling that
    /// column calls this again.
    /// </summary>
    internal int RoughSurface(int blockX, int blockZ)
        => _settings.IsFlat ? _settings.FlatSurface : ClampHeight(RawHeight(blockX, blockZ));

    /// <summary>The column's temperature, before it is carved.</summary>
    public double LandTemperatureAt(int blockX, int blockZ)
        => _settings.IsFlat ? FlatTemperature : _climate.Temperature(blockX, blockZ, RoughSurface(blockX, blockZ));

    /// <summary>The water a column sits in, already carved.</summary>
    private RiverColumn CarvedAt(int blockX, int blockZ)
    {
        // Floor division sends negative blocks to negative chunks, so block -1 lies in chunk -1
        // rather than chunk 0.
        var chunkX = VoxelMath.FloorDiv(blockX, ChunkData.Size);
        var chunkZ = VoxelMath.FloorDiv(blockZ, ChunkData.Size);
        var key = ((long)chunkX << 32) ^ (uint)chunkZ;
        RiverColumn[]? cached;
        var wholeChunk = false;
        lock (_carved)
        {
            if (!_carved.TryGetValue(key, out cached))
            {
                _carvedMisses.TryGetValue(key, out var misses);
                // The miss map is cleared whole when full, which restarts every chunk's count.
                if (_carvedMisses.Count >= CarvedLimit) _carvedMisses.Clear();
                _carvedMisses[key] = misses + 1;
                // The twelfth ask about an uncarved chunk carves it whole.
                wholeChunk = misses + 1 >= WholeChunkAfter;
            }
        }
        // A chunk asked about often is being walked: carve it whole then,
        // and let every column after be looked up.
        if (cached is null && !wholeChunk)
            return _rivers!.CarveColumn(blockX, blockZ, _rawColumn!);
        cached ??= CarveChunk(chunkX, chunkZ);
        // Columns are stored row by row along X: local (x, z) sits at x + z * Size.
        return cached[blockX - chunkX * ChunkData.Size + (blockZ - chunkZ * ChunkData.Size) * ChunkData.Size];
    }

    /// <summary>How many single-column asks about one chunk before it is carved whole.</summary>
    private const int WholeChunkAfter = 12;

    /// <summary>One chunk's rivers, carved whole and remembered.</summary>
    private RiverColumn[] CarveChunk(int chunkX, int chunkZ)
    {
        // Carving runs outside the lock, so two threads can carve the same chunk; the later store
        // replaces the earlier one.
        var key = ((long)chunkX << 32) ^ (uint)chunkZ;
        lock (_carved)
        {
            if (_carved.TryGetValue(key, out var known)) return known;
        }
        var originX = chunkX * ChunkData.Size;
        var originZ = chunkZ * ChunkData.Size;
        // A water surface and its banks fall to the river's own neighbours, which
        // lie outside the chunk; read land two cells each side of it.
        const int range = ChunkData.Size + 4;
        // raw[dx + dz * range] is land at (originX + dx - 2, originZ + dz - 2), so raw[0] lies two
        // blocks before the origin on both axes.
        var raw = new int[range * range];
        for (var dz = 0; dz < range; dz++)
            for (var dx = 0; dx < range; dx++)
                raw[dx + dz * range] = ClampHeight(RawHeight(originX + dx - 2, originZ + dz - 2));
        var carved = new RiverColumn[ChunkData.Size * ChunkData.Size];
        _rivers!.Carve(originX, originZ, ChunkData.Size, raw, carved);
        lock (_carved)
        {
            // Cleared whole when full, like the column cache.
            if (_carved.Count >= CarvedLimit) _carved.Clear();
            _carved[key] = carved;
        }
        return carved;
    }

    /// <summary>A column's water, when it carries any.</summary>
    private RiverColumn RiverAt(int blockX, int blockZ)
        => _rivers is null ? Untouched : CarvedAt(blockX, blockZ);

    /// <summary>The column's water, for callers that build columns by hand.</summary>
    public RiverColumn RiverColumnAt(int blockX, int blockZ) => RiverAt(blockX, blockZ);

    /// <summary>Whether this generator uses the column-first river model.</summary>
    public bool HasColumnRivers => _rivers is not null;

    /// <summary>The column-first river model, when this version carries one.</summary>
    internal ColumnRiverNetwork? ColumnRivers => _rivers;

    /// <summary>
    /// Softens the tops of the mountains: below the line the land is what noise
    /// said; above it the height approaches the room left under the world's top
    /// without ever reaching it.
    /// </summary>
    private double SoftTop(double height)
    {
        // Lowered in a short world so the tops still have room to rise.
        var line = Math.Min(SoftTopFrom, _heights.MaxY - 40);
        var headroom = _heights.MaxY - 9 - line;
        if (height <= line || headroom <= 0) return height;
        var over = height - line;
        return line + over * headroom / (over + headroom);
    }

    /// <summary>
    /// Keeps the bedrock row below and eight levels above. Math.Round rounds halves to even: 12.5
    /// becomes 12 and 13.5 becomes 14.
    /// </summary>
    private int ClampHeight(double height) =>
        Math.Clamp((int)Math.Round(height), _heights.MinY + 1, _heights.MaxY - 8);

    /// <summary>The whole column, cached.</summary>
    public TerrainColumn ColumnAt(int blockX, int blockZ)
    {
        var key = ((long)blockX << 32) ^ (uint)blockZ;
        lock (_columns)
        {
            if (_columns.TryGetValue(key, out var cached)) return cached;
        }

        // Built with GetSurfaceHeight, so every neighbour probe in MakeSurface is carved on its
        // own. Fill instead builds from a precomputed grid.
        var column = MakeColumn(blockX, blockZ, GetSurfaceHeight, RiverAt(blockX, blockZ));
        lock (_columns)
        {
            // Built outside the lock; a racing builder's column may replace this one.
            if (_columns.Count >= CacheLimit) _columns.Clear();
            _columns[key] = column;
        }

        return column;
    }

    /// <summary>The biome of a column.</summary>
    public Biome BiomeAt(int blockX, int blockZ) => ColumnAt(blockX, blockZ).Biome;

    /// <summary>
    /// Every fact about a column, decided once: the material and depth of its soil,
    /// peat, subsoil and snow; its temperature and surroundings; and its water.
    /// A column knows nothing about any particular block, so the whole surface of
    /// a chunk is built from one.
    /// </summary>
    private TerrainColumn MakeColumn(int x, int z, Func<int, int, int> height, RiverColumn river)
    {
        var column = MakeSurface(x, z, height, river);
        // The basement is attached after the surface is decided.
        return _geology is null ? column : column.WithBasement(_geology.BasementTop(x, z));
    }

    /// <summary>A column's surface, before it knows what stone lies under it.</summary>
    private TerrainColumn MakeSurface(int x, int z, Func<int, int, int> height, RiverColumn river)
    {
        var surface = height(x, z);
        var sea = _settings.HasSea ? _settings.SeaLevel : int.MinValue;
        if (_settings.IsFlat)
        {
            return new TerrainColumn(
                surface, 4, BlockId.Dirt, 0, false, Biome.Meadow, 0, FlatTemperature, sea, 0, BlockId.Air);
        }

        // How uneven the ground around the column is, one and two blocks out.
        var slope = 0;
        var spread = 0;
        for (var probe = 0; probe < 4; probe++)
        {
            var dx = probe switch { 0 => 1, 1 => -1, _ => 0 };
            var dz = probe switch { 2 => 1, 3 => -1, _ => 0 };
            var beside = height(x + dx, z + dz);
            slope = Math.Max(slope, Math.Abs(beside - surface));
            spread = Math.Max(spread, Math.Max(beside, height(x + 2 * dx, z + 2 * dz)) - surface);
        }

        var temperature = _climate.Temperature(x, z, surface);

        // The sea keeps the low ground whatever a river or lake planned there.
        var carriesWater = river.Feature is WaterFeature.River or WaterFeature.Lake;
        // A river's sea column gives way to the river only where the planned water stands above
        // the sea.
        var seaColumn = river.Sea && surface < sea
            && (river.Water == int.MinValue || !(river.Water > sea));

        if (carriesWater && !seaColumn)
        {
            if (river.Feature == WaterFeature.Lake)
            {
                return new TerrainColumn(
                    surface, 2, BlockId.Clay, 0, false,
                    Biome.Lake, slope, temperature, river.Water, 0, BlockId.Air,
                    int.MinValue, 0, river.FullTo, TopUnitsOf(river));
            }

            // A wide river lays sand, a narrow one gravel.
            return new TerrainColumn(
                surface, 2, river.HalfWidth >= 3f ? BlockId.Sand : BlockId.Gravel, 0, false,
                Biome.River, slope, temperature, river.Water, 0, BlockId.Air,
                int.MinValue, 0, river.FullTo, TopUnitsOf(river));
        }

        // A stone lip laid across a bed runs water over the top of it: stone rather
        // than sand or gravel.
        if (river.Feature == WaterFeature.Sill && !seaColumn)
        {
            // The water level is never below the sea; the full-water top is the river's own only
            // where its water stands above the sea.
            return new TerrainColumn(
                surface, 0, BlockId.Stone, 0, false, Biome.River, slope, temperature,
                river.Water == int.MinValue ? sea : Math.Max(river.Water, sea), 0, BlockId.Air,
                int.MinValue, 0, river.Water > sea ? river.FullTo : sea, TopUnitsOf(river));
        }

        if (_settings.HasSea && surface < _settings.SeaLevel)
        {
            // Near the shore the bed is sand and gravel from what the shore washes
            // down; out past the beaches' reach it is bare clay.
            var nearShore = surface >= _settings.SeaLevel - 30;
            // Beds down to 30 below sea level get sand three deep, or gravel from slope 3 up.
            // Deeper beds are clay two deep.
            return new TerrainColumn(
                surface, nearShore ? 3 : 2, nearShore ? (slope >= 3 ? BlockId.Gravel : BlockId.Sand) : BlockId.Clay, 0, false,
                Biome.Ocean, slope, temperature, sea, 0, BlockId.Air);
        }

        var continental = _landscape.Continentalness(x, z);
        // With sea level 0, beach or cliff reaches surfaces up to 3, and only near the coast by
        // continentalness.
        if (_settings.HasSea && surface <= _settings.SeaLevel + BeachHeight && continental < CoastReach)
        {
            // A steep bank of sand would slump into the water, so where the ground
            // rises out of it too quickly there is stone rather than a sheer beach.
            if (slope > 2)
            {
                return new TerrainColumn(
                    surface, 0, BlockId.Stone, 0, false, Biome.Cliff, slope, temperature, sea, 0, BlockId.Air);
            }
            return new TerrainColumn(
                surface, 4, BlockId.Sand, 0, false, Biome.Beach, slope, temperature, sea, 0, BlockId.Air);
        }

        var humidity = _climate.Humidity(x, z, continental);

        // Water and running soil wet the ground they reach.
        if (river.Feature != WaterFeature.None || river.Plain || river.Shore)
            humidity = Math.Min(1.0, humidity + RiverHumidity);

        // The biome is chosen before the plain, snow and raised-column rules below, which may
        // override it.
        var biome = BiomeTable.Nearest(BiomeTable.Predict(temperature, humidity));

        var soil = BlockId.Dirt;

        bool rocky = slope <= 1 && !(spread < 6);    // level here but broken around is rock run to the top
        if (river.Plain || river.Shore)
        {
            // Level silted ground in a warm climate is marsh on a shore or where it
            // is damp, and floodplain elsewhere.
            if (slope <= 1 && temperature >= 6.0)
            {
                // A shore is always marsh. A plain is marsh only from humidity 0.72, after the
                // river's 0.15 is added.
                var marsh = river.Shore || humidity >= WetlandHumidity;
                // Marsh lies over three levels of peat. Floodplain has two where the bog noise
                // exceeds 0.5 and none elsewhere.
                var peat = marsh
                    ? WetlandPeatDepth
                    : Landscape.Unsigned(_bogs, x * BogScale + 3.7, z * BogScale + 9.1) > BogShare ? FloodPeatDepth : 0;
                return new TerrainColumn(
                    surface, marsh ? 1 : 2, BlockId.Dirt, 0, false,
                    marsh ? Biome.Wetland : Biome.Floodplain,
                    slope, temperature, sea, FloodClayDepth, BlockId.Clay,
                    int.MinValue, peat, int.MaxValue, 2);
            }
        }

        int snowCap;

        if (biome is Biome.Snow or Biome.AlpineMeadow)
        {
            // Only level, unbroken alpine meadow keeps a one-deep cap. Slopes up to 2 get gravel,
            // and steeper alpine ground turns to bare rock.
            if (slope <= 1 && !rocky && biome == Biome.AlpineMeadow)
            {
                snowCap = 1;
            }
            else if (slope <= 2)
            {
                snowCap = 2;
                soil = BlockId.Gravel;
            }
            else
            {
                snowCap = 0;
                if (biome == Biome.AlpineMeadow)
                    biome = Biome.Rock;
            }
        }
        else if (rocky)
        {
            snowCap = 2;
            soil = BlockId.Gravel;
        }
        else
        {
            // Steeper ground keeps less: from slope 3 none, at slope 2 one, otherwise four below
            // height 60 and two from 60 up.
            snowCap = slope >= 3 ? 0 : slope == 2 ? 1 : surface < 60 ? 4 : 2;
        }

        // A raised column keeps a soil cap; bare rock there reads as alpine meadow.
        if (river.Raised && biome != Biome.Snow)
        {
            soil = BlockId.Dirt;
            snowCap = Math.Max(snowCap, 3);
            if (biome == Biome.Rock)
                biome = Biome.AlpineMeadow;
        }

        // Snow lies as a layer on gentle slopes; in deep cold it drifts instead.
        bool snowLayer = false;
        int snowDrift = 0;
        if (biome == Biome.Snow)
        {
            snowLayer = slope <= 4;
            // Below -7 degrees on slopes up to 3, a two-deep drift replaces the thin layer.
            if (temperature < -7.0 && slope <= 3)
            {
                snowDrift = 2;
                snowLayer = false;
            }
        }

        return new TerrainColumn(
            surface, snowCap, soil, snowDrift, snowLayer, biome, slope, temperature, sea, 0, BlockId.Air);
    }

    /// <summary>One world block, or air outside the column's layers.</summary>
    public BlockId GetBlock(int blockX, int y, int blockZ)
    {
        // Outside the world's heights every block is air.
        if (!_heights.Contains(y)) return BlockId.Air;

        var column = ColumnAt(blockX, blockZ);
        if (y <= column.Surface)
        {
            // A river spring at the surface takes precedence over ore and caves.
            if (y == column.Surface && RiverSpringState(blockX, blockZ, column) >= 0)
                return BlockId.Spring;
            // Layers first, then deposits, then caves, so caves cut through ore.
            return _caves.Apply(blockX, y, blockZ, column,
                _deposits.Apply(blockX, y, blockZ, column, GetBlockInColumn(y, column)));
        }

        var tree = _trees.GetBlock(blockX, y, blockZ);
        // Only the cell right above the surface can carry the snow layer.
        var opens = y == column.Surface + 1 && column.SnowLayer && OpensToCave(blockX, blockZ, column);
        return AboveSurface(y, column, tree, opens);
    }

    /// <summary>
    /// Whether the block at a point lies in a cave system that floods its lowest
    /// pockets.
    /// </summary>
    internal bool IsFloodedSystem(int blockX, int y, int blockZ)
    {
        if (!_heights.Contains(y)) return false;
        var column = ColumnAt(blockX, blockZ);
        // The surface spring cell belongs to no cave system.
        if (y > column.Surface
            || (y == column.Surface && RiverSpringState(blockX, blockZ, column) >= 0))
            return false;
        return _caves.IsFloodedSystem(blockX, y, blockZ, column,
            _deposits.Apply(blockX, y, blockZ, column, GetBlockInColumn(y, column)));
    }

    /// <summary>
    /// What stands just above a column's standing place — the shared tail of
    /// <see cref="GetBlock(int, int, int)"/> and <see cref="Fill"/>.
    /// <paramref name="surfaceOpened"/> says the column's own first cell is already
    /// a cave mouth, which keeps its snow layer from sealing it.
    /// </summary>
    private static BlockId AboveSurface(int y, TerrainColumn column, BlockId tree, bool surfaceOpened)
    {
        // Order matters: a tree block beats water, and water beats the snow layer, so snow never
        // lies on a flooded column.
        if (tree != BlockId.Air) return tree;
        if (y <= column.WaterLevel) return BlockId.Water;
        if (y == column.Surface + 1 && column.SnowLayer && !surfaceOpened) return BlockId.SnowLayer;
        return BlockId.Air;
    }

    /// <summary>
    /// One world block's state: a sealed river bed, a spring's strength or a
    /// water level; zero for every other block.
    /// </summary>
    public byte GetState(int blockX, int y, int blockZ)
    {
        var block = GetBlock(blockX, y, blockZ);
        // A sealed bed keeps its block and takes this state instead of zero.
        if (IsSealedBed(block, y, ColumnAt(blockX, blockZ))) return SealedBedState;
        if (block == BlockId.Spring)
        {
            var column = ColumnAt(blockX, blockZ);
            var state = RiverSpringState(blockX, blockZ, column);
            // A spring that is not the river's comes from the caves.
            if (state < 0) return BlockShapes.SpringState(_caves.SpringStrengthAt(blockX, y, blockZ));
            return (byte)state;
        }
        if (block != BlockId.Water) return 0;
        var standing = ColumnAt(blockX, blockZ);
        // Water at or below the surface is cave water and always full.
        return y <= standing.Surface ? BlockShapes.FullWater : WaterStateAt(y, standing);
    }

    /// <summary>Whether a block is the sand or gravel bed of a river under water.</summary>
    private static bool IsSealedBed(BlockId block, int y, TerrainColumn column)
    {
        if (block is not (BlockId.Gravel or BlockId.Sand)) return false;
        // Only the surface block of a river column is sealed, never one deeper.
        if (y != column.Surface || column.Biome != Biome.River) return false;
        return column.IsUnderWater;
    }

    /// <summary>
    /// The state of a river's spring at this column's surface; negative where the
    /// column holds none.
    /// </summary>
    private int RiverSpringState(int x, int z, TerrainColumn column)
    {
        if (_rivers is not null && HoldsRiverSpring(column))
        {
            return SpringStateOf(_rivers.SpringFlowAt(x, z));
        }
        return -1;
    }

    /// <summary>Whether a column can hold a river's spring.</summary>
    private static bool HoldsRiverSpring(TerrainColumn column)
        => column.IsUnderWater && column.Biome is Biome.River or Biome.Lake;

    /// <summary>The spring state a river's flow calls for; negative where there is no flow.</summary>
    private static int SpringStateOf(long flow)
    {
        if (flow <= 0L) return -1;
        // Flow is counted in thousands and truncated, so 2500 gives 2; any positive flow gives a
        // spring, even under 1000.
        return BlockShapes.FineSpringState((int)(flow / 1000L));
    }

    /// <summary>
    /// How full the column's standing water is at a height above its surface:
    /// above <see cref="TerrainColumn.FullWaterTop"/> it takes the column's top
    /// level; below it, it is sea water where the sea holds it and full water
    /// elsewhere.
    /// </summary>
    private byte WaterStateAt(int y, TerrainColumn column)
    {
        if (y > column.FullWaterTop) return BlockShapes.WaterState(column.TopUnits);
        if (!_settings.HasSea) return BlockShapes.FullWater;
        // With column rivers, only ocean-biome columns hold sea water. Without them, any water at
        // or below sea level is sea.
        if (!(_rivers is not null ? column.Biome == Biome.Ocean : y <= _settings.SeaLevel))
            return BlockShapes.FullWater;
        return BlockShapes.FullSea;
    }

    private static int TopUnitsOf(RiverColumn river) => river.TopUnits;

    /// <summary>
    /// Whether any column within <paramref name="reach"/> of a point holds water
    /// or a sill.
    /// </summary>
    internal bool CrownWouldReachWater(int blockX, int blockZ, int reach)
    {
        // Without column rivers the answer is always false, even beside the sea.
        if (_rivers is null) return false;
        // Scans (2·reach + 1)² columns, 25 for reach 2. Each ask counts toward carving its chunk
        // whole.
        for (var dz = -reach; dz <= reach; dz++)
            for (var dx = -reach; dx <= reach; dx++)
            {
                var near = CarvedAt(blockX + dx, blockZ + dz);
                if (near.Water != int.MinValue || near.Feature == WaterFeature.Sill)
                    return true;
            }
        return false;
    }

    /// <summary>One world block.</summary>
    public BlockId GetBlock(BlockPos block) => GetBlock(block.X, block.Y, block.Z);

    /// <summary>
    /// The nearest dry column: the column itself when it is dry or there is no
    /// sea, else the first found on widening squares around it.
    /// </summary>
    public (int X, int Z) DryColumnNear(int blockX, int blockZ)
    {
        // IsDry compares with SeaLevel directly, which is only meaningful with a sea; that is why
        // the sea test comes first.
        if (!_settings.HasSea || IsDry(blockX, blockZ)) return (blockX, blockZ);

        // A wavefront away from where it stands, until dry ground appears.
        for (var radius = 4; radius <= 1024; radius += 4)
            for (var step = -radius; step < radius; step += 4)
            {
                // Probes rings on a 4-block grid, radius 4 to 1024. Each side starts at its own
                // corner, so every grid point of a ring is tried once; radius 4 tries 8 points.
                // Dry ground that falls between grid points is not found.
                if (IsDry(blockX + step, blockZ - radius)) return (blockX + step, blockZ - radius);
                if (IsDry(blockX + radius, blockZ + step)) return (blockX + radius, blockZ + step);
                if (IsDry(blockX - step, blockZ + radius)) return (blockX - step, blockZ + radius);
                if (IsDry(blockX - radius, blockZ - step)) return (blockX - radius, blockZ - step);
            }
        // If nothing is dry within 1024 blocks, the starting point is returned.
        return (blockX, blockZ);
    }

    /// <summary>
    /// The course of the column rivers from a point, or nothing in a world
    /// without them.
    /// </summary>
    public IReadOnlyList<(double X, double Z, int Water, bool Feature, bool Raised)> RiverCourseFrom(
        int blockX, int blockZ, int maxNodes = 1000, bool throughLakes = false)
        => _rivers?.CourseFrom(blockX, blockZ, maxNodes, throughLakes)
           ?? new List<(double, double, int, bool, bool)>();

    /// <summary>Whether a node in the column rivers stands under this column.</summary>
    public bool IsRiverNodeAt(int blockX, int blockZ) => _rivers?.IsRiverAt(blockX, blockZ) ?? false;

    /// <summary>
    /// Whether the column stands out of the sea <i>and</i> holds no water.
    /// </summary>
    private bool IsDry(int blockX, int blockZ)
        => GetSurfaceHeight(blockX, blockZ) > _settings.SeaLevel && RiverAt(blockX, blockZ).Water == int.MinValue;

    /// <summary>
    /// Whether the block at <paramref name="block"/> is one of a standing tree's
    /// blocks, and which tree's.
    /// </summary>
    public bool TryGetTree(BlockPos block, out TreeShape tree)
    {
        tree = default;
        // The floor and top rows are never tree blocks.
        if (block.Y <= _heights.MinY || block.Y >= _heights.MaxY) return false;
        return _trees.TryGetTree(block.X, block.Y, block.Z, out tree);
    }

    /// <summary>Every cave system that reaches within <paramref name="reach"/> of a point.</summary>
    public IReadOnlyList<CaveSystem> CavesNear(int blockX, int blockZ, int reach) =>
        _caves.Near(blockX, blockZ, reach);

    /// <summary>
    /// The rock a point lies in: the geology's strata when the world has geology,
    /// plain stone for a world with none.
    /// </summary>
    public BlockId RockAt(int blockX, int y, int blockZ)
        => _geology is null ? BlockId.Stone : _geology.RockAt(y, ColumnAt(blockX, blockZ).BasementTop);

    /// <summary>
    /// Whether a column's standing cell is a cave mouth in its own right — so
    /// its snow layer does not seal it.
    /// </summary>
    internal bool OpensToCave(int blockX, int blockZ, TerrainColumn column)
    {
        if (!_caves.HasCaves) return false;
        var standing = column.Surface;
        // Runs the same deposit-then-cave steps as GetBlock for the surface cell; a cave that
        // leaves air or water there opens it.
        var deposited = _deposits.Apply(
            blockX, standing, blockZ, column, GetBlockInColumn(standing, column));
        var carved = _caves.Apply(blockX, standing, blockZ, column, deposited);
        return carved == BlockId.Air || carved == BlockId.Water;
    }

    /// <summary>Fills a chunk's sections.</summary>
    public void Fill(ChunkData chunk)
    {
        if (chunk is null) throw new ArgumentNullException(nameof(chunk));
        // Sections are laid out by height, so a chunk spanning other heights would misplace every
        // block.
        if (chunk.Heights != _heights)
        {
            throw new ArgumentException(
                $"The chunk spans {chunk.Heights}, the world {_heights}.", nameof(chunk));
        }

        var origin = VoxelMath.ChunkOrigin(chunk.Coordinate);

        // Carve the whole footprint first, so the overlap is read once rather than
        // each column asking its neighbours on its own.
        if (_rivers is not null) CarveChunk(chunk.Coordinate.X, chunk.Coordinate.Z);

        // A two-block margin on each side, since MakeSurface probes two columns out; index 0 is
        // (origin.X - 2, origin.Z - 2).
        var surfaces = new int[(ChunkData.Size + 4) * (ChunkData.Size + 4)];
        for (var dz = 0; dz < ChunkData.Size + 4; dz++)
            for (var dx = 0; dx < ChunkData.Size + 4; dx++)
                surfaces[dx + dz * 20] = GetSurfaceHeight(origin.X + dx - 2, origin.Z + dz - 2);
        var columns = new TerrainColumn[ChunkData.Size * ChunkData.Size];
        var minStone = int.MaxValue;
        var maxSurface = int.MinValue;
        for (var dz = 0; dz < ChunkData.Size; dz++)
            for (var dx = 0; dx < ChunkData.Size; dx++)
            {
                // The lambda maps world coordinates back into the grid, which is only valid within
                // two blocks of the chunk.
                var column = MakeColumn(
                    origin.X + dx, origin.Z + dz,
                    (x, z) => surfaces[x - origin.X + 2 + (z - origin.Z + 2) * (ChunkData.Size + 4)],
                    RiverAt(origin.X + dx, origin.Z + dz));
                columns[dx + dz * ChunkData.Size] = column;
                // The lowest stone top in the chunk, counting the basement when there is geology.
                minStone = Math.Min(
                    minStone, _geology is null ? column.StoneTop : Math.Min(column.StoneTop, column.BasementTop));
                maxSurface = Math.Max(maxSurface, column.Surface);
            }

        for (var section = 0; section < chunk.SectionCount; section++)
        {
            var bottom = _heights.BottomOf(section);
            var top = bottom + ChunkData.Size - 1;
            // Water and trees above the surface are added after every section is filled.
            if (bottom > maxSurface)
            {
                chunk.FillSection(section, BlockId.Air);
                continue;
            }
            // Only the floor row differs in a section wholly at or below the lowest stone, so it
            // is filled in one call.
            if (top <= minStone)
            {
                chunk.FillSection(section, BlockId.Stone);
                if (bottom == _heights.MinY)
                    for (var dz = 0; dz < ChunkData.Size; dz++)
                        for (var dx = 0; dx < ChunkData.Size; dx++)
                            chunk.SetBlock(dx, bottom, dz, BlockId.Bedrock);
                continue;
            }

            for (var dz = 0; dz < ChunkData.Size; dz++)
                for (var dx = 0; dx < ChunkData.Size; dx++)
                {
                    var column = columns[dx + dz * ChunkData.Size];
                    for (var y = bottom; y <= top; y++)
                        chunk.SetBlock(dx, y, dz, GetBlockInColumn(y, column));
                }
        }

        // Deposits and caves go into the filled rock before anything above it.
        _deposits.Fill(chunk, columns);
        // Caves are carved after deposits, so they cut through ore.
        _caves.Fill(chunk, columns);
        // Springs sit on the surface of the river and lake columns the network
        // feeds; any other river bed under water is sealed.
        List<(int X, int Z, long Flow)>? springs = null;
        if (_rivers is not null)
        {
            springs = new List<(int, int, long)>();
            _rivers.SpringsIn(origin.X, origin.Z, ChunkData.Size, springs);
        }
        for (var dz = 0; dz < ChunkData.Size; dz++)
            for (var dx = 0; dx < ChunkData.Size; dx++)
            {
                var column = columns[dx + dz * ChunkData.Size];
                if (column.Surface < _heights.MinY) continue;
                var subsurface = -1;
                // Springs are matched by a linear search; if two share a column, the last one
                // wins.
                if (springs is { Count: > 0 } && HoldsRiverSpring(column))
                    foreach (var spring in springs)
                        if (spring.X == origin.X + dx && spring.Z == origin.Z + dz)
                            subsurface = SpringStateOf(spring.Flow);
                if (subsurface >= 0)
                    chunk.SetBlock(dx, column.Surface, dz, BlockId.Spring, (byte)subsurface);
                else if (IsSealedBed(chunk.GetBlock(dx, column.Surface, dz), column.Surface, column))
                    chunk.SetBlock(dx, column.Surface, dz, chunk.GetBlock(dx, column.Surface, dz),
                        SealedBedState);
            }

        // Trees go in before water and snow, which fill only what the trees leave.
        _trees.Fill(chunk);

        for (var dz = 0; dz < ChunkData.Size; dz++)
            for (var dx = 0; dx < ChunkData.Size; dx++)
            {
                var column = columns[dx + dz * ChunkData.Size];
                // At least one cell above the surface is visited, for the snow layer, even with no
                // water. The world's top row is never written.
                var lastCell = Math.Min(
                    Math.Max(column.WaterLevel, column.Surface + 1), _heights.MaxY - 1);
                var standing = column.Surface < _heights.MinY
                    ? BlockId.Bedrock
                    : chunk.GetBlock(dx, column.Surface, dz);
                // A surface cell that a cave left as air or water keeps its snow layer off.
                var surfaceOpened = standing is BlockId.Air or BlockId.Water;
                for (var y = column.Surface + 1; y <= lastCell; y++)
                {
                    var was = chunk.GetBlock(dx, y, dz);
                    // Passing the current block as the tree keeps anything already there, such as
                    // a tree; only air cells change.
                    var now = AboveSurface(y, column, was, surfaceOpened);
                    if (now == was) continue;
                    if (now == BlockId.Water)
                    {
                        chunk.SetBlock(dx, y, dz, BlockId.Water, WaterStateAt(y, column));
                    }
                    else
                    {
                        chunk.SetBlock(dx, y, dz, now);
                    }
                }
            }

        // Compacts once, after the last write.
        chunk.Compact();
    }

    /// <summary>
    /// One height's block in a column: bedrock at the world floor, then the
    /// column's layers down to rock. Ores and caves are placed separately.
    /// </summary>
    private BlockId GetBlockInColumn(int y, TerrainColumn column)
    {
        if (y < _heights.MinY || y > column.Surface) return BlockId.Air;
        if (y == _heights.MinY) return BlockId.Bedrock;
        // Snow, soil, peat and subsoil depths all count down from the surface, and snow overrides
        // soil. With surface 70, SnowCap 2 and SoilDepth 3, levels 69–70 are snow and 68 is soil.
        if (y > column.Surface - column.SnowCap) return BlockId.Snow;
        if (y > column.Surface - column.SoilDepth) return column.Soil;
        if (y > column.Surface - column.SoilDepth - column.PeatDepth) return BlockId.Peat;
        if (y > column.Surface - column.SoilDepth - column.PeatDepth - column.SubsoilDepth)
            return column.Subsoil;
        return _geology is null ? BlockId.Stone : _geology.RockAt(y, column.BasementTop);
    }

    /// <summary>The kinds of ore deposit the generator places.</summary>
    public static IReadOnlyList<OreDeposit> Deposits { get; } = Array.AsReadOnly(DepositGenerator.Kinds);
}
