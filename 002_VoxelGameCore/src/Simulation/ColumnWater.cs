/*
 * Tracks water held in stacked spans of vertical columns, grouped into 16 by 16 tiles that are
 * created lazily as columns are asked for, with per-span state also kept in parallel arrays
 * indexed by Span.Id. Get builds a column's spans, counts their water into the Taken ledger, links
 * them to neighbours and wakes the tile when it holds water or sea. Volume and Books give two
 * totals meant to agree: the water actually present and the running ledger of what came in and
 * went out. ReadAsSaved computes both as if sleeping tiles had been caught up, without catching
 * them up. The census methods act only on the last step of each Window and gather statistics about
 * awake and unsteady tiles and how far their water moves over several horizons.
 */
using System;
using System.Collections.Generic;

namespace VoxelGame.Core.Simulation;

internal sealed partial class ColumnWater
{
    /// <summary>
    /// Dt turns a link's rate Q into a per-step amount in ReadAsSaved, as Math.Round(Q * Dt *
    /// Block).
    /// </summary>
    public double Dt = 0.1, G = 9.81, Manning = 0.035;
    public double DepthCap = 1.5;
    /// <summary>
    /// PressFull divides the head above a full span's ceiling by Stiff, so a larger value gives
    /// less extra water per block of head.
    /// </summary>
    public double Stiff = 6;
    public double MinFrictionDepth = 0.1;
    public double MinFlowDepth = 0.002;
    public double Damping = 0.99;
    public double Theta = 0.7;
    public long EpsVolume = 200L;
    public int QuietSteps = 30;
    /// <summary>
    /// CensusOfAwake and ObserveHorizons run only when Steps % Window == Window - 1; with 64 that
    /// is steps 63, 127, 191 and so on.
    /// </summary>
    public int Window = 64;
    public double LevelTol = 0.01;
    /// <summary>
    /// The mean threshold is EpsMean * Window, compared with |sAcc|; with the defaults that is 30 *
    /// 64 = 1920. EpsPeak is compared with sPeak directly.
    /// </summary>
    public long EpsMean = 30L;
    public long EpsPeak = 3000L;
    public int Threads = 1;

    readonly List<Tile> _bodyFed = new List<Tile>();
    readonly HashSet<Tile> _bodyFedSet = new HashSet<Tile>();
    internal double BodyTol = 1.0 / 16;
    readonly Dictionary<Pool, (double lo, double hi)> _bodySpread = new Dictionary<Pool, (double, double)>();
    readonly List<Link> _bodyLinks = new List<Link>();
    readonly List<Pool> _besides = new List<Pool>();
    readonly List<Span> _bodySpans = new List<Span>();
    readonly List<(Pool pool, int bodyBefore, int riverBefore)> _bodiesJoined =
        new List<(Pool, int, int)>();

