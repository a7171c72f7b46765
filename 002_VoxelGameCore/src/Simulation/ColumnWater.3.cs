/*
 * Keeps water in columns of stacked spans grouped into tiles, and decides when still tiles can be
 * handed back to the cells. Changed rebuilds one column's spans after its ground changes and pours
 * the old water back in. SeeForGiving records every tile's water and the river faces. Later, at
 * steps where GiveLookDue holds, ChooseToGive compares against that record, with JudgeRiverFaces
 * using the flow CountRiverFaces adds up each step; Forget then drops the chosen tiles and unlinks
 * their neighbours. If no record has been taken yet, ChooseToGive counts every tile as new and
 * gives none back. The per-tile step methods prepare link lists, add springs, drying and soaking,
 * set each span's surface, and judge whether the tile stayed steady over the window.
 */
using System;
using System.Collections.Generic;

namespace VoxelGame.Core.Simulation
{
    internal sealed partial class ColumnWater
    {
        /// <summary>The ground of the column at (x, z) has changed: a block was placed or broken there.</summary>
        public void Changed(int x, int z)
        {
            // Find yields null when no column exists at (x, z); that case only ever creates a
            // column and returns.
            Column made = Find(x, z);
            if (made == null)
            {
                // No water here yet: a column is made only when a neighbour already has one.
                foreach ((int dx, int dz) in Sides)
                {
                    // Get is reached at most once, for the first neighbour in Sides that already
                    // has a column.
                    if (Find(x + dx, z + dz) != null)
                    {
                        Get(x, z);
                        break;
                    }
                }

                return;
            }

            // The tile is woken here and woken again after relinking, and the neighbours are woken
            // last, so the tiles whose links change are stepping.
            Wake(made.Tile, 0, null);
            // Links to the old spans are dropped before the spans are replaced, and SpanCount is
            // adjusted by the old and new lengths so it stays the model-wide total.
            Unlink(made);
            Span[] old = made.Spans;
            SpanCount -= old.Length;
            made.Spans = BuildSpans(made, false);
            made.Tile.SpansDirty = true;
            SpanCount += made.Spans.Length;

            // The old water put back into the new spans, sea marks carried over to the spans they overlap.
            foreach (Span span in old)
            {
                if (span.Sea)
                {
                    foreach (Span now in made.Spans)
                    {
                        // Overlap is strict on both ends: an old sea span from 10 to 20 marks a
                        // new span from 15 to 30 but not one from 20 to 30. Sea spans carry no
                        // volume across; only the mark moves.
                        if (now.Floor < span.Ceil && now.Ceil > span.Floor) now.Sea = true;
                    }

                    continue;
                }

                // The old water is treated as filling its span from the floor up to top. V is read
                // in millionths of a block, so floor 10 with V 2,500,000 under a larger Cap gives
                // top 12.5. Water beyond Cap does not raise top.
                long surplus = span.V;
                double top = span.Floor + Math.Min(span.V, span.Cap) / 1e6;
                foreach (Span now in made.Spans)
                {
                    double lo = Math.Max(now.Floor, span.Floor);
                    // A ceiling at or above int.MaxValue / 2 means open sky, so only top bounds
                    // the overlap.
                    double hi = Math.Min(now.Ceil >= int.MaxValue / 2 ? double.MaxValue : now.Ceil, top);
                    if (hi <= lo) continue;
                    // Each new span gets its overlap in Block units, rounded, but never more than
                    // what is still unplaced. For the old span above, a new span from 11 to 12
                    // takes one Block.
                    long give = Math.Min(surplus, (long)Math.Round((hi - lo) * Block));
                    now.V += give;
                    surplus -= give;
                }

                // What did not fit goes to the lowest span standing at or above the old floor, else the highest one.
                if (surplus > 0 && made.Spans.Length > 0)
                {
                    Span above = null;
                    foreach (Span now in made.Spans)
                    {
                        // Picks the lowest new span whose floor is at or above the old floor. If
                        // none qualifies, the loop below picks the highest-floored span instead.
                        if (now.Floor >= span.Floor && (above == null || now.Floor < above.Floor)) above = now;
                    }

                    if (above == null)
                    {
                        foreach (Span now in made.Spans)
                        {
                            if (above == null || now.Floor > above.Floor) above = now;
                        }
                    }

                    above.V += surplus;
                    surplus = 0;
                }

                // surplus can only still be above zero when the column has no spans left; that
                // water is added to Lost.
                Lost += surplus;

                // A spring stays with the span that now holds its floor.
                foreach (Span now in made.Spans)
                {
                    // A spring moves to the new span whose floor-to-ceiling range contains the old
                    // span's floor, so a spring span split in two keeps its source in the lower
                    // part.
                    if (span.Source != 0 && now.Floor <= span.Floor && now.Ceil > span.Floor) now.Source = span.Source;
                }
            }

            LinkWithNeighbours(made, false);
            Wake(made.Tile, 0, null);
            foreach ((int dx, int dz) in Sides)
            {
                Column n = Find(x + dx, z + dz);
                if (n != null) Wake(n.Tile, 0, null);
            }
        }

