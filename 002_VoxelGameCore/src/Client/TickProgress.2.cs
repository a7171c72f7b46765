using System;

namespace VoxelGame.Core.Client;

// How far into one long thing the sim has played, anchored on the tick
// the server last confirmed and when that confirmation arrived.
public readonly struct TickProgress
{
    // The pace is given in thousandths, 1000 being normal, and clamped to
    // 0..2000.
    public TickProgress(
        int ticks,
        int neededTicks,
        float receivedAt,
        bool running = true,
        int speedPermille = 1000)
    {
        // Negative counts become 0. A NeededTicks of 0 then reads as finished.
        Ticks = Math.Max(0, ticks);
        NeededTicks = Math.Max(0, neededTicks);
        ReceivedAt = receivedAt;
        IsRunning = running;
        SpeedPermille = Math.Max(0, Math.Min(2000, speedPermille));
    }

    public int SpeedPermille { get; }

    public bool IsRunning { get; }

    public int Ticks { get; }

    public int NeededTicks { get; }

    public float ReceivedAt { get; }

    // Where the long thing stands now, between anchors too.
    public float FractionAt(float now)
    {
        // Nothing needed means already done, and there is no division by zero.
        if (NeededTicks == 0)
        {
            return 1f;
        }

        // A stopped source stands on the confirmed tick; a running one
        // counts the time since the anchor at its own pace.
        var played = Ticks + (IsRunning
            ? Math.Max(0f, now - ReceivedAt) / 0.02f * SpeedPermille / 1000f
            : 0f);

        // Capped at 1. For example, 30 of 60 ticks confirmed, read 0.2 s later at 1000 permille,
        // gives 30 + 10 = 40, a fraction of 0.67.
        return Math.Min(1f, played / NeededTicks);
    }
}
