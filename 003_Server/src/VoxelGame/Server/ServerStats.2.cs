/*
 * Gathers counters for one interval at a time and turns them into a periodic stats line. Begin
 * starts the first interval, and the Add calls feed it as ticks run. IsDue and IsBusy decide
 * whether a line is written, Summary formats it, and Reset starts the next interval. While _start
 * is NaN, IsDue stays false and nothing is reported.
 */
using System;
using System.Globalization;

namespace VoxelGame.Server;

/// <summary>
/// Counts for the statistics the server writes to its log: how the ticks are keeping up, how long each
/// update and each water step took, and what each player's connection carries.
/// </summary>
internal sealed class ServerStats
{
    /// <summary>
    /// NaN marks "not begun"; Reset replaces it with a time, after which Begin changes nothing.
    /// </summary>
    private double _start = double.NaN;
    private int _ticks;
    /// <summary>
    /// Holds only the largest update of the interval; IsBusy compares it with the 50 ms budget of a
    /// tick.
    /// </summary>
    private double _slowestUpdateMs;
    private int _waterSteps;
    private double _waterMs;
    private double _waterMostMs;
    /// <summary>
    /// A long, because it sums the changes of every water step in the interval.
    /// </summary>
    private long _waterChanges;

    /// <summary>Starts counting, once; every later one changes nothing.</summary>
    public void Begin(double now)
    {
        if (double.IsNaN(_start)) _start = now;
    }

    public void AddUpdate(double milliseconds) => _slowestUpdateMs = Math.Max(_slowestUpdateMs, milliseconds);
    public void AddTick() => _ticks++;

    public void AddWaterStep(double milliseconds, int changes)
    {
        _waterSteps++;
        // The total is kept so that Summary can divide it by _waterSteps for the average;
        // _waterMostMs keeps the single worst step.
        _waterMs += milliseconds;
        _waterMostMs = Math.Max(_waterMostMs, milliseconds);
        _waterChanges += changes;
    }

    /// <summary>Whether the interval has passed, so that a summary is due.</summary>
    public bool IsDue(double now, double interval) => !double.IsNaN(_start) && now - _start >= interval;

    /// <summary>The ticks that, at fifty a second, should have run in the interval but did not.</summary>
    public int DroppedTicks(double now) => Math.Max(0, (int)Math.Floor((now - _start) * 50d) - _ticks);

    /// <summary>
    /// Whether anything worth writing happened: a step of the water, a dropped tick, or an update that goes
    /// over the fifty-millisecond budget of a tick. An idle server writes nothing.
    /// </summary>
    public bool IsBusy(double now) => _waterSteps > 0 || DroppedTicks(now) > 0 || _slowestUpdateMs > 50d;

    /// <summary>The statistics for the interval, as a log line.</summary>
    public string Summary(double now)
    {
        CultureInfo english = CultureInfo.InvariantCulture;
        // At least a millisecond, so the per-second rates stay finite when Summary is called at
        // the moment the interval began.
        double seconds = Math.Max(0.001, now - _start);
        int dropped = DroppedTicks(now);
        // The expected tick count is shown as run plus dropped. Over 10 s, 500 ticks are due at
        // fifty a second; with 480 run, the line reads "480 of 500 ticks run (20 dropped)".
        string line = string.Format(english, "[Stats] Last {0:0.#} s: {1} of {2} ticks run ({3} dropped), slowest update {4:0} ms",
            seconds, _ticks, _ticks + dropped, dropped, _slowestUpdateMs);
        // The water part is left out when no step ran, which also keeps the average from dividing
        // by zero. With steps, 3000 changed cells over 10 s show as 300 a second.
        if (_waterSteps > 0)
            line += string.Format(english, "; water: {0} steps, {1:0.0} ms on average, {2:0.0} ms at most, {3:0} cells changed a second",
                _waterSteps, _waterMs / _waterSteps, _waterMostMs, _waterChanges / seconds);
        return line;
    }

    /// <summary>One player's part of the statistics: how much is sent, the round trip, and what is queued.</summary>
    public static string PlayerLine(string name, long bytesSent, double seconds, int roundTripMs,
        int packetsWaiting, int chunkRequestsWaiting) => string.Format(CultureInfo.InvariantCulture,
        "[Stats]   {0}: sent {1:0.0} KB/s, round trip {2} ms, {3} packets waiting to be sent, {4} chunk requests waiting",
        name, bytesSent / 1024d / Math.Max(0.001, seconds), roundTripMs, packetsWaiting, chunkRequestsWaiting);

    /// <summary>Starts a new interval.</summary>
    public void Reset(double now)
    {
        // The new interval starts at the time given, and every counter returns to zero, including
        // the slowest update.
        _start = now;
        _ticks = 0;
        _slowestUpdateMs = 0d;
        _waterSteps = 0;
        _waterMs = _waterMostMs = 0d;
        _waterChanges = 0L;
    }
}
