using System;
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    // What the last step of the water did, for a profiling harness to write out beside the
    // frame numbers: a frame that spikes because a step was slow should say so, not just that
    // it happened.
    public readonly struct WaterStepSummary
    {
        public const double SlowMilliseconds = 10.0;

        public WaterStepSummary(long step, double milliseconds, int cells, int changes, BlockPos centre, int span,
            BlockPos? outsideWake, long outsideWakeTick, double foundingMilliseconds = 0, double callUpMilliseconds = 0,
            double modelMilliseconds = 0, double pictureMilliseconds = 0)
        {
            Step = step;
            Milliseconds = milliseconds;
            FoundingMilliseconds = foundingMilliseconds;
            CallUpMilliseconds = callUpMilliseconds;
            ModelMilliseconds = modelMilliseconds;
            PictureMilliseconds = pictureMilliseconds;
            Cells = cells;
            Changes = changes;
            Centre = centre;
            Span = span;
            OutsideWake = outsideWake;
            OutsideWakeTick = outsideWakeTick;
        }

        public long Step { get; }
        public double Milliseconds { get; }

        // Where the step's own time went. Zero where a step did not keep a tally.
        public double FoundingMilliseconds { get; }
        public double CallUpMilliseconds { get; }
        public double ModelMilliseconds { get; }
        public double PictureMilliseconds { get; }

        // How many elements were awake when the step began.
        public int Cells { get; }

        // How many cells the step changed, the centre of the box they came to, and the wider of
        // the box's two horizontal sides.
        public int Changes { get; }
        public BlockPos Centre { get; }
        public int Span { get; }
        public BlockPos? OutsideWake { get; }
        public long OutsideWakeTick { get; }
    }

    // The behaviour the water models have in common, as the rest of the game sees it.
    internal abstract class WaterFlow : WorldSubsystem
    {
        protected readonly GameSimulation Simulation;

        private int _lastElements;
        private int _slowSteps;
        private WaterStepSummary _slowest;

        protected WaterFlow(GameSimulation simulation)
        {
            Simulation = simulation;
        }

        protected GameRules Rules => Simulation.Rules;
        protected GameWorld World => Simulation.World;

        public int LastStepChanges { get; protected set; }
        public double LastStepMilliseconds { get; private set; }
        public double TotalStepMilliseconds { get; private set; }

        // Filled in by each model as it steps, for the step summary to report.
        protected BlockPos ChangedCentre;
        protected int ChangedSpan;
        protected BlockPos? OutsideWake;
        protected long OutsideWakeTick;
        protected abstract double LastFoundingMilliseconds { get; }
        protected abstract double LastCallUpMilliseconds { get; }
        protected abstract double LastModelMilliseconds { get; }
        protected abstract double LastPictureMilliseconds { get; }
        public abstract long Steps { get; }
        public abstract int ElementsAwake { get; }
        public abstract int ElementsAsleep { get; }
        protected abstract void Step();

        public abstract void AnnounceSurfaces(List<IGameEvent> events, bool cellsAnnounced);
        public abstract void AddChunkWater(ChunkPos chunk, List<IGameEvent> destination);

        public abstract void FlowThrough(BlockPos cell, out int downLitersPerSecond, out int sideLitersPerSecond);

        public abstract int TakeOverWorldWater();

        public abstract void Pour(BlockPos cell, long amount);

        public abstract bool CanGiveUnit(BlockPos cell);

        public abstract void TakeSaved(WaterRecords saved, long savedTick);

        public abstract WaterRecords PrepareSave(long tick);

        public abstract void SaveFailed(WaterRecords records);

        public override void Tick()
        {
            // The step interval is floored at 1, which keeps the modulo from dividing by zero. An
            // interval of 4 steps on ticks 0, 4, 8 and so on.
            if (Simulation.CurrentTick % Math.Max(1, Rules.WaterStepTicks) == 0)
                StepNow();
        }

        public void StepNow()
        {
            long stamp0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // The awake count is taken before Step, because stepping may wake or settle elements.
            // The summary reports the count at the start.
            _lastElements = ElementsAwake;
            Step();
            LastStepMilliseconds = SimulationTime.MillisecondsSince(stamp0);
            TotalStepMilliseconds += LastStepMilliseconds;

            // Slowness is judged against the simulation's threshold. A tie with it still counts as
            // slow.
            if (LastStepMilliseconds >= Simulation.SlowWaterStepMilliseconds)
            {
                // The first slow step after a take always replaces the slowest, whatever was left
                // in it before.
                if (_slowSteps == 0 || LastStepMilliseconds > _slowest.Milliseconds)
                    _slowest = LastStep;
                _slowSteps++;
            }
        }

        // Whether a cell is inside the world's heights and open to water.
        private bool IsOpen(BlockPos cell) =>
            World.Heights.Contains(cell.Y) && WaterSurfaces.IsOpen(World.Blocks, World.GetBlock(cell));

        // The first of a spring's faces the water can flow into. False where nothing here is a
        // spring or none of its faces is open.
        protected bool MouthOf(BlockPos spring, out BlockPos mouth)
        {
            mouth = spring;
            // The height check comes first, so a cell outside the world is never read.
            if (!World.Heights.Contains(spring.Y) || World.GetBlock(spring) != BlockId.Spring)
                return false;
            foreach (BlockPos direction in Mouths)
                if (IsOpen(spring + direction))
                {
                    mouth = spring + direction;
                    return true;
                }
            return false;
        }

        public override bool TryGetStatus(BlockPos position, out BlockStatus status)
        {
            HeightRange heights = World.Heights;
            if (!heights.Contains(position.Y) || World.GetBlock(position) != BlockId.Spring)
            {
                status = BlockStatus.Nothing;
                return false;
            }
            // A spring with no open face reports zero litres.
            status = BlockStatus.OfSpring(MouthOf(position, out _)
                ? InteractionRules.SpringLitersPerSecond(World.GetState(position), Rules.WaterStepTicks) : 0);
            return true;
        }

        // Faces a spring may release water into, in the order they are tried: straight up
        // first, then level with the ground, then straight down.
        private static readonly BlockPos[] Mouths = { BlockPos.Up, BlockPos.North, BlockPos.East,
            BlockPos.South, BlockPos.West, BlockPos.Down };

        /// <summary>
        /// The summary is built fresh on each read from the current fields.
        /// </summary>
        public WaterStepSummary LastStep => new WaterStepSummary(Steps, LastStepMilliseconds, _lastElements,
            LastStepChanges, ChangedCentre, ChangedSpan, OutsideWake, OutsideWakeTick, LastFoundingMilliseconds,
            LastCallUpMilliseconds, LastModelMilliseconds, LastPictureMilliseconds);

        // How many slow steps there were since the last call, and the slowest of them; both are
        // reset by the call.
        public int TakeSlowSteps(out WaterStepSummary slowest)
        {
            // Reading the count also resets it, so each slow step is reported once.
            int slow = _slowSteps;
            slowest = _slowest;
            _slowSteps = 0;
            _slowest = default;
            return slow;
        }

        // Works out the centre and the span of the cells a step changed.
        protected void TellWhereWritten(System.Collections.Generic.IReadOnlyList<BlockPos> cells)
        {
            // An empty list leaves the previous centre and span as they were.
            if (cells.Count == 0)
                return;
            int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
            long height = 0;
            foreach (BlockPos cell in cells)
            {
                minX = Math.Min(minX, cell.X);
                maxX = Math.Max(maxX, cell.X);
                minZ = Math.Min(minZ, cell.Z);
                maxZ = Math.Max(maxZ, cell.Z);
                height += cell.Y;
            }
            // X and Z use the box midpoint and Y the mean height, summed in a long. For example, X
            // from 2 to 10 and Z from 3 to 5 give a centre of 6 and 4 and a span of 9.
            ChangedCentre = new BlockPos((minX + maxX) / 2, (int)(height / cells.Count), (minZ + maxZ) / 2);
            ChangedSpan = Math.Max(maxX - minX, maxZ - minZ) + 1;
        }

        // A cap on how many sea cells the enclosed-sea search walks.
        public const int EnclosedSeaSearchCap = 4096;
        private readonly HashSet<BlockPos> _bay = new HashSet<BlockPos>();
        private readonly List<BlockPos> _bayQueue = new List<BlockPos>();

        // Turns a bounded body of sea water around a cell into full water. False where seas
        // are not infinite, the cell is not sea, or the body is larger than the cap - in which
        // case nothing is changed.
        public bool EncloseSeaAt(BlockPos cell)
        {
            // The search is breadth-first over the growing queue, and the set keeps each cell from
            // being queued twice.
            if (!Rules.SeasAreInfinite || !IsSea(cell))
                return false;
            _bay.Clear();
            _bayQueue.Clear();
            _bay.Add(cell);
            _bayQueue.Add(cell);
            for (int i = 0; i < _bayQueue.Count; i++)
            {
                // The search gives up once more than 4096 cells are queued, so a body of exactly
                // 4096 is still filled. Nothing is written before the search ends, so giving up
                // changes nothing.
                if (_bayQueue.Count > EnclosedSeaSearchCap)
                    return false;
                foreach (BlockPos stride in BlockPos.AllSides)
                {
                    BlockPos other = _bayQueue[i] + stride;
                    if (IsSea(other) && _bay.Add(other))
                        _bayQueue.Add(other);
                }
            }
            // The change batch is closed in finally, so it ends even if a write throws.
            Simulation.Changes.Begin(false);
            try
            {
                foreach (BlockPos bay in _bayQueue)
                    Simulation.SetBlockByNobody(bay, BlockId.Water,
                        BlockShapes.FullWater);
            }
            finally
            {
                Simulation.Changes.End();
            }
            return true;
        }

        private bool IsSea(BlockPos cell) =>
            World.Heights.Contains(cell.Y) && World.GetBlock(cell) == BlockId.Water
                                           && BlockShapes.IsSea(World.GetState(cell));
    }
}
