using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Reports;
using VoxelGame.UI;

namespace VoxelGame.App
{
    /// <summary>
    /// Drives the start screen between Singleplayer, Join Server and Exit,
    /// and launches the game scene with the chosen
    /// <see cref="GameLaunchRequest"/>.
    /// 
    /// Buttons are wired in code (<see cref="Awake"/> and the Configure
    /// methods), not via Inspector references.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// The longest player name the menu accepts, in characters.
        /// </summary>
        public const int MaxPlayerNameLength = 16;

        private const string AddressPreference = "VoxelGame.ServerAddress";
        private const string NamePreference = "VoxelGame.PlayerName";
        private const string DefaultPlayerName = "Player";

        /// <summary>
        /// Interprets the process launch options once, at the first menu load
        /// (<see cref="Start"/>); reloads of the menu scene do not connect
        /// again.
        /// </summary>
        private static bool s_commandLineHandled;

        /// <summary>
        /// Loads a scene by name.  The default calls
        /// <see cref="SceneManager.LoadScene(string)"/>; the MainMenu test
        /// replaces it, because loading scenes is not permitted inside Edit
        /// Mode tests.
        /// </summary>
        public Action<string> SceneLoader { get; set; } = SceneManager.LoadScene;

        /// <summary>
        /// Whether the address and the player name are remembered between two
        /// starts of the game (Player Prefs).  The MainMenu test turns it off,
        /// so a test does not rewrite what a player typed.
        /// </summary>
        public bool RememberSettings { get; set; } = true;

        [Header("Main Panel")]
        [SerializeField] private GameObject _mainPanel;
        [SerializeField] private Button _singlePlayerButton;
        [SerializeField] private Button _multiplayerButton;
        [SerializeField] private Button _quitButton;

        [SerializeField][Tooltip("Opens the report dialog as a bug report.")]
        private Button _reportBugButton;

        [SerializeField][Tooltip("Opens the report dialog as an idea.")]
        private Button _suggestButton;

        [SerializeField][Tooltip("The bug report and idea dialog.")]
        private ReportDialog _reportDialog;

        [SerializeField][Tooltip("Opens the settings window.")]
        private Button _settingsButton;

        [SerializeField][Tooltip(
            "The settings window: the volume, the view distance and the " +
            "frame rate limit.")]
        private SettingsWindow _settingsWindow;

        [Header("Multiplayer Panel")]
        [SerializeField] private GameObject _multiplayerPanel;

        [SerializeField]
        [Tooltip("host or host:port")]
        private InputField _addressField;

        [SerializeField] private InputField _nameField;
        [SerializeField] private Button _connectButton;
        [SerializeField] private Button _backButton;

        [Header("Singleplayer")]
        [SerializeField]
        [Tooltip(
            "The world list Singleplayer opens. Without it, Singleplayer " +
            "plays the default world at once.")]
        private WorldSelectMenu _worldSelect;

        [Header("Feedback")]
        [SerializeField] [Tooltip("Errors and the reason the last game ended.")]
        private Text _messageLabel;

        [SerializeField] [Tooltip(
            "Shows the game's version and build number (Application.version, " +
            "stamped by ClientBuilder).")]
        private Text _versionLabel;

        /// <summary>
        /// Whether the multiplayer panel is the one showing (the main one may
        /// be hidden).
        /// </summary>
        public bool IsMultiplayerPanelOpen =>
            _multiplayerPanel != null && _multiplayerPanel.activeSelf;

        /// <summary>
        /// The text of the message label, empty if none.
        /// </summary>
        public string Message => _messageLabel != null
            ? _messageLabel.text
            : string.Empty;

        /// <summary>
        /// Supplies the menu's panels, fields and buttons and rewires the
        /// buttons.
        /// </summary>
        public void Configure(GameObject mainPanel, Button singlePlayer,
            Button multiplayer, Button quit, GameObject multiplayerPanel,
            InputField address, InputField playerName, Button connect,
            Button back, Text message)
        {
            // Unwire before replacing the fields, so the old buttons lose their listeners.
            // Otherwise a button passed in again would get a second listener and fire twice.
            UnwireButtons();

            _mainPanel = mainPanel;
            _singlePlayerButton = singlePlayer;
            _multiplayerButton = multiplayer;
            _quitButton = quit;
            _multiplayerPanel = multiplayerPanel;
            _addressField = address;
            _nameField = playerName;
            _connectButton = connect;
            _backButton = back;
            _messageLabel = message;

            WireButtons();
        }

        /// <summary>
        /// The world list Singleplayer opens.
        /// </summary>
        public WorldSelectMenu WorldSelect
        {
            get => _worldSelect;
            set => _worldSelect = value;
        }

