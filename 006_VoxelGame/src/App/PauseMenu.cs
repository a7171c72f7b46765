using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelGame.Reports;
using VoxelGame.UI;

namespace VoxelGame.App
{
    /// <summary>
    /// Pause overlay shown over the game: takes Escape (or the gamepad Start)
    /// and offers continuing, leaving the game for the main menu and quitting.
    /// Whether it pauses the game depends on the connection
    /// (<see cref="GameBootstrap.CurrentConnectionMode"/>):
    /// singleplayer pauses time completely (Time.timeScale = 0), while on a
    /// server connection the game keeps running and the title shows the
    /// online variant. It remembers the time scale it found and restores it
    /// when the menu closes or leaves.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PauseMenu : MonoBehaviour, IModalWindow
    {
        [SerializeField] [Tooltip("Shown while the menu is open.")]
        private GameObject _panel;

        [SerializeField] private Button _resumeButton;
        [SerializeField] private Button _mainMenuButton;
        [SerializeField] private Button _quitButton;

        [SerializeField] [Tooltip("Opens the report dialog as a bug report.")]
        private Button _reportBugButton;

        [SerializeField] [Tooltip("Opens the report dialog as an idea.")]
        private Button _suggestButton;

        [SerializeField] [Tooltip(
            "The bug report and idea dialog; this menu comes back when it " +
            "closes.")]
        private ReportDialog _reportDialog;

        [SerializeField] [Tooltip("Opens the settings window.")]
        private Button _settingsButton;

        [SerializeField] [Tooltip(
            "The settings window; this menu comes back when it closes.")]
        private SettingsWindow _settingsWindow;

        [Header("Scene")]
        [SerializeField] private GameBootstrap _bootstrap;

        [SerializeField]
        [Tooltip("Lets one window open at a time and silences the player while one is.")]
        private ModalWindows _modals;

        private InputAction _toggleAction;
        /// <summary>
        /// Null means the connection decides; any set value overrides it.
        /// </summary>
        private bool? _pausesTheGame;
        private bool _pausedTime;
        private LocalizedLabel _title;

        /// <summary>
        /// Whether the menu is currently shown.
        /// </summary>
        public bool IsOpen => _panel != null && _panel.activeSelf;

        /// <summary>
        /// Whether opening the menu pauses time. Without an explicit value the
        /// connection decides (<see cref="GameBootstrap.CurrentConnectionMode"/>):
        /// singleplayer pauses, a server connection does not.
        /// </summary>
        public bool PausesTheGame
        {
            // With no bootstrap, the menu does not pause.
            get => _pausesTheGame ?? (_bootstrap != null &&
                _bootstrap.CurrentConnectionMode ==
                    GameBootstrap.ConnectionMode.SinglePlayer);
            set => _pausesTheGame = value;
        }

        /// <summary>
        /// Whether the menu is currently holding the time scale at zero.
        /// </summary>
        public bool IsGamePaused => _pausedTime;

        /// <summary>
        /// Supplies the references the running scene's setup built, rewires
        /// the buttons and re-applies the open state.
        /// </summary>
        public void Configure(GameObject panel, Button resume,
            Button mainMenu, Button quit, GameBootstrap bootstrap,
            ModalWindows modals)
        {
            SetListeners(add: false);
            _panel = panel;
            _resumeButton = resume;
            _mainMenuButton = mainMenu;
            _quitButton = quit;
            _bootstrap = bootstrap;
            _modals = modals;
            SetListeners(add: true);

            // Re-applies the current state with the new panel and ModalWindows, so the hold and
            // the pause match what is showing.
            SetOpen(IsOpen);
        }

        /// <summary>
        /// Opens the menu and pauses the game when
        /// <see cref="PausesTheGame"/> says so.
        /// </summary>
        public void Open()
        {
            SetOpen(true);
        }

        /// <summary>
        /// Hides the menu and gives time back; what the Resume button does.
        /// </summary>
        public void Resume()
        {
            SetOpen(false);
        }

        /// <summary>
        /// Shuts the window, like <see cref="Resume"/>.
        /// </summary>
        public void Close()
        {
            Resume();
        }

        /// <summary>
        /// Opens the menu when it is closed, closes it when it is open.
        /// </summary>
        public void Toggle()
        {
            SetOpen(!IsOpen);
        }

        /// <summary>
        /// Gives time back first, then asks the scene to come down; what the
        /// Main Menu button does.
        /// </summary>
        public void LeaveToMainMenu()
        {
            // Time comes back before the scene is asked to leave, so the main menu never starts at
            // time scale 0.
            PauseTime(false);

            if (_bootstrap != null)
            {
                _bootstrap.LeaveToMainMenu();
            }
        }

        /// <summary>
        /// Quits the application; what the Quit button does.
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
            SetListeners(add: false);
            _reportBugButton = reportBug;
            _suggestButton = suggest;
            _reportDialog = dialog;
            SetListeners(add: true);
        }

        /// <summary>
        /// Supplies the settings button and window and rewires the buttons,
        /// like <see cref="ConfigureReports"/> does.
        /// </summary>
        public void ConfigureSettings(Button settings, SettingsWindow window)
        {
            SetListeners(add: false);
            _settingsButton = settings;
            _settingsWindow = window;
            SetListeners(add: true);
        }