    /// <summary>
    /// The census code reads these by span id, for example sV[id], sCap[id] and sState[id] for ids
    /// taken from a tile's ActSpans, and _spans[id] maps an id back to its Span.
    /// </summary>
    internal long[] sV = new long[256];
    internal long[] sSource = new long[256];
    internal long[] sNet = new long[256];
    internal long[] sOut = new long[256];
    internal long[] sIn = new long[256];
    internal long[] sDry = new long[256];
    internal long[] sAcc = new long[256];
    internal long[] sDryAcc = new long[256];
    internal long[] sPeak = new long[256];
    internal long[] sCap = new long[256];
    internal long[] sHalf = new long[256];
    internal double[] sHead = new double[256];
    internal double[] sRise = new double[256];
    internal double[] sHeadIn = new double[256];
    internal double[] sAvg = new double[256];
    internal double[] sQin = new double[256];
    internal double[] sQout = new double[256];
    internal byte[] sState = new byte[256];
    Span[] _spans = new Span[256];
    internal int[] sFloor = new int[256];
    internal int[] sCeil = new int[256];
    internal bool[] sSea = new bool[256];
    internal bool[] sNoIn = new bool[256];
    internal bool[] sOpen = new bool[256];
    internal bool[] sAvgSet = new bool[256];
    internal double[] sSeaHead = new double[256];
    internal bool[] sHeldSpan = new bool[256];
    internal long[] sHeldNet = new long[256];
    internal long[] sHeldMade = new long[256];
    internal long[] sPicLo = new long[256];
    internal long[] sPicHi = new long[256];
    internal long[] sSoakFast = new long[256];
    internal long[] sSoakSlow = new long[256];
    internal long[] sSoakLeft = new long[256];
    internal long[] sSoakRate = new long[256];
    internal int[] sTold = new int[256];
    internal byte[] sToldFlow = new byte[256];
    internal double[] sToldThrough = new double[256];
    internal int[] lA = new int[256];
    internal int[] lB = new int[256];
    internal int[] lSill = new int[256];
    internal int[] lTop = new int[256];
    internal int[] lAccWindow = new int[256];
    internal bool[] lIdle = new bool[256];
    internal bool[] lClosed = new bool[256];
    internal long[] lBorn = new long[256];
    internal double[] lQ = new double[256];
    internal double[] lQp = new double[256];
    internal double[] lReach = new double[256];
    internal long[] lAmt = new long[256];
    internal long[] lFrozen = new long[256];
    internal long[] lAmtAcc = new long[256];
    Link[] _links = new Link[256];
    /// <summary>
    /// Keyed by KeyOf, so each tile stands for the 16 by 16 block area sharing x &gt;&gt; 4 and z
    /// &gt;&gt; 4.
    /// </summary>
    readonly Dictionary<long, Tile> _tiles = new Dictionary<long, Tile>();
    readonly List<Tile> _awake = new List<Tile>();
    readonly List<Link> _stepLinks = new List<Link>();
    internal readonly long[] SleptFor = new long[4];
    public long ThawBound = 31250L;
    readonly List<(int, int, int)> _zones = new List<(int, int, int)>();
    readonly List<(int, int, int)> _zonesGiven = new List<(int, int, int)>();
    long _freezeFrom = -1;
    readonly List<Tile> _thawTiles = new List<Tile>();
    public readonly long[] Thaws = new long[6];
    internal int FreezeWindows = 10;
    readonly List<Tile> _inMotion = new List<Tile>();
    public readonly long[] WakesRefused = new long[8];

    public double HeldTol = 1.0 / 16;
    public double HeldFlowTol = 0.25;
    readonly List<Column> _held = new List<Column>();
    public long DryDepth = 5000L;
    public long DryAStep = 20;
    internal double GiveTol = 1.0 / 32;
    readonly Dictionary<long, long[]> _giveSeen = new Dictionary<long, long[]>();
    readonly Dictionary<long, int> _giveCounts = new Dictionary<long, int>();
    long _giveSeenAt = -1;
    readonly Dictionary<long, long> _givenAt = new Dictionary<long, long>();
    readonly List<Tile> _toGive = new List<Tile>();
    readonly HashSet<Tile> _giveSet = new HashSet<Tile>();
    readonly List<Tile> _giveRunDry = new List<Tile>();
    readonly List<long> _giveScratch = new List<long>();
    readonly List<RiverFace> _riverFaces = new List<RiverFace>();
    readonly List<Link> _faceLinks = new List<Link>();
    readonly HashSet<Tile> _riverOff = new HashSet<Tile>();
    readonly HashSet<Tile> _riverOffByAQuarter = new HashSet<Tile>();
    readonly Dictionary<(Tile, Tile), (long, long, long, bool)> _riverSides =
        new Dictionary<(Tile, Tile), (long, long, long, bool)>();
    readonly Dictionary<Tile, Tile> _waterOf = new Dictionary<Tile, Tile>();
    readonly HashSet<Tile> _watersStaying = new HashSet<Tile>();
    readonly List<Column> _saveColumns = new List<Column>();
    readonly List<long> _saveWater = new List<long>();
    readonly Dictionary<Span, long> _saveShares = new Dictionary<Span, long>();
    readonly HashSet<Pool> _sharedPools = new HashSet<Pool>();
    readonly List<Span> _poolScratch = new List<Span>();
    readonly List<long> _keysScratch = new List<long>();
    readonly List<Link> _slow = new List<Link>();
    int[] _border = new int[1024];
    int[] _borderClosed = new int[256];
    public double FlatTol = 0.01;
    public long PoolDepth = 20000L;
    public int MinPool = 16;
    readonly List<Pool> _pools = new List<Pool>();
    readonly HashSet<Tile> _poolTiles = new HashSet<Tile>();
    readonly List<Span> _leaving = new List<Span>();
    readonly List<Pool> _dissolve = new List<Pool>();
    public double RunSpeed = 0.02;
    readonly Dictionary<Tile, (double, double)> _edges = new Dictionary<Tile, (double, double)>();

    public bool SoaksIn = true;
    internal readonly List<Span> Wetted = new List<Span>();
    public long MaxDrift = 20000;
    public long WakeDrift = 2000;

