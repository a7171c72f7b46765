/*
 * Drives a world picker over a WorldLibrary. The list panel shows one row per saved world, and
 * three dialogs create, delete or rename a world; ShowOnly activates one of the four panels and
 * deactivates the rest. Refresh rebuilds the cached world list and its rows in matching order, and
 * Select keeps SelectedWorld, the row colours and the usability of the Play, Delete and Rename
 * buttons in step. Button handlers are attached in Awake and detached in OnDestroy, and Configure
 * and ConfigureRename unbind and rebind them around swapping references. Playing and creating are
 * handed to MainMenu, and errors go to its message area or to the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.Localization;
using VoxelGame.Networking;
using VoxelGame.UI;

namespace VoxelGame.App {
    /// <summary>Lists the saved worlds and the panels that create, delete and play them.</summary>
    [DisallowMultipleComponent]
    public sealed class WorldSelectMenu : MonoBehaviour {
        [Header("World List")]
        [SerializeField] private GameObject _listPanel;
        [SerializeField, Tooltip("Receives one row per world (e.g. the content of a scroll view).")]
        private RectTransform _listContent;
        /// <summary>
        /// Refresh deactivates the template itself and clones it into the list content, or into the
        /// template's own parent when no content is set.
        /// </summary>
        [SerializeField, Tooltip("Copied once per world. Kept inactive. Its first Text child shows the world.")]
        private Button _rowTemplate;
        [SerializeField, Tooltip("Shown when there are no worlds yet.")] private Text _emptyLabel;
        [SerializeField] private Button _playButton;
        [SerializeField] private Button _newButton;
        [SerializeField] private Button _deleteButton;
        [SerializeField] private Button _backButton;
        [Header("New World")]
        [SerializeField] private GameObject _newWorldPanel;
        [SerializeField] private InputField _nameField;
        [SerializeField, Tooltip("Optional: a number, or any text. Empty picks a random seed.")]
        private InputField _seedField;
        [SerializeField, Tooltip("Card that picks survival for the new world; its own Image is the card's frame.")]
        private Button _survivalCard;
        [SerializeField, Tooltip("Card that picks sandbox for the new world; its Image is the card's frame.")]
        private Button _sandboxCard;
        [SerializeField] private Button _createButton;
        [SerializeField] private Button _cancelCreateButton;
        [Header("Delete")]
        [SerializeField] private GameObject _deletePanel;
        [SerializeField] private Text _deleteQuestion;
        [SerializeField] private Button _confirmDeleteButton;
        [SerializeField] private Button _cancelDeleteButton;
        [Header("Rename")]
        [SerializeField, Tooltip("Opens the rename dialog for the selected world.")]
        private Button _renameButton;
        [SerializeField] private GameObject _renamePanel;
        [SerializeField, Tooltip("Names the world being renamed.")] private Text _renameQuestion;
        [SerializeField] private InputField _renameField;
        [SerializeField] private Button _confirmRenameButton;
        [SerializeField] private Button _cancelRenameButton;
        [Header("Scene")]
        [SerializeField] private MainMenu _mainMenu;
        [Header("Look")]
        [SerializeField] private Color _rowColor = UiPalette.Control;
        [SerializeField, Tooltip("The selected row: a dark copper, so its bone white text stays readable.")]
        private Color _selectedRowColor = new Color32(74, 44, 22, 255);
        [SerializeField, Tooltip("Frame of the mode card that is not picked.")]
        private Color _cardFrameColor = UiPalette.PanelStroke;
        [SerializeField, Tooltip("Frame of the picked mode card.")]
        private Color _pickedCardFrameColor = UiPalette.CopperOrange;

        /// <summary>
        /// _worlds and _rows run in parallel: Refresh fills both in the same order, and Select
        /// relies on index i of one matching index i of the other.
        /// </summary>
        private readonly List<SavedWorldInfo> _worlds = new List<SavedWorldInfo>();
        private readonly List<Button> _rows = new List<Button>();
        private WorldLibrary _library;

        /// <summary>The library being managed.</summary>
        public WorldLibrary Library {
            // Creates a library over the default saves root on first read unless one was assigned;
            // assigning null makes the next read create a fresh one.
            get => _library ?? (_library = new WorldLibrary(LocalGameHost.DefaultSavesRoot));
            set => _library = value;
        }

        public IReadOnlyList<SavedWorldInfo> Worlds => _worlds;
        public IReadOnlyList<Button> Rows => _rows;
        /// <summary>
        /// Select only stores a name found in _worlds; ConfirmDelete and ConfirmRename set it
        /// directly and then call Open, whose Refresh keeps it only if that world is still listed.
        /// </summary>
        public string SelectedWorld { get; private set; }

        /// <summary>
        /// True while any of the four panels is active; a panel field that is null counts as
        /// closed.
        /// </summary>
        public bool IsOpen => IsActive(_listPanel) || IsNewWorldOpen || IsDeleteOpen || IsRenameOpen;
        public bool IsRenameOpen => IsActive(_renamePanel);
        /// <summary>The mode the next created world starts in.</summary>
        public GameMode NewWorldMode { get; private set; }

        public bool IsNewWorldOpen => IsActive(_newWorldPanel);
        public bool IsDeleteOpen => IsActive(_deletePanel);

        /// <summary>Wires the panels. Safe to call again to rebind them.</summary>
        public void Configure(GameObject listPanel, RectTransform listContent, Button rowTemplate,
            Text emptyLabel, Button play, Button newWorld, Button delete, Button back,
            GameObject newWorldPanel, InputField nameField, InputField seedField, Button create, Button cancelCreate,
            GameObject deletePanel, Text deleteQuestion, Button confirmDelete, Button cancelDelete, MainMenu mainMenu,
            Button survivalCard = null, Button sandboxCard = null) {
            // The old buttons are unbound before their references are replaced and the new ones
            // bound afterwards, so repeated calls do not leave handlers on buttons this menu no
            // longer holds.
            SetListeners(false);
            _listPanel = listPanel;
            _listContent = listContent;
            _rowTemplate = rowTemplate;
            _emptyLabel = emptyLabel;
            _playButton = play;
            _newButton = newWorld;
            _deleteButton = delete;
            _backButton = back;
            _newWorldPanel = newWorldPanel;
            _nameField = nameField;
            _seedField = seedField;
            _createButton = create;
            _cancelCreateButton = cancelCreate;
            _deletePanel = deletePanel;
            _deleteQuestion = deleteQuestion;
            _confirmDeleteButton = confirmDelete;
            _cancelDeleteButton = cancelDelete;
            _mainMenu = mainMenu;
            _survivalCard = survivalCard;
            _sandboxCard = sandboxCard;
            SetListeners(true);
        }

        /// <summary>Wires the rename dialog. Safe to call again to rebind it.</summary>
        public void ConfigureRename(Button rename, GameObject panel, Text question, InputField field,
            Button confirm, Button cancel) {
            // Same order as Configure; since SetListeners covers every button, the list and form
            // buttons are rebound here as well.
            SetListeners(false);
            _renameButton = rename;
            _renamePanel = panel;
            _renameQuestion = question;
            _renameField = field;
            _confirmRenameButton = confirm;
            _cancelRenameButton = cancel;
            SetListeners(true);
        }

        /// <summary>Opens the list and reads the saved worlds.</summary>
        public void Open() {
            // Shows the list and hides the dialogs, then rebuilds rows and selection; the delete
            // and rename dialogs and the new-world cancel all come back here.
            ShowOnly(_listPanel);
            Refresh();
        }

        /// <summary>Closes every panel.</summary>
        public void Hide() => ShowOnly(null);

        /// <summary>Leaves the world select menu for the main buttons.</summary>
        public void Back() {
            Hide();
            // Main buttons only come back when a MainMenu is wired; otherwise this just hides the
            // panels.
            if (_mainMenu != null) _mainMenu.ShowMainButtons();
        }

        /// <summary>Reads the saved worlds again and rebuilds the list.</summary>
        public void Refresh() {
            // The list is cleared first, so when listing fails with an IO or access error the menu
            // shows no worlds plus the error text instead of stale entries; other exceptions
            // propagate.
            _worlds.Clear();
            try {
                _worlds.AddRange(Library.List());
            } catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException) {
                ShowMessage(Texts.Get("worlds.cannot_list", exception.Message));
            }

            // Old rows are destroyed and forgotten before new clones are made; the null check
            // skips rows Unity has already destroyed.
            foreach (Button row in _rows) {
                if (row != null) Destroy(row.gameObject);
            }
            _rows.Clear();
            // Without a template no rows are built, so _rows stays empty even when _worlds is not,
            // and Select's colouring loop does nothing.
            if (_rowTemplate != null) {
                _rowTemplate.gameObject.SetActive(false);
                foreach (SavedWorldInfo world in _worlds) {
                    // Passing false keeps the clone's local layout values relative to its new
                    // parent instead of preserving its world position.
                    Button row = Instantiate(_rowTemplate, _listContent != null ? _listContent : _rowTemplate.transform.parent, false);
                    row.name = "World Row (" + world.Name + ")";
                    row.gameObject.SetActive(true);
                    Text label = row.GetComponentInChildren<Text>(true);
                    if (label != null) label.text = Describe(world);
                    // Each click handler captures this per-row copy of the world name.
                    string name = world.Name;
                    row.onClick.AddListener(() => OnRowClicked(name));
                    _rows.Add(row);
                }
            }
            if (_emptyLabel != null) _emptyLabel.gameObject.SetActive(_worlds.Count == 0);
            // Keeps the previous pick while that world still exists, otherwise takes the first
            // listed world, or null for an empty list; after deleting the selected one of three
            // worlds, the first remaining world becomes selected.
            bool rememberedSelection = SelectedWorld != null && _worlds.Exists(w => w.Name == SelectedWorld);
            Select(rememberedSelection ? SelectedWorld
                : _worlds.Count > 0 ? _worlds[0].Name : null);
        }

        /// <summary>Picks the world with the given name, or none when it is not in the list.</summary>
        public void Select(string worldName) {
            // Any name not found in _worlds, null included, clears the selection rather than
            // leaving a stale one.
            SelectedWorld = worldName != null && _worlds.Exists(w => w.Name == worldName) ? worldName : null;
            for (int i = 0; i < _rows.Count; i++) {
                // Rows and worlds share indexes here; a row without a target graphic keeps its
                // colour.
                if (_rows[i].targetGraphic != null) {
                    _rows[i].targetGraphic.color = _worlds[i].Name == SelectedWorld ? _selectedRowColor : _rowColor;
                }
            }
            // Play needs a readable world, while Delete and Rename only need some selection, so an
            // unreadable or older world can still be removed or renamed.
            UiButtons.SetUsable(_playButton, SelectedInfo is { IsReadable: true });
            UiButtons.SetUsable(_deleteButton, SelectedWorld != null);
            UiButtons.SetUsable(_renameButton, SelectedWorld != null);
        }

        /// <summary>
        /// Linear search by name; null when nothing is selected or the name is no longer listed.
        /// </summary>
        private SavedWorldInfo SelectedInfo =>
            SelectedWorld == null ? null : _worlds.Find(w => w.Name == SelectedWorld);

        /// <summary>Loads the selected world and starts playing it.</summary>
        public void PlaySelected() {
            SavedWorldInfo info = SelectedInfo;
            // Without a MainMenu there is nothing to start the game with, so the call is ignored.
            if (info == null || _mainMenu == null) return;
            // Unreadable worlds are refused with a message, using the older-version text when the
            // info marks the world as coming from an older version.
            if (!info.IsReadable) {
                ShowMessage(Texts.Get(info.IsFromOlderVersion ? "worlds.older" : "worlds.unreadable",
                    info.Name));
                return;
            }
            _mainMenu.PlaySinglePlayer(info.Name);
        }

        /// <summary>Opens the form that creates a new world.</summary>
        public void OpenNewWorld() {
            ShowOnly(_newWorldPanel);
            if (_nameField != null) {
                // Same 32-character limit as the rename field; the field is prefilled with a free
                // name derived from the localized default and focused.
                _nameField.characterLimit = 32;
                _nameField.text = Library.FreeName(Texts.Get("worlds.default_name"));
                _nameField.Select();
            }
            // An empty seed field leaves CreateWorld to fall back to a random seed when
            // SeedFromText yields null.
            if (_seedField != null) _seedField.text = string.Empty;
            // Every opening resets the mode to survival and repaints both card frames.
            PickNewWorldMode(GameMode.Survival);
        }

        /// <summary>Picks the mode the next created world starts in.</summary>
        public void PickNewWorldMode(GameMode mode) {
            NewWorldMode = mode;
            // Each card's frame colour tracks whether its mode is picked; a missing card, or one
            // without an Image, is skipped.
            ShowCard(_survivalCard, mode == GameMode.Survival);
            ShowCard(_sandboxCard, mode == GameMode.Sandbox);
        }

        /// <summary>Creates the world described by the form and starts playing it.</summary>
        public void CreateWorld() {
            // The typed name, or null without a field, goes through Library.FreeName before use,
            // as the default did when the form opened.
            string name = Library.FreeName(_nameField != null ? _nameField.text : null);
            // SeedFromText yields a nullable int; when it is null a random seed is rolled instead.
            int seed = WorldLibrary.SeedFromText(_seedField != null ? _seedField.text : null) ?? RandomSeed();
            // Nothing happens without a MainMenu, and the form stays open, since no panel is
            // switched here.
            if (_mainMenu != null) _mainMenu.PlaySinglePlayer(name, seed, NewWorldMode);
        }

        /// <summary>Leaves the form and gets back to the world list.</summary>
        public void CancelNewWorld() => Open();

        /// <summary>Asks whether the selected world should be deleted.</summary>
        public void AskDelete() {
            // Ignored with no selection, so the question always names a world.
            if (SelectedWorld == null) return;
            ShowOnly(_deletePanel);
            if (_deleteQuestion != null) _deleteQuestion.text = Texts.Get("worlds.delete_question", SelectedWorld);
        }

        /// <summary>Deletes the selected world for good.</summary>
        public void ConfirmDelete() {
            // The name is read before the try so the error text can report it. After success or a
            // caught IO or access error, the selection is cleared and the list reloaded, so a
            // world that survived a failed delete shows up again.
            string name = SelectedWorld;
            try {
                if (name != null) Library.Delete(name);
            } catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException) {
                ShowMessage(Texts.Get("worlds.cannot_delete", name, exception.Message));
            }
            SelectedWorld = null;
            Open();
        }

        /// <summary>Leaves the delete panel without deleting anything.</summary>
        public void CancelDelete() => Open();

        /// <summary>Opens the rename dialog for the selected world.</summary>
        public void AskRename() {
            if (SelectedWorld == null) return;
            ShowOnly(_renamePanel);
            // Clears any message left from an earlier failed rename before the dialog is used.
            ShowMessage(null);
            if (_renameQuestion != null) _renameQuestion.text = Texts.Get("worlds.rename_question", SelectedWorld);
            if (_renameField != null) {
                // Prefilled with the current name, limited to 32 characters, and put into editing
                // straight away.
                _renameField.characterLimit = 32;
                _renameField.text = SelectedWorld;
                _renameField.Select();
                _renameField.ActivateInputField();
            }
        }

        /// <summary>Renames the selected world, unless the new name is taken or broken.</summary>
        public void ConfirmRename() {
            string current = SelectedWorld;
            // With no selection the dialog simply returns to the list.
            if (current == null) { Open(); return; }
            try {
                // TryRename reports the name it settled on through renamed; on false that name is
                // shown as taken and the method returns before Open, so the dialog stays up for
                // another try.
                if (!Library.TryRename(current, _renameField != null ? _renameField.text : null, out string renamed)) {
                    ShowMessage(Texts.Get("worlds.name_taken", renamed));
                    return;
                }
                ShowMessage(null);
                // The selection follows the new name, so the Refresh inside Open keeps the renamed
                // world picked.
                SelectedWorld = renamed;
            } catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or ArgumentException) {
                ShowMessage(Texts.Get("worlds.cannot_rename", current, exception.Message));
            }
            Open();
        }

        /// <summary>Leaves the rename dialog without changing the name.</summary>
        public void CancelRename() {
            ShowMessage(null);
            Open();
        }

        /// <summary>
        /// Handlers follow the component's lifetime: attached in Awake to the serialized buttons
        /// and removed in OnDestroy.
        /// </summary>
        private void Awake() => SetListeners(true);

        private void OnDestroy() => SetListeners(false);

        /// <summary>
        /// A click on the row that is already selected plays that world; a click on any other row
        /// only selects it.
        /// </summary>
        private void OnRowClicked(string worldName) {
            if (worldName == SelectedWorld) PlaySelected();
            else Select(worldName);
        }

        /// <summary>
        /// Each panel is active only when it is the requested one; a null request deactivates all
        /// four, and null panel fields are skipped by SetActive.
        /// </summary>
        private void ShowOnly(GameObject panel) {
            SetActive(_listPanel, panel == _listPanel && panel != null);
            SetActive(_newWorldPanel, panel == _newWorldPanel && panel != null);
            SetActive(_deletePanel, panel == _deletePanel && panel != null);
            SetActive(_renamePanel, panel == _renamePanel && panel != null);
        }

        /// <summary>
        /// Without a MainMenu, non-empty messages become Unity log warnings, while a null or empty
        /// message, used to clear, is dropped.
        /// </summary>
        private void ShowMessage(string message) {
            if (_mainMenu != null) _mainMenu.ShowMessage(message);
            else if (!string.IsNullOrEmpty(message)) Debug.LogWarning(message, this);
        }

        private void ShowCard(Button card, bool picked) {
            Image frame = card != null ? card.GetComponent<Image>() : null;
            if (frame != null) frame.color = picked ? _pickedCardFrameColor : _cardFrameColor;
        }

        private void PickSurvival() => PickNewWorldMode(GameMode.Survival);

        private void PickSandbox() => PickNewWorldMode(GameMode.Sandbox);

        /// <summary>
        /// Builds a two-line rich-text label: the bold name, then a smaller line with the mode, the
        /// last-played time in the current culture's short date and time, and the seed in invariant
        /// digits, or a short older-version or damaged note for unreadable worlds.
        /// </summary>
        private static string Describe(SavedWorldInfo world) {
            string lastPlayed = world.LastPlayedUtc.ToLocalTime()
                .ToString("g", CultureInfo.CurrentCulture);
            string detail = world.IsReadable
                ? Texts.Get("worlds.row", Texts.Get(TextKeys.Mode(world.DefaultMode)), lastPlayed,
                    Convert.ToString(world.Seed, CultureInfo.InvariantCulture))
                : Texts.Get(world.IsFromOlderVersion ? "worlds.row_older" : "worlds.row_damaged");
            return "<b>" + world.Name + "</b>\n<size=21>" + detail + "</size>";
        }

        /// <summary>
        /// Next excludes its upper bound, so int.MaxValue itself is never returned as a seed.
        /// </summary>
        private static int RandomSeed() => new System.Random().Next(int.MinValue, int.MaxValue);

        /// <summary>
        /// Checks activeSelf, the panel's own flag, so a panel counts as open even while a parent
        /// is inactive.
        /// </summary>
        private static bool IsActive(GameObject panel) => panel != null && panel.activeSelf;

        private static void SetActive(GameObject panel, bool active) {
            if (panel != null) panel.SetActive(active);
        }

        /// <summary>
        /// The same list of bindings serves both attaching and detaching, so the add and remove
        /// passes always cover the same buttons and handlers.
        /// </summary>
        private void SetListeners(bool add) {
            UiButtons.Bind(_playButton, PlaySelected, add);
            UiButtons.Bind(_newButton, OpenNewWorld, add);
            UiButtons.Bind(_deleteButton, AskDelete, add);
            UiButtons.Bind(_backButton, Back, add);
            UiButtons.Bind(_survivalCard, PickSurvival, add);
            UiButtons.Bind(_sandboxCard, PickSandbox, add);
            UiButtons.Bind(_createButton, CreateWorld, add);
            UiButtons.Bind(_cancelCreateButton, CancelNewWorld, add);
            UiButtons.Bind(_confirmDeleteButton, ConfirmDelete, add);
            UiButtons.Bind(_cancelDeleteButton, CancelDelete, add);
            UiButtons.Bind(_renameButton, AskRename, add);
            UiButtons.Bind(_confirmRenameButton, ConfirmRename, add);
            UiButtons.Bind(_cancelRenameButton, CancelRename, add);
        }
    }
}
