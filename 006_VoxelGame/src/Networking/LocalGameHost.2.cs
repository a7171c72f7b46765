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
using Debug = UnityEngine.Debug;

namespace VoxelGame.Networking
{
    /// <summary>Host in memory of a singleplayer game: its simulation runs on a thread of its own, or in Update.</summary>
    [DisallowMultipleComponent]
    public sealed class LocalGameHost : MonoBehaviour, IGameConnection
    {
        public const string LocalPlayerName = "Player";
        /// <summary>
        /// Both clocks, Update's and the thread's, cap each Advance at this many ticks.
        /// </summary>
        private const int MaxTicksPerFrame = 10;
        // Terrain a new world generates with, in the Inspector. A saved world keeps the one it was created with.
        [SerializeField]
        [Tooltip("Terrain of a new world. A saved world keeps the settings it was created with.")]
        private SerializedTerrainSettings _terrain = new SerializedTerrainSettings();

        // Block column (X, Z) the player spawns on.
        [SerializeField]
        [Tooltip("Block column (X, Z) where the local player spawns.")]
        private Vector2Int _spawnColumn = Vector2Int.zero;

        // The simulation gets a thread of its own, so the ticks cost the frames nothing at all.
        [SerializeField]
        [Tooltip("Run the simulation on a thread of its own, so its ticks cost the frames nothing. Off, it ticks in Update (tests that edit the world directly).")]
        private bool _ownThread = true;

        // Folder under persistentDataPath/Saves holding the world, created on a new world and loaded from on the
        // next run.
        [Header("Saving")]
        [SerializeField]
        [Tooltip("Save the world to disk and load it again next time.")]
        private bool _saveWorld = true;

        [SerializeField]
        [Tooltip("World played when the menu picks none (the game scene played directly): a folder under Application.persistentDataPath/Saves.")]
        private string _saveName = "World";

        // Reused across calls: allocating events in the tick loop would feed the garbage collector.
        private readonly List<IGameEvent> _eventBuffer = new List<IGameEvent>();
        /// <summary>
        /// Used only by RequestChunk without a thread, on the main thread.
        /// </summary>
        private readonly List<IGameEvent> _chunkWater = new List<IGameEvent>();
        /// <summary>
        /// Used only by RunQueued, on the simulation's thread.
        /// </summary>
        private readonly List<IGameEvent> _threadChunkWater = new List<IGameEvent>();

        // The ticks of Update: at most MaxTicksPerFrame in one update, so a slow frame never spirals.
        private readonly TickClock _ticks = new TickClock(MaxTicksPerFrame);
        // Read by the simulation's thread, which cannot read Time.timeScale itself.
        private volatile float _timeScale = 1f;

        // The simulation's thread waits on _wake between passes instead of spinning.
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        // How long a wait goes without an answer before it logs a warning; the waiting goes on.
        private static readonly TimeSpan WaitNoticeInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Written by the main thread and read by the simulation's thread.
        /// </summary>
        private readonly ConcurrentQueue<IPlayerCommand> _commands = new ConcurrentQueue<IPlayerCommand>();
        private readonly ConcurrentQueue<ChunkPos> _chunkRequests = new ConcurrentQueue<ChunkPos>();
        private readonly ConcurrentQueue<SimulationCall> _calls = new ConcurrentQueue<SimulationCall>();
        /// <summary>
        /// The only way back: written by the simulation's thread and drained by Update.
        /// </summary>
        private readonly ConcurrentQueue<IGameEvent> _outgoing = new ConcurrentQueue<IGameEvent>();
        /// <summary>
        /// DrainInto's buffer when it runs on the simulation's thread.
        /// </summary>
        private readonly List<IGameEvent> _threadEvents = new List<IGameEvent>();

        // Reads for HUDs and the F3 screen: the Simulation accessor throws off its own thread.
        private volatile SimulationStats _stats = SimulationStats.None;
        // Slow water steps since the last TakeSlowWaterSteps call, written by the simulation's thread.
        private readonly object _statsLock = new object();
        /// <summary>
        /// Both fields are guarded by _statsLock.
        /// </summary>
        private int _slowSteps;
        private WaterStepSummary _slowest;

        /// <summary>One time the simulation's water ran, seen from outside the simulation.</summary>
        public readonly struct WaterStepSample
        {
            public WaterStepSample(double milliseconds, int changes, int awake)
            {
                Milliseconds = milliseconds;
                Changes = changes;
                Awake = awake;
            }

            public double Milliseconds { get; }
            public int Changes { get; }
            public int Awake { get; }
        }