    readonly SortedSet<(long at, long key)> _alarms = new SortedSet<(long at, long key)>();
    readonly List<Tile> _sleepers = new List<Tile>();
    readonly List<Link> _setLinks = new List<Link>();
    readonly Queue<Span> _ready = new Queue<Span>();
    readonly List<Span> _component = new List<Span>();

    /// <summary>
    /// _cells holds one byte per height level from minY up to, but not including, maxY; minY = -64
    /// and maxY = 320 give 384 entries.
    /// </summary>
    public ColumnWater(IColumnReader world, int minY, int maxY, double seaLevel = double.NegativeInfinity)
    {
        _world = world;
        _cells = new byte[maxY - minY];
        MinY = minY;
        MaxY = maxY;
        SeaLevel = seaLevel;
    }

    /// <summary>
    /// The arithmetic shift floors negative coordinates, so x = -1 lands in tile -1, not 0. The z
    /// tile goes through uint so a negative value does not sign-extend into the x half. For
    /// example, (35, -3) gives tile (2, -1) and key (2 &lt;&lt; 32) | 0xFFFFFFFF.
    /// </summary>
    static long KeyOf(int x, int z) => ((long)(x >> 4) << 32) | (uint)(z >> 4);

    /// <summary>
    /// Masking with 15 matches the flooring in KeyOf, so -3 becomes local 13. Local x takes the low
    /// four bits and local z the next four: (35, -3) gives 3 + 13 * 16 = 211.
    /// </summary>
    static int IndexOf(int x, int z) => (x & 15) + ((z & 15) << 4);

    /// <summary>
    /// Read-only lookup that returns null both for an unknown tile and for an empty slot in a known
    /// tile; it never creates anything.
    /// </summary>
    public Column Find(int x, int z)
    {
        if (!_tiles.TryGetValue(KeyOf(x, z), out Tile tile))
            return null;
        return tile.Cols[IndexOf(x, z)];
    }

    /// <summary>
    /// Creates the tile and column on first request and returns the existing column after that. The
    /// order matters. The column is registered and its spans built before Hold, Hold runs before
    /// the loop that skips spans flagged in sHeldSpan, and linking waits until all spans exist.
    /// </summary>
    public Column Get(int x, int z)
    {
        long key = KeyOf(x, z);
        if (!_tiles.TryGetValue(key, out Tile tile))
        {
            tile = new Tile { Key = key };
            _tiles.Add(key, tile);
        }
        int index = IndexOf(x, z);
        Column column = tile.Cols[index];
        if (column != null)
            return column;
        column = new Column { X = x, Z = z, Tile = tile };
        tile.Cols[index] = column;
        tile.Made.Add(column);
        tile.Unmade.Add(column);
        tile.SpansDirty = true;
        ColumnCount++;
        column.Spans = BuildSpans(column, true);
        SpanCount += column.Spans.Length;
        if (Frontier != null && Frontier(x, z))
            Hold(column);
        foreach (Span span in column.Spans)
        {
            // Water already in a non-held span is booked as Taken and recorded as Made, so Books
            // accounts for it from the moment the column appears.
            if (!sHeldSpan[span.Id])
            {
                Taken += span.V;
                span.Made = span.V;
            }
        }
        LinkWithNeighbours(column, true);
        // A single span with water, or a sea span, is enough to wake the tile; break keeps it to
        // one Wake call.
        foreach (Span span in column.Spans)
        {
            if (span.V > 0 || span.Sea)
            {
                Wake(tile, 0, null);
                break;
            }
        }
        return column;
    }

    /// <summary>
    /// This method changes state. Each asleep tile (not Awake, SleptAt &gt;= 0) is first brought up
    /// to Steps by CatchUp for the number of missed steps, and its SleptAt is reset. Then water in
    /// non-sea spans of made columns is summed, and each pool's Gain is added.
    /// </summary>
    public long Volume()
    {
        foreach (Tile tile in _tiles.Values)
        {
            if (!tile.Awake && tile.SleptAt >= 0)
            {
                CatchUp(tile, Steps - tile.SleptAt);
                tile.SleptAt = Steps;
            }
        }
        long total = 0;
        foreach (Tile tile in _tiles.Values)
            foreach (Column column in tile.Made)
                foreach (Span span in column.Spans)
                    if (!span.Sea)
                        total += span.V;
        foreach (Pool pool in _pools)
            total += pool.Gain;
        return total;
    }

