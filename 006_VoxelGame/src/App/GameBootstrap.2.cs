using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.World;
using VoxelGame.Looks;
using VoxelGame.Networking;
using VoxelGame.Player;
using VoxelGame.Reports;
using VoxelGame.UI;

namespace VoxelGame.App
{
    /// <summary>
    /// Wires the scene's player, camera and views to a single connection, then starts the
    /// in-process host or joins a server. It saves the explored map periodically and on destroy,
    /// and saves a single-player world before leaving or quitting.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GameBootstrap : MonoBehaviour
    {
        public enum ConnectionMode
        {
            SinglePlayer,
            JoinServer
        }

        [Header("Connection")]
        [SerializeField]
        [Tooltip("Where the game runs when the scene is played without the menu's request.")]
        private ConnectionMode _connectionMode = ConnectionMode.SinglePlayer;
        [SerializeField]
        [Tooltip("Single-player server running in this process.")]
        private LocalGameHost _host;
        [SerializeField]
        [Tooltip("Connection used in Join Server mode.")]
        private RemoteGameConnection _remote;
        [SerializeField] private string _serverAddress = "localhost";
        [SerializeField][Range(1, 65535)] private int _serverPort = 7777;
        [SerializeField] private string _playerName = "Player";

        [Header("Scene")]
        [SerializeField] private VoxelWorld _world;
        [SerializeField] private PlayerMotor _player;
        [SerializeField] private PlayerCamera _playerCamera;
        [SerializeField]
        [Tooltip("Optional. Shows the other players.")]
        private RemotePlayersView _remotePlayers;
        [SerializeField]
        [Tooltip("Optional. Shows the items lying in the world.")]
        private DroppedItemsView _droppedItems;
        [SerializeField]
        [Tooltip("Optional. Moves the sun by the server's time of day (the debug overlay reads its time).")]
        private DayNightCycle _dayNight;
        [SerializeField]
        [Tooltip("Optional. Shown while joining a server, with the address filled in.")]
        private Text _connectingLabel;
        /// <summary>
        /// The host in single player and the remote in Join Server mode; chosen in Start after the
        /// launch request has been applied.
        /// </summary>
        private IGameConnection _connection;
        /// <summary>
        /// Set once and never cleared. It makes repeated leave calls and the disconnect raised
        /// during our own shutdown do nothing.
        /// </summary>
        private bool _leaving;
        private string _mapFolder;
        private float _nextMapSave;
        public const float MapSaveSeconds = 60f;

        // Closing the game while the world is being saved on leaving waits for the save,
        // then quits instead of going to the main menu.
        private bool _quitWhenSaved;
        /// <summary>
        /// Set just before the Quit that FinishWhenSaved issues. That Quit comes back through
        /// OnWantsToQuit and must then go through instead of starting another save.
        /// </summary>
        private bool _quitAllowed;

        /// <summary>Whether to refresh the distance, the fog and the budget when its setting next changes.</summary>
        public bool FollowsViewDistanceSetting { get; set; } = true;

        /// <summary>Loads a scene by name; the main menu is loaded through it.</summary>
        public Action<string> SceneLoader { get; set; } = SceneManager.LoadScene;

        public IGameConnection Connection => _connection;
        public ConnectionMode CurrentConnectionMode => _connectionMode;
        public LocalGameHost Host => _host;
        public RemoteGameConnection Remote => _remote;
        public string ServerEndPoint => $"{_serverAddress}:{_serverPort}";
        public VoxelWorld World => _world;
        public string MapFolder => _mapFolder;

        /// <summary>The column where a single-player player spawns; zero in the other modes.</summary>
        public Vector2Int SpawnColumn =>
            _connectionMode == ConnectionMode.SinglePlayer && _host != null
                ? _host.SpawnColumn
                : Vector2Int.zero;

        public PlayerMotor Player => _player;
        public PlayerCamera PlayerCamera => _playerCamera;
        public RemotePlayersView RemotePlayers => _remotePlayers;
        public DroppedItemsView DroppedItems => _droppedItems;
        public DayNightCycle DayNight => _dayNight;

        /// <summary>Lets the entry point choose the mode after instantiating the prefab and any components.</summary>
        public void Configure(
            ConnectionMode connectionMode,
            LocalGameHost host,
            RemoteGameConnection remote,
            VoxelWorld world,
            PlayerMotor player,
            PlayerCamera playerCamera = null,
            RemotePlayersView remotePlayers = null,
            Text connectingLabel = null,
            DroppedItemsView droppedItems = null,
            DayNightCycle dayNight = null)
        {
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

        /// <summary>A listener without an explicit connection uses the one this bootstrap creates.</summary>
        private void ConnectListenersInScene()
        {
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
            {
                GameConnectionListener[] listeners =
                    root.GetComponentsInChildren<GameConnectionListener>(true);
                foreach (GameConnectionListener listener in listeners)
                    if (listener.Connection == null)
                        listener.Connection = _connection;
            }
        }

        /// <summary>The player's own or a remote player's body, for attaching items to their hand.</summary>
        private Transform FindPlayerTransform(int playerId)
        {
            if (_connection != null && playerId == _connection.LocalPlayerId)
                return _player == null ? null : _player.transform;
            return _remotePlayers != null && _remotePlayers.TryGetAvatar(playerId, out RemotePlayerAvatar avatar) && avatar != null
                ? avatar.transform
                : null;
        }

        /// <summary>Leaves the game for the main menu, saving a single-player world first.</summary>
        public void LeaveToMainMenu()
        {
            // A menu button and a disconnect can both ask to leave; only the first call acts.
            if (_leaving)
                return;
            _leaving = true;

            // False outside single player, without a host, or when the host declines to begin
            // leaving; the menu then loads at once without a save.
            if (BeginSaving())
            {
                StartCoroutine(FinishWhenSaved());
                return;
            }
            SceneLoader("MainMenu");
        }

        /// <summary>
        /// Whether the world is being saved on leaving, behind the saving screen.
        /// </summary>
        public bool IsSaving { get; private set; }

        /// <summary>
        /// Saves a single-player world on leaving, behind the saving screen, and says whether
        /// it did.
        /// </summary>
        private bool BeginSaving()
        {
            // Short-circuit order matters: BeginLeaving is only called on a single-player host
            // that exists.
            if (_connectionMode != ConnectionMode.SinglePlayer || _host == null || !_host.BeginLeaving())
                return false;

            IsSaving = true;
            LoadingScreen screen = FindAnyObjectByType<LoadingScreen>(FindObjectsInactive.Include);
            if (screen != null)
                screen.ShowSaving();
            Debug.Log("[World] Leaving the world: saving it behind the saving screen.", this);
            return true;
        }

        /// <summary>
        /// Waits until the host has finished saving, then quits the game or loads the main menu.
        /// </summary>
        private IEnumerator FinishWhenSaved()
        {
            // These three values only feed the log line below.
            float started = Time.realtimeSinceStartup;
            float longest = 0f;
            int frames = 0;
            // Polled once a frame with no time limit: the scene stays until the host reports
            // HasLeft.
            while (!_host.HasLeft)
            {
                yield return null;
                frames++;
                longest = Mathf.Max(longest, Time.unscaledDeltaTime);
            }

            IsSaving = false;
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[World] Saved on leaving in {0:F1} s: {1} frames, the longest {2:F0} ms.",
                Time.realtimeSinceStartup - started, frames, longest * 1000f), this);
            // OnWantsToQuit can set this while a menu-bound save is running, so closing the window
            // mid-save quits instead of loading the menu.
            if (_quitWhenSaved)
            {
                _quitAllowed = true;
                Application.Quit();
            }
            else
            {
                SceneLoader("MainMenu");
            }
        }

