using System;

namespace VoxelGame.Core.Client;

/// <summary>
/// One stage of a machine's work, as the screens see it: how far along it is, whether it is
/// running at all, and how fast. Between the events that report it, the fraction runs on at
/// the server's tick rate (fifty ticks a second) from the moment each arrives. While the
/// machine is not running the fill rests where it was.
/// </summary>
public readonly struct TickProgress
{
    public TickProgress(int ticks, int neededTicks, float receivedAt, bool running = true,
        int speedPermille = 1000)
    {
        // Negative counts are taken as zero.
        Ticks = Math.Max(0, ticks);
        NeededTicks = Math.Max(0, neededTicks);
        ReceivedAt = receivedAt;
        IsRunning = running;
        // The speed is clamped to 0..2000. At 0 the fill stays put even while running.
        SpeedPermille = Math.Max(0, Math.Min(2000, speedPermille));
    }

    /// <summary>
    /// Work per tick, in parts per thousand: 1000 is normal, 2000 double speed, clamped to
    /// that range.
    /// </summary>
    public int SpeedPermille { get; }

    public bool IsRunning { get; }

    public int Ticks { get; }

    public int NeededTicks { get; }

    public float ReceivedAt { get; }

    /// <summary>
    /// How far along the stage is at the given moment: the count at arrival, running on at
    /// the tick rate and speed from then while running, up to what the stage needs. Both
    /// times are on the same timeline. An empty stage is one already complete.
    /// </summary>
    public float FractionAt(float now)
    {
        // A stage that needs no ticks reads as complete, which also keeps the division below from
        // dividing by zero.
        if (NeededTicks == 0)
        {
            return 1f;
        }

        // Time before arrival counts as none. Example: 20 ticks at arrival, 0.1 s later at 1000,
        // gives 25 of 50 needed, so 0.5.
        float elapsed = Ticks
            + (IsRunning ? Math.Max(0f, now - ReceivedAt) / 0.02f * SpeedPermille / 1000f : 0f);
        return Math.Min(1f, elapsed / NeededTicks);
    }
}
