namespace VoxelGame.Core.Simulation;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using VoxelGame.Core.World;

/// <summary>
/// The water of the world, moved in steps, with timings of those steps.
/// </summary>
internal abstract class WaterFlow : WorldSubsystem
{
    protected readonly GameSimulation Simulation;
    // How many elements were awake when the last step began.
    private int _lastElements;
    private int _slowSteps;
    private WaterStepSummary _slowest;

    // Where the water last wrote, as set by TellWhereWritten.
    protected BlockPos ChangedCentre;
    protected int ChangedSpan;

    // Where outside water last touched the simulation, and when.
    protected BlockPos? OutsideWake;
    protected long OutsideWakeTick;

    private readonly HashSet<BlockPos> _bay = new HashSet<BlockPos>();
    private readonly List<BlockPos> _bayQueue = new List<BlockPos>();

    /// <summary>
    /// How many cells one bay may search before the sea is taken as open.
    /// </summary>
    public const int EnclosedSeaSearchCap = 4096;

    public abstract long Steps { get; }

    public abstract int ElementsAwake { get; }

    public abstract int ElementsAsleep { get; }

    protected abstract double LastFoundingMilliseconds { get; }

    protected WaterFlow(GameSimulation simulation)
    {
        Simulation = simulation;
    }

    protected GameRules Rules => Simulation.Rules;

    protected GameWorld World => Simulation.World;

    public int LastStepChanges { get; protected set; }

    public double LastStepMilliseconds { get; private set; }

    public double TotalStepMilliseconds { get; private set; }

    public override void Tick()
    {
        // An interval of zero or less is taken as 1, which also keeps the modulo from dividing by
        // zero.
        if (Simulation.CurrentTick % Math.Max(1, Rules.WaterStepTicks) == 0)
        {
            StepNow();
        }
    }

    public void StepNow()
    {
        var start = Stopwatch.GetTimestamp();
        // Read before the step, which may wake elements or put them to sleep.
        _lastElements = ElementsAwake;
        Step();
        LastStepMilliseconds = SimulationTime.MillisecondsSince(start);
        TotalStepMilliseconds += LastStepMilliseconds;

        if (LastStepMilliseconds >= Simulation.SlowWaterStepMilliseconds)
        {
            // The first slow step since the last take always becomes the slowest, whatever was
            // left in _slowest.
            if (_slowSteps == 0 || LastStepMilliseconds > _slowest.Milliseconds)
            {
                // Built after the timing above, so it carries this step's milliseconds.
                _slowest = LastStep;
            }

            _slowSteps++;
        }
    }

    protected abstract void Step();

    public WaterStepSummary LastStep => new(
        Steps, LastStepMilliseconds, _lastElements, LastStepChanges, ChangedCentre, ChangedSpan, OutsideWake, OutsideWakeTick, LastFoundingMilliseconds);

    /// <summary>
    /// How many steps so far took long, and the longest of those; both are reset.
    /// </summary>
    public int TakeSlowSteps(out WaterStepSummary slowest)
    {
        var count = _slowSteps;
        slowest = _slowest;
        _slowSteps = 0;
        // Cleared so the count starts from zero and the next slow step is taken as the slowest.
        _slowest = default;
        return count;
    }

    /// <summary>
    /// Records where the water wrote: the centre and the span of the given cells.
    /// </summary>
    protected void TellWhereWritten(IReadOnlyList<BlockPos> cells)
    {
        // With no cells, the previous centre and span stay as they were, and the mean below never
        // divides by zero.
        if (cells.Count == 0)
        {
            return;
        }

        // Sums as it goes and allocates nothing.
        var left = int.MaxValue;
        var right = int.MinValue;
        var near = int.MaxValue;
        var far = int.MinValue;
        // Heights are summed as a long so that many cells cannot overflow the sum.
        var height = 0L;
        foreach (var cell in cells)
        {
            left = Math.Min(left, cell.X);
            right = Math.Max(right, cell.X);
            near = Math.Min(near, cell.Z);
            far = Math.Max(far, cell.Z);
            height += cell.Y;
        }

        // X and Z are the middle of the bounding box and Y is the mean height, all rounded toward
        // zero. For example, X from 2 to 7, Z from -3 to 1 and heights 10 and 12 give (4, 11, -1).
        ChangedCentre = new BlockPos(
            (left + right) / 2, (int)(height / cells.Count), (near + far) / 2);
        // The longer side of the box, counting both ends: 7 - 2 + 1 = 6 in the example above.
        ChangedSpan = Math.Max(right - left, far - near) + 1;
    }

