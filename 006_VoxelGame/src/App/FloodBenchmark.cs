using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Profiling;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Networking;
using VoxelGame.World;
using Debug = UnityEngine.Debug;

namespace VoxelGame.App
{
    /// <summary>
    /// Measures the flood. It builds the scenario's arena, or plays a copy of a save, makes the
    /// hole and counts the water's steps, the frames, the meshes and the events. The numbers are
    /// written to <c>flood-benchmark.txt</c> in the persistent data folder. The top line says
    /// which build took them and how many threads there were.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-1000)]
    public sealed class FloodBenchmark : MonoBehaviour
    {
        /// <summary>The save the benchmark plays in. It is deleted when the measuring starts and
        /// when it is over.</summary>
        public const string WorldName = "Flood Benchmark";
        /// <summary>
        /// The scenarios the benchmark can play.
        /// </summary>
        public const string Dam = "dam", Cave = "cave", Terraces = "terraces", Save = "save";
        public static bool IsScenario(string name) => name is Dam or Cave or Terraces or Save;

        const int Arena = 48;                       // the side of the arena, the same for every scenario
        const float SettleSeconds = 2f;             // loaded and lit, before the hole is let go of
        const float TerracesSettleSeconds = 10f;    // and for the terraces to have run off
        const float BuildLimitSeconds = 60f;        // give up waiting for the build to settle
        const float CatchUpLimitSeconds = 20f;
        private const int FloodTimeLimit = 10;      // the flood ends at this many times the seconds asked for
        private const int BreachInWindow = 36;      // the step within a window at which the hole is made

        /// <summary>The world the arena is played in without measuring.</summary>
        public const string ArenaWorldName = "Flood Arena";

        string _scenario = Dam;
        int _seconds;
        bool _measure = true;                       // off: the arena is built, and nothing is measured or wiped
        int? _frameRate;                            // the cap the frames were held to, if any
        Phase _phase;
        float _phaseTime;

        GameBootstrap _bootstrap;
        BlockPos _origin;
        int _floor;
        Vector3 _feet;
        readonly List<float> _frames = new List<float>();
        readonly List<float> _streamFrames = new List<float>(), _openFrames = new List<float>();
        string _streamed = "";
        long _meshesAtStart, _lightsAtStart;
        double _mainMsAtStart;
        long _meshesAtEnd, _lightsAtEnd;
        double _mainMsAtEnd;
        float _catchUpSeconds;
        long _cellChanges;
        readonly List<long> _bytesPerSecond = new List<long>();
        int _steps, _stepsAsked;                    // the steps are asked for, taken on the main thread and counted on it
        float _floodSeconds, _settledAt = -1f;      // how long the flood was measured, and when no water was awake
        long _stepsBeforeBreach;                    // where the world's clock stood when the hole was made
        long _stepsAtBuild;
        ulong _fingerprintBeforeBreach;             // and the water's, for a byte-identical replay to be checked against
        bool _breachAsked;
        volatile bool _breached;                    // the world's thread makes the hole in its own place, between one window and the next
        LocalGameHost.SimulationCall _breachCall;   // when the asking goes past one Update, so the next is not asked for twice
        double _stepMs, _maxStepMs;
        int _maxStepChanges;
        float _lastChangeAt;
        /// <summary>
        /// Sized to match LongestFrames. A slot still at 0 ms is empty, and the report stops at the
        /// first one.
        /// </summary>
        readonly float[] _longFrameMs = new float[5];
        readonly double[] _longChunksMs = new double[5], _longSheetMs = new double[5];
        readonly int[] _longSheetBuilds = new int[5];
        const int LongestFrames = 5;

        WaterSurfaceView _sheet;                    // the meshes the water's sheet is made of, counted over the flood
        double _chunksMsBefore, _sheetMsBefore;
        int _sheetBuildsBefore, _relightsBefore;
        double _uploadBefore;                       // the take-back part of the sheet's main thread
        double _sheetMs, _maxSheetMs, _maxChunksMs;
        int _sheetBuilds, _maxSheetBuilds;

        /// <summary>Starts a measuring and answers with the launch request for the benchmark's world;
        /// Update takes it from there once the world is loaded.</summary>
        public static GameLaunchRequest Begin(int seconds, string scenario = Dam,
            int? waterThreads = null, string saveFolder = null, int? frameRate = null)
        {
            // The wipe comes before the copy because File.Copy does not overwrite, and it would
            // throw on a file left over from an earlier run.
            DeleteWorld();
            if (scenario == Save) CopySave(saveFolder);
            var benchmark = new GameObject(WorldName).AddComponent<FloodBenchmark>();
            benchmark._seconds = seconds;
            // An unknown name falls back to the dam.
            benchmark._scenario = IsScenario(scenario) ? scenario : Dam;
            DontDestroyOnLoad(benchmark.gameObject);

            // vSync is off so that targetFrameRate takes effect; -1 leaves the platform's default.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = frameRate ?? -1;
            benchmark._frameRate = frameRate;

            // The seed is fixed, so every run builds on the same terrain.
            return GameLaunchRequest.SinglePlayer(WorldName, newWorldSeed: 12345, GameMode.Sandbox,
                newWorldTerrain: benchmark._scenario == Terraces ? TerraceArena.World(12345) : null,
                waterThreads: waterThreads);
        }

