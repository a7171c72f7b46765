using System;
using System.Collections.Generic;
using VoxelGame.Core.Protocol;

namespace VoxelGame.Core.Simulation
{
    internal sealed partial class ColumnWater
    {
        private const byte SpanResting = 2;
        private const byte SpanUnmade = 4;

        private const byte ReasonWoken = 1;
        private const byte ReasonLate = 2;
        private const byte ReasonDrift = 4;
        private const byte ReasonLeak = 8;
        private const byte ReasonMoving = 16;

        /// <summary>
        /// The books as they stand, with what each sleeping tile has done
        /// since it slept counted in at its rates.
        /// </summary>
        internal void BooksNow(
            out long poured, out long toSea, out long fromSea,
            out long lost, out long dried, out long smoothed, out long soaked)
        {
            poured = Poured; toSea = ToSea; fromSea = FromSea;
            lost = Lost + FrozenTook; dried = Dried;
            smoothed = Smoothed; soaked = Soaked;
            foreach (Tile t in _tiles.Values)
            {
                // Tiles that are awake, or have no step they slept at, are already in the totals.
                if (t.Awake || t.SleptAt < 0) continue;
                // Lost water is counted even for a tile that slept this very step, before the
                // check on elapsed steps.
                lost += t.SavedLost;
                long since = Steps - t.SleptAt;
                if (since <= 0) continue;
                // A positive sea rate runs to the sea and a negative one from it: a rate of -3
                // over 10 steps adds 30 to fromSea.
                if (t.SeaRate > 0) toSea += t.SeaRate * since;
                else fromSea += -t.SeaRate * since;
                poured += t.SourceRate * since;
                dried += t.DryRate * since;
                smoothed += t.SmoothRate * since;
                soaked += t.SoakRate * since;
            }
        }

        /// <summary>Counts and offsets are small; flow and amounts are not.</summary>
        internal static void ReadTile(PacketReader r, int tileX, int tileZ,
            int minY, List<SavedColumn> columns, List<SavedLink> links)
        {
            int n = ReadCount(r);
            for (int i = 0; i < n; i++)
            {
                int at = r.ReadByte();
                int flags = r.ReadByte();
                // The tiles are 16 columns wide; Z takes the high four bits of the offset, so
                // tileZ 2 with offset 0x35 gives Z 35.
                var c = new SavedColumn
                {
                    X = (tileX << 4) + (at & PartSleep),
                    Z = (tileZ << 4) + (at >> 4),
                    Held = (flags & 1) != 0,
                    Leaks = (flags & 2) != 0
                };
                int spans = ReadCount(r);
                int floor = minY;
                for (int j = 0; j < spans; j++)
                {
                    ulong head = ReadVar(r);
                    // Floors come in rising order, each as an unsigned gap from the one before,
                    // starting at minY. The low bit of the head is the held flag. With minY -64
                    // and heads 10 then 6, the floors are -59 and -56, and neither is held.
                    floor += (int)(head >> 1);
                    var s = new SavedSpan
                    {
                        Floor = floor,
                        Held = (head & 1) != 0,
                        A = ReadSigned(r),
                        B = ReadSigned(r),
                        FirstLink = links.Count
                    };
                    // Only unheld spans carry links in the record.
                    if (!s.Held)
                    {
                        s.LinkCount = ReadCount(r);
                        for (int k = 0; k < s.LinkCount; k++)
                        {
                            ulong head2 = ReadVar(r);
                            links.Add(new SavedLink
                            {
                                Side = (int)(head2 & 1),
                                OtherFloor = floor + (int)Unzig(head2 >> 1),
                                Flow = ReadSigned(r)
                            });
                        }
                    }
                    c.Spans.Add(s);
                }
                columns.Add(c);
            }
        }

