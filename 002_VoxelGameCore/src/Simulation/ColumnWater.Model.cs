/*
 * Builds water columns on demand from a world reader and splits each one into spans between solid
 * cells. It then links every pair of side-by-side spans that overlap in height. All span and link
 * state sits in parallel arrays indexed by Id; the arrays grow by doubling and Defragment
 * renumbers them. Each Step runs the awake tiles through gather, flow, scaling, move and
 * statistics passes, on a Crew when Threads is above one. Links whose far end was not gathered
 * take a slower per-object path instead. At the end of each window, tiles that held steady sleep
 * together on balanced frozen link rates, and deep flat spans merge into pools. Alarms, level
 * checks and incoming flow wake them and replay the missed steps, while every gain or loss of
 * water is booked into counters that Books sums.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VoxelGame.Core.Protocol;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// Water held as spans of open cells in columns, grouped in sixteen by sixteen tiles. Neighbouring spans exchange flow through links; tiles that hold still go to sleep on frozen rates and are caught up when woken.
/// Every unit is a millionth of a block.
/// </summary>
internal sealed partial class ColumnWater
{
    /// <summary>
    /// Span volumes, link amounts and per-step rates are all longs in this unit, so half a cell of
    /// water is 500,000.
    /// </summary>
    public const long Block = 1000000L;

    /// <summary>The eighths a full cell of water shows as, the steps of a cell level read from the world.</summary>
    public const int WaterUnitsPerBlock = 8;

    /// <summary>A span ceiling at or above this is open to the sky: open spans are kept with <see cref="int.MaxValue"/>.</summary>
    public const int Unbounded = int.MaxValue / 2;
    /// <summary>
    /// Scales the damping brake in the flow update. With Damping 0.99 and a depth of 1, at most
    /// 0.01 × 0.02 × 1 = 0.0002 is taken off a link's settled flow in one step.
    /// </summary>
    internal const double DampSpeed = 0.02;
    /// <summary>
    /// Fixed copies of the instance fields' starting values. The static MouthRise and FallABlock
    /// read these because they have no instance to read from.
    /// </summary>
    internal const double DefaultDt = 0.1, DefaultG = 9.81, DefaultManning = 0.035, DefaultDepthCap = 1.5, DefaultMinFrictionDepth = 0.1, DefaultDamping = 0.99, DefaultTheta = 0.7;
    /// <summary>
    /// Mean link flows smaller than this many units a step count as zero when tiles go to sleep. In
    /// LeaksHeld, a link touching a held span counts as leaking once its mean reaches this value.
    /// </summary>
    private const long MeanZero = 2;
    /// <summary>
    /// Tiles are keyed by x &gt;&gt; 4 and z &gt;&gt; 4. The low four bits of each coordinate pick
    /// one of a tile's 256 columns.
    /// </summary>
    internal const int TileShift = 4;
    /// <summary>
    /// Codes in the byte buffer that an IColumnReader fills. Any other value is a water level in
    /// eighths of a cell, and zero means dry.
    /// </summary>
    internal const byte SolidCell = 255, SeaCell = 254;
    /// <summary>
    /// Flags in sState. Span setters call Touched only when a flag other than SeaBit is set, which
    /// is why they test sState &gt; 1.
    /// </summary>
    internal const byte SeaBit = 1, IdleBit = 2, UnmadeBit = 4;
    /// <summary>
    /// Number of equal steps in the friction table between MinFrictionDepth and DepthCap. It is
    /// also the smallest growth in new ids that sets off Defragment.
    /// </summary>
    internal const int FrictionCells = 4096;

    /// <summary>
    /// Fills one byte per cell, from MinY upward, for one column. BuildSpans passes the same shared
    /// _cells buffer on every call.
    /// </summary>
    internal interface IColumnReader { void Read(int x, int z, byte[] cells); }

    /// <summary>
    /// When Kernels is set, each member here is called in place of GatherSpans, FlowRange,
    /// ClosedScale, ClosedRoom, FastMove or StatsSpans, with the same arguments.
    /// </summary>
    internal interface IKernels
    {
        void Gather(ColumnWater water, int[] spans, int count, int[] wet, out long poured, out long dried, out long soaked, out int wetCount);
        void Flow(ColumnWater water, int[] links, int from, int to, bool sumOut);
        bool ClosedScale(ColumnWater water, int[] links, int count);
        void ClosedRoom(ColumnWater water, int[] links, int count);
        void Move(ColumnWater water, int[] links, int count, int window, bool scale, ref long toSea, ref long fromSea);
        bool Stats(ColumnWater water, int[] spans, int count, bool fresh, bool windowEnds, long meanMost, int[] draw, out int drawCount);
    }

    /// <summary>
    /// Adapts two per-cell callbacks to IColumnReader. Solid wins first; then a negative water
    /// value reads as sea, and any other value is cast to a byte level. With no water callback,
    /// every open cell reads as dry.
    /// </summary>
    private sealed class CellReader : IColumnReader
    {
        private readonly Func<int, int, int, bool> _solid;
        private readonly Func<int, int, int, int> _water;
        private readonly int _minY;
        public CellReader(Func<int, int, int, bool> solid, Func<int, int, int, int> water, int minY)
        { _solid = solid; _water = water; _minY = minY; }
        public void Read(int x, int z, byte[] cells)
        {
            for (int i = 0; i < cells.Length; i++)
            {
                int y = _minY + i;
                if (_solid(x, y, z)) { cells[i] = SolidCell; continue; }
                int w = _water == null ? 0 : _water(x, y, z);
                cells[i] = w < 0 ? SeaCell : (byte)w;
            }
        }
    }

    /// <summary>
    /// The buffer holds maxY − minY bytes, one per cell, so only cells from minY up to just below
    /// maxY are ever read.
    /// </summary>
    public ColumnWater(Func<int, int, int, bool> solid, Func<int, int, int, int> water, int minY, int maxY, double seaLevel = double.NegativeInfinity)
        : this(new CellReader(solid, water, minY), minY, maxY, seaLevel) { }
    public ColumnWater(IColumnReader world, int minY, int maxY, double seaLevel = double.NegativeInfinity)
    { _world = world; _cells = new byte[maxY - minY]; MinY = minY; MaxY = maxY; SeaLevel = seaLevel; }
    public int MinY, MaxY;
    /// <summary>
    /// The head given to any span that becomes sea (see Span.Sea). BuildSpans also fills a flooded
    /// full closed span up to this level.
    /// </summary>
    public double SeaLevel;

    /// <summary>
    /// Next free span and link ids. Ids are handed out in order and are only reused when Defragment
    /// renumbers everything from zero.
    /// </summary>
    private int _spanIds, _linkIds;
    private readonly IColumnReader _world;
    private readonly byte[] _cells;

    /// <summary>
    /// Running books of water. Sleeping tiles add to them only when CatchUp replays their rates,
    /// while BooksNow reports the totals including sleepers without touching them.
    /// </summary>
    public long Poured, ToSea, FromSea, Steps;
    public long LinksStepped, SlowStepped, ClosedStepped;
    public long WokenByAlarm, WokenByLevel, WokenByFlow, WokenFirst, Slept;
    public int ColumnCount, SpanCount, LinkCount;
    public int HeldColumns, Released;
    public long HeldNet;
    public int ReleasedForOwn;
    public int MadeFlowLinks, HeldInflowLinks;
    public long Lost, Dried, Smoothed, Taken, Soaked;
    /// <summary>
    /// _early is set for the wake checks at the start of Advance, so Wake counts one missed step
    /// fewer. _moving covers the flow and move passes, so a tile woken then records WokenAt and its
    /// frozen rates still apply for this step.
    /// </summary>
    private bool _early, _moving;
    /// <summary>
    /// Generation counters. Links and spans are marked by storing the current value, so no pass has
    /// to clear the marks of the last one.
    /// </summary>
    private int _stamp, _seen;
    public long PoolsDissolved, PoolsFormed, PoolsWoken, PoolsJoined, RunningSpans, PoolsRun;
    public int Defrags;
    private int _spansAtDefrag, _linksAtDefrag;
    private bool _anyIn, _inStep;
    /// <summary>
    /// Number of awake tiles that were gathered this step. Tiles woken later in the same step sit
    /// past this index and are not stepped until the next one.
    /// </summary>
    private int _borderCount, _borderClosedCount, _awakeNow;
    /// <summary>
    /// The index of the current window of Window steps. Link accumulators record which window they
    /// belong to and restart when it changes.
    /// </summary>
    private long _window;
    private bool _windowEnds;
    private Action<int> _gatherJob, _flowJob, _scaleJob, _roomJob, _moveJob, _statsJob;
    internal IKernels Kernels;
    private Crew _crew;
    private bool _crewed;
    internal double[] _friction;
    internal double _frictionPerCell;
    internal int SaveColumns, SaveSpans, SaveLinks;

    public double Dt = 0.1, G = 9.81, Manning = 0.035;
    public double DepthCap = 1.5;
    /// <summary>
    /// How steeply the head of a full closed span climbs above its ceiling. Each block of volume
    /// beyond Cap adds Stiff blocks of head, so 0.5 over Cap under a ceiling at 10 reads as head
    /// 13.
    /// </summary>
    public double Stiff = 6;
    public double MinFrictionDepth = 0.1, MinFlowDepth = 0.002, Damping = 0.99, Theta = 0.7;
    public long EpsVolume = 200;
    public int QuietSteps = 30;
    /// <summary>
    /// Steps per statistics window. Tiles are tested for sleep only on a window's last step, and
    /// only after a whole window has passed since their counters restarted.
    /// </summary>
    public int Window = 64;
    /// <summary>
    /// How far a live neighbour's smoothed level, or a pool's level, may move from its reference
    /// before the sleeping tile beside it is woken.
    /// </summary>
    public double LevelTol = 0.01;
    /// <summary>
    /// At a window's end a tile is steady only while each active span's summed net change stays
    /// within EpsMean per step of the window. No single step's change may exceed EpsPeak either.
    /// </summary>
    public long EpsMean = 30;
    public long EpsPeak = 3000;
    public int Threads = 1;

    /// <summary>
    /// Span state lives in parallel arrays indexed by Span.Id, and Span properties are views onto
    /// these slots. NewSpanId grows all of them together and Defragment reorders all of them
    /// together, so any new array has to be added to both.
    /// </summary>
    internal long[] sV = new long[256], sSource = new long[256], sNet = new long[256], sOut = new long[256], sIn = new long[256], sDry = new long[256];
    internal long[] sAcc = new long[256], sDryAcc = new long[256], sPeak = new long[256], sCap = new long[256], sHalf = new long[256];
    internal double[] sHead = new double[256], sRise = new double[256], sHeadIn = new double[256], sAvg = new double[256], sQin = new double[256], sQout = new double[256];
    internal byte[] sState = new byte[256];
    private Span[] _spans = new Span[256];
    internal int[] sFloor = new int[256], sCeil = new int[256];
    internal bool[] sSea = new bool[256], sNoIn = new bool[256], sOpen = new bool[256], sAvgSet = new bool[256];
    internal double[] sSeaHead = new double[256];
    internal bool[] sHeldSpan = new bool[256];
    internal long[] sHeldNet = new long[256], sHeldMade = new long[256];
    internal long[] sPicLo = new long[256], sPicHi = new long[256];
    internal long[] sSoakFast = new long[256], sSoakSlow = new long[256], sSoakLeft = new long[256], sSoakRate = new long[256];
    internal int[] sTold = new int[256];
    internal byte[] sToldFlow = new byte[256];
    internal double[] sToldThrough = new double[256];
    /// <summary>
    /// Per-link slots indexed by Link.Id. lA and lB hold span ids, which Defragment remaps after it
    /// renumbers the spans.
    /// </summary>
    internal int[] lA = new int[256], lB = new int[256], lSill = new int[256], lTop = new int[256], lAccWindow = new int[256];
    internal bool[] lIdle = new bool[256], lClosed = new bool[256];
    internal long[] lBorn = new long[256];
    internal double[] lQ = new double[256], lQp = new double[256], lReach = new double[256];
    internal long[] lAmt = new long[256], lFrozen = new long[256], lAmtAcc = new long[256];
    private Link[] _links = new Link[256];

    private readonly Dictionary<long, Tile> _tiles = new Dictionary<long, Tile>();
    /// <summary>
    /// The tiles stepped this step. Removal swaps in the last entry, so their order is not kept.
    /// </summary>
    private readonly List<Tile> _awake = new List<Tile>();
    private readonly List<Link> _stepLinks = new List<Link>();
    public double HeldTol = 0.0625;
    public double HeldFlowTol = 0.25;
    private readonly List<Column> _held = new List<Column>();
    public long DryDepth = 5000;
    public long DryAStep = 20;
    public bool SoaksIn = true;
    internal readonly List<Span> Wetted = new List<Span>();
    public long MaxDrift = 20000;
    public long WakeDrift = 2000;
    /// <summary>
    /// Pairs of (wake step, tile key), ordered by step. Advance wakes each tile whose step has
    /// come, and Wake removes the entry when a tile is woken sooner.
    /// </summary>
    private readonly SortedSet<(long, long)> _alarms = new SortedSet<(long, long)>();
    private readonly List<Tile> _sleepers = new List<Tile>();
    private readonly List<Link> _setLinks = new List<Link>();
    /// <summary>
    /// Spans whose inflowing links are all settled, in the order SleepTogether adjusts them.
    /// </summary>
    private readonly Queue<Span> _ready = new Queue<Span>();
    private readonly List<Span> _component = new List<Span>();
    public double FlatTol = 0.01;
    public long PoolDepth = 20000;
    public int MinPool = 16;
    private readonly List<Pool> _pools = new List<Pool>();
    private readonly HashSet<Tile> _poolTiles = new HashSet<Tile>();
    private readonly List<Span> _leaving = new List<Span>();
    private readonly List<Pool> _dissolve = new List<Pool>();
    public double RunSpeed = 0.02;
    private readonly Dictionary<Tile, (double Low, double High)> _edges = new Dictionary<Tile, (double, double)>();
    private readonly List<Link> _slow = new List<Link>();
    /// <summary>
    /// Border links of all awake tiles gathered for one step, run after the per-tile passes. The
    /// array only grows.
    /// </summary>
    private int[] _border = new int[1024];
    private int[] _borderClosed = new int[256];
    private readonly List<Column> _saveColumns = new List<Column>();
    private readonly List<long> _saveWater = new List<long>();
    private readonly Dictionary<Span, long> _saveShares = new Dictionary<Span, long>();
    private readonly HashSet<Pool> _sharedPools = new HashSet<Pool>();
    private readonly List<Span> _poolScratch = new List<Span>();
    private readonly List<long> _keysScratch = new List<long>();

    /// <summary>
    /// Returns zero for a non-positive or NaN flow or width, because the negated comparisons also
    /// catch NaN. For example, flow 0.2, width 1 and depth 1 give speed 2 and 0.15 × 2 / (9.81 × 1
    /// × 0.1) ≈ 0.306. Depth is clamped to 0.1..1.5 first.
    /// </summary>
    internal static double MouthRise(double flowAStep, double width, double depth)
    {
        if (!(flowAStep > 0) || !(width > 0)) return 0;
        double d = Math.Min(DefaultDepthCap, Math.Max(DefaultMinFrictionDepth, depth));
        double speed = flowAStep / (DefaultDt * width);
        return (1 - DefaultTheta) * 0.5 * speed / (DefaultG * d * DefaultDt);
    }

    /// <summary>
    /// Squared Manning slope plus the damping term, from the same defaults as the flow update.
    /// Speed 2 at depth 1 gives 0.07² + (0.01 × 0.02) / 0.981 ≈ 0.0051.
    /// </summary>
    internal static double FallABlock(double flowAStep, double width, double depth)
    {
        if (!(flowAStep > 0) || !(width > 0)) return 0;
        double d = Math.Min(DefaultDepthCap, Math.Max(DefaultMinFrictionDepth, depth));
        double speed = flowAStep / (DefaultDt * width);
        double root = CubeRoot(d);
        double slope = speed * DefaultManning / (d * root * root);
        double damp = (1 - DefaultDamping) * Math.Min(speed, DampSpeed * d);
        return slope * slope + damp / (DefaultG * d * DefaultDt);
    }

    /// <summary>
    /// Hands out the next id and doubles every span array once the id reaches their length; id 256
    /// grows them to 512. This relies on all span arrays having one length, which Reorder also
    /// keeps.
    /// </summary>
    private int NewSpanId()
    {
        int id = _spanIds++;
        if (id < sV.Length) return id;
        int size = id * 2;
        Array.Resize(ref sV, size); Array.Resize(ref sSource, size); Array.Resize(ref sNet, size);
        Array.Resize(ref sOut, size); Array.Resize(ref sIn, size); Array.Resize(ref sDry, size);
        Array.Resize(ref sAcc, size); Array.Resize(ref sDryAcc, size); Array.Resize(ref sPeak, size);
        Array.Resize(ref sCap, size); Array.Resize(ref sHead, size); Array.Resize(ref sRise, size);
        Array.Resize(ref sHeadIn, size); Array.Resize(ref sAvg, size); Array.Resize(ref sHalf, size);
        Array.Resize(ref sQin, size); Array.Resize(ref sQout, size); Array.Resize(ref sState, size);
        Array.Resize(ref _spans, size);
        Array.Resize(ref sFloor, size); Array.Resize(ref sCeil, size);
        Array.Resize(ref sSea, size); Array.Resize(ref sNoIn, size); Array.Resize(ref sOpen, size); Array.Resize(ref sAvgSet, size);
        Array.Resize(ref sSeaHead, size);
        Array.Resize(ref sHeldSpan, size); Array.Resize(ref sHeldNet, size); Array.Resize(ref sHeldMade, size);
        Array.Resize(ref sPicLo, size); Array.Resize(ref sPicHi, size);
        Array.Resize(ref sSoakFast, size); Array.Resize(ref sSoakSlow, size); Array.Resize(ref sSoakLeft, size); Array.Resize(ref sSoakRate, size);
        Array.Resize(ref sTold, size); Array.Resize(ref sToldFlow, size); Array.Resize(ref sToldThrough, size);
        return id;
    }

    /// <summary>
    /// Same scheme as NewSpanId, for the per-link arrays.
    /// </summary>
    private int NewLinkId()
    {
        int id = _linkIds++;
        if (id < lA.Length) return id;
        int size = id * 2;
        Array.Resize(ref lA, size); Array.Resize(ref lB, size); Array.Resize(ref lSill, size); Array.Resize(ref lTop, size);
        Array.Resize(ref lAccWindow, size); Array.Resize(ref lIdle, size); Array.Resize(ref lClosed, size); Array.Resize(ref lBorn, size);
        Array.Resize(ref lQ, size); Array.Resize(ref lQp, size); Array.Resize(ref lReach, size);
        Array.Resize(ref lAmt, size); Array.Resize(ref lFrozen, size); Array.Resize(ref lAmtAcc, size);
        Array.Resize(ref _links, size);
        return id;
    }

    public int AwakeTiles => _awake.Count;
    public int TileCount => _tiles.Count;

    /// <summary>
    /// Packs tile x into the high 32 bits and tile z into the low 32 bits. The uint cast stops a
    /// negative z from sign-extending over x, and the arithmetic shift puts x = −1 in tile −1
    /// rather than 0.
    /// </summary>
    private static long KeyOf(int x, int z) => ((long)(x >> TileShift) << 32) | (uint)(z >> TileShift);

    private static int IndexOf(int x, int z)
    {
        const int mask = (1 << TileShift) - 1;
        // Low bits of x plus low bits of z times 16. For example, x = 17, z = −3 gives 1 + (13 <<
        // 4) = 209.
        return (x & mask) + ((z & mask) << TileShift);
    }

    /// <summary>
    /// +x, +z, −x, −z. Link ownership and saved link sides rely on the first two meaning the east
    /// and south neighbours.
    /// </summary>
    private static readonly (int, int)[] Sides = { (1, 0), (0, 1), (-1, 0), (0, -1) };

    /// <summary>
    /// Looks up a column without making it, and returns null for an unmade tile or column.
    /// </summary>
    public Column Find(int x, int z)
    {
        return _tiles.TryGetValue(KeyOf(x, z), out Tile tile) ? tile.Cols[IndexOf(x, z)] : null;
    }

    /// <summary>
    /// Makes the tile and column on first use and reads the column's spans from the world. It holds
    /// the column if Frontier asks, books its unheld water as Taken, links it and wakes its tile if
    /// it has water or sea. Hold must run before the Taken loop, because it empties held spans into
    /// their own books.
    /// </summary>
    public Column Get(int x, int z)
    {
        long tileKey = KeyOf(x, z);
        if (!_tiles.TryGetValue(tileKey, out Tile tile)) _tiles.Add(tileKey, tile = new Tile { Key = tileKey });
        int i = IndexOf(x, z);
        var col = tile.Cols[i];
        if (col != null) return col;
        col = new Column { X = x, Z = z, Tile = tile };
        tile.Cols[i] = col;
        // Made lists every column of the tile. Unmade keeps those whose neighbours MakeNeighbours
        // has not yet made.
        tile.Made.Add(col);
        tile.Unmade.Add(col);
        tile.SpansDirty = true;
        ColumnCount++;
        col.Spans = BuildSpans(col, fromWorld: true);
        SpanCount += col.Spans.Length;
        if (Frontier != null && Frontier(x, z)) Hold(col);
        foreach (var s in col.Spans) if (!sHeldSpan[s.Id]) { Taken += s.V; s.Made = s.V; }
        // made is true here so that MadeFlow can seed the flow of the new links.
        LinkWithNeighbours(col, true);
        foreach (var s in col.Spans) if (s.V > 0 || s.Sea) { Wake(tile); break; }
        return col;
    }

    public Func<int, int, bool> Frontier { get; set; }

    /// <summary>
    /// Turns each non-sea span that has water into a held sea span. Its water moves out of V and
    /// into Made, and flow through its links is then booked in sHeldNet. A full closed span takes
    /// the higher of its own head and the level of the open span above it.
    /// </summary>
    private void Hold(Column col)
    {
        double seaHead = double.NaN;
        // Ceil at or above Unbounded marks the open span. BuildSpans gives that ceiling only to
        // the top span, so at most one level is found.
        foreach (var y in col.Spans) if (!y.Sea && y.V > 0 && y.Ceil >= 1073741823) seaHead = y.Floor + (double)y.V / Block;
        bool held = false;
        foreach (var s in col.Spans) if (!s.Sea && s.V != 0)
        {
            double head = HeadOf(s, s.V);
            if (s.Ceil < 1073741823 && s.V >= s.Cap && !double.IsNaN(seaHead)) head = Math.Max(head, seaHead);
            s.Made = s.V;
            s.V = 0; s.Sea = true; sSeaHead[s.Id] = head; sHeldSpan[s.Id] = true; held = true;
        }
        if (!held) return;
        col.Held = true; _held.Add(col); HeldColumns++;
    }

    private void CheckHeld()
    {
        // Called every eighth step. Columns that stay held are compacted to the front of _held in
        // place, and the tail is cut off afterwards.
        int kept = 0;
        for (int h = 0; h < _held.Count; h++)
        {
            var held = _held[h];
            bool leaks = held.Leaks;
            foreach (var s in held.Spans)
            {
                if (!sHeldSpan[s.Id]) continue;
                // A held span leaks once its net inflow strays more than HeldTol blocks (62,500
                // units by default) from what was already made.
                if (Math.Abs(sHeldNet[s.Id] - sHeldMade[s.Id]) > HeldTol * Block) leaks = true;
                foreach (var link in s.Links)
                {
                    var other = link.A == s ? link.B : link.A;
                    if (other.Sea) continue;
                    // For an awake neighbour the smoothed level is compared rather than the raw
                    // head, so passing ripples do not release the column.
                    double otherHead = other.Col.Tile.Awake && sAvgSet[other.Id] ? sAvg[other.Id] : Head(other);
                    double made = HeadOf(other, other.Made);
                    // A fed link gets the looser HeldFlowTol. Nothing counts while both the
                    // neighbour and the held head stay at or below the sill.
                    if (Math.Abs(otherHead - made) > (link.HeldIn != 0 ? HeldFlowTol : HeldTol) && Math.Max(otherHead, sSeaHead[s.Id]) > link.Sill) leaks = true;
                }
            }
            if (leaks) Release(held); else _held[kept++] = held;
        }
        _held.RemoveRange(kept, _held.Count - kept);
    }

    /// <summary>
    /// Stops holding a column, rebuilding its spans from the world and folding in what flowed into its held spans meanwhile.
    /// </summary>
    private void Release(Column col)
    {
        // The tile is woken first, so a sleeping tile is caught up before its spans are read.
        Wake(col.Tile);
        List<(int Floor, long Amount, bool Set)> releaseInflow = null;
        bool own = false;
        foreach (var s in col.Spans)
        {
            if (s.Sea && !sHeldSpan[s.Id]) continue;
            // For a held span the carried amount is its net inflow minus what was already made.
            // For an ordinary span of the column it is the whole volume, marked Set so the rebuilt
            // span takes it as it is.
            long inflow = sHeldSpan[s.Id] ? sHeldNet[s.Id] - sHeldMade[s.Id] : s.V;
            if (inflow != 0 || !sHeldSpan[s.Id]) (releaseInflow ??= new List<(int, long, bool)>()).Add((s.Floor, inflow, !sHeldSpan[s.Id]));
            own |= sHeldSpan[s.Id] && inflow != 0;
        }
        if (own) ReleasedForOwn++;
        col.Held = false; col.Leaks = false;
        Unlink(col);
        SpanCount -= col.Spans.Length; col.Spans = BuildSpans(col, fromWorld: true); SpanCount += col.Spans.Length;
        col.Tile.SpansDirty = true;
        // A rebuilt span with a matching floor either takes the carried volume (Set) or adds the
        // held inflow to what the world shows now, floored at zero. Only spans not set from
        // carried water add to Taken, so carried water is not booked twice.
        foreach (var s in col.Spans) { s.Made = s.V; bool set = false; if (releaseInflow != null && !s.Sea) foreach (var r in releaseInflow) if (r.Floor == s.Floor) { set = r.Set; s.V = r.Set ? r.Amount : Math.Max(0, s.V + r.Amount); } if (!set) Taken += s.V; }
        LinkWithNeighbours(col, true);
        Wake(col.Tile); col.Tile.UnmadeWet = true;
        HeldColumns--; Released++;
    }

    private Span[] BuildSpans(Column col, bool fromWorld)
    {
        // _cells is shared by every call, so BuildSpans may not run on two threads at once.
        var cells = _cells;
        _world.Read(col.X, col.Z, cells);
        var spans = new List<Span>();
        int floor = MinY, lo = MinY;
        // Splits the column at solid cells. Each span runs from its floor cell up to the next
        // solid cell, and a span reaching MaxY gets ceiling int.MaxValue and counts as open.
        while (floor < MaxY)
        {
            if (cells[floor - lo] == SolidCell) { floor++; continue; }
            int ceil = floor;
            while (ceil < MaxY && cells[ceil - lo] != SolidCell) ceil++;
            var span = new Span(this, col, floor, ceil >= MaxY ? int.MaxValue : ceil);
            SetSoak(span);
            if (fromWorld)
            {
                // An open span's cells are only scanned 512 up from its floor.
                int cellCeil = ceil >= MaxY ? Math.Min(MaxY, floor + 512) : ceil;
                for (int y = floor; y < cellCeil; y++)
                {
                    var c = cells[y - lo];
                    // Levels in eighths become volume: cells at 8 and 4 add 1,000,000 + 500,000 =
                    // 1,500,000. A single sea cell makes the whole span sea.
                    if (c == SeaCell) span.Sea = true;
                    else if (c != 0) span.V += c * Block / WaterUnitsPerBlock;
                }
                // A full closed span at or below sea level whose top cell FloodedBySea reports is
                // pressed to the sea. Its volume beyond Cap of (SeaLevel − ceil) × Block / Stiff
                // makes HeadOf return exactly SeaLevel.
                if (!span.Sea && ceil < MaxY && ceil <= SeaLevel && span.V >= sCap[span.Id] && FloodedBySea != null && FloodedBySea(col.X, ceil - 1, col.Z))
                    span.V = sCap[span.Id] + (long)((SeaLevel - ceil) * Block / Stiff);
            }
            // Sea spans hold no volume; their head comes from sSeaHead.
            if (span.Sea) span.V = 0;
            spans.Add(span);
            floor = ceil;
        }
        return spans.ToArray();
    }

    public Func<int, int, int, int, long> MadeFlow { get; set; }
    public Func<int, int, int, bool> FloodedBySea { get; set; }

    /// <summary>
    /// Free surface while the span is under capacity; above Cap the head climbs Stiff blocks per
    /// block over. Floor 3 with V 2,000,000 and Cap 5,000,000 gives head 5.0.
    /// </summary>
    private double HeadOf(Span s, long v) => v > s.Cap ? s.Ceil + Stiff * (v - s.Cap) / Block : s.Floor + (double)v / Block;

    /// <summary>
    /// Links a column's spans with those of the columns beside it.
    /// </summary>
    private void LinkWithNeighbours(Column col, bool made = false)
    {
        // Find misses columns not yet made, so each pair of columns is linked when the later of
        // the two is made or rebuilt.
        foreach (var (dx, dz) in Sides)
        {
            var other = Find(col.X + dx, col.Z + dz);
            if (other == null) continue;
            // The lower-and-west column owns the link.
            bool owner = col.X < other.X || (col.X == other.X && col.Z < other.Z);
            Link madeLink = null, heldLink = null;
            foreach (var a in col.Spans)
            {
                foreach (var b in other.Spans)
                {
                    // Two spans are linked only where they overlap in height. Spans 0..5 and
                    // 3..open give sill 3 and top 5.
                    int sill = Math.Max(a.Floor, b.Floor), top = Math.Min(a.Ceil, b.Ceil);
                    if (top <= sill) continue;
                    // A is the owner's span, so a positive amount moves water from the owner's
                    // side to the other.
                    var link = new Link(this, owner ? a : b, owner ? b : a, sill, top);
                    a.Links.Add(link);
                    b.Links.Add(link);
                    // Each link sits on both spans' lists and on the owning tile's Links. When its
                    // B end lies in another tile, that tile also lists it in Cross and must
                    // rebuild its link lists.
                    link.Owner.Links.Add(link);
                    link.Owner.LinksDirty = true;
                    if (link.B.Col.Tile != link.Owner) { link.B.Col.Tile.Cross.Add(link); link.B.Col.Tile.LinksDirty = true; }
                    LinkCount++;
                    // On each side, the open, unheld pair with the lowest sill receives the
                    // MadeFlow seed.
                    if (made && MadeFlow != null && !sHeldSpan[a.Id] && !sHeldSpan[b.Id] && sOpen[a.Id] && sOpen[b.Id] && (madeLink == null || sill < madeLink.Sill)) madeLink = link;
                    if (HeldInflow != null && sHeldSpan[a.Id] != sHeldSpan[b.Id])
                    {
                        var held = sHeldSpan[a.Id] ? a : b;
                        var unheld = held == a ? b : a;
                        if (!unheld.Col.Held && sOpen[held.Id] && sill < sSeaHead[held.Id] && (heldLink == null || sill < heldLink.Sill)) heldLink = link;
                    }
                }
            }
            if (madeLink != null)
            {
                long amt = MadeFlow(col.X, col.Z, dx, dz);
                // The seeded amount per step becomes a flow rate with sign in the link's A-to-B
                // sense. For example, 5,000 units a step with Dt 0.1 gives 0.05.
                if (amt != 0) { madeLink.Q = madeLink.Qp = (madeLink.A.Col == col ? 1 : -1) * amt / (Dt * Block); MadeFlowLinks++; }
            }
            if (heldLink != null)
            {
                var sea = sHeldSpan[heldLink.A.Id] ? heldLink.A : heldLink.B;
                var far = heldLink.A == sea ? heldLink.B : heldLink.A;
                long amt = HeldInflow(sea.Col.X, sea.Col.Z, far.Col.X - sea.Col.X, far.Col.Z - sea.Col.Z);
                // HeldIn is stored in the link's A-to-B sense, so a positive amt from HeldInflow
                // flows out of the held span. Both tiles are woken so the fed flow starts.
                if (amt != 0) { heldLink.HeldIn = heldLink.A == sea ? amt : -amt; HeldInflowLinks++; Wake(sea.Col.Tile); Wake(far.Col.Tile); }
            }
        }
    }

    public Func<int, int, int, int, long> HeldInflow { get; set; }

    /// <summary>
    /// Sums fed flows in two totals: flows running out of their held span go to junction, and flows
    /// running into it go to held.
    /// </summary>
    internal (long junction, long held) HeldFlows()
    {
        long junction = 0, held = 0;
        foreach (var t in _tiles.Values)
            foreach (var link in t.Links)
                if (!link.Dead && link.HeldIn != 0)
                    if ((link.HeldIn > 0) == sHeldSpan[link.A.Id]) junction += Math.Abs(link.HeldIn); else held += Math.Abs(link.HeldIn);
        return (junction, held);
    }

    private void Unlink(Column col)
    {
        // Marks every link of the column dead and drops it from the far span's list. Tile lists
        // keep dead links until Purge clears them in RebuildLinks or Defragment.
        foreach (var s in col.Spans)
        {
            foreach (var link in s.Links)
            {
                if (link.Dead) continue;
                link.Dead = true;
                link.Owner.LinksDirty = true;
                link.B.Col.Tile.LinksDirty = true;
                LinkCount--;
                var other = link.A == s ? link.B : link.A;
                other.Links.Remove(link);
                // The far tile is woken so that its next gather rebuilds its lists without the
                // dead link.
                Wake(other.Col.Tile);
            }
            s.Links.Clear();
        }
    }

    /// <summary>
    /// Rebuilds a column after its blocks changed, carrying its water and springs over into the new spans.
    /// </summary>
    public void Changed(int x, int z)
    {
        var col = Find(x, z);
        // A column not made yet is made only if some neighbour is already made. Otherwise the
        // change is ignored.
        if (col == null)
        {
            foreach (var (dx, dz) in Sides)
                if (Find(x + dx, z + dz) != null) { Get(x, z); return; }
            return;
        }
        if (col.Held) { TakeOver(x, z); return; }
        Wake(col.Tile);
        Unlink(col);
        var old = col.Spans;
        SpanCount -= old.Length;
        // fromWorld is false, so the world's water is not read again; the old spans' water is
        // poured into the new ones below.
        col.Spans = BuildSpans(col, fromWorld: false);
        col.Tile.SpansDirty = true;
        SpanCount += col.Spans.Length;
        foreach (var was in old)
        {
            if (was.Sea)
            {
                // Any new span overlapping an old sea span becomes sea.
                foreach (var s in col.Spans) if (s.Floor < was.Ceil && s.Ceil > was.Floor) s.Sea = true;
                continue;
            }
            long left = was.V;
            // Old water is shared out by height. Old span 2..10 holding 4 blocks has top 6. New
            // spans 2..4 and 5..10 then take 2 and 1 blocks, and the last block goes to the
            // nearest span at or above floor 2, here 2..4. Pressure volume above Cap is carried
            // over the same way, as leftover.
            double top = was.Floor + (double)Math.Min(was.V, was.Cap) / Block;
            foreach (var s in col.Spans)
            {
                double low = Math.Max(s.Floor, was.Floor);
                double high = Math.Min(s.Ceil >= 1073741823 ? double.MaxValue : s.Ceil, top);
                if (high <= low) continue;
                long put = Math.Min(left, (long)Math.Round((high - low) * Block));
                s.V += put;
                left -= put;
            }
            if (left > 0 && col.Spans.Length != 0)
            {
                Span nearest = null;
                foreach (var s in col.Spans) if (s.Floor >= was.Floor && (nearest == null || s.Floor < nearest.Floor)) nearest = s;
                // When no new span starts at or above the old floor, the highest new span takes
                // the leftover.
                if (nearest == null) foreach (var s in col.Spans) if (nearest == null || s.Floor > nearest.Floor) nearest = s;
                nearest.V += left;
                left = 0;
            }
            // Water is only lost when the column has no spans at all.
            Lost += left;
            // A spring moves to the new span that contains the old span's floor.
            foreach (var s in col.Spans) if (was.Source != 0 && s.Floor <= was.Floor && s.Ceil > was.Floor) s.Source = was.Source;
        }
        LinkWithNeighbours(col, false);
        Wake(col.Tile);
        foreach (var (dx, dz) in Sides)
        {
            var other = Find(x + dx, z + dz);
            if (other != null) Wake(other.Tile);
        }
    }

    public Func<int, int, int, (long, long, long)> SoakOf { get; set; }

    /// <summary>
    /// A span's soaking comes from SoakOf for its column and floor: a fast rate while some of left
    /// remains, then a slow rate. With no SoakOf, the span never soaks.
    /// </summary>
    private void SetSoak(Span span)
    {
        int id = span.Id;
        long fast, slow, left;
        if (SoakOf == null) { fast = 0; slow = 0; left = 0; }
        else (fast, slow, left) = SoakOf(span.Col.X, span.Col.Z, span.Floor);
        sSoakFast[id] = fast;
        sSoakSlow[id] = slow;
        sSoakLeft[id] = left;
        sSoakRate[id] = 0;
    }

    /// <summary>
    /// Rate taken per step, which SleepTogether freezes. It is zero for sea spans, dry spans or
    /// when soaking is off.
    /// </summary>
    private long SoakNow(Span s)
    {
        if (!SoaksIn || s.Sea || s.V <= 0) return 0;
        return sSoakLeft[s.Id] <= 0 ? sSoakSlow[s.Id] : sSoakFast[s.Id];
    }

    public Span SpanAt(int x, int y, int z)
    {
        foreach (var s in Get(x, z).Spans) if (s.Floor <= y && y < s.Ceil) return s;
        return null;
    }

    /// <summary>
    /// SpanAt makes the column if needed. A y in solid ground, or outside MinY..MaxY, finds no
    /// span, and the water is neither added nor booked.
    /// </summary>
    public void Pour(int x, int y, int z, long amount)
    {
        var s = SpanAt(x, y, z);
        if (s == null) return;
        s.V += amount;
        Poured += amount;
        Wake(s.Col.Tile);
    }

    /// <summary>
    /// Sets the amount added each step. GatherSpans pours it in before anything else happens to the
    /// span.
    /// </summary>
    public void Spring(int x, int y, int z, long amountAStep)
    {
        var s = SpanAt(x, y, z);
        if (s == null) return;
        s.Source = amountAStep;
        Wake(s.Col.Tile);
    }

    /// <summary>
    /// Taking is booked as negative Poured. It returns less than asked when the span holds less,
    /// and zero for sea spans.
    /// </summary>
    public long Take(int x, int y, int z, long amount)
    {
        var s = SpanAt(x, y, z);
        if (s == null || s.Sea || amount <= 0) return 0;
        Wake(s.Col.Tile);
        long took = Math.Min(amount, s.V);
        s.V -= took;
        Poured -= took;
        return took;
    }

    /// <summary>
    /// Reports false for a column that has not been made.
    /// </summary>
    public bool IsHeld(int x, int z) => Find(x, z)?.Held ?? false;

    public void TakeOver(int x, int z)
    {
        // Removed from _held first, because Release does not remove the column from that list.
        var col = Find(x, z);
        if (col == null || !col.Held) return;
        _held.Remove(col);
        Release(col);
    }

    /// <summary>
    /// Unlike Changed, this drops the column's water into Lost and takes the world's water anew as
    /// Taken.
    /// </summary>
    public void Reread(int x, int z)
    {
        var col = Find(x, z);
        if (col == null) return;
        if (col.Held) { TakeOver(x, z); return; }
        Wake(col.Tile);
        foreach (var s in col.Spans) if (!s.Sea) Lost += s.V;
        Unlink(col);
        SpanCount -= col.Spans.Length;
        col.Spans = BuildSpans(col, fromWorld: true);
        SpanCount += col.Spans.Length;
        col.Tile.SpansDirty = true;
        foreach (var s in col.Spans) { Taken += s.V; s.Made = s.V; }
        LinkWithNeighbours(col, true);
        Wake(col.Tile);
        col.Tile.UnmadeWet = true;
    }

    internal Span SpanById(int id) => _spans[id];
    internal IReadOnlyList<Tile> AwakeTileList => _awake;
    internal IReadOnlyList<Pool> PoolList => _pools;

    private void Wake(Tile tile)
    {
        // Quiet and Moved are reset even for a tile that is already awake, so a saved tile that
        // only woke is still written.
        tile.Quiet = 0;
        tile.Moved = true;
        if (tile.Awake) return;
        tile.Awake = true;
        _awake.Add(tile);
        tile.WokenAt = _moving ? Steps : -1;
        if (tile.SleptAt < 0) return;
        // During the early part of Advance, Steps has already moved on but this step's work has
        // not run, so one fewer step counts as missed. Slept at 100 and woken early in step 105
        // replays 4 steps.
        long missed = Steps - tile.SleptAt - (_early ? 1 : 0);
        _alarms.Remove((tile.WakeAt, tile.Key));
        tile.SleptAt = -1;
        CatchUp(tile, missed);
        // Pool members return to plain spans, each taking its share of the pool's gain.
        LeavePools(tile);
    }

    private void CatchUp(Tile tile, long missed)
    {
        // Replays the missed steps at the rates fixed in SleepTogether. Rate −100 over 30 missed
        // steps removes 3,000.
        if (missed <= 0) return;
        foreach (var c in tile.Made)
            foreach (var s in c.Spans)
            {
                long soaked = sSoakRate[s.Id] * missed;
                long left = sSoakLeft[s.Id];
                if (soaked > 0 && left > 0)
                {
                    long next = left > soaked ? left - soaked : 0;
                    sSoakLeft[s.Id] = next;
                    // Wetted collects spans whose remaining soak crossed an eighth-of-a-block
                    // step, so the world can be told.
                    if (UnitsLeft(left) != UnitsLeft(next)) Wetted.Add(s);
                }
                // A span that would go below zero is set to zero, and its shortfall, a negative
                // number, is added to Lost.
                if (!s.Sea && s.Rate != 0) s.V = CaughtUp(s.V, s.Rate * missed, ref Lost);
            }
        // A tile's sea rate books either to ToSea or FromSea according to its sign.
        if (tile.SeaRate > 0) ToSea += tile.SeaRate * missed; else FromSea -= tile.SeaRate * missed;
        Poured += tile.SourceRate * missed; Dried += tile.DryRate * missed; Smoothed += tile.SmoothRate * missed; Soaked += tile.SoakRate * missed;
    }

    /// <summary>
    /// Rounds soak left to the nearest eighth of a block; 187,500 gives 2.
    /// </summary>
    internal static long UnitsLeft(long left) => (left + 125000 / 2) / 125000;

    private static long CaughtUp(long v, long change, ref long lost)
    {
        if (v + change >= 0) return v + change;
        lost += v + change;
        return 0;
    }

    /// <summary>
    /// Integer share of a pool's gain; the last member (n = 1) takes all that remains.
    /// </summary>
    private static long ShareOf(long gain, int n) => n != 1 ? gain / n : gain;

    /// <summary>
    /// A tile still on frozen rates: asleep, or woken during this step's move phase after CatchUp
    /// has replayed the step.
    /// </summary>
    private bool IsFrozen(Tile tile) => !tile.Awake && tile.SleptAt >= 0 || tile.Awake && tile.WokenAt == Steps;

    /// <summary>
    /// Puts a set of still tiles to sleep together, freezing each link at a rate that balances what its spans gain and lose.
    /// </summary>
    private void SleepTogether(List<Tile> set)
    {
        _stamp++;
        _setLinks.Clear();
        // The window index a link's AmtAcc must carry for its mean to count.
        long win = Steps / Window;
        Slept += set.Count;
        foreach (var tile in set) tile.InSet = true;
        foreach (var tile in set)
            foreach (var col in tile.Made)
                foreach (var s in col.Spans) { s.Indeg = 0; sSoakRate[s.Id] = SoakNow(s); }
        foreach (var tile in set)
            for (int pass = 0; pass < 2; pass++)
                foreach (var link in pass == 0 ? tile.Links : tile.Cross)
                {
                    if (link.Dead || link.Stamp == _stamp) continue;
                    link.Stamp = _stamp;
                    _setLinks.Add(link);
                    var tileA = link.A.Col.Tile;
                    var tileB = link.B.Col.Tile;
                    // A link is fixed when its far end already sleeps outside this set and outside
                    // a pool. Its agreed frozen rate is then kept.
                    link.Fixed = !tileA.InSet && !tileA.Awake && tileA.SleptAt >= 0 && link.A.Pool == null || !tileB.InSet && !tileB.Awake && tileB.SleptAt >= 0 && link.B.Pool == null;
                    // A fed link is always fixed at its HeldIn amount.
                    if (link.HeldIn != 0)
                    {
                        link.Fixed = true;
                        link.Frozen = link.HeldIn;
                        link.RefA = link.A.AvgSet ? link.A.Avg : Head(link.A);
                        link.RefB = link.B.AvgSet ? link.B.Avg : Head(link.B);
                    }
                    if (link.Fixed) link.Mean = link.Frozen;
                    else
                    {
                        // Mean per step over the window, counted from its start or from the link's
                        // birth, whichever is later. With Window 64, now 703 and born 650, the
                        // window starts at 640 and AmtAcc is divided by 54.
                        link.Mean = link.AccWindow == win ? link.AmtAcc / (Steps - Math.Max(Math.Max(win * Window, 1), lBorn[link.Id]) + 1) : 0;
                        if (Math.Abs(link.Mean) < MeanZero) link.Mean = 0;
                        // Only flows between two spans of the set order the pass.
                        if (link.Mean != 0 && tileA.InSet && tileB.InSet && !link.A.Sea && !link.B.Sea) (link.Mean > 0 ? link.B : link.A).Indeg++;
                    }
                }
        _ready.Clear();
        foreach (var tile in set)
            foreach (var col in tile.Made)
                foreach (var s in col.Spans)
                    if (!s.Sea && s.Indeg == 0) _ready.Enqueue(s);
        // Spans are settled upstream first, in Kahn's order, so an adjusted outflow reaches the
        // span downstream before that span is balanced.
        while (_ready.Count > 0)
        {
            var s = _ready.Dequeue();
            long gain = s.Source - s.DryAcc / Math.Max(1, Window) - sSoakRate[s.Id];
            long loss = 0;
            Link biggest = null;
            foreach (var link in s.Links)
            {
                if (link.Dead) continue;
                long signed = link.B == s ? link.Mean : -link.Mean;
                if (signed >= 0 || link.Fixed) gain += signed;
                else
                {
                    loss -= signed;
                    if (biggest == null || Math.Abs(link.Mean) > Math.Abs(biggest.Mean)) biggest = link;
                }
            }
            // When a span's gain and loss are within 4:3 of each other, its outflows are scaled so
            // they use the gain up exactly. Gain 90 with outflows 40 and 60 gives 36 and 54. Any
            // rounding remainder goes to the largest outflow.
            if (loss > 0 && gain >= 0 && gain * 4 >= loss * 3 && gain * 3 <= loss * 4)
            {
                long given = 0;
                foreach (var link in s.Links)
                {
                    if (link.Dead || link.Fixed) continue;
                    long signed = link.B == s ? link.Mean : -link.Mean;
                    if (signed >= 0) continue;
                    long share = (long)((double)(-signed) * gain / loss);
                    link.Mean = link.B == s ? -share : share;
                    given += share;
                }
                if (biggest != null && given != gain) biggest.Mean += biggest.B == s ? -(gain - given) : gain - given;
            }
            foreach (var link in s.Links)
            {
                if (link.Dead || link.Fixed || link.Mean == 0) continue;
                var to = link.Mean > 0 ? link.B : link.A;
                // A downstream span is queued once its last inflow has been settled.
                if (to != s && !to.Sea && to.Col.Tile.InSet && link.A.Col.Tile.InSet && link.B.Col.Tile.InSet && --to.Indeg == 0) _ready.Enqueue(to);
            }
        }
        // Whatever imbalance is left after the local pass is spread over each connected group.
        BalanceWhole(set);
        foreach (var link in _setLinks)
        {
            if (link.Fixed) continue;
            // Reference heads are kept so SlowFlow can wake the tile once a live neighbour's level
            // moves more than LevelTol away.
            link.Frozen = link.Mean;
            link.RefA = link.A.AvgSet ? link.A.Avg : Head(link.A);
            link.RefB = link.B.AvgSet ? link.B.Avg : Head(link.B);
        }
        FormPools(set);
        foreach (var link in _setLinks)
        {
            // Pools touching any of these links must recompute their rate.
            if (link.A.Pool != null) link.A.Pool.Dirty = true;
            if (link.B.Pool != null) link.B.Pool.Dirty = true;
        }
        foreach (var tile in set)
        {
            tile.InSet = false;
            tile.Awake = false;
            tile.SleptAt = Steps;
            // Tile rates are rebuilt from scratch, for CatchUp and BooksNow.
            tile.SeaRate = 0; tile.SourceRate = 0; tile.DryRate = 0; tile.SmoothRate = 0; tile.SoakRate = 0;
            long soonest = long.MaxValue;
            foreach (var col in tile.Made)
                foreach (var s in col.Spans)
                {
                    long flow = 0;
                    // The span's net frozen flow; inflow is positive.
                    foreach (var link in s.Links) if (!link.Dead) flow += link.B == s ? link.Frozen : -link.Frozen;
                    if (s.Sea) { tile.SeaRate += flow; continue; }
                    long dry = s.DryAcc / Math.Max(1, Window);
                    long soak = sSoakRate[s.Id];
                    tile.SoakRate += soak;
                    if (soak > 0 && sSoakLeft[s.Id] > 0)
                    {
                        // Steps until soak left runs out, rounded up.
                        long soakedOut = (sSoakLeft[s.Id] + soak - 1) / soak;
                        if (soakedOut < soonest) soonest = soakedOut;
                    }
                    // A pooled span keeps Rate 0, because the pool's Gain carries its changes.
                    if (s.Pool != null) { s.Rate = 0; tile.SourceRate += s.Source; }
                    else
                    {
                        s.Rate = flow + s.Source - dry - soak;
                        tile.SourceRate += s.Source;
                        tile.DryRate += dry;
                        if (s.Rate != 0)
                        {
                            // Steps until the span's volume has drifted MaxDrift, emptied, or
                            // filled a closed span. For example, rate -100 with V 5,000 gives 50
                            // steps, and rate 100 in an open span gives 200.
                            long drifted = Math.Min(s.Rate < 0 ? s.V : s.Ceil < 1073741823 ? Math.Max(0, s.Cap - s.V) : MaxDrift, MaxDrift) / Math.Abs(s.Rate);
                            if (drifted < soonest) soonest = drifted;
                        }
                    }
                }
            // The tile wakes at the soonest drift or soak change, at least one step away. With no
            // such span it gets no alarm and waits for flow, level or pool edges.
            tile.WakeAt = soonest == long.MaxValue ? long.MaxValue : Steps + Math.Max(1, soonest);
            if (tile.WakeAt != long.MaxValue) _alarms.Add((tile.WakeAt, tile.Key));
        }
    }

    /// <summary>
    /// Spreads what each connected group of sleeping spans still gains or loses evenly over its deep open spans, along a tree of its links.
    /// </summary>
    private void BalanceWhole(List<Tile> set)
    {
        // Residual is the frozen net change per step that each span would still have.
        foreach (var tile in set)
            foreach (var col in tile.Made)
                foreach (var s in col.Spans)
                {
                    s.Seen = 0;
                    if (s.Sea) continue;
                    long residual = s.Source - s.DryAcc / Math.Max(1, Window) - sSoakRate[s.Id];
                    foreach (var link in s.Links) if (!link.Dead) residual += link.B == s ? link.Mean : -link.Mean;
                    s.Residual = residual;
                }
        _seen++;
        foreach (var tile in set)
            foreach (var col in tile.Made)
                foreach (var root in col.Spans)
                {
                    // Each dry or sea span is left out. The groups found here connect only through
                    // unfixed links inside the set.
                    if (root.Sea || root.V == 0 || root.Seen == _seen) continue;
                    _component.Clear();
                    _component.Add(root);
                    root.Seen = _seen;
                    root.Parent = null;
                    long total = 0;
                    // A breadth-first walk that records each span's tree link in Parent.
                    for (int i = 0; i < _component.Count; i++)
                    {
                        var s = _component[i];
                        total += s.Residual;
                        foreach (var link in s.Links)
                        {
                            if (link.Dead || link.Fixed) continue;
                            var other = link.A == s ? link.B : link.A;
                            if (other.Sea || other.V == 0 || other.Seen == _seen || !other.Col.Tile.InSet) continue;
                            other.Seen = _seen;
                            other.Parent = link;
                            _component.Add(other);
                        }
                    }
                    int count = _component.Count;
                    if (count == 1) continue;
                    int sharers = 0;
                    // Sharers are open spans at least PoolDepth deep, numbered in order. If there
                    // are none, every span of the group shares.
                    foreach (var s in _component) s.Indeg = s.V < PoolDepth || s.Ceil < 1073741823 ? -1 : sharers++;
                    if (sharers == 0)
                    {
                        sharers = count;
                        for (int i = 0; i < count; i++) _component[i].Indeg = i;
                    }
                    // Total 10 over 3 sharers gives 3 each with rest 1, so sharer 0 takes 4. A
                    // negative total spreads its remainder with sign −1 in the same way.
                    long each = total / sharers;
                    long rest = total - each * sharers;
                    long sign = rest < 0 ? -1 : 1;
                    rest = Math.Abs(rest);
                    // Walking the breadth-first list backwards handles children before parents.
                    // Each span's excess is pushed along its tree link, so the root keeps what
                    // remains.
                    for (int i = count - 1; i > 0; i--)
                    {
                        var s = _component[i];
                        long excess = s.Residual - (s.Indeg < 0 ? 0 : each + (s.Indeg < rest ? sign : 0));
                        if (excess == 0) continue;
                        var link = s.Parent;
                        var parent = link.A == s ? link.B : link.A;
                        if (link.B == s) link.Mean -= excess; else link.Mean += excess;
                        parent.Residual += excess;
                        s.Residual -= excess;
                    }
                }
    }

    /// <summary>
    /// Pools emptied by leaving members stay in _pools until Advance removes them.
    /// </summary>
    public int PoolCount { get { int n = 0; foreach (var p in _pools) if (p.N > 0) n++; return n; } }
    public long PoolSpans { get { long n = 0; foreach (var p in _pools) n += p.N; return n; } }

    /// <summary>
    /// The span's own volume plus an even share of its pool's gain. Gain 32 with N 16 adds 2.
    /// </summary>
    public long Water(Span s) => s.Pool == null ? s.V : s.V + s.Pool.Gain / s.Pool.N;

    private bool PoolCandidate(Span s) => !s.Sea && s.Ceil >= 1073741823 && s.V >= PoolDepth && !Runs(s);

    /// <summary>
    /// Whether a span is fed faster than a still pool could carry.
    /// </summary>
    private bool Runs(Span s)
    {
        long gain = s.Source;
        foreach (var link in s.Links)
        {
            if (link.Dead) continue;
            long signed = link.B == s ? link.Frozen : -link.Frozen;
            if (signed > 0) gain += signed;
        }
        if (gain <= RunSpeed * Dt * s.V) return false;
        RunningSpans++;
        return true;
    }

    /// <summary>
    /// Gathers flat, deep, open spans of the tiles going to sleep into pools, or joins them to a pool at the same level beside them.
    /// </summary>
    private void FormPools(List<Tile> set)
    {
        _seen++;
        foreach (var tile in set)
            foreach (var col in tile.Made)
                foreach (var seed in col.Spans)
                {
                    if (seed.Seen == _seen || seed.Pool != null || !PoolCandidate(seed)) continue;
                    // The level that every other member must lie within FlatTol of.
                    double level = seed.Floor + (double)seed.V / Block;
                    _component.Clear(); _component.Add(seed); seed.Seen = _seen;
                    Pool join = null;
                    for (int i = 0; i < _component.Count; i++)
                    {
                        var s = _component[i];
                        foreach (var link in s.Links)
                        {
                            if (link.Dead) continue;
                            var other = link.A == s ? link.B : link.A;
                            // The first neighbouring pool within FlatTol of this level is joined
                            // instead of making a new one.
                            if (other.Pool != null) { if (join == null && Math.Abs(other.Pool.Level - level) < FlatTol) join = other.Pool; continue; }
                            if (other.Seen == _seen || !other.Col.Tile.InSet || !PoolCandidate(other)) continue;
                            if (Math.Abs(other.Floor + (double)other.V / Block - level) >= FlatTol) continue;
                            other.Seen = _seen;
                            _component.Add(other);
                        }
                    }
                    // A group too small for a new pool and with no pool to join stays as plain
                    // spans.
                    if (join == null && _component.Count < MinPool) continue;
                    var pool = join;
                    if (pool == null)
                    {
                        pool = new Pool { Base = level };
                        _pools.Add(pool);
                        PoolsFormed++;
                    }
                    else PoolsJoined++;
                    // Joining spans pay in the per-member gain the pool already carries, so Level
                    // does not change. Gain 160 over 10 members: each of 6 new members moves 16 of
                    // its volume into Gain, leaving 256 over 16.
                    long each = pool.N > 0 ? pool.Gain / pool.N : 0;
                    foreach (var s in _component)
                    {
                        s.Pool = pool;
                        s.Col.Tile.Pooled++;
                        pool.Members.Add(s);
                        if (each != 0) { s.V -= each; pool.Gain += each; }
                    }
                    pool.N += _component.Count; pool.Dirty = true;
                    AddEdges(pool);
                    foreach (var s in _component)
                        foreach (var link in s.Links)
                        {
                            if (link.Dead) continue;
                            var other = link.A == s ? link.B : link.A;
                            var otherTile = other.Col.Tile;
                            // Frozen rates toward other pools and awake tiles are zeroed. Those
                            // flows run live through SlowMove into Gain.
                            if (other.Pool != null || (otherTile.Awake && !otherTile.InSet)) link.Frozen = 0;
                        }
                }
        EdgesOfOlderPools(set);
    }

    /// <summary>
    /// Gives pools that already sleep beside the tiles going to sleep an edge for each of those tiles.
    /// </summary>
    private void EdgesOfOlderPools(List<Tile> set)
    {
        foreach (var tile in set)
            foreach (var col in tile.Made)
                foreach (var s in col.Spans)
                {
                    if (s.Pool != null) continue;
                    foreach (var link in s.Links)
                    {
                        if (link.Dead) continue;
                        var other = link.A == s ? link.B : link.A;
                        var pool = other.Pool;
                        if (pool == null || other.Col.Tile.InSet || other.Col.Tile.Awake) continue;
                        double level = pool.Level;
                        // A dry neighbour wakes when the pool rises to just under the sill between
                        // them; a wet one wakes once the pool moves more than LevelTol.
                        if (!s.Sea && s.V == 0) pool.Edges.Add((other.Col.Tile, double.NegativeInfinity, link.Sill - 0.002));
                        else pool.Edges.Add((other.Col.Tile, level - LevelTol, level + LevelTol));
                        pool.EdgesDirty = true;
                    }
                }
    }

    /// <summary>
    /// The band of levels each tile of a new pool stays valid within.
    /// </summary>
    private void AddEdges(Pool pool)
    {
        _edges.Clear();
        double level = pool.Level;
        foreach (var s in _component)
        {
            // The lowest level this member allows is PoolDepth less half LevelTol above its floor:
            // 0.015 by default.
            double low = s.Floor + (PoolDepth - LevelTol * Block / 2) / Block;
            double high = double.PositiveInfinity;
            foreach (var neighbour in s.Links)
            {
                if (neighbour.Dead) continue;
                var other = neighbour.A == s ? neighbour.B : neighbour.A;
                if (other.Pool == pool) continue;
                var tile = other.Col.Tile;
                if (!tile.InSet && tile.Awake) continue;
                // A dry neighbour caps the level just under the shared sill. Any other neighbour
                // pins it within LevelTol of the current level.
                if (!other.Sea && other.V == 0 && other.Pool == null) high = Math.Min(high, neighbour.Sill - 0.002);
                else { low = Math.Max(low, level - LevelTol); high = Math.Min(high, level + LevelTol); }
            }
            if (low <= level - Block && double.IsPositiveInfinity(high)) continue;
            var tileKey = s.Col.Tile;
            // A tile with several members keeps the tightest band among them.
            _edges[tileKey] = _edges.TryGetValue(tileKey, out var got) ? (Math.Max(got.Low, low), Math.Min(got.High, high)) : (low, high);
        }
        foreach (var kv in _edges) pool.Edges.Add((kv.Key, kv.Value.Low, kv.Value.High));
        pool.EdgesDirty = true;
    }

    /// <summary>
    /// Wakes a pool's tile once the pool's level leaves that tile's band.
    /// </summary>
    private void CheckEdges(Pool pool, double level)
    {
        int kept = 0;
        double maxLow = double.NegativeInfinity, minHigh = double.PositiveInfinity;
        // Only tiles that are asleep and still pooled keep their edges. MaxLow and MinHigh let
        // Advance skip this scan while the level stays inside every band.
        for (int i = 0; i < pool.Edges.Count; i++)
        {
            var (tile, low, high) = pool.Edges[i];
            if (!tile.Awake && tile.Pooled != 0)
                if (level < low || level > high) { PoolsWoken++; Wake(tile); }
                else { pool.Edges[kept++] = (tile, low, high); maxLow = Math.Max(maxLow, low); minHigh = Math.Min(minHigh, high); }
        }
        pool.Edges.RemoveRange(kept, pool.Edges.Count - kept);
        pool.MaxLow = maxLow; pool.MinHigh = minHigh; pool.EdgesDirty = false;
    }

    /// <summary>
    /// What a pool gains a step from its springs, soaking and the frozen links to sleeping spans outside it.
    /// </summary>
    private void RecomputeRate(Pool pool)
    {
        long rate = 0;
        int kept = 0;
        for (int i = 0; i < pool.Members.Count; i++)
        {
            var s = pool.Members[i];
            // Members that have left (s.Pool != pool) are pruned here.
            if (s.Pool != pool) continue;
            pool.Members[kept++] = s;
            rate += s.Source - sSoakRate[s.Id];
            foreach (var link in s.Links)
            {
                if (link.Dead) continue;
                var other = link.A == s ? link.B : link.A;
                var tile = other.Col.Tile;
                // Only frozen links to sleeping spans outside any pool feed the rate. Links to
                // awake spans are moved live each step.
                if (other.Pool != null || tile.Awake || tile.SleptAt < 0) continue;
                rate += link.B == s ? link.Frozen : -link.Frozen;
            }
        }
        pool.Members.RemoveRange(kept, pool.Members.Count - kept);
        pool.Rate = rate;
        pool.Dirty = false;
    }

    /// <summary>
    /// Takes a waking tile's spans out of their pools, each with its share of the pool's gain.
    /// </summary>
    private void LeavePools(Tile tile)
    {
        if (tile.Pooled > 0)
        {
            _leaving.Clear();
            foreach (var col in tile.Made)
                foreach (var s in col.Spans)
                    if (s.Pool != null) _leaving.Add(s);
            foreach (var s in _leaving)
            {
                var pool = s.Pool;
                // Gain 50 over N 4 gives this member 12, and the rest stays with the pool.
                long share = ShareOf(pool.Gain, pool.N);
                pool.Gain -= share;
                pool.N--;
                pool.Dirty = true;
                // A pool falling below MinPool is queued once and woken whole in the next Advance.
                if (pool.N > 0 && pool.N < MinPool && !pool.Dissolving) { pool.Dissolving = true; _dissolve.Add(pool); }
                s.Pool = null;
                s.V = CaughtUp(s.V, share, ref Lost);
            }
            tile.Pooled = 0;
        }
        // Frozen rates between this tile and any pool are cleared, because SlowFlow and Move now
        // carry those flows live.
        for (int pass = 0; pass < 2; pass++)
            foreach (var link in pass == 0 ? tile.Links : tile.Cross)
            {
                if (link.A.Pool != null) { link.A.Pool.Dirty = true; link.Frozen = 0; }
                if (link.B.Pool != null) { link.B.Pool.Dirty = true; link.Frozen = 0; }
            }
    }

    private void WakePool(Pool pool)
    {
        _poolTiles.Clear();
        // Only current members count; a member that left keeps its entry until RecomputeRate
        // prunes it.
        foreach (var s in pool.Members) if (s.Pool == pool) _poolTiles.Add(s.Col.Tile);
        foreach (var tile in _poolTiles) Wake(tile);
    }

    public double Head(Span s)
    {
        if (s.Sea) return sSeaHead[s.Id];
        if (s.Pool != null) return s.Pool.Level;
        return HeadOf(s, s.V);
    }

    /// <summary>
    /// How much the head moves per block of volume: 0 for sea, 1 under Cap, Stiff above.
    /// </summary>
    private double Rise(Span s) => s.Sea ? 0 : s.V >= s.Cap ? Stiff : 1;

    /// <summary>
    /// Free surface capped at the span's ceiling, counting its pool share.
    /// </summary>
    public double Surface(Span s) => s.Sea ? sSeaHead[s.Id] : s.Floor + (double)Math.Min(Water(s), s.Cap) / Block;

    private static T[] Reorder<T>(T[] old, int[] from, int count)
    {
        // Room for the live ids plus a quarter, and at least 256, so the doubling in NewSpanId and
        // NewLinkId starts from there.
        var next = new T[Math.Max(256, count + count / 4)];
        for (int i = 0; i < count; i++) next[i] = old[from[i]];
        return next;
    }

    public void Defragment()
    {
        Defrags++;
        // order is reused for the link pass, so it is sized for the larger count.
        var order = new int[Math.Max(_spanIds, _linkIds)];
        int n = 0;
        // Spans are renumbered tile by tile and column by column, so each tile's ids sit close
        // together. Spans no longer in any column lose their ids.
        foreach (var tile in _tiles.Values)
            foreach (var col in tile.Made)
                foreach (var s in col.Spans) order[n++] = s.Id;
        var mapTo = new int[_spanIds];
        Array.Fill(mapTo, -1);
        // mapTo turns an old span id into its new one, for remapping lA and lB below.
        for (int i = 0; i < n; i++) mapTo[order[i]] = i;
        sV = Reorder(sV, order, n); sSource = Reorder(sSource, order, n); sNet = Reorder(sNet, order, n);
        sOut = Reorder(sOut, order, n); sIn = Reorder(sIn, order, n); sDry = Reorder(sDry, order, n);
        sAcc = Reorder(sAcc, order, n); sDryAcc = Reorder(sDryAcc, order, n); sPeak = Reorder(sPeak, order, n);
        sCap = Reorder(sCap, order, n); sHead = Reorder(sHead, order, n); sRise = Reorder(sRise, order, n);
        sHeadIn = Reorder(sHeadIn, order, n); sAvg = Reorder(sAvg, order, n); sHalf = Reorder(sHalf, order, n);
        sQin = Reorder(sQin, order, n);
        sQout = Reorder(sQout, order, n);
        sFloor = Reorder(sFloor, order, n); sCeil = Reorder(sCeil, order, n);
        sSea = Reorder(sSea, order, n); sNoIn = Reorder(sNoIn, order, n); sOpen = Reorder(sOpen, order, n);
        sAvgSet = Reorder(sAvgSet, order, n);
        sSeaHead = Reorder(sSeaHead, order, n);
        sHeldSpan = Reorder(sHeldSpan, order, n);
        sHeldNet = Reorder(sHeldNet, order, n); sHeldMade = Reorder(sHeldMade, order, n);
        sPicLo = Reorder(sPicLo, order, n); sPicHi = Reorder(sPicHi, order, n);
        sSoakFast = Reorder(sSoakFast, order, n); sSoakSlow = Reorder(sSoakSlow, order, n); sSoakLeft = Reorder(sSoakLeft, order, n); sSoakRate = Reorder(sSoakRate, order, n);
        sTold = Reorder(sTold, order, n);
        sToldFlow = Reorder(sToldFlow, order, n);
        sToldThrough = Reorder(sToldThrough, order, n);
        sState = Reorder(sState, order, n);
        _spans = Reorder(_spans, order, n);
        for (int i = 0; i < n; i++) _spans[i].Id = i;
        _spanIds = n;
        int m = 0;
        foreach (var tile in _tiles.Values)
        {
            Purge(tile.Links);
            Purge(tile.Cross);
            // Each live link is listed in its owner tile's Links alone, so Cross is not walked
            // here.
            foreach (var link in tile.Links) order[m++] = link.Id;
            tile.LinksDirty = true;
            tile.SpansDirty = true;
        }
        lA = Reorder(lA, order, m);
        lB = Reorder(lB, order, m);
        lSill = Reorder(lSill, order, m);
        lTop = Reorder(lTop, order, m);
        lAccWindow = Reorder(lAccWindow, order, m);
        lIdle = Reorder(lIdle, order, m);
        lClosed = Reorder(lClosed, order, m);
        lBorn = Reorder(lBorn, order, m);
        lQ = Reorder(lQ, order, m);
        lQp = Reorder(lQp, order, m);
        lReach = Reorder(lReach, order, m);
        lAmt = Reorder(lAmt, order, m);
        lFrozen = Reorder(lFrozen, order, m);
        lAmtAcc = Reorder(lAmtAcc, order, m);
        _links = Reorder(_links, order, m);
        for (int i = 0; i < m; i++)
        {
            _links[i].Id = i;
            lA[i] = mapTo[lA[i]];
            lB[i] = mapTo[lB[i]];
        }
        _linkIds = m;
        _spansAtDefrag = n;
        _linksAtDefrag = m;
    }

    internal void Touched(int s)
    {
        byte f = sState[s];
        var span = _spans[s];
        // Clears the idle flag on the span and on its idle links, so the tiles rebuild their
        // active lists.
        if ((f & IdleBit) != 0) { sState[s] = (byte)(f & ~IdleBit); span.Col.Tile.ActiveDirty = true; foreach (var link in span.Links) if (lIdle[link.Id]) { lIdle[link.Id] = false; link.Owner.ActiveDirty = true; } }
        // An unmade span that now holds water or a spring makes its tile build the neighbouring
        // columns.
        if ((f & UnmadeBit) != 0) { if (sV[s] > 0 || sSource[s] != 0) span.Col.Tile.UnmadeWet = true; }
    }

    private void RebuildSpans(Tile tile)
    {
        int count = 0;
        foreach (var col in tile.Made) count += col.Spans.Length;
        // The buffer grows by doubling and is only replaced when too short.
        if (tile.SpanIds.Length < count) tile.SpanIds = new int[Math.Max(count, tile.SpanIds.Length * 2)];
        count = 0;
        foreach (var col in tile.Made)
            foreach (var s in col.Spans) tile.SpanIds[count++] = s.Id;
        tile.SpanCount = count;
        tile.SpansDirty = false;
        tile.ActiveDirty = true;
    }

    private void RebuildLinks(Tile tile)
    {
        Purge(tile.Links);
        Purge(tile.Cross);
        if (tile.Inner.Length < tile.Links.Count) tile.Inner = new int[Math.Max(tile.Links.Count, tile.Inner.Length * 2)];
        if (tile.BorderIds.Length < tile.Links.Count)
        {
            tile.BorderIds = new int[Math.Max(tile.Links.Count, tile.BorderIds.Length * 2)];
            tile.BorderOther = new Tile[tile.BorderIds.Length];
        }
        if (tile.CrossIds.Length < tile.Cross.Count)
        {
            tile.CrossIds = new int[Math.Max(tile.Cross.Count, tile.CrossIds.Length * 2)];
            tile.CrossOwner = new Tile[tile.CrossIds.Length];
        }
        int inner = 0, border = 0, cross = 0;
        tile.Fed.Clear();
        // Owned links are sorted into inner links, with both ends in this tile, and border links.
        // Fed links go to Fed and are always stepped one by one.
        foreach (var link in tile.Links)
        {
            if (link.HeldIn != 0) { tile.Fed.Add(link); continue; }
            var other = link.B.Col.Tile;
            if (other == tile) tile.Inner[inner++] = link.Id;
            else { tile.BorderIds[border] = link.Id; tile.BorderOther[border++] = other; }
        }
        // Cross links are owned by another tile; CrossOwner tells GatherTile whether that tile is
        // awake.
        foreach (var link in tile.Cross) { tile.CrossIds[cross] = link.Id; tile.CrossOwner[cross++] = link.Owner; }
        tile.InnerCount = inner;
        tile.BorderCount = border;
        tile.CrossCount = cross;
        tile.LinksDirty = false;
        tile.ActiveDirty = true;
    }

    private void RebuildActive(Tile tile)
    {
        var states = sState; var idle = lIdle; var closed = lClosed;
        if (tile.ActSpans.Length < tile.SpanCount) tile.ActSpans = new int[tile.SpanIds.Length];
        int spans = 0;
        var ids = tile.SpanIds; var act = tile.ActSpans;
        for (int i = 0, n = tile.SpanCount; i < n; i++)
        {
            int s = ids[i];
            // Active lists hold non-idle spans and non-idle inner links.
            if ((states[s] & IdleBit) == 0) act[spans++] = s;
        }
        tile.ActSpanCount = spans;
        if (tile.ActOpen.Length < tile.InnerCount) tile.ActOpen = new int[tile.Inner.Length];
        if (tile.ActClosed.Length < tile.InnerCount) tile.ActClosed = new int[tile.Inner.Length];
        int open = 0, shut = 0;
        var inner = tile.Inner; var actOpen = tile.ActOpen; var actClosed = tile.ActClosed;
        for (int i = 0, n = tile.InnerCount; i < n; i++)
        {
            int l = inner[i];
            if (idle[l]) continue;
            // A closed link has at least one end that is neither sea nor open, so it needs the
            // room checks in ClosedScale and ClosedRoom.
            if (closed[l]) actClosed[shut++] = l; else actOpen[open++] = l;
        }
        tile.ActOpenCount = open;
        tile.ActClosedCount = shut;
        tile.ActiveDirty = false;
    }

    /// <summary>
    /// Marks dry, still spans and the still links between them idle, so the step skips them.
    /// </summary>
    private void Sift(Tile tile)
    {
        var states = sState; var levels = sV; var source = sSource; var net = sNet; var acc = sAcc; var peak = sPeak; var dryAcc = sDryAcc;
        var amt = lAmt; var avg = sAvg; var q = lQ; var qp = lQp; var floors = sFloor; var la = lA; var lb = lB; var avgSet = sAvgSet; var idle = lIdle;
        bool changed = false;
        var ids = tile.ActSpans;
        for (int i = 0, n = tile.ActSpanCount; i < n; i++)
        {
            int s = ids[i];
            // A span goes idle only when it is dry, has no spring and saw no change all window.
            // Its smoothed level must also have settled exactly on its floor.
            if ((states[s] & (SeaBit | IdleBit)) == 0 && levels[s] == 0 && source[s] == 0 && net[s] == 0 && acc[s] == 0 && peak[s] == 0 && dryAcc[s] == 0 && avgSet[s] && avg[s] == floors[s])
            {
                states[s] |= IdleBit;
                changed = true;
            }
        }
        for (int pass = 0; pass < 2; pass++)
        {
            var links = pass == 0 ? tile.Inner : tile.BorderIds;
            for (int i = 0, n = pass == 0 ? tile.InnerCount : tile.BorderCount; i < n; i++)
            {
                int l = links[i];
                // A link goes idle only with no flow now or last step, no amount, and both ends
                // idle.
                if (!idle[l] && q[l] == 0 && qp[l] == 0 && amt[l] == 0 && (states[la[l]] & IdleBit) != 0 && (states[lb[l]] & IdleBit) != 0)
                {
                    idle[l] = true;
                    changed = true;
                }
            }
        }
        if (changed) tile.ActiveDirty = true;
    }

    private void OverTiles(Action<int> job)
    {
        int count = _awakeNow;
        // Fewer than 16 tiles run on the calling thread.
        if (_crewed && count >= 16) { _crew.Run(job, count); return; }
        for (int t = 0; t < count; t++) job(t);
    }

    internal void OverItems(Action<int> job, int count)
    {
        // Inside a step, or with fewer than 16 items, the jobs run on the calling thread.
        // Otherwise the crew is begun and ended around this one batch.
        if (Threads <= 1 || count < 16 || _inStep)
        {
            for (int i = 0; i < count; i++) job(i);
            return;
        }
        (_crew ?? (_crew = new Crew())).Begin(Threads);
        try { _crew.Run(job, count); }
        finally { _crew.End(); }
    }

    /// <summary>
    /// How long the last step took to call up its crew; zero with one thread.
    /// </summary>
    public double LastCallUpMilliseconds { get; private set; }

    public void Step()
    {
        _crewed = Threads > 1;
        long begun = System.Diagnostics.Stopwatch.GetTimestamp();
        // End runs in finally, so workers go back to waiting even when Advance throws.
        if (_crewed) (_crew ?? (_crew = new Crew())).Begin(Threads);
        LastCallUpMilliseconds = _crewed ? SimulationTime.MillisecondsSince(begun) : 0;
        try { Advance(); }
        finally { if (_crewed) _crew.End(); }
    }

    private void Advance()
    {
        Steps++;
        // Built once, from DepthCap and MinFrictionDepth as they are on the first step.
        if (_friction == null) MakeFrictionTable();
        // With 40,000 links at the last Defragment, it runs again once more than 10,000 new link
        // ids have been handed out. Below 16,384 the floor of 4,096 applies.
        if (_linkIds - _linksAtDefrag > Math.Max(FrictionCells, _linksAtDefrag / 4) || _spanIds - _spansAtDefrag > Math.Max(FrictionCells, _spansAtDefrag / 4)) Defragment();
        _inStep = true;
        // The delegates are cached, so no step allocates new ones.
        if (_gatherJob == null)
        {
            _gatherJob = GatherTile; _flowJob = FlowTile;
            _scaleJob = t => _awake[t].StepAnyIn = ClosedScale(_awake[t].ActClosed, _awake[t].ActClosedCount);
            _roomJob = t => ClosedRoom(_awake[t].ActClosed, _awake[t].ActClosedCount);
            _moveJob = MoveTile; _statsJob = StatsTile;
        }
        _early = true;
        // Walked backwards so that swapping an empty pool out does not skip the next one.
        for (int i = _pools.Count - 1; i >= 0; i--)
        {
            var pool = _pools[i];
            if (pool.N > 0)
            {
                double level = pool.Level;
                if (pool.EdgesDirty || level < pool.MaxLow || level > pool.MinHigh) CheckEdges(pool, level);
            }
            if (pool.N == 0) { _pools[i] = _pools[_pools.Count - 1]; _pools.RemoveAt(_pools.Count - 1); }
        }
        // Every tile whose alarm step has come wakes, and CatchUp replays what it missed.
        while (_alarms.Count > 0 && _alarms.Min.Item1 <= Steps) { var (_, key) = _alarms.Min; _alarms.Remove(_alarms.Min); WokenByAlarm++; Wake(_tiles[key]); }
        // Pools still under MinPool when their turn comes wake all their tiles. A pool that has
        // refilled is spared.
        if (_dissolve.Count > 0) { for (int i = 0; i < _dissolve.Count; i++) { var pool = _dissolve[i]; pool.Dissolving = false; if (pool.N > 0 && pool.N < MinPool) { PoolsDissolved++; WakePool(pool); } } _dissolve.Clear(); }
        if (_held.Count > 0 && Steps % 8 == 0) CheckHeld();
        // n is fixed first, so tiles woken by MakeNeighbours are not made in this pass.
        for (int t = 0, n = _awake.Count; t < n; t++)
            MakeNeighbours(_awake[t]);
        foreach (var pool in _pools)
        {
            if (pool.N == 0) continue;
            if (pool.Dirty) RecomputeRate(pool);
            // Pools gain their frozen rate every step, whether or not any member is looked at.
            pool.Gain += pool.Rate;
        }
        _early = false;
        int count = _awake.Count;
        _awakeNow = count;
        // CollectedAt marks the tiles gathered this step. A border link whose far tile lacks the
        // mark takes the slow path.
        for (int t = 0; t < count; t++) _awake[t].CollectedAt = Steps;
        OverTiles(_gatherJob);
        _borderCount = 0; _borderClosedCount = 0; _slow.Clear();
        long linksAcross = 0, closedWork = 0;
        // Per-tile results are merged on one thread, in tile order.
        for (int i = 0; i < count; i++)
        {
            var tile = _awake[i];
            Poured += tile.StepPoured; Dried += tile.StepDried; Soaked += tile.StepSoaked;
            for (int w = 0; w < tile.WetCount; w++) Wetted.Add(_spans[tile.WetIds[w]]);
            tile.WetCount = 0;
            linksAcross += tile.ActOpenCount + tile.ActClosedCount;
            closedWork += tile.ActClosedCount;
            if (_borderCount + tile.StepBorderCount > _border.Length) Array.Resize(ref _border, Math.Max(_borderCount + tile.StepBorderCount, _border.Length * 2));
            if (_borderClosedCount + tile.StepClosedCount > _borderClosed.Length) Array.Resize(ref _borderClosed, Math.Max(_borderClosedCount + tile.StepClosedCount, _borderClosed.Length * 2));
            Array.Copy(tile.StepBorder, 0, _border, _borderCount, tile.StepBorderCount); _borderCount += tile.StepBorderCount;
            Array.Copy(tile.StepClosed, 0, _borderClosed, _borderClosedCount, tile.StepClosedCount); _borderClosedCount += tile.StepClosedCount;
            var slow = tile.StepSlow;
            for (int j = 0, n = slow.Count; j < n; j++) _slow.Add(slow[j]);
        }
        _moving = true;
        LinksStepped += linksAcross + _borderCount + _borderClosedCount + _slow.Count;
        // Slow links compute first, reading span heads set during the gather.
        foreach (var link in _slow) SlowFlow(link);
        SlowStepped += _slow.Count;
        OverTiles(_flowJob);
        // Border links run after the per-tile passes and on this thread, because their two ends
        // lie in different tiles.
        FlowRange(_border, 0, _borderCount, sumOut: true);
        FlowRange(_borderClosed, 0, _borderClosedCount, sumOut: true);
        _anyIn = false;
        // Scaling caps each giver's outflow at half its volume and totals what each closed taker
        // receives.
        foreach (var link in _slow) SlowScale(link);
        if (closedWork > 0) { OverTiles(_scaleJob); for (int i = 0; i < count; i++) _anyIn |= _awake[i].StepAnyIn; }
        _anyIn |= ClosedScale(_borderClosed, _borderClosedCount);
        // The room pass only runs when some closed taker receives water.
        if (_anyIn)
        {
            foreach (var link in _slow) SlowRoom(link);
            if (closedWork > 0) OverTiles(_roomJob);
            ClosedRoom(_borderClosed, _borderClosedCount);
        }
        ClosedStepped += closedWork + _borderClosedCount;
        _window = Steps / Window;
        OverTiles(_moveJob);
        // Summed over the tiles and added once, so no two threads add to the same total.
        long toSea = 0, fromSea = 0;
        for (int i = 0; i < count; i++) { toSea += _awake[i].StepToSea; fromSea += _awake[i].StepFromSea; }
        // Border and slow moves run after the tiles' own moves, on this thread.
        FastMove(_border, _borderCount, (int)_window, true, ref toSea, ref fromSea);
        FastMove(_borderClosed, _borderClosedCount, (int)_window, false, ref toSea, ref fromSea);
        ToSea += toSea; FromSea += fromSea;
        foreach (var link in _slow) SlowMove(link, _window);
        _moving = false;
        // True on the last step of each window: steps 63, 127 and so on with Window 64.
        _windowEnds = Steps % Window == Window - 1;
        OverTiles(_statsJob);
        // Walked backwards for swap removal. Entries at or beyond count were woken during this
        // step, so their window restarts.
        for (int i = _awake.Count - 1; i >= 0; i--)
        {
            var tile = _awake[i];
            if (i >= count) { tile.WindowSteps = 0; continue; }
            if (_windowEnds)
            {
                // A tile needs a full window of statistics before it may sleep.
                bool fresh = tile.WindowSteps >= Window;
                tile.WindowSteps = 0;
                if (fresh) Sift(tile);
                // A steady tile still stays awake while a link to a held span carries a mean flow.
                if (fresh && tile.StepSteady && !LeaksHeld(tile)) { _sleepers.Add(tile); _awake[i] = _awake[_awake.Count - 1]; _awake.RemoveAt(_awake.Count - 1); }
            }
        }
        if (_sleepers.Count > 0) { SleepTogether(_sleepers); _sleepers.Clear(); }
        _inStep = false;
    }

    /// <summary>
    /// Makes the neighbours of a tile's columns once those columns hold water or a spring.
    /// </summary>
    private void MakeNeighbours(Tile tile)
    {
        // Only tiles flagged by Touched, Release, Reread or ReadSaved are scanned.
        if (!tile.UnmadeWet) return;
        tile.UnmadeWet = false;
        var unmade = tile.Unmade;
        int count = unmade.Count, kept = 0;
        for (int i = 0; i < count; i++)
        {
            var a = unmade[i];
            bool any = false;
            foreach (var s in a.Spans) { any |= s.V > 0 || s.Source != 0; }
            // A dry column without a spring stays in Unmade until it gets water.
            if (!any) { unmade[kept++] = a; continue; }
            a.NeighboursMade = true;
            foreach (var s in a.Spans) sState[s.Id] &= unchecked((byte)~UnmadeBit);
            foreach (var (dx, dz) in Sides)
                Get(a.X + dx, a.Z + dz);
        }
        if (kept < count) unmade.RemoveRange(kept, count - kept);
    }

    private bool LeaksHeld(Tile tile)
    {
        bool leaks = false;
        long win = Steps / Window;
        for (int pass = 0; pass < 2; pass++)
        foreach (var link in pass == 0 ? tile.Links : tile.Cross)
        {
            // Only ordinary links with one held end are checked.
            if (link.Dead || link.HeldIn != 0 || sHeldSpan[link.A.Id] == sHeldSpan[link.B.Id]) continue;
            long mean = link.AccWindow == win ? link.AmtAcc / (Steps - Math.Max(Math.Max(win * Window, 1), lBorn[link.Id]) + 1) : 0;
            // The held column is marked Leaks, so the next CheckHeld releases it.
            if (Math.Abs(mean) >= MeanZero) { (sHeldSpan[link.A.Id] ? link.A : link.B).Col.Leaks = true; leaks = true; }
        }
        return leaks;
    }

    private void GatherTile(int t)
    {
        var tile = _awake[t];
        // Links are rebuilt before spans, and both before the active lists that depend on them.
        if (tile.LinksDirty) RebuildLinks(tile);
        if (tile.SpansDirty) RebuildSpans(tile);
        if (tile.ActiveDirty) RebuildActive(tile);
        var q = lQ;
        var qp = lQp;
        if (tile.StepBorder.Length < tile.BorderCount) { tile.StepBorder = new int[tile.BorderIds.Length]; tile.StepClosed = new int[tile.BorderIds.Length]; }
        var border = tile.BorderIds;
        var actBorder = tile.StepBorder; var actClosed = tile.StepClosed;
        var other = tile.BorderOther;
        var idle = lIdle; var closed = lClosed;
        var slow = tile.StepSlow; slow.Clear();
        long step = Steps;
        int actBorderCount = 0, actClosedCount = 0;
        for (int w = 0, n = tile.BorderCount; w < n; w++)
        {
            int id = border[w];
            // A border link whose far tile was not gathered takes the slow path. Qp keeps last
            // step's flow for each link this tile steps.
            if (other[w].CollectedAt != step)
            {
                slow.Add(_links[id]);
                qp[id] = q[id];
            }
            else if (!idle[id])
            {
                if (closed[id]) actClosed[actClosedCount++] = id;
                else actBorder[actBorderCount++] = id;
                qp[id] = q[id];
            }
        }
        for (int i = 0, n = tile.CrossCount; i < n; i++)
            if (!tile.CrossOwner[i].Awake)
            {
                int id = tile.CrossIds[i];
                slow.Add(_links[id]);
                qp[id] = q[id];
            }
        foreach (var link in tile.Fed) { slow.Add(link); qp[link.Id] = q[link.Id]; }
        tile.StepBorderCount = actBorderCount; tile.StepClosedCount = actClosedCount;
        if (tile.WetIds.Length < tile.ActSpanCount) tile.WetIds = new int[Math.Max(tile.ActSpanCount, tile.WetIds.Length * 2)];
        if (Kernels != null)
            Kernels.Gather(this, tile.ActSpans, tile.ActSpanCount, tile.WetIds, out tile.StepPoured, out tile.StepDried, out tile.StepSoaked, out tile.WetCount);
        else
            GatherSpans(tile.ActSpans, tile.ActSpanCount, tile.WetIds, out tile.StepPoured, out tile.StepDried, out tile.StepSoaked, out tile.WetCount);
        var ids = tile.ActOpen;
        // Last step's flow is kept for the inner links as well.
        for (int i = 0, n = tile.ActOpenCount; i < n; i++) { int id = ids[i]; qp[id] = q[id]; }
        ids = tile.ActClosed;
        for (int i = 0, n = tile.ActClosedCount; i < n; i++) { int id = ids[i]; qp[id] = q[id]; }
    }

    /// <summary>
    /// Applies springs, drying and soaking to a tile's spans and refreshes their heads.
    /// </summary>
    private void GatherSpans(int[] ids, int count, int[] wet, out long allPoured, out long allDried, out long allSoaked, out int wetCount)
    {
        var levels = sV;
        var source = sSource;
        var net = sNet;
        var dryStep = sDry;
        var cap = sCap;
        var half = sHalf;
        var soakFast = sSoakFast;
        var soakSlow = sSoakSlow;
        var soakLeft = sSoakLeft;
        var head = sHead;
        var rise = sRise;
        var floors = sFloor;
        var ceilings = sCeil;
        var states = sState;
        long poured = 0, dried = 0, soaked = 0, unit = 125000;
        bool soaking = SoaksIn;
        int wetLevels = 0;
        for (int i = 0, n = count; i < n; i++)
        {
            int s = ids[i];
            long v = levels[s];
            long src = source[s];
            bool sea = (states[s] & SeaBit) != 0;
            net[s] = src;
            dryStep[s] = 0;
            // A spring stops drying for that step. Otherwise a span below DryDepth loses DryAStep,
            // or all it has: V 15 with DryAStep 20 dries to 0.
            if (src != 0)
            {
                v += src; levels[s] = v;
                poured += src;
            }
            else if (v > 0 && v < DryDepth && !sea)
            {
                long drink = v < DryAStep ? v : DryAStep;
                v -= drink; levels[s] = v; net[s] -= drink;
                dryStep[s] = drink;
                dried += drink;
            }
            if (soaking && v > 0 && !sea)
            {
                long left = soakLeft[s];
                long soak = left > 0 ? soakFast[s] : soakSlow[s];
                if (soak > 0)
                {
                    // Soaking never takes more than the span holds.
                    long take = v < soak ? v : soak;
                    v -= take; levels[s] = v; net[s] -= take;
                    soaked += take;
                    if (left > 0)
                    {
                        long next = left > take ? left - take : 0;
                        soakLeft[s] = next;
                        // The span is listed when remaining soak crosses an eighth-of-a-block
                        // step.
                        if ((left + unit / 2) / unit != (next + unit / 2) / unit) wet[wetLevels++] = s;
                    }
                }
            }
            // The most the span may give away this step, used by the scaling passes.
            half[s] = v / 2;
            if (sea)
            {
                head[s] = sSeaHead[s];
                rise[s] = 0;
            }
            else
            {
                long c = cap[s];
                // The same head as HeadOf, written out here for the array loop.
                head[s] = v <= c ? floors[s] + (double)v / Block : ceilings[s] + Stiff * (v - c) / Block;
                rise[s] = v < c ? 1 : Stiff;
            }
        }
        allPoured = poured; allDried = dried; allSoaked = soaked; wetCount = wetLevels;
    }

    private void FlowTile(int t)
    {
        var tile = _awake[t];
        FlowRange(tile.ActOpen, 0, tile.ActOpenCount, sumOut: true);
        FlowRange(tile.ActClosed, 0, tile.ActClosedCount, sumOut: true);
    }

    private void MoveTile(int t)
    {
        var tile = _awake[t];
        long toSea = 0, fromSea = 0;
        var ids = tile.ActSpans;
        var inflow = sQin;
        var outflow = sQout;
        var source = sSource;
        double toRate = 1.0 / (Dt * Block);
        // Springs count as inflow in the rate sums that the next step's FlowRange reads.
        for (int i = 0, n = tile.ActSpanCount; i < n; i++) { int s = ids[i]; inflow[s] = source[s] * toRate; outflow[s] = 0; }
        FastMove(tile.ActOpen, tile.ActOpenCount, (int)_window, true, ref toSea, ref fromSea);
        FastMove(tile.ActClosed, tile.ActClosedCount, (int)_window, false, ref toSea, ref fromSea);
        tile.StepToSea = toSea;
        tile.StepFromSea = fromSea;
    }

    private void StatsTile(int t)
    {
        var tile = _awake[t];
        if (tile.ActiveDirty) RebuildActive(tile);
        // WindowSteps of zero means this is the window's first step, so the sums restart.
        bool fresh = tile.WindowSteps == 0;
        bool windowEnds = _windowEnds;
        tile.WindowSteps++;
        // The window's allowed net change grows with the steps it has run.
        long meanMost = EpsMean * tile.WindowSteps;
        if (tile.DrawIds.Length < tile.ActSpanCount) tile.DrawIds = new int[Math.Max(tile.ActSpanCount, tile.DrawIds.Length * 2)];
        if (Kernels != null)
            tile.StepSteady = Kernels.Stats(this, tile.ActSpans, tile.ActSpanCount, fresh, windowEnds, meanMost, tile.DrawIds, out tile.DrawCount);
        else
            tile.StepSteady = StatsSpans(tile.ActSpans, tile.ActSpanCount, fresh, windowEnds, meanMost, tile.DrawIds, out tile.DrawCount);
    }

    /// <summary>
    /// Accumulates each span's window sums and peaks, lists the spans outside what was last drawn, and reports whether the tile held still.
    /// </summary>
    private bool StatsSpans(int[] ids, int count, bool fresh, bool windowEnds, long meanMost, int[] draw, out int drawCount)
    {
        bool steady = true;
        int drawn = 0;
        var lastLow = sPicLo;
        var lastHigh = sPicHi;
        var epsPeak = EpsPeak;
        var levels = sV;
        var net = sNet;
        var dryStep = sDry;
        var cap = sCap;
        var acc = sAcc;
        var dryAcc = sDryAcc;
        var peak = sPeak;
        var whole = sOut;
        var intoMe = sIn;
        var avg = sAvg;
        var floors = sFloor;
        var ceilings = sCeil;
        var avgSet = sAvgSet;
        var states = sState;
        for (int i = 0, n = count; i < n; i++)
        {
            int s = ids[i];
            whole[s] = 0; intoMe[s] = 0;
            // A span whose volume left its last drawn range is listed for redrawing.
            if (levels[s] < lastLow[s] || levels[s] > lastHigh[s]) draw[drawn++] = s;
            if ((states[s] & SeaBit) != 0) continue;
            long v = levels[s];
            long c = cap[s];
            double surface = v <= c ? floors[s] + (double)v / Block : ceilings[s] + Stiff * (v - c) / Block;
            // An exponential average with weight 1/8: average 5 and surface 6 give 5.125.
            avg[s] = avgSet[s] ? avg[s] + (surface - avg[s]) * 0.125 : surface;
            avgSet[s] = true;
            long change = net[s];
            long amount = change < 0 ? -change : change;
            long sum = fresh ? change : acc[s] + change;
            acc[s] = sum;
            dryAcc[s] = fresh ? dryStep[s] : dryAcc[s] + dryStep[s];
            // Peak keeps the largest single-step change in the window.
            if (!fresh && peak[s] > amount) amount = peak[s];
            peak[s] = amount;
            if (windowEnds && (sum > meanMost || sum < -meanMost || amount > epsPeak)) steady = false;
        }
        drawCount = drawn;
        return steady;
    }

    private void MakeFrictionTable()
    {
        // Each entry is d raised to 7/3, sampled FrictionCells times from MinFrictionDepth to
        // DepthCap. The extra entry keeps the read at i + 1 inside the array.
        double perCell = (DepthCap - MinFrictionDepth) / FrictionCells;
        var table = new double[FrictionCells + 2];
        for (int i = 0; i < table.Length; i++)
        {
            double d = i == FrictionCells ? DepthCap : MinFrictionDepth + i * perCell;
            table[i] = d * d * CubeRoot(d);
        }
        _frictionPerCell = 1 / perCell;
        _friction = table;
    }

    internal static double CubeRoot(double x)
    {
        // Starts from Math.Pow's estimate of x^(−1/3) and refines it with 40 Newton steps; x × g ×
        // g then gives the cube root. x = 8 gives g = 0.5 and returns 2. Zero returns zero.
        double g = x > 0 ? Math.Pow(x, -1d / 3d) : 1;
        for (int i = 0; i < 40; i++) g = g * (4 - x * g * g * g) / 3;
        return x * g * g;
    }

    private double Friction(double rough)
    {
        if (rough <= MinFrictionDepth) return _friction[0];
        if (rough >= DepthCap) return _friction[FrictionCells];
        // Linear interpolation between table entries. With defaults, rough 0.8 lands exactly on
        // entry 2048.
        double x = (rough - MinFrictionDepth) * _frictionPerCell;
        int i = (int)x;
        return _friction[i] + (_friction[i + 1] - _friction[i]) * (x - i);
    }

    /// <summary>
    /// Works out the flow of each listed link for this step from the heads at its ends, its last flow and its friction.
    /// </summary>
    private void FlowRange(int[] list, int from, int to, bool sumOut)
    {
        if (Kernels != null) { Kernels.Flow(this, list, from, to, sumOut); return; }
        var a = lA; var b = lB; var sill = lSill;
        var head = sHead; var rise = sRise; var q = lQ; var qp = lQp; var reach = lReach; var inflow = sQin; var outflow = sQout; var amt = lAmt; var moved = sOut;
        double clearance = MinFlowDepth, cap = DepthCap, floor = MinFrictionDepth;
        double theta = Theta, damping = Damping, g = G, dt = Dt;
        double hold = (1 - theta) * 0.5, rough = g * dt * Manning * Manning, keepUnder = 1 - damping, wornOff = (1 - damping) * DampSpeed;
        var table = _friction; double flat = table[0], deepest = table[FrictionCells];
        double cellsPer = _frictionPerCell;
        for (int n = from; n < to; n++)
        {
            int link = list[n];
            int sa = a[link];
            int sb = b[link];
            double ha = head[sa];
            double hb = head[sb];
            double riseA = rise[sa];
            double riseB = rise[sb];
            // Equal heads with no flow last step leave the link still.
            if (ha == hb && qp[link] == 0) { q[link] = 0; amt[link] = 0; continue; }
            int linkSill = sill[link];
            // Water depth over the sill on the higher side, capped by the opening's height.
            double tip = (ha > hb ? ha : hb) - linkSill;
            double open = reach[link];
            if (open < tip) tip = open;
            // Too shallow to flow, or both ends sea (both rises 0).
            if (tip < clearance || riseA == 0 && riseB == 0) { q[link] = 0; amt[link] = 0; continue; }
            double depth, press;
            if (tip >= cap) { depth = cap; press = deepest; }
            else
            {
                depth = tip;
                if (tip <= floor) press = flat;
                else
                {
                    double x = (tip - floor) * cellsPer; int i = (int)x;
                    press = table[i] + (table[i + 1] - table[i]) * (x - i);
                }
            }
            double session = qp[link];
            double mag = session < 0 ? -session : session;
            int fromIdx = session > 0 ? sa : sb, toIdx = session > 0 ? sb : sa;
            double so = outflow[fromIdx], si = inflow[toIdx];
            // Last step's flow is carried over in part, weighted by how well its ends balanced.
            // With theta 0.7 and both factors at 1 it carries in full (0.7 + 0.15 × 2); each
            // factor is capped at 2.
            double canFrom = so >= mag && so > 0 ? inflow[fromIdx] / so : 1;
            double canTo = si >= mag && si > 0 ? outflow[toIdx] / si : 1;
            if (canFrom > 2) canFrom = 2;
            if (canTo > 2) canTo = 2;
            // The head difference adds g × depth × dt × (ha − hb) of flow toward the lower side.
            double cont = session * (theta + hold * (canFrom + canTo)) - g * depth * dt * (hb - ha);
            // Semi-implicit Manning friction, divides by 1 + g dt n² |q| / d^(7/3).
            double wash = 1 + rough * mag / press;
            double settled;
            // When either end is pressurised, plain damping applies. Otherwise damping removes at
            // most the brake.
            if (riseA > 1 || riseB > 1) settled = damping * cont / wash;
            else { settled = cont / wash; double brake = wornOff * depth, left = keepUnder * settled; settled -= left > brake ? brake : left < -brake ? -brake : left; }
            if (settled < 1e-9 && settled > -1e-9) { q[link] = 0; amt[link] = 0; continue; }
            bool forward = settled > 0;
            double speed = forward ? settled : -settled;
            // Caps speed at critical flow, depth × √(g × depth): about 3.13 at depth 1.
            if (speed * speed >= 0.999999 * g * depth * depth * depth)
            {
                double critical = depth * Math.Sqrt(g * depth);
                if (speed > critical) speed = critical;
            }
            int fromSpan = forward ? sa : sb;
            double upper = forward ? ha : hb;
            double lower = forward ? hb : ha;
            // The giving side has no water above the sill.
            if (upper <= linkSill + 1e-6) { q[link] = 0; amt[link] = 0; continue; }
            double riseFrom = forward ? riseA : riseB;
            double riseTo = forward ? riseB : riseA;
            double give = speed * dt;
            bool drowned = lower > linkSill;
            // Caps one step's transfer at half the drop divided by the rises involved. A free
            // giver spilling over a dry sill 0.4 below its head gives at most 0.2. Free ends with
            // the lower one above the sill get no such cap.
            if (riseFrom == 0 ? drowned && riseTo > 1 : riseFrom > 1 || !drowned || riseTo > 1)
            {
                double drop = upper - (drowned ? lower : linkSill);
                if (!(drop > 0)) drop = 0;
                double limit = 0.5 * drop / (riseFrom == 0 ? riseTo : riseFrom + (drowned ? riseTo : 0));
                if (limit < give) give = limit;
            }
            double signed = forward ? give : -give;
            q[link] = signed / dt;
            // Truncated toward zero into whole units.
            long amount = (long)(signed * Block);
            amt[link] = amount;
            // Outflow per giver for the scaling passes; sea givers are not counted.
            if (sumOut && riseFrom != 0) moved[fromSpan] += amount < 0 ? -amount : amount;
        }
    }

    /// <summary>
    /// A link whose ends were not both gathered this step: frozen, fed, or worked out on its own from the spans' heads.
    /// </summary>
    private void SlowFlow(Link link)
    {
        var a = link.A; var b = link.B; var tileA = a.Col.Tile; var tileB = b.Col.Tile;
        bool frozenA = IsFrozen(tileA), frozenB = IsFrozen(tileB);
        // One end asleep in a pool, the other live: the flow is worked out live, and Move adds it
        // to the pool's gain.
        bool pooled = frozenA != frozenB && (frozenA ? a : b).Pool != null && !(frozenA ? tileA : tileB).Awake;
        if ((frozenA || frozenB) && !pooled)
        {
            link.Amt = link.Frozen;
            link.Q = link.Frozen / (Dt * Block);
            if (!(frozenA && frozenB))
            {
                var live = frozenA ? b : a;
                var still = frozenA ? tileA : tileB;
                // The sleeping side wakes once the live side's smoothed level moves more than
                // LevelTol from its reference.
                if (!live.Sea && live.AvgSet && Math.Abs(live.Avg - (frozenA ? link.RefB : link.RefA)) > LevelTol && !still.Awake) { WokenByLevel++; Wake(still); }
                var frozenGiver = link.Amt > 0 ? a : b;
                // A live giver's frozen outflow still counts toward its half-volume cap.
                if (link.Amt != 0 && frozenGiver == live && !frozenGiver.Sea) frozenGiver.Out += Math.Abs(link.Amt);
            }
            return;
        }
        // Fed links carry HeldIn every step, unchanged.
        if (link.HeldIn != 0) { link.Amt = link.HeldIn; link.Q = link.HeldIn / (Dt * Block); var fedGiver = link.Amt > 0 ? a : b; if (!fedGiver.Sea) fedGiver.Out += Math.Abs(link.Amt); return; }
        double headA = Head(a), headB = Head(b);
        double depth = Math.Min(Math.Max(headA, headB) - link.Sill, (double)link.Top - link.Sill);
        if (depth < MinFlowDepth || a.Sea && b.Sea) { link.Q = 0; link.Amt = 0; return; }
        double eff = Math.Min(depth, DepthCap);
        double rough = Math.Max(eff, MinFrictionDepth);
        double session = link.Qp;
        int fromId = session > 0 ? a.Id : b.Id, toId = session > 0 ? b.Id : a.Id;
        double mag = Math.Abs(session);
        double so = sQout[fromId], si = sQin[toId];
        double canFrom = so >= mag && so > 0 ? sQin[fromId] / so : 1;
        double canTo = si >= mag && si > 0 ? sQout[toId] / si : 1;
        if (pooled)
        {
            // The pooled end's rate sums are not kept, so its balance factor is set to 1.
            if ((fromId == a.Id) == frozenA) canFrom = 1;
            if ((toId == a.Id) == frozenA) canTo = 1;
        }
        double cont = session * (Theta + (1 - Theta) * 0.5 * (Math.Min(canFrom, 2) + Math.Min(canTo, 2)));
        double settled;
        if (Rise(a) > 1 || Rise(b) > 1)
            settled = Damping * (cont - G * eff * Dt * (headB - headA)) / (1 + G * Dt * Manning * Manning * Math.Abs(link.Q) / Friction(rough));
        else
        {
            settled = (cont - G * eff * Dt * (headB - headA)) / (1 + G * Dt * Manning * Manning * Math.Abs(link.Q) / Friction(rough));
            double brake = (1 - Damping) * DampSpeed * eff;
            double left = (1 - Damping) * settled;
            settled -= left > brake ? brake : left < -brake ? -brake : left;
        }
        if (Math.Abs(settled) < 1e-9) { link.Q = 0; link.Amt = 0; return; }
        double critical = eff * Math.Sqrt(G * eff);
        settled = Math.Max(-critical, Math.Min(critical, settled));
        var giver = settled > 0 ? a : b;
        var taker = settled > 0 ? b : a;
        double upper = settled > 0 ? headA : headB;
        double lower = settled > 0 ? headB : headA;
        if (upper <= link.Sill + 1e-6) { link.Q = 0; link.Amt = 0; return; }
        double drop = Math.Max(0, upper - Math.Max(link.Sill, lower));
        // The same step cap as FlowRange. It applies when the giver is pressurised, the taker is
        // pressurised and above the sill, or the water spills over a dry sill.
        double limit = Rise(giver) > 1 || lower > link.Sill && Rise(taker) > 1 || lower <= link.Sill ? 0.5 * drop / (Rise(giver) + (lower > link.Sill ? Rise(taker) : 0)) : double.MaxValue;
        // A sea giver is only limited by a pressurised taker above the sill.
        if (giver.Sea) limit = lower > link.Sill && Rise(taker) > 1 ? 0.5 * drop / Rise(taker) : double.MaxValue;
        double give = Math.Min(Math.Abs(settled) * Dt, limit);
        link.Q = Math.Sign(settled) * give / Dt;
        link.Amt = (long)(Math.Sign(settled) * give * Block);
        if (!giver.Sea) giver.Out += Math.Abs(link.Amt);
    }

    private void SlowScale(Link link)
    {
        if (link.Amt == 0) return;
        var giver = link.Amt > 0 ? link.A : link.B;
        // Half of what the giver holds, counting its pool share, bounds its total outflow.
        long have = Math.Max(0, Water(giver));
        if (!giver.Sea && giver.Out > have / 2)
        {
            long scaled = (long)(link.Amt * ((double)(have / 2) / giver.Out));
            link.Q *= (double)scaled / link.Amt;
            link.Amt = scaled;
            if (scaled == 0) return;
        }
        var taker = link.Amt > 0 ? link.B : link.A;
        // Only closed takers that are awake and not sea collect incoming totals for the room pass.
        if (taker.Sea || taker.Ceil >= 1073741823 || IsFrozen(taker.Col.Tile)) return;
        if (taker.In == 0) taker.HeadIn = double.NegativeInfinity;
        taker.In += Math.Abs(link.Amt);
        taker.HeadIn = Math.Max(taker.HeadIn, Head(giver));
        _anyIn = true;
    }

    private bool ClosedScale(int[] list, int count)
    {
        if (count == 0) return false;
        if (Kernels != null) return Kernels.ClosedScale(this, list, count);
        var a = lA; var b = lB; var amt = lAmt; var into = sIn; var outs = sOut; var half = sHalf;
        var q = lQ; var head = sHead; var headIn = sHeadIn; var noIn = sNoIn;
        bool any = false;
        for (int i = 0; i < count; i++)
        {
            int link = list[i];
            long amount = amt[link];
            if (amount == 0) continue;
            int giver = amount > 0 ? a[link] : b[link];
            int taker = amount > 0 ? b[link] : a[link];
            // V 1,000 gives half 500. With 800 going out, a 400 outflow becomes 400 × 500 / 800 =
            // 250.
            long given = outs[giver], most = half[giver];
            if (given > most)
            {
                long scaled = (long)(amount * ((double)most / given));
                q[link] *= (double)scaled / amount;
                amt[link] = scaled;
                if (scaled == 0) continue;
                amount = scaled;
            }
            // Open and sea takers need no room check.
            if (noIn[taker]) continue;
            if (into[taker] == 0) headIn[taker] = double.NegativeInfinity;
            into[taker] += amount < 0 ? -amount : amount;
            double h = head[giver];
            if (h > headIn[taker]) headIn[taker] = h;
            any = true;
        }
        return any;
    }

    private void SlowRoom(Link link)
    {
        if (link.Amt == 0) return;
        var taker = link.Amt > 0 ? link.B : link.A;
        if (taker.In == 0) return;
        // Room counts the pressure volume the giver's head can press above the taker's ceiling.
        long over = (long)(Math.Max(0, taker.HeadIn - taker.Ceil) * Block / Stiff);
        long room = Math.Max(0, taker.Cap + over - taker.V);
        if (taker.In > room)
        {
            long scaled = (long)(link.Amt * ((double)room / taker.In));
            link.Q *= (double)scaled / link.Amt;
            link.Amt = scaled;
        }
    }

    private void ClosedRoom(int[] list, int count)
    {
        if (count == 0) return;
        if (Kernels != null) { Kernels.ClosedRoom(this, list, count); return; }
        var a = lA; var b = lB; var ceilings = sCeil; var amt = lAmt; var levels = sV; var into = sIn; var cap = sCap;
        var q = lQ; var headIn = sHeadIn;
        double stiff = Stiff;
        for (int i = 0; i < count; i++)
        {
            int link = list[i];
            long amount = amt[link];
            if (amount == 0) continue;
            int taker = amount > 0 ? b[link] : a[link];
            long incoming = into[taker];
            // A taker's inflows are all cut by one ratio. Cap 3,000,000, V 2,900,000 and a giver
            // head 0.6 above the ceiling give room 200,000.
            if (incoming == 0) continue;
            double above = headIn[taker] - ceilings[taker];
            long over = (long)((above > 0 ? above : 0) * Block / stiff);
            long room = cap[taker] + over - levels[taker];
            if (room < 0) room = 0;
            if (incoming > room)
            {
                long scaled = (long)(amount * ((double)room / incoming));
                q[link] *= (double)scaled / amount;
                amt[link] = scaled;
            }
        }
    }

    private void SlowMove(Link link, long window)
    {
        // With no amount and no frozen flow, nothing moves. A link that has a rate is still taken
        // off idle.
        if (lAmt[link.Id] == 0 && lFrozen[link.Id] == 0) { if (lIdle[link.Id] && lQ[link.Id] != 0) { lIdle[link.Id] = false; link.Owner.ActiveDirty = true; } return; }
        Move(link.A, -link.Amt, link);
        Move(link.B, link.Amt, link);
        // Out and In are reset for the next step.
        link.A.Out = 0; link.B.Out = 0;
        link.A.In = 0; link.B.In = 0;
        long amount = link.Amt;
        if (amount != 0)
        {
            double q = link.Q;
            var giver = q > 0 ? link.A : link.B;
            var taker = q > 0 ? link.B : link.A;
            // Rate sums are only kept for spans of gathered tiles.
            if (giver.Col.Tile.CollectedAt == Steps) sQout[giver.Id] += Math.Abs(q);
            if (taker.Col.Tile.CollectedAt == Steps) sQin[taker.Id] += Math.Abs(q);
            // A new window restarts the link's accumulator.
            if (link.AccWindow != window) { link.AccWindow = window; link.AmtAcc = 0; }
            link.AmtAcc += amount;
        }
        if (lIdle[link.Id] && (amount != 0 || link.Q != 0)) { lIdle[link.Id] = false; link.Owner.ActiveDirty = true; }
    }

    private void FastMove(int[] list, int count, int window, bool scale, ref long toSea, ref long fromSea)
    {
        if (count == 0) return;
        if (Kernels != null) { Kernels.Move(this, list, count, window, scale, ref toSea, ref fromSea); return; }
        var a = lA; var b = lB; var accWindow = lAccWindow; var amt = lAmt; var levels = sV; var net = sNet; var acc = lAmtAcc;
        var outs = sOut; var half = sHalf; var q = lQ; var qin = sQin; var qout = sQout; var states = sState;
        for (int i = 0; i < count; i++)
        {
            int link = list[i];
            long amount = amt[link];
            if (amount == 0) continue;
            int sa = a[link], sb = b[link];
            // Open links are scaled here. Closed links were already scaled in ClosedScale.
            if (scale)
            {
                int giver = amount > 0 ? sa : sb;
                long given = outs[giver], most = half[giver];
                if (given > most)
                {
                    long scaled = (long)(amount * ((double)most / given));
                    q[link] *= (double)scaled / amount;
                    amt[link] = scaled;
                    if (scaled == 0) continue;
                    amount = scaled;
                }
            }
            // When neither end has any flag, both ends are updated directly; otherwise MoveEnd
            // handles sea, held and idle ends.
            if ((states[sa] | states[sb]) == 0)
            {
                levels[sa] -= amount; net[sa] -= amount;
                levels[sb] += amount; net[sb] += amount;
            }
            else
            {
                MoveEnd(sa, -amount, ref toSea, ref fromSea);
                MoveEnd(sb, amount, ref toSea, ref fromSea);
            }
            if (accWindow[link] != window) { accWindow[link] = window; acc[link] = amount; }
            else acc[link] += amount;
            double flow = q[link];
            // Rate sums for next step's FlowRange balance factors.
            if (flow > 0) { qout[sa] += flow; qin[sb] += flow; }
            else { qout[sb] -= flow; qin[sa] -= flow; }
        }
    }

    private void MoveEnd(int s, long amount, ref long toSea, ref long fromSea)
    {
        byte state = sState[s];
        if ((state & SeaBit) != 0)
        {
            if (amount > 0) toSea += amount; else fromSea -= amount;
            if (sHeldSpan[s])
            {
                sHeldNet[s] += amount;
                // HeldNet is shared by all tiles, and tiles may run this in parallel, so it is
                // added atomically.
                Interlocked.Add(ref HeldNet, amount);
            }
            return;
        }
        sV[s] += amount;
        sNet[s] += amount;
        // A flagged span, such as an idle or unmade one, is woken from its flag.
        if (state != 0) Touched(s);
    }

    private void Move(Span s, long amount, Link link)
    {
        var tile = s.Col.Tile;
        // A sleeping pooled span takes small flows into the pool's gain. A flow larger than the
        // run limit wakes its tile instead.
        if (!tile.Awake && s.Pool != null) { long held = s.V + s.Pool.Gain / s.Pool.N; if (Math.Abs(amount) <= RunSpeed * Dt * Math.Max(held, PoolDepth)) { s.Pool.Gain += amount; return; } PoolsRun++; Wake(tile); }
        if (!tile.Awake || tile.WokenAt == Steps)
        {
            // For a sleeping or just-woken tile the frozen amount is already counted by its rates
            // or CatchUp, so only the difference moves. Any difference wakes the tile.
            long made = s == link.A ? -link.Frozen : link.Frozen;
            amount -= made;
            if (amount == 0) return;
            if (!tile.Awake)
            {
                if (tile.SleptAt >= 0) WokenByFlow++; else WokenFirst++;
                Wake(tile);
            }
        }
        if (s.Sea)
        {
            if (amount > 0) ToSea += amount; else FromSea -= amount;
            if (sHeldSpan[s.Id])
            {
                sHeldNet[s.Id] += amount;
                HeldNet += amount;
                // Only fed flow adds to what was made.
                if (link.HeldIn != 0) sHeldMade[s.Id] += amount;
            }
            return;
        }
        s.V += amount;
        s.Net += amount;
    }

    private static void Purge(List<Link> links)
    {
        int dead = 0;
        // Scans first, so a list with no dead links is left untouched.
        foreach (var l in links) if (l.Dead) dead++;
        if (dead > 0) links.RemoveAll(l => l.Dead);
    }

    /// <summary>
    /// All water held, after catching sleeping tiles up to now.
    /// </summary>
    public long Volume()
    {
        // Each sleeping tile is caught up to now and its SleptAt moves here, so later catch-ups
        // start from this step.
        foreach (var tile in _tiles.Values)
            if (!tile.Awake && tile.SleptAt >= 0) { CatchUp(tile, Steps - tile.SleptAt); tile.SleptAt = Steps; }
        long total = 0;
        foreach (var tile in _tiles.Values)
            foreach (var col in tile.Made)
                foreach (var s in col.Spans)
                    if (!s.Sea) total += s.V;
        // Pool gains belong to no span, so they are added here.
        foreach (var pool in _pools) total += pool.Gain;
        return total;
    }

    /// <summary>
    /// Water brought in (Taken, Poured, FromSea, Smoothed) minus water taken out (ToSea, Lost,
    /// Dried, Soaked), in the same units as Volume.
    /// </summary>
    public long Books() => Taken + Poured - ToSea + FromSea - Lost - Dried + Smoothed - Soaked;

    /// <summary>
    /// Raises full closed spans to the pressure of the highest free surface they connect to. Returns how many were raised.
    /// </summary>
    public int PressFull()
    {
        var heads = new Dictionary<Span, double>();
        var queue = new Queue<Span>();
        foreach (var col in Columns())
            foreach (var s in col.Spans)
            {
                if (!s.Sea && s.V == 0) continue;
                // Free surfaces seed the walk: sea spans, open spans, and closed spans not yet
                // full.
                if (s.Sea || s.Ceil >= 1073741823 || s.V < s.Cap) { heads[s] = Head(s); queue.Enqueue(s); }
            }
        while (queue.Count > 0)
        {
            var s = queue.Dequeue();
            double head = heads[s];
            foreach (var link in s.Links)
            {
                var other = link.A == s ? link.B : link.A;
                // The highest head spreads through full closed spans whose sill lies below it.
                if (other.Sea || other.Ceil >= 1073741823 || other.V < other.Cap || head <= link.Sill) continue;
                if (heads.TryGetValue(other, out double known) && known >= head) continue;
                heads[other] = head;
                queue.Enqueue(other);
            }
        }
        int pressed = 0;
        foreach (var kv in heads)
        {
            var s = kv.Key;
            if (s.Sea || s.Ceil >= 1073741823 || s.V < s.Cap || kv.Value <= s.Ceil) continue;
            // A head 2 above the ceiling gives Cap + 333,333.
            long v = s.Cap + (long)((kv.Value - s.Ceil) * Block / Stiff);
            if (v > s.V)
            {
                Taken += v - s.V;
                s.V = v;
                s.Made = v;
                pressed++;
            }
        }
        return pressed;
    }

    public ulong Fingerprint()
    {
        // Calls Volume, which catches sleeping tiles up, so taking a fingerprint changes their
        // state.
        Volume();
        ulong print = 0;
        foreach (var tile in _tiles.Values)
            foreach (var col in tile.Made)
                foreach (var s in col.Spans)
                {
                    if (s.Sea) continue;
                    long water = Water(s);
                    if (water == 0) continue;
                    // Per-span hashes are summed, so the result does not depend on dictionary
                    // order. Only spans holding water take part.
                    print += Mix64(Mix64(Mix64((ulong)(uint)col.X * 0x9e3779b97f4a7c15UL ^ (uint)col.Z) ^ (uint)s.Floor) ^ (ulong)water);
                }
        // Each book is mixed with its own multiplier, so equal counters do not cancel each other
        // under XOR. Mix64 is the SplitMix64 finaliser.
        print ^= Mix64((ulong)Poured) ^ Mix64((ulong)(ToSea * 3)) ^ Mix64((ulong)(FromSea * 5)) ^ Mix64((ulong)(Lost * 7)) ^ Mix64((ulong)(Dried * 11)) ^ Mix64((ulong)(Taken * 13));
        if (Soaked != 0) print ^= Mix64((ulong)(Soaked * 17));
        return print;
    }

    private static ulong Mix64(ulong z)
    {
        z += 0x9e3779b97f4a7c15UL;
        z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
        z = (z ^ (z >> 27)) * 0x94d049bb133111ebUL;
        return z ^ (z >> 31);
    }

    public IEnumerable<Column> Columns()
    {
        foreach (var tile in _tiles.Values)
            foreach (var col in tile.Made)
                yield return col;
    }

    internal IEnumerable<long> TileKeys => _tiles.Keys;

    /// <summary>
    /// Adds the keys of tiles whose water changed since the last save, and their neighbours.
    /// </summary>
    internal void CollectMoved(HashSet<long> keys)
    {
        foreach (var pool in _pools)
            if (pool.Gain != pool.SavedGain || pool.N != pool.SavedN)
                foreach (var s in pool.Members)
                    if (s.Pool == pool) keys.Add(s.Col.Tile.Key);
        foreach (var tile in _tiles.Values)
            if (tile.Awake || tile.Moved || Drifts(tile)) keys.Add(tile.Key);
        _keysScratch.Clear();
        _keysScratch.AddRange(keys);
        foreach (long key in _keysScratch)
        {
            // Splits a tile key back into tile x in the high half and tile z in the low half.
            int tx = (int)(key >> 32);
            int tz = (int)(uint)key;
            foreach (var (dx, dz) in Sides)
            {
                long next = ((long)(tx + dx) << 32) | (uint)(tz + dz);
                if (_tiles.ContainsKey(next)) keys.Add(next);
            }
        }
    }

    private static bool Drifts(Tile tile)
    {
        // A sleeping tile drifts when any plain span still changes at its frozen rate.
        if (tile.Awake || tile.SleptAt < 0) return false;
        foreach (var col in tile.Made)
            foreach (var s in col.Spans)
                if (!s.Sea && s.Pool == null && s.Rate != 0) return true;
        return false;
    }

    internal void BeginSave() { SaveColumns = SaveSpans = SaveLinks = 0; _saveShares.Clear(); _sharedPools.Clear(); }

    internal void MarkSaved()
    {
        // An awake tile stays marked, so it is written next time too.
        foreach (var tile in _tiles.Values) tile.Moved = tile.Awake;
        foreach (var pool in _pools) { pool.SavedGain = pool.Gain; pool.SavedN = pool.N; }
    }

    /// <summary>
    /// Writes the columns of one tile that hold anything worth keeping. Returns how many were written.
    /// </summary>
    internal int WriteTile(long key, PacketWriter w)
    {
        _saveColumns.Clear();
        _saveWater.Clear();
        if (_tiles.TryGetValue(key, out Tile tile))
        {
            // A sleeping tile is written as if caught up to now, without changing its spans.
            bool asleep = !tile.Awake && tile.SleptAt >= 0;
            long missed = asleep ? Steps - tile.SleptAt : 0;
            tile.SavedLost = 0;
            foreach (var col in tile.Made)
            {
                int start = _saveWater.Count;
                bool says = col.Held;
                foreach (var s in col.Spans)
                {
                    long water = s.Sea ? 0 : asleep ? WaterAsleep(s, missed, ref tile.SavedLost) : s.V;
                    _saveWater.Add(water);
                    // A column is written when it is held or any span has something to say;
                    // otherwise its water entries are dropped.
                    says |= Says(s, water);
                }
                if (says) _saveColumns.Add(col);
                else _saveWater.RemoveRange(start, _saveWater.Count - start);
            }
        }
        WriteVar(w, (ulong)_saveColumns.Count);
        int at = 0;
        foreach (var col in _saveColumns)
        {
            SaveColumns++;
            // Column index within the tile, then a flags byte: 1 held, 2 leaks.
            w.WriteByte((byte)IndexOf(col.X, col.Z));
            w.WriteByte((byte)((col.Held ? 1 : 0) | (col.Leaks ? 2 : 0)));
            int told = 0;
            for (int i = 0; i < col.Spans.Length; i++) if (Says(col.Spans[i], _saveWater[at + i])) told++;
            WriteVar(w, (ulong)told);
            int lastFloor = MinY;
            for (int i = 0; i < col.Spans.Length; i++)
            {
                var s = col.Spans[i];
                long water = _saveWater[at + i];
                if (!Says(s, water)) continue;
                SaveSpans++;
                bool held = sHeldSpan[s.Id];
                // Floor as a step up from the last written floor, shifted left one bit, with the
                // held flag in bit 0.
                WriteVar(w, ((ulong)(s.Floor - lastFloor) << 1) | (held ? 1UL : 0UL));
                lastFloor = s.Floor;
                if (held)
                {
                    // Held spans write their net and made amounts and no links.
                    WriteSigned(w, sHeldNet[s.Id]);
                    WriteSigned(w, sHeldMade[s.Id]);
                    continue;
                }
                WriteSigned(w, water);
                WriteSigned(w, s.Made);
                int links = 0;
                foreach (var link in s.Links) if (link.A == s && Saved(link, out _)) links++;
                WriteVar(w, (ulong)links);
                foreach (var link in s.Links)
                {
                    if (link.A != s || !Saved(link, out long flow)) continue;
                    SaveLinks++;
                    // Links are written only from their A end. Bit 0 is 1 when B is at +z and 0
                    // when it is at +x.
                    ulong side = link.B.Col.X == s.Col.X ? 1UL : 0UL;
                    WriteVar(w, (Zig(link.B.Floor - s.Floor) << 1) | side);
                    WriteSigned(w, flow);
                }
            }
            at += col.Spans.Length;
        }
        return _saveColumns.Count;
    }

    private bool Says(Span s, long water)
    {
        // A held span is written when it has held amounts; a sea span is never written.
        if (sHeldSpan[s.Id]) return sHeldNet[s.Id] != 0 || sHeldMade[s.Id] != 0;
        if (s.Sea) return false;
        if (water != 0 || s.Made != 0) return true;
        foreach (var link in s.Links) if (link.A == s && Saved(link, out _)) return true;
        return false;
    }

    private long WaterAsleep(Span s, long missed, ref long lost)
    {
        // A pooled span's share comes from PoolShare, worked out once per pool per save.
        if (s.Pool != null) return CaughtUp(s.V, PoolShare(s), ref lost);
        if (s.Rate != 0) return CaughtUp(s.V, s.Rate * missed, ref lost);
        return s.V;
    }

    private long PoolShare(Span s)
    {
        var pool = s.Pool;
        // Splits the gain once per save, dividing what is left by the members still to go. Gain 10
        // over 3 gives 3, 3 and 4, so the shares add back to the gain.
        if (_sharedPools.Add(pool))
        {
            _poolScratch.Clear();
            foreach (var m in pool.Members)
                if (m.Pool == pool && !_saveShares.ContainsKey(m)) { _saveShares[m] = 0; _poolScratch.Add(m); }
            long gain = pool.Gain;
            for (int i = 0, left = _poolScratch.Count; i < _poolScratch.Count; i++, left--)
            {
                long share = ShareOf(gain, left);
                gain -= share;
                _saveShares[_poolScratch[i]] = share;
            }
        }
        return _saveShares.TryGetValue(s, out long mine) ? mine : 0;
    }

    private bool Saved(Link link, out long flow)
    {
        flow = 0;
        // Fed links, links touching held spans, and links between two sea spans are rebuilt on
        // load, so their flows are not written.
        if (link.Dead || link.HeldIn != 0 || sHeldSpan[link.A.Id] || sHeldSpan[link.B.Id] || link.A.Sea && link.B.Sea) return false;
        // Flow per step: the live flow rounded when either end is awake, otherwise the frozen
        // amount.
        flow = link.A.Col.Tile.Awake || link.B.Col.Tile.Awake ? (long)Math.Round(link.Q * Dt * Block) : link.Frozen;
        return flow != 0;
    }

    internal void BooksNow(out long poured, out long toSea, out long fromSea, out long lost, out long dried, out long smoothed, out long soaked)
    {
        poured = Poured; toSea = ToSea; fromSea = FromSea; lost = Lost; dried = Dried; smoothed = Smoothed; soaked = Soaked;
        foreach (var t in _tiles.Values)
        {
            // Adds what sleeping tiles have booked since SleptAt, without catching them up.
            if (t.Awake || t.SleptAt < 0) continue;
            lost += t.SavedLost;
            long missed = Steps - t.SleptAt;
            if (missed <= 0) continue;
            if (t.SeaRate > 0) toSea += t.SeaRate * missed; else fromSea -= t.SeaRate * missed;
            poured += t.SourceRate * missed; dried += t.DryRate * missed; smoothed += t.SmoothRate * missed; soaked += t.SoakRate * missed;
        }
    }

    internal static void ReadTile(PacketReader r, int tileX, int tileZ, int minY, List<SavedColumn> columns, List<SavedLink> links)
    {
        int count = ReadCount(r);
        const int mask = (1 << TileShift) - 1;
        for (int c = 0; c < count; c++)
        {
            int index = r.ReadByte();
            int flags = r.ReadByte();
            // Index bits: x in the low four, z in the high four, as IndexOf packs them.
            var col = new SavedColumn { X = (tileX << TileShift) + (index & mask), Z = (tileZ << TileShift) + (index >> TileShift), Held = (flags & 1) != 0, Leaks = (flags & 2) != 0 };
            int spans = ReadCount(r);
            int floor = minY;
            for (int i = 0; i < spans; i++)
            {
                ulong head = ReadVar(r);
                // Floors accumulate from minY, mirroring the deltas in WriteTile.
                floor += (int)(head >> 1);
                var span = new SavedSpan { Floor = floor, Held = (head & 1) != 0, A = ReadSigned(r), B = ReadSigned(r), FirstLink = links.Count };
                if (!span.Held)
                {
                    span.LinkCount = ReadCount(r);
                    for (int l = 0; l < span.LinkCount; l++)
                    {
                        ulong side = ReadVar(r);
                        links.Add(new SavedLink { Side = (int)(side & 1), OtherFloor = floor + (int)Unzig(side >> 1), Flow = ReadSigned(r) });
                    }
                }
                col.Spans.Add(span);
            }
            columns.Add(col);
        }
    }

    /// <summary>
    /// Puts saved columns and link flows back, passing over what no longer fits the world.
    /// </summary>
    internal void ReadSaved(List<SavedColumn> columns, List<SavedLink> links, out int columnsPassed, out int linksPassed)
    {
        columnsPassed = linksPassed = 0;
        var frontier = Frontier;
        var madeFlow = MadeFlow;
        var held = new Dictionary<(int, int), bool>();
        foreach (var c in columns) held[(c.X, c.Z)] = c.Held;
        // While loading, the saved held state decides which columns are held. MadeFlow is turned
        // off so no seeded flow is added. Both are restored in finally, even on failure.
        Frontier = (x, z) => held.TryGetValue((x, z), out bool h) ? h : frontier != null && frontier(x, z);
        MadeFlow = null;
        var fits = new bool[columns.Count];
        try
        {
            for (int i = 0; i < columns.Count; i++)
            {
                var saved = columns[i];
                var col = Get(saved.X, saved.Z);
                Wake(col.Tile);
                col.Tile.UnmadeWet = true;
                // A column whose spans no longer match is left as the world shows it, and its
                // links are skipped.
                if (!Fits(col, saved)) { columnsPassed++; continue; }
                fits[i] = true;
                foreach (var s in col.Spans)
                {
                    if (s.Sea) continue;
                    // Level in eighths before the saved water replaces it: 1,500,000 gives 12.
                    s.Shown = (int)Math.Min(int.MaxValue, s.V * WaterUnitsPerBlock / Block);
                    s.V = 0;
                    s.Made = 0;
                }
                foreach (var ss in saved.Spans)
                {
                    var s = SpanWithFloor(col, ss.Floor);
                    if (ss.Held) { sHeldNet[s.Id] = ss.A; sHeldMade[s.Id] = ss.B; }
                    else { s.V = ss.A; s.Made = ss.B; }
                }
                if (col.Held) col.Leaks = saved.Leaks;
            }
            // Neighbours are made before link flows are set, so the far spans exist.
            foreach (var saved in columns) MakeNeighbours(Find(saved.X, saved.Z).Tile);
            for (int i = 0; i < columns.Count; i++)
            {
                var saved = columns[i];
                foreach (var ss in saved.Spans)
                    for (int l = ss.FirstLink; l < ss.FirstLink + ss.LinkCount; l++)
                        if (!fits[i] || !SetFlow(saved, ss.Floor, links[l], held)) linksPassed++;
            }
        }
        finally
        {
            Frontier = frontier;
            MadeFlow = madeFlow;
        }
        // Ids are compacted after the load has made all these columns.
        Defragment();
    }

    private bool Fits(Column col, SavedColumn c)
    {
        // A column fits when every saved span still has a span at the same floor with the same
        // held state. A plain span must not have turned into sea.
        if (col.Held != c.Held) return false;
        foreach (var ss in c.Spans)
        {
            var s = SpanWithFloor(col, ss.Floor);
            if (s == null || sHeldSpan[s.Id] != ss.Held || s.Sea && !ss.Held) return false;
        }
        return true;
    }

    private static Span SpanWithFloor(Column col, int floor)
    {
        foreach (var s in col.Spans) if (s.Floor == floor) return s;
        return null;
    }

    private bool SetFlow(SavedColumn c, int floor, SavedLink saved, Dictionary<(int, int), bool> held)
    {
        var col = Find(c.X, c.Z);
        var span = col == null ? null : SpanWithFloor(col, floor);
        if (span == null) return false;
        // Side 0 is the +x neighbour and side 1 is the +z neighbour.
        int ox = c.X + (saved.Side == 0 ? 1 : 0);
        int oz = c.Z + (saved.Side == 1 ? 1 : 0);
        var other = Find(ox, oz);
        if (other == null)
        {
            // A missing neighbour is made unheld, so its link can take the saved flow.
            held[(ox, oz)] = false;
            other = Get(ox, oz);
        }
        var otherSpan = SpanWithFloor(other, saved.OtherFloor);
        if (otherSpan == null) return false;
        foreach (var link in span.Links)
        {
            if (link.Dead || link.A != span || link.B != otherSpan) continue;
            if (link.HeldIn != 0 || sHeldSpan[span.Id] || sHeldSpan[otherSpan.Id]) return false;
            // The saved per-step amount becomes a rate, set as both the current and the previous
            // flow.
            double q = saved.Flow / (Dt * Block);
            link.Q = q;
            link.Qp = q;
            return true;
        }
        return false;
    }

    internal void SetBooks(long poured, long toSea, long fromSea, long lost, long dried, long smoothed, long soaked, long taken, long heldNet)
    {
        Soaked = soaked; Poured = poured; ToSea = toSea; FromSea = fromSea; Lost = lost;
        Dried = dried; Smoothed = smoothed; Taken = taken; HeldNet = heldNet;
    }

    internal static void WriteVar(PacketWriter w, ulong value)
    {
        // Seven bits per byte, low bits first, with the high bit marking that more follow: 300
        // writes 0xAC 0x02.
        for (; value >= 128; value >>= 7) w.WriteByte((byte)(value | 128));
        w.WriteByte((byte)value);
    }

    internal static void WriteSigned(PacketWriter w, long value) => WriteVar(w, Zig(value));

    internal static ulong ReadVar(PacketReader r)
    {
        ulong value = 0;
        // Reads at most ten bytes, enough for 64 bits.
        for (int shift = 0; shift < 64; shift += 7)
        {
            byte b = r.ReadByte();
            value |= (ulong)(b & 127) << shift;
            if (b < 128) return value;
        }
        throw new ProtocolException("A whole number runs over ten bytes.");
    }

    internal static long ReadSigned(PacketReader r) => Unzig(ReadVar(r));

    internal static int ReadCount(PacketReader r)
    {
        ulong count = ReadVar(r);
        // More than 1,048,576 entries is rejected before any list is sized.
        if (count > 1048576) throw new ProtocolException($"A count of {count} in a water record.");
        return (int)count;
    }

    /// <summary>
    /// Zigzag: 0, −1, 1, −2 map to 0, 1, 2, 3, so small negatives stay short.
    /// </summary>
    private static ulong Zig(long value) => (ulong)((value << 1) ^ (value >> 63));

    private static long Unzig(ulong value) => (long)(value >> 1) ^ -((long)value & 1);

    /// <summary>
    /// A view onto slot Id of the span arrays. Rate, Pool, Residual, Seen, Parent and Indeg are
    /// scratch used when tiles sleep and form pools.
    /// </summary>
    public sealed class Span
    {
        public readonly ColumnWater W;
        public readonly Column Col;
        public long Rate;
        public long Made;
        public Pool Pool;
        public long Residual;
        public int Seen;
        public Link Parent;
        public int Indeg;
        public int Id { get; internal set; }
        public int Shown = -1;
        public int DrawTop = int.MinValue;
        public readonly List<Link> Links = new List<Link>();

        internal Span(ColumnWater w, Column col, int floor, int ceil)
        {
            W = w;
            Col = col;
            Id = w.NewSpanId();
            // Open spans get a capacity so large that HeadOf never treats them as pressurised.
            bool open = ceil >= 1073741823;
            w.sFloor[Id] = floor;
            w.sCeil[Id] = ceil;
            w.sOpen[Id] = open;
            w.sNoIn[Id] = open;
            w.sCap[Id] = open ? long.MaxValue >> 2 : (ceil - floor) * Block;
            w._spans[Id] = this;
            // A span starts unmade unless its column has already made its neighbours.
            w.sState[Id] = col.NeighboursMade ? (byte)0 : UnmadeBit;
            w.sHead[Id] = floor;
            w.sRise[Id] = 1;
            w.sPicLo[Id] = long.MaxValue;
            w.sPicHi[Id] = long.MinValue;
            w.sTold[Id] = -1;
            w.sToldThrough[Id] = -1;
        }

        public int Floor => W.sFloor[Id];
        public int Ceil => W.sCeil[Id];
        public long Cap => W.sCap[Id];
        /// <summary>
        /// The V and Source setters call Touched when a flag other than sea is set, so a write to
        /// an idle or unmade span wakes it.
        /// </summary>
        public long V { get => W.sV[Id]; set { W.sV[Id] = value; if (W.sState[Id] > 1) W.Touched(Id); } }
        public long Source { get => W.sSource[Id]; set { W.sSource[Id] = value; if (W.sState[Id] > 1) W.Touched(Id); } }
        public long Net { get => W.sNet[Id]; set => W.sNet[Id] = value; }
        public long Out { get => W.sOut[Id]; set => W.sOut[Id] = value; }
        public long In { get => W.sIn[Id]; set => W.sIn[Id] = value; }
        public long Dry { get => W.sDry[Id]; set => W.sDry[Id] = value; }
        public long Acc { get => W.sAcc[Id]; set => W.sAcc[Id] = value; }
        public long DryAcc { get => W.sDryAcc[Id]; set => W.sDryAcc[Id] = value; }
        public long Peak { get => W.sPeak[Id]; set => W.sPeak[Id] = value; }
        public double Avg { get => W.sAvg[Id]; set => W.sAvg[Id] = value; }
        public bool AvgSet { get => W.sAvgSet[Id]; set => W.sAvgSet[Id] = value; }
        public double HeadIn { get => W.sHeadIn[Id]; set => W.sHeadIn[Id] = value; }
        public bool Sea
        {
            get => W.sSea[Id];
            set
            {
                W.sSea[Id] = value;
                // A span becoming sea takes SeaLevel as its head and stops counting as a closed
                // taker.
                if (value) W.sSeaHead[Id] = W.SeaLevel;
                W.sNoIn[Id] = value || W.sOpen[Id];
                W.sState[Id] = value ? (byte)(W.sState[Id] | SeaBit) : (byte)(W.sState[Id] & ~SeaBit);
            }
        }
    }

    public sealed class Column
    {
        public int X, Z;
        public Span[] Spans;
        public Tile Tile;
        public bool NeighboursMade;
        public bool Held;
        public bool Leaks;
    }

    /// <summary>
    /// A view onto slot Id of the link arrays. Owner is A's tile; Mean, Fixed and Stamp are scratch
    /// for SleepTogether.
    /// </summary>
    public sealed class Link
    {
        public readonly ColumnWater W;
        public readonly Span A;
        public readonly Span B;
        public readonly Tile Owner;
        public double RefA, RefB;
        public long Mean;
        public bool Fixed;
        public int Stamp;
        public bool Dead;
        public long HeldIn;
        public int Id { get; internal set; }

        internal Link(ColumnWater w, Span a, Span b, int sill, int top)
        {
            W = w;
            A = a;
            B = b;
            Owner = a.Col.Tile;
            Id = w.NewLinkId();
            w._links[Id] = this;
            w.lA[Id] = a.Id;
            w.lB[Id] = b.Id;
            w.lSill[Id] = sill;
            w.lTop[Id] = top;
            w.lReach[Id] = (double)top - sill;
            w.lAccWindow[Id] = -1;
            w.lClosed[Id] = !w.sNoIn[a.Id] || !w.sNoIn[b.Id];
            // A link made outside a step starts counting at the next step.
            w.lBorn[Id] = w._inStep ? w.Steps : w.Steps + 1;
        }

        public int Sill => W.lSill[Id];
        public int Top => W.lTop[Id];
        public double Q { get => W.lQ[Id]; set => W.lQ[Id] = value; }
        public double Qp { get => W.lQp[Id]; set => W.lQp[Id] = value; }
        public long Amt { get => W.lAmt[Id]; set => W.lAmt[Id] = value; }
        public long Frozen { get => W.lFrozen[Id]; set => W.lFrozen[Id] = value; }
        public long AmtAcc { get => W.lAmtAcc[Id]; set => W.lAmtAcc[Id] = value; }
        /// <summary>
        /// Stored as an int slot.
        /// </summary>
        public long AccWindow { get => W.lAccWindow[Id]; set => W.lAccWindow[Id] = (int)value; }
    }

    public sealed class Tile
    {
        public long Key;
        public bool Awake;
        public int Quiet;
        public int WindowSteps;
        public bool InSet;
        public long WakeAt;
        public long SeaRate, SourceRate, DryRate, SmoothRate, SoakRate;
        public bool UnmadeWet;
        public int SpanCount, ActSpanCount, InnerCount, ActOpenCount, ActClosedCount, BorderCount, CrossCount;
        public long StepPoured, StepDried, StepSoaked, StepToSea, StepFromSea;
        public int WetCount;
        public bool StepSteady, StepAnyIn;
        public int Pooled;
        public int StepBorderCount, StepClosedCount;
        public int DrawCount;
        public long SavedLost;
        /// <summary>
        /// Indexed by IndexOf. Made lists the same columns in the order they were made.
        /// </summary>
        public readonly Column[] Cols = new Column[256];
        public readonly List<Column> Made = new List<Column>();
        public readonly List<Column> Unmade = new List<Column>();
        public readonly List<Link> Links = new List<Link>();
        public readonly List<Link> Cross = new List<Link>();
        /// <summary>
        /// SleptAt is −1 while the tile has never slept or is awake. WokenAt is the step a tile
        /// woke during the move phase.
        /// </summary>
        public long SleptAt = -1;
        public long WokenAt = -1;
        public bool SpansDirty = true, LinksDirty = true, ActiveDirty = true;
        public int[] SpanIds = new int[64];
        public int[] ActSpans = new int[64];
        public int[] Inner = new int[64];
        public int[] ActOpen = new int[64];
        public int[] ActClosed = new int[16];
        public int[] BorderIds = new int[16];
        public int[] CrossIds = new int[16];
        public Tile[] BorderOther = new Tile[16];
        public Tile[] CrossOwner = new Tile[16];
        public long CollectedAt = -1;
        public int[] WetIds = new int[16];
        public int[] StepBorder = new int[16];
        public int[] StepClosed = new int[16];
        public int[] DrawIds = new int[64];
        public readonly List<Link> StepSlow = new List<Link>();
        public readonly List<Link> Fed = new List<Link>();
        public bool Moved = true;
    }

    public sealed class Pool
    {
        public readonly List<Span> Members = new List<Span>();
        public readonly List<(Tile Tile, double Low, double High)> Edges = new List<(Tile, double, double)>();
        public long Gain, Rate;
        public int N;
        public double Base;
        public bool Dirty = true, Dissolving, EdgesDirty;
        public long SavedGain;
        public int SavedN;
        public double MaxLow = double.NegativeInfinity;
        public double MinHigh = double.PositiveInfinity;
        /// <summary>
        /// Gain spreads evenly over the members: gain 320,000 over 16 members raises the level 0.02
        /// above Base.
        /// </summary>
        public double Level => Base + (N > 0 ? Gain / (N * 1e6) : 0);
    }

    internal sealed class SavedColumn
    {
        public int X, Z;
        public bool Held, Leaks;
        public readonly List<SavedSpan> Spans = new List<SavedSpan>();
    }

    internal struct SavedLink
    {
        public int Side;
        public int OtherFloor;
        public long Flow;
    }

    internal struct SavedSpan
    {
        public int Floor;
        public bool Held;
        /// <summary>
        /// For held spans, A and B are the held net and made amounts; otherwise they are the water
        /// and made volumes.
        /// </summary>
        public long A, B;
        /// <summary>
        /// The first index of this span's links in the shared list filled by ReadTile.
        /// </summary>
        public int FirstLink;
        public int LinkCount;
    }
}
