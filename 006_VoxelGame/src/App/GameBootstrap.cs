using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Networking;
using VoxelGame.Player;
using VoxelGame.Reports;
using VoxelGame.UI;
using VoxelGame.World;

namespace VoxelGame.App
{
    /// <summary>
    /// Starts the connection chosen in the main menu and hands every object in the
    /// game scene its connection and world. If the scene is played without having come from
    /// the menu, it falls back to the inspector settings below, running the single-player
    /// server in this very process.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GameBootstrap : MonoBehaviour
    {
        public enum ConnectionMode { SinglePlayer, JoinServer }

        [Header("Connection")]
        [SerializeField]
        [Tooltip("Where the game runs when the scene is played without the menu's request.")]
        private ConnectionMode _connectionMode = ConnectionMode.SinglePlayer;
        [SerializeField]
        [Tooltip("Single-player server running in this process.")]
        private LocalGameHost _host = null;

        [SerializeField]
        [Tooltip("Connection used in Join Server mode.")]
        private RemoteGameConnection _remote = null;

        [SerializeField]
        private string _serverAddress = "localhost";

        [SerializeField]
        [Range(1, 65535)]
        private int _serverPort = 7777;

        [SerializeField]
        private string _playerName = "Player";

        [Header("Scene")]
        [SerializeField]
        private VoxelWorld _world = null;

        [SerializeField]
        private PlayerMotor _player = null;

        [SerializeField]
        private PlayerCamera _playerCamera = null;

        [SerializeField]
        [Tooltip("Optional. Shows the other players.")]
        private RemotePlayersView _remotePlayers = null;

        [SerializeField]
        [Tooltip("Optional. Shows the items lying in the world.")]
        private DroppedItemsView _droppedItems = null;

        [SerializeField]
        [Tooltip("Optional. Moves the sun by the server's time of day (the debug overlay reads its time).")]
        private DayNightCycle _dayNight = null;

        [SerializeField]
        [Tooltip("Optional. Shown while joining a server, with the address filled in.")]
        private UnityEngine.UI.Text _connectingLabel = null;

        /// <summary>
        /// The host in single player, the remote connection otherwise; set in Start and null before
        /// it.
        /// </summary>
        private IGameConnection _connection;
        /// <summary>
        /// Set once leaving has begun and never cleared, so a second request while saving or
        /// loading the menu does nothing.
        /// </summary>
        private bool _leaving;

        /// <summary>
        /// How often everything explored so far is written, in case the game is
        /// ever lost without leaving the world by hand.  Leaving the world saves
        /// it too.
        /// </summary>
        public const float MapSaveSeconds = 60f;

        /// <summary>Whether the world follows the view distance setting.</summary>
        public bool FollowsViewDistanceSetting { get; set; } = true;

        /// <summary>Loads a scene by name.</summary>
        public System.Action<string> SceneLoader { get; set; }
            = SceneManager.LoadScene;

        /// <summary>The connection the game plays, local or to a server.</summary>
        public IGameConnection Connection => _connection;

        /// <summary>The connection mode in use.</summary>
        public ConnectionMode CurrentConnectionMode => _connectionMode;

        /// <summary>The single-player server, or null when connected to one.</summary>
        public LocalGameHost Host => _host;

        /// <summary>The server connection, or null when playing single-player.</summary>
        public RemoteGameConnection Remote => _remote;

        /// <summary>The server the remote connection reaches, for what is shown on screen.</summary>
        public string ServerEndPoint => $"{_serverAddress}:{_serverPort}";

        /// <summary>The voxel world generated around the viewer.</summary>
        public VoxelWorld World => _world;

        /// <summary>The map of what the player has seen, saved next to the world.</summary>
        public string MapFolder => _mapFolder;
        /// <summary>
        /// Null until connected, and for a single-player world with no save folder, whose map is
        /// then kept in memory only.
        /// </summary>
        private string _mapFolder;
        /// <summary>
        /// In unscaled time, so a paused or slowed game still saves on schedule.
        /// </summary>
        private float _nextMapSave;
        /// <summary>
        /// The window asked to close while saving, so once saved the game quits instead of loading
        /// the menu.
        /// </summary>
        private bool _quitWhenSaved;
        /// <summary>
        /// Lets the next close request through, so the quit after saving is not held back to save
        /// again.
        /// </summary>
        private bool _quitAllowed;
        private float _openingLongest;
        private float _openingLongestAt;
        private int _openingFrames;
        private int _openingCollections;
        private int _openingLongestCollections;
        /// <summary>
        /// When opening the host began, where single player is played; negative
        /// once it has ended.
        /// </summary>
        private float _openingSince = -1f;

        /// <summary>
        /// Where the world shows the player's first step, as the single-player
        /// host picks it; the origin otherwise.
        /// </summary>
        public Vector2Int SpawnColumn =>
            (_connectionMode == ConnectionMode.SinglePlayer && _host != null)
                ? _host.SpawnColumn
                : Vector2Int.zero;

        /// <summary>The player's body, which the other controllers are handed.</summary>
        public PlayerMotor Player => _player;

        /// <summary>The player's camera, for what it sees that a screen reports.</summary>
        public PlayerCamera PlayerCamera => _playerCamera;

        /// <summary>The other players the world draws, or null when not configured.</summary>
        public RemotePlayersView RemotePlayers => _remotePlayers;

        /// <summary>The items lying in the world, which the world draws.</summary>
        public DroppedItemsView DroppedItems => _droppedItems;

        /// <summary>Where the day stands, which the debug overlay reports.</summary>
        public DayNightCycle DayNight => _dayNight;

        /// <summary>
        /// Supplies the references otherwise set in the inspector.
        /// </summary>
        public void Configure(
            ConnectionMode connectionMode,
            LocalGameHost host,
            RemoteGameConnection remote,
            VoxelWorld world,
            PlayerMotor player,
            PlayerCamera playerCamera = null,
            RemotePlayersView remotePlayers = null,
            UnityEngine.UI.Text connectingLabel = null,
            DroppedItemsView droppedItems = null,
            DayNightCycle dayNight = null)
        {
            // Replaces every reference the inspector would set, but not the server address, port
            // or name. It counts only if called before Start, which reads these.
            _droppedItems = droppedItems;
            _dayNight = dayNight;
            _connectionMode = connectionMode;
            _host = host;
            _remote = remote;
            _world = world;
            _player = player;
            _playerCamera = playerCamera;
            _remotePlayers = remotePlayers;
            _connectingLabel = connectingLabel;
        }

        /// <summary>
        /// Gives a connection to anything in the scene that asks for one and has not
        /// been handed one.
        /// </summary>
        private void ConnectListenersInScene()
        {
            // Inactive objects are included, and a listener that already holds a connection keeps
            // it.
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
                foreach (GameConnectionListener listener
                    in root.GetComponentsInChildren<GameConnectionListener>(true))
                    if (listener.Connection == null) listener.Connection = _connection;
        }

        /// <summary>The transform of the local player's body or of any other player's.</summary>
        private Transform FindPlayerTransform(int playerId)
        {
            // Null when the body or avatar is missing, such as a player the view has not drawn.
            if (_connection != null && playerId == _connection.LocalPlayerId)
                return _player != null ? _player.transform : null;

            return _remotePlayers != null && _remotePlayers.TryGetAvatar(playerId, out RemotePlayerAvatar avatar)
                && avatar != null ? avatar.transform : null;
        }

        /// <summary>
        /// Leaves the world, taking the player to the main menu.  A single-player game
        /// is saved first, behind the saving screen.
        /// </summary>
        public void LeaveToMainMenu()
        {
            // A disconnect that arrives while saving comes through here again and stops at this
            // guard.
            if (_leaving) return;
            _leaving = true;

            // The menu loads from the coroutine once the host has saved.
            if (BeginSaving())
            {
                StartCoroutine(FinishWhenSaved());
                return;
            }

            SceneLoader("MainMenu");
        }

        /// <summary>Whether the game is writing the world down, to say so.</summary>
        public bool IsSaving { get; private set; }

        /// <summary>
        /// Tells the single-player host to leave and save, and shows the saving screen.
        /// False when there is nothing to save.
        /// </summary>
        private bool BeginSaving()
        {
            // False when joining a server, with no host, or when the host does not begin leaving.
            if (_connectionMode != ConnectionMode.SinglePlayer
                || _host == null
                || !_host.BeginLeaving())
                return false;

            IsSaving = true;
            // Inactive objects are searched too, since the saving screen can be hidden until now.
            LoadingScreen screen = UnityEngine.Object.FindAnyObjectByType<LoadingScreen>(FindObjectsInactive.Include);
            if (screen != null) screen.ShowSaving();

            Debug.Log("[World] Leaving the world: saving it behind the saving screen.", this);
            return true;
        }

        private IEnumerator FinishWhenSaved()
        {
            float started = Time.realtimeSinceStartup;
            float longest = 0f;
            int frames = 0;

            // Waits a frame at a time until the host has left, noting the frame count and the
            // longest frame for the log.
            while (!_host.HasLeft)
            {
                yield return null;
                frames++;
                longest = Mathf.Max(longest, Time.unscaledDeltaTime);
            }

            IsSaving = false;
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[World] Saved on leaving in {0:F1} s: {1} frames, the longest {2:F0} ms.",
                Time.realtimeSinceStartup - started, frames, longest * 1000f),
                this);

