/*
 * Works out sea, lakes and rivers on a grid of nodes Spacing blocks apart and turns them into the
 * carved surface and water of block columns. Heights and ground are sampled per 64 by 64 node
 * tile. Derived values (drain, sea flag, catchment, flow, level, lake level, plane) are computed
 * on first use and cached in the tile, so most private methods may create tiles. Pits are flooded
 * in height order to find a spill level, an outlet and a way out. Gather copies nearby points and
 * curve pieces into shared lists that WaterFactsOf and Decide read per column, and hollow flooding
 * then fills dry pockets lying below nearby water.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VoxelGame.Core.Mathematics;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Core.World;

/// <summary>
/// The river network of a world, settled on a coarse grid of nodes that is
/// computed and kept in square tiles: every node's drain, its catchment and
/// flow, which nodes reach the sea, the lakes that fill the pits, and the
/// channels the rivers run along. Columns are carved against the channels
/// and lakes gathered around them.
/// </summary>
internal sealed class ColumnRiverNetwork
{
    /// <summary>
    /// Pits are looked up within this many tiles on each side, a 9 by 9 block of tiles, when
    /// linking inflows, filling a tile's lakes and drawing ways. A pit whose outlet, lake or way
    /// lies farther away is not seen from that tile.
    /// </summary>
    private const int LinkTiles = 4;
    /// <summary>
    /// Backed follows the outlet downstream at most this many steps.
    /// </summary>
    private const int BackedWay = 256;
    /// <summary>
    /// A point counts as lake when the nearest lake node is no more than this many blocks farther
    /// than the nearest dry node.
    /// </summary>
    private const double LakeCellMargin = 4d;
    /// <summary>
    /// Extra band beyond LakeCellMargin inside which dry columns are flagged as shore.
    /// </summary>
    private const double ShoreReach = 4d;
    /// <summary>
    /// Sea nodes within this distance of a point mark it as near the sea, and Gather keeps sea
    /// nodes this far out of its box.
    /// </summary>
    public const double SeaReach = 56d;
    /// <summary>
    /// Node (i, j) is centred at ((i + 0.5) * 8, (j + 0.5) * 8), so node 0 sits at block 4 and node
    /// -1 at block -4.
    /// </summary>
    public const int Spacing = 8;
    public const int NoWater = int.MinValue;
    /// <summary>
    /// Catchment is counted in units of CellsANode nodes, so a node is a river only when 40 * 16 =
    /// 640 nodes drain through it, itself included.
    /// </summary>
    public const int RiverCatchment = 40;
    public const int CellsANode = 16;
    /// <summary>
    /// Flood gives up once a popped node lies this many nodes from the pit along either axis.
    /// </summary>
    public const int LakeReach = 256;
    public const int Incision = 2;
    public const int MostEmbankment = 4;
    /// <summary>
    /// Tile arrays are indexed di + dj * 64, with di running fastest.
    /// </summary>
    private const int TileNodes = 64;
    private const int TileCount = TileNodes * TileNodes;
    /// <summary>
    /// Once more than this many tiles are held, the oldest are dropped until 480 remain.
    /// </summary>
    private const int TileLimit = 640;
    /// <summary>
    /// Flood also gives up once this many nodes have been queued.
    /// </summary>
    private const int FloodCells = 262144;
    private const int NoLevel = int.MinValue;
    private const int NotKnown = int.MaxValue;
    private const long NoNode = long.MinValue;
    /// <summary>
    /// A Bits byte of zero decodes to this value, so a freshly sampled tile treats every drain as
    /// not yet worked out. Directions are 0 to 7, sea is -2 and pit is -1.
    /// </summary>
    private const sbyte Unknown = -3;
    private const sbyte SeaDir = -2, PitDir = -1;
    private const double MaxHalfWidth = 8d;
    /// <summary>
    /// Points are gathered this many blocks beyond the requested box.
    /// </summary>
    private const int GatherMargin = 80;
    /// <summary>
    /// Only the eight tiles touching a newly made tile are queued for preparation.
    /// </summary>
    private const int PrepareReach = 1;
    /// <summary>
    /// At most this many worker loops run at once. At most 256 tiles wait in the queue, and the
    /// store of finished tiles is emptied once it holds 96.
    /// </summary>
    private const int MostPreparers = 3;
    private const int MostToPrepare = 256;
    private const int PreparedLimit = 96;
    /// <summary>
    /// IsSea treats a body of below-sea nodes as sea once its flood reaches this many nodes or
    /// touches a node already known to be sea.
    /// </summary>
    public const int SeaNodes = 512;
    /// <summary>
    /// The side caches of ground, flow widths and spring columns are emptied once they grow beyond
    /// this.
    /// </summary>
    private const int KnownLimit = 1048576;
    private const int NoTerminal = int.MinValue;
    private const short NoShort = short.MinValue;
    private const int ShareSteps = 256;
    /// <summary>
    /// Side in blocks of the square cells whose gathered lists are kept and reused by GatherFor and
    /// by the hollow code.
    /// </summary>
    public const int GatherCell = 64;
    private const int CellLimit = 512;
    /// <summary>
    /// A hollow whose filled area spans more than this many blocks along x or z is left dry.
    /// </summary>
    private const int HollowReach = 16;
    /// <summary>
    /// Hollow cells gather this many extra blocks around the cell, so that waters reaching in from
    /// outside are seen.
    /// </summary>
    private const int HollowMargin = 22;
    /// <summary>
    /// Pass caches are forgotten once their entries together exceed this. StretchEnd also stops its
    /// walk at this length.
    /// </summary>
    private const int PassLimit = 100000;
    private const double HollowLakeSlack = 32d;
    /// <summary>
    /// Level and ReachesSea give up walking downstream after this many steps.
    /// </summary>
    private const int RingGuard = 4000000;
    /// <summary>
    /// Flow below this gives no width of its own, and the half width then comes from the catchment
    /// alone.
    /// </summary>
    private const long WideFlow = 500000L;
    /// <summary>
    /// FlowHalfWidthOf widens a channel until its fall per block drops to this.
    /// </summary>
    private const double MostFall = 0.0005;
    private const double MaxFlowHalfWidth = 12d;
    /// <summary>
    /// Spring flow added per catchment unit when a river starts, capped at 120 units.
    /// </summary>
    private const long SpringFlowPerNode = 1000L;
    private const double CrestNarrower = 0.8;
    /// <summary>
    /// Loop stretches are followed at most this many steps.
    /// </summary>
    private const int LoopReach = 32;
    /// <summary>
    /// Columns whose nearest channel edge is closer than this may be pulled into the channel by the
    /// pinch check.
    /// </summary>
    private const double PinchReach = 2d;
    /// <summary>
    /// Every node-to-node curve is split into this many straight pieces. ChannelJoinsNear relies on
    /// channels being added in groups of this size.
    /// </summary>
    private const int CurvePieces = 2;

    /// <summary>
    /// Directions 0 to 3 step along one axis (+x, +z, -x, -z) and 4 to 7 step diagonally. Two axis
    /// directions are at right angles exactly when their indices differ by an odd number.
    /// </summary>
    private static readonly int[] DirX = { 1, 0, -1, 0, 1, -1, -1, 1 };
    private static readonly int[] DirZ = { 0, 1, 0, -1, 1, 1, -1, -1 };
    /// <summary>
    /// Cumulative share of a channel's flow that passes left of each point across it, built once by
    /// MakeShares.
    /// </summary>
    private static readonly double[] Shares = MakeShares();

    /// <summary>
    /// Gives the terrain height at a world x and z. TileAt samples it at node centres, and Prepare
    /// calls it on worker threads outside _sync, so it must cope with concurrent calls.
    /// </summary>
    private readonly Func<double, double, double> _height;
    /// <summary>
    /// Turns a height into a ground block level. Like _height, it is also called on worker threads.
    /// </summary>
    private readonly Func<double, int> _ground;
    private readonly int _seed;
    private readonly int _seaLevel;
    /// <summary>
    /// Number of PrepareTiles loops running; it changes only under _prepareSync.
    /// </summary>
    private int _preparers;
    /// <summary>
    /// Number of valid entries in the family memo, reset at the start of each FaceFlow call.
    /// </summary>
    private int _familyMemo;
    /// <summary>
    /// Clock advanced by DropTilesIfMany. Each tile touched stamps it into Used, and eviction drops
    /// the smallest stamps first.
    /// </summary>
    private long _ask;
    internal long Drops;
    internal long TilesMade;
    internal long TilesPreparedUsed;
    internal long TilesPrepared;
    /// <summary>
    /// Depth guards for mutual recursion: PitHead8 with LakeHead8 goes at most 8 deep, and
    /// LakePlaneOf with LakePlane at most 16.
    /// </summary>
    private int _headDepth;
    private int _lakePlaneDepth;
    /// <summary>
    /// Whether any gathered node is a lake node; lake tests are skipped when it is false.
    /// </summary>
    private bool _anyNearLake;
    /// <summary>
    /// Looks up the raw surface of a block. It is set only during Carve, CarveColumn and hollow
    /// passes. While it is null, RiverLevelCap returns NotKnown and the lake edge test in
    /// WaterFactsOf is skipped.
    /// </summary>
    private Func<int, int, int> _raw;

    /// <summary>
    /// Min-heap shared by Flood and MetToCrest, ordered by height, then i, then j. Each clears it
    /// before use, so the two must not run interleaved.
    /// </summary>
    private readonly List<(float Height, long Node)> _heap = new List<(float Height, long Node)>();
    /// <summary>
    /// Scratch grid of facts for Carve, grown when a larger chunk arrives and otherwise reused.
    /// </summary>
    private Facts[] _facts = new Facts[0];
    /// <summary>
    /// Guards all tile, pit and gathered state; every public and internal entry point takes it.
    /// </summary>
    private readonly object _sync = new object();
    private readonly Dictionary<long, Tile> _tiles = new();
    private readonly Dictionary<long, Pit> _pits = new();
    /// <summary>
    /// Gathered water points, merged to one per node; _pointIndex maps a node to its slot in
    /// _points.
    /// </summary>
    private readonly List<WaterPoint> _points = new List<WaterPoint>();
    private readonly Dictionary<long, int> _pointIndex = new Dictionary<long, int>();
    /// <summary>
    /// Guards only the preparation queue, the prepared store and _preparers, so the workers never
    /// touch tile state.
    /// </summary>
    private readonly object _prepareSync = new object();
    private readonly Dictionary<long, Prepared> _prepared = new Dictionary<long, Prepared>();
    private readonly Stack<long> _toPrepare = new Stack<long>();
    private readonly HashSet<long> _toPrepareKeys = new HashSet<long>();
    /// <summary>
    /// Ground levels of nodes outside held tiles, so IsSea can flood across the sea without
    /// creating tiles.
    /// </summary>
    private readonly Dictionary<long, int> _groundOf = new Dictionary<long, int>();
    private readonly HashSet<long> _seaBody = new HashSet<long>();
    private readonly Queue<long> _seaOpen = new Queue<long>();
    /// <summary>
    /// Pool of cleared lists lent out by RentList.
    /// </summary>
    private readonly Stack<List<long>> _spareLists = new Stack<List<long>>();
    /// <summary>
    /// The 3 by 3 heights around a node, filled by Down before it calls DrainOf.
    /// </summary>
    private readonly float[] _around = new float[3 * 3];
    /// <summary>
    /// Memo of up to eight block-to-family results for one FaceFlow call.
    /// </summary>
    private readonly long[] _familyKeys = new long[8];
    private readonly long[] _familyValues = new long[8];
    /// <summary>
    /// Key of the gathered cell whose lists are loaded. It is NoNode when the lists hold something
    /// else, such as a Carve or hollow gathering.
    /// </summary>
    private long _gatheredCell = NoNode;
    private readonly System.Collections.Generic.Dictionary<long, GatheredCell> _cells = new();

    /// <summary>Whether tiles next to a newly made one are prepared on worker threads.</summary>
    internal bool PreparesTiles { get; set; } = true;

    /// <summary>
    /// Memo from a river node to the last node of its same-level stretch.
    /// </summary>
    private readonly Dictionary<long, long> _stretchEnds = new Dictionary<long, long>();
    /// <summary>
    /// Pass caches keyed by block: facts, raw surfaces, decided columns, flooded columns and
    /// proven-dry tops. BeginPass clears them once they grow too big, and DropTiles always clears
    /// them.
    /// </summary>
    private readonly Dictionary<long, Facts> _passFacts = new Dictionary<long, Facts>();
    private readonly Dictionary<long, int> _passRaw = new Dictionary<long, int>();
    private readonly Dictionary<long, RiverColumn> _passColumns = new Dictionary<long, RiverColumn>();
    private readonly Dictionary<long, RiverColumn> _passFlood = new Dictionary<long, RiverColumn>();
    private readonly Dictionary<long, int> _passDryFrom = new Dictionary<long, int>();
    /// <summary>
    /// Scratch for one flood-fill of a hollow: the cells filled, the cells seen, and the queue.
    /// </summary>
    private readonly List<long> _hollow = new List<long>();
    private readonly HashSet<long> _hollowSeen = new HashSet<long>();
    private readonly Queue<long> _hollowQueue = new Queue<long>();
    private readonly Dictionary<long, HollowCell> _hollowCells = new Dictionary<long, HollowCell>();
    /// <summary>
    /// Key of the hollow cell whose gathered lists are loaded, or NoNode.
    /// </summary>
    private long _hollowCell = NoNode;
    /// <summary>
    /// Waters whose top lies above the land in question, filtered by WatersOver and read by
    /// HighestTopNear.
    /// </summary>
    private readonly List<Channel> _overChannels = new List<Channel>();
    private readonly List<NodePoint> _overLakes = new List<NodePoint>();
    /// <summary>
    /// Memo of FlowHalfWidthOf results by flow.
    /// </summary>
    private readonly Dictionary<long, double> _flowWidths = new Dictionary<long, double>();
    /// <summary>
    /// Memo from a node to its spring block, NoNode when it has none.
    /// </summary>
    private readonly Dictionary<long, long> _springColumns = new Dictionary<long, long>();
    /// <summary>
    /// Channel pieces and nodes from the last gathering, read by the per-column code.
    /// </summary>
    private readonly List<Channel> _nearChannels = new List<Channel>();
    private readonly List<NodePoint> _nearNodes = new List<NodePoint>();

    /// <summary>
    /// Only stores the inputs; nothing is sampled until a tile is first asked for.
    /// </summary>
    public ColumnRiverNetwork(int seed, int seaLevel, Func<double, double, double> height, Func<double, int> ground)
    {
        _seed = seed;
        _seaLevel = seaLevel;
        _height = height;
        _ground = ground;
    }

    public int SeaLevel => _seaLevel;

    #region Pits and the ways out of them

    /// <summary>
    /// Floods a pit once and keeps the result until the pit's tile is evicted.
    /// </summary>
    private Pit PitAt(long node)
    {
        if (_pits.TryGetValue(node, out Pit pit))
            return pit;
        pit = Flood(node);
        _pits[node] = pit;
        return pit;
    }

    /// <summary>
    /// Grows a basin from the pit in height order, lowest node first with ties broken by i then j.
    /// It stops at the first node whose drainage ends in the sea or in a pit lower than this one;
    /// that node is the exit, and the highest ground popped up to it is the spill. It then records
    /// the way to just past the highest point on the route, the way's box, and the region lying
    /// below the spill.
    /// </summary>
    private Pit Flood(long pit)
    {
        var result = new Pit { Node = pit };
        int pitI = I(pit);
        int pitJ = J(pit);
        int spill = GroundOf(pit);
        // The map of parents doubles as the visited set; each node keeps the first node that
        // reached it.
        var cameFrom = new Dictionary<long, long> { [pit] = NoNode };
        _heap.Clear();
        HeapPush(pit);
        long exit = NoNode;
        var order = new Dictionary<long, int>();
        long highest = pit;
        while (_heap.Count > 0)
        {
            long node = HeapPop();
            int ground = GroundOf(node);
            // Pop order, used later to limit the region and the way's box to what had been flooded
            // by a given moment.
            order[node] = order.Count;
            if (Less(highest, node))
                highest = node;
            if (node != pit)
            {
                long end = Terminal(node);
                // The exit is the first node whose drainage ends in the sea or strictly lower than
                // this pit under the Less order.
                if (IsSea(end) || Less(end, pit))
                {
                    exit = node;
                    // The exit's own ground counts. A pit at ground 60 whose popped rim reached
                    // 63, with the exit standing at 64, spills at 64.
                    spill = Math.Max(spill, ground);
                    break;
                }
            }
            // On hitting either limit the pit gets no outlet, but its spill, region and pop order
            // are still kept.
            if (Math.Max(Math.Abs(I(node) - pitI), Math.Abs(J(node) - pitJ)) >= LakeReach || cameFrom.Count >= FloodCells)
            {
                result.PastReach = true;
                break;
            }
            spill = Math.Max(spill, ground);
            for (int dir = 0; dir < 8; dir++)
            {
                long next = Step(node, (sbyte)dir);
                // Each of the eight neighbours is queued once; a node is never revisited with a
                // better parent.
                if (!cameFrom.ContainsKey(next))
                {
                    cameFrom[next] = node;
                    HeapPush(next);
                }
            }
        }
        result.Spill = spill;
        if (exit != NoNode)
        {
            var way = new List<long>();
            // Follows parents from the exit back to the pit, whose parent is NoNode.
            for (long at = exit; at != NoNode; at = cameFrom[at])
                way.Add(at);
            way.Reverse();
            int crest = 0;
            // The crest is the highest node of the route under the Less order.
            for (int k = 1; k < way.Count; k++)
            {
                if (Less(way[crest], way[k]))
                    crest = k;
            }
            // Nodes after the one just past the crest are dropped, because the rest descends and
            // is left to the drains. A route of 7 nodes cresting at index 3 keeps indices 0 to 4,
            // and the outlet becomes index 4.
            if (crest < way.Count - 1)
                way.RemoveRange(crest + 2, way.Count - crest - 2);
            result.Outlet = way[way.Count - 1];
            result.Crest = way[crest];
            // The box covers pit and outlet; MayCross uses it to find the tiles the way could pass
            // through.
            result.WayMinI = Math.Min(pitI, I(result.Outlet));
            result.WayMaxI = Math.Max(pitI, I(result.Outlet));
            result.WayMinJ = Math.Min(pitJ, J(result.Outlet));
            result.WayMaxJ = Math.Max(pitJ, J(result.Outlet));
            // When the route climbs above the pit, WayOf later redraws it with ShortestWay over
            // the nodes popped up to the crest. So the box is widened to all of those nodes, and
            // the route found here is not kept.
            if (crest > 0)
            {
                result.Past = crest < way.Count - 1 ? way[crest + 1] : NoNode;
                int crestOrder = order[way[crest]];
                foreach (KeyValuePair<long, int> entry in order)
                {
                    if (entry.Value > crestOrder)
                        continue;
                    long met = entry.Key;
                    result.WayMinI = Math.Min(result.WayMinI, I(met));
                    result.WayMaxI = Math.Max(result.WayMaxI, I(met));
                    result.WayMinJ = Math.Min(result.WayMinJ, J(met));
                    result.WayMaxJ = Math.Max(result.WayMaxJ, J(met));
                }
                // For a basin more than two blocks deep, columns with ground below this water top
                // are cheap in ShortestWay. int.MinValue makes every step there cost the same.
                result.DryFrom = spill - GroundOf(pit) > 2 ? WaterTop(spill) : int.MinValue;
            }
            else
            {
                // With the crest at the pit itself, the route already descends all the way and is
                // kept as it is.
                result.Path = way;
            }
        }
        // The region is flood-filled eight-way from the pit through nodes popped before the
        // highest node with ground below the spill. Its box is kept for Lakes.
        int highestOrder = order[highest];
        var region = new List<long> { pit };
        var inRegion = new HashSet<long> { pit };
        result.MinI = result.MaxI = pitI;
        result.MinJ = result.MaxJ = pitJ;
        for (int k = 0; k < region.Count; k++)
        {
            long node = region[k];
            for (int dir = 0; dir < 8; dir++)
            {
                long next = Step(node, (sbyte)dir);
                if (order.TryGetValue(next, out int at) && at < highestOrder && GroundOf(next) < spill && inRegion.Add(next))
                {
                    region.Add(next);
                    result.MinI = Math.Min(result.MinI, I(next));
                    result.MaxI = Math.Max(result.MaxI, I(next));
                    result.MinJ = Math.Min(result.MinJ, J(next));
                    result.MaxJ = Math.Max(result.MaxJ, J(next));
                }
            }
        }
        result.Region = region;
        return result;
    }

    /// <summary>
    /// Returns the way from a pit's floor to its outlet, or null when the pit has no outlet. A
    /// climbing route is worked out on first use as the cheapest route to the crest plus the step
    /// past it. When the diagonal from crest to past is closed, a corner node is inserted so the
    /// way keeps to open steps.
    /// </summary>
    private List<long> WayOf(Pit pit)
    {
        if (pit.Path != null || pit.Crest == NoNode)
            return pit.Path;
        long crest = pit.Crest;
        long past = pit.Past;
        List<long> way = ShortestWay(pit.Node, crest, MetToCrest(pit.Node, crest), pit.DryFrom);
        if (past != NoNode)
        {
            if (!OpenToAWay(crest, past))
            {
                long one = Key(I(past), J(crest));
                long other = Key(I(crest), J(past));
                // Of the two corner nodes, the lower one under Less is taken.
                way.Add(Less(one, other) ? one : other);
            }
            way.Add(past);
        }
        pit.Path = way;
        return way;
    }

    /// <summary>
    /// Replays the pop order Flood uses, starting from the pit, and returns every node popped up to
    /// and including the crest. That is the set ShortestWay may route through.
    /// </summary>
    private HashSet<long> MetToCrest(long pit, long crest)
    {
        var queued = new HashSet<long> { pit };
        var met = new HashSet<long>();
        _heap.Clear();
        HeapPush(pit);
        while (_heap.Count > 0)
        {
            long node = HeapPop();
            met.Add(node);
            if (node == crest)
                break;
            for (int dir = 0; dir < 8; dir++)
            {
                long next = Step(node, (sbyte)dir);
                if (queued.Add(next))
                    HeapPush(next);
            }
        }
        _heap.Clear();
        return met;
    }

    /// <summary>
    /// Whether the way's box, grown by one node, overlaps tile (ti, tj). Tile 1 covers nodes 64 to
    /// 127, so its test window runs from 63 to 128.
    /// </summary>
    private bool MayCross(Pit pit, int ti, int tj)
    {
        if (pit.Outlet == NoNode)
            return false;
        int minI = ti * TileNodes - 1;
        int minJ = tj * TileNodes - 1;
        int span = TileNodes + 2;
        return pit.WayMaxI >= minI && pit.WayMinI < minI + span && pit.WayMaxJ >= minJ && pit.WayMinJ < minJ + span;
    }

    /// <summary>
    /// Decides whether a pit's way is drawn as a channel. It needs an outlet, river catchment and a
    /// course to the sea. A lake's way is drawn only while water flows through it. An ordinary
    /// pit's way is drawn only when its outlet is not a direct neighbour and the pit is not sea,
    /// since such a step can be drawn by WaterOf as a node-to-node curve.
    /// </summary>
    private bool Drawn(Pit pit)
    {
        long node = pit.Node;
        if (pit.Outlet == NoNode || Catchment(node) < RiverCatchment || !ReachesSea(node))
            return false;
        if (LakeLevelOf(node) != NoLevel)
            return FlowOf(node) > 0L;
        return !Beside(node, pit.Outlet) && !IsSea(node);
    }

    /// <summary>
    /// Finds the cheapest route from crest back to floor through the met nodes by a Dijkstra
    /// search. It then walks from floor to crest, choosing among equally cheap predecessors the one
    /// nearest the straight line between them. Outside lakes every step costs 1048577, so the
    /// result has the fewest steps. In a lake, steps into submerged or already wet cells cost 1, so
    /// one dry step outweighs over a million wet ones.
    /// </summary>
    private List<long> ShortestWay(long floor, long crest, HashSet<long> met, int dryFrom)
    {
        bool lake = dryFrom != int.MinValue;
        var ways = new HashSet<long>();
        if (lake)
        {
            // Ways of other drawn pits in the same basin that sit higher than this floor count as
            // wet, so ways can share a course.
            foreach (long node in met)
            {
                if (node != floor && Down(node) == PitDir && Less(floor, node))
                {
                    Pit other = PitAt(node);
                    if (Drawn(other))
                        ways.UnionWith(WayOf(other));
                }
            }
        }
        var water = new Dictionary<long, bool>();
        var open = new List<(long Cost, long Node)>();

        long Cost(long cell)
        {
            if (!lake)
                return 1048577L;
            if (GroundOf(cell) < dryFrom)
                return 1L;
            if (!water.TryGetValue(cell, out bool wet))
            {
                // A river cell that is neither sea nor lake also counts as wet; results are
                // memoised for the search.
                wet = ways.Contains(cell) || Catchment(cell) >= RiverCatchment && !IsSea(cell) && ReachesSea(cell) && LakeLevelOf(cell) == NoLevel;
                water[cell] = wet;
            }
            return wet ? 1L : 1048577L;
        }

        void Push((long Cost, long Node) item)
        {
            open.Add(item);
            int at = open.Count - 1;
            while (at > 0)
            {
                int parent = (at - 1) / 2;
                if (open[parent].Cost <= open[at].Cost)
                    break;
                (open[at], open[parent]) = (open[parent], open[at]);
                at = parent;
            }
        }

        (long Cost, long Node) Pop()
        {
            (long Cost, long Node) first = open[0];
            open[0] = open[open.Count - 1];
            open.RemoveAt(open.Count - 1);
            int at = 0;
            while (true)
            {
                int left = 2 * at + 1;
                int right = left + 1;
                int least = at;
                if (left < open.Count && open[left].Cost < open[least].Cost)
                    least = left;
                if (right < open.Count && open[right].Cost < open[least].Cost)
                    least = right;
                if (least == at)
                    break;
                (open[at], open[least]) = (open[least], open[at]);
                at = least;
            }
            return first;
        }

        // Every total is the crest's cost minus one plus the costs of the cells entered. In the
        // walk back, subtracting a cell's own cost therefore gives the total its predecessor must
        // have.
        var costs = new Dictionary<long, long> { [crest] = Cost(crest) - 1L };
        var done = new HashSet<long>();
        Push((costs[crest], crest));
        while (!done.Contains(floor))
        {
            (long reached, long node) = Pop();
            // Stale heap entries, pushed before a cheaper total was found, are skipped here.
            if (!done.Add(node))
                continue;
            for (int dir = 0; dir < 8; dir++)
            {
                long next = Step(node, (sbyte)dir);
                // Only met nodes and open steps are used, which keeps the way inside the basin and
                // off crossing diagonals.
                if (done.Contains(next) || !met.Contains(next) || !OpenToAWay(node, next))
                    continue;
                long total = reached + Cost(next);
                if (!costs.TryGetValue(next, out long known) || known > total)
                {
                    costs[next] = total;
                    Push((total, next));
                }
            }
        }
        long alongI = I(crest) - I(floor);
        long alongJ = J(crest) - J(floor);
        var way = new List<long> { floor };
        long at = floor;
        while (at != crest)
        {
            long wanted = costs[at] - Cost(at);
            long chosen = NoNode;
            long straightest = long.MaxValue;
            for (int dir = 0; dir < 8; dir++)
            {
                long next = Step(at, (sbyte)dir);
                if (done.Contains(next) && costs[next] == wanted && OpenToAWay(at, next))
                {
                    // Twice the area of the triangle formed by floor, crest and the candidate,
                    // which grows with the distance from the straight line. With floor (0,0) and
                    // crest (4,2), node (2,1) scores 0 and node (2,0) scores 4.
                    long off = Math.Abs((I(next) - I(floor)) * alongJ - (J(next) - J(floor)) * alongI);
                    if (off < straightest)
                    {
                        straightest = off;
                        chosen = next;
                    }
                }
            }
            way.Add(chosen);
            at = chosen;
        }
        return way;
    }

    /// <summary>
    /// Allows every axis step and exactly one of the two diagonals across each 2 by 2 square of
    /// nodes, so two ways can never cross diagonally. A diagonal wins when both its ends lie below
    /// both corners. Otherwise parity decides: rising diagonals (equal change in i and j) are open
    /// where the square's smallest i + j is even, and falling ones where it is odd.
    /// </summary>
    private bool OpenToAWay(long from, long to)
    {
        if (I(from) == I(to) || J(from) == J(to))
            return true;
        long corner = Key(I(to), J(from));
        long otherCorner = Key(I(from), J(to));
        if (Valley(from, to, corner, otherCorner))
            return true;
        if (Valley(corner, otherCorner, from, to))
            return false;
        bool rising = I(to) - I(from) == J(to) - J(from);
        bool even = ((Math.Min(I(from), I(to)) + Math.Min(J(from), J(to))) & 1) == 0;
        return rising == even;
    }

    /// <summary>
    /// True when the higher of the two ends is still lower than both corners.
    /// </summary>
    private bool Valley(long end, long otherEnd, long corner, long otherCorner)
    {
        long higher = Less(end, otherEnd) ? otherEnd : end;
        return Less(higher, corner) && Less(higher, otherCorner);
    }

    /// <summary>
    /// Same order as Less, but on the height stored in the heap entry.
    /// </summary>
    private static bool Before((float Height, long Node) a, (float Height, long Node) b)
    {
        if (a.Height == b.Height)
        {
            if (I(a.Node) == I(b.Node))
                return J(a.Node) < J(b.Node);
            return I(a.Node) < I(b.Node);
        }
        return a.Height < b.Height;
    }

    private void HeapPush(long node)
    {
        _heap.Add((HeightOf(node), node));
        int at = _heap.Count - 1;
        while (at > 0)
        {
            int parent = (at - 1) / 2;
            if (!Before(_heap[at], _heap[parent]))
                break;
            (_heap[at], _heap[parent]) = (_heap[parent], _heap[at]);
            at = parent;
        }
    }

    /// <summary>
    /// Removes and returns the first node; the heap must not be empty.
    /// </summary>
    private long HeapPop()
    {
        long first = _heap[0].Node;
        int last = _heap.Count - 1;
        _heap[0] = _heap[last];
        _heap.RemoveAt(last);
        int at = 0;
        while (true)
        {
            int left = 2 * at + 1;
            int right = left + 1;
            int least = at;
            if (left < _heap.Count && Before(_heap[left], _heap[least]))
                least = left;
            if (right < _heap.Count && Before(_heap[right], _heap[least]))
                least = right;
            if (least == at)
                break;
            (_heap[at], _heap[least]) = (_heap[least], _heap[at]);
            at = least;
        }
        return first;
    }

    /// <summary>
    /// Next node downstream: the drain neighbour or a pit's outlet. It is NoNode for sea and for
    /// pits without an outlet.
    /// </summary>
    private long Out(long node)
    {
        sbyte down = Down(node);
        if (down >= 0)
            return Step(node, down);
        if (down != PitDir)
            return NoNode;
        return PitAt(node).Outlet;
    }

    /// <summary>
    /// Collects the nodes that drain into this one: neighbours whose drain points here, and pits
    /// within LinkTiles tiles whose outlet is this node.
    /// </summary>
    private void Upstream(long node, List<long> into)
    {
        into.Clear();
        int nodeI = I(node);
        int nodeJ = J(node);
        for (int dir = 0; dir < 8; dir++)
        {
            long from = Key(nodeI - DirX[dir], nodeJ - DirZ[dir]);
            if (Down(from) == dir)
                into.Add(from);
        }
        int ti = VoxelMath.FloorDiv(nodeI, TileNodes);
        int tj = VoxelMath.FloorDiv(nodeJ, TileNodes);
        // Inflow lists are keyed by the node's index within its tile.
        if (Linked(ti, tj).Inflows.TryGetValue(nodeI - ti * TileNodes + (nodeJ - tj * TileNodes) * TileNodes, out List<long> pits))
            into.AddRange(pits);
    }

    /// <summary>
    /// Builds, once per tile, the map from node index to the pits whose outlets land there, by
    /// flooding every pit in the surrounding 9 by 9 tiles.
    /// </summary>
    private Tile Linked(int ti, int tj)
    {
        Tile tile = TileAt(ti, tj);
        if (tile.Inflows != null)
            return tile;
        var inflows = new Dictionary<int, List<long>>();
        for (int pj = tj - LinkTiles; pj <= tj + LinkTiles; pj++)
        {
            for (int pi = ti - LinkTiles; pi <= ti + LinkTiles; pi++)
            {
                foreach (long pit in PitsIn(pi, pj))
                {
                    long outlet = PitAt(pit).Outlet;
                    if (outlet != NoNode && InTile(outlet, ti, tj, out int index))
                    {
                        if (!inflows.TryGetValue(index, out List<long> into))
                            inflows[index] = into = new List<long>();
                        into.Add(pit);
                    }
                }
            }
        }
        tile = TileAt(ti, tj);
        tile.Inflows = inflows;
        return tile;
    }

    /// <summary>
    /// Lists, once per tile, the nodes that drain nowhere. Working out their drains samples the
    /// neighbouring tiles as well.
    /// </summary>
    private List<long> PitsIn(int ti, int tj)
    {
        Tile tile = TileAt(ti, tj);
        if (tile.Pits != null)
            return tile.Pits;
        var pits = new List<long>();
        for (int dj = 0; dj < TileNodes; dj++)
        {
            for (int di = 0; di < TileNodes; di++)
            {
                long node = Key(ti * TileNodes + di, tj * TileNodes + dj);
                if (Down(node) == PitDir)
                    pits.Add(node);
            }
        }
        tile = TileAt(ti, tj);
        tile.Pits = pits;
        return pits;
    }

    /// <summary>
    /// Gives the in-tile index even when the node lies outside the tile, so callers must check the
    /// result.
    /// </summary>
    private static bool InTile(long node, int ti, int tj, out int index)
    {
        int di = I(node) - ti * TileNodes;
        int dj = J(node) - tj * TileNodes;
        index = di + dj * TileNodes;
        return di >= 0 && di < TileNodes && dj >= 0 && dj < TileNodes;
    }

    #endregion

    #region Catchment, flow and lakes

    /// <summary>
    /// Computes catchment and flow for the node and everything upstream of it, using an explicit
    /// stack. A node is opened on its first visit, which pushes its unresolved upstream nodes, and
    /// finished on its second. Acc zero means not yet computed, since a computed node counts at
    /// least itself. Upstream counts of 300 and 350 give 651, which is 40 catchment units; if
    /// neither upstream node feeds a river and the node reaches the sea, it gains SpringFlowOf(40)
    /// = 40000.
    /// </summary>
    private void Resolve(long node)
    {
        if (Locate(node, out int start).Acc[start] != 0)
            return;
        var stack = new Stack<long>();
        var opened = new HashSet<long>();
        List<long> upstream = RentList();
        stack.Push(node);
        while (stack.Count > 0)
        {
            long at = stack.Peek();
            Tile tile = Locate(at, out int index);
            if (tile.Acc[index] != 0)
            {
                stack.Pop();
                continue;
            }
            Upstream(at, upstream);
            if (opened.Add(at))
            {
                foreach (long up in upstream)
                {
                    if (Locate(up, out int upIndex).Acc[upIndex] == 0 && !opened.Contains(up))
                        stack.Push(up);
                }
                continue;
            }
            stack.Pop();
            int acc = 1;
            long flow = 0L;
            bool fedByRiver = false;
            foreach (long up in upstream)
            {
                Tile upTile = Locate(up, out int upIndex);
                // Clamped so that sums over huge basins cannot overflow.
                acc = Math.Min(1073741823, acc + upTile.Acc[upIndex]);
                flow += upTile.FlowAt(upIndex);
                fedByRiver |= upTile.Acc[upIndex] >= RiverCatchment * CellsANode;
            }
            tile.Acc[index] = acc;
            if (!fedByRiver && acc >= RiverCatchment * CellsANode && !IsSea(at) && ReachesSea(at))
                flow += SpringFlowOf(acc / CellsANode);
            if (flow > 0L)
                (tile.Flows ??= new Dictionary<int, int>())[index] = (int)Math.Min(int.MaxValue, flow);
        }
        ReturnList(upstream);
    }

    /// <summary>
    /// Catchment in units of CellsANode nodes, rounded down.
    /// </summary>
    private int Catchment(long node)
    {
        Resolve(node);
        return Locate(node, out int index).Acc[index] / CellsANode;
    }

    /// <summary>
    /// A head is a river node none of whose upstream nodes is river-sized.
    /// </summary>
    private bool IsHead(long node)
    {
        if (IsSea(node) || Catchment(node) < RiverCatchment || !ReachesSea(node))
            return false;
        List<long> upstream = RentList();
        Upstream(node, upstream);
        bool head = true;
        foreach (long up in upstream)
            head &= Catchment(up) < RiverCatchment;
        ReturnList(upstream);
        return head;
    }

    /// <summary>
    /// Gives a pit's lake level, or NoLevel, memoised in the pit. A lake needs an outlet, a spill
    /// above sea level, a basin more than two blocks deep or backed up from below, river catchment
    /// and a course to the sea. The pit floor must also lie below the water top. With sea 62, floor
    /// 70 and spill 75, the lake is 75, and its water top of 74 covers the floor.
    /// </summary>
    private int LakeOf(Pit pit)
    {
        if (pit.Lake != NotKnown)
            return pit.Lake;
        int lake = NoLevel;
        if (pit.Outlet != NoNode && pit.Spill > _seaLevel
            && (pit.Spill - GroundOf(pit.Node) > 2 || Backed(pit))
            && Catchment(pit.Node) >= RiverCatchment && ReachesSea(pit.Node))
            lake = pit.Spill;
        if (lake != NoLevel && GroundOf(pit.Node) >= LakeColumnUnder(lake))
            lake = NoLevel;
        pit.Lake = lake;
        return lake;
    }

    /// <summary>
    /// Follows the outlet downstream. The pit is backed when, before the ground rises above its
    /// spill, it meets a lake pit at or above its spill whose level is no lower than the highest
    /// ground on the way.
    /// </summary>
    private bool Backed(Pit pit)
    {
        long at = pit.Outlet;
        int highest = int.MinValue;
        for (int k = 0; k < BackedWay && at != NoNode && !IsSea(at); at = Out(at), k++)
        {
            highest = Math.Max(highest, GroundOf(at));
            if (highest > pit.Spill)
                return false;
            if (Down(at) == PitDir && at != pit.Node)
            {
                int lake = LakeOf(PitAt(at));
                if (lake != NoLevel && lake >= pit.Spill)
                    return highest <= lake;
            }
        }
        return false;
    }

    /// <summary>
    /// Columns with ground below this hold lake water; it equals WaterTop.
    /// </summary>
    private int LakeColumnUnder(int level)
    {
        return WaterTop(level);
    }

    private int LakeLevelOf(long node)
    {
        int nodeI = I(node);
        int nodeJ = J(node);
        int ti = VoxelMath.FloorDiv(nodeI, TileNodes);
        int tj = VoxelMath.FloorDiv(nodeJ, TileNodes);
        // Lake levels are stored as short, with NoShort meaning none.
        short level = Lakes(ti, tj).LakeLevel[nodeI - ti * TileNodes + (nodeJ - tj * TileNodes) * TileNodes];
        if (level != NoShort)
            return level;
        return NoLevel;
    }

    /// <summary>
    /// Fills a tile's lake levels once. Every lake pit within LinkTiles tiles whose region box
    /// overlaps the tile marks those of its region cells in the tile that lie below its water top.
    /// Where lakes overlap, the higher level wins and its pit is remembered.
    /// </summary>
    private Tile Lakes(int ti, int tj)
    {
        Tile tile = TileAt(ti, tj);
        if (tile.LakesKnown)
            return tile;
        var levels = new int[TileCount];
        for (int k = 0; k < TileCount; k++)
            levels[k] = NoLevel;
        Dictionary<int, long> lakePits = null;
        int minI = ti * TileNodes;
        int maxI = minI + TileNodes - 1;
        int minJ = tj * TileNodes;
        int maxJ = minJ + TileNodes - 1;
        for (int pj = tj - LinkTiles; pj <= tj + LinkTiles; pj++)
        {
            for (int pi = ti - LinkTiles; pi <= ti + LinkTiles; pi++)
            {
                foreach (long node in PitsIn(pi, pj))
                {
                    Pit pit = PitAt(node);
                    if (pit.MaxI < minI || pit.MinI > maxI || pit.MaxJ < minJ || pit.MinJ > maxJ)
                        continue;
                    int level = LakeOf(pit);
                    if (level == NoLevel)
                        continue;
                    int under = LakeColumnUnder(level);
                    foreach (long cell in pit.Region)
                    {
                        if (InTile(cell, ti, tj, out int index) && level > levels[index] && GroundOf(cell) < under)
                        {
                            levels[index] = level;
                            (lakePits ??= new Dictionary<int, long>())[index] = node;
                        }
                    }
                }
            }
        }
        tile = TileAt(ti, tj);
        for (int k = 0; k < TileCount; k++)
            tile.LakeLevel[k] = levels[k] == NoLevel ? NoShort : (short)levels[k];
        tile.LakePits = lakePits;
        tile.LakesKnown = true;
        return tile;
    }

    /// <summary>
    /// The pit whose lake covers the node, or NoNode when the node is dry.
    /// </summary>
    private long LakePitOf(long node)
    {
        if (LakeLevelOf(node) == NoLevel)
            return NoNode;
        return Locate(node, out int index).LakePits[index];
    }

    #endregion

    #region Deciding a column

    /// <summary>
    /// Turns a column's facts and those of its four neighbours into a RiverColumn. A wet column
    /// becomes a lake bank, takes the lowest neighbour's water, becomes a sill, or keeps plain
    /// water. A dry column joins an adjoining within channel, becomes a bank raised to neighbouring
    /// water, or becomes a valley where it was carved.
    /// </summary>
    private RiverColumn Decide(Facts facts, int raw, Facts east, Facts west, Facts north, Facts south)
    {
        var column = new RiverColumn
        {
            Surface = facts.Carved,
            Water = NoWater,
            FullTo = NoWater,
            HalfWidth = facts.HalfWidth,
            Plain = facts.Plain,
            Shore = facts.Shore
        };
        bool lower = false;
        bool own = false;
        bool otherWater = false;
        int highest = int.MinValue;
        int highestTop = int.MinValue;
        Facts low = default;
        Facts within = default;

        // For each wet neighbour, records the highest level and water top, the lowest surface,
        // whether it shares this column's level, and whether it sits lower than this water, which
        // sets lower.
        void Neighbour(Facts next)
        {
            if (!next.Wet)
                return;
            if (next.Within)
                within = next;
            else
                otherWater = true;
            highest = Math.Max(highest, next.Level);
            highestTop = Math.Max(highestTop, PoolTop(next.Level, next.Head8, next.Fall8));
            int step = Surface8(facts) - Surface8(next);
            // A neighbour counts as lower when its plane is lower and its surface is below, or
            // when its surface is more than one eighth below. A lake beside a within channel is
            // never lowered by that channel.
            if (facts.Wet && (Plane8(next) < Plane8(facts) && step > 0 || step > 1) && (!facts.Lake || !next.Within))
                lower = true;
            if (!low.Wet || Surface8(next) < Surface8(low))
                low = next;
            if (facts.Wet && next.Level == facts.Level)
                own = true;
        }

        Neighbour(east);
        Neighbour(west);
        Neighbour(north);
        Neighbour(south);
        if (facts.Wet)
        {
            bool raised = facts.Level > _seaLevel + 1;
            int head8 = raised ? facts.Head8 : 0;
            // The water plane sits this many blocks under the level: head8 10 gives 2, and any
            // head gives at least 1.
            int drop = raised ? Math.Max(1, (head8 + 7) / 8) : 0;
            int top = PoolTop(facts.Level, facts.Head8, facts.Fall8, out int units);
            column.TopUnits = (byte)units;
            column.Flow = (int)Math.Min(int.MaxValue, facts.Flow);
            column.WayX = facts.WayX;
            column.WayZ = facts.WayZ;
            // A lake column above a lower neighbour, with no outflow passing, becomes a dry bank
            // one block above the water top, which keeps the lake from spilling over.
            if (lower && facts.Lake && !facts.Outflow)
            {
                column.Surface = top + 1;
                column.TopUnits = 8;
                column.Flow = 0;
                column.WayX = column.WayZ = 0f;
                column.Feature = WaterFeature.Bank;
            }
            else if (lower && !own && highest > _seaLevel)
            {
                // Takes on the lowest neighbour's water and the lower bed, keeping this column's
                // width, plain and shore. One level of recursion is enough: measured against the
                // lowest neighbour's surface, no neighbour is lower.
                Facts lowered = low;
                lowered.Bed = Math.Min(facts.Bed, low.Bed);
                lowered.Carved = lowered.Bed;
                lowered.HalfWidth = facts.HalfWidth;
                lowered.Plain = facts.Plain;
                lowered.Shore = facts.Shore;
                return Decide(lowered, raw, east, west, north, south);
            }
            else if (lower)
            {
                // A sill sits at the water top less the drop, raised by whatever the fall adds to
                // the pool top. It holds water only when there is a head.
                column.Surface = WaterTop(facts.Level) - drop + (top - PoolTop(facts.Level, facts.Head8, 0));
                if (head8 > 0)
                {
                    column.Water = top;
                    column.FullTo = units == 8 ? top : top - 1;
                }
                column.Feature = WaterFeature.Sill;
            }
            else
            {
                column.Surface = facts.Bed;
                column.Water = top;
                column.FullTo = units == 8 ? top : top - 1;
                column.Feature = facts.Lake ? WaterFeature.Lake : WaterFeature.River;
            }
        }
        else
        {
            // A dry column beside a within channel, with no other water near and raw ground under
            // that channel's top, is treated as inside it, with a bed one below the top. The
            // recursive call passes no neighbours, so it ends at once.
            if (highest != int.MinValue && !otherWater && raw < PoolTop(within.Level, within.Head8, within.Fall8))
            {
                Facts inside = within;
                inside.Bed = inside.Carved = Math.Min(facts.Carved, PoolTop(within.Level, within.Head8, within.Fall8) - 1);
                inside.HalfWidth = facts.HalfWidth;
                inside.Plain = facts.Plain;
                inside.Shore = facts.Shore;
                return Decide(inside, raw, default, default, default, default);
            }
            if (highest != int.MinValue)
            {
                // The bank rises to the highest neighbouring top only above sea level.
                if (highest > _seaLevel && (highestTop > _seaLevel || raw > _seaLevel))
                    column.Surface = Math.Max(column.Surface, highestTop);
                column.Feature = WaterFeature.Bank;
            }
            else
            {
                column.Feature = facts.Carved != raw ? WaterFeature.Valley : WaterFeature.None;
            }
        }
        // Raised marks a dry column carved higher than its raw ground.
        column.Raised = column.Water == NoWater && column.Surface > raw;
        return column;
    }

    /// <summary>
    /// Water surface in eighths of a block: the still plane plus the fall, except at sea height.
    /// </summary>
    private int Surface8(Facts facts)
    {
        if (facts.Level > _seaLevel + 1)
            return Plane8(facts) + facts.Fall8;
        return Plane8(facts);
    }

    /// <summary>
    /// Still water plane in eighths. Level 70 with head8 5 and sea 62 gives 8 * 69 + 5 = 557, that
    /// is block 69 filled to 5/8. At sea height it is the top of the block above sea level.
    /// </summary>
    private int Plane8(Facts facts)
    {
        if (facts.Level <= _seaLevel + 1)
            return 8 * (_seaLevel + 1);
        return 8 * (facts.Level - Math.Max(1, (facts.Head8 + 7) / 8)) + facts.Head8;
    }

    /// <summary>
    /// Dry columns below sea level that are not near the sea are filled up to sea level.
    /// </summary>
    private Facts FactsOf(double px, double pz, int surface)
    {
        Facts facts = WaterFactsOf(px, pz, surface);
        if (!facts.Wet && facts.Carved < _seaLevel && !NearSea(px, pz))
            facts.Carved = _seaLevel;
        return facts;
    }

    /// <summary>
    /// Uses the gathered nodes, so Gather must have covered the point.
    /// </summary>
    private bool NearSea(double px, double pz)
    {
        foreach (NodePoint node in _nearNodes)
        {
            if (!node.Sea)
                continue;
            double dx = node.X - px;
            double dz = node.Z - pz;
            if (dx * dx + dz * dz <= SeaReach * SeaReach)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Reads the gathered pieces, nodes and points to work out a column's water. It finds the
    /// pieces the point lies in (lowest level first, then most flow), the nearest piece within
    /// plain reach, and pieces leaving a lake. It compares the nearest lake node with the nearest
    /// dry or rim node and settles lake against river against outflow. It then sets level, head,
    /// fall, direction and a bed at least one below the water top.
    /// </summary>
    private Facts WaterFactsOf(double px, double pz, int surface)
    {
        var facts = new Facts { Carved = surface, Channel = double.PositiveInfinity, LakeSlack = double.PositiveInfinity };
        if (_points.Count == 0 && _nearChannels.Count == 0)
            return facts;
        double nearest;
        double plain;
        double plainHalfWidth;
        bool inRiver;
        End river;
        double riverX;
        double riverZ;
        int leaving;
        int leavingBefore;
        bool inOutflow;
        End outflow;
        double outflowX;
        double outflowZ;
        double slack = 0d;
        int plainTop = int.MinValue;
        double nearestOther;
        double otherHalfWidth;
        bool within;
        do
        {
            nearest = nearestOther = double.PositiveInfinity;
            outflowZ = outflowX = riverZ = riverX = otherHalfWidth = plainHalfWidth = plain = 0d;
            within = inOutflow = inRiver = false;
            outflow = river = default;
            leaving = leavingBefore = int.MinValue;
            foreach (Channel channel in _nearChannels)
            {
                // Negative inside the piece; during the second pass, slack widens every piece.
                double distance = DistanceToSegment(px, pz, channel) - channel.HalfWidth - slack;
                // A within piece lying lower than this column's ground is ignored entirely.
                if (distance <= 0d && Uncut(channel, surface))
                    continue;
                if (!channel.Within && distance < nearestOther)
                {
                    nearestOther = distance;
                    otherHalfWidth = channel.HalfWidth;
                }
                // The lake level a piece leaves behind: the lake it leaves, or, for the first
                // piece of an ordinary curve, its own level. The last two distinct values are
                // kept.
                int leaves = channel.Leaves != int.MinValue ? channel.Leaves : channel.From && !channel.Within ? channel.Level : int.MinValue;
                if (distance <= 0d && leaves != int.MinValue && leaves != leaving)
                {
                    leavingBefore = leaving;
                    leaving = leaves;
                }
                if (distance < nearest && distance <= channel.Plain + 4d)
                {
                    nearest = distance;
                    plain = channel.Plain;
                    plainHalfWidth = channel.HalfWidth;
                    plainTop = PoolTop(channel.Level, channel.Head8, channel.Fall8);
                }
                if (channel.Leaves != int.MinValue)
                {
                    if (distance <= 0d && (!inOutflow || channel.Level < outflow.Level || channel.Level == outflow.Level && channel.Flow > outflow.Flow))
                    {
                        inOutflow = true;
                        outflow = new End { Level = channel.Level, Head8 = channel.Head8, Flow = channel.Flow, Backed = channel.Backed, Floor = channel.Floor, Fall8 = channel.Fall8 };
                        outflowX = channel.BX - channel.AX;
                        outflowZ = channel.BZ - channel.AZ;
                    }
                }
                else if (distance <= 0d && (!inRiver || channel.Level < river.Level || channel.Level == river.Level && channel.Flow > river.Flow))
                {
                    inRiver = true;
                    river = new End { Level = channel.Level, Head8 = channel.Head8, Flow = channel.Flow, Backed = channel.Backed, Floor = channel.Floor, Fall8 = channel.Fall8 };
                    riverX = channel.BX - channel.AX;
                    riverZ = channel.BZ - channel.AZ;
                    within = channel.Within;
                }
            }
            // There are at most two passes. A point just outside every piece gets a second pass
            // with slack from PinchSlack, and the second pass always stops.
            if (slack > 0d || nearest <= 0d || nearest >= PinchReach)
                break;
            slack = PinchSlack(px, pz, nearest);
        } while (slack > 0d);

        double lakeDistance = double.PositiveInfinity;
        double dryDistance = double.PositiveInfinity;
        double rimDistance = double.PositiveInfinity;
        int lakeLevel = 0;
        int lakeHead8 = 0;
        int lakeFall8 = 0;
        long lakeFlow = 0L;
        if (_anyNearLake)
        {
            foreach (NodePoint node in _nearNodes)
            {
                double dx = node.X - px;
                double dz = node.Z - pz;
                double distance = Math.Sqrt(dx * dx + dz * dz);
                if (node.Lake)
                {
                    if (distance < lakeDistance)
                    {
                        lakeDistance = distance;
                        lakeLevel = node.Level;
                        lakeHead8 = node.Head8;
                        lakeFlow = node.Flow;
                        lakeFall8 = node.Fall8;
                    }
                }
                else if (!node.Rim)
                {
                    dryDistance = Math.Min(dryDistance, distance);
                }
                else
                {
                    rimDistance = Math.Min(rimDistance, distance);
                }
            }
        }
        // Lake when a lake node is about as near as the nearest dry node and the surface lies
        // below that lake's water top.
        bool inLake = _anyNearLake && lakeDistance <= dryDistance + LakeCellMargin && surface < LakeColumnUnder(lakeLevel);
        // When the lake node is farther than the nearest dry or rim node plus the margin, any side
        // block more than two below the lake level that is not lake itself means the water would
        // stand against open ground, so the column is not lake.
        if (inLake && lakeDistance > Math.Min(dryDistance, rimDistance) + LakeCellMargin && _raw != null)
        {
            int x = (int)Math.Floor(px);
            int z = (int)Math.Floor(pz);
            for (int dir = 0; dir < 4 && inLake; dir++)
            {
                int sideX = x + DirX[dir];
                int sideZ = z + DirZ[dir];
                int side = _raw(sideX, sideZ);
                if (side < lakeLevel - 2 && !IsLakeColumn(sideX + 0.5, sideZ + 0.5, side, false))
                    inLake = false;
            }
        }
        // A river running lower than the lake wins over the lake.
        if (inLake && inRiver && river.Level < lakeLevel)
            inLake = false;
        // Outside a lake, an outflow piece replaces the river when it is lower, or carries more at
        // the same level.
        if (!inLake && inOutflow && (!inRiver || outflow.Level < river.Level || outflow.Level == river.Level && outflow.Flow > river.Flow))
        {
            inRiver = true;
            river = outflow;
            riverX = outflowX;
            riverZ = outflowZ;
            within = false;
        }
        // Lake columns crossed by a piece leaving this lake are outflow, and Decide does not turn
        // them into banks.
        facts.Outflow = inLake && (leaving == lakeLevel || leavingBefore == lakeLevel);
        bool inChannel = nearest <= 0d;
        facts.Channel = nearest;
        // Positive when the lake node is farther away than the nearest dry node; CarveColumn skips
        // neighbours when this exceeds 6.
        facts.LakeSlack = lakeDistance - dryDistance;
        facts.HalfWidth = nearest <= plain + 4d ? (float)plainHalfWidth : 0f;
        facts.Plain = !inLake && !inChannel && plain > 0d && nearest <= plain && surface <= plainTop + 2;
        facts.Shore = !inLake && !inChannel && _anyNearLake && lakeDistance <= dryDistance + LakeCellMargin + ShoreReach && surface <= lakeLevel + 1;
        if (!inLake && !inChannel)
            return facts;

        double pointDistance = double.PositiveInfinity;
        int level = 0;
        int head8 = 0;
        long flow = 0L;
        bool backed = false;
        // The nearest point sets level, head and flow for lake-only cells; a river piece overrides
        // them.
        foreach (WaterPoint point in _points)
        {
            double dx = point.X - px;
            double dz = point.Z - pz;
            double distance = Math.Sqrt(dx * dx + dz * dz);
            if (distance < pointDistance)
            {
                pointDistance = distance;
                level = point.Level;
                head8 = point.Head8;
                flow = point.Flow;
                backed = point.Backed;
            }
        }
        if (inRiver)
        {
            level = river.Level;
            head8 = river.Head8;
            flow = river.Flow;
            backed = river.Backed;
        }
        facts.Wet = true;
        facts.Lake = inLake;
        facts.Within = !inLake && inRiver && within;
        facts.Head8 = inLake ? lakeHead8 : head8;
        facts.Flow = inLake ? lakeFlow : flow;
        double length = Math.Sqrt(riverX * riverX + riverZ * riverZ);
        if (!inLake && inRiver && length > 0d)
        {
            facts.WayX = (float)(riverX / length);
            facts.WayZ = (float)(riverZ / length);
        }
        // Water not backed from below may stand no higher than the lowest raw side block that is
        // not lake, so it stays within its banks. A river floor may still raise it to one above
        // that.
        int cap = backed ? level : RiverLevelCap(px, pz, surface);
        facts.Level = inLake
            ? lakeLevel
            : Math.Max(_seaLevel, backed ? level : inRiver ? Math.Max(Math.Min(level, cap), Math.Min(river.Floor, cap + 1)) : Math.Min(level, cap));
        facts.Fall8 = inLake ? lakeFall8 : inRiver && facts.Level == river.Level ? river.Fall8 : 0;
        int top = PoolTop(facts.Level, facts.Head8, facts.Fall8);
        int bed = surface;
        if (inChannel && (!inLake || nearestOther <= 0d))
        {
            bool other = nearestOther <= 0d;
            double distance = other ? nearestOther : nearest;
            double halfWidth = other ? otherHalfWidth : plainHalfWidth;
            // across runs from 0 on the centre line to 1 at the edge of the piece in play.
            double across = Math.Min(1d, Math.Max(0d, distance + halfWidth) / halfWidth);
            bed = Math.Min(bed, top - ChannelDepth(halfWidth, across));
        }
        facts.Bed = Math.Min(bed, top - 1);
        facts.Carved = facts.Bed;
        return facts;
    }

    /// <summary>
    /// Parabolic depth of at least one block. Half width 4 gives 3 at the centre, 2 halfway out
    /// (2.25 rounded) and 1 at the edge.
    /// </summary>
    private static int ChannelDepth(double halfWidth, double across)
    {
        return Math.Max(1, (int)Math.Floor((1d + halfWidth / 2d) * (1d - across * across) + 0.5));
    }

    private int PoolTop(int level, int head8, int fall8 = 0)
    {
        return PoolTop(level, head8, fall8, out _);
    }

    /// <summary>
    /// Gives the top water block and the eighths filled in it (units). Level 70 with head8 5 and
    /// sea 62 gives top 69 and units 5. Head8 0 gives units 0, shown as a full block 68. Fall adds
    /// eighths, so units 5 plus a fall of 3 fills block 69 exactly. For raised water without fall,
    /// 8 * top + units equals Plane8.
    /// </summary>
    private int PoolTop(int level, int head8, int fall8, out int units)
    {
        bool raised = level > _seaLevel + 1;
        int head = raised ? head8 : 0;
        int drop = raised ? Math.Max(1, (head + 7) / 8) : 0;
        int top = WaterTop(level);
        units = 8 - (8 * drop - head);
        if (units == 0)
        {
            units = 8;
            top--;
        }
        if (fall8 > 0)
        {
            int eighths = 8 * top + units + fall8;
            top = VoxelMath.FloorDiv(eighths - 1, 8);
            units = eighths - 8 * top;
        }
        return top;
    }

    /// <summary>
    /// Above sea level water stands one block below its level; at or below sea level it reaches the
    /// level itself.
    /// </summary>
    private int WaterTop(int level)
    {
        if (level <= _seaLevel)
            return level;
        return level - 1;
    }

    /// <summary>
    /// The lowest raw surface among the column's own and those of the four side blocks that are not
    /// lake.
    /// </summary>
    private int RiverLevelCap(double px, double pz, int surface)
    {
        if (_raw == null)
            return NotKnown;
        int x = (int)Math.Floor(px);
        int z = (int)Math.Floor(pz);
        int cap = surface;
        for (int dir = 0; dir < 4; dir++)
        {
            int sideX = x + DirX[dir];
            int sideZ = z + DirZ[dir];
            int side = _raw(sideX, sideZ);
            if (!IsLakeColumn(sideX + 0.5, sideZ + 0.5, side, false))
                cap = Math.Min(cap, side);
        }
        return cap;
    }

    /// <summary>
    /// The lake test of WaterFactsOf without the edge check. With rimIsDry, rim nodes also count as
    /// dry.
    /// </summary>
    private bool IsLakeColumn(double px, double pz, int surface, bool rimIsDry = false)
    {
        if (!_anyNearLake)
            return false;
        double lakeDistance = double.PositiveInfinity;
        double dryDistance = double.PositiveInfinity;
        int level = 0;
        foreach (NodePoint node in _nearNodes)
        {
            double dx = node.X - px;
            double dz = node.Z - pz;
            double distance = Math.Sqrt(dx * dx + dz * dz);
            if (node.Lake)
            {
                if (distance < lakeDistance)
                {
                    lakeDistance = distance;
                    level = node.Level;
                }
            }
            else if (rimIsDry || !node.Rim)
            {
                dryDistance = Math.Min(dryDistance, distance);
            }
        }
        return lakeDistance <= dryDistance + LakeCellMargin && surface < LakeColumnUnder(level);
    }

    #endregion

    #region Tiles

    private static long Key(int i, int j)
    {
        return ((long)i << 32) | (uint)j;
    }

    private static int I(long key)
    {
        return (int)(key >> 32);
    }

    private static int J(long key)
    {
        return (int)key;
    }

    private static double NodeX(long node)
    {
        return (I(node) + 0.5) * Spacing;
    }

    private static double NodeZ(long node)
    {
        return (J(node) + 0.5) * Spacing;
    }

    /// <summary>
    /// Floor division maps negative indices into the right tile: node -1 lies in tile -1 at index
    /// 63.
    /// </summary>
    private Tile Locate(int i, int j, out int index)
    {
        int ti = VoxelMath.FloorDiv(i, TileNodes);
        int tj = VoxelMath.FloorDiv(j, TileNodes);
        index = i - ti * TileNodes + (j - tj * TileNodes) * TileNodes;
        return TileAt(ti, tj);
    }

    private Tile Locate(long node, out int index)
    {
        return Locate(I(node), J(node), out index);
    }

    /// <summary>
    /// Returns the tile and stamps it as used. A new tile takes prepared data when a worker made
    /// it, or else samples height and ground at every node centre. Terminals and levels start
    /// unknown, and Bits start at zero, so drain, sea and reach are unknown too, except for drains
    /// a worker already filled in.
    /// </summary>
    private Tile TileAt(int ti, int tj)
    {
        long key = Key(ti, tj);
        if (_tiles.TryGetValue(key, out Tile tile))
        {
            tile.Used = _ask;
            return tile;
        }
        Prepared prepared = TakePrepared(key);
        tile = prepared != null ? new Tile(prepared.D, prepared.Ground, prepared.Bits) : new Tile();
        tile.Used = _ask;
        TilesMade++;
        if (prepared != null)
            TilesPreparedUsed++;
        for (int dj = 0; dj < TileNodes; dj++)
        {
            for (int di = 0; di < TileNodes; di++)
            {
                int i = ti * TileNodes + di;
                int j = tj * TileNodes + dj;
                int index = di + dj * TileNodes;
                if (prepared == null)
                {
                    double height = _height((i + 0.5) * Spacing, (j + 0.5) * Spacing);
                    tile.D[index] = (float)height;
                    tile.Ground[index] = (short)_ground(height);
                }
                tile.Terminal[index] = NoTerminal;
                tile.Level[index] = NoShort;
            }
        }
        _tiles[key] = tile;
        // Making a tile queues its neighbours, so a walk across the world usually finds the next
        // tile already prepared.
        PrepareAround(ti, tj);
        return tile;
    }

    private void PrepareAround(int ti, int tj)
    {
        if (!PreparesTiles)
            return;
        lock (_prepareSync)
        {
            for (int dj = -PrepareReach; dj <= PrepareReach; dj++)
            {
                for (int di = -PrepareReach; di <= PrepareReach; di++)
                {
                    long key = Key(ti + di, tj + dj);
                    // A key is queued only once, and only while it is neither held nor prepared.
                    if ((di != 0 || dj != 0) && !_tiles.ContainsKey(key) && !_prepared.ContainsKey(key)
                        && _toPrepare.Count < MostToPrepare && _toPrepareKeys.Add(key))
                        _toPrepare.Push(key);
                }
            }
            while (_preparers < MostPreparers && _toPrepare.Count > 0)
            {
                _preparers++;
                // Each worker drains the shared queue until it is empty.
                ThreadPool.QueueUserWorkItem(_ => PrepareTiles());
            }
        }
    }

    /// <summary>
    /// Takes keys until the queue is empty and stores each prepared tile. Failures other than
    /// running out of memory are dropped, which leaves that tile to be sampled on demand.
    /// </summary>
    private void PrepareTiles()
    {
        while (true)
        {
            long key;
            lock (_prepareSync)
            {
                if (_toPrepare.Count == 0)
                {
                    _preparers--;
                    break;
                }
                key = _toPrepare.Pop();
            }
            Prepared prepared = null;
            try
            {
                prepared = Prepare(I(key), J(key));
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
            }
            lock (_prepareSync)
            {
                _toPrepareKeys.Remove(key);
                if (prepared != null)
                {
                    // When the store is full, it is emptied as a whole rather than trimmed.
                    if (_prepared.Count >= PreparedLimit)
                        _prepared.Clear();
                    _prepared[key] = prepared;
                    TilesPrepared++;
                }
            }
        }
    }

    /// <summary>
    /// Removing the entry means each prepared tile is used at most once.
    /// </summary>
    private Prepared? TakePrepared(long key)
    {
        lock (_prepareSync)
            return _prepared.Remove(key, out Prepared? prepared) ? prepared : null;
    }

    /// <summary>
    /// Samples a ring one node wider than the tile so that edge nodes see all eight neighbours. It
    /// works out drains only for nodes at or above sea level; such nodes are never sea, so the
    /// result matches what Down would give. Other drains are left unknown for Down to settle.
    /// </summary>
    private Prepared Prepare(int ti, int tj)
    {
        const int side = TileNodes + 2;
        var heights = new float[side * side];
        var prepared = new Prepared { D = new float[TileCount], Ground = new short[TileCount], Bits = new byte[TileCount] };
        int firstI = ti * TileNodes - 1;
        int firstJ = tj * TileNodes - 1;
        for (int dj = 0; dj < side; dj++)
        {
            for (int di = 0; di < side; di++)
            {
                double height = _height((firstI + di + 0.5) * Spacing, (firstJ + dj + 0.5) * Spacing);
                heights[di + dj * side] = (float)height;
                int li = di - 1;
                int lj = dj - 1;
                if (li >= 0 && li < TileNodes && lj >= 0 && lj < TileNodes)
                {
                    prepared.D[li + lj * TileNodes] = (float)height;
                    prepared.Ground[li + lj * TileNodes] = (short)_ground(height);
                }
            }
        }
        for (int lj = 0; lj < TileNodes; lj++)
        {
            for (int li = 0; li < TileNodes; li++)
            {
                int index = li + lj * TileNodes;
                if (prepared.Ground[index] >= _seaLevel)
                {
                    sbyte down = DrainOf(heights, li + 1 + (lj + 1) * side, side, firstI + li + 1, firstJ + lj + 1);
                    // Stored as direction plus 3 in the low four bits, the layout DownAt reads.
                    prepared.Bits[index] = (byte)(down + 3);
                }
            }
        }
        return prepared;
    }

    /// <summary>
    /// Same order as Less, on raw heights and coordinates, so no two nodes ever compare as level.
    /// </summary>
    private static bool LessHere(float a, int ai, int aj, float b, int bi, int bj)
    {
        if (a != b)
            return a < b;
        if (ai == bi)
            return aj < bj;
        return ai < bi;
    }

    private int GroundOf(long node)
    {
        return Locate(node, out int index).Ground[index];
    }

    /// <summary>
    /// Sea flag of a node, cached in the tile. Ground at or above sea level is never sea. Otherwise
    /// the below-sea body is flooded eight-way, reading ground without creating tiles, and counts
    /// as sea when it touches known sea or reaches SeaNodes. An enclosed below-sea basin of 100
    /// nodes with no known sea beside it is not sea. The answer is stored for every body node in
    /// held tiles.
    /// </summary>
    private bool IsSea(long node)
    {
        Tile tile = Locate(node, out int index);
        sbyte known = tile.SeaAt(index);
        if (known != 0)
            return known > 0;
        if (tile.Ground[index] >= _seaLevel)
        {
            tile.SetSea(index, -1);
            return false;
        }
        _seaBody.Clear();
        _seaOpen.Clear();
        _seaBody.Add(node);
        _seaOpen.Enqueue(node);
        bool joined = false;
        while (_seaOpen.Count > 0 && _seaBody.Count < SeaNodes && !joined)
        {
            long at = _seaOpen.Dequeue();
            for (int dir = 0; dir < 8 && _seaBody.Count < SeaNodes; dir++)
            {
                long next = Step(at, (sbyte)dir);
                if (NodeGround(next) < _seaLevel && _seaBody.Add(next))
                {
                    if (HeldSea(next) > 0)
                    {
                        joined = true;
                        break;
                    }
                    _seaOpen.Enqueue(next);
                }
            }
        }
        sbyte sea = joined || _seaBody.Count >= SeaNodes ? (sbyte)1 : (sbyte)-1;
        foreach (long member in _seaBody)
        {
            int memberI = I(member);
            int memberJ = J(member);
            int ti = VoxelMath.FloorDiv(memberI, TileNodes);
            int tj = VoxelMath.FloorDiv(memberJ, TileNodes);
            if (_tiles.TryGetValue(Key(ti, tj), out Tile held))
                held.SetSea(memberI - ti * TileNodes + (memberJ - tj * TileNodes) * TileNodes, sea);
        }
        return sea > 0;
    }

    /// <summary>
    /// The cached sea flag, or 0 when the tile is not held or the flag is unknown.
    /// </summary>
    private sbyte HeldSea(long node)
    {
        int nodeI = I(node);
        int nodeJ = J(node);
        int ti = VoxelMath.FloorDiv(nodeI, TileNodes);
        int tj = VoxelMath.FloorDiv(nodeJ, TileNodes);
        if (!_tiles.TryGetValue(Key(ti, tj), out Tile tile))
            return 0;
        return tile.SeaAt(nodeI - ti * TileNodes + (nodeJ - tj * TileNodes) * TileNodes);
    }

    /// <summary>
    /// Ground of any node, taken from the held tile, the side cache, or fresh sampling.
    /// </summary>
    private int NodeGround(long node)
    {
        int nodeI = I(node);
        int nodeJ = J(node);
        int ti = VoxelMath.FloorDiv(nodeI, TileNodes);
        int tj = VoxelMath.FloorDiv(nodeJ, TileNodes);
        if (_tiles.TryGetValue(Key(ti, tj), out Tile tile))
            return tile.Ground[nodeI - ti * TileNodes + (nodeJ - tj * TileNodes) * TileNodes];
        if (_groundOf.TryGetValue(node, out int ground))
            return ground;
        ground = _ground(_height((nodeI + 0.5) * Spacing, (nodeJ + 0.5) * Spacing));
        if (_groundOf.Count > KnownLimit)
            _groundOf.Clear();
        _groundOf[node] = ground;
        return ground;
    }

    /// <summary>
    /// Lists are lent out and must be returned once; after that the caller must not keep them.
    /// </summary>
    private List<long> RentList()
    {
        if (_spareLists.Count <= 0)
            return new List<long>();
        return _spareLists.Pop();
    }

    private void ReturnList(List<long> list)
    {
        list.Clear();
        _spareLists.Push(list);
    }

    /// <summary>
    /// Strict total order by height, then i, then j, so drains and pits are well defined even on
    /// flat ground.
    /// </summary>
    private bool Less(long a, long b)
    {
        float heightA = HeightOf(a);
        float heightB = HeightOf(b);
        if (heightA != heightB)
            return heightA < heightB;
        if (I(a) == I(b))
            return J(a) < J(b);
        return I(a) < I(b);
    }

    private float HeightOf(long node)
    {
        return Locate(node, out int index).D[index];
    }

    /// <summary>
    /// Drain direction of a node, worked out on first use and stored. Sea nodes get SeaDir; others
    /// get the result of DrainOf on the 3 by 3 heights around them.
    /// </summary>
    private sbyte Down(long node)
    {
        Tile tile = Locate(node, out int index);
        sbyte down = tile.DownAt(index);
        if (down != Unknown)
            return down;
        if (IsSea(node))
        {
            down = SeaDir;
        }
        else
        {
            int nodeI = I(node);
            int nodeJ = J(node);
            float[] around = _around;
            for (int dj = -1; dj <= 1; dj++)
            {
                for (int di = -1; di <= 1; di++)
                    around[di + 1 + (dj + 1) * 3] = di == 0 && dj == 0 ? tile.D[index] : HeightOf(Key(nodeI + di, nodeJ + dj));
            }
            down = DrainOf(around, 4, 3, nodeI, nodeJ);
        }
        tile.SetDown(index, down);
        return down;
    }

    /// <summary>
    /// Picks the steepest descent among the eight neighbours, or PitDir when none is lower. A
    /// diagonal is allowed only when neither axis neighbour beside it is lower, and its slope is
    /// divided by the square root of 2. When the winner is an axis step and a second axis step at
    /// right angles also descends, a per-node hash switches to it with a chance equal to its share
    /// of the two slopes. Slopes 3 and 1 switch when the hash is below 0.25.
    /// </summary>
    private sbyte DrainOf(float[] heights, int at, int stride, int i, int j)
    {
        float here = heights[at];
        double steepest = 0d;
        double firstSlope = 0d;
        double secondSlope = 0d;
        sbyte down = PitDir;
        sbyte firstSide = PitDir;
        sbyte secondSide = PitDir;
        for (int dir = 0; dir < 8; dir++)
        {
            int nextI = i + DirX[dir];
            int nextJ = j + DirZ[dir];
            float there = heights[at + DirX[dir] + DirZ[dir] * stride];
            if (!LessHere(there, nextI, nextJ, here, i, j))
                continue;
            if (dir >= 4 && (LessHere(heights[at + DirX[dir]], nextI, j, here, i, j) || LessHere(heights[at + DirZ[dir] * stride], i, nextJ, here, i, j)))
                continue;
            double slope = (here - there) / (dir >= 4 ? 1.41421356 : 1d);
            if (dir < 4)
            {
                if (firstSide == PitDir || slope > firstSlope)
                {
                    secondSlope = firstSlope;
                    secondSide = firstSide;
                    firstSlope = slope;
                    firstSide = (sbyte)dir;
                }
                else if (secondSide == PitDir || slope > secondSlope)
                {
                    secondSlope = slope;
                    secondSide = (sbyte)dir;
                }
            }
            if (down == PitDir || slope > steepest)
            {
                steepest = slope;
                down = (sbyte)dir;
            }
        }
        if (down == firstSide && secondSide != PitDir && ((firstSide - secondSide) & 1) != 0 && secondSlope > 0d
            && ShareOf(i, j) * (firstSlope + secondSlope) < secondSlope)
            down = secondSide;
        return down;
    }

    /// <summary>
    /// A value in [0, 1) that depends only on the seed and the node, so drains come out the same on
    /// every run and every thread.
    /// </summary>
    private double ShareOf(int i, int j)
    {
        int hash = _seed * -1640531535 ^ i * -2048144789 ^ j * -1028477387;
        hash = (hash ^ (int)((uint)hash >> 15)) * 739982445;
        hash = (hash ^ (int)((uint)hash >> 12)) * 695872825;
        return (uint)(hash ^ (int)((uint)hash >> 15)) / 4294967296d;
    }

    private static long Step(long node, sbyte dir)
    {
        return Key(I(node) + DirX[dir], J(node) + DirZ[dir]);
    }

    /// <summary>
    /// True for the eight neighbours, false for the node itself.
    /// </summary>
    private static bool Beside(long a, long b)
    {
        return Math.Max(Math.Abs(I(a) - I(b)), Math.Abs(J(a) - J(b))) == 1;
    }

    /// <summary>
    /// Follows drains to the sea node or pit where they end and caches the offset for every node on
    /// the walk. The offset is packed with i in the high 16 bits and j in the low 16. Offsets
    /// outside short range are not cached, and an i offset of -32768 is refused because with j 0 it
    /// would pack to NoTerminal.
    /// </summary>
    private long Terminal(long node)
    {
        List<long> path = RentList();
        long at = node;
        long end;
        while (true)
        {
            int known = Locate(at, out int index).Terminal[index];
            if (known != NoTerminal)
            {
                end = Key(I(at) + (short)(known >> 16), J(at) + (short)known);
                break;
            }
            path.Add(at);
            sbyte down = Down(at);
            if (down < 0)
            {
                end = at;
                break;
            }
            at = Step(at, down);
        }
        foreach (long member in path)
        {
            int offI = I(end) - I(member);
            int offJ = J(end) - J(member);
            if (offI > short.MinValue && offI <= short.MaxValue && offJ >= short.MinValue && offJ <= short.MaxValue)
                Locate(member, out int index).Terminal[index] = (offI << 16) | (ushort)offJ;
        }
        ReturnList(path);
        return end;
    }

    #endregion

    #region Flow across faces

    /// <summary>
    /// Flow across the face between block (x, z) and its neighbour at (x + dx, z + dz), from stream
    /// values at the face's two corners. A positive flow of this block's channel family is
    /// returned; otherwise the neighbour's family is tried, and only a negative result is returned
    /// from it.
    /// </summary>
    internal long FaceFlow(int x, int z, int dx, int dz)
    {
        lock (_sync)
        {
            GatherFor(x, z);
            _familyMemo = 0;
            long family = FamilyAt(x, z);
            long flow = family > 0L ? Across(family, x, z, dx, dz) : 0L;
            if (flow > 0L)
                return flow;
            long other = FamilyAt(x + dx, z + dz);
            if (other != family)
                flow = other > 0L ? Across(other, x, z, dx, dz) : 0L;
            return flow < 0L ? flow : 0L;
        }
    }

    /// <summary>
    /// Memo of at most eight blocks, valid for one FaceFlow call.
    /// </summary>
    private long FamilyAt(int x, int z)
    {
        long key = Key(x, z);
        for (int k = 0; k < _familyMemo; k++)
        {
            if (_familyKeys[k] == key)
                return _familyValues[k];
        }
        long family = FamilyOf(x + 0.5, z + 0.5);
        if (_familyMemo < _familyKeys.Length)
        {
            _familyKeys[_familyMemo] = key;
            _familyValues[_familyMemo++] = family;
        }
        return family;
    }

    /// <summary>
    /// Loads the gathered lists for the 64-block cell holding the block, reusing a kept copy when
    /// there is one. A fresh gathering covers one extra block on each side.
    /// </summary>
    private void GatherFor(int x, int z)
    {
        long cell = Key(VoxelMath.FloorDiv(x, GatherCell), VoxelMath.FloorDiv(z, GatherCell));
        if (cell == _gatheredCell)
            return;
        DropTilesIfMany();
        if (_cells.TryGetValue(cell, out GatheredCell kept))
        {
            kept.Restore(this);
        }
        else
        {
            int minX = I(cell) * GatherCell;
            int minZ = J(cell) * GatherCell;
            Gather(minX - 1, minZ - 1, minX + GatherCell, minZ + GatherCell);
            if (_cells.Count >= CellLimit)
                _cells.Clear();
            _cells[cell] = new GatheredCell(this);
        }
        _gatheredCell = cell;
    }

    /// <summary>
    /// The Through flow of the lowest-level piece containing the point, with ties going to the
    /// larger flow. It is 0 when the point lies in no piece.
    /// </summary>
    private long FamilyOf(double px, double pz)
    {
        bool found = false;
        int level = 0;
        long family = 0L;
        foreach (Channel channel in _nearChannels)
        {
            if (channel.Through <= 0L || DistanceToSegment(px, pz, channel) - channel.HalfWidth > 0d)
                continue;
            if (!found || channel.Level < level || channel.Level == level && channel.Through > family)
            {
                found = true;
                level = channel.Level;
                family = channel.Through;
            }
        }
        return family;
    }

    /// <summary>
    /// Each case names the face's two corners in a fixed order, and the difference of their stream
    /// values is the flow across the face.
    /// </summary>
    private long Across(long family, int x, int z, int dx, int dz)
    {
        long left;
        long right;
        bool known;
        if (dx > 0)
            known = Stream(family, x + 1, z + 1, out left) & Stream(family, x + 1, z, out right);
        else if (dx < 0)
            known = Stream(family, x, z, out left) & Stream(family, x, z + 1, out right);
        else if (dz > 0)
            known = Stream(family, x, z + 1, out left) & Stream(family, x + 1, z + 1, out right);
        else
            known = Stream(family, x + 1, z, out left) & Stream(family, x, z, out right);
        if (!known)
            return 0L;
        return left - right;
    }

    /// <summary>
    /// Stream value at a block corner. The corner's signed distance across its nearest piece of the
    /// family, measured in half widths, is mapped to the share of the family's flow on one side. On
    /// the centre line the share is half. When any of the four blocks around the corner lies
    /// outside the family, the corner takes all or nothing, so flow never leaks out of the channel.
    /// </summary>
    private bool Stream(long family, int vx, int vz, out long stream)
    {
        double nearest = double.PositiveInfinity;
        double across = 0d;
        foreach (Channel channel in _nearChannels)
        {
            if (channel.Through != family)
                continue;
            double dx = channel.BX - channel.AX;
            double dz = channel.BZ - channel.AZ;
            double length2 = dx * dx + dz * dz;
            double t = length2 > 0d ? ((vx - channel.AX) * dx + (vz - channel.AZ) * dz) / length2 : 0d;
            t = t < 0d ? 0d : t > 1d ? 1d : t;
            double offX = vx - (channel.AX + t * dx);
            double offZ = vz - (channel.AZ + t * dz);
            double distance = Math.Sqrt(offX * offX + offZ * offZ);
            if (distance < nearest)
            {
                nearest = distance;
                // The sign tells which side of the piece's direction the corner lies on.
                across = (-dz * offX + dx * offZ >= 0d ? distance : -distance) / Math.Max(0.5, channel.HalfWidth);
            }
        }
        if (double.IsPositiveInfinity(nearest))
        {
            stream = 0L;
            return false;
        }
        if (FamilyAt(vx - 1, vz - 1) != family || FamilyAt(vx, vz - 1) != family || FamilyAt(vx - 1, vz) != family || FamilyAt(vx, vz) != family)
            across = across >= 0d ? 1d : -1d;
        stream = (long)Math.Round(family * ShareBeside(across));
        return true;
    }

    /// <summary>
    /// Linear lookup in Shares: across -1 gives 0, 0 gives 0.5 by symmetry, and 1 gives 1.
    /// </summary>
    private static double ShareBeside(double across)
    {
        if (across <= -1d)
            return 0d;
        if (across >= 1d)
            return 1d;
        double at = (across + 1d) * 0.5 * ShareSteps;
        int step = (int)at;
        return Shares[step] + (Shares[step + 1] - Shares[step]) * (at - step);
    }

    /// <summary>
    /// Integrates depth to the power 5/3 over a parabolic cross-section (depth 1 minus across
    /// squared) in 256 slices, then scales the running total to end at 1. The extra last entry
    /// keeps step + 1 inside the table.
    /// </summary>
    private static double[] MakeShares()
    {
        var shares = new double[ShareSteps + 2];
        double total = 0d;
        for (int k = 0; k < ShareSteps; k++)
        {
            double across = (k + 0.5) / ShareSteps * 2d - 1d;
            double depth = 1d - across * across;
            double root = ColumnWater.CubeRoot(depth);
            total += depth * root * root;
            shares[k + 1] = total;
        }
        for (int k = 0; k <= ShareSteps; k++)
            shares[k] /= total;
        shares[ShareSteps + 1] = 1d;
        return shares;
    }

    #endregion

    #region Keeping tiles

    /// <summary>
    /// Advances the clock; once there are more than TileLimit tiles, they are cut down to 480.
    /// </summary>
    private void DropTilesIfMany()
    {
        _ask++;
        if (_tiles.Count <= TileLimit)
            return;
        LetGoOfOldest(480);
    }

    /// <summary>
    /// Drops the tiles with the oldest stamps, keys breaking ties, until keep remain. It then
    /// forgets pits lying in dropped tiles, since a pit's region and way refer to their nodes.
    /// </summary>
    private void LetGoOfOldest(int keep)
    {
        Drops++;
        var byAge = new List<(long Used, long Key)>(_tiles.Count);
        foreach (KeyValuePair<long, Tile> entry in _tiles)
            byAge.Add((entry.Value.Used, entry.Key));
        byAge.Sort((a, b) => a.Used != b.Used ? a.Used.CompareTo(b.Used) : a.Key.CompareTo(b.Key));
        var gone = new HashSet<long>();
        for (int k = 0; k < byAge.Count && _tiles.Count > keep; k++)
        {
            _tiles.Remove(byAge[k].Key);
            gone.Add(byAge[k].Key);
        }
        ForgetIn(_pits, gone);
    }

    /// <summary>
    /// Removes the entries whose node falls in one of the given tiles.
    /// </summary>
    private static void ForgetIn<T>(Dictionary<long, T> byNode, HashSet<long> gone)
    {
        var found = new List<long>();
        foreach (long node in byNode.Keys)
            if (gone.Contains(Key(VoxelMath.FloorDiv(I(node), TileNodes), VoxelMath.FloorDiv(J(node), TileNodes))))
                found.Add(node);
        foreach (long node in found)
            byNode.Remove(node);
    }

    /// <summary>
    /// Channel family at a block, 0 outside channels.
    /// </summary>
    internal long RiverThroughAt(int x, int z)
    {
        lock (_sync)
        {
            GatherFor(x, z);
            return FamilyOf(x + 0.5, z + 0.5);
        }
    }

    /// <summary>Drops every settled tile and everything gathered from them.</summary>
    internal void DropTiles()
    {
        lock (_sync)
        {
            Drops++;
            _tiles.Clear();
            _pits.Clear();
            _cells.Clear();
            _gatheredCell = NoNode;
            _hollowCells.Clear();
            _hollowCell = NoNode;
            ForgetPass();
        }
    }

    /// <summary>
    /// True for a block just outside the channels whose gap is closed by the pinch rule.
    /// </summary>
    internal bool JoinsAPinch(int x, int z)
    {
        lock (_sync)
        {
            GatherFor(x, z);
            double beyond = Beyond(x + 0.5, z + 0.5);
            return beyond > 0d && beyond < PinchReach && PinchSlack(x + 0.5, z + 0.5, beyond) > 0d;
        }
    }

    #endregion

    #region Inspection

    /// <summary>
    /// Follows the course downstream from the node holding the point. For each node it lists the
    /// centre, the level (the lake level inside a lake), a lake flag and a sea flag. It stops at
    /// the sea, at a lake unless throughLakes is set, or after maxNodes.
    /// </summary>
    public List<(double, double, int, bool, bool)> CourseFrom(double x, double z, int maxNodes, bool throughLakes = false)
    {
        lock (_sync)
        {
            var course = new List<(double, double, int, bool, bool)>();
            long node = Key(VoxelMath.FloorDiv((int)Math.Floor(x), Spacing), VoxelMath.FloorDiv((int)Math.Floor(z), Spacing));
            for (int k = 0; k < maxNodes && node != NoNode; node = Out(node), k++)
            {
                int lake = LakeLevelOf(node);
                bool sea = IsSea(node);
                course.Add((NodeX(node), NodeZ(node), lake != NoLevel ? lake : Level(node), lake != NoLevel, sea));
                if (sea || lake != NoLevel && !throughLakes)
                    break;
            }
            return course;
        }
    }

    /// <summary>
    /// For every lake pit near the point that owns its lake, follows the outlet chain through
    /// rivers and other lakes. It collects the river levels, the highest lake passed, whether the
    /// sea is reached, and the level of any lake without outlet where the walk stops. The walk is
    /// capped at TileCount steps.
    /// </summary>
    internal List<(double, double, int, bool, List<int>, int, bool, int, int, long)> LakeWaysNear(double x, double z, int reach)
    {
        lock (_sync)
        {
            var lakes = new List<(double, double, int, bool, List<int>, int, bool, int, int, long)>();
            int centreI = VoxelMath.FloorDiv((int)Math.Floor(x), Spacing);
            int centreJ = VoxelMath.FloorDiv((int)Math.Floor(z), Spacing);
            for (int j = centreJ - reach; j <= centreJ + reach; j++)
            {
                for (int i = centreI - reach; i <= centreI + reach; i++)
                {
                    long node = Key(i, j);
                    if (Down(node) != PitDir)
                        continue;
                    Pit pit = PitAt(node);
                    int level = LakeOf(pit);
                    if (level == NoLevel || LakePitOf(node) != node)
                        continue;
                    int rivers = RiversInto(node);
                    long flow = FlowOf(node);
                    var riverLevels = new List<int>();
                    int highestLake = int.MinValue;
                    int endLake = int.MinValue;
                    bool reachesSea = false;
                    long at = pit.Outlet;
                    for (int k = 0; k < TileCount && at != NoNode; k++)
                    {
                        if (IsSea(at))
                        {
                            reachesSea = true;
                            break;
                        }
                        int lake = LakeLevelOf(at);
                        if (lake != NoLevel && LakePitOf(at) != node)
                        {
                            long other = LakePitOf(at);
                            if (PitAt(other).Outlet == NoNode)
                            {
                                endLake = lake;
                                break;
                            }
                            highestLake = Math.Max(highestLake, lake);
                            at = PitAt(other).Outlet;
                        }
                        else
                        {
                            if (IsRiver(at))
                                riverLevels.Add(Level(at));
                            at = Out(at);
                        }
                    }
                    lakes.Add((NodeX(node), NodeZ(node), level, true, riverLevels, highestLake, reachesSea, endLake, rivers, flow));
                }
            }
            return lakes;
        }
    }

    /// <summary>
    /// Counts river nodes flowing into a lake, searching upstream through the lake's own nodes and
    /// stopping after 65536 nodes.
    /// </summary>
    private int RiversInto(long node)
    {
        var queue = new Queue<long>();
        var seen = new HashSet<long> { node };
        var upstream = new List<long>();
        queue.Enqueue(node);
        int rivers = 0;
        while (queue.Count > 0 && seen.Count < 65536)
        {
            Upstream(queue.Dequeue(), upstream);
            foreach (long up in upstream)
            {
                if (!seen.Add(up))
                    continue;
                if (LakeLevelOf(up) != NoLevel && LakePitOf(up) == node)
                    queue.Enqueue(up);
                else if (IsRiver(up))
                    rivers++;
            }
        }
        return rivers;
    }

    /// <summary>
    /// Counts pairs of curve pieces that cross strictly, skipping pairs that share a node. first
    /// describes the first crossing, and pieces gives the number of distinct pieces checked.
    /// </summary>
    internal int CrossingsNear(int x, int z, int tiles, out string first, out int pieces)
    {
        static double Side(double ox, double oz, double px, double pz, double qx, double qz)
        {
            return (px - ox) * (qz - oz) - (pz - oz) * (qx - ox);
        }

        lock (_sync)
        {
            var channels = new List<Channel>();
            var seen = new HashSet<(long, long, double, double)>();
            int centreTi = VoxelMath.FloorDiv(VoxelMath.FloorDiv(x, Spacing), TileNodes);
            int centreTj = VoxelMath.FloorDiv(VoxelMath.FloorDiv(z, Spacing), TileNodes);
            for (int tj = centreTj - tiles; tj <= centreTj + tiles; tj++)
            {
                for (int ti = centreTi - tiles; ti <= centreTi + tiles; ti++)
                {
                    foreach (Channel channel in WaterOf(ti, tj).Channels)
                    {
                        if (seen.Add((channel.FromNode, channel.ToNode, channel.AX, channel.AZ)))
                            channels.Add(channel);
                    }
                }
            }
            pieces = channels.Count;
            first = null;
            int crossings = 0;
            for (int k = 0; k < channels.Count; k++)
            {
                for (int l = k + 1; l < channels.Count; l++)
                {
                    Channel a = channels[k];
                    Channel b = channels[l];
                    if (a.FromNode == b.FromNode || a.FromNode == b.ToNode || a.ToNode == b.FromNode || a.ToNode == b.ToNode)
                        continue;
                    // Pieces whose boxes do not overlap cannot cross.
                    if (Math.Max(a.AX, a.BX) < Math.Min(b.AX, b.BX) || Math.Max(b.AX, b.BX) < Math.Min(a.AX, a.BX)
                        || Math.Max(a.AZ, a.BZ) < Math.Min(b.AZ, b.BZ) || Math.Max(b.AZ, b.BZ) < Math.Min(a.AZ, a.BZ))
                        continue;
                    double aStart = Side(b.AX, b.AZ, b.BX, b.BZ, a.AX, a.AZ);
                    double aEnd = Side(b.AX, b.AZ, b.BX, b.BZ, a.BX, a.BZ);
                    double bStart = Side(a.AX, a.AZ, a.BX, a.BZ, b.AX, b.AZ);
                    double bEnd = Side(a.AX, a.AZ, a.BX, a.BZ, b.BX, b.BZ);
                    // Each piece's ends must lie strictly on opposite sides of the other, so
                    // pieces that merely touch do not count.
                    if ((aStart > 0d && aEnd < 0d || aStart < 0d && aEnd > 0d) && (bStart > 0d && bEnd < 0d || bStart < 0d && bEnd > 0d))
                    {
                        crossings++;
                        if (first == null)
                            first = string.Format("({0:F0}, {1:F0})-({2:F0}, {3:F0}) and ({4:F0}, {5:F0})-({6:F0}, {7:F0})", a.AX, a.AZ, a.BX, a.BZ, b.AX, b.AZ, b.BX, b.BZ);
                    }
                }
            }
            return crossings;
        }
    }

    /// <summary>
    /// Classifies every node within reach by where its course ends: the sea (1), a node with
    /// nowhere to go (-1), or a ring (2). Results are shared along each walk, so later walks stop
    /// where an earlier one ended. The fifth value is always 0.
    /// </summary>
    internal (int, int, int, int, int, string) TreeNear(int x, int z, int reach)
    {
        lock (_sync)
        {
            var ends = new Dictionary<long, sbyte>();
            var path = new List<long>();
            var visited = new HashSet<long>();
            int centreI = VoxelMath.FloorDiv(x, Spacing);
            int centreJ = VoxelMath.FloorDiv(z, Spacing);
            int nodes = 0;
            int toSea = 0;
            int stuck = 0;
            int rings = 0;
            string ring = null;
            for (int j = centreJ - reach; j <= centreJ + reach; j++)
            {
                for (int i = centreI - reach; i <= centreI + reach; i++)
                {
                    nodes++;
                    path.Clear();
                    visited.Clear();
                    long at = Key(i, j);
                    sbyte end;
                    while (true)
                    {
                        if (ends.TryGetValue(at, out end))
                            break;
                        if (IsSea(at))
                        {
                            end = 1;
                            break;
                        }
                        if (!visited.Add(at))
                        {
                            end = 2;
                            if (ring == null)
                                ring = string.Format("a ring through ({0:F0}, {1:F0})", NodeX(at), NodeZ(at));
                            break;
                        }
                        path.Add(at);
                        long next = Out(at);
                        if (next == NoNode)
                        {
                            end = -1;
                            break;
                        }
                        at = next;
                    }
                    foreach (long member in path)
                        ends[member] = end;
                    if (end == 1)
                        toSea++;
                    else if (end == -1)
                        stuck++;
                    else
                        rings++;
                }
            }
            return (nodes, toSea, stuck, rings, 0, ring);
        }
    }

    /// <summary>
    /// Among nodes that are not sea, lake or river, counts those whose level lies below the larger
    /// of sea level and two under their ground.
    /// </summary>
    internal (int, int, string) DryNodesNear(int x, int z, int reach)
    {
        lock (_sync)
        {
            int centreI = VoxelMath.FloorDiv(x, Spacing);
            int centreJ = VoxelMath.FloorDiv(z, Spacing);
            int dry = 0;
            int sunk = 0;
            string first = null;
            for (int j = centreJ - reach; j <= centreJ + reach; j++)
            {
                for (int i = centreI - reach; i <= centreI + reach; i++)
                {
                    long node = Key(i, j);
                    if (IsSea(node) || LakeLevelOf(node) != NoLevel || Catchment(node) >= RiverCatchment)
                        continue;
                    dry++;
                    int least = Math.Max(_seaLevel, GroundOf(node) - 2);
                    if (Level(node) < least)
                    {
                        sunk++;
                        if (first == null)
                            first = string.Format("({0:F0}, {1:F0}) at {2} on land of {3}", NodeX(node), NodeZ(node), Level(node), GroundOf(node));
                    }
                }
            }
            return (dry, sunk, first);
        }
    }

    /// <summary>
    /// Lists the spring blocks of river heads within reach, flagging those inside lakes.
    /// </summary>
    internal List<(int, int, bool)> HeadSpringsNear(int x, int z, int reach)
    {
        lock (_sync)
        {
            var springs = new List<(int, int, bool)>();
            int centreI = VoxelMath.FloorDiv(x, Spacing);
            int centreJ = VoxelMath.FloorDiv(z, Spacing);
            for (int j = centreJ - reach; j <= centreJ + reach; j++)
            {
                for (int i = centreI - reach; i <= centreI + reach; i++)
                {
                    long node = Key(i, j);
                    long spring = SpringColumnOf(node);
                    if (spring != NoNode)
                        springs.Add((I(spring), J(spring), LakeLevelOf(node) != NoLevel));
                }
            }
            return springs;
        }
    }

    /// <summary>
    /// For pits whose course reaches the sea with river catchment, gives the start (the loop point
    /// when there is one), the outlet centre, and the block box of the way. Node centres sit 4
    /// blocks into their 8-block square.
    /// </summary>
    internal List<(int, int, int, int, int, int, int, int)> RiverBowlsNear(int x, int z, int reach)
    {
        lock (_sync)
        {
            var bowls = new List<(int, int, int, int, int, int, int, int)>();
            int centreI = VoxelMath.FloorDiv(x, Spacing);
            int centreJ = VoxelMath.FloorDiv(z, Spacing);
            for (int j = centreJ - reach; j <= centreJ + reach; j++)
            {
                for (int i = centreI - reach; i <= centreI + reach; i++)
                {
                    long node = Key(i, j);
                    if (Down(node) != PitDir)
                        continue;
                    Pit pit = PitAt(node);
                    if (pit.Outlet == NoNode || Catchment(node) < RiverCatchment || !ReachesSea(node))
                        continue;
                    int minI = NotKnown;
                    int minJ = NotKnown;
                    int maxI = int.MinValue;
                    int maxJ = int.MinValue;
                    List<long> way = WayOf(pit);
                    foreach (long step in way)
                    {
                        minI = Math.Min(minI, I(step));
                        minJ = Math.Min(minJ, J(step));
                        maxI = Math.Max(maxI, I(step));
                        maxJ = Math.Max(maxJ, J(step));
                    }
                    int loop = LakeLevelOf(node) != NoLevel ? 0 : LoopAt(pit);
                    long start = loop > 0 ? way[loop] : node;
                    bowls.Add((I(start) * Spacing + 4, J(start) * Spacing + 4, I(pit.Outlet) * Spacing + 4, J(pit.Outlet) * Spacing + 4,
                        minI * Spacing, minJ * Spacing, maxI * Spacing + Spacing - 1, maxJ * Spacing + Spacing - 1));
                }
            }
            return bowls;
        }
    }

    /// <summary>
    /// For drawn pits, gives pit and outlet centres, the number of steps in the way, the Chebyshev
    /// distance to the outlet, and whether the pit holds a lake.
    /// </summary>
    internal List<(int, int, int, int, int, int, bool)> BowlWaysNear(int x, int z, int reach)
    {
        lock (_sync)
        {
            var ways = new List<(int, int, int, int, int, int, bool)>();
            int centreI = VoxelMath.FloorDiv(x, Spacing);
            int centreJ = VoxelMath.FloorDiv(z, Spacing);
            for (int j = centreJ - reach; j <= centreJ + reach; j++)
            {
                for (int i = centreI - reach; i <= centreI + reach; i++)
                {
                    long node = Key(i, j);
                    if (Down(node) != PitDir)
                        continue;
                    Pit pit = PitAt(node);
                    if (!Drawn(pit))
                        continue;
                    bool lake = LakeLevelOf(node) != NoLevel;
                    long outlet = pit.Outlet;
                    ways.Add((i * Spacing + 4, j * Spacing + 4, I(outlet) * Spacing + 4, J(outlet) * Spacing + 4, WayOf(pit).Count - 1,
                        Math.Max(Math.Abs(I(outlet) - i), Math.Abs(J(outlet) - j)), lake));
                }
            }
            return ways;
        }
    }

    /// <summary>
    /// Drain steps from the block's node, stopping at the sea or a pit.
    /// </summary>
    internal List<(int, int)> DescentFrom(int x, int z, int steps)
    {
        lock (_sync)
        {
            var descent = new List<(int, int)>();
            long node = Key(VoxelMath.FloorDiv(x, Spacing), VoxelMath.FloorDiv(z, Spacing));
            for (int k = 0; k < steps; k++)
            {
                descent.Add((I(node), J(node)));
                sbyte down = Down(node);
                if (down < 0)
                    break;
                node = Step(node, down);
            }
            return descent;
        }
    }

    internal List<(double, double)> SeaNodesNear(int x, int z, int reach)
    {
        lock (_sync)
        {
            var sea = new List<(double, double)>();
            int centreI = VoxelMath.FloorDiv(x, Spacing);
            int centreJ = VoxelMath.FloorDiv(z, Spacing);
            for (int j = centreJ - reach; j <= centreJ + reach; j++)
            {
                for (int i = centreI - reach; i <= centreI + reach; i++)
                {
                    long node = Key(i, j);
                    if (IsSea(node))
                        sea.Add((NodeX(node), NodeZ(node)));
                }
            }
            return sea;
        }
    }

    /// <summary>
    /// Sea nodes into which a non-sea river node drains.
    /// </summary>
    internal List<(double, double)> MouthsNear(int x, int z, int reach)
    {
        lock (_sync)
        {
            var mouths = new List<(double, double)>();
            var upstream = new List<long>();
            int centreI = VoxelMath.FloorDiv(x, Spacing);
            int centreJ = VoxelMath.FloorDiv(z, Spacing);
            for (int j = centreJ - reach; j <= centreJ + reach; j++)
            {
                for (int i = centreI - reach; i <= centreI + reach; i++)
                {
                    long node = Key(i, j);
                    if (!IsSea(node))
                        continue;
                    Upstream(node, upstream);
                    foreach (long up in upstream)
                    {
                        if (!IsSea(up) && IsRiver(up))
                        {
                            mouths.Add((NodeX(node), NodeZ(node)));
                            break;
                        }
                    }
                }
            }
            return mouths;
        }
    }

    public bool IsRiverAt(double x, double z)
    {
        lock (_sync)
        {
            return IsRiver(Key(VoxelMath.FloorDiv((int)Math.Floor(x), Spacing), VoxelMath.FloorDiv((int)Math.Floor(z), Spacing)));
        }
    }

    /// <summary>
    /// Checks that curves meet. Within each tile, for every node where one curve ends and another
    /// starts, every end point must lie within the smaller half width of its nearest start point.
    /// The widest gap found is described in worst.
    /// </summary>
    internal (int, int, string) ChannelJoinsNear(int x, int z, int reach)
    {
        static void AddEnd(Dictionary<long, List<(double, double, double)>> to, long node, (double, double, double) point)
        {
            if (!to.TryGetValue(node, out List<(double, double, double)> points))
                to[node] = points = new List<(double, double, double)>();
            points.Add(point);
        }

        lock (_sync)
        {
            int centreI = VoxelMath.FloorDiv(x, Spacing);
            int centreJ = VoxelMath.FloorDiv(z, Spacing);
            int minTi = VoxelMath.FloorDiv(centreI - reach, TileNodes);
            int maxTi = VoxelMath.FloorDiv(centreI + reach, TileNodes);
            int minTj = VoxelMath.FloorDiv(centreJ - reach, TileNodes);
            int maxTj = VoxelMath.FloorDiv(centreJ + reach, TileNodes);
            int joins = 0;
            int broken = 0;
            double widest = 0d;
            string worst = "";
            var ends = new Dictionary<long, List<(double, double, double)>>();
            var starts = new Dictionary<long, List<(double, double, double)>>();
            for (int tj = minTj; tj <= maxTj; tj++)
            {
                for (int ti = minTi; ti <= maxTi; ti++)
                {
                    // The clock advances per tile, since a wide reach touches many tiles.
                    DropTilesIfMany();
                    ends.Clear();
                    starts.Clear();
                    for (int nj = tj - 1; nj <= tj + 1; nj++)
                    {
                        for (int ni = ti - 1; ni <= ti + 1; ni++)
                        {
                            List<Channel> channels = WaterOf(ni, nj).Channels;
                            // AddChannel adds pieces in groups of CurvePieces, so k and k +
                            // CurvePieces - 1 are the first and last piece of one curve.
                            for (int k = 0; k + 1 < channels.Count; k += CurvePieces)
                            {
                                Channel firstPiece = channels[k];
                                Channel lastPiece = channels[k + CurvePieces - 1];
                                if (InTile(firstPiece.FromNode, ti, tj, out _))
                                    AddEnd(starts, firstPiece.FromNode, (firstPiece.AX, firstPiece.AZ, firstPiece.HalfWidth));
                                if (InTile(lastPiece.ToNode, ti, tj, out _))
                                    AddEnd(ends, lastPiece.ToNode, (lastPiece.BX, lastPiece.BZ, lastPiece.HalfWidth));
                            }
                        }
                    }
                    foreach (KeyValuePair<long, List<(double, double, double)>> end in ends)
                    {
                        if (!starts.TryGetValue(end.Key, out List<(double, double, double)> startPoints))
                            continue;
                        joins++;
                        bool joined = true;
                        foreach ((double, double, double) endPoint in end.Value)
                        {
                            double gap = double.PositiveInfinity;
                            double allowed = 0d;
                            foreach ((double, double, double) startPoint in startPoints)
                            {
                                double dx = startPoint.Item1 - endPoint.Item1;
                                double dz = startPoint.Item2 - endPoint.Item2;
                                double distance = Math.Sqrt(dx * dx + dz * dz);
                                if (distance < gap)
                                {
                                    allowed = Math.Min(startPoint.Item3, endPoint.Item3);
                                    gap = distance;
                                }
                            }
                            if (gap > allowed)
                            {
                                joined = false;
                                if (gap > widest)
                                {
                                    worst = string.Format("{0:F1} blocks at the cell ({1}, {2})", gap, NodeX(end.Key), NodeZ(end.Key));
                                    widest = gap;
                                }
                            }
                        }
                        if (!joined)
                            broken++;
                    }
                }
            }
            return (joins, broken, worst);
        }
    }

    internal int TilesHeld
    {
        get
        {
            lock (_sync)
                return _tiles.Count;
        }
    }

    internal void LetGoOfOldestForTests(int keep)
    {
        lock (_sync)
            LetGoOfOldest(keep);
    }

    internal HashSet<long> TileKeysHeld()
    {
        lock (_sync)
            return new HashSet<long>(_tiles.Keys);
    }

    /// <summary>
    /// Reading of the water body at a block. When lake is asked for, it is the nearest lake node's
    /// reading. Otherwise it is read from the piece the block lies in (lowest level, then most
    /// flow), or the nearest piece, at its from node for first pieces and at its to node otherwise.
    /// </summary>
    internal BodyReading BodyAt(int x, int z, bool lake)
    {
        lock (_sync)
        {
            GatherFor(x, z);
            double px = x + 0.5;
            double pz = z + 0.5;
            if (lake)
            {
                double nearestLake = double.PositiveInfinity;
                long cell = NoNode;
                foreach (NodePoint node in _nearNodes)
                {
                    if (!node.Lake)
                        continue;
                    double dx = node.X - px;
                    double dz = node.Z - pz;
                    double distance2 = dx * dx + dz * dz;
                    if (distance2 < nearestLake)
                    {
                        nearestLake = distance2;
                        cell = Key((int)Math.Floor(node.X / Spacing), (int)Math.Floor(node.Z / Spacing));
                    }
                }
                return cell != NoNode ? Reading(cell) : default;
            }
            bool inside = false;
            double nearest = double.PositiveInfinity;
            Channel insideChannel = default;
            Channel nearestChannel = default;
            foreach (Channel channel in _nearChannels)
            {
                double distance = DistanceToSegment(px, pz, channel) - channel.HalfWidth;
                if (distance <= 0d && (!inside || channel.Level < insideChannel.Level || channel.Level == insideChannel.Level && channel.Flow > insideChannel.Flow))
                {
                    inside = true;
                    insideChannel = channel;
                }
                if (distance < nearest)
                {
                    nearest = distance;
                    nearestChannel = channel;
                }
            }
            if (!inside && double.IsPositiveInfinity(nearest))
                return default;
            Channel chosen = inside ? insideChannel : nearestChannel;
            return Reading(chosen.From ? chosen.FromNode : chosen.ToNode);
        }
    }

    internal BodyReading CellReading(long cell)
    {
        lock (_sync)
            return Reading(cell);
    }

    /// <summary>
    /// Describes a node as sea, as lake (with its pit, plane, flow and outlet), as plain land with
    /// its downstream node and level, or as a river stretch named by its last node.
    /// </summary>
    private BodyReading Reading(long cell)
    {
        var reading = new BodyReading { Cell = cell, X = NodeX(cell), Z = NodeZ(cell) };
        if (IsSea(cell))
        {
            reading.Kind = BodyKind.Sea;
            reading.Level = _seaLevel;
            reading.Plane = _seaLevel;
            return reading;
        }
        int lake = LakeLevelOf(cell);
        if (lake != NoLevel)
        {
            long pit = LakePitOf(cell);
            reading.Kind = BodyKind.Lake;
            reading.Body = pit != NoNode ? pit : cell;
            reading.Level = lake;
            reading.Plane = LakePlane(cell);
            reading.Flow = LakeFlowOf(cell);
            if (pit != NoNode && PitAt(pit).Outlet != NoNode)
            {
                reading.Down = PitAt(pit).Outlet;
                reading.HasDown = true;
            }
            return reading;
        }
        long down = Out(cell);
        if (!IsRiver(cell))
        {
            reading.Down = down;
            reading.HasDown = down != NoNode;
            reading.Level = Level(cell);
            return reading;
        }
        reading.Kind = BodyKind.Stretch;
        reading.Body = StretchEnd(cell);
        reading.Level = Level(cell);
        reading.Plane = PlaneOf(cell);
        reading.Flow = FlowOf(cell);
        reading.HalfWidth = HalfWidthOfNode(cell);
        reading.Down = down;
        reading.HasDown = down != NoNode;
        return reading;
    }

    /// <summary>
    /// Walks downstream while the next node is river at the same level, and stores the last node
    /// for every node passed. The walk stops after PassLimit nodes.
    /// </summary>
    private long StretchEnd(long cell)
    {
        if (_stretchEnds.TryGetValue(cell, out long end))
            return end;
        var path = new List<long>();
        int level = Level(cell);
        long at = cell;
        end = NoNode;
        while (path.Count < PassLimit)
        {
            path.Add(at);
            long next = Out(at);
            if (next == NoNode || !IsRiver(next) || Level(next) != level)
                break;
            if (_stretchEnds.TryGetValue(next, out long known))
            {
                end = known;
                break;
            }
            at = next;
        }
        if (end == NoNode)
            end = at;
        foreach (long member in path)
            _stretchEnds[member] = end;
        return end;
    }

    /// <summary>
    /// Blocks covered by a pit's region, 64 per node; 0 for pits not held.
    /// </summary>
    internal long LakeColumnsOf(long pit)
    {
        lock (_sync)
        {
            if (!_pits.TryGetValue(pit, out Pit held) || held.Region == null)
                return 0L;
            return held.Region.Count * (long)Spacing * Spacing;
        }
    }

    internal static (int, int) CellOf(long cell)
    {
        return (I(cell), J(cell));
    }

    /// <summary>
    /// The river plane at a cell, worked out like PlaneOf but with flows given by the caller and
    /// nothing cached. A negative flow ends the walk as if the river stopped there.
    /// </summary>
    internal double PlaneWithFlow(long cell, Func<long, long> flowOf)
    {
        lock (_sync)
        {
            var path = new List<long>();
            var floors = new List<double>();
            var units = new List<int>();
            var flows = new List<long>();
            long at = cell;
            double plane;
            while (true)
            {
                long flow = flowOf(at);
                if (flow < 0L || !IsRiver(at))
                {
                    plane = IsRiver(at) ? PlaneOf(at) : LakeLevelOf(at) != NoLevel ? LakePlane(at) : Plane8(BaseEnd(at).Level, 0) / 8d;
                    break;
                }
                End end = BaseEnd(at);
                long lake = BackwaterLake(at);
                int head8 = lake != NoNode ? LakeHead8(lake) : Head8Of(flow, HalfWidthOfNode(at));
                double floor = Plane8(end.Level, head8) / 8d;
                long next = Out(at);
                if (next == NoNode || end.Backed || end.Level <= _seaLevel + 1)
                {
                    if (end.Backed && lake != NoNode)
                        floor = Math.Max(floor, LakePlane(lake));
                    plane = floor;
                    break;
                }
                PoolTop(end.Level, head8, 0, out int top);
                path.Add(at);
                floors.Add(floor);
                units.Add(top);
                flows.Add(flow);
                at = next;
            }
            long below = at;
            for (int k = path.Count - 1; k >= 0; k--)
            {
                long member = path[k];
                End end = BaseEnd(below);
                double fall = StretchFall(flows[k], HalfWidthOfNode(member), units[k], WayLength(member, below), IsSea(below) || end.Level <= _seaLevel + 1);
                plane = Math.Max(floors[k], plane + fall);
                below = member;
            }
            return plane;
        }
    }

    /// <summary>
    /// Readings of the river nodes within reach, taking every every-th node along each axis.
    /// </summary>
    internal List<BodyReading> RiverCellsNear(int x, int z, int reach, int every)
    {
        lock (_sync)
        {
            var cells = new List<BodyReading>();
            int minI = VoxelMath.FloorDiv(x - reach, Spacing);
            int maxI = VoxelMath.FloorDiv(x + reach, Spacing);
            int minJ = VoxelMath.FloorDiv(z - reach, Spacing);
            int maxJ = VoxelMath.FloorDiv(z + reach, Spacing);
            for (int j = minJ; j <= maxJ; j += every)
            {
                for (int i = minI; i <= maxI; i += every)
                {
                    long node = Key(i, j);
                    if (IsRiver(node))
                        cells.Add(Reading(node));
                }
            }
            return cells;
        }
    }

    #endregion

    #region Hollows

    /// <summary>
    /// Fills dry pockets of a chunk that lie below nearby water. The lowest dry land is found
    /// first, and if no water top reaches above it, nothing happens. Otherwise each dry column
    /// under a nearby water top is flood-filled. The first such column seeds the pass caches with
    /// the chunk's raw window and decided columns.
    /// </summary>
    private void FloodHollows(int originX, int originZ, int size, int[] raw, RiverColumn[] columns)
    {
        int window = size + 4;
        int lowest = NotKnown;
        for (int z = 0; z < size; z++)
        {
            for (int x = 0; x < size; x++)
            {
                RiverColumn column = columns[x + z * size];
                // Raw surfaces carry a two-block border, so column (x, z) reads raw index (x + 2,
                // z + 2).
                if (column.Water == NoWater && column.Surface >= _seaLevel)
                    lowest = Math.Min(lowest, Math.Min(raw[x + 2 + (z + 2) * window], column.Surface));
            }
        }
        if (lowest == NotKnown)
            return;
        HollowCell kept = HollowCellOf(originX, originZ, out long cell);
        // Checks the whole chunk at once, with a reach around its centre grown from three quarters
        // of its size.
        if (!WatersOver(kept, originX + size * 0.5, originZ + size * 0.5, size * 0.75, Math.Max(lowest, _seaLevel)))
            return;
        bool begun = false;
        for (int z = 0; z < size; z++)
        {
            for (int x = 0; x < size; x++)
            {
                RiverColumn column = columns[x + z * size];
                if (column.Water != NoWater || column.Surface < _seaLevel)
                    continue;
                int worldX = originX + x;
                int worldZ = originZ + z;
                int land = Math.Min(raw[x + 2 + (z + 2) * window], column.Surface);
                if (HighestTopNear(worldX + 0.5, worldZ + 0.5) <= Math.Max(land, _seaLevel))
                    continue;
                if (!begun)
                {
                    begun = true;
                    UseHollowCell(kept, cell);
                    BeginPass();
                    for (int rz = 0; rz < window; rz++)
                    {
                        for (int rx = 0; rx < window; rx++)
                            _passRaw[Key(originX + rx - 2, originZ + rz - 2)] = raw[rx + rz * window];
                    }
                    for (int cz = 0; cz < size; cz++)
                    {
                        for (int cx = 0; cx < size; cx++)
                            _passColumns[Key(originX + cx, originZ + cz)] = columns[cx + cz * size];
                    }
                }
                if (FloodOf(worldX, worldZ, out RiverColumn flooded))
                    columns[x + z * size] = flooded;
            }
        }
    }

    /// <summary>
    /// Single-column form of FloodHollows for CarveColumn. It uses the same pass caches and skips
    /// columns already proven dry at their land.
    /// </summary>
    private RiverColumn FloodHollow(int x, int z, int surface, RiverColumn today)
    {
        if (today.Water != NoWater || today.Surface < _seaLevel)
            return today;
        int land = Math.Min(surface, today.Surface);
        HollowCell kept = HollowCellOf(x, z, out long cell);
        if (!WatersOver(kept, x + 0.5, z + 0.5, 0d, Math.Max(land, _seaLevel)))
            return today;
        long key = Key(x, z);
        if (_passFlood.TryGetValue(key, out RiverColumn flooded))
            return flooded;
        if (DryFrom(key) <= land + 1)
            return today;
        UseHollowCell(kept, cell);
        BeginPass();
        _passRaw[key] = surface;
        _passColumns[key] = today;
        if (!FloodOf(x, z, out flooded))
            return today;
        return flooded;
    }

    /// <summary>
    /// Gathers a 64-block cell with HollowMargin extra blocks around it and keeps its waters sorted
    /// by top. The ordinary gathered cell is marked invalid, because its lists have been replaced.
    /// </summary>
    private HollowCell HollowCellOf(int x, int z, out long cell)
    {
        cell = Key(VoxelMath.FloorDiv(x, GatherCell), VoxelMath.FloorDiv(z, GatherCell));
        if (_hollowCells.TryGetValue(cell, out HollowCell kept))
            return kept;
        int minX = I(cell) * GatherCell;
        int minZ = J(cell) * GatherCell;
        Gather(minX - 1 - HollowMargin, minZ - 1 - HollowMargin, minX + GatherCell + HollowMargin, minZ + GatherCell + HollowMargin);
        _gatheredCell = NoNode;
        if (_hollowCells.Count >= CellLimit)
            _hollowCells.Clear();
        _hollowCells[cell] = kept = new HollowCell(this);
        _hollowCell = cell;
        return kept;
    }

    /// <summary>
    /// Reloads the cell's lists only when another cell is loaded.
    /// </summary>
    private void UseHollowCell(HollowCell kept, long cell)
    {
        if (_hollowCell == cell)
            return;
        kept.Gathered.Restore(this);
        _hollowCell = cell;
        _gatheredCell = NoNode;
    }

    /// <summary>
    /// From here on, raw surfaces come from the pass cache, sampling on demand.
    /// </summary>
    private void BeginPass()
    {
        if (_passFacts.Count + _passColumns.Count > PassLimit)
            ForgetPass();
        _raw = PassRaw;
    }

    private void ForgetPass()
    {
        _passFacts.Clear();
        _passRaw.Clear();
        _passColumns.Clear();
        _passFlood.Clear();
        _passDryFrom.Clear();
    }

    /// <summary>
    /// Keeps the channel pieces and lake nodes within reach whose top lies above the land. Tops are
    /// sorted highest first, so each loop stops at the first top that does not.
    /// </summary>
    private bool WatersOver(HollowCell kept, double px, double pz, double half, int land)
    {
        _overChannels.Clear();
        _overLakes.Clear();
        // The half side times the square root of 2 reaches the corners of the area checked.
        double reach = half * 1.4143 + HollowWaterReach;
        for (int k = 0; k < kept.Channels.Length && kept.ChannelTops[k] > land; k++)
        {
            if (DistanceToSegment(px, pz, kept.Channels[k]) - kept.Channels[k].HalfWidth <= reach)
                _overChannels.Add(kept.Channels[k]);
        }
        for (int k = 0; k < kept.Lakes.Length && kept.LakeTops[k] > land; k++)
        {
            double dx = kept.Lakes[k].X - px;
            double dz = kept.Lakes[k].Z - pz;
            if (Math.Sqrt(dx * dx + dz * dz) <= reach + HollowLakeSlack)
                _overLakes.Add(kept.Lakes[k]);
        }
        return _overChannels.Count > 0 || _overLakes.Count > 0;
    }

    private double HollowWaterReach => 27.0431;

    /// <summary>
    /// The highest water top among the kept waters within reach of the point, or int.MinValue when
    /// there is none.
    /// </summary>
    private int HighestTopNear(double px, double pz)
    {
        double reach = HollowWaterReach;
        int highest = int.MinValue;
        foreach (Channel channel in _overChannels)
        {
            if (DistanceToSegment(px, pz, channel) - channel.HalfWidth <= reach)
                highest = Math.Max(highest, PoolTop(channel.Level, channel.Head8, channel.Fall8));
        }
        foreach (NodePoint lake in _overLakes)
        {
            double dx = lake.X - px;
            double dz = lake.Z - pz;
            if (Math.Sqrt(dx * dx + dz * dz) <= reach + HollowLakeSlack)
                highest = Math.Max(highest, PoolTop(lake.Level, lake.Head8, lake.Fall8));
        }
        return highest;
    }

    /// <summary>
    /// Raises a water top step by step, starting one above the column's land. Each round
    /// flood-fills four-way through columns lower than the top. It fails when water beside the
    /// hollow stands lower than the top, when the hollow grows past HollowReach, or when a column
    /// is known dry at this top. When the lowest bordering water equals the top above sea level,
    /// every filled column takes that top. Otherwise the top rises to the lowest bordering water or
    /// one above the lowest rim.
    /// </summary>
    private bool FloodOf(int x, int z, out RiverColumn flooded)
    {
        long start = Key(x, z);
        if (_passFlood.TryGetValue(start, out flooded))
            return true;
        int first = LandAt(x, z) + 1;
        int top = first;
        if (first >= DryFrom(start))
            return false;
        while (true)
        {
            _hollow.Clear();
            _hollowSeen.Clear();
            _hollowQueue.Clear();
            _hollowSeen.Add(start);
            _hollowQueue.Enqueue(start);
            int minX = x;
            int maxX = x;
            int minZ = z;
            int maxZ = z;
            int lowestWater = NotKnown;
            int lowestRim = NotKnown;
            long source = NoNode;
            RiverColumn sourceColumn = default;
            while (_hollowQueue.Count > 0)
            {
                long cell = _hollowQueue.Dequeue();
                _hollow.Add(cell);
                int cellX = I(cell);
                int cellZ = J(cell);
                minX = Math.Min(minX, cellX);
                maxX = Math.Max(maxX, cellX);
                minZ = Math.Min(minZ, cellZ);
                maxZ = Math.Max(maxZ, cellZ);
                if (maxX - minX > HollowReach || maxZ - minZ > HollowReach)
                    return Dry(start, first, top);
                for (int dir = 0; dir < 4; dir++)
                {
                    int nextX = cellX + DirX[dir];
                    int nextZ = cellZ + DirZ[dir];
                    long next = Key(nextX, nextZ);
                    RiverColumn column = PassColumn(nextX, nextZ);
                    if (column.Water != NoWater || column.Surface < _seaLevel)
                    {
                        int water = column.Water != NoWater ? column.Water : _seaLevel;
                        if (water < top)
                            return Dry(start, first, top);
                        // Among bordering waters at the lowest top, lake columns are preferred as
                        // the source, then the lowest coordinates.
                        if (column.Water != NoWater && (water < lowestWater || water == lowestWater && Before(next, column, source, sourceColumn)))
                        {
                            source = next;
                            sourceColumn = column;
                        }
                        lowestWater = Math.Min(lowestWater, water);
                    }
                    else
                    {
                        int land = LandAt(nextX, nextZ);
                        if (land >= top)
                        {
                            lowestRim = Math.Min(lowestRim, land);
                        }
                        else if (_hollowSeen.Add(next))
                        {
                            if (DryFrom(next) <= top)
                                return Dry(start, first, top);
                            _hollowQueue.Enqueue(next);
                        }
                    }
                }
            }
            if (lowestWater == top && top > _seaLevel && source != NoNode)
            {
                foreach (long member in _hollow)
                    _passFlood[member] = FloodedColumn(member, top, sourceColumn);
                flooded = _passFlood[start];
                return true;
            }
            if (lowestWater == top)
                return Dry(start, first, top);
            int raise = Math.Min(lowestWater, lowestRim == NotKnown ? NotKnown : lowestRim + 1);
            if (raise == NotKnown || raise >= DryFrom(start))
                return Dry(start, first, raise);
            // With land 64, rim 66 and river water at 66 beside it (sea below that), 65 is tried
            // first, then 66, and the hollow fills at 66.
            top = raise;
        }
    }

    /// <summary>
    /// Records top as the failing top for every column seen, and first for the start, keeping the
    /// lower of the old and new values. It always returns false.
    /// </summary>
    private bool Dry(long start, int first, int top)
    {
        foreach (long seen in _hollowSeen)
        {
            if (top < DryFrom(seen))
                _passDryFrom[seen] = top;
        }
        if (first < DryFrom(start))
            _passDryFrom[start] = first;
        return false;
    }

    /// <summary>
    /// The lowest top known to fail at a column, or NotKnown when there is none.
    /// </summary>
    private int DryFrom(long column)
    {
        if (!_passDryFrom.TryGetValue(column, out int from))
            return NotKnown;
        return from;
    }

    private static bool Before(long node, RiverColumn column, long other, RiverColumn otherColumn)
    {
        if (other == NoNode)
            return true;
        bool lake = column.Feature == WaterFeature.Lake;
        bool otherLake = otherColumn.Feature == WaterFeature.Lake;
        if (lake != otherLake)
            return lake;
        if (I(node) == I(other))
            return J(node) < J(other);
        return I(node) < I(other);
    }

    /// <summary>
    /// A filled column keeps its land as the bed and copies the fill from the source. Lake sources
    /// give lake water; all other sources give river water.
    /// </summary>
    private RiverColumn FloodedColumn(long member, int top, RiverColumn source)
    {
        RiverColumn column = PassColumn(I(member), J(member));
        return new RiverColumn
        {
            Surface = LandAt(I(member), J(member)),
            Water = top,
            TopUnits = source.TopUnits,
            FullTo = source.TopUnits == 8 ? top : top - 1,
            Feature = source.Feature == WaterFeature.Lake ? WaterFeature.Lake : WaterFeature.River,
            HalfWidth = column.HalfWidth
        };
    }

    /// <summary>
    /// Land is the lower of the raw ground and the decided surface.
    /// </summary>
    private int LandAt(int x, int z)
    {
        return Math.Min(PassRaw(x, z), PassColumn(x, z).Surface);
    }

    /// <summary>
    /// Decides columns outside the chunk on demand, from pass facts of the column and its
    /// neighbours, and keeps them.
    /// </summary>
    private RiverColumn PassColumn(int x, int z)
    {
        long key = Key(x, z);
        if (_passColumns.TryGetValue(key, out RiverColumn column))
            return column;
        column = Decide(PassFacts(x, z), PassRaw(x, z), PassFacts(x + 1, z), PassFacts(x - 1, z), PassFacts(x, z + 1), PassFacts(x, z - 1));
        _passColumns[key] = column;
        return column;
    }

    private Facts PassFacts(int x, int z)
    {
        long key = Key(x, z);
        if (!_passFacts.TryGetValue(key, out Facts facts))
            _passFacts[key] = facts = FactsOf(x + 0.5, z + 0.5, PassRaw(x, z));
        return facts;
    }

    private int PassRaw(int x, int z)
    {
        long key = Key(x, z);
        if (!_passRaw.TryGetValue(key, out int raw))
            _passRaw[key] = raw = _ground(_height(x, z));
        return raw;
    }

    #endregion

    #region Levels, widths and heads

    /// <summary>
    /// The water level of a node's course. It walks downstream until it finds a known level, the
    /// sea, a lake or a dead end. On the way back it sets each node to the larger of the level
    /// below and two under its ground (or under a pit's spill), never below sea level. Levels
    /// therefore never fall going upstream: a node at ground 80 above a river at 70 gets 78.
    /// </summary>
    private int Level(long node)
    {
        List<long> path = RentList();
        long at = node;
        int level;
        while (true)
        {
            Tile tile = Locate(at, out int index);
            if (tile.Level[index] != NoShort)
            {
                level = tile.Level[index];
                break;
            }
            if (IsSea(at))
            {
                level = _seaLevel;
                break;
            }
            int lake = LakeLevelOf(at);
            if (lake != NoLevel)
            {
                level = lake;
                break;
            }
            long next = Out(at);
            if (next == NoNode || path.Count > RingGuard)
            {
                // A dead end or an overlong walk takes sea level or two under the ground,
                // whichever is higher.
                level = Math.Max(_seaLevel, tile.Ground[index] - 2);
                break;
            }
            path.Add(at);
            at = next;
        }
        Locate(at, out int endIndex).Level[endIndex] = (short)level;
        for (int k = path.Count - 1; k >= 0; k--)
        {
            Tile tile = Locate(path[k], out int index);
            int ground = tile.Ground[index];
            if (tile.DownAt(index) == PitDir)
                ground = Math.Max(ground, PitAt(path[k]).Spill);
            level = Math.Max(level, Math.Max(_seaLevel, ground - 2));
            tile.Level[index] = (short)level;
        }
        ReturnList(path);
        return level;
    }

    /// <summary>
    /// The lake holding a node's water when its level stands above two under its ground. It is
    /// found by walking downstream along nodes of the same level, and is NoNode when the level
    /// changes first.
    /// </summary>
    private long BackwaterLake(long node)
    {
        int level = Level(node);
        if (level <= Math.Max(_seaLevel, GroundOf(node) - 2))
            return NoNode;
        long at = node;
        for (int k = 0; k < TileCount && at != NoNode; at = Out(at), k++)
        {
            if (LakeLevelOf(at) == level)
                return at;
            if (IsSea(at) || Level(at) != level)
                return NoNode;
        }
        return NoNode;
    }

    /// <summary>
    /// River nodes are land nodes outside lakes with river catchment and a course to the sea.
    /// </summary>
    private bool IsRiver(long node)
    {
        return !IsSea(node) && LakeLevelOf(node) == NoLevel && Catchment(node) >= RiverCatchment && ReachesSea(node);
    }

    /// <summary>
    /// Whether the course reaches the sea, cached in two bits for every node walked.
    /// </summary>
    private bool ReachesSea(long node)
    {
        List<long> path = RentList();
        long at = node;
        sbyte reach;
        while (true)
        {
            Tile tile = Locate(at, out int index);
            if (tile.ReachAt(index) != 0)
            {
                reach = tile.ReachAt(index);
                break;
            }
            if (IsSea(at))
            {
                reach = 1;
                break;
            }
            path.Add(at);
            long next = path.Count > RingGuard ? NoNode : Out(at);
            if (next == NoNode)
            {
                reach = -1;
                break;
            }
            at = next;
        }
        foreach (long member in path)
            Locate(member, out int index).SetReach(index, reach);
        ReturnList(path);
        return reach > 0;
    }

    /// <summary>
    /// Half width 1 for small rivers, growing by 0.6 for every doubling of catchment from 80. 80
    /// gives 1.6, 160 gives 2.2 and 640 gives 3.4, with a cap of 8.
    /// </summary>
    public static double HalfWidthOf(int catchment)
    {
        double halfWidth = 1d;
        for (long step = 80L; step <= catchment && halfWidth < MaxHalfWidth; halfWidth += 0.6, step *= 2L)
        {
        }
        return Math.Min(halfWidth, MaxHalfWidth);
    }

    /// <summary>
    /// The wider of the catchment width and the flow width.
    /// </summary>
    private double HalfWidthOfNode(long node)
    {
        return Math.Max(HalfWidthOf(Catchment(node)), FlowHalfWidth(FlowOf(node)));
    }

    private double FlowHalfWidth(long flow)
    {
        if (flow < WideFlow)
            return 0d;
        if (_flowWidths.TryGetValue(flow, out double halfWidth))
            return halfWidth;
        if (_flowWidths.Count > KnownLimit)
            _flowWidths.Clear();
        return _flowWidths[flow] = FlowHalfWidthOf(flow);
    }

    /// <summary>
    /// Widens by quarter blocks from 1 until a full-depth channel falls no more than MostFall per
    /// block, stopping at 12.
    /// </summary>
    private static double FlowHalfWidthOf(long flow)
    {
        double volume = flow / 1e6;
        double halfWidth = 1d;
        while (halfWidth < MaxFlowHalfWidth && ChannelFall(volume, halfWidth, 8) > MostFall)
            halfWidth += 0.25;
        return halfWidth;
    }

    private static double ChannelFall(double flow, double halfWidth, int units)
    {
        double depth = ChannelShape(halfWidth, units, out int columns);
        return ColumnWater.FallABlock(flow, columns, depth);
    }

    /// <summary>
    /// Sums depth to the power 5/3 over the columns across the channel, each depth being one less
    /// than ChannelDepth plus the top fill, clamped to 0.1 to 1.5. It then finds, by 40 halvings,
    /// the single depth whose power equals the mean. columns gets the count across.
    /// </summary>
    private static double ChannelShape(double halfWidth, int units, out int columns)
    {
        int reach = (int)Math.Floor(halfWidth);
        columns = 0;
        double sum = 0d;
        for (int k = -reach; k <= reach; k++)
        {
            double across = Math.Min(1d, Math.Abs(k) / halfWidth);
            int depth = ChannelDepth(halfWidth, across);
            sum += FiveThirds(Math.Min(1.5, Math.Max(0.1, depth - 1 + units / 8d)));
            columns++;
        }
        double mean = sum / columns;
        double low = 0.1;
        double high = 1.5;
        for (int k = 0; k < 40; k++)
        {
            double middle = 0.5 * (low + high);
            if (FiveThirds(middle) < mean)
                low = middle;
            else
                high = middle;
        }
        return 0.5 * (low + high);
    }

    private static double FiveThirds(double depth)
    {
        double root = ColumnWater.CubeRoot(depth);
        return depth * root * root;
    }

    /// <summary>
    /// 1000 per unit, so any catchment of 120 units or more gives 120000.
    /// </summary>
    public static long SpringFlowOf(int catchment)
    {
        return SpringFlowPerNode * Math.Min(catchment, 120);
    }

    private long FlowOf(long node)
    {
        Resolve(node);
        return Locate(node, out int index).FlowAt(index);
    }

    /// <summary>
    /// Head in eighths for a flow over a crest: about 4 times the flow per width to the power 2/3,
    /// and at least 1. Flow 40000 over half width 1 gives 0.4 / 1.2 per width, and 4 * 0.333^(2/3)
    /// rounds to 2.
    /// </summary>
    private static int Head8Of(long flow, double halfWidth)
    {
        if (flow <= 0L)
            return 0;
        double perWidth = flow * 1e-05 / Math.Max(1d, 2d * halfWidth - CrestNarrower);
        return Math.Max(1, (int)Math.Round(4d * DeterministicMath.Cbrt(perWidth * perWidth)));
    }

    private int RiverHead8(long node)
    {
        return Head8Of(FlowOf(node), HalfWidthOfNode(node));
    }

    /// <summary>
    /// Memoised in the pit; dry nodes give 0.
    /// </summary>
    private int LakeHead8(long lakeNode)
    {
        long pitNode = LakePitOf(lakeNode);
        if (pitNode == NoNode)
            return 0;
        Pit pit = PitAt(pitNode);
        if (pit.Head8 == NotKnown)
            pit.Head8 = PitHead8(pit);
        return pit.Head8;
    }

    /// <summary>
    /// A lake without outflow has no head. A lake that empties into another lake or a river
    /// standing at or above its own level takes that water's head. Otherwise the head is worked out
    /// from its flow over the outlet's width.
    /// </summary>
    private int PitHead8(Pit pit)
    {
        long node = pit.Node;
        if (pit.Outlet == NoNode || FlowOf(node) <= 0L)
            return 0;
        long outlet = pit.Outlet;
        if (_headDepth < 8 && !IsSea(outlet))
        {
            int lake = LakeLevelOf(outlet);
            bool joins = lake != NoLevel
                ? LakePitOf(outlet) != node && lake >= pit.Lake
                : IsRiver(outlet) && Level(outlet) >= pit.Lake;
            if (joins)
            {
                _headDepth++;
                int head8 = lake != NoLevel ? LakeHead8(outlet) : NodeHead8(outlet);
                _headDepth--;
                return head8;
            }
        }
        return Head8Of(FlowOf(node), HalfWidthOfNode(outlet));
    }

    private long LakeFlowOf(long lakeNode)
    {
        long pit = LakePitOf(lakeNode);
        if (pit != NoNode)
            return FlowOf(pit);
        return 0L;
    }

    /// <summary>
    /// Backed river water takes the head of the lake holding it.
    /// </summary>
    private int NodeHead8(long node)
    {
        long lake = BackwaterLake(node);
        if (lake == NoNode)
            return RiverHead8(node);
        return LakeHead8(lake);
    }

    #endregion

    #region Loops

    /// <summary>
    /// Finds where a pit's way can join an existing river instead of being drawn beside it. Going
    /// from the second-last way node back toward the floor, it looks for the first node, or a side
    /// neighbour reached by an open step, from which a short unbranched river stretch runs into
    /// this pit. The index is memoised, with 0 meaning none, and the stretch is kept as LoopChain.
    /// </summary>
    private int LoopAt(Pit pit)
    {
        if (pit.LoopAt >= 0)
            return pit.LoopAt;
        int loopAt = 0;
        List<long> chain = null;
        if (LakeLevelOf(pit.Node) == NoLevel && Drawn(pit))
        {
            List<long> way = WayOf(pit);
            for (int k = way.Count - 2; k >= 1 && loopAt == 0; k--)
            {
                chain = StretchInto(way[k], pit.Node);
                if (chain == null)
                {
                    for (int dir = 0; dir < 8; dir++)
                    {
                        long side = Step(way[k], (sbyte)dir);
                        if (way.Contains(side) || !OpenToAWay(side, way[k]))
                            continue;
                        List<long> found = StretchInto(side, pit.Node);
                        // Among side stretches, one not passing through the way node is taken,
                        // longest first, then lowest start.
                        if (found != null && !found.Contains(way[k])
                            && (chain == null || found.Count > chain.Count || found.Count == chain.Count && Less(found[0], chain[0])))
                            chain = found;
                    }
                }
                if (chain != null)
                    loopAt = k;
            }
        }
        pit.LoopAt = loopAt;
        pit.LoopChain = loopAt != 0 ? chain : null;
        return loopAt;
    }

    /// <summary>
    /// Follows the course from a river node one neighbour at a time, for at most LoopReach steps,
    /// and returns the nodes up to the pit. Leaving the river, entering a lake or the sea, jumping
    /// to an outlet, or meeting a node with another river flowing in ends the search with null.
    /// </summary>
    private List<long> StretchInto(long from, long pit)
    {
        if (from == pit || !IsRiver(from) || LakeLevelOf(from) != NoLevel)
            return null;
        var chain = new List<long> { from };
        List<long> upstream = RentList();
        try
        {
            long at = from;
            for (int k = 0; k < LoopReach; k++)
            {
                long next = Out(at);
                if (next == NoNode || !Beside(at, next) || LakeLevelOf(next) != NoLevel || IsSea(next))
                    return null;
                Upstream(next, upstream);
                foreach (long up in upstream)
                {
                    if (up != at && IsRiver(up))
                        return null;
                }
                chain.Add(next);
                if (next == pit)
                    return chain;
                at = next;
            }
            return null;
        }
        finally
        {
            ReturnList(upstream);
        }
    }

    /// <summary>
    /// The first pit reached by single steps within LoopReach, or NoNode.
    /// </summary>
    private long DipBelow(long node)
    {
        long at = node;
        for (int k = 0; k <= LoopReach; k++)
        {
            if (Down(at) == PitDir)
                return at;
            long next = Out(at);
            if (next == NoNode || !Beside(at, next))
                return NoNode;
            at = next;
        }
        return NoNode;
    }

    /// <summary>
    /// Index of the node within the loop stretch of the pit below it, or -1.
    /// </summary>
    private int LoopPlace(long node, out Pit pit)
    {
        pit = null;
        long dip = DipBelow(node);
        if (dip == NoNode)
            return -1;
        pit = PitAt(dip);
        if (LoopAt(pit) == 0)
            return -1;
        return pit.LoopChain.IndexOf(node);
    }

    private static long LoopFrom(Pit pit)
    {
        return pit.LoopChain[0];
    }

    #endregion

    #region Pinches

    /// <summary>
    /// Distance from the point to the nearest piece edge, ignoring within pieces whose top the
    /// ground there rises above.
    /// </summary>
    private double Beyond(double px, double pz)
    {
        double nearest = double.PositiveInfinity;
        int surface = int.MinValue;
        foreach (Channel channel in _nearChannels)
        {
            double distance = DistanceToSegment(px, pz, channel) - channel.HalfWidth;
            if (channel.Within && distance <= 0d)
            {
                if (surface == int.MinValue)
                    surface = _ground(_height(Math.Floor(px), Math.Floor(pz)));
                if (Uncut(channel, surface))
                    continue;
            }
            nearest = Math.Min(nearest, distance);
        }
        return nearest;
    }

    /// <summary>
    /// A within piece is uncut where the ground is higher than its water top plus its centre depth.
    /// </summary>
    private bool Uncut(Channel channel, int surface)
    {
        return channel.Within && surface > PoolTop(channel.Level, channel.Head8, channel.Fall8) + ChannelDepth(channel.HalfWidth, 0d);
    }

    /// <summary>
    /// Looks at each diagonal quadrant around the point where both side blocks lie inside channels.
    /// It returns the point's own distance as slack when the diagonal block lies outside too, or
    /// when the blocks two steps out show a narrow gap, with Nearer breaking ties between facing
    /// blocks. Otherwise it returns 0. WaterFactsOf uses the slack to close narrow dry gaps pinched
    /// between channels.
    /// </summary>
    private double PinchSlack(double px, double pz, double own)
    {
        for (int dz = -1; dz <= 1; dz += 2)
        {
            for (int dx = -1; dx <= 1; dx += 2)
            {
                if (Beyond(px + dx, pz) > 0d || Beyond(px, pz + dz) > 0d)
                    continue;
                if (Beyond(px + dx, pz + dz) > 0d)
                    return own;
                if (Beyond(px + 2 * dx, pz) > 0d || Beyond(px + 2 * dx, pz + dz) > 0d)
                {
                    double far = Beyond(px + 2 * dx, pz + dz);
                    if (!(far > 0d && Beyond(px + 2 * dx, pz) <= 0d) || Nearer(own, px, pz, far, px + 2 * dx, pz + dz))
                        return own;
                }
                if (Beyond(px, pz + 2 * dz) > 0d || Beyond(px + dx, pz + 2 * dz) > 0d)
                {
                    double far = Beyond(px + dx, pz + 2 * dz);
                    if (!(far > 0d && Beyond(px, pz + 2 * dz) <= 0d) || Nearer(own, px, pz, far, px + dx, pz + 2 * dz))
                        return own;
                }
            }
        }
        return 0d;
    }

    /// <summary>
    /// Orders by distance, then z, then x, so of two equal blocks only one wins.
    /// </summary>
    private static bool Nearer(double a, double ax, double az, double b, double bx, double bz)
    {
        return a < b || a == b && (az < bz || az == bz && ax < bx);
    }

    /// <summary>
    /// Distance from the point to the segment, with the projection clamped to the segment's ends.
    /// </summary>
    private static double DistanceToSegment(double px, double pz, Channel channel)
    {
        double dx = channel.BX - channel.AX;
        double dz = channel.BZ - channel.AZ;
        double offX = px - channel.AX;
        double offZ = pz - channel.AZ;
        double length2 = dx * dx + dz * dz;
        double t = length2 > 0d ? Math.Clamp((offX * dx + offZ * dz) / length2, 0d, 1d) : 0d;
        double restX = offX - t * dx;
        double restZ = offZ - t * dz;
        return Math.Sqrt(restX * restX + restZ * restZ);
    }

    #endregion

    #region Springs

    /// <summary>
    /// True only for the block holding the node's centre, so each head is reported once.
    /// </summary>
    public bool IsRiverHead(int x, int z)
    {
        lock (_sync)
        {
            long node = Key(VoxelMath.FloorDiv(x, Spacing), VoxelMath.FloorDiv(z, Spacing));
            if ((int)Math.Floor(NodeX(node)) != x || (int)Math.Floor(NodeZ(node)) != z)
                return false;
            return IsHead(node);
        }
    }

    public long SpringFlowAt(int x, int z)
    {
        lock (_sync)
        {
            long head = SpringHeadAt(x, z);
            return head == NoNode ? 0L : SpringFlowOf(Catchment(head));
        }
    }

    /// <summary>
    /// Scans nodes one beyond the area on each side, since a spring block can sit outside its
    /// node's square. Each spring block inside the area is listed once, with its flow.
    /// </summary>
    public void SpringsIn(int minX, int minZ, int size, List<(int, int, long)> into)
    {
        into.Clear();
        lock (_sync)
        {
            int minI = VoxelMath.FloorDiv(minX, Spacing) - 1;
            int maxI = VoxelMath.FloorDiv(minX + size - 1, Spacing) + 1;
            int minJ = VoxelMath.FloorDiv(minZ, Spacing) - 1;
            int maxJ = VoxelMath.FloorDiv(minZ + size - 1, Spacing) + 1;
            for (int j = minJ; j <= maxJ; j++)
            {
                for (int i = minI; i <= maxI; i++)
                {
                    long node = Key(i, j);
                    long spring = SpringColumnOf(node);
                    if (spring == NoNode)
                        continue;
                    int springX = I(spring);
                    int springZ = J(spring);
                    if (springX < minX || springX >= minX + size || springZ < minZ || springZ >= minZ + size)
                        continue;
                    bool seen = false;
                    foreach ((int, int, long) known in into)
                        seen |= known.Item1 == springX && known.Item2 == springZ;
                    if (!seen)
                        into.Add((springX, springZ, SpringFlowOf(Catchment(node))));
                }
            }
        }
    }

    private long SpringHeadAt(int x, int z)
    {
        int nodeI = VoxelMath.FloorDiv(x, Spacing);
        int nodeJ = VoxelMath.FloorDiv(z, Spacing);
        for (int dj = -1; dj <= 1; dj++)
        {
            for (int di = -1; di <= 1; di++)
            {
                long node = Key(nodeI + di, nodeJ + dj);
                if (SpringColumnOf(node) == Key(x, z))
                    return node;
            }
        }
        return NoNode;
    }

    /// <summary>
    /// The block a head's spring starts from: the node centre inside a lake, otherwise the smoothed
    /// river point.
    /// </summary>
    private long SpringColumnOf(long node)
    {
        if (_springColumns.TryGetValue(node, out long column))
            return column;
        column = NoNode;
        if (IsHead(node))
        {
            if (LakeLevelOf(node) != NoLevel)
            {
                column = Key((int)Math.Floor(NodeX(node)), (int)Math.Floor(NodeZ(node)));
            }
            else
            {
                RiverPoint(node, out double x, out double z);
                column = Key((int)Math.Floor(x), (int)Math.Floor(z));
            }
        }
        if (_springColumns.Count > KnownLimit)
            _springColumns.Clear();
        _springColumns[node] = column;
        return column;
    }

    #endregion

    #region Planes

    /// <summary>
    /// BaseEnd with its fall taken from the plane.
    /// </summary>
    private End CourseEnd(long node)
    {
        End end = BaseEnd(node);
        double plane = IsRiver(node) ? PlaneOf(node) : LakeLevelOf(node) != NoLevel ? LakePlane(node) : double.NaN;
        if (!double.IsNaN(plane))
            end.Fall8 = Fall8Over(plane, end.Level, end.Head8);
        return end;
    }

    /// <summary>
    /// Height of the plane above the still water plane, in eighths and rounded. Plane 69.9 against
    /// level 70 with head8 5 (69.625) gives 2.
    /// </summary>
    private int Fall8Over(double plane, int level, int head8)
    {
        return Math.Max(0, (int)Math.Floor(8d * (plane - Plane8(level, head8) / 8d) + 0.5));
    }

    /// <summary>
    /// Memoised in the pit when the node lies in a lake.
    /// </summary>
    private double LakePlane(long lakeNode)
    {
        long pitNode = LakePitOf(lakeNode);
        if (pitNode != NoNode)
        {
            Pit pit = PitAt(pitNode);
            if (double.IsNaN(pit.Plane))
                pit.Plane = LakePlaneOf(lakeNode);
            return pit.Plane;
        }
        return LakePlaneOf(lakeNode);
    }

    /// <summary>
    /// A lake's plane is its own still plane, raised to the plane of the water its outlet runs into
    /// when that is higher.
    /// </summary>
    private double LakePlaneOf(long lakeNode)
    {
        int level = LakeLevelOf(lakeNode);
        double own = Plane8(level, LakeHead8(lakeNode)) / 8d;
        long pit = LakePitOf(lakeNode);
        if (pit == NoNode || _lakePlaneDepth >= 16)
            return own;
        long outlet = PitAt(pit).Outlet;
        if (outlet == NoNode || IsSea(outlet) || FlowOf(pit) <= 0L)
            return own;
        _lakePlaneDepth++;
        double below;
        if (LakeLevelOf(outlet) != NoLevel)
            below = LakePitOf(outlet) == pit ? own : LakePlane(outlet);
        else
            below = IsRiver(outlet) ? PlaneOf(outlet) : own;
        _lakePlaneDepth--;
        return Math.Max(own, below);
    }

    /// <summary>
    /// Level, head, flow, backed flag and floor at a node. A node draining straight into the sea
    /// takes sea level, and the floor is the lower of its own level and the next node's.
    /// </summary>
    private End BaseEnd(long node)
    {
        int lake = LakeLevelOf(node);
        if (lake != NoLevel)
            return new End { Level = lake, Head8 = LakeHead8(node), Flow = LakeFlowOf(node), Floor = lake };
        if (IsSea(node))
            return new End { Level = _seaLevel, Floor = _seaLevel };
        int level = Level(node);
        long next = Out(node);
        if (next != NoNode && IsSea(next))
            level = _seaLevel;
        int below = next == NoNode ? level : IsSea(next) ? _seaLevel : LakeLevelOf(next) != NoLevel ? LakeLevelOf(next) : Level(next);
        return new End
        {
            Level = level,
            Head8 = NodeHead8(node),
            Flow = FlowOf(node),
            Backed = level > Math.Max(_seaLevel, GroundOf(node) - 2),
            Floor = Math.Min(level, below)
        };
    }

    /// <summary>
    /// Water plane of a river node. It walks downstream until it reaches a cached plane, a
    /// non-river node, an end, backed water or sea height. On the way back it adds each step's fall
    /// to the plane below, never dropping under the step's own still plane, and caches every
    /// result.
    /// </summary>
    private double PlaneOf(long node)
    {
        var path = new List<long>();
        var floors = new List<double>();
        var units = new List<int>();
        long at = node;
        double plane;
        while (true)
        {
            Tile tile = Locate(at, out int index);
            if (tile.Planes != null && tile.Planes.TryGetValue(index, out double kept))
            {
                plane = kept;
                break;
            }
            double floor;
            if (!IsRiver(at))
            {
                floor = LakeLevelOf(at) != NoLevel ? LakePlane(at) : Plane8(BaseEnd(at).Level, 0) / 8d;
                KeepPlane(at, floor);
                plane = floor;
                break;
            }
            End end = BaseEnd(at);
            floor = Plane8(end.Level, end.Head8) / 8d;
            long next = Out(at);
            if (next == NoNode || end.Backed || end.Level <= _seaLevel + 1)
            {
                if (end.Backed)
                {
                    long lake = BackwaterLake(at);
                    if (lake != NoNode)
                        floor = Math.Max(floor, LakePlane(lake));
                }
                KeepPlane(at, floor);
                plane = floor;
                break;
            }
            // Only the top fill is used here.
            PoolTop(end.Level, end.Head8, 0, out int top);
            path.Add(at);
            floors.Add(floor);
            units.Add(top);
            at = next;
        }
        long below = at;
        for (int k = path.Count - 1; k >= 0; k--)
        {
            long member = path[k];
            double halfWidth = HalfWidthOfNode(member);
            End end = BaseEnd(below);
            double length = WayLength(member, below);
            double fall = StretchFall(FlowOf(member), halfWidth, units[k], length, IsSea(below) || end.Level <= _seaLevel + 1);
            plane = Math.Max(floors[k], plane + fall);
            KeepPlane(member, plane);
            below = member;
        }
        return plane;
    }

    private void KeepPlane(long node, double plane)
    {
        Tile tile = Locate(node, out int index);
        (tile.Planes ??= new Dictionary<int, double>())[index] = plane;
    }

    /// <summary>
    /// Node distance for a single step (a diagonal is the square root of 2 times 8), the length
    /// along the way for a pit, and the straight distance otherwise.
    /// </summary>
    private double WayLength(long from, long to)
    {
        if (Beside(from, to))
            return (I(from) != I(to) && J(from) != J(to) ? 1.41421356 : 1d) * Spacing;
        if (Down(from) == PitDir)
        {
            List<long> way = WayOf(PitAt(from));
            if (way != null)
            {
                double length = 0d;
                for (int k = 1; k < way.Count; k++)
                    length += (I(way[k]) != I(way[k - 1]) && J(way[k]) != J(way[k - 1]) ? 1.41421356 : 1d) * Spacing;
                return length;
            }
        }
        double dx = NodeX(to) - NodeX(from);
        double dz = NodeZ(to) - NodeZ(from);
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Fall over the length, from the channel's flow and shape; a step into the sea adds the mouth
    /// rise.
    /// </summary>
    private static double StretchFall(long flow, double halfWidth, int units, double length, bool intoTheSea)
    {
        double volume = flow / 1e6;
        double depth = ChannelShape(halfWidth, units, out int columns);
        double fall = ColumnWater.FallABlock(volume, columns, depth) * length;
        if (!intoTheSea)
            return fall;
        return fall + ColumnWater.MouthRise(volume, columns, depth);
    }

    /// <summary>
    /// Same as Plane8(Facts), for a level and head given on their own.
    /// </summary>
    private int Plane8(int level, int head8)
    {
        if (level > _seaLevel + 1)
            return 8 * (level - Math.Max(1, (head8 + 7) / 8)) + head8;
        return 8 * (_seaLevel + 1);
    }

    #endregion

    #region Water of a tile

    /// <summary>
    /// Builds a tile's node points, water points and curve pieces once. Lake nodes give lake
    /// points. River nodes give points and a curve to the next node when that node is a neighbour.
    /// Other nodes give only a dry or rim node. Ways out of pits are added by AddWaysThrough.
    /// </summary>
    private TileWater WaterOf(int ti, int tj)
    {
        Tile tile = TileAt(ti, tj);
        if (tile.Water != null)
            return tile.Water;
        var water = new TileWater();
        for (int dj = 0; dj < TileNodes; dj++)
        {
            for (int di = 0; di < TileNodes; di++)
            {
                long node = Key(ti * TileNodes + di, tj * TileNodes + dj);
                double x = NodeX(node);
                double z = NodeZ(node);
                int lake = LakeLevelOf(node);
                if (lake != NoLevel)
                {
                    int head8 = LakeHead8(node);
                    long lakeFlow = LakeFlowOf(node);
                    water.Nodes.Add(new NodePoint { X = x, Z = z, Lake = true, Level = lake, Head8 = head8, Flow = lakeFlow, Fall8 = Fall8Over(LakePlane(node), lake, head8) });
                    water.Points.Add(PointOf(node, lake, true, head8, lakeFlow, false));
                    continue;
                }
                // Nodes inside a loop stretch past its start are not drawn as river, because the
                // pit's way replaces them.
                int loop = IsRiver(node) ? LoopPlace(node, out _) : -1;
                if (!IsRiver(node) || loop > 0)
                {
                    water.Nodes.Add(new NodePoint { X = x, Z = z, Lake = false, Sea = IsSea(node), Rim = IsRim(node), Level = int.MinValue });
                    continue;
                }
                long next = Out(node);
                int level = Level(node);
                water.Nodes.Add(new NodePoint { X = x, Z = z, Lake = false, Rim = IsRim(node), Level = int.MinValue });
                if (next != NoNode)
                {
                    if (IsSea(next))
                    {
                        level = _seaLevel;
                        // A river entering the sea leaves a point at sea level on the sea node.
                        water.Points.Add(PointOf(next, _seaLevel, false, 0, FlowOf(node), false));
                    }
                    // The first node of a loop stretch draws no curve of its own; AddWaysThrough
                    // joins it to the way instead.
                    if (Beside(node, next) && loop != 0)
                        AddChannel(water.Channels, MainUpstream(node), node, next, AfterOf(next), HalfWidthOfNode(node), CourseEnd(node), CourseEnd(next), false, false);
                }
                water.Points.Add(PointOf(node, level, false, NodeHead8(node), FlowOf(node), level > Math.Max(_seaLevel, GroundOf(node) - 2)));
            }
        }
        AddWaysThrough(water.Channels, ti, tj);
        tile.Water = water;
        return water;
    }

    /// <summary>
    /// Adds the curve pieces of pit ways that cross this tile. For each drawn pit within LinkTiles
    /// tiles whose box may cross, it draws the pieces starting in this tile. For lakes, piece ends
    /// come from the lake up to the crest; otherwise they come from levels raised by the ground,
    /// working upstream from the outlet. A lake way whose shore node lies in another lake is
    /// drowned and drawn as within.
    /// </summary>
    private void AddWaysThrough(List<Channel> channels, int ti, int tj)
    {
        for (int pj = tj - LinkTiles; pj <= tj + LinkTiles; pj++)
        {
            for (int pi = ti - LinkTiles; pi <= ti + LinkTiles; pi++)
            {
                foreach (long node in PitsIn(pi, pj))
                {
                    Pit pit = PitAt(node);
                    if (!MayCross(pit, ti, tj) || !Drawn(pit))
                        continue;
                    List<long> way = WayOf(pit);
                    int loopAt = LakeLevelOf(node) != NoLevel ? 0 : LoopAt(pit);
                    bool joined = loopAt > 0 && LoopFrom(pit) != way[loopAt];
                    if (!Crosses(way, loopAt, ti, tj) && !(joined && InTile(LoopFrom(pit), ti, tj, out _)))
                        continue;
                    int lake = LakeLevelOf(node);
                    bool inLake = lake != NoLevel;
                    int shore = 0;
                    if (inLake)
                    {
                        // The shore advances while the next way node lies under the lake's water
                        // top, stopping no later than two before the end.
                        while (shore + 2 < way.Count && GroundOf(way[shore + 1]) < LakeColumnUnder(lake))
                            shore++;
                    }
                    bool drowned = inLake && LakePitOf(way[shore]) != node;
                    double halfWidth = HalfWidthOfNode(inLake ? pit.Outlet : node);
                    End fromEnd = CourseEnd(node);
                    End toEnd = CourseEnd(pit.Outlet);
                    // A drowned way whose outlet lies lower than the lake would spill the lake, so
                    // it is left out.
                    if (drowned && toEnd.Level < lake)
                        continue;
                    End[] lakeWater = null;
                    if (inLake)
                    {
                        lakeWater = new End[way.Count - 1];
                        End held = fromEnd;
                        for (int k = 0; k < way.Count - 1; k++)
                        {
                            if (LakeLevelOf(way[k]) == lake)
                                held = CourseEnd(way[k]);
                            held.Flow = FlowOf(node);
                            lakeWater[k] = held;
                        }
                        fromEnd = lakeWater[0];
                    }
                    int crest = shore;
                    if (inLake)
                    {
                        for (int k = shore + 1; k < way.Count - 1; k++)
                        {
                            if (GroundOf(way[k]) >= GroundOf(way[crest]))
                                crest = k;
                        }
                        // The crest is taken at least at the pit's crest index when the way holds
                        // it, and never later than the second-last node.
                        crest = Math.Max(crest, Math.Min(way.IndexOf(pit.Crest), way.Count - 2));
                    }
                    var levels = new int[way.Count];
                    levels[way.Count - 1] = toEnd.Level;
                    // Levels never fall going upstream; each is at least two under the ground and
                    // not under sea level.
                    for (int k = way.Count - 2; k >= 0; k--)
                        levels[k] = Math.Max(levels[k + 1], Math.Max(_seaLevel, GroundOf(way[k]) - 2));

                    End EndAt(int at)
                    {
                        if (at == way.Count - 1)
                            return toEnd;
                        if (inLake && (at <= crest || drowned))
                            return lakeWater[at];
                        if (at == 0)
                            return fromEnd;
                        if (at == loopAt && !joined)
                        {
                            End own = CourseEnd(way[at]);
                            if (own.Level >= levels[at + 1])
                                return own;
                        }
                        return new End
                        {
                            Level = levels[at],
                            Head8 = Head8Of(fromEnd.Flow, halfWidth),
                            Flow = fromEnd.Flow,
                            Floor = Math.Min(levels[at], levels[at + 1])
                        };
                    }

                    if (joined && InTile(LoopFrom(pit), ti, tj, out _))
                        AddChannel(channels, MainUpstream(LoopFrom(pit)), LoopFrom(pit), way[loopAt], way[loopAt + 1], halfWidth, CourseEnd(LoopFrom(pit)), EndAt(loopAt), false, false);
                    for (int k = loopAt; k < way.Count - 1; k++)
                    {
                        if (!InTile(way[k], ti, tj, out _))
                            continue;
                        // The control point before the curve: the previous way node, the loop's
                        // own start when joined, or the main upstream neighbour.
                        long before = k > loopAt ? way[k - 1] : joined ? LoopFrom(pit) : loopAt > 0 ? MainUpstream(way[k]) : way[k];
                        long after = k + 2 < way.Count ? way[k + 2] : AfterOf(way[k + 1]);
                        bool within = drowned || inLake && k < shore;
                        AddChannel(channels, before, way[k], way[k + 1], after, halfWidth, EndAt(k), EndAt(k + 1), inLake && !drowned && k == shore, within);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A node beside a lake whose ground stands no lower than the lake's water top and at most two
    /// above its level.
    /// </summary>
    private bool IsRim(long node)
    {
        if (IsSea(node))
            return false;
        int ground = GroundOf(node);
        for (int dir = 0; dir < 8; dir++)
        {
            int lake = LakeLevelOf(Step(node, (sbyte)dir));
            if (lake != NoLevel && ground >= LakeColumnUnder(lake) && ground <= lake + 2)
                return true;
        }
        return false;
    }

    private static bool Crosses(List<long> way, int from, int ti, int tj)
    {
        for (int k = from; k < way.Count - 1; k++)
        {
            if (InTile(way[k], ti, tj, out _))
                return true;
        }
        return false;
    }

    private WaterPoint PointOf(long node, int level, bool lake, int head8, long flow, bool backed = false)
    {
        return new WaterPoint { Node = node, X = NodeX(node), Z = NodeZ(node), Level = level, Lake = lake, Head8 = head8, Flow = flow, Backed = backed };
    }

    /// <summary>
    /// Merges points of the same node. A lake point replaces a river point, and a held lake point
    /// is kept. River points keep the lower level with its backed flag (either flag when levels
    /// match), and the head and flow of the larger flow.
    /// </summary>
    private void AddPoint(WaterPoint point)
    {
        if (_pointIndex.TryGetValue(point.Node, out int at))
        {
            WaterPoint held = _points[at];
            if (!held.Lake && point.Lake)
            {
                _points[at] = point;
                return;
            }
            if (!held.Lake)
            {
                held.Backed = point.Level < held.Level ? point.Backed : point.Level > held.Level ? held.Backed : held.Backed || point.Backed;
                held.Level = Math.Min(held.Level, point.Level);
                if (point.Flow > held.Flow)
                {
                    held.Head8 = point.Head8;
                    held.Flow = point.Flow;
                }
                _points[at] = held;
            }
            return;
        }
        _pointIndex[point.Node] = _points.Count;
        _points.Add(point);
    }

    /// <summary>
    /// Draws a Catmull-Rom curve from from to to, with before and after as the outer control
    /// points, in CurvePieces straight pieces. The first piece carries the from end's water and the
    /// rest the to end's, unless the curve leaves a lake, when all pieces carry the to end and
    /// record the lake level left. The plain is 4 times the half width beyond 2.5, so half width 4
    /// gives 6.
    /// </summary>
    private void AddChannel(List<Channel> channels, long before, long from, long to, long after, double halfWidth, End fromEnd, End toEnd, bool leavesLake = false, bool within = false)
    {
        RiverPoint(before, out double beforeX, out double beforeZ);
        RiverPoint(from, out double fromX, out double fromZ);
        RiverPoint(to, out double toX, out double toZ);
        RiverPoint(after, out double afterX, out double afterZ);
        double plain = Math.Max(0d, halfWidth - 2.5) * 4d;
        double lastX = fromX;
        double lastZ = fromZ;
        for (int piece = 1; piece <= CurvePieces; piece++)
        {
            double t = piece / (double)CurvePieces;
            double t2 = t * t;
            double t3 = t2 * t;
            double x = 0.5 * (2d * fromX + (toX - beforeX) * t + (2d * beforeX - 5d * fromX + 4d * toX - afterX) * t2 + (3d * fromX - beforeX - 3d * toX + afterX) * t3);
            double z = 0.5 * (2d * fromZ + (toZ - beforeZ) * t + (2d * beforeZ - 5d * fromZ + 4d * toZ - afterZ) * t2 + (3d * fromZ - beforeZ - 3d * toZ + afterZ) * t3);
            bool fromSide = !leavesLake && piece <= 1;
            End end = fromSide ? fromEnd : toEnd;
            channels.Add(new Channel
            {
                AX = lastX,
                AZ = lastZ,
                BX = x,
                BZ = z,
                HalfWidth = halfWidth,
                Plain = plain,
                Level = end.Level,
                Head8 = end.Head8,
                Flow = end.Flow,
                Backed = end.Backed,
                Floor = end.Floor,
                From = fromSide,
                FromNode = from,
                ToNode = to,
                Fall8 = end.Fall8,
                Leaves = leavesLake ? fromEnd.Level : int.MinValue,
                Through = fromEnd.Flow,
                Within = within
            });
            lastX = x;
            lastZ = z;
        }
    }

    /// <summary>
    /// Smooths a node's position with weight 3 for itself and weights 2 and 1 for up to two main
    /// upstream and two downstream river neighbours. On a straight, evenly spaced run with both
    /// sides present, the node stays put.
    /// </summary>
    private void RiverPoint(long node, out double x, out double z)
    {
        double sumX = 3d * NodeX(node);
        double sumZ = 3d * NodeZ(node);
        double weight = 3d;
        long up = node;
        long down = node;
        for (int k = 1; k <= 2; k++)
        {
            long above = IsRiver(up) ? MainUpstream(up) : up;
            if (above != up && IsRiver(above))
            {
                up = above;
                sumX += (3 - k) * NodeX(up);
                sumZ += (3 - k) * NodeZ(up);
                weight += 3 - k;
            }
            long below = IsRiver(down) ? Out(down) : NoNode;
            if (below != NoNode && Beside(down, below) && IsRiver(below))
            {
                down = below;
                sumX += (3 - k) * NodeX(down);
                sumZ += (3 - k) * NodeZ(down);
                weight += 3 - k;
            }
        }
        x = sumX / weight;
        z = sumZ / weight;
    }

    /// <summary>
    /// The control point after a target node. It is the target itself at the sea, in a lake or at a
    /// jump, the way node the loop joins when the target starts a loop stretch, and the next node
    /// otherwise.
    /// </summary>
    private long AfterOf(long target)
    {
        if (IsSea(target) || LakeLevelOf(target) != NoLevel)
            return target;
        long next = Out(target);
        if (IsRiver(target) && LoopPlace(target, out Pit pit) == 0)
        {
            List<long> way = WayOf(pit);
            int loopAt = LoopAt(pit);
            return way[LoopFrom(pit) == way[loopAt] ? loopAt + 1 : loopAt];
        }
        if (next == NoNode || !Beside(target, next))
            return target;
        return next;
    }

    /// <summary>
    /// The adjacent upstream node with the largest catchment, ties going to the lower node; the
    /// node itself when there is none.
    /// </summary>
    private long MainUpstream(long node)
    {
        List<long> upstream = RentList();
        Upstream(node, upstream);
        long main = node;
        int largest = 0;
        foreach (long up in upstream)
        {
            if (!Beside(up, node))
                continue;
            int catchment = Catchment(up);
            if (catchment > largest || catchment == largest && main != node && Less(up, main))
            {
                largest = catchment;
                main = up;
            }
        }
        ReturnList(upstream);
        return main;
    }

    #endregion

    #region Carving

    /// <summary>
    /// Collects points within GatherMargin blocks, nodes within 24 blocks (sea nodes within
    /// SeaReach), and channels whose half
    /// width plus plain plus 4 reaches the box. That last reach is what WaterFactsOf tests.
    /// </summary>
    private void Gather(int minX, int minZ, int maxX, int maxZ)
    {
        // The lists are about to be replaced, so any loaded hollow cell becomes invalid.
        _hollowCell = NoNode;
        _points.Clear();
        _pointIndex.Clear();
        _nearNodes.Clear();
        _nearChannels.Clear();
        _anyNearLake = false;
        int minTi = VoxelMath.FloorDiv(VoxelMath.FloorDiv(minX - GatherMargin, Spacing), TileNodes);
        int maxTi = VoxelMath.FloorDiv(VoxelMath.FloorDiv(maxX + GatherMargin, Spacing), TileNodes);
        int minTj = VoxelMath.FloorDiv(VoxelMath.FloorDiv(minZ - GatherMargin, Spacing), TileNodes);
        int maxTj = VoxelMath.FloorDiv(VoxelMath.FloorDiv(maxZ + GatherMargin, Spacing), TileNodes);
        for (int tj = minTj; tj <= maxTj; tj++)
        {
            for (int ti = minTi; ti <= maxTi; ti++)
            {
                TileWater water = WaterOf(ti, tj);
                foreach (WaterPoint point in water.Points)
                {
                    if (point.X >= minX - GatherMargin && point.X <= maxX + 1 + GatherMargin && point.Z >= minZ - GatherMargin && point.Z <= maxZ + 1 + GatherMargin)
                        AddPoint(point);
                }
                foreach (NodePoint node in water.Nodes)
                {
                    // Sea nodes reach farther, so NearSea can see them.
                    double near = node.Sea ? Math.Max(24d, SeaReach) : 24d;
                    if (node.X + near >= minX && node.X - near <= maxX + 1 && node.Z + near >= minZ && node.Z - near <= maxZ + 1)
                    {
                        _nearNodes.Add(node);
                        _anyNearLake |= node.Lake;
                    }
                }
                foreach (Channel channel in water.Channels)
                {
                    // The same reach as the plain test in WaterFactsOf, so every piece that can
                    // change a column in the box is kept.
                    double reach = channel.HalfWidth + channel.Plain + 4d;
                    if (Math.Max(channel.AX, channel.BX) + reach >= minX && Math.Min(channel.AX, channel.BX) - reach <= maxX + 1
                        && Math.Max(channel.AZ, channel.BZ) + reach >= minZ && Math.Min(channel.AZ, channel.BZ) - reach <= maxZ + 1)
                        _nearChannels.Add(channel);
                }
            }
        }
    }

    /// <summary>
    /// Carves a size by size chunk. raw holds the chunk's raw surfaces with a two-block border,
    /// (size + 4) squared values stored row by row. Facts are worked out for the chunk plus one
    /// block around it. Each column is decided from its block and its four neighbours, then hollows
    /// are filled and sea water is marked.
    /// </summary>
    public void Carve(int originX, int originZ, int size, int[] raw, RiverColumn[] columns)
    {
        lock (_sync)
        {
            DropTilesIfMany();
            Gather(originX - 1, originZ - 1, originX + size, originZ + size);
            // These lists cover only this chunk, so GatherFor must gather afresh next time.
            _gatheredCell = NoNode;
            int span = size + 2;
            int rawWindow = size + 4;
            _raw = (bx, bz) => raw[bx - originX + 2 + (bz - originZ + 2) * rawWindow];
            if (_facts.Length < span * span)
                _facts = new Facts[span * span];
            for (int z = 0; z < span; z++)
            {
                // Facts index x is block originX - 1 + x, read at its centre, and its raw value
                // sits at index x + 1.
                for (int x = 0; x < span; x++)
                    _facts[x + z * span] = FactsOf(originX + x - 0.5, originZ + z - 0.5, raw[x + 1 + (z + 1) * rawWindow]);
            }
            for (int z = 0; z < size; z++)
            {
                for (int x = 0; x < size; x++)
                {
                    int at = x + 1 + (z + 1) * span;
                    columns[x + z * size] = Decide(_facts[at], raw[x + 2 + (z + 2) * rawWindow], _facts[at + 1], _facts[at - 1], _facts[at + span], _facts[at - span]);
                }
            }
            FloodHollows(originX, originZ, size, raw, columns);
            for (int z = 0; z < size; z++)
            {
                for (int x = 0; x < size; x++)
                    MarkSea(ref columns[x + z * size], originX + x, originZ + z);
            }
            // The lookup refers to the caller's array and is cleared so that nothing uses it
            // later.
            _raw = null;
        }
    }

    /// <summary>
    /// Water columns are flagged as sea when their node is sea.
    /// </summary>
    private void MarkSea(ref RiverColumn column, int x, int z)
    {
        if (column.Feature == WaterFeature.River || column.Feature == WaterFeature.Lake || column.Feature == WaterFeature.Sill)
            column.Sea = IsSea(Key(VoxelMath.FloorDiv(x, Spacing), VoxelMath.FloorDiv(z, Spacing)));
    }

    /// <summary>
    /// Carves one block, using a caller lookup for raw surfaces. Dry blocks more than 3 from a
    /// channel and clearly outside lakes are decided without neighbours, which saves four fact
    /// lookups.
    /// </summary>
    public RiverColumn CarveColumn(int x, int z, Func<int, int, int> raw)
    {
        lock (_sync)
        {
            GatherFor(x, z);
            _raw = raw;
            try
            {
                int surface = raw(x, z);
                Facts facts = FactsOf(x + 0.5, z + 0.5, surface);
                RiverColumn column = !facts.Wet && facts.Channel > 3d && facts.LakeSlack > 6d
                    ? Decide(facts, surface, default, default, default, default)
                    : Decide(facts, surface,
                        FactsOf(x + 1.5, z + 0.5, raw(x + 1, z)),
                        FactsOf(x - 0.5, z + 0.5, raw(x - 1, z)),
                        FactsOf(x + 0.5, z + 1.5, raw(x, z + 1)),
                        FactsOf(x + 0.5, z - 0.5, raw(x, z - 1)));
                column = FloodHollow(x, z, surface, column);
                MarkSea(ref column, x, z);
                return column;
            }
            finally
            {
                _raw = null;
            }
        }
    }

    #endregion

    /// <summary>
    /// Everything Flood learns about a pit, plus memoised lake level, head, plane and loop.
    /// </summary>
    private sealed class Pit
    {
        public long Node;
        /// <summary>
        /// Highest ground the basin reached before it spilled.
        /// </summary>
        public int Spill;
        /// <summary>
        /// Set when Flood hit LakeReach or FloodCells before finding an exit.
        /// </summary>
        public bool PastReach;
        /// <summary>
        /// Way from the pit to its outlet; filled by Flood or later by WayOf.
        /// </summary>
        public List<long> Path;
        /// <summary>
        /// Water top below which columns are cheap for ShortestWay, or int.MinValue.
        /// </summary>
        public int DryFrom;
        /// <summary>
        /// Box of the way and of the nodes it may pass, in nodes; read by MayCross.
        /// </summary>
        public int WayMinI;
        public int WayMinJ;
        public int WayMaxI;
        public int WayMaxJ;
        /// <summary>
        /// Unbranched river stretch running into the pit, kept when LoopAt is above 0.
        /// </summary>
        public List<long> LoopChain;
        /// <summary>
        /// Nodes under the spill that a lake fills; the following box bounds them.
        /// </summary>
        public List<long> Region;
        public int MinI;
        public int MinJ;
        public int MaxI;
        public int MaxJ;
        /// <summary>
        /// Node just past the crest where the way ends, or NoNode.
        /// </summary>
        public long Outlet = NoNode;
        public long Crest = NoNode;
        public long Past = NoNode;
        /// <summary>
        /// Minus one until LoopAt has run; 0 afterwards means no loop.
        /// </summary>
        public int LoopAt = -1;
        /// <summary>
        /// NotKnown until LakeOf runs; then a level or NoLevel.
        /// </summary>
        public int Lake = NotKnown;
        public int Head8 = NotKnown;
        /// <summary>
        /// NaN until LakePlane works it out.
        /// </summary>
        public double Plane = double.NaN;
    }

    /// <summary>
    /// Cached node data for one tile, every array indexed di + dj * 64.
    /// </summary>
    private sealed class Tile
    {
        public readonly short[] Ground;
        public readonly float[] D;
        /// <summary>
        /// The low four bits hold the drain plus 3, bits 4 and 5 the sea flag, and bits 6 and 7 the
        /// reach flag. Each flag is 0 for unknown, 1 for yes and 2 for no.
        /// </summary>
        public readonly byte[] Bits;
        /// <summary>
        /// Sparse flows by node index; missing means zero.
        /// </summary>
        public Dictionary<int, int> Flows;
        public Dictionary<int, long> LakePits;
        public bool LakesKnown;
        public Dictionary<int, List<long>> Inflows;
        public List<long> Pits;
        public Dictionary<int, double> Planes;
        /// <summary>
        /// Clock value of the last use, compared by LetGoOfOldest.
        /// </summary>
        public long Used;
        public TileWater Water;
        /// <summary>
        /// Packed offsets to each node's terminal, NoTerminal while unknown.
        /// </summary>
        public readonly int[] Terminal = new int[TileCount];
        /// <summary>
        /// Node counts upstream, including the node itself; 0 while unknown.
        /// </summary>
        public readonly int[] Acc = new int[TileCount];
        /// <summary>
        /// Water levels, NoShort while unknown.
        /// </summary>
        public readonly short[] Level = new short[TileCount];
        /// <summary>
        /// Lake levels, valid once LakesKnown is set; NoShort means no lake.
        /// </summary>
        public readonly short[] LakeLevel = new short[TileCount];

        public Tile() : this(new float[TileCount], new short[TileCount], new byte[TileCount])
        {
        }

        public Tile(float[] d, short[] ground, byte[] bits)
        {
            D = d;
            Ground = ground;
            Bits = bits;
        }

        public sbyte DownAt(int index)
        {
            return (sbyte)((Bits[index] & 0x0F) - 3);
        }

        public void SetDown(int index, sbyte down)
        {
            Bits[index] = (byte)((Bits[index] & 0xF0) | (down + 3));
        }

        public sbyte SeaAt(int index)
        {
            return Told(Bits[index] >> 4);
        }

        public void SetSea(int index, sbyte sea)
        {
            // The mask 0xCF clears bits 4 and 5 only, leaving the drain and reach intact.
            Bits[index] = (byte)((Bits[index] & 0xCF) | (Telling(sea) << 4));
        }

        public sbyte ReachAt(int index)
        {
            return Told(Bits[index] >> 6);
        }

        public void SetReach(int index, sbyte reach)
        {
            Bits[index] = (byte)((Bits[index] & 0x3F) | (Telling(reach) << 6));
        }

        public int FlowAt(int index)
        {
            if (Flows == null || !Flows.TryGetValue(index, out int flow))
                return 0;
            return flow;
        }

        /// <summary>
        /// Decodes a two-bit flag: 1 means yes, 2 means no, 0 means unknown.
        /// </summary>
        private static sbyte Told(int bits)
        {
            if ((bits & 3) == 0)
                return 0;
            return (bits & 3) == 1 ? (sbyte)1 : (sbyte)-1;
        }

        /// <summary>
        /// Encodes yes as 1, no as 2 and unknown as 0.
        /// </summary>
        private static int Telling(sbyte value)
        {
            if (value == 0)
                return 0;
            return value > 0 ? 1 : 2;
        }
    }

    /// <summary>
    /// A worker's samples for one tile, in Tile layout, handed over once to TileAt.
    /// </summary>
    private sealed class Prepared
    {
        public float[] D;
        public short[] Ground;
        public byte[] Bits;
    }

    /// <summary>
    /// Snapshot of the gathered lists for one cell, copied back by Restore.
    /// </summary>
    private sealed class GatheredCell
    {
        private readonly WaterPoint[] _points;
        private readonly NodePoint[] _nodes;
        private readonly Channel[] _channels;
        private readonly bool _anyLake;

        public GatheredCell(ColumnRiverNetwork network)
        {
            _points = network._points.ToArray();
            _nodes = network._nearNodes.ToArray();
            _channels = network._nearChannels.ToArray();
            _anyLake = network._anyNearLake;
        }

        public NodePoint[] Nodes => _nodes;

        public Channel[] Channels => _channels;

        public void Restore(ColumnRiverNetwork network)
        {
            network._hollowCell = NoNode;
            network._points.Clear();
            network._points.AddRange(_points);
            network._nearNodes.Clear();
            network._nearNodes.AddRange(_nodes);
            network._nearChannels.Clear();
            network._nearChannels.AddRange(_channels);
            network._anyNearLake = _anyLake;
        }
    }

    /// <summary>
    /// A gathered hollow cell with its pieces and lake nodes sorted by water top, highest first, so
    /// WatersOver can stop early.
    /// </summary>
    private sealed class HollowCell
    {
        public readonly GatheredCell Gathered;
        public readonly Channel[] Channels;
        public readonly int[] ChannelTops;
        public readonly NodePoint[] Lakes;
        public readonly int[] LakeTops;

        public HollowCell(ColumnRiverNetwork network)
        {
            Gathered = new GatheredCell(network);
            var channels = new List<(int Top, Channel Channel)>();
            foreach (Channel channel in Gathered.Channels)
                channels.Add((network.PoolTop(channel.Level, channel.Head8, channel.Fall8), channel));
            channels.Sort((a, b) => b.Top.CompareTo(a.Top));
            Channels = new Channel[channels.Count];
            ChannelTops = new int[channels.Count];
            for (int k = 0; k < channels.Count; k++)
            {
                ChannelTops[k] = channels[k].Top;
                Channels[k] = channels[k].Channel;
            }
            var lakes = new List<(int Top, NodePoint Lake)>();
            foreach (NodePoint node in Gathered.Nodes)
            {
                if (node.Lake)
                    lakes.Add((network.PoolTop(node.Level, node.Head8, node.Fall8), node));
            }
            lakes.Sort((a, b) => b.Top.CompareTo(a.Top));
            Lakes = new NodePoint[lakes.Count];
            LakeTops = new int[lakes.Count];
            for (int k = 0; k < lakes.Count; k++)
            {
                LakeTops[k] = lakes[k].Top;
                Lakes[k] = lakes[k].Lake;
            }
        }
    }

    /// <summary>
    /// A tile's nodes, points and curve pieces as built by WaterOf.
    /// </summary>
    private sealed class TileWater
    {
        public readonly List<NodePoint> Nodes = new List<NodePoint>(TileCount);
        public readonly List<WaterPoint> Points = new List<WaterPoint>();
        public readonly List<Channel> Channels = new List<Channel>();
    }

    internal enum BodyKind : byte
    {
        None = 0,
        Lake = 1,
        Stretch = 2,
        Sea = 3,
    }

    internal struct BodyReading
    {
        public BodyKind Kind;
        /// <summary>
        /// The lake's pit or the stretch's last node; the cell itself for a lake with no pit.
        /// </summary>
        public long Body;
        public long Cell;
        public double Plane;
        public long Flow;
        public int Level;
        public double X;
        public double Z;
        public double HalfWidth;
        public long Down;
        public bool HasDown;
    }

    /// <summary>
    /// One straight piece of a curve between two nodes, carrying the water of one end.
    /// </summary>
    private struct Channel
    {
        public double AX;
        public double AZ;
        public double BX;
        public double BZ;
        /// <summary>
        /// Half width of the curve's channel.
        /// </summary>
        public double HalfWidth;
        /// <summary>
        /// Width beyond the edge within which dry columns are flagged as plain.
        /// </summary>
        public double Plain;
        public int Level;
        public int Head8;
        public long Flow;
        public bool Backed;
        public int Floor;
        /// <summary>
        /// True for the first piece of a curve that carries the from end's water.
        /// </summary>
        public bool From;
        public long FromNode;
        public long ToNode;
        public int Fall8;
        /// <summary>
        /// Level of the lake this piece leaves, or int.MinValue.
        /// </summary>
        public int Leaves;
        /// <summary>
        /// Flow at the curve's from end; pieces sharing it form one family for FaceFlow.
        /// </summary>
        public long Through;
        /// <summary>
        /// Marks pieces inside a lake or drowned, which some dry columns join and others ignore.
        /// </summary>
        public bool Within;
    }

    /// <summary>
    /// Water at one end of a curve.
    /// </summary>
    private struct End
    {
        public int Level;
        public int Head8;
        public long Flow;
        public bool Backed;
        public int Floor;
        public int Fall8;
    }

    /// <summary>
    /// What one column learns from the gathered water before Decide settles it.
    /// </summary>
    private struct Facts
    {
        public bool Wet;
        public bool Lake;
        public bool Plain;
        public bool Shore;
        public bool Outflow;
        public bool Within;
        public int Level;
        public int Bed;
        /// <summary>
        /// Surface to carve to; equal to Bed for wet columns.
        /// </summary>
        public int Carved;
        public int Head8;
        public long Flow;
        public float HalfWidth;
        public float WayX;
        public float WayZ;
        public int Fall8;
        /// <summary>
        /// Signed distance to the nearest piece edge, and how much farther the nearest lake node is
        /// than the nearest dry one; both are infinite when no water is gathered.
        /// </summary>
        public double Channel;
        public double LakeSlack;
    }

    /// <summary>
    /// A gathered node with its lake, sea and rim flags; lake nodes also carry level, head, flow
    /// and fall.
    /// </summary>
    private struct NodePoint
    {
        public double X;
        public double Z;
        public bool Lake;
        public bool Sea;
        public bool Rim;
        public int Level;
        public int Head8;
        public long Flow;
        public int Fall8;
    }

    /// <summary>
    /// Water at a node: level, head and flow, and whether the level is backed from below.
    /// </summary>
    private struct WaterPoint
    {
        public long Node;
        public double X;
        public double Z;
        public int Level;
        public bool Lake;
        public int Head8;
        public long Flow;
        public bool Backed;
    }
}
