using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using VoxelGame.Core;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.WaterKernels;
using VoxelGame.World;

namespace VoxelGame.Networking
{
    /// <summary>
    /// The game's single player: the simulation ticks at 50 ticks per second under this component,
    /// with the player on this machine as its only client.
    /// <para>
    /// The simulation runs on a thread of its own when <see cref="RunsOnOwnThread"/> (the default),
    /// so its ticks cost the frames nothing: the thread opens the save and starts, ticks in real
    /// time and catches up a bounded number of ticks at a stretch.
    /// The thread never reaches the Unity objects: its events are queued for the frames, and
    /// <see cref="Run"/> hands it work and waits for the answer.
    /// </para>
    /// When the player leaves, <see cref="BeginLeaving"/> asks the thread to save on its own thread
    /// between two ticks and stop: the main thread's last <see cref="Save"/> then finds nothing to save.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LocalGameHost : MonoBehaviour, IGameConnection
    {
        /// <summary>Name of the player on this machine.</summary>
        public const string LocalPlayerName = "Player";

        /// <summary>Ticks between two scans of the far water.</summary>
        public const int FarWaterCensusTicks = 3000;

        /// <summary>
        /// The most ticks one pass catches up. At 50 ticks per second, 10 ticks are 0.2 s of world
        /// time; a longer stall drops the rest, counted in DroppedTicks.
        /// </summary>
        private const int MaxTicksPerFrame = 10;

        [Tooltip("Terrain of a new world. A saved world keeps the settings it was created with.")]
        [SerializeField] private SerializedTerrainSettings _terrain = new SerializedTerrainSettings();

        [Tooltip("Block column (X, Z) where the local player spawns.")]
        [SerializeField] private Vector2Int _spawnColumn = Vector2Int.zero;

        [Tooltip("Run the simulation on a thread of its own, so its ticks cost the frames nothing. " +
                 "Off, it ticks in Update (tests that edit the world directly).")]
        [SerializeField] private bool _ownThread = true;

        [Header("Saving")]
        [Tooltip("Save the world to disk and load it again next time.")]
        [SerializeField] private bool _saveWorld = true;

        [Tooltip("World played when the menu picks none (the game scene played directly): a folder " +
                 "under Application.persistentDataPath/Saves.")]
        [SerializeField] private string _saveName = "World";
        /// <summary>
        /// Scratch lists split by thread: _eventBuffer and _chunkWater are used on the main thread,
        /// _threadChunkWater and _threadEvents on the simulation's.
        /// </summary>
        private readonly List<IGameEvent> _eventBuffer = new List<IGameEvent>();
        private readonly List<IGameEvent> _chunkWater = new List<IGameEvent>();
        private readonly List<IGameEvent> _threadChunkWater = new List<IGameEvent>();

        private readonly TickClock _ticks = new TickClock(MaxTicksPerFrame);

        /// <summary>Multiplier of the world's clock, read by the simulation's thread; 0 freezes
        /// it. Written by the main thread, which publishes Time.timeScale here.</summary>
        private volatile float _timeScale = 1f;

        /// <summary>
        /// Auto-reset: several Sets before the thread waits wake it only once, and the next wait
        /// sleeps again.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly ConcurrentQueue<IPlayerCommand> _commands = new ConcurrentQueue<IPlayerCommand>();
        private readonly ConcurrentQueue<ChunkPos> _chunkRequests = new ConcurrentQueue<ChunkPos>();
        private readonly ConcurrentQueue<SimulationCall> _calls = new ConcurrentQueue<SimulationCall>();
        private readonly ConcurrentQueue<IGameEvent> _outgoing = new ConcurrentQueue<IGameEvent>();
        private readonly List<IGameEvent> _threadEvents = new List<IGameEvent>();

        // Published by the simulation's thread, read by the main one, so a debug view reads one
        // consistent set of numbers however often it looks.
        private volatile SimulationStats _stats = SimulationStats.None;
        private readonly object _statsLock = new object();

        /// <summary>Water steps recorded one by one while <see cref="CollectWaterSteps"/> is on.</summary>
        private readonly ConcurrentQueue<WaterStepSample> _waterSamples = new ConcurrentQueue<WaterStepSample>();

        /// <summary>How long a wait for the simulation's thread goes before it logs that it is still
        /// waiting.</summary>
        private static readonly TimeSpan WaitNoticeInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Released by Update after FinishStart, and by OnDestroy; the simulation's thread waits on
        /// it before ticking.
        /// </summary>
        private readonly ManualResetEventSlim _started = new ManualResetEventSlim(false);

        /// <summary>How one water step looks: its time, its changes and the water awake after it.</summary>
        public readonly struct WaterStepSample
        {
            public WaterStepSample(double milliseconds, int changes, int awake)
            { Milliseconds = milliseconds; Changes = changes; Awake = awake; }

            public double Milliseconds { get; }
            public int Changes { get; }
            public int Awake { get; }
        }

        /// <summary>The default folder holding the worlds: Saves under the platform's persistent
        /// data path.</summary>
        public static string DefaultSavesRoot { get => System.IO.Path.Combine(Application.persistentDataPath, "Saves"); }

        /// <summary>The folder holding the worlds, chosen before the host starts the connection.</summary>
        public string SavesRoot { get => _savesRootOverride ?? DefaultSavesRoot; set => _savesRootOverride = value; }

        /// <summary>Where the player appears in a new world, chosen before the host starts the
        /// connection.</summary>
        public Vector2Int SpawnColumn => _spawnColumn;

        /// <summary>The world played: the scene's save name, or the chosen one.</summary>
        public string WorldName => _saveName;

        /// <summary>The folder the world is saved to; null when the world is not saved.</summary>
        public string SaveDirectory
        {
            get
            {
                // Precedence: a Configure folder, then none when saving is off, then
                // SavesRoot/_saveName.
                if (_saveDirectoryOverride != null) return _saveDirectoryOverride;
                if (!_saveWorld) return null;
                return System.IO.Path.Combine(SavesRoot, _saveName);
            }
        }

        /// <summary>Choose the world this game plays. A valid name selects the folder under
        /// <see cref="SavesRoot"/>; a new world there takes the given seed, mode and terrain.
        /// Chosen before the host starts the connection.</summary>
        public void SelectWorld(string worldName, int? newWorldSeed = null,
            GameMode newWorldMode = GameMode.Survival, TerrainSettings newWorldTerrain = null)
        {
            if (IsConnected) throw new InvalidOperationException("SelectWorld must be called before StartHost.");
            if (!WorldLibrary.IsValidName(worldName))
                throw new ArgumentException($"'{worldName}' is not a valid world name.", nameof(worldName));
            _saveName = worldName;
            _newWorldSeed = newWorldSeed;
            _newWorldMode = newWorldMode;
            _newWorldTerrain = newWorldTerrain;
            // Saving is turned on and the Configure folder cleared, so SaveDirectory becomes
            // SavesRoot/worldName; a later Configure can change both again.
            _saveWorld = true;
            _saveDirectoryOverride = null;
        }

        private VoxelGame.Core.World.TerrainSettings _terrainOverride;
        private string _saveDirectoryOverride;

        private string _savesRootOverride;

        private int? _newWorldSeed;
        private GameMode _newWorldMode;
        private SaveGame _save;
        private GameSimulation _simulation;
        private GameContent _content;
        private GameRules _rules;
        private PlayerMovementSettings _movement;
        private TerrainSettings _worldTerrain;
        private GameMode _localMode;
        private Thread _thread;
        /// <summary>
        /// Set by OnDestroy; it ends the thread without the thread's own save, while _leaving ends
        /// it with one.
        /// </summary>
        private volatile bool _stopping;
        private int _slowSteps;
        private WaterStepSummary _slowest;
        private long _simulationTicks;
        private long _slowestTick;
        /// <summary>
        /// Volatile because it is set on the simulation's thread and read by DroppedTicks on the
        /// main one.
        /// </summary>
        private volatile TickClock _threadClock;
        private long _lastWaterSteps;
        private FarWaterCensus _farWater;
        private FarWaterCensus _farWaterBefore;
        private long _nextFarWaterTick;
        private volatile bool _collectWaterSteps;
        private volatile int _stopAfterWaterSteps;
        private int _collectedWaterSteps;
        private volatile bool _halted;
        private GameRules _rulesOverride;
        private ChunkMaker _maker;

        /// <summary>
        /// Gameplay event from the simulation once connected. Only events for the local player or
        /// for everyone are handed out.
        /// </summary>
        public event Action<IGameEvent> EventReceived;
        /// <summary>Connection established.</summary>
        public event Action Connected;
        /// <summary>Connection closed: the world could not be opened.</summary>
        public event Action<LocalText> Disconnected;

        /// <summary>The simulation. On its own thread a caller reaches it through <see cref="Run"/>;
        /// without one it is read directly.</summary>
        public GameSimulation Simulation
        {
            get
            {
                // Off the simulation's thread the simulation is refused rather than handed out,
                // since that thread may be mid-tick.
                if (_thread != null && Thread.CurrentThread != _thread)
                    throw new InvalidOperationException(
                        "The simulation runs on its own thread: reach it through LocalGameHost.Run.");
                return _simulation;
            }
        }

        /// <summary>Connection established and the simulation running.</summary>
        public bool IsConnected => _simulation != null;

        /// <summary>The local player's identifier once connected; 0 before that.</summary>
        public int LocalPlayerId { get; private set; }

        /// <summary>The world's terrain settings once connected; null before that.</summary>
        public TerrainSettings Terrain => _worldTerrain;

        /// <summary>One merged reading of simulation statistics.</summary>
        public SimulationStats Stats => _stats;

        /// <summary>The simulation's tick number. Safe from any thread: while the host runs its own
        /// thread it answers from the last published reading rather than the live field the
        /// simulation's thread is advancing.</summary>
        public long CurrentTick => _thread != null || _simulation == null
            ? _stats.CurrentTick
            : _simulation.CurrentTick;

        /// <summary>Milliseconds the simulation has spent ticking.</summary>
        public double SimulationMilliseconds
            => Interlocked.Read(ref _simulationTicks) * 1000.0 / Stopwatch.Frequency;

        /// <summary>Milliseconds the slowest tick took since the last call, for a debug readout.</summary>
        public double TakeSlowestTick()
        {
            // Example: 250,000 stopwatch ticks at a frequency of 10,000,000 per second read as 25
            // ms.
            lock (_statsLock)
            {
                var ticks = _slowestTick;
                _slowestTick = 0;
                return ticks * 1000.0 / Stopwatch.Frequency;
            }
        }

        /// <summary>Ticks a catch-up clamp dropped since the start, on the simulation's thread
        /// or in Update.</summary>
        public long DroppedTicks
        {
            get
            {
                var clock = _threadClock;
                // Each clock counts its own drops (_ticks in the Update mode, _threadClock on the
                // thread), and the sum covers both.
                return _ticks.DroppedTicks + (clock != null ? clock.DroppedTicks : 0L);
            }
        }

        /// <summary>The world's block and item content; <see cref="GameContent.Default"/> before
        /// connecting.</summary>
        public GameContent Content => _content ?? GameContent.Default;

        /// <summary>Definitions used by a world that is not saved. Do not set after play starts.</summary>
        public GameContent UnsavedGameContent { get; set; }

        /// <summary>The world's gameplay rules; <see cref="GameRules.Default"/> before connecting.</summary>
        public GameRules Rules => _rules ?? GameRules.Default;

        /// <summary>Movement and camera settings of the world's players; the engine default before
        /// connecting.</summary>
        public PlayerMovementSettings Movement => _movement ?? PlayerMovementSettings.Default;

        /// <summary>The local player's mode, kept current by the delivered events.</summary>
        public GameMode LocalPlayerMode => _localMode;

        /// <summary>Use a different terrain, place the new player and name the save folder (the game
        /// scene's world, or tests). Overrides the inspector values; must run before
        /// <see cref="StartHost"/>.</summary>
        public void Configure(TerrainSettings terrain, Vector2Int spawnColumn, string saveDirectory = null,
            GameMode mode = GameMode.Survival, GameRules rules = null)
        {
            if (IsConnected) throw new InvalidOperationException("Configure must be called before StartHost.");
            _rulesOverride = rules ?? new GameRules();
            _terrainOverride = terrain ?? throw new ArgumentNullException(nameof(terrain));
            _newWorldMode = mode;
            _spawnColumn = spawnColumn;
            // A null folder makes the world unsaved, and OpenWorld then builds a simulation that
            // is never written.
            _saveWorld = saveDirectory != null;
            _saveDirectoryOverride = saveDirectory;
        }

        /// <summary>
        /// Threads the simulation's water runs across, set before <see cref="StartHost"/>: null takes
        /// the processor count's share (see <see cref="GameSimulation.WaterThreadsFor"/>), below 1 is
        /// read as 1.
        /// </summary>
        public int? WaterThreads
        {
            get => _waterThreads;
            set
            {
                if (IsConnected) throw new
                    InvalidOperationException("WaterThreads must be set before StartHost.");
                // Example: -3 is stored as 1; null keeps the processor-based default.
                _waterThreads = value.HasValue ? Math.Max(1, value.Value) : null;
            }
        }
        private int? _waterThreads;

        /// <summary>
        /// Whether the water runs with the Burst loops (set when the connection opens).
        /// </summary>
        public bool WaterRunsWithBurst { get; private set; }

        /// <summary>
        /// Whether the simulation runs on its own thread (true, the default and the game's mode) or
        /// ticks in Update. Set before <see cref="StartHost"/>.
        /// </summary>
        public bool RunsOnOwnThread
        {
            get => _ownThread;
            set
            {
                if (IsConnected)
                    throw new InvalidOperationException("RunsOnOwnThread must be set before StartHost.");
                _ownThread = value;
            }
        }

        /// <summary>Open the world and connect the local player. Idempotent. On its own thread the
        /// simulation exists only once <see cref="Update"/> finds the world opened;
        /// <see cref="IsConnected"/> says when.</summary>
        public void StartHost()
        {
            // A second call while the thread is still opening the world does nothing.
            if (IsConnected || IsOpening) return;

            // Precedence: SelectWorld's terrain, then Configure's, then the inspector's. The clone
            // lets the seed be set without changing that source, and gives the thread a copy of
            // its own.
            var terrain = (_newWorldTerrain ?? _terrainOverride ?? _terrain.ToSettings()).Clone();
            if (_newWorldSeed.HasValue) terrain.Seed = _newWorldSeed.Value;

            // Read here on the main thread, before the thread starts, and passed in.
            var directory = SaveDirectory;
            if (!_ownThread)
            {
                // Without a thread the world opens and connects right here on the main thread, and
                // IsOpening is never set.
                FinishStart(OpenWorld(terrain, directory));
                return;
            }

            // Every start resets the leave flags and _started, so a new thread waits for this
            // start's FinishStart.
            IsOpening = true;
            _opened = null;
            _stopping = false;
            _leaving = false;
            _left = false;
            // Time.timeScale is read on the main thread only. The simulation's thread works from
            // this copy, refreshed each frame in Update.
            _timeScale = UnityEngine.Time.timeScale;
            _started.Reset();
            // A background thread: a tick in flight must not hold the player's own process open.
            _thread = new Thread(() => RunThread(terrain, directory))
                { Name = "Voxineer simulation", IsBackground = true };
            _thread.Start();
        }

        /// <summary>True while a simulation thread is opening its world: the frames go on, and the
        /// menu's waiting screen reads why the game is not playable yet.</summary>
        public bool IsOpening { get; private set; }

        /// <summary>
        /// Open or create the world and add the local player; a failure comes back in
        /// <see cref="Opened.Failure"/>. Runs on the simulation's thread when it has one.
        /// </summary>
        private Opened OpenWorld(TerrainSettings terrain, string directory)
        {
            var opened = new Opened { Directory = directory };
            var openStart = Stopwatch.GetTimestamp();
            SaveGame save;
            List<IGameEvent> drained;
            if (directory == null)
            {
                // An unsaved world: a simulation of its own, never written to disk.
                save = SaveGame.Unsaved(
                    new GameSimulation(terrain, UnsavedGameContent, _rulesOverride, null, 0), _newWorldMode);
            }
            else
            {
                try
                {
                    save = SaveGame.Open(directory, terrain, _newWorldMode, _rulesOverride);
                }
                catch (Exception exception) when (exception is InvalidDataException or IOException
                    or UnauthorizedAccessException)
                {
                    opened.Failure = LocalText.Of("game.cannot_open_world",
                        LocalText.Literal(directory), LocalText.Literal(exception.Message));
                    return opened;
                }
                save.AutosaveFailed += exception =>
                    UnityEngine.Debug.LogError(
                        $"Autosave failed, retrying with the next save: {exception.Message}");
                if (!save.IsNewWorld)
                    UnityEngine.Debug.Log($"[World] Loaded the world from {directory} in {save.LastOpen}.");
                foreach (var note in save.OpeningNotes())
                    UnityEngine.Debug.LogWarning($"[World] {note}");
            }

            // Events raised while opening are drained into a list that is then dropped, so none of
            // them reaches the player.
            opened.JoinStarted = Stopwatch.GetTimestamp();
            drained = new List<IGameEvent>();
            save.Simulation.DrainEvents(drained);
            try
            {
                opened.Player = save.AddPlayer(LocalPlayerName, _spawnColumn.x, _spawnColumn.y);
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException
                or UnauthorizedAccessException)
            {
                opened.Failure = LocalText.Of("game.cannot_read_player",
                    LocalText.Literal(directory), LocalText.Literal(exception.Message));
                return opened;
            }

            // The placing figure is the join time minus the spawn search: a join of 300 ms with
            // LastSpawnSought 220 logs 80.
            if (directory != null && save.IsNewWorld)
                UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[World] Created a new world in {0} in {1:F0} ms: made {2:F0}, " +
                    "the spawn sought {3:F0} (the first region's rivers with it), the player placed {4:F0}.",
                    directory, (Stopwatch.GetTimestamp() - openStart) * 1000.0 / Stopwatch.Frequency,
                    (opened.JoinStarted - openStart) * 1000.0 / Stopwatch.Frequency,
                    save.LastSpawnSought,
                    (Stopwatch.GetTimestamp() - opened.JoinStarted) * 1000.0 / Stopwatch.Frequency
                        - save.LastSpawnSought));
            opened.Save = save;