        /// <summary>Whether this step ends a window at which the tiles are looked at for giving back.</summary>
        internal bool GiveLookDue
        {
            // True on the last step of a window, only in every GiveWindows-th window. For example,
            // with Window 100 and GiveWindows 3, steps 99 and 399 qualify but 199 and 299 do not.
            // GiveWindows of 0 turns looks off.
            get { return GiveWindows > 0 && Steps % Window == Window - 1 && Steps / Window % GiveWindows == 0; }
        }

        // The water a span holds now, run on at its rate while its tile sleeps.
        private long WaterNow(Span s, Tile tile)
        {
            // Pooled spans, awake tiles, tiles with no recorded sleep step and zero rates use
            // Water directly. Otherwise the stored volume is run forward at Rate for each step
            // slept.
            if (s.Pool != null || tile.Awake || tile.SleptAt < 0 || s.Rate == 0)
            {
                return Water(s);
            }

            // Clamped at zero. For example, V 500 with Rate -20 after 30 steps asleep gives 500 -
            // 600, which becomes 0.
            return Math.Max(0L, s.V + s.Rate * (Steps - tile.SleptAt));
        }

        // A span the model runs itself: neither sea nor held.
        private bool RunSpan(Span s)
        {
            // Sea spans and spans flagged in sHeldSpan are excluded from the snapshots, the count
            // checks and the wetness tests below.
            return !s.Sea && !sHeldSpan[s.Id];
        }

        /// <summary>The tiles that have stood still since they were last seen and may be given back to the cells.</summary>
        internal List<Tile> ChooseToGive(Func<int, int, bool> untouched)
        {
            GiveLooks++;
            _toGive.Clear();
            _giveSet.Clear();
            _giveRunDry.Clear();
            JudgeRiverFaces();
            // GiveTol is given in blocks and turned into millionths, so 0.01 becomes 10000.
            long tolerance = (long)(GiveTol * 1e6);
            foreach (Tile tile in _tiles.Values)
            {
                long[] seen;
                // The snapshot is read back by position among run spans. If no look has been
                // taken, if the tile has no record, or if its run-span count changed, the
                // positions would not line up, so the tile counts as new.
                if (_giveSeenAt < 0 || !_giveSeen.TryGetValue(tile.Key, out seen) || _giveCounts[tile.Key] != RunSpans(tile))
                {
                    GiveNew++;
                    continue;
                }

                bool touched = false;
                bool source = false;
                bool overRoom = false;
                bool moved = false;
                bool wet = false;
                int at = 0;
                foreach (Column col in tile.Made)
                {
                    // The callback returning false marks a column as touched. A null callback
                    // leaves every tile untouched.
                    touched |= untouched != null && !untouched(col.X, col.Z);
                    foreach (Span span in col.Spans)
                    {
                        // Springs are noted on every span, sea and held spans included, before
                        // those spans are skipped.
                        source |= span.Source != 0;
                        if (!RunSpan(span)) continue;
                        long water = WaterNow(span, tile);
                        // Only spans with a real ceiling can be over their room; open-sky spans
                        // never count.
                        overRoom |= span.Ceil < int.MaxValue / 2 && water > span.Cap;
                        // at advances in the same column and span order SeeForGiving used to write
                        // seen, which the count check above guarantees.
                        moved |= Math.Abs(water - seen[at++]) > tolerance;
                        wet |= water > 0;
                    }
                }

                // The two counters below are diagnostics for river tiles. They report tiles that
                // would otherwise have passed and do not change the choice.
                bool river = _riverOff.Contains(tile);
                if (river && !touched && !source)
                {
                    if (!overRoom && !moved) GiveRiverAlone++;
                    if (!_riverOffByAQuarter.Contains(tile)) GiveRiverWithinAQuarter++;
                }

                // Only the first matching reason is counted, so each tile kept adds to exactly one
                // of these counters.
                if (touched)
                {
                    GiveTouched++;
                }
                else if (source)
                {
                    GiveSource++;
                }
                else if (river)
                {
                    GiveRiver++;
                }
                else if (overRoom)
                {
                    GiveOverRoom++;
                }
                else if (moved)
                {
                    GiveMoved++;
                }
                else
                {
                    _toGive.Add(tile);
                    _giveSet.Add(tile);
                    if (!wet) _giveRunDry.Add(tile);
                }
            }

            // Whole-water pruning runs before the edge pass, so tiles it removes are already out
            // of _giveSet when edges are judged.
            if (GiveWhole)
            {
                KeepWholeWaters();
            }

            // A dry tile linked to one that stays is an edge and stays too.
            foreach (Tile tile in _giveRunDry)
            {
                // The tile may already have left the set through KeepWholeWaters.
                if (!_giveSet.Contains(tile)) continue;
                bool edge = false;
                // Pass 0 looks at the tile's own links and pass 1 at its cross links; the first
                // link to a tile that stays ends the search.
                for (int pass = 0; pass < 2 && !edge; pass++)
                {
                    foreach (Link link in pass == 0 ? tile.Links : tile.Cross)
                    {
                        if (link.Dead) continue;
                        // Takes whichever end of the link is not this tile.
                        Tile other = link.A.Col.Tile == tile ? link.B.Col.Tile : link.A.Col.Tile;
                        if (!_giveSet.Contains(other))
                        {
                            edge = true;
                            break;
                        }
                    }
                }

                if (edge)
                {
                    GiveEdge++;
                    _giveSet.Remove(tile);
                    _toGive.Remove(tile);
                }
            }

            // The returned list is a reused field, so it is overwritten by the next call.
            return _toGive;
        }