        /// <summary>
        /// A wantsToQuit handler returning false cancels the quit. A disabled bootstrap therefore
        /// never holds the game open.
        /// </summary>
        private void OnEnable() => Application.wantsToQuit += OnWantsToQuit;
        private void OnDisable() => Application.wantsToQuit -= OnWantsToQuit;

        /// <summary>
        /// The window being closed: a single-player world is saved first, behind the saving
        /// screen, and only then the game closes.
        /// </summary>
        private bool OnWantsToQuit()
        {
            // The Quit called from FinishWhenSaved lands here again.
            if (_quitAllowed)
                return true;
            // A second close during a save is only noted; the running save then ends in a quit.
            if (IsSaving)
            {
                _quitWhenSaved = true;
                return false;
            }
            // Already leaving without a save, or nothing to save (for example a joined server),
            // lets the window close at once.
            if (_leaving || !BeginSaving())
                return true;

            _leaving = true;
            _quitWhenSaved = true;
            StartCoroutine(FinishWhenSaved());
            return false;
        }

        private void Start()
        {
            // TakeRequest clears the request, so a later load without the menu falls back to the
            // inspector values. It runs before the connection is chosen because it may change the
            // mode.
            ApplyLaunchRequest(GameLaunch.TakeRequest());
            _connection = _connectionMode == ConnectionMode.JoinServer ? _remote : _host;

            // Disabling also unsubscribes from wantsToQuit (OnDisable) and stops Update, so
            // nothing else here runs.
            if ((_connectionMode == ConnectionMode.SinglePlayer && _host == null) ||
                (_connectionMode == ConnectionMode.JoinServer && _remote == null) ||
                _world == null || _player == null)
            {
                Debug.LogError($"{nameof(GameBootstrap)} is missing a reference to the connection for {_connectionMode}, the world or the player.", this);
                enabled = false;
                return;
            }

            CharacterModels.Apply(_player.transform.Find("Model"));

            _player.Connection = _connection;
            _player.World = _world;
            if (_player.TryGetComponent(out CharacterHands hands))
                hands.Looks = _world.Looks;
            EntityLighting.Attach(_player.gameObject, _world, Vector3.up);
            if (_playerCamera != null)
            {
                EntityLighting.Attach(_playerCamera.gameObject, _world, Vector3.zero);
                UnderwaterView.Attach(_playerCamera.gameObject, _world);
                CaveFog.Attach(_playerCamera.gameObject, _world);
                if (_dayNight != null)
                    SkyView.Attach(_playerCamera.gameObject, _dayNight);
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
            if (_remotePlayers != null)
                _remotePlayers.World = _world;
            MechanicalPartsView.Attach(_world);
            WaterSurfaceView.Attach(_world);

            // A listener without an explicit connection takes the one this bootstrap creates.
            ConnectListenersInScene();

            if (_playerCamera != null)
                _player.Teleported += _playerCamera.SnapBehindTarget;

            SessionMonitor.Game = this;
            _player.Teleported += LogArrival;
            _player.MovedFarByServer += LogMovedFar;

            // Read only here, so changing it after Start neither subscribes nor unsubscribes.
            if (FollowsViewDistanceSetting)
            {
                ApplyViewDistance(ViewDistanceSetting.Value);
                ViewDistanceSetting.Changed += ApplyViewDistance;
            }
            // Subscribed before StartHost or Connect, so a Connected raised during either call is
            // received.
            _connection.Connected += OnConnected;
            _connection.Disconnected += OnDisconnected;

            if (_connectionMode == ConnectionMode.SinglePlayer)
            {
                // Timing is sampled only in single player. In Join Server mode it stays -1, which
                // skips both the sampling in Update and the log in OnConnected.
                _openingSince = Time.realtimeSinceStartup;
                _host.StartHost();
            }
            else
            {
                Debug.Log($"Connecting to {_serverAddress}:{_serverPort} as '{_playerName}'…", this);
                SetConnectingLabel(Texts.Get("game.connecting", new[] { $"{_serverAddress}:{_serverPort}" }));
                _remote.Connect(_serverAddress, _serverPort, _playerName);
            }
        }

        private void OnConnected()
        {
            // Logged only when Update sampled at least one frame while the host was opening.
            if (_openingSince >= 0f && _openingFrames > 0)
            {
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[World] Opened in {0:F1} s: {1} frames while it opened, the longest {2:F0} ms at {3:F1} s " +
                    "({4} full garbage collections in it).",
                    Time.realtimeSinceStartup - _openingSince, _openingFrames, _openingLongest * 1000f,
                    _openingLongestAt, _openingLongestCollections), this);
            }
            // -1 stops the sampling in Update for the rest of the session.
            _openingSince = -1f;
            SetConnectingLabel(null);