    /// <summary>
    /// Running ledger of water: what entered (taken, poured, from sea, smoothed) minus what left
    /// (to sea, lost, dried, soaked, frozen). ReadAsSaved checks Volume against this.
    /// </summary>
    public long Books() =>
        Taken + Poured - ToSea + FromSea - Lost - Dried + Smoothed - Soaked - FrozenTook;

    /// <summary>
    /// A worklist spread of head. Seeds are spans that hold water or are sea and that are sea, have
    /// an unbounded ceiling (int.MaxValue / 2 or above) or are not full. A seed's head passes over
    /// links into full, bounded, non-sea neighbours while it is above the link's sill, and each
    /// span keeps the highest head it reaches. A full span whose head then exceeds its ceiling gets
    /// Cap + (head - Ceil) * Block / Stiff. For example, head 2 above the ceiling with Stiff 6 adds
    /// Block / 3. The added water is booked to Taken, and the return value is the number of spans
    /// raised.
    /// </summary>
    public int PressFull()
    {
        var heads = new Dictionary<Span, double>();
        var queue = new Queue<Span>();
        foreach (Column column in Columns())
        {
            foreach (Span span in column.Spans)
            {
                if (!span.Sea && span.V == 0)
                    continue;
                if (span.Sea || span.Ceil >= int.MaxValue / 2 || span.V < span.Cap)
                {
                    heads[span] = Head(span);
                    queue.Enqueue(span);
                }
            }
        }
        while (queue.Count > 0)
        {
            Span span = queue.Dequeue();
            double head = heads[span];
            foreach (Link link in span.Links)
            {
                Span other = link.A == span ? link.B : link.A;
                if (other.Sea || other.Ceil >= int.MaxValue / 2 || other.V < other.Cap || head <= link.Sill)
                    continue;
                // A span is requeued whenever a higher head reaches it, so it can be dequeued more
                // than once. Heads only rise, and every head comes from a seed, so the loop ends.
                // !(known >= head) is also true when known is NaN.
                if (!heads.TryGetValue(other, out double known) || !(known >= head))
                {
                    heads[other] = head;
                    queue.Enqueue(other);
                }
            }
        }
        int pressed = 0;
        foreach (KeyValuePair<Span, double> entry in heads)
        {
            Span span = entry.Key;
            if (span.Sea || span.Ceil >= int.MaxValue / 2 || span.V < span.Cap || entry.Value <= span.Ceil)
                continue;
            // The cast truncates toward zero, so a fraction of a unit of pressed water is dropped.
            long full = span.Cap + (long)((entry.Value - span.Ceil) * Block / Stiff);
            if (full > span.V)
            {
                Taken += full - span.V;
                span.V = full;
                span.Made = full;
                pressed++;
            }
        }
        return pressed;
    }

    /// <summary>
    /// Calls Volume first, which catches up sleeping tiles, so taking a fingerprint changes state.
    /// Per-span hashes are added rather than chained, which makes the result independent of
    /// dictionary iteration order. Each span mixes X (times the golden-ratio constant), Z, Floor
    /// and water.
    /// </summary>
    public ulong Fingerprint()
    {
        Volume();
        ulong hash = 0;
        foreach (Tile tile in _tiles.Values)
        {
            foreach (Column column in tile.Made)
            {
                foreach (Span span in column.Spans)
                {
                    if (span.Sea)
                        continue;
                    long water = Water(span);
                    if (water != 0)
                        hash += Mix64(Mix64(Mix64((uint)column.X * 11400714819323198485UL ^ (uint)column.Z)
                            ^ (uint)span.Floor) ^ (ulong)water);
                }
            }
        }
        // Each counter gets its own multiplier, so swapping the values of two counters changes the
        // hash.
        hash ^= Mix64((ulong)Poured) ^ Mix64((ulong)(ToSea * 3)) ^ Mix64((ulong)(FromSea * 5))
            ^ Mix64((ulong)(Lost * 7)) ^ Mix64((ulong)(Dried * 11)) ^ Mix64((ulong)(Taken * 13));
        // Soaked is mixed in only when nonzero, so a zero Soaked leaves the hash exactly as if the
        // term were absent.
        if (Soaked != 0)
            hash ^= Mix64((ulong)(Soaked * 17));
        return hash;
    }