    /// <summary>
    /// Fills the sea connected to the given cell with full water, when seas are
    /// infinite and the cell is sea.
    ///
    /// Does nothing if the sea around reaches farther than <see cref="EnclosedSeaSearchCap"/>
    /// cells.
    /// </summary>
    public bool EncloseSeaAt(BlockPos cell)
    {
        if (!Rules.SeasAreInfinite || !IsSea(cell))
        {
            return false;
        }

        // The set and the queue are reused between calls, so both are emptied first.
        _bay.Clear();
        _bayQueue.Clear();
        _bay.Add(cell);
        _bayQueue.Add(cell);
        for (var i = 0; i < _bayQueue.Count; i++)
        {
            // The cap counts cells found, not cells visited. Stopping here writes nothing, so a
            // sea that reaches too far is left as it is.
            if (_bayQueue.Count > EnclosedSeaSearchCap)
            {
                return false;
            }

            foreach (var side in BlockPos.AllSides)
            {
                var next = _bayQueue[i] + side;
                // The set accepts a cell only once, so no cell is queued twice.
                if (IsSea(next) && _bay.Add(next))
                {
                    _bayQueue.Add(next);
                }
            }
        }

        // Nobody changed these.
        Simulation.Changes.Begin(false);
        // End runs even if a write throws, so every Begin is paired with an End.
        try
        {
            foreach (var position in _bayQueue)
            {
                Simulation.SetBlockByNobody(position, BlockId.Water, BlockShapes.FullWater);
            }
        }
        finally
        {
            Simulation.Changes.End();
        }

        return true;
    }

    /// <summary>
    /// The height check comes first, so cells outside the world's heights are never read.
    /// </summary>
    private bool IsSea(BlockPos cell) =>
        World.Heights.Contains(cell.Y) &&
        World.GetBlock(cell) == BlockId.Water &&
        BlockShapes.IsSea(World.GetState(cell));

    /// <summary>
    /// Appends events about the simulated water's surface.
    /// </summary>
    public abstract void AnnounceSurfaces(List<IGameEvent> events, bool cellsAnnounced);

    /// <summary>
    /// Appends what one chunk's water announces.
    /// </summary>
    public abstract void AddChunkWater(ChunkPos chunk, List<IGameEvent> destination);

    /// <summary>
    /// The water flowing through a cell per second: down into it, and out of it sideways.
    /// </summary>
    public abstract void FlowThrough(BlockPos cell, out int downLitersPerSecond, out int sideLitersPerSecond);

    public abstract int TakeOverWorldWater();

    /// <summary>
    /// Adds an amount of water at a cell.
    /// </summary>
    public abstract void Pour(BlockPos cell, long amount);

    /// <summary>
    /// Whether a cell holds water that can be given away.
    /// </summary>
    public abstract bool CanGiveUnit(BlockPos cell);

    /// <summary>
    /// Restores records from a previous session.
    /// </summary>
    public abstract void TakeSaved(WaterRecords saved, long savedTick);

    public abstract WaterRecords PrepareSave(long tick);

    public abstract void SaveFailed(WaterRecords records);
}

/// <summary>What one save's worth of water is made of: the format header, one
/// record per column, and the columns that were removed.</summary>
public sealed class WaterRecords
{
    public WaterRecords(
        byte[] header,
        IReadOnlyDictionary<ChunkPos, byte[]> tiles,
        IReadOnlyCollection<ChunkPos>? removed = null)
    {
        Header = header;
        // Missing tiles and missing removed columns become empty collections; the header is kept
        // as given.
        Tiles = tiles ?? new Dictionary<ChunkPos, byte[]>();
        Removed = removed ?? Array.Empty<ChunkPos>();
    }

    /// <summary>The record that says which format the rest is in.</summary>
    public byte[] Header { get; }

    /// <summary>One record per column.</summary>
    public IReadOnlyDictionary<ChunkPos, byte[]> Tiles { get; }

    /// <summary>The removed columns.</summary>
    public IReadOnlyCollection<ChunkPos> Removed { get; }
}

/// <summary>
/// A step's work, as a developer needs to see it.
/// </summary>
public readonly struct WaterStepSummary
{
    /// <summary>
    /// What a step has to cost to count as slow, in milliseconds.
    /// </summary>
    public const double SlowMilliseconds = 10;

    public WaterStepSummary(
        long step, double milliseconds, int cells, int changes, BlockPos centre, int span,
        BlockPos? outsideWake, long outsideWakeTick, double foundingMilliseconds = 0)
    {
        Step = step;
        Milliseconds = milliseconds;
        FoundingMilliseconds = foundingMilliseconds;
        Cells = cells;
        Changes = changes;
        Centre = centre;
        Span = span;
        OutsideWake = outsideWake;
        OutsideWakeTick = outsideWakeTick;
    }

    public long Step { get; }

    public double Milliseconds { get; }

    /// <summary>How much of those the step spent settling columns.</summary>
    public double FoundingMilliseconds { get; }

    public int Cells { get; }

    public int Changes { get; }

    public BlockPos Centre { get; }

    public int Span { get; }

    /// <summary>Where the water was last touched by the world outside it, if anywhere.</summary>
    public BlockPos? OutsideWake { get; }

    public long OutsideWakeTick { get; }
}