        internal void ReadSaved(List<SavedColumn> columns, List<SavedLink> links,
            out int columnsPassed, out int linksPassed)
        {
            columnsPassed = linksPassed = 0;
            var kept = Frontier;
            var made = MadeFlow;
            // Saved columns say for themselves whether they are held; the
            // rest ask the frontier as before.
            var held = new Dictionary<(int, int), bool>();
            foreach (SavedColumn c in columns) held[(c.X, c.Z)] = c.Held;
            // This replacement stays in place only until the finally block below, which restores
            // the kept Frontier and MadeFlow even if reading throws.
            Frontier = (x, z) => held.TryGetValue((x, z), out bool h)
                ? h : (kept != null && kept(x, z));
            MadeFlow = null;
            // The columns that fit, so that the links of one that did not
            // are passed over.
            var seats = new bool[columns.Count];
            try
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    SavedColumn c = columns[i];
                    Column col = Get(c.X, c.Z);
                    Wake(col.Tile, 0, null);
                    col.Tile.UnmadeWet = true;
                    // A column that does not fit keeps its seat false, so every one of its links
                    // is counted as passed without being set.
                    if (!Fits(col, c)) { columnsPassed++; continue; }
                    seats[i] = true;
                    // What was there is kept only as what is shown; the saved
                    // amounts take its place.
                    foreach (Span s in col.Spans)
                        if (!s.Sea) { s.Shown = (int)Math.Min(int.MaxValue, s.V * 8 / Block); s.V = 0; s.Made = 0; }
                    foreach (SavedSpan s in c.Spans)
                    {
                        Span sp = SpanWithFloor(col, s.Floor);
                        // Held spans take the saved pair into the held arrays and leave V and Made
                        // as cleared above.
                        if (s.Held) { sHeldNet[sp.Id] = s.A; sHeldMade[sp.Id] = s.B; }
                        else { sp.V = s.A; sp.Made = s.B; }
                    }
                    if (col.Held) col.Leaks = c.Leaks;
                }
                // Neighbours are made before the links are set.
                foreach (SavedColumn c in columns) MakeNeighbours(Find(c.X, c.Z).Tile);
                for (int i = 0; i < columns.Count; i++)
                {
                    SavedColumn c = columns[i];
                    foreach (SavedSpan s in c.Spans)
                    {
                        for (int j = s.FirstLink; j < s.FirstLink + s.LinkCount; j++)
                        {
                            // The seat is tested first, so SetFlow is never called for a column
                            // that did not fit.
                            if (!(seats[i] && SetFlow(c, s.Floor, links[j], held))) linksPassed++;
                        }
                    }
                }
            }
            finally { Frontier = kept; MadeFlow = made; }
            Defragment();
        }

        /// <summary>
        /// Whether a saved column still matches the one in the world: held
        /// the same way, and every saved span found at its floor, held the
        /// same way, and a sea only where the saved span is held.
        /// </summary>
        private bool Fits(Column col, SavedColumn c)
        {
            if (col.Held != c.Held) return false;
            foreach (SavedSpan s in c.Spans)
            {
                Span first = SpanWithFloor(col, s.Floor);
                // A sea is accepted only where the saved span is held.
                if (first == null || sHeldSpan[first.Id] != s.Held
                    || (first.Sea && !s.Held)) return false;
            }
            return true;
        }

        private static Span SpanWithFloor(Column col, int floor)
        {
            foreach (Span s in col.Spans) if (s.Floor == floor) return s;
            return null;
        }

        private bool SetFlow(SavedColumn c, int floor, SavedLink saved,
            Dictionary<(int, int), bool> held)
        {
            Column col = Find(c.X, c.Z);
            Span a = col == null ? null : SpanWithFloor(col, floor);
            if (a == null) return false;
            int nx = c.X + (saved.Side == 0 ? 1 : 0);
            int nz = c.Z + (saved.Side == 1 ? 1 : 0);
            Column next = Find(nx, nz);
            if (next == null)
            {
                // A column not there yet is made as one that is not held.
                held[(nx, nz)] = false;
                next = Get(nx, nz);
            }
            Span b = SpanWithFloor(next, saved.OtherFloor);
            if (b == null) return false;
            foreach (Link l in a.Links)
            {
                if (l.Dead || l.A != a || l.B != b) continue;
                // Flow is never set on a link that is held in or has a held end.
                if (l.HeldIn != 0 || sHeldSpan[a.Id] || sHeldSpan[b.Id]) return false;
                // The saved flow is stored in millionths, so dividing by Dt and 1e6 gives the
                // rate: a saved 500000 with a Dt of 0.5 gives 1.0. Qp gets the same value so the
                // previous step agrees with this one.
                double q = saved.Flow / (Dt * 1e6);
                l.Q = q;
                l.Qp = q;
                return true;
            }
            return false;
        }

        internal void SetBooks(long poured, long toSea, long fromSea,
            long lost, long dried, long smoothed, long soaked, long taken,
            long heldNet)
        {
            Soaked = soaked; Poured = poured; ToSea = toSea; FromSea = fromSea;
            Lost = lost; Dried = dried; Smoothed = smoothed;
            Taken = taken; HeldNet = heldNet;
        }

        internal static void WriteVar(PacketWriter w, ulong value)
        {
            while (value >= 0x80)
            {
                w.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            w.WriteByte((byte)value);
        }

        internal static void WriteSigned(PacketWriter w, long value)
        {
            WriteVar(w, Zig(value));
        }

        internal static ulong ReadVar(PacketReader r)
        {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = r.ReadByte();
                value |= (ulong)(b & 0x7f) << shift;
                // Each byte carries 7 bits, low bits first, and a clear top bit ends the number.
                // 300 arrives as 0xAC 0x02. Ten bytes reach shift 63; an eleventh is rejected.
                if (b < 0x80) return value;
            }
            throw new ProtocolException("A whole number runs over ten bytes.");
        }

        internal static long ReadSigned(PacketReader r) { return Unzig(ReadVar(r)); }

        internal static int ReadCount(PacketReader r)
        {
            ulong n = ReadVar(r);
            // Counts above 1048576 are rejected, so the cast to int cannot overflow.
            if (n > 1 << 20)
                throw new ProtocolException(string.Format("A count of {0} in a water record.", n));
            return (int)n;
        }

        private static ulong Zig(long value)
        {
            // Zigzag coding keeps small negative numbers short: 0, -1, 1, -2 become 0, 1, 2, 3.
            return unchecked((ulong)((value << 1) ^ (value >> 63)));
        }

        private static long Unzig(ulong value)
        {
            // This undoes Zig: 3 gives -2 and 4 gives 2.
            return unchecked((long)(value >> 1) ^ (-(long)(value & 1)));
        }

        internal void Touched(int s)
        {
            byte f = sState[s];
            Span sp = _spans[s];
            if ((f & SpanResting) != 0)
            {
                // Leaving rest dirties the tile's active lists, and every idle link of the span
                // wakes and dirties its owner's lists too.
                sState[s] = (byte)(f & ~SpanResting);
                sp.Col.Tile.ActiveDirty = true;
                foreach (Link l in sp.Links)
                    if (lIdle[l.Id]) { lIdle[l.Id] = false; l.Owner.ActiveDirty = true; }
            }
            // An unmade span that has water or a source flags its tile, so MakeNeighbours looks at
            // it before the next step.
            if ((f & SpanUnmade) != 0 && (sV[s] > 0 || sSource[s] != 0))
                sp.Col.Tile.UnmadeWet = true;
        }

        private void RebuildSpans(Tile tile)
        {
            int n = 0;
            foreach (Column c in tile.Made) n += c.Spans.Length;
            if (tile.SpanIds.Length < n)
                tile.SpanIds = new int[Math.Max(n, tile.SpanIds.Length * 2)];
            n = 0;
            foreach (Column c in tile.Made)
                foreach (Span s in c.Spans) tile.SpanIds[n++] = s.Id;
            tile.SpanCount = n;
            tile.SpansDirty = false;
            tile.ActiveDirty = true;
        }

        private void RebuildLinks(Tile tile)
        {
            Purge(tile.Links);
            Purge(tile.Cross);
            if (tile.Inner.Length < tile.Links.Count)
                tile.Inner = new int[Math.Max(tile.Links.Count, tile.Inner.Length * 2)];
            if (tile.BorderIds.Length < tile.Links.Count)
            {
                tile.BorderIds = new int[Math.Max(tile.Links.Count, tile.BorderIds.Length * 2)];
                // BorderOther runs in step with BorderIds and is remade whenever BorderIds is.
                tile.BorderOther = new Tile[tile.BorderIds.Length];
            }
            if (tile.CrossIds.Length < tile.Cross.Count)
            {
                tile.CrossIds = new int[Math.Max(tile.Cross.Count, tile.CrossIds.Length * 2)];
                tile.CrossOwner = new Tile[tile.CrossIds.Length];
            }
            int inner = 0, borders = 0;
            int crosses = 0;
            tile.Fed.Clear();
            foreach (Link l in tile.Links)
            {
                // Links that are held in go only to Fed and into neither the inner nor the border
                // list.
                if (l.HeldIn != 0) { tile.Fed.Add(l); continue; }
                Tile o = l.B.Col.Tile;
                if (o == tile) tile.Inner[inner++] = l.Id;
                else { tile.BorderIds[borders] = l.Id; tile.BorderOther[borders++] = o; }
            }
            foreach (Link l in tile.Cross)
            {
                tile.CrossIds[crosses] = l.Id;
                tile.CrossOwner[crosses++] = l.Owner;
            }
            tile.InnerCount = inner;
            tile.BorderCount = borders;
            tile.CrossCount = crosses;
            tile.LinksDirty = false;
            tile.ActiveDirty = true;
        }

        /// <summary>
        /// Lists the spans of a tile that are not resting, and its inner
        /// links that are not idle, split into open and closed ones.
        /// </summary>
        private void RebuildActive(Tile tile)
        {
            byte[] states = sState;
            bool[] idles = lIdle;
            bool[] closeds = lClosed;
            if (tile.ActSpans.Length < tile.SpanCount)
                tile.ActSpans = new int[tile.SpanIds.Length];
            int walk = 0;
            for (int i = 0, n = tile.SpanCount; i < n; i++)
            {
                int id = tile.SpanIds[i];
                if ((states[id] & SpanResting) == 0) tile.ActSpans[walk++] = id;
            }
            tile.ActSpanCount = walk;
            if (tile.ActOpen.Length < tile.InnerCount)
                tile.ActOpen = new int[tile.Inner.Length];
            if (tile.ActClosed.Length < tile.InnerCount)
                tile.ActClosed = new int[tile.Inner.Length];
            int open = 0, shut = 0;
            int[] inner = tile.Inner, onOpen = tile.ActOpen, onShut = tile.ActClosed;
            for (int i = 0, n = tile.InnerCount; i < n; i++)
            {
                int id = inner[i];
                if (idles[id]) continue;
                if (closeds[id]) onShut[shut++] = id;
                else onOpen[open++] = id;
            }
            tile.ActOpenCount = open;
            tile.ActClosedCount = shut;
            tile.ActiveDirty = false;
        }

        /// <summary>
        /// Sets spans resting where nothing is in or moving through them and
        /// their average stands at the floor, and links idle where nothing
        /// flows and both ends rest.
        /// </summary>
        private void Sift(Tile tile)
        {
            byte[] states = sState;
            long[] vs = sV, sources = sSource, nets = sNet;
            long[] accs = sAcc, peaks = sPeak, dries = sDryAcc;
            long[] amts = lAmt;
            double[] avgs = sAvg, qs = lQ, qps = lQp;
            int[] floors = sFloor;
            int[] as_ = lA, bs = lB;
            bool[] avgSets = sAvgSet, idles = lIdle;
            bool any = false;
            int[] spans = tile.ActSpans;
            for (int i = 0, n = tile.ActSpanCount; i < n; i++)
            {
                int id = spans[i];
                // Spans with either of the two low state bits set are left as they are.
                if ((states[id] & 3) != 0) continue;
                if (vs[id]!=0 || sources[id]!=0 || nets[id]!=0 || accs[id]!=0 || peaks[id]!=0 || dries[id]!=0)
                    continue;
                // The average must be set and stand exactly at the floor.
                if (!avgSets[id] || avgs[id] != floors[id]) continue;
                states[id] |= SpanResting; any = true;
            }
            // Spans are sifted first so that a link whose two ends came to rest in this call can
            // go idle in the same call. Pass 0 takes inner links and pass 1 border links.
            for (int pass = 0; pass < 2; pass++)
            {
                int[] ls = pass == 0 ? tile.Inner : tile.BorderIds;
                for (int i = 0, n = pass == 0 ? tile.InnerCount : tile.BorderCount; i < n; i++)
                {
                    int id = ls[i];
                    if (idles[id]) continue;
                    if (qs[id] != 0 || qps[id] != 0 || amts[id] != 0) continue;
                    if ((states[as_[id]] & SpanResting) == 0) continue;
                    if ((states[bs[id]] & SpanResting) == 0) continue;
                    { idles[id] = true; any = true; }
                }
            }
            if (any) tile.ActiveDirty = true;
        }

        /// <summary>Runs a job over the tiles awake this step, on the crew where there are enough.</summary>
        private void OverTiles(Action<int> job)
        {
            int n = _awakeNow;
            // Under 16 tiles, or with one thread, the tiles run in turn on this thread. The crew
            // is started at most once per step and ended in Step.
            if (Threads > 1 && n >= 16)
            {
                if (!_crewed) CallUp();
                _crew.Run(job, n);
            }
            else
            {
                for (int i = 0; i < n; i++) job(i);
            }
        }

        /// <summary>
        /// Starts the crew for this step and records how long that took.
        /// </summary>
        private void CallUp()
        {
            long t = System.Diagnostics.Stopwatch.GetTimestamp();
            (_crew ?? (_crew = new Crew())).Begin(Threads);
            _crewed = true;
            CallUps++;
            LastCallUpMilliseconds = SimulationTime.MillisecondsSince(t);
        }

        /// <summary>
        /// Runs a job over a number of items, on the crew where there are
        /// enough of them and no step is under way.
        /// </summary>
        internal void OverItems(Action<int> job, int count)
        {
            // During a step this never starts the crew, since Step owns it and ends it. Outside a
            // step it starts and ends its own crew.
            if (Threads <= 1 || count < 16 || _inStep)
            {
                for (int i = 0; i < count; i++) job(i);
                return;
            }
            (_crew ?? (_crew = new Crew())).Begin(Threads);
            try { _crew.Run(job, count); } finally { _crew.End(); }
        }

        /// <summary>
        /// How long the last step waited for the crew to start.
        /// </summary>
        public double LastCallUpMilliseconds { get; private set; }

        /// <summary>
        /// How long the last step of water took, without the time spent
        /// starting the crew.
        /// </summary>
        public double LastAdvanceMilliseconds { get; private set; }

        public void Step()
        {
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // Cleared so that only this step's start-up time is taken off. A 12 ms step with a 3
            // ms start-up reports 9 ms.
            LastCallUpMilliseconds = 0;
            try { Advance(); }
            finally
            {
                if (_crewed) { _crew.End(); _crewed = false; }
                LastAdvanceMilliseconds = SimulationTime.MillisecondsSince(t0) - LastCallUpMilliseconds;
            }
        }

        private void Advance()
        {
            Steps++;
            if (FreezesFar && _freezeFrom < 0) _freezeFrom = Steps;
            if (_friction == null) MakeFrictionTable();
            Mark(0);
            // Only when there is enough of it for the copy to be worth making.
            if (_linkIds - _linksAtDefrag > Math.Max(FrictionCells, _linksAtDefrag / 4)
                || _spanIds - _spansAtDefrag > Math.Max(FrictionCells, _spansAtDefrag / 4)) Defragment();
            Mark(1);
            _inStep = true;
            if (_gatherJob == null)
            {
                _gatherJob = GatherTile;
                _flowJob = FlowTile;
                _scaleJob = t => _awake[t].StepAnyIn =
                    ClosedScale(_awake[t].ActClosed, _awake[t].ActClosedCount);
                _roomJob = t => ClosedRoom(_awake[t].ActClosed, _awake[t].ActClosedCount);
                _moveJob = MoveTile;
                _statsJob = StatsTile;
            }
            _early = true;
            // Ponds: edges are checked where the level has left its range,
            // and empty ponds are dropped.
            for (int i = _pools.Count - 1; i >= 0; i--)
            {
                Pool p = _pools[i];
                if (p.N > 0)
                {
                    double level = p.Level;
                    if (p.EdgesDirty || level < p.MaxLow || level > p.MinHigh)
                        CheckEdges(p, level);
                }
                if (p.N == 0) { _pools[i] = _pools[_pools.Count - 1]; _pools.RemoveAt(_pools.Count - 1); }
            }
            Mark(2);
            // Alarms that are due wake their tiles.
            while (_alarms.Count > 0 && _alarms.Min.Item1 <= Steps)
            {
                var al = _alarms.Min;
                _alarms.Remove(al);
                WokenByAlarm++;
                Wake(_tiles[al.Item2], ReasonWoken, null);
            }
            Mark(3);
            // Pools marked for dissolving that are still too small are woken apart.
            if (_dissolve.Count > 0)
            {
                for (int i = 0; i < _dissolve.Count; i++)
                {
                    Pool p = _dissolve[i];
                    p.Dissolving = false;
                    if (p.N > 0 && p.N < MinPool) { PoolsDissolved++; WakePool(p); }
                }
                _dissolve.Clear();
            }
            Mark(4);
            // Held water is checked every eighth step.
            if (_held.Count > 0 && Steps % 8 == 0) CheckHeld();
            Mark(5);
            // Neighbours of wet columns are made before the step.
            for (int i = 0, n = _awake.Count; i < n; i++) MakeNeighbours(_awake[i]);
            Mark(6);
            // Each pool adds its rate to its gain, unless the world is frozen.
            foreach (Pool p in _pools)
            {
                if (p.N == 0 || (FreezesFar && _frozen)) continue;
                if (p.Dirty) RecomputeRate(p);
                p.Gain += p.Rate;
            }
            Mark(7);
            _early = false;
            // Tiles woken later in this step are added after n_ and are not stepped until the next
            // step.
            int n_ = _awake.Count;
            _awakeNow = n_;
            for (int i = 0; i < n_; i++) _awake[i].CollectedAt = Steps;
            OverTiles(_gatherJob);
            // The tiles' results are gathered in the order the tiles are kept in.
            _borderCount = 0;
            _borderClosedCount = 0;
            _slow.Clear();
            long motion = 0, shut = 0;
            // Gathering in the kept order of the tiles gives the same totals and border order
            // however many threads ran.
            for (int i = 0; i < n_; i++)
            {
                Tile tile = _awake[i];
                Poured += tile.StepPoured;
                Dried += tile.StepDried;
                Soaked += tile.StepSoaked;
                // The wetted spans, in the order each tile found them in.
                for (int j = 0; j < tile.WetCount; j++) Wetted.Add(_spans[tile.WetIds[j]]);
                tile.WetCount = 0;
                motion += tile.ActOpenCount + tile.ActClosedCount;
                shut += tile.ActClosedCount;
                if (_borderCount + tile.StepBorderCount > _border.Length)
                    Array.Resize(ref _border, Math.Max(_borderCount + tile.StepBorderCount, _border.Length * 2));
                if (_borderClosedCount + tile.StepClosedCount > _borderClosed.Length)
                    Array.Resize(ref _borderClosed, Math.Max(_borderClosedCount + tile.StepClosedCount, _borderClosed.Length * 2));
                Array.Copy(tile.StepBorder, 0, _border, _borderCount, tile.StepBorderCount);
                _borderCount += tile.StepBorderCount;
                Array.Copy(tile.StepClosed, 0, _borderClosed, _borderClosedCount, tile.StepClosedCount);
                _borderClosedCount += tile.StepClosedCount;
                List<Link> sl = tile.StepSlow;
                for (int j = 0, c = sl.Count; j < c; j++) _slow.Add(sl[j]);
            }
            if (_bodyLinks.Count > 0) RunBodyLinks();
            _moving = true;
            LinksStepped += motion + _borderCount + _borderClosedCount + _slow.Count;
            Mark(8);
            foreach (Link l in _slow) SlowFlow(l);
            SlowStepped += _slow.Count;
            Mark(9);
            OverTiles(_flowJob);
            // Border links are flowed here on this thread, after every tile's inner links.
            FlowRange(_border, 0, _borderCount, true);
            FlowRange(_borderClosed, 0, _borderClosedCount, true);
            Mark(10);
            _anyIn = false;
            foreach (Link l in _slow) SlowScale(l);
            if (shut > 0)
            {
                OverTiles(_scaleJob);
                for (int i = 0; i < n_; i++) _anyIn |= _awake[i].StepAnyIn;
            }
            _anyIn |= ClosedScale(_borderClosed, _borderClosedCount);
            // Room is made only when some closed link was scaled.
            if (_anyIn)
            {
                foreach (Link l in _slow) SlowRoom(l);
                if (shut > 0) OverTiles(_roomJob);
                ClosedRoom(_borderClosed, _borderClosedCount);
            }
            ClosedStepped += shut + _borderClosedCount;
            Mark(PartScale);
            // Window numbers count whole windows of steps. The last step of a window is the one
            // where Steps % Window equals Window - 1.
            _window = Steps / Window;
            OverTiles(_moveJob);
            long toSea = 0, fromSea = 0;
            for (int i = 0; i < n_; i++)
            {
                toSea += _awake[i].StepToSea;
                fromSea += _awake[i].StepFromSea;
            }
            FastMove(_border, _borderCount, (int)_window, true, ref toSea, ref fromSea);
            FastMove(_borderClosed, _borderClosedCount, (int)_window, false, ref toSea, ref fromSea);
            ToSea += toSea;
            FromSea += fromSea;
            Mark(PartMove);
            foreach (Link l in _slow) SlowMove(l, _window);
            Mark(PartSlowMove);
            _moving = false;
            _windowEnds = Steps % Window == Window - 1;
            OverTiles(_statsJob);
            Mark(PartStats);
            if (_windowEnds && BodyWindowWake) WakeBodiesRun();
            // The list is walked backwards because a tile that sleeps is replaced by the last one.
            for (int i = _awake.Count - 1; i >= 0; i--)
            {
                Tile t = _awake[i];
                if (i >= n_)
                {
                    // A tile that woke during this step has not been stepped
                    // in it at all, so it measures no window.
                    t.WindowSteps = 0;
                    t.Unslept = ReasonWoken;
                    continue;
                }
                if (_windowEnds)
                {
                    // Only a tile stepped through the whole window is sifted or may be counted
                    // out.
                    bool complete = t.WindowSteps >= Window;
                    t.WindowSteps = 0;
                    if (complete) Sift(t);
                    bool held = complete && CountedOut(t);
                    byte just = 0;
                    if (!complete || !t.StepSteady)
                        just = (byte)((!complete ? ReasonLate : 0) | (!t.StepSteady ? ReasonDrift : 0));
                    else if (LeaksHeld(t)) just = ReasonLeak;
                    else if (BodyNoRunningAsleep && RunsInWindow(t)) just = ReasonMoving;
                    if (just != 0)
                    {
                        // A tile with a reason to stay awake stays, unless it
                        // was counted out; then it sleeps and is counted as
                        // in motion.
                        if (!held) { t.Unslept = just; continue; }
                        _inMotion.Add(t);
                    }
                    _sleepers.Add(t);
                    _awake[i] = _awake[_awake.Count - 1];
                    _awake.RemoveAt(_awake.Count - 1);
                }
            }
            if (FreezesFar && _windowEnds) FreezeAtWindowEnd(_sleepers);
            if (_sleepers.Count > 0)
            {
                SleepTogether(_sleepers);
                if (FreezesFar) Freeze(_sleepers);
                _sleepers.Clear();
            }
            if (_inMotion.Count > 0) CountFrozenInMotion();
            if (FreezesFar && _windowEnds) WakeReached();
            Mark(PartSleep);
            _inStep = false;
        }

        /// <summary>
        /// Makes the neighbours of this tile's unmade columns that hold water.
        /// </summary>
        private void MakeNeighbours(Tile tile)
        {
            if (!tile.UnmadeWet) return;
            tile.UnmadeWet = false;
            // Columns still dry stay in the list; wet ones make their
            // neighbours and leave it.
            List<Column> list = tile.Unmade;
            // Dry columns are packed to the front in place and the wet ones are cut off the end.
            int n = list.Count, made = 0;
            for (int i = 0; i < n; i++)
            {
                Column c = list[i];
                bool wet = false;
                foreach (Span s in c.Spans) wet |= (s.V > 0 || s.Source != 0);
                if (!wet) { list[made++] = c; continue; }
                c.NeighboursMade = true;
                // Once its neighbours are made, the column's spans lose the unmade mark.
                foreach (Span s in c.Spans) sState[s.Id] = (byte)(sState[s.Id] & ~SpanUnmade);
                foreach ((int dx, int dz) in Sides)
                {
                    Get(c.X + dx, c.Z + dz);
                }
            }
            if (made < n) list.RemoveRange(made, n - made);
        }

        /// <summary>
        /// Marks held columns as leaking where a link between a held and an
        /// unheld span carried, on average over this window, two or more a
        /// step either way.
        /// </summary>
        private bool LeaksHeld(Tile tile)
        {
            bool leaks = false;
            long window = Steps / Window;
            for (int group = 0; group < 2; group++)
            {
                List<Link> ls = group == 0 ? tile.Links : tile.Cross;
                foreach (Link l in ls)
                {
                    if (l.Dead || l.HeldIn != 0 || sHeldSpan[l.A.Id] == sHeldSpan[l.B.Id]) continue;
                    bool measured = window == l.AccWindow;
                    // The average per step runs from the latest of the window's first step, step 1
                    // and the link's birth, up to this step. With a window of 16 at step 35, a
                    // link born before step 32 is averaged over 4 steps, so an AmtAcc of -9 gives
                    // -2 and counts as a leak. A link last measured in an earlier window counts as
                    // 0.
                    if (Math.Abs(measured ? l.AmtAcc / (Steps - Math.Max(Math.Max(window * Window, 1), lBorn[l.Id]) + 1) : 0L) < 2)
                        continue;
                    // The held end is the one that leaks.
                    Span chest = sHeldSpan[l.A.Id] ? l.A : l.B;
                    chest.Col.Leaks = true;
                    leaks = true;
                }
            }
            return leaks;
        }

        public int PoolCount { get { int n = 0; foreach (Pool p in _pools) if (p.N > 0) n++; return n; } }
        public long PoolSpans { get { long n = 0; foreach (Pool p in _pools) n += p.N; return n; } }

        /// <summary>The depth the rest of the world sees: the span's own
        /// amount, or its part of what its pond holds.</summary>
        public long Water(Span s) => s.Pool == null ? s.V : s.V + s.Pool.Gain / s.Pool.N;

        /// <summary>
        /// A span that may join a pool: not a sea, open above, deep enough,
        /// and with no water running through it.
        /// </summary>
        private bool PoolCandidate(Span s)
        {
            // A ceiling at or above int.MaxValue / 2 is what counts as open above.
            return !s.Sea && s.Ceil >= int.MaxValue / 2 && s.V >= PoolDepth && !Runs(s);
        }

        /// <summary>
        /// Whether more water comes into the span, from its source and its
        /// links, than its depth allows at the running speed.
        /// </summary>
        private bool Runs(Span s)
        {
            long shown = s.Source;
            foreach (Link l in s.Links)
            {
                if (l.Dead) continue;
                // Frozen flow is positive from A into B, so it is turned around when this span is
                // A. Only inflow is added.
                long flow = l.B == s ? l.Frozen : -l.Frozen;
                if (flow > 0) shown += flow;
            }
            if (shown <= RunSpeed * Dt * s.V) return false;
            // The counter rises on every call that finds running water, so a span checked twice is
            // counted twice.
            RunningSpans++;
            return true;
        }

        /// <summary>
        /// Joins level, deep spans of the tiles in the set into new pools,
        /// or into a pool beside them that stands at the same level.
        /// </summary>
        private void FormPools(List<Tile> set)
        {
            if (BodyOne) { FormBodies(set); return; }
            _seen++;
            foreach (Tile tile in set)
            {
                foreach (Column col in tile.Made)
                {
                    foreach (Span seed in col.Spans)
                    {
                        if (seed.Seen == _seen || seed.Pool != null || !PoolCandidate(seed)) continue;
                        // Depth is kept in millionths of a block, so floor 10 with V 400000 stands
                        // at 10.4.
                        double level = seed.Floor + seed.V / 1e6;
                        _component.Clear();
                        _component.Add(seed);
                        seed.Seen = _seen;
                        Pool found = null;
                        // _component works as the queue of a breadth-first walk. The _seen stamp
                        // marks spans already taken without clearing earlier marks.
                        for (int j = 0; j < _component.Count; j++)
                        {
                            Span s = _component[j];
                            foreach (Link l in s.Links)
                            {
                                if (l.Dead) continue;
                                Span o = l.A == s ? l.B : l.A;
                                if (o.Pool != null)
                                {
                                    // The first pool beside it at the same
                                    // level is joined.
                                    if (found == null && Math.Abs(o.Pool.Level - level) < FlatTol) found = o.Pool;
                                    continue;
                                }
                                if (o.Seen == _seen || !o.Col.Tile.InSet) continue;
                                if (!PoolCandidate(o) || Math.Abs(o.Floor + o.V / 1e6 - level) >= FlatTol) continue;
                                o.Seen = _seen;
                                _component.Add(o);
                            }
                        }
                        // A group too small to form a pool of its own is kept only if there is a
                        // pool beside it to join.
                        if (found == null && _component.Count < MinPool) continue;
                        Pool p = JoinPool(found, level);
                        AddEdges(p, _component, 0, _component.Count);
                        // Links into another pool, or into an awake tile
                        // outside the set, carry no frozen flow.
                        foreach (Span s in _component)
                        {
                            foreach (Link l in s.Links)
                            {
                                if (l.Dead) continue;
                                Span o = l.A == s ? l.B : l.A;
                                Tile ot = o.Col.Tile;
                                // Links are cleared only after every span of the group has been
                                // given its pool.
                                if (o.Pool != null || (ot.Awake && !ot.InSet)) l.Frozen = 0;
                            }
                        }
                    }
                }
            }
            EdgesOfOlderPools(set);
        }

        /// <summary>
        /// Adds the spans found to the pool beside them, or to a new pool at
        /// the level given. Each span gives up its share of the pool's gain,
        /// so its depth stays what it was.
        /// </summary>
        private Pool JoinPool(Pool beside, double level)
        {
            Pool p = beside;
            if (p == null)
            {
                p = new Pool { Base = level };
                _pools.Add(p);
                PoolsFormed++;
            }
            else PoolsJoined++;
            // The share is taken with the pool's old count, before the new spans are added. With a
            // gain of 40 over 4 spans the share is 10; two spans joining give up 10 each, so the
            // gain becomes 60 over 6 and each span still sees 10 from it. When the gain does not
            // divide evenly, the integer division can move the shown depth by a little.
            long share = p.N > 0 ? p.Gain / p.N : 0;
            foreach (Span s in _component)
            {
                s.Pool = p;
                s.Col.Tile.Pooled++;
                p.Members.Add(s);
                if (share != 0) { s.V -= share; p.Gain += share; }
            }
            p.N += _component.Count;
            p.Dirty = true;
            return p;
        }

        /// <summary>
        /// Gives each sleeping pool beside the set an edge for every link
        /// from a span of the set that is in no pool.
        /// </summary>
        private void EdgesOfOlderPools(List<Tile> set)
        {
            foreach (Tile tile in set)
            {
                foreach (Column col in tile.Made)
                {
                    foreach (Span s in col.Spans)
                    {
                        if (s.Pool != null) continue;
                        foreach (Link l in s.Links)
                        {
                            if (l.Dead) continue;
                            Span o = l.A == s ? l.B : l.A;
                            Pool p = o.Pool;
                            // Only pools in sleeping tiles outside the set are given new edges.
                            if (p == null || o.Col.Tile.InSet || o.Col.Tile.Awake) continue;
                            double level = p.Level;
                            // Beside a dry span the edge reaches down to the
                            // sill; elsewhere it is a narrow range about the
                            // pool's level.
                            if (!s.Sea && s.V == 0)
                                p.Edges.Add((o.Col.Tile, double.NegativeInfinity, l.Sill - 0.002 + OwnShift(p, o)));
                            else p.Edges.Add((o.Col.Tile, level - LevelTol, level + LevelTol));
                            p.EdgesDirty = true;
                        }
                    }
                }
            }
        }
    }
}