    /// <summary>
    /// The SplitMix64 finaliser: add the golden-ratio increment, then three xor-shift and multiply
    /// rounds.
    /// </summary>
    static ulong Mix64(ulong z)
    {
        z += 11400714819323198485UL;
        z = (z ^ (z >> 30)) * 13787848793156543929UL;
        z = (z ^ (z >> 27)) * 10723151780598845931UL;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// Lazy enumeration over live dictionaries. A Get call that adds a tile during iteration
    /// modifies _tiles, which a Dictionary enumerator does not allow.
    /// </summary>
    public IEnumerable<Column> Columns()
    {
        foreach (Tile tile in _tiles.Values)
            foreach (Column column in tile.Made)
                yield return column;
    }

    internal long CallUps { get; private set; }

    /// <summary>
    /// Returns null except on the last step of a window. Tiles are sorted by their Unslept bits.
    /// Bit 1 counts as JustWoken. If bit 4 is clear, the first of bits 2, 8 and 16 that is set
    /// picks Woken, LeaksHeld or Runs, and otherwise Other. If bit 4 is set, the tile is treated as
    /// unsteady and examined further. Both key sets are then grouped into connected areas.
    /// </summary>
    internal AwakeCensus CensusOfAwake()
    {
        if (Steps % Window != Window - 1)
            return null;
        var census = new AwakeCensus { Step = Steps, Awake = _awake.Count, InModel = _tiles.Count };
        var awakeKeys = new HashSet<long>();
        var unsteadyKeys = new HashSet<long>();
        long meanMost = EpsMean * Window;
        foreach (Tile tile in _awake)
        {
            awakeKeys.Add(tile.Key);
            byte why = tile.Unslept;
            if ((why & 1) != 0)
                census.JustWoken++;
            else if ((why & 4) == 0)
            {
                if ((why & 2) != 0)
                    census.Woken++;
                else if ((why & 8) != 0)
                    census.LeaksHeld++;
                else if ((why & 16) != 0)
                    census.Runs++;
                else
                    census.Other++;
            }
            else
            {
                unsteadyKeys.Add(tile.Key);
                if ((why & 2) != 0)
                    census.UnsteadyWoken++;
                LookAtUnsteady(tile, meanMost, census);
            }
        }
        Group(awakeKeys, out census.Groups, out census.Biggest, out census.MinX, out census.MinZ, out census.MaxX, out census.MaxZ);
        Group(unsteadyKeys, out census.UnsteadyGroups, out census.UnsteadyBiggest, out census.UMinX, out census.UMinZ, out census.UMaxX, out census.UMaxZ);
        return census;
    }

    /// <summary>
    /// Looks only at the tile's active spans whose sState bit 1 is clear. A span's ratio is
    /// max(|sAcc| / meanMost, sPeak / EpsPeak). For example, |sAcc| = 3840 with meanMost 1920 and
    /// sPeak 1500 with EpsPeak 3000 gives max(2, 0.5) = 2. A tile with no eligible span still
    /// counts under Peak and then returns before the worst-span buckets.
    /// </summary>
    void LookAtUnsteady(Tile tile, long meanMost, AwakeCensus census)
    {
        bool overMean = false;
        bool withSpring = false;
        int worst = -1;
        double worstRatio = -1;
        for (int i = 0; i < tile.ActSpanCount; i++)
        {
            int id = tile.ActSpans[i];
            if ((sState[id] & 1) != 0)
                continue;
            withSpring |= sSource[id] != 0;
            long acc = Math.Abs(sAcc[id]);
            overMean |= acc > meanMost;
            double ratio = Math.Max((double)acc / meanMost, (double)sPeak[id] / EpsPeak);
            if (ratio > worstRatio)
            {
                worstRatio = ratio;
                worst = id;
            }
        }
        if (overMean)
            census.Mean++;
        else
            census.Peak++;
        if (withSpring)
            census.WithSpring++;
        if (worst < 0)
            return;
        if (overMean)
        {
            if (sAcc[worst] > 0)
                census.Rising++;
            else
                census.Falling++;
        }
        // The buckets work by threshold: ratios below 2 count as OverTwice, 2 up to but not
        // including 10 count as OverTen, and 10 or more count as OverMore, so the ratio of 2 above
        // lands in OverTen.
        if (worstRatio < 2)
            census.OverTwice++;
        else if (worstRatio < 10)
            census.OverTen++;
        else
            census.OverMore++;
        Span span = _spans[worst];
        // A closed span at or above capacity counts as full. Otherwise depth decides: under 100000
        // units is film, under one Block is shallow, and the rest is deep.
        if (!sOpen[worst] && sV[worst] >= sCap[worst])
            census.WorstFull++;
        else if (sV[worst] < 100000L)
            census.WorstFilm++;
        else if (sV[worst] < Block)
            census.WorstShallow++;
        else
            census.WorstDeep++;
        bool besideHeld = false;
        bool besideSea = false;
        bool atBorder = false;
        foreach (Link link in span.Links)
        {
            Span other = link.A == span ? link.B : link.A;
            besideHeld |= sHeldSpan[other.Id] || link.HeldIn != 0;
            besideSea |= other.Sea;
            // A neighbour whose column belongs to another tile marks the worst span as lying on
            // the tile border.
            atBorder |= other.Col.Tile != tile;
        }
        if (besideHeld)
            census.WorstBesideHeld++;
        if (besideSea)
            census.WorstBesideSea++;
        if (atBorder)
            census.WorstAtBorder++;
    }

    /// <summary>
    /// Breadth-first flood fill over tile keys, joining keys that differ by one of the Sides
    /// offsets. It counts the groups and reports the block bounds of the largest. A tie keeps the
    /// group found first, because the comparison is strict. An empty set leaves every output at 0.
    /// Tiles 2 to 3 in x give minX = 32 and maxX = 63.
    /// </summary>
    static void Group(HashSet<long> keys, out int groups, out int biggest, out int minX, out int minZ, out int maxX, out int maxZ)
    {
        groups = biggest = 0;
        minX = minZ = maxX = maxZ = 0;
        var seen = new HashSet<long>();
        var queue = new Queue<long>();
        foreach (long start in keys)
        {
            if (!seen.Add(start))
                continue;
            groups++;
            int size = 0;
            int loX = int.MaxValue, loZ = int.MaxValue;
            int hiX = int.MinValue, hiZ = int.MinValue;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                long key = queue.Dequeue();
                int tx = (int)(key >> 32);
                // Casting through uint recovers the signed z tile packed by KeyOf.
                int tz = (int)(uint)key;
                size++;
                loX = Math.Min(loX, tx);
                loZ = Math.Min(loZ, tz);
                hiX = Math.Max(hiX, tx);
                hiZ = Math.Max(hiZ, tz);
                foreach (var (dx, dz) in Sides)
                {
                    long next = ((long)(tx + dx) << 32) | (uint)(tz + dz);
                    if (keys.Contains(next) && seen.Add(next))
                        queue.Enqueue(next);
                }
            }
            if (size > biggest)
            {
                biggest = size;
                minX = loX << 4;
                minZ = loZ << 4;
                maxX = ((hiX + 1) << 4) - 1;
                maxZ = ((hiZ + 1) << 4) - 1;
            }
        }
    }

