/*
 * A Unity component that shows the debug text in a box in the top-left corner, and a small
 * key-hint box whenever that text is hidden. Every frame, Update feeds the unscaled frame time
 * into a FrameRateCounter. When a 0.25 s window closes and the panel is visible, Refresh builds a
 * snapshot from the GameBootstrap and lets DebugInfoText.Write format it into one reused
 * StringBuilder. EnsureText creates the panel and hint the first time Awake, SetVisible or Refresh
 * needs them, and SetVisible always shows exactly one of the two. Parts of the bootstrap that are
 * missing just leave the snapshot's default values.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Player;
using VoxelGame.World;

namespace VoxelGame.UI {
    [DisallowMultipleComponent]
    public sealed class DebugOverlay : MonoBehaviour {

        /// <summary>
        /// The frame statistics and the panel text both change at most once per window, four times
        /// a second.
        /// </summary>
        private const float RefreshSeconds = 0.25f;

        /// <summary>The key hint for F1, F3 and F5, with the keys in the theme's orange.</summary>
        public static string KeyHint {
            // The colour tags only render because EnsureText turns rich text on for the hint; the
            // string is read once, when the hint is built.
            get {
                return "<color=#F97316>F1</color> " + Texts.Get("hud.help_key")
                    + "     <color=#F97316>F3</color> " + Texts.Get("hud.debug_key")
                    + "     <color=#F97316>F5</color> " + Texts.Get("hud.view_key");
            }
        }

        /// <summary>
        /// When empty, Collect returns only the frame timing and its defaults, so the panel still
        /// shows FPS and "Not connected".
        /// </summary>
        [SerializeField]
        [Tooltip("Where everything the overlay shows comes from.")]
        private GameBootstrap _bootstrap;

        /// <summary>
        /// When set, the text's own GameObject is the panel that is shown and hidden, and no
        /// background box is created for it.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional. Created in code when empty.")]
        private Text _text;

        /// <summary>
        /// Used only when _text is empty and the text is created in code.
        /// </summary>
        [SerializeField, Min(8), Tooltip("Font size of a text created in code.")]
        private int _fontSize = 22;

        [SerializeField]
        [Tooltip("Shown as soon as the game starts; F3 shows and hides it.")]
        private bool _visibleAtStart;

        [SerializeField, Min(8), Tooltip("Font size of the key hint shown while the overlay is hidden.")]
        private int _hintFontSize = 16;

        /// <summary>
        /// Uses the same window as the refresh period, so a redraw happens exactly when new frame
        /// values exist.
        /// </summary>
        private readonly FrameRateCounter _frameRate = new FrameRateCounter(RefreshSeconds);
        /// <summary>
        /// Reused for every refresh; Write clears it each time.
        /// </summary>
        private readonly System.Text.StringBuilder _builder = new System.Text.StringBuilder(1024);

        private InputAction _toggleAction;
        private GameObject _panel;
        private GameObject _hint;

        /// <summary>
        /// False until EnsureText has created the panel.
        /// </summary>
        public bool IsVisible {
            get { return _panel != null && _panel.activeSelf; }
        }

        /// <summary>Whether the key hint for opening the overlay is on screen.</summary>
        public bool IsHintVisible {
            get { return _hint != null && _hint.activeSelf; }
        }

        /// <summary>What the panel currently says; empty before anything has been shown.</summary>
        public string CurrentText {
            get { return _text != null ? _text.text : string.Empty; }
        }

        public GameBootstrap Bootstrap {
            get { return _bootstrap; }
            set { _bootstrap = value; }
        }

        /// <summary>
        /// Calls EnsureText first, so this works before the panel exists. Refreshing on show means
        /// the text is not left stale for up to a quarter second.
        /// </summary>
        public void SetVisible(bool visible) {
            EnsureText();
            _panel.SetActive(visible);
            _hint.SetActive(!visible);
            if (visible) {
                Refresh();
            }
        }

        public void Toggle() {
            SetVisible(!IsVisible);
        }

        /// <summary>
        /// Works whether or not the panel is visible; Update calls it only while it is visible.
        /// </summary>
        public void Refresh() {
            EnsureText();
            DebugInfoText.Snapshot snapshot = Collect();
            DebugInfoText.Write(_builder, snapshot);
            _text.text = _builder.ToString();
        }

        private void Awake() {
            // Besides F3, a gamepad composite fires on select only while the left shoulder is
            // held, so select alone does not toggle the overlay.
            _toggleAction = CodeInputActions.Button("Debug Overlay", OnTogglePerformed, "<Keyboard>/f3");
            _toggleAction.AddCompositeBinding("OneModifier")
                .With("Modifier", "<Gamepad>/leftShoulder")
                .With("Binding", "<Gamepad>/select");
            // The panel and hint must exist before their start visibility can be set.
            EnsureText();
            _panel.SetActive(_visibleAtStart);
            _hint.SetActive(!_visibleAtStart);
        }

        /// <summary>
        /// The action is enabled only while this component is enabled, so F3 does nothing while it
        /// is disabled.
        /// </summary>
        private void OnEnable() {
            _toggleAction.Enable();
        }

        private void OnDisable() {
            _toggleAction.Disable();
        }

        /// <summary>
        /// Unhooks the handler and disposes of the action that Awake created for this component.
        /// </summary>
        private void OnDestroy() {
            _toggleAction.performed -= OnTogglePerformed;
            _toggleAction.Dispose();
        }

        private void OnTogglePerformed(InputAction.CallbackContext context) {
            Toggle();
        }

        private void Update() {
            // AddFrame comes first in the condition so frames are counted even while the panel is
            // hidden. Unscaled time keeps the count right when the time scale is changed.
            if (_frameRate.AddFrame(Time.unscaledDeltaTime) && IsVisible) {
                Refresh();
            }
        }

        /// <summary>
        /// Starts from defaults, so a missing bootstrap, player, camera or connection leaves "-",
        /// no target, "Not connected" and a ping of -1.
        /// </summary>
        private DebugInfoText.Snapshot Collect() {
            var snapshot = new DebugInfoText.Snapshot {
                Version = MainMenu.VersionText(Application.version),
                FramesPerSecond = _frameRate.FramesPerSecond,
                AverageFrameMilliseconds = _frameRate.AverageMilliseconds,
                SlowestFrameMilliseconds = _frameRate.SlowestMilliseconds,
                View = "-",
                TargetName = string.Empty,
                Connection = "Not connected",
                PingMs = -1,
            };

            if (_bootstrap == null) {
                return snapshot;
            }

            PlayerMotor motor = _bootstrap.Player;
            if (motor != null) {
                snapshot.Position = motor.State.Position;
                snapshot.Velocity = motor.State.Velocity;
                snapshot.IsGrounded = motor.IsGrounded;
                snapshot.IsFlying = motor.IsFlying;
                snapshot.YawDegrees = motor.ViewYawDegrees;
                snapshot.UnconfirmedInputs = motor.UnconfirmedInputs;

                // Looked up on the player's GameObject at every refresh; without the component,
                // the snapshot has no target.
                var interactor = motor.GetComponent<BlockInteractor>();
                if (interactor != null && interactor.HasTarget) {
                    snapshot.HasTarget = true;
                    snapshot.TargetBlock = interactor.Target.Block;
                    snapshot.TargetNormal = interactor.Target.Normal;
                    // The block's name is shown as "?" when there is no world to look it up in.
                    snapshot.TargetName = _bootstrap.World != null
                        ? SlotDisplay.BlockName(_bootstrap.World.Content,
                            _bootstrap.World.GetBlock(interactor.Target.Block.ToVector3Int()))
                        : "?";
                }
            }

            PlayerCamera playerCamera = _bootstrap.PlayerCamera;
            if (playerCamera != null) {
                snapshot.PitchDegrees = playerCamera.Pitch;
                // Any view mode other than first person is reported as third person.
                snapshot.View = playerCamera.View == PlayerCamera.ViewMode.FirstPerson
                    ? "first person"
                    : "third person";
            }

            if (_bootstrap.World != null) {
                snapshot.LoadedChunks = _bootstrap.World.LoadedChunkCount;
                snapshot.PendingChunks = _bootstrap.World.PendingChunkCount;
                snapshot.ChunksAsked = _bootstrap.World.RequestsInFlight;
                snapshot.ChunksToDraw = _bootstrap.World.ChunksWaitingToBeDrawn;

                // The light and any water at the eyes, and the temperature at the feet.
                if (motor != null) {
                    // The eye block is the player's position raised by the eye height from the
                    // connection's movement settings, via MovementOrDefault.
                    var eyes = VoxelMath.WorldToBlock(motor.State.Position +
                        new System.Numerics.Vector3(0f, GameConnections.MovementOrDefault(_bootstrap.Connection).EyeHeight, 0f))
                        .ToVector3Int();
                    snapshot.Light = _bootstrap.World.GetLight(eyes);
                    // The state is read only when the block at the eyes has the still-water id;
                    // anything else leaves WaterAtEyes null, and the water line is not shown.
                    if (_bootstrap.World.GetBlock(eyes) == WaterKernels.Fluids.StillId) {
                        snapshot.WaterAtEyes = _bootstrap.World.GetState(eyes.ToBlockPos());
                    }
                    // Temperature is sampled at the block containing the feet, not the eyes.
                    snapshot.GroundTemperature = GroundTemperature(VoxelMath.WorldToBlock(motor.State.Position));
                }
            }

            if (_bootstrap.DroppedItems != null) {
                snapshot.Items = _bootstrap.DroppedItems.ItemCount;
            }

            if (_bootstrap.RemotePlayers != null) {
                snapshot.OtherPlayers = _bootstrap.RemotePlayers.AvatarCount;
            }

            if (_bootstrap.DayNight != null) {
                snapshot.TimeOfDay = _bootstrap.DayNight.TimeOfDay;
            }

            // The mode is reported only while the connection is up; otherwise the Mode line is
            // omitted.
            if (_bootstrap.Connection != null && _bootstrap.Connection.IsConnected) {
                snapshot.Mode = _bootstrap.Connection.LocalPlayerMode;
            }

            // Any other connection mode, or a missing host or remote, keeps "Not connected" and
            // the ping of -1.
            if (_bootstrap.CurrentConnectionMode == GameBootstrap.ConnectionMode.SinglePlayer &&
                _bootstrap.Host != null) {
                snapshot.Connection = "Single player, world \"" + _bootstrap.Host.WorldName + "\"";
                snapshot.Seed = _bootstrap.Host.Terrain?.Seed;
            }
            else if (_bootstrap.CurrentConnectionMode == GameBootstrap.ConnectionMode.JoinServer &&
                     _bootstrap.Remote != null) {
                // Reads "Connecting to" with the endpoint until the remote reports that it is
                // connected.
                snapshot.Connection = (_bootstrap.Remote.IsConnected ? "Server " : "Connecting to ")
                    + _bootstrap.ServerEndPoint;
                snapshot.Seed = _bootstrap.Remote.Terrain?.Seed;
                // Clamped to at least 0, so while joining a server the Ping line always shows,
                // even if the remote still reports a negative value.
                snapshot.PingMs = Mathf.Max(0, _bootstrap.Remote.PingMs);
            }

            return snapshot;
        }

        /// <summary>
        /// Returns null unless the connection is up and has terrain settings; the temperature comes
        /// from a shared generator for those settings and uses only the X and Z of the feet.
        /// </summary>
        private double? GroundTemperature(BlockPos feet) {
            TerrainSettings settings = _bootstrap.Connection != null && _bootstrap.Connection.IsConnected
                ? _bootstrap.Connection.Terrain
                : null;
            if (settings == null) {
                return null;
            }
            return TerrainGenerator.Shared(settings).LandTemperatureAt(feet.X, feet.Z);
        }

        /// <summary>
        /// Returns early once the panel exists, so the panel and hint are built only once.
        /// </summary>
        private void EnsureText() {
            if (_panel != null) {
                return;
            }

            if (_text != null) {
                _panel = _text.gameObject;
            } else {
                // A box behind the text, so the numbers read against the world's colours.
                _panel = CreateCornerPanel("Debug Panel", new RectOffset(12, 12, 8, 8));
                // Overflow on both axes stops long lines from wrapping or being clipped; the box's
                // size fitter grows around them instead.
                _text = GameFont.CreateText(_panel.transform, "Debug Text", UiPalette.BoneWhite, _fontSize);
                _text.horizontalOverflow = HorizontalWrapMode.Overflow;
                _text.verticalOverflow = VerticalWrapMode.Overflow;
            }

            // The key hint is its own box, so the shortcut stays on screen while the
            // overlay itself is hidden; Toggle swaps the two.
            _hint = CreateCornerPanel("Key Hint", new RectOffset(10, 10, 4, 4));
            Text hint = GameFont.CreateText(_hint.transform, "Key Hint Text", UiPalette.MutedText, _hintFontSize);
            hint.horizontalOverflow = HorizontalWrapMode.Overflow;
            // CreateText turns rich text off, so it is turned back on here for the colour tags in
            // KeyHint.
            hint.supportRichText = true;
            hint.text = KeyHint;
        }

        /// <summary>A translucent box in the top-left corner, growing with its text.</summary>
        private GameObject CreateCornerPanel(string name, RectOffset padding) {
            // Both boxes are created at the same corner; they can share it because SetVisible
            // shows only one at a time.
            var panel = new GameObject(
                name,
                typeof(RectTransform),
                typeof(Image),
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter));

            var rect = (RectTransform)panel.transform;
            rect.SetParent(transform, false);
            // Pivot and anchors at the top-left corner, so the anchored position (12, -12) places
            // the box 12 px right of and 12 px below that corner.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(12f, -12f);

            Image image = panel.GetComponent<Image>();
            image.color = UiPalette.Panel;
            // Not a raycast target, so the box never blocks clicks on whatever is under it.
            image.raycastTarget = false;

            VerticalLayoutGroup layout = panel.GetComponent<VerticalLayoutGroup>();
            layout.padding = padding;
            // The layout sizes the child text, and the fitter's preferred size makes the box
            // exactly the text plus the padding.
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;

            ContentSizeFitter fitter = panel.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            return panel;
        }
    }
}
