using System;
using System.Collections.Generic;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// The server side of the water surface (see <see cref="VoxelGame.Core.World.WaterSurfaces"/>): remembers what each column's surface was last
    /// told, looks at the columns and pools the model changed, and turns the differences into <see cref="WaterSurfaceEvent"/>s.
    /// </summary>
    internal sealed class WaterSurfaceTeller
    {
        /// <summary>
        /// Levels throughout are in 64ths of a block above the model's MinY; a span's floor level
        /// is (Floor - MinY) * 64.
        /// </summary>
        private readonly ColumnWater _model;
        private readonly ModelStretches _stretches;
        private readonly Action<int> _lookJob;
        private int _step;
        private double _stepsPerSecond;

        /// <summary>The surface as the players were last told it — for late joiners. Updated only where it's told a change.</summary>
        public WaterSurfaces Told { get; } = new WaterSurfaces();

        /// <summary>The model step the surfaces were last told at.</summary>
        public long ToldAtStep { get; private set; } = long.MinValue / 2;

        public WaterSurfaceTeller(ColumnWater model)
        {
            _model = model;
            _stretches = new ModelStretches(model);
            // Built once here, so each telling hands OverItems the same delegate instead of
            // allocating a new one.
            _lookJob = i => Look(_looks[i]);
        }

        /// <summary>CPU spent telling surfaces, milliseconds. Diagnostics.</summary>
        public double TellMilliseconds { get; private set; }

        public long SpansTold;
        public long TilesTold;
        public long TilesLooked;
        public long Tellings;

        /// <summary>
        /// The span of the column that holds a model level, walking the column's span list. Out parameter rather than a tuple.
        /// </summary>
        private static ColumnWater.Span SpanAt(ColumnWater.Column col, int level, int minY, out int floor)
        {
            foreach (ColumnWater.Span s in col.Spans)
            {
                // Example: with MinY -64 and a span floor of -61, st is 192, and level 200 falls
                // in this span if the ceiling is above it.
                int st = (s.Floor - minY) * 64;
                // A Ceil at or above int.MaxValue / 2 is treated as open to the sky, so every
                // level above the floor is inside it.
                long sh = s.Ceil >= ColumnWater.Unbounded ? long.MaxValue : (s.Ceil - minY) * 64L;
                if (st <= level && level <= sh)
                {
                    floor = st;
                    return s;
                }
            }

            // No span holds the level; floor is 0 and callers must check for null before using it.
            floor = 0;
            return null;
        }

        private readonly HashSet<ColumnWater.Tile> _tiles = new HashSet<ColumnWater.Tile>(); // the moved tiles, by reference
        private readonly HashSet<ColumnWater.Tile> _wholeTiles = new HashSet<ColumnWater.Tile>(); // tiles to be weighed whole
        private readonly HashSet<ColumnWater.Column> _changed = new HashSet<ColumnWater.Column>(); // whose model changed this step
        private readonly Dictionary<ColumnWater.Pool, double> _poolLevels = new Dictionary<ColumnWater.Pool, double>(); // last telling's levels
        private readonly List<ColumnWater.Pool> _poolsGone = new List<ColumnWater.Pool>(); // pools no longer adopted
        private readonly List<TileLook> _looks = new List<TileLook>(); // one per moved tile, grown and reused between tellings

        /// <summary>A tile's surface news gathered in a worker. Reference type; one object per tile moved.</summary>
        private sealed class TileLook
        {
            public ColumnWater.Tile Tile;
            public ChunkPos Chunk;
            public bool Whole;   // weigh every column of the tile
            public bool WeighAll;// the tile is not awake: weigh the flow of every span looked at

            public void Clear()
            {
                Looked.Clear();
                Array.Clear(Seen, 0, Seen.Length);
                Moves.Clear();
                Wholes.Clear();
                Pruned.Clear();
            }

            public readonly List<ColumnWater.Column> Looked = new List<ColumnWater.Column>(); // the columns looked at, for Remember
            public readonly ulong[] Seen = new ulong[4]; // one bit per column of a 16x16 tile: which ones have been looked at already
            public readonly List<SurfaceNews> Moves = new List<SurfaceNews>();
            public readonly List<SurfaceNews> Wholes = new List<SurfaceNews>();
            public readonly List<ColumnWater.Column> Pruned = new List<ColumnWater.Column>();
        }

        /// <summary>Notes the tiles the model changed this step.</summary>
        public void Note(IReadOnlyList<ColumnWater.Tile> tiles)
        {
            foreach (ColumnWater.Tile t in tiles)
                _tiles.Add(t);
        }

        /// <summary>
        /// A column whose model changed this step: its tile is looked at whole, and its spans are told whole.
        /// </summary>
        public void Note(ColumnWater.Column col)
        {
            if (col == null) return;
            _wholeTiles.Add(col.Tile);
            _changed.Add(col);
        }

        /// <summary>
        /// Tells the model's surface across the step's changes. Must run after <see cref="ColumnWater.Step"/>.
        /// </summary>
        public void Tell(List<IGameEvent> events, int step, double stepsPerSecond)
        {
            long ticks = System.Diagnostics.Stopwatch.GetTimestamp();
            ToldAtStep = _model.Steps;
            Tellings++;
            // A pool whose level moved past the margin moves the surface across all of its columns.
            foreach (ColumnWater.Pool p in _model.PoolList)
            {
                if (p.N == 0) continue;
                double level = p.Level;
                double was;
                // The margin is the step argument in 64ths of a block. With step 2, a pool must
                // move by at least 2/64 of a block from the last told level before its columns are
                // looked at whole.
                if (_poolLevels.TryGetValue(p, out was) && Math.Abs(level - was) * 64 < step) continue;
                // Stored only when it is told, so slow drift builds up against the told level
                // instead of being lost step by step.
                _poolLevels[p] = level;
                foreach (ColumnWater.Span s in p.Members)
                    _wholeTiles.Add(s.Col.Tile);
            }

            // Gone pools are collected first and removed afterwards, because removing keys while
            // enumerating the dictionary would throw.
            _poolsGone.Clear();
            foreach (ColumnWater.Pool p in _poolLevels.Keys)
            {
                if (p.N == 0) _poolsGone.Add(p);
            }

            foreach (ColumnWater.Pool p in _poolsGone)
                _poolLevels.Remove(p);

            // Whole tiles also join the moved set, so every tile in _wholeTiles gets a look.
            foreach (ColumnWater.Tile t in _wholeTiles)
                _tiles.Add(t);

            // Each moved tile's news is gathered independently, then the packets are built afterwards, in order, on this thread.
            int looks = 0;
            foreach (ColumnWater.Tile tile in _tiles)
            {
                // _looks only grows; the first `looks` entries are this telling's, and the rest
                // are left over from earlier tellings.
                if (looks == _looks.Count) _looks.Add(new TileLook());
                TileLook look = _looks[looks++];
                look.Tile = tile;
                // The tile key holds one chunk coordinate in its high 32 bits and the other in its
                // low 32 bits.
                look.Chunk = new ChunkPos((int)(tile.Key >> 32), (int)tile.Key);
                look.WeighAll = !tile.Awake;
                look.Whole = look.WeighAll || _wholeTiles.Contains(tile) || tile.SpansDirty || tile.Pooled > 0;
                // Clears what this reused look buffered at an earlier telling.
                look.Clear();
            }

            _tiles.Clear();
            _wholeTiles.Clear();
            // _step is the level margin in 64ths that Look and TellColumn compare against, not a
            // step count.
            _step = step;
            _stepsPerSecond = stepsPerSecond;
            // Runs Look once for each index below `looks`. Told is changed only in Publish, after
            // every look has finished.
            _model.OverItems(_lookJob, looks);

            // Packets are built in the same tile order as _looks, on the calling thread.
            for (int i = 0; i < looks; i++)
            {
                Publish(_looks[i], events);
            }

            // Cleared only now, because TellColumn reads _changed during the looks.
            _changed.Clear();
            TilesLooked += looks;
            TellMilliseconds += SimulationTime.MillisecondsSince(ticks);
        }

        public void AddSnapshot(ChunkPos tile, List<IGameEvent> destination)
        {
            Told.AddSnapshot(tile, destination);
        }

        /// <summary>Gathers one tile's news into its own buffers: reads the model and leaves the wire packets to the main thread.</summary>
        private void Look(TileLook look)
        {
            ColumnWater.Tile tile = look.Tile;
            WaterSurfaces.Surface[][] told = Told.ColumnsOf(look.Chunk);

            if (look.Whole)
            {
                foreach (ColumnWater.Column col in tile.Made)
                {
                    LookAt(look, col, told);
                }

                return;
            }

            // When the active span list is stale, every span of the tile is walked instead.
            bool active = !tile.ActiveDirty;
            int[] idsArr = active ? tile.ActSpans : tile.SpanIds;
            int[] stAll = _model.sTold;
            int[] flAll = _model.sFloor;
            long[] vAll = _model.sV;
            long[] capAll = _model.sCap;
            bool[] seaAll = _model.sSea;
            // A sixty-fourth of a block, if 1e6 water units fill a block (1e6 / 64 = 15625). Less
            // water than this tells no surface.
            const long Unit = 15625;
            // Counts spans that have a remembered level. It is checked below against the number of
            // told surfaces.
            int remembered = 0;
            for (int u = 0, n = active ? tile.ActSpanCount : tile.SpanCount; u < n; u++)
            {
                int id = idsArr[u];
                int old = stAll[id];
                if (old >= 0) remembered++;
                // Sea spans count as holding no water.
                long wa = seaAll[id] ? 0L : vAll[id];
                bool full = wa >= Unit;
                // This span was not told and still has nothing to tell.
                if (old < 0 && !full) continue;
                if (old >= 0 && full)
                {
                    double depth = Math.Min(wa, capAll[id]) / 1e6;
                    // The same rounding as TellColumn. The span is skipped only if the level stays
                    // inside the margin and the through-flow has not moved.
                    if (Math.Abs((int)Math.Round((flAll[id] - _model.MinY + depth) * 64, MidpointRounding.AwayFromZero) - old) < _step
                        && !ThroughMoved(id, depth))
                        continue;
                }

                LookAt(look, _model.SpanById(id).Col, told);
            }

            // Some told surface was not reached through the span list: look at the whole tile.
            if (remembered == ToldCount(told)) return;
            // The news gathered so far is kept, and the Seen bits keep those columns from being
            // looked at twice.
            look.Whole = true;
            foreach (ColumnWater.Column col in tile.Made)
            {
                LookAt(look, col, told);
            }
        }

        /// <summary>True if the span's through-flow has moved past the margin since it was last weighed, or it never was.</summary>
        private bool ThroughMoved(int id, double depth)
        {
            double toldSpeed = _model.sToldThrough[id];
            // A negative told speed means it was never weighed. The margin is 12.5% of the told
            // speed and never less than 0.125; told 2.0 gives a margin of 0.25.
            return toldSpeed < 0
                || Math.Abs(ThroughSpeed(id, depth) - toldSpeed) > Math.Max(0.125 * toldSpeed, 0.125);
        }

        /// <summary>
        /// The stronger of the span's inflow and outflow, over its depth.
        /// </summary>
        private double ThroughSpeed(int id, double depth)
            => Math.Max(_model.sQin[id], _model.sQout[id]) / Math.Max(depth, 1.0 / 64.0);

        private static int ToldCount(WaterSurfaces.Surface[][] told)
        {
            int n = 0;
            if (told != null)
            {
                foreach (WaterSurfaces.Surface[] s in told)
                    n += s?.Length ?? 0;
            }

            return n;
        }

        /// <summary>Looks at one column of one tile, once per telling, and buffers its news into the tile's look buffers.</summary>
        private void LookAt(TileLook look, ColumnWater.Column col, WaterSurfaces.Surface[][] told)
        {
            // Seen holds 256 bits in four words. Column 130 uses word 2, bit 2.
            int column = WaterSurfaces.ColumnOf(col.X, col.Z);
            ulong bit = 1UL << (column & 63);
            if ((look.Seen[column >> 6] & bit) != 0) return;
            look.Seen[column >> 6] |= bit;
            look.Looked.Add(col);
            WaterSurfaces.Surface[] memory = told?[column];
            // Told levels that no span holds any more are pruned; what stays is compared.
            if (memory != null && PrunesAny(col, memory))
            {
                look.Pruned.Add(col);
                memory = Kept(col, memory);
            }

            TellColumn(look, col, column, memory);
        }

        private void Publish(TileLook look, List<IGameEvent> events)
        {
            // Pruned before the news is applied, because the news was worked out against the
            // trimmed levels.
            foreach (ColumnWater.Column col in look.Pruned)
                Told.Prune(col.X, col.Z, _stretches);

            // Packets of at most 255 entries.
            List<SurfaceNews> moves = look.Moves;
            if (moves.Count + look.Wholes.Count > 0)
            {
                TilesTold++;
                SpansTold += moves.Count + look.Wholes.Count;
                // The whole-column entries go after the deltas, in the same list that the chunks
                // are cut from.
                moves.AddRange(look.Wholes);
                // Example: 600 entries go out as packets of 255, 255 and 90.
                for (int i = 0; i < moves.Count; i += 255)
                {
                    var chunk = new SurfaceNews[Math.Min(255, moves.Count - i)];
                    moves.CopyTo(i, chunk, 0, chunk.Length);
                    var ev = new WaterSurfaceEvent(look.Chunk, chunk, false);
                    Told.Apply(ev, _stretches); // before it goes out
                    events.Add(ev);
                }
            }

            // Remember against where this telling left it, for every column that was looked at.
            WaterSurfaces.Surface[][] told = Told.ColumnsOf(look.Chunk);
            foreach (ColumnWater.Column col in look.Looked)
                Remember(col, told?[WaterSurfaces.ColumnOf(col.X, col.Z)]);
        }

        // Stores, per span of the column, the level told for it when exactly one was, else -1, and the flow told with it.
        private void Remember(ColumnWater.Column col, WaterSurfaces.Surface[] told)
        {
            ColumnWater model = _model;
            foreach (ColumnWater.Span s in col.Spans)
            {
                int id = s.Id;
                int floor = (s.Floor - model.MinY) * 64;
                int count = 0;
                long ceil = s.Ceil >= ColumnWater.Unbounded ? long.MaxValue : (s.Ceil - model.MinY) * 64L;
                WaterSurfaces.Surface only = default;
                if (told != null)
                    foreach (WaterSurfaces.Surface u in told)
                        if (u.Level >= floor && u.Level <= ceil) { if (count++ == 0) only = u; }
                // -1 when no level or several levels fall in the span. Look's remembered does not
                // count such spans, so the tile is looked at whole next time.
                model.sTold[id] = count == 1 ? only.Level : -1;
                // When count is not 1, only is the default, so the stored flow is 0.
                model.sToldFlow[id] = only.Flow;
            }
        }

        /// <summary>True if any of the told levels in this column is no longer inside one of its spans.</summary>
        private bool PrunesAny(ColumnWater.Column col, WaterSurfaces.Surface[] told)
        {
            foreach (WaterSurfaces.Surface u in told)
                if (SpanAt(col, u.Level, _model.MinY, out _) == null) return true;
            return false;
        }

        /// <summary>The told levels still inside one of the column's spans, or null when none is.</summary>
        private WaterSurfaces.Surface[] Kept(ColumnWater.Column col, WaterSurfaces.Surface[] told)
        {
            var kept = new List<WaterSurfaces.Surface>(told.Length);
            foreach (WaterSurfaces.Surface u in told)
                if (SpanAt(col, u.Level, _model.MinY, out _) != null) kept.Add(u);
            // Null matches the told arrays, where null means the column has no surface.
            return kept.Count > 0 ? kept.ToArray() : null;
        }

        private void TellColumn(TileLook look, ColumnWater.Column col, int column, WaterSurfaces.Surface[] told)
        {
            int step = _step;
            double stepsPerSecond = _stepsPerSecond;
            var moves = look.Moves;
            var wholes = look.Wholes;
            int toldCount = told?.Length ?? 0;
            bool changed = _changed.Contains(col); // a column whose model changed is told whole

            foreach (ColumnWater.Span s in col.Spans)
            {
                // A held column or a sea span counts as empty.
                long wa = col.Held || s.Sea ? 0L : _model.Water(s);
                bool full = wa >= 15625;
                if (!full && toldCount == 0) continue; // its surface isn't told and wasn't
                int floor = (s.Floor - _model.MinY) * 64;
                long ceil = s.Ceil >= ColumnWater.Unbounded ? long.MaxValue : (s.Ceil - _model.MinY) * 64L;
                int toldHere = 0;
                WaterSurfaces.Surface told_ = default;
                for (int u = 0; u < toldCount; u++)
                {
                    WaterSurfaces.Surface cand = told[u];
                    if (cand.Level < floor || cand.Level > ceil) continue;
                    if (toldHere++ == 0) told_ = cand;
                }

                if (!full)
                {
                    // A surface was told on a span that no longer holds water: tell it down to its floor.
                    if (toldHere > 0) wholes.Add(SurfaceNews.Whole(column, Math.Min(floor, 0x7FFF), 0));
                    continue;
                }

                double depth = Math.Min(wa, s.Cap) / 1e6;
                // Example: with a floor 10 blocks above MinY and a depth of 0.5, the level is 10.5
                // * 64 = 672.
                int level = (int)Math.Round((s.Floor - _model.MinY + depth) * 64, MidpointRounding.AwayFromZero);
                level = (int)Math.Min(Math.Min(ceil, 0x7FFF), Math.Max(floor + 1, level)); // kept inside the span, above its floor, and within the field
                double x, z;
                // A delta needs exactly one earlier level to move from. None, several, or a model
                // change in this column sends the whole surface.
                if (toldHere != 1 || changed)
                {
                    Weigh(s, depth, stepsPerSecond, out x, out z);
                    wholes.Add(SurfaceNews.Whole(column, level, WaterSurfaces.EncodeFlow(x, z)));
                    continue;
                }

                int moved = level - told_.Level;
                bool levelMoved = Math.Abs(moved) >= step;
                bool flowMoved = false;
                // Weighing is skipped when the tile is awake and the through-flow is steady. x and
                // z are then unused, because flowMoved stays false.
                if (look.WeighAll || ThroughMoved(s.Id, depth))
                {
                    Weigh(s, depth, stepsPerSecond, out x, out z);
                    flowMoved = WaterSurfaces.FlowMoved(told_.Flow, x, z);
                }
                else x = z = 0;

                if (!levelMoved && !flowMoved) continue;
                byte flow = flowMoved ? WaterSurfaces.EncodeFlow(x, z) : told_.Flow;
                // The flow can move and still encode to the same byte, and then there is nothing
                // to send for it.
                if (flow == told_.Flow) flowMoved = false;
                if (!levelMoved && !flowMoved) continue;

                // Deltas go only to a column with a single told surface and a move within ±31. A
                // move of 40 is sent whole.
                if (toldCount != 1 || Math.Abs(moved) > SurfaceNews.MostDelta)
                    wholes.Add(SurfaceNews.Whole(column, level, flow));
                else if (levelMoved && flowMoved)
                    moves.Add(SurfaceNews.MovedAndFlows(column, moved, flow));
                else if (levelMoved)
                    moves.Add(SurfaceNews.Moved(column, moved));
                else
                    moves.Add(SurfaceNews.Flows(column, flow));
            }
        }

        private void Weigh(ColumnWater.Span s, double depth, double stepsPerSecond, out double x, out double z)
        {
            FlowOf(s, depth, stepsPerSecond, out x, out z);
            _model.sToldThrough[s.Id] = ThroughSpeed(s.Id, depth);
        }

        /// <summary>Compares the told flow of every told surface with the model's flow there: how many were told, how many are
        /// running, how many differ, and how many differ badly.</summary>
        internal void CountFlows(double stepsPerSecond, out int told, out int running, out int off, out int badly)
        {
            ColumnWater model = _model;
            badly = off = running = told = 0;
            foreach (ChunkPos tile in Told.Tiles)
            {
                WaterSurfaces.Surface[][] words = Told.ColumnsOf(tile);
                BlockPos org = VoxelMath.ChunkOrigin(tile);
                for (int column = 0; column < 256; column++)
                {
                    if (words[column] == null) continue;
                    // A column index holds x in its low 4 bits and z in the next 4.
                    ColumnWater.Column col = model.Find(org.X + (column & 15), org.Z + (column >> 4));
                    WaterSurfaces.Surface[] levels = words[column];
                    for (int k = 0; k < levels.Length; k++)
                    {
                        WaterSurfaces.Surface lvl = levels[k];
                        if (!FlowAt(col, lvl.Level, stepsPerSecond, out double recX, out double recZ)) continue;
                        told++;
                        byte encoded = WaterSurfaces.EncodeFlow(recX, recZ);
                        byte records = lvl.Flow;
                        if (encoded == 0 && records == 0) continue;
                        running++;
                        if (!WaterSurfaces.FlowMoved(records, recX, recZ) || encoded == records) continue;
                        off++;
                        // The model's flow, clamped to the client's magnitude of 4.
                        double modelX = recX, modelZ = recZ;
                        double modelMagnitude = Math.Sqrt(modelX * modelX + modelZ * modelZ);
                        if (modelMagnitude > 4) { modelX *= 4 / modelMagnitude; modelZ *= 4 / modelMagnitude; modelMagnitude = 4; }
                        // The told word read back.
                        WaterSurfaces.DecodeFlow(records, out double receivedX, out double receivedZ);
                        double receivedMagnitude = Math.Sqrt(receivedX * receivedX + receivedZ * receivedZ);
                        double dx = modelX - receivedX, dz = modelZ - receivedZ;
                        // Badly off means one side is still while the other runs at 0.5 or more,
                        // or the two are at least a block per second apart.
                        if ((records == 0 && modelMagnitude >= 0.5 || encoded == 0 && receivedMagnitude >= 0.5
                            || (dx * dx + dz * dz) >= 1.0)) badly++; // a unit apart
                    }
                }
            }
        }

        /// <summary>The model's flow at one (x,z,level), for tests.</summary>
        internal bool ModelFlowAt(int x, int z, int level, double stepsPerSecond, out double flowX, out double flowZ)
            => FlowAt(_model.Find(x, z), level, stepsPerSecond, out flowX, out flowZ);

        /// <summary>The model's flow at the span of a column that holds a level; false where there's none, or it is sea.</summary>
        private bool FlowAt(ColumnWater.Column col, int level, double stepsPerSecond, out double x, out double z)
        {
            x = z = 0;
            ColumnWater.Span s = col != null && !col.Held ? SpanAt(col, level, _model.MinY, out _) : null;
            if (s == null || s.Sea) return false;
            double depth = Math.Min(_model.Water(s), s.Cap) / 1e6;
            FlowOf(s, depth, stepsPerSecond, out x, out z);
            return true;
        }

        // The span's velocity from its links: each live link's amount, positive out and negative in, summed by which way the other end lies,
        // over the span's depth.
        private static void FlowOf(ColumnWater.Span span, double depth, double stepsPerSecond, out double x, out double z)
        {
            long xNeg = 0, xPos = 0, zNeg = 0, zPos = 0;

            foreach (ColumnWater.Link link in span.Links)
            {
                if (link.Dead) continue;
                ColumnWater.Span other = link.A == span ? link.B : link.A;
                // Sleeping owners report their frozen amount.
                long flow = link.Owner.Awake ? link.Amt : link.Frozen;
                long signed = link.A == span ? flow : -flow;
                int dx = other.Col.X - span.Col.X;
                int dz = other.Col.Z - span.Col.Z;
                // A link that differs in both x and z counts only along x.
                if (dx > 0) xPos += signed;
                else if (dx < 0) xNeg += signed;
                else if (dz > 0) zPos += signed;
                else if (dz < 0) zNeg += signed;
            }

            // Example: 20000 units out toward +x and 20000 in from -x give (20000 + 20000) * 0.5 =
            // 20000 per step. At 50 steps per second and depth 1, that is 1.0 block per second.
            double scale = stepsPerSecond / (1e6 * Math.Max(depth, 1.0 / 64.0));
            x = (xPos - xNeg) * 0.5 * scale;
            z = (zPos - zNeg) * 0.5 * scale;
        }

        /// <summary>Answers the surfaces' stretch lookups from the model's columns, remembering the last column found.</summary>
        private sealed class ModelStretches : WaterSurfaces.IStretches
        {
            private readonly ColumnWater _model;
            private ColumnWater.Column _last;

            public ModelStretches(ColumnWater model)
            {
                _model = model;
            }

            public bool StretchOf(int x, int z, int level, out int floor)
            {
                floor = 0;
                // Lookups usually come column by column, so the last column found is reused. A
                // column that was not found is searched for again each time.
                if (_last == null || _last.X != x || _last.Z != z)
                    _last = _model.Find(x, z);
                ColumnWater.Column col = _last;
                return col != null && SpanAt(col, level, _model.MinY, out floor) != null;
            }
        }
    }
}