    /// <summary>
    /// Computes volume and books as they would be after catching up, but leaves the live counters
    /// untouched. Copies of the counters are advanced by each sleeping tile's per-step rates times
    /// its missed steps, and sleeping spans are read through WaterAsleep, which adds to the local
    /// lost. Taken and FrozenTook are used as they stand. When into is null, no readings are
    /// produced. Returns whether the two totals match.
    /// </summary>
    internal bool ReadAsSaved(List<SpanReading> into, out long volume, out long books)
    {
        into?.Clear();
        _saveShares.Clear();
        _sharedPools.Clear();
        long lost = Lost;
        long poured = Poured;
        long toSea = ToSea;
        long fromSea = FromSea;
        long dried = Dried;
        long smoothed = Smoothed;
        long soaked = Soaked;
        volume = 0;
        foreach (Tile tile in _tiles.Values)
        {
            bool asleep = !tile.Awake && tile.SleptAt >= 0;
            long slept = asleep ? Steps - tile.SleptAt : 0;
            if (slept > 0)
            {
                // The sign of SeaRate picks the direction. A SeaRate of 4 over 10 slept steps adds
                // 40 to toSea, and -3 over 10 adds 30 to fromSea.
                if (tile.SeaRate > 0)
                    toSea += tile.SeaRate * slept;
                else
                    fromSea -= tile.SeaRate * slept;
                poured += tile.SourceRate * slept;
                dried += tile.DryRate * slept;
                smoothed += tile.SmoothRate * slept;
                soaked += tile.SoakRate * slept;
            }
            foreach (Column column in tile.Made)
            {
                foreach (Span span in column.Spans)
                {
                    long water = span.Sea ? 0 : asleep ? WaterAsleep(span, slept, ref lost) : span.V;
                    volume += water;
                    if (into == null)
                        continue;
                    // Sums the magnitude of each live link's per-step amount. If either end's tile
                    // is awake, this comes from the current rate Q; otherwise it is the link's
                    // stored Frozen amount. The total is halved when stored as Through.
                    long through = 0;
                    foreach (Link link in span.Links)
                    {
                        if (link.Dead)
                            continue;
                        through += Math.Abs(link.A.Col.Tile.Awake || link.B.Col.Tile.Awake
                            ? (long)Math.Round(link.Q * Dt * Block)
                            : link.Frozen);
                    }
                    into.Add(new SpanReading
                    {
                        X = column.X,
                        Z = column.Z,
                        Floor = span.Floor,
                        Water = water,
                        Cap = span.Cap,
                        Held = sHeldSpan[span.Id],
                        Sea = span.Sea && !sHeldSpan[span.Id],
                        HeldLevel = sSeaHead[span.Id],
                        Made = span.Made,
                        Through = through / 2,
                        Source = span.Source != 0
                    });
                }
            }
        }
        _saveShares.Clear();
        _sharedPools.Clear();
        books = Taken + poured - toSea + fromSea - lost - dried + smoothed - soaked - FrozenTook;
        return volume == books;
    }

