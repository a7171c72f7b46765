/*
 * Gathers measurements over a window of time and formats them as log lines. Begin opens the first
 * window and the Add methods count into it. IsDue and IsBusy tell whether a report is wanted, and
 * Summary, SlowestWaterStep and FarWaterLine read the counts. Reset starts the next window with
 * zeroed counters and new baselines for the collector. Of all updates and water steps, only the
 * slowest of each is kept, not every one. PlayerLine and SaveLine are static and format data
 * passed in, sharing no state.
 */
using System.Globalization;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Server;

/// <summary>
/// Counts what the server does between two reports: the ticks run and dropped, the update that
/// took longest and its parts, the water's steps and the cells they changed, the census of still
/// water far away, and the memory and collections of the process.
/// </summary>
internal sealed class ServerStats
{
    /// <summary>
    /// NaN marks that no window has begun: Begin checks for it, and IsDue returns false while it
    /// holds.
    /// </summary>
    private double _start = double.NaN;

    private int _ticks;

    private UpdateParts _slowestUpdate;

    private int _waterSteps;

    private double _waterMs;

    private double _waterMostMs;

    private long _waterChanges;

    private WaterStepSummary _slowestStep;

    private double _slowestStepPauseMs;

    private long _slowestStepTick;

    /// <summary>
    /// The census FarWaterLine compares with. Only a Reset given a census sets it, so it stays
    /// unset until then.
    /// </summary>
    private FarWaterCensus _farBefore;

    /// <summary>
    /// Collection counts and total pause time taken when the window began; the memory report prints
    /// the differences from them.
    /// </summary>
    private int _gen0;

    private int _gen1;

    private int _gen2;

    private TimeSpan _paused;

    /// <summary>Sets where this report's window begins; the first anything is counted is the first this is told.</summary>
    public void Begin(double now)
    {
        // Only the first call opens a window; later calls leave the running window alone.
        if (double.IsNaN(_start))
            Reset(now);
    }

    /// <summary>Accounts for one of the server's updates, of which the slowest is the one that counts.</summary>
    public void AddUpdate(UpdateParts parts)
    {
        // Strictly greater, so the first of several equally slow updates stays, and a 0 ms update
        // never replaces the zeroed default.
        if (parts.Total > _slowestUpdate.Total)
            _slowestUpdate = parts;
    }

    /// <summary>Counts one game tick among those the window has.</summary>
    public void AddTick() => _ticks++;

    /// <summary>Accounts for a step the water took: how long it took, how the step split its time, and the cells it changed.</summary>
    public void AddWaterStep(WaterStepSummary step, int changes, long tick, double pausedMs)
    {
        _waterSteps++;
        _waterMs += step.Milliseconds;
        // The first step is always taken, even one of 0 ms, which comparing against the zeroed
        // maximum alone would skip; after that only a strictly slower step replaces it.
        if (_waterSteps == 1 || step.Milliseconds > _waterMostMs)
        {
            _waterMostMs = step.Milliseconds;
            _slowestStep = step;
            _slowestStepPauseMs = pausedMs;
            _slowestStepTick = tick;
        }
        _waterChanges += changes;
    }

    /// <summary>Whether a window of this length has passed by <paramref name="now"/>.</summary>
    public bool IsDue(double now, double interval) => !double.IsNaN(_start) && now - _start >= interval;

    /// <summary>How many ticks the updates put off for want of time, in the game's fifty of one second each.</summary>
    public int DroppedTicks(double now) => Math.Max(0, (int)Math.Floor((now - _start) * 50) - _ticks);

    /// <summary>
    /// Whether there was enough going on to be worth telling, so an empty world does not write a
    /// line of settled water every minute forever. A server that had to put ticks off is never
    /// quiet; one whose slowest update was long is not either, for the same reason.
    /// </summary>
    public bool IsBusy(double now) => _waterSteps > 0 || DroppedTicks(now) > 0 || _slowestUpdate.Total > 50;

