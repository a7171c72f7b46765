using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Networking;
using VoxelGame.Player;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The full-screen map window: the explored world seen from above, with the spawn, the last death, the
    /// player's markers and the other players. It can be dimmed into a walking aid that follows the player.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MapWindow : GameConnectionListener, IModalWindow, IStepsBackOnEscape,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler, IPointerClickHandler
    {
        /// <summary>Zoom range.</summary>
        public const float MinZoom = 0.125f;
        public const float MaxZoom = 4f;
        /// <summary>The fixed steps of the <c>-</c> and <c>+</c> buttons.</summary>
        public const float ButtonZoomStep = 2f;
        /// <summary>At or above this zoom the marker labels are drawn.</summary>
        public const float LabelsFromZoom = 1f;
        /// <summary>How many landscape tiles the repaint adds to the map each frame (see <see cref="MapTileLayer"/>).</summary>
        public const int TilesPaintedPerFrame = 2;
        private const float BarHeight = 60f;
        /// <summary>
        /// One notch multiplies or divides the zoom by e^0.2 ≈ 1.22.
        /// </summary>
        private const float WheelZoomPerNotch = 0.2f;
        private const float MarkerSize = 26f;
        /// <summary>
        /// In canvas units; TryPickMarker scales it to screen pixels.
        /// </summary>
        private const float PickRadius = 16f;

        [SerializeField, Tooltip("The owner of 'a window is open' (Game's ModalWindows).")] private ModalWindows _modals;
        [SerializeField, Tooltip("The game: its world view (the map, the block colours), the player and the spawn's column.")] private GameBootstrap _game;

        private VoxelWorld _world;
        private PlayerMotor _player;
        private Vector2Int _spawnColumn;
        private DayNightCycle _dayNight;

        private readonly MapPictures _pictures = new MapPictures();
        private MapTileLayer _tiles;
        private MapMarkerDialog _dialog;

        private GameObject _panel;
        private CanvasGroup _group;
        private Image _background;
        private GameObject _bar;
        private InputAction _toggle;
        private InputAction _walkToggle;
        private RectTransform _viewport;
        private RectTransform _content;
        private RectTransform _overlay;
        private Text _zoomLevel;
        private Text _cursor;
        private GameObject _cursorPlate;
        private Image _contoursBox;
        private Image _contoursCheck;
        private Text _measure;
        private float _zoom = 1f;
        private bool _contours = true;
        private Vector2 _center;
        private bool _dragging;

        private Color32[] _colors;
        private readonly Dictionary<int, (string Name, Vector3 Position)> _others = new Dictionary<int, (string Name, Vector3 Position)>();
        private readonly List<MarkerView> _markerViews = new List<MarkerView>();
        private Task<SpawnSite> _spawn;
        /// <summary>
        /// Views below this index are the ones drawn this frame.
        /// </summary>
        private int _markerViewsUsed;
        private Image _arrow;

        /// <summary>Brightness of the stage while walking: dim enough for what is in front of you to read, still on.</summary>
        public const float WalkingAlpha = 0.7f;
        /// <summary>
        /// Canvas units a second at full stick; the map moves this divided by the zoom.
        /// </summary>
        public const float GamepadPanSpeed = 900f;
        public const float GamepadZoomSpeed = 1.6f;
        public const int MaxNameLength = 40;
        public static readonly Color NightTint = MapTileLayer.NightTint;

        private GamepadView _gamepad;
        private RectTransform _reticle;

        public Color TerrainTint => _tiles == null ? Color.white : _tiles.Tint;
        /// <summary>
        /// A walk does not count as open; IsShown covers both.
        /// </summary>
        public bool IsOpen => _panel != null && _panel.activeSelf && !IsWalking;
        public bool IsWalking { get; private set; }
        /// <summary>True while the map is on screen at all: open for reading, or dimmed for walking.</summary>
        public bool IsShown => _panel != null && _panel.activeSelf;
        public float Opacity => _group == null ? 0f : _group.alpha;
        public ExploredMap Map => _world == null ? null : _world.Map;
        public float Zoom => _zoom;
        public Vector2 Center => _center;
        public bool Contours => _contours;
        public string ZoomLevelText => _zoomLevel == null ? string.Empty : _zoomLevel.text;
        public string CursorText => _cursor == null ? string.Empty : _cursor.text;
        /// <summary>The landscape tiles on screen.</summary>
        public int TilesShown => _tiles == null ? 0 : _tiles.TilesShown;
        public int TilesPainted => _tiles == null ? 0 : _tiles.TilesPainted;
        public bool IsDialogOpen => _dialog != null && _dialog.IsOpen;
        public GamepadView Gamepad => _gamepad;

        /// <summary>Who else has sent a position, by account. Read by the tests; the map itself draws them.</summary>
        public IReadOnlyDictionary<int, (string Name, Vector3 Position)> OtherPlayers => _others;
        public bool TryGetSpawn(out Vector2Int column)
        {
            column = default;
            // IsCompleted is also true for a faulted task; Result is read only after a finish
            // without an exception, so the frame never waits on the worker.
            if (_spawn == null || !_spawn.IsCompleted || _spawn.IsFaulted)
            {
                return false;
            }
            // The site's Z goes into the column's y.
            column = new Vector2Int(_spawn.Result.X, _spawn.Result.Z);
            return true;
        }

        /// <summary>Takes the modal owner and the game whose world <c>Start</c> follows.</summary>
        public void Configure(ModalWindows modals, GameBootstrap game)
        {
            _modals = modals;
            _game = game;
        }

        /// <summary>A scene or a test with no join in progress: follow whatever is given.</summary>
        public void Configure(ModalWindows modals, VoxelWorld world, PlayerMotor player, Vector2Int spawnColumn, DayNightCycle dayNight = null)
        {
            _modals = modals;
            // Clearing _game stops Start from replacing what is followed here.
            _game = null;
            Follow(world, player, spawnColumn, dayNight);
        }

        private void Awake()
        {
            // Building in Awake makes the layout exist before any Configure, test or Start call;
            // Build leaves the panel hidden.
            Build();
            _toggle = CodeInputActions.Button("Map", _ => Toggle(), "<Keyboard>/m", "<Gamepad>/rightShoulder");
            // N turns the open map into a walking aid (see StartWalking).
            _walkToggle = CodeInputActions.Button("Map Walk", _ => ToggleWalking(), "<Keyboard>/n");
            _gamepad = new GamepadView("Map", StartWalking, Close, CenterOnPlayer, () => SetContours(!_contours));
        }

        private void Start()
        {
            if (_game != null)
            {
                // Only a game given before Start is followed here.
                Follow(_game.World, _game.Player, _game.SpawnColumn, _game.DayNight);
            }
        }

        /// <summary>
        /// Takes a world view, a player and a spawn column in place of the previous ones, moving the subscription to
        /// the player's far moves along.
        /// </summary>
        private void Follow(VoxelWorld world, PlayerMotor player, Vector2Int spawnColumn, DayNightCycle dayNight)
        {
            // Unsubscribing before replacing keeps exactly one subscription, even when the same
            // player is given again, and stops an old player's far moves from setting a death on
            // the new map.
            if (_player != null)
            {
                _player.MovedFarByServer -= OnMovedFar;
            }
            _world = world;
            _player = player;
            _spawnColumn = spawnColumn;
            _dayNight = dayNight;
            if (_player != null)
            {
                _player.MovedFarByServer += OnMovedFar;
            }
        }

        private void OnEnable()
        {
            _toggle?.Enable();
            _walkToggle?.Enable();
        }

        private void OnDisable()
        {
            _toggle?.Disable();
            _walkToggle?.Disable();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _toggle?.Dispose();
            _walkToggle?.Dispose();
            _gamepad?.Dispose();
            if (_player != null)
            {
                _player.MovedFarByServer -= OnMovedFar;
            }
            _tiles?.Dispose();
            _pictures.Dispose();
        }

        // -------------------------------------------------------------------------------------------- networking

        /// <summary>
        /// Records other players' positions as they stream in; a player that has left disappears again. The local
        /// player is not recorded.
        /// </summary>
        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            switch (gameEvent)
            {
                // Only other players are kept; a join under a known id replaces its entry.
                case PlayerJoinedEvent joined when joined.PlayerId != Connection.LocalPlayerId:
                    _others[joined.PlayerId] = (joined.Name, CoreConversions.ToUnity(joined.State.Position));
                    break;
                // A state for an id never seen joining is dropped, since the name comes only from
                // the join.
                case PlayerStateEvent state when _others.TryGetValue(state.PlayerId, out var known):
                    _others[state.PlayerId] = (known.Name, CoreConversions.ToUnity(state.State.Position));
                    break;
                case PlayerLeftEvent left:
                    _others.Remove(left.PlayerId);
                    break;
            }
        }

        /// <summary>
        /// Being moved far by the server is a respawn: the death marker goes where the player was standing, but only
        /// when the local player takes damage.
        /// </summary>
        private void OnMovedFar(Vector3 before)
        {
            if (Map == null || Connection == null || !GameConnections.LocalAbilities(Connection).TakesDamage)
            {
                return;
            }
            // FloorToInt keeps negative positions in the right column: x = -0.5 is column -1,
            // where a cast to int would give 0.
            Map.SetDeath(Mathf.FloorToInt(before.x), Mathf.FloorToInt(before.z));
        }

        // ------------------------------------------------------------------------------------------ open/close

        public void Open()
        {
            // A refusal from the owner returns before anything changes, an ongoing walk included.
            if (IsOpen || Map == null || (_modals != null && !_modals.TryOpen(this)))
            {
                return;
            }
            // The stage's brightness is one number, owned by whatever is using it at the time: going back into the
            // map from a walk must not leave it dim.
            if (IsWalking)
            {
                IsWalking = false;
                SetWalkingLook(false);
            }
            Show();
            // Lay out the canvas now so the first view is centred correctly.
            Canvas.ForceUpdateCanvases();
            CenterOnPlayer();
            _gamepad.SetEnabled(true);
        }

        /// <summary>
        /// Starts walking with the map shown (N): the map stays, lighter, and stops taking clicks, so the mouse is
        /// looking around again. Closing it (Esc, M) still closes it.
        /// </summary>
        public void StartWalking()
        {
            // From an open map, the map itself is the modal that is open, so IsAnyOpen is only
            // checked when starting from closed; otherwise a walk could never start from the open
            // map.
            if (IsWalking || Map == null || (!IsOpen && _modals != null && _modals.IsAnyOpen))
            {
                return;
            }
            if (IsOpen)
            {
                CloseDialog();
                _gamepad.SetEnabled(false);
                // Clearing the drag flag stops an unfinished drag from panning a view that now
                // follows the player.
                _dragging = false;
                IsWalking = true;
                // The walk is not modal: the owner is told the window closed.
                if (_modals != null) _modals.NotifyClosed(this);
            }
            else
            {
                IsWalking = true;
                Show();
            }
            SetWalkingLook(true);
            Canvas.ForceUpdateCanvases();
            // Only the position changes; the zoom chosen on the open map is kept.
            FollowPlayer();
        }

        public void StopWalking()
        {
            if (!IsWalking)
            {
                return;
            }
            IsWalking = false;
            SetWalkingLook(false);
            // No NotifyClosed here: the owner was already told when the walk began from an open
            // map, and a walk started from closed never opened a modal.
            _panel.SetActive(false);
        }

        public void ToggleWalking()
        {
            // Keys typed into the marker name must not toggle the map.
            if (_dialog != null && _dialog.IsTyping)
            {
                return;
            }
            // While another window hides the walk, N leaves the walk as it is.
            if (IsWalking && _modals != null && _modals.IsAnyOpen)
            {
                return;
            }
            if (IsWalking)
            {
                StopWalking();
            }
            else
            {
                StartWalking();
            }
        }

        private void SetWalkingLook(bool walking)
        {
            _group.alpha = walking ? WalkingAlpha : 1f;
            _group.blocksRaycasts = !walking;
            _group.interactable = !walking;
            _background.enabled = !walking;
            _bar.SetActive(!walking);
            // Without the bar the stage takes the whole window, and InStage grows with it.
            _viewport.offsetMax = new Vector2(0f, walking ? 0f : -BarHeight);
            if (walking)
            {
                // Update's walking branch returns before the code that sets these, so they are
                // hidden once here.
                _cursorPlate.SetActive(false);
                _reticle.gameObject.SetActive(false);
            }
        }

        private void FollowPlayer()
        {
            if (_player == null)
            {
                return;
            }
            var position = _player.transform.position;
            _center = new Vector2(position.x, position.z);
            _content.anchoredPosition = -_center * _zoom;
        }

        private void Show()
        {
            _panel.SetActive(true);
            // The colour table is built once, the first time the map is shown. Both callers return
            // first when Map is null, so _world is set here.
            if (_colors == null && _world.Appearance != null)
            {
                _colors = MapPainter.ColorsOf(_world.Appearance);
            }
            // The spawn site is asked of the server's terrain generator on a worker thread, off the column the join
            // asked for.
            if (_spawn == null && Connection != null && Connection.IsConnected)
            {
                // The request is made once; until it finishes, or if it faults, no spawn is drawn.
                var generator = TerrainGenerator.Shared(Connection.Terrain);
                // A local copy, so the worker uses the column asked for now even if Follow
                // replaces it later.
                var asked = _spawnColumn;
                _spawn = Task.Run(() => generator.SpawnNear(asked.x, asked.y));
            }
        }

        public void Close()
        {
            // A walk ends here instead of closing an open map.
            if (IsWalking)
            {
                StopWalking();
                return;
            }
            if (!IsOpen)
            {
                return;
            }
            CloseDialog();
            _gamepad.SetEnabled(false);
            _panel.SetActive(false);
            _dragging = false;
            if (_modals != null) _modals.NotifyClosed(this);
        }

        public void Toggle()
        {
            if (_dialog != null && _dialog.IsTyping)
            {
                return;
            }
            // While walking IsOpen is false, so M goes to Open, which turns the walk back into the
            // full map when the owner allows it.
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>Escape first closes an open marker dialog; false when there was none.</summary>
        public bool StepBack()
        {
            if (!IsDialogOpen)
            {
                return false;
            }
            CloseDialog();
            return true;
        }

        /// <summary>Makes <see cref="Center"/> the player and redraws - the centre button.</summary>
        public void CenterOnPlayer()
        {
            if (_player != null)
            {
                var position = _player.transform.position;
                _center = new Vector2(position.x, position.z);
            }
            ApplyView();
        }

        public void ZoomBy(float factor)
        {
            ZoomAt(factor, _center);
        }

        /// <summary>
        /// Changes the zoom and keeps <paramref name="point"/> under the same spot on screen - the wheel zooms
        /// where the cursor is, not the middle of the screen.
        /// </summary>
        public void ZoomAt(float factor, Vector2 point)
        {
            float old = _zoom;
            _zoom = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);
            // The new centre keeps point at the same offset on screen, since that offset is (point
            // - centre) * zoom. Example: centre (0, 0), point (10, 0), zoom 1 to 2: the centre
            // becomes 10 - 10 * 0.5 = 5, and the offset stays (10 - 5) * 2 = 10. When the clamp
            // holds the zoom, old / _zoom is 1 and the centre does not move.
            _center = point - (point - _center) * (old / _zoom);
            ApplyView();
        }

        public void Pan(Vector2 delta)
        {
            // Dragging the ground right moves the centre left. The delta is in canvas units, so
            // dividing by the zoom gives map units: a 40-unit drag at zoom 4 moves the centre 10
            // columns.
            _center -= delta / _zoom;
            ApplyView();
        }

        public void SetContours(bool on)
        {
            _contours = on;
            _contoursBox.color = on ? WindowStyle.Accent : WindowStyle.StrongStroke;
            _contoursCheck.enabled = on;
        }

        // ------------------------------------------------------------------------------------------ view turning

        #region view turning

        /// <summary>
        /// The map point under a point on the SCREEN, or false when the point is off the stage. The stage is the map
        /// minus its title bar - in walking mode there is no bar and the whole window is stage.
        /// </summary>
        public bool TryGetBlockAt(Vector2 screen, out Vector2 point)
        {
            point = default;
            if (!InStage(screen) || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _content, screen, EventCamera(), out var local))
            {
                return false;
            }
            // Because _content is scaled by the zoom and its pivot is the map origin, a local
            // point in it is already in map units (x, z).
            point = local;
            return true;
        }

        /// <summary>Where a point on the content is on the screen.</summary>
        public Vector2 ScreenPointOf(Vector2 point)
        {
            var world = _content.TransformPoint(new Vector3(point.x, point.y, 0f));
            return RectTransformUtility.WorldToScreenPoint(EventCamera(), world);
        }

        public string DescribeColumn(int x, int z)
        {
            // With no map a default column is described.
            var column = Map == null ? new MapColumn() : Map.Get(x, z);
            if (!column.IsExplored)
            {
                return Texts.Get("map.unexplored", Number(x), Number(z));
            }
            // Water above zero picks the text that also gives the water depth.
            return column.Water <= 0
                ? Texts.Get("map.cursor", Number(x), Number(z), Number(column.Height))
                : Texts.Get("map.cursor_water", Number(x), Number(z), Number(column.Height), Number(column.Water));
        }

        private static string Number(int value)
        {
            // Invariant culture keeps the digits and minus sign the same in every language.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        #endregion

        // --------------------------------------------------------------------------------------------------- map view

        #region the map

        private void ApplyView()
        {
            _content.localScale = new Vector3(_zoom, _zoom, 1f);
            // The content's pivot is the map origin and it is anchored at the stage's middle, so
            // this puts map point _center in the middle of the stage. Example: centre (100, 50) at
            // zoom 2 places the content at (-200, -100), where map point (100, 50) scaled by 2
            // lands on (0, 0).
            _content.anchoredPosition = -_center * _zoom;
            // Whole units per column from zoom 1 up, columns per unit below. Example: zoom 4 reads
            // "4 px : 1", zoom 0.3 reads "1 : 3".
            _zoomLevel.text = _zoom >= 1f
                ? Mathf.RoundToInt(_zoom).ToString(CultureInfo.InvariantCulture) + " px : 1"
                : "1 : " + Mathf.RoundToInt(1f / _zoom).ToString(CultureInfo.InvariantCulture);
            _tiles.SetZoom(_zoom);
        }

        /// <summary>
        /// One frame: the gamepad, the ground from <see cref="MapTileLayer"/>, the overlay and the text under the
        /// cursor.
        /// </summary>
        private void Update()
        {
            if (!IsShown || Map == null)
            {
                return;
            }
            if (IsWalking)
            {
                // Hidden while another window is open; otherwise it follows the player.
                bool covered = _modals != null && _modals.IsAnyOpen;
                // The walking alpha is set again each frame so the walk reappears once a covering
                // window closes.
                _group.alpha = covered ? 0f : WalkingAlpha;
                if (covered)
                {
                    return;
                }
                FollowPlayer();
                UpdateGround();
                UpdateOverlay();
                return;
            }
            UpdateGamepad();
            UpdateGround();
            UpdateOverlay();
            if (_gamepad.InUse)
            {
                // With the gamepad the reticle sits at the stage centre, so the centre column is
                // described.
                _cursor.text = DescribeColumn(Mathf.FloorToInt(_center.x), Mathf.FloorToInt(_center.y));
            }
            else if (Mouse.current != null)
            {
                var mouse = Mouse.current.position.ReadValue();
                _cursor.text = TryGetBlockAt(mouse, out var point)
                    ? DescribeColumn(Mathf.FloorToInt(point.x), Mathf.FloorToInt(point.y))
                    : string.Empty;
            }
            // The plate shows only when there is text, so it hides off the stage.
            _cursorPlate.SetActive(!string.IsNullOrEmpty(_cursor.text));
        }

        private void UpdateGamepad()
        {
            if (IsDialogOpen)
            {
                return;
            }
            _gamepad.Read(out var pan, out float zoom, out _);
            float delta = Time.unscaledDeltaTime;
            if (pan != Vector2.zero)
            {
                // The sign is flipped because Pan moves the content like a drag, while the stick
                // moves the view. Pan divides by the zoom, so full stick moves 900 map units a
                // second at zoom 1 and 225 at zoom 4, the same speed on screen. Unscaled time
                // keeps it working while game time is slowed or stopped.
                Pan(-pan * GamepadPanSpeed * delta);
            }
            if (zoom != 0f)
            {
                // Exp of rate times time makes the zoom independent of the frame rate: full stick
                // for one second multiplies the zoom by e^1.6 ≈ 4.95, however that second is split
                // into frames.
                ZoomBy(Mathf.Exp(zoom * GamepadZoomSpeed * delta));
            }
            _reticle.gameObject.SetActive(_gamepad.InUse);
        }

        private void UpdateGround()
        {
            _tiles.Update(Map, _center, _zoom, _viewport.rect.size, _colors, _contours);
            _tiles.SetDaylight(_dayNight != null ? _dayNight.Daylight : 1f);
        }

        /// <summary>
        /// The overlay: the spawn, the death, the markers, the other players and the local one - all drawn as
        /// pictures above the ground.
        /// </summary>
        private void UpdateOverlay()
        {
            // The pool is refilled in drawing order each frame; views past the count are hidden
            // below.
            _markerViewsUsed = 0;
            if (TryGetSpawn(out var spawn))
            {
                // The half block puts the picture in the middle of its column; other players keep
                // their exact position.
                ShowMarker(new Vector2(spawn.x + 0.5f, spawn.y + 0.5f), _pictures.Get("spawn"),
                    UiPalette.BoneWhite, Texts.Get("map.spawn"), null, false);
            }
            if (Map.HasDeath)
            {
                ShowMarker(new Vector2(Map.DeathX + 0.5f, Map.DeathZ + 0.5f), _pictures.Get("death"),
                    UiPalette.Danger, Texts.Get("map.death"), null, true);
            }
            foreach (var marker in Map.Markers)
            {
                ShowMarker(new Vector2(marker.X + 0.5f, marker.Z + 0.5f), _pictures.Get(marker.Icon.ToString()),
                    MapPictures.ColorOf(marker.Color), marker.Name, marker, false);
            }
            foreach (var other in _others.Values)
            {
                ShowMarker(new Vector2(other.Position.x, other.Position.z), _pictures.Get("player"),
                    UiPalette.ElectricCyan, other.Name, null, false);
            }
            for (int i = _markerViewsUsed; i < _markerViews.Count; i++)
            {
                _markerViews[i].Root.gameObject.SetActive(false);
            }
            if (_player != null)
            {
                var position = _player.transform.position;
                // The overlay is not scaled, so map offsets are multiplied by the zoom here and
                // the pictures keep their size at every zoom.
                _arrow.rectTransform.anchoredPosition = (new Vector2(position.x, position.z) - _center) * _zoom;
                // A positive z rotation turns a UI picture counter-clockwise, hence the negated
                // yaw.
                _arrow.rectTransform.localEulerAngles = new Vector3(0f, 0f, -_player.ViewYawDegrees);
                // Marker views made after the arrow are added after it; moving the arrow last each
                // frame keeps the local player drawn on top.
                _arrow.transform.SetAsLastSibling();
            }
        }

        // ------------------------------------------------------------------------------------------------- markers

        private void ShowMarker(Vector2 point, Sprite sprite, Color color, string label, MapMarker marker, bool death)
        {
            // The pool grows by one only when every view is in use, and never shrinks.
            if (_markerViewsUsed == _markerViews.Count)
            {
                _markerViews.Add(CreateMarkerView());
            }
            var view = _markerViews[_markerViewsUsed++];
            view.Root.gameObject.SetActive(true);
            view.Root.anchoredPosition = (point - _center) * _zoom;
            view.Icon.sprite = sprite;
            view.Icon.color = color;
            view.Label.text = label ?? string.Empty;
            // Labels are drawn only from LabelsFromZoom up.
            view.Label.enabled = !string.IsNullOrEmpty(label) && _zoom >= LabelsFromZoom;
            view.Point = point;
            view.Marker = marker;
            view.Death = death;
        }

        private MarkerView CreateMarkerView()
        {
            var root = new GameObject("Marker", typeof(RectTransform)).GetComponent<RectTransform>();
            root.SetParent(_overlay, false);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(MarkerSize, MarkerSize);

            var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            icon.rectTransform.SetParent(root, false);
            WindowStyle.Stretch(icon.rectTransform);
            // Clicks fall through to the window's own handlers; markers are picked by distance,
            // not by hit.
            icon.raycastTarget = false;

            var label = WindowStyle.Label(root, "Label", string.Empty, UiPalette.BoneWhite, 14,
                FontStyle.Bold, TextAnchor.MiddleLeft);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            label.rectTransform.pivot = new Vector2(0f, 0.5f);
            // The label starts 4 units right of the icon's right edge.
            label.rectTransform.anchoredPosition = new Vector2(4f, 0f);
            label.rectTransform.sizeDelta = new Vector2(200f, 20f);
            var shadow = label.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            shadow.effectDistance = new Vector2(1f, -1f);
            return new MarkerView { Root = root, Icon = icon, Label = label };
        }

        /// <summary>
        /// The marker (or the death marker) closest to a point on the screen, within <see cref="PickRadius"/> pixels.
        /// Closest wins; false when there is none.
        /// </summary>
        public bool TryPickMarker(Vector2 screen, out MapMarker marker, out bool death)
        {
            marker = null;
            death = false;
            // ScreenPointOf returns screen pixels, so the radius is scaled by the canvas to match.
            float limit = PickRadius * CanvasScale();
            // Only the first _markerViewsUsed views belong to this frame; the rest are stale and
            // hidden.
            for (int i = 0; i < _markerViewsUsed; i++)
            {
                var view = _markerViews[i];
                // The spawn and other players are skipped: only player markers and the death
                // marker can be picked.
                if (view.Marker == null && !view.Death)
                {
                    continue;
                }
                float distance = Vector2.Distance(ScreenPointOf(view.Point), screen);
                if (distance > limit)
                {
                    continue;
                }
                // Shrinking the limit to each hit lets only closer views replace it; on an exact
                // tie the later view wins.
                limit = distance;
                marker = view.Marker;
                death = view.Death;
            }
            // A death pick has a null marker, hence the separate flag.
            return marker != null || death;
        }

        #endregion

        // -------------------------------------------------------------------------------------------------- input

        #region input

        /// <summary>Left-click on a marker opens its dialog; right-click on the ground opens a new one.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (!IsOpen || IsDialogOpen || _dragging
                || !InStage(eventData.pressPosition)) // this one started off the stage
            {
                return;
            }
            if (eventData.button == PointerEventData.InputButton.Left
                && TryPickMarker(eventData.position, out var marker, out bool death))
            {
                if (death)
                {
                    OpenDeathDialog();
                }
                else
                {
                    OpenMarkerDialog(marker);
                }
                return;
            }
            if (eventData.button == PointerEventData.InputButton.Right && TryGetBlockAt(eventData.position, out var point))
            {
                OpenNewMarkerDialog(Mathf.FloorToInt(point.x), Mathf.FloorToInt(point.y));
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // A drag that starts over the bar or with a dialog open never pans, even once it moves
            // onto the stage.
            _dragging = IsOpen && !IsDialogOpen && InStage(eventData.pressPosition);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_dragging)
            {
                // Event deltas are in screen pixels; dividing by the canvas scale gives the canvas
                // units Pan expects.
                Pan(eventData.delta / CanvasScale());
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _dragging = false;
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (!IsOpen || IsDialogOpen || Mathf.Approximately(eventData.scrollDelta.y, 0f))
            {
                return;
            }
            if (!TryGetBlockAt(eventData.position, out var point))
            {
                return;
            }
            // One wheel notch is one zoom step; the input module is asked for its own tick size.
            const float NotchLimit = 2f;
            var module = EventSystem.current == null ? null : EventSystem.current.currentInputModule as InputSystemUIInputModule;
            float perTick = module != null && module.scrollDeltaPerTick > 0f ? module.scrollDeltaPerTick : 1f;
            // A fast spin can send several notches in one event; the clamp caps it at two, a
            // factor between e^-0.4 ≈ 0.67 and e^0.4 ≈ 1.49. The same number of notches in and out
            // cancel exactly, as exp(-a) = 1 / exp(a).
            float requested = Mathf.Clamp(eventData.scrollDelta.y / perTick, -NotchLimit, NotchLimit);
            ZoomAt(Mathf.Exp(requested * WheelZoomPerNotch), point);
        }

        /// <summary>True when a point on the screen is on the stage - over the map, not over the bar or the page.</summary>
        private bool InStage(Vector2 screen)
        {
            return _viewport != null && RectTransformUtility.RectangleContainsScreenPoint(_viewport, screen, EventCamera());
        }

        private Camera EventCamera()
        {
            var canvas = GetComponentInParent<Canvas>();
            // Overlay canvases use no camera; RectTransformUtility takes null for them.
            return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        }

        /// <summary>The canvas scale: drag deltas and the pick radius go through it.</summary>
        private float CanvasScale()
        {
            var canvas = GetComponentInParent<Canvas>();
            // A missing canvas or a zero scale counts as 1 so the divisions stay finite.
            return canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        }

        #endregion

        // -------------------------------------------------------------------------------------------------- dialog

        #region dialog

        public void OpenNewMarkerDialog(int x, int z)
        {
            if (IsOpen)
            {
                _dialog.OpenNew(x, z);
            }
        }

        public void OpenMarkerDialog(MapMarker marker)
        {
            if (IsOpen)
            {
                _dialog.Open(marker);
            }
        }

        public void OpenDeathDialog()
        {
            if (IsOpen)
            {
                _dialog.OpenDeath();
            }
        }

        /// <summary>Sets the open dialog's fields - the same thing its name field, an icon and the swatches do.</summary>
        public void SetDialog(string name, MapIcon icon, int color)
        {
            _dialog.Set(name, icon, color);
        }

        public void SaveDialog()
        {
            _dialog.Save();
        }

        public void DeleteDialog()
        {
            _dialog.Delete();
        }

        public void CloseDialog()
        {
            if (_dialog != null)
            {
                _dialog.Close();
            }
        }

        #endregion
        // ---------------------------------------------------------------------------------------------------- build

        #region building the layout

        private void Build()
        {
            var parent = (RectTransform)transform;
            WindowStyle.Stretch(parent);

            _panel = new GameObject("Map Panel", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            var panel = (RectTransform)_panel.transform;
            panel.SetParent(parent, false);
            WindowStyle.Stretch(panel);
            _group = _panel.GetComponent<CanvasGroup>();
            _background = _panel.GetComponent<Image>();
            _background.color = WindowStyle.Page;
            _background.raycastTarget = true;

            _measure = GameFont.CreateText(panel, "Measure", Color.clear, 12);
            _measure.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Hidden text used only by Measure to read widths.
            _measure.gameObject.SetActive(false);

            // The stage: darker, clipped, and its own rectangle is what panning is measured in. It sits between
            // the title bar and the bottom of the page.
            var stage = WindowStyle.Box("Stage", panel, UiPalette.ListWell);
            _viewport = stage.rectTransform;
            _viewport.gameObject.AddComponent<RectMask2D>();
            WindowStyle.Stretch(_viewport);
            // The stage's top leaves room for the bar; SetWalkingLook changes this offset.
            _viewport.offsetMax = new Vector2(0f, -BarHeight);

            // The ground's own layer: the fixed window of landscape tiles (MapTileLayer).
            _content = new GameObject("Tiles", typeof(RectTransform)).GetComponent<RectTransform>();
            _content.SetParent(_viewport, false);
            _content.anchorMin = _content.anchorMax = new Vector2(0.5f, 0.5f);
            // A zero pivot makes the content's local origin the map origin, so the zoom scales
            // around it.
            _content.pivot = Vector2.zero;
            _content.sizeDelta = Vector2.zero;
            _tiles = new MapTileLayer(_content);

            // The markers and the player: above the ground.
            _overlay = new GameObject("Overlay", typeof(RectTransform)).GetComponent<RectTransform>();
            _overlay.SetParent(_viewport, false);
            _overlay.anchorMin = _overlay.anchorMax = new Vector2(0.5f, 0.5f);
            // The overlay stays unscaled; ShowMarker and UpdateOverlay apply the zoom to its
            // children themselves.
            _overlay.sizeDelta = Vector2.zero;

            _arrow = new GameObject("Player Arrow", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            _arrow.rectTransform.SetParent(_overlay, false);
            _arrow.rectTransform.anchorMin = _arrow.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _arrow.rectTransform.sizeDelta = new Vector2(MarkerSize + 4f, MarkerSize + 4f);
            _arrow.sprite = _pictures.Get("arrow");
            _arrow.color = UiPalette.CopperOrange;
            _arrow.raycastTarget = false;

            _reticle = GamepadView.CreateReticle(_viewport);

            // The info under the cursor: a small dark plate at the stage's bottom-left corner, so the text
            // reads over the ground and little of the map is hidden.
            var plate = WindowStyle.Box("Cursor Plate", _viewport, new Color(WindowStyle.Surface.r, WindowStyle.Surface.g, WindowStyle.Surface.b, 0.9f), 4);
            plate.rectTransform.anchorMin = plate.rectTransform.anchorMax = plate.rectTransform.pivot = Vector2.zero;
            plate.rectTransform.anchoredPosition = new Vector2(PickRadius, PickRadius);
            plate.rectTransform.sizeDelta = new Vector2(460f, 36f);
            _cursorPlate = plate.gameObject;
            _cursorPlate.SetActive(false);
            _cursor = WindowStyle.Label(plate.transform, "Cursor", string.Empty, WindowStyle.Text, 15, FontStyle.Normal, TextAnchor.MiddleLeft);
            WindowStyle.Stretch(_cursor.rectTransform);
            _cursor.rectTransform.offsetMin = new Vector2(12f, 0f);

            BuildBar(panel);

            // The dialog is built last, so it sits above everything else.
            _dialog = new MapMarkerDialog(panel, _pictures, () => Map);

            // The window starts closed.
            _panel.SetActive(false);
        }

        /// <summary>
        /// The title bar, one row: the title, the zoom down / level / zoom up, centre, the contours switch, walk,
        /// a hint and the close box at the right.
        /// </summary>
        private void BuildBar(RectTransform panel)
        {
            var bar = WindowStyle.Box("Bar", panel, WindowStyle.Surface);
            _bar = bar.gameObject;
            var rect = bar.rectTransform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(0f, BarHeight);
            rect.anchoredPosition = Vector2.zero;

            var strip = WindowStyle.Box("Accent", rect, WindowStyle.Accent);
            strip.rectTransform.anchorMin = new Vector2(0f, 1f);
            strip.rectTransform.anchorMax = Vector2.one;
            strip.rectTransform.pivot = new Vector2(0.5f, 1f);
            strip.rectTransform.sizeDelta = new Vector2(0f, 4f);

            var rule = WindowStyle.Box("Rule", rect, WindowStyle.Stroke);
            rule.rectTransform.anchorMin = Vector2.zero;
            rule.rectTransform.anchorMax = new Vector2(1f, 0f);
            rule.rectTransform.pivot = new Vector2(0.5f, 0f);
            rule.rectTransform.sizeDelta = new Vector2(0f, 1f);

            float x = 20f;
            const int Size = 15;
            const int Big = 22;

            string title = Texts.Get("map.title").ToUpper(CultureInfo.CurrentCulture);
            var titleText = WindowStyle.Label(rect, "Title", title, WindowStyle.Text, Big, FontStyle.Bold, TextAnchor.MiddleLeft);
            titleText.horizontalOverflow = HorizontalWrapMode.Overflow;
            LocalizedLabel.Attach(titleText, "map.title", true);
            float titleWidth = Measure(title, Big, FontStyle.Bold);
            WindowStyle.TopLeft(titleText.rectTransform, x, -2f, titleWidth + 4f, BarHeight - 2f);
            // The title takes at least 90 units, so a short title does not pull the buttons left,
            // plus a 28-unit gap.
            x += Mathf.Max(titleWidth, 90f) + 28f;

            x = BarButton(rect, "Zoom Out Button", "−", Big, x, -15f, 38f, 34f,
                () => ZoomBy(1f / ButtonZoomStep)) + 4f;

            _zoomLevel = WindowStyle.Label(rect, "Zoom Level", "1 px : 1", WindowStyle.Text, Size, FontStyle.Bold, TextAnchor.MiddleCenter);
            WindowStyle.TopLeft(_zoomLevel.rectTransform, x, -15f, 76f, 34f);
            x += 80f;

            x = BarButton(rect, "Zoom In Button", "+", Big, x, -15f, 38f, 34f,
                () => ZoomBy(ButtonZoomStep)) + 8f;

            string center = Texts.Get("map.center");
            x = BarButton(rect, "Center Button", center, Size, x, -15f,
                Mathf.Max(Measure(center, Size, FontStyle.Bold), 90f) + 28f, 34f,
                CenterOnPlayer, "map.center") + 20f;

            string contours = Texts.Get("map.contours");
            float contoursWidth = Mathf.Max(Measure(contours, Size, FontStyle.Bold), 110f) + 50f;
            var contoursButton = WindowStyle.SmallButton(rect, "Contours Switch", contours, Size, () => SetContours(!_contours), out var contoursLabel, out _, 4);
            WindowStyle.TopLeft((RectTransform)contoursButton.transform, x, -15f, contoursWidth, 34f);
            contoursLabel.alignment = TextAnchor.MiddleLeft;
            contoursLabel.rectTransform.offsetMin = new Vector2(38f, 0f);
            LocalizedLabel.Attach(contoursLabel, "map.contours");
            _contoursBox = WindowStyle.FramedBox("Box", contoursButton.transform, WindowStyle.Well, WindowStyle.StrongStroke, 2f, 3, out _);
            WindowStyle.TopLeft(_contoursBox.rectTransform, 10f, -8f, 18f, 18f);
            _contoursCheck = WindowStyle.Box("Check", _contoursBox.transform, WindowStyle.Accent, 2);
            WindowStyle.TopLeft(_contoursCheck.rectTransform, 4f, -4f, 10f, 10f);
            x += contoursWidth + 16f;
            // Runs after the box and check exist, as SetContours touches both.
            SetContours(true);

            // Walking mode, the same as the N key.
            string walk = Texts.Get("map.walk");
            x = BarButton(rect, "Walk Button", walk, Size, x, -15f,
                Mathf.Max(Measure(walk, Size, FontStyle.Bold), 90f) + 28f, 34f,
                StartWalking, "map.walk") + 20f;

            // The hint fills the rest of the bar.
            var hint = WindowStyle.Label(rect, "Hint", Texts.Get("map.hint"), WindowStyle.Muted, 14, FontStyle.Normal, TextAnchor.MiddleLeft);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            LocalizedLabel.Attach(hint, "map.hint");
            hint.rectTransform.anchorMin = new Vector2(0f, 0f);
            hint.rectTransform.anchorMax = new Vector2(1f, 1f);
            // The hint starts where the last button ended; the 72 at the right clears the close
            // box, 44 wide and 16 from the edge.
            hint.rectTransform.offsetMin = new Vector2(x, 0f);
            hint.rectTransform.offsetMax = new Vector2(-72f, -4f);

            var close = WindowStyle.SmallButton(rect, "Close Button", "×", 26, Close, out _, out _, 4);
            var closeRect = (RectTransform)close.transform;
            closeRect.anchorMin = closeRect.anchorMax = Vector2.one;
            closeRect.pivot = Vector2.one;
            closeRect.anchoredPosition = new Vector2(-16f, -15f);
            closeRect.sizeDelta = new Vector2(44f, 34f);
        }

        /// <summary>A bar button of known geometry (a TopLeft offset), returning the x of its right edge.</summary>
        private static float BarButton(RectTransform bar, string name, string text, int size, float x, float y, float width, float height, UnityAction onClick, string key = null)
        {
            var button = WindowStyle.SmallButton(bar, name, text, size, onClick, out var label, out _, 4);
            if (key != null)
            {
                LocalizedLabel.Attach(label, key);
            }
            WindowStyle.TopLeft((RectTransform)button.transform, x, y, width, height);
            // Callers add their own gap to this.
            return x + width;
        }

        /// <summary>The width of a string in the given font size and style.</summary>
        private float Measure(string text, int size, FontStyle style)
        {
            _measure.fontSize = size;
            _measure.fontStyle = style;
            _measure.text = text;
            // Rounded up so the measured text is never clipped by a fraction.
            return Mathf.Ceil(_measure.preferredWidth);
        }

        #endregion

        /// <summary>
        /// One pooled overlay picture; Point, Marker and Death are kept for picking.
        /// </summary>
        private sealed class MarkerView
        {
            public RectTransform Root;
            public Image Icon;
            public Text Label;
            public Vector2 Point;
            public MapMarker Marker;
            public bool Death;
        }
    }
}
