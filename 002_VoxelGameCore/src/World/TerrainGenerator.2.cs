using System;
using System.Collections.Generic;
using VoxelGame.Core.Mathematics;
namespace VoxelGame.Core.World;
/// <summary>
/// Lays blocks down from a height map and a climate map. Everything it decides about a column it decides from the seed and
/// the coordinates alone, so a chunk is the same whoever builds it and however often, and a chunk can be laid without the
/// chunks around it.
/// </summary>
public sealed class TerrainGenerator
{
    /// <summary>How far above the sea a coast column may stand and still be beach or cliff.</summary>
    public const int BeachHeight = 3;

    /// <summary>How many columns the generator keeps before it forgets them all.</summary>
    private const int CacheLimit = 16384;

    /// <summary>How low the continentalness has to be for a low column to count as coast rather than inland.</summary>
    private const double CoastReach = 0.06;

    /// <summary>How much wetter the air is over a column beside a river, a lake or a shore.</summary>
    private const double RiverHumidity = 0.15;

    /// <summary>The humidity a low bank has to reach to be a wetland rather than a flood plain.</summary>
    private const double WetlandHumidity = 0.72;

    /// <summary>The clay under a wetland or a flood plain.</summary>
    private const int FloodClayDepth = 3;

    /// <summary>The peat under the topsoil of a wetland.</summary>
    private const int WetlandPeatDepth = 3;

    /// <summary>The peat under the topsoil of a boggy patch of flood plain.</summary>
    private const int FloodPeatDepth = 2;

    /// <summary>The noise value above which a patch of flood plain is boggy.</summary>
    private const double BogShare = 0.5;

    /// <summary>The frequency, per block, of the noise that places the boggy patches of a flood plain.</summary>
    private const double BogScale = 0.025;

    private readonly TerrainSettings _settings;
    private readonly HeightRange _heights;

    /// <summary>The noise that decides which patches of a flood plain are boggy, salted apart from the other noises of the seed.</summary>
    private readonly PerlinNoise _bogs;

    private readonly Landscape _landscape;

    private readonly Climate _climate;
    private readonly TreeGenerator _trees;
    private readonly DepositGenerator _deposits;
    private readonly CaveGenerator _caves;
    private readonly SpawnFinder _spawns;
    private readonly ColumnRiverNetwork? _rivers;
    private readonly Geology? _geology;
    /// <summary>
    /// Null exactly when _rivers is null, because both are set together in the constructor;
    /// CarvedAt relies on that and does not check it.
    /// </summary>
    private Func<int, int, int>? _rawColumn;
    private readonly Dictionary<long, SpawnSite> _spawnSites = new();
    private readonly Dictionary<long, TerrainColumn> _columns = new();

    // How many generators Shared keeps at once.
    private const int SharedLimit = 8;

    // How many single columns of a chunk are carved one at a time before the whole chunk is carved instead. The count is
    // per chunk, so a chunk asked about only now and then is never carved whole.
    private const int WholeChunkAfter = 12;

    // How many carved chunks, and how many chunk miss counts, are kept before they are all forgotten.
    private const int CarvedLimit = 2048;

    /// <summary>The river course and its water level for every chunk the generator has already carved, so a chunk's columns are read off a finished array instead of probing the course one voxel at a time.</summary>
    private readonly Dictionary<long, RiverColumn[]> _carved = new();

    /// <summary>How many times each chunk not yet carved whole has been asked for a single column of it.</summary>
    private readonly Dictionary<long, int> _carvedMisses = new();

    // The generators Shared hands out, oldest first.
    private static readonly List<TerrainGenerator> SharedGenerators = new();

    // What a column is before any river is cut into it: no water to stand on and no lake surface to sit at. A shared sentinel rather than an allocation, because a column called for every voxel of every
    // chunk made is far commoner without a river or a lake than with one.
    private static readonly RiverColumn Untouched = new()
    {
        Water = TerrainColumn.NoWater,
        FullTo = TerrainColumn.NoWater,
    };

    /// <summary>Every ore and mineral the ground holds, named and told apart by <see cref="OreDeposit.Shape"/>.</summary>
    public static IReadOnlyList<OreDeposit> Deposits { get; } =
        Array.AsReadOnly(DepositGenerator.Kinds);