            // Set before quitting, since Application.Quit raises wantsToQuit again and would
            // otherwise be held back.
            if (_quitWhenSaved)
            {
                _quitAllowed = true;
                Application.Quit();
            }
            else SceneLoader("MainMenu");
        }

        /// <summary>
        /// Whether the window may close yet.  A single-player world is saved first,
        /// and the game quits once it is.
        /// </summary>
        private bool OnWantsToQuit()
        {
            // Returning false cancels this close; FinishWhenSaved quits once the world is written.
            if (_quitAllowed) return true;
            // Already saving: quit once done rather than going to the menu.
            if (IsSaving)
            {
                _quitWhenSaved = true;
                return false;
            }
            // Already leaving without a save, or nothing to save: close at once.
            if (_leaving || !BeginSaving()) return true;

            _leaving = true;
            _quitWhenSaved = true;
            StartCoroutine(FinishWhenSaved());
            return false;
        }

        /// <summary>
        /// Start disabling the component for a missing reference also unhooks this, so the window
        /// then closes without saving.
        /// </summary>
        private void OnEnable() => Application.wantsToQuit += OnWantsToQuit;
        private void OnDisable() => Application.wantsToQuit -= OnWantsToQuit;

        private void Start()
        {
            // The menu's request is taken once and cleared, and applied before the connection is
            // chosen, since it can change the mode.
            ApplyLaunchRequest(GameLaunch.TakeRequest());
            _connection = _connectionMode == ConnectionMode.SinglePlayer ? _host : _remote;

            // Every start needs the connection its mode uses, the world and the player; without
            // them the component turns itself off and nothing connects.
            if ((_connectionMode == ConnectionMode.SinglePlayer ? _host == null : _remote == null) || _world == null || _player == null)
            {
                Debug.LogError($"{nameof(GameBootstrap)} is missing a reference to the connection for {_connectionMode}, the world or the player.", this);
                enabled = false;
                return;
            }

            CharacterHands hands = _player.GetComponent<CharacterHands>();
            if (hands != null) hands.BuildFigure();

            _player.Connection = _connection;
            _player.World = _world;
            if (hands != null) hands.Looks = _world.Looks;
            EntityLighting.Attach(_player.gameObject, _world, Vector3.up);
            if (_playerCamera != null)
            {
                EntityLighting.Attach(_playerCamera.gameObject, _world, Vector3.zero);
                UnderwaterView.Attach(_playerCamera.gameObject, _world);
                CaveFog.Attach(_playerCamera.gameObject, _world);
                if (_dayNight != null) SkyView.Attach(_playerCamera.gameObject, _dayNight);
                _playerCamera.World = _world;
            }

            if (_player.TryGetComponent(out PlayerInventory inventory))
                inventory.Connection = _connection;

            if (_player.TryGetComponent(out BlockInteractor interactor))
            {
                interactor.Connection = _connection;
                interactor.World = _world;
            }

            if (_droppedItems != null)
            {
                _droppedItems.World = _world;
                _droppedItems.PlayerLookup = FindPlayerTransform;
            }
            if (_remotePlayers != null) _remotePlayers.World = _world;
            MechanicalPartsView.Attach(_world);
            ConstructionSitesView.Attach(_world);
            CapsulesView.Attach(_world);
            FallingTreesView.Attach(_world);
            BuildsView.Attach(_world);
            WaterSurfaceView.Attach(_world);
            // Runs after the direct hand-offs, so only listeners not yet given a connection take
            // this one.
            ConnectListenersInScene();

            if (_playerCamera != null) _player.Teleported += _playerCamera.SnapBehindTarget;

            SessionMonitor.Game = this;
            _player.Teleported += LogArrival;
            _player.MovedFarByServer += LogMovedFar;
            if (FollowsViewDistanceSetting)
            {
                ApplyViewDistance(ViewDistanceSetting.Value);
                ViewDistanceSetting.Changed += ApplyViewDistance;
            }
            // Subscribed before starting the host or connecting, so a Connected raised during the
            // start is caught.
            _connection.Connected += OnConnected;
            _connection.Disconnected += OnDisconnected;

            if (_connectionMode == ConnectionMode.SinglePlayer)
            {
                // Only single player times its opening; a joined server leaves this negative and
                // logs no opening.
                _openingSince = Time.realtimeSinceStartup;
                _host.StartHost();
            }
            else
            {
                Debug.Log($"Connecting to {_serverAddress}:{_serverPort} as '{_playerName}'…", this);
                SetConnectingLabel(Texts.Get("game.connecting", $"{_serverAddress}:{_serverPort}"));
                _remote.Connect(_serverAddress, _serverPort, _playerName);
            }
        }

        private void OnConnected()
        {
            // Logged only when Update counted at least one frame of the host opening.
            if (_openingSince >= 0f && _openingFrames > 0)
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[World] Opened in {0:F1} s: {1} frames while it opened, the longest "
                    + "{2:F0} ms at {3:F1} s ({4} full garbage collections in it).",
                    Time.realtimeSinceStartup - _openingSince, _openingFrames,
                    _openingLongest * 1000f, _openingLongestAt, _openingLongestCollections), this);
            // Negative from here on, so Update stops counting opening frames.
            _openingSince = -1f;
            SetConnectingLabel(null);

            if (_connectionMode == ConnectionMode.JoinServer)
                Debug.Log($"Joined {_serverAddress}:{_serverPort} as player {_connection.LocalPlayerId}.", this);

            _world.Viewer = _player.transform;
            // Opened only once connected, since a server's map folder depends on the world's seed.
            OpenMap();
            _world.Initialize(_connection);

            Debug.Log(System.FormattableString.Invariant(
                $"[Game] {(_connectionMode == ConnectionMode.SinglePlayer ? $"Single player, world \"{_host.WorldName}\"{(_host.SaveDirectory == null ? " (not saved)" : string.Empty)}" : $"Server {_serverAddress}:{_serverPort}")}: seed {_connection.Terrain.Seed}, heights {_connection.Terrain.Heights.MinY} to {_connection.Terrain.Heights.MaxY}, sea {_connection.Terrain.SeaLevel}, mode {_connection.LocalPlayerMode}, player {_connection.LocalPlayerId}, protocol {170}, view distance {_world.ViewDistance}."), this);

            if (_playerCamera != null)
            {
                _playerCamera.SnapBehindTarget();
            }
        }

        private void OnDisconnected(Core.Localization.LocalText reason)
        {
            // The log always gets the English text; the menu shows it in the player's language.
            Debug.LogWarning(Texts.English.Translate(reason), this);
            if (_leaving) return;

            // Set before leaving so the main menu can take it once on loading.
            GameLaunch.SetMenuMessage(Texts.Translate(reason));
            LeaveToMainMenu();
        }

        private void ApplyViewDistance(int chunks)
        {
            _world.ViewDistance = chunks;
            Camera firstPerson = _playerCamera != null ? _playerCamera.GetComponent<Camera>() : null;
            ViewDistanceSetting.ApplyView(chunks, firstPerson);
        }

        /// <summary>
        /// Opens the map of what has been seen, in a folder of its own: the
        /// single-player world's save folder, or one kept per server and world,
        /// since a server and a single-player game can have the same seed and
        /// yet be different worlds.
        /// </summary>
        private void OpenMap()
        {
            // A single-player world without a save folder gets a map kept only in memory. A
            // server's folder is chosen by address, port and seed.
            _mapFolder = _connectionMode == ConnectionMode.SinglePlayer
                ? (_host.SaveDirectory != null
                    ? Path.Combine(_host.SaveDirectory, "map")
                    : null)
                : MapStore.ServerFolder(Application.persistentDataPath,
                    _serverAddress, _serverPort, _connection.Terrain.Seed);
            _world.Map = _mapFolder != null ? MapStore.Open(_mapFolder) : new ExploredMap();
            // The first timed save comes a full interval after opening, 60 seconds at the current
            // setting.
            _nextMapSave = Time.unscaledTime + MapSaveSeconds;
        }

        private void Update()
        {
            if (_openingSince >= 0f && _host != null && _host.IsOpening)
            {
                // The worst frame of the opening, and how many full garbage
                // collections came just before it.
                int collections = System.GC.CollectionCount(System.GC.MaxGeneration);
                // The first frame is counted but never taken as the longest; it only sets the
                // collection baseline. With counts of 4 then 6, the second frame is charged 2 full
                // collections.
                if (_openingFrames++ > 0 && Time.unscaledDeltaTime > _openingLongest)
                {
                    _openingLongest = Time.unscaledDeltaTime;
                    _openingLongestAt = Time.realtimeSinceStartup - _openingSince;
                    _openingLongestCollections = collections - _openingCollections;
                }
                _openingCollections = collections;
            }

            // Once a save is due it waits for the previous one to finish and starts on the first
            // frame after.
            if (_mapFolder == null || _world == null || _world.Map == null
                || Time.unscaledTime < _nextMapSave || !_mapSaving.IsCompleted) return;
            _nextMapSave = Time.unscaledTime + MapSaveSeconds;
            _mapSaving = MapStore.Save(_world.Map, _mapFolder);
        }

        /// <summary>
        /// Starts completed, so the first timed save and SaveMap need not wait.
        /// </summary>
        private Task _mapSaving = Task.CompletedTask;

        /// <summary>Writes the map now, off the main thread, and waits for it to be done.</summary>
        public void SaveMap()
        {
            // Waits for a timed save in progress first, so two writes to the folder never run at
            // once; the caller blocks until both are done.
            _mapSaving.Wait();
            if (_mapFolder != null && _world != null && _world.Map != null)
                MapStore.Save(_world.Map, _mapFolder).Wait();
        }

        private bool _arrived;

        private void LogArrival()
        {
            // Only the first teleport is logged, as the arrival.
            if (_arrived) return;
            _arrived = true;

            Vector3 at = _player.transform.position;
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Game] The player is in the world at ({0:0.0}, {1:0.0}, {2:0.0}).",
                at.x, at.y, at.z), this);
        }

        private void LogMovedFar(Vector3 from)
        {
            Vector3 to = _player.transform.position;
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Game] The server moved the player from ({0:0.0}, {1:0.0}, {2:0.0}) to ({3:0.0}, {4:0.0}, {5:0.0}) (a respawn), mode {6}.",
                from.x, from.y, from.z, to.x, to.y, to.z, _connection != null ? _connection.LocalPlayerMode.ToString() : "?"), this);
        }

        private void OnDestroy()
        {
            // Cleared only if it still points here, so a bootstrap that replaced this one keeps
            // its place.
            if (SessionMonitor.Game == this) SessionMonitor.Game = null;

            if (_player != null)
            {
                _player.Teleported -= LogArrival;
                _player.MovedFarByServer -= LogMovedFar;
            }

            // Written before the terrain is released, blocking until done.
            SaveMap();

            ViewDistanceSetting.Changed -= ApplyViewDistance;
            if (_connection != null && _connection.Terrain != null)
                TerrainGenerator.ReleaseShared(_connection.Terrain);

            if (_player != null && _playerCamera != null)
                _player.Teleported -= _playerCamera.SnapBehindTarget;

            if (_connection != null)
            {
                _connection.Connected -= OnConnected;
                _connection.Disconnected -= OnDisconnected;
            }
        }

        private void ApplyLaunchRequest(GameLaunchRequest request)
        {
            // No request means the scene was played without the menu; the inspector settings stay.
            if (request == null)
                return;

            _connectionMode = request.ConnectionMode;
            // A null world name leaves the host with the world it already has.
            if (_connectionMode == ConnectionMode.SinglePlayer && request.WorldName != null && _host != null)
                _host.SelectWorld(request.WorldName, request.NewWorldSeed, request.NewWorldMode, request.NewWorldTerrain);

            if (_connectionMode == ConnectionMode.SinglePlayer && _host != null)
                _host.WaterThreads = request.WaterThreads;

            // In single player the address, port and name keep their inspector values.
            if (_connectionMode == ConnectionMode.JoinServer)
            {
                _serverAddress = request.Host;
                _serverPort = request.Port;
                _playerName = request.PlayerName;
            }
        }

        private void SetConnectingLabel(string text)
        {
            if (_connectingLabel == null)
                return;

            // Null clears the text and hides the label.
            _connectingLabel.text = text ?? string.Empty;
            _connectingLabel.gameObject.SetActive(text != null);
        }
    }
}
