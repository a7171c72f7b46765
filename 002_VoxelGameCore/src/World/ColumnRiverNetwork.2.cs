/*
 * Builds a drainage network lazily on a jittered node grid and turns it into water and terrain
 * decisions for block columns. Nodes are cached in 16×16 tiles that pass through stages on demand:
 * heights (TileAt), lake levels from nearby pits (Linked), breach ways (Ways), long jump inflows
 * (Jumps), and finally the tile's points, node points and channel pieces (WaterOf). Each stage of
 * one tile pulls earlier stages of the tiles around it. Per-node answers such as Out, Resolve's
 * catchment, level and flow, backwater and water planes are memoised in the tile arrays, so one
 * query can compute and cache a long upstream or downstream stretch. Column queries first gather
 * the nearby features into shared lists; WaterFactsOf reads those lists for each column, and
 * Decide compares the column with its four neighbours.
 */
using System;
using System.Collections.Generic;
using VoxelGame.Core.Mathematics;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Core.World;

/// <summary>
/// Streams and the lakes they fill, taken together. The network is a grid of jittered nodes 32 blocks apart.
/// Each node drains to its steepest lower neighbour. Hollows either fill into lakes or are breached, and
/// streams are traced down to the sea. Every terrain column then reads the channels, lakes and water points
/// near it, and gets a streambed, a bank, a sill or a lake surface from them.
/// </summary>
internal sealed class ColumnRiverNetwork
{
    /// <summary>
    /// Node cell size in blocks. Node (i, j) sits near block (32i + 16, 32j + 16), so a block
    /// column finds its node by floor division by Spacing.
    /// </summary>
    public const int Spacing = 32;
    /// <summary>
    /// Value that RiverColumn.Water and FullTo keep when a column holds no water.
    /// </summary>
    public const int NoWater = int.MinValue;

    /// <summary>
    /// Catchment in nodes (Resolve counts each node as 1) from which a drainage line counts as a
    /// river for IsRiver, level caps, spring flow and channel widths.
    /// </summary>
    public const int RiverCatchment = 40;
    /// <summary>
    /// When a pit has an outlet, a spill less than this deep over the pit's height is not a lake.
    /// Flood applies the same test again after lowering the water to what the rim holds.
    /// </summary>
    public const double MinLakeDepth = 4d;
    /// <summary>
    /// Chebyshev node distance from the pit. SpillOf switches to breaching once its flood reaches
    /// this distance, and LakeRegion keeps lake nodes strictly inside it.
    /// </summary>
    public const int LakeReach = 16;
    /// <summary>
    /// Chebyshev node distance from the pit at and past which SpillOf, once breaching, queues no
    /// nodes and Way stops expanding.
    /// </summary>
    public const int BreachReach = 32;
    /// <summary>
    /// Blocks a dry drainage line sits below its own ground. It sets the floor of a pit without a
    /// lake and the starting level of each node in Resolve.
    /// </summary>
    public const int Incision = 2;
    public const int ValleyReach = 48;
    /// <summary>
    /// Nodes along each side of a tile. TileCount is its square and the length of every per-node
    /// array in Tile.
    /// </summary>
    private const int TileNodes = 16;
    private const int TileCount = 256;
    /// <summary>
    /// Tiles on each side that Linked and Ways scan for pits. A lake region stays within one tile
    /// of its pit, and a way stays within two, so this reach finds every pit that can touch the
    /// tile.
    /// </summary>
    private const int TileReach = 2;
    /// <summary>
    /// Tiles on each side that Jumps scans. It matches the limit Out puts on a lake pit's jump to
    /// its way's first node.
    /// </summary>
    private const int JumpTiles = 3;
    /// <summary>
    /// Tiles held before DropTilesIfMany evicts down to 1536.
    /// </summary>
    private const int TileLimit = 2048;
    /// <summary>
    /// Largest offset of a node's point from its cell centre along each axis.
    /// </summary>
    private const double Jitter = 8d;
    private const int NoLevel = int.MinValue;
    /// <summary>
    /// Kept apart from NoLevel because NoLevel is a real cached Backwater answer, meaning no lake
    /// lies downstream.
    /// </summary>
    private const int BackwaterNotKnown = int.MaxValue;
    private const long NoNode = long.MinValue;
    /// <summary>
    /// Codes stored in Tile.Down beside the directions 0 to 7: not yet computed, sea node, and pit
    /// with no lower neighbour.
    /// </summary>
    private const sbyte Unknown = -3;
    private const sbyte SeaDir = -2;
    private const sbyte PitDir = -1;
    /// <summary>
    /// Cap on the half width that HalfWidthOf derives from catchment.
    /// </summary>
    private const double MaxHalfWidth = 8d;
    /// <summary>
    /// Blocks added around a gathered box when choosing tiles and water points. Node points and
    /// channels use their own margins in Gather.
    /// </summary>
    private const int GatherMargin = 176;

    /// <summary>
    /// Guards the tile caches and the shared scratch state. Public and internal entry points lock
    /// it, and the private methods expect it to be held.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Terrain height at a block position. It is sampled at node points, along channel curves and
    /// at rim columns.
    /// </summary>
    private readonly System.Func<double, double, double> _height;
    /// <summary>
    /// Converts a height into the ground block level that water levels are compared with.
    /// </summary>
    private readonly System.Func<double, int> _ground;
    private readonly int _seed;
    private readonly int _seaLevel;

    /// <summary>
    /// Tiles by packed tile key. The pit and spill caches below are keyed by pit node and are
    /// trimmed together with their tiles.
    /// </summary>
    private readonly Dictionary<long, Tile> _tiles = new();
    private readonly Dictionary<long, Pit> _pits = new();
    /// <summary>
    /// Water points of the current gather. _pointIndex maps a node key to its list position so that
    /// AddPoint merges points for the same node.
    /// </summary>
    private readonly List<WaterPoint> _points = new();
    private readonly Dictionary<long, int> _pointIndex = new();
    /// <summary>
    /// Sea verdict (1 sea, -1 not) for every node IsSea's flood reached, including nodes whose
    /// tiles are not loaded. It is cleared wholesale past KnownLimit.
    /// </summary>
    private readonly Dictionary<long, sbyte> _seaOf = new();
    /// <summary>
    /// Ground of nodes that were sampled without loading their tile, for NodeGround.
    /// </summary>
    private readonly Dictionary<long, int> _groundOf = new();
    private readonly HashSet<long> _seaBody = new();
    private readonly Queue<long> _seaOpen = new();
    /// <summary>
    /// Pools of cleared lists and sets handed out by RentList and RentSet and taken back by
    /// ReturnList and ReturnSet.
    /// </summary>
    private readonly Stack<List<long>> _spareLists = new();
    private readonly Stack<HashSet<long>> _spareSets = new();
    private readonly Dictionary<long, Spill> _spills = new();
    /// <summary>
    /// A body of nodes below sea level counts as sea once IsSea's flood finds this many connected
    /// members.
    /// </summary>
    public const int SeaNodes = 32;
    /// <summary>
    /// Size past which _seaOf and _groundOf are emptied, so these caches stay bounded.
    /// </summary>
    private const int KnownLimit = 1 << 20;

    /// <summary>
    /// Blocks that water may stand above a rim column in RimHolds. It is also the most WaterFactsOf
    /// raises ground into an embankment.
    /// </summary>
    public const int MostEmbankment = 4;
    /// <summary>
    /// Side in columns of the sub-blocks that FindEdge classifies. EdgeBlocks sub-blocks of
    /// EdgeBlock columns make 8 × 4 = 32 = Spacing, one node square.
    /// </summary>
    private const int EdgeBlock = 4;
    private const int EdgeBlocks = 8;
    /// <summary>
    /// Flow added per catchment node at a river head, counting up to 120 nodes in SpringFlowOf.
    /// </summary>
    private const long SpringFlowPerNode = 1000L;
    private const double HeadFactor = 0.5;
    /// <summary>
    /// Subtracted from the channel width in Head8Of before flow is divided by that width.
    /// </summary>
    private const double CrestNarrower = 0.8;
    /// <summary>
    /// Recursion depth of PitHead8 as it follows backed water downstream; it stops at 8.
    /// </summary>
    private int _headDepth;
    /// <summary>
    /// ReachesSea treats a path as a dead end after this many nodes.
    /// </summary>
    private const int RingGuard = 200000;
    /// <summary>
    /// FlowHalfWidth widens channels only from this flow. It then steps the width by 0.25 until the
    /// fall per block reaches MostFall or the half width reaches MaxFlowHalfWidth.
    /// </summary>
    private const long WideFlow = 500000L;
    private const double MostFall = 0.0005;
    private const double MaxFlowHalfWidth = 12d;
    /// <summary>
    /// Recursion depth of LakePlane; it stops at 16.
    /// </summary>
    private int _lakePlaneDepth;
    /// <summary>
    /// Chebyshev node reach of bays around backed river nodes in AddBays and FloodBay.
    /// </summary>
    private const int BayReach = 4;
    /// <summary>
    /// Swing limits: the largest bow in blocks, the room on diagonal steps, and the cut depths
    /// (mean ground above water) at which a bow is full (MeadowCut) or gone (GorgeCut).
    /// </summary>
    private const double MostSwing = 12d;
    private const double DiagonalSwingRoom = 12d;
    private const double MeadowCut = 4d;
    private const double GorgeCut = 14d;
    /// <summary>
    /// Pieces per channel segment in AddChannel, doubled when the segment bows.
    /// </summary>
    private const int CurvePieces = 4;
    private const int ShareSteps = 256;
    /// <summary>
    /// Size in blocks of the cells GatherFor gathers for single-column queries. CellLimit caps the
    /// number of snapshots kept.
    /// </summary>
    public const int GatherCell = 64;
    private const int CellLimit = 512;
    /// <summary>
    /// How much farther than the nearest dry node a point may be from its nearest lake node and
    /// still count as in the lake. The same rule appears in RimNear, UnderALake, IsLakeColumn and
    /// WaterFactsOf.
    /// </summary>
    private const double LakeCellMargin = 8d;
    /// <summary>
    /// Further margin beyond LakeCellMargin within which a dry column counts as Shore.
    /// </summary>
    private const double ShoreReach = 4d;
    /// <summary>
    /// Reach from a lake, or from a channel's plain, within which WaterFactsOf still shapes the
    /// ground.
    /// </summary>
    private const double EmbankmentReach = 48d;
    /// <summary>
    /// Distance to a sea node within which FactsOf lets dry ground stay below sea level.
    /// </summary>
    public const double SeaReach = 56d;
    /// <summary>
    /// ValleySide rises one block per block of distance up to here, then half as fast.
    /// </summary>
    private const double ValleySteep = 4d;

    /// <summary>
    /// Counts of eviction rounds and of tiles built.
    /// </summary>
    internal long Drops;
    internal long TilesMade;

    /// <summary>
    /// Gather cell whose features the near lists now hold. Carve sets it to NoNode because it
    /// overwrites those lists with its own box.
    /// </summary>
    private long _gatheredCell = long.MinValue;
    private readonly Dictionary<long, GatheredCell> _cells = new();

    /// <summary>
    /// Features near the current gather: channel pieces, node points, and whether any of those node
    /// points is a lake.
    /// </summary>
    private readonly List<Channel> _nearChannels = new();
    private readonly List<NodePoint> _nearNodes = new();
    private bool _anyNearLake;
    /// <summary>
    /// Raw ground lookup for the current carve, read by RiverLevelCap. It is null outside Carve and
    /// CarveColumn, and then RiverLevelCap imposes no cap.
    /// </summary>
    private System.Func<int, int, int>? _raw;
    /// <summary>
    /// Small memo of FamilyAt answers, reset for each FaceFlow call. Once all 8 slots are full,
    /// further answers are computed but not stored.
    /// </summary>
    private readonly long[] _familyKeys = new long[8];
    private readonly long[] _familyValues = new long[8];
    private int _familyMemo;

    /// <summary>
    /// Request counter stamped on tiles as they are used, so eviction drops the tiles asked for
    /// least recently.
    /// </summary>
    private long _ask;
    /// <summary>
    /// Reused Facts buffer for Carve, grown when a larger size is asked for.
    /// </summary>
    private Facts[] _facts = new Facts[0];

    /// <summary>
    /// Neighbour offsets. The first four are the orthogonal steps, which RiverLevelCap relies on;
    /// the last four are the diagonals, which Down and Way treat specially.
    /// </summary>
    private static readonly int[] DirX = { 1, 0, -1, 0, 1, -1, -1, 1 };
    private static readonly int[] DirZ = { 0, 1, 0, -1, 1, 1, -1, -1 };
    /// <summary>
    /// The farthest column centre of a 4×4 sub-block is sqrt(4.5) from the sub-block's centre. Each
    /// of SettleBlock's two distances moves by at most that much, so a margin beyond twice it gives
    /// every column of the sub-block the same verdict.
    /// </summary>
    private static readonly double EdgeSettle = 2d * Math.Sqrt(4.5) + 0.01;
    /// <summary>
    /// Cumulative shares used by ShareBeside, built once for all instances.
    /// </summary>
    private static readonly double[] Shares = MakeShares();

    /// <summary>
    /// Only stores its inputs; all node, tile and pit work happens lazily on the first query.
    /// </summary>
    public ColumnRiverNetwork(int seed, int seaLevel, System.Func<double, double, double> height, System.Func<double, int> ground)
    {
        _seed = seed;
        _seaLevel = seaLevel;
        _height = height;
        _ground = ground;
    }

    public int SeaLevel => _seaLevel;

    private static long Key(int i, int j) => (long)i << 32 | (uint)j;

    private static int I(long key) => (int)(key >> 32);

    private static int J(long key) => (int)key;

    /// <summary>
    /// Uses floor division, so negative coordinates land in the tile on their lower side: i = -1
    /// gives tile -1, column 15. The index is column + row × 16. A missing tile is built.
    /// </summary>
    private Tile Locate(int i, int j, out int index)
    {
        int ti = VoxelMath.FloorDiv(i, TileNodes);
        int tj = VoxelMath.FloorDiv(j, TileNodes);
        index = i - ti * TileNodes + (j - tj * TileNodes) * TileNodes;
        return TileAt(ti, tj);
    }

    private Tile Locate(long node, out int index) => Locate(I(node), J(node), out index);

    /// <summary>
    /// Returns the cached tile or builds one. Each node's point, height and ground are sampled, and
    /// every lazy field is set to its not-yet-known marker for Linked, Ways, Jumps and WaterOf to
    /// fill in later. Used is stamped with the current request for eviction.
    /// </summary>
    private Tile TileAt(int ti, int tj)
    {
        long key = Key(ti, tj);
        if (_tiles.TryGetValue(key, out Tile? tile))
        {
            tile.Used = _ask;
            return tile;
        }

        tile = new Tile { Used = _ask };
        TilesMade++;
        for (int row = 0; row < TileNodes; row++)
        {
            for (int col = 0; col < TileNodes; col++)
            {
                int i = ti * TileNodes + col;
                int j = tj * TileNodes + row;
                int index = col + row * TileNodes;
                PointOfNode(i, j, out double x, out double z);
                double height = _height(x, z);
                tile.X[index] = x;
                tile.Z[index] = z;
                tile.D[index] = height;
                tile.Ground[index] = _ground(height);
                tile.Down[index] = Unknown;
                tile.LakeLevel[index] = NoLevel;
                tile.Backwater[index] = BackwaterNotKnown;
                tile.BackwaterNode[index] = NoNode;
                tile.Plane[index] = double.NaN;
                tile.LakePit[index] = NoNode;
            }
        }

        _tiles[key] = tile;
        return tile;
    }