        /// <summary>Adds this step's flow across each river face to what it has carried.</summary>
        internal void CountRiverFaces()
        {
            foreach (RiverFace face in _riverFaces)
            {
                foreach (Link link in face.Links)
                {
                    if (link.Dead)
                    {
                        face.Broken = true;
                    }
                    else
                    {
                        // A sleeping owner's link has no fresh Amt, so its Frozen flow is counted
                        // instead.
                        long amount = link.Owner.Awake ? link.Amt : link.Frozen;
                        // The sign is set by the face's direction: flow from From toward To adds
                        // and the reverse subtracts, whichever end of the link is A.
                        face.Carried += link.A.Col == face.From ? amount : -amount;
                    }
                }
            }
        }

        // The tile pairs whose carried flow strayed from the generator's by more than a tenth (and a quarter).
        private void JudgeRiverFaces()
        {
            _riverOff.Clear();
            _riverOffByAQuarter.Clear();
            // The check covers both the case of no snapshot and the case of no steps elapsed since
            // it; then every river tile is left unflagged.
            long steps = Steps - _giveSeenAt;
            if (_giveSeenAt < 0 || steps <= 0)
            {
                return;
            }

            _riverSides.Clear();
            foreach (RiverFace face in _riverFaces)
            {
                // Faces are summed per ordered pair of tiles, so several column faces along one
                // tile border become one comparison.
                var sides = (face.From.Tile, face.To.Tile);
                _riverSides.TryGetValue(sides, out var sum);
                // Item1 holds the flow carried, Item2 the flow the generator expects (Gen times
                // steps), Item3 the expected magnitude summed without signs so opposite faces do
                // not cancel, and Item4 whether any face lost a link.
                _riverSides[sides] = (sum.Item1 + face.Carried, sum.Item2 + face.Gen * steps, sum.Item3 + Math.Abs(face.Gen) * steps, sum.Item4 | face.Broken);
            }

            foreach (var pair in _riverSides)
            {
                long off = Math.Abs(pair.Value.Item1 - pair.Value.Item2);
                // Flags both tiles when the gap exceeds a tenth of the expected magnitude. For
                // example, Gen 50 over 100 steps gives 5000; carried 4400 is off by 600, which
                // exceeds 500 but not 1250, so the pair is flagged here but not below.
                if (pair.Value.Item4 || off * 10 > pair.Value.Item3)
                {
                    _riverOff.Add(pair.Key.Item1);
                    _riverOff.Add(pair.Key.Item2);
                }

                if (pair.Value.Item4 || off * 4 > pair.Value.Item3)
                {
                    _riverOffByAQuarter.Add(pair.Key.Item1);
                    _riverOffByAQuarter.Add(pair.Key.Item2);
                }
            }
        }

        // The faces between tiles across which the generator says a river flows.
        private void SeeRiverFaces()
        {
            _riverFaces.Clear();
            // Without the HeldInflow callback there are no river faces, so JudgeRiverFaces never
            // flags a tile.
            if (HeldInflow == null)
            {
                return;
            }

            foreach (Tile tile in _tiles.Values)
            {
                foreach (Column col in tile.Made)
                {
                    // Only the +x and +z neighbours are visited, so each face between two columns
                    // is seen once.
                    for (int side = 0; side < 2; side++)
                    {
                        int dx = side == 0 ? 1 : 0;
                        int dz = 1 - dx;
                        Column next = Find(col.X + dx, col.Z + dz);
                        // Faces inside one tile are skipped; only faces that cross a tile border
                        // are compared.
                        if (next == null || next.Tile == tile) continue;
                        // A face is tracked only if at least one of its columns has run water.
                        if (!RunWet(col) && !RunWet(next)) continue;
                        long gen = HeldInflow(col.X, col.Z, dx, dz);
                        if (gen == 0) continue;
                        // _faceLinks is a reused scratch list; ToArray below gives each face its
                        // own copy.
                        _faceLinks.Clear();
                        foreach (Span span in col.Spans)
                        {
                            foreach (Link link in span.Links)
                            {
                                if (!link.Dead && (link.A.Col == next || link.B.Col == next))
                                {
                                    _faceLinks.Add(link);
                                }
                            }
                        }

                        _riverFaces.Add(new RiverFace { From = col, To = next, Links = _faceLinks.ToArray(), Gen = gen });
                    }
                }
            }
        }