        // Each water step of the simulation while CollectWaterSteps is on, drained by TakeWaterStep.
        private readonly ConcurrentQueue<WaterStepSample> _waterSamples = new ConcurrentQueue<WaterStepSample>();
        // Stopping after a number of water steps (StopAfterWaterSteps).
        private long _lastWaterSteps;
        /// <summary>
        /// Volatile fields are written on one thread and read on another.
        /// </summary>
        private volatile bool _collectWaterSteps;
        private volatile int _stopAfterWaterSteps;
        private int _collectedWaterSteps;
        private volatile bool _halted;

        /// <summary>Gives out how many water steps were slow since the previous call, together with the single
        /// slowest step. Zero when none was.</summary>
        public int TakeSlowWaterSteps(out WaterStepSummary slowest)
        {
            // Same lock as AfterTick, so the count and the slowest step are taken and reset
            // together.
            lock (_statsLock)
            {
                int steps = _slowSteps;
                slowest = _slowest;
                _slowSteps = 0;
                _slowest = default;
                return steps;
            }
        }

        /// <summary>One entry of each water step of the simulation goes into the TakeWaterStep queue. Turning it
        /// off empties the queue.</summary>
        public bool CollectWaterSteps
        {
            get => _collectWaterSteps;
            set
            {
                // Restarts the count, so StopAfterWaterSteps counts from when collecting was
                // turned on.
                _collectedWaterSteps = 0;
                _collectWaterSteps = value;
                if (!value)
                {
                    while (_waterSamples.TryDequeue(out _)) { }
                }
            }
        }

        /// <summary>Stops the ticking after that many collected steps of the water (0: no limit).</summary>
        public int StopAfterWaterSteps
        {
            get => _stopAfterWaterSteps;
            set => _stopAfterWaterSteps = value;
        }
        public bool HasStoppedAfterWaterSteps => _halted;

        /// <summary>Gives out one step of the water simulation that has not been given out yet, when there is one:
        /// its duration, how many columns changed, and how many columns were awake at the time.</summary>
        public bool TakeWaterStep(out WaterStepSample sample) => _waterSamples.TryDequeue(out sample);

        /// <summary>A copy of the simulation's counters, readable from any thread.</summary>
        public sealed class SimulationStats
        {
            /// <summary>
            /// Built from null, so every counter stays at its default.
            /// </summary>
            public static readonly SimulationStats None = new SimulationStats(null);

            internal SimulationStats(GameSimulation simulation)
            {
                if (simulation == null)
                {
                    return;
                }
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
        }

        /// <summary>A job handed to the simulation's thread, to wait for (IGameConnection.Run).</summary>
        public sealed class SimulationCall : CustomYieldInstruction
        {
            private readonly System.Action<GameSimulation> _action;
            /// <summary>
            /// Set exactly once, when Execute finishes.
            /// </summary>
            private readonly ManualResetEventSlim _done = new ManualResetEventSlim(false);

            internal SimulationCall(System.Action<GameSimulation> action)
            {
                _action = action;
            }

            public bool IsDone => _done.IsSet;

            /// <summary>What went wrong inside the action, if something did (it still replies).</summary>
            public System.Exception Error { get; private set; }

            public override bool keepWaiting => !_done.IsSet;

            /// <summary>Blocks until the action has run, or the time goes.</summary>
            public bool Wait(System.TimeSpan timeout) => _done.Wait(timeout);

            /// <summary>
            /// afterwards runs only when the action did not throw. _done is set in every case, so
            /// Wait and keepWaiting never hang on a failing action.
            /// </summary>
            internal void Execute(GameSimulation simulation, System.Action afterwards = null)
            {
                try
                {
                    _action(simulation);
                    afterwards?.Invoke();
                }
                catch (System.Exception exception)
                {
                    // Error keeps the exception and it is not rethrown: callers learn of the
                    // failure only through Error.
                    Error = exception;
                    Debug.LogError($"[Simulation] A call on the simulation failed: {exception}");
                }
                finally
                {
                    _done.Set();
                }
            }
        }

        /// <summary>Folder the worlds are saved under while SavesRoot is not set.</summary>
        public static string DefaultSavesRoot =>
            System.IO.Path.Combine(Application.persistentDataPath, "Saves");

        // Configure's save folder, when it was given one.
        private string _saveDirectoryOverride;
        private string _savesRootOverride;
        private int? _newWorldSeed;
        private GameMode _newWorldMode;
        private GameRules _rulesOverride;
        private TerrainSettings _newWorldTerrain;
        private SaveGame _save;
        private GameSimulation _simulation;

        /// <summary>Folder holding the worlds' folders, DefaultSavesRoot while not set.</summary>
        public string SavesRoot { get => _savesRootOverride ?? DefaultSavesRoot; set => _savesRootOverride = value; }