    /// <summary>
    /// Marks tiles with a reason code. An awake tile gets 1, a moved tile 2 and a drifting tile 3.
    /// A tile not yet marked that holds a member of a pool whose Gain or N differs from its saved
    /// values gets 4. Finally every existing neighbour of a marked tile gets 5, one ring only.
    /// </summary>
    internal void CensusOfMoved(Dictionary<long, byte> why)
    {
        why.Clear();
        foreach (Tile tile in _tiles.Values)
        {
            if (tile.Awake)
                why[tile.Key] = 1;
            else if (tile.Moved)
                why[tile.Key] = 2;
            else if (Drifts(tile))
                why[tile.Key] = 3;
        }
        foreach (Pool pool in _pools)
        {
            if (pool.Gain == pool.SavedGain && pool.N == pool.SavedN)
                continue;
            foreach (Span span in pool.Members)
            {
                if (span.Pool == pool && !why.ContainsKey(span.Col.Tile.Key))
                    why[span.Col.Tile.Key] = 4;
            }
        }
        // The keys are copied first because the loop adds entries to why, and neighbours added
        // with code 5 are not expanded again.
        foreach (long key in new List<long>(why.Keys))
        {
            int tx = (int)(key >> 32);
            int tz = (int)(uint)key;
            foreach (var (dx, dz) in Sides)
            {
                long next = ((long)(tx + dx) << 32) | (uint)(tz + dz);
                if (_tiles.ContainsKey(next) && !why.ContainsKey(next))
                    why[next] = 5;
            }
        }
    }

    /// <summary>
    /// Runs only when a Horizon census exists and at a window end. An awake tile's track restarts
    /// when the tile is not settled, has no track, or Same reports that its spans or links changed.
    /// Otherwise the run is extended and each horizon whose length in windows has passed is scored
    /// and reset. Tracks of tiles that are no longer awake are removed at the end.
    /// </summary>
    internal void ObserveHorizons()
    {
        HorizonCensus census = Horizon;
        if (census == null || Steps % Window != Window - 1)
            return;
        census.Ends++;
        if (_horizonTracks == null)
            _horizonTracks = new Dictionary<long, HorizonTrack>();
        long window = Steps / Window;
        // A positive EpsMean on the census overrides the model's own value.
        long meanMost = (census.EpsMean > 0 ? census.EpsMean : EpsMean) * Window;
        var seen = new HashSet<long>();
        foreach (Tile tile in _awake)
        {
            seen.Add(tile.Key);
            bool settled = (tile.Unslept & 3) == 0;
            bool unsteady = (tile.Unslept & 4) != 0;
            if (settled && unsteady)
                CountUnsteady(tile, meanMost, census);
            HorizonTrack track;
            if (!settled || !_horizonTracks.TryGetValue(tile.Key, out track) || !Same(track.Spans, track.Links, tile))
            {
                _horizonTracks[tile.Key] = BeginTrack(tile);
            }
            else
            {
                track.Run++;
                for (int i = 0; i < track.Links.Length; i++)
                {
                    Link link = track.Links[i];
                    // An accumulated amount counts only when it is stamped with the current window
                    // index; older ones read as 0.
                    long amount = link.AccWindow == window ? link.AmtAcc : 0;
                    for (int h = 1; h < Horizons.Length; h++)
                        track.Amounts[h][i] += amount;
                }
                // Horizon 0 is scored from this window's distance alone, while the longer horizons
                // add link amounts and sum per-window distances over their span.
                double furthest = Furthest(track, 0);
                if (unsteady)
                    Agree(track, 0, window, census);
                for (int h = 0; h < Horizons.Length; h++)
                {
                    if (h > 0)
                    {
                        track.Steps[h] += Window;
                        track.WindowsFurthest[h] += furthest;
                    }
                    if (track.Run - track.Began[h] < Horizons[h])
                        continue;
                    double distance = h == 0 ? furthest : Furthest(track, h);
                    int bound = 0;
                    // The bucket is the index of the first bound not below the distance, or
                    // HorizonBounds.Length past the last one. A distance equal to a bound stays in
                    // that bound's bucket.
                    while (bound < HorizonBounds.Length && distance > HorizonBounds[bound])
                        bound++;
                    census.Within[h, bound]++;
                    census.Distances[h].Add(distance);
                    if (h > 0)
                    {
                        if (track.WindowsFurthest[h] > 0)
                            census.Trend[h].Add(distance / track.WindowsFurthest[h]);
                        if (unsteady)
                            Agree(track, h, window, census);
                    }
                    // Restarts the horizon from the current span volumes, so the next measurement
                    // begins here.
                    for (int s = 0; s < track.Spans.Length; s++)
                        track.Start[h][s] = track.Spans[s].V;
                    track.Began[h] = track.Run;
                    track.WindowsFurthest[h] = 0;
                    if (h > 0)
                    {
                        Array.Clear(track.Amounts[h], 0, track.Amounts[h].Length);
                        track.Steps[h] = 0;
                    }
                }
            }
        }
        foreach (long key in new List<long>(_horizonTracks.Keys))
        {
            if (!seen.Contains(key))
                _horizonTracks.Remove(key);
        }
    }