        /// <summary>The flow this step from column (x, z) into its neighbour at (x + dx, z + dz); false when either is missing or held.</summary>
        internal bool FlowBetween(int x, int z, int dx, int dz, out long flow)
        {
            flow = 0;
            Column from = Find(x, z);
            Column to = Find(x + dx, z + dz);
            // A missing or held column on either side yields false with flow left at zero.
            if (from == null || to == null || from.Held || to.Held)
            {
                return false;
            }

            foreach (Span span in from.Spans)
            {
                foreach (Link link in span.Links)
                {
                    if (link.Dead) continue;
                    if (link.A.Col == to || link.B.Col == to)
                    {
                        long amount = link.Owner.Awake ? link.Amt : link.Frozen;
                        // The result is positive for net flow from (x, z) toward the neighbour,
                        // summed over every live link joining the two columns.
                        flow += link.A.Col == from ? amount : -amount;
                    }
                }
            }

            return true;
        }

        private bool RunWet(Column col)
        {
            foreach (Span span in col.Spans)
            {
                // Reads the stored V, not WaterNow, so a sleeping span's run-on water is not
                // considered.
                if (RunSpan(span) && span.V > 0) return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the representative tile of a water set in _waterOf, then points every tile on the
        /// walked path straight at it so later lookups are short.
        /// </summary>
        private Tile WaterRoot(Tile tile)
        {
            Tile root = tile;
            while (_waterOf[root] != root)
            {
                root = _waterOf[root];
            }

            while (tile != root)
            {
                Tile next = _waterOf[tile];
                _waterOf[tile] = root;
                tile = next;
            }

            return root;
        }

        // Tiles joined by water above a sill are one water: none is given back while another part of it stays.
        private void KeepWholeWaters()
        {
            // Every tile starts as its own water set before links join them.
            _waterOf.Clear();
            foreach (Tile tile in _tiles.Values)
            {
                _waterOf[tile] = tile;
            }

            foreach (Tile tile in _tiles.Values)
            {
                foreach (Link link in tile.Links)
                {
                    // The far tile is taken from link.B, and the link's A span is read against
                    // this tile.
                    Tile other = link.B.Col.Tile;
                    if (link.Dead || other == tile || !RunSpan(link.A) || !RunSpan(link.B)) continue;
                    long a = WaterNow(link.A, tile);
                    long b = WaterNow(link.B, other);
                    if (a <= 0 && b <= 0) continue;
                    // The head is that of the higher wet side; a dry side counts as minus
                    // infinity, so a link with one dry end still uses the wet end's head.
                    double head = Math.Max(a > 0 ? HeadOf(link.A, a) : double.NegativeInfinity, b > 0 ? HeadOf(link.B, b) : double.NegativeInfinity);
                    // Water no higher than the sill does not join the two tiles.
                    if (head <= link.Sill) continue;
                    Tile rootA = WaterRoot(tile);
                    Tile rootB = WaterRoot(other);
                    // Joining sets by their roots means tiles linked through a chain of such links
                    // all end up in one set.
                    if (rootA != rootB) _waterOf[rootA] = rootB;
                }
            }

            _watersStaying.Clear();
            foreach (Tile tile in _tiles.Values)
            {
                // Collects the sets that contain at least one tile not being given back.
                if (!_giveSet.Contains(tile)) _watersStaying.Add(WaterRoot(tile));
            }

            // The list is walked from the end so RemoveAt does not shift entries still to be
            // checked.
            for (int i = _toGive.Count - 1; i >= 0; i--)
            {
                Tile tile = _toGive[i];
                if (_watersStaying.Contains(WaterRoot(tile)))
                {
                    GiveOneWater++;
                    _giveSet.Remove(tile);
                    _toGive.RemoveAt(i);
                }
            }
        }

        private static int RunSpans(Tile tile)
        {
            int count = 0;
            foreach (Column col in tile.Made)
            {
                foreach (Span span in col.Spans)
                {
                    // Each span is judged by its own model's RunSpan, since the method is static.
                    if (span.W.RunSpan(span)) count++;
                }
            }

            return count;
        }

        internal void WakeToGive(List<Tile> tiles)
        {
            foreach (Tile tile in tiles)
            {
                Wake(tile, 0, null);
            }
        }

        /// <summary>Drops the given tiles from the model, counting what they held, and unmakes their neighbours' links to them.</summary>
        internal void Forget(List<Tile> tiles)
        {
            // _giveSet is refilled with exactly the tiles being forgotten, so neighbours inside
            // that group are skipped and _awake is pruned at the end.
            _giveSet.Clear();
            foreach (Tile tile in tiles)
            {
                _giveSet.Add(tile);
            }

            var rebuild = new HashSet<Tile>();
            var held = new HashSet<Column>();
            foreach (Tile tile in tiles)
            {
                foreach (Column col in tile.Made)
                {
                    foreach (Span span in col.Spans)
                    {
                        GivenSpans++;
                        if (sHeldSpan[span.Id])
                        {
                            // Held spans report the difference between their net and made amounts,
                            // tracked in GivenHeldOwn.
                            GivenHeldOwn += sHeldNet[span.Id] - sHeldMade[span.Id];
                        }
                        else if (!span.Sea)
                        {
                            // Shown is scaled by 125000 per unit, the same cell unit GatherSpans
                            // uses. What the cells show goes to GivenToCells, and the rest of V
                            // goes to GivenEighths.
                            long shown = span.Shown > 0 ? span.Shown * 125000L : 0L;
                            GivenToCells += shown;
                            GivenEighths += span.V - shown;
                            Taken -= span.V;
                            // A span counts as a surface when it holds at least one sixty-fourth
                            // of a Block.
                            if (span.V * 64 >= Block) GivenSurfaces++;
                            if (span.V > 0) GivenWet++;
                        }
                    }

                    if (col.Held)
                    {
                        held.Add(col);
                        HeldColumns--;
                    }

                    Unlink(col);
                    foreach ((int dx, int dz) in Sides)
                    {
                        Column next = Find(col.X + dx, col.Z + dz);
                        if (next == null || _giveSet.Contains(next.Tile)) continue;
                        // A neighbour that had its links made loses that status. Bit 4 is set on
                        // its spans, and its tile is queued to rebuild its unmade list.
                        if (next.NeighboursMade)
                        {
                            next.NeighboursMade = false;
                            foreach (Span span in next.Spans)
                            {
                                sState[span.Id] |= 4;
                            }

                            rebuild.Add(next.Tile);
                        }

                        foreach (Span span in next.Spans)
                        {
                            // Each surviving neighbour's run spans record their current water in
                            // Made.
                            if (RunSpan(span)) span.Made = Water(span);
                        }
                    }
                }
            }

            foreach (Tile tile in rebuild)
            {
                tile.Unmade.Clear();
                foreach (Column col in tile.Made)
                {
                    if (!col.NeighboursMade) tile.Unmade.Add(col);
                }

                // UnmadeWet is set on every rebuilt tile, whatever its spans hold.
                tile.UnmadeWet = true;
            }

            if (held.Count > 0)
            {
                _held.RemoveAll(held.Contains);
            }

            foreach (Tile tile in tiles)
            {
                foreach (Column col in tile.Made)
                {
                    // The column slot in its tile is cleared and the model-wide column and span
                    // counts drop by what the tile held.
                    tile.Cols[IndexOf(col.X, col.Z)] = null;
                    ColumnCount--;
                    SpanCount -= col.Spans.Length;
                    GivenColumns++;
                }

                tile.Made.Clear();
                tile.Unmade.Clear();
                tile.DrawCount = 0;
                _tiles.Remove(tile.Key);
                _giveSeen.Remove(tile.Key);
                _giveCounts.Remove(tile.Key);
                // The step of giving back is kept so SeeForGiving can count the tile if it later
                // returns wet.
                _givenAt[tile.Key] = Steps;
                GivenTiles++;
            }

            _awake.RemoveAll(_giveSet.Contains);
        }

        /// <summary>Notes every tile's water, to be compared with at the next look.</summary>
        internal void SeeForGiving()
        {
            _giveScratch.Clear();
            foreach (KeyValuePair<long, long> given in _givenAt)
            {
                // A tile that was given back counts as taken again once it exists in the model and
                // holds run water. Each tile is counted once, because its entry is removed
                // afterwards.
                if (_tiles.TryGetValue(given.Key, out Tile again) && RunWet(again))
                {
                    GivenTakenAgain++;
                    // A return within 3000 steps is the case GiveLine reports as within 5 minutes.
                    if (Steps - given.Value <= 3000) GivenTakenAgainSoon++;
                    _giveScratch.Add(given.Key);
                }
            }

            foreach (long key in _giveScratch)
            {
                _givenAt.Remove(key);
            }

            foreach (Tile tile in _tiles.Values)
            {
                int count = RunSpans(tile);
                // The per-tile array is reused when large enough and has at least 4 entries, so
                // only the first count slots are meaningful.
                if (!_giveSeen.TryGetValue(tile.Key, out long[] seen) || seen.Length < count)
                {
                    _giveSeen[tile.Key] = seen = new long[Math.Max(count, 4)];
                }

                _giveCounts[tile.Key] = count;
                int at = 0;
                foreach (Column col in tile.Made)
                {
                    foreach (Span span in col.Spans)
                    {
                        if (RunSpan(span)) seen[at++] = WaterNow(span, tile);
                    }
                }
            }

            // River faces are recorded along with the snapshot; the step number set next is the
            // start that JudgeRiverFaces measures elapsed steps from.
            SeeRiverFaces();
            _giveSeenAt = Steps;
        }

        private bool RunWet(Tile tile)
        {
            foreach (Column col in tile.Made)
            {
                if (RunWet(col)) return true;
            }

            return false;
        }

        internal string GiveLine()
        {
            // Amounts are kept in millionths of a block and divided by 1e6 to print blocks.
            return string.Format("given back {0} tiles ({1} columns, {2} spans, {3} wet) at {4} looks; ", GivenTiles, GivenColumns, GivenSpans, GivenWet, GiveLooks)
                + string.Format("to the cells {0:F1} blocks, the eighths {1:F2} more in the model than the cells, ", GivenToCells / 1e6, GivenEighths / 1e6)
                + string.Format("the held given back {0:F2} of their own; stayed: new {1}, touched {2}, a spring {3}, ", GivenHeldOwn / 1e6, GiveNew, GiveTouched, GiveSource)
                + string.Format("a river's flow other than the generator's {0} (but for it given {1}, within a quarter {2}), ", GiveRiver, GiveRiverAlone, GiveRiverWithinAQuarter)
                + string.Format("over its room {0}, moved {1}, an edge {2}, one water with a tile that stays {3}; ", GiveOverRoom, GiveMoved, GiveEdge, GiveOneWater)
                + string.Format("held columns taken over {0} (for their own {1}); taken over again {2} (within 5 min {3}); ", Released, ReleasedForOwn, GivenTakenAgain, GivenTakenAgainSoon)
                + string.Format("surfaces {0}, cells written {1}", GivenSurfaces, GivenCellsWritten);
        }

        private void GatherTile(int index)
        {
            Tile tile = _awake[index];
            // Any dirty links, spans or active lists are rebuilt before their arrays are read
            // below.
            if (tile.LinksDirty) RebuildLinks(tile);
            if (tile.SpansDirty) RebuildSpans(tile);
            if (tile.ActiveDirty) RebuildActive(tile);
            double[] q = lQ;
            double[] qPrev = lQp;
            // The step border arrays are grown to the full BorderIds length whenever BorderCount
            // outgrows them.
            if (tile.StepBorder.Length < tile.BorderCount)
            {
                tile.StepBorder = new int[tile.BorderIds.Length];
                tile.StepClosed = new int[tile.BorderIds.Length];
            }

            int[] borderIds = tile.BorderIds;
            int[] stepBorder = tile.StepBorder;
            int[] stepClosed = tile.StepClosed;
            Tile[] borderOther = tile.BorderOther;
            bool[] idle = lIdle;
            bool[] closed = lClosed;
            List<Link> slow = tile.StepSlow;
            slow.Clear();
            long steps = Steps;
            int openCount = 0;
            int closedCount = 0;
            for (int i = 0, n = tile.BorderCount; i < n; i++)
            {
                int id = borderIds[i];
                // A border link whose other tile was not collected this step goes to the slow
                // list. Otherwise a link that is not idle is sorted into the closed or open list.
                if (borderOther[i].CollectedAt != steps)
                {
                    slow.Add(_links[id]);
                    // Every link handled here has its last flux copied into qPrev before this step
                    // changes q.
                    qPrev[id] = q[id];
                }
                else if (!idle[id])
                {
                    if (closed[id])
                    {
                        stepClosed[closedCount++] = id;
                    }
                    else
                    {
                        stepBorder[openCount++] = id;
                    }

                    qPrev[id] = q[id];
                }
            }

            for (int i = 0, n = tile.CrossCount; i < n; i++)
            {
                // Cross links owned by a sleeping tile also go to the slow list.
                if (!tile.CrossOwner[i].Awake)
                {
                    int id = tile.CrossIds[i];
                    slow.Add(_links[id]);
                    qPrev[id] = q[id];
                }
            }

            foreach (Link link in tile.Fed)
            {
                slow.Add(link);
                qPrev[link.Id] = q[link.Id];
            }

            tile.StepBorderCount = openCount;
            tile.StepClosedCount = closedCount;
            if (tile.WetIds.Length < tile.ActSpanCount)
            {
                // WetIds grows to at least the active span count, and at least doubles, to limit
                // reallocations.
                tile.WetIds = new int[Math.Max(tile.ActSpanCount, tile.WetIds.Length * 2)];
            }

            long poured;
            long dried;
            long soaked;
            int wetCount;
            // When Kernels is set it replaces GatherSpans and fills the same outputs.
            if (Kernels != null)
            {
                Kernels.Gather(this, tile.ActSpans, tile.ActSpanCount, tile.WetIds, out poured, out dried, out soaked, out wetCount);
            }
            else
            {
                GatherSpans(tile.ActSpans, tile.ActSpanCount, tile.WetIds, out poured, out dried, out soaked, out wetCount);
            }

            tile.StepPoured = poured;
            tile.StepDried = dried;
            tile.StepSoaked = soaked;
            tile.WetCount = wetCount;
            int[] ids = tile.ActOpen;
            for (int i = 0, n = tile.ActOpenCount; i < n; i++)
            {
                int id = ids[i];
                qPrev[id] = q[id];
            }

            ids = tile.ActClosed;
            for (int i = 0, n = tile.ActClosedCount; i < n; i++)
            {
                int id = ids[i];
                qPrev[id] = q[id];
            }
        }

        // Springs in, shallow water dried and soaked away, then each span's surface and its slope.
        private void GatherSpans(int[] ids, int count, int[] wet, out long allPoured, out long allDried, out long allSoaked, out int wetCount)
        {
            long[] v = sV;
            long[] source = sSource;
            long[] net = sNet;
            long[] dry = sDry;
            long[] cap = sCap;
            long[] half = sHalf;
            long[] soakFast = sSoakFast;
            long[] soakSlow = sSoakSlow;
            long[] soakLeft = sSoakLeft;
            double[] head = sHead;
            double[] rise = sRise;
            int[] floor = sFloor;
            int[] ceil = sCeil;
            byte[] state = sState;
            long poured = 0;
            long dried = 0;
            long soaked = 0;
            long cell = 125000L;
            bool soaksIn = SoaksIn;
            int wetAt = 0;
            for (int i = 0; i < count; i++)
            {
                int id = ids[i];
                long water = v[id];
                long pipe = source[id];
                bool closed = (state[id] & 1) != 0;
                // net starts as the spring inflow and has drying and soaking taken off it, so it
                // ends as the span's change for this step.
                net[id] = pipe;
                dry[id] = 0;
                // A span with a spring never dries in the same step. Drying needs water strictly
                // between zero and DryDepth, and an open span.
                if (pipe != 0)
                {
                    water += pipe;
                    v[id] = water;
                    poured += pipe;
                }
                else if (water > 0 && water < DryDepth && !closed)
                {
                    // At most DryAStep is removed. For example, water 300 with DryAStep 200 leaves
                    // 100.
                    long drop = water < DryAStep ? water : DryAStep;
                    water -= drop;
                    v[id] = water;
                    net[id] -= drop;
                    dry[id] = drop;
                    dried += drop;
                }

                if (soaksIn && water > 0 && !closed)
                {
                    long left = soakLeft[id];
                    // The fast rate applies while soakLeft stays positive; after that the slow
                    // rate applies.
                    long rate = left > 0 ? soakFast[id] : soakSlow[id];
                    if (rate > 0)
                    {
                        long soak = water < rate ? water : rate;
                        water -= soak;
                        v[id] = water;
                        net[id] -= soak;
                        soaked += soak;
                        if (left > 0)
                        {
                            long after = left > soak ? left - soak : 0;
                            soakLeft[id] = after;
                            // The span is reported when soakLeft, rounded to the nearest 125000,
                            // changes. For example, 190000 rounds to 2, and after a 40000 soak it
                            // is 150000, which rounds to 1, so the span is listed.
                            if ((left + cell / 2) / cell != (after + cell / 2) / cell)
                            {
                                wet[wetAt++] = id;
                            }
                        }
                    }
                }

                half[id] = water / 2;
                if (closed)
                {
                    // Closed spans take their fixed sea head and have zero rise.
                    head[id] = sSeaHead[id];
                    rise[id] = 0d;
                }
                else
                {
                    long full = cap[id];
                    // Below capacity the surface is floor plus water in blocks; above it, the
                    // excess is multiplied by Stiff. For example, floor 10 with cap 2,000,000 and
                    // water 1,500,000 gives 11.5 with rise 1. At exactly full, rise is already
                    // Stiff.
                    head[id] = water <= full ? floor[id] + water / 1e6 : ceil[id] + Stiff * (water - full) / 1e6;
                    rise[id] = water < full ? 1d : Stiff;
                }
            }

            allPoured = poured;
            allDried = dried;
            allSoaked = soaked;
            wetCount = wetAt;
        }

        private void FlowTile(int index)
        {
            Tile tile = _awake[index];
            FlowRange(tile.ActOpen, 0, tile.ActOpenCount, true);
            FlowRange(tile.ActClosed, 0, tile.ActClosedCount, true);
        }

        private void MoveTile(int index)
        {
            Tile tile = _awake[index];
            long toSea = 0;
            long fromSea = 0;
            int[] ids = tile.ActSpans;
            double[] qIn = sQin;
            double[] qOut = sQout;
            long[] source = sSource;
            // Spring amounts are per step in millionths; dividing by Dt * 1e6 turns them into a
            // rate for qIn.
            double perEighth = 1d / (Dt * 1e6);
            for (int i = 0, n = tile.ActSpanCount; i < n; i++)
            {
                int id = ids[i];
                qIn[id] = source[id] * perEighth;
                qOut[id] = 0d;
            }

            // Open and closed links share the same sea totals; the boolean is true only for the
            // open list.
            FastMove(tile.ActOpen, tile.ActOpenCount, (int)_window, true, ref toSea, ref fromSea);
            FastMove(tile.ActClosed, tile.ActClosedCount, (int)_window, false, ref toSea, ref fromSea);
            tile.StepToSea = toSea;
            tile.StepFromSea = fromSea;
        }

        private void StatsTile(int index)
        {
            Tile tile = _awake[index];
            if (tile.ActiveDirty) RebuildActive(tile);
            // fresh marks a tile's first step in the window, which restarts the sums in
            // StatsSpans.
            bool fresh = tile.WindowSteps == 0;
            bool windowEnds = _windowEnds;
            tile.WindowSteps++;
            // The allowed summed change grows with the window length: EpsMean for each step so
            // far.
            long meanMost = EpsMean * tile.WindowSteps;
            if (tile.DrawIds.Length < tile.ActSpanCount)
            {
                tile.DrawIds = new int[Math.Max(tile.ActSpanCount, tile.DrawIds.Length * 2)];
            }

            int drawCount;
            tile.StepSteady = Kernels != null
                ? Kernels.Stats(this, tile.ActSpans, tile.ActSpanCount, fresh, windowEnds, meanMost, tile.DrawIds, out drawCount)
                : StatsSpans(tile.ActSpans, tile.ActSpanCount, fresh, windowEnds, meanMost, tile.DrawIds, out drawCount);
            tile.DrawCount = drawCount;
        }

        // The mean surface and the window's sums; false when a window ends with a span moving more than allowed.
        private bool StatsSpans(int[] ids, int count, bool fresh, bool windowEnds, long meanMost, int[] draw, out int drawCount)
        {
            bool steady = true;
            int drawn = 0;
            long[] picLo = sPicLo;
            long[] picHi = sPicHi;
            long peakMost = EpsPeak;
            long[] v = sV;
            long[] net = sNet;
            long[] dry = sDry;
            long[] cap = sCap;
            long[] acc = sAcc;
            long[] dryAcc = sDryAcc;
            long[] peaks = sPeak;
            long[] outflow = sOut;
            long[] inflow = sIn;
            double[] avg = sAvg;
            int[] floor = sFloor;
            int[] ceil = sCeil;
            bool[] avgSet = sAvgSet;
            byte[] state = sState;
            for (int i = 0; i < count; i++)
            {
                int id = ids[i];
                outflow[id] = 0;
                inflow[id] = 0;
                // A span whose volume left its drawn range is listed for drawing, even when it is
                // closed.
                if (v[id] < picLo[id] || v[id] > picHi[id])
                {
                    draw[drawn++] = id;
                }

                if ((state[id] & 1) != 0) continue;
                long water = v[id];
                long full = cap[id];
                double surface = water <= full ? floor[id] + water / 1e6 : ceil[id] + Stiff * (water - full) / 1e6;
                // The mean surface moves one eighth of the way each step. For example, a mean of
                // 10 with surface 12 becomes 10.25; the first sample sets it directly.
                avg[id] = avgSet[id] ? avg[id] + (surface - avg[id]) * 0.125 : surface;
                avgSet[id] = true;
                long change = net[id];
                long peak = change < 0 ? -change : change;
                long sum = fresh ? change : acc[id] + change;
                acc[id] = sum;
                dryAcc[id] = fresh ? dry[id] : dryAcc[id] + dry[id];
                // The peak is the largest single-step change of the window so far.
                if (!fresh && peaks[id] > peak)
                {
                    peak = peaks[id];
                }

                peaks[id] = peak;
                // Steadiness is judged only at window ends, on the summed change and on the peak.
                if (windowEnds && (sum > meanMost || sum < -meanMost || peak > peakMost))
                {
                    steady = false;
                }
            }

            drawCount = drawn;
            return steady;
        }

        // d² · ∛d tabulated from the least friction depth up to the depth cap.
        private void MakeFrictionTable()
        {
            // FrictionCells intervals span MinFrictionDepth to DepthCap.
            double step = (DepthCap - MinFrictionDepth) / FrictionCells;
            // Two extra entries hold the cap itself at index FrictionCells and a value one step
            // past it, so Friction can always read cell + 1.
            double[] table = new double[FrictionCells + 2];
            for (int i = 0; i < table.Length; i++)
            {
                double depth = i == FrictionCells ? DepthCap : MinFrictionDepth + i * step;
                // d squared times the cube root of d is d to the power seven thirds.
                table[i] = depth * depth * CubeRoot(depth);
            }

            _frictionPerCell = 1d / step;
            _friction = table;
        }

        /// <summary>The cube root by Newton steps on the inverse cube root.</summary>
        internal static double CubeRoot(double x)
        {
            // Math.Pow gives the starting guess for x to the power minus one third; non-positive x
            // starts at 1.
            double inverse = x > 0d ? Math.Pow(x, -1d / 3d) : 1d;
            for (int i = 0; i < 40; i++)
            {
                // Newton's step for y = x^(-1/3): y becomes y(4 - x y³) / 3, repeated a fixed 40
                // times.
                inverse = inverse * (4d - x * inverse * inverse * inverse) / 3d;
            }

            // x times y squared is the cube root. For example, x 8 gives y 0.5 and 8 × 0.25 = 2; x
            // 0 returns 0.
            return x * inverse * inverse;
        }

        double Friction(double rough)
        {
            double first = MinFrictionDepth;
            // Depths below the table clamp to the first entry, and depths at or above DepthCap
            // clamp to the cap's entry.
            if (rough <= first)
            {
                return _friction[0];
            }

            double last = DepthCap;
            if (rough >= last)
            {
                return _friction[FrictionCells];
            }

            // Interpolates linearly between neighbouring entries. For example, with
            // MinFrictionDepth 0.01 and step 0.1, a depth of 0.26 gives spot 2.5, halfway between
            // entries 2 and 3.
            double spot = (rough - first) * _frictionPerCell;
            int cell = (int)spot;
            return _friction[cell] + (_friction[cell + 1] - _friction[cell]) * (spot - cell);
        }
    }
}