        /// <summary>Block column (X, Z) where the local player spawns.</summary>
        public Vector2Int SpawnColumn => _spawnColumn;

        /// <summary>Name of the world's folder under SavesRoot.</summary>
        public string WorldName => _saveName;
        // Content, rules and movement of the running world, read when it starts.
        private GameContent _content;
        private GameRules _rules;
        private PlayerMovementSettings _movement;
        private TerrainSettings _terrainOverride;
        // The running world's terrain.
        private TerrainSettings _worldTerrain;
        // The local player's game mode.
        private GameMode _localMode;
        /// <summary>Folder the world is saved in: Configure's, or one under SavesRoot; null when the world is not
        /// saved.</summary>
        public string SaveDirectory => _saveDirectoryOverride ?? (_saveWorld ? Path.Combine(SavesRoot, _saveName) : null);
        private Thread _thread;
        private volatile bool _stopping;
        private volatile bool _leaving;
        private volatile bool _left;
        private bool _savedOnLeaving;
        // Set once Update has finished the start, letting the simulation's thread go on to tick.
        private readonly ManualResetEventSlim _started = new ManualResetEventSlim(false);
        /// <summary>Runs the simulation on its own thread (the default), so its ticks cost the frames nothing.
        /// Off, it ticks in Update, which is what the tests that edit the world directly rely on.</summary>
        public bool RunsOnOwnThread
        {
            get => _ownThread;
            set
            {
                if (IsConnected)
                {
                    throw new System.InvalidOperationException("RunsOnOwnThread must be set before StartHost.");
                }
                _ownThread = value;
            }
        }

        /// <summary>Picks the world StartHost opens: its folder name, and the seed, mode and terrain it gets when
        /// it is new.</summary>
        /// <param name="mode">Game mode of a new world.</param>
        /// <param name="newWorldTerrain">Terrain of a new world, when not the Inspector's.</param>
        public void SelectWorld(string worldName, int? newWorldSeed = null, GameMode newWorldMode = GameMode.Survival,
            TerrainSettings newWorldTerrain = null)
        {
            if (IsConnected)
            {
                throw new System.InvalidOperationException("SelectWorld must be called before StartHost.");
            }
            if (!WorldLibrary.IsValidName(worldName))
            {
                throw new System.ArgumentException($"'{worldName}' is not a valid world name.", nameof(worldName));
            }
            _saveName = worldName;
            _newWorldSeed = newWorldSeed;
            _newWorldMode = newWorldMode;
            _newWorldTerrain = newWorldTerrain;
            // A selected world is always saved, in its folder under SavesRoot, even after
            // Configure turned saving off.
            _saveWorld = true;
            _saveDirectoryOverride = null;
        }
        public event System.Action Connected;
        public event System.Action<LocalText> Disconnected;

        /// <summary>Events addressed to the local player or to everyone.</summary>
        public event System.Action<IGameEvent> EventReceived;

        /// <summary>The running game's simulation. While it runs on a thread of its own, only that thread may read
        /// it; everyone else goes through Run.</summary>
        public GameSimulation Simulation
        {
            get
            {
                // Only while a thread exists. In Update mode _thread is null and any thread may
                // read the simulation.
                if (_thread != null && Thread.CurrentThread != _thread)
                {
                    throw new InvalidOperationException("The simulation runs on its own thread: reach it through LocalGameHost.Run.");
                }
                return _simulation;
            }
        }

        /// <summary>The game is open: the world has opened and the local player joined.</summary>
        public bool IsConnected => _simulation != null;
        public int LocalPlayerId { get; private set; }
        public TerrainSettings Terrain => _worldTerrain;

        /// <summary>Counters of the simulation, without a turn through the simulation's thread. None, when the game
        /// has not started.</summary>
        public SimulationStats Stats => _stats;

        /// <summary>Simulated time in ticks: the last published one while the simulation runs on a thread of its
        /// own.</summary>
        public long CurrentTick => _thread != null || _simulation == null ? _stats.CurrentTick : _simulation.CurrentTick;

        /// <summary>Milliseconds the ticks have spent since the game started, read through the Stopwatch.</summary>
        public double SimulationMilliseconds =>
            Interlocked.Read(ref _simulationTicks) * 1000d / Stopwatch.Frequency;
        /// <summary>
        /// Stopwatch ticks, not game ticks, added with Interlocked from either thread. For example,
        /// 25,000,000 at a Frequency of 10,000,000 give 2500 ms.
        /// </summary>
        private long _simulationTicks;