    /// <summary>Everything counted, as one line for the server's log.</summary>
    public string Summary(double now, int tilesAwake, int tilesInModel, int chunksLoaded)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        // Clamped to a millisecond, so the rates below never divide by zero when a window is
        // reported as soon as it begins.
        double seconds = Math.Max(0.001, now - _start);
        // Dropped ticks are those the elapsed time called for, at fifty a second, less those
        // counted. After 60 s, 3000 are due, so 2950 run means 50 dropped; the count is floored
        // and never goes below zero.
        int dropped = DroppedTicks(now);
        string report = string.Format(c,
            "[Stats] Last {0:0.#} s: {1} of {2} ticks run ({3} dropped), slowest update {4:0} ms (its ticks {5:0}, of them the water {6:0} and a save taken {7:0}; sent {8:0})",
            seconds, _ticks, _ticks + dropped, dropped,
            _slowestUpdate.Total, _slowestUpdate.Ticks, _slowestUpdate.Water, _slowestUpdate.SaveTaken, _slowestUpdate.Sent);
        // The water part appears only when a step was counted, which also keeps the average from
        // dividing by zero.
        if (_waterSteps > 0)
            report += string.Format(c,
                "; water: {0} steps, {1:0.0} ms on average, {2:0.0} ms at most, {3:0} cells changed a second, {4} of {5} tiles awake",
                _waterSteps, _waterMs / _waterSteps, _waterMostMs, _waterChanges / seconds, tilesAwake, tilesInModel);
        report += string.Format(c, "; {0} chunks loaded; {1}", chunksLoaded, Memory());
        return report;
    }

    /// <summary>Where the process's memory goes: the heap the collector has, the working set, and the collections since the window began.</summary>
    private string Memory()
        => string.Format(CultureInfo.InvariantCulture,
            "memory {0:0.0} GB heap, {1:0.0} GB in all; collections {2}/{3}/{4}, paused {5:0} ms",
            GC.GetTotalMemory(forceFullCollection: false) / (double)(1L << 30),
            Environment.WorkingSet / (double)(1L << 30),
            GC.CollectionCount(0) - _gen0, GC.CollectionCount(1) - _gen1, GC.CollectionCount(2) - _gen2,
            (GC.GetTotalPauseDuration() - _paused).TotalMilliseconds);

    /// <summary>
    /// The step that took longest this window and where its time went; null when no step took as
    /// long as <paramref name="thresholdMs"/>.
    /// </summary>
    public string? SlowestWaterStep(double thresholdMs)
    {
        // Null when no step was counted or the slowest fell short of the threshold; with a
        // threshold of 0, any window with a step is reported.
        if (_waterSteps == 0 || _waterMostMs < thresholdMs)
            return null;
        WaterStepSummary step = _slowestStep;
        // The rest is the step's time outside the four named parts, clamped at zero when printed.
        double rest = step.Milliseconds - step.FoundingMilliseconds - step.CallUpMilliseconds - step.ModelMilliseconds - step.PictureMilliseconds;
        return string.Format(CultureInfo.InvariantCulture,
            "[Water] The slowest step {0:0} ms at tick {1}: taken over {2:0}, the threads called up {3:0}, the model {4:0}, the picture {5:0}, the rest {6:0}; {7} tiles awake; the collector paused {8:0} ms in its tick",
            step.Milliseconds, _slowestStepTick,
            step.FoundingMilliseconds, step.CallUpMilliseconds, step.ModelMilliseconds, step.PictureMilliseconds, Math.Max(0, rest),
            step.Cells, _slowestStepPauseMs);
    }

    /// <summary>The census of still water far away, compared with the one the window began with.</summary>
    public string FarWaterLine(FarWaterCensus census)
    {
        // Describe is given the census the window began with. The first character of its text is
        // replaced by a capital T, which makes it a line indented under the stats line.
        string describes = census.Describe(_farBefore);
        return "[Stats]   T" + describes[1..];
    }

    /// <summary>One player's line for the log: how much was sent to them, where they stood, and whether they were kept up with.</summary>
    public static string PlayerLine(string name, ChunkPos? chunk, long bytesSent, double seconds, int roundTripMs, int packetsWaiting, int chunkRequestsWaiting)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        // The chunk part is left out entirely when no chunk is given.
        string where = chunk.HasValue ? string.Format(c, " at chunk ({0}, {1})", chunk.Value.X, chunk.Value.Z) : string.Empty;
        // For example, 512000 bytes over 10 s gives 512000 / 1024 / 10 = 50.0 KB/s; seconds is
        // clamped at a millisecond, as in Summary.
        return string.Format(c,
            "[Stats]   {0}{1}: sent {2:0.0} KB/s, round trip {3} ms, {4} packets waiting to be sent, {5} chunk requests waiting",
            name, where, bytesSent / 1024.0 / Math.Max(0.001, seconds), roundTripMs, packetsWaiting, chunkRequestsWaiting);
    }

    /// <summary>What a save wrote and how long it took.</summary>
    public static string SaveLine(SaveGame.SaveTimes save)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        // The total time printed is Prepared plus Written, and bytes are divided by 1048576 for
        // MB, so 5242880 bytes print as 5.0.
        return string.Format(c,
            "{0} ({1} changed chunks, {2} players, {3} of the water's tiles) in {4:0} ms: taken {5:0} on the game's thread, written {6:0} beside it ({7} files, {8:0.0} MB; {9})",
            save.AtLeave ? "Saved as a player left" : "Autosaved", save.Chunks, save.Players, save.WaterTiles,
            save.Prepared + save.Written, save.Prepared, save.Written, save.Files, save.Bytes / 1048576.0, save.Write);
    }

    /// <summary>
    /// Begins a new window, taking <paramref name="far"/> as the census the next one compares
    /// against; left out, the census compared against stays as it was.
    /// </summary>
    public void Reset(double now, FarWaterCensus? far = null)
    {
        // Every counter returns to zero and the collector baselines are taken again, so the next
        // Summary covers only the new window.
        _start = now;
        // When no census is given, the previous one stays as the baseline.
        if (far is not null)
            _farBefore = far;
        _ticks = 0;
        _slowestUpdate = default;
        _waterSteps = 0;
        _waterMs = _waterMostMs = 0;
        _waterChanges = 0;
        _slowestStep = default;
        _slowestStepPauseMs = 0;
        _slowestStepTick = 0;
        _gen0 = GC.CollectionCount(0);
        _gen1 = GC.CollectionCount(1);
        _gen2 = GC.CollectionCount(2);
        _paused = GC.GetTotalPauseDuration();
    }

    /// <summary>What one pass of the server's update had to do; the slowest one is kept.</summary>
    public struct UpdateParts
    {
        /// <summary>Everything the pass did, in milliseconds.</summary>
        public double Total;

        /// <summary>The part of it that is the game's ticks.</summary>
        public double Ticks;

        /// <summary>The water's share of the ticks.</summary>
        public double Water;

        /// <summary>The part a save took.</summary>
        public double SaveTaken;

        /// <summary>The part that was sending the players what the ticks changed.</summary>
        public double Sent;
    }
}