    public TerrainGenerator(TerrainSettings settings)
    {
        if (settings == null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        // The generator keeps a clone rather than the caller's object, and Shared and
        // ReleaseShared compare other settings against that clone.
        _settings = settings.Clone();
        _heights = _settings.Heights;
        _landscape = new Landscape(_settings.Seed);
        _climate = new Climate(_landscape, _settings.Seed);
        _bogs = new PerlinNoise(Landscape.Salted(_settings.Seed, 81));
        _trees = new TreeGenerator(this, _settings);
        // Deposits and caves are given the geology, so it has to exist before they are made, or
        // stay null on a flat world.
        if (!_settings.IsFlat)
        {
            _geology = new Geology(_landscape, _settings.Seed, _settings.HasSea ? _settings.SeaLevel : 0);
        }

        _deposits = new DepositGenerator(this, _settings, _geology);
        _caves = new CaveGenerator(this, _geology, _settings);
        _spawns = new SpawnFinder(this, _deposits, _settings.HasSea ? _settings.SeaLevel : 0);

        // Only a world with a sea and land that is not flat has rivers and lakes.
        if (!_settings.IsFlat && _settings.HasSea)
        {
            // The network gets both the height before clamping and the clamp itself. _rawColumn,
            // the clamped height of one column, is what CarveColumn works from while a chunk is
            // not carved whole.
            _rivers = new ColumnRiverNetwork(_settings.Seed, _settings.SeaLevel, RawHeight, ClampHeight);
            _rawColumn = (x, z) => ClampHeight(RawHeight(x, z));
        }
    }

    /// <summary>The range of heights the world spans.</summary>
    public HeightRange Heights => _heights;

    /// <summary>The level of the sea, or <see cref="int.MinValue"/> on a world without one.</summary>
    public int SeaLevel => _settings.HasSea ? _settings.SeaLevel : int.MinValue;

    /// <summary>What the ore and mineral looks like near this column, within <paramref name="reach"/> of it.</summary>
    public IReadOnlyList<Deposit> DepositsNear(int blockX, int blockZ, int reach, DepositShape? shape = null)
    {
        return _deposits.Near(blockX, blockZ, reach, shape);
    }

    /// <summary>
    /// Where a player who has no bed to return to is set down near this column: somewhere he may stand, well off the water. The
    /// place is worked out once, off the ground the generator already has, and held for as long as the generator is, so a column
    /// that is asked for again is the place it was set down at.
    /// </summary>
    public SpawnSite SpawnNear(int blockX, int blockZ)
    {
        // Block X fills the upper 32 bits and Z, as uint, the lower 32, so the XOR acts as an OR
        // and every pair gets its own key: (1, -1) gives 0x00000001_FFFFFFFF.
        var key = ((long)blockX << 32) ^ (uint)blockZ;
        lock (_spawnSites)
        {
            if (_spawnSites.TryGetValue(key, out var known))
            {
                return known;
            }
        }

        // Found outside the lock, so two callers asking about the same new column at once may both
        // search; the later store wins.
        var site = _spawns.Find(blockX, blockZ);
        lock (_spawnSites)
        {
            _spawnSites[key] = site;
        }

        return site;
    }

    /// <summary>
    /// The generator for these settings, the one an earlier call over the same settings made rather than a second one beside
    /// it. The terrain is worked out from nothing but the settings, so every caller over one world can share one generator and
    /// its caches. The most recent few are kept, the oldest let go first.
    /// </summary>
    public static TerrainGenerator Shared(TerrainSettings settings)
    {
        if (settings == null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        // Searching and creating under one lock keeps two callers from each building a generator
        // for the same settings; other callers wait while one is built.
        lock (SharedGenerators)
        {
            foreach (var generator in SharedGenerators)
            {
                if (Same(generator._settings, settings))
                {
                    return generator;
                }
            }

            var created = new TerrainGenerator(settings);
            // Eviction goes by creation order, and a hit does not move a generator, so the one let
            // go is the oldest made even if it was used last. A caller still holding it can keep
            // using it, and the next Shared call for those settings builds a new one.
            if (SharedGenerators.Count >= SharedLimit)
            {
                SharedGenerators.RemoveAt(0);
            }

            SharedGenerators.Add(created);
            return created;
        }
    }

    /// <summary>Let go of the shared generator for these settings, and the caches it holds, once the world no longer needs it.</summary>
    public static void ReleaseShared(TerrainSettings settings)
    {
        if (settings == null)
        {
            return;
        }

        lock (SharedGenerators)
        {
            // This only drops the generator from the list; anyone still holding it keeps a working
            // generator with its caches.
            SharedGenerators.RemoveAll(generator => Same(generator._settings, settings));
        }
    }

    private static bool Same(TerrainSettings a, TerrainSettings b)
    {
        // Only these seven values tell two settings apart; settings that differ in anything else
        // are handed the same generator.
        return a.Seed == b.Seed
            && a.MinY == b.MinY
            && a.MaxY == b.MaxY
            && a.SeaLevel == b.SeaLevel
            && a.TreeDensity == b.TreeDensity
            && a.OreDensity == b.OreDensity
            && a.FlatSurface == b.FlatSurface;
    }

    /// <summary>Where the ground stands at this column, after any river or lake has been carved into it.</summary>
    public int GetSurfaceHeight(int blockX, int blockZ)
    {
        if (_settings.IsFlat)
        {
            // Held between one block above the bedrock row at MinY and two blocks below MaxY,
            // whatever FlatSurface asks for.
            return Math.Clamp(_settings.FlatSurface, _heights.MinY + 1, _heights.MaxY - 2);
        }

        if (_rivers is null)
        {
            return ClampHeight(RawHeight(blockX, blockZ)); // A world with no rivers and no lakes carves no bed.
        }

        // One lookup into the chunk a carve already walked, rather than anything laid onto voxels the chunk could not be answered for.
        return CarvedAt(blockX, blockZ).Surface;
    }

    /// <summary>The terrain under a column before it is rounded and clamped or carved.</summary>
    private double RawHeight(double x, double z)
    {
        return SoftTop(_landscape.Height(x, z));
    }

    /// <summary>The height of the ground at this column before any river or lake is carved into it; on a flat world, its level.</summary>
    internal int RoughSurface(int blockX, int blockZ)
    {
        if (!_settings.IsFlat)
        {
            return ClampHeight(RawHeight(blockX, blockZ));
        }

        return _settings.FlatSurface;
    }

    /// <summary>The carved river column at this position: read off its chunk once that chunk is carved whole, carved on its own until the chunk has been asked often enough to be worth carving whole.</summary>
    private RiverColumn CarvedAt(int blockX, int blockZ)
    {
        var chunkX = VoxelMath.FloorDiv(blockX, 16);
        var chunkZ = VoxelMath.FloorDiv(blockZ, 16);
        // The same packing as the column key, over chunk coordinates. FloorDiv keeps negative
        // blocks in their own chunk: block -1 lies in chunk -1 at local 15, not in chunk 0.
        var key = ((long)chunkX << 32) ^ (uint)chunkZ;
        RiverColumn[]? carved;
        var wholeChunk = false;
        lock (_carved)
        {
            if (!_carved.TryGetValue(key, out carved))
            {
                _carvedMisses.TryGetValue(key, out var misses);
                // When the miss table is full it is emptied whole, so a chunk's count can start
                // over before it reaches WholeChunkAfter.
                if (_carvedMisses.Count >= CarvedLimit)
                {
                    _carvedMisses.Clear();
                }

                _carvedMisses[key] = misses + 1;
                // The twelfth single request for a chunk carves it whole; the eleven before it
                // each carve one column through the network.
                wholeChunk = misses + 1 >= WholeChunkAfter;
            }
        }

        if (carved is null && !wholeChunk)
        {
            return _rivers!.CarveColumn(blockX, blockZ, _rawColumn!);
        }

        // The lock is released between the check and the carve, so two callers may carve one chunk
        // at once; CarveChunk checks again before it carves.
        carved ??= CarveChunk(chunkX, chunkZ);
        // The index is local x plus 16 times local z. For example, block (-1, 17) lies in chunk
        // (-1, 1) at local (15, 1), which gives index 31.
        return carved[blockX - (chunkX * 16) + ((blockZ - (chunkZ * 16)) * 16)];
    }

    /// <summary>Carves the rivers and lakes of a whole chunk off the heights of it and two columns around it, and keeps the result.</summary>
    private RiverColumn[] CarveChunk(int chunkX, int chunkZ)
    {
        var key = ((long)chunkX << 32) ^ (uint)chunkZ;
        lock (_carved)
        {
            if (_carved.TryGetValue(key, out var known))
            {
                return known;
            }
        }

        var originX = chunkX * 16;
        var originZ = chunkZ * 16;
        // Sixteen columns plus two more on each side; row 0 and column 0 stand at the origin minus
        // 2.
        var span = 20;
        var heights = new int[span * span];
        for (var row = 0; row < span; row++)
        {
            for (var column = 0; column < span; column++)
            {
                heights[column + (row * span)] = ClampHeight(RawHeight(originX + column - 2, originZ + row - 2));
            }
        }

        var carved = new RiverColumn[256];
        _rivers!.Carve(originX, originZ, 16, heights, carved);
        lock (_carved)
        {
            // Emptied whole rather than trimmed; a chunk forgotten this way is carved again the
            // next time it is asked for.
            if (_carved.Count >= CarvedLimit)
            {
                _carved.Clear();
            }

            // Stored after carving outside the lock, so if a chunk is carved twice at once, the
            // later array replaces the earlier one.
            _carved[key] = carved;
        }

        return carved;
    }

    /// <summary>The river or lake carved at this column, or an untouched one on a world without rivers.</summary>
    private RiverColumn RiverAt(int blockX, int blockZ)
    {
        return _rivers is null ? Untouched : CarvedAt(blockX, blockZ);
    }

    /// <summary>What a column keeps of the rivers and lakes carved into it.</summary>
    public RiverColumn RiverColumnAt(int blockX, int blockZ)
    {
        return RiverAt(blockX, blockZ);
    }

    /// <summary>Whether this world has rivers and lakes carved into it.</summary>
    public bool HasColumnRivers => _rivers is not null;

    /// <summary>This world's river network, or null on a world without rivers.</summary>
    internal ColumnRiverNetwork? ColumnRivers => _rivers;

    /// <summary>The height from which the terrain is bent down towards the top of its range.</summary>
    private const double SoftTopFrom = 170.0;

    /// <summary>
    /// The terrain, bent down at the very top of its range and nowhere else, so that mountains approach the ceiling smoothly
    /// instead of being cut off flat by the clamp. Heights below the bend are left as they are.
    /// </summary>
    private double SoftTop(double height)
    {
        // For MaxY 256, from is 170 and over is 77, so a height of 200 (30 over) becomes 170 + 30
        // × 77 / 107 ≈ 191.6. However high the terrain, the result stays below from + over, which
        // is MaxY - 9 and one under the clamp's MaxY - 8, so the clamp never flattens a peak.
        var from = Math.Min(SoftTopFrom, _heights.MaxY - 40);
        var over = _heights.MaxY - 9.0 - from;
        if (height <= from || over <= 0.0)
        {
            return height;
        }

        var excess = height - from;
        return from + (excess * over / (excess + over));
    }

    private int ClampHeight(double height)
    {
        // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. The floor of MinY + 1
        // keeps the bedrock row at MinY under every surface.
        return Math.Clamp((int)Math.Round(height), _heights.MinY + 1, _heights.MaxY - 8);
    }

    /// <summary>One column of the world, answered from the last time it was laid where it is still kept.</summary>
    public TerrainColumn ColumnAt(int blockX, int blockZ)
    {
        var key = ((long)blockX << 32) ^ (uint)blockZ;
        lock (_columns)
        {
            if (_columns.TryGetValue(key, out var known))
            {
                return known;
            }
        }

        // Made outside the lock, so two callers may make the same column at once; the later store
        // wins.
        var column = MakeColumn(blockX, blockZ, (x, z) => GetSurfaceHeight(x, z), RiverAt(blockX, blockZ));
        lock (_columns)
        {
            // Emptied whole at CacheLimit rather than trimmed; a column asked for again afterwards
            // is made anew.
            if (_columns.Count >= CacheLimit)
            {
                _columns.Clear();
            }

            _columns[key] = column;
        }

        return column;
    }

    public Biome BiomeAt(int blockX, int blockZ)
    {
        // Lays the whole column, with its climate, slope and river, just to read this one field.
        return ColumnAt(blockX, blockZ).Biome;
    }

    /// <summary>One column, laid the way <see cref="ColumnAt"/> and the chunk fill both call for.</summary>
    private TerrainColumn MakeColumn(int x, int z, Func<int, int, int> height, RiverColumn river)
    {
        var column = MakeSurface(x, z, height, river);
        // The basement is added once the surface is decided; a flat world has no geology and keeps
        // NoBasement.
        return _geology is null ? column : column.WithBasement(_geology.BasementTop(x, z));
    }

    /// <summary>
    /// Decides the column's surface, soil, biome, snow and water. The checks run in order and the
    /// first one that matches returns: flat world, carved river or lake, sill, sea floor, coast,
    /// wet bank, then ordinary land. height is read at this column and up to two columns away along
    /// each axis.
    /// </summary>
    private TerrainColumn MakeSurface(int x, int z, Func<int, int, int> height, RiverColumn river)
    {
        var surface = height(x, z);
        // On a world without a sea this is int.MinValue, the same value as NoWater, so a column
        // given it carries no water.
        var sea = _settings.HasSea ? _settings.SeaLevel : int.MinValue;
        if (_settings.IsFlat)
        {
            return new TerrainColumn(surface, 4, BlockId.Dirt, 0, false, Biome.Meadow, 0, 10.0, sea);
        }

        // How broken the ground is around this column: how far the columns beside it stand from it and from each other.
        var slope = 0;
        var relief = 0;
        // The four neighbours are (-1,0), (1,0), (0,-1) and (0,1). Slope takes the step to the
        // nearest neighbour; relief takes the higher of that neighbour and the one two out,
        // counting only upward and never below zero. Surface 60 with a neighbour at 62 and 67
        // beyond it gives slope 2 and relief 7.
        for (var i = 0; i < 4; i++)
        {
            var dx = i == 0 ? -1 : i == 1 ? 1 : 0;
            var dz = i == 2 ? -1 : i == 3 ? 1 : 0;
            var neighbour = height(x + dx, z + dz);
            slope = Math.Max(slope, Math.Abs(neighbour - surface));
            relief = Math.Max(relief, Math.Max(neighbour, height(x + (2 * dx), z + (2 * dz))) - surface);
        }

        var temperature = _climate.Temperature(x, z, surface);

        // A carved river or lake lays its own bed, whatever the climate would have made of the land: sand under a broad river,
        // gravel under a narrow one, clay under a lake.
        if (river.Feature == WaterFeature.River || river.Feature == WaterFeature.Lake)
        {
            // A river or lake whose water is at or below the sea and whose bed lies below the sea
            // is not laid here; it falls through to the checks below.
            if (river.Water > sea || surface >= sea)
            {
                if (river.Feature != WaterFeature.Lake)
                {
                    return new TerrainColumn(surface, 2, river.HalfWidth >= 3f ? BlockId.Sand : BlockId.Gravel, 0, false, Biome.River, slope, temperature,
                        river.Water, fullWaterTop: river.FullTo, topUnits: TopUnitsOf(river));
                }

                return new TerrainColumn(surface, 2, BlockId.Clay, 0, false, Biome.Lake, slope, temperature,
                    river.Water, fullWaterTop: river.FullTo, topUnits: TopUnitsOf(river));
            }
        }

        // The lip a lake spills over: bare rock, with the water at least as high as the sea.
        if (river.Feature == WaterFeature.Sill)
        {
            // With no water of its own the sill takes the sea level; otherwise it takes the higher
            // of the two. It keeps the river's full top only where that water stands above the
            // sea.
            return new TerrainColumn(surface, 0, BlockId.Stone, 0, false, Biome.Rapids, slope, temperature,
                river.Water == TerrainColumn.NoWater ? sea : Math.Max(river.Water, sea), 0, BlockId.Air, TerrainColumn.NoBasement, 0,
                river.Water > sea ? river.FullTo : sea, TopUnitsOf(river));
        }

        // The sea floor: sand or, where it is steep, gravel near the coast, and clay further down.
        if (_settings.HasSea && surface < _settings.SeaLevel)
        {
            // Shallow means within 30 blocks below the sea: with a sea level of 64, surfaces 34 to
            // 63.
            var shallow = surface >= _settings.SeaLevel - 30;
            return new TerrainColumn(surface, shallow ? 3 : 2, shallow ? (slope >= 3 ? BlockId.Gravel : BlockId.Sand) : BlockId.Clay, 0, false, Biome.Ocean, slope, temperature, sea);
        }

        // Low land at the coast is a beach, or a cliff where it is steep.
        var continentalness = _landscape.Continentalness(x, z);
        // Both tests are needed: a low column well inland is not coast, and coast standing more
        // than BeachHeight above the sea is judged as land further down.
        if (_settings.HasSea && surface <= _settings.SeaLevel + BeachHeight && continentalness < CoastReach)
        {
            if (slope > 2)
            {
                return new TerrainColumn(surface, 0, BlockId.Stone, 0, false, Biome.Cliff, slope, temperature, sea);
            }

            return new TerrainColumn(surface, 4, BlockId.Sand, 0, false, Biome.Beach, slope, temperature, sea);
        }

        // How moist the air is over this column, wetter beside a river, a lake or a shore.
        var humidity = _climate.Humidity(x, z, continentalness);
        if (river.Feature != WaterFeature.None || river.Plain || river.Shore)
        {
            // A carved feature, a flood plain and a shore add RiverHumidity only once between
            // them, capped at 1.0.
            humidity = Math.Min(1.0, humidity + RiverHumidity);
        }

        var nonTree = BiomeTable.Nearest(BiomeTable.Predict(temperature, humidity));

        // What the top of the column is made of once it is dry land of its own kind.
        var topSoil = BlockId.Dirt;

        // A flat column with ground at least six blocks above it close by: a ledge under a rise.
        var ledge = slope <= 1 && relief >= 6;

        // Flat, warm land by the water is a wetland or a flood plain: dirt over peat over clay, the peat only in boggy patches
        // of a flood plain.
        if (river.Plain || river.Shore)
        {
            // Steep or cold banks fall through to the ordinary soil below and keep the raised
            // humidity.
            if (slope <= 1 && temperature >= 6.0)
            {
                // A shore is always wetland; a flood plain is wetland only where the humidity
                // reaches WetlandHumidity.
                var marsh = river.Shore || humidity >= WetlandHumidity;
                var peat = marsh
                    ? WetlandPeatDepth
                    : (Landscape.Unsigned(_bogs, (x * BogScale) + 3.7, (z * BogScale) + 9.1) > BogShare ? FloodPeatDepth : 0);
                // A wetland has one block of dirt and a flood plain two, over any peat, over three
                // blocks of clay.
                return new TerrainColumn(surface, marsh ? 1 : 2, BlockId.Dirt, 0, false, marsh ? Biome.Wetland : Biome.Floodplain, slope, temperature, sea,
                    FloodClayDepth, BlockId.Clay, peatDepth: peat);
            }
        }

        int soilDepth;
        if (nonTree == Biome.Snow || nonTree == Biome.AlpineMeadow)
        {
            if (slope <= 1 && !ledge && nonTree == Biome.AlpineMeadow)
            {
                soilDepth = 1;
            }
            else if (slope <= 2)
            {
                soilDepth = 2;
                topSoil = BlockId.Gravel;
            }
            else
            {
                soilDepth = 0; // Too broken to hold soil at all.
                if (nonTree == Biome.AlpineMeadow)
                {
                    // Alpine meadow too steep to hold soil becomes bare rock; snow keeps its biome
                    // and gets a cap or a layer further down.
                    nonTree = Biome.Rock;
                }
            }
        }
        else if (ledge)
        {
            soilDepth = 2;
            topSoil = BlockId.Gravel;
        }
        else
        {
            // Slope 3 or more holds no soil and slope 2 holds one block; flatter ground holds four
            // blocks below height 60 and two from 60 up.
            soilDepth = slope >= 3 ? 0 : slope == 2 ? 1 : surface < 60 ? 4 : 2;
        }

        // Ground the rivers raised holds soil, whatever its slope.
        if (river.Raised && nonTree != Biome.Snow)
        {
            topSoil = BlockId.Dirt;
            soilDepth = Math.Max(soilDepth, 3);
            if (nonTree == Biome.Rock)
            {
                nonTree = Biome.AlpineMeadow;
            }
        }

        // Snow lies as a thin layer where it is not too steep, and as a cap of blocks where it is cold enough.
        var snowLayer = false;
        var snowCap = 0;
        if (nonTree == Biome.Snow)
        {
            snowLayer = slope <= 4;
            // A cap replaces the layer: the top two blocks of the column are snow and nothing lies
            // on top of them.
            if (temperature < -7.0 && slope <= 3)
            {
                snowCap = 2;
                snowLayer = false;
            }
        }

        return new TerrainColumn(surface, soilDepth, topSoil, snowCap, snowLayer, nonTree, slope, temperature, sea);
    }

    /// <summary>What stands in the block at this position, whichever way the caller happens to ask.</summary>
    public BlockId GetBlock(int blockX, int y, int blockZ)
    {
        if (!_heights.Contains(y))
        {
            return BlockId.Air;
        }

        var column = ColumnAt(blockX, blockZ);
        if (y <= column.Surface)
        {
            // A spring rises at the surface of the river head it was carved for.
            if (y == column.Surface && RiverSpringState(blockX, blockZ, column) >= 0)
            {
                return BlockId.Spring;
            }

            // A cave and an ore run through the ground as it is laid.
            return _caves.Apply(blockX, y, blockZ, column, _deposits.Apply(blockX, y, blockZ, column, GetBlockInColumn(y, column)));
        }

        var tree = _trees.GetBlock(blockX, y, blockZ);
        // Only the block just above a snow-layered surface needs the cave test, so OpensToCave
        // runs only there.
        var opened = y == column.Surface + 1 && column.SnowLayer && OpensToCave(blockX, blockZ, column);
        return AboveSurface(y, column, tree, opened);
    }

    /// <summary>Whether this voxel is the water of a flooded cave system rather than open water or ground.</summary>
    internal bool IsFloodedSystem(int blockX, int y, int blockZ)
    {
        if (!_heights.Contains(y))
        {
            return false;
        }

        var column = ColumnAt(blockX, blockZ);
        if (y > column.Surface || (y == column.Surface && RiverSpringState(blockX, blockZ, column) >= 0))
        {
            return false;
        }

        return _caves.IsFloodedSystem(blockX, y, blockZ, column, _deposits.Apply(blockX, y, blockZ, column, GetBlockInColumn(y, column)));
    }

    /// <summary>What stands above a column's surface: a tree where one grows, water up to the water level, a layer of snow on the ground unless a cave opens under it, and air.</summary>
    private static BlockId AboveSurface(int y, TerrainColumn column, BlockId tree, bool surfaceOpened)
    {
        // A tree wins over water and snow, so a trunk standing below the water level stays a
        // trunk.
        if (tree != BlockId.Air)
        {
            return tree;
        }

        if (y <= column.WaterLevel)
        {
            return BlockId.Water;
        }

        if (y != column.Surface + 1 || !column.SnowLayer || surfaceOpened)
        {
            return BlockId.Air;
        }

        return BlockId.SnowLayer;
    }

    /// <summary>The state of the block at this position: how full its water stands, how strong its spring flows, or whether it is a sealed riverbed.</summary>
    public byte GetState(int blockX, int y, int blockZ)
    {
        var block = GetBlock(blockX, y, blockZ);
        if (IsSealedBed(block, y, ColumnAt(blockX, blockZ)))
        {
            // The same sealed state that Fill sets on the bed.
            return 64;
        }

        if (block == BlockId.Spring)
        {
            var spring = RiverSpringState(blockX, blockZ, ColumnAt(blockX, blockZ));
            if (spring < 0)
            {
                // A spring block with no river head under it is a cave spring.
                return BlockShapes.SpringState(_caves.SpringStrengthAt(blockX, y, blockZ));
            }

            return (byte)spring;
        }

        if (block != BlockId.Water)
        {
            return 0;
        }

        var column = ColumnAt(blockX, blockZ);
        // Water at or below the surface is cave water and always full.
        return y > column.Surface ? WaterStateAt(y, column) : BlockShapes.FullWater;
    }

    /// <summary>Whether this block is the gravel or sand surface of a riverbed under water.</summary>
    private static bool IsSealedBed(BlockId block, int y, TerrainColumn column)
    {
        return (block == BlockId.Gravel || block == BlockId.Sand)
            && y == column.Surface
            && column.Biome == Biome.River
            && column.IsUnderWater;
    }

    /// <summary>The state of the spring at the head of a river under this column, or -1 where there is none.</summary>
    private int RiverSpringState(int x, int z, TerrainColumn column)
    {
        if (_rivers is null || column.Biome != Biome.River || !column.IsUnderWater || !_rivers.IsRiverHead(x, z))
        {
            return -1;
        }

        // The flow is divided by 1000 and truncated: 2500 gives 2.
        return BlockShapes.FineSpringState((int)(_rivers.SpringFlowAt(x, z) / 1000L));
    }

    /// <summary>How full a block of water this generator lays over its column stands: thin above its full top, and otherwise a full block of fresh water or of sea.</summary>
    private byte WaterStateAt(int y, TerrainColumn column)
    {
        if (y > column.FullWaterTop)
        {
            return BlockShapes.WaterState(column.TopUnits, false);
        }

        if (!_settings.HasSea)
        {
            return BlockShapes.FullWater; // A world without a sea has only fresh water.
        }

        // With rivers, a whole column of water is sea or fresh by its water level, so a lake
        // standing at 70 over a sea at 64 is fresh down to its bottom. Without rivers it goes by
        // height alone.
        return (_rivers is not null ? column.WaterLevel <= _settings.SeaLevel : y <= _settings.SeaLevel) ? BlockShapes.FullSea : BlockShapes.FullWater;
    }

    /// <summary>How high the water stands above the full top of a carved river or lake.</summary>
    private static int TopUnitsOf(RiverColumn river) => river.TopUnits;

    /// <summary>Whether the column has dry land above the sea and no river or lake carved into it.</summary>
    private bool IsDry(int blockX, int blockZ)
    {
        return GetSurfaceHeight(blockX, blockZ) > _settings.SeaLevel && RiverAt(blockX, blockZ).Water == TerrainColumn.NoWater;
    }

    /// <summary>What a tree of the world's own occupies this voxel, when it occupies one.</summary>
    public bool TryGetTree(BlockPos block, out TreeShape tree)
    {
        tree = default;
        // Both bounds are exclusive, so the rows at MinY and MaxY never report a tree.
        return block.Y > _heights.MinY && block.Y < _heights.MaxY && _trees.TryGetTree(block.X, block.Y, block.Z, out tree);
    }

    /// <summary>
    /// Whether any column within <paramref name="reach"/> of this one holds carved water or a sill, so that a tree's crown
    /// there would reach over water.
    /// </summary>
    internal bool CrownWouldReachWater(int blockX, int blockZ, int reach)
    {
        if (_rivers is null)
        {
            return false; // A world without rivers carves no water.
        }

        // Looks at (2 × reach + 1)² columns; each may carve a chunk through CarvedAt and adds to
        // the miss counts.
        for (var dz = -reach; dz <= reach; dz++)
        {
            for (var dx = -reach; dx <= reach; dx++)
            {
                var river = CarvedAt(blockX + dx, blockZ + dz);
                if (river.Water != TerrainColumn.NoWater || river.Feature == WaterFeature.Sill)
                {
                    return true; // A column of its own crown lies on a water level or on a sill.
                }
            }
        }

        return false;
    }

    public BlockId GetBlock(BlockPos block)
    {
        return GetBlock(block.X, block.Y, block.Z);
    }

    /// <summary>
    /// The column nearest <paramref name="blockX"/>, <paramref name="blockZ"/> that stands above the sea, for aiming a first
    /// drop at: the search walks outwards in rings and gives back the column itself if it finds none.
    /// </summary>
    public (int X, int Z) DryColumnNear(int blockX, int blockZ)
    {
        if (!_settings.HasSea || IsDry(blockX, blockZ))
        {
            return (blockX, blockZ);
        }

        // Rings step out four blocks at a time to 1024 and sample every fourth column, so a dry
        // patch narrower than that can be passed over. Each side of a ring starts from its own
        // corner, in the order top, right, bottom, left, so each corner is tried once. A search
        // that finds nothing makes 263,168 IsDry calls.
        for (var reach = 4; reach <= 1024; reach += 4)
        {
            for (var along = -reach; along < reach; along += 4)
            {
                if (IsDry(blockX + along, blockZ - reach))
                {
                    return (blockX + along, blockZ - reach);
                }

                if (IsDry(blockX + reach, blockZ + along))
                {
                    return (blockX + reach, blockZ + along);
                }

                if (IsDry(blockX - along, blockZ + reach))
                {
                    return (blockX - along, blockZ + reach);
                }

                if (IsDry(blockX - reach, blockZ - along))
                {
                    return (blockX - reach, blockZ - along);
                }
            }
        }

        return (blockX, blockZ);
    }

    /// <summary>
    /// The downhill chain of nodes a river that starts near a column runs along, from the node nearest there down to its
    /// mouth: each one's position, its grade, whether it holds a lake, and whether it is a sill. Empty on a world that has no
    /// rivers and no lakes.
    /// </summary>
    public IReadOnlyList<(double X, double Z, int Grade, bool Lake, bool Sill)> RiverCourseFrom(int blockX, int blockZ, int maxNodes = 1000, bool throughLakes = false)
    {
        return _rivers is null ? Array.Empty<(double X, double Z, int Grade, bool Lake, bool Sill)>() : _rivers.CourseFrom(blockX, blockZ, maxNodes, throughLakes);
    }

    public bool IsRiverNodeAt(int blockX, int blockZ)
    {
        return _rivers is not null && _rivers.IsRiverAt(blockX, blockZ);
    }

    public IReadOnlyList<(double X, double Z, int Grade, int Over, int HeadRank, int TailRank)> BreachedLakesNear(int blockX, int blockZ, int reachNodes)
    {
        return _rivers is not null ? _rivers.BreachedLakesNear(blockX, blockZ, reachNodes) : Array.Empty<(double X, double Z, int Grade, int Over, int HeadRank, int TailRank)>();
    }

    /// <summary>The cave systems within <paramref name="reach"/> of this column.</summary>
    public IReadOnlyList<CaveSystem> CavesNear(int blockX, int blockZ, int reach)
    {
        return _caves.Near(blockX, blockZ, reach);
    }

    /// <summary>What rock lies at this position under the soil.</summary>
    public BlockId RockAt(int blockX, int y, int blockZ)
    {
        return _geology is null ? BlockId.Stone : _geology.RockAt(y, ColumnAt(blockX, blockZ).BasementTop);
    }

    /// <summary>Whether a cave or its water has opened the surface block of this column.</summary>
    internal bool OpensToCave(int blockX, int blockZ, TerrainColumn column)
    {
        if (!_caves.HasCaves)
        {
            return false;
        }

        var surface = column.Surface;
        var ground = _deposits.Apply(blockX, surface, blockZ, column, GetBlockInColumn(surface, column));
        var cave = _caves.Apply(blockX, surface, blockZ, column, ground);
        return cave == BlockId.Air || cave == BlockId.Water;
    }

    /// <summary>
    /// Lays a whole chunk in one pass, refusing one whose height range is not the world's. The surfaces of the chunk and two
    /// columns around it are read once, whole sections above every surface are air and below every stone top are stone,
    /// and ores, caves, springs, trees, water and snow are laid over the ground after it.
    /// </summary>
    public void Fill(ChunkData chunk)
    {
        if (chunk == null)
        {
            throw new ArgumentNullException(nameof(chunk));
        }

        // The section loop takes its bottoms from _heights, so a chunk spanning another range is
        // refused.
        if (chunk.Heights != _heights)
        {
            throw new ArgumentException($"The chunk spans {chunk.Heights}, the world {_heights}.", nameof(chunk));
        }

        var origin = VoxelMath.ChunkOrigin(chunk.Coordinate);
        if (_rivers is not null)
        {
            // Carved first so the chunk's own columns are read off the stored array. The border
            // columns two out lie in neighbouring chunks and go through CarvedAt and its miss
            // counts.
            CarveChunk(chunk.Coordinate.X, chunk.Coordinate.Z);
        }

        var surfaces = new int[400];
        for (var row = 0; row < 20; row++)
        {
            for (var col = 0; col < 20; col++)
            {
                // The 16 × 16 chunk plus two columns on each side, the farthest MakeSurface reads
                // for slope and relief.
                surfaces[col + (row * 20)] = GetSurfaceHeight(origin.X + col - 2, origin.Z + row - 2);
            }
        }

        var columns = new TerrainColumn[256];
        var lowestStone = int.MaxValue;
        var highestSurface = int.MinValue;
        for (var z = 0; z < 16; z++)
        {
            for (var x = 0; x < 16; x++)
            {
                // The lambda maps world coordinates into surfaces and is only valid within two
                // columns of the chunk.
                var column = MakeColumn(origin.X + x, origin.Z + z,
                    (cx, cz) => surfaces[cx - origin.X + 2 + ((cz - origin.Z + 2) * 20)],
                    RiverAt(origin.X + x, origin.Z + z));
                columns[x + (z * 16)] = column;
                // A whole section is filled as plain Stone only below every column's stone top
                // and, with geology, below every basement top too; anything higher is laid block
                // by block.
                lowestStone = Math.Min(lowestStone, _geology is null ? column.StoneTop : Math.Min(column.StoneTop, column.BasementTop));
                highestSurface = Math.Max(highestSurface, column.Surface);
            }
        }

        for (var section = 0; section < chunk.SectionCount; section++)
        {
            var bottom = _heights.BottomOf(section);
            var top = bottom + 16 - 1;
            // Air even where the sea will stand; water above the surface is laid in a later pass.
            if (bottom > highestSurface)
            {
                chunk.FillSection(section, BlockId.Air, 0);
            }
            else if (top <= lowestStone)
            {
                chunk.FillSection(section, BlockId.Stone, 0);
                // The bottom row is bedrock, as GetBlockInColumn gives at MinY.
                if (bottom == _heights.MinY)
                {
                    for (var z = 0; z < 16; z++)
                    {
                        for (var x = 0; x < 16; x++)
                        {
                            chunk.SetBlock(x, bottom, z, BlockId.Bedrock);
                        }
                    }
                }
            }
            else
            {
                for (var z = 0; z < 16; z++)
                {
                    for (var x = 0; x < 16; x++)
                    {
                        var column = columns[x + (z * 16)];
                        for (var y = bottom; y <= top; y++)
                        {
                            chunk.SetBlock(x, y, z, GetBlockInColumn(y, column));
                        }
                    }
                }
            }
        }

        // Ores go in first and caves are cut through them, as in GetBlock. Springs, sealed beds,
        // trees and water come after, so they are laid over whatever the caves left.
        _deposits.Fill(chunk, columns);
        _caves.Fill(chunk, columns);

        // Springs at the river heads, and the sealed state of a riverbed under water.
        for (var z = 0; z < 16; z++)
        {
            for (var x = 0; x < 16; x++)
            {
                var column = columns[x + (z * 16)];
                var spring = column.Surface >= _heights.MinY ? RiverSpringState(origin.X + x, origin.Z + z, column) : -1;
                if (spring >= 0)
                {
                    chunk.SetBlock(x, column.Surface, z, BlockId.Spring, (byte)spring);
                }
                else if (column.Surface >= _heights.MinY && IsSealedBed(chunk.GetBlock(x, column.Surface, z), column.Surface, column))
                {
                    // Read back after ores and caves, so only a bed that is still gravel or sand
                    // gets the sealed state 64.
                    chunk.SetBlock(x, column.Surface, z, chunk.GetBlock(x, column.Surface, z), 64);
                }
            }
        }

        // Trees go in before water and snow, which then treat any block already present as a tree
        // and leave it in place.
        _trees.Fill(chunk);

        // Water and snow above the surface, where no tree stands.
        for (var z = 0; z < 16; z++)
        {
            for (var x = 0; x < 16; x++)
            {
                var column = columns[x + (z * 16)];
                // Runs up to the water level, or at least to the one block above the surface that
                // a snow layer takes, and never past MaxY - 1.
                var top = Math.Min(Math.Max(column.WaterLevel, column.Surface + 1), _heights.MaxY - 1);
                var ground = column.Surface >= _heights.MinY ? chunk.GetBlock(x, column.Surface, z) : BlockId.Bedrock;
                // The same open test as OpensToCave, read from the block the caves left at the
                // surface.
                var opened = ground == BlockId.Air || ground == BlockId.Water;
                for (var y = column.Surface + 1; y <= top; y++)
                {
                    var present = chunk.GetBlock(x, y, z);
                    // Whatever already stands here is passed as the tree, so any block that trees
                    // or caves put in stays.
                    var wanted = AboveSurface(y, column, present, opened);
                    if (wanted != present)
                    {
                        if (wanted == BlockId.Water)
                        {
                            chunk.SetBlock(x, y, z, BlockId.Water, WaterStateAt(y, column));
                        }
                        else
                        {
                            chunk.SetBlock(x, y, z, wanted);
                        }
                    }
                }
            }
        }

        chunk.Compact();
    }

    /// <summary>What a column is made of at this height, before ores and caves: bedrock at the bottom, then rock, subsoil, peat, soil and snow.</summary>
    private BlockId GetBlockInColumn(int y, TerrainColumn column)
    {
        if (y < _heights.MinY || y > column.Surface)
        {
            return BlockId.Air;
        }

        if (y == _heights.MinY)
        {
            return BlockId.Bedrock;
        }

        // Layers count down from the surface: snow, soil, peat, subsoil, then rock. Surface 70
        // with soil 1, peat 3 and subsoil 3 gives dirt at 70, peat at 67–69, clay at 64–66 and
        // rock from 63, which is the StoneTop. Snow is checked first, so a cap as deep as the soil
        // hides it.
        if (y > column.Surface - column.SnowCap)
        {
            return BlockId.Snow;
        }

        if (y > column.Surface - column.SoilDepth)
        {
            return column.Soil;
        }

        if (y > column.Surface - column.SoilDepth - column.PeatDepth)
        {
            return BlockId.Peat;
        }

        if (y > column.Surface - column.SoilDepth - column.PeatDepth - column.SubsoilDepth)
        {
            return column.Subsoil;
        }

        return _geology is null ? BlockId.Stone : _geology.RockAt(y, column.BasementTop);
    }
}