            if (_connectionMode == ConnectionMode.JoinServer)
                Debug.Log($"Joined {_serverAddress}:{_serverPort} as player {_connection.LocalPlayerId}.", this);
            // Viewer and Map are set before Initialize. OpenMap needs the terrain seed for a
            // server, which is read only once connected.
            _world.Viewer = _player.transform;
            OpenMap();
            _world.Initialize(_connection);
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Game] {0}: seed {1}, heights {2} to {3}, sea {4}, mode {5}, player {6}, protocol {7}, view distance {8}.",
                _connectionMode == ConnectionMode.SinglePlayer
                    ? "Single player, world \"" + _host.WorldName + "\"" +
                        (_host.SaveDirectory == null ? " (not saved)" : string.Empty)
                    : "Server " + _serverAddress + ":" + _serverPort,
                _connection.Terrain.Seed,
                _connection.Terrain.Heights.MinY,
                _connection.Terrain.Heights.MaxY,
                _connection.Terrain.SeaLevel,
                _connection.LocalPlayerMode,
                _connection.LocalPlayerId,
                122,
                _world.ViewDistance), this);

            if (_playerCamera != null)
                _playerCamera.SnapBehindTarget();
        }

        private void OnDisconnected(LocalText reason)
        {
            // In English: a bug report is read by a developer, whatever the player's tongue.
            Debug.LogWarning(Texts.English.Translate(reason), this);
            if (_leaving)
                return; // our own Disconnect during shutdown; do not ping-pong

            // Set before leaving, so the main menu can show it once through TakeMenuMessage.
            GameLaunch.SetMenuMessage(Texts.Translate(reason));
            LeaveToMainMenu();
        }

        /// <summary>
        /// What the setting asks for, now: the world's view distance and the camera's view
        /// for it.
        /// </summary>
        private void ApplyViewDistance(int chunks)
        {
            _world.ViewDistance = chunks;

            ViewDistanceSetting.ApplyView(chunks,
                _playerCamera != null ? _playerCamera.GetComponent<Camera>() : null);
        }

        /// <summary>
        /// Opens the place discovery is kept in: the world folder's map for a single player,
        /// a server's own folder for a server, and a map kept in memory only when neither
        /// has one.
        /// </summary>
        private void OpenMap()
        {
            // A single-player world without a save directory gets a null folder. Its map then
            // lives in memory only and is never written, since Update and SaveMap both check for a
            // null folder.
            _mapFolder = _connectionMode == ConnectionMode.SinglePlayer
                ? (_host.SaveDirectory != null ? Path.Combine(_host.SaveDirectory, "map") : null)
                : MapStore.ServerFolder(Application.persistentDataPath, _serverAddress, _serverPort, _connection.Terrain.Seed);

            _world.Map = _mapFolder != null ? MapStore.Open(_mapFolder) : new ExploredMap();
            // The first periodic save comes MapSaveSeconds (60 s) after the map opens.
            _nextMapSave = Time.unscaledTime + MapSaveSeconds;
        }

        // The last periodic map save; the next one waits until it has finished.
        private Task _mapSaving = Task.CompletedTask;

        // Opening a bigger world: which frames the main thread waited on the worker, and for how long.
        private float _openingSince = -1f;
        private float _openingLongest;
        private float _openingLongestAt;
        private int _openingFrames;
        private int _openingCollections;
        private int _openingLongestCollections;

        private void Update()
        {
            // Sampled only while the host reports IsOpening and the timer is running.
            if (_openingSince >= 0f && _host != null && _host.IsOpening)
            {
                // Counts the full garbage collections that landed in the longest frame.
                int collections = GC.CollectionCount(GC.MaxGeneration);
                // The first sampled frame is counted but never taken as the longest, because its
                // delta reaches back to before sampling began.
                if (_openingFrames++ > 0 && Time.unscaledDeltaTime > _openingLongest)
                {
                    _openingLongest = Time.unscaledDeltaTime;
                    _openingLongestAt = Time.realtimeSinceStartup - _openingSince;
                    // Full collections between the previous sampled frame and this one. For
                    // example, counts of 12 and then 14 give 2.
                    _openingLongestCollections = collections - _openingCollections;
                }
                _openingCollections = collections;
            }

            // Saves never overlap. While one is running the timer is left as it is, so the next
            // save starts on the first frame after it finishes.
            if (_mapFolder == null || _world == null || _world.Map == null ||
                Time.unscaledTime < _nextMapSave || !_mapSaving.IsCompleted)
            {
                return;
            }

            _nextMapSave = Time.unscaledTime + MapSaveSeconds;
            // The returned task keeps running across frames; its completion gates the next save.
            _mapSaving = MapStore.Save(_world.Map, _mapFolder);
        }

        /// <summary>
        /// Writes the discovery to disk now, before the game closes or the world
        /// is left, rather than at the next periodic save.
        /// </summary>
        public void SaveMap()
        {
            // Waits for any periodic save first, so two writes to the same folder never run at
            // once; this blocks the main thread.
            _mapSaving.Wait();
            if (_mapFolder != null && _world != null && _world.Map != null)
                MapStore.Save(_world.Map, _mapFolder).Wait();
        }

        /// <summary>Logged once, when the server first places the player into the world.</summary>
        private bool _arrived;

        private void LogArrival()
        {
            if (_arrived)
                return;
            _arrived = true;

            Vector3 position = _player.transform.position;
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Game] The player is in the world at ({0:0.0}, {1:0.0}, {2:0.0}).",
                position.x, position.y, position.z), this);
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
            if (SessionMonitor.Game == this)
                SessionMonitor.Game = null;
            if (_player != null)
            {
                _player.Teleported -= LogArrival;
                _player.MovedFarByServer -= LogMovedFar;
            }
            // Runs on every unload of this scene, so leaving for the menu also writes the map.
            SaveMap();
            ViewDistanceSetting.Changed -= ApplyViewDistance;

            // Releases the shared terrain generator of the connection's terrain.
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

        // --- Launch requests published by the main menu ---

        private void ApplyLaunchRequest(GameLaunchRequest request)
        {
            if (request == null)
                return;

            // The menu's choice replaces the mode set in the inspector.
            _connectionMode = request.ConnectionMode;

            // A named world for the host to open or create.
            if (request.ConnectionMode == ConnectionMode.SinglePlayer && request.WorldName != null && _host != null)
                _host.SelectWorld(request.WorldName, request.NewWorldSeed, request.NewWorldMode, request.NewWorldTerrain);

            // The threads the host runs water floods with.
            if (request.ConnectionMode == ConnectionMode.SinglePlayer && _host != null)
                _host.WaterThreads = request.WaterThreads;

            if (request.ConnectionMode == ConnectionMode.JoinServer)
            {
                // These replace the inspector's address, port and name only for a join request.
                _serverAddress = request.Host;
                _serverPort = request.Port;
                _playerName = request.PlayerName;
            }
        }

        /// <summary>Shows or hides the joining text; a null text hides it. Nothing without a label in the scene.</summary>
        private void SetConnectingLabel(string text)
        {
            if (_connectingLabel == null)
                return;
            _connectingLabel.text = text ?? string.Empty;
            _connectingLabel.gameObject.SetActive(text != null);
        }
    }
}