    /// <summary>
    /// Checks the same spans as LookAtUnsteady, those with sState bit 1 clear, and puts the tile
    /// into exactly one of four buckets depending on whether any span exceeds the mean threshold,
    /// the peak threshold, both, or neither.
    /// </summary>
    void CountUnsteady(Tile tile, long meanMost, HorizonCensus census)
    {
        bool overMean = false;
        bool overPeak = false;
        for (int i = 0; i < tile.ActSpanCount; i++)
        {
            int id = tile.ActSpans[i];
            if ((sState[id] & 1) != 0)
                continue;
            overMean |= Math.Abs(sAcc[id]) > meanMost;
            overPeak |= sPeak[id] > EpsPeak;
        }
        if (overMean && overPeak)
            census.Both++;
        else if (overMean)
            census.MeanAlone++;
        else if (overPeak)
            census.PeakAlone++;
        else
            census.Steady++;
    }

    /// <summary>
    /// Snapshots every span of the tile's made columns and the tile's live links. Each horizon gets
    /// a starting volume per span and zeroed link amounts, and every Began entry is 0.
    /// </summary>
    HorizonTrack BeginTrack(Tile tile)
    {
        var spans = new List<Span>();
        foreach (Column column in tile.Made)
            spans.AddRange(column.Spans);
        var track = new HorizonTrack
        {
            Spans = spans.ToArray(),
            Index = new Dictionary<Span, int>(),
            Links = LinksOf(tile, spans).ToArray(),
            Start = new long[Horizons.Length][],
            Amounts = new long[Horizons.Length][],
            Steps = new long[Horizons.Length],
            Began = new int[Horizons.Length],
            WindowsFurthest = new double[Horizons.Length]
        };
        for (int i = 0; i < track.Spans.Length; i++)
            track.Index[track.Spans[i]] = i;
        for (int h = 0; h < Horizons.Length; h++)
        {
            track.Start[h] = new long[track.Spans.Length];
            for (int s = 0; s < track.Spans.Length; s++)
                track.Start[h][s] = track.Spans[s].V;
            track.Amounts[h] = new long[track.Links.Length];
        }
        return track;
    }

    /// <summary>
    /// For spans of this tile, a live link is added when it is seen from its A end, or from its B
    /// end when A lies in another tile, so a link with both ends inside the tile is listed only
    /// once.
    /// </summary>
    static List<Link> LinksOf(Tile tile, List<Span> spans)
    {
        var links = new List<Link>();
        foreach (Span span in spans)
        {
            foreach (Link link in span.Links)
            {
                if (link.Dead)
                    continue;
                if (link.A == span || link.A.Col.Tile != tile)
                    links.Add(link);
            }
        }
        return links;
    }
}
