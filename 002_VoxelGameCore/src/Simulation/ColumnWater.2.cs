/*
 * Decides which tiles of the water model sleep (freeze) or wake, and which columns are held as
 * fixed sea-like water or released. Outside the zones, tiles are frozen at a window's end with a
 * stored baseline (Mark). Moves into a frozen span are checked against that baseline, and they
 * thaw the tile or pool once they drift past ThawBound. A held column turns its wet spans into sea
 * spans that keep their head. CheckHeld releases such a column once its own net or a neighbour's
 * head drifts; Release then rebuilds its spans from the world cells, refunds the tracked amounts
 * and relinks it. Edge watching and the eighths tally compare the model with the world cells along
 * a tile set's border.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VoxelGame.Core.Simulation;

// Freezing and thawing of tiles outside the zones, holding and releasing columns, and the links between columns.
internal sealed partial class ColumnWater
{
    /// <summary>
    /// Tells whether the cached spans and links still match the tile. Spans are compared by
    /// reference in column order. Each live link is counted once: at its A span, or at its B span
    /// when A lies in another tile. A cached link that has died since also forces false.
    /// </summary>
    private static bool Same(Span[] spans, Link[] links, Tile tile)
    {
        if (tile.SpansDirty) return false;

        int spanAt = 0, linkCount = 0;
        foreach (var col in tile.Made)
            foreach (var s in col.Spans)
            {
                if (spanAt >= spans.Length || !ReferenceEquals(spans[spanAt++], s)) return false;
                foreach (var l in s.Links)
                    if (!l.Dead && (ReferenceEquals(l.A, s) || !ReferenceEquals(l.A.Col.Tile, tile))) linkCount++;
            }
        if (spanAt != spans.Length || linkCount != links.Length) return false;

        foreach (var l in links)
            if (l.Dead) return false;
        return true;
    }

    /// <summary>
    /// Gives the largest drift of V from the start snapshot h, in cells, over non-sea spans that
    /// are not held. For example, a span that went from 2,000,000 to 2,300,000 gives 0.3.
    /// </summary>
    private double Furthest(HorizonTrack track, int h)
    {
        long most = 0;
        for (int i = 0; i < track.Spans.Length; i++)
        {
            var s = track.Spans[i];
            if (!s.Sea && !sHeldSpan[s.Id]) most = Math.Max(most, Math.Abs(s.V - track.Start[h][i]));
        }
        return most / 1e6;
    }

    /// <summary>
    /// For each span, predicts its inflow from source, dry and soak, then adds each link's mean
    /// flow per step: a positive amount moves from A to B. A giving span agrees when its predicted
    /// gain lies between 3/4 and 4/3 of what it gives. With give 100, a gain of 80 agrees (320
    /// &gt;= 300, 240 &lt;= 400) and a gain of 70 does not (280 &lt; 300).
    /// </summary>
    private void Agree(HorizonTrack track, int h, long window, HorizonCensus census)
    {
        int n = track.Spans.Length;
        long[] gain = new long[n];
        long[] give = new long[n];
        for (int i = 0; i < n; i++)
        {
            var s = track.Spans[i];
            gain[i] = s.Source - s.DryAcc / Math.Max(1, Window) - SoakNow(s);
        }
        for (int j = 0; j < track.Links.Length; j++)
        {
            var l = track.Links[j];
            // For h 0 the window accumulator is spread over the steps since the later of the
            // window start and the link's birth. It only counts if it belongs to this window.
            long amt = h == 0
                ? (l.AccWindow == window ? l.AmtAcc / (Steps - Math.Max(Math.Max(window * Window, 1L), lBorn[l.Id]) + 1) : 0)
                : track.Amounts[h][j] / Math.Max(1L, track.Steps[h]);
            // Flows of magnitude below 2 per step are ignored as noise.
            if (Math.Abs(amt) < 2) continue;

            if (track.Index.TryGetValue(l.B, out int bAt))
            {
                if (amt > 0) gain[bAt] += amt; else give[bAt] -= amt;
            }
            if (track.Index.TryGetValue(l.A, out int aAt))
            {
                if (amt < 0) gain[aAt] -= amt; else give[aAt] += amt;
            }
        }
        for (int i = 0; i < n; i++)
        {
            if (track.Spans[i].Sea || give[i] <= 0) continue;
            census.Giving[h]++;
            if (gain[i] >= 0 && gain[i] * 4 >= give[i] * 3 && gain[i] * 3 <= give[i] * 4) census.Agreeing[h]++;
        }
    }

    private void CountWake(long missed)
    {
        // Buckets how long a tile slept: under a window, then under 600, under 3000, and beyond.
        SleptFor[missed < Window ? 0 : missed < 600 ? 1 : missed < 3000 ? 2 : 3]++;
    }

    /// <summary>
    /// An awake span with a set average reports the average; otherwise it reports its instantaneous
    /// head.
    /// </summary>
    private double LevelBeside(Span o)
    {
        if (!o.Col.Tile.Awake || !sAvgSet[o.Id]) return Head(o);
        return sAvg[o.Id];
    }

    /// <summary>
    /// Records, for each non-held column in the set, every live link into a non-sea span of a
    /// neighbour column that is outside the set and not held. Each record keeps the neighbour's
    /// starting level and this span's head. A column appears in the result only if it has at least
    /// one such link.
    /// </summary>
    internal EdgeWatch WatchEdges(HashSet<long> tiles)
    {
        var watch = new EdgeWatch { Since = Steps, Now = Steps };
        foreach (long key in tiles)
        {
            if (!_tiles.TryGetValue(key, out var tile)) continue;
            foreach (var col in tile.Made)
            {
                if (col.Held) continue;
                EdgeColumn? edge = null;
                foreach (var (dx, dz) in Sides)
                {
                    var other = Find(col.X + dx, col.Z + dz);
                    if (other == null || other.Held || tiles.Contains(other.Tile.Key)) continue;

                    EdgeLink? lowest = null;
                    foreach (var s in col.Spans)
                    {
                        long v = Water(s);
                        if (s.Sea || v <= 0) continue;
                        double level = HeadOf(s, v);
                        foreach (var l in s.Links)
                        {
                            var beside = ReferenceEquals(l.A, s) ? l.B : l.A;
                            if (l.Dead || !ReferenceEquals(beside.Col, other) || beside.Sea) continue;

                            edge ??= new EdgeColumn { X = col.X, Z = col.Z };
                            var link = new EdgeLink { Link = l, Beside = beside, EdgeIsA = ReferenceEquals(l.A, s), Start = LevelBeside(beside), HeldLevel = level };
                            edge.Links.Add(link);
                            // Among open spans whose water stands above the sill, the lowest-sill
                            // link on this side is the one that takes the held inflow.
                            if (sOpen[s.Id] && l.Sill < level && (lowest == null || l.Sill < lowest.Link.Sill)) lowest = link;
                        }
                    }
                    if (lowest != null && HeldInflow != null) lowest.Inflow = HeldInflow(col.X, col.Z, dx, dz);
                }
                if (edge != null) watch.Columns.Add(edge);
            }
        }
        return watch;
    }

    /// <summary>
    /// Call once per step after a WatchEdges. It accumulates what each link carries, signed
    /// positive out of the watched column. Links with a held inflow are kept out of the column's
    /// own total.
    /// </summary>
    internal void ObserveEdges(EdgeWatch watch)
    {
        watch.Now = Steps;
        // Levels are only sampled every eighth step. The own-total threshold below is still
        // checked on every call.
        bool look = Steps % 8 == 0;
        long tol = (long)(HeldTol * 1e6);
        foreach (var col in watch.Columns)
        {
            foreach (var edgeLink in col.Links)
            {
                var l = edgeLink.Link;
                if (l.Dead) continue;

                long amt = l.Owner.Awake ? l.Amt : l.Frozen;
                long carried = edgeLink.EdgeIsA ? amt : -amt;
                edgeLink.Carried += carried;
                if (edgeLink.Inflow == 0) col.Own += carried;
                if (!look) continue;

                double level = LevelBeside(edgeLink.Beside);
                double moved = Math.Abs(level - edgeLink.Start);
                col.Furthest = Math.Max(col.Furthest, moved);
                // ByLevelAt and ByOwnAt keep the first step each threshold was crossed. A value of
                // -1 or below means not yet crossed.
                if (col.ByLevelAt < 0
                    && moved > (edgeLink.Inflow != 0 ? HeldFlowTol : HeldTol)
                    && Math.Max(level, edgeLink.HeldLevel) > l.Sill)
                    col.ByLevelAt = Steps;
            }
            if (col.ByOwnAt < 0 && Math.Abs(col.Own) > tol) col.ByOwnAt = Steps;
        }
    }

    /// <summary>
    /// Tallies, per span, the model water against the water in the world cells, both in millionths.
    /// Sleeping tiles use WaterAsleep for the model. ByTile gets each tile's signed difference in
    /// cells. EdgeStep gets the largest head gap on watched edge columns.
    /// </summary>
    internal Eighths EighthsOf(HashSet<long> tiles, EdgeWatch edge)
    {
        var eighths = new Eighths();
        var onEdge = new HashSet<(int, int)>(edge.Columns.Select(c => (c.X, c.Z)));
        // Both collections are emptied before the walk and again after it, so this tally starts
        // and ends with them empty.
        _saveShares.Clear();
        _sharedPools.Clear();
        long shared = 0;
        foreach (long key in tiles)
        {
            if (!_tiles.TryGetValue(key, out var tile)) continue;

            bool asleep = !tile.Awake && tile.SleptAt >= 0;
            long slept = asleep ? Steps - tile.SleptAt : 0;
            long apart = 0;
            foreach (var col in tile.Made)
            {
                if (col.Held) continue;
                _world.Read(col.X, col.Z, _cells);
                bool isEdge = onEdge.Contains((col.X, col.Z));
                foreach (var s in col.Spans)
                {
                    if (s.Sea) continue;

                    long model = asleep ? WaterAsleep(s, slept, ref shared) : s.V;
                    long cells = 0;
                    // An open top span is only read up to 512 cells above its floor, and never
                    // past MaxY.
                    int top = s.Ceil >= int.MaxValue / 2 ? Math.Min(MaxY, s.Floor + 512) : s.Ceil;
                    for (int y = s.Floor; y < top; y++)
                    {
                        byte c = _cells[y - MinY];
                        // Cells of 255 or 254 hold no counted water; any other cell holds c
                        // eighths, so c = 4 adds 500,000.
                        if (c != 255 && c != 254) cells += c * 1000000L / 8;
                    }

                    eighths.Spans++;
                    eighths.Model += model;
                    eighths.Cells += cells;
                    eighths.Apart += Math.Abs(model - cells);
                    apart += model - cells;
                    if (isEdge && (model > 0 || cells > 0))
                        eighths.EdgeStep = Math.Max(eighths.EdgeStep, Math.Abs(HeadOf(s, model) - HeadOf(s, cells)));
                }
            }
            eighths.ByTile.Add(apart / 1e6);
        }
        _saveShares.Clear();
        _sharedPools.Clear();
        return eighths;
    }

    /// <summary>
    /// The amount goes into the held-span totals, and into Mark too when the tile froze after the
    /// amount was due. That keeps HeldOwn's frozen baseline in step with the net.
    /// </summary>
    internal void GiveHeldOwn(Column col, long amount, bool beforeItFroze)
    {
        foreach (var s in col.Spans)
        {
            if (!sHeldSpan[s.Id]) continue;
            // The amount goes to the first held span of the column only, so the totals grow once.
            sHeldNet[s.Id] += amount;
            HeldNet += amount;
            ToSea += amount;
            Poured += amount;
            if (beforeItFroze) s.Mark += amount;
            break;
        }
    }

    /// <summary>
    /// Lists each live link carrying a held inflow, keyed by the held column. HeldIn is stored
    /// relative to A, so the sign is flipped when B is held. The value comes back as HeldInflow
    /// returned it.
    /// </summary>
    internal List<(int, int, long)> HeldInLinks()
    {
        var list = new List<(int, int, long)>();
        foreach (var tile in _tiles.Values)
            foreach (var l in tile.Links)
            {
                if (l.Dead || l.HeldIn == 0) continue;
                bool aHeld = sHeldSpan[l.A.Id];
                var col = aHeld ? l.A.Col : l.B.Col;
                list.Add((col.X, col.Z, aHeld ? l.HeldIn : -l.HeldIn));
            }
        return list;
    }

    /// <summary>True once the tiles outside the zones have been frozen.</summary>
    public bool HasFrozen { get { return _frozen; } }

    /// <summary>Resets the set of places the water stays awake in.</summary>
    public void ClearZones() { _zonesGiven.Clear(); }
    /// <summary>Adds a square of tiles, by its centre and reach, that the water stays awake in.</summary>
    public void AddZone(int x, int z, int r) { _zonesGiven.Add((x, z, r)); }
    /// <summary>True when the next step is the last one of a window.</summary>
    public bool WindowEndsNext { get { return (Steps + 1) % Window == Window - 1; } }
    /// <summary>True when the tile lies in none of the zones, which it never does while the zones cover everywhere.</summary>
    public bool Outside(Tile tile)
    {
        if (EverywhereZone) return false;
        // A tile key packs x in its high 32 bits and z in its low 32 bits. A tile is inside a zone
        // when both offsets are within the zone's Area, a square.
        int tx = (int)(tile.Key >> 32), tz = (int)(uint)tile.Key;
        foreach (var z in _zones)
            if (Math.Abs(tx - z.X) <= z.Area && Math.Abs(tz - z.Z) <= z.Area) return false;
        return true;
    }
    /// <summary>
    /// True when a wake should wait, which it does during a step for a tile outside the zones while no
    /// thaw is running.  Each refusal is counted by its reason.
    /// </summary>
    private bool WakeRefused(Tile tile, byte why)
    {
        // Wakes inside a thaw, outside a step, or for tiles in a zone always go through.
        if (_thawing || !_inStep || !Outside(tile)) return false;

        // Reasons past the end of the counter array all land in its last slot.
        WakesRefused[Math.Min((int)why, WakesRefused.Length - 1)]++;
        return true;
    }
    private void CountThaw(Tile tile)
    {
        // Causes passed to Thaw here are 0, 1, 2, 3 and 5; slot 4 counts wakes that happen outside
        // any thaw.
        int c = _thawing ? _thawCause : 4;
        Thaws[c]++;
        ThawsAll++;
    }
    /// <summary>
    /// Returns the sleepers that must stay awake to the awake list; whatever is left in sleepers
    /// lies outside the zones. Zones given since the last window are taken first, so Outside uses
    /// them.
    /// </summary>
    private void FreezeAtWindowEnd(List<Tile> sleepers)
    {
        TakeZones();

        // Until the first freeze, every tile stays awake for a whole window after anything asleep was woken.
        if (!_frozen)
        {
            // For example, with a Window of 10 and _freezeFrom at 5, freezing is only possible
            // once Steps reaches 14.
            if (Steps + 1 - _freezeFrom < Window || WakeAsleep()) { KeepAwake(sleepers, true); return; }

            _frozen = true;

            // Awake tiles outside the zones that were not woken this step freeze along with the sleepers.
            for (int i = _awake.Count - 1; i >= 0; i--)
            {
                var tile = _awake[i];
                // Swap-removal walking backwards keeps unvisited indices valid.
                if (tile.WokenAt == Steps || !Outside(tile)) continue;
                sleepers.Add(tile);
                _awake[i] = _awake[_awake.Count - 1];
                _awake.RemoveAt(_awake.Count - 1);
            }
        }

        KeepAwake(sleepers, false);
    }
    private void TakeZones()
    {
        // Zones count as changed on any difference, including the same zones in another order. The
        // change is flagged for WakeReached.
        bool kept = _zones.Count == _zonesGiven.Count;
        for (int i = 0; kept && i < _zones.Count; i++)
        {
            var (ax, az, ar) = (_zones[i].X, _zones[i].Z, _zones[i].Area);
            var (bx, bz, br) = _zonesGiven[i];
            kept = ax == bx && az == bz && ar == br;
        }
        if (kept) return;

        _zones.Clear();
        _zones.AddRange(_zonesGiven);
        _zonesMoved = true;
    }

    /// <summary>
    /// Collects every sleeping tile before waking any, then pushes _freezeFrom so a whole window
    /// must pass again before the first freeze.
    /// </summary>
    private bool WakeAsleep()
    {
        _thawTiles.Clear();
        foreach (var tile in _tiles.Values)
            if (!tile.Awake && tile.SleptAt >= 0) _thawTiles.Add(tile);
        if (_thawTiles.Count == 0) return false;

        foreach (var tile in _thawTiles) Wake(tile, 0, null);
        _freezeFrom = Steps + 1;
        return true;
    }

    /// <summary>
    /// With all set, every sleeper goes back to the awake list; otherwise only those inside the
    /// zones do.
    /// </summary>
    private void KeepAwake(List<Tile> sleepers, bool all)
    {
        for (int i = sleepers.Count - 1; i >= 0; i--)
        {
            var tile = sleepers[i];
            if (!all && Outside(tile)) continue;
            _awake.Add(tile);
            sleepers[i] = sleepers[sleepers.Count - 1];
            sleepers.RemoveAt(sleepers.Count - 1);
        }
    }

    /// <summary>
    /// Besides zeroing the rates and dropping any pending alarm, it stores each span's baseline in
    /// Mark. Held spans store their own net since they were made; others store V. A pool's mark is
    /// set only if it has none yet. FrozenMove and HeldOwn measure drift from these baselines.
    /// </summary>
    private void Freeze(List<Tile> set)
    {
        foreach (var tile in set)
        {
            tile.SeaRate = tile.SourceRate = tile.DryRate = tile.SmoothRate = tile.SoakRate = 0;
            _alarms.Remove((tile.WakeAt, tile.Key));
            tile.WakeAt = long.MaxValue;
            tile.WindowsOutside = 0;
            FrozenAll++;
            foreach (var col in tile.Made)
                foreach (var s in col.Spans)
                {
                    s.Rate = 0;
                    sSoakRate[s.Id] = 0;
                    s.Mark = sHeldSpan[s.Id] ? sHeldNet[s.Id] - sHeldMade[s.Id] : s.V;
                    if (s.Pool != null && double.IsNaN(s.Pool.Mark)) s.Pool.Mark = s.Pool.Level;
                }
        }
    }

    /// <summary>
    /// Counts consecutive windows a tile spends outside the zones, and resets the count when the
    /// tile is inside. With FreezeWindows 3, the third consecutive call outside returns true.
    /// </summary>
    private bool CountedOut(Tile tile)
    {
        if (FreezeWindows <= 0 || !FreezesFar || !_frozen) return false;
        if (!Outside(tile))
        {
            tile.WindowsOutside = 0;
            return false;
        }
        return ++tile.WindowsOutside >= FreezeWindows;
    }

    /// <summary>
    /// Counts tiles that were moving and went to sleep on this very step, then empties the list for
    /// the next step.
    /// </summary>
    private void CountFrozenInMotion()
    {
        foreach (var tile in _inMotion)
            if (!tile.Awake && tile.SleptAt == Steps) FrozenInMotion++;
        _inMotion.Clear();
    }

    /// <summary>
    /// Runs only after TakeZones saw the zones change. It thaws every sleeping tile that the new
    /// zones now cover, with cause 5.
    /// </summary>
    private void WakeReached()
    {
        if (!_zonesMoved) return;
        _zonesMoved = false;

        _thawTiles.Clear();
        foreach (var tile in _tiles.Values)
            if (!tile.Awake && tile.SleptAt >= 0 && !Outside(tile)) _thawTiles.Add(tile);
        foreach (var tile in _thawTiles) Thaw(tile, 5);
    }

    /// <summary>
    /// Only the part of the move that differs from the link's frozen rate counts. That rate is
    /// signed against s when s is the link's A. An awake tile (SleptAt below 0) has no frozen rate,
    /// so the whole amount counts.
    /// </summary>
    private void FrozenMove(Span s, long amount, Link link)
    {
        var tile = s.Col.Tile;
        long took = tile.SleptAt < 0 ? 0 : ReferenceEquals(s, link.A) ? -link.Frozen : link.Frozen;
        FrozenTook += took;
        long rest = amount - took;
        if (rest == 0) return;

        if (s.Pool != null)
        {
            var pool = s.Pool;
            if (double.IsNaN(pool.Mark)) pool.Mark = pool.Level;
            pool.Gain += rest;
            // ThawBound is in millionths, so a pool level in cells is scaled up before the
            // compare.
            if (Math.Abs(pool.Level - pool.Mark) * 1e6 > ThawBound) ThawPool(pool);
            return;
        }

        s.V += rest;
        s.Net += rest;
        tile.Moved = true;
        // A tile that is not asleep, or a span without a baseline, cannot be judged and is thawed
        // at once.
        if (tile.SleptAt < 0 || s.Mark == NoMark)
        {
            Thaw(tile, 2);
            return;
        }
        // For example, with Mark 2,000,000 and ThawBound 100,000, reaching 2,150,000 thaws the
        // tile.
        if (s.V < 0 || Math.Abs(s.V - s.Mark) > ThawBound) Thaw(tile, 0);
    }

    /// <summary>
    /// Gathers each distinct sleeping tile of the spans that still belong to the pool, then thaws
    /// them with cause 1.
    /// </summary>
    private void ThawPool(Pool pool)
    {
        _thawTiles.Clear();
        foreach (var s in pool.Members)
            if (ReferenceEquals(s.Pool, pool) && !s.Col.Tile.Awake && !_thawTiles.Contains(s.Col.Tile))
                _thawTiles.Add(s.Col.Tile);
        foreach (var tile in _thawTiles) Thaw(tile, 1);
    }

    private void Thaw(Tile tile, int cause)
    {
        _thawing = true;
        _thawCause = cause;
        // The flag lets WakeRefused pass this wake and tells CountThaw the cause; finally clears
        // it even if Wake throws.
        try { Wake(tile, 4, null); }
        finally { _thawing = false; }
    }

    private bool HeldBesideFrozen(Column held, Span beside)
    {
        return FreezesFar && _frozen && !beside.Col.Tile.Awake && Outside(held.Tile);
    }

    private bool HeldFrozen(Column col)
    {
        return FreezesFar && _frozen && !col.Tile.Awake && col.Tile.SleptAt >= 0 && Outside(col.Tile);
    }

    /// <summary>
    /// A held span's net since it was made; when frozen with a baseline, the drift from that
    /// baseline instead.
    /// </summary>
    private long HeldOwn(Span s, bool frozen)
    {
        return sHeldNet[s.Id] - sHeldMade[s.Id] - (frozen && s.Mark != NoMark ? s.Mark : 0);
    }

    private void ReleaseThawing(Column col)
    {
        // Marks the release as a thaw with cause 3 only while far tiles are being frozen.
        _thawing = FreezesFar && _frozen;
        _thawCause = 3;
        try { Release(col); }
        finally { _thawing = false; }
    }

    /// <summary>Counts the tiles asleep, awake inside the zones and awake outside them, and how far out the farthest awake one lies.</summary>
    public (int, int, int, int) FrozenCensus()
    {
        // Tiles that are not awake but have never slept fall in no count. Farthest stays -1
        // without an awake tile outside or without zones.
        int asleep = 0, inside = 0, outside = 0, farthest = -1;
        foreach (var tile in _tiles.Values)
        {
            if (!tile.Awake)
            {
                if (tile.SleptAt >= 0) asleep++;
            }
            else if (Outside(tile))
            {
                outside++;
                if (_zones.Count > 0) farthest = Math.Max(farthest, Beyond(tile));
            }
            else
            {
                inside++;
            }
        }
        return (asleep, inside, outside, farthest);
    }

    public int ZoneCount { get { return _zones.Count; } }

    /// <summary>
    /// Gives how many tiles past the nearest zone's edge the tile lies, by the larger axis offset.
    /// A tile at (10, 0) and a zone at (0, 0) with Area 4 give 6. With no zones and no
    /// everywhere-zone, it is int.MaxValue.
    /// </summary>
    private int Beyond(Tile tile)
    {
        if (EverywhereZone) return 0;
        int tx = (int)(tile.Key >> 32), tz = (int)(uint)tile.Key;
        int least = int.MaxValue;
        foreach (var (zx, zz, zr) in _zones)
            least = Math.Min(least, Math.Max(0, Math.Max(Math.Abs(tx - zx), Math.Abs(tz - zz)) - zr));
        return least;
    }

    internal int BeyondZones(Tile tile) { return Beyond(tile); }

    public Func<int, int, bool>? Frontier { get; set; }

    /// <summary>
    /// Turns every wet non-sea span into a sea span that keeps its head. Made remembers the amount
    /// it held, which Release refunds against. The column is held only if at least one span
    /// changed.
    /// </summary>
    private void Hold(Column col)
    {
        double openTop = double.NaN;
        foreach (var s in col.Spans)
            if (!s.Sea && s.V > 0 && s.Ceil >= int.MaxValue / 2) openTop = s.Floor + s.V / 1e6;

        bool any = false;
        foreach (var s in col.Spans)
        {
            if (s.Sea || s.V == 0) continue;

            double head = HeadOf(s, s.V);
            if (s.Ceil < int.MaxValue / 2 && s.V >= s.Cap && !double.IsNaN(openTop)) head = Math.Max(head, openTop);
            s.Made = s.V;
            s.V = 0;
            s.Sea = true;
            sSeaHead[s.Id] = head;
            sHeldSpan[s.Id] = true;
            any = true;
        }
        if (!any) return;

        col.Held = true;
        _held.Add(col);
        HeldColumns++;
    }

    /// <summary>
    /// Compacts _held in place, keeping columns that stay held. Reason bits: 1 leaks, 2 own net
    /// past HeldTol, 4 a neighbour's head moved across an inflow link, 8 across any other link.
    /// </summary>
    private void CheckHeld()
    {
        int w = 0;
        for (int r = 0; r < _held.Count; r++)
        {
            var col = _held[r]; bool drain = HeldFrozen(col); bool ask = col.Leaks && !drain;
            int why = ask ? 1 : 0;
            foreach (var s in col.Spans)
            {
                if (!sHeldSpan[s.Id]) continue;

                if (Math.Abs(HeldOwn(s, drain)) > HeldTol * 1e6) { ask = true; why |= 2; }

                foreach (var l in s.Links)
                {
                    var beside = ReferenceEquals(l.A, s) ? l.B : l.A;
                    if (beside.Sea) continue;

                    double beforeHead = HeadOf(beside, beside.Made);

                    // A neighbour's drift only counts when either side's head is above the sill
                    // and the neighbour is not frozen beside a far held column.
                    double head = beside.Col.Tile.Awake && sAvgSet[beside.Id] ? sAvg[beside.Id] : Head(beside);
                    if (Math.Abs(head - beforeHead) > (l.HeldIn != 0 ? HeldFlowTol : HeldTol)
                        && Math.Max(head, sSeaHead[s.Id]) > l.Sill
                        && !HeldBesideFrozen(col, beside))
                    {
                        ask = true; why |= l.HeldIn != 0 ? 4 : 8;
                    }
                }
            }

            if (ask)
            {
                // The own net is read before the release, while the held spans still exist.
                Releases?.Add((col.X, col.Z, (byte)why, OwnNetOf(col)));
                ReleaseThawing(col);
            }
            else
            {
                _held[w++] = col;
            }
        }
        _held.RemoveRange(w, _held.Count - w);
    }
    /// <summary>
    /// Keyed by floor: held spans offer their net change as a refund added to V. Free wet spans
    /// offer their V, which is set back directly.
    /// </summary>
    private void Release(Column col)
    {
        Wake(col.Tile, 0, null);
        List<(int Floor, long Refund, bool Set)>? gave = null;
        bool took = false;
        foreach (var s in col.Spans)
        {
            if (s.Sea && !sHeldSpan[s.Id]) continue;

            long got = sHeldSpan[s.Id] ? sHeldNet[s.Id] - sHeldMade[s.Id] : s.V;

            if (got == 0 && sHeldSpan[s.Id]) continue;

            (gave ??= new()).Add((s.Floor, got, !sHeldSpan[s.Id]));
            took |= sHeldSpan[s.Id] && got != 0;
        }
        if (took) ReleasedForOwn++;

        col.Held = false;
        col.Leaks = false;
        Unlink(col);
        SpanCount -= col.Spans.Length;
        // Rebuilding reads the world cells, so held sea spans become ordinary spans again.
        col.Spans = BuildSpans(col, fromWorld: true);
        SpanCount += col.Spans.Length;
        col.Tile.SpansDirty = true;

        foreach (var s in col.Spans)
        {
            s.Made = s.V;
            bool set = false;
            if (gave != null && !s.Sea)
                foreach (var (floor, refund, isSet) in gave)
                {
                    if (floor != s.Floor) continue;
                    // A refund never drives V below zero; for example, V 1,000,000 with refund
                    // -1,500,000 gives 0.
                    set = isSet; s.V = isSet ? refund : Math.Max(0, s.V + refund);
                }

            // Water not restored from the old spans is counted as taken from the world.
            if (!set) Taken += s.V;
        }

        // Relinks with made set so MadeFlow can seed the new links. The tile is then woken again
        // now that the links exist.
        LinkWithNeighbours(col, true);

        Wake(col.Tile, 0, null);
        col.Tile.UnmadeWet = true;
        HeldColumns--;
        Released++;
    }

    /// <summary>
    /// Splits the column at cells of 255 into spans. A span reaching MaxY gets an open Ceil of
    /// int.MaxValue. The shared _cells buffer is overwritten on each call.
    /// </summary>
    private Span[] BuildSpans(Column col, bool fromWorld)
    {
        byte[] cells = _cells;
        _world.Read(col.X, col.Z, cells);
        var spans = new List<Span>();
        int y = MinY;
        while (y < MaxY)
        {
            if (cells[y - MinY] == 255) { y++; continue; }

            int floor = y;
            while (y < MaxY && cells[y - MinY] != 255) y++;

            var s = new Span(this, col, floor, y >= MaxY ? int.MaxValue : y);
            SetSoak(s);
            if (fromWorld)
            {
                int top = y >= MaxY ? Math.Min(MaxY, floor + 512) : y;
                for (int k = floor; k < top; k++)
                {
                    byte c = cells[k - MinY];
                    if (c == 254) s.Sea = true;
                    else if (c != 0) s.V += c * 1000000L / 8;
                }
                // A full closed span at or below SeaLevel whose top cell is flooded is filled past
                // its cap. HeadOf then gives Ceil + (SeaLevel - Ceil), which is exactly SeaLevel.
                if (!s.Sea && y < MaxY && y <= SeaLevel && s.V >= sCap[s.Id]
                    && FloodedBySea != null && FloodedBySea(col.X, y - 1, col.Z))
                    s.V = sCap[s.Id] + (long)((SeaLevel - y) * 1e6 / Stiff);
            }
            if (s.Sea) s.V = 0;
            spans.Add(s);
        }
        return spans.ToArray();
    }

    public Func<int, int, int, int, long>? MadeFlow { get; set; }

    public Func<int, int, int, bool>? FloodedBySea { get; set; }

    /// <summary>
    /// Below the cap, the head is the floor plus depth; for example, Floor 10 and V 2,500,000 give
    /// 12.5. Above the cap, each millionth over the cap raises the head by Stiff millionths above
    /// the ceiling.
    /// </summary>
    private double HeadOf(Span s, long v)
    {
        if (v > s.Cap) return s.Ceil + Stiff * (v - s.Cap) / 1e6;
        return s.Floor + v / 1e6;
    }

    private void LinkWithNeighbours(Column col, bool made = false)
    {
        foreach (var (dx, dz) in Sides)
        {
            var other = Find(col.X + dx, col.Z + dz);
            if (other == null) continue;

            // A is always the span of the column with the smaller x, then z, so a link has the
            // same direction whichever column builds it.
            bool first = col.X < other.X || col.X == other.X && col.Z < other.Z;
            Link? inflowLink = null;
            Link? madeLink = null;
            foreach (var n in col.Spans)
                foreach (var r in other.Spans)
                {
                    // Two spans link only where their vertical ranges overlap: from the higher
                    // floor up to the lower ceiling.
                    int sill = Math.Max(n.Floor, r.Floor);
                    int lid = Math.Min(n.Ceil, r.Ceil);
                    if (lid <= sill) continue;

                    var l = new Link(this, first ? n : r, first ? r : n, sill, lid);
                    n.Links.Add(l);
                    r.Links.Add(l);
                    l.Owner.Links.Add(l);
                    l.Owner.LinksDirty = true;
                    // A link whose B lies in another tile is also listed in that tile's Cross set.
                    if (!ReferenceEquals(l.B.Col.Tile, l.Owner))
                    {
                        l.B.Col.Tile.Cross.Add(l);
                        l.B.Col.Tile.LinksDirty = true;
                    }
                    LinkCount++;

                    if (made && MadeFlow != null && !sHeldSpan[n.Id] && !sHeldSpan[r.Id] && sOpen[n.Id] && sOpen[r.Id]
                        && (madeLink == null || sill < madeLink.Sill))
                        madeLink = l;

                    if (HeldInflow != null && sHeldSpan[n.Id] != sHeldSpan[r.Id])
                    {
                        var held = sHeldSpan[n.Id] ? n : r;
                        var free = ReferenceEquals(held, n) ? r : n;
                        if (!free.Col.Held && sOpen[held.Id] && sill < sSeaHead[held.Id]
                            && (inflowLink == null || sill < inflowLink.Sill))
                            inflowLink = l;
                    }
                }

            if (madeLink != null)
            {
                long flow = MadeFlow!(col.X, col.Z, dx, dz);
                if (flow != 0)
                {
                    // The MadeFlow amount is taken as positive from col outward, re-signed to run
                    // A to B, and turned into a rate per second in cells.
                    double q = (ReferenceEquals(madeLink.A.Col, col) ? flow : -flow) / (Dt * 1e6);
                    madeLink.Q = q;
                    madeLink.Qp = q;
                    MadeFlowLinks++;
                }
            }

            // Only the lowest qualifying link per side takes the held inflow. Both tiles are woken
            // so the new flow is stepped.
            if (inflowLink != null)
            {
                var held = sHeldSpan[inflowLink.A.Id] ? inflowLink.A : inflowLink.B;
                var free = ReferenceEquals(held, inflowLink.A) ? inflowLink.B : inflowLink.A;
                long amt = HeldInflow!(held.Col.X, held.Col.Z, free.Col.X - held.Col.X, free.Col.Z - held.Col.Z);
                if (amt != 0)
                {
                    inflowLink.HeldIn = ReferenceEquals(held, inflowLink.A) ? amt : -amt;
                    HeldInflowLinks++;
                    Wake(held.Col.Tile, 0, null);
                    Wake(free.Col.Tile, 0, null);
                }
            }
        }
    }

    public Func<int, int, int, int, long>? HeldInflow { get; set; }

    /// <summary>
    /// Splits held-inflow amounts by their sign as seen from the held span: positive into the first
    /// total, the rest into the second.
    /// </summary>
    internal (long, long) HeldFlows()
    {
        long inflow = 0, outflow = 0;
        foreach (var tile in _tiles.Values)
            foreach (var l in tile.Links)
            {
                if (l.Dead || l.HeldIn == 0) continue;
                if (l.HeldIn > 0 == sHeldSpan[l.A.Id]) inflow += Math.Abs(l.HeldIn);
                else outflow += Math.Abs(l.HeldIn);
            }
        return (inflow, outflow);
    }

    /// <summary>
    /// Dead links stay in the tiles' link lists, marked and flagged dirty; that is why walks here
    /// skip Dead links. Each neighbour is woken because its links changed.
    /// </summary>
    private void Unlink(Column col)
    {
        foreach (var s in col.Spans)
        {
            foreach (var l in s.Links)
            {
                if (l.Dead) continue;
                l.Dead = true;
                l.Owner.LinksDirty = true;
                l.B.Col.Tile.LinksDirty = true;
                LinkCount--;
                var other = ReferenceEquals(l.A, s) ? l.B : l.A;
                other.Links.Remove(l);
                Wake(other.Col.Tile, 0, null);
            }
            s.Links.Clear();
        }
    }

    /// <summary>
    /// Sums the net change of the held spans since they were made.
    /// </summary>
    private long OwnNetOf(Column col)
    {
        long own = 0;
        foreach (var s in col.Spans) if (sHeldSpan[s.Id]) own += sHeldNet[s.Id] - sHeldMade[s.Id];
        return own;
    }
}