        /// <summary>
        /// Opens Singleplayer: the world list when there is one, otherwise
        /// (the menu alone, no scene) it plays the default world straight
        /// away.
        /// </summary>
        public void OpenSinglePlayer()
        {
            // With no world list, Singleplayer plays the default world at once: no world name, no
            // seed, Survival.
            if (_worldSelect == null)
            {
                PlaySinglePlayer(null, null);
                return;
            }

            ShowMessage(null);
            // main: false hides both panels. Because neither main nor multiplayer is set,
            // ShowPanel leaves the world list alone, and the list then opens over an empty screen.
            ShowPanel(multiplayer: false, main: false);
            _worldSelect.Open();
        }

        /// <summary>
        /// Plays Singleplayer: loads the game with the named world (the
        /// default one when none is named); a new world takes the given seed
        /// and mode.
        /// </summary>
        public void PlaySinglePlayer(string worldName,
            int? newWorldSeed,
            GameMode newWorldMode = GameMode.Survival)
        {
            Launch(GameLaunchRequest.SinglePlayer(
                worldName, newWorldSeed, newWorldMode));
        }

        /// <summary>
        /// Switches to the address panel. Called by the "Join Server"
        /// button via <see cref="UiButtons.Bind(Button, UnityEngine.Events.UnityAction, bool)"/>.
        /// </summary>
        public void ShowMultiplayer()
        {
            ShowPanel(multiplayer: true);
        }

        /// <summary>
        /// Switches back to the main buttons.
        /// </summary>
        public void ShowMainButtons()
        {
            ShowPanel(multiplayer: false);
        }

        /// <summary>
        /// Reads address and name from the fields, remembers them and
        /// starts the game as a client of the named server.
        /// </summary>
        public void Connect()
        {
            string address = _addressField != null
                ? _addressField.text
                : string.Empty;

            // 7777 is the port when the text has no ":port". The error is a text key, so it goes
            // through Texts.Get before it is shown.
            if (!ServerAddress.TryParse(address, 7777,
                out string host, out int port, out string error))
            {
                ShowMessage(Texts.Get(error));
                return;
            }

            // The name is cleaned only once the address is accepted, so a refused address stores
            // nothing.
            string playerName = CleanPlayerName(
                _nameField != null ? _nameField.text : null);

            // The trimmed text as typed is stored, not the parsed host and port, so the field
            // comes back the way the player wrote it. For example, " localhost:7000 " is stored as
            // "localhost:7000".
            if (RememberSettings)
            {
                PlayerPrefs.SetString(AddressPreference, address.Trim());
                PlayerPrefs.SetString(NamePreference, playerName);
                // Save writes the prefs now, before the scene load, so they last even if the game
                // ends before Unity would save them.
                PlayerPrefs.Save();
            }

            Launch(GameLaunchRequest.JoinServer(host, port, playerName));
        }

        /// <summary>
        /// Quits the application.
        /// </summary>
        public void Quit()
        {
            Application.Quit();
        }

        /// <summary>
        /// Supplies the report buttons and the dialog and rewires the
        /// buttons.
        /// </summary>
        public void ConfigureReports(Button reportBug, Button suggest,
            ReportDialog dialog)
        {
            UnwireButtons();
            _reportBugButton = reportBug;
            _suggestButton = suggest;
            _reportDialog = dialog;
            WireButtons();
        }

        /// <summary>
        /// Opens the report window as a bug report.
        /// </summary>
        public void ReportBug()
        {
            OpenReport(ReportKind.Bug);
        }

        /// <summary>
        /// Opens the report window as an idea for the game.
        /// </summary>
        public void Suggest()
        {
            OpenReport(ReportKind.Enhancement);
        }

        private void OpenReport(ReportKind kind)
        {
            if (_reportDialog != null)
            {
                _reportDialog.Open(kind, null);
            }
        }

        /// <summary>
        /// Supplies the settings button and window and rewires the buttons,
        /// like <see cref="ConfigureReports"/> does.
        /// </summary>
        public void ConfigureSettings(Button settings, SettingsWindow window)
        {
            UnwireButtons();
            _settingsButton = settings;
            _settingsWindow = window;
            WireButtons();
        }

        /// <summary>
        /// Opens the settings window.
        /// </summary>
        public void OpenSettings()
        {
            if (_settingsWindow != null)
            {
                _settingsWindow.Open(null);
            }
        }

        /// <summary>
        /// The name a player last typed, from an earlier start of the game; null
        /// if they have never joined.
        /// </summary>
        public static string RememberedPlayerName()
        {
            // HasKey tells a name never saved apart from one that was saved, so callers get null
            // instead of a fallback.
            return PlayerPrefs.HasKey(NamePreference)
                ? PlayerPrefs.GetString(NamePreference)
                : null;
        }