            return opened;
        }

        /// <summary>The main-thread half of connecting: adopt the opened world, wire the water, and
        /// hand the player the views of the world. A failure is reported instead.</summary>
        private void FinishStart(Opened opened)
        {
            IsOpening = false;
            if (opened.Failure != null)
            {
                Disconnected?.Invoke(opened.Failure);
                return;
            }

            var finishStart = Stopwatch.GetTimestamp();
            _save = opened.Save;
            _simulation = _save.Simulation;
            var player = opened.Player;
            _simulation.WaterThreads = _waterThreads ?? GameSimulation.WaterThreadsFor(SystemInfo.processorCount);
            WaterRunsWithBurst = WaterKernelsHost.AttachTo(_simulation);
            if (WaterRunsWithBurst)
                UnityEngine.Debug.Log(
                    $"The water runs on {_simulation.WaterThreads} threads with Burst's loops.", this);
            _content = _simulation.Content;
            _rules = _simulation.Rules;
            _movement = _simulation.Movement;
            _worldTerrain = _simulation.World.Terrain;
            _localMode = player.Mode;
            _simulation.Admins.Add(LocalPlayerName);
            LocalPlayerId = player.Id;
            _farWater = _farWaterBefore = null;
            // The first far-water scan comes FarWaterCensusTicks after the current tick: 3000
            // ticks, 60 s at 50 ticks per second.
            _nextFarWaterTick = _simulation.CurrentTick + FarWaterCensusTicks;
            // Published on the main thread before any tick, so readouts have this world's numbers
            // instead of SimulationStats.None.
            PublishStats();

            // Events already waiting are routed by recipient: the local player's are delivered,
            // the rest dropped.
            DrainInto(null);
            Connected?.Invoke();
            _eventBuffer.Clear();
            _simulation.AddJoinSnapshot(LocalPlayerId, _eventBuffer);
            foreach (var gameEvent in _eventBuffer)
                Deliver(gameEvent);
            _eventBuffer.Clear();

            if (opened.Directory != null)
                UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[World] The player joined and the views were given the world in {0:F0} ms " +
                    "({1:F0} ms of it on the main thread).",
                    (Stopwatch.GetTimestamp() - opened.JoinStarted) * 1000.0 / Stopwatch.Frequency,
                    (Stopwatch.GetTimestamp() - finishStart) * 1000.0 / Stopwatch.Frequency), this);
        }

        /// <summary>
        /// Ask the simulation's thread to save and stop, without waiting: it settles between two ticks
        /// and the caller polls <see cref="HasLeft"/>. False where there is no thread to leave the world on.
        /// </summary>
        public bool BeginLeaving()
        {
            // False without a thread, once the thread has ended, or while a leave is under way.
            // Leaving then relies on OnDestroy's save.
            if (_thread == null || !_thread.IsAlive || _leaving) return false;
            _leaving = true;
            _wake.Set();
            return true;
        }

        /// <summary>True once the simulation's thread has ended.</summary>
        public bool HasLeft => _left;

        /// <summary>Save the world to its folder; true once everything is on disk, so the caller may
        /// leave. When the simulation has a thread of its own, it saves on that thread between two
        /// ticks and this waits for the answer.</summary>
        public bool Save()
        {
            if (_save == null) return true;
            // Only another thread queues the save. A call queued from the simulation's own thread
            // would wait for a pass that this very wait blocks, so on that thread it saves
            // directly.
            if (_thread != null && _thread.IsAlive && Thread.CurrentThread != _thread)
            {
                var saved = true;
                var call = Run(_ => saved = SaveNow());
                // A slow or stuck thread is logged at each notice interval while the wait goes on.
                while (!call.Wait(WaitNoticeInterval))
                {
                    // The thread ended during the wait. If it ran the call, that answer stands.
                    // Otherwise nothing will run the call any more and the thread no longer
                    // touches the save, so the save happens here.
                    if (!_thread.IsAlive) return call.IsDone ? saved : SaveNow();
                    UnityEngine.Debug.LogWarning(
                        "Saving the world: still waiting for the simulation's thread to finish its tick.", this);
                }
                return saved;
            }
            return SaveNow();
        }

        private bool SaveNow()
        {
            try
            {
                _save.Save();
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                UnityEngine.Debug.LogError($"Saving the world failed: {exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// Work on the simulation, on its thread when it has one: the call runs between two ticks.
        /// An exception inside it does not tear down the thread and is kept in
        /// <see cref="SimulationCall.Error"/>. Without a thread of its own the call runs at once.
        /// </summary>
        public SimulationCall Run(Action<GameSimulation> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var call = new SimulationCall(action);
            if (!IsConnected)
                throw new InvalidOperationException("The game has not started (StartHost).");
            // Without a thread, or once it has ended, the call runs at once on the caller's
            // thread.
            if (_thread == null || !_thread.IsAlive)
            {
                call.Execute(_simulation);
                return call;
            }
            // The wake cuts the thread's sleep short, so the call runs in the next pass instead of
            // up to 20 ms later.
            _calls.Enqueue(call);
            _wake.Set();
            return call;
        }

        /// <summary>The count of slow water steps since the last call, and the slowest of them.</summary>
        public int TakeSlowWaterSteps(out WaterStepSummary slowest)
        {
            lock (_statsLock)
            {
                var count = _slowSteps;
                slowest = _slowest;
                _slowSteps = 0;
                _slowest = default;
                return count;
            }
        }

        /// <summary>Record every water step for <see cref="TakeWaterStep"/>; turning it off drops the
        /// recorded ones.</summary>
        public bool CollectWaterSteps
        {
            get => _collectWaterSteps;
            set
            {
                // Every set restarts the count toward StopAfterWaterSteps.
                _collectedWaterSteps = 0;
                _collectWaterSteps = value;
                if (!value)
                    while (_waterSamples.TryDequeue(out _)) { }
            }
        }

        /// <summary>Halt the simulation once this many water steps were recorded; 0 never halts.</summary>
        public int StopAfterWaterSteps
        {
            get => _stopAfterWaterSteps;
            set => _stopAfterWaterSteps = value;
        }

        /// <summary>True once the simulation halted after <see cref="StopAfterWaterSteps"/>.</summary>
        public bool HasStoppedAfterWaterSteps => _halted;

        /// <summary>The oldest recorded water step; false when none waits.</summary>
        public bool TakeWaterStep(out WaterStepSample sample) => _waterSamples.TryDequeue(out sample);

        /// <summary>Hand a command of the local player to the simulation.</summary>
        public void Send(IPlayerCommand command)
        {
            // Before connecting, including while the world opens, commands are dropped.
            if (!IsConnected) return;
            if (_thread == null)
            {
                _simulation.Submit(LocalPlayerId, command);
                return;
            }
            // Submitted at the start of the thread's next pass.
            _commands.Enqueue(command);
        }

        /// <summary>Ask for a chunk and the water it carries, delivered as events.</summary>
        public void RequestChunk(ChunkPos chunk)
        {
            if (!IsConnected) return;
            if (_thread == null)
            {
                Deliver(new ChunkDataEvent(_simulation.World.CopyChunk(chunk)));
                _chunkWater.Clear();
                _simulation.AddChunkWater(chunk, _chunkWater);
                foreach (var gameEvent in _chunkWater) Deliver(gameEvent);
                return;
            }
            _chunkRequests.Enqueue(chunk);
            _wake.Set();
        }

        /// <summary>A call handed to the simulation; a coroutine can yield it until it has run.
        /// Poll with <see cref="SimulationCall.IsDone"/>.</summary>
        public sealed class SimulationCall : CustomYieldInstruction
        {
            private readonly Action<GameSimulation> _action;
            private readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);
            internal SimulationCall(Action<GameSimulation> action) => _action = action;

            /// <summary>Did the simulation run the action?</summary>
            public bool IsDone => _done.IsSet;
            /// <summary>The exception the action threw; null while pending or when it succeeded.</summary>
            public Exception Error { get; private set; }
            /// <summary>For coroutines: true while not done.</summary>
            public override bool keepWaiting => !_done.IsSet;
            /// <summary>Wait for completion; false when <paramref name="timeout"/> elapsed first.</summary>
            public bool Wait(TimeSpan timeout) => _done.Wait(timeout);

            internal void Execute(GameSimulation simulation, Action afterwards = null)
            {
                try
                {
                    _action(simulation);
                    afterwards?.Invoke();
                }
                catch (Exception exception)
                {
                    Error = exception;
                    UnityEngine.Debug.LogError($"[Simulation] A call on the simulation failed: {exception}");
                }
                finally { _done.Set(); }
            }
        }

        /// <summary>One reading of the simulation's numbers, published whole so a readout sees a
        /// consistent set.</summary>
        public sealed class SimulationStats
        {
            internal SimulationStats(GameSimulation simulation, FarWaterCensus farWater, FarWaterCensus farWaterBefore)
            {
                FarWater = farWater;
                FarWaterBefore = farWaterBefore;
                // The None reading leaves every number at its default and both censuses null.
                if (simulation == null) return;
                CurrentTick = simulation.CurrentTick;
                WaterSteps = simulation.WaterSteps;
                WaterStepMillisecondsTotal = simulation.WaterStepMillisecondsTotal;
                LastWaterStepMilliseconds = simulation.LastWaterStepMilliseconds;
                LastWaterStep = simulation.LastWaterStep;
                WaterElementsAsleep = simulation.WaterElementsAsleep;
                PendingBlockUpdates = simulation.PendingBlockUpdates;
                WaterElementsAwake = simulation.WaterElementsAwake;
            }

            public long CurrentTick { get; }
            public long WaterSteps { get; }
            public double WaterStepMillisecondsTotal { get; }
            public double LastWaterStepMilliseconds { get; }
            public WaterStepSummary LastWaterStep { get; }
            public int WaterElementsAsleep { get; }
            public int PendingBlockUpdates { get; }
            public int WaterElementsAwake { get; }
            public FarWaterCensus FarWater { get; }
            public FarWaterCensus FarWaterBefore { get; }

            public static readonly SimulationStats None = new SimulationStats(null, null, null);
        }

        private TerrainSettings _newWorldTerrain;
        private volatile Opened _opened;
        private volatile bool _leaving;
        private volatile bool _left;
        private bool _savedOnLeaving;

        private sealed class Opened
        {
            public SaveGame Save;
            public PlayerEntity Player;
            public LocalText Failure;
            public string Directory;
            public long JoinStarted;
        }

        private void OnValidate() => _terrain?.Validate();

        private void Update()
        {
            long beganTicks;
            if (IsOpening)
            {
                var opened = _opened;
                // Each frame returns here until the thread publishes its result, which is then
                // taken once.
                if (opened == null) return;
                _opened = null;
                // A failure left the thread returning; it is never going to tick.
                if (opened.Failure != null) _thread = null;
                // _started is set even if FinishStart throws, so the simulation's thread is never
                // left waiting for a start that will not come.
                try { FinishStart(opened); }
                finally { _started.Set(); }
                return;
            }
            if (!IsConnected) return;

            if (_thread != null)
            {
                // The simulation ticks on its own thread and queues its own events as they happen;
                // the frames only forward them.
                _timeScale = UnityEngine.Time.timeScale;
                while (_outgoing.TryDequeue(out var gameEvent)) Deliver(gameEvent);
                return;
            }

            beganTicks = Stopwatch.GetTimestamp();
            // Time.deltaTime is already scaled by Time.timeScale, so this path needs no separate
            // scale, and a paused game adds no ticks.
            for (int steps = _ticks.Advance(UnityEngine.Time.deltaTime); steps > 0 && !_halted; steps--)
                TickOnce();
            // Interlocked, as SimulationMilliseconds reads this 64-bit total from another thread.
            Interlocked.Add(ref _simulationTicks, Stopwatch.GetTimestamp() - beganTicks);
            PublishStats();
            DrainInto(null);
        }

        private void TickOnce()
        {
            var before = Stopwatch.GetTimestamp();
            try
            {
                _save.Tick();
            }
            catch (Exception exception)
            {
                // A view's or the world's own failure; the game goes on with the next tick.
                UnityEngine.Debug.LogError($"[Simulation] A tick failed and the game goes on: {exception}");
            }
            // AfterTick runs after a failed tick too, so its counters stay current.
            AfterTick();

            var elapsed = Stopwatch.GetTimestamp() - before;
            // Guarded by _statsLock because TakeSlowestTick reads and resets it from the main
            // thread.
            lock (_statsLock) { if (elapsed > _slowestTick) _slowestTick = elapsed; }
        }

        private void AfterTick()
        {
            // Slow water steps since the last tick: kept as a count and the slowest, for the
            // debug readouts.
            var slow = _simulation.TakeSlowWaterSteps(out var slowest);
            if (slow > 0)
                lock (_statsLock)
                {
                    // The first slow step since the last take becomes the slowest, whatever the
                    // reset _slowest holds.
                    if (_slowSteps == 0 || slowest.Milliseconds > _slowest.Milliseconds) _slowest = slowest;
                    _slowSteps += slow;
                }

            // The sleeping water somewhere in the world: one scan per FarWaterCensusTicks.
            if (_simulation.CurrentTick >= _nextFarWaterTick)
            {
                _farWaterBefore = _farWater;
                _farWater = _simulation.WaterFrozenCensus();
                // The next scan is counted from the tick of this one.
                _nextFarWaterTick = _simulation.CurrentTick + FarWaterCensusTicks;
            }

            // Each new water step is recorded while a session collects them.
            var steps = _simulation.WaterSteps;
            // One sample per tick that moved the count. If a tick ran several water steps, only
            // the last one's numbers are recorded.
            if (steps != _lastWaterSteps)
            {
                _lastWaterSteps = steps;
                if (_collectWaterSteps)
                {
                    _waterSamples.Enqueue(new WaterStepSample(
                        _simulation.LastWaterStepMilliseconds, _simulation.LastWaterStepChanges, _simulation.WaterElementsAwake));
                    // Once halted, neither Update nor the thread's loop ticks again; the thread
                    // still runs queued calls.
                    if (_stopAfterWaterSteps > 0 && ++_collectedWaterSteps >= _stopAfterWaterSteps) _halted = true;
                }
            }
        }

        // A fresh reading of the simulation's numbers, replaced whole.
        private void PublishStats() => _stats = new SimulationStats(_simulation, _farWater, _farWaterBefore);

        /// <summary>
        /// Hand the events since the last drain out; events for other players are dropped. With a
        /// <paramref name="queue"/> the events are queued in order for the frames
        /// (<see cref="Update"/>); without one the frame delivers them itself.
        /// </summary>
        private void DrainInto(ConcurrentQueue<IGameEvent> queue)
        {
            // Each thread drains into its own list (_eventBuffer on the main thread, _threadEvents
            // on the simulation's), so the two never share one.
            var buffer = queue == null ? _eventBuffer : _threadEvents;
            buffer.Clear();
            _simulation.DrainEvents(buffer);
            foreach (var gameEvent in buffer)
            {
                var recipient = GameEventRouting.RecipientOf(gameEvent);
                // Recipient 0 is an event for everyone; an event for any other id but the local
                // player's is dropped.
                if (recipient != 0 && recipient != LocalPlayerId) continue;
                if (queue == null) Deliver(gameEvent);
                else queue.Enqueue(gameEvent);
            }
            buffer.Clear();
        }

        /// <summary>Presentation of an event on the frame's thread, keeping the local copy of the
        /// player's mode current.</summary>
        private void Deliver(IGameEvent gameEvent)
        {
            // The mode is updated before the listeners run, so a handler reading LocalPlayerMode
            // already sees the new one.
            if (gameEvent is GameModeEvent modeEvent && modeEvent.PlayerId == LocalPlayerId)
                _localMode = modeEvent.Mode;
            EventReceived?.Invoke(gameEvent);
        }

        /// <summary>The simulation's thread: open the world (kept off the frames), wait for the main
        /// one's word, then tick. On a failed open it reports, then ends (<see cref="Update"/>
        /// finds the failure and connects nothing).</summary>
        private void RunThread(TerrainSettings terrain, string directory)
        {
            try
            {
                Opened opened;
                try
                {
                    opened = OpenWorld(terrain, directory);
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogError($"[Simulation] Opening the world failed: {exception}");
                    opened = new Opened
                    {
                        Directory = directory,
                        Failure = LocalText.Of("game.cannot_open_world",
                            LocalText.Literal(directory ?? string.Empty),
                            LocalText.Literal(exception.Message)),
                    };
                }
                // A volatile write: the Opened fields filled in above are visible to Update once
                // it reads this.
                _opened = opened;
                if (opened.Failure != null) return;
                // Waits until the main thread's FinishStart has run (Update sets this in a
                // finally). The water threads, Burst loops, player id and first stats are then in
                // place before the first tick, and no tick races the main thread's join snapshot.
                _started.Wait();
                // OnDestroy sets _stopping before it releases _started, so a host destroyed while
                // opening ends here without a single tick.
                if (_stopping) return;
                RunTicks();
            }
            finally { _left = true; }
        }

        /// <summary>Ticks the world with a chunk maker beside it, which wakes the thread when a chunk
        /// is ready; the maker stops with the loop.</summary>
        private void RunTicks()
        {
            // The callback wakes the loop as soon as a chunk is ready, so the chunk is sent on
            // without waiting out the sleep.
            _maker = new ChunkMaker(_simulation.World, 2, () => _wake.Set());
            // The maker is stopped however the loop ends, an exception included.
            try { RunTicksWithMaker(); }
            finally { _maker.Stop(); _maker = null; }
        }

        private void RunTicksWithMaker()
        {
            // The thread's own main loop: its own tick clock against a stopwatch, as it has no
            // frames to ride.
            var clock = _threadClock = new TickClock(MaxTicksPerFrame);
            var world = System.Diagnostics.Stopwatch.StartNew();
            var lastSeconds = 0d;
            while (!_stopping && !_leaving)
            {
                try
                {
                    RunQueued();
                    var seconds = world.Elapsed.TotalSeconds;
                    // A halted world counts as paused: the loop keeps running commands, calls and
                    // chunk requests but adds no ticks.
                    var scale = _halted ? 0f : _timeScale;
                    // The clock ticks at the world's time: timeScale 4 ticks four times as fast.
                    var due = clock.Advance(((float)(seconds - lastSeconds)) * scale);
                    lastSeconds = seconds;
                    if (due > 0)
                    {
                        var began = Stopwatch.GetTimestamp();
                        for (; due > 0 && !_halted; due--)
                            TickOnce();
                        Interlocked.Add(ref _simulationTicks, Stopwatch.GetTimestamp() - began);
                        PublishStats();
                    }
                    // One drain per pass, all of it ordered: the frames deliver in that order.
                    DrainInto(_outgoing);
                    // Sleep until about the next tick is due, 20 ms at most; a paused world sleeps the
                    // full 20 ms. The wake cuts it short.
                    var wait = scale > 0f
                        ? Mathf.Clamp((int)((1f - clock.Alpha) * 0.02f / scale * 1000f), 0, 20) : 20;
                    // A wait of 0 means a tick is due now. At 50 ticks per second (0.02 s a tick),
                    // Alpha 0.25 at scale 1 gives 0.75 × 20 = 15 ms. At scale 4 it gives 3.75, cut
                    // to 3 ms. Alpha 0 at scale 0.5 gives 40 ms, clamped to 20.
                    if (wait > 0) _wake.WaitOne(wait);
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogError($"[Simulation] The simulation's thread failed and goes on: {exception}");
                    // A short sleep keeps a failure that repeats every pass from spinning a core
                    // and flooding the log.
                    Thread.Sleep(5);
                }
            }

            // Whatever arrived after the last pass is executed and handed to the frames.
            RunQueued();
            DrainInto(_outgoing);

            // Leaving the world saves here, between two ticks, and the main thread's last save
            // finds nothing to do.
            if (_leaving && !_stopping && _save != null)
            {
                // OnDestroy reads this only after Join, which makes the write visible there.
                _savedOnLeaving = SaveNow();
                if (_savedOnLeaving && _save.Store != null)
                    UnityEngine.Debug.Log(
                        $"[World] Left the world: saved on the simulation's thread in {_save.LastSave}.");
            }
        }

        /// <summary>
        /// The simulation thread's work between two ticks: queued commands, chunk requests and the
        /// chunks made since, then the queued calls.
        /// </summary>
        private void RunQueued()
        {
            while (_commands.TryDequeue(out var command))
                _simulation.Submit(LocalPlayerId, command);
            while (_chunkRequests.TryDequeue(out var requested))
                _maker.Request(requested);
            while (_maker.TryTake(out var made))
            {
                // The chunk first, then the fluids it carries: the client applies in order.
                _outgoing.Enqueue(new ChunkDataEvent(made));
                _threadChunkWater.Clear();
                _simulation.AddChunkWater(made.Coordinate, _threadChunkWater);
                foreach (var gameEvent in _threadChunkWater) _outgoing.Enqueue(gameEvent);
            }
            while (_calls.TryDequeue(out var call))
                call.Execute(_simulation, PublishStats);
        }

        private void OnDestroy()
        {
            // Stop the simulation's thread first, logging while the wait goes on, then save on the
            // main thread unless the thread already saved on leaving.
            var beganLeaving = Stopwatch.GetTimestamp();
            if (_thread != null)
            {
                // _stopping must be set before _started is released, so a thread still waiting to
                // start reads it and returns instead of ticking.
                _stopping = true;
                _started.Set();
                _wake.Set();
                // Waits as long as the thread takes, warning every WaitNoticeInterval (30 s).
                while (!_thread.Join(WaitNoticeInterval))
                    UnityEngine.Debug.LogWarning(
                        "Leaving the world: still waiting for the simulation's thread to stop before saving.",
                        this);
                // With the thread gone, Save below writes directly on the main thread.
                _thread = null;
            }
            var stopped = (Stopwatch.GetTimestamp() - beganLeaving) * 1000.0 / Stopwatch.Frequency;

            // A save that fails (full disk, blocked folder) is logged, and leaving goes on without
            // the changes.
            if (!_savedOnLeaving && Save() && _save != null && _save.Store != null)
                UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[World] Left the world: the simulation stopped in {0:F0} ms, then saved in {1}.",
                    stopped, _save.LastSave));
            // Disposed only after the thread has ended, as the thread and the chunk maker's
            // callback use _wake.
            _wake.Dispose();
            _started.Dispose();
        }

    }
}