        /// <summary>Content of the running world, or the default before it starts.</summary>
        public GameContent Content => _content ?? GameContent.Default;

        /// <summary>Content an unsaved world starts with.</summary>
        public GameContent UnsavedGameContent { get; set; }

        /// <summary>Rules of the running world, or the defaults before it starts.</summary>
        public GameRules Rules => _rules ?? GameRules.Default;
        public PlayerMovementSettings Movement => _movement ?? PlayerMovementSettings.Default;
        public GameMode LocalPlayerMode => _localMode;

        /// <summary>Terrain, spawn column and optionally the save folder to use before connecting.</summary>
        /// <param name="mode">Game mode of a new world; a saved world keeps each player's own.</param>
        /// <param name="rules">Rules of a new world; a saved world keeps the ones it was created with.</param>
        public void Configure(TerrainSettings terrain, Vector2Int spawnColumn, string saveDirectory = null,
            GameMode mode = GameMode.Survival, GameRules rules = null)
        {
            if (IsConnected)
            {
                throw new System.InvalidOperationException("Configure must be called before StartHost.");
            }
            // A null rules becomes new GameRules(). While Configure was never called,
            // _rulesOverride stays null.
            _rulesOverride = rules ?? new GameRules();
            _terrainOverride = terrain ?? throw new System.ArgumentNullException(nameof(terrain));
            _newWorldMode = mode;
            _spawnColumn = spawnColumn;
            // A null saveDirectory means the world is not saved, whatever the Inspector says.
            _saveWorld = saveDirectory != null;
            _saveDirectoryOverride = saveDirectory;
        }

        /// <summary>Threads the water runs on, at least 1. When not set, the processor count less 2, between 1
        /// and 6.</summary>
        public int? WaterThreads
        {
            get => _waterThreads;
            set
            {
                if (IsConnected)
                {
                    throw new System.InvalidOperationException("WaterThreads must be set before StartHost.");
                }
                // Values below 1 become 1 (0 and -3 both give 1). Null restores the
                // processor-based default.
                _waterThreads = value.HasValue ? System.Math.Max(1, value.Value) : (int?)null;
            }
        }
        private int? _waterThreads;

        /// <summary>True when the Burst-compiled water from VoxelGame.WaterKernels joined the simulation.</summary>
        public bool WaterRunsWithBurst { get; private set; }

        // Handed over by the simulation's thread once the world has opened: Update finishes the start on the
        // main thread and lets the thread go on.
        private volatile Opened _opened;
        public bool IsOpening { get; private set; }

        /// <summary>Opens the game, on the simulation's thread when it runs on one.</summary>
        public void StartHost()
        {
            if (IsConnected || IsOpening)
            {
                return;
            }
            // SelectWorld's terrain comes first, then Configure's, then the Inspector's.
            // SelectWorld's seed is set on the result of Clone.
            TerrainSettings terrain = (_newWorldTerrain ?? _terrainOverride ?? _terrain.ToSettings()).Clone();
            if (_newWorldSeed.HasValue)
            {
                terrain.Seed = _newWorldSeed.Value;
            }
            string directory = SaveDirectory;

            // Without a thread of its own the world opens on the calling thread, and the game is
            // connected (or has failed) before StartHost returns.
            if (!_ownThread)
            {
                FinishStart(OpenWorld(terrain, directory));
                return;
            }

            IsOpening = true;
            _opened = null;
            _stopping = false;
            _leaving = false;
            _left = false;
            // Seeds the thread with the current scale; from then on Update refreshes it each
            // frame.
            _timeScale = Time.timeScale;
            // The thread waits on _started until Update has run FinishStart.
            _started.Reset();
            // A background thread does not keep the process alive on its own.
            _thread = new Thread(() => RunThread(terrain, directory)) { Name = "Talrivan simulation", IsBackground = true };
            _thread.Start();
        }