    /// <summary>
    /// Places node (i, j) deterministically from the seed, within Jitter of its cell centre on each
    /// axis; for example, i = 2 gives x between 72 and 88. Because the same node always gets the
    /// same point, a tile rebuilt after eviction matches the dropped one.
    /// </summary>
    private void PointOfNode(int i, int j, out double x, out double z)
    {
        ulong mixed = DeterministicRandom.Mix((uint)_seed * 11400714819323198485UL ^ (uint)i * 14029467366897019727UL ^ (uint)j * 1609587929392839161UL ^ 7477221UL);
        x = (i + 0.5) * Spacing + Jitter * (DeterministicRandom.ToUnitDouble(mixed) * 2d - 1d);
        z = (j + 0.5) * Spacing + Jitter * (DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(mixed)) * 2d - 1d);
    }

    private double D(long node) => Locate(node, out int index).D[index];

    /// <summary>
    /// A node is sea when its ground is below sea level and it is part of a connected body below
    /// sea level with at least SeaNodes members, or its flood touches a node already in _seaOf. The
    /// verdict is cached in the tile (0 means unknown) and in _seaOf for every node the flood
    /// reached.
    /// </summary>
    private bool IsSea(long node)
    {
        Tile tile = Locate(node, out int index);
        if (tile.Sea[index] != 0) return tile.Sea[index] > 0;

        // Ground at or above sea level is never sea, whatever lies around it.
        if (tile.Ground[index] >= _seaLevel)
        {
            tile.Sea[index] = -1;
            return false;
        }

        if (!_seaOf.TryGetValue(node, out sbyte sea))
        {
            _seaBody.Clear();
            _seaOpen.Clear();
            _seaBody.Add(node);
            _seaOpen.Enqueue(node);
            bool joinsKnown = false;

            // Breadth-first over all eight neighbours below sea level, stopping at SeaNodes
            // members or at a node with an earlier verdict. It uses NodeGround, so the flood loads
            // no tiles.
            while (_seaOpen.Count > 0 && _seaBody.Count < SeaNodes && !joinsKnown)
            {
                long current = _seaOpen.Dequeue();
                for (int dir = 0; dir < 8 && _seaBody.Count < SeaNodes; dir++)
                {
                    long next = Step(current, (sbyte)dir);
                    if (NodeGround(next) < _seaLevel && _seaBody.Add(next))
                    {
                        if (_seaOf.ContainsKey(next))
                        {
                            joinsKnown = true;
                            break;
                        }

                        _seaOpen.Enqueue(next);
                    }
                }
            }

            // An enclosed hollow below sea level with fewer than 32 nodes gets -1 and is treated
            // as land for drainage.
            sea = joinsKnown || _seaBody.Count >= SeaNodes ? (sbyte)1 : (sbyte)-1;
            if (_seaOf.Count > KnownLimit) _seaOf.Clear();
            foreach (long member in _seaBody) _seaOf[member] = sea;
        }

        tile.Sea[index] = sea;
        return sea > 0;
    }

    /// <summary>
    /// Ground of a node without building its tile: it reads a loaded tile, then the _groundOf
    /// cache, then samples the terrain.
    /// </summary>
    private int NodeGround(long node)
    {
        int i = I(node);
        int j = J(node);
        if (_tiles.TryGetValue(Key(VoxelMath.FloorDiv(i, TileNodes), VoxelMath.FloorDiv(j, TileNodes)), out Tile? tile))
            return tile.Ground[i - VoxelMath.FloorDiv(i, TileNodes) * TileNodes + (j - VoxelMath.FloorDiv(j, TileNodes) * TileNodes) * TileNodes];

        if (_groundOf.TryGetValue(node, out int ground)) return ground;

        PointOfNode(i, j, out double x, out double z);
        ground = _ground(_height(x, z));
        if (_groundOf.Count > KnownLimit) _groundOf.Clear();
        _groundOf[node] = ground;
        return ground;
    }

    private List<long> RentList() => _spareLists.Count <= 0 ? new List<long>() : _spareLists.Pop();

    private void ReturnList(List<long> list)
    {
        list.Clear();
        _spareLists.Push(list);
    }

    private HashSet<long> RentSet() => _spareSets.Count <= 0 ? new HashSet<long>() : _spareSets.Pop();

    private void ReturnSet(HashSet<long> set)
    {
        set.Clear();
        _spareSets.Push(set);
    }

    /// <summary>
    /// A strict total order: height first, then I, then J. No two nodes tie, so every descent and
    /// every priority flood has a single answer.
    /// </summary>
    private bool Less(long a, long b)
    {
        double da = D(a);
        double db = D(b);
        if (da != db) return da < db;
        if (I(a) == I(b)) return J(a) < J(b);
        return I(a) < I(b);
    }

    /// <summary>
    /// Steepest descent among strictly lower neighbours, with slope measured between the jittered
    /// points. A diagonal is skipped when either orthogonal node beside it is lower than this node,
    /// so flow takes that orthogonal step instead of cutting the corner. Sea nodes get SeaDir
    /// without looking; a node with no lower neighbour gets PitDir. The result is cached.
    /// </summary>
    private sbyte Down(long node)
    {
        Tile tile = Locate(node, out int index);
        sbyte down = tile.Down[index];
        if (down != Unknown) return down;

        if (IsSea(node))
        {
            down = SeaDir;
        }
        else
        {
            int i = I(node);
            int j = J(node);
            double x = tile.X[index];
            double z = tile.Z[index];
            double height = tile.D[index];
            double steepest = 0d;
            down = PitDir;

            for (int dir = 0; dir < 8; dir++)
            {
                long next = Key(i + DirX[dir], j + DirZ[dir]);
                if (!Less(next, node)) continue;
                if (dir >= 4 && (Less(Key(i + DirX[dir], j), node) || Less(Key(i, j + DirZ[dir]), node))) continue;

                Tile nextTile = Locate(next, out int nextIndex);
                double dx = nextTile.X[nextIndex] - x;
                double dz = nextTile.Z[nextIndex] - z;
                double slope = (height - nextTile.D[nextIndex]) / Math.Sqrt(dx * dx + dz * dz);
                // The first lower neighbour is always taken, then later ones replace it only when
                // strictly steeper.
                if (down == PitDir || slope > steepest)
                {
                    steepest = slope;
                    down = (sbyte)dir;
                }
            }
        }

        tile.Down[index] = down;
        return down;
    }

    private static long Step(long node, sbyte dir) => Key(I(node) + DirX[dir], J(node) + DirZ[dir]);

    /// <summary>
    /// Follows Down until it reaches a sea node, a pit, or a node whose end is already known. It
    /// then records that end on every node it passed, so the next query from any of them returns at
    /// once.
    /// </summary>
    private long Terminal(long node)
    {
        List<long> path = RentList();
        long current = node;
        long end;
        while (true)
        {
            Tile tile = Locate(current, out int index);
            if (tile.HasTerminal[index])
            {
                end = tile.Terminal[index];
                break;
            }

            path.Add(current);
            sbyte dir = Down(current);
            if (dir < 0)
            {
                end = current;
                break;
            }

            current = Step(current, dir);
        }

        foreach (long passed in path)
        {
            Tile tile = Locate(passed, out int index);
            tile.Terminal[index] = end;
            tile.HasTerminal[index] = true;
        }

        ReturnList(path);
        return end;
    }

    private Pit PitAt(long node)
    {
        if (_pits.TryGetValue(node, out Pit? pit)) return pit;
        pit = Flood(node);
        _pits[node] = pit;
        return pit;
    }

    /// <summary>
    /// Starts from SpillOf's level, then repeatedly builds the lake region at that level and lowers
    /// the water to what RimHolds allows (never below sea level) until the rim holds. For example,
    /// water 70 with RimHolds giving 67 rebuilds at 67 and stops if the rim holds 67. A lake with
    /// an outlet that ends shallower than MinLakeDepth is dropped.
    /// </summary>
    private Pit Flood(long pit)
    {
        Spill spill = SpillOf(pit);
        long outlet = spill.Outlet;
        var result = new Pit
        {
            Node = pit,
            Breached = spill.Breaching && outlet != NoNode,
            IsLake = spill.IsLake,
            WaterLevel = spill.WaterLevel
        };

        if (result.IsLake)
        {
            // The grid built for the first region is reused. A lower water level can only remove
            // nodes from LakeRegion's result, so later regions stay within the first one's bounds.
            RimGrid? grid = null;
            int water = result.WaterLevel;
            while (true)
            {
                result.Region = LakeRegion(pit, water, out HashSet<long> inRegion);
                int held = Math.Max(_seaLevel, RimHolds(pit, result.Region, inRegion, water, ref grid));
                if (held >= water) break;

                water = held;
                if (outlet != NoNode && water - D(pit) < MinLakeDepth)
                {
                    result.IsLake = false;
                    break;
                }
            }

            if (result.IsLake) result.WaterLevel = water;
        }

        // A pit that is not a lake gets a one-node region, so Way seeds its search from the pit
        // alone.
        if (!result.IsLake) result.Region = new List<long> { pit };
        return result;
    }

    /// <summary>
    /// Priority flood outward from the pit, lowest first. `highest` is the highest node popped so
    /// far, which is the level water must reach to cover the current node. The first popped node
    /// other than the pit whose drainage ends at sea or at a pit lower than this one is the outlet,
    /// and the spill level is the higher of `highest` and that node's height. The result is cached
    /// per pit.
    /// </summary>
    private Spill SpillOf(long pit)
    {
        if (_spills.TryGetValue(pit, out Spill? spill)) return spill;

        int pi = I(pit);
        int pj = J(pit);
        var seen = new HashSet<long> { pit };
        var heap = new List<long> { pit };
        double highest = double.NegativeInfinity;
        double level = 0d;
        long outlet = NoNode;
        bool breaching = false;

        while (heap.Count > 0)
        {
            long node = Pop(heap);
            if (node != pit)
            {
                long end = Terminal(node);
                if (IsSea(end) || Less(end, pit))
                {
                    outlet = node;
                    if (!breaching) level = Math.Max(highest, D(node));
                    break;
                }
            }

            // Once the flood pops a node LakeReach or more from the pit, the level freezes there.
            // The search then only looks for an outlet, so the lake is bounded by that frozen
            // level rather than by some far rim.
            int reach = Math.Max(Math.Abs(I(node) - pi), Math.Abs(J(node) - pj));
            if (!breaching && reach >= LakeReach)
            {
                level = Math.Max(highest, D(node));
                breaching = true;
            }

            if (!breaching) highest = Math.Max(highest, D(node));

            for (int dir = 0; dir < 8; dir++)
            {
                long next = Step(node, (sbyte)dir);
                if (seen.Contains(next)) continue;
                // While breaching, neighbours at BreachReach or beyond are not queued, so the
                // search runs out with no outlet if none lies closer.
                if (!breaching || Math.Max(Math.Abs(I(next) - pi), Math.Abs(J(next) - pj)) < BreachReach)
                {
                    seen.Add(next);
                    Push(heap, next);
                }
            }
        }

        spill = new Spill
        {
            Level = level,
            Outlet = outlet,
            Breaching = breaching,
            IsLake = outlet == NoNode || level - D(pit) >= MinLakeDepth,
            WaterLevel = Math.Max(_seaLevel, (int)Math.Floor(level))
        };
        _spills[pit] = spill;
        return spill;
    }

    /// <summary>
    /// Breadth-first from the pit over eight neighbours, taking nodes whose height is more than
    /// half a block below the water, that are not sea, and that lie inside LakeReach. The pit
    /// itself is always a member. The set is returned for RimHolds.
    /// </summary>
    private List<long> LakeRegion(long pit, int water, out HashSet<long> inRegion)
    {
        int pi = I(pit);
        int pj = J(pit);
        var region = new List<long>();
        inRegion = new HashSet<long> { pit };
        var open = new Queue<long>();
        open.Enqueue(pit);

        while (open.Count > 0)
        {
            long node = open.Dequeue();
            region.Add(node);
            for (int dir = 0; dir < 8; dir++)
            {
                long next = Step(node, (sbyte)dir);
                if (!inRegion.Contains(next) && D(next) + 0.5 < water && !IsSea(next)
                    && Math.Max(Math.Abs(I(next) - pi), Math.Abs(J(next) - pj)) < LakeReach)
                {
                    inRegion.Add(next);
                    open.Enqueue(next);
                }
            }
        }

        return region;
    }

    /// <summary>
    /// Returns the highest water the rim allows, or int.MaxValue when nothing limits it. An edge
    /// column whose nearest dry node is sea or below water and drains to other water would let the
    /// lake spill, so each wet column beside it caps the water at its ground + MostEmbankment. Any
    /// other edge column caps it by its own ground the same way when a wet column is beside it.
    /// Edge columns whose dry node drains back into this pit are skipped. Example: water 70 and
    /// edge ground 63 next to a wet column gives 63 &lt; 66, so the cap is 67.
    /// </summary>
    private int RimHolds(long pit, List<long> region, HashSet<long> inRegion, int water, ref RimGrid? grid)
    {
        grid ??= NewRimGrid(region);
        // Regions here only shrink, so a different member count means different members and the
        // edge must be found again.
        if (inRegion.Count != grid.Members) FindEdge(grid, region, inRegion);

        int held = int.MaxValue;
        foreach (int cell in grid.Edge)
        {
            int x = cell % grid.Width;
            int z = cell / grid.Width;
            int dry = RimCellOf(grid, x, z, out int k).NearestDry[k];
            if (dry >= 0 && (grid.NodeSea[dry] || grid.NodeD[dry] + 0.5 < water))
            {
                RimWater beyond = grid.NodeSea[dry] ? RimWater.OtherWater : WaterBeyond(grid, dry, pit);
                if (beyond == RimWater.OwnBasin) continue;
                if (beyond == RimWater.OtherWater)
                {
                    HoldBeside(grid, x - 1, z, water, ref held);
                    HoldBeside(grid, x + 1, z, water, ref held);
                    HoldBeside(grid, x, z - 1, water, ref held);
                    HoldBeside(grid, x, z + 1, water, ref held);
                    continue;
                }
            }

            int raw = RimRaw(grid, x, z);
            if (raw < water - MostEmbankment && raw + MostEmbankment < held)
            {
                if (RimWet(grid, x - 1, z, water) || RimWet(grid, x + 1, z, water) || RimWet(grid, x, z - 1, water) || RimWet(grid, x, z + 1, water))
                    held = raw + MostEmbankment;
            }
        }

        return held;
    }

    /// <summary>
    /// Collects Edge, the columns outside the lake that touch columns near it. Version is bumped so
    /// every per-column and per-sub-block stamp from an earlier region goes stale. Only node
    /// squares on the border are scanned: members with a non-member neighbour, and those
    /// neighbours. Inside them, 4×4 sub-blocks SettleBlock can't decide are tested column by
    /// column.
    /// </summary>
    private void FindEdge(RimGrid grid, List<long> region, HashSet<long> inRegion)
    {
        grid.Members = inRegion.Count;
        grid.Version++;
        grid.Edge.Clear();
        Array.Clear(grid.Member, 0, grid.Member.Length);

        foreach (long node in inRegion)
            grid.Member[I(node) - grid.MinI + (J(node) - grid.MinJ) * grid.NodesWide] = true;

        var border = new bool[grid.Member.Length];
        foreach (long node in region)
        {
            int i = I(node) - grid.MinI;
            int j = J(node) - grid.MinJ;
            for (int dir = 0; dir < 8; dir++)
            {
                int next = i + DirX[dir] + (j + DirZ[dir]) * grid.NodesWide;
                if (!grid.Member[next])
                {
                    border[i + j * grid.NodesWide] = true;
                    border[next] = true;
                }
            }
        }

        var settled = new sbyte[EdgeBlocks * EdgeBlocks];
        for (int j = 0; j < grid.NodesDeep; j++)
        {
            for (int i = 0; i < grid.NodesWide; i++)
            {
                if (!border[i + j * grid.NodesWide]) continue;

                int x0 = (grid.MinI + i) * Spacing - grid.MinX;
                int z0 = (grid.MinJ + j) * Spacing - grid.MinZ;
                for (int b = 0; b < settled.Length; b++)
                    settled[b] = SettleBlock(grid, i, j, x0 + b % EdgeBlocks * EdgeBlock, z0 + b / EdgeBlocks * EdgeBlock);

                for (int b = 0; b < settled.Length; b++)
                {
                    int bx = b % EdgeBlocks;
                    int bz = b / EdgeBlocks;
                    int x = x0 + bx * EdgeBlock;
                    int z = z0 + bz * EdgeBlock;
                    bool unsettledNear = settled[b] == 0
                        || bx > 0 && settled[b - 1] == 0
                        || bx < EdgeBlocks - 1 && settled[b + 1] == 0
                        || bz > 0 && settled[b - EdgeBlocks] == 0
                        || bz < EdgeBlocks - 1 && settled[b + EdgeBlocks] == 0;

                    // Undecided sub-blocks and their neighbours are tested in full. Inside one
                    // node square, a near sub-block can't touch an away one: their centres are 4
                    // apart, so the margin differs by at most 8, while the two verdicts are more
                    // than 2 × EdgeSettle (about 8.5) apart.
                    if (unsettledNear)
                    {
                        for (int zz = z; zz < z + EdgeBlock; zz++)
                        for (int xx = x; xx < x + EdgeBlock; xx++)
                            AddIfEdge(grid, xx, zz);
                    }
                    else if (settled[b] <= 0)
                    {
                        int from = x;
                        int to = x + EdgeBlock;
                        if (bx == 0)
                            for (int zz = z; zz < z + EdgeBlock; zz++) AddIfEdge(grid, x, zz);
                        if (bx == EdgeBlocks - 1)
                            for (int zz = z; zz < z + EdgeBlock; zz++) AddIfEdge(grid, x + EdgeBlock - 1, zz);
                        if (bx == 0) from++;
                        if (bx == EdgeBlocks - 1) to--;
                        if (bz == 0)
                            for (int xx = from; xx < to; xx++) AddIfEdge(grid, xx, z);
                        if (bz == EdgeBlocks - 1)
                            for (int xx = from; xx < to; xx++) AddIfEdge(grid, xx, z + EdgeBlock - 1);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A column is an edge when it is not near the lake but one of its four neighbours is. Its
    /// nearest dry node is recorded again because RimNear may have answered from the sub-block
    /// verdict without finding it.
    /// </summary>
    private void AddIfEdge(RimGrid grid, int x, int z)
    {
        if (RimNear(grid, x, z)) return;
        if (RimNear(grid, x - 1, z) || RimNear(grid, x + 1, z) || RimNear(grid, x, z - 1) || RimNear(grid, x, z + 1))
        {
            RimNearestDry(grid, x, z);
            grid.Edge.Add(x + z * grid.Width);
        }
    }

    /// <summary>
    /// Margin at the sub-block centre = distance to the nearest member − distance to the nearest
    /// non-member − LakeCellMargin, over the node's 3×3 neighbourhood. The result is 1 when all
    /// columns are near, -1 when all are away, 0 when undecided, stamped with Version for RimNear.
    /// </summary>
    private sbyte SettleBlock(RimGrid grid, int i, int j, int x0, int z0)
    {
        double cx = grid.MinX + x0 + EdgeBlock / 2d;
        double cz = grid.MinZ + z0 + EdgeBlock / 2d;
        double nearestIn = double.PositiveInfinity;
        double nearestOut = double.PositiveInfinity;

        for (int dj = -1; dj <= 1; dj++)
        {
            for (int di = -1; di <= 1; di++)
            {
                int n = i + di + (j + dj) * grid.NodesWide;
                double dx = grid.NodeX[n] - cx;
                double dz = grid.NodeZ[n] - cz;
                double distance2 = dx * dx + dz * dz;
                if (grid.Member[n]) nearestIn = Math.Min(nearestIn, distance2);
                else nearestOut = Math.Min(nearestOut, distance2);
            }
        }

        double margin = Math.Sqrt(nearestIn) - Math.Sqrt(nearestOut) - LakeCellMargin;
        sbyte settled = margin < -EdgeSettle ? (sbyte)1 : margin > EdgeSettle ? (sbyte)-1 : (sbyte)0;
        int block = x0 / EdgeBlock + z0 / EdgeBlock * (grid.Width / EdgeBlock);
        grid.BlockStamp[block] = grid.Version;
        grid.BlockSettled[block] = settled;
        return settled;
    }

    /// <summary>
    /// Nearest non-member node among the 3×3 nodes around the column's cell, or -1 if all of them
    /// are members.
    /// </summary>
    private void RimNearestDry(RimGrid grid, int x, int z)
    {
        RimCell cell = RimCellOf(grid, x, z, out int k);
        double px = grid.MinX + x + 0.5;
        double pz = grid.MinZ + z + 0.5;
        int i = VoxelMath.FloorDiv(grid.MinX + x, Spacing) - grid.MinI;
        int j = VoxelMath.FloorDiv(grid.MinZ + z, Spacing) - grid.MinJ;
        double nearest = double.PositiveInfinity;
        int dry = -1;

        for (int dj = -1; dj <= 1; dj++)
        {
            for (int di = -1; di <= 1; di++)
            {
                int n = i + di + (j + dj) * grid.NodesWide;
                double dx = grid.NodeX[n] - px;
                double dz = grid.NodeZ[n] - pz;
                double distance2 = dx * dx + dz * dz;
                if (!grid.Member[n] && distance2 < nearest)
                {
                    nearest = distance2;
                    dry = n;
                }
            }
        }

        cell.NearestDry[k] = dry;
    }

    /// <summary>
    /// The column window covers the region's node cells plus one cell each side; the node window
    /// reaches three nodes past the region. That way every 3×3 search around a window column, and
    /// every neighbour of a region node, has an entry. Example: region i 10 to 12 gives columns
    /// from x = 288, 160 wide, and nodes 7 to 15. Node positions, heights and sea flags are copied
    /// in once.
    /// </summary>
    private RimGrid NewRimGrid(List<long> region)
    {
        int minI = int.MaxValue;
        int maxI = int.MinValue;
        int minJ = int.MaxValue;
        int maxJ = int.MinValue;
        foreach (long node in region)
        {
            minI = Math.Min(minI, I(node));
            maxI = Math.Max(maxI, I(node));
            minJ = Math.Min(minJ, J(node));
            maxJ = Math.Max(maxJ, J(node));
        }

        var grid = new RimGrid
        {
            MinX = (minI - 1) * Spacing,
            MinZ = (minJ - 1) * Spacing,
            Width = (maxI - minI + 3) * Spacing,
            Depth = (maxJ - minJ + 3) * Spacing,
            MinI = minI - 3,
            MinJ = minJ - 3,
            NodesWide = maxI - minI + 7,
            NodesDeep = maxJ - minJ + 7
        };

        int count = grid.NodesWide * grid.NodesDeep;
        grid.Cells = new RimCell[count];
        grid.BlockStamp = new int[grid.Width / EdgeBlock * (grid.Depth / EdgeBlock)];
        grid.BlockSettled = new sbyte[grid.BlockStamp.Length];
        grid.NodeX = new double[count];
        grid.NodeZ = new double[count];
        grid.NodeD = new double[count];
        grid.NodeSea = new bool[count];
        grid.Member = new bool[count];

        for (int j = 0; j < grid.NodesDeep; j++)
        {
            for (int i = 0; i < grid.NodesWide; i++)
            {
                Tile tile = Locate(grid.MinI + i, grid.MinJ + j, out int index);
                int n = i + j * grid.NodesWide;
                grid.NodeX[n] = tile.X[index];
                grid.NodeZ[n] = tile.Z[index];
                grid.NodeD[n] = tile.D[index];
                grid.NodeSea[n] = IsSea(Key(grid.MinI + i, grid.MinJ + j));
            }
        }

        return grid;
    }

    /// <summary>
    /// A column is near the lake when its distance to the nearest member node is at most the
    /// distance to the nearest non-member plus LakeCellMargin. Columns outside the window are never
    /// near. A settled sub-block answers first, then the column's own stamp; the nearest dry node
    /// is stored as a side result.
    /// </summary>
    private bool RimNear(RimGrid grid, int x, int z)
    {
        if (x < 0 || z < 0 || x >= grid.Width || z >= grid.Depth) return false;

        int block = x / EdgeBlock + z / EdgeBlock * (grid.Width / EdgeBlock);
        if (grid.BlockStamp[block] == grid.Version && grid.BlockSettled[block] != 0)
            return grid.BlockSettled[block] > 0;

        RimCell cell = RimCellOf(grid, x, z, out int k);
        if (cell.Stamp[k] == grid.Version) return cell.Near[k];
        cell.Stamp[k] = grid.Version;

        double px = grid.MinX + x + 0.5;
        double pz = grid.MinZ + z + 0.5;
        int i = VoxelMath.FloorDiv(grid.MinX + x, Spacing) - grid.MinI;
        int j = VoxelMath.FloorDiv(grid.MinZ + z, Spacing) - grid.MinJ;
        double nearestIn = double.PositiveInfinity;
        double nearestOut = double.PositiveInfinity;
        int dry = -1;

        for (int dj = -1; dj <= 1; dj++)
        {
            for (int di = -1; di <= 1; di++)
            {
                int n = i + di + (j + dj) * grid.NodesWide;
                double dx = grid.NodeX[n] - px;
                double dz = grid.NodeZ[n] - pz;
                double distance2 = dx * dx + dz * dz;
                if (grid.Member[n])
                {
                    nearestIn = Math.Min(nearestIn, distance2);
                }
                else if (distance2 < nearestOut)
                {
                    nearestOut = distance2;
                    dry = n;
                }
            }
        }

        cell.NearestDry[k] = dry;
        cell.Near[k] = Math.Sqrt(nearestIn) <= Math.Sqrt(nearestOut) + LakeCellMargin;
        return cell.Near[k];
    }

    /// <summary>
    /// Classifies where a dry node's drainage ends: back in this pit, at dry land, or at sea or
    /// another lake.
    /// </summary>
    private RimWater WaterBeyond(RimGrid grid, int n, long pit)
    {
        long node = Key(grid.MinI + n % grid.NodesWide, grid.MinJ + n / grid.NodesWide);
        long end = Terminal(node);
        if (end == pit) return RimWater.OwnBasin;
        if (!IsSea(end) && !SpillOf(end).IsLake) return RimWater.Dry;
        return RimWater.OtherWater;
    }

    /// <summary>
    /// Lowers `held` to ground + MostEmbankment for a wet column lying more than MostEmbankment
    /// below the water.
    /// </summary>
    private void HoldBeside(RimGrid grid, int x, int z, int water, ref int held)
    {
        if (!RimWet(grid, x, z, water)) return;
        int raw = RimRaw(grid, x, z);
        if (raw < water - MostEmbankment && raw + MostEmbankment < held) held = raw + MostEmbankment;
    }

    /// <summary>
    /// Wet means near the lake and with ground below the water level.
    /// </summary>
    private bool RimWet(RimGrid grid, int x, int z, int water) => RimNear(grid, x, z) && RimRaw(grid, x, z) < water;

    /// <summary>
    /// Raw ground of a window column, sampled once and kept across versions because it does not
    /// depend on the region.
    /// </summary>
    private int RimRaw(RimGrid grid, int x, int z)
    {
        RimCell cell = RimCellOf(grid, x, z, out int k);
        if (!cell.Read[k])
        {
            cell.Raw[k] = _ground(_height(grid.MinX + x, grid.MinZ + z));
            cell.Read[k] = true;
        }

        return cell.Raw[k];
    }

    /// <summary>
    /// Splits window coordinates into a 32×32 RimCell, created on first touch, and an offset inside
    /// it. x and z must lie inside the window.
    /// </summary>
    private static RimCell RimCellOf(RimGrid grid, int x, int z, out int k)
    {
        int cx = x / Spacing;
        int cz = z / Spacing;
        k = x - cx * Spacing + (z - cz * Spacing) * Spacing;
        int cell = cx + cz * (grid.Width / Spacing);
        return grid.Cells[cell] ??= new RimCell();
    }

    /// <summary>
    /// Binary min-heap in a List ordered by Less: the new node sifts up while it is below its
    /// parent.
    /// </summary>
    private void Push(List<long> heap, long node)
    {
        heap.Add(node);
        int at = heap.Count - 1;
        while (at > 0)
        {
            int parent = (at - 1) / 2;
            if (!Less(heap[at], heap[parent])) break;
            (heap[at], heap[parent]) = (heap[parent], heap[at]);
            at = parent;
        }
    }

    /// <summary>
    /// Moves the last entry to the root and sifts it down. The heap must not be empty.
    /// </summary>
    private long Pop(List<long> heap)
    {
        long top = heap[0];
        int last = heap.Count - 1;
        heap[0] = heap[last];
        heap.RemoveAt(last);

        int at = 0;
        while (true)
        {
            int left = 2 * at + 1;
            int right = left + 1;
            int least = at;
            if (left < heap.Count && Less(heap[left], heap[least])) least = left;
            if (right < heap.Count && Less(heap[right], heap[least])) least = right;
            if (least == at) break;
            (heap[at], heap[least]) = (heap[least], heap[at]);
            at = least;
        }

        return top;
    }

    /// <summary>
    /// Second stage. Each node of this tile gets the highest lake covering it and the pit that owns
    /// that lake, found by scanning every pit in the 5×5 tiles around. Flooding those pits builds
    /// and floods the tiles around them too.
    /// </summary>
    private Tile Linked(int ti, int tj)
    {
        Tile tile = TileAt(ti, tj);
        if (tile.Linked) return tile;

        for (int tz = tj - TileReach; tz <= tj + TileReach; tz++)
        {
            for (int tx = ti - TileReach; tx <= ti + TileReach; tx++)
            {
                for (int row = 0; row < TileNodes; row++)
                {
                    for (int col = 0; col < TileNodes; col++)
                    {
                        long node = Key(tx * TileNodes + col, tz * TileNodes + row);
                        if (Down(node) != PitDir) continue;

                        Pit pit = PitAt(node);
                        if (!pit.IsLake) continue;

                        foreach (long member in pit.Region)
                        {
                            // Where lakes overlap the higher water wins, and on equal levels the
                            // first one found stays.
                            if (InTile(member, ti, tj, out int index) && pit.WaterLevel > tile.LakeLevel[index])
                            {
                                tile.LakeLevel[index] = pit.WaterLevel;
                                tile.LakePit[index] = node;
                            }
                        }
                    }
                }
            }
        }

        tile.Linked = true;
        return tile;
    }

    /// <summary>
    /// Third stage. For each node of this tile it lists every pit way passing through and the
    /// node's position along that way; Out uses these lists to route flow.
    /// </summary>
    private Tile Ways(int ti, int tj)
    {
        Tile tile = Linked(ti, tj);
        if (tile.WaysKnown) return tile;

        var through = new Dictionary<int, List<Through>>();
        for (int tz = tj - TileReach; tz <= tj + TileReach; tz++)
        {
            for (int tx = ti - TileReach; tx <= ti + TileReach; tx++)
            {
                for (int row = 0; row < TileNodes; row++)
                {
                    for (int col = 0; col < TileNodes; col++)
                    {
                        long node = Key(tx * TileNodes + col, tz * TileNodes + row);
                        if (Down(node) != PitDir) continue;

                        Pit pit = Wayed(node);
                        if (pit.Chain == null) continue;

                        for (int k = 0; k < pit.Chain.Count; k++)
                        {
                            if (!InTile(pit.Chain[k], ti, tj, out int index)) continue;
                            if (!through.TryGetValue(index, out List<Through>? passing))
                                through[index] = passing = new List<Through>();
                            passing.Add(new Through { Pit = pit, K = k });
                        }
                    }
                }
            }
        }

        tile.Through = through;
        tile.WaysKnown = true;
        return tile;
    }

    /// <summary>
    /// Fourth stage. For each node of this tile it lists the pits within JumpTiles whose Out skips
    /// more than one node to land there, meaning lake pits sent to a way start, so Upstream can
    /// find inflows that are not neighbours.
    /// </summary>
    private Tile Jumps(int ti, int tj)
    {
        Tile tile = Ways(ti, tj);
        if (tile.JumpsKnown) return tile;

        var inflows = new Dictionary<int, List<long>>();
        for (int tz = tj - JumpTiles; tz <= tj + JumpTiles; tz++)
        {
            for (int tx = ti - JumpTiles; tx <= ti + JumpTiles; tx++)
            {
                for (int row = 0; row < TileNodes; row++)
                {
                    for (int col = 0; col < TileNodes; col++)
                    {
                        long node = Key(tx * TileNodes + col, tz * TileNodes + row);
                        if (Down(node) != PitDir) continue;

                        long next = Out(node);
                        if (next != NoNode && Math.Max(Math.Abs(I(next) - I(node)), Math.Abs(J(next) - J(node))) > 1
                            && InTile(next, ti, tj, out int index))
                        {
                            if (!inflows.TryGetValue(index, out List<long>? from))
                                inflows[index] = from = new List<long>();
                            from.Add(node);
                        }
                    }
                }
            }
        }

        tile.Inflows = inflows;
        tile.JumpsKnown = true;
        return tile;
    }

    private Tile JumpsTileOf(long node, out int index)
    {
        int i = I(node);
        int j = J(node);
        int ti = VoxelMath.FloorDiv(i, TileNodes);
        int tj = VoxelMath.FloorDiv(j, TileNodes);
        index = i - ti * TileNodes + (j - tj * TileNodes) * TileNodes;
        return Jumps(ti, tj);
    }

    /// <summary>
    /// Level a pit's water starts from: the lake surface, or for a dry pit its ground less
    /// Incision.
    /// </summary>
    private int StartLevel(Pit pit) => !pit.IsLake ? GroundOf(pit.Node) - Incision : pit.WaterLevel;

    /// <summary>
    /// Ties are broken by Less, so no two pits count as equal and AliveOf and Out get a strict
    /// order.
    /// </summary>
    private bool LowerWater(int level, long pitNode, int thanLevel, long thanPitNode) =>
        level == thanLevel ? Less(pitNode, thanPitNode) : level < thanLevel;

    private bool LowerPit(Pit a, Pit b) => LowerWater(StartLevel(a), a.Node, StartLevel(b), b.Node);

    /// <summary>
    /// A pit lying under a lake owned by another pit is drowned, and its own way is not used.
    /// </summary>
    private bool Drowned(Pit pit)
    {
        Tile tile = LinkedTileOf(pit.Node, out int index);
        return tile.LakeLevel[index] != NoLevel && tile.LakePit[index] != pit.Node;
    }

    /// <summary>
    /// Number of leading chain nodes in use. Where a lower pit's way passes the same node and
    /// continues past it, this chain ends one node later and joins the lower way. Example: a chain
    /// of 10 crossed at k = 3 gives 4, so Out follows this chain at positions 0 to 2 and hands
    /// position 3 to the lower way. Recursion only goes to strictly lower pits, so it ends. The
    /// result is memoised in Alive.
    /// </summary>
    private int AliveOf(Pit pit)
    {
        if (pit.Alive >= 0) return pit.Alive;

        int alive = 0;
        if (pit.Chain != null && !Drowned(pit))
        {
            alive = pit.Chain.Count;
            for (int k = 0; k < pit.Chain.Count - 1 && alive == pit.Chain.Count; k++)
            {
                if (!WaysTileOf(pit.Chain[k], out int index).Through!.TryGetValue(index, out List<Through>? passing)) continue;
                foreach (Through other in passing)
                {
                    if (other.Pit != pit && LowerPit(other.Pit, pit) && other.K < AliveOf(other.Pit) - 1)
                    {
                        alive = k + 1;
                        break;
                    }
                }
            }
        }

        pit.Alive = alive;
        return alive;
    }

    /// <summary>
    /// From a lake's pit, follows the owning lake of each drowned pit for up to 16 hops and returns
    /// the first pit with a live way, or null.
    /// </summary>
    private Pit? LakeWay(long lakePitNode)
    {
        Pit pit = Wayed(lakePitNode);
        for (int k = 0; k < 16; k++)
        {
            if (AliveOf(pit) > 0) return pit;
            if (!Drowned(pit)) return null;
            Tile tile = LinkedTileOf(pit.Node, out int index);
            pit = Wayed(tile.LakePit[index]);
        }

        return null;
    }

    /// <summary>
    /// Downstream node, cached together with whether a way chose it. A live way through the node
    /// comes first, taking the lowest pit's when several pass; then steepest descent; then, for a
    /// pit under a lake, a jump to that lake's way start. Sea nodes and pits with no usable lake
    /// way get NoNode.
    /// </summary>
    private long Out(long node)
    {
        Tile tile = WaysTileOf(node, out int index);
        if (tile.OutKnown[index]) return tile.OutTo[index];

        long next = NoNode;
        Pit? way = null;
        int step = 0;
        if (tile.Through!.TryGetValue(index, out List<Through>? passing))
        {
            foreach (Through through in passing)
            {
                if (through.K < AliveOf(through.Pit) - 1 && (way == null || LowerPit(through.Pit, way)))
                {
                    way = through.Pit;
                    step = through.K;
                }
            }
        }

        if (way != null)
        {
            next = way.Chain![step + 1];
        }
        else
        {
            sbyte dir = Down(node);
            if (dir >= 0)
            {
                next = Step(node, dir);
            }
            else if (dir == PitDir && tile.LakeLevel[index] != NoLevel)
            {
                Pit? lakeWay = LakeWay(tile.LakePit[index]);
                // The jump must go to a different node within JumpTiles tiles, the reach Jumps
                // scans when it lists inflows.
                if (lakeWay != null && lakeWay.Chain![0] != node && TilesApart(node, lakeWay.Chain[0]) <= JumpTiles)
                    next = lakeWay.Chain[0];
            }
        }

        tile.OutTo[index] = next;
        tile.OutByWay[index] = way != null;
        tile.OutKnown[index] = true;
        return next;
    }

    /// <summary>
    /// Chebyshev distance between the tiles of two nodes.
    /// </summary>
    private static int TilesApart(long a, long b) =>
        Math.Max(Math.Abs(VoxelMath.FloorDiv(I(a), TileNodes) - VoxelMath.FloorDiv(I(b), TileNodes)),
            Math.Abs(VoxelMath.FloorDiv(J(a), TileNodes) - VoxelMath.FloorDiv(J(b), TileNodes)));

    /// <summary>
    /// Out's answer only when a way chose it; plain descent gives NoNode.
    /// </summary>
    private long WayOut(long node)
    {
        long next = Out(node);
        return !Locate(node, out int index).OutByWay[index] ? NoNode : next;
    }

    private Tile WaysTileOf(long node, out int index)
    {
        int i = I(node);
        int j = J(node);
        int ti = VoxelMath.FloorDiv(i, TileNodes);
        int tj = VoxelMath.FloorDiv(j, TileNodes);
        index = i - ti * TileNodes + (j - tj * TileNodes) * TileNodes;
        return Ways(ti, tj);
    }

    private Pit Wayed(long node)
    {
        Pit pit = PitAt(node);
        if (!pit.WayKnown) Way(pit);
        return pit;
    }

    private int GroundOf(long node) => Locate(node, out int index).Ground[index];

    /// <summary>
    /// Where plain descent from the node first meets water: the first lake-covered node (its level
    /// and pit), the sea, or a pit (its ground less Incision). Cached per node, with FirstKind 0
    /// unknown, 1 land, 2 sea. After 4096 steps it gives no level and no pit.
    /// </summary>
    private void FirstWater(long node, out int level, out long endPit, out bool sea)
    {
        Tile tile = Locate(node, out int index);
        if (tile.FirstKind[index] == 0)
        {
            long current = node;
            int foundLevel = NoLevel;
            long foundPit = NoNode;
            byte kind = 1;
            for (int k = 0; k < 4096; k++)
            {
                Tile linked = LinkedTileOf(current, out int linkedIndex);
                if (linked.LakeLevel[linkedIndex] != NoLevel)
                {
                    foundLevel = linked.LakeLevel[linkedIndex];
                    foundPit = linked.LakePit[linkedIndex];
                    break;
                }

                sbyte dir = Down(current);
                if (dir == SeaDir)
                {
                    kind = 2;
                    break;
                }

                if (dir == PitDir)
                {
                    foundLevel = linked.Ground[linkedIndex] - Incision;
                    foundPit = current;
                    break;
                }

                current = Step(current, dir);
            }

            tile.FirstLevel[index] = foundLevel;
            tile.FirstPit[index] = foundPit;
            tile.FirstKind[index] = kind;
        }

        level = tile.FirstLevel[index];
        endPit = tile.FirstPit[index];
        sea = tile.FirstKind[index] == 2;
    }

    /// <summary>
    /// Breach path of the pit, from a priority flood (lowest first) seeded with every region node.
    /// A node outside the region ends the search if it is sea, drains to sea, or drains to a
    /// different pit whose water is lower by LowerWater. The chain runs back through cameFrom from
    /// that node to a region node and is reversed to start there. With no end, Chain stays null.
    /// </summary>
    private void Way(Pit pit)
    {
        pit.WayKnown = true;
        pit.Chain = null;
        int pi = I(pit.Node);
        int pj = J(pit.Node);
        int start = StartLevel(pit);
        var cameFrom = new Dictionary<long, long>();
        var heap = new List<long>();

        foreach (long node in pit.Region)
        {
            cameFrom[node] = NoNode;
            Push(heap, node);
        }

        long end = NoNode;
        while (heap.Count > 0 && end == NoNode)
        {
            long node = Pop(heap);
            if (cameFrom[node] != NoNode)
            {
                if (IsSea(node))
                {
                    end = node;
                }
                else
                {
                    FirstWater(node, out int level, out long endPit, out bool sea);
                    if (sea || endPit != NoNode && endPit != pit.Node && LowerWater(level, endPit, start, pit.Node))
                        end = node;
                }

                if (end != NoNode) break;
            }

            // Nodes at BreachReach or beyond can end the search but are not expanded.
            if (Math.Max(Math.Abs(I(node) - pi), Math.Abs(J(node) - pj)) >= BreachReach) continue;

            for (int dir = 0; dir < 8; dir++)
            {
                long next = Step(node, (sbyte)dir);
                if (cameFrom.ContainsKey(next)) continue;

                // A diagonal step is taken only when both orthogonal nodes beside it are higher
                // than both of its ends; otherwise the way has to go round.
                if (dir >= 4)
                {
                    long sideI = Key(I(node) + DirX[dir], J(node));
                    long sideJ = Key(I(node), J(node) + DirZ[dir]);
                    if (!Less(node, sideI) || !Less(next, sideI) || !Less(node, sideJ) || !Less(next, sideJ)) continue;
                }

                cameFrom[next] = node;
                if (!IsSea(next))
                {
                    FirstWater(next, out int nextLevel, out long nextPit, out bool nextSea);
                    // A neighbour draining into another pit is not queued when that water stands
                    // too high. For a lake this means above this pit's start level; for a dry pit,
                    // a floor above the neighbour's own floor unless that pit is lower by
                    // LowerWater. cameFrom is set first, so a skipped node is never tried again.
                    if (!nextSea && nextPit != NoNode && nextPit != pit.Node)
                    {
                        if (LinkedTileOf(next, out int linkedIndex).LakeLevel[linkedIndex] != NoLevel)
                        {
                            if (nextLevel > start) continue;
                        }
                        else if (nextLevel > GroundOf(next) - Incision && !LowerWater(nextLevel, nextPit, start, pit.Node))
                        {
                            continue;
                        }
                    }
                }

                Push(heap, next);
            }
        }

        if (end == NoNode) return;

        var chain = new List<long>();
        long at = end;
        while (true)
        {
            chain.Add(at);
            if (cameFrom[at] == NoNode) break;
            at = cameFrom[at];
        }

        chain.Reverse();
        pit.Chain = chain;
    }

    /// <summary>
    /// Local index of a node within tile (ti, tj), and whether it lies inside that tile.
    /// </summary>
    private static bool InTile(long node, int ti, int tj, out int index)
    {
        int i = I(node) - ti * TileNodes;
        int j = J(node) - tj * TileNodes;
        index = i + j * TileNodes;
        return i >= 0 && i < TileNodes && j >= 0 && j < TileNodes;
    }

    private Tile LinkedTileOf(long node, out int index)
    {
        int i = I(node);
        int j = J(node);
        int ti = VoxelMath.FloorDiv(i, TileNodes);
        int tj = VoxelMath.FloorDiv(j, TileNodes);
        index = i - ti * TileNodes + (j - tj * TileNodes) * TileNodes;
        return Linked(ti, tj);
    }

    private int LakeLevelOf(long node) => LinkedTileOf(node, out int index).LakeLevel[index];

    /// <summary>
    /// Neighbours whose Out is this node, then inflows that jump here. Calling Out on the
    /// neighbours can build Ways stages for their tiles.
    /// </summary>
    private void Upstream(long node, List<long> into)
    {
        into.Clear();
        for (int dir = 0; dir < 8; dir++)
        {
            long from = Key(I(node) - DirX[dir], J(node) - DirZ[dir]);
            if (Out(from) == node) into.Add(from);
        }

        if (JumpsTileOf(node, out int index).Inflows!.TryGetValue(index, out List<long>? jumps))
            into.AddRange(jumps);
    }

    private static bool Beside(long a, long b) => Math.Max(Math.Abs(I(a) - I(b)), Math.Abs(J(a) - J(b))) == 1;

    /// <summary>
    /// Iterative post-order walk over Upstream: the first visit queues unresolved upstream nodes
    /// and the second computes from them, with Acc 0 marking unresolved since a real catchment is
    /// at least 1. Level is the lower of the node's own floor and its upstream rivers' levels,
    /// capped by ChannelCap for rivers and never below sea level; a lake level replaces it under a
    /// lake, and sea level replaces it at sea. Flow sums upstream flow.
    /// </summary>
    private void Resolve(long node)
    {
        if (Locate(node, out int nodeIndex).Acc[nodeIndex] != 0) return;

        var stack = new Stack<long>();
        var entered = new HashSet<long>();
        var upstream = new List<long>();
        stack.Push(node);

        while (stack.Count > 0)
        {
            long current = stack.Peek();
            Tile tile = Locate(current, out int index);
            if (tile.Acc[index] != 0)
            {
                stack.Pop();
                continue;
            }

            Upstream(current, upstream);
            if (entered.Add(current))
            {
                foreach (long up in upstream)
                {
                    if (Locate(up, out int upIndex).Acc[upIndex] == 0 && !entered.Contains(up)) stack.Push(up);
                }

                continue;
            }

            stack.Pop();
            int acc = 1;
            int level = tile.Ground[index] - Incision;
            long flow = 0L;
            foreach (long up in upstream)
            {
                Tile upTile = Locate(up, out int upIndex);
                // Capped at 2^30 − 1 so sums over many upstream nodes stay within int.
                acc = Math.Min(1073741823, acc + upTile.Acc[upIndex]);
                if (upTile.Acc[upIndex] >= RiverCatchment) level = Math.Min(level, upTile.Level[upIndex]);
                flow += upTile.Flow[upIndex];
            }

            if (acc >= RiverCatchment && !IsSea(current)) level = Math.Min(level, ChannelCap(current, upstream, acc));
            level = Math.Max(level, _seaLevel);
            int lake = LakeLevelOf(current);
            if (lake != NoLevel) level = lake;
            if (IsSea(current)) level = _seaLevel;

            tile.Acc[index] = acc;
            tile.Level[index] = level;

            // A river node with no river upstream is a head. If it reaches the sea it adds spring
            // flow, which is where all flow originates.
            if (acc >= RiverCatchment && lake == NoLevel && !IsSea(current) && ReachesSea(current))
            {
                bool fed = false;
                foreach (long up in upstream) fed |= IsRiver(up);
                if (!fed) flow += SpringFlowOf(acc);
            }

            tile.Flow[index] = flow;
        }
    }

    private int Catchment(long node)
    {
        Resolve(node);
        return Locate(node, out int index).Acc[index];
    }

    private int Level(long node)
    {
        Resolve(node);
        return Locate(node, out int index).Level[index];
    }

    /// <summary>
    /// Lowest ground along the channel's curved path near the node. It covers the second half of
    /// each river-size upstream segment ending here and the first half of the segment leaving, so
    /// each segment's ground is split at its midpoint between its two nodes. An upstream lake node
    /// contributes its whole segment at its own width.
    /// </summary>
    private int ChannelCap(long node, List<long> upstream, int acc)
    {
        int cap = int.MaxValue;
        for (int k = 0; k < upstream.Count; k++)
        {
            long up = upstream[k];
            if (!Beside(up, node) || Catchment(up) < RiverCatchment) continue;

            if (LakeLevelOf(up) != NoLevel)
                cap = Math.Min(cap, CurveCap(up, up, node, AfterOf(node), HalfWidthOfNode(up), 0d, 1d));
            else
                cap = Math.Min(cap, CurveCap(MainUpstream(up), up, node, AfterOf(node), HalfWidthOf(Catchment(up)), 0.5, 1d));
        }

        long down = Out(node);
        if (down != NoNode && Beside(node, down))
            cap = Math.Min(cap, CurveCap(MainUpstream(node), node, down, AfterOf(down), HalfWidthOf(acc), 0d, 0.5));

        return cap;
    }

    /// <summary>
    /// Fourth control point for a segment ending at target: the next node downstream, or target
    /// itself at sea, in a lake, or at a dead end.
    /// </summary>
    private long AfterOf(long target)
    {
        if (IsSea(target) || LakeLevelOf(target) != NoLevel) return target;
        long next = Out(target);
        return next == NoNode ? target : next;
    }

    /// <summary>
    /// Samples the Catmull-Rom spline through from and to, with before and after as outer control
    /// points, from s0 to s1, about every 2 blocks and at least 2 steps. A 32-block chord over half
    /// its span gives 8 steps. Each sample tests five points across, at 0, ± half and ± full reach
    /// (half width + 1.5); the lowest ground not under a lake is the cap, or int.MaxValue if all
    /// are under lakes.
    /// </summary>
    private int CurveCap(long before, long from, long to, long after, double halfWidth, double s0, double s1)
    {
        Tile beforeTile = Locate(before, out int beforeIndex);
        Tile fromTile = Locate(from, out int fromIndex);
        Tile toTile = Locate(to, out int toIndex);
        Tile afterTile = Locate(after, out int afterIndex);
        double x0 = beforeTile.X[beforeIndex];
        double z0 = beforeTile.Z[beforeIndex];
        double x1 = fromTile.X[fromIndex];
        double z1 = fromTile.Z[fromIndex];
        double x2 = toTile.X[toIndex];
        double z2 = toTile.Z[toIndex];
        double x3 = afterTile.X[afterIndex];
        double z3 = afterTile.Z[afterIndex];

        double length = Math.Sqrt((x2 - x1) * (x2 - x1) + (z2 - z1) * (z2 - z1));
        int steps = Math.Max(2, (int)Math.Ceiling(length * (s1 - s0) / 2d));
        double reach = halfWidth + 1.5;
        int cap = int.MaxValue;

        for (int k = 0; k <= steps; k++)
        {
            double t = s0 + (s1 - s0) * k / steps;
            double t2 = t * t;
            double t3 = t2 * t;
            double px = 0.5 * (2d * x1 + (x2 - x0) * t + (2d * x0 - 5d * x1 + 4d * x2 - x3) * t2 + (3d * x1 - x0 - 3d * x2 + x3) * t3);
            double pz = 0.5 * (2d * z1 + (z2 - z0) * t + (2d * z0 - 5d * z1 + 4d * z2 - z3) * t2 + (3d * z1 - z0 - 3d * z2 + z3) * t3);
            double tx = 0.5 * (x2 - x0 + 2d * (2d * x0 - 5d * x1 + 4d * x2 - x3) * t + 3d * (3d * x1 - x0 - 3d * x2 + x3) * t2);
            double tz = 0.5 * (z2 - z0 + 2d * (2d * z0 - 5d * z1 + 4d * z2 - z3) * t + 3d * (3d * z1 - z0 - 3d * z2 + z3) * t2);
            double tangent = Math.Sqrt(tx * tx + tz * tz);
            double nx = tangent > 0d ? -tz / tangent : 0d;
            double nz = tangent > 0d ? tx / tangent : 0d;

            for (int side = -2; side <= 2; side++)
            {
                double sx = px + nx * reach * side * 0.5;
                double sz = pz + nz * reach * side * 0.5;
                int ground = _ground(_height(sx, sz));
                if (ground < cap && !UnderALake(sx, sz, ground)) cap = ground;
            }
        }

        return cap;
    }

    /// <summary>
    /// Node-level lake test for a point over the 5×5 cells around it: the nearest lake node is
    /// within LakeCellMargin of the nearest dry one, and the ground is below that lake's level.
    /// </summary>
    private bool UnderALake(double px, double pz, int ground)
    {
        int ni = VoxelMath.FloorDiv((int)Math.Floor(px), Spacing);
        int nj = VoxelMath.FloorDiv((int)Math.Floor(pz), Spacing);
        double nearestLake = double.PositiveInfinity;
        double nearestDry = double.PositiveInfinity;
        int level = 0;

        for (int dj = -2; dj <= 2; dj++)
        {
            for (int di = -2; di <= 2; di++)
            {
                Tile tile = LinkedTileOf(Key(ni + di, nj + dj), out int index);
                double dx = tile.X[index] - px;
                double dz = tile.Z[index] - pz;
                double distance = Math.Sqrt(dx * dx + dz * dz);
                if (tile.LakeLevel[index] == NoLevel)
                {
                    nearestDry = Math.Min(nearestDry, distance);
                }
                else if (distance < nearestLake)
                {
                    nearestLake = distance;
                    level = tile.LakeLevel[index];
                }
            }
        }

        return nearestLake <= nearestDry + LakeCellMargin && ground < level;
    }

    /// <summary>
    /// 1000 per catchment node up to 120 nodes, so at most 120000.
    /// </summary>
    public static long SpringFlowOf(int catchment) => SpringFlowPerNode * Math.Min(catchment, 120);

    private long FlowOf(long node)
    {
        Resolve(node);
        return Locate(node, out int index).Flow[index];
    }

    /// <summary>
    /// Head over the crest in eighths of a block: flow × 1e-5 per block of width (2 × half width −
    /// CrestNarrower, at least 1), raised to 2/3, times 4, rounded, at least 1. Example: flow
    /// 120000 at half width 1 gives 1.2 / 1.2 = 1, so head8 is 4. Zero flow gives 0.
    /// </summary>
    private static int Head8Of(long flow, double halfWidth)
    {
        if (flow <= 0L) return 0;
        double perWidth = flow * 1e-05 / Math.Max(1d, 2d * halfWidth - CrestNarrower);
        return Math.Max(1, (int)Math.Round(4d * Math.Pow(perWidth, 2d / 3d)));
    }

    private int RiverHead8(long node) => Head8Of(FlowOf(node), HalfWidthOfNode(node));

    /// <summary>
    /// Head of the lake covering the node, taken from its owning pit; 0 when there is no owner.
    /// </summary>
    private int LakeHead8(long lakeNode)
    {
        if (lakeNode == NoNode) return 0;
        long pitNode = LinkedTileOf(lakeNode, out int index).LakePit[index];
        return pitNode != NoNode ? PitHead8(Wayed(pitNode)) : 0;
    }

    /// <summary>
    /// Head at a lake's outflow. If the water just below the mouth stands at or above this lake's
    /// level, whether another lake or a backed river, that water's head is used, since it sets the
    /// outflow. The recursion stops after 8 steps and then falls back to the mouth's own head.
    /// </summary>
    private int PitHead8(Pit pit)
    {
        if (AliveOf(pit) == 0) return 0;

        long mouth = pit.Chain![0];
        long next = Out(mouth);
        if (next != NoNode && _headDepth < 8 && !IsSea(next))
        {
            Tile tile = LinkedTileOf(next, out int index);
            bool lake = tile.LakeLevel[index] != NoLevel;
            bool backs = lake
                ? tile.LakePit[index] != pit.Node && tile.LakeLevel[index] >= pit.WaterLevel
                : IsRiver(next) && RiverLevel(next) >= pit.WaterLevel;
            if (backs)
            {
                _headDepth++;
                int head8 = lake ? LakeHead8(next) : NodeHead8(next);
                _headDepth--;
                return head8;
            }
        }

        return Head8Of(FlowOf(mouth), HalfWidthOfNode(mouth));
    }

    /// <summary>
    /// Flow leaving through the live way's first node, or the pit's own flow when no way is live.
    /// </summary>
    private long LakeFlowOf(long lakePitNode)
    {
        Pit pit = Wayed(lakePitNode);
        return AliveOf(pit) <= 0 ? FlowOf(lakePitNode) : FlowOf(pit.Chain![0]);
    }

    /// <summary>
    /// A node backed up to or above its own level takes the head of the lake backing it; otherwise
    /// it takes its own river head.
    /// </summary>
    private int NodeHead8(long node)
    {
        int backwater = Backwater(node);
        if (backwater != NoLevel && backwater >= Level(node))
        {
            Tile tile = Locate(node, out int index);
            return LakeHead8(tile.BackwaterNode[index]);
        }

        return RiverHead8(node);
    }

    /// <summary>
    /// River level raised to the backwater level when a lake lies downstream.
    /// </summary>
    private int RiverLevel(long node)
    {
        int level = Level(node);
        int backwater = Backwater(node);
        return backwater != NoLevel ? Math.Max(level, backwater) : level;
    }

    /// <summary>
    /// Follows Out to the first lake-covered node and returns its level, or NoLevel at sea or a
    /// dead end. Like Terminal, it caches the answer and the lake node on every node it passed.
    /// </summary>
    private int Backwater(long node)
    {
        List<long> path = RentList();
        long current = node;
        long lakeNode = NoNode;
        int level;

        while (true)
        {
            Tile tile = Locate(current, out int index);
            int known = tile.Backwater[index];
            if (known != BackwaterNotKnown)
            {
                level = known;
                lakeNode = tile.BackwaterNode[index];
                break;
            }

            path.Add(current);
            level = LakeLevelOf(current);
            if (level != NoLevel)
            {
                lakeNode = current;
                break;
            }

            if (IsSea(current)) break;

            long next = Out(current);
            if (next == NoNode) break;
            current = next;
        }

        foreach (long passed in path)
        {
            Tile tile = Locate(passed, out int index);
            tile.Backwater[index] = level;
            tile.BackwaterNode[index] = lakeNode;
        }

        ReturnList(path);
        return level;
    }

    /// <summary>
    /// Not sea, not under a lake, catchment of at least RiverCatchment, and drains to the sea.
    /// </summary>
    private bool IsRiver(long node) =>
        !IsSea(node) && LakeLevelOf(node) == NoLevel && Catchment(node) >= RiverCatchment && ReachesSea(node);

    /// <summary>
    /// Follows Out until the sea (1) or a dead end (-1), treating more than RingGuard steps as a
    /// dead end, and caches the verdict on every passed node.
    /// </summary>
    private bool ReachesSea(long node)
    {
        var path = new List<long>();
        long current = node;
        sbyte reach;

        while (true)
        {
            Tile tile = Locate(current, out int index);
            if (tile.Reach[index] != 0)
            {
                reach = tile.Reach[index];
                break;
            }

            if (IsSea(current))
            {
                reach = 1;
                break;
            }

            path.Add(current);
            long next = path.Count > RingGuard ? NoNode : Out(current);
            if (next == NoNode)
            {
                reach = -1;
                break;
            }

            current = next;
        }

        foreach (long passed in path) Locate(passed, out int index).Reach[index] = reach;
        return reach > 0;
    }

    /// <summary>
    /// 1 plus 0.6 for each doubling of catchment from 80: 79 gives 1, 80 gives 1.6, 200 gives 2.2,
    /// 1280 gives 4.0. The result is capped at MaxHalfWidth.
    /// </summary>
    public static double HalfWidthOf(int catchment)
    {
        double half = 1d;
        for (long needed = 80L; needed <= catchment && half < MaxHalfWidth; needed *= 2L) half += 0.6;
        return Math.Min(half, MaxHalfWidth);
    }

    /// <summary>
    /// The wider of the catchment-based width and the flow-based width.
    /// </summary>
    private double HalfWidthOfNode(long node) => Math.Max(HalfWidthOf(Catchment(node)), FlowHalfWidth(FlowOf(node)));

    /// <summary>
    /// Flow is divided by 1e6 before ColumnWater sees it, so 500000 becomes 0.5. The width grows
    /// from 1 in quarter steps while ChannelFall still exceeds MostFall, up to MaxFlowHalfWidth.
    /// </summary>
    private static double FlowHalfWidth(long flow)
    {
        if (flow < WideFlow) return 0d;
        double cubic = flow / 1e+06;
        double half = 1d;
        while (half < MaxFlowHalfWidth && ChannelFall(cubic, half, 8) > MostFall) half += 0.25;
        return half;
    }

    private static double ChannelFall(double flow, double halfWidth, int units)
    {
        double depth = ChannelShape(halfWidth, units, out int columns);
        return ColumnWater.FallABlock(flow, columns, depth);
    }

    /// <summary>
    /// Parabolic cross-section: columns −floor(hw) to floor(hw), each max(1, round((1 + hw/2)(1 −
    /// (k/hw)²))) deep. Each column's water depth is depth − 1 + units/8, clamped to 0.1–1.5 and
    /// raised to 5/3. Forty bisection halvings then find the single depth whose 5/3 power equals
    /// the mean. Example: hw 1 with 8 units gives water depths 1, 1.5, 1, a mean of about 1.32, and
    /// a depth of about 1.18 over 3 columns.
    /// </summary>
    private static double ChannelShape(double halfWidth, int units, out int columns)
    {
        int reach = (int)Math.Floor(halfWidth);
        columns = 0;
        double conveyance = 0d;
        for (int k = -reach; k <= reach; k++)
        {
            double across = Math.Min(1d, Math.Abs(k) / halfWidth);
            int depth = Math.Max(1, (int)Math.Floor((1d + halfWidth / 2d) * (1d - across * across) + 0.5));
            conveyance += FiveThirds(Math.Min(1.5, Math.Max(0.1, depth - 1 + units / 8d)));
            columns++;
        }

        double mean = conveyance / columns;
        double low = 0.1;
        double high = 1.5;
        for (int n = 0; n < 40; n++)
        {
            double mid = 0.5 * (low + high);
            if (FiveThirds(mid) < mean) low = mid;
            else high = mid;
        }

        return 0.5 * (low + high);
    }

    /// <summary>
    /// depth to the power 5/3, as depth times the square of its cube root.
    /// </summary>
    private static double FiveThirds(double depth)
    {
        double root = ColumnWater.CubeRoot(depth);
        return depth * root * root;
    }

    /// <summary>
    /// BaseEnd with Fall8 set from the water plane, for rivers and lakes; other nodes keep Fall8 0.
    /// </summary>
    private End CourseEnd(long node)
    {
        End end = BaseEnd(node);
        double plane = IsRiver(node) ? PlaneOf(node) : LakeLevelOf(node) != NoLevel ? LakePlane(node) : double.NaN;
        if (!double.IsNaN(plane)) end.Fall8 = Fall8Over(plane, end.Level, end.Head8);
        return end;
    }

    /// <summary>
    /// Eighths that the plane stands above the still surface: round(8 × plane − Plane8), never
    /// negative. Example: plane 71.0 at level 71 with head8 4 gives 568 − 564 = 4.
    /// </summary>
    private int Fall8Over(double plane, int level, int head8) =>
        Math.Max(0, (int)Math.Floor(8d * (plane - Plane8(level, head8) / 8d) + 0.5));

    /// <summary>
    /// A lake's own still plane, raised to the plane of the water its live way flows into when that
    /// outflow carries flow, is river-size and reaches the sea. This keeps a lake from lying below
    /// the river that drains it. The recursion stops at 16 levels.
    /// </summary>
    private double LakePlane(long lakeNode)
    {
        Tile tile = LinkedTileOf(lakeNode, out int index);
        double plane = Plane8(tile.LakeLevel[index], LakeHead8(lakeNode)) / 8d;
        long pitNode = tile.LakePit[index];
        if (pitNode == NoNode) return plane;

        Pit pit = Wayed(pitNode);
        if (AliveOf(pit) == 0 || _lakePlaneDepth >= 16) return plane;

        long mouth = pit.Chain![0];
        if (FlowOf(mouth) <= 0L || Catchment(mouth) < RiverCatchment || !ReachesSea(mouth)) return plane;

        long next = Out(mouth);
        if (next == NoNode || IsSea(next)) return plane;

        _lakePlaneDepth++;
        double below;
        if (LakeLevelOf(next) != NoLevel)
            below = LinkedTileOf(next, out int nextIndex).LakePit[nextIndex] == pitNode ? plane : LakePlane(next);
        else
            below = IsRiver(next) ? PlaneOf(next) : plane;
        _lakePlaneDepth--;

        return Math.Max(plane, below);
    }

    /// <summary>
    /// Level, head and flow of the water at a node: the lake's own values under a lake, sea level
    /// at sea, otherwise the river level. A river one step from the sea is set to sea level, and
    /// Backed marks a level raised above the node's own.
    /// </summary>
    private End BaseEnd(long node)
    {
        int lake = LakeLevelOf(node);
        if (lake != NoLevel)
        {
            Tile tile = LinkedTileOf(node, out int index);
            return new End
            {
                Level = lake,
                Head8 = LakeHead8(node),
                Flow = tile.LakePit[index] == NoNode ? 0L : LakeFlowOf(tile.LakePit[index])
            };
        }

        if (IsSea(node)) return new End { Level = _seaLevel };

        int level = RiverLevel(node);
        long next = Out(node);
        if (next != NoNode && IsSea(next)) level = _seaLevel;
        return new End { Level = level, Head8 = NodeHead8(node), Flow = FlowOf(node), Backed = level > Level(node) };
    }

    /// <summary>
    /// Water surface along a river in blocks. It walks downstream over river nodes until a known
    /// plane, a non-river node, or a river end (no next node, backed, or level within one block of
    /// sea), whose own plane closes the walk. Going back upstream, each node's plane is the plane
    /// below plus the stretch's fall, but never below its own still surface. Every node is cached.
    /// </summary>
    private double PlaneOf(long node)
    {
        var path = new List<long>();
        var floors = new List<double>();
        var units = new List<int>();
        long current = node;
        double plane;

        while (true)
        {
            Tile tile = Locate(current, out int index);
            if (!double.IsNaN(tile.Plane[index]))
            {
                plane = tile.Plane[index];
                break;
            }

            double own;
            if (!IsRiver(current))
            {
                own = LakeLevelOf(current) != NoLevel ? LakePlane(current) : Plane8(BaseEnd(current).Level, 0) / 8d;
                tile.Plane[index] = own;
                plane = own;
                break;
            }

            End end = BaseEnd(current);
            own = Plane8(end.Level, end.Head8) / 8d;
            long next = Out(current);
            if (next == NoNode || end.Backed || end.Level <= _seaLevel + 1)
            {
                if (end.Backed && tile.BackwaterNode[index] != NoNode)
                    own = Math.Max(own, LakePlane(tile.BackwaterNode[index]));
                tile.Plane[index] = own;
                plane = own;
                break;
            }

            // The eighths filled in the top block become the depth units for this stretch's fall.
            PoolTop(end.Level, end.Head8, 0, out int top);
            path.Add(current);
            floors.Add(own);
            units.Add(top);
            current = next;
        }

        long below = current;
        for (int k = path.Count - 1; k >= 0; k--)
        {
            long at = path[k];
            Tile tile = Locate(at, out int index);
            double halfWidth = HalfWidthOfNode(at);
            End belowEnd = BaseEnd(below);
            double length = CurveLength(MainUpstream(at), at, below, AfterOf(below), halfWidth, Math.Min(BaseEnd(at).Level, belowEnd.Level));
            // A stretch into the sea, or into water at sea level, also gets ColumnWater.MouthRise
            // on top of its fall.
            double fall = StretchFall(FlowOf(at), halfWidth, units[k], length, IsSea(below) || belowEnd.Level <= _seaLevel + 1);
            plane = Math.Max(floors[k], plane + fall);
            tile.Plane[index] = plane;
            below = at;
        }

        return plane;
    }

    /// <summary>
    /// Length of the bowed spline measured over 16 straight pieces. It is the same curve AddChannel
    /// draws, sampled more finely.
    /// </summary>
    private double CurveLength(long before, long from, long to, long after, double halfWidth, int level)
    {
        Tile beforeTile = Locate(before, out int beforeIndex);
        Tile fromTile = Locate(from, out int fromIndex);
        Tile toTile = Locate(to, out int toIndex);
        Tile afterTile = Locate(after, out int afterIndex);
        double x0 = beforeTile.X[beforeIndex];
        double z0 = beforeTile.Z[beforeIndex];
        double x1 = fromTile.X[fromIndex];
        double z1 = fromTile.Z[fromIndex];
        double x2 = toTile.X[toIndex];
        double z2 = toTile.Z[toIndex];
        double x3 = afterTile.X[afterIndex];
        double z3 = afterTile.Z[afterIndex];

        double swing = Swing(before, from, to, after, halfWidth, fromTile.Ground[fromIndex], toTile.Ground[toIndex], level);
        double chord = Math.Sqrt((x2 - x1) * (x2 - x1) + (z2 - z1) * (z2 - z1));
        double nx = chord > 0d ? -(z2 - z1) / chord : 0d;
        double nz = chord > 0d ? (x2 - x1) / chord : 0d;
        double lastX = x1;
        double lastZ = z1;
        double length = 0d;

        for (int k = 1; k <= 16; k++)
        {
            double t = k / 16d;
            double t2 = t * t;
            double t3 = t2 * t;
            double bow = swing * 4d * t * (1d - t);
            double px = 0.5 * (2d * x1 + (x2 - x0) * t + (2d * x0 - 5d * x1 + 4d * x2 - x3) * t2 + (3d * x1 - x0 - 3d * x2 + x3) * t3) + nx * bow;
            double pz = 0.5 * (2d * z1 + (z2 - z0) * t + (2d * z0 - 5d * z1 + 4d * z2 - z3) * t2 + (3d * z1 - z0 - 3d * z2 + z3) * t3) + nz * bow;
            length += Math.Sqrt((px - lastX) * (px - lastX) + (pz - lastZ) * (pz - lastZ));
            lastX = px;
            lastZ = pz;
        }

        return length;
    }

    /// <summary>
    /// Fall per block for this flow and shape times the stretch length, plus the mouth rise when
    /// the stretch runs into the sea.
    /// </summary>
    private static double StretchFall(long flow, double halfWidth, int units, double length, bool intoTheSea)
    {
        double cubic = flow / 1e+06;
        double depth = ChannelShape(halfWidth, units, out int columns);
        double fall = ColumnWater.FallABlock(cubic, columns, depth) * length;
        return !intoTheSea ? fall : fall + ColumnWater.MouthRise(cubic, columns, depth);
    }

    /// <summary>
    /// Still surface in eighths. Example: level 70 with head8 4 gives 8 × 69 + 4 = 556 (69.5
    /// blocks); head8 12 gives 8 × 68 + 12 = 556 as well, so the surface stays in block level − 1.
    /// At or below sea + 1 the result is 8 × (sea + 1).
    /// </summary>
    private int Plane8(int level, int head8)
    {
        if (level > _seaLevel + 1) return 8 * (level - Math.Max(1, (head8 + 7) / 8)) + head8;
        return 8 * (_seaLevel + 1);
    }

    /// <summary>
    /// Final stage per tile. It makes one NodePoint per node, in index order (FloodBay indexes by
    /// it), water points for lakes, rivers and river mouths at sea, and channel pieces from each
    /// river node to its Out and from lakes along live outflows. The result is cached on the tile
    /// until eviction.
    /// </summary>
    private TileWater WaterOf(int ti, int tj)
    {
        Tile tile = Ways(ti, tj);
        if (tile.Water != null) return tile.Water;

        var water = new TileWater();
        for (int row = 0; row < TileNodes; row++)
        {
            for (int col = 0; col < TileNodes; col++)
            {
                long node = Key(ti * TileNodes + col, tj * TileNodes + row);
                int index = col + row * TileNodes;
                int lake = tile.LakeLevel[index];

                if (lake != NoLevel)
                {
                    int head8 = LakeHead8(node);
                    long flow = tile.LakePit[index] == NoNode ? 0L : LakeFlowOf(tile.LakePit[index]);
                    water.Nodes.Add(new NodePoint
                    {
                        X = tile.X[index], Z = tile.Z[index], Lake = true, Level = lake, Head8 = head8, Flow = flow,
                        Fall8 = Fall8Over(LakePlane(node), lake, head8)
                    });
                    water.Points.Add(PointOf(node, lake, true, head8, flow, false));

                    long way = WayOut(node);
                    // An outflow channel only when a way chose the node's Out and the outflow
                    // carries flow, is river-size and reaches the sea. It starts at the lake node
                    // itself, which serves as its own first control point.
                    if (way != NoNode && flow > 0L && Catchment(node) >= RiverCatchment && ReachesSea(node))
                        AddChannel(water.Channels, node, node, way, AfterOf(way), HalfWidthOfNode(node), CourseEnd(node), CourseEnd(way), true);
                }
                else if (!IsRiver(node))
                {
                    water.Nodes.Add(new NodePoint { X = tile.X[index], Z = tile.Z[index], Lake = false, Sea = IsSea(node), Level = NoLevel });
                }
                else
                {
                    long next = Out(node);
                    int level = RiverLevel(node);
                    water.Nodes.Add(new NodePoint { X = tile.X[index], Z = tile.Z[index], Lake = false, Level = NoLevel });
                    if (next != NoNode)
                    {
                        // A river mouth sits at sea level and also leaves a water point on the sea
                        // node, so columns near the mouth meet the sea.
                        if (IsSea(next))
                        {
                            level = _seaLevel;
                            water.Points.Add(PointOf(next, _seaLevel, false, 0, FlowOf(node), false));
                        }

                        AddChannel(water.Channels, MainUpstream(node), node, next, AfterOf(next), HalfWidthOfNode(node), CourseEnd(node), CourseEnd(next), false);
                    }

                    water.Points.Add(PointOf(node, level, false, NodeHead8(node), FlowOf(node), level > Level(node)));
                }
            }
        }

        AddBays(water, ti, tj);
        tile.Water = water;
        return water;
    }

    /// <summary>
    /// Every river node within BayReach of this tile whose level is backed above its own floods a
    /// bay around itself.
    /// </summary>
    private void AddBays(TileWater water, int ti, int tj)
    {
        int minI = ti * TileNodes - BayReach;
        int maxI = (ti + 1) * TileNodes - 1 + BayReach;
        int minJ = tj * TileNodes - BayReach;
        int maxJ = (tj + 1) * TileNodes - 1 + BayReach;

        for (int j = minJ; j <= maxJ; j++)
        {
            for (int i = minI; i <= maxI; i++)
            {
                long node = Key(i, j);
                if (!IsRiver(node)) continue;
                int level = RiverLevel(node);
                if (level > Level(node))
                    FloodBay(water, ti, tj, node, level, NodeHead8(node), FlowOf(node), CourseEnd(node).Fall8);
            }
        }
    }

    /// <summary>
    /// The seed is always taken. Other nodes must be more than half a block under the water, not
    /// sea and not lake, and within BayReach of the seed. Node points in this tile become lake at
    /// this level unless they are already lake at least this high. The open list is read by index,
    /// so it grows like a queue without removals.
    /// </summary>
    private void FloodBay(TileWater water, int ti, int tj, long seed, int level, int head8, long flow, int fall8)
    {
        List<long> open = RentList();
        HashSet<long> seen = RentSet();
        open.Add(seed);
        seen.Add(seed);

        for (int k = 0; k < open.Count; k++)
        {
            long node = open[k];
            if (InTile(node, ti, tj, out int index))
            {
                NodePoint point = water.Nodes[index];
                if (!point.Lake || point.Level < level)
                {
                    point.Lake = true;
                    point.Level = level;
                    point.Head8 = head8;
                    point.Flow = flow;
                    point.Fall8 = fall8;
                    water.Nodes[index] = point;
                }
            }

            for (int dir = 0; dir < 8; dir++)
            {
                long next = Step(node, (sbyte)dir);
                if (seen.Contains(next) || Math.Max(Math.Abs(I(next) - I(seed)), Math.Abs(J(next) - J(seed))) > BayReach) continue;
                seen.Add(next);
                if (D(next) + 0.5 < level && !IsSea(next) && LakeLevelOf(next) == NoLevel) open.Add(next);
            }
        }

        ReturnList(open);
        ReturnSet(seen);
    }

    private WaterPoint PointOf(long node, int level, bool lake, int head8, long flow, bool backed = false)
    {
        Tile tile = Locate(node, out int index);
        return new WaterPoint
        {
            Node = node, X = tile.X[index], Z = tile.Z[index], Level = level, Lake = lake, Head8 = head8, Flow = flow, Backed = backed
        };
    }

    /// <summary>
    /// Merges points for the same node. A lake point replaces a river point; a held lake point
    /// ignores newcomers. Two river points keep the lower level with that point's Backed (or-ed
    /// when equal), and the head and flow of whichever carries more flow. Example: levels 64 and 62
    /// keep 62.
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
    /// Splits one bowed segment into pieces along the spline, with 8 pieces when bowed and 4
    /// otherwise. Plain is max(0, hw − 2.5) × 4, so hw 4 gives a 6-block plain. Through takes the
    /// upstream end's flow and is the family key used by FamilyOf and Stream.
    /// </summary>
    private void AddChannel(List<Channel> channels, long before, long from, long to, long after, double halfWidth, End fromEnd, End toEnd, bool leavesLake = false)
    {
        Tile beforeTile = Locate(before, out int beforeIndex);
        Tile fromTile = Locate(from, out int fromIndex);
        Tile toTile = Locate(to, out int toIndex);
        Tile afterTile = Locate(after, out int afterIndex);
        double x0 = beforeTile.X[beforeIndex];
        double z0 = beforeTile.Z[beforeIndex];
        double x1 = fromTile.X[fromIndex];
        double z1 = fromTile.Z[fromIndex];
        double x2 = toTile.X[toIndex];
        double z2 = toTile.Z[toIndex];
        double x3 = afterTile.X[afterIndex];
        double z3 = afterTile.Z[afterIndex];

        double plain = Math.Max(0d, halfWidth - 2.5) * 4d;
        double swing = Swing(before, from, to, after, halfWidth, fromTile.Ground[fromIndex], toTile.Ground[toIndex], Math.Min(fromEnd.Level, toEnd.Level));
        double chord = Math.Sqrt((x2 - x1) * (x2 - x1) + (z2 - z1) * (z2 - z1));
        double nx = chord > 0d ? -(z2 - z1) / chord : 0d;
        double nz = chord > 0d ? (x2 - x1) / chord : 0d;
        double lastX = x1;
        double lastZ = z1;
        int pieces = swing != 0d ? CurvePieces * 2 : CurvePieces;

        for (int k = 1; k <= pieces; k++)
        {
            double t = (double)k / pieces;
            double t2 = t * t;
            double t3 = t2 * t;
            double px = 0.5 * (2d * x1 + (x2 - x0) * t + (2d * x0 - 5d * x1 + 4d * x2 - x3) * t2 + (3d * x1 - x0 - 3d * x2 + x3) * t3);
            double pz = 0.5 * (2d * z1 + (z2 - z0) * t + (2d * z0 - 5d * z1 + 4d * z2 - z3) * t2 + (3d * z1 - z0 - 3d * z2 + z3) * t3);
            double bow = swing * 4d * t * (1d - t);
            px += nx * bow;
            pz += nz * bow;

            // The first half of the pieces carries the upstream node's water and the second half
            // the downstream node's. A lake outflow uses the downstream water throughout, while
            // Leaves keeps the lake level so WaterFactsOf can recognise the lake's outflow.
            bool fromSide = !leavesLake && k <= pieces / 2;
            End end = fromSide ? fromEnd : toEnd;
            channels.Add(new Channel
            {
                AX = lastX, AZ = lastZ, BX = px, BZ = pz,
                HalfWidth = halfWidth, Plain = plain,
                Level = end.Level, Head8 = end.Head8, Flow = end.Flow, Backed = end.Backed,
                From = fromSide, FromNode = from, ToNode = to, Fall8 = end.Fall8,
                Leaves = leavesLake ? fromEnd.Level : NoLevel,
                Through = fromEnd.Flow
            });
            lastX = px;
            lastZ = pz;
        }
    }

    /// <summary>
    /// Bows only a segment whose grid step repeats exactly before and after it, so three steps run
    /// straight. Room is 16 (12 on diagonals) − hw − 2, and the share falls from 1 at a cut of
    /// MeadowCut to 0 at GorgeCut. Example: hw 2 heading east with a cut of 6 gives 12 × 0.8 = 9.6
    /// blocks. The sign follows the parity of the step-axis coordinate, so successive straight
    /// segments bow to opposite sides.
    /// </summary>
    private double Swing(long before, long from, long to, long after, double halfWidth, int groundFrom, int groundTo, int level)
    {
        int di = I(to) - I(from);
        int dj = J(to) - J(from);
        bool straightIn = before != from && I(from) - I(before) == di && J(from) - J(before) == dj;
        bool straightOut = after != to && I(after) - I(to) == di && J(after) - J(to) == dj;
        if (di == 0 && dj == 0 || !(straightIn && straightOut)) return 0d;

        double room = (di != 0 && dj != 0 ? DiagonalSwingRoom : 16d) - halfWidth - 2d;
        double cut = (groundFrom + groundTo) / 2d - level;
        double share = Math.Min(1d, Math.Max(0d, (GorgeCut - cut) / (GorgeCut - MeadowCut)));
        double swing = Math.Max(0d, Math.Min(MostSwing, room)) * share;
        return ((di != 0 ? I(from) : J(from)) & 1) != 0 ? -swing : swing;
    }

    /// <summary>
    /// Upstream node with the largest catchment, ties broken by Less. The node itself is returned
    /// when nothing flows in, which makes it its own first control point.
    /// </summary>
    private long MainUpstream(long node)
    {
        List<long> upstream = RentList();
        Upstream(node, upstream);
        long main = node;
        int most = 0;
        foreach (long up in upstream)
        {
            int catchment = Catchment(up);
            if (catchment > most || catchment == most && main != node && Less(up, main))
            {
                most = catchment;
                main = up;
            }
        }

        ReturnList(upstream);
        return main;
    }

    /// <summary>
    /// Empties the near lists and fills them from every tile within GatherMargin of the box. Water
    /// points are kept within that margin, node points within 64 blocks, and channel pieces whose
    /// bounding box, widened by half width, plain, EmbankmentReach and 2, overlaps the box.
    /// </summary>
    private void Gather(int minX, int minZ, int maxX, int maxZ)
    {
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
                    if (point.X >= minX - GatherMargin && point.X <= maxX + 1 + GatherMargin
                        && point.Z >= minZ - GatherMargin && point.Z <= maxZ + 1 + GatherMargin)
                        AddPoint(point);
                }

                foreach (NodePoint point in water.Nodes)
                {
                    if (point.X + 64d >= minX && point.X - 64d <= maxX + 1 && point.Z + 64d >= minZ && point.Z - 64d <= maxZ + 1)
                    {
                        _nearNodes.Add(point);
                        _anyNearLake |= point.Lake;
                    }
                }

                foreach (Channel channel in water.Channels)
                {
                    double reach = channel.HalfWidth + channel.Plain + EmbankmentReach + 2d;
                    if (Math.Max(channel.AX, channel.BX) + reach >= minX && Math.Min(channel.AX, channel.BX) - reach <= maxX + 1
                        && Math.Max(channel.AZ, channel.BZ) + reach >= minZ && Math.Min(channel.AZ, channel.BZ) - reach <= maxZ + 1)
                        _nearChannels.Add(channel);
                }
            }
        }
    }

    /// <summary>
    /// Carves a size × size square. raw covers a border of two columns because RiverLevelCap reads
    /// the neighbours of the facts ring, which itself lies one column outside the square. Facts
    /// entry i is column originX + i − 1, sampled at its centre, and each column is decided from
    /// its own facts and those of its four neighbours.
    /// </summary>
    public void Carve(int originX, int originZ, int size, int[] raw, RiverColumn[] columns)
    {
        lock (_sync)
        {
            DropTilesIfMany();
            Gather(originX - 1, originZ - 1, originX + size, originZ + size);
            _gatheredCell = NoNode;

            int factsWide = size + 2;
            int rawWide = size + 4;
            _raw = (bx, bz) => raw[bx - originX + 2 + (bz - originZ + 2) * rawWide];

            if (_facts.Length < factsWide * factsWide) _facts = new Facts[factsWide * factsWide];

            for (int j = 0; j < factsWide; j++)
            {
                for (int i = 0; i < factsWide; i++)
                    _facts[i + j * factsWide] = FactsOf(originX + i - 0.5, originZ + j - 0.5, raw[i + 1 + (j + 1) * rawWide]);
            }

            for (int j = 0; j < size; j++)
            {
                for (int i = 0; i < size; i++)
                {
                    int at = i + 1 + (j + 1) * factsWide;
                    columns[i + j * size] = Decide(_facts[at], raw[i + 2 + (j + 2) * rawWide], _facts[at + 1], _facts[at - 1], _facts[at + factsWide], _facts[at - factsWide]);
                }
            }

            _raw = null;
        }
    }

    /// <summary>
    /// One column with the same rules as Carve, gathering the 64-block cell around it. A column
    /// that is dry, more than 2 blocks past any channel and well clear of lakes is decided without
    /// reading its neighbours.
    /// </summary>
    public RiverColumn CarveColumn(int x, int z, System.Func<int, int, int> raw)
    {
        lock (_sync)
        {
            GatherFor(x, z);
            _raw = raw;
            try
            {
                int surface = raw(x, z);
                Facts facts = FactsOf(x + 0.5, z + 0.5, surface);
                if (!facts.Wet && facts.Channel > 2d && facts.LakeSlack > 10d)
                    return Decide(facts, surface, default, default, default, default);

                return Decide(facts, surface,
                    FactsOf(x + 1.5, z + 0.5, raw(x + 1, z)),
                    FactsOf(x - 0.5, z + 0.5, raw(x - 1, z)),
                    FactsOf(x + 0.5, z + 1.5, raw(x, z + 1)),
                    FactsOf(x + 0.5, z - 0.5, raw(x, z - 1)));
            }
            finally
            {
                _raw = null;
            }
        }
    }

    /// <summary>
    /// Flow across the face between the column and its (dx, dz) neighbour, from the channel family
    /// at each side. A positive result comes only from the column's own family. Otherwise it
    /// returns the negative part, from the neighbour's family when that differs and else from the
    /// column's own; anything else gives 0.
    /// </summary>
    internal long FaceFlow(int x, int z, int dx, int dz)
    {
        lock (_sync)
        {
            GatherFor(x, z);
            _familyMemo = 0;
            long family = FamilyAt(x, z);
            long flow = family > 0L ? Across(family, x, z, dx, dz) : 0L;
            if (flow > 0L) return flow;

            long beyond = FamilyAt(x + dx, z + dz);
            if (beyond != family) flow = beyond > 0L ? Across(beyond, x, z, dx, dz) : 0L;
            return flow < 0L ? flow : 0L;
        }
    }

    /// <summary>
    /// FamilyOf at a column centre, memoised per FaceFlow call because Stream asks about the same
    /// columns repeatedly.
    /// </summary>
    private long FamilyAt(int x, int z)
    {
        long key = Key(x, z);
        for (int k = 0; k < _familyMemo; k++)
        {
            if (_familyKeys[k] == key) return _familyValues[k];
        }

        long family = FamilyOf(x + 0.5, z + 0.5);
        if (_familyMemo < _familyKeys.Length)
        {
            _familyKeys[_familyMemo] = key;
            _familyValues[_familyMemo++] = family;
        }

        return family;
    }

    internal long RiverThroughAt(int x, int z)
    {
        lock (_sync)
        {
            GatherFor(x, z);
            return FamilyOf(x + 0.5, z + 0.5);
        }
    }

    /// <summary>
    /// Reuses the snapshot for the 64-block cell when it exists; otherwise it gathers the cell plus
    /// one column each side and keeps the snapshot, clearing all snapshots past CellLimit.
    /// </summary>
    private void GatherFor(int x, int z)
    {
        long cell = Key(VoxelMath.FloorDiv(x, GatherCell), VoxelMath.FloorDiv(z, GatherCell));
        if (cell == _gatheredCell) return;

        DropTilesIfMany();
        if (_cells.TryGetValue(cell, out GatheredCell? gathered))
        {
            gathered.Restore(this);
        }
        else
        {
            int cx = I(cell) * GatherCell;
            int cz = J(cell) * GatherCell;
            Gather(cx - 1, cz - 1, cx + GatherCell, cz + GatherCell);
            if (_cells.Count >= CellLimit) _cells.Clear();
            _cells[cell] = new GatheredCell(this);
        }

        _gatheredCell = cell;
    }

    /// <summary>
    /// Among channel pieces that carry flow and cover the point, the lowest level wins, with ties
    /// going to the larger family. Returns that family's flow key, or 0 when none covers the point.
    /// </summary>
    private long FamilyOf(double px, double pz)
    {
        bool found = false;
        int lowest = 0;
        long family = 0L;
        foreach (Channel channel in _nearChannels)
        {
            if (channel.Through <= 0L || DistanceToSegment(px, pz, channel) - channel.HalfWidth > 0d) continue;
            if (!found || channel.Level < lowest || channel.Level == lowest && channel.Through > family)
            {
                found = true;
                lowest = channel.Level;
                family = channel.Through;
            }
        }

        return family;
    }

    /// <summary>
    /// Difference of the stream function between the face's two end vertices; for example, the +x
    /// face uses vertices (x + 1, z + 1) and (x + 1, z). Returns 0 when either vertex has no piece
    /// of the family nearby.
    /// </summary>
    private long Across(long family, int x, int z, int dx, int dz)
    {
        long first, second;
        bool both;
        if (dx > 0) both = Stream(family, x + 1, z + 1, out first) & Stream(family, x + 1, z, out second);
        else if (dx < 0) both = Stream(family, x, z, out first) & Stream(family, x, z + 1, out second);
        else if (dz > 0) both = Stream(family, x, z + 1, out first) & Stream(family, x + 1, z + 1, out second);
        else both = Stream(family, x + 1, z, out first) & Stream(family, x, z, out second);

        return !both ? 0L : first - second;
    }

    /// <summary>
    /// Stream function of a family at a vertex. The nearest piece gives a signed distance across,
    /// positive where sx·oz − sz·ox ≥ 0, divided by its half width (at least 0.5). If any of the
    /// four columns around the vertex lies outside the family, the value snaps to ±1, so a bank
    /// carries none or all of the flow.
    /// </summary>
    private bool Stream(long family, int vx, int vz, out long stream)
    {
        double nearest = double.PositiveInfinity;
        double across = 0d;
        foreach (Channel channel in _nearChannels)
        {
            if (channel.Through != family) continue;

            double sx = channel.BX - channel.AX;
            double sz = channel.BZ - channel.AZ;
            double length2 = sx * sx + sz * sz;
            double t = length2 > 0d ? ((vx - channel.AX) * sx + (vz - channel.AZ) * sz) / length2 : 0d;
            t = t < 0d ? 0d : t > 1d ? 1d : t;
            double ox = vx - (channel.AX + t * sx);
            double oz = vz - (channel.AZ + t * sz);
            double distance = Math.Sqrt(ox * ox + oz * oz);
            if (distance < nearest)
            {
                nearest = distance;
                across = (-sz * ox + sx * oz >= 0d ? distance : -distance) / Math.Max(0.5, channel.HalfWidth);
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
    /// Linear interpolation in Shares: −1 gives 0, 0 gives one half by symmetry, and 1 gives the
    /// whole flow.
    /// </summary>
    private static double ShareBeside(double across)
    {
        if (across <= -1d) return 0d;
        if (across >= 1d) return 1d;
        double at = (across + 1d) * 0.5 * ShareSteps;
        int step = (int)at;
        return Shares[step] + (Shares[step + 1] - Shares[step]) * (at - step);
    }

    /// <summary>
    /// Midpoint rule over 256 strips of a parabolic depth 1 − across², weighted by depth to the
    /// 5/3. Running sums are normalised to end at 1, and the extra entry holds 1 so a lookup at the
    /// top stays within the array.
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

        for (int k = 0; k <= ShareSteps; k++) shares[k] /= total;
        shares[ShareSteps + 1] = 1d;
        return shares;
    }

    /// <summary>
    /// Advances the request stamp, then evicts down to 1536 tiles when more than TileLimit are
    /// held.
    /// </summary>
    private void DropTilesIfMany()
    {
        _ask++;
        if (_tiles.Count <= TileLimit) return;
        LetGoOfOldest(1536);
    }

    /// <summary>
    /// Drops tiles least recently used first, with ties broken by key. Pits and spills whose node
    /// lies in a dropped tile are forgotten as well.
    /// </summary>
    private void LetGoOfOldest(int keep)
    {
        Drops++;
        var byAge = new List<(long Used, long Key)>(_tiles.Count);
        foreach (KeyValuePair<long, Tile> pair in _tiles) byAge.Add((pair.Value.Used, pair.Key));
        byAge.Sort((a, b) => a.Used != b.Used ? a.Used.CompareTo(b.Used) : a.Key.CompareTo(b.Key));

        var gone = new HashSet<long>();
        for (int k = 0; k < byAge.Count && _tiles.Count > keep; k++)
        {
            _tiles.Remove(byAge[k].Key);
            gone.Add(byAge[k].Key);
        }

        ForgetIn(_pits, gone);
        ForgetIn(_spills, gone);
    }

    private static void ForgetIn<T>(Dictionary<long, T> byNode, HashSet<long> gone)
    {
        var forget = new List<long>();
        foreach (long node in byNode.Keys)
        {
            if (gone.Contains(Key(VoxelMath.FloorDiv(I(node), TileNodes), VoxelMath.FloorDiv(J(node), TileNodes)))) forget.Add(node);
        }

        foreach (long node in forget) byNode.Remove(node);
    }

    /// <summary>
    /// Forgets every tile, pit, spill and cell snapshot. Sea and ground caches are kept, as they
    /// depend only on the terrain.
    /// </summary>
    internal void DropTiles()
    {
        lock (_sync)
        {
            Drops++;
            _tiles.Clear();
            _pits.Clear();
            _spills.Clear();
            _cells.Clear();
            _gatheredCell = NoNode;
        }
    }

    /// <summary>
    /// Turns a column's facts into its final surface, water and feature by comparing it with its
    /// four neighbours. A wet column beside a lower water surface becomes a bank (lakes), a sill,
    /// or takes the lower neighbour's water. A dry column beside water is raised to a bank. Other
    /// columns are valley where carving changed them, or untouched.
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
        int highest = NoLevel;
        int highestTop = NoLevel;
        Facts low = default;

        // A wet neighbour counts as lower when its surface is more than one eighth lower, or when
        // its plane is lower and its surface lower at all.
        void Neighbour(Facts next)
        {
            if (!next.Wet) return;

            highest = Math.Max(highest, next.Level);
            highestTop = Math.Max(highestTop, PoolTop(next.Level, next.Head8, next.Fall8));
            int drop = Surface8(facts) - Surface8(next);
            if (facts.Wet && (Plane8(next) < Plane8(facts) && drop > 0 || drop > 1)) lower = true;
            if (!low.Wet || Surface8(next) < Surface8(low)) low = next;
            if (facts.Wet && next.Level == facts.Level) own = true;
        }

        Neighbour(east);
        Neighbour(west);
        Neighbour(north);
        Neighbour(south);

        if (facts.Wet)
        {
            bool above = facts.Level > _seaLevel + 1;
            int head8 = above ? facts.Head8 : 0;
            int headBlocks = above ? Math.Max(1, (head8 + 7) / 8) : 0;
            int top = PoolTop(facts.Level, facts.Head8, facts.Fall8, out int units);
            column.TopUnits = (byte)units;
            column.Flow = (int)Math.Min(int.MaxValue, facts.Flow);
            column.WayX = facts.WayX;
            column.WayZ = facts.WayZ;

            // A lake column beside lower water that is not the lake's outflow becomes a bank one
            // block above its top, holding the lake in.
            if (lower && facts.Lake && !facts.Outflow)
            {
                column.Surface = top + 1;
                column.TopUnits = 8;
                column.Flow = 0;
                column.WayX = column.WayZ = 0f;
                column.Feature = WaterFeature.Bank;
            }
            else
            {
                // Re-decides as the lowest wet neighbour with the deeper bed. That neighbour is
                // the lowest of the four, so no neighbour lies below it and the second call does
                // not recurse again.
                if (lower && !own && highest > _seaLevel)
                {
                    Facts lowered = low;
                    lowered.Bed = Math.Min(facts.Bed, low.Bed);
                    lowered.Carved = lowered.Bed;
                    lowered.HalfWidth = facts.HalfWidth;
                    lowered.Plain = facts.Plain;
                    lowered.Shore = facts.Shore;
                    return Decide(lowered, raw, east, west, north, south);
                }

                if (lower)
                {
                    // Sill: ground sits at the still top less the head blocks, lifted by the fall.
                    // It holds water only when there is a head.
                    column.Surface = WaterTop(facts.Level) - headBlocks + (top - PoolTop(facts.Level, facts.Head8, 0));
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
        }
        else if (highest != NoLevel)
        {
            // Raised to one above the highest neighbouring pool top, but not for water at or below
            // sea level beside ground at or below sea level.
            if (highest > _seaLevel && (highestTop > _seaLevel || raw > _seaLevel))
                column.Surface = Math.Max(column.Surface, highestTop + 1);
            column.Feature = WaterFeature.Bank;
        }
        else
        {
            column.Feature = facts.Carved != raw ? WaterFeature.Valley : WaterFeature.None;
        }

        // Raised marks dry ground left above the raw surface by banks or embankments.
        column.Raised = column.Water == NoWater && column.Surface > raw;
        return column;
    }

    /// <summary>
    /// Surface in eighths including the fall, except at or below sea + 1.
    /// </summary>
    private int Surface8(Facts facts) => facts.Level > _seaLevel + 1 ? Plane8(facts) + facts.Fall8 : Plane8(facts);

    private int Plane8(Facts facts)
    {
        if (facts.Level <= _seaLevel + 1) return 8 * (_seaLevel + 1);
        return 8 * (facts.Level - Math.Max(1, (facts.Head8 + 7) / 8)) + facts.Head8;
    }

    /// <summary>
    /// Dry ground is kept at or above sea level away from the sea, so hollows inland don't dip
    /// below it.
    /// </summary>
    private Facts FactsOf(double px, double pz, int surface)
    {
        Facts facts = WaterFactsOf(px, pz, surface);
        if (!facts.Wet && facts.Carved < _seaLevel && !NearSea(px, pz)) facts.Carved = _seaLevel;
        return facts;
    }

    private bool NearSea(double px, double pz)
    {
        foreach (NodePoint node in _nearNodes)
        {
            if (!node.Sea) continue;
            double dx = node.X - px;
            double dz = node.Z - pz;
            if (dx * dx + dz * dz <= SeaReach * SeaReach) return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the gathered features at a point. It finds the channel pieces covering it and the
    /// nearest one, tests the lake cells, and from these decides whether the point is wet with a
    /// level and bed, or dry. A dry point is shaped by valley sides, banks beside channels and lake
    /// embankments.
    /// </summary>
    private Facts WaterFactsOf(double px, double pz, int surface)
    {
        var facts = new Facts { Carved = surface, Channel = double.PositiveInfinity, LakeSlack = double.PositiveInfinity };
        if (_points.Count == 0) return facts;

        double nearest, plain, halfWidth;
        double riverX, riverZ, outflowX, outflowZ;
        bool inRiver, inOutflow;
        End river, outflow;
        int leaves, otherLeaves;
        double slack = 0d;

        while (true)
        {
            nearest = double.PositiveInfinity;
            plain = halfWidth = 0d;
            riverX = riverZ = outflowX = outflowZ = 0d;
            inRiver = inOutflow = false;
            river = outflow = default;
            leaves = otherLeaves = NoLevel;

            foreach (Channel channel in _nearChannels)
            {
                double beyond = DistanceToSegment(px, pz, channel) - channel.HalfWidth - slack;
                int leaving = channel.Leaves != NoLevel ? channel.Leaves : channel.From ? channel.Level : NoLevel;
                if (beyond <= 0d && leaving != NoLevel && leaving != leaves)
                {
                    otherLeaves = leaves;
                    leaves = leaving;
                }

                if (beyond < nearest)
                {
                    nearest = beyond;
                    plain = channel.Plain;
                    halfWidth = channel.HalfWidth;
                }

                if (channel.Leaves != NoLevel)
                {
                    if (beyond <= 0d && (!inOutflow || channel.Level < outflow.Level || channel.Level == outflow.Level && channel.Flow > outflow.Flow))
                    {
                        inOutflow = true;
                        outflow = new End { Level = channel.Level, Head8 = channel.Head8, Flow = channel.Flow, Backed = channel.Backed, Fall8 = channel.Fall8 };
                        outflowX = channel.BX - channel.AX;
                        outflowZ = channel.BZ - channel.AZ;
                    }
                }
                else if (beyond <= 0d && (!inRiver || channel.Level < river.Level || channel.Level == river.Level && channel.Flow > river.Flow))
                {
                    inRiver = true;
                    river = new End { Level = channel.Level, Head8 = channel.Head8, Flow = channel.Flow, Backed = channel.Backed, Fall8 = channel.Fall8 };
                    riverX = channel.BX - channel.AX;
                    riverZ = channel.BZ - channel.AZ;
                }
            }

            // A point just under a block outside all channels is tested once for a pinch. If
            // PinchSlack returns its own distance, the scan repeats with that slack and the point
            // lands inside the channel.
            if (slack > 0d || nearest <= 0d || nearest >= 1d) break;
            slack = PinchSlack(px, pz, nearest);
            if (slack <= 0d) break;
        }

        double nearestLake = double.PositiveInfinity;
        double nearestDry = double.PositiveInfinity;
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
                    if (distance < nearestLake)
                    {
                        nearestLake = distance;
                        lakeLevel = node.Level;
                        lakeHead8 = node.Head8;
                        lakeFlow = node.Flow;
                        lakeFall8 = node.Fall8;
                    }
                }
                else
                {
                    nearestDry = Math.Min(nearestDry, distance);
                }
            }
        }

        // The lake test matches RimNear, at node scale. A river below the lake level wins over the
        // lake, and a lake outflow replaces the river when it is lower or carries more flow at the
        // same level.
        bool inLake = _anyNearLake && nearestLake <= nearestDry + LakeCellMargin && surface < lakeLevel;
        if (inLake && inRiver && river.Level < lakeLevel) inLake = false;
        if (!inLake && inOutflow && (!inRiver || outflow.Level < river.Level || outflow.Level == river.Level && outflow.Flow > river.Flow))
        {
            inRiver = true;
            river = outflow;
            riverX = outflowX;
            riverZ = outflowZ;
        }

        // Outflow marks lake columns that a channel leaving this lake's level covers, which Decide
        // keeps from turning into banks.
        facts.Outflow = inLake && (leaves == lakeLevel || otherLeaves == lakeLevel);
        bool inChannel = nearest <= 0d;
        facts.Channel = nearest;
        facts.LakeSlack = nearestLake - nearestDry;
        facts.HalfWidth = nearest <= plain + 4d ? (float)halfWidth : 0f;
        facts.Plain = !inLake && !inChannel && plain > 0d && nearest <= plain;
        facts.Shore = !inLake && !inChannel && _anyNearLake && nearestLake <= nearestDry + LakeCellMargin + ShoreReach && surface <= lakeLevel + 1;

        int embankment = NoLevel;
        // Embankment for dry ground beside a lake. Example: lake 70, slack 16, nearest lake node
        // 20 away, surface 60 gives min(70 − 2, 60 + min(4, 14)) = 64.
        if (!inLake && !inChannel && _anyNearLake && lakeLevel > _seaLevel && facts.LakeSlack > LakeCellMargin && nearestLake < EmbankmentReach)
        {
            embankment = Math.Min(lakeLevel - (int)Math.Ceiling((facts.LakeSlack - LakeCellMargin) / 4d),
                surface + Math.Min(MostEmbankment, (int)Math.Floor((EmbankmentReach - nearestLake) / 2d)));
        }

        double beyondPlain = Math.Max(0d, nearest) - plain;
        // Far past every channel's plain only the embankment can still change the ground.
        if (!inLake && !inChannel && beyondPlain > EmbankmentReach)
        {
            facts.Carved = Math.Max(facts.Carved, embankment);
            return facts;
        }

        double nearestPoint = double.PositiveInfinity;
        int pointLevel = 0;
        int pointHead8 = 0;
        long pointFlow = 0L;
        bool pointBacked = false;
        foreach (WaterPoint point in _points)
        {
            double dx = point.X - px;
            double dz = point.Z - pz;
            double distance = Math.Sqrt(dx * dx + dz * dz);
            if (distance < nearestPoint)
            {
                nearestPoint = distance;
                pointLevel = point.Level;
                pointHead8 = point.Head8;
                pointFlow = point.Flow;
                pointBacked = point.Backed;
            }
        }

        if (inRiver)
        {
            pointLevel = river.Level;
            pointHead8 = river.Head8;
            pointFlow = river.Flow;
            pointBacked = river.Backed;
        }

        if (inLake || inChannel)
        {
            facts.Wet = true;
            facts.Lake = inLake;
            facts.Head8 = inLake ? lakeHead8 : pointHead8;
            facts.Flow = inLake ? lakeFlow : pointFlow;
            double way = Math.Sqrt(riverX * riverX + riverZ * riverZ);
            if (!inLake && inRiver && way > 0d)
            {
                facts.WayX = (float)(riverX / way);
                facts.WayZ = (float)(riverZ / way);
            }

            // River level is capped by the lowest dry orthogonal neighbour unless backed, and
            // never set below sea level.
            facts.Level = inLake ? lakeLevel : Math.Max(_seaLevel, pointBacked ? pointLevel : Math.Min(pointLevel, RiverLevelCap(px, pz, surface)));
            facts.Fall8 = inLake ? lakeFall8 : inRiver && facts.Level == river.Level ? river.Fall8 : 0;
            int top = PoolTop(facts.Level, facts.Head8, facts.Fall8);
            int bed = surface;
            if (inChannel)
            {
                // Bed depth follows the parabolic profile across the channel. Example: hw 2 on the
                // centre line (nearest −2) gives across 0 and depth 2; at the edge it gives 1. The
                // bed always sits at least one block below the water top.
                double across = Math.Min(1d, Math.Max(0d, nearest + halfWidth) / halfWidth);
                int depth = Math.Max(1, (int)Math.Floor((1d + halfWidth / 2d) * (1d - across * across) + 0.5));
                bed = Math.Min(bed, top - depth);
            }

            facts.Bed = Math.Min(bed, top - 1);
            facts.Carved = facts.Bed;
            return facts;
        }

        // Dry near channels: the surface is cut to the lowest valley side but kept at least at the
        // bank line, which falls one block per block away from each channel's pool top.
        int cap = NoLevel;
        int valleyTop = int.MaxValue;
        int bank = NoLevel;
        foreach (Channel channel in _nearChannels)
        {
            double beyond = Math.Max(0d, Math.Max(0d, DistanceToSegment(px, pz, channel) - channel.HalfWidth) - channel.Plain);
            if (beyond > EmbankmentReach) continue;

            if (cap == NoLevel) cap = RiverLevelCap(px, pz, surface);
            int level = Math.Max(_seaLevel, channel.Backed ? channel.Level : Math.Min(channel.Level, cap));
            int top = PoolTop(level, channel.Head8, level == channel.Level ? channel.Fall8 : 0) + 1;
            valleyTop = Math.Min(valleyTop, top + (int)Math.Floor(ValleySide(beyond)));
            if (top - 1 > _seaLevel || surface > _seaLevel) bank = Math.Max(bank, top - (int)Math.Floor(beyond));
        }

        // No channel within reach leaves a valley from the nearest water point. Example: level 60
        // and 6 blocks past the plain gives 60 + floor(1 + 6 + 3) = 70.
        if (valleyTop == int.MaxValue)
        {
            double past = Math.Max(0d, beyondPlain);
            valleyTop = pointLevel + (int)Math.Floor(1d + past + past * past / 12d);
        }
        else
        {
            embankment = Math.Min(embankment, valleyTop);
        }

        facts.Carved = Math.Max(Math.Max(Math.Min(surface, valleyTop), bank), embankment);
        return facts;
    }

    /// <summary>
    /// Example: 10 blocks out gives 4 + 3 = 7.
    /// </summary>
    private static double ValleySide(double beyond) =>
        beyond <= ValleySteep ? beyond : ValleySteep + (beyond - ValleySteep) / 2d;

    private int PoolTop(int level, int head8, int fall8 = 0) => PoolTop(level, head8, fall8, out _);

    /// <summary>
    /// Top water block and the eighths filled in it. Example: level 70 with head8 4 gives top 69
    /// with 4 units; head8 0 gives top 68 with 8. A fall adds eighths: top 69, 4 units and fall8 6
    /// total 562, which is top 70 with 2 units.
    /// </summary>
    private int PoolTop(int level, int head8, int fall8, out int units)
    {
        bool above = level > _seaLevel + 1;
        int head = above ? head8 : 0;
        int blocks = above ? Math.Max(1, (head + 7) / 8) : 0;
        int top = WaterTop(level);
        units = 8 - (8 * blocks - head);
        if (units == 0)
        {
            units = 8;
            top--;
        }

        if (fall8 > 0)
        {
            int total = 8 * top + units + fall8;
            top = VoxelMath.FloorDiv(total - 1, 8);
            units = total - 8 * top;
        }

        return top;
    }

    /// <summary>
    /// Above sea level a level names the block just above the water top; at or below it, the top
    /// block itself.
    /// </summary>
    private int WaterTop(int level) => level <= _seaLevel ? level : level - 1;

    /// <summary>
    /// The lowest raw ground among the four orthogonal neighbours that are not lake columns, and
    /// the column's own surface.
    /// </summary>
    private int RiverLevelCap(double px, double pz, int surface)
    {
        if (_raw == null) return int.MaxValue;

        int bx = (int)Math.Floor(px);
        int bz = (int)Math.Floor(pz);
        int cap = surface;
        for (int dir = 0; dir < 4; dir++)
        {
            int x = bx + DirX[dir];
            int z = bz + DirZ[dir];
            int ground = _raw(x, z);
            if (!IsLakeColumn(x + 0.5, z + 0.5, ground)) cap = Math.Min(cap, ground);
        }

        return cap;
    }

    private bool IsLakeColumn(double px, double pz, int surface)
    {
        if (!_anyNearLake) return false;

        double nearestLake = double.PositiveInfinity;
        double nearestDry = double.PositiveInfinity;
        int level = 0;
        foreach (NodePoint node in _nearNodes)
        {
            double dx = node.X - px;
            double dz = node.Z - pz;
            double distance = Math.Sqrt(dx * dx + dz * dz);
            if (node.Lake)
            {
                if (distance < nearestLake)
                {
                    nearestLake = distance;
                    level = node.Level;
                }
            }
            else
            {
                nearestDry = Math.Min(nearestDry, distance);
            }
        }

        return nearestLake <= nearestDry + LakeCellMargin && surface < level;
    }

    /// <summary>
    /// Signed distance beyond the nearest channel piece's edge; zero or less means inside a
    /// channel.
    /// </summary>
    private double Beyond(double px, double pz)
    {
        double nearest = double.PositiveInfinity;
        foreach (Channel channel in _nearChannels)
            nearest = Math.Min(nearest, DistanceToSegment(px, pz, channel) - channel.HalfWidth);
        return nearest;
    }

    /// <summary>
    /// Returns own when a point just outside channels sits in a pinch. Both of its orthogonal
    /// neighbours toward one diagonal are inside channels, and the diagonal column is dry but
    /// farther by Nearer, or the columns two steps out fail the listed checks. Nearer's order
    /// breaks ties so only one of two mirrored columns is filled.
    /// </summary>
    private double PinchSlack(double px, double pz, double own)
    {
        for (int dz = -1; dz <= 1; dz += 2)
        {
            for (int dx = -1; dx <= 1; dx += 2)
            {
                if (Beyond(px + dx, pz) > 0d || Beyond(px, pz + dz) > 0d) continue;

                double corner = Beyond(px + dx, pz + dz);
                if (corner > 0d)
                {
                    if (Nearer(own, px, pz, corner, px + dx, pz + dz)) return own;
                    continue;
                }

                if (Beyond(px + 2 * dx, pz) > 0d || Beyond(px + 2 * dx, pz + dz) > 0d)
                {
                    double far = Beyond(px + 2 * dx, pz + dz);
                    if (!(far > 0d && Beyond(px + 2 * dx, pz) <= 0d) || Nearer(own, px, pz, far, px + 2 * dx, pz + dz)) return own;
                }

                if (Beyond(px, pz + 2 * dz) > 0d || Beyond(px + dx, pz + 2 * dz) > 0d)
                {
                    double far = Beyond(px + dx, pz + 2 * dz);
                    if (!(far > 0d && Beyond(px, pz + 2 * dz) <= 0d) || Nearer(own, px, pz, far, px + dx, pz + 2 * dz)) return own;
                }
            }
        }

        return 0d;
    }

    /// <summary>
    /// Whether WaterFactsOf would fill this dry column through PinchSlack.
    /// </summary>
    internal bool JoinsAPinch(int x, int z)
    {
        lock (_sync)
        {
            GatherFor(x, z);
            double beyond = Beyond(x + 0.5, z + 0.5);
            return beyond > 0d && beyond < 1d && PinchSlack(x + 0.5, z + 0.5, beyond) > 0d;
        }
    }

    /// <summary>
    /// Strict order by distance, then z, then x.
    /// </summary>
    private static bool Nearer(double a, double ax, double az, double b, double bx, double bz) =>
        a < b || a == b && (az < bz || az == bz && ax < bx);

    private static double DistanceToSegment(double px, double pz, Channel channel)
    {
        double sx = channel.BX - channel.AX;
        double sz = channel.BZ - channel.AZ;
        double ox = px - channel.AX;
        double oz = pz - channel.AZ;
        double length2 = sx * sx + sz * sz;
        double t = length2 > 0d ? Math.Clamp((ox * sx + oz * sz) / length2, 0d, 1d) : 0d;
        double dx = ox - t * sx;
        double dz = oz - t * sz;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// True only at the column holding the node's point, for a river node with no river upstream.
    /// </summary>
    public bool IsRiverHead(int x, int z)
    {
        lock (_sync)
        {
            long node = Key(VoxelMath.FloorDiv(x, Spacing), VoxelMath.FloorDiv(z, Spacing));
            Tile tile = Locate(node, out int index);
            if ((int)Math.Floor(tile.X[index]) != x || (int)Math.Floor(tile.Z[index]) != z || !IsRiver(node)) return false;

            List<long> upstream = RentList();
            Upstream(node, upstream);
            bool head = true;
            foreach (long up in upstream)
            {
                if (IsRiver(up))
                {
                    head = false;
                    break;
                }
            }

            ReturnList(upstream);
            return head;
        }
    }

    public long SpringFlowAt(int x, int z)
    {
        if (!IsRiverHead(x, z)) return 0L;
        lock (_sync)
        {
            return SpringFlowOf(Catchment(Key(VoxelMath.FloorDiv(x, Spacing), VoxelMath.FloorDiv(z, Spacing))));
        }
    }

    /// <summary>
    /// Follows Out from the node under (x, z) for up to maxNodes, listing position, level, lake and
    /// sea flags. It stops at the sea, and at a lake unless throughLakes is set.
    /// </summary>
    public List<(double, double, int, bool, bool)> CourseFrom(double x, double z, int maxNodes, bool throughLakes = false)
    {
        lock (_sync)
        {
            var course = new List<(double, double, int, bool, bool)>();
            long node = Key(VoxelMath.FloorDiv((int)Math.Floor(x), Spacing), VoxelMath.FloorDiv((int)Math.Floor(z), Spacing));
            for (int count = 0; count < maxNodes && node != NoNode; node = Out(node), count++)
            {
                Tile tile = Locate(node, out int index);
                int lake = LakeLevelOf(node);
                bool sea = IsSea(node);
                course.Add((tile.X[index], tile.Z[index], lake != NoLevel ? lake : RiverLevel(node), lake != NoLevel, sea));
                if (sea || lake != NoLevel && !throughLakes) break;
            }

            return course;
        }
    }

    /// <summary>
    /// Breached lakes with a way near (x, z): position, water level, chain length, the highest
    /// ground along the chain, and catchment.
    /// </summary>
    public List<(double, double, int, int, int, int)> BreachedLakesNear(double x, double z, int reach)
    {
        lock (_sync)
        {
            var lakes = new List<(double, double, int, int, int, int)>();
            int ni = VoxelMath.FloorDiv((int)Math.Floor(x), Spacing);
            int nj = VoxelMath.FloorDiv((int)Math.Floor(z), Spacing);
            for (int j = nj - reach; j <= nj + reach; j++)
            {
                for (int i = ni - reach; i <= ni + reach; i++)
                {
                    long node = Key(i, j);
                    if (Down(node) != PitDir) continue;

                    Pit pit = Wayed(node);
                    if (!pit.Breached || !pit.IsLake || pit.Chain == null) continue;

                    int highestGround = int.MinValue;
                    foreach (long passed in pit.Chain)
                    {
                        Tile passedTile = Locate(passed, out int passedIndex);
                        highestGround = Math.Max(highestGround, passedTile.Ground[passedIndex]);
                    }

                    Tile tile = Locate(node, out int index);
                    lakes.Add((tile.X[index], tile.Z[index], pit.WaterLevel, pit.Chain.Count, highestGround, Catchment(node)));
                }
            }

            return lakes;
        }
    }

    /// <summary>
    /// For each lake pit near (x, z), the levels along its way until the sea or a lake with no way
    /// out, the highest lake passed, the number of inflows and the outflow. Pits with no live way
    /// get null levels.
    /// </summary>
    internal List<(double, double, int, bool, List<int>?, int, bool, int, int, long)> LakeWaysNear(double x, double z, int reach)
    {
        lock (_sync)
        {
            var ways = new List<(double, double, int, bool, List<int>?, int, bool, int, int, long)>();
            int ni = VoxelMath.FloorDiv((int)Math.Floor(x), Spacing);
            int nj = VoxelMath.FloorDiv((int)Math.Floor(z), Spacing);
            for (int j = nj - reach; j <= nj + reach; j++)
            {
                for (int i = ni - reach; i <= ni + reach; i++)
                {
                    long node = Key(i, j);
                    if (Down(node) != PitDir) continue;

                    Pit pit = Wayed(node);
                    if (!pit.IsLake) continue;

                    Tile tile = Locate(node, out int index);
                    int rivers = RiversInto(node);
                    long flow = LakeFlowOf(node);
                    Pit? way = LakeWay(node);
                    if (way == null)
                    {
                        ways.Add((tile.X[index], tile.Z[index], pit.WaterLevel, false, null, NoLevel, false, NoLevel, rivers, flow));
                        continue;
                    }

                    var riverLevels = new List<int>();
                    int highestLake = NoLevel;
                    int endLake = NoLevel;
                    bool reachesSea = false;
                    long current = way.Chain![0];
                    for (int step = 0; step < 512; step++)
                    {
                        long next = Out(current);
                        if (next == NoNode) break;
                        if (IsSea(next))
                        {
                            reachesSea = true;
                            break;
                        }

                        Tile linked = LinkedTileOf(next, out int linkedIndex);
                        if (linked.LakeLevel[linkedIndex] != NoLevel && linked.LakePit[linkedIndex] != way.Node)
                        {
                            if (WayOut(next) == NoNode)
                            {
                                endLake = linked.LakeLevel[linkedIndex];
                                break;
                            }

                            highestLake = Math.Max(highestLake, linked.LakeLevel[linkedIndex]);
                        }
                        else if (IsRiver(next))
                        {
                            riverLevels.Add(RiverLevel(next));
                        }

                        current = next;
                    }

                    ways.Add((tile.X[index], tile.Z[index], pit.WaterLevel, true, riverLevels, highestLake, reachesSea, endLake, rivers, flow));
                }
            }

            return ways;
        }
    }

    /// <summary>
    /// Counts inflows into a lake: it spreads upstream through nodes this lake covers and counts
    /// upstream nodes outside it that are rivers or pits, stopping after 4096 nodes.
    /// </summary>
    private int RiversInto(long node)
    {
        var open = new Queue<long>();
        var seen = new HashSet<long> { node };
        var upstream = new List<long>();
        open.Enqueue(node);
        int rivers = 0;

        while (open.Count > 0 && seen.Count < 4096)
        {
            Upstream(open.Dequeue(), upstream);
            foreach (long up in upstream)
            {
                if (!seen.Add(up)) continue;

                Tile tile = LinkedTileOf(up, out int index);
                if (tile.LakeLevel[index] != NoLevel && tile.LakePit[index] == node) open.Enqueue(up);
                else if (IsRiver(up) || Down(up) == PitDir) rivers++;
            }
        }

        return rivers;
    }

    /// <summary>
    /// Counts pairs of channel pieces near (x, z) that cross strictly, skipping pairs sharing a
    /// node, with the first crossing described.
    /// </summary>
    internal int CrossingsNear(int x, int z, int tiles, out string? first, out int pieces)
    {
        double Side(double ox, double oz, double px, double pz, double qx, double qz) =>
            (px - ox) * (qz - oz) - (pz - oz) * (qx - ox);

        lock (_sync)
        {
            var channels = new List<Channel>();
            var seen = new HashSet<(long, long, double, double)>();
            int ti = VoxelMath.FloorDiv(VoxelMath.FloorDiv(x, Spacing), TileNodes);
            int tj = VoxelMath.FloorDiv(VoxelMath.FloorDiv(z, Spacing), TileNodes);
            for (int j = tj - tiles; j <= tj + tiles; j++)
            {
                for (int i = ti - tiles; i <= ti + tiles; i++)
                {
                    foreach (Channel channel in WaterOf(i, j).Channels)
                    {
                        if (seen.Add((channel.FromNode, channel.ToNode, channel.AX, channel.AZ))) channels.Add(channel);
                    }
                }
            }

            pieces = channels.Count;
            first = null;
            int crossings = 0;
            for (int a = 0; a < channels.Count; a++)
            {
                for (int b = a + 1; b < channels.Count; b++)
                {
                    Channel u = channels[a];
                    Channel v = channels[b];
                    if (u.FromNode == v.FromNode || u.FromNode == v.ToNode || u.ToNode == v.FromNode || u.ToNode == v.ToNode) continue;
                    if (Math.Max(u.AX, u.BX) < Math.Min(v.AX, v.BX) || Math.Max(v.AX, v.BX) < Math.Min(u.AX, u.BX)
                        || Math.Max(u.AZ, u.BZ) < Math.Min(v.AZ, v.BZ) || Math.Max(v.AZ, v.BZ) < Math.Min(u.AZ, u.BZ)) continue;

                    double uaSide = Side(v.AX, v.AZ, v.BX, v.BZ, u.AX, u.AZ);
                    double ubSide = Side(v.AX, v.AZ, v.BX, v.BZ, u.BX, u.BZ);
                    double vaSide = Side(u.AX, u.AZ, u.BX, u.BZ, v.AX, v.AZ);
                    double vbSide = Side(u.AX, u.AZ, u.BX, u.BZ, v.BX, v.BZ);
                    if ((uaSide > 0d && ubSide < 0d || uaSide < 0d && ubSide > 0d) && (vaSide > 0d && vbSide < 0d || vaSide < 0d && vbSide > 0d))
                    {
                        crossings++;
                        if (first == null)
                        {
                            first = string.Format("({0:F0}, {1:F0})-({2:F0}, {3:F0}) and ({4:F0}, {5:F0})-({6:F0}, {7:F0})",
                                u.AX, u.AZ, u.BX, u.BZ, v.AX, v.AZ, v.BX, v.BZ);
                        }
                    }
                }
            }

            return crossings;
        }
    }

    /// <summary>
    /// For straight-run river segments near (x, z), the largest distance of a piece end from the
    /// chord. Returns segments, those bowed 1 block or more, and the widest bow.
    /// </summary>
    internal (int, int, double) SwingsNear(int x, int z, int tiles)
    {
        lock (_sync)
        {
            var swings = new Dictionary<(long, long), double>();
            int ti = VoxelMath.FloorDiv(VoxelMath.FloorDiv(x, Spacing), TileNodes);
            int tj = VoxelMath.FloorDiv(VoxelMath.FloorDiv(z, Spacing), TileNodes);
            for (int j = tj - tiles; j <= tj + tiles; j++)
            {
                for (int i = ti - tiles; i <= ti + tiles; i++)
                {
                    foreach (Channel channel in WaterOf(i, j).Channels)
                    {
                        if (!IsRiver(channel.FromNode)) continue;

                        long before = MainUpstream(channel.FromNode);
                        long after = AfterOf(channel.ToNode);
                        int di = I(channel.ToNode) - I(channel.FromNode);
                        int dj = J(channel.ToNode) - J(channel.FromNode);
                        if (before == channel.FromNode || I(channel.FromNode) - I(before) != di || J(channel.FromNode) - J(before) != dj
                            || after == channel.ToNode || I(after) - I(channel.ToNode) != di || J(after) - J(channel.ToNode) != dj) continue;

                        Tile fromTile = Locate(channel.FromNode, out int fromIndex);
                        Tile toTile = Locate(channel.ToNode, out int toIndex);
                        double fx = fromTile.X[fromIndex];
                        double fz = fromTile.Z[fromIndex];
                        double cx = toTile.X[toIndex] - fx;
                        double cz = toTile.Z[toIndex] - fz;
                        double chord = Math.Sqrt(cx * cx + cz * cz);
                        double offset = chord > 0d ? Math.Abs((channel.BX - fx) * cz - (channel.BZ - fz) * cx) / chord : 0d;
                        swings.TryGetValue((channel.FromNode, channel.ToNode), out double held);
                        swings[(channel.FromNode, channel.ToNode)] = Math.Max(held, offset);
                    }
                }
            }

            int bowed = 0;
            double widest = 0d;
            foreach (double swing in swings.Values)
            {
                if (swing >= 1d) bowed++;
                widest = Math.Max(widest, swing);
            }

            return (swings.Count, bowed, widest);
        }
    }

    /// <summary>
    /// Classifies each node's Out path as reaching the sea (1), stuck (−1) or looping (2), and
    /// counts stuck pits beside a lake that has a live way.
    /// </summary>
    internal (int, int, int, int, int, string?) TreeNear(int x, int z, int reach)
    {
        lock (_sync)
        {
            var fate = new Dictionary<long, sbyte>();
            var path = new List<long>();
            var visited = new HashSet<long>();
            int ni = VoxelMath.FloorDiv(x, Spacing);
            int nj = VoxelMath.FloorDiv(z, Spacing);
            int nodes = 0;
            int toSea = 0;
            int stuck = 0;
            int rings = 0;
            int stuckBesideLakeWay = 0;
            string? firstRing = null;

            for (int j = nj - reach; j <= nj + reach; j++)
            {
                for (int i = ni - reach; i <= ni + reach; i++)
                {
                    nodes++;
                    path.Clear();
                    visited.Clear();
                    long current = Key(i, j);
                    sbyte end;

                    while (true)
                    {
                        if (fate.TryGetValue(current, out end)) break;
                        if (IsSea(current))
                        {
                            end = 1;
                            break;
                        }

                        if (!visited.Add(current))
                        {
                            end = 2;
                            Tile tile = Locate(current, out int index);
                            if (firstRing == null)
                                firstRing = string.Format("a ring through ({0:F0}, {1:F0})", tile.X[index], tile.Z[index]);
                            break;
                        }

                        path.Add(current);
                        long next = Out(current);
                        if (next == NoNode)
                        {
                            end = -1;
                            Tile linked = LinkedTileOf(current, out int linkedIndex);
                            if (Down(current) == PitDir && linked.LakeLevel[linkedIndex] != NoLevel && linked.LakePit[linkedIndex] != current
                                && LakeWay(linked.LakePit[linkedIndex]) != null)
                                stuckBesideLakeWay++;
                            break;
                        }

                        current = next;
                    }

                    foreach (long passed in path) fate[passed] = end;

                    if (end == 1) toSea++;
                    else if (end == -1) stuck++;
                    else rings++;
                }
            }

            return (nodes, toSea, stuck, rings, stuckBesideLakeWay, firstRing);
        }
    }

    /// <summary>
    /// Counts dry nodes, and those whose level lies below their own floor or sea level, with the
    /// first example.
    /// </summary>
    internal (int, int, string?) DryNodesNear(int x, int z, int reach)
    {
        lock (_sync)
        {
            int ni = VoxelMath.FloorDiv(x, Spacing);
            int nj = VoxelMath.FloorDiv(z, Spacing);
            int dry = 0;
            int sunk = 0;
            string? first = null;

            for (int j = nj - reach; j <= nj + reach; j++)
            {
                for (int i = ni - reach; i <= ni + reach; i++)
                {
                    long node = Key(i, j);
                    if (IsSea(node) || LakeLevelOf(node) != NoLevel || Catchment(node) >= RiverCatchment) continue;

                    dry++;
                    Tile tile = Locate(node, out int index);
                    int floor = Math.Max(_seaLevel, tile.Ground[index] - Incision);
                    if (Level(node) < floor)
                    {
                        sunk++;
                        if (first == null)
                            first = string.Format("({0:F0}, {1:F0}) at {2} on land of {3}", tile.X[index], tile.Z[index], Level(node), tile.Ground[index]);
                    }
                }
            }

            return (dry, sunk, first);
        }
    }

    internal List<(double, double)> SeaNodesNear(int x, int z, int reach)
    {
        lock (_sync)
        {
            var sea = new List<(double, double)>();
            int ni = VoxelMath.FloorDiv(x, Spacing);
            int nj = VoxelMath.FloorDiv(z, Spacing);
            for (int j = nj - reach; j <= nj + reach; j++)
            {
                for (int i = ni - reach; i <= ni + reach; i++)
                {
                    long node = Key(i, j);
                    if (!IsSea(node)) continue;
                    Tile tile = Locate(node, out int index);
                    sea.Add((tile.X[index], tile.Z[index]));
                }
            }

            return sea;
        }
    }

    /// <summary>
    /// Sea nodes that a river flows into.
    /// </summary>
    internal List<(double, double)> MouthsNear(int x, int z, int reach)
    {
        lock (_sync)
        {
            var mouths = new List<(double, double)>();
            var upstream = new List<long>();
            int ni = VoxelMath.FloorDiv(x, Spacing);
            int nj = VoxelMath.FloorDiv(z, Spacing);
            for (int j = nj - reach; j <= nj + reach; j++)
            {
                for (int i = ni - reach; i <= ni + reach; i++)
                {
                    long node = Key(i, j);
                    if (!IsSea(node)) continue;

                    Upstream(node, upstream);
                    foreach (long up in upstream)
                    {
                        if (!IsSea(up) && IsRiver(up))
                        {
                            Tile tile = Locate(node, out int index);
                            mouths.Add((tile.X[index], tile.Z[index]));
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

    internal int TilesHeld
    {
        get
        {
            lock (_sync)
            {
                return _tiles.Count;
            }
        }
    }

    internal void LetGoOfOldestForTests(int keep)
    {
        lock (_sync)
        {
            LetGoOfOldest(keep);
        }
    }

    internal HashSet<long> TileKeysHeld()
    {
        lock (_sync)
        {
            return new HashSet<long>(_tiles.Keys);
        }
    }

    /// <summary>
    /// All per-node data of one 16×16 tile, indexed by column + row × 16. Linked, WaysKnown and
    /// JumpsKnown mark which stages have run, and Water holds the last stage.
    /// </summary>
    private sealed class Tile
    {
        public bool Linked;
        public long Used;
        public bool WaysKnown;
        public Dictionary<int, List<long>>? Inflows;
        public bool JumpsKnown;
        public Dictionary<int, List<Through>>? Through;
        public TileWater? Water;
        public readonly double[] X = new double[TileCount];
        public readonly double[] Z = new double[TileCount];
        public readonly double[] D = new double[TileCount];
        public readonly int[] Ground = new int[TileCount];
        /// <summary>
        /// 0 unknown, 1 sea, −1 land.
        /// </summary>
        public readonly sbyte[] Sea = new sbyte[TileCount];
        public readonly sbyte[] Down = new sbyte[TileCount];
        public readonly long[] Terminal = new long[TileCount];
        public readonly bool[] HasTerminal = new bool[TileCount];
        /// <summary>
        /// Catchment from Resolve; 0 means not resolved.
        /// </summary>
        public readonly int[] Acc = new int[TileCount];
        public readonly int[] Level = new int[TileCount];
        public readonly int[] LakeLevel = new int[TileCount];
        public readonly int[] Backwater = new int[TileCount];
        public readonly long[] BackwaterNode = new long[TileCount];
        public readonly long[] Flow = new long[TileCount];
        public readonly long[] LakePit = new long[TileCount];
        /// <summary>
        /// Water plane in blocks from PlaneOf or LakePlane; NaN means unknown.
        /// </summary>
        public readonly double[] Plane = new double[TileCount];
        public readonly int[] FirstLevel = new int[TileCount];
        public readonly long[] FirstPit = new long[TileCount];
        public readonly byte[] FirstKind = new byte[TileCount];
        public readonly long[] OutTo = new long[TileCount];
        public readonly bool[] OutKnown = new bool[TileCount];
        public readonly bool[] OutByWay = new bool[TileCount];
        /// <summary>
        /// 0 unknown, 1 reaches the sea, −1 does not.
        /// </summary>
        public readonly sbyte[] Reach = new sbyte[TileCount];
    }

    /// <summary>
    /// Lake result for one pit: its region and level, its way chain from a region node to where it
    /// ends, and memoised AliveOf (−1 unknown).
    /// </summary>
    private sealed class Pit
    {
        public long Node;
        public bool IsLake;
        public int WaterLevel;
        public List<long> Region = new();
        public List<long>? Chain;
        public bool Breached;
        public bool WayKnown;
        public int Alive = -1;
    }

    /// <summary>
    /// Result of SpillOf's flood: the unrounded level, the outlet node or NoNode, whether the level
    /// froze at LakeReach, and the lake verdict.
    /// </summary>
    private sealed class Spill
    {
        public double Level;
        public long Outlet;
        public bool Breaching;
        public bool IsLake;
        public int WaterLevel;
    }

    /// <summary>
    /// Window around one lake region for rim checks, with columns from (MinX, MinZ) and nodes from
    /// (MinI, MinJ). Members starts at −1 so the first RimHolds always runs FindEdge.
    /// </summary>
    private sealed class RimGrid
    {
        public int MinX;
        public int MinZ;
        public int Width;
        public int Depth;
        public int MinI;
        public int MinJ;
        public int NodesWide;
        public int NodesDeep;
        public int Version;
        public RimCell?[] Cells = new RimCell?[0];
        public int[] BlockStamp = new int[0];
        public sbyte[] BlockSettled = new sbyte[0];
        public double[] NodeX = new double[0];
        public double[] NodeZ = new double[0];
        public double[] NodeD = new double[0];
        public bool[] NodeSea = new bool[0];
        public bool[] Member = new bool[0];
        public int Members = -1;
        public readonly List<int> Edge = new();
    }

    /// <summary>
    /// Per-column rim data for one 32×32 square, with Stamp compared against RimGrid.Version.
    /// </summary>
    private sealed class RimCell
    {
        public readonly int[] Raw = new int[Spacing * Spacing];
        public readonly int[] Stamp = new int[Spacing * Spacing];
        public readonly int[] NearestDry = new int[Spacing * Spacing];
        public readonly bool[] Near = new bool[Spacing * Spacing];
        public readonly bool[] Read = new bool[Spacing * Spacing];
    }

    private sealed class TileWater
    {
        public readonly List<NodePoint> Nodes = new(TileCount);
        public readonly List<WaterPoint> Points = new();
        public readonly List<Channel> Channels = new();
    }

    /// <summary>
    /// Copy of the near lists for one gather cell, restored in place of gathering again.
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

        public void Restore(ColumnRiverNetwork network)
        {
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
    /// One straight piece of a bowed channel, with the water of the end it belongs to. From marks
    /// the upstream half, Leaves holds a lake's level on its outflow, and Through is the family
    /// key.
    /// </summary>
    private struct Channel
    {
        public double AX;
        public double AZ;
        public double BX;
        public double BZ;
        public double HalfWidth;
        public double Plain;
        public int Level;
        public int Head8;
        public long Flow;
        public bool Backed;
        public bool From;
        public long FromNode;
        public long ToNode;
        public int Fall8;
        public int Leaves;
        public long Through;
    }

    private struct End
    {
        public int Level;
        public int Head8;
        public long Flow;
        public bool Backed;
        public int Fall8;
    }

    /// <summary>
    /// What WaterFactsOf found at a point. Channel is the distance beyond the nearest channel edge
    /// and LakeSlack is the nearest lake node's distance minus the nearest dry node's.
    /// </summary>
    private struct Facts
    {
        public bool Wet;
        public bool Lake;
        public bool Plain;
        public bool Shore;
        public bool Outflow;
        public int Level;
        public int Bed;
        public int Carved;
        public int Head8;
        public long Flow;
        public float HalfWidth;
        public float WayX;
        public float WayZ;
        public int Fall8;
        public double Channel;
        public double LakeSlack;
    }

    private struct NodePoint
    {
        public double X;
        public double Z;
        public bool Lake;
        public bool Sea;
        public int Level;
        public int Head8;
        public long Flow;
        public int Fall8;
    }

    private enum RimWater
    {
        OwnBasin = 0,
        OtherWater = 1,
        Dry = 2
    }

    private struct Through
    {
        public Pit Pit;
        public int K;
    }

    /// <summary>
    /// Water level at a node, used for valley shaping and as river data when no channel covers a
    /// point. Backed marks a level raised by a lake downstream.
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
