/*
 * Simulates water held in the open runs of columns, called spans, which are joined to their
 * neighbours by links and grouped into tiles that can sleep and wake. Each span keeps most of its
 * state in parallel arrays owned by ColumnWater and indexed by the span's Id, which Defragment
 * compacts. SleepTogether puts a set of tiles to sleep. It averages each link's recent flow,
 * balances those flows, freezes them as per-step rates, forms pools and sets an alarm step at
 * which each tile must wake. Wake reverses this: it replays the missed steps at the frozen rates
 * through CatchUp, then LeavePools takes the tile's spans out of their pools. The public calls
 * Pour, Spring, Take and Reread change water in a column and wake its tile so the change is
 * simulated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace VoxelGame.Core.Simulation
{
    internal sealed partial class ColumnWater
    {
        /// <summary>
        /// Offsets to the four side neighbours in the plane, one step along each axis in each
        /// direction.
        /// </summary>
        private static readonly (int, int)[] Sides = { (1, 0), (0, 1), (-1, 0), (0, -1) };

        /// <summary>
        /// Paired by index with HorizonBounds; each array holds four entries.
        /// </summary>
        internal static readonly int[] Horizons = new int[] { 1, 9, 47, 141 };

        internal static readonly double[] HorizonBounds = new double[] { 0.00390625, 0.015625, 0.03125, 0.125 };

        /// <summary>
        /// Labels for the timed parts of a step, indexed like PartTicks; index 16, the last, is the
        /// waking catch-up that Wake times.
        /// </summary>
        internal static readonly string[] PartNames = new string[]
        {
            "between steps",
            "laying out anew",
            "the pools' edges",
            "alarms",
            "pools dissolved",
            "the held columns' check",
            "neighbours made",
            "the pools' gain",
            "gathering",
            "the slow links' flows",
            "the fast links' flows",
            "scaled to what they hold",
            "the fast links' move",
            "the slow links' move",
            "the spans' sums",
            "falling asleep and the pools formed",
            "of them waking: catching up and leaving pools",
        };

        /// <summary>
        /// For each span in spans[from, to), builds the band of pool levels, low to high, inside
        /// which that span's tile may stay asleep. Bands of spans in the same tile are merged in
        /// _edges by intersection. The results are appended to pool.Edges, and EdgesDirty is set so
        /// that CheckEdges later recomputes the pool's combined bounds.
        /// </summary>
        private void AddEdges(Pool pool, List<Span> spans, int from, int to)
        {
            // _edges is scratch shared between calls, so it must start empty here.
            _edges.Clear();
            double level = pool.Level;
            for (int i = from; i < to; i++)
            {
                Span span = spans[i];
                double shift = OwnShift(pool, span);
                // Heights are water amounts divided by 1e6, as in Surface. The lower bound starts
                // at PoolDepth above the floor, less half of LevelTol. For example, with PoolDepth
                // 500000 and LevelTol 0.01 it is floor + 0.495 + shift.
                double low = span.Floor + (PoolDepth - LevelTol * 1e6 * 0.5) / 1e6 + shift;
                double high = double.PositiveInfinity;
                foreach (Link link in span.Links)
                {
                    if (link.Dead)
                    {
                        continue;
                    }

                    Span other = link.A == span ? link.B : link.A;
                    // Neighbours in this same pool add no bound; with BodyOne, a neighbour in any
                    // pool adds none.
                    if (other.Pool == pool || (BodyOne && other.Pool != null))
                    {
                        continue;
                    }

                    Tile tile = other.Col.Tile;
                    // A neighbour whose tile is awake and is not going to sleep with this set is
                    // skipped.
                    if (!tile.InSet && tile.Awake)
                    {
                        continue;
                    }

                    // A dry, unpooled, non-sea neighbour only caps the level just under the sill
                    // of the link between them. Any other neighbour pins the level to within
                    // LevelTol of its current value on both sides.
                    if (!other.Sea && other.V == 0 && other.Pool == null)
                    {
                        high = Math.Min(high, link.Sill - 0.002 + shift);
                    }
                    else
                    {
                        low = Math.Max(low, level - LevelTol);
                        high = Math.Min(high, level + LevelTol);
                    }
                }

                // A band with no upper bound and no lower bound within 1e6 of the level would
                // never wake anything, so it is not recorded.
                if (!(low <= level - 1e6) || !double.IsPositiveInfinity(high))
                {
                    Tile own = span.Col.Tile;
                    // Two spans in one tile leave the tighter band. For example, (1.2, 3.0) and
                    // (1.5, inf) merge to (1.5, 3.0).
                    _edges[own] = _edges.TryGetValue(own, out var had)
                        ? (Math.Max(had.Item1, low), Math.Min(had.Item2, high))
                        : (low, high);
                }
            }

            foreach (var edge in _edges)
            {
                pool.Edges.Add((edge.Key, edge.Value.Item1, edge.Value.Item2));
            }

            pool.EdgesDirty = true;
        }

        /// <summary>
        /// Tests the pool's level against each stored band. A tile already awake, or no longer
        /// holding pooled spans, is dropped. A tile whose band the level has left is woken with
        /// reason 5 and dropped. MaxLow and MinHigh become the intersection of the bands kept, so
        /// later code can check one pair; with none kept they are -inf and +inf.
        /// </summary>
        private void CheckEdges(Pool pool, double level)
        {
            int kept = 0;
            double maxLow = double.NegativeInfinity;
            double minHigh = double.PositiveInfinity;
            for (int i = 0; i < pool.Edges.Count; i++)
            {
                (Tile tile, double low, double high) = pool.Edges[i];
                if (tile.Awake || tile.Pooled == 0)
                {
                    continue;
                }

                if (level < low || level > high)
                {
                    PoolsWoken++;
                    Wake(tile, 5);
                }
                else
                {
                    // Compacts in place: kept entries slide down in their order, and the tail is
                    // cut off below.
                    pool.Edges[kept++] = (tile, low, high);
                    maxLow = Math.Max(maxLow, low);
                    minHigh = Math.Min(minHigh, high);
                }
            }

            pool.Edges.RemoveRange(kept, pool.Edges.Count - kept);
            pool.MaxLow = maxLow;
            pool.MinHigh = minHigh;
            pool.EdgesDirty = false;
        }

        /// <summary>
        /// Recomputes the pool's per-step change. Each current member adds its Source less its soak
        /// rate. It also adds the frozen flow on each live link to a sleeping, unpooled neighbour.
        /// Members whose Pool now points elsewhere, or to null as LeavePools leaves them, are
        /// dropped from the list here.
        /// </summary>
        private void RecomputeRate(Pool pool)
        {
            long rate = 0;
            int kept = 0;
            for (int i = 0; i < pool.Members.Count; i++)
            {
                Span member = pool.Members[i];
                if (member.Pool != pool)
                {
                    continue;
                }

                pool.Members[kept++] = member;
                rate += member.Source - sSoakRate[member.Id];
                foreach (Link link in member.Links)
                {
                    if (link.Dead)
                    {
                        continue;
                    }

                    Span other = link.A == member ? link.B : link.A;
                    Tile tile = other.Col.Tile;
                    if (other.Pool == null && !tile.Awake && tile.SleptAt >= 0)
                    {
                        // Frozen is positive from A to B, so it counts as gain when the member is
                        // the B end.
                        rate += link.B == member ? link.Frozen : -link.Frozen;
                    }
                }
            }

            pool.Members.RemoveRange(kept, pool.Members.Count - kept);
            pool.Rate = rate;
            pool.Dirty = false;
        }

        /// <summary>
        /// Takes every pooled span of a waking tile out of its pool. Each span carries off its
        /// share of the pool's stored Gain into its own water. The pools of all spans at either end
        /// of the tile's links are then marked for RecomputeRate.
        /// </summary>
        private void LeavePools(Tile tile)
        {
            if (tile.Pooled > 0)
            {
                // Pooled spans are gathered first into the reused _leaving list, and only then
                // detached.
                _leaving.Clear();
                foreach (Column k in tile.Made)
                {
                    foreach (Span s in k.Spans)
                    {
                        if (s.Pool != null)
                        {
                            _leaving.Add(s);
                        }
                    }
                }

                foreach (Span s in _leaving)
                {
                    Pool p = s.Pool;
                    // ShareOf splits Gain evenly, and the last member takes all that is left. For
                    // example, Gain 10 with N 3 gives shares 3, then 3 (7/2), then 4.
                    long take = ShareOf(p.Gain, p.N);
                    p.Gain -= take;
                    p.N--;
                    p.Dirty = true;
                    // A pool that shrinks below MinPool but is not empty is queued to dissolve;
                    // the Dissolving flag keeps it from being queued twice.
                    if (p.N > 0 && p.N < MinPool && !p.Dissolving)
                    {
                        p.Dissolving = true;
                        _dissolve.Add(p);
                    }

                    s.Pool = null;
                    // A negative share that would take V below zero leaves 0 and adds the
                    // shortfall to Lost.
                    s.V = CaughtUp(s.V, take, ref Lost);
                }

                tile.Pooled = 0;
            }

            // j = 0 walks the tile's Links and j = 1 its Cross list. Zeroing Frozen stops
            // RecomputeRate counting a flow that is now simulated step by step.
            for (int j = 0; j < 2; j++)
            {
                foreach (Link l in j == 0 ? tile.Links : tile.Cross)
                {
                    if (l.A.Pool != null) { l.A.Pool.Dirty = true; l.Frozen = 0; }
                    if (l.B.Pool != null) { l.B.Pool.Dirty = true; l.Frozen = 0; }
                }
            }
        }

        /// <summary>
        /// Wakes, with reason 6, every tile that holds a span still belonging to this pool.
        /// </summary>
        private void WakePool(Pool pool)
        {
            _poolTiles.Clear();
            foreach (Span s in pool.Members)
            {
                if (s.Pool == pool)
                {
                    _poolTiles.Add(s.Col.Tile);
                }
            }

            foreach (Tile t in _poolTiles)
            {
                Wake(t, 6);
            }
        }

        /// <summary>
        /// Sea spans report their fixed head. A pooled span reports the pool's shared level, unless
        /// BodyOne is set, in which case it reports a head from its own water. Other spans report a
        /// head from V.
        /// </summary>
        public double Head(Span s)
        {
            if (s.Sea)
            {
                return sSeaHead[s.Id];
            }

            if (s.Pool != null)
            {
                return BodyOne ? HeadOf(s, Water(s)) : s.Pool.Level;
            }

            return HeadOf(s, s.V);
        }

        /// <summary>
        /// A sea span cannot rise. A span filled to its Cap answers Stiff, and any other span
        /// answers 1.
        /// </summary>
        private double Rise(Span s)
        {
            if (s.Sea)
            {
                return 0;
            }

            return s.V >= s.Cap ? Stiff : 1;
        }

        /// <summary>The top the column's surface is drawn at, from the water it holds.</summary>
        public double Surface(Span s)
        {
            // The water is clipped at Cap before it is turned into height. For example, a floor of
            // 10 and 250000 water draw at 10.25.
            return s.Sea ? sSeaHead[s.Id] : s.Floor + Math.Min(Water(s), s.Cap) / 1e6;
        }

        /// <summary>
        /// Compacts the state the elements keep in arrays, whose indices are their ids: the ones
        /// still held are renumbered in the order they are in.
        /// </summary>
        private static T[] Reorder<T>(T[] old, int[] from, int count)
        {
            var kept = new T[Math.Max(256, count + count / 4)];
            for (int i = 0; i < count; i++) { kept[i] = old[from[i]]; }

            return kept;
        }

        public void Defragment()
        {
            Defrags++;

            // One buffer serves spans and then links, so it is sized for the larger id counter.
            var from = new int[Math.Max(_spanIds, _linkIds)];
            int spanCount = 0;
            // Spans take new ids in the order their tiles, columns and spans are walked; ids not
            // reached are not kept.
            foreach (Tile t in _tiles.Values)
            {
                foreach (Column c in t.Made)
                {
                    foreach (Span s in c.Spans)
                    {
                        from[spanCount++] = s.Id;
                    }
                }
            }

            var to = new int[_spanIds];
            // -1 marks old span ids that have no surviving span.
            Array.Fill(to, -1);
            for (int j = 0; j < spanCount; j++)
            {
                to[from[j]] = j;
            }

            sV = Reorder(sV, from, spanCount);
            sSource = Reorder(sSource, from, spanCount);
            sNet = Reorder(sNet, from, spanCount);
            sOut = Reorder(sOut, from, spanCount);
            sIn = Reorder(sIn, from, spanCount);
            sDry = Reorder(sDry, from, spanCount);
            sAcc = Reorder(sAcc, from, spanCount);
            sDryAcc = Reorder(sDryAcc, from, spanCount);
            sPeak = Reorder(sPeak, from, spanCount);
            sCap = Reorder(sCap, from, spanCount);
            sHead = Reorder(sHead, from, spanCount);
            sRise = Reorder(sRise, from, spanCount);
            sHeadIn = Reorder(sHeadIn, from, spanCount);
            sAvg = Reorder(sAvg, from, spanCount);
            sHalf = Reorder(sHalf, from, spanCount);
            sQin = Reorder(sQin, from, spanCount);
            sQout = Reorder(sQout, from, spanCount);
            sFloor = Reorder(sFloor, from, spanCount);
            sCeil = Reorder(sCeil, from, spanCount);
            sSea = Reorder(sSea, from, spanCount);
            sNoIn = Reorder(sNoIn, from, spanCount);
            sOpen = Reorder(sOpen, from, spanCount);
            sAvgSet = Reorder(sAvgSet, from, spanCount);
            sSeaHead = Reorder(sSeaHead, from, spanCount);
            sHeldSpan = Reorder(sHeldSpan, from, spanCount);
            sHeldNet = Reorder(sHeldNet, from, spanCount);
            sHeldMade = Reorder(sHeldMade, from, spanCount);
            sPicLo = Reorder(sPicLo, from, spanCount);
            sPicHi = Reorder(sPicHi, from, spanCount);
            sSoakFast = Reorder(sSoakFast, from, spanCount);
            sSoakSlow = Reorder(sSoakSlow, from, spanCount);
            sSoakLeft = Reorder(sSoakLeft, from, spanCount);
            sSoakRate = Reorder(sSoakRate, from, spanCount);
            sTold = Reorder(sTold, from, spanCount);
            sToldFlow = Reorder(sToldFlow, from, spanCount);
            sToldThrough = Reorder(sToldThrough, from, spanCount);
            sState = Reorder(sState, from, spanCount);
            _spans = Reorder(_spans, from, spanCount);
            // Ids change only after every array is reordered, because the Span accessors read the
            // arrays through Id.
            for (int j = 0; j < spanCount; j++) { _spans[j].Id = j; }

            _spanIds = spanCount;

            // and the links, and their ends' own ids
            int linkCount = 0;
            // Each tile's Links and Cross are purged, but link ids are gathered from Links only.
            // The dirty flags make each tile rebuild what it derives from them.
            foreach (Tile t in _tiles.Values)
            {
                Purge(t.Links);
                Purge(t.Cross);
                foreach (Link l in t.Links)
                {
                    from[linkCount++] = l.Id;
                }

                t.LinksDirty = true;
                t.SpansDirty = true;
            }

            lA = Reorder(lA, from, linkCount);
            lB = Reorder(lB, from, linkCount);
            lSill = Reorder(lSill, from, linkCount);
            lTop = Reorder(lTop, from, linkCount);
            lAccWindow = Reorder(lAccWindow, from, linkCount);
            lIdle = Reorder(lIdle, from, linkCount);
            lClosed = Reorder(lClosed, from, linkCount);
            lBorn = Reorder(lBorn, from, linkCount);
            lQ = Reorder(lQ, from, linkCount);
            lQp = Reorder(lQp, from, linkCount);
            lReach = Reorder(lReach, from, linkCount);
            lAmt = Reorder(lAmt, from, linkCount);
            lFrozen = Reorder(lFrozen, from, linkCount);
            lAmtAcc = Reorder(lAmtAcc, from, linkCount);
            _links = Reorder(_links, from, linkCount);
            for (int j = 0; j < linkCount; j++)
            {
                _links[j].Id = j;
                // lA and lB hold span ids, so they are mapped from old to new span ids through to.
                lA[j] = to[lA[j]];
                lB[j] = to[lB[j]];
            }

            _linkIds = linkCount;
            _spansAtDefrag = spanCount;
            _linksAtDefrag = linkCount;
        }

        /// <summary>
        /// Given the column's X and Z and the span's floor, returns the fast and slow soak amounts
        /// and the amount left to soak; when null, nothing soaks.
        /// </summary>
        public Func<int, int, int, (long fast, long slow, long drops)> SoakOf { get; set; }

        /// <summary>
        /// Loads a span's soak amounts from SoakOf, or zeros when SoakOf is not set. It always
        /// clears the soak rate, which SleepTogether sets from SoakNow.
        /// </summary>
        private void SetSoak(Span span)
        {
            int id = span.Id;
            if (SoakOf != null)
            {
                (long fast, long slow, long drops) = SoakOf(span.Col.X, span.Col.Z, span.Floor);
                sSoakFast[id] = fast;
                sSoakSlow[id] = slow;
                sSoakLeft[id] = drops;
            }
            else
            {
                sSoakFast[id] = 0;
                sSoakSlow[id] = 0;
                sSoakLeft[id] = 0;
            }

            sSoakRate[id] = 0;
        }

        /// <summary>What a span soaks in this step.</summary>
        private long SoakNow(Span s)
        {
            // The fast amount applies while sSoakLeft is above zero and the slow one after that.
            // Soaking is off, giving 0, for sea spans, dry spans, or when SoaksIn is false.
            return SoaksIn && !s.Sea && s.V > 0
                ? sSoakLeft[s.Id] > 0 ? sSoakFast[s.Id] : sSoakSlow[s.Id]
                : 0;
        }

        /// <summary>
        /// Returns the first span of the column whose floor-to-ceiling range holds y, or null when
        /// y lies in solid.
        /// </summary>
        public Span SpanAt(int x, int y, int z)
        {
            foreach (Span s in Get(x, z).Spans)
            {
                if (s.Floor <= y && y < s.Ceil)
                {
                    return s;
                }
            }

            return null;
        }

        /// <summary>Adds some water at a height in a column.</summary>
        public void Pour(int x, int y, int z, long amount)
        {
            Span s = SpanAt(x, y, z);
            if (s == null)
            {
                return;
            }

            // Water is added first and the tile woken afterwards, so the catch-up of missed steps
            // lands on top of the poured amount.
            s.V += amount;
            Poured += amount;
            Wake(s.Col.Tile, 0);
        }

        /// <summary>What a column makes, at a height in it, each step.</summary>
        public void Spring(int x, int y, int z, long amountAStep)
        {
            Span s = SpanAt(x, y, z);
            if (s == null)
            {
                return;
            }

            // Replaces any earlier per-step amount at this span rather than adding to it.
            s.Source = amountAStep;
            Wake(s.Col.Tile, 0);
        }

        /// <summary>Takes water out of a column and says how much went.</summary>
        public long Take(int x, int y, int z, long amount)
        {
            Span s = SpanAt(x, y, z);
            // Sea spans, heights in solid and non-positive amounts take nothing and return 0.
            if (s == null || s.Sea || amount <= 0)
            {
                return 0;
            }

            // The tile is woken first, so a sleeping span catches up its missed steps before V is
            // read and reduced.
            Wake(s.Col.Tile, 0);
            // At most the water present is taken; for example, asking for 500 from V 300 returns
            // 300.
            long took = Math.Min(amount, s.V);
            s.V -= took;
            Poured -= took;
            return took;
        }

        public bool IsHeld(int x, int z)
        {
            Column c = Find(x, z);

            return c != null && c.Held;
        }

        /// <summary>
        /// Releases a held column back to the simulation. When Releases is set, it first records
        /// the column's coordinates, the code 16 and OwnNetOf for it.
        /// </summary>
        public void TakeOver(int x, int z)
        {
            Column c = Find(x, z);

            if (c == null || !c.Held)
            {
                return;
            }

            _held.Remove(c);
            Releases?.Add(new ValueTuple<int, int, byte, long>(x, z, (byte)16, OwnNetOf(c)));
            Release(c);
        }

        /// <summary>
        /// Rebuilds a column's spans, for example after its blocks change. Held columns are only
        /// taken over.
        /// </summary>
        public void Reread(int x, int z)
        {
            Column c = Find(x, z);

            if (c == null)
            {
                return;
            }

            if (c.Held)
            {
                TakeOver(x, z);
                return;
            }

            // Waking first brings V up to date before the old water is written off as Lost.
            Wake(c.Tile, 0);

            foreach (Span s in c.Spans)
            {
                if (!s.Sea)
                {
                    Lost += s.V;
                }
            }
            // The old spans' links are removed before new spans replace them, and SpanCount
            // follows the change in span count.
            Unlink(c);
            SpanCount -= c.Spans.Length;
            c.Spans = BuildSpans(c, keepWater: true);
            SpanCount += c.Spans.Length;
            c.Tile.SpansDirty = true;
            // The water the rebuilt spans keep is booked as Taken and stored as each span's Made.
            foreach (Span s in c.Spans)
            {
                Taken += s.V;
                s.Made = s.V;
            }
            LinkWithNeighbours(c, meetNeighbours: true);
            // Woken again after relinking so that the new spans and links are simulated.
            Wake(c.Tile, 0);
            c.Tile.UnmadeWet = true;
        }

        internal Span SpanById(int id)
        {
            return _spans[id];
        }

        internal IReadOnlyList<Tile> AwakeTileList => _awake;

        internal IReadOnlyList<Pool> PoolList => _pools;

        private void Wake(Tile tile, byte why = 0, Span at = null)
        {
            // While far tiles are frozen, WakeRefused may keep a sleeping tile asleep.
            if (!tile.Awake && FreezesFar && _frozen && WakeRefused(tile, why))
            {
                return;
            }

            // Quiet and Moved are reset even for a tile already awake.
            tile.Quiet = 0;
            tile.Moved = true;
            if (tile.Awake)
            {
                return;
            }

            tile.Awake = true;
            tile.WindowsOutside = 0;
            _awake.Add(tile);
            if (FreezesFar && _frozen && (tile.SleptAt >= 0 || _thawing))
            {
                CountThaw(tile);
            }
            // WokenAt equals Steps only when woken during movement, which IsFrozen uses to treat
            // such a tile as frozen for the rest of this step.
            tile.WokenAt = _moving ? Steps : -1;
            // A tile that was not asleep has no missed steps to catch up and no pools to leave.
            if (tile.SleptAt < 0)
            {
                return;
            }

            if (Wakings != null && tile.Pooled > 0)
            {
                Wakings(tile, why, at);
            }

            // Time is measured only while PartTicks exists and a step is running; 0 means the part
            // is not timed.
            long started = PartTicks != null && _inStep ? Stopwatch.GetTimestamp() : 0;

            // Missed steps run from SleptAt to now, one fewer when _early is set. For example,
            // slept at 100 and woken at 105 gives 5, or 4 when _early.
            long missed = Steps - tile.SleptAt - (_early ? 1 : 0);
            CountWake(missed);
            // The tile's alarm is removed under the same (WakeAt, Key) pair it was added with, and
            // SleptAt is cleared before catching up.
            _alarms.Remove((tile.WakeAt, tile.Key));
            tile.SleptAt = -1;
            // CatchUp runs before LeavePools. Pooled spans have Rate 0 and get their water from
            // the pool's Gain share instead of from their rate.
            CatchUp(tile, missed);
            LeavePools(tile);
            if (started != 0)
            {
                PartTicks[16] += Stopwatch.GetTimestamp() - started;
            }
        }

        /// <summary>
        /// Replays the missed steps at the rates frozen when the tile slept. It spends each span's
        /// soak allowance, moves each span's water by its Rate times missed, and adds the tile's
        /// frozen totals into the running counters.
        /// </summary>
        private void CatchUp(Tile tile, long missed)
        {
            if (missed <= 0)
            {
                return;
            }

            foreach (Column k in tile.Made)
            {
                foreach (Span s in k.Spans)
                {
                    long wetting = sSoakRate[s.Id] * missed;
                    long before = sSoakLeft[s.Id];
                    if (wetting > 0 && before > 0)
                    {
                        // The soak allowance is reduced but never below zero; a span whose count
                        // from UnitsLeft changes goes into Wetted.
                        long after = before > wetting ? before - wetting : 0;
                        sSoakLeft[s.Id] = after;
                        if (UnitsLeft(before) != UnitsLeft(after))
                        {
                            Wetted.Add(s);
                        }
                    }

                    if (s.Sea)
                    {
                        continue;
                    }

                    if (s.Rate != 0)
                    {
                        s.V = CaughtUp(s.V, s.Rate * missed, ref Lost);
                    }
                }
            }

            // A positive SeaRate is water into sea spans and adds to ToSea. A negative one adds
            // its size to FromSea.
            if (tile.SeaRate > 0)
            {
                ToSea += tile.SeaRate * missed;
            }
            else
            {
                FromSea -= tile.SeaRate * missed;
            }

            Poured += tile.SourceRate * missed;
            Dried += tile.DryRate * missed;
            Smoothed += tile.SmoothRate * missed;
            Soaked += tile.SoakRate * missed;
        }

        /// <summary>
        /// Rounds to the nearest whole number of 125000s, with halves rounding up. For example,
        /// 187499 gives 1 and 187500 gives 2.
        /// </summary>
        internal static long UnitsLeft(long left)
        {
            return (left + 62500) / 125000;
        }

        /// <summary>
        /// Applies a change but keeps the result at 0 or more. The negative part is added to lost,
        /// so v 100 with change -150 returns 0 and adds -50.
        /// </summary>
        private static long CaughtUp(long v, long change, ref long lost)
        {
            long after = v + change;
            if (after >= 0)
            {
                return after;
            }

            lost += after;
            return 0;
        }

        private static long ShareOf(long gain, int n)
        {
            // With n equal to 1 the whole gain is returned, which hands the last member every
            // remainder left by earlier divisions.
            return n == 1 ? gain : gain / n;
        }

        /// <summary>
        /// True for a sleeping tile with a sleep step, or for a tile woken during movement in this
        /// very step.
        /// </summary>
        private bool IsFrozen(Tile tile)
        {
            return (!tile.Awake && tile.SleptAt >= 0) || (tile.Awake && tile.WokenAt == Steps);
        }

        /// <summary>
        /// Puts a set of tiles to sleep together. The steps are: average each link's flow over the
        /// current window, rebalance outflows against inflows in upstream-to-downstream order, let
        /// BalanceWhole push each wet group's remaining imbalance along its links, and freeze the
        /// results. It then forms pools, derives each span's Rate and each tile's totals, and
        /// schedules each tile's alarm.
        /// </summary>
        private void SleepTogether(List<Tile> set)
        {
            // A fresh stamp lets each link be handled once, though it appears in the lists of both
            // tiles it joins.
            _stamp++;
            _setLinks.Clear();
            long window = Steps / Window;
            Slept += set.Count;
            foreach (Tile tile in set)
            {
                // InSet marks the tiles being put to sleep for the tests below; it is cleared at
                // the end.
                tile.InSet = true;
            }

            foreach (Tile tile in set)
            {
                foreach (Column column in tile.Made)
                {
                    foreach (Span span in column.Spans)
                    {
                        span.Indeg = 0;
                        // Indeg is reset for the ordering below, and the soak rate is fixed for
                        // the whole sleep.
                        sSoakRate[span.Id] = SoakNow(span);
                    }
                }
            }

            foreach (Tile tile in set)
            {
                for (int j = 0; j < 2; j++)
                {
                    foreach (Link link in j == 0 ? tile.Links : tile.Cross)
                    {
                        if (link.Dead || link.Stamp == _stamp)
                        {
                            continue;
                        }

                        link.Stamp = _stamp;
                        _setLinks.Add(link);
                        Tile tileA = link.A.Col.Tile;
                        Tile tileB = link.B.Col.Tile;
                        // A link whose far end lies in a sleeping, unpooled tile outside the set
                        // keeps its already frozen flow.
                        link.Fixed = (!tileA.InSet && !tileA.Awake && tileA.SleptAt >= 0 && link.A.Pool == null)
                            || (!tileB.InSet && !tileB.Awake && tileB.SleptAt >= 0 && link.B.Pool == null);
                        // A link with HeldIn is fixed at that flow, and the heads at both ends are
                        // recorded.
                        if (link.HeldIn != 0)
                        {
                            link.Fixed = true;
                            link.Frozen = link.HeldIn;
                            link.RefA = link.A.AvgSet ? link.A.Avg : Head(link.A);
                            link.RefB = link.B.AvgSet ? link.B.Avg : Head(link.B);
                        }

                        if (link.Fixed)
                        {
                            link.Mean = link.Frozen;
                            continue;
                        }

                        // The mean is AmtAcc over the steps of the current window since the later
                        // of its start, step 1 and the link's birth, counted inclusively; a stale
                        // window gives 0. For example, with Window 64 at step 200 the window
                        // starts at 192, so a link born at 150 divides by 9.
                        link.Mean = link.AccWindow == window
                            ? link.AmtAcc / (Steps - Math.Max(Math.Max(window * Window, 1), lBorn[link.Id]) + 1)
                            : 0;
                        // Means of size 0 or 1 are treated as no flow.
                        if (Math.Abs(link.Mean) < 2)
                        {
                            link.Mean = 0;
                        }

                        // Indeg counts flowing links into a span from inside the set, so spans can
                        // be visited upstream first.
                        if (link.Mean != 0 && tileA.InSet && tileB.InSet && !link.A.Sea && !link.B.Sea)
                        {
                            Span downstream = link.Mean > 0 ? link.B : link.A;
                            downstream.Indeg++;
                        }
                    }
                }
            }

            _ready.Clear();
            foreach (Tile tile in set)
            {
                foreach (Column column in tile.Made)
                {
                    foreach (Span span in column.Spans)
                    {
                        // Spans with nothing flowing into them from the set start the order.
                        if (!span.Sea && span.Indeg == 0)
                        {
                            _ready.Enqueue(span);
                        }
                    }
                }
            }

            while (_ready.Count > 0)
            {
                Span span = _ready.Dequeue();
                // A span's own budget is its Source less its average drying and its soak rate.
                long inflow = span.Source - span.DryAcc / Math.Max(1, Window) - sSoakRate[span.Id];
                long outflow = 0;
                Link largest = null;
                foreach (Link link in span.Links)
                {
                    if (link.Dead)
                    {
                        continue;
                    }

                    long flow = link.B == span ? link.Mean : -link.Mean;
                    // Inflows and fixed links count toward inflow. Outflows are summed, and the
                    // largest is kept to absorb rounding.
                    if (flow >= 0 || link.Fixed)
                    {
                        inflow += flow;
                    }
                    else
                    {
                        outflow -= flow;
                        if (largest == null || Math.Abs(link.Mean) > Math.Abs(largest.Mean))
                        {
                            largest = link;
                        }
                    }
                }

                // When inflow is within 3/4 to 4/3 of outflow, outflows are scaled to sum exactly
                // to inflow. For example, inflow 7 against outflows 3 and 3 gives shares of 3
                // each, and the missing 1 goes to the first of the largest.
                if (outflow > 0 && inflow >= 0 && inflow * 4 >= outflow * 3 && inflow * 3 <= outflow * 4)
                {
                    long given = 0;
                    foreach (Link link in span.Links)
                    {
                        if (link.Dead || link.Fixed)
                        {
                            continue;
                        }

                        long flow = link.B == span ? link.Mean : -link.Mean;
                        if (flow < 0)
                        {
                            long share = (long)((double)(-flow) * inflow / outflow);
                            link.Mean = link.B == span ? -share : share;
                            given += share;
                        }
                    }

                    if (largest != null && given != inflow)
                    {
                        // The leftover follows the sign rule: positive Mean flows from A to B.
                        largest.Mean += largest.B == span ? -(inflow - given) : inflow - given;
                    }
                }

                // Each unfixed flowing link hands its downstream span one fewer pending inflow.
                // Spans caught in a cycle never reach zero and are not rescaled.
                foreach (Link link in span.Links)
                {
                    if (link.Dead || link.Fixed || link.Mean == 0)
                    {
                        continue;
                    }

                    Span downstream = link.Mean > 0 ? link.B : link.A;
                    if (downstream != span && !downstream.Sea && downstream.Col.Tile.InSet
                        && link.A.Col.Tile.InSet && link.B.Col.Tile.InSet
                        && --downstream.Indeg == 0)
                    {
                        _ready.Enqueue(downstream);
                    }
                }
            }

            // Frozen flows and the heads they were frozen against are stored only for links that
            // are not already fixed.
            BalanceWhole(set);
            foreach (Link link in _setLinks)
            {
                if (link.Fixed)
                {
                    continue;
                }

                link.Frozen = link.Mean;
                link.RefA = link.A.AvgSet ? link.A.Avg : Head(link.A);
                link.RefB = link.B.AvgSet ? link.B.Avg : Head(link.B);
            }

            // Pools are formed from the set, and every pool touching a link of the set is marked
            // for RecomputeRate.
            FormPools(set);
            foreach (Link link in _setLinks)
            {
                if (link.A.Pool != null)
                {
                    link.A.Pool.Dirty = true;
                }

                if (link.B.Pool != null)
                {
                    link.B.Pool.Dirty = true;
                }
            }

            foreach (Tile tile in set)
            {
                tile.InSet = false;
                tile.Awake = false;
                // The tile counts as asleep from this step, and its frozen totals are rebuilt from
                // its spans below.
                tile.SleptAt = Steps;
                tile.SeaRate = 0;
                tile.SourceRate = 0;
                tile.DryRate = 0;
                tile.SmoothRate = 0;
                tile.SoakRate = 0;
                long soonest = long.MaxValue;
                foreach (Column column in tile.Made)
                {
                    foreach (Span span in column.Spans)
                    {
                        long net = 0;
                        foreach (Link link in span.Links)
                        {
                            if (!link.Dead)
                            {
                                // The span's net frozen inflow, positive into B.
                                net += link.B == span ? link.Frozen : -link.Frozen;
                            }
                        }

                        if (span.Sea)
                        {
                            // For a sea span, net inflow feeds the tile's SeaRate, and the span
                            // has no Rate of its own.
                            tile.SeaRate += net;
                            continue;
                        }

                        long dry = span.DryAcc / Math.Max(1, Window);
                        long soak = sSoakRate[span.Id];
                        tile.SoakRate += soak;
                        if (soak > 0 && sSoakLeft[span.Id] > 0)
                        {
                            // The number of steps until the soak allowance runs out, rounded up.
                            // For example, 10 left at 3 a step gives 4.
                            long until = (sSoakLeft[span.Id] + soak - 1) / soak;
                            if (until < soonest)
                            {
                                soonest = until;
                            }
                        }

                        // A pooled span changes only through its pool, so its Rate is 0, but its
                        // Source still counts toward the tile.
                        if (span.Pool != null)
                        {
                            span.Rate = 0;
                            tile.SourceRate += span.Source;
                            continue;
                        }

                        span.Rate = net + span.Source - dry - soak;
                        tile.SourceRate += span.Source;
                        tile.DryRate += dry;
                        if (span.Rate != 0)
                        {
                            // A draining span has V of room. A filling span has room up to Cap, or
                            // MaxDrift under an open top, and the room is capped at MaxDrift. For
                            // example, V 1000 at rate -300 gives 3 steps.
                            long room = span.Rate < 0
                                ? span.V
                                : span.Ceil < int.MaxValue / 2 ? Math.Max(0, span.Cap - span.V) : MaxDrift;
                            long until = Math.Min(room, MaxDrift) / Math.Abs(span.Rate);
                            if (until < soonest)
                            {
                                soonest = until;
                            }
                        }
                    }
                }

                // The alarm is at least one step ahead; a tile with nothing that will run out gets
                // no alarm.
                tile.WakeAt = soonest == long.MaxValue ? long.MaxValue : Steps + Math.Max(1, soonest);
                if (tile.WakeAt != long.MaxValue)
                {
                    _alarms.Add((tile.WakeAt, tile.Key));
                }
            }
        }

        /// <summary>
        /// Splits each connected group's net imbalance between its spans. A group is formed of wet,
        /// non-sea spans in the set, joined by live unfixed links. Excess is pushed toward the root
        /// through the links that discovered each span. The link Means change so that every span
        /// ends with its target share of the group's residual.
        /// </summary>
        private void BalanceWhole(List<Tile> set)
        {
            foreach (Tile tile in set)
            {
                foreach (Column column in tile.Made)
                {
                    foreach (Span span in column.Spans)
                    {
                        span.Seen = 0;
                        if (span.Sea)
                        {
                            continue;
                        }

                        // Residual is the span's net gain per step under the current Means.
                        long residual = span.Source - span.DryAcc / Math.Max(1, Window) - sSoakRate[span.Id];
                        foreach (Link link in span.Links)
                        {
                            if (!link.Dead)
                            {
                                residual += link.B == span ? link.Mean : -link.Mean;
                            }
                        }

                        span.Residual = residual;
                    }
                }
            }

            // A fresh mark separates this pass's visits. Each search is breadth-first from an
            // unvisited wet span, and Parent keeps the link each span was reached by.
            _seen++;
            foreach (Tile tile in set)
            {
                foreach (Column column in tile.Made)
                {
                    foreach (Span start in column.Spans)
                    {
                        if (start.Sea || start.V == 0 || start.Seen == _seen)
                        {
                            continue;
                        }

                        _component.Clear();
                        _component.Add(start);
                        start.Seen = _seen;
                        start.Parent = null;
                        long total = 0;
                        for (int i = 0; i < _component.Count; i++)
                        {
                            Span span = _component[i];
                            total += span.Residual;
                            foreach (Link link in span.Links)
                            {
                                if (link.Dead || link.Fixed)
                                {
                                    continue;
                                }

                                Span other = link.A == span ? link.B : link.A;
                                if (!other.Sea && other.V != 0 && other.Seen != _seen && other.Col.Tile.InSet)
                                {
                                    other.Seen = _seen;
                                    other.Parent = link;
                                    _component.Add(other);
                                }
                            }
                        }

                        int count = _component.Count;
                        // A lone span has no link to move its residual along.
                        if (count == 1)
                        {
                            continue;
                        }

                        int deep = 0;
                        foreach (Span span in _component)
                        {
                            // Indeg is reused as a rank. Spans at least PoolDepth deep with an
                            // open top take a share of the total; all others get -1 and a target
                            // of 0.
                            span.Indeg = span.V < PoolDepth || span.Ceil < int.MaxValue / 2 ? -1 : deep++;
                        }

                        // When no span qualifies, every span in the group shares the total.
                        if (deep == 0)
                        {
                            deep = count;
                            for (int i = 0; i < count; i++)
                            {
                                _component[i].Indeg = i;
                            }
                        }

                        // Ranks below rest get one extra unit of the remainder's sign. For
                        // example, total 10 over 3 gives targets 4, 3, 3, and total -10 gives -4,
                        // -3, -3.
                        long each = total / deep;
                        long rest = total - each * deep;
                        long unit = rest < 0 ? -1 : 1;
                        rest = Math.Abs(rest);
                        // Spans are walked in reverse discovery order, so each child passes its
                        // excess up before its parent is handled. The root, at index 0, keeps what
                        // is left over.
                        for (int i = count - 1; i > 0; i--)
                        {
                            Span span = _component[i];
                            long excess = span.Residual - (span.Indeg < 0 ? 0 : each + (span.Indeg < rest ? unit : 0));
                            if (excess == 0)
                            {
                                continue;
                            }

                            Link link = span.Parent;
                            Span parent = link.A == span ? link.B : link.A;
                            // Changing Mean by the excess moves that much net flow from the span
                            // to its parent, keeping the group's total unchanged.
                            if (link.B == span)
                            {
                                link.Mean -= excess;
                            }
                            else
                            {
                                link.Mean += excess;
                            }

                            parent.Residual += excess;
                            span.Residual -= excess;
                        }
                    }
                }
            }
        }

        public sealed partial class Span
        {
            /// <summary>
            /// A span holds references and scratch fields itself, while its water state lives in
            /// W's arrays at index Id. Its accessors therefore depend on Id matching the array slot
            /// that Defragment assigns.
            /// </summary>
            public readonly ColumnWater W;
            public readonly Column Col;
            public long Rate;
            public long Made;
            public Pool Pool;
            /// <summary>
            /// Residual, Seen, Parent and Indeg are scratch for SleepTogether and BalanceWhole.
            /// </summary>
            public long Residual;
            public int Seen;
            public Link Parent;
            public int Indeg;

            public int Id { get; internal set; }

            public int Shown = -1;
            public int DrawTop = int.MinValue;
            public long Mark = long.MinValue;
            public readonly List<Link> Links = new List<Link>();

            /// <summary>
            /// Takes a new id and fills that slot in W's arrays.
            /// </summary>
            internal Span(ColumnWater w, Column col, int floor, int ceil)
            {
                W = w;
                Col = col;
                Id = w.NewSpanId();
                // A ceiling at or above int.MaxValue / 2 marks an open top, the same test used
                // when sleeping and balancing. An open span gets a Cap of long.MaxValue / 4 and
                // sNoIn set.
                bool open = ceil >= int.MaxValue / 2;
                w.sFloor[Id] = floor;
                w.sCeil[Id] = ceil;
                w.sOpen[Id] = open;
                w.sNoIn[Id] = open;
                w.sCap[Id] = open ? long.MaxValue / 4 : (ceil - floor) * Block;
                w._spans[Id] = this;
                // The state is 4 until the column's neighbours are made, and 0 after that.
                w.sState[Id] = col.NeighboursMade ? (byte)0 : (byte)4;
                w.sHead[Id] = floor;
                w.sRise[Id] = 1;
                w.sPicLo[Id] = long.MaxValue;
                w.sPicHi[Id] = NoMark;
                w.sTold[Id] = -1;
                w.sToldThrough[Id] = -1;
            }

            public int Floor => W.sFloor[Id];

            public int Ceil => W.sCeil[Id];

            public long Cap => W.sCap[Id];

            public long V
            {
                get => W.sV[Id];
                // Changes reach Touched only for spans whose state byte is above 1.
                set
                {
                    W.sV[Id] = value;
                    if (W.sState[Id] > 1)
                    {
                        W.Touched(Id);
                    }
                }
            }

            public long Source
            {
                get => W.sSource[Id];
                set
                {
                    W.sSource[Id] = value;
                    if (W.sState[Id] > 1)
                    {
                        W.Touched(Id);
                    }
                }
            }

            public long Net
            {
                get => W.sNet[Id];
                set => W.sNet[Id] = value;
            }

            public long Out
            {
                get => W.sOut[Id];
                set => W.sOut[Id] = value;
            }

            public long In
            {
                get => W.sIn[Id];
                set => W.sIn[Id] = value;
            }

            public long Dry
            {
                get => W.sDry[Id];
                set => W.sDry[Id] = value;
            }

            public long Acc
            {
                get => W.sAcc[Id];
                set => W.sAcc[Id] = value;
            }
        }
    }
}