        // Opens or creates the world and adds the local player: on the simulation's thread when it has one, so
        // reading a save from disk never freezes the game.
        private Opened OpenWorld(TerrainSettings terrain, string directory)
        {
            var opened = new Opened { Directory = directory };
            SaveGame save;
            if (directory == null)
            {
                save = SaveGame.Unsaved(
                    new GameSimulation(terrain, UnsavedGameContent, _rulesOverride), _newWorldMode);
            }
            else
            {
                try
                {
                    save = SaveGame.Open(directory, terrain, _newWorldMode, _rulesOverride);
                }
                catch (Exception exception) when (
                    exception is InvalidDataException || exception is IOException || exception is UnauthorizedAccessException)
                {
                    // Only these three exception types become a Failure. Others propagate; on the
                    // thread, RunThread turns them into one.
                    opened.Failure = LocalText.Of(
                        "game.cannot_open_world", LocalText.Literal(directory), LocalText.Literal(exception.Message));
                    return opened;
                }
                save.AutosaveFailed += exception =>
                    Debug.LogError($"Autosave failed, retrying with the next save: {exception.Message}");
                Debug.Log(save.IsNewWorld ? $"Created a new world in {directory}." : $"[World] Loaded the world from {directory} in {save.LastOpen}.");
            }
            // Taken before the player is added, so the logged join time includes AddPlayer and the
            // snapshot.
            opened.JoinStarted = Stopwatch.GetTimestamp();
            var joined = new List<IGameEvent>();
            // Events raised while opening are drained and dropped. The local player gets the world
            // through the join snapshot instead.
            save.Simulation.DrainEvents(joined);
            try
            {
                opened.Player = save.AddPlayer(LocalPlayerName, _spawnColumn.x, _spawnColumn.y);
            }
            catch (Exception exception) when (
                exception is InvalidDataException || exception is IOException || exception is UnauthorizedAccessException)
            {
                opened.Failure = LocalText.Of(
                    "game.cannot_read_player", LocalText.Literal(directory), LocalText.Literal(exception.Message));
                return opened;
            }
            opened.Save = save;
            return opened;
        }

        // Takes over the opened world on the main thread, then announces the connection and the join snapshot.
        private void FinishStart(Opened opened)
        {
            // Cleared before the failure check, so after a failure StartHost can be called again.
            IsOpening = false;

            if (opened.Failure != null)
            {
                // The world could not be opened: the game never connects.
                Disconnected?.Invoke(opened.Failure);
                return;
            }

            long started = Stopwatch.GetTimestamp();
            _save = opened.Save;
            _simulation = _save.Simulation;
            PlayerEntity player = opened.Player;
            // The picked thread count, or the processor count less 2, between 1 and 6.
            _simulation.WaterThreads = _waterThreads ?? Mathf.Clamp(SystemInfo.processorCount - 2, 1, 6);
            WaterRunsWithBurst = WaterKernelsHost.AttachTo(_simulation);
            if (WaterRunsWithBurst)
            {
                Debug.Log($"The water runs on {_simulation.WaterThreads} threads with Burst's loops.", this);
            }
            _content = _simulation.Content;
            _rules = _simulation.Rules;
            _movement = _simulation.Movement;
            _worldTerrain = _simulation.World.Terrain;
            _localMode = player.Mode;

            // The local player is always an admin of the world.
            _simulation.Admins.Add(LocalPlayerName);

            LocalPlayerId = player.Id;
            PublishStats();
            // Events raised by adding the player go out before Connected, without waiting for a
            // tick.
            DrainInto(null);

            Connected?.Invoke();

            // The snapshot is built after Connected, so listeners subscribed in Connected receive
            // it.
            _eventBuffer.Clear();
            _simulation.AddJoinSnapshot(LocalPlayerId, _eventBuffer);

            foreach (IGameEvent gameEvent in _eventBuffer)
            {
                Deliver(gameEvent);
            }

            _eventBuffer.Clear();
            if (opened.Directory != null)
            {
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[World] The player joined and the views were given the world in {0:F0} ms ({1:F0} ms of it on the main thread).",
                    (Stopwatch.GetTimestamp() - opened.JoinStarted) * 1000d / Stopwatch.Frequency,
                    (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency), this);
            }
        }

        /// <summary>Asks the simulation's thread to stop and save on its own thread, so the main thread need not
        /// wait for the disk. False when there is no running thread, while opening or when already leaving.</summary>
        public bool BeginLeaving()
        {
            // Only a live thread can leave on its own. In Update mode, leaving means OnDestroy
            // saving on the main thread.
            if (_thread == null || !_thread.IsAlive || IsOpening || _leaving)
            {
                return false;
            }
            _leaving = true;
            // Wakes the thread so it sees _leaving without sleeping out its wait.
            _wake.Set();
            return true;
        }
        public bool HasLeft => _left;

        /// <summary>Writes the world to disk now, on the simulation's thread when it has one, since that thread owns
        /// the world.</summary>
        public bool Save()
        {
            if (_save == null)
            {
                return true;
            }
            // From any other thread the save goes through the simulation's thread. On that thread
            // itself it runs directly, since waiting on its own queue would never end.
            if (_thread != null && _thread.IsAlive && Thread.CurrentThread != _thread)
            {
                var saved = true;
                SimulationCall call = Run(_ => saved = SaveNow());
                // Waits without limit and warns every WaitNoticeInterval (30 s).
                while (!call.Wait(WaitNoticeInterval))
                {
                    if (!_thread.IsAlive)
                    {
                        // The thread is gone: save here when it never ran the call.
                        return call.IsDone ? saved : SaveNow();
                    }
                    Debug.LogWarning("Saving the world: still waiting for the simulation's thread to finish its tick.", this);
                }
                return saved;
            }
            return SaveNow();
        }

