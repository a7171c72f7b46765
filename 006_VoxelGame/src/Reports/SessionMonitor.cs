/*
 * Runs a hidden, scene-surviving component that records every frame's length and writes
 * performance lines into the Unity log, while static helpers build the same kinds of text for a
 * report. Update feeds the shared frame buffer, then, only once the world is initialized, logs
 * hitches with a quiet window, gathers slow water steps, logs each new far-water census and writes
 * a minute's figures. The minute's main-thread and simulation times come from running totals: a
 * baseline is taken when the fields hold -1, and each minute logs the difference and moves the
 * baseline forward. A scene load resets these baselines and windows.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using VoxelGame.App;
using VoxelGame.Audio;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.World;
using VoxelGame.Networking;
using VoxelGame.UI;
using VoxelGame.World;

namespace VoxelGame.Reports
{
    /// <summary>
    /// Writes what a report needs to judge the game's performance into the log. A frame of
    /// HitchSeconds or more is logged as it happens, with what was in the world. A minute's figures
    /// are logged every minute, together with the main thread and simulation times. Slow water steps,
    /// changes of the settings and, when the game is reported, its whole state are written too.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SessionMonitor : MonoBehaviour
    {
        /// <summary>
        /// Static so that DescribeState, itself static, can summarize the same frames Update adds,
        /// for the last StateSeconds rather than the last minute.
        /// </summary>
        static readonly FrameStats Frames = new FrameStats(65536);
        /// <summary>
        /// Reset in Begin; DescribeState subtracts it from the current time to write how long the
        /// game has run.
        /// </summary>
        static DateTime s_started = DateTime.Now;

        /// <summary>
        /// Set from outside; Update reads it only after InGame has checked it, and the report
        /// methods test it before use.
        /// </summary>
        public static GameBootstrap Game { get; set; }

        /// <summary>
        /// A frame this long or longer is a hitch; 0.3 s qualifies, 0.2 s does not.
        /// </summary>
        public const float HitchSeconds = 0.25f;
        /// <summary>
        /// After a logged hitch, or a scene load, further hitches go unlogged for this long, so one
        /// stall does not fill the log.
        /// </summary>
        public const float HitchQuietSeconds = 5f;
        public const float PerfSeconds = 60f;
        public const float StateSeconds = 10f;
        /// <summary>
        /// Only written into the [Water] line here, as the length every counted step reached.
        /// </summary>
        public const double SlowWaterStepMilliseconds = 10;
        /// <summary>
        /// Smallest gap between two [Water] lines; slow steps found in between are added to the
        /// next one.
        /// </summary>
        public const float WaterQuietSeconds = 10f;

        /// <summary>
        /// When the next minute's [Perf] line is due, in unscaled time.
        /// </summary>
        float _nextPerf;
        float _quietUntil;
        int _slowWaterSteps;
        /// <summary>
        /// Kept only while _slowWaterSteps is above zero; the first slow step after a log replaces
        /// it.
        /// </summary>
        WaterStepSummary _slowestWaterStep;
        float _waterQuietUntil;
        /// <summary>
        /// When the current run of slow water steps began, so the line can say over how many
        /// seconds they came.
        /// </summary>
        float _waterSince;
        /// <summary>
        /// The census object last written, compared by reference, so a census is logged once.
        /// </summary>
        FarWaterCensus _farWaterLogged;
        /// <summary>
        /// Running totals at the start of the current minute; -1 means no baseline yet, and Update
        /// then takes one instead of logging.
        /// </summary>
        double _perfSimulationMs;
        double _perfWaterMs;
        double _perfChunksMs;
        double _perfSheetMs;
        long _perfDroppedTicks;
        float _perfSince;

        /// <summary>
        /// Runs once the assemblies are loaded, before the first scene, so the monitor exists
        /// before any scene event it listens for.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void Begin()
        {
            s_started = DateTime.Now;
            // Both statics restart here so the running time and the frame summaries count from
            // this start.
            Frames.Clear();
            // In batch mode there is neither a start line nor a monitor.
            if (Application.isBatchMode) return;
            Debug.Log(StartSummary());
            var go = new GameObject("Session Monitor") { hideFlags = HideFlags.HideInHierarchy };
            // Kept across scene loads, so OnSceneLoaded fires for every later scene and the frame
            // buffer keeps filling.
            DontDestroyOnLoad(go);
            go.AddComponent<SessionMonitor>();
        }

        void OnEnable()
        {
            // Each subscription is undone in OnDisable, so a disabled monitor logs nothing and is
            // not held by the static events.
            ViewDistanceSetting.Changed += OnViewDistance;
            FrameRateSetting.Changed += OnFrameRate;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnDisable()
        {
            ViewDistanceSetting.Changed -= OnViewDistance;
            FrameRateSetting.Changed -= OnFrameRate;
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// Logged when they are changed, so that when one is wondered about later, it is there.
        static void OnViewDistance(int chunks) => Debug.Log("[Settings] View distance " + chunks + " chunks.");
        /// <summary>
        /// A limit of zero or less is written as "unlimited" by FrameRateText.
        /// </summary>
        static void OnFrameRate(int limit) => Debug.Log("[Settings] FPS limit " + FrameRateText(limit) + ".");

        /// A fresh scene, so a fresh measurement.
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Debug.Log("[Game] Scene " + scene.name + " loaded.");
            // The first minute's line comes a full PerfSeconds after the load, and hitches from
            // the load itself fall inside the quiet window.
            _nextPerf = Time.unscaledTime + PerfSeconds;
            _quietUntil = Time.unscaledTime + HitchQuietSeconds;
            _slowWaterSteps = 0;
            _farWaterLogged = null;
            // Marks the totals as without a baseline, so the next in-game Update takes new ones;
            // _perfSheetMs is retaken in the same call.
            _perfSimulationMs = _perfWaterMs = _perfChunksMs = -1;
        }

        void Update()
        {
            float lastFrameTime = Time.unscaledDeltaTime;
            // Added before the InGame check, so menus and loading screens also count in the frames
            // a report summarizes.
            Frames.Add(lastFrameTime);
            if (!InGame()) return;

            float now = Time.unscaledTime;
            // With a 0.3 s frame at time 100 the hitch is logged and _quietUntil becomes 105;
            // another long frame at 103 is not logged.
            if (lastFrameTime >= HitchSeconds && now >= _quietUntil)
            {
                _quietUntil = now + HitchQuietSeconds;
                Debug.Log(string.Format(CultureInfo.InvariantCulture, "[Hitch] A frame of {0:0} ms; {1}", lastFrameTime * 1000, Context(waterStep: true)));
            }

            WatchWater(now);
            WatchFarWater();

            bool singlePlayer = IsSinglePlayer();
            if (_perfSimulationMs < 0)
            {
                // Taken on the first in-game frame after a start or scene load, so the first
                // [Perf] line measures only time spent in this world.
                TakeMainThreadTimes(out _perfSimulationMs, out _perfWaterMs, out _perfChunksMs, out _perfSheetMs);
                _perfDroppedTicks = singlePlayer ? Game.Host.DroppedTicks : 0L;   // A network game has no simulation to drop.
                if (singlePlayer) Game.Host.TakeSlowestTick();                 // Discards the start-up tick, its milliseconds counting none of the world under play.
                _perfSince = now;
            }
            if (now >= _nextPerf)
            {
                // Moved forward from now, not from the old due time, so a late frame does not
                // bring the next line early.
                _nextPerf = now + PerfSeconds;
                TakeMainThreadTimes(out double simulationMs, out double waterMs, out double chunksMs, out double sheetMs);
                double slowest = singlePlayer ? Game.Host.TakeSlowestTick() : 0;
                long droppedTicks = singlePlayer ? Game.Host.DroppedTicks : 0L;
                // Each total becomes a delta over the minute: simulation at 1200 ms at the
                // baseline and 4200 ms now gives 3000 ms, which MainThreadSplit divides by about
                // 60 s into 50.0 ms a second.
                string split = MainThreadSplit(simulationMs - _perfSimulationMs, waterMs - _perfWaterMs, chunksMs - _perfChunksMs, sheetMs - _perfSheetMs, now - _perfSince, singlePlayer, slowest, droppedTicks - _perfDroppedTicks);
                _perfSimulationMs = simulationMs; _perfWaterMs = waterMs; _perfChunksMs = chunksMs; _perfSheetMs = sheetMs;
                _perfDroppedTicks = droppedTicks; _perfSince = now;

                // The baselines have already moved on, so when TrySummarize finds nothing the
                // minute is skipped, not carried into the next.
                if (Frames.TrySummarize(PerfSeconds, out int count, out float seconds, out float average, out float p95, out float worst))
                    Debug.Log(string.Format(CultureInfo.InvariantCulture, "[Perf] The last minute: {0:0} fps on average, p95 {1:0.0} ms, worst {2:0} ms ({3} frames); {4}; {5}", average, p95, worst, count, split, Context(waterStep: false)));
            }
        }

        /// <summary>
        /// True only for a single player game whose host exists and is connected; the water and
        /// simulation figures are read only then.
        /// </summary>
        static bool IsSinglePlayer() => Game.CurrentConnectionMode == GameBootstrap.ConnectionMode.SinglePlayer && Game.Host != null && Game.Host.IsConnected;

        /// <summary>
        /// Every value is a running total since its source began counting; callers subtract two
        /// readings to get a span's time.
        /// </summary>
        static void TakeMainThreadTimes(out double simulation, out double water, out double chunks, out double sheet)
        {
            bool single = IsSinglePlayer();
            simulation = single ? Game.Host.SimulationMilliseconds : 0;
            water = single ? Game.Host.Stats.WaterStepMillisecondsTotal : 0;
            chunks = Game.World.MainThreadBuildMs;
            var surface = Game.World.GetComponent<WaterSurfaceView>();
            // A world without a WaterSurfaceView counts no time for the sheet.
            sheet = surface != null ? surface.BuildMilliseconds : 0;
        }

        /// <summary>
        /// The minute's times as milliseconds a second: the simulation on its own thread, when the game runs
        /// one, and the chunks and the water's sheet built on the main thread.
        /// </summary>
        public static string MainThreadSplit(double simulationMs, double waterMs, double chunksMs, double sheetMs, float seconds, bool singlePlayer, double slowestTickMs = 0, long droppedTicks = 0)
        {
            // The floor of 0.001 s keeps a zero or negative span from dividing by zero; 300 ms of
            // chunks over 60 s writes 5.0 ms.
            float spanSeconds = Mathf.Max(seconds, 0.001f);
            // A network game runs no local simulation, so only the main thread's work is written.
            if (!singlePlayer) return string.Format(CultureInfo.InvariantCulture, "main thread a second: chunks {0:0.0} ms, water's sheet {1:0.0} ms",
                chunksMs / spanSeconds, sheetMs / spanSeconds);

            // Written only when ticks were dropped: one writes "1 tick dropped", more write
            // "ticks".
            string dropped = droppedTicks > 0
                ? string.Format(CultureInfo.InvariantCulture, "; {0} {1} dropped",
                    droppedTicks, droppedTicks == 1 ? "tick" : "ticks")
                : string.Empty;

            // The slowest tick is not divided by the span, since it is the length of one tick, not
            // a total.
            return string.Format(CultureInfo.InvariantCulture, "a second: simulation {0:0.0} ms on its thread (water {1:0.0} ms; the slowest tick {2:0.0} ms{3}), main thread chunks {4:0.0} ms, water's sheet {5:0.0} ms",
                simulationMs / spanSeconds, waterMs / spanSeconds, slowestTickMs, dropped, chunksMs / spanSeconds, sheetMs / spanSeconds);
        }

        /// Gathers the water steps that took SlowWaterStepMilliseconds or more and logs them, the slowest
        /// described, at most once every WaterQuietSeconds.
        void WatchWater(float now)
        {
            if (!IsSinglePlayer()) return;

            var stats = Game.Host.Stats;

            // Returns how many slow steps it reports this frame and describes the slowest of them;
            // they are added into this monitor's own count.
            int slow = Game.Host.TakeSlowWaterSteps(out WaterStepSummary slowest);
            if (slow > 0)
            {
                // The first slow step after a log starts the window the line reports on.
                if (_slowWaterSteps == 0) _waterSince = now;
                if (_slowWaterSteps == 0 || slowest.Milliseconds > _slowestWaterStep.Milliseconds) _slowestWaterStep = slowest;
                _slowWaterSteps += slow;
            }

            // Nothing is logged until a slow step has been gathered and the quiet window has
            // passed.
            if (_slowWaterSteps == 0 || now < _waterQuietUntil) return;

            Vector3? player = Game.Player != null ? Game.Player.transform.position : null;
            Debug.Log(string.Format(CultureInfo.InvariantCulture, "[Water] {0} {1} of {2:0} ms or more within {3:0} s, the slowest {4}",
                _slowWaterSteps, _slowWaterSteps == 1 ? "step" : "steps",
                SlowWaterStepMilliseconds, Mathf.Max(1f, now - _waterSince),
                DescribeWaterStep(_slowestWaterStep, stats.CurrentTick, stats.WaterElementsAsleep, player)));

            // Only the count is cleared; the next slow step replaces _slowestWaterStep because the
            // count is then zero.
            _slowWaterSteps = 0;
            _waterQuietUntil = now + WaterQuietSeconds;
        }

        /// Logs every census of the far water that has not been logged yet.
        void WatchFarWater()
        {
            if (!IsSinglePlayer()) return;

            var stats = Game.Host.Stats;
            // A new census is a new object, so reference equality tells whether this one has been
            // written already.
            if (stats.FarWater == null || ReferenceEquals(stats.FarWater, _farWaterLogged)) return;
            _farWaterLogged = stats.FarWater;

            var census = stats.FarWater;
            var before = stats.FarWaterBefore;
            Vector3? player = Game.Player != null ? Game.Player.transform.position : null;
            Debug.Log(FarWaterLine(census, before, player));
        }

        /// <summary>
        /// The log line that says what the water away from the player did.
        /// </summary>
        public static string FarWaterLine(FarWaterCensus census, FarWaterCensus before, Vector3? player)
        {
            // The chunk is the position divided by 16 and floored: x = -1 is chunk -1, x = 17 is
            // chunk 1.
            string where = player != null ? string.Format(CultureInfo.InvariantCulture,
                ", the player at chunk ({0}, {1})",
                Mathf.FloorToInt(player.Value.x / 16f),
                Mathf.FloorToInt(player.Value.z / 16f)) : string.Empty;
            return "[Water] The last minute" + where + ": " + census.Describe(before);
        }

        /// <summary>What the game brings back to when it is asked, for the report's snapshot.</summary>
        public static string FarWaterState(FarWaterCensus census, FarWaterCensus before, long currentTick)
        {
            // With no census the line says so instead of describing one.
            if (census == null) return "Far water: no census yet (the first a minute into the game)";

            // Negative tick gaps count as zero; dividing by 50 turns ticks into seconds, so 500
            // ticks writes 10 s.
            double ticksSince = Math.Max(0, currentTick - census.Tick);
            return string.Format(CultureInfo.InvariantCulture, "Far water, taken {0:0} s before: {1}",
                ticksSince / 50d, census.Describe(before));
        }

        /// <summary>
        /// One logged water step: how long it took, how many elements were stepped and how many cells
        /// changed, where in the world and how far from the player, and when it was last woken from outside.
        /// </summary>
        public static string DescribeWaterStep(WaterStepSummary step, long currentTick, int asleep, Vector3? player)
        {
            var text = new StringBuilder();
            text.AppendFormat(CultureInfo.InvariantCulture, "{0:0.0} ms (step {1}", step.Milliseconds, step.Step);
            // Left out below 0.05 ms, which the 0.0 format would write as 0.0.
            if (step.FoundingMilliseconds >= 0.05)
                text.AppendFormat(CultureInfo.InvariantCulture, ", {0:0.0} ms of it taking the world's water over", step.FoundingMilliseconds);
            text.AppendFormat(CultureInfo.InvariantCulture, "; the threads called up {0:0.0} ms, the model {1:0.0}, the picture {2:0.0}", step.CallUpMilliseconds, step.ModelMilliseconds, step.PictureMilliseconds);
            text.AppendFormat(CultureInfo.InvariantCulture, "): {0} elements stepped, {1} cells changed", step.Cells, step.Changes);
            // Where the step happened is written only when it changed any cells.
            if (step.Changes > 0)
            {
                text.AppendFormat(CultureInfo.InvariantCulture, ", round ({0}, {1}, {2}) over {3} blocks",
                    step.Centre.X, step.Centre.Y, step.Centre.Z, step.Span);
                if (player != null)
                    text.AppendFormat(CultureInfo.InvariantCulture, ", {0:0} blocks from the player",
                        Vector2.Distance(new Vector2(step.Centre.X + 0.5f, step.Centre.Z + 0.5f), new Vector2(player.Value.x, player.Value.z)));
            }
            text.AppendFormat(CultureInfo.InvariantCulture, "; {0} elements asleep", asleep);
            if (step.OutsideWake != null)
                text.AppendFormat(CultureInfo.InvariantCulture, "; last woken from outside at ({0}, {1}, {2}), {3:0} s before",
                    step.OutsideWake.Value.X, step.OutsideWake.Value.Y, step.OutsideWake.Value.Z,
                    Math.Max(0, currentTick - step.OutsideWakeTick) / 50d);
            else
                text.Append("; not woken from outside since the world was loaded");
            return text.ToString();
        }

        static bool InGame() => Game != null && Game.World != null && Game.World.IsInitialized;

        static string Context(bool waterStep)
        {
            // Out of a game only the memory is written, since the chunk counts need an initialized
            // world.
            if (!InGame()) return Memory();
            return Chunks(waterStep) + "; " + Memory();
        }

        static string Chunks(bool waterStep)
        {
            var world = Game.World;
            var text = new StringBuilder(string.Format(CultureInfo.InvariantCulture,
                "chunks {0} loaded, {1} pending ({2} asked of the server), {3} to draw",
                world.LoadedChunkCount, world.PendingChunkCount, world.RequestsInFlight, world.ChunksWaitingToBeDrawn));

            // The water step time exists only with a local single player host.
            if (waterStep && IsSinglePlayer())
                text.AppendFormat(CultureInfo.InvariantCulture, "; water step {0:0.0} ms", Game.Host.Stats.LastWaterStepMilliseconds);
            return text.ToString();
        }

        /// <summary>
        /// GetTotalMemory(false) reads the managed heap without forcing a collection first.
        /// </summary>
        static string Memory()
            => string.Format(CultureInfo.InvariantCulture, "memory {0} MB managed, {1} MB allocated by Unity",
                Mb(GC.GetTotalMemory(false)), Mb(Profiler.GetTotalAllocatedMemoryLong()));

        /// <summary>
        /// The line the log starts with: the build, the machine under the game, the settings and the
        /// arguments the game was started with.
        /// </summary>
        public static string StartSummary()
        {
            var text = new StringBuilder("[Start] ");
            AppendBuild(text);
            // AppendBuild ends without a newline, while the system and settings lines end with one
            // each.
            text.Append('\n');
            AppendSystem(text);
            AppendSettings(text);
            string[] arguments = Environment.GetCommandLineArgs();
            // The first argument is the program itself, so it is skipped and nothing is written
            // when it is the only one.
            if (arguments.Length > 1)
                text.Append("Arguments: ").Append(string.Join(" ", arguments, 1, arguments.Length - 1)).Append('\n');
            // Only the last line's newline is trimmed, so the log entry does not end in a blank
            // line.
            return text.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// The game's state when it is reported: the build, how long it has run, the machine, the settings,
        /// the last seconds of frames, the memory, the scene and the open window, and the game being played.
        /// </summary>
        public static string DescribeState()
        {
            var text = new StringBuilder();
            // A failure partway keeps everything already written and notes the exception's type,
            // and the closing marker is still appended after it.
            try
            {
                text.AppendFormat(CultureInfo.InvariantCulture, "=== The game when reported, {0:yyyy-MM-dd HH:mm:ss} ===\n", DateTime.Now);
                AppendBuild(text);
                var running = DateTime.Now - s_started;
                // Whole hours are written without wrapping, so 26 hours, 5 minutes and 3 seconds
                // writes 26:05:03.
                text.AppendFormat(CultureInfo.InvariantCulture, ", running {0:00}:{1:00}:{2:00}\n", (int)running.TotalHours, running.Minutes, running.Seconds);
                AppendSystem(text);
                AppendSettings(text);
                // Summarizes the last StateSeconds of frames; when TrySummarize returns false the
                // frames line is left out.
                if (Frames.TrySummarize(StateSeconds, out int count, out float seconds, out float average, out float p95, out float worst))
                    text.AppendFormat(CultureInfo.InvariantCulture, "Frames, the last {0:0} s: {1:0} fps on average, p95 {2:0.0} ms, worst {3:0} ms ({4} frames)\n", seconds, average, p95, worst, count);
                text.Append("Memory: ").Append(Memory()).Append('\n');
                var windows = UnityEngine.Object.FindAnyObjectByType<ModalWindows>();
                text.Append("Scene: ").Append(SceneManager.GetActiveScene().name).Append("; window open: ")
                    .Append(windows != null && windows.Current != null ? windows.Current.GetType().Name : "none").Append('\n');
                AppendGame(text);
            }
            catch (Exception ex)
            {
                text.Append("(the rest could not be told: ").Append(ex.GetType().Name).Append(")\n");
            }

            text.Append("=== The log ===\n");
            return text.ToString();
        }

        static void AppendBuild(StringBuilder text)
        {
            var build = BuildVersion.Parse(Application.version);
            text.Append("Voxineer ").Append(build.Version);
            // Development builds write only the version; other builds add the build number.
            if (!build.IsDevelopment) text.Append(" build ").Append(build.Build.ToString(CultureInfo.InvariantCulture));
            text.Append(" (Unity ").Append(Application.unityVersion).Append(", ")
                .Append(Application.platform).Append(Application.isEditor ? ", editor" : string.Empty).Append(')');
        }

        /// <summary>The machine the game is running on, as Unity itself reports it - the one set every log can afford.</summary>
        static void AppendSystem(StringBuilder text)
        {
            text.AppendFormat(CultureInfo.InvariantCulture, "System: {0}; {1}, {2} threads; {3} MB RAM\n", SystemInfo.operatingSystem, SystemInfo.processorType, SystemInfo.processorCount, SystemInfo.systemMemorySize);
            text.AppendFormat(CultureInfo.InvariantCulture, "Graphics: {0} ({1}), {2} MB, {3}\n", SystemInfo.graphicsDeviceName, SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsMemorySize, SystemInfo.graphicsDeviceVersion);
            var display = Screen.mainWindowDisplayInfo;
            var resolution = Screen.currentResolution;
            // When the display info reports a zero width, the current resolution's size and
            // refresh rate are used instead.
            int displayWidth = display.width > 0 ? display.width : resolution.width;
            int displayHeight = display.height > 0 ? display.height : resolution.height;
            double hertz = display.width > 0 ? display.refreshRate.value : resolution.refreshRateRatio.value;
            // A refresh rate that is NaN, zero or negative is left out rather than written.
            text.AppendFormat(CultureInfo.InvariantCulture, "Display: the game {0} x {1}, {2}; the display {3} x {4}{5}\n", Screen.width, Screen.height, Screen.fullScreenMode, displayWidth, displayHeight, double.IsNaN(hertz) || hertz <= 0 ? string.Empty : string.Format(CultureInfo.InvariantCulture, " at {0:0.#} Hz", hertz));
        }

        /// <summary>The settings the player chose, written down so a report can be read against them.</summary>
        static void AppendSettings(StringBuilder text)
            => text.AppendFormat(CultureInfo.InvariantCulture, "Settings: language {0}, view distance {1} chunks, FPS limit {2}, volume {3:0} %\n",
                Texts.Current != null ? Texts.Current.Code : "?", ViewDistanceSetting.Value, FrameRateText(FrameRateSetting.Value), SoundVolume.Value * 100f);

        /// <summary>
        /// What is running - the one <see cref="GameBootstrap"/> a report is about, in either game mode:
        /// the connection, the player, the view and, in a single player game, the water.
        /// </summary>
        static void AppendGame(StringBuilder text)
        {
            // Without a game or a connection only "none running" is written.
            if (Game == null || Game.Connection == null)
            {
                text.Append("Game: none running\n");
                return;
            }

            var connection = Game.Connection;
            text.Append("Game: ");
            if (Game.CurrentConnectionMode == GameBootstrap.ConnectionMode.SinglePlayer)
                text.Append("single player, world \"").Append(Game.Host != null ? Game.Host.WorldName : "?").Append('"');
            else
                text.Append("server ").Append(Game.ServerEndPoint);
            text.Append(connection.IsConnected ? ", connected" : ", not connected");
            // Seed, player mode and player id are read only while connected.
            if (connection.IsConnected)
                text.AppendFormat(CultureInfo.InvariantCulture, "; seed {0}, mode {1}, player {2}", connection.Terrain.Seed, connection.LocalPlayerMode, connection.LocalPlayerId);
            text.AppendFormat(CultureInfo.InvariantCulture, "; protocol {0}, save format {1}\n", GameProtocol.Version, SaveFormat.Version);

            if (Game.Player != null)
            {
                Vector3 position = Game.Player.transform.position;
                text.AppendFormat(CultureInfo.InvariantCulture, "Player: at ({0:0.0}, {1:0.0}, {2:0.0}), chunk ({3}, {4}), facing {5:0}°\n",
                    position.x, position.y, position.z, Mathf.FloorToInt(position.x / 16f), Mathf.FloorToInt(position.z / 16f), Game.Player.ViewYawDegrees);
            }

            // The view line needs an initialized world; it includes the last water step time in a
            // single player game.
            if (InGame())
                text.AppendFormat(CultureInfo.InvariantCulture, "View: view distance {0}; {1}\n", Game.World.ViewDistance, Chunks(true));

            // The last water step and the far-water census come from the local host, so they exist
            // only in a single player game.
            if (IsSinglePlayer())
            {
                var stats = Game.Host.Stats;
                Vector3? player = Game.Player != null ? Game.Player.transform.position : null;
                text.Append("Water, the last step: ")
                    .Append(DescribeWaterStep(stats.LastWaterStep, stats.CurrentTick, stats.WaterElementsAsleep, player)).Append('\n');
                text.Append(FarWaterState(stats.FarWater, stats.FarWaterBefore, stats.CurrentTick)).Append('\n');
            }
        }

        /// <summary>The FPS limit as the log writes it, zero or less being no limit at all.</summary>
        static string FrameRateText(int limit) => limit > 0 ? limit.ToString(CultureInfo.InvariantCulture) + " FPS" : "unlimited";

        /// <summary>
        /// Whole megabytes, rounded down by integer division: 1,572,864 bytes writes 1.
        /// </summary>
        static long Mb(long bytes) => bytes / (1024 * 1024);
    }

}
