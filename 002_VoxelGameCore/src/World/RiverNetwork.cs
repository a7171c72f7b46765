/*
 * Builds rivers, lakes and sea mouths from a height function over a jittered lattice of nodes, and
 * turns them into carving decisions for each column. Nodes are made sixteen square per tile. Each
 * node's descent direction, terminal, catchment, level and backwater are worked out lazily and
 * cached in its tile, and each pit is flooded once into a lake, a region and an outflow chain.
 * Linking a tile reads every pit within two tiles of it, then per-tile water (node points, level
 * points, channel segments, bays) is gathered around a query box into shared working lists.
 * FactsOf and Decide read those lists for every column, and every public entry point holds one
 * lock because all caches and scratch lists are shared.
 */
using System;
using System.Collections.Generic;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World
{
    /// <summary>
    /// One river network, however far it reaches. Every tile reads the tiles around it while it
    /// builds, so nothing it decides can depend on where the window it happens to be asked about begins.
    /// </summary>
    internal sealed class RiverNetwork
    {
        /// <summary>
        /// Blocks between lattice points. Node (i, j) sits near block ((i + 0.5) * 32, (j + 0.5) *
        /// 32), and a world column maps back to its node by FloorDiv by this value.
        /// </summary>
        public const int Spacing = 32;
        /// <summary>
        /// Sentinel left in a column's Water and FullTo when the column holds no water.
        /// </summary>
        public const int NoWater = int.MinValue;
        public const int FlowUnits = 2;
        /// <summary>
        /// Catchment, in nodes drained with the node itself counted, at which flow becomes a river;
        /// HalfWidthOf also starts its doublings from twice this value.
        /// </summary>
        public const int RiverCatchment = 40;
        /// <summary>A pit is a lake only when it is this much lower than its rim.</summary>
        public const double MinLakeDepth = 4;
        /// <summary>How far a pit is flooded before it is taken to be breached, and how far a
        /// lake's region reaches from its pit (lattice nodes).</summary>
        public const int LakeReach = 16;
        /// <summary>How far a breached flood still spreads from its pit (lattice nodes).</summary>
        public const int BreachReach = 32;
        /// <summary>How far a river's level sits below the ground it crosses.</summary>
        public const int Incision = 2;
        public const int ValleyReach = 48;
        /// <summary>A tile of nodes, sixteen square: scored once and read many times.</summary>
        private const int TileNodes = 16;
        private const int TileCount = TileNodes * TileNodes;
        /// <summary>How many tiles around itself a tile reads while it is linked.</summary>
        private const int TileReach = 2;
        /// <summary>
        /// Once more tiles than this are cached, DropTilesIfMany clears tiles, pits and gathered
        /// cells together.
        /// </summary>
        private const int TileLimit = 1024;
        /// <summary>How far a node sits from its lattice point: at most a quarter of the spacing.</summary>
        private const double Jitter = Spacing / 4.0;
        /// <summary>
        /// Marks a node under no lake, or a chain link with no river level; as int.MinValue, any
        /// real level replaces it under Math.Max.
        /// </summary>
        private const int NoLevel = int.MinValue;
        /// <summary>
        /// Backwater's not-yet-walked mark, kept distinct from NoLevel, which Backwater caches for
        /// nodes that reach no lake.
        /// </summary>
        private const int BackwaterNotKnown = int.MaxValue;
        /// <summary>
        /// Stands for no node: a pit without outlet, a target past the sea, the pit's own
        /// predecessor in Flood, or no gathered cell.
        /// </summary>
        private const long NoNode = long.MinValue;
        /// <summary>
        /// Values of Down: 0 to 7 index DirX and DirZ, and these negative values mean not yet
        /// computed, drains into the sea, or has no lower neighbour (a pit); walks test dir &lt; 0
        /// to catch both ends.
        /// </summary>
        private const sbyte Unknown = -3;
        private const sbyte SeaDir = -2;
        private const sbyte PitDir = -1;
        /// <summary>
        /// Cap on a river's half width in blocks; HalfWidthOf stops growing once it is reached.
        /// </summary>
        private const double MaxHalfWidth = 8;
        /// <summary>
        /// Margin in blocks around a gathered box, so that columns near the box edge still see
        /// water points, tiles and nodes beyond it.
        /// </summary>
        private const int GatherMargin = 152;

        /// <summary>
        /// Height at a block position; each node's D is this function read at the node's jittered
        /// position.
        /// </summary>
        private readonly Func<double, double, double> _height;
        /// <summary>
        /// Turns a height into a whole ground level; a node counts as sea where this is at or below
        /// the sea level.
        /// </summary>
        private readonly Func<double, int> _ground;
        private readonly int _seed, _seaLevel;

        /// <summary>How far a bay the level of its river floods reaches (lattice nodes).</summary>
        private const int BayReach = 4;
        /// <summary>
        /// Number of straight segments that AddChannel splits each curve into.
        /// </summary>
        private const int CurvePieces = 4;
        /// <summary>
        /// True when any gathered node is a lake; when false, FactsOf and IsLakeColumn skip the
        /// node scan.
        /// </summary>
        private bool _anyNearLake;
        /// <summary>
        /// The raw-surface lookup of the Carve or CarveColumn call in progress, and null outside
        /// one; RiverLevelCap reads neighbouring surfaces through it.
        /// </summary>
        private Func<int, int, int>? _raw;

        /// <summary>Columns share their gathered water per cell of this many blocks.</summary>
        public const int GatherCell = 64;
        /// <summary>
        /// Once this many gathered cells are remembered, the whole cache is emptied before the next
        /// one is added.
        /// </summary>
        private const int CellLimit = 512;
        /// <summary>
        /// How much farther the nearest lake node may be than the nearest dry node for a column
        /// still to count as lake: a quarter of the spacing, 8 blocks.
        /// </summary>
        private const double LakeCellMargin = Spacing / 4.0;
        /// <summary>
        /// Extra blocks past a channel's plain, or past a lake's margin, over which half width and
        /// shore are still reported; also the run per block of embankment drop.
        /// </summary>
        private const double ShoreReach = 4;
        /// <summary>
        /// Distance in blocks within which lakes raise embankments and channels shape the ground.
        /// </summary>
        private const double EmbankmentReach = 48;

        /// <summary>
        /// Held by every public entry point, because the caches and scratch lists below are rebuilt
        /// in place and two calls must not interleave.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Tiles by packed tile coordinates; created by TileAt, then filled further by Linked and
        /// WaterOf.
        /// </summary>
        private readonly Dictionary<long, Tile> _tiles = new();
        /// <summary>
        /// Flooded pits by pit node; PitAt floods each pit once while this cache lasts.
        /// </summary>
        private readonly Dictionary<long, Pit> _pits = new();
        /// <summary>
        /// Scratch lists for Terminal, Backwater, ReachesSea, AddBays, FloodBay and MainUpstream.
        /// Each is cleared by its user on entry, so none of those methods may be re-entered while
        /// it runs.
        /// </summary>
        private readonly List<long> _path = new();
        /// <summary>
        /// Water points gathered around the current query; FactsOf takes its level from the nearest
        /// of them.
        /// </summary>
        private readonly List<WaterPoint> _points = new();
        /// <summary>Where each node's point sits in <see cref="_points"/>, so a point is found
        /// without searching the list.</summary>
        private readonly Dictionary<long, int> _pointIndex = new();
        private readonly List<long> _backwaterPath = new();
        private readonly List<Pit> _pitPath = new();
        private readonly HashSet<Pit> _bayChains = new();
        private readonly Queue<long> _bayQueue = new();
        private readonly HashSet<long> _bayVisited = new();
        private readonly List<long> _upstream = new();
        /// <summary>
        /// Channels and nodes near the gathered box, filtered by Gather and read by FactsOf for
        /// every column.
        /// </summary>
        private readonly List<Channel> _nearChannels = new();
        private readonly List<NodePoint> _nearNodes = new();

        /// <summary>
        /// The GatherCell whose water the working lists now hold, or NoNode after Carve has
        /// overwritten them.
        /// </summary>
        private long _gatheredCell = NoNode;
        /// <summary>
        /// Snapshots of earlier gathers by cell, so CarveColumn can switch cells without gathering
        /// again.
        /// </summary>
        private readonly Dictionary<long, GatheredCell> _cells = new();
        /// <summary>
        /// Per-column facts for Carve; the array is grown only when a larger square needs it and is
        /// otherwise reused.
        /// </summary>
        private Facts[] _facts = Array.Empty<Facts>();

        /// <summary>
        /// IsRiverHead's own upstream list, kept apart from _upstream.
        /// </summary>
        private readonly List<long> _headUpstream = new();

        /// <summary>
        /// Neighbour offsets: entries 0 to 3 are the orthogonal steps (+x, +z, -x, -z) and 4 to 7
        /// the diagonals. The diagonal test in Down and the four-neighbour loop in RiverLevelCap
        /// rely on this order.
        /// </summary>
        private static readonly int[] DirX = { 1, 0, -1, 0, 1, -1, -1, 1 };
        private static readonly int[] DirZ = { 0, 1, 0, -1, 1, 1, -1, -1 };

        /// <summary>
        /// Stores the seed, the sea level and the two terrain functions; nothing is computed until
        /// a query or carve asks for a tile.
        /// </summary>
        public RiverNetwork(int seed, int seaLevel, Func<double, double, double> height, Func<double, int> ground)
        {
            _seed = seed;
            _seaLevel = seaLevel;
            _height = height;
            _ground = ground;
        }

        public int SeaLevel => _seaLevel;

        /// <summary>
        /// Packs a pair into one key: i goes in the high 32 bits and j, as unsigned, in the low 32,
        /// so a negative j doesn't spill into i. J truncates back to int, so Key(3, -1) decodes to
        /// 3 and -1.
        /// </summary>
        private static long Key(int i, int j) => ((long)i << 32) | (uint)j;
        private static int I(long key) => (int)(key >> 32);
        private static int J(long key) => (int)key;

        // ---------------------------------------------------------------- nodes

        /// <summary>The tile a node belongs to, and its place in that tile.</summary>
        private Tile Locate(int i, int j, out int index)
        {
            // FloorDiv keeps negative nodes in the right tile: node -1 lies in tile -1 at local
            // 15, not in tile 0.
            int ti = VoxelMath.FloorDiv(i, TileNodes), tj = VoxelMath.FloorDiv(j, TileNodes);
            // Local index is row-major with i fastest, li + lj * 16, the order in which TileAt
            // fills and WaterOf adds nodes.
            index = (i - ti * TileNodes) + ((j - tj * TileNodes) * TileNodes);
            return TileAt(ti, tj);
        }

        private Tile Locate(long node, out int index) => Locate(I(node), J(node), out index);

        /// <summary>
        /// Returns the cached tile, or builds all 256 of its nodes: position, height, ground, and
        /// every lazy field set to its not-known mark.
        /// </summary>
        private Tile TileAt(int ti, int tj)
        {
            long key = Key(ti, tj);
            if (_tiles.TryGetValue(key, out Tile? found)) return found;
            var tile = new Tile();
            for (int lj = 0; lj < TileNodes; lj++)
            {
                for (int li = 0; li < TileNodes; li++)
                {
                    int i = (ti * TileNodes) + li, j = (tj * TileNodes) + lj;
                    int n = li + (lj * TileNodes);

                    // The jitter is hashed from the seed and the node's own coordinates only, so a
                    // node's position is the same whichever tile, call or order first creates it.
                    ulong jitterBits = DeterministicRandom.Mix(unchecked((uint)_seed * 0x9E3779B97F4A7C15UL)
                        ^ unchecked((uint)i * 0xC2B2AE3D27D4EB4FUL) ^ unchecked((uint)j * 0x165667B19E3779F9UL) ^ 0x7217E5);
                    // The unit value is mapped to -1..1 and scaled by Jitter, so a node stays
                    // within 8 blocks of its cell centre and inside its 32-block cell; IsRiverHead
                    // relies on finding it by FloorDiv by Spacing.
                    double x = ((i + 0.5) * Spacing) + (Jitter * ((DeterministicRandom.ToUnitDouble(jitterBits) * 2) - 1));
                    double z = ((j + 0.5) * Spacing)
                        + (Jitter * ((DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(jitterBits)) * 2) - 1));

                    double d = _height(x, z);
                    tile.X[n] = x;
                    tile.Z[n] = z;
                    tile.D[n] = d;
                    tile.Ground[n] = _ground(d);
                    // Acc at zero and HasTerminal at false also mean not known, alongside these
                    // three marks.
                    tile.Down[n] = Unknown;
                    tile.LakeLevel[n] = NoLevel;
                    tile.Backwater[n] = BackwaterNotKnown;
                }
            }

            _tiles[key] = tile;
            return tile;
        }

        private double D(long node)
        {
            return Locate(node, out int n).D[n];
        }

        private bool IsSea(long node)
        {
            // Sea is judged by the node's ground level, not by its raw height.
            return Locate(node, out int n).Ground[n] <= _seaLevel;
        }

        /// <summary>The total order water descends by: lower first, ties broken by position, so
        /// a descent can never come back to where it started.</summary>
        private bool Less(long a, long b)
        {
            // Heights decide first. Equal heights fall back to i, then j, so two distinct nodes
            // are never equal and every descent step goes strictly down in this order.
            double da = D(a), db = D(b);
            if (da != db) return da < db;
            return I(a) == I(b) ? J(a) < J(b) : I(a) < I(b);
        }

        // --------------------------------------------------------------- descent

        /// <summary>
        /// The way out of a node: a direction, the sea, or a pit.
        /// Chosen by gradient across the separation, never by raw difference, so a diagonal is
        /// not preferred merely for being longer.
        /// </summary>
        private sbyte Down(long node)
        {
            var tile = Locate(node, out int n)!;
            sbyte cached = tile.Down[n];
            if (cached != Unknown) return cached;

            // A sea node never descends further; it ends every walk as SeaDir.
            if (tile.Ground[n] <= _seaLevel) return tile.Down[n] = SeaDir;
            int ci = I(node), cj = J(node);
            double x = tile.X[n], z = tile.Z[n], d = tile.D[n];

            double best = 0;
            sbyte dir = PitDir;
            // Only neighbours strictly lower by Less are candidates; if none is, dir stays PitDir
            // and the node is a pit.
            for (int t = 0; t < 8; t++)
            {
                long next = Key(ci + DirX[t], cj + DirZ[t]);
                if (!Less(next, node)) continue;
                // A diagonal only when neither of its sides is lower; otherwise the water takes that side.
                if (t >= 4)
                {
                    // For t = 4, that is (+1, +1), the sides tested are (+1, 0) and (0, +1); if
                    // either is lower than the node, the diagonal is dropped even when it is
                    // steeper.
                    if (Less(Key(ci + DirX[t], cj), node) || Less(Key(ci, cj + DirZ[t]), node)) continue;
                }

                Tile near = Locate(next, out int m);
                double dx = near.X[m] - x, dz = near.Z[m] - z;
                // Drop divided by the distance between the two jittered positions: a 4-block
                // orthogonal drop over 32 blocks (0.125) beats a 5-block diagonal drop over about
                // 45 blocks (about 0.11).
                double gradient = (d - near.D[m]) / Math.Sqrt((dx * dx) + (dz * dz));
                // The first candidate is always taken, since a neighbour equal in height but lower
                // by position gives gradient 0. A later one replaces it only when strictly
                // steeper, so ties go to the earlier direction.
                if (dir == PitDir || gradient > best)
                {
                    best = gradient;
                    dir = (sbyte)t;
                }
            }

            tile.Down[n] = dir;
            return dir;
        }

        /// <summary>
        /// Valid only for dir 0 to 7; callers check dir before stepping.
        /// </summary>
        private static long Step(long node, sbyte dir) => Key(I(node) + DirX[dir], J(node) + DirZ[dir]);

        /// <summary>The pit or sea node water descends into, remembered for every node walked.</summary>
        private long Terminal(long node)
        {
            // Walks down until it meets a node whose terminal is cached, or a sea or pit node.
            // Every node on the path, the stopping sea or pit node included, then caches the same
            // terminal, so later walks stop early.
            _path.Clear();
            long at = node;
            long terminal;
            while (true)
            {
                Tile tile = Locate(at, out int n);
                if (tile.HasTerminal[n])
                {
                    terminal = tile.Terminal[n];
                    break;
                }

                _path.Add(at);
                sbyte dir = Down(at);
                if (dir < 0)
                {
                    terminal = at;
                    break;
                }

                at = Step(at, dir);
            }

            foreach (long walked in _path)
            {
                Tile tile = Locate(walked, out int n);
                tile.Terminal[n] = terminal;
                tile.HasTerminal[n] = true;
            }

            return terminal;
        }

        // ----------------------------------------------------------------- pits

        private Pit PitAt(long node)
        {
            // Floods each pit node at most once while the pit cache lasts.
            if (_pits.TryGetValue(node, out Pit? pit)) return pit;
            pit = Flood(node);
            _pits[node] = pit;
            return pit;
        }

        /// <summary>Floods a pit lowest first until water finds a way down to somewhere lower,
        /// and reads its lake, its region and the chain that carries its outflow.</summary>
        private Pit Flood(long pit)
        {
            int pi = I(pit), pj = J(pit);
            // For each node reached, the node it was reached from; the pit maps to NoNode, which
            // ends the walk back along the outflow chain.
            var from = new Dictionary<long, long> { [pit] = NoNode };
            // A binary min-heap under Less, so nodes are taken lowest first and the flood rises
            // evenly, as in a priority flood.
            var heap = new List<long> { pit };
            // Highest node taken before breaching: the height water must rise to before it can
            // spread to the node now taken.
            double rim = double.NegativeInfinity;
            double level = 0;
            long outlet = NoNode;
            bool breached = false;

            while (heap.Count > 0)
            {
                long node = Pop(heap);
                if (node != pit)
                {
                    // A node drains out of the basin when its own descent ends at the sea or at a
                    // terminal lower than this pit; the first such node taken is the outlet.
                    // Because that terminal is lower, following outlets from pit to pit always
                    // descends.
                    long terminal = Terminal(node);
                    if (IsSea(terminal) || Less(terminal, pit))
                    {
                        outlet = node;
                        // Unbreached, the level is the spill height. Pit at 60, rim risen to 67,
                        // outlet at 65: the level is 67.
                        if (!breached) level = Math.Max(rim, D(node));
                        break;
                    }
                }

                // Chebyshev distance from the pit, in nodes.
                int reach = Math.Max(Math.Abs(I(node) - pi), Math.Abs(J(node) - pj));
                // Getting 16 nodes out without an outlet fixes the level at the current spill
                // height and marks the flood breached. The search for an outlet goes on, but rim
                // stops rising.
                if (!breached && reach >= LakeReach)
                {
                    level = Math.Max(rim, D(node));
                    breached = true;
                }

                if (!breached) rim = Math.Max(rim, D(node));

                for (int t = 0; t < 8; t++)
                {
                    long next = Step(node, (sbyte)t);
                    if (from.ContainsKey(next)) continue;
                    // After breaching, nodes 32 or more out are not added, so no node the flood
                    // reaches lies more than 31 nodes from its pit; Linked's two-tile scan depends
                    // on this bound.
                    if (breached && Math.Max(Math.Abs(I(next) - pi), Math.Abs(J(next) - pj)) >= BreachReach) continue;
                    from[next] = node;
                    Push(heap, next);
                }
            }

            // Breached counts only when an outlet was still found; a flood that uses up its
            // bounded area has no outlet and no chain.
            var found = new Pit { Node = pit, Outlet = outlet, Breached = breached && outlet != NoNode };
            // Lake when there is no outlet at all, or when the level stands at least MinLakeDepth
            // above the pit: level 67 over a pit at 62 qualifies, 64 over 62 does not.
            found.IsLake = outlet == NoNode || level - D(pit) >= MinLakeDepth;
            // Floored to whole blocks and never set below sea level.
            found.WaterLevel = Math.Max(_seaLevel, (int)Math.Floor(level));
            found.Region = new List<long>();
            var flooded = new HashSet<long>();

            if (found.IsLake)
            {
                // The region spreads from the pit through nodes more than half a block below the
                // water level, skipping sea nodes and anything 16 or more nodes out. Regions of
                // nearby pits may overlap.
                var queue = new Queue<long>();
                queue.Enqueue(pit);
                flooded.Add(pit);
                while (queue.Count > 0)
                {
                    long node = queue.Dequeue();
                    found.Region.Add(node);
                    for (int t = 0; t < 8; t++)
                    {
                        long next = Step(node, (sbyte)t);
                        if (flooded.Contains(next) || D(next) + 0.5 >= found.WaterLevel || IsSea(next)
                            || Math.Max(Math.Abs(I(next) - pi), Math.Abs(J(next) - pj)) >= LakeReach) continue;
                        flooded.Add(next);
                        queue.Enqueue(next);
                    }
                }
            }
            else
            {
                // A pit too shallow for a lake has a region of itself alone, so its chain starts
                // at the pit.
                found.Region.Add(pit);
                flooded.Add(pit);
            }

            if (outlet != NoNode)
            {
                var chain = new List<long>();
                // Read back from the outlet through from, then reversed so it runs from pit to
                // outlet.
                for (long node = outlet; node != NoNode; node = from[node]) chain.Add(node);
                chain.Reverse();
                int start = 0;
                // Cut to begin at the last flooded node along it, where water leaves the lake: for
                // [pit, a, b, outlet] with pit and a flooded, the chain is [a, b, outlet].
                for (int k = 0; k < chain.Count; k++)
                {
                    if (flooded.Contains(chain[k])) start = k;
                }

                found.Chain = chain.GetRange(start, chain.Count - start);
            }

            return found;
        }

        /// <summary>
        /// Sift-up in a list-backed binary heap: the new node swaps toward index 0 while Less ranks
        /// it below its parent.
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
        /// Removes the lowest node. The last element replaces the root and sifts down to its lesser
        /// child; the heap must not be empty.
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
                int left = (2 * at) + 1;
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

        // ---------------------------------------------------------------- links

        /// <summary>A tile with the lakes, inflows and chains of every pit around it written in.</summary>
        private Tile Linked(int ti, int tj)
        {
            // Linking runs once per tile and is what fills LakeLevel, Inflows and Chains; code
            // that reads those fields must go through Linked or LinkedTileOf, never through TileAt
            // alone.
            Tile tile = TileAt(ti, tj);
            if (tile.Linked) return tile;
            tile.Inflows = new Dictionary<int, List<long>>();
            tile.Chains = new List<Pit>();

            // Scans the 5 by 5 tiles (80 by 80 nodes) centred here: a pit whose region, outlet or
            // chain touches this tile lies within 31 nodes of it, so within two tiles. Flooding
            // those pits may create tiles but does not link them.
            for (int nj = tj - TileReach; nj <= tj + TileReach; nj++)
            {
                for (int ni = ti - TileReach; ni <= ti + TileReach; ni++)
                {
                    for (int lj = 0; lj < TileNodes; lj++)
                    {
                        for (int li = 0; li < TileNodes; li++)
                        {
                            long node = Key((ni * TileNodes) + li, (nj * TileNodes) + lj);
                            if (Down(node) != PitDir) continue;
                            Pit pit = PitAt(node);

                            if (pit.IsLake)
                            {
                                foreach (long wet in pit.Region!)
                                {
                                    // Where regions overlap, a node keeps the highest lake level
                                    // written into it.
                                    if (InTile(wet, ti, tj, out int index))
                                        tile.LakeLevel[index] = Math.Max(tile.LakeLevel[index], pit.WaterLevel);
                                }
                            }

                            // A pit whose outlet is in this tile is listed as an extra upstream of
                            // that outlet, so Upstream and Resolve carry the pit's catchment on
                            // past it.
                            if (pit.Outlet != NoNode && InTile(pit.Outlet, ti, tj, out int outletIndex))
                            {
                                if (!tile.Inflows.TryGetValue(outletIndex, out List<long>? inflows))
                                    tile.Inflows[outletIndex] = inflows = new List<long>();
                                inflows.Add(node);
                            }

                            // A pit is listed once if any link of its chain falls inside the tile;
                            // WaterOf and AddBays draw chains from this list.
                            if (pit.Chain != null)
                            {
                                foreach (long link in pit.Chain)
                                {
                                    if (InTile(link, ti, tj, out _))
                                    {
                                        tile.Chains.Add(pit);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            tile.Linked = true;
            return tile;
        }

        private static bool InTile(long node, int ti, int tj, out int index)
        {
            // Unlike Locate, this never creates a tile. The index is computed even for a node
            // outside and is only meaningful when the result is true.
            int li = I(node) - ti * TileNodes;
            int lj = J(node) - tj * TileNodes;
            index = li + lj * TileNodes;
            return li >= 0 && li < TileNodes && lj >= 0 && lj < TileNodes;
        }

        private Tile LinkedTileOf(long node, out int index)
        {
            int i = I(node), j = J(node);
            // Same index as Locate, but the tile returned is linked, so its lake and inflow fields
            // are filled.
            int ti = VoxelMath.FloorDiv(i, TileNodes), tj = VoxelMath.FloorDiv(j, TileNodes);
            index = (i - ti * TileNodes) + ((j - tj * TileNodes) * TileNodes);
            return Linked(ti, tj);
        }

        private int LakeLevelOf(long node)
        {
            return LinkedTileOf(node, out int index).LakeLevel[index];
        }

        /// <summary>Where water leaves a node for: the next node, a pit's outlet, or none.</summary>
        private long DownTarget(long node)
        {
            // A pit leads on to its outlet, which is NoNode when its flood found none; a sea node
            // leads nowhere.
            sbyte dir = Down(node);
            if (dir >= 0) return Step(node, dir);
            if (dir != PitDir) return NoNode;
            return PitAt(node).Outlet;
        }

        private void Upstream(long node, List<long> into)
        {
            // Collects every node draining into this one: neighbours whose descent points here,
            // plus pits whose outlet is this node.
            into.Clear();
            for (int t = 0; t < 8; t++)
            {
                // Neighbour t sits where a step in direction t lands on this node, so it drains
                // here exactly when its Down is t.
                long next = Key(I(node) - DirX[t], J(node) - DirZ[t]);
                if (Down(next) == t) into.Add(next);
            }

            if (LinkedTileOf(node, out int index).Inflows!.TryGetValue(index, out List<long>? inflows))
                into.AddRange(inflows);
        }

        // ---------------------------------------------------------------- flow

        /// <summary>Walks upstream of a node until every node it depends on has its catchment
        /// and level, without recursion.</summary>
        private void Resolve(long node)
        {
            // Acc of zero means unresolved, since a resolved catchment counts the node itself and
            // is at least 1.
            if (Locate(node, out int start).Acc[start] != 0) return;
            var stack = new Stack<long>();
            var opened = new HashSet<long>();
            var upstream = new List<long>();
            stack.Push(node);

            // Each node is met twice on the explicit stack. The first time it is marked opened and
            // its unresolved upstream nodes are pushed; the second time, with those done, it is
            // popped and computed. A copy found already resolved is just popped.
            while (stack.Count > 0)
            {
                long top = stack.Peek();
                Tile tile = Locate(top, out int n);
                if (tile.Acc[n] != 0)
                {
                    stack.Pop();
                    continue;
                }

                Upstream(top, upstream);
                if (opened.Add(top))
                {
                    foreach (long up in upstream)
                    {
                        // Opened nodes are not pushed again, so a node still waiting for its
                        // upstream is never re-entered.
                        if (Locate(up, out int m).Acc[m] == 0 && !opened.Contains(up)) stack.Push(up);
                    }

                    continue;
                }

                stack.Pop();
                // One for the node plus every upstream catchment, saturating at int.MaxValue / 2
                // so the sums can't overflow.
                int acc = 1;
                // Starts two blocks below the node's ground and drops to the lowest upstream
                // level, so flow levels never rise downstream: ground 70 with upstream 69 and 66
                // gives 66.
                int level = tile.Ground[n] - Incision;
                foreach (long up in upstream)
                {
                    Tile upTile = Locate(up, out int m);
                    acc = Math.Min(int.MaxValue / 2, acc + upTile.Acc[m]);
                    level = Math.Min(level, upTile.Level[m]);
                }

                // Then kept at or above sea, replaced by the lake level on lake nodes, and forced
                // to sea level on sea ground, in that order.
                level = Math.Max(level, _seaLevel);
                int lake = LakeLevelOf(top);
                if (lake != NoLevel) level = lake;
                if (tile.Ground[n] <= _seaLevel) level = _seaLevel;
                tile.Acc[n] = acc;
                tile.Level[n] = level;
            }
        }

        private int Catchment(long node)
        {
            // Both read after Resolve, so callers need not resolve first.
            Resolve(node);
            return Locate(node, out int n).Acc[n];
        }

        private int Level(long node)
        {
            Resolve(node);
            return Locate(node, out int n).Level[n];
        }

        private int RiverLevel(long node)
        {
            // Backwater can only raise a river's level, up toward the lake it runs into.
            int level = Level(node);
            int backwater = Backwater(node);
            return backwater != NoLevel ? Math.Max(level, backwater) : level;
        }

        /// <summary>The level of the lake a river flows into, or none, remembered along the way.</summary>
        private int Backwater(long node)
        {
            // Follows DownTarget, through pit outlets, until it reaches a cached answer, a lake
            // node (its level), a sea node, or a dead end; the last two give NoLevel. Every node
            // walked, the stopping node included, caches the result.
            _backwaterPath.Clear();
            long at = node;
            int level;
            while (true)
            {
                int known = Locate(at, out int n).Backwater[n];
                if (known != BackwaterNotKnown)
                {
                    level = known;
                    break;
                }

                _backwaterPath.Add(at);
                level = LakeLevelOf(at);
                if (level != NoLevel || IsSea(at)) break;
                long next = DownTarget(at);
                if (next == NoNode) break;
                at = next;
            }

            foreach (long walked in _backwaterPath)
            {
                Locate(walked, out int n).Backwater[n] = level;
            }

            return level;
        }

        private bool IsRiver(long node)
        {
            // A river node is dry ground outside any lake, drains at least 40 nodes, and sends its
            // water to the sea through its chain of pits.
            return !IsSea(node) && LakeLevelOf(node) == NoLevel && Catchment(node) >= RiverCatchment && ReachesSea(node);
        }

        private bool ReachesSea(long node)
        {
            // Hops from terminal to terminal, with a pit passing on to the terminal of its outlet.
            // The walk ends at the sea (true), at a pit with no outlet (false) or at a cached pit,
            // and every pit passed records the result.
            _pitPath.Clear();
            long at = Terminal(node);
            bool reaches;
            while (true)
            {
                if (IsSea(at))
                {
                    reaches = true;
                    break;
                }

                Pit pit = PitAt(at);
                if (pit.ReachesSea != 0)
                {
                    reaches = pit.ReachesSea > 0;
                    break;
                }

                _pitPath.Add(pit);
                if (pit.Outlet == NoNode)
                {
                    reaches = false;
                    break;
                }

                at = Terminal(pit.Outlet);
            }

            foreach (Pit pit in _pitPath)
            {
                pit.ReachesSea = reaches ? (sbyte)1 : (sbyte)-1;
            }

            return reaches;
        }

        /// <summary>
        /// Grows by 0.6 blocks for each doubling of catchment from 80: 40 to 79 gives 1, 80 gives
        /// 1.6, 160 gives 2.2, 320 gives 2.8. It is capped at 8 after twelve doublings, and the
        /// long counter can't overflow while doubling.
        /// </summary>
        public static double HalfWidthOf(int catchment)
        {
            double halfWidth = 1;
            for (long reach = 2L * RiverCatchment; reach <= catchment && halfWidth < MaxHalfWidth; reach *= 2)
            {
                halfWidth += 0.6;
            }

            return Math.Min(halfWidth, MaxHalfWidth);
        }

        // ---------------------------------------------------------------- water

        private TileWater WaterOf(int ti, int tj)
        {
            // Builds, once per tile, the water it contributes: one NodePoint per node in
            // local-index order, level points for lakes and rivers, channel segments, and bays.
            // FloodBay relies on Nodes[index] matching the node's local index.
            Tile tile = Linked(ti, tj);
            if (tile.Water != null) return tile.Water;
            var water = new TileWater();

            for (int lj = 0; lj < TileNodes; lj++)
            {
                for (int li = 0; li < TileNodes; li++)
                {
                    long node = Key((ti * TileNodes) + li, (tj * TileNodes) + lj);
                    int n = li + (lj * TileNodes);
                    int lake = tile.LakeLevel[n];
                    // A lake node is recorded as lake in both Nodes and Points, and it gets no
                    // channel.
                    if (lake != NoLevel)
                    {
                        water.Nodes.Add(new NodePoint { X = tile.X[n], Z = tile.Z[n], Lake = true, Level = lake });
                        water.Points.Add(PointOf(node, lake, true));
                        continue;
                    }

                    water.Nodes.Add(new NodePoint { X = tile.X[n], Z = tile.Z[n], Lake = false, Level = NoLevel });
                    // Dry nodes still get a NodePoint, so the dry-distance test in FactsOf can see
                    // them.
                    if (!IsRiver(node)) continue;

                    long target = DownTarget(node);
                    int level = RiverLevel(node);
                    if (target != NoNode)
                    {
                        // Where a river meets the sea, its level is pinned to sea level and the
                        // sea node gets a point too.
                        if (IsSea(target))
                        {
                            level = _seaLevel;
                            water.Points.Add(PointOf(target, _seaLevel, false));
                        }

                        // Only a node that steps to a neighbour gets a channel here; a pit's way
                        // out is drawn from its chain below.
                        if (Down(node) >= 0)
                        {
                            long after = target;
                            // The curve bends on through the target's own next step when the
                            // target is plain land; at the sea, a lake or a pit it ends on the
                            // target itself.
                            if (!IsSea(target) && LakeLevelOf(target) == NoLevel && Down(target) >= 0)
                                after = Step(target, Down(target));
                            // The first control point is the upstream node with the largest
                            // catchment, so the bend follows the main stem.
                            AddChannel(water.Channels, MainUpstream(node), node, target, after, HalfWidthOf(Catchment(node)));
                        }
                    }

                    water.Points.Add(PointOf(node, level, false));
                }
            }

            // Each listed pit's chain is drawn whole, links outside this tile included. At the
            // ends the first or last link stands in as its own control point.
            foreach (Pit pit in tile.Chains!)
            {
                List<int>? levels = ChainLevels(pit);
                if (levels == null) continue;
                List<long> chain = pit.Chain!;
                double halfWidth = HalfWidthOf(Catchment(pit.Node));
                for (int k = 0; k < chain.Count - 1; k++)
                {
                    long link = chain[k];
                    AddChannel(water.Channels, chain[Math.Max(0, k - 1)], link, chain[k + 1],
                        chain[Math.Min(chain.Count - 1, k + 2)], halfWidth);
                    // Links inside a lake carry NoLevel and add no point.
                    if (levels[k] != NoLevel) water.Points.Add(PointOf(link, levels[k], false));
                }
            }

            AddBays(water, ti, tj);
            tile.Water = water;
            return water;
        }

        /// <summary>The level along a pit's outflow chain, or null when the chain carries no river.</summary>
        private List<int>? ChainLevels(Pit pit)
        {
            // Computed once per pit, a null result included, through ChainKnown.
            if (pit.ChainKnown) return pit.Levels;
            pit.ChainKnown = true;
            if (pit.Chain == null || Catchment(pit.Node) < RiverCatchment || !ReachesSea(pit.Node)) return null;

            // Starts at the pit's river level and drops to each link's ground minus incision where
            // that is lower, but never below the outlet's river level. Start 64, floor 60, link
            // grounds 70, 63 and 61 give 64, 61 and 60.
            int level = RiverLevel(pit.Node);
            int floor = RiverLevel(pit.Outlet);
            var levels = new List<int>(pit.Chain.Count);
            foreach (long link in pit.Chain)
            {
                if (LakeLevelOf(link) != NoLevel)
                {
                    levels.Add(NoLevel);
                    continue;
                }

                Tile tile = Locate(link, out int n);
                level = Math.Max(floor, Math.Min(level, tile.Ground[n] - Incision));
                levels.Add(level);
            }

            pit.Levels = levels;
            return levels;
        }

        private void AddBays(TileWater water, int ti, int tj)
        {
            // Covers this tile's nodes plus four nodes around it, since a bay seeded just outside
            // spreads up to BayReach and can still reach in.
            int minI = (ti * TileNodes) - BayReach;
            int maxI = ((ti + 1) * TileNodes) - 1 + BayReach;
            int minJ = (tj * TileNodes) - BayReach;
            int maxJ = ((tj + 1) * TileNodes) - 1 + BayReach;

            // A pit can be listed on several of these tiles; _bayChains makes each chain seed bays
            // only once.
            _bayChains.Clear();
            for (int nj = VoxelMath.FloorDiv(minJ, TileNodes); nj <= VoxelMath.FloorDiv(maxJ, TileNodes); nj++)
            {
                for (int ni = VoxelMath.FloorDiv(minI, TileNodes); ni <= VoxelMath.FloorDiv(maxI, TileNodes); ni++)
                {
                    foreach (Pit pit in Linked(ni, nj).Chains!)
                    {
                        if (!_bayChains.Add(pit)) continue;
                        List<int>? levels = ChainLevels(pit);
                        if (levels == null) continue;
                        for (int k = 0; k < pit.Chain!.Count; k++)
                        {
                            long link = pit.Chain[k];
                            if (levels[k] == NoLevel || I(link) < minI || I(link) > maxI || J(link) < minJ || J(link) > maxJ) continue;
                            Tile tile = Locate(link, out int n);
                            // A link held above its ground minus incision, which only the outlet's
                            // floor can do, seeds a bay at that level.
                            if (levels[k] > tile.Ground[n] - Incision) FloodBay(water, ti, tj, link, levels[k]);
                        }
                    }
                }
            }

            for (int j = minJ; j <= maxJ; j++)
            {
                for (int i = minI; i <= maxI; i++)
                {
                    long node = Key(i, j);
                    if (!IsRiver(node)) continue;
                    int level = RiverLevel(node);
                    // A river node whose backwater lifts its level above its own flow level seeds
                    // a bay too.
                    if (level > Level(node)) FloodBay(water, ti, tj, node, level);
                }
            }
        }

        private void FloodBay(TileWater water, int ti, int tj, long seed, int level)
        {
            // Breadth-first from the seed, within four nodes of it, through nodes more than half a
            // block below the level that are neither sea nor lake; the seed itself is always
            // marked. Only this tile's entries in Nodes change, never Points.
            _bayQueue.Clear();
            _bayVisited.Clear();
            _bayQueue.Enqueue(seed);
            _bayVisited.Add(seed);

            while (_bayQueue.Count > 0)
            {
                long node = _bayQueue.Dequeue();
                if (InTile(node, ti, tj, out int index))
                {
                    NodePoint point = water.Nodes[index];
                    // An existing lake keeps its level unless the bay's level is higher.
                    if (!point.Lake || point.Level < level)
                    {
                        point.Lake = true;
                        point.Level = level;
                        // NodePoint is a struct, so the changed copy must be written back into the
                        // list.
                        water.Nodes[index] = point;
                    }
                }

                for (int t = 0; t < 8; t++)
                {
                    long next = Step(node, (sbyte)t);
                    if (_bayVisited.Contains(next)
                        || Math.Max(Math.Abs(I(next) - I(seed)), Math.Abs(J(next) - J(seed))) > BayReach) continue;
                    // Marked visited before the height test, so a blocked node is tested only once
                    // per flood.
                    _bayVisited.Add(next);
                    if (D(next) + 0.5 >= level || IsSea(next) || LakeLevelOf(next) != NoLevel) continue;
                    _bayQueue.Enqueue(next);
                }
            }
        }

        private WaterPoint PointOf(long node, int level, bool lake)
        {
            Tile tile = Locate(node, out int n);
            return new WaterPoint { Node = node, X = tile.X[n], Z = tile.Z[n], Level = level, Lake = lake };
        }

        private void AddPoint(WaterPoint point)
        {
            // Keeps one point per node: a lake point replaces a river point, a higher river level
            // replaces a lower one, and a lake point already kept never changes.
            if (_pointIndex.TryGetValue(point.Node, out int index))
            {
                WaterPoint known = _points[index];
                if (!known.Lake && (point.Lake || point.Level > known.Level))
                {
                    known.Level = point.Lake ? point.Level : Math.Max(known.Level, point.Level);
                    known.Lake = point.Lake;
                    _points[index] = known;
                }

                return;
            }

            // The index lets duplicate points from overlapping tiles be merged without searching
            // the list.
            _pointIndex[point.Node] = _points.Count;
            _points.Add(point);
        }

        /// <summary>A channel from one node to the next, bent through its neighbours as a
        /// Catmull-Rom curve in a few straight pieces.</summary>
        private void AddChannel(List<Channel> channels, long before, long from, long to, long after, double halfWidth)
        {
            // before, from, to and after are the four control nodes; the curve runs from from to
            // to.
            Tile beforeTile = Locate(before, out int b);
            Tile fromTile = Locate(from, out int f);
            Tile toTile = Locate(to, out int t);
            Tile afterTile = Locate(after, out int a);
            double x0 = beforeTile.X[b], z0 = beforeTile.Z[b];
            double x1 = fromTile.X[f], z1 = fromTile.Z[f];
            double x2 = toTile.X[t], z2 = toTile.Z[t];
            double x3 = afterTile.X[a], z3 = afterTile.Z[a];

            // The flat plain beside a channel is four blocks per block of half width beyond 2.5:
            // half width 1.6 gives none, 4 gives 6, 8 gives 22.
            double plain = Math.Max(0, halfWidth - 2.5) * 4;
            double lastX = x1, lastZ = z1;
            for (int piece = 1; piece <= CurvePieces; piece++)
            {
                double s = piece / (double)CurvePieces;
                double s2 = s * s;
                double s3 = s2 * s;
                // The uniform Catmull-Rom polynomial; at s = 1 it equals the target exactly, so
                // the last piece ends on the target node and consecutive channels join.
                double x = 0.5 * ((2 * x1) + ((x2 - x0) * s) + (((2 * x0) - (5 * x1) + (4 * x2) - x3) * s2)
                    + (((3 * x1) - x0 - (3 * x2) + x3) * s3));
                double z = 0.5 * ((2 * z1) + ((z2 - z0) * s) + (((2 * z0) - (5 * z1) + (4 * z2) - z3) * s2)
                    + (((3 * z1) - z0 - (3 * z2) + z3) * s3));
                // Each piece is a straight segment from the previous point, the first starting at
                // the from node.
                channels.Add(new Channel { AX = lastX, AZ = lastZ, BX = x, BZ = z, HalfWidth = halfWidth, Plain = plain });
                lastX = x;
                lastZ = z;
            }
        }

        /// <summary>The upstream node with the largest catchment, or the node itself at a head.</summary>
        private long MainUpstream(long node)
        {
            Upstream(node, _upstream);
            long main = node;
            int best = 0;
            foreach (long up in _upstream)
            {
                int catchment = Catchment(up);
                // Every catchment is at least 1, so the first upstream node always displaces the
                // node itself. Equal catchments after that go to the lower node by Less, so
                // neighbour order doesn't change the result.
                if (catchment > best || (catchment == best && main != node && Less(up, main)))
                {
                    best = catchment;
                    main = up;
                }
            }

            return main;
        }

        // -------------------------------------------------------------- carving

        private void Gather(int minX, int minZ, int maxX, int maxZ)
        {
            // Rebuilds the shared working lists for a box of blocks. Every tile within
            // GatherMargin of it is turned into water, and its points, nodes and channels are
            // filtered to those that can affect a column in the box.
            _points.Clear();
            _pointIndex.Clear();
            _nearNodes.Clear();
            _nearChannels.Clear();
            _anyNearLake = false;

            // Blocks map to nodes by FloorDiv by Spacing, then nodes to tiles by FloorDiv by
            // TileNodes.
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
                        // Points within the margin are merged through AddPoint; the + 1 lets the
                        // box cover the far edge of its last column.
                        if (point.X >= minX - GatherMargin && point.X <= maxX + 1 + GatherMargin
                            && point.Z >= minZ - GatherMargin && point.Z <= maxZ + 1 + GatherMargin)
                            AddPoint(point);
                    }

                    foreach (NodePoint node in water.Nodes)
                    {
                        // Nodes within 64 blocks of the box are kept for the lake tests, and any
                        // lake among them switches those tests on.
                        if (node.X + 64 < minX || node.X - 64 > maxX + 1 || node.Z + 64 < minZ || node.Z - 64 > maxZ + 1) continue;
                        _nearNodes.Add(node);
                        _anyNearLake |= node.Lake;
                    }

                    foreach (Channel channel in water.Channels)
                    {
                        // A channel is kept when its bounding box, widened by half width, plain,
                        // embankment reach and two blocks, touches the box.
                        double reach = channel.HalfWidth + channel.Plain + EmbankmentReach + 2;
                        if (Math.Max(channel.AX, channel.BX) + reach < minX || Math.Min(channel.AX, channel.BX) - reach > maxX + 1
                            || Math.Max(channel.AZ, channel.BZ) + reach < minZ || Math.Min(channel.AZ, channel.BZ) - reach > maxZ + 1) continue;
                        _nearChannels.Add(channel);
                    }
                }
            }
        }

        /// <summary>Decides a square of columns. <paramref name="raw"/> holds the surface two
        /// columns past every edge of the square.</summary>
        public void Carve(int originX, int originZ, int size, int[] raw, RiverColumn[] columns)
        {
            lock (_sync)
            {
                // Tiles are dropped only here, before gathering, so the tiles this carve reads
                // stay cached until it ends.
                DropTilesIfMany();
                // One column wider on each side, because facts are also computed for the
                // neighbours of edge columns.
                Gather(originX - 1, originZ - 1, originX + size, originZ + size);
                // The working lists now match no cached cell, so the next CarveColumn must gather
                // or restore before use.
                _gatheredCell = NoNode;

                // Facts cover the square plus one column on each side for edge neighbours; raw
                // covers two, because RiverLevelCap reads one column past a neighbour.
                int factsWindow = size + 2;
                int rawWindow = size + 4;
                // Maps world columns into raw, whose index 0 lies two columns before the origin.
                _raw = (x, z) => raw[(x - originX + 2) + ((z - originZ + 2) * rawWindow)];
                if (_facts.Length < factsWindow * factsWindow) _facts = new Facts[factsWindow * factsWindow];

                for (int fz = 0; fz < factsWindow; fz++)
                {
                    for (int fx = 0; fx < factsWindow; fx++)
                    {
                        // Facts index fx is world column originX + fx - 1, taken at its centre
                        // (+0.5), and raw index fx + 1 is that same column.
                        _facts[fx + (fz * factsWindow)] = FactsOf(originX + fx - 0.5, originZ + fz - 0.5,
                            raw[(fx + 1) + ((fz + 1) * rawWindow)]);
                    }
                }

                for (int cz = 0; cz < size; cz++)
                {
                    for (int cx = 0; cx < size; cx++)
                    {
                        int at = (cx + 1) + ((cz + 1) * factsWindow);
                        // Each column is decided from its own facts and those one column toward
                        // +x, -x, +z and -z.
                        columns[cx + (cz * size)] = Decide(_facts[at], raw[(cx + 2) + ((cz + 2) * rawWindow)],
                            _facts[at + 1], _facts[at - 1], _facts[at + factsWindow], _facts[at - factsWindow]);
                    }
                }

                // Cleared so that outside a carve RiverLevelCap applies no cap.
                _raw = null;
            }
        }

        public RiverColumn CarveColumn(int x, int z, Func<int, int, int> raw)
        {
            lock (_sync)
            {
                // Columns are grouped into 64-block cells, and the working lists are rebuilt only
                // when a column falls in a different cell from the last one.
                long cell = Key(VoxelMath.FloorDiv(x, GatherCell), VoxelMath.FloorDiv(z, GatherCell));
                if (cell != _gatheredCell)
                {
                    DropTilesIfMany();
                    if (_cells.TryGetValue(cell, out GatheredCell? gathered))
                    {
                        // A remembered cell is copied back into the working lists instead of being
                        // gathered again.
                        gathered.Restore(this);
                    }
                    else
                    {
                        int cellX = I(cell) * GatherCell;
                        int cellZ = J(cell) * GatherCell;
                        // A new cell is gathered with a one-column border and snapshotted; the
                        // cache is emptied whole once it is full.
                        Gather(cellX - 1, cellZ - 1, cellX + GatherCell, cellZ + GatherCell);
                        if (_cells.Count >= CellLimit) _cells.Clear();
                        _cells[cell] = new GatheredCell(this);
                    }

                    _gatheredCell = cell;
                }

                _raw = raw;
                try
                {
                    int surface = raw(x, z);
                    Facts facts = FactsOf(x + 0.5, z + 0.5, surface);
                    // A dry column with channel distance above 2 and lake slack above 10 can't
                    // have a wet orthogonal neighbour. Channel distance changes by at most 1 per
                    // block and slack by at most 2, leaving a neighbour at over 1 and over 8; the
                    // default facts are dry, which Decide ignores.
                    if (!facts.Wet && facts.Channel > 2 && facts.LakeSlack > 10)
                        return Decide(facts, surface, default, default, default, default);
                    // Neighbour facts are taken at the centres one block away along each axis.
                    return Decide(facts, surface,
                        FactsOf(x + 1.5, z + 0.5, raw(x + 1, z)),
                        FactsOf(x - 0.5, z + 0.5, raw(x - 1, z)),
                        FactsOf(x + 0.5, z + 1.5, raw(x, z + 1)),
                        FactsOf(x + 0.5, z - 0.5, raw(x, z - 1)));
                }
                finally
                {
                    // Cleared in finally, so a lookup that throws does not leave a stale one
                    // behind.
                    _raw = null;
                }
            }
        }

        private void DropTilesIfMany()
        {
            // Clearing tiles drops every node cache, so pits and gathered cells go with them and
            // are rebuilt on demand.
            if (_tiles.Count <= TileLimit) return;
            _tiles.Clear();
            _pits.Clear();
            _cells.Clear();
            _gatheredCell = NoNode;
        }

        /// <summary>
        /// Turns a column's facts and its four neighbours' facts into the column: wet columns
        /// become water or a sill, dry ones beside water become banks, and the rest keep their
        /// carved surface as valley or none.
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
                Shore = facts.Shore,
            };

            bool lower = false;
            int highest = NoLevel;
            int higher = NoLevel;

            // Only wet neighbours count. highest is their top level, lower notes one below this
            // column's level, and higher, for wet columns only, is the top neighbour level above
            // it.
            void Neighbour(Facts next)
            {
                if (!next.Wet) return;
                highest = Math.Max(highest, next.Level);
                if (next.Level < facts.Level) lower = true;
                if (facts.Wet && next.Level > facts.Level) higher = Math.Max(higher, next.Level);
            }

            Neighbour(east);
            Neighbour(west);
            Neighbour(north);
            Neighbour(south);

            if (facts.Wet)
            {
                // Water stands at its own top, or over the sill of a higher wet neighbour when
                // that is above it.
                int water = Math.Max(WaterTop(facts.Level), higher == NoLevel ? NoLevel : OverSill(higher));
                // A wet column next to lower water becomes a sill: its surface rises to the water
                // top and water stands at least at OverSill. With sea 62 and level 70 that is
                // surface 69 and water at least 70.
                if (lower)
                {
                    column.Surface = WaterTop(facts.Level);
                    column.Water = Math.Max(water, OverSill(facts.Level));
                    column.Feature = WaterFeature.Sill;
                }
                else
                {
                    // Otherwise the column is carved down to its bed and filled up to the water
                    // top.
                    column.Surface = facts.Bed;
                    column.Water = water;
                    column.FullTo = WaterTop(facts.Level);
                    column.Feature = facts.Lake ? WaterFeature.Lake : WaterFeature.River;
                }
            }
            else if (highest != NoLevel)
            {
                // A dry column beside water is raised at least to the highest neighbour level,
                // unless that level is at or below sea.
                if (highest > _seaLevel) column.Surface = Math.Max(column.Surface, highest);
                column.Feature = WaterFeature.Bank;
            }
            else
            {
                // Valley marks a dry column that FactsOf lowered or raised.
                column.Feature = facts.Carved != raw ? WaterFeature.Valley : WaterFeature.None;
            }

            // Marks a dry column left above its raw surface, by an embankment or a bank.
            column.Raised = column.Water == NoWater && column.Surface > raw;
            return column;
        }

        /// <summary>
        /// Measures one column centre against the gathered water: nearest channel edge, nearest
        /// lake and dry nodes, and nearest level point. From these it decides whether the column is
        /// wet, its level and bed, and how far dry ground is lowered or raised.
        /// </summary>
        private Facts FactsOf(double px, double pz, int surface)
        {
            var facts = new Facts { Carved = surface, Channel = double.PositiveInfinity, LakeSlack = double.PositiveInfinity };
            // With no gathered points there is no water nearby, and the surface is left as it is.
            if (_points.Count == 0) return facts;

            double channelDistance = double.PositiveInfinity;
            double plain = 0;
            double halfWidth = 0;
            foreach (Channel channel in _nearChannels)
            {
                // Signed distance to the channel edge, negative inside and zero at the edge; the
                // nearest channel also supplies plain and half width.
                double distance = DistanceToSegment(px, pz, channel) - channel.HalfWidth;
                if (distance < channelDistance)
                {
                    channelDistance = distance;
                    plain = channel.Plain;
                    halfWidth = channel.HalfWidth;
                }
            }

            double lakeDistance = double.PositiveInfinity;
            double dryDistance = double.PositiveInfinity;
            int lakeLevel = 0;
            if (_anyNearLake)
            {
                foreach (NodePoint node in _nearNodes)
                {
                    double dx = node.X - px, dz = node.Z - pz;
                    double distance = Math.Sqrt((dx * dx) + (dz * dz));
                    if (node.Lake)
                    {
                        if (distance < lakeDistance)
                        {
                            lakeDistance = distance;
                            lakeLevel = node.Level;
                        }
                    }
                    else
                    {
                        dryDistance = Math.Min(dryDistance, distance);
                    }
                }
            }

            // Lake when the nearest lake node is at most 8 blocks farther than the nearest dry
            // node, and the surface lies below that lake's level.
            bool inLake = lakeDistance <= dryDistance + LakeCellMargin && surface < lakeLevel;
            bool inChannel = channelDistance <= 0;
            facts.Channel = channelDistance;
            facts.LakeSlack = lakeDistance - dryDistance;
            // Half width is reported within plain plus 4 blocks of a channel, and is 0 farther
            // out.
            facts.HalfWidth = channelDistance <= plain + ShoreReach ? (float)halfWidth : 0f;
            facts.Plain = !inLake && !inChannel && plain > 0 && channelDistance <= plain;
            facts.Shore = !inLake && !inChannel && lakeDistance <= dryDistance + LakeCellMargin + ShoreReach && surface <= lakeLevel + 1;

            int embankment = NoLevel;
            // Embankments are built only outside water, near a lake above sea, with more than 8
            // blocks of slack and within 48 blocks of the lake node.
            if (!inLake && !inChannel && _anyNearLake && lakeLevel > _seaLevel && facts.LakeSlack > LakeCellMargin
                && lakeDistance < EmbankmentReach)
            {
                // Falls one block per 4 blocks of slack past the margin, and rises at most half
                // the remaining distance to 48 above the surface: lake 70, slack 20, distance 30
                // and surface 60 give min(67, 69) = 67.
                embankment = Math.Min(lakeLevel - (int)Math.Ceiling((facts.LakeSlack - LakeCellMargin) / ShoreReach),
                    surface + (int)Math.Floor((EmbankmentReach - lakeDistance) / 2));
            }

            double beyondPlain = Math.Max(0, channelDistance) - plain;
            // Far from every channel, a dry column takes only its embankment, which can only raise
            // it, and skips the point search.
            if (!inLake && !inChannel && beyondPlain > EmbankmentReach)
            {
                facts.Carved = Math.Max(facts.Carved, embankment);
                return facts;
            }

            double pointDistance = double.PositiveInfinity;
            int pointLevel = 0;
            // The nearest level point, one per node after AddPoint, sets the level used for both
            // water and carving.
            foreach (WaterPoint point in _points)
            {
                double dx = point.X - px, dz = point.Z - pz;
                double distance = Math.Sqrt((dx * dx) + (dz * dz));
                if (distance < pointDistance)
                {
                    pointDistance = distance;
                    pointLevel = point.Level;
                }
            }

            if (inLake || inChannel)
            {
                facts.Wet = true;
                facts.Lake = inLake;
                // A river level is capped by the lowest dry raw surface around the column and is
                // kept at or above sea level.
                facts.Level = inLake ? lakeLevel : Math.Max(_seaLevel, Math.Min(pointLevel, RiverLevelCap(px, pz, surface)));
                int top = WaterTop(facts.Level);
                int bed = surface;
                if (inChannel)
                {
                    // across runs from 0 on the centreline to 1 at the edge, and depth falls with
                    // its square: half width 4 gives 3 at the centre, 2 halfway out and 1 at the
                    // edge.
                    double across = Math.Min(1, Math.Max(0, channelDistance + halfWidth) / halfWidth);
                    int depth = Math.Max(1, (int)Math.Floor(((1 + (halfWidth / 2)) * (1 - (across * across))) + 0.5));
                    bed = Math.Min(bed, top - depth);
                }

                // Every wet bed lies at least one block below the water top.
                facts.Bed = Math.Min(bed, top - 1);
                facts.Carved = facts.Bed;
                return facts;
            }

            // Past the plain the allowed height grows faster than the distance: 1 + s + s²/12
            // blocks above the point level, so s = 12 allows 25. This only lowers the surface; the
            // embankment may then raise it.
            double slope = Math.Max(0, beyondPlain);
            double rise = 1 + slope + (slope * slope / 12);
            facts.Carved = Math.Max(Math.Min(surface, pointLevel + (int)Math.Floor(rise)), embankment);
            return facts;
        }

        /// <summary>
        /// Above sea the water top sits one block below the level, at or below sea it is the level
        /// itself: with sea 62, level 62 gives 62 and level 70 gives 69.
        /// </summary>
        private int WaterTop(int level) => level <= _seaLevel ? level : level - 1;

        /// <summary>
        /// One block above the water top.
        /// </summary>
        private int OverSill(int level) => WaterTop(level) + 1;

        /// <summary>The lowest dry surface beside a column, which a river's level may not exceed.</summary>
        private int RiverLevelCap(double px, double pz, int surface)
        {
            // Without a raw lookup the cap is int.MaxValue, so it never limits a level.
            if (_raw == null) return BackwaterNotKnown;
            int x = (int)Math.Floor(px), z = (int)Math.Floor(pz);
            int cap = surface;
            // Reads only the four orthogonal neighbours, skipping lake columns so their beds don't
            // lower the cap.
            for (int t = 0; t < 4; t++)
            {
                int nx = x + DirX[t], nz = z + DirZ[t];
                int next = _raw(nx, nz);
                if (!IsLakeColumn(nx + 0.5, nz + 0.5, next)) cap = Math.Min(cap, next);
            }

            return cap;
        }

        /// <summary>
        /// Repeats FactsOf's lake test for a single column without working out its other facts.
        /// </summary>
        private bool IsLakeColumn(double px, double pz, int surface)
        {
            if (!_anyNearLake) return false;
            double lakeDistance = double.PositiveInfinity;
            double dryDistance = double.PositiveInfinity;
            int lakeLevel = 0;
            foreach (NodePoint node in _nearNodes)
            {
                double dx = node.X - px, dz = node.Z - pz;
                double distance = Math.Sqrt((dx * dx) + (dz * dz));
                if (node.Lake)
                {
                    if (distance < lakeDistance)
                    {
                        lakeDistance = distance;
                        lakeLevel = node.Level;
                    }
                }
                else
                {
                    dryDistance = Math.Min(dryDistance, distance);
                }
            }

            return lakeDistance <= dryDistance + LakeCellMargin && surface < lakeLevel;
        }

        /// <summary>
        /// Distance from a point to segment AB: the projection is clamped onto the segment, and a
        /// zero-length segment measures from A.
        /// </summary>
        private static double DistanceToSegment(double px, double pz, Channel c)
        {
            double sx = c.BX - c.AX, sz = c.BZ - c.AZ;
            double dx = px - c.AX, dz = pz - c.AZ;
            double length = (sx * sx) + (sz * sz);
            double along = length > 0 ? Math.Clamp(((dx * sx) + (dz * sz)) / length, 0, 1) : 0;
            double ox = dx - (along * sx), oz = dz - (along * sz);
            return Math.Sqrt((ox * ox) + (oz * oz));
        }

        // ---------------------------------------------------------------- queries

        public bool IsRiverHead(int x, int z)
        {
            lock (_sync)
            {
                // Only the block holding a node's jittered position can be a head: the node comes
                // from FloorDiv by Spacing, and the block must be the floor of that position.
                long node = Key(VoxelMath.FloorDiv(x, Spacing), VoxelMath.FloorDiv(z, Spacing));
                Tile tile = Locate(node, out int n);
                if ((int)Math.Floor(tile.X[n]) != x || (int)Math.Floor(tile.Z[n]) != z || !IsRiver(node)) return false;
                // A head is a river node with no river upstream of it, pit inflows included.
                Upstream(node, _headUpstream);
                foreach (long up in _headUpstream)
                {
                    if (IsRiver(up)) return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Follows water from the node whose cell holds (x, z), through pit outlets, for at most
        /// maxNodes nodes; each entry gives position, lake or river level, whether in a lake, and
        /// whether sea. It stops after the first sea node, after the first lake node unless
        /// throughLakes is set, or at a dead end.
        /// </summary>
        public List<(double, double, int, bool, bool)> CourseFrom(double x, double z, int maxNodes, bool throughLakes = false)
        {
            lock (_sync)
            {
                var course = new List<(double, double, int, bool, bool)>();
                long node = Key(VoxelMath.FloorDiv((int)Math.Floor(x), Spacing), VoxelMath.FloorDiv((int)Math.Floor(z), Spacing));
                for (int count = 0; count < maxNodes && node != NoNode; node = DownTarget(node), count++)
                {
                    Tile tile = Locate(node, out int n);
                    int lake = LakeLevelOf(node);
                    bool sea = IsSea(node);
                    course.Add((tile.X[n], tile.Z[n], lake != NoLevel ? lake : RiverLevel(node), lake != NoLevel, sea));
                    if (sea || (lake != NoLevel && !throughLakes)) break;
                }

                return course;
            }
        }

        /// <summary>
        /// Lists each breached lake pit within a square of reach nodes around the node holding (x,
        /// z), giving its position, water level, chain length, highest ground on its chain, and
        /// catchment.
        /// </summary>
        public List<(double, double, int, int, int, int)> BreachedLakesNear(double x, double z, int reach)
        {
            lock (_sync)
            {
                var lakes = new List<(double, double, int, int, int, int)>();
                int ci = VoxelMath.FloorDiv((int)Math.Floor(x), Spacing);
                int cj = VoxelMath.FloorDiv((int)Math.Floor(z), Spacing);
                for (int j = cj - reach; j <= cj + reach; j++)
                {
                    for (int i = ci - reach; i <= ci + reach; i++)
                    {
                        long node = Key(i, j);
                        if (Down(node) != PitDir) continue;
                        Pit pit = PitAt(node);
                        if (!pit.Breached || !pit.IsLake) continue;

                        int highest = int.MinValue;
                        // A breached pit always has an outlet, so its chain is set.
                        foreach (long link in pit.Chain!)
                        {
                            Tile linkTile = Locate(link, out int m);
                            highest = Math.Max(highest, linkTile.Ground[m]);
                        }

                        Tile tile = Locate(node, out int n);
                        lakes.Add((tile.X[n], tile.Z[n], pit.WaterLevel, pit.Chain.Count, highest, Catchment(node)));
                    }
                }

                return lakes;
            }
        }

        public bool IsRiverAt(double x, double z)
        {
            lock (_sync)
            {
                return IsRiver(Key(VoxelMath.FloorDiv((int)Math.Floor(x), Spacing), VoxelMath.FloorDiv((int)Math.Floor(z), Spacing)));
            }
        }

        // ---------------------------------------------------------------- types

        private sealed class Tile
        {
            /// <summary>
            /// Set by Linked once LakeLevel, Inflows and Chains are filled for this tile.
            /// </summary>
            public bool Linked;
            /// <summary>
            /// Pits whose outlet lies in this tile, keyed by the outlet's local index.
            /// </summary>
            public Dictionary<int, List<long>>? Inflows;
            public List<Pit>? Chains;
            /// <summary>
            /// Built by WaterOf and cached until the tile is dropped.
            /// </summary>
            public TileWater? Water;
            /// <summary>
            /// Per-node arrays, indexed li + lj * 16.
            /// </summary>
            public readonly double[] X = new double[TileCount];
            public readonly double[] Z = new double[TileCount];
            public readonly double[] D = new double[TileCount];
            public readonly int[] Ground = new int[TileCount];
            public readonly sbyte[] Down = new sbyte[TileCount];
            /// <summary>
            /// Valid only where HasTerminal is set, since any long can be a node key.
            /// </summary>
            public readonly long[] Terminal = new long[TileCount];
            public readonly bool[] HasTerminal = new bool[TileCount];
            /// <summary>
            /// Catchment in nodes; 0 until Resolve reaches the node.
            /// </summary>
            public readonly int[] Acc = new int[TileCount];
            /// <summary>
            /// Flow level from Resolve, valid only where Acc is non-zero.
            /// </summary>
            public readonly int[] Level = new int[TileCount];
            public readonly int[] LakeLevel = new int[TileCount];
            public readonly int[] Backwater = new int[TileCount];
        }

        private sealed class Pit
        {
            public long Node;
            public bool IsLake;
            public int WaterLevel;
            public List<long>? Region;
            public List<long>? Chain;
            /// <summary>
            /// 0 means not yet known, 1 reaches the sea, -1 does not.
            /// </summary>
            public sbyte ReachesSea;
            public bool Breached;
            /// <summary>
            /// Set once ChainLevels has run, so a null Levels is cached too.
            /// </summary>
            public bool ChainKnown;
            public List<int>? Levels;
            public long Outlet = NoNode;
        }

        private sealed class TileWater
        {
            public readonly List<NodePoint> Nodes = new(TileCount);
            public readonly List<WaterPoint> Points = new();
            public readonly List<Channel> Channels = new();
        }

        private sealed class GatheredCell
        {
            /// <summary>
            /// Copies of the working lists and the lake flag taken after one gather.
            /// </summary>
            private readonly WaterPoint[] _points;
            private readonly NodePoint[] _nodes;
            private readonly Channel[] _channels;
            private readonly bool _anyLake;

            public GatheredCell(RiverNetwork network)
            {
                _points = network._points.ToArray();
                _nodes = network._nearNodes.ToArray();
                _channels = network._nearChannels.ToArray();
                _anyLake = network._anyNearLake;
            }

            public void Restore(RiverNetwork network)
            {
                // The point index is not restored, because only Gather reads it and Gather clears
                // it first.
                network._points.Clear();
                network._points.AddRange(_points);
                network._nearNodes.Clear();
                network._nearNodes.AddRange(_nodes);
                network._nearChannels.Clear();
                network._nearChannels.AddRange(_channels);
                network._anyNearLake = _anyLake;
            }
        }

        private struct Channel
        {
            /// <summary>
            /// One straight segment from (AX, AZ) to (BX, BZ) in blocks, carrying its river's half
            /// width and plain width.
            /// </summary>
            public double AX;
            public double AZ;
            public double BX;
            public double BZ;
            public double HalfWidth;
            public double Plain;
        }

        private struct Facts
        {
            /// <summary>
            /// Wet means inside a lake or channel; Lake, Level and Bed are set only then.
            /// </summary>
            public bool Wet;
            public bool Lake;
            public bool Plain;
            public bool Shore;
            public int Level;
            public int Bed;
            /// <summary>
            /// The surface after carving or raising.
            /// </summary>
            public int Carved;
            public float HalfWidth;
            /// <summary>
            /// Signed distance to the nearest channel edge, and how much farther the nearest lake
            /// node is than the nearest dry node; both start out infinite.
            /// </summary>
            public double Channel;
            public double LakeSlack;
        }

        private struct NodePoint
        {
            public double X;
            public double Z;
            /// <summary>
            /// Lake marks a node under a lake or bay, with its water level; dry nodes carry
            /// NoLevel.
            /// </summary>
            public bool Lake;
            public int Level;
        }

        private struct WaterPoint
        {
            /// <summary>
            /// Level point for one node, kept single per node by AddPoint.
            /// </summary>
            public long Node;
            public double X;
            public double Z;
            public int Level;
            public bool Lake;
        }
    }
}