        /// <summary>
        /// Only IOException is reported as false; other exceptions propagate to the caller.
        /// </summary>
        private bool SaveNow()
        {
            try
            {
                _save.Save();
                return true;
            }
            catch (IOException exception)
            {
                Debug.LogError($"Saving the world failed: {exception.Message}");
                return false;
            }
        }

        /// <summary>Queues an action to run on the running simulation's thread (IGameConnection.Run): right away
        /// when there is no live thread. Throws before the game has started.</summary>
        public SimulationCall Run(System.Action<GameSimulation> action)
        {
            if (action == null)
            {
                throw new System.ArgumentNullException(nameof(action));
            }
            var call = new SimulationCall(action);
            if (!IsConnected)
            {
                throw new System.InvalidOperationException("The game has not started (StartHost).");
            }
            // With no live thread the action runs on the caller's thread, and the call is done
            // before Run returns.
            if (_thread == null || !_thread.IsAlive)
            {
                call.Execute(_simulation);
            }
            else
            {
                _calls.Enqueue(call);
                _wake.Set();
            }
            return call;
        }

        public void Send(IPlayerCommand command)
        {
            if (!IsConnected)
            {
                return;
            }
            // Without a thread the command is submitted at once, on the caller's thread.
            if (_thread == null)
            {
                _simulation.Submit(LocalPlayerId, command);
                return;
            }
            _commands.Enqueue(command);
        }

        public void RequestChunk(ChunkPos chunk)
        {
            if (!IsConnected)
            {
                return;
            }
            if (_thread == null)
            {
                // Without a thread the chunk and then its water go out synchronously, before
                // RequestChunk returns.
                Deliver(new ChunkDataEvent(_simulation.World.CopyChunk(chunk)));
                _chunkWater.Clear();
                _simulation.AddChunkWater(chunk, _chunkWater);
                foreach (IGameEvent gameEvent in _chunkWater)
                {
                    Deliver(gameEvent);
                }
                return;
            }
            // RunQueued hands it to the ChunkMaker, which wakes the thread when the chunk is
            // ready.
            _chunkRequests.Enqueue(chunk);
            _wake.Set();
        }

        private void OnValidate()
        {
            _terrain?.Validate();
        }

        private void Update()
        {
            if (IsOpening)
            {
                // Finishes the start on Unity's main thread once the simulation's thread has opened the world.
                Opened opened = _opened;
                if (opened == null)
                {
                    return;
                }
                // Cleared first, so the same Opened is never finished twice.
                _opened = null;
                if (opened.Failure != null)
                {
                    // A failed thread has already returned. Clearing it makes Run, Save and
                    // Simulation stop treating it as the owner.
                    _thread = null;
                }
                FinishStart(opened);
                // Set only after FinishStart, so the thread ticks only once _simulation,
                // LocalPlayerId and the rest are in place. When opening failed the thread has
                // already returned, and this wakes nobody.
                _started.Set();
                return;
            }

            if (!IsConnected)
            {
                return;
            }

            if (_thread != null)
            {
                // Time.timeScale is read here, on Unity's own thread, and the simulation's thread ticks with
                // whatever it last gave.
                _timeScale = Time.timeScale;
                // In own-thread mode every event is delivered here, so EventReceived handlers
                // always run on Unity's thread.
                while (_outgoing.TryDequeue(out IGameEvent fromThread))
                {
                    Deliver(fromThread);
                }
                return;
            }

            long simulationStarted = Stopwatch.GetTimestamp();
            // _halted can stop the loop partway through the frame's ticks.
            for (int ticks = _ticks.Advance(Time.deltaTime); ticks > 0 && !_halted; ticks--)
            {
                TickOnce();
            }
            Interlocked.Add(ref _simulationTicks, Stopwatch.GetTimestamp() - simulationStarted);
            PublishStats();
            DrainInto(null);
        }

        // A failing tick is logged and the game goes on; the autosave runs as part of the tick (SaveGame.Tick).
        private void TickOnce()
        {
            try
            {
                _save.Tick();
            }
            catch (Exception exception)
            {
                Debug.LogError(
                    $"[Simulation] A tick failed and the game goes on: {exception}");
            }
            AfterTick();
        }

