using System;

namespace VoxelGame.Core;

/// <summary>
/// Decides how many simulation ticks should run for the time that has passed, banking what is left over
/// so no simulated time is lost between frames - the standard fixed-step loop.
/// </summary>
/// <remarks>
/// Deliberately clock-agnostic: the caller passes how many seconds have passed, so the loop stays
/// testable and the engine project owns the actual clock. The client reads
/// <see cref="Alpha"/> when interpolating what it draws between two simulation states.
/// </remarks>
public sealed class TickClock
{
    /// <summary>
    /// Seconds banked but not yet simulated. After Advance returns it is always less than one tick,
    /// which keeps Alpha below 1.
    /// </summary>
    private float _accumulator;

    /// <summary>Creates a clock that runs at most <paramref name="maxTicksPerAdvance"/> ticks per call to <see cref="Advance"/>.</summary>
    public TickClock(int maxTicksPerAdvance)
    {
        if (maxTicksPerAdvance < 1)
            throw new ArgumentOutOfRangeException(nameof(maxTicksPerAdvance), "At least one tick must be allowed.");
        MaxTicksPerAdvance = maxTicksPerAdvance;
    }

    /// <summary>
    /// The largest number of ticks a single frame will simulate. A longer gap - a debugger pause, the
    /// window being dragged, the machine coming back from sleep - would otherwise be answered by a
    /// simulation burst that stalls the very frame it was meant to catch up in.
    /// </summary>
    public int MaxTicksPerAdvance { get; }

    /// <summary>Ticks dropped by the cap so far.</summary>
    public long DroppedTicks { get; private set; }

    /// <summary>
    /// How far between the last simulation state and the next the moment being drawn falls, from
    /// 0 (just simulated) up to but not including 1 (the next tick's worth banked).
    /// </summary>
    public float Alpha => _accumulator / SimulationTime.TickDuration;

    /// <summary>
    /// Banks <paramref name="deltaSeconds"/> and returns the whole number of ticks to run, capped at
    /// <see cref="MaxTicksPerAdvance"/>.
    /// </summary>
    /// <remarks>
    /// Capping drops the excess backlog rather than running it later: catching up would mean replaying a
    /// stall on top of already being late.
    /// </remarks>
    public int Advance(float deltaSeconds)
    {
        // Zero, negative and NaN gaps bank nothing and run no ticks.
        if (!(deltaSeconds > 0f))
            return 0; // also rejects NaN: NaN > 0 is false

        _accumulator += deltaSeconds;

        // A backlog past the cap is dropped in one step, not drained a tick at a time: after days
        // asleep that would loop millions of times, and once a tick is below the float's
        // precision the subtraction is lost and the loop never ends.
        var beyond = Math.Floor(_accumulator / (double)SimulationTime.TickDuration) - MaxTicksPerAdvance;
        if (beyond > 0)
        {
            DroppedTicks += (long)beyond;
            _accumulator = (float)(_accumulator - beyond * SimulationTime.TickDuration);
        }

        var ticks = 0;
        // Drains whole ticks one at a time. For example, 0.05 s banked gives 2 ticks of 0.02 s and
        // leaves 0.01 s, so Alpha reads 0.5.
        while (_accumulator >= SimulationTime.TickDuration)
        {
            _accumulator -= SimulationTime.TickDuration;
            ticks++;
        }

        // Ticks beyond the cap were already dropped or drained above, so they are dropped, not
        // deferred. With a cap of 5, a 0.2 s gap drops 5 ticks and runs 5.
        DroppedTicks += Math.Max(0, ticks - MaxTicksPerAdvance);
        return Math.Min(ticks, MaxTicksPerAdvance);
    }
}