        /// <summary>
        /// The name a player carries, kept to what the form accepts:
        /// surrounding white space, hidden characters
        /// (<see cref="GameProtocol.IsHiddenCharacter"/>) and a stray half of
        /// a surrogate pair are dropped (a whole pair survives), and at most
        /// <see cref="MaxPlayerNameLength"/> characters of what is left are
        /// kept (<see cref="GameProtocol.CutWhole"/>).  A name with nothing
        /// visible left becomes the default name.
        /// </summary>
        public static string CleanPlayerName(string name)
        {
            StringBuilder kept = new StringBuilder();
            // Null counts as no name. Trimming first keeps outer spaces from using up the length
            // limit.
            string text = (name ?? string.Empty).Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char character = text[i];
                if (GameProtocol.IsHiddenCharacter(character)) continue;
                // A surrogate is kept only if it starts a pair at i or ends the pair that starts
                // at i - 1. A lone high or low half is dropped, and both halves of a whole pair
                // stay.
                if (char.IsSurrogate(character) && !char.IsSurrogatePair(text, i)
                    && (i == 0 || !char.IsSurrogatePair(text, i - 1)))
                {
                    continue;
                }

                kept.Append(character);
            }

            // Trim again after the cut, since the cut can end on a space. For example,
            // "abcdefghijklmno xyz" cut to 16 gives "abcdefghijklmno ", which trims to 15
            // characters.
            string cleaned = GameProtocol.CutWhole(
                kept.ToString(), MaxPlayerNameLength).Trim();