        // Collects the slow water steps and, while asked for, each water step; stops the ticking after
        // StopAfterWaterSteps of them.
        private void AfterTick()
        {
            int steps = _simulation.TakeSlowWaterSteps(out WaterStepSummary slowest);
            if (steps > 0)
            {
                // Read on Unity's own thread through TakeSlowWaterSteps.
                lock (_statsLock)
                {
                    // Keeps the slowest step across ticks until TakeSlowWaterSteps takes it.
                    if (_slowSteps == 0 || slowest.Milliseconds > _slowest.Milliseconds)
                    {
                        _slowest = slowest;
                    }
                    _slowSteps += steps;
                }
            }
            // A changed count means the water stepped during this tick. Only one sample is taken
            // per tick, from the Last values, even when the count rose by more than one.
            long steps2 = _simulation.WaterSteps;
            if (steps2 != _lastWaterSteps)
            {
                _lastWaterSteps = steps2;
                if (_collectWaterSteps)
                {
                    _waterSamples.Enqueue(new WaterStepSample(
                        _simulation.LastWaterStepMilliseconds, _simulation.LastWaterStepChanges, _simulation.WaterElementsAwake));
                    // Counted only while a limit is set. With StopAfterWaterSteps 3, the third
                    // collected sample halts the ticking.
                    if (_stopAfterWaterSteps > 0 && ++_collectedWaterSteps >= _stopAfterWaterSteps)
                    {
                        // Ticking stops for good.
                        _halted = true;
                    }
                }
            }
        }

        private void PublishStats()
        {
            // A new object each time, so a reader always sees counters from a single moment rather
            // than a mix of two.
            _stats = new SimulationStats(_simulation);
        }

        private void DrainInto(ConcurrentQueue<IGameEvent> queue)
        {
            // The main thread and the simulation's thread each use their own buffer, so the two
            // never share a list.
            List<IGameEvent> buffer = queue == null ? _eventBuffer : _threadEvents;
            buffer.Clear();
            _simulation.DrainEvents(buffer);
            foreach (IGameEvent gameEvent in buffer)
            {
                int recipient = GameEventRouting.RecipientOf(gameEvent);
                // Recipient 0 means everyone. Events for any other player are dropped.
                if (recipient != 0 && recipient != LocalPlayerId)
                {
                    continue;
                }

                if (queue == null)
                {
                    Deliver(gameEvent);
                }
                else
                {
                    queue.Enqueue(gameEvent);
                }
            }
            buffer.Clear();
        }

        private void Deliver(IGameEvent gameEvent)
        {
            // Keeps LocalPlayerMode in step with mode changes for the local player.
            if (gameEvent is GameModeEvent modeChange && modeChange.PlayerId == LocalPlayerId)
            {
                _localMode = modeChange.Mode;
            }
            EventReceived?.Invoke(gameEvent);
        }

        // The simulation's thread: opens the world, waits for Update to finish the start, then ticks until it is
        // stopped or leaving.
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
                    Debug.LogError($"[Simulation] Opening the world failed: {exception}");
                    opened = new Opened { Directory = directory, Failure = LocalText.Of(
                        "game.cannot_open_world", LocalText.Literal(directory ?? string.Empty), LocalText.Literal(exception.Message)) };
                }

                // Update polls _opened while IsOpening and finishes the start on Unity's thread.
                _opened = opened;
                // After a failure the start is over: there is nothing to wait for.
                if (opened.Failure != null)
                {
                    return;
                }
                _started.Wait();
                // Set when OnDestroy ran before the start finished: the thread returns without
                // ticking.
                if (_stopping)
                {
                    return;
                }