        /// <summary>
        /// Opens the report window as a bug report. The menu panel steps back
        /// while the dialog is up, so the game stays paused underneath and
        /// closing the dialog brings it back.
        /// </summary>
        public void ReportBug()
        {
            OpenReport(ReportKind.Bug);
        }

        /// <summary>
        /// Opens the report window as an idea for the game; steps back like
        /// <see cref="ReportBug"/>.
        /// </summary>
        public void Suggest()
        {
            OpenReport(ReportKind.Enhancement);
        }

        /// <summary>
        /// Opens the settings window, steps the menu panel back like the
        /// report window does (the game stays paused underneath) and brings
        /// the menu back when it closes.
        /// </summary>
        public void OpenSettings()
        {
            if (_settingsWindow == null)
            {
                return;
            }

            // Hides the panel and releases the hold so the settings window can take it, but keeps
            // time at 0. Passing Open reopens this menu when settings closes; that pause call then
            // finds time already paused and changes nothing.
            SetOpen(false, keepPaused: true);
            _settingsWindow.Open(Open);
        }

        private void OpenReport(ReportKind kind)
        {
            if (_reportDialog == null)
            {
                return;
            }

            // Same as OpenSettings: the hold goes to the dialog, and time stays paused.
            SetOpen(false, keepPaused: true);
            _reportDialog.Open(kind, Open);
        }

        /// <summary>
        /// What Escape does to the game's one open window: whatever window is
        /// open closes, or failing that the pause menu opens.
        /// </summary>
        public void HandleEscape()
        {
            if (_modals == null)
            {
                Toggle();
                return;
            }

            if (!_modals.CloseCurrent())
            {
                Open();
            }
        }

        private void Awake()
        {
            // Created in Awake because OnEnable, which runs right after, enables it. It fires on
            // Escape and the gamepad Start button.
            _toggleAction = CodeInputActions.Button(
                "Pause",
                OnTogglePerformed,
                "<Keyboard>/escape",
                "<Gamepad>/start");

            SetListeners(add: true);
        }

        private void Start()
        {
            // A panel left active in the scene is shut at start, which also releases any hold and
            // any pause.
            SetOpen(false);
        }

        private void OnEnable()
        {
            _toggleAction.Enable();
        }

        private void OnDisable()
        {
            _toggleAction.Disable();

            // Never leave the whole game frozen behind a deactivated object.
            PauseTime(false);
        }

        private void OnDestroy()
        {
            // Clear the time scale even while the scene unloads, so the
            // next scene never starts frozen.
            PauseTime(false);

            SetListeners(add: false);
            // Unsubscribe before Dispose, so the disposed action holds no reference to this menu.
            _toggleAction.performed -= OnTogglePerformed;
            _toggleAction.Dispose();
        }

        private void OnTogglePerformed(
            InputAction.CallbackContext context)
        {
            HandleEscape();
        }

        private void SetOpen(bool open, bool keepPaused = false)
        {
            // When another window holds the game, nothing changes: the panel stays hidden and time
            // is not touched.
            if (open
                && _modals != null
                && !_modals.TryOpen(this))
            {
                // Another window already holds the game; this one stays shut.
                return;
            }

            if (open)
            {
                ShowTitle();
            }

            if (_panel != null)
            {
                _panel.SetActive(open);
            }

            // The hold is released only after the panel is hidden.
            if (!open && _modals != null)
            {
                _modals.NotifyClosed(this);
            }

            if (open)
            {
                // Singleplayer pauses time; on a server connection the clock
                // runs for the others.
                PauseTime(PausesTheGame);
            }
            else if (!keepPaused)
            {
                PauseTime(false);
            }
        }

        private void PauseTime(bool pause)
        {
            // Repeat calls do nothing, so a second pause cannot overwrite the saved scale with 0.
            // For example, at scale 0.5, pause saves 0.5 and sets 0, and unpause restores 0.5.
            if (pause == _pausedTime)
            {
                return;
            }

            _pausedTime = pause;

            if (pause)
            {
                _scaleBeforePause = Time.timeScale;
            }

            Time.timeScale = pause ? 0f : _scaleBeforePause;
        }

        private float _scaleBeforePause = 1f;

        /// <summary>
        /// Sets the title to the offline or the online text; the connection is
        /// only known when the menu opens. Finds the title label among the
        /// panel's children the first time.
        /// </summary>
        private void ShowTitle()
        {
            if (_title == null && _panel != null)
            {
                foreach (LocalizedLabel label in
                         _panel.GetComponentsInChildren<LocalizedLabel>(true))
                {
                    // Either key matches, because the label may already carry the online key from
                    // an earlier opening.
                    if (label.Key == "pause.title"
                        || label.Key == "pause.title_online")
                    {
                        _title = label;
                        break;
                    }
                }
            }

            if (_title != null)
            {
                _title.Set(PausesTheGame ? "pause.title" : "pause.title_online", true);
            }
        }

        private void SetListeners(bool add)
        {
            UiButtons.Bind(_resumeButton, Resume, add);
            UiButtons.Bind(_mainMenuButton, LeaveToMainMenu, add);
            UiButtons.Bind(_quitButton, Quit, add);
            UiButtons.Bind(_reportBugButton, ReportBug, add);
            UiButtons.Bind(_suggestButton, Suggest, add);
            UiButtons.Bind(_settingsButton, OpenSettings, add);
        }
    }
}