            // A name that is empty, or hidden characters only, becomes "Player", so a blank name
            // is never sent.
            return GameProtocol.HasVisibleCharacter(cleaned)
                ? cleaned : DefaultPlayerName;
        }

        /// <summary>
        /// How the game calls itself: "Voxineer " followed by the display name
        /// of the build numbering (<see cref="BuildVersion.DisplayName"/>), as
        /// written on the menu.
        /// </summary>
        public static string VersionText(string applicationVersion)
        {
            return "Voxineer " + BuildVersion.Parse(applicationVersion).DisplayName;
        }

        /// <summary>
        /// Acts on the process launch options
        /// (<see cref="LaunchArguments"/>): a fingerprint run starts at once;
        /// a flood benchmark or a flood arena launches at once; a name the
        /// options carry fills the name field; an address the options carry
        /// opens the multiplayer panel and connects (the name field must be
        /// filled before, which is why the two come in one). Called once, at
        /// the first menu load (<see cref="Start"/>).
        /// </summary>
        public void ApplyLaunchArguments(LaunchArguments arguments)
        {
            // The three special runs are checked in this order, and each returns at once, so name
            // and address options are ignored for them.
            if (arguments.WritesGenerationFingerprints)
            {
                StartCoroutine(WriteGenerationFingerprints());
                return;
            }

            if (arguments.FloodBenchmarkSeconds.HasValue)
            {
                Launch(FloodBenchmark.Begin(
                    arguments.FloodBenchmarkSeconds.Value,
                    arguments.FloodBenchmarkScenario,
                    arguments.WaterThreads,
                    arguments.FloodBenchmarkSaveFolder,
                    arguments.FrameRate));
                return;
            }

            if (arguments.FloodArenaScenario != null)
            {
                Launch(FloodBenchmark.BeginArena(arguments.FloodArenaScenario));
                return;
            }

            // The name must be in the field before Connect, because Connect reads the field, not
            // the options.
            if (arguments.PlayerName != null && _nameField != null)
            {
                _nameField.text = arguments.PlayerName;
            }

            if (arguments.ConnectAddress == null)
            {
                return;
            }

            // Connect reads the address from the field too.
            if (_addressField != null)
            {
                _addressField.text = arguments.ConnectAddress;
            }

            // The panel opens first, so a refused address leaves the player on it with the error
            // showing.
            ShowMultiplayer();
            Connect();
        }

        private void Awake()
        {
            // Wires the Inspector-assigned buttons. The Configure methods unwire and rewire when
            // the buttons change, and OnDestroy unwires.
            WireButtons();
        }

        private static IEnumerator WriteGenerationFingerprints()
        {
            Stopwatch watch = Stopwatch.StartNew();

            // The work runs on the thread pool while the loop yields one frame at a time, so the
            // main thread keeps running frames until the task finishes.
            Task<IReadOnlyList<(string name, string fingerprint)>> taking =
                Task.Run(() => GenerationFingerprints.All());

            while (!taking.IsCompleted)
            {
                yield return null;
            }

            StringBuilder report = new StringBuilder();

            report.AppendLine(
                $"Voxineer generation fingerprints, {DateTime.Now:yyyy-MM-dd HH:mm}, " +
                $"{Application.version}, ran under {FloodBenchmark.Runtime}, " +
                "taken in " + watch.Elapsed.TotalSeconds.ToString(
                    "F0", CultureInfo.InvariantCulture) + " s");

            report.AppendLine(
                "The golden values of Core/Tests/CrossRuntimeDeterminismTests.cs, in its order:");

            // A failure goes into the report instead of being thrown, so the file is still written
            // and the application still quits. GetBaseException unwraps the AggregateException the
            // task holds.
            if (taking.IsFaulted)
            {
                report.AppendLine("failed: " + taking.Exception.GetBaseException());
            }
            else
            {
                foreach ((string name, string value) in taking.Result)
                {
                    report.AppendLine(name + ": " + value);
                }
            }

            // Same file name on every run, so each run overwrites the last one.
            File.WriteAllText(
                Path.Combine(Application.persistentDataPath, "generation-fingerprints.txt"),
                report.ToString());

            UnityEngine.Debug.Log("[Generation fingerprints] " + report);

            Application.Quit();
        }

        private void Start()
        {
            // The cursor is freed because the game scene can leave it locked and hidden when it
            // returns here.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            if (_addressField != null)
            {
                // "localhost" is shown when nothing is remembered or remembering is off.
                _addressField.text = RememberSettings
                    ? PlayerPrefs.GetString(AddressPreference, "localhost")
                    : "localhost";
            }

            if (_nameField != null)
            {
                // The field's limit matches MaxPlayerNameLength, so it never takes more than
                // CleanPlayerName keeps.
                _nameField.characterLimit = MaxPlayerNameLength;
                _nameField.text = RememberSettings
                    ? PlayerPrefs.GetString(NamePreference, DefaultPlayerName)
                    : DefaultPlayerName;
            }

            if (_versionLabel != null)
            {
                _versionLabel.text = VersionText(Application.version);
            }

            ShowPanel(multiplayer: false);
            // A null or empty message hides the label.
            ShowMessage(GameLaunch.TakeMenuMessage());

            // The flag is static, so it survives menu scene reloads; returning from a game never
            // runs the launch options again.
            if (!s_commandLineHandled)
            {
                s_commandLineHandled = true;
                ApplyLaunchArguments(LaunchArguments.OfThisProcess());
            }
        }

        private void OnDestroy()
        {
            UnwireButtons();
        }

        private void Launch(GameLaunchRequest request)
        {
            // The request is handed over before the scene load starts.
            GameLaunch.Request(request);
            SceneLoader("VoxelWorld");
        }

        /// <summary>
        /// The main panel shows only when main is set and multiplayer is not. The world list is
        /// hidden whenever either panel shows; (false, false) hides both panels and leaves the list
        /// as it is.
        /// </summary>
        private void ShowPanel(bool multiplayer, bool main = true)
        {
            if (_mainPanel != null)
            {
                _mainPanel.SetActive(main && !multiplayer);
            }

            if (_multiplayerPanel != null)
            {
                _multiplayerPanel.SetActive(multiplayer);
            }

            if (_worldSelect != null && (main || multiplayer))
            {
                _worldSelect.Hide();
            }

            if (multiplayer && _addressField != null)
            {
                _addressField.Select();
            }
        }

        /// <summary>
        /// Shows a message (error or reason the last game ended).
        /// </summary>
        public void ShowMessage(string message)
        {
            if (_messageLabel == null)
            {
                return;
            }

            // Null becomes empty text, and the label is hidden whenever there is nothing to show.
            _messageLabel.text = message ?? string.Empty;
            _messageLabel.gameObject.SetActive(
                !string.IsNullOrEmpty(message));
        }

        // Buttons are wired in code, not via the Inspector: code listeners
        // are plain delegates, added and removed together.

        private void WireButtons()
        {
            SetListeners(add: true);
        }

        private void UnwireButtons()
        {
            SetListeners(add: false);
        }

        /// <summary>
        /// Adding and removing go through the same list, so an unwire takes off exactly what the
        /// last wire put on.
        /// </summary>
        private void SetListeners(bool add)
        {
            UiButtons.Bind(_singlePlayerButton, OpenSinglePlayer, add);
            UiButtons.Bind(_multiplayerButton, ShowMultiplayer, add);
            UiButtons.Bind(_quitButton, Quit, add);
            UiButtons.Bind(_reportBugButton, ReportBug, add);
            UiButtons.Bind(_suggestButton, Suggest, add);
            UiButtons.Bind(_settingsButton, OpenSettings, add);
            UiButtons.Bind(_connectButton, Connect, add);
            UiButtons.Bind(_backButton, ShowMainButtons, add);
        }
    }
}