                RunTicks();
            }
            finally
            {
                // However the thread ended, the main thread learns of it through HasLeft.
                _left = true;
            }
        }

        // Generates the requested chunks off the tick; wakes the simulation's thread when one is ready.
        private ChunkMaker _maker;

        private void RunTicks()
        {
            // The callback wakes the thread's wait as soon as a chunk is ready, rather than after
            // its sleep.
            _maker = new ChunkMaker(_simulation.World, 2, () => _wake.Set());
            try
            {
                RunTicksWithMaker();
            }
            finally
            {
                // Stopped however the ticking ended, before the thread reports that it has left.
                _maker.Stop();
                _maker = null;
            }
        }

        private void RunTicksWithMaker()
        {
            var clock = new TickClock(MaxTicksPerFrame);
            Stopwatch watch = Stopwatch.StartNew();
            double previous = 0d;
            while (!_stopping && !_leaving)
            {
                // A fault here is logged and the thread goes on, so the game never talks to a thread that has
                // stopped listening.
                try
                {
                    RunQueued();
                    double now = watch.Elapsed.TotalSeconds;
                    // While halted, the clock is fed no time, so no ticks become due. Queued work
                    // and events still run.
                    float scale = _halted ? 0f : _timeScale;
                    // Real seconds scaled by Time.timeScale. For example, 0.05 s at scale 0.5
                    // feeds 0.025 s.
                    int ticks = clock.Advance((float)(now - previous) * scale);
                    previous = now;
                    if (ticks > 0)
                    {
                        long simulationStarted = Stopwatch.GetTimestamp();
                        for (; ticks > 0 && !_halted; ticks--)
                        {
                            TickOnce();
                        }
                        Interlocked.Add(ref _simulationTicks, Stopwatch.GetTimestamp() - simulationStarted);
                        PublishStats();
                    }
                    // Runs on every pass, ticks or not, so events raised by calls and commands
                    // also reach the main thread.
                    DrainInto(_outgoing);
                    // Sleeps until the next tick is due, at most one tick of 20 ms, unless something wakes it.
                    int wait = scale > 0f ? Mathf.Clamp((int)((1f - clock.Alpha) * 0.02f / scale * 1000f), 0, 20) : 20;
                    if (wait > 0)
                    {
                        _wake.WaitOne(wait);
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogError(
                        $"[Simulation] The simulation's thread failed and goes on: {exception}");
                    // A short pause, so a fault that repeats every pass does not spin the thread
                    // and flood the log.
                    Thread.Sleep(5);
                }
            }
            // One last pass after the loop, so calls queued meanwhile (Save's among them) still
            // run and their waiters are released instead of waiting forever.
            RunQueued();
            DrainInto(_outgoing);
            // Leaving: the save runs here, while the simulation does not move and the main thread is already back
            // in its menu.
            if (_leaving && !_stopping && _save != null)
            {
                // Read by OnDestroy only after the Join, so the thread has finished writing it.
                _savedOnLeaving = SaveNow();
                if (_savedOnLeaving && _save.Store != null)
                {
                    Debug.Log($"[World] Left the world: saved on the simulation's thread in {_save.LastSave}.");
                }
            }
        }

        // Runs what the main thread queued: commands, chunk requests and the finished chunks with their water,
        // and calls.
        private void RunQueued()
        {
            while (_commands.TryDequeue(out IPlayerCommand command))
            {
                // Order: commands, then chunk requests, then finished chunks with their water,
                // then calls.
                _simulation.Submit(LocalPlayerId, command);
            }
            while (_chunkRequests.TryDequeue(out ChunkPos chunk))
            {
                _maker.Request(chunk);
            }
            while (_maker.TryTake(out ChunkData chunk))
            {
                _outgoing.Enqueue(new ChunkDataEvent(chunk));
                _threadChunkWater.Clear();
                _simulation.AddChunkWater(chunk.Coordinate, _threadChunkWater);
                foreach (IGameEvent changed in _threadChunkWater)
                {
                    _outgoing.Enqueue(changed);
                }
            }
            while (_calls.TryDequeue(out SimulationCall call))
            {
                // Stats are published after each successful call, so changes made by calls show
                // without waiting for a tick.
                call.Execute(_simulation, PublishStats);
            }
        }

        private void OnDestroy()
        {
            long leaving = Stopwatch.GetTimestamp();
            if (_thread != null)
            {
                // Stop the thread before saving, logging every WaitNoticeInterval while waiting.
                _stopping = true;
                // Releases a thread still waiting in _started.Wait, so it sees _stopping and
                // returns instead of blocking the Join below.
                _started.Set();
                _wake.Set();
                while (!_thread.Join(WaitNoticeInterval))
                {
                    Debug.LogWarning("Leaving the world: still waiting for the simulation's thread to stop before saving.", this);
                }
                _thread = null;
            }
            double stopped = (Stopwatch.GetTimestamp() - leaving) * 1000d / Stopwatch.Frequency;
            // Skipped when the thread already saved on leaving. With _thread now null, Save writes
            // on this thread.
            if (!_savedOnLeaving && Save() && _save != null && _save.Store != null)
            {
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[World] Left the world: the simulation stopped in {0:F0} ms, then saved in {1}.", stopped, _save.LastSave), this);
            }
            // Disposed only after the thread has been joined, so it never waits on a disposed
            // handle.
            _wake.Dispose();
            _started.Dispose();
        }

        /// <summary>A world opened on the simulation's thread, or why it could not be opened.</summary>
        private sealed class Opened
        {
            public SaveGame Save;
            public PlayerEntity Player;
            public LocalText Failure;
            public string Directory;
            // When the local player started joining, for the join time FinishStart logs.
            public long JoinStarted;
        }
    }
}