        /// <summary>Opens the arena's world without measuring. The arena is built the first time
        /// only, and kept after that.</summary>
        public static GameLaunchRequest BeginArena(string scenario)
        {
            // The component is added only when the arena's world does not exist yet. A kept world
            // opens with nothing built over it.
            var kept = Directory.Exists(Path.Combine(LocalGameHost.DefaultSavesRoot, ArenaWorldName));
            if (!kept)
            {
                var benchmark = new GameObject(ArenaWorldName).AddComponent<FloodBenchmark>();
                // Any scenario but Cave gives the dam.
                benchmark._scenario = scenario == Cave ? Cave : Dam;
                benchmark._measure = false;
                DontDestroyOnLoad(benchmark.gameObject);
            }

            return GameLaunchRequest.SinglePlayer(ArenaWorldName, newWorldSeed: 12345, GameMode.Sandbox);
        }

        /// <summary>
        /// Copies the save folder into the benchmark's world, so the hole never lands in the player's
        /// own save, and stands the player there as the newest one. The time the copy takes is logged.
        /// </summary>
        static void CopySave(string saveFolder)
        {
            var reading = Stopwatch.StartNew();
            var source = Path.GetFullPath(saveFolder);
            var copy = Path.GetFullPath(Path.Combine(LocalGameHost.DefaultSavesRoot, WorldName));
            if (!Directory.Exists(source))
                throw new DirectoryNotFoundException($"[Flood benchmark] No save folder {source}.");
            // Refuses when one path starts with the other, ignoring case, so the copy can never
            // land inside the save and the save can never sit in the folder DeleteWorld wipes.
            if (copy.StartsWith(source, StringComparison.OrdinalIgnoreCase)
                || source.StartsWith(copy, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"[Flood benchmark] The save {source} and the temporary world {copy} must lie apart.");

            // Folders are made first so that every File.Copy has its target folder. The slice
            // drops the source prefix, and TrimStart drops the separator left after it; a rooted
            // second part would make Path.Combine return it alone. For example, "\region\r.0.dat"
            // becomes "region\r.0.dat".
            foreach (var folder in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(copy, folder[source.Length..]
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            // The copy's own root is made as well, for a save that has no subfolders.
            Directory.CreateDirectory(copy);
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(copy, file[source.Length..]
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));

            // When no player is found, the copy is played from its spawn.
            if (!WorldStore.StandAsNewestPlayer(directory: copy, "Player"))
                Debug.LogWarning("[Flood benchmark] The save holds no player: the copy is played from its spawn.");
            Debug.Log($"[Flood benchmark] Copied the save into {copy} in {reading.ElapsedMilliseconds} ms " +
                $"(the menu's frame: the benchmark's, not the game's).");
        }

        /// <summary>The measuring's world is wiped both when it is started and when it is over, so the
        /// figures are never those of a world that was played before.</summary>
        static void DeleteWorld()
        {
            var folder = Path.Combine(LocalGameHost.DefaultSavesRoot, WorldName);
            // A missing folder is not an error.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }

        /// <summary>What the numbers were taken under: here always Mono.</summary>
        public static string Runtime => "Mono";

        LocalGameHost Host => _bootstrap.Host;
        VoxelWorld View => _bootstrap.World;
        void OnSimulation(Action<GameSimulation> action)
        {
            // On a timeout this only logs and goes on. Whatever the action was to set then keeps
            // its default, so Where can answer null and the thread count 0.
            if (!Host.Run(action).Wait(TimeSpan.FromSeconds(60)))
                Debug.LogError("[Flood benchmark] The simulation did not answer within 60 s.");
        }

        void Update()
        {
            // Unscaled, so the time scale does not change the frames measured.
            float frame = Time.unscaledDeltaTime;
            _phaseTime += frame;

            switch (_phase)
            {
                case Phase.Loading:
                    _bootstrap = FindAnyObjectByType<GameBootstrap>();
                    // A frame counts toward streaming once the view is initialized, and toward
                    // opening before that.
                    if (_bootstrap != null && View != null && View.IsInitialized) _streamFrames.Add(frame * 1000f);
                    else _openFrames.Add(frame * 1000f);

                    // The player is in only once the host is connected and the view has no chunks
                    // pending and none left to draw.
                    if (_bootstrap != null && View != null && View.IsInitialized
                        && _bootstrap.Host != null && _bootstrap.Host.IsConnected
                        && View.PendingChunkCount == 0 && View.ChunksWaitingToBeDrawn == 0)
                    {
                        // Loaded and drawn: the streaming is measured once, and the arena is built
                        // where the player's feet are.
                        if (_measure) MeasureStreamed();
                        // Read on the main thread before BuildArena runs; OnSimulation waits for
                        // it, so the world's thread sees the value set.
                        _feet = _bootstrap.Player.transform.position;
                        if (_scenario == Save)
                        {
                            // The save's own terrain: nothing is built there.
                            Next(Phase.Settling);
                            break;
                        }
                        OnSimulation(BuildArena);
                        // The destroyed object gets no OnApplicationQuit, and _measure is off in
                        // any case, so the arena's world is kept.
                        if (!_measure)
                        {
                            // The arena without measuring: built, and left as it stands.
                            Destroy(gameObject);
                            break;
                        }
                        Next(Phase.Building);
                    }
                    break;

                case Phase.Building:
                    // The arena's chunks are drawn and its water has come to rest.
                    if ((View.ChunksWaitingToBeDrawn == 0 && Host.Stats.WaterElementsAwake == 0) ||
                        _phaseTime >= BuildLimitSeconds)
                    {
                        Next(Phase.Settling);
                    }
                    break;

                case Phase.Settling:
                    // A save waits no time, the terraces 10 s, and the others 2 s.
                    if (_phaseTime >= (_scenario == Terraces ? TerracesSettleSeconds
                        : _scenario == Save ? 0f : SettleSeconds))
                    {
                        if (!_breachAsked)
                        {
                            // The hole is made on the world's thread, at a set step of a window; the
                            // steps that follow it are collected and counted here.
                            _stepsAsked = _seconds * 50
                                / Math.Max(1, GameConnections.RulesOrDefault(Host).WaterStepTicks);
                            Host.StopAfterWaterSteps = _stepsAsked;
                            // Subscribed before the hole is asked for, so the events of the first
                            // flooded steps are counted. It is unsubscribed in CatchingUp.
                            _bootstrap.Host.EventReceived += Count;
                            _breachAsked = true;
                        }
                        if (_breached)
                        {
                            _meshesAtStart = View.MeshBuilds;
                            _lightsAtStart = View.LightComputations;
                            _mainMsAtStart = View.MainThreadBuildMs;
                            // Without a sheet, all of its figures are reported as 0.
                            _sheet = View.GetComponent<WaterSurfaceView>();
                            _chunksMsBefore = View.MainThreadBuildMs;
                            _sheetMsBefore = _sheet != null ? _sheet.BuildMilliseconds : 0;
                            _sheetBuildsBefore = _sheet != null ? _sheet.Builds : 0;
                            _relightsBefore = _sheet != null ? _sheet.Relights : 0;
                            _uploadBefore = _sheet != null ? _sheet.UploadMilliseconds : 0;
                            if (_sheet != null) _sheet.TimesPhases = true;
                            Next(Phase.Flooding);
                        }
                        else if (_breachCall == null || _breachCall.IsDone)
                        {
                            _breachCall = Host.Run(BreachInItsPlace);
                        }
                    }
                    break;

                case Phase.Flooding:
                    // The frame, the main thread and the water's steps, each frame of the flood.
                    _frames.Add(frame * 1000f);
                    SampleMainThread(frame * 1000f);
                    SampleSteps();

                    // Over when the steps asked for are taken, or at the time limit.
                    if (_steps >= _stepsAsked || _phaseTime >= _seconds * FloodTimeLimit)
                    {
                        _floodSeconds = _phaseTime;
                        _meshesAtEnd = View.MeshBuilds;
                        _lightsAtEnd = View.LightComputations;
                        _mainMsAtEnd = View.MainThreadBuildMs;
                        Next(Phase.CatchingUp);
                    }
                    break;

                case Phase.CatchingUp:
                    // How long the chunks take to be drawn again after the flood.
                    if (View.ChunksWaitingToBeDrawn == 0 || _phaseTime >= CatchUpLimitSeconds)
                    {
                        // Counting and collecting stop before Report so the report sees figures
                        // that no longer move. Report still calls OnSimulation, so the host has to
                        // be up.
                        _catchUpSeconds = _phaseTime;
                        _bootstrap.Host.EventReceived -= Count;
                        Host.CollectWaterSteps = false;
                        Report();
                        // Done has no case, so Update does nothing more while the application
                        // quits.
                        Next(Phase.Done);
                        Application.Quit();
                    }
                    break;
            }
        }

        /// <summary>
        /// Every phase's limit counts from the phase's start.
        /// </summary>
        void Next(Phase phase)
        {
            _phase = phase;
            _phaseTime = 0f;
        }

        /// <summary>Fills a box of the arena, relative to its origin, with one block.</summary>
        void Fill(GameWorld world, int x0, int x1, int y0, int y1, int z0, int z1, BlockId block,
            byte state = 0)
        {
            for (var y = y0; y <= y1; y++)
                for (var z = z0; z <= z1; z++)
                    for (var x = x0; x <= x1; x++)
                        world.SetBlock(new BlockPos(_origin.X + x, y, _origin.Z + z), block, state);
        }

        /// <summary>
        /// Builds the scenario's arena next to the player's chunk, on the world's thread. Terraces:
        /// built by the terraces themselves. Cave: a stone block with a chamber dug in it and a walled
        /// pool of water on its roof. Dam: a stone floor with a rim, and a stone dam with a lake behind it.
        /// </summary>
        private void BuildArena(GameSimulation simulation)
        {
            var feet = _feet;
            var centre = VoxelMath.BlockToChunk(new BlockPos(Mathf.FloorToInt(feet.x), 0, Mathf.FloorToInt(feet.z)));
            // The arena's corner is the origin of the chunk one over in x and one back in z from
            // the chunk of the player's feet.
            var corner = VoxelMath.ChunkOrigin(centre.Offset(1, -1));
            var world = simulation.World;
            // Recorded so the breach can wait two windows after the build.
            _stepsAtBuild = simulation.WaterSteps;
            if (_scenario == Terraces)
            {
                _floor = TerraceArena.Build(world, corner, soaks: false);
                _origin = new BlockPos(corner.X, _floor, corner.Z);
                return;
            }

            // The floor lies just above the highest ground of the arena.
            var terrain = int.MinValue;
            // The highest surface over the whole 48 by 48 square.
            for (var z = 0; z < Arena; z++)
                for (var x = 0; x < Arena; x++)
                    terrain = Math.Max(terrain, world.Generator.GetSurfaceHeight(corner.X + x, corner.Z + z));
            // The clamp keeps the cave's stone at y - 6 and the dam's top at y + 9 inside the
            // world's heights. For example, with the highest ground at 70 the floor is 71.
            _floor = Mathf.Clamp(terrain + 1, world.Heights.MinY + 8, world.Heights.MaxY - 14);
            _origin = new BlockPos(corner.X, _floor, corner.Z);
            var y = _floor;

            // Cleared above the floor for either scenario.
            Fill(world, 0, Arena - 1, y + 1, Mathf.Min(world.Heights.MaxY - 1, Math.Max(terrain, y + 9) + 12), 0, Arena - 1,
                BlockId.Air);

            if (_scenario == Cave)
            {
                // A cave under a stone roof, with a pool of water standing on the roof.
                Fill(world, 0, Arena - 1, y - 6, y, 0, Arena - 1, BlockId.Stone);
                Fill(world, 4, Arena - 5, y - 5, y - 3, 4, Arena - 5, BlockId.Air);          // the chamber
                Fill(world, 0, Arena - 1, y + 1, y + 5, 0, Arena - 1, BlockId.Stone);        // the rim
                Fill(world, 1, Arena - 2, y + 1, y + 5, 1, Arena - 2, BlockId.Air);          // the pool inside it
                // The water fills y + 1 to y + 4 and leaves the rim's top layer empty.
                Fill(world, 1, Arena - 2, y + 1, y + 4, 1, Arena - 2, BlockId.Water, BlockShapes.FullSea);
            }
            else
            {
                // A stone floor, and a rim around the arena.
                Fill(world, 0, Arena - 1, y, y, 0, Arena - 1, BlockId.Stone);
                Fill(world, 0, Arena - 1, y + 1, y + 4, 0, Arena - 1, BlockId.Stone);
                Fill(world, 1, Arena - 2, y + 1, y + 4, 1, Arena - 2, BlockId.Air);
                // The dam of stone, and the lake behind it.
                Fill(world, 0, 13, y + 1, y + 9, 3, Arena - 4, BlockId.Stone);
                Fill(world, 1, 12, y + 9, y + 9, 4, Arena - 5, BlockId.Air);
                // The lake is x 1 to 12, z 4 to 43, and y + 1 to y + 8, a 12 by 40 by 8 block.
                Fill(world, 1, 12, y + 1, y + 8, 4, Arena - 5, BlockId.Water, BlockShapes.FullWater);
            }
        }

        /// <summary>
        /// Makes the hole on the world's thread, at the set step of a window and not before the arena
        /// has had two windows to settle; from there on the water's steps are collected.
        /// </summary>
        private void BreachInItsPlace(GameSimulation simulation)
        {
            var window = Math.Max(1, simulation.WaterWindow);
            // The remainder has to meet BreachInWindow exactly, so the hole can only be made when
            // the window is longer than 36 steps. With a window of 64 it can come at step 36, 100,
            // 164 and so on, and for a built arena only once two whole windows have passed since
            // the build.
            if (_breached || simulation.WaterSteps % window != BreachInWindow
                || (_scenario != Save && simulation.WaterSteps - _stepsAtBuild < 2 * window))
                return;
            // The steps are collected from here, before Release, so the step that first sees the
            // hole is among them. The fingerprint is taken before Release so that it describes the
            // water without the hole.
            Host.CollectWaterSteps = true;
            _stepsBeforeBreach = simulation.WaterSteps;
            _fingerprintBeforeBreach = simulation.WaterFingerprint();
            Release(simulation);
            // Set last, after the fields above, because Update reads them once it sees this
            // volatile flag.
            _breached = true;
        }

        /// <summary>The hole itself, where the flood will see it.</summary>
        private void Release(GameSimulation simulation)
        {
            var floor = _floor;
            // Nothing is cut for a save, but BreachInItsPlace still takes the fingerprint and
            // starts collecting.
            if (_scenario == Save) return;                       // the save's own flood is played as it stands
            if (_scenario == Terraces) TerraceArena.Breach(simulation.World, _origin, floor);
            else if (_scenario == Cave)
                Fill(simulation.World, 24, 24, floor - 2, floor, 24, 24, BlockId.Air);   // a hole through the roof
            else Fill(simulation.World, 13, 13, floor + 1, floor + 8, 18, 27, BlockId.Air);
        }

        /// <summary>
        /// Counts the bytes of the water's events each second; Update stops the counting when the
        /// catching up is over, before the report is written.
        /// </summary>
        void Count(IGameEvent gameEvent)
        {
            // During the flood the bucket is the whole second of the phase. Events outside it,
            // including those of the catching up, go into the last bucket, or bucket 0 when there
            // is none. The padding makes quiet seconds count as zeros.
            var second = _phase == Phase.Flooding
                ? Mathf.FloorToInt(_phaseTime) : Math.Max(0, _bytesPerSecond.Count - 1);
            while (_bytesPerSecond.Count <= second) _bytesPerSecond.Add(0);

            if (gameEvent is BlockChangesEvent batch)
            {
                // A batch counts 13 bytes plus 4 a cell, so 100 cells count 413. Events of other
                // types add nothing.
                _bytesPerSecond[second] += 13 + 4 * batch.Cells.Count;
                return;
            }
            if (gameEvent is BlockChangedEvent) _bytesPerSecond[second] += 19;
        }

        /// <summary>
        /// Samples the chunks' and the water sheet's main-thread time of a frame, and keeps the
        /// longest frames with where their time went.
        /// </summary>
        void SampleMainThread(float frameMs)
        {
            var chunks = View.MainThreadBuildMs;
            var sheet = _sheet != null ? _sheet.BuildMilliseconds : 0;
            var sheetBuilds = _sheet != null ? _sheet.Builds : 0;

            // The view's figures are running totals, so a frame's share is the difference from the
            // last frame. The first flood frame is measured from the values taken at the breach.
            var chunkFrame = chunks - _chunksMsBefore;
            var sheetFrame = sheet - _sheetMsBefore;
            var sheetFrameBuilds = sheetBuilds - _sheetBuildsBefore;
            _chunksMsBefore = chunks;
            _sheetMsBefore = sheet;
            _sheetBuildsBefore = sheetBuilds;

            _sheetMs += sheetFrame;
            _sheetBuilds += sheetFrameBuilds;
            _maxChunksMs = Math.Max(_maxChunksMs, chunkFrame);
            if (sheetFrame > _maxSheetMs)
            {
                _maxSheetMs = sheetFrame;
                _maxSheetBuilds = sheetFrameBuilds;
            }

            // The longest frames, longest first.
            var slot = LongestFrames;
            while (slot > 0 && frameMs > _longFrameMs[slot - 1]) slot--;
            if (slot == LongestFrames) return;
            for (var later = LongestFrames - 1; later > slot; later--)
            {
                _longFrameMs[later] = _longFrameMs[later - 1];
                _longChunksMs[later] = _longChunksMs[later - 1];
                _longSheetMs[later] = _longSheetMs[later - 1];
                _longSheetBuilds[later] = _longSheetBuilds[later - 1];
            }
            _longFrameMs[slot] = frameMs;
            _longChunksMs[slot] = chunkFrame;
            _longSheetMs[slot] = sheetFrame;
            _longSheetBuilds[slot] = sheetFrameBuilds;
        }

        /// <summary>
        /// Takes the water steps the host has collected, up to the number asked for, and adds up
        /// their changes and times.
        /// </summary>
        void SampleSteps()
        {
            // Takes no more than were asked for. Any samples collected beyond that stay with the
            // host.
            while (_steps < _stepsAsked && Host.TakeWaterStep(out var sample))
            {
                _steps++;
                _cellChanges += sample.Changes;
                _stepMs += sample.Milliseconds;
                _maxStepMs = Math.Max(_maxStepMs, sample.Milliseconds);
                _maxStepChanges = Math.Max(_maxStepChanges, sample.Changes);
                if (sample.Changes > 0) _lastChangeAt = _phaseTime;
                // Settled is the first step with no water awake. The last change is the last step
                // that changed any cell.
                if (_settledAt < 0 && sample.Awake == 0) _settledAt = _phaseTime;
            }
        }

        string Where()
        {
            string where = null;
            OnSimulation(simulation => where = WhereIn(simulation.World));
            return where;
        }

        private string WhereIn(GameWorld world)
        {
            var floor = _floor;
            if (_scenario == Save)
                return string.Format(CultureInfo.InvariantCulture,
                    "the save's own flood, played from {0:F0}, {1:F0}, {2:F0}", _feet.x, _feet.y, _feet.z);
            if (_scenario == Terraces)
                return string.Format(CultureInfo.InvariantCulture, "{0} units of water below the dam",
                    TerraceArena.UnitsBelowTheDam(world, _origin, floor));
            long units = 0, blocks = 0;
            // For the dam, x starts at 14, just past the dam's face at x 13.
            var lowX = _scenario == Cave ? 4 : Arena / 2 - 10;      // the chamber, or the floor below the dam
            var highX = _scenario == Cave ? Arena - 5 : Arena - 2;
            var lowZ = _scenario == Cave ? 4 : 1;
            var highZ = _scenario == Cave ? Arena - 5 : Arena - 2;
            var lowY = _scenario == Cave ? floor - 5 : floor + 1;
            var highY = _scenario == Cave ? floor - 3 : floor + 4;
            for (var y = lowY; y <= highY; y++)
                for (var z = lowZ; z <= highZ; z++)
                    for (var x = lowX; x <= highX; x++)
                    {
                        var position = new BlockPos(_origin.X + x, y, _origin.Z + z);
                        blocks++;
                        if (world.GetBlock(position) == BlockId.Water)
                            units += BlockShapes.WaterUnits(world.GetState(position));
                    }
            // A block is taken as 8 units. The cave's chamber is 40 by 40 by 3, so 4800 blocks and
            // 38400 units when full.
            var percent = 100.0 * units / (blocks * 8);
            return _scenario == Cave
                ? string.Format(CultureInfo.InvariantCulture, "the cave {0:F0} % full", percent)
                : string.Format(CultureInfo.InvariantCulture, "{0} units of water in the valley", units);
        }

        static string FrameSummary(List<float> frames)
        {
            var sorted = new List<float>(frames);
            // Nearest rank: index ceil(p × n) - 1. With 200 frames, p95 is the 190th shortest and
            // p = 1 is the longest. No frames gives 0.
            float Percentile(float p) => sorted.Count == 0
                ? 0 : sorted[Mathf.Clamp(Mathf.CeilToInt(p * sorted.Count) - 1, 0, sorted.Count - 1)];
            // Sorted before Percentile is first called; the closure reads the list at call time.
            sorted.Sort();
            double sum = 0;
            foreach (var frame in frames) sum += frame;
            return string.Format(CultureInfo.InvariantCulture,
                "{0} frames in {1:F2} s, average {2:F2} ms, p50 {3:F2}, p95 {4:F2}, max {5:F2}",
                frames.Count, sum / 1000.0, sum / Math.Max(1, frames.Count),
                Percentile(0.5f), Percentile(0.95f), Percentile(1f));
        }

        /// <summary>
        /// Summarizes the frames until the world was open and while it streamed in, and the memory:
        /// the client's chunks, the server's edited and generated chunks, and the whole process.
        /// </summary>
        void MeasureStreamed()
        {
            var culture = CultureInfo.InvariantCulture;
            // Taken once, on loading and before the arena is built.
            var clientMemory = View.ChunkMemoryBytes(out var lightMemory);
            int edited = 0, cached = 0;
            long serverBytes = 0;
            OnSimulation(simulation => { edited = simulation.World.ChunkCount;
                cached = simulation.World.CachedChunkCount; serverBytes = simulation.World.ChunkMemoryBytes; });
            _streamed = string.Format(culture, "until the world was open: {0}\n",
                    FrameSummary(_openFrames)) +
                string.Format(culture, "streaming {0} chunks: {1}\n", View.LoadedChunkCount,
                    FrameSummary(_streamFrames)) +
                string.Format(culture,
                    "memory: the client's {0} chunks {1:F0} kB of blocks and {2:F0} kB of light; " +
                    "the server's {3} chunks (edited {4}, generated {5}) {6:F0} kB; the process {7:F0} MB allocated, {8:F0} MB managed\n",
                    View.LoadedChunkCount, clientMemory / 1024.0, lightMemory / 1024.0, edited + cached, edited, cached, serverBytes / 1024.0, Profiler.GetTotalAllocatedMemoryLong() / 1048576.0, Profiler.GetMonoUsedSizeLong() / 1048576.0);
        }

        void Report()
        {
            var sorted = new List<float>(_frames);
            sorted.Sort();
            float Percentile(float p) => sorted.Count == 0
                ? 0 : sorted[Mathf.Clamp(Mathf.CeilToInt(p * sorted.Count) - 1, 0, sorted.Count - 1)];

            double sum = 0;
            foreach (var frame in _frames) sum += frame;
            // The rates divide by the summed frame times, not by _floodSeconds. The 0.001 floor
            // keeps an empty flood from dividing by zero.
            var seconds = (float)(sum / 1000.0);
            var meshes = _meshesAtEnd - _meshesAtStart;
            var lightings = _lightsAtEnd - _lightsAtStart;
            var mainMs = _mainMsAtEnd - _mainMsAtStart;
            long networkBytes = 0, peakNetworkBytes = 0;
            foreach (var bytes in _bytesPerSecond)
            {
                // Includes the bucket where the catching up's events went.
                networkBytes += bytes;
                peakNetworkBytes = Math.Max(peakNetworkBytes, bytes);
            }

            var culture = CultureInfo.InvariantCulture;
            var report = new StringBuilder();
            report.AppendLine($"Talrivan flood benchmark, {DateTime.Now:yyyy-MM-dd HH:mm}, " +
                $"{Application.version}, {SystemInfo.processorType}, {SystemInfo.processorCount} threads");
            var waterThreads = 0;
            OnSimulation(simulation => waterThreads = simulation.WaterThreads);
            report.AppendLine($"ran under {Runtime}, the water on {waterThreads} " +
                $"thread{(waterThreads == 1 ? "" : "s")}, " +
                $"{(Host.WaterRunsWithBurst ? "with Burst's loops" : "without Burst's loops")}" +
                (_frameRate != null ? $", the frames capped at {_frameRate.Value} a second" : ", the frames uncapped"));
            report.Append(_streamed);
            report.AppendLine(string.Format(culture, "scenario: {0}, {1:F0} s measured, {2}",
                _scenario, seconds, Where()));
            report.AppendLine(string.Format(culture,
                "water: {0} steps{1}, average {2:F2} ms, max {3:F2} ms, at most {4} cells changed in a " +
                    "step, {5} cell changes by these steps; last change at {6:F1} s, settled {7}",
                _steps, _steps < _stepsAsked
                    ? string.Format(culture, " of the {0} asked, ended by the time limit after {1:F0} s",
                        _stepsAsked, _floodSeconds) : "",
                _stepMs / Math.Max(1, _steps), _maxStepMs, _maxStepChanges, _cellChanges, _lastChangeAt,
                _settledAt < 0 ? "not within the time" : string.Format(culture, "at {0:F1} s", _settledAt)));
            report.AppendLine(string.Format(culture,
                "network (the water's events per player): {0:F1} kB in all, peak {1:F1} kB/s, average {2:F1} kB/s",
                networkBytes / 1024.0, peakNetworkBytes / 1024.0, networkBytes / 1024.0 / Math.Max(0.001, seconds)));
            report.AppendLine(string.Format(culture,
                "frames: {0}, average {1:F2} ms, p50 {2:F2}, p95 {3:F2}, p99 {4:F2}, max {5:F2}",
                _frames.Count, sum / Math.Max(1, _frames.Count), Percentile(0.5f), Percentile(0.95f),
                Percentile(0.99f), Percentile(1f)));
            report.AppendLine(string.Format(culture,
                "mesh builds: {0} ({1:F1} a second), light computations: {2} ({3:F1} a second)",
                meshes, meshes / Math.Max(0.001, seconds), lightings, lightings / Math.Max(0.001, seconds)));
            report.AppendLine(string.Format(culture,
                "main thread on chunks: {0:F0} ms ({1:F1} ms a second, {2:F2} ms a mesh build)",
                mainMs, mainMs / Math.Max(0.001, seconds), mainMs / Math.Max(1, meshes)));
            report.AppendLine(string.Format(culture,
                "the water's sheet: {0} meshes ({1:F1} a second, {8} of them the second drawing for the " +
                    "light), {2:F0} ms on the main thread ({3:F1} ms a second, {4:F2} ms a mesh); the most " +
                    "in one frame {5:F1} ms ({6} meshes), the most left due for the next frames {9} and the " +
                    "longest a column waited {11:F2} s (a budget of {10:F1} ms); the chunks' most in one frame {7:F1} ms",
                _sheetBuilds, _sheetBuilds / Math.Max(0.001, seconds), _sheetMs,
                _sheetMs / Math.Max(0.001, seconds), _sheetMs / Math.Max(1, _sheetBuilds), _maxSheetMs,
                _maxSheetBuilds, _maxChunksMs,
                (_sheet != null ? _sheet.Relights : 0) - _relightsBefore,
                _sheet != null ? _sheet.MostLeftWaiting : 0,
                _sheet != null ? _sheet.BudgetMs : 0, _sheet != null ? _sheet.LongestWaitSeconds : 0));
            if (_sheet != null)
            {
                // The take-back part is measured from its value at the breach. The rest of the
                // sheet's time is counted as filling the jobs.
                var takingUp = _sheet.UploadMilliseconds - _uploadBefore;
                report.AppendLine(string.Format(culture,
                    "of the sheet's main thread: meshes taken back and uploaded {0:F0} ms ({1:F1} ms a second, the most in one " +
                        "frame {2:F1} ms since the view began), jobs filled {3:F0} ms ({4:F1} ms a second); the biggest mesh {5} vertices",
                    takingUp, takingUp / Math.Max(0.001, seconds), _sheet.MostUploadInAFrame,
                    _sheetMs - takingUp, (_sheetMs - takingUp) / Math.Max(0.001, seconds), _sheet.MostVertices));
            }
            if (_sheet != null && _sheet.PhasedBuilds > 0)
            {
                var phases = _sheet.PhaseSums;
                double phasedBuilds = _sheet.PhasedBuilds;
                report.AppendLine(string.Format(culture,
                    "a mesh's parts on average ({0} meshes): gathering {1:F2} ms, the falls found {2:F2}, the surfaces drawn {3:F2}, " +
                        "the falls drawn {4:F2}, uploaded {5:F2}; {6:F1} surfaces, {7:F1} falls, {8:F0} vertices",
                    _sheet.PhasedBuilds, phases.Gather / phasedBuilds, phases.FindFalls / phasedBuilds, phases.Surfaces / phasedBuilds,
                    phases.Falls / phasedBuilds, _sheet.ApplyMilliseconds / phasedBuilds,
                    phases.SurfaceCount / phasedBuilds, phases.FallCount / phasedBuilds, phases.Vertices / phasedBuilds));
                report.Append("the dearest meshes:");
                for (var slot = 0; slot < _sheet.Dearest.Count; slot++)
                {
                    var (phase, upload) = _sheet.Dearest[slot];
                    report.Append(string.Format(culture,
                        "{0} {1:F1} ms (gathering {2:F1}, falls found {3:F1}, surfaces {4:F1}, falls {5:F1}, " +
                            "upload {6:F1}; {7} surfaces, {8} falls, {9} vertices)",
                        slot == 0 ? "" : ";", phase.Total + upload, phase.Gather, phase.FindFalls, phase.Surfaces,
                        phase.Falls, upload, phase.SurfaceCount, phase.FallCount, phase.Vertices));
                }
                report.AppendLine();
            }
            report.Append("the longest frames:");
            for (var slot = 0; slot < LongestFrames && _longFrameMs[slot] > 0; slot++)
                report.Append(string.Format(culture,
                    "{0} {1:F1} ms (chunks {2:F1}, the water's sheet {3:F1} in {4} meshes, the rest {5:F1})",
                    slot == 0 ? "" : ";", _longFrameMs[slot], _longChunksMs[slot], _longSheetMs[slot],
                    _longSheetBuilds[slot],
                    Math.Max(0, _longFrameMs[slot] - _longChunksMs[slot] - _longSheetMs[slot])));
            report.AppendLine();
            report.AppendLine(string.Format(culture, "caught up {0:F2} s after the flood, chunks still waiting: {1}",
                _catchUpSeconds, View.ChunksWaitingToBeDrawn));
            ulong fingerprint = 0;
            OnSimulation(simulation => fingerprint = simulation.WaterFingerprint());
            report.AppendLine(string.Format(culture,
                "the water's fingerprint after {0} steps: {1} (before the breach, after the world's {2} steps: {3})",
                _steps, fingerprint, _stepsBeforeBreach, _fingerprintBeforeBreach));

            File.WriteAllText(Path.Combine(Application.persistentDataPath, "flood-benchmark.txt"), report.ToString());
            Debug.Log($"[FloodBenchmark] {report}");
        }

        void OnApplicationQuit()
        {
            // The measuring's own world is wiped on the way out, so the next run starts from a new one.
            if (_measure) DeleteWorldLater();
        }

        /// <summary>Wiping on quit is best-effort: the save folder may be open elsewhere, and the
        /// leftover world is deleted on the next run in any case.</summary>
        static void DeleteWorldLater()
        {
            // An IOException or a refused access is swallowed, because the next Begin wipes the
            // folder again.
            try { DeleteWorld(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        enum Phase { Loading, Building, Settling, Flooding, CatchingUp, Done }
    }
}
