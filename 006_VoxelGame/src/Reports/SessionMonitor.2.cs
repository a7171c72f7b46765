/*
 * Keeps a rolling record of frame times and writes log lines about the running game. Begin runs
 * once before the first scene loads: it clears the static frame record, logs a start summary and
 * creates a hidden object that survives scene loads and carries this component. Every Update adds
 * the frame time. Only while a world is initialised does it log hitches behind a quiet period,
 * gather slow water steps in single player, and each minute log a frame summary with per-second
 * main-thread costs taken as differences of cumulative counters. Scene loads restart those timers
 * and baselines. DescribeState builds the text sent with a problem report from the same helpers.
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
using VoxelGame.Core.World;
using VoxelGame.Networking;
using VoxelGame.Player;
using VoxelGame.UI;
using VoxelGame.World;

namespace VoxelGame.Reports
{
    /// <summary>
    ///     Keeps the game's frame-rate record. It logs dropped frames, each minute's performance
    ///     and slow water steps. It also describes the state of things when the player reports a
    ///     problem.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SessionMonitor : MonoBehaviour
    {
        // A hitch is a frame taking a quarter of a second. One before anything has loaded is not
        // one; the world a player has just arrived in gets five quiet seconds.
        public const float HitchSeconds = 0.25f;
        /// <summary>
        /// Used both after a scene load and after each logged hitch, so hitches are logged at most
        /// once per five seconds.
        /// </summary>
        public const float HitchQuietSeconds = 5f;

        public const float PerfSeconds = 60f;
        public const float StateSeconds = 10f;

        public static GameBootstrap Game { get; set; }

        /// <summary>
        /// Static, so the record belongs to the whole process and Begin can clear it without an
        /// instance.
        /// </summary>
        private static readonly FrameStats Frames = new(65536);
        /// <summary>
        /// Reset in Begin; DescribeState measures the running time from it.
        /// </summary>
        private static DateTime s_started = DateTime.Now;

        private float _nextPerf;
        private float _quietUntil;

        /// <summary>
        /// Unity calls this once at startup, before the first scene is loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Begin()
        {
            s_started = DateTime.Now;
            Frames.Clear();

            // In batch mode no start line is logged and no monitor is created, so nothing is
            // recorded after the clear.
            if (Application.isBatchMode) return;

            Debug.Log(StartSummary());

            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes;
            // DontDestroyOnLoad keeps it across scene changes.
            GameObject monitor = new("Session Monitor") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(monitor);
            monitor.AddComponent<SessionMonitor>();
        }

        private void OnEnable()
        {
            ViewDistanceSetting.Changed += OnViewDistance;
            FrameRateSetting.Changed += OnFrameRate;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            // The handlers are removed again, so a disabled or destroyed monitor gets no further
            // calls from these static events.
            ViewDistanceSetting.Changed -= OnViewDistance;
            FrameRateSetting.Changed -= OnFrameRate;
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private static void OnViewDistance(int chunks)
        {
            Debug.Log($"[Settings] View distance {chunks} chunks.");
        }

        private static void OnFrameRate(int limit)
        {
            Debug.Log("[Settings] FPS limit " + FrameRateText(limit) + ".");
        }

        // A minute of one world says nothing of the next one.
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Debug.Log($"[Game] Scene {scene.name} loaded.");
            _nextPerf = Time.unscaledTime + PerfSeconds;
            _quietUntil = Time.unscaledTime + HitchQuietSeconds;
            _slowWaterSteps = 0;
            // -1 tells Update to take fresh counter baselines on its next in-game frame, so the
            // first minute after a load is measured from that point on.
            _perfSimulationMs = _perfWaterMs = _perfChunksMs = -1;
        }

        // Everything the mechanics and the rendering spent, on the main thread, over the last
        // minute, so the report can say where the rest went.
        private double _perfSimulationMs, _perfWaterMs, _perfChunksMs, _perfSheetMs;
        /// <summary>
        /// When the baselines were taken, so costs are divided by the time that actually passed,
        /// not by PerfSeconds.
        /// </summary>
        private float _perfSince;

        private void Update()
        {
            // Unscaled, and the fresh value rather than the smoothed one: a frame of a tenth of a
            // second makes itself felt, and the smoothing would reach the threshold late.
            float delta = Time.unscaledDeltaTime;
            // Recorded before the in-game check, so menu and loading frames are also part of the
            // record.
            Frames.Add(delta);

            if (!InGame()) return;

            float now = Time.unscaledTime;

            // With _quietUntil at 15, a 300 ms frame at 20 s is logged and silences hitches until
            // 25 s; a 400 ms frame at 22 s is not logged.
            if (delta >= HitchSeconds && now >= _quietUntil)
            {
                _quietUntil = now + HitchQuietSeconds;
                Debug.Log(string.Format(CultureInfo.InvariantCulture, "[Hitch] A frame of {0:0} ms; {1}",
                    delta * 1000f, Context()));
            }

            WatchWater(now);

            if (_perfSimulationMs < 0)
            {
                // All four totals are taken as baselines; the check looks at the simulation figure
                // only.
                TakeMainThreadTimes(out _perfSimulationMs, out _perfWaterMs, out _perfChunksMs, out _perfSheetMs);
                _perfSince = now;
            }

            if (now >= _nextPerf)
            {
                _nextPerf = now + PerfSeconds;

                // The counters are running totals, so the minute's cost is the current value minus
                // the baseline; 12000 to 15000 ms of simulation over 60 s gives 50 ms a second.
                TakeMainThreadTimes(out double simulation, out double water, out double chunks, out double sheet);
                string spent = MainThreadSplit(simulation - _perfSimulationMs, water - _perfWaterMs,
                    chunks - _perfChunksMs, sheet - _perfSheetMs, now - _perfSince, IsSinglePlayer());
                // The new totals become the baselines for the next minute before any summary is
                // tried.
                _perfSimulationMs = simulation;
                _perfWaterMs = water;
                _perfChunksMs = chunks;
                _perfSheetMs = sheet;
                _perfSince = now;

                // If TrySummarize returns false, no line is written, but the baselines have
                // already moved on.
                if (Frames.TrySummarize(PerfSeconds, out int count, out float seconds, out float average, out float p95,
                        out float worst))
                    Debug.Log(string.Format(CultureInfo.InvariantCulture,
                        "[Perf] The last minute: {0:0} fps on average, p95 {1:0.0} ms, worst {2:0} ms ({3} frames); {4}; {5}",
                        average, p95, worst, count, spent, Context()));
            }
        }

        /// <summary>
        /// Single player here also needs a host that exists and is connected.
        /// </summary>
        private static bool IsSinglePlayer() =>
            Game.CurrentConnectionMode == ConnectionMode.SinglePlayer && Game.Host != null && Game.Host.IsConnected;

        private static void TakeMainThreadTimes(out double simulation, out double water,
            out double chunks, out double sheet)
        {
            bool singlePlayer = IsSinglePlayer();
            // Outside single player the simulation and water figures are 0, and MainThreadSplit
            // leaves them out.
            simulation = singlePlayer ? Game.Host.SimulationMilliseconds : 0;
            water = singlePlayer ? Game.Host.Stats.WaterStepMillisecondsTotal : 0;
            chunks = Game.World.MainThreadBuildMs;
            WaterSurfaceView sheetView = Game.World.GetComponent<WaterSurfaceView>();
            sheet = sheetView != null ? sheetView.BuildMilliseconds : 0;
        }

        // Where a second of the main thread goes, and what of the simulation took the rest: in
        // single player the two run one behind the other on different cores, and what was spent on
        // the water is the part of that work that can be moved.
        public static string MainThreadSplit(double simulationMs, double waterMs, double chunksMs, double sheetMs,
            float seconds, bool singlePlayer)
        {
            // Keeps a zero or negative span from dividing by zero; 1200 ms of chunk building over
            // 60 s reads as 20.0 ms.
            float per = Mathf.Max(seconds, 0.001f);
            if (!singlePlayer)
                return string.Format(CultureInfo.InvariantCulture,
                    "main thread a second: chunks {0:0.0} ms, water's sheet {1:0.0} ms",
                    chunksMs / per, sheetMs / per);
            return string.Format(CultureInfo.InvariantCulture,
                "a second: simulation {0:0.0} ms on its thread (water {1:0.0} ms), main thread chunks {2:0.0} ms, water's sheet {3:0.0} ms",
                simulationMs / per, waterMs / per, chunksMs / per, sheetMs / per);
        }

        /// <summary>Steps over this long are worth a line to the log;
        /// the ordinary ones among a few thousand elements are not.</summary>
        public const double SlowWaterStepMilliseconds = 10;
        /// <summary>
        /// At most one water line per ten seconds; slow steps found meanwhile are added into the
        /// next line.
        /// </summary>
        public const float WaterQuietSeconds = 10;

        private int _slowWaterSteps;
        /// <summary>
        /// Only meaningful while _slowWaterSteps is above zero.
        /// </summary>
        private WaterStepSummary _slowestWaterStep;
        private float _waterSince;
        private float _waterQuietUntil;

        // Water is already on the second thread, so when a step takes long in single player it
        // is not the frame rate but the same machine's cooking and building the chunks: the line
        // here is what accompanies the lag the player actually feels, next to the hitch.
        private void WatchWater(float now)
        {
            if (!IsSinglePlayer()) return;

            var stats = Game.Host.Stats;
            // The count of slow steps the host reports for this call, and the slowest of them.
            int found = Game.Host.TakeSlowWaterSteps(out WaterStepSummary slowest);
            if (found > 0)
            {
                // The first slow step of a batch sets the time the line's span is measured from,
                // and the slowest one so far is kept.
                if (_slowWaterSteps == 0) _waterSince = now;
                if (_slowWaterSteps == 0 || slowest.Milliseconds > _slowestWaterStep.Milliseconds)
                    _slowestWaterStep = slowest;
                _slowWaterSteps += found;
            }

            // With three steps found at 100 s and the quiet over, the line is written at once and
            // says within 1 s, because the span is raised to at least 1 s.
            if (_slowWaterSteps == 0 || now < _waterQuietUntil) return;

            Vector3? player = Game.Player != null ? Game.Player.transform.position : (Vector3?)null;
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Water] {0} {1} of {2:0} ms or more within {3:0} s, the slowest {4}",
                _slowWaterSteps, _slowWaterSteps == 1 ? "step" : "steps", SlowWaterStepMilliseconds,
                Mathf.Max(1f, now - _waterSince),
                DescribeWaterStep(_slowestWaterStep, stats.CurrentTick, stats.WaterElementsAsleep, player)));
            // Starts a new batch and a new quiet window.
            _slowWaterSteps = 0;
            _waterQuietUntil = now + WaterQuietSeconds;
        }

        /// <summary>A slow step in a line: where the water was, and how long the rest took.</summary>
        public static string DescribeWaterStep(WaterStepSummary step, long currentTick, int asleep, Vector3? player)
        {
            StringBuilder text = new();
            text.AppendFormat(CultureInfo.InvariantCulture, "{0:0.0} ms (step {1}",
                step.Milliseconds, step.Step);
            // Below 0.05 ms the format would only show 0.0, so the part is left out.
            if (step.FoundingMilliseconds >= 0.05)
                text.AppendFormat(CultureInfo.InvariantCulture, ", {0:0.0} ms of it taking the world's water over",
                    step.FoundingMilliseconds);
            text.AppendFormat(CultureInfo.InvariantCulture, "): {0} elements stepped, {1} cells changed",
                step.Cells, step.Changes);
            // Centre and span are only written when a cell changed.
            if (step.Changes > 0)
            {
                text.AppendFormat(CultureInfo.InvariantCulture, ", round ({0}, {1}, {2}) over {3} blocks",
                    step.Centre.X, step.Centre.Y, step.Centre.Z, step.Span);
                if (player.HasValue)
                    text.AppendFormat(CultureInfo.InvariantCulture, ", {0:0} blocks from the player",
                        Vector2.Distance(new Vector2(step.Centre.X + 0.5f, step.Centre.Z + 0.5f),
                            new Vector2(player.Value.x, player.Value.z)));
            }

            text.AppendFormat(CultureInfo.InvariantCulture, "; {0} elements asleep", asleep);
            if (step.OutsideWake.HasValue)
            {
                BlockPos wake = step.OutsideWake.Value;
                text.AppendFormat(CultureInfo.InvariantCulture,
                    "; last woken from outside at ({0}, {1}, {2}), {3:0} s before",
                    wake.X, wake.Y, wake.Z, Math.Max(0L, currentTick - step.OutsideWakeTick) / 50d);
            }
            else
            {
                text.Append("; not woken from outside since the world was loaded");
            }

            return text.ToString();
        }

        private static bool InGame()
        {
            return Game != null && Game.World != null && Game.World.IsInitialized;
        }

        private static string Context()
        {
            // Chunk counts need a world; memory is always written.
            return InGame() ? Chunks() + "; " + Memory() : Memory();
        }

        private static string Chunks()
        {
            VoxelWorld world = Game.World;
            string text = string.Format(CultureInfo.InvariantCulture, "chunks {0} loaded, {1} pending ({2} asked of the server), {3} to draw",
                world.LoadedChunkCount, world.PendingChunkCount, world.RequestsInFlight, world.ChunksWaitingToBeDrawn);
            if (IsSinglePlayer())
                text += string.Format(CultureInfo.InvariantCulture, "; water step {0:0.0} ms", Game.Host.Stats.LastWaterStepMilliseconds);
            return text;
        }

        private static string Memory()
        {
            // Mb divides with integers, so 1.5 MB reads as 1 MB.
            return string.Format(CultureInfo.InvariantCulture, "memory {0} MB managed, {1} MB allocated by Unity", Mb(GC.GetTotalMemory(false)), Mb(Profiler.GetTotalAllocatedMemoryLong()));
        }

        public static string StartSummary()
        {
            StringBuilder text = new("[Start] ");
            AppendBuild(text);
            text.Append('\n');
            AppendSystem(text);
            AppendSettings(text);
            string[] arguments = Environment.GetCommandLineArgs();
            // The first element is the program itself, so arguments are only written when there is
            // more than that.
            if (arguments.Length > 1)
                text.Append("Arguments: ").Append(string.Join(" ", arguments, 1, arguments.Length - 1)).Append('\n');
            // Each part ends in a newline; the trailing one is trimmed so the log entry ends on
            // text.
            return text.ToString().TrimEnd('\n');
        }

        public static string DescribeState()
        {
            StringBuilder text = new();
            // Anything that throws part-way still leaves the lines already written, followed by
            // the exception's type name.
            try
            {
                text.AppendFormat(CultureInfo.InvariantCulture, "=== The game when reported, {0:yyyy-MM-dd HH:mm:ss} ===\n", DateTime.Now);
                AppendBuild(text);
                TimeSpan running = DateTime.Now - s_started;
                // Whole hours come from TotalHours, so a run of 25 hours reads 25:00:00 rather
                // than wrapping.
                text.AppendFormat(CultureInfo.InvariantCulture, ", running {0:00}:{1:00}:{2:00}\n", (int)running.TotalHours, running.Minutes, running.Seconds);
                AppendSystem(text);
                AppendSettings(text);
                if (Frames.TrySummarize(StateSeconds, out int count, out float seconds, out float average, out float p95,
                        out float worst))
                    text.AppendFormat(CultureInfo.InvariantCulture,
                        "Frames, the last {0:0} s: {1:0} fps on average, p95 {2:0.0} ms, worst {3:0} ms ({4} frames)\n",
                        seconds, average, p95, worst, count);
                text.Append("Memory: ").Append(Memory()).Append('\n');

                ModalWindows modals = UnityEngine.Object.FindAnyObjectByType<ModalWindows>();
                text.Append("Scene: ").Append(SceneManager.GetActiveScene().name)
                    .Append("; window open: ")
                    .Append(modals != null && modals.Current != null ? modals.Current.GetType().Name : "none")
                    .Append('\n');

                AppendGame(text);
            }
            catch (Exception exception)
            {
                text.Append("(the rest could not be told: ").Append(exception.GetType().Name).Append(")\n");
            }
            // Written after the try, so the text always ends with this header.
            text.Append("=== The log ===\n");
            return text.ToString();
        }

        private static void AppendBuild(StringBuilder text)
        {
            BuildVersion build = BuildVersion.Parse(Application.version);
            text.Append("Voxineer ").Append(build.Version);
            // The build number is only written for builds that are not development builds.
            if (!build.IsDevelopment) text.Append(" build ").Append(build.Build.ToString(CultureInfo.InvariantCulture));
            text.Append(" (Unity ").Append(Application.unityVersion)
                .Append(", ").Append(Application.platform).Append(Application.isEditor ? ", editor" : string.Empty)
                .Append(')');
        }

        private static void AppendSystem(StringBuilder text)
        {
            text.AppendFormat(CultureInfo.InvariantCulture, "System: {0}; {1}, {2} threads; {3} MB RAM\n",
                SystemInfo.operatingSystem, SystemInfo.processorType, SystemInfo.processorCount, SystemInfo.systemMemorySize);
            text.AppendFormat(CultureInfo.InvariantCulture, "Graphics: {0} ({1}), {2} MB, {3}\n",
                SystemInfo.graphicsDeviceName, SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsMemorySize, SystemInfo.graphicsDeviceVersion);
            DisplayInfo display = Screen.mainWindowDisplayInfo;
            Resolution current = Screen.currentResolution;
            // When the window's display reports no width, the current screen resolution is used
            // for size and refresh rate.
            int displayWidth = display.width > 0 ? display.width : current.width;
            int displayHeight = display.height > 0 ? display.height : current.height;
            double hertz = display.width > 0 ? display.refreshRate.value : current.refreshRateRatio.value;
            text.AppendFormat(CultureInfo.InvariantCulture, "Display: the game {0} x {1}, {2}; the display {3} x {4}{5}\n",
                Screen.width, Screen.height, Screen.fullScreenMode, displayWidth, displayHeight,
                double.IsNaN(hertz) || hertz <= 0 ? string.Empty : string.Format(CultureInfo.InvariantCulture, " at {0:0.#} Hz", hertz));
        }

        private static void AppendSettings(StringBuilder text)
        {
            // An unset language shows as "?"; volume is scaled by 100 to a percentage.
            text.AppendFormat(CultureInfo.InvariantCulture, "Settings: language {0}, view distance {1} chunks, FPS limit {2}, volume {3:0} %\n",
                Texts.Current != null ? Texts.Current.Code : "?", ViewDistanceSetting.Value,
                FrameRateText(FrameRateSetting.Value), SoundVolume.Value * 100f);
        }

        private static void AppendGame(StringBuilder text)
        {
            // Without a game or a connection, only this line is written and nothing about player,
            // view or water.
            if (Game == null || Game.Connection == null)
            {
                text.Append("Game: none running\n");
                return;
            }

            IGameConnection connection = Game.Connection;
            text.Append("Game: ");
            if (Game.CurrentConnectionMode == ConnectionMode.SinglePlayer)
            {
                text.Append("single player, world \"").Append(Game.Host != null ? Game.Host.WorldName : "?").Append('"');
            }
            else
            {
                text.Append("server ").Append(Game.ServerEndPoint);
            }

            text.Append(connection.IsConnected ? ", connected" : ", not connected");
            // Seed, mode and player id are only read while connected.
            if (connection.IsConnected)
            {
                text.AppendFormat(CultureInfo.InvariantCulture, "; seed {0}, mode {1}, player {2}",
                    connection.Terrain.Seed, connection.LocalPlayerMode, connection.LocalPlayerId);
            }

            text.AppendFormat(CultureInfo.InvariantCulture, "; protocol {0}, save format {1}\n", 122, 49);

            if (Game.Player != null)
            {
                Vector3 position = Game.Player.transform.position;
                // Chunk coordinates are floored at 16 blocks, so x = -0.5 lies in chunk -1, not 0.
                text.AppendFormat(CultureInfo.InvariantCulture, "Player: at ({0:0.0}, {1:0.0}, {2:0.0}), chunk ({3}, {4}), facing {5:0}°\n",
                    position.x, position.y, position.z, Mathf.FloorToInt(position.x / 16f), Mathf.FloorToInt(position.z / 16f),
                    Game.Player.ViewYawDegrees);
            }

            if (InGame())
                text.AppendFormat(CultureInfo.InvariantCulture, "View: view distance {0}; {1}\n", Game.World.ViewDistance, Chunks());

            // Water figures exist only in the local host's stats, so they need a connected single
            // player game.
            if (IsSinglePlayer())
            {
                LocalGameHost.SimulationStats stats = Game.Host.Stats;
                text.Append("Water, the last step: ")
                    .Append(DescribeWaterStep(stats.LastWaterStep, stats.CurrentTick, stats.WaterElementsAsleep,
                        Game.Player != null ? Game.Player.transform.position : (Vector3?)null))
                    .Append('\n');
            }
        }

        /// <summary>
        /// Zero or a negative limit reads as unlimited.
        /// </summary>
        private static string FrameRateText(int limit) =>
            limit > 0 ? limit.ToString(CultureInfo.InvariantCulture) + " FPS" : "unlimited";

        private static long Mb(long bytes) => bytes / (1024 * 1024);
    }
}
