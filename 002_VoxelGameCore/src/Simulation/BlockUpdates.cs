using System;
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// The ticks that change the world when you are not there: a tree growing, water settling, a torch
/// dying.
///
/// A tick is due at a time in this object's own clock, counted in ticks. The cells due for one
/// updater at one tick are kept as one set, and handed to that updater sorted from the bottom up
/// when the tick comes.
/// </summary>
public sealed class BlockUpdates
{
    private IBlockUpdater? _lastUpdater;
    private HashSet<BlockPos>? _lastSet;   // the set the last one named, so a run of one updater is itself one lookup
    /// <summary>
    /// -1 names no tick, since scheduling always aims at least one tick past a clock that starts at
    /// 0.
    /// </summary>
    private long _lastTick = -1;

    public BlockUpdates()
    {
    }

    /// <summary>
    /// One that schedules nothing outside the heights the world can hold.
    /// </summary>
    public BlockUpdates(HeightRange heights)
    {
        // MinY is inside and MaxY is outside the range; see Schedule.
        _minY = heights.MinY;
        _maxY = heights.MaxY;
    }

    /// <summary>How many ticks have run.</summary>
    public long Clock { get; private set; }
    /// <summary>
    /// Without heights, no cell is turned away.
    /// </summary>
    private readonly int _minY = int.MinValue;
    private readonly int _maxY = int.MaxValue;

    /// <summary>How many ticks are waiting, which a player can be told without asking every one of them.</summary>
    public int PendingCount { get; private set; }

    /// <summary>Adds an updater. Every updater is registered before anything is scheduled, since the
    /// sets are kept by the order of registration.</summary>
    public void Register(IBlockUpdater updater)
    {
        if (updater == null)
            throw new ArgumentNullException(nameof(updater));
        // The per-tick arrays are sized by the updater count when made, so an updater added later
        // would have no slot in them.
        if (_due.Count > 0)
            throw new InvalidOperationException("Register every updater before scheduling.");
        _updaters.Add(updater);
    }

    /// <summary>The ticks until the next whole multiple of <paramref name="period"/> of the clock,
    /// and a whole period if the clock stands on one now.</summary>
    public int TicksToNextMultipleOf(int period)
    {
        if (period < 1)
            throw new ArgumentOutOfRangeException(nameof(period), period, "A period is at least one tick.");
        // For example, clock 10 with period 4 gives 2, and clock 12 gives 4.
        return period - (int)(Clock % period);
    }

    private readonly List<IBlockUpdater> _updaters = new();
    private readonly Dictionary<long, HashSet<BlockPos>[]> _due = new();

    /// <summary>
    /// Emptied sets, to be used again.
    /// </summary>
    private readonly Stack<HashSet<BlockPos>> _freeSets = new();

    /// <summary>
    /// The order cells are handed to an updater in: by height, then by Z, then by X.
    /// </summary>
    public static readonly Comparison<BlockPos> BottomUp = (a, b) =>
    {
        if (a.Y != b.Y) return a.Y.CompareTo(b.Y);
        if (a.Z != b.Z) return a.Z.CompareTo(b.Z);
        return a.X.CompareTo(b.X);
    };

    /// <summary>The cells of one set, copied out so an updater can schedule while it runs.</summary>
    private readonly List<BlockPos> _batch = new();

    /// <summary>Ask for a tick at a place, <paramref name="delayTicks"/> from now.</summary>
    public void Schedule(IBlockUpdater updater, BlockPos cell, int delayTicks)
    {
        // Cells outside the heights are dropped without notice.
        if (cell.Y < _minY || cell.Y >= _maxY)
            return;
        // A delay under 1 becomes 1, so nothing lands on a tick already run. A cell scheduled
        // twice for one updater and tick counts once.
        if (CellsDue(updater, Clock + Math.Max(1, delayTicks)).Add(cell))
            PendingCount++;
    }

    /// <summary>Ask for a tick at a place and at each of its neighbours.</summary>
    public void ScheduleAround(IBlockUpdater updater, BlockPos cell, int delayTicks)
    {
        Schedule(updater, cell, delayTicks);
        foreach (var direction in BlockPos.AllSides)
            Schedule(updater, cell + direction, delayTicks);
    }

    /// <summary>Moves the clock on one tick and hands each updater what is due for it then.</summary>
    public void Tick()
    {
        Clock++;
        if (!_due.TryGetValue(Clock, out var sets))
            return;

        // The remembered set may be among those freed below, and adding to it would add to a
        // recycled set.
        _due.Remove(Clock);
        _lastTick = -1;   // the remembered set may be handed back below

        // Updaters run in the order they were registered.
        for (var index = 0; index < sets.Length; index++)
        {
            var set = sets[index];
            if (set == null)
                continue;

            // Taken off before the updater runs, so what it schedules is counted anew.
            PendingCount -= set.Count;
            // The updater may schedule again while it runs, so the set is copied out first:
            _batch.Clear();
            _batch.AddRange(set);
            set.Clear();
            // Freed before the update, so the updater's own scheduling can reuse it.
            _freeSets.Push(set);

            _batch.Sort(BottomUp);
            // The list is cleared for the next set, so an updater should not keep it after
            // returning.
            _updaters[index].Update(_batch);
        }
    }

    private HashSet<BlockPos> CellsDue(IBlockUpdater updater, long tick)
    {
        // The updater is compared by reference.
        if (tick == _lastTick && updater == _lastUpdater)
            return _lastSet!;

        var index = _updaters.IndexOf(updater);
        if (index < 0)
            throw new ArgumentException("The updater is not registered.", nameof(updater));

        if (!_due.TryGetValue(tick, out var sets))
        {
            sets = new HashSet<BlockPos>[_updaters.Count];
            _due.Add(tick, sets);
        }

        // An emptied set is reused before a new one is made.
        var set = sets[index] ??= _freeSets.Count > 0 ? _freeSets.Pop() : new HashSet<BlockPos>();
        _lastUpdater = updater;
        _lastTick = tick;
        _lastSet = set;
        return set;
    }
}
