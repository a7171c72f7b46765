/*
 * Couples a column-based water model (ColumnWater) to a block world, in both directions. World
 * edits and springs reach the model as pours, takes, rereads and takeovers of columns. Each step,
 * the spans the model flags, and the columns of pools whose level changed, are turned back into
 * water cells, using a hysteresis band so the cells do not flicker. Those cells are committed
 * inside a quiet change scope while OnBlockChanged ignores them. Columns near edits are marked in
 * per-tile bitmaps that travel with the save: per-tile records of bitmap, springs and model data,
 * plus a header of book totals that ReadSaved checks against the saved tick. Smoothed flow-through
 * meters are read from the model's links.
 */
using System;
using System.Collections.Generic;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>Water flow run on the column model (<see cref="ColumnWater" />) instead of
    /// per cell. It draws the model's levels into the world, feeds it world edits and
    /// springs, and writes its state with the world (<see cref="PrepareSave" />).</summary>
    internal sealed class ColumnWaterFlow : WaterFlow
    {
        // ===== The saved state (format 2), tile granules ==============================
        private const int TileShift = 4;          // one tile is 16-by-16 columns
        /// <summary>
        /// Keeps the low four bits of a block coordinate, its place inside a tile; it equals (1
        /// &lt;&lt; TileShift) - 1.
        /// </summary>
        private const int TileMask = 15;
        /// <summary>
        /// Four 64-bit words give 256 bits, one for each column of a 16-by-16 tile, indexed by
        /// BitOf.
        /// </summary>
        private const int TileWords = 4;          // the per-column record bitmap: 16 by 16 bits
        /// <summary>
        /// Written as the first byte of the header and of every tile record; ReadSaved refuses a
        /// header or tile that starts with any other value.
        /// </summary>
        internal const byte RecordFormat = 2;

        /// <summary>
        /// Cell amounts convert to model units as units * BlockWater / WaterUnitsPerBlock, and the
        /// picture works in eighths through units * 8 / BlockWater.
        /// </summary>
        private const long BlockWater = 1000000;  // a full block of water in model units
        /// <summary>
        /// Equals BlockWater / 8. It is the step of the picture range, the unit of ground soaking,
        /// and the least water a span needs before CanGiveUnit lets a unit go.
        /// </summary>
        private const long EighthWater = 125000;  // one eighth of a block

        /// <summary>The state the last read was asked for, until <see cref="RunOnce" /> reads it.</summary>
        private WaterRecords _toRead;
        /// <summary>
        /// The tick the saved state was written at; ReadSaved accepts the header only if it carries
        /// this same tick.
        /// </summary>
        private long _toReadTick;
        /// <summary>
        /// Figures from the last PrepareSave: tiles written, records removed, the model's save
        /// counts, and the total bytes and time.
        /// </summary>
        internal int SavedTiles, SavedRemoved, SavedColumns, SavedSpans, SavedLinks;
        internal long SavedBytes;
        internal double SaveMilliseconds;
        /// <summary>
        /// Figures from the last ReadSaved. PassedTiles counts records that failed to decode;
        /// PassedColumns and PassedLinks are what Model.ReadSaved reported as passed over.
        /// </summary>
        internal int ReadTiles, ReadColumns, PassedTiles, PassedColumns, PassedLinks;
        internal double ReadMilliseconds, DecodeMilliseconds;

        /// <summary>Springs met while reading columns are tracked here, unless they or
        /// their mouth lie in held ground.</summary>
        private void GiveSeenSprings()
        {
            // The set is copied and cleared before each round, because the column reader adds to
            // _seenSprings whenever it reads a column. Springs met while handling this round land
            // in the set for the next round instead of changing the one being enumerated, and the
            // loop ends once a round adds none.
            while (_seenSprings.Count > 0)
            {
                _givingSprings.Clear();
                _givingSprings.AddRange(_seenSprings);
                _seenSprings.Clear();
                foreach (BlockPos at in _givingSprings)
                    if (!Model.IsHeld(at.X, at.Z) && MouthOf(at, out BlockPos mouth) && !Model.IsHeld(mouth.X, mouth.Z))
                        TrackSpring(at);
            }
        }
        /// <summary>
        /// Filled by WorldColumns.Read as a side effect of reading columns, and drained by
        /// GiveSeenSprings on each Enter.
        /// </summary>
        private readonly HashSet<BlockPos> _seenSprings = new HashSet<BlockPos>();
        private readonly List<BlockPos> _givingSprings = new List<BlockPos>();
        /// <summary>
        /// A snapshot of the awake tiles taken before Model.Step, whose pending draw ids Draw works
        /// through.
        /// </summary>
        private readonly List<ColumnWater.Tile> _drawTiles = new List<ColumnWater.Tile>();
        /// <summary>
        /// Columns to be redrawn whole; the set draws a column once however many edits or pool
        /// changes name it.
        /// </summary>
        private readonly HashSet<ColumnWater.Column> _redraw = new HashSet<ColumnWater.Column>();
        /// <summary>
        /// The last rounded level drawn for each pool, in eighths; Draw redraws a pool's member
        /// columns whenever this changes.
        /// </summary>
        private readonly Dictionary<ColumnWater.Pool, int> _poolShown = new Dictionary<ColumnWater.Pool, int>();

        /// <summary>
        /// Half-width of the square Touch marks around a column; 2 marks a 5-by-5 square of 25
        /// columns.
        /// </summary>
        public int TouchReach { get; set; } = 2;
        /// <summary>How far a level may stand from the shown water before the picture
        /// is redrawn, in eighths of a block. A picture-only threshold: it keeps a level
        /// wavering around a boundary from redrawing its cells each step.</summary>
        public double PictureHold { get; set; } = 0.2;

        /// <summary>
        /// Cell writes gathered by Draw as position and water units, applied and then cleared by
        /// Commit.
        /// </summary>
        private readonly List<(BlockPos, byte)> _writes = new List<(BlockPos, byte)>();
        /// <summary>
        /// The positions Commit actually changed in its last run, passed to TellWhereWritten.
        /// </summary>
        private readonly List<BlockPos> _written = new List<BlockPos>();

        /// <summary>Columns marked by edits and springs, one bitmap per 16-by-16 tile;
        /// the model treats unmarked columns as its frontier.</summary>
        private readonly Dictionary<long, ulong[]> _touched = new Dictionary<long, ulong[]>();

        /// <summary>
        /// The reader is built first because the model takes it at construction. The model's
        /// callbacks then route frontier tests, river inflows, sea flooding and soaking back into
        /// this class.
        /// </summary>
        public ColumnWaterFlow(GameSimulation simulation) : base(simulation)
        {
            _reader = new WorldColumns(this);
            HeightRange heights = simulation.World.Heights;
            Model = new ColumnWater(_reader, heights.MinY, heights.MaxY, simulation.World.Terrain.SeaLevel + 1)
            {
                Frontier = Holds,
                HeldInflow = HeldInflowOf,
                MadeFlow = MadeFlowOf,
                FloodedBySea = FloodedSystem,
                SoakOf = SoakOfBed,
                SoaksIn = simulation.Rules.WaterSoaksIn
            };
            Surfaces = new WaterSurfaceTeller(Model);
        }

        public ColumnWater Model { get; }

        public WaterSurfaceTeller Surfaces { get; }
        /// <summary>
        /// Values below one are raised to one thread.
        /// </summary>
        public int Threads { get => Model.Threads; set => Model.Threads = Math.Max(1, value); }

        /// <summary>Water taken out of the model by world edits; saved with the state
        /// so the books balance.</summary>
        public long Withdrawn { get; private set; }

        public override long Steps => Model.Steps;
        public override int ElementsAwake => Model.AwakeTiles;
        public override int ElementsAsleep => Model.TileCount - Model.AwakeTiles;
        protected override double LastFoundingMilliseconds { get; } = 0;   // founding is part of the step
        protected override double LastCallUpMilliseconds => Model.LastCallUpMilliseconds;
        protected override double LastModelMilliseconds => _modelMilliseconds;
        protected override double LastPictureMilliseconds => _pictureMilliseconds;
        private double _modelMilliseconds, _pictureMilliseconds;

        /// <summary>
        /// Packs a column's tile as (x &gt;&gt; 4) in the high 32 bits and (z &gt;&gt; 4) in the
        /// low 32 bits. The uint cast keeps a negative z from filling the high half. For x = 35, z
        /// = -1 the tile is (2, -1), and the key is 2 &lt;&lt; 32 | 0xFFFFFFFF.
        /// </summary>
        private static long TileKey(int x, int z) => ((long)(x >> TileShift) << 32) | (uint)(z >> TileShift);

        /// <summary>
        /// Local z goes in the high nibble and local x in the low nibble. For x = 35, z = -1 that
        /// is 15 &lt;&lt; 4 | 3 = 243, which sits in word 243 &gt;&gt; 6 = 3 at bit 243 &amp; 63 =
        /// 51.
        /// </summary>
        private static int BitOf(int x, int z) => ((z & TileMask) << TileShift) | (x & TileMask);
        /// <summary>
        /// True when the tile has no bitmap yet or the column's bit is clear, so every column is
        /// held until something marks it.
        /// </summary>
        private bool Holds(int x, int z) =>
            !_touched.TryGetValue(TileKey(x, z), out ulong[] column) || (column[BitOf(x, z) >> 6] & (1UL << (BitOf(x, z) & 63))) == 0;

        /// <summary>
        /// Marks every column within TouchReach of (x, z) on both axes, including the column
        /// itself.
        /// </summary>
        private void Touch(int x, int z)
        {
            for (int dz = -TouchReach; dz <= TouchReach; dz++)
                for (int dx = -TouchReach; dx <= TouchReach; dx++)
                    Mark(x + dx, z + dz);
        }

        /// <summary>
        /// Only a newly set bit puts the tile into _savedMoved, so that the next save rewrites its
        /// record with the new bitmap. A column already marked returns without effect.
        /// </summary>
        private void Mark(int x, int z)
        {
            long tile = TileKey(x, z);
            if (!_touched.TryGetValue(tile, out ulong[] mask))
                _touched.Add(tile, mask = new ulong[TileWords]);
            int bit = BitOf(x, z);
            if ((mask[bit >> 6] & (1UL << (bit & 63))) != 0)
                return;
            mask[bit >> 6] |= 1UL << (bit & 63);
            _savedMoved.Add(tile);
        }
        /// <summary>
        /// Flow a generated river pushes across the face from (x, z) toward (x + dx, z + dz) into
        /// held ground. It is zero when there is no river network, when the column has no river
        /// water (int.MinValue), or when either side is a lake.
        /// </summary>
        private long HeldInflowOf(int x, int z, int dx, int dz)
        {
            ColumnRiverNetwork network = World.Generator.ColumnRivers;
            if (network == null)
                return 0;
            RiverColumn column = World.Generator.RiverColumnAt(x, z);
            if (column.Water == int.MinValue || column.Feature == WaterFeature.Lake ||
                World.Generator.RiverColumnAt(x + dx, z + dz).Feature == WaterFeature.Lake)
                return 0;
            return network.FaceFlow(x, z, dx, dz);
        }
        /// <summary>
        /// Like HeldInflowOf, but both columns need river water, neither may be a lake, and both
        /// must still look as generated (AsMade); any of these failing gives zero.
        /// </summary>
        private long MadeFlowOf(int x, int z, int dx, int dz)
        {
            ColumnRiverNetwork network = World.Generator.ColumnRivers;
            if (network == null)
                return 0;
            RiverColumn low = World.Generator.RiverColumnAt(x, z);
            RiverColumn high = World.Generator.RiverColumnAt(x + dx, z + dz);
            if (low.Water == int.MinValue || high.Water == int.MinValue ||
                low.Feature == WaterFeature.Lake || high.Feature == WaterFeature.Lake ||
                !AsMade(x, z, low) || !AsMade(x + dx, z + dz, high))
                return 0;
            return network.FaceFlow(x, z, dx, dz);
        }
        /// <summary>
        /// True only for a full, still water block that the generator also reports as part of a
        /// flooded system.
        /// </summary>
        private bool FloodedSystem(int x, int y, int z)
        {
            BlockPos position = new BlockPos(x, y, z);
            return World.GetBlock(position) == BlockId.Water && World.GetState(position) == BlockShapes.FullWater
                   && World.Generator.IsFloodedSystem(x, y, z);
        }
        /// <summary>
        /// Returns three values: the per-step soak amount of the block under the span, its
        /// saturated soak amount, and how much it can still take. With WaterStepTicks 4 and 40 soak
        /// ticks, one is 125000 * 4 / 40 = 12500. A bed already soaked one unit can take (3 - 1) *
        /// 125000 = 250000. All three are zero when soaking is off, the floor is at the world
        /// bottom, the block does not soak, or it is sealed.
        /// </summary>
        private (long One, long Saturated, long Held) SoakOfBed(int x, int z, int floor)
        {
            if (!Rules.WaterSoaksIn || floor <= World.Heights.MinY)
                return (0, 0, 0);
            BlockPos bed = new BlockPos(x, floor - 1, z);
            BlockId block = World.GetBlock(bed);
            int ticks = World.Blocks.SoakTicksOf(block);
            if (ticks <= 0)
                return (0, 0, 0);
            byte state = World.GetState(bed);
            if (BlockShapes.IsSealed(state))
                return (0, 0, 0);
            const long unit = EighthWater;
            long stepTicks = Math.Max(1, Rules.WaterStepTicks);
            int soakedTicks = World.Blocks.SaturatedSoakTicksOf(block);
            long held = (3 - Math.Min(3, BlockShapes.SoakedUnits(state))) * unit;
            return (Math.Max(1L, unit * stepTicks / ticks), soakedTicks > 0 ? Math.Max(1L, unit * stepTicks / soakedTicks) : 0L, held);
        }
        /// <summary>
        /// Bed cells whose soaked state should rise, as position, the block seen there, and the new
        /// soaked units.
        /// </summary>
        private readonly List<(BlockPos, BlockId, byte)> _groundWrites = new List<(BlockPos, BlockId, byte)>();

        /// <summary>
        /// Turns the soak the model has left on a wetted span into up to three soaked units on the
        /// block under its floor. A write is queued only when that raises the block's soaked units,
        /// so this path never dries ground.
        /// </summary>
        private void RememberGround(ColumnWater.Span s)
        {
            // A span that is no longer in its column's span array, having been split or removed,
            // is skipped.
            if (Array.IndexOf(s.Col.Spans, s) < 0)
                return;
            BlockPos bed = new BlockPos(s.Col.X, s.Floor - 1, s.Col.Z);
            if (!World.Heights.Contains(bed.Y))
                return;
            BlockId block = World.GetBlock(bed);
            byte state = World.GetState(bed);
            if (World.Blocks.SoakTicksOf(block) <= 0 || BlockShapes.IsSealed(state))
                return;
            int units = 3 - (int)Math.Min(3L, ColumnWater.UnitsLeft(Model.sSoakLeft[s.Id]));
            if (units > BlockShapes.SoakedUnits(state))
                _groundWrites.Add((bed, block, (byte)units));
        }
        /// <summary>
        /// Units an edit set in a cell during the current step. A second edit to the same cell
        /// before Draw compares against this instead of the older shown level; Draw clears it.
        /// </summary>
        private readonly Dictionary<BlockPos, byte> _cellsNow = new Dictionary<BlockPos, byte>();
        /// <summary>
        /// Each tracked spring with the mouth it feeds and its rate. The mouth is kept so that the
        /// model's spring can be switched off at that exact cell when it moves or goes.
        /// </summary>
        private readonly Dictionary<BlockPos, (BlockPos Mouth, long Rate)> _springs = new Dictionary<BlockPos, (BlockPos Mouth, long Rate)>();
        /// <summary>
        /// Tile keys whose records must be rewritten at the next save, fed by Mark and TrackSpring.
        /// </summary>
        private readonly HashSet<long> _savedMoved = new HashSet<long>();
        /// <summary>
        /// Tile keys believed to have a record on disk; a save uses this to know which records to
        /// remove.
        /// </summary>
        private readonly HashSet<long> _onDisk = new HashSet<long>();
        /// <summary>
        /// Starts true, so that the first save writes every tile.
        /// </summary>
        private bool _saveAll = true;
        private readonly PacketWriter _recordWriter = new PacketWriter(1 << 12);
        /// <summary>
        /// Springs per tile for the save in progress. The lists are cleared at each save, not
        /// removed, so their entries are reused.
        /// </summary>
        private readonly Dictionary<long, List<BlockPos>> _saveSprings = new Dictionary<long, List<BlockPos>>();

        /// <summary>
        /// The river cell still holds water in the generator's state, with no water stacked above
        /// it.
        /// </summary>
        private bool AsMade(int x, int z, RiverColumn river)
        {
            BlockPos at = new BlockPos(x, river.Water, z);
            return World.GetBlock(at) == BlockId.Water
                   && World.GetState(at) == World.Generator.GetState(x, river.Water, z)
                   && World.GetBlock(at + BlockPos.Up) != BlockId.Water;
        }
        /// <summary>Marks every column of a square place and takes the ones under water
        /// into the model; returns how many were taken.</summary>
        internal int TakeOverPlace(int minX, int minZ, int size)
        {
            // Enter comes first, so that rules and seen springs are current before columns are
            // taken.
            Enter();
            int taken = 0;
            for (int z = minZ; z < minZ + size; z++)
                for (int x = minX; x < minX + size; x++)
                {
                    Mark(x, z);
                    // Every column in the square is marked, but only those the generator reports
                    // as under water are pulled into the model and counted.
                    if (World.Generator.ColumnAt(x, z).IsUnderWater)
                    {
                        Model.Get(x, z);
                        taken++;
                    }
                }
            return taken;
        }

        /// <summary>
        /// The awake tiles are copied before Model.Step because the step can put tiles to sleep,
        /// and their draw ids would otherwise be missed. Drawing is timed on its own, after the
        /// model.
        /// </summary>
        protected override void Step()
        {
            Enter();
            _drawTiles.Clear();
            _drawTiles.AddRange(Model.AwakeTileList);   // the ones whose draw runs are still owed
            long begun = System.Diagnostics.Stopwatch.GetTimestamp();
            Model.Step();
            // The model's time leaves out the crew's call-up, which is told on its own.
            _modelMilliseconds = SimulationTime.MillisecondsSince(begun) - Model.LastCallUpMilliseconds;
            begun = System.Diagnostics.Stopwatch.GetTimestamp();
            Draw();
            _pictureMilliseconds = SimulationTime.MillisecondsSince(begun);
            // Surfaces hears of the tiles drawn this step and of those still awake after it.
            Surfaces.Note(_drawTiles);
            Surfaces.Note(Model.AwakeTileList);         // the ones still moving owe their redraw when they settle
        }
        public override void AnnounceSurfaces(List<IGameEvent> events, bool cellsAnnounced)
        {
            // Surfaces are announced at most once every six model steps.
            if (Model.Steps - Surfaces.ToldAtStep < 6)
                return;
            // When cells were not announced and the change log is holding changes, the surface
            // news waits for a later call.
            if (!cellsAnnounced && Simulation.Changes.HoldsChanges)
                return;
            // The same 50 / WaterStepTicks factor that FlowThrough uses; the divisor is at least
            // one.
            double tell = 50.0 / Math.Max(1, Rules.WaterStepTicks);
            Surfaces.Tell(events, Math.Max(1, Rules.WaterSurfaceSixtyFourths), tell);
        }
        public override void AddChunkWater(ChunkPos chunk, List<IGameEvent> destination)
        {
            Surfaces.AddSnapshot(chunk, destination);
        }

        /// <summary>
        /// Called at every entry from outside. It copies the soaking rules into the model, with 20
        /// for DryAStep when soaking is on and 0 otherwise, and then hands over springs the reader
        /// has seen.
        /// </summary>
        private void Enter()
        {
            Model.DryAStep = Rules.WaterSoaksIn ? 20 : 0;
            Model.SoaksIn = Rules.WaterSoaksIn;
            GiveSeenSprings();
        }
        /// <summary>A cell's level in eighths of a block, held steady against jitter.
        /// The shown level is recomputed only once the exact level stands more than
        /// half an eighth plus <see cref="PictureHold" /> away from it.</summary>
        private int PictureOf(ColumnWater.Span s)
        {
            // Worked case with PictureHold 0.2: if the shown level is 3 and the exact level is 3.6
            // eighths, 0.6 does not exceed 0.7, so 3 stays. At 3.8 the gap is 0.8, and the level
            // redraws as 4. A span never drawn (Shown < 0) always takes the rounded exact level.
            long units = Model.Water(s);
            if (units < 0)
                units = 0;
            long top = s.Ceil >= ColumnWater.Unbounded
                ? (World.Heights.MaxY - s.Floor) * ColumnWater.WaterUnitsPerBlock
                : (s.Ceil - s.Floor) * ColumnWater.WaterUnitsPerBlock;
            double exact = Math.Min(top, (double)units * 8 / BlockWater);
            int shown = s.Shown;
            if (shown < 0 || Math.Abs(exact - shown) > 0.5 + PictureHold)
                shown = (int)Math.Min(top,
                    Math.Round(exact, MidpointRounding.AwayFromZero));
            return shown;
        }

        /// <summary>
        /// The part of a span's shown level that falls in cell y, clamped to 0..WaterUnitsPerBlock.
        /// The floor cell gets min(U, shown), the next min(U, shown - U), and so on.
        /// </summary>
        private static int CellUnits(int shown, ColumnWater.Span s, int y) =>
            Math.Max(0, Math.Min(ColumnWater.WaterUnitsPerBlock, shown - (y - s.Floor) * ColumnWater.WaterUnitsPerBlock));

        private int ShownUnits(ColumnWater.Span s, int y)
        {
            // A span never drawn falls back to its exact level rounded to eighths, the same
            // rounding PictureOf uses.
            int shown = s.Shown >= 0 ? s.Shown : (int)Math.Round(Model.Water(s) * 8.0 / BlockWater, MidpointRounding.AwayFromZero);
            return CellUnits(shown, s, y);
        }

        // ===== Drawing ================================================================

        /// <summary>Draws the spans the step flagged and every column of a pool whose
        /// shown level changed, then notes soaked ground and commits the writes.</summary>
        private void Draw()
        {
            // The order matters. The step's flagged spans come first, then pool level changes,
            // then the whole-column redraws asked for by pools and edits. After that the per-step
            // cell memory is cleared, ground is noted, and everything is written at once.
            _writes.Clear();
            foreach (ColumnWater.Tile tile in _drawTiles)
            {
                for (int i = 0; i < tile.DrawCount; i++)
                    DrawSpan(Model.SpanById(tile.DrawIds[i]));
                // Resetting the count marks the tile's pending draws as done, so the next step
                // does not draw them again.
                tile.DrawCount = 0;
            }
            foreach (ColumnWater.Pool pool in Model.PoolList)
            {
                if (pool.N == 0)
                {
                    _poolShown.Remove(pool);     // its levelling is over: read as a flowing pool again
                    continue;
                }
                // The pool level is rounded to eighths of a block, so 12.44 becomes 99.52 and then
                // 100. Any change from the last drawn value redraws every member column.
                int level = (int)Math.Round(pool.Level * 8, MidpointRounding.AwayFromZero);
                if (!_poolShown.TryGetValue(pool, out int was) || was != level)
                {
                    _poolShown[pool] = level;
                    foreach (ColumnWater.Span span in pool.Members)
                        _redraw.Add(span.Col);
                }
            }
            foreach (ColumnWater.Column col in _redraw)
                DrawColumn(col);
            _redraw.Clear();
            _cellsNow.Clear();
            foreach (ColumnWater.Span soaked in Model.Wetted)
                RememberGround(soaked);
            Model.Wetted.Clear();
            Commit();
        }

        private void DrawColumn(ColumnWater.Column col)
        {
            foreach (ColumnWater.Span s in col.Spans)
                DrawSpan(s);
        }

        /// <summary>
        /// Held and sea spans are not levelled. A sea span is filled once, and both kinds get an
        /// unbounded picture range so that no amount of water falls outside it.
        /// </summary>
        private void DrawSpan(ColumnWater.Span s)
        {
            ColumnWater.Column col = s.Col;
            if (col.Held || s.Sea)
            {
                if (s.Sea && !col.Held && s.Shown < 0)
                {
                    // A sea span not yet drawn is filled up to the sea level once.
                    int end = Math.Min(s.Ceil, Math.Min(World.Heights.MaxY, (int)Math.Ceiling(Model.SeaLevel)));
                    for (int y = s.Floor; y < end; y++)
                        _writes.Add((new BlockPos(col.X, y, col.Z), ColumnWater.WaterUnitsPerBlock));
                    // Setting Shown to 0 records that the sea fill was done, so it is not
                    // repeated.
                    s.Shown = 0;
                }
                Model.sPicLo[s.Id] = long.MinValue;
                Model.sPicHi[s.Id] = long.MaxValue;
                return;
            }
            int shown = PictureOf(s);
            // A set DrawTop means an edit touched this span, so its cells are redrawn even if the
            // level is unchanged.
            if (shown != s.Shown || s.DrawTop != int.MinValue)
            {
                int was = s.Shown;
                if (was < 0 && shown == 0 && s.Made == 0)
                {
                    // Never drawn as water and nothing made here: nothing in sight to change.
                    s.Shown = 0;
                }
                else
                {
                    // A span never drawn is written to its ceiling, or for an unbounded span to a
                    // fixed reach above its floor. Otherwise the write covers the higher of the
                    // old and new levels rounded up to whole cells, plus one cell. A level of one
                    // and a half blocks' units covers two cells, so three are written.
                    int end = was < 0
                        ? (s.Ceil >= ColumnWater.Unbounded ? Math.Min(World.Heights.MaxY, s.Floor + 64 * ColumnWater.WaterUnitsPerBlock) : s.Ceil)
                        : Math.Min(s.Ceil, s.Floor + (Math.Max(was, shown) + ColumnWater.WaterUnitsPerBlock - 1) / ColumnWater.WaterUnitsPerBlock + 1);
                    // The end is raised to the highest cell an edit reached, but never past the
                    // span ceiling or the world top.
                    end = Math.Min(Math.Max(end, Math.Min(s.DrawTop, s.Ceil)), World.Heights.MaxY);   // up to the highest cell an edit touched
                    for (int y = s.Floor; y < end; y++)
                        _writes.Add((new BlockPos(col.X, y, col.Z), (byte)CellUnits(shown, s, y)));
                    s.Shown = shown;
                    s.DrawTop = int.MinValue;
                }
            }
            // The picture range: the water amounts within which the drawn level still holds.
            long caught = s.Ceil >= ColumnWater.Unbounded
                ? (World.Heights.MaxY - s.Floor) * (long)ColumnWater.WaterUnitsPerBlock : (s.Ceil - s.Floor) * (long)ColumnWater.WaterUnitsPerBlock;
            double unit = EighthWater;
            double half = 0.5 + PictureHold;
            // With Shown 3 and a half-width of 0.7 the range is ceil(2.3 * 125000) = 287500 to
            // floor(3.7 * 125000) = 462500. A shown level of 0 has no lower bound.
            Model.sPicLo[s.Id] = s.Shown <= 0 ? long.MinValue : (long)Math.Ceiling((s.Shown - half) * unit);
            Model.sPicHi[s.Id] = s.Shown >= caught ? long.MaxValue : (long)Math.Floor((s.Shown + half) * unit);
        }

        /// <summary>
        /// Applies the gathered cell and ground writes and counts only the cells that really change
        /// in LastStepChanges.
        /// </summary>
        private void Commit()
        {
            LastStepChanges = 0;
            if (_writes.Count == 0 && _groundWrites.Count == 0)
                return;
            // While this is set, OnBlockChanged ignores every block change, including wash-aways,
            // so the model's own writes are not fed back as edits.
            _writing = true;
            try
            {
                _written.Clear();
                // Water reaching a block that washes away clears it first.
                foreach ((BlockPos at, byte units) in _writes)
                {
                    // Blocks that wash away are cleared before the quiet change scope opens, and
                    // only where the new cell holds water.
                    if (units > 0 && World.Blocks.WashesAway(World.GetBlock(at)))
                        Simulation.Blocks.WashAway(at);
                }
                // These writes are the model's own, so they must not wake the cells it is settling.
                Simulation.Changes.Begin(true);
                try
                {
                    foreach ((BlockPos position, byte units) in _writes)
                    {
                        BlockId current = World.GetBlock(position);
                        byte currentState = World.GetState(position);
                        // Only air or water cells are written; a cell now holding anything else is
                        // left alone.
                        if (current != BlockId.Air && current != BlockId.Water)
                            continue;
                        if (current == BlockId.Water && BlockShapes.IsSea(currentState))
                            continue;                       // sea water is left as it is
                        BlockId block = units == 0 ? BlockId.Air : BlockId.Water;
                        byte state = units == 0 ? (byte)0 : BlockShapes.WaterState(units, false);
                        // A cell already in the wanted block and state is skipped, so it neither
                        // counts nor gets written.
                        if (current == block && currentState == state)
                            continue;
                        LastStepChanges++;
                        _written.Add(position);
                        Simulation.SetBlockByNobody(position, block, state);
                    }
                    foreach ((BlockPos position, BlockId block, byte units) in _groundWrites)
                    {
                        byte state = World.GetState(position);
                        // Ground is written only if the block is still the one seen when the write
                        // was queued, is not sealed, and would soak more than it does now.
                        if (World.GetBlock(position) != block || BlockShapes.IsSealed(state) || BlockShapes.SoakedUnits(state) >= units)
                            continue;
                        LastStepChanges++;
                        // For ground blocks the new state is the soaked unit count itself.
                        Simulation.SetBlockByNobody(position, block, units);
                    }
                }
                finally
                {
                    // End runs in finally, so a failing write still closes the change scope opened
                    // by Begin.
                    Simulation.Changes.End();
                }
                TellWhereWritten(_written);
            }
            finally
            {
                // The buffers are cleared even when an exception escapes, so a failed commit is
                // not replayed on the next step.
                _writing = false;
                _writes.Clear();
                _groundWrites.Clear();
            }
        }

        // ===== World changes and springs ==============================================

        public override void OnBlockChanged(BlockPos position, BlockId block, byte state)
        {
            // Writes of our own and cells outside the world's height range are ignored.
            if (_writing || !World.Heights.Contains(position.Y))
                return;
            Enter();
            OutsideWake = position;
            OutsideWakeTick = Simulation.CurrentTick;
            Touch(position.X, position.Z);
            // The changed cell and each of its neighbours are rechecked as springs, since the
            // change may have opened or closed the mouth of a spring beside it.
            TrackSpring(position);
            foreach (BlockPos side in BlockPos.AllSides)
                TrackSpring(position + side);               // a mouth that has just opened or closed

            int x = position.X, y = position.Y, z = position.Z;
            // Sea water counts as sea only when seas are infinite; otherwise its units count as
            // ordinary water.
            bool sea = block == BlockId.Water && BlockShapes.IsSea(state) && Rules.SeasAreInfinite;
            int units = block == BlockId.Water && !sea ? BlockShapes.WaterUnits(state) : 0;
            // A null result means the column is outside the model.
            ColumnWater.Column col = Model.Find(x, z);
            Surfaces.Note(col);

            if (col == null)
            {
                // Outside the model: a change that brings water, or opens a cell over a
                // flooded system, takes the column in; anything else is only noted.
                if (units > 0 || WaterNear(position) || (_reader.Passes(block) && OverAFloodedSystem(position)))
                {
                    Model.Get(x, z);
                    OpenTowards(position);
                    return;
                }
                Model.Changed(x, z);
                return;
            }
            // A held column is taken over by the model and drawn afresh, instead of being patched
            // by the amounts below.
            if (col.Held)
            {
                Model.TakeOver(x, z);
                _redraw.Add(col);
                return;
            }
            bool solid = !_reader.Passes(block);
            ColumnWater.Span span = SpanOf(col, y);
            bool onWater = false;
            // A mismatch means the world and the model's runs disagree: a solid block where the
            // model has a span, or an open cell where it has none. The model rereads the column.
            if (solid != (span == null))
            {
                Model.Changed(x, z);
                _redraw.Add(col);
                OpenTowards(position);
                if (solid)
                    return;
                span = SpanOf(col, y);      // the runs were split: take the piece the cell is in
                if (span == null)
                    return;
                // A cell in a freshly opened piece had nothing drawn in it, so its before-level is
                // taken as zero.
                onWater = true;
            }
            if (solid)
                return;
            // A span's sea flag differing from the new cell means the column now opens to or from
            // the sea, so it is reread.
            if (span.Sea != sea)
            {
                Model.Reread(x, z);         // a door to or from the sea
                _redraw.Add(col);
                return;
            }
            if (sea)
                return;
            // The before-level is what an earlier edit this step set, or else what the picture
            // shows there. Going from 3 units to 5 pours 2 * BlockWater / WaterUnitsPerBlock;
            // going down takes the same amount, and whatever Take returns is added to Withdrawn.
            int before = onWater ? 0 : (_cellsNow.TryGetValue(position, out byte written) ? written : ShownUnits(span, y));
            if (units > before)
                Model.Pour(x, y, z, (units - before) * BlockWater / ColumnWater.WaterUnitsPerBlock);
            else if (units < before)
                Withdrawn += Model.Take(x, y, z, (before - units) * BlockWater / ColumnWater.WaterUnitsPerBlock);
            _cellsNow[position] = (byte)units;
            // DrawTop only rises, so the next draw reaches at least this cell even if the level
            // itself does not change.
            span.DrawTop = Math.Max(span.DrawTop, y + 1);   // its draw runs considered from here up
            _redraw.Add(col);
        }

        /// <summary>
        /// Looks for water directly above the cell, beside it horizontally, or above any horizontal
        /// neighbour.
        /// </summary>
        private bool WaterNear(BlockPos cell)
        {
            if (IsWater(cell + BlockPos.Up))
                return true;
            foreach (BlockPos side in BlockPos.Horizontal)
                if (IsWater(cell + side) || IsWater(cell + side + BlockPos.Up))
                    return true;
            return false;
        }
        /// <summary>
        /// True when the cell below is water that the model's FloodedBySea callback reports as
        /// flooded.
        /// </summary>
        private bool OverAFloodedSystem(BlockPos cell)
        {
            BlockPos below = cell + BlockPos.Down;
            return Model.FloodedBySea != null && IsWater(below) && Model.FloodedBySea(below.X, below.Y, below.Z);
        }
        private bool IsWater(BlockPos cell) => World.Heights.Contains(cell.Y) && World.GetBlock(cell) == BlockId.Water;

        /// <summary>Takes into the model the columns beside a cell that hold water at
        /// its height or just above it.</summary>
        private void OpenTowards(BlockPos cell)
        {
            // Neighbours already in the model are left as they are; the others are marked and
            // taken in only if water stands beside the cell or one above it.
            foreach (BlockPos side in BlockPos.Horizontal)
            {
                BlockPos next = cell + side;
                if (Model.Find(next.X, next.Z) != null)
                    continue;
                if (IsWater(next) || IsWater(next + BlockPos.Up))
                {
                    Touch(next.X, next.Z);
                    Model.Get(next.X, next.Z);
                }
            }
        }

        /// <summary>
        /// Returns the first span with Floor &lt;= y &lt; Ceil, or null when the cell lies in no
        /// span.
        /// </summary>
        private static ColumnWater.Span SpanOf(ColumnWater.Column col, int y)
        {
            foreach (ColumnWater.Span s in col.Spans)
                if (s.Floor <= y && y < s.Ceil)
                    return s;
            return null;
        }

        // ===== Springs ================================================================

        private bool IsOpen(BlockPos cell) => World.Heights.Contains(cell.Y) && _reader.Passes(World.GetBlock(cell));

        /// <summary>A spring's outlet is the open cell it feeds; which side of it depends
        /// on which faces are open right now, upward first. Without one the spring
        /// has no column to be in.</summary>
        private static readonly BlockPos[] Mouths = { BlockPos.Up, BlockPos.North, BlockPos.East, BlockPos.South, BlockPos.West, BlockPos.Down };
        /// <summary>
        /// Mouths are tried in array order, up first, then the four sides, then down. When false is
        /// returned, mouth is left equal to the spring's own position.
        /// </summary>
        private bool MouthOf(BlockPos spring, out BlockPos mouth)
        {
            mouth = spring;
            if (!World.Heights.Contains(spring.Y) || World.GetBlock(spring) != BlockId.Spring)
                return false;
            foreach (BlockPos d in Mouths)
                if (IsOpen(spring + d))
                {
                    mouth = spring + d;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Reconciles one position with _springs. A tracked spring whose block is gone, has no
        /// outlet, or whose outlet moved is switched off at its old mouth and forgotten. A spring
        /// with an outlet is then registered at its current mouth. A rate of 250 thousandths gives
        /// 250 * 1000000 / 1000 = 250000 model units. Either change puts the spring's tile in
        /// _savedMoved.
        /// </summary>
        private void TrackSpring(BlockPos position)
        {
            if (!World.Heights.Contains(position.Y))
                return;
            bool target = World.GetBlock(position) == BlockId.Spring;
            bool has = _springs.TryGetValue(position, out (BlockPos Mouth, long Rate) previous);
            BlockPos oldMouth = previous.Mouth;
            BlockPos now;
            bool removed = MouthOf(position, out now);
            // Off the previous outlet whenever the spring is gone, has no outlet or
            // its outlet moved.
            if (has && (!target || !removed || now != oldMouth))
            {
                Model.Spring(oldMouth.X, oldMouth.Y, oldMouth.Z, 0);
                _springs.Remove(position);
                _savedMoved.Add(TileKey(position.X, position.Z));
            }
            if (!target || !removed)
                return;
            long rate = BlockShapes.SpringThousandths(World.GetState(position)) * BlockWater / 1000;
            // Both the spring's column and its mouth's column are marked, so the model treats them
            // as its own and not as frontier.
            Touch(position.X, position.Z);
            Touch(now.X, now.Z);
            Model.Spring(now.X, now.Y, now.Z, rate);
            _springs[position] = (now, rate);
            _savedMoved.Add(TileKey(position.X, position.Z));
        }

        public override void AddSought(BlockCatalog blocks, ICollection<BlockId> sought)
        {
            sought.Add(BlockId.Spring);             // one pass finds the springs
        }
        /// <summary>
        /// A saved state that reads restores the springs from its records. Only when there is none,
        /// or its header fails, are the springs found by the block scan tracked.
        /// </summary>
        public override void Restore(FoundBlocks found)
        {
            Enter();
            // The saved state first; only without one are the found springs tracked.
            if (ReadSaved())
                return;
            foreach (BlockPos position in found.Of(BlockId.Spring))
                TrackSpring(position);
        }

        /// <summary>
        /// Set once in the constructor; it decides which blocks water passes and reads columns for
        /// the model.
        /// </summary>
        private WorldColumns _reader;
        /// <summary>
        /// True only while Commit is running.
        /// </summary>
        private bool _writing;

        /// <summary>
        /// Turns one world column into a byte per cell for the model: 255 for a solid cell, 254 for
        /// sea water when seas are infinite, otherwise the water units, with 0 for open cells
        /// without water.
        /// </summary>
        private sealed class WorldColumns : ColumnWater.IColumnReader
        {
            private const byte SolidCell = 255;
            private const byte SeaCell = 254;

            private readonly ColumnWaterFlow _flow;
            /// <summary>
            /// Open or solid is worked out once per block id, for all 256 ids, and then looked up
            /// by the id's byte.
            /// </summary>
            private readonly bool[] _passes = new bool[256];
            public WorldColumns(ColumnWaterFlow flow)
            {
                _flow = flow;
                for (int id = 0; id < _passes.Length; id++)
                    _passes[id] = WaterSurfaces.IsOpen(flow.World.Blocks, (BlockId)id);
            }
            public bool Passes(BlockId block) => _passes[(byte)block];
            /// <summary>
            /// cells[i] holds the cell at MinY + i. Springs are noticed along the way, both as
            /// solid cells and when beside a non-sea water cell at the same height, and added to
            /// the seen set.
            /// </summary>
            public void Read(int x, int z, byte[] cells)
            {
                GameWorld world = _flow.World;
                // One chunk lookup serves the whole column, read with the local coordinates inside
                // that chunk.
                ChunkData data = world.ChunkForReading(VoxelMath.BlockToChunk(x, z));
                int localX = x & TileMask, localZ = z & TileMask, floor = world.Heights.MinY;
                bool seasInfinite = _flow.Rules.SeasAreInfinite;
                for (int i = 0; i < cells.Length; i++)
                {
                    int y = floor + i;
                    BlockId block = data.GetBlock(localX, y, localZ);
                    if (!_passes[(byte)block])
                    {
                        cells[i] = SolidCell;
                        if (block == BlockId.Spring)    // found by the scan it already does, for a column it had to look at anyway
                            _flow._seenSprings.Add(new BlockPos(x, y, z));
                    }
                    else if (block != BlockId.Water)
                        cells[i] = 0;
                    else
                    {
                        byte state = data.GetState(localX, y, localZ);
                        cells[i] = BlockShapes.IsSea(state) && seasInfinite ? SeaCell :
                            (byte)BlockShapes.WaterUnits(state);
                        if (cells[i] != SeaCell)
                            foreach (BlockPos side in BlockPos.Horizontal)
                                if (world.GetBlock(new BlockPos(x + side.X, y, z + side.Z)) == BlockId.Spring)
                                    _flow._seenSprings.Add(new BlockPos(x + side.X, y, z + side.Z));
                    }
                }
            }
        }

        // ========================= The saved state (format 2) ==========================
        /// <summary>Holds the state the last read is to be decoded from, to be read the
        /// next time the game runs; nothing is decoded or moved here.</summary>
        public override void TakeSaved(WaterRecords saved, long savedTick)
        {
            // Only stores the records and tick; ReadSaved consumes them on the next Restore.
            _toRead = saved;
            _toReadTick = savedTick;
        }

        /// <summary>
        /// Builds the tile set from _savedMoved, the model's moved tiles and the tiles of untracked
        /// springs, or every tile on a full save. Each tile gets a record of format byte, bitmap
        /// flag and bitmap, spring count, springs and the model's tile data. Tiles left with
        /// nothing drop their disk record. A header of tick, steps and ten book values closes the
        /// save.
        /// </summary>
        public override WaterRecords PrepareSave(long tick)
        {
            long begun = System.Diagnostics.Stopwatch.GetTimestamp();
            // The tiles to write: those that moved since the last save, and those
            // holding springs.
            var gone = new HashSet<long>(_savedMoved);
            // The model adds the tiles it reports as changed since its last MarkSaved.
            Model.CollectMoved(gone);
            foreach (List<BlockPos> positions in _saveSprings.Values)
                positions.Clear();
            foreach (BlockPos position in _springs.Keys)
                SaveSpring(position);
            // Seen springs not yet tracked are saved if they and their mouth lie outside held
            // ground, the same test GiveSeenSprings applies, and their tiles are written.
            foreach (BlockPos position in _seenSprings)
                if (!_springs.ContainsKey(position) && !Model.IsHeld(position.X, position.Z)
                    && MouthOf(position, out BlockPos springMouth) && !Model.IsHeld(springMouth.X, springMouth.Z))
                    gone.Add(SaveSpring(position));                  // seen but not yet tracked: the spring is still there
            if (_saveAll)
            {
                foreach (long tile in Model.TileKeys)
                    gone.Add(tile);
                foreach (KeyValuePair<long, List<BlockPos>> entry in _saveSprings)
                    if (entry.Value.Count > 0)
                        gone.Add(entry.Key);
            }

            var chunks = new Dictionary<ChunkPos, byte[]>();
            var removed = new List<ChunkPos>();
            Model.BeginSave();
            SavedBytes = 0;
            PacketWriter w = _recordWriter;
            foreach (long tile in gone)
            {
                w.Reset();
                w.WriteByte(RecordFormat);
                // A flag byte of 1 followed by four words carries the tile's bitmap; 0 means the
                // tile has none.
                if (_touched.TryGetValue(tile, out ulong[] mask))
                {
                    w.WriteByte(1);
                    foreach (ulong word in mask)
                        w.WriteLong((long)word);
                }
                else
                    w.WriteByte(0);
                _saveSprings.TryGetValue(tile, out List<BlockPos> positions);
                int springs = positions?.Count ?? 0;
                ColumnWater.WriteVar(w, (uint)springs);
                for (int i = 0; i < springs; i++)
                {
                    // One byte holds the spring's place inside the tile, the same packing as
                    // BitOf; the height follows as a signed value.
                    w.WriteByte((byte)BitOf(positions[i].X, positions[i].Z));
                    ColumnWater.WriteSigned(w, positions[i].Y);
                }
                // A return above zero means the model wrote something for the tile; with no
                // springs either, the record is not kept.
                int wrote = Model.WriteTile(tile, w);
                var position = ChunkOf(tile);
                if (wrote > 0 || springs > 0)
                {
                    byte[] record = w.ToArray();
                    chunks[position] = record;
                    SavedBytes += record.Length;
                    _onDisk.Add(tile);
                }
                else if (_onDisk.Remove(tile))
                    removed.Add(position);          // nothing left to keep: its record goes
            }
            if (_saveAll)
            {
                // A full save withdraws every record on disk that was not written again.
                foreach (long tile in new List<long>(_onDisk))
                    if (!chunks.ContainsKey(ChunkOf(tile)))
                    {
                        _onDisk.Remove(tile);
                        removed.Add(ChunkOf(tile));
                    }
            }

            Model.BooksNow(out long halted, out long withdrawnDown, out long withdrawnSide,
                out long withdrawnPool, out long heldDown, out long heldSide, out long poolRemoved);
            w.Reset();
            w.WriteByte(RecordFormat);
            w.WriteLong(tick);
            ColumnWater.WriteVar(w, (ulong)Model.Steps);
            // The order is fixed: ReadSaved passes the first nine values to SetBooks in this order
            // and takes the tenth as Withdrawn.
            foreach (long value in new[] { halted, withdrawnDown, withdrawnSide, withdrawnPool, heldDown, heldSide, poolRemoved, Model.Taken, Model.HeldNet, Withdrawn })
                ColumnWater.WriteSigned(w, value);
            byte[] header = w.ToArray();
            SavedBytes += header.Length;
            // After this the model, the moved set and the full-save flag all start afresh for the
            // next save.
            Model.MarkSaved();
            _savedMoved.Clear();
            _saveAll = false;
            SavedTiles = chunks.Count;
            SavedRemoved = removed.Count;
            SavedColumns = Model.SaveColumns;
            SavedSpans = Model.SaveSpans;
            SavedLinks = Model.SaveLinks;
            SaveMilliseconds = SimulationTime.MillisecondsSince(begun);
            return new WaterRecords(header, chunks, removed);
        }
        /// <summary>Files a spring under its tile for the save being prepared.</summary>
        private long SaveSpring(BlockPos spring)
        {
            long tile = TileKey(spring.X, spring.Z);
            if (!_saveSprings.TryGetValue(tile, out List<BlockPos> positions))
                _saveSprings.Add(tile, positions = new List<BlockPos>());
            positions.Add(spring);
            return tile;
        }
        /// <summary>
        /// Undoes TileKey's packing, with X from the high 32 bits and Z from the low 32; KeyOf
        /// packs the same way, so KeyOf(ChunkOf(k)) == k.
        /// </summary>
        private static ChunkPos ChunkOf(long key) => new ChunkPos((int)(key >> 32), (int)(uint)key);
        private static long KeyOf(ChunkPos chunk) => ((long)chunk.X << 32) | (uint)chunk.Z;

        /// <summary>Asks the next save to write everything again, and counts the records
        /// the failed save would have removed as still on disk.</summary>
        public override void SaveFailed(WaterRecords records)
        {
            // With null records only the full-save flag is set; otherwise the records the failed
            // save meant to remove are counted as still on disk.
            _saveAll = true;
            if (records == null) return;
            foreach (ChunkPos position in records.Removed)
                _onDisk.Add(KeyOf(position));
        }

        /// <summary>Restores the saved state if there is one and its header reads; a
        /// tile whose record does not read is passed over.</summary>
        private bool ReadSaved()
        {
            // The pending state is taken once; a second call finds nothing and returns false.
            var saved = _toRead;
            _toRead = null;
            if (saved == null)
                return false;
            foreach (ChunkPos position in saved.Tiles.Keys)
                _onDisk.Add(KeyOf(position));
            long begin = System.Diagnostics.Stopwatch.GetTimestamp();
            long[] books = new long[10];
            long steps;
            try
            {
                if (saved.Header == null) return false;
                var header = new PacketReader(saved.Header);
                // A header of another format, or one written at a different tick from the one
                // handed to TakeSaved, is refused as a whole.
                if (header.ReadByte() != RecordFormat || header.ReadLong() != _toReadTick)
                    return false;
                steps = (long)ColumnWater.ReadVar(header);
                for (int i = 0; i < books.Length; i++)
                    books[i] = ColumnWater.ReadSigned(header);
            }
            catch (ProtocolException)
            {
                return false;
            }

            // Each tile is decoded on its own, so one that cannot be read costs only
            // its own columns, links and springs.
            var columns = new List<ColumnWater.SavedColumn>();
            var links = new List<ColumnWater.SavedLink>();
            var springs = new List<BlockPos>();
            int floor = World.Heights.MinY;
            foreach (KeyValuePair<ChunkPos, byte[]> tile in saved.Tiles)
            {
                // The list lengths before the tile, used to roll back anything a failed tile had
                // already added.
                int keptColumns = columns.Count, keptLinks = links.Count, keptSprings = springs.Count;
                try
                {
                    var r = new PacketReader(tile.Value);
                    if (r.ReadByte() != RecordFormat)
                        throw new ProtocolException("A water record of another format.");
                    ulong[] touched = null;
                    if (r.ReadByte() != 0)
                    {
                        touched = new ulong[TileWords];
                        for (int i = 0; i < TileWords; i++)
                            touched[i] = (ulong)r.ReadLong();
                    }
                    int springCount = ColumnWater.ReadCount(r);
                    int minX = tile.Key.X << TileShift, minZ = tile.Key.Z << TileShift;
                    for (int i = 0; i < springCount; i++)
                    {
                        int bits = r.ReadByte();
                        // The packed byte is split again: bits 243 give x offset 243 & 15 = 3 and
                        // z offset 243 >> 4 = 15 from the tile corner.
                        springs.Add(new BlockPos(minX + (bits & TileMask), (int)ColumnWater.ReadSigned(r), minZ + (bits >> TileShift)));
                    }
                    ColumnWater.ReadTile(r, tile.Key.X, tile.Key.Z, floor, columns, links);
                    // The record must be consumed exactly before its bitmap is taken.
                    r.EnsureFullyRead();
                    // The saved bitmap is ORed into any marks the tile already has, and only after
                    // the whole tile has read.
                    if (touched != null)
                    {
                        long key = KeyOf(tile.Key);
                        if (!_touched.TryGetValue(key, out ulong[] mask))
                            _touched.Add(key, mask = new ulong[TileWords]);
                        for (int i = 0; i < TileWords; i++)
                            mask[i] |= touched[i];
                    }
                    ReadTiles++;
                }
                catch (ProtocolException)
                {
                    columns.RemoveRange(keptColumns, columns.Count - keptColumns);
                    links.RemoveRange(keptLinks, links.Count - keptLinks);
                    springs.RemoveRange(keptSprings, springs.Count - keptSprings);
                    PassedTiles++;      // its columns ask of the map, as any column of the model does
                }
            }
            DecodeMilliseconds = SimulationTime.MillisecondsSince(begin);
            Model.Steps = steps;
            Model.ReadSaved(columns, links, out PassedColumns, out PassedLinks);
            ReadColumns = columns.Count - PassedColumns;
            // The saved list stands for the tracked springs. Springs the reader notices while
            // these are tracked are dropped, not handed to GiveSeenSprings.
            _seenSprings.Clear();
            foreach (BlockPos position in springs)
                TrackSpring(position);
            _seenSprings.Clear();
            Model.SetBooks(books[0], books[1], books[2], books[3], books[4], books[5], books[6], books[7], books[8]);
            Withdrawn = books[9];
            // Whatever the books do not account for is counted as taken, so they balance.
            Model.Taken += Model.Volume() - Model.Books();
            // Any tile that failed to decode makes the next save a full one, so its record is
            // written again.
            _saveAll = PassedTiles > 0;   // tiles that did not read are written again
            ReadMilliseconds = SimulationTime.MillisecondsSince(begin);
            return true;
        }

        /// <summary>Takes every column holding world water into the model at once;
        /// returns the number of water cells found.</summary>
        public override int TakeOverWorldWater()
        {
            Enter();
            // Only the first list FindBlocks returns is used; every water cell there marks the
            // area around its column and brings that column in.
            List<BlockPos> water = World.FindBlocks(BlockId.Water)[0];
            foreach (BlockPos position in water)
            {
                Touch(position.X, position.Z);
                Model.Get(position.X, position.Z);
            }
            return water.Count;
        }

        public override void Pour(BlockPos cell, long amount)
        {
            Enter();
            Touch(cell.X, cell.Z);
            if (Model.Find(cell.X, cell.Z) == null)
                Model.Get(cell.X, cell.Z);
            // amount is in thousandths of an eighth of a block: 8000 is a full block, so 1000
            // pours 125000 model units.
            Model.Pour(cell.X, cell.Y, cell.Z, amount * BlockWater / 8000);
            _redraw.Add(Model.Find(cell.X, cell.Z));
        }

        public override bool CanGiveUnit(BlockPos cell)
        {
            // Outside the model, in held ground, in no span, or in sea, the answer is yes;
            // otherwise the span must hold at least an eighth of a block.
            ColumnWater.Column col = Model.Find(cell.X, cell.Z);
            if (col == null || col.Held)
                return true;
            ColumnWater.Span span = SpanOf(col, cell.Y);
            return span == null || span.Sea || Model.Water(span) >= EighthWater;
        }

        // ===== Flowthrough: measured instead of derived from counts ==================

        /// <summary>The smoothed rate, in litres per second, at which water passes a
        /// cell downward and sideways.</summary>
        public override void FlowThrough(BlockPos cell, out int downLitersPerSecond, out int sideLitersPerSecond)
        {
            // Both rates are zero unless the cell is in a span of a modelled column.
            downLitersPerSecond = sideLitersPerSecond = 0;
            ColumnWater.Column col = Model.Find(cell.X, cell.Z);
            ColumnWater.Span span = col == null ? null : SpanOf(col, cell.Y);
            double down = 0, across = 0;

            // At the surface, the springs feeding the span at or above the cell count downward.
            if (span != null)
            {
                double surface = Model.Surface(span);
                // The cell counts as at the surface when its top, Y + 1, lies above the span's
                // water surface.
                if (cell.Y + 1 > surface)
                {
                    // The stored value is the mouth, so springs are matched by the cell they feed,
                    // which must lie in the span at or above this cell.
                    foreach ((BlockPos at, long rate) in _springs.Values)
                        if (at.X == cell.X && at.Z == cell.Z && at.Y >= cell.Y && at.Y < span.Ceil && at.Y >= span.Floor)
                            down += rate;
                }
            }

            // The links' flows: into spans below count downward, the rest sideways,
            // relative to the water the span holds.
            if (span != null && !span.Sea)
            {
                double into = 0, out_ = 0;
                foreach (ColumnWater.Link link in span.Links)
                {
                    // Amt is read as flowing from A to B, so a positive signed value means water
                    // coming into this span; a sleeping owner's Frozen amount stands in for Amt.
                    ColumnWater.Span other = link.A == span ? link.B : link.A;
                    long amount = link.Owner.Awake ? link.Amt : link.Frozen;
                    long signed = link.A == span ? -amount : amount;
                    if (other.Floor > cell.Y)
                    {
                        if (signed > 0)
                            down += signed;
                    }
                    else if (signed > 0)
                        into += signed;
                    else
                        out_ -= signed;
                }
                // Sideways flow is divided by the blocks of water the span holds, never by less
                // than one.
                double held = Math.Max(1.0, (double)Model.Water(span) / BlockWater);
                across = Math.Max(into, out_) / held;
            }

            // Smoothed exponentially over MeterSteps steps.
            long now = Model.Steps;
            if (_meters.TryGetValue(cell, out (double Down, double Across, long Step) previous))
            {
                // keep = exp(-steps since the last reading / MeterSteps). After 100 steps with
                // MeterSteps 100, keep is about 0.368 and the new reading weighs 0.632. A cell's
                // first reading is stored as it is.
                double keep = Math.Exp(-(now - previous.Step) / (double)Math.Max(1, MeterSteps));
                down = previous.Down * keep + down * (1.0 - keep);
                across = previous.Across * keep + across * (1.0 - keep);
            }
            _meters[cell] = (down, across, now);

            // With WaterStepTicks 5 the factor is 10. A down rate of 125000 then gives 125000 *
            // 1000 / 1000000 * 10 = 1250, truncated to an int.
            double secondsPerTick = 50.0 / Math.Max(1, Rules.WaterStepTicks);
            downLitersPerSecond = (int)(down * 1000 / BlockWater * secondsPerTick);
            sideLitersPerSecond = (int)(across * 1000 / BlockWater * secondsPerTick);
        }
        /// <summary>
        /// The last smoothed reading and its model step for each cell ever metered; entries are
        /// kept once added.
        /// </summary>
        private readonly Dictionary<BlockPos, (double Down, double Across, long Step)> _meters = new Dictionary<BlockPos, (double, double, long)>();
        /// <summary>The meters' smoothing, in model steps.</summary>
        public int MeterSteps { get; set; } = 100;
    }
}
