using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace VoxelGame.Core;

/// <summary>
/// The world's one rate: simulation runs at 50 ticks per second, fixed and
/// independent of rendering.
/// </summary>
public static class SimulationTime
{
    /// <summary>Simulation ticks per second. Changing this changes how fast the world itself runs.</summary>
    public const int TicksPerSecond = 50;

    /// <summary>How much simulated world one tick represents, in seconds.</summary>
    public const float TickDuration = 1f / TicksPerSecond;

    /// <summary>
    /// The milliseconds elapsed since a <see cref="Stopwatch.GetTimestamp"/> taken when a phase of the
    /// tick began.
    /// </summary>
    /// <param name="stopwatchTimestamp">A <see cref="Stopwatch.GetTimestamp"/> from the start of the phase.</param>
    /// <remarks>
    /// Divides by <see cref="Stopwatch.Frequency"/> directly rather than running the span through
    /// <see cref="TimeSpan"/>, which would round it to 100ns ticks.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double MillisecondsSince(long stopwatchTimestamp)
        => (Stopwatch.GetTimestamp() - stopwatchTimestamp) * 1000.0 / Stopwatch.Frequency;
}
