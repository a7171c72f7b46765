using Texts = VoxelGame.App.GameTexts;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Net;
using VoxelGame.Player;
using CoreConversions = VoxelGame.World.CoreConversions;

namespace VoxelGame.UI
{
    /// <summary>
    /// The debug screen (F3): a small panel in the corner with the game's numbers.
    /// Each on-screen line is a short label with its number after it, because a bare number tells
    /// no one what it is. It is off until F3 opens it; the only thing left on screen is one line
    /// telling how to get back to here.
    ///
    /// The lines are gathered and laid out by <see cref="DebugInfoText"/>, so a test can read the
    /// same lines the player sees.
    /// The panel and its text are created in code when none is given, like the HUD.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DebugOverlay : MonoBehaviour
    {
        /// <summary>How often the numbers change; reading the frame rate more often just flickers.</summary>
        private const float RefreshSeconds = 0.25f;

        /// <summary>
        /// Without a bootstrap, only the version and frame numbers are real; everything else keeps
        /// the defaults set in Collect.
        /// </summary>
        [SerializeField]
        [Tooltip("Where everything the overlay shows comes from.")]
        private GameBootstrap _bootstrap;

        [SerializeField]
        [Tooltip("Optional. Created in code when empty.")]
        private Text _text;

        [SerializeField]
        [Min(8)]
        [Tooltip("Font size of a text created in code.")]
        private int _fontSize = 22;

        [SerializeField]
        [Tooltip("Shown as soon as the game starts; F3 shows and hides it.")]
        private bool _visibleAtStart;

        [SerializeField]
        [Min(8)]
        [Tooltip("Font size of the key hint shown while the overlay is hidden.")]
        private int _hintFontSize = 16;

        /// <summary>
        /// The window equals the refresh interval, so each closed window is what triggers a refresh
        /// in Update.
        /// </summary>
        private readonly FrameRateCounter _frameRate = new FrameRateCounter(RefreshSeconds);
        private readonly StringBuilder _builder = new StringBuilder(1024);
        private InputAction _toggleAction;
        private GameObject _panel;
        private GameObject _hint;

        /// <summary>
        /// The key hint shown while the overlay is hidden, so every per-action screen starts with the
        /// keys that get from one to another.
        /// </summary>
        public static string KeyHint => $"<color=#F97316>F1</color> {Texts.Get("hud.help_key")}     <color=#F97316>F3</color> {Texts.Get("hud.debug_key")}     <color=#F97316>F5</color> {Texts.Get("hud.view_key")}";

        /// <summary>Whether the numbers panel is showing (as opposed to the key hint).</summary>
        public bool IsVisible => _panel != null && _panel.activeSelf;

        /// <summary>Whether the key hint is on screen.</summary>
        public bool IsHintVisible => _hint != null && _hint.activeSelf;

        /// <summary>The text on screen (empty until <see cref="Refresh"/> has run with a bootstrap).</summary>
        public string CurrentText => _text != null ? _text.text : string.Empty;

        public GameBootstrap Bootstrap
        {
            get => _bootstrap;
            set => _bootstrap = value;
        }

        /// <summary>
        /// EnsureText runs first because this can be called before Awake, for example from a test.
        /// The panel and the hint are always set opposite to each other.
        /// </summary>
        public void SetVisible(bool visible)
        {
            EnsureText();
            _panel.SetActive(visible);
            _hint.SetActive(!visible);
            if (visible)
            {
                // Refreshing on show avoids showing stale text until the next window closes, up to
                // a quarter second later.
                Refresh();
            }
        }

        public void Toggle()
        {
            SetVisible(!IsVisible);
        }

        /// <summary>
        /// Fill the text from the game's current state right now.
        /// Public so a test can read the overlay without waiting for the update-driven path.
        /// </summary>
        public void Refresh()
        {
            EnsureText();
            DebugInfoText.Snapshot snapshot = Collect();
            DebugInfoText.Write(_builder, snapshot);
            _text.text = _builder.ToString();
        }

        private void Awake()
        {
            // Created in Awake so it exists before OnEnable enables it.
            _toggleAction = CodeInputActions.Button("Debug Overlay", OnTogglePerformed, "<Keyboard>/f3", "<Gamepad>/select");
            EnsureText();
            _panel.SetActive(_visibleAtStart);
            _hint.SetActive(!_visibleAtStart);
        }

        private void OnEnable()
        {
            _toggleAction.Enable();
        }

        private void OnDisable()
        {
            _toggleAction.Disable();
        }

        private void OnDestroy()
        {
            // Unsubscribed before Dispose so the handler is not left on the action.
            _toggleAction.performed -= OnTogglePerformed;
            _toggleAction.Dispose();
        }

        private void OnTogglePerformed(InputAction.CallbackContext context)
        {
            Toggle();
        }

        private void Update()
        {
            // AddFrame goes first so the counter is fed every frame even while hidden, and opening
            // the panel shows a current window.
            if (_frameRate.AddFrame(Time.unscaledDeltaTime) && IsVisible)
            {
                Refresh();
            }
        }

        private DebugInfoText.Snapshot Collect()
        {
            // PingMs -1 hides the ping line unless a server connection sets it.
            var snapshot = new DebugInfoText.Snapshot
            {
                Version = MainMenu.VersionText(Application.version),
                FramesPerSecond = _frameRate.FramesPerSecond,
                AverageFrameMilliseconds = _frameRate.AverageMilliseconds,
                SlowestFrameMilliseconds = _frameRate.SlowestMilliseconds,
                View = "-",
                TargetName = string.Empty,
                Connection = "Not connected",
                PingMs = -1,
            };
            if (_bootstrap == null)
            {
                return snapshot;
            }

            PlayerMotor motor = _bootstrap.Player;
            if (motor != null)
            {
                snapshot.Position = motor.State.Position;
                snapshot.Velocity = motor.State.Velocity;
                snapshot.IsGrounded = motor.IsGrounded;
                snapshot.IsFlying = motor.IsFlying;
                snapshot.YawDegrees = motor.ViewYawDegrees;
                snapshot.UnconfirmedInputs = motor.UnconfirmedInputs;

                // A target is shown only when a BlockInteractor sits on the motor's own object;
                // its name is "?" while there is no world.
                if (motor.TryGetComponent(out BlockInteractor interactor) && interactor.HasTarget)
                {
                    snapshot.HasTarget = true;
                    snapshot.TargetBlock = interactor.Target.Block;
                    snapshot.TargetNormal = interactor.Target.Normal;
                    snapshot.TargetName = _bootstrap.World != null ? SlotDisplay.BlockName(_bootstrap.World.Content, _bootstrap.World.GetBlock(CoreConversions.ToVector3Int(interactor.Target.Block))) : "?";
                }
            }

            PlayerCamera camera = _bootstrap.PlayerCamera;
            if (camera != null)
            {
                snapshot.PitchDegrees = camera.Pitch;
                snapshot.View = camera.View == PlayerCamera.ViewMode.FirstPerson ? "first person" : "third person";
            }

            if (_bootstrap.World != null)
            {
                snapshot.LoadedChunks = _bootstrap.World.LoadedChunkCount;
                snapshot.PendingChunks = _bootstrap.World.PendingChunkCount;
                snapshot.ChunksAsked = _bootstrap.World.RequestsInFlight;
                snapshot.ChunksToDraw = _bootstrap.World.ChunksWaitingToBeDrawn;
                if (motor != null)
                {
                    // At the eyes, which is where the camera is; the player's body alone could sit in an
                    // unlit ceiling and under a clear sky at the same time.
                    UnityEngine.Vector3Int eyeBlock = CoreConversions.ToVector3Int(VoxelMath.WorldToBlock(motor.State.Position + new System.Numerics.Vector3(0f, GameConnections.MovementOrDefault(_bootstrap.Connection).EyeHeight, 0f)));
                    snapshot.Light = _bootstrap.World.GetLight(eyeBlock);
                    // The state is read only for water, so WaterAtEyes stays null for any other
                    // block.
                    if (_bootstrap.World.GetBlock(eyeBlock) == BlockIds.Water)
                    {
                        snapshot.WaterAtEyes = _bootstrap.World.GetState(CoreConversions.ToBlockPos(eyeBlock));
                    }
                }
            }

            if (_bootstrap.DroppedItems != null)
            {
                snapshot.Items = _bootstrap.DroppedItems.ItemCount;
            }

            if (_bootstrap.RemotePlayers != null)
            {
                snapshot.OtherPlayers = _bootstrap.RemotePlayers.AvatarCount;
            }

            if (_bootstrap.DayNight != null)
            {
                snapshot.TimeOfDay = _bootstrap.DayNight.TimeOfDay;
            }

            // The mode is shown only while connected, so a connecting client has no Mode line.
            if (_bootstrap.Connection != null && _bootstrap.Connection.IsConnected)
            {
                snapshot.Mode = _bootstrap.Connection.LocalPlayerMode;
            }

            if (_bootstrap.CurrentConnectionMode == GameBootstrap.ConnectionMode.SinglePlayer && _bootstrap.Host != null)
            {
                snapshot.Connection = $"Single player, world \"{_bootstrap.Host.WorldName}\"";
                // A null Terrain leaves Seed null, so the seed is left off.
                snapshot.Seed = _bootstrap.Host.Terrain?.Seed;
            }
            else if (_bootstrap.CurrentConnectionMode == GameBootstrap.ConnectionMode.JoinServer && _bootstrap.Remote != null)
            {
                snapshot.Connection = $"{(_bootstrap.Remote.IsConnected ? "Server " : "Connecting to ")}{_bootstrap.ServerEndPoint}";
                snapshot.Seed = _bootstrap.Remote.Terrain?.Seed;
                // Clamped at zero, so a joined server always shows a ping line, even before a
                // round trip has been measured.
                snapshot.PingMs = Mathf.Max(0, _bootstrap.Remote.PingMs);
            }

            return snapshot;
        }

        private void EnsureText()
        {
            // Creation runs once; a non-null panel means the hint exists too.
            if (_panel != null)
            {
                return;
            }

            if (_text != null)
            {
                // A given text is its own panel, so showing and hiding toggle the text object
                // itself.
                _panel = _text.gameObject;
            }
            else
            {
                _panel = CreateCornerPanel("Debug Panel", new RectOffset(12, 12, 8, 8));
                _text = GameFont.CreateText(_panel.transform, "Debug Text", UiPalette.BoneWhite, _fontSize);
                // Overflow keeps long lines from being wrapped or cut; the panel's fitter grows to
                // fit them.
                _text.horizontalOverflow = HorizontalWrapMode.Overflow;
                _text.verticalOverflow = VerticalWrapMode.Overflow;
            }

            // The hint is always built in code, even when a text was given.
            _hint = CreateCornerPanel("Key Hint", new RectOffset(10, 10, 4, 4));
            Text hintText = GameFont.CreateText(_hint.transform, "Key Hint Text", UiPalette.MutedText, _hintFontSize);
            hintText.horizontalOverflow = HorizontalWrapMode.Overflow;
            // CreateText turns rich text off, and the hint needs it back on for its colour tags.
            hintText.supportRichText = true;
            hintText.text = KeyHint;
        }

        /// <summary>One panel in the top-left corner, sized to its content.</summary>
        private GameObject CreateCornerPanel(string name, RectOffset padding)
        {
            var panel = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            var rect = (RectTransform)panel.transform;
            rect.SetParent(transform, false);
            // Pivot and anchors at the top-left, so the offset puts the panel 12 units in from the
            // corner and it grows right and down.
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(12f, -12f);

            var background = panel.GetComponent<Image>();
            background.color = UiPalette.Panel;
            // Not a raycast target, so the panel never catches clicks meant for the game.
            background.raycastTarget = false;

            var layout = panel.GetComponent<VerticalLayoutGroup>();
            layout.padding = padding;
            // The layout sizes the children without stretching them, so with the fitter's
            // preferred size the panel hugs its text plus padding.
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;

            var fitter = panel.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return panel;
        }
    }
}
