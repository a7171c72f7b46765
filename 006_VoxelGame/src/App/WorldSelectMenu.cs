/*
 * Runs the saved-world screen through four panels: the world list, the new world form, the delete
 * confirmation and the rename form. ShowOnly keeps at most one of them active. Open shows the list
 * and calls Refresh, which rereads the WorldLibrary, rebuilds one row per world from a hidden
 * template and restores or picks a selection through Select. Select decides which buttons can be
 * used. Playing an existing or a new world is handed to MainMenu.PlaySinglePlayer. Delete and
 * rename call the library and then return through Open, so the list is reread. Button listeners
 * are bound in Awake, rebound by Configure and ConfigureRename, and removed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using VoxelGame.Core.Localization;
using VoxelGame.Networking;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Simulation;
using VoxelGame.UI;

namespace VoxelGame.App
{
    /// <summary>
    /// List of saved worlds, opened from <see cref="MainMenu"/>.
    /// One page per decision, the same language as the rest of the menu:
    /// worlds, then the name and affirmations, then what should be deleted.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WorldSelectMenu : MonoBehaviour
    {
        [Header("World List")]
        [SerializeField] private GameObject _listPanel;
        /// <summary>
        /// When this is null, rows are parented under the template's own parent instead.
        /// </summary>
        [SerializeField] [Tooltip("Receives one row per world (e.g. the content of a scroll view).")]
        private RectTransform _listContent;
        /// <summary>
        /// When this is null, Refresh still clears the old rows but builds no new ones.
        /// </summary>
        [SerializeField] [Tooltip("Copied once per world. Kept inactive. Its first Text child shows the world.")]
        private Button _rowTemplate;
        [SerializeField] [Tooltip("Shown when there are no worlds yet.")]
        private Text _emptyLabel;
        [SerializeField] private Button _playButton;
        [SerializeField] private Button _newButton;
        [SerializeField] private Button _deleteButton;
        [SerializeField] private Button _backButton;

        [Header("New World")]
        [SerializeField] private GameObject _newWorldPanel;
        [SerializeField] private InputField _nameField;
        [SerializeField] [Tooltip("Optional: a number, or any text. Empty picks a random seed.")]
        private InputField _seedField;
        [SerializeField] [Tooltip("Card that picks survival for the new world; its own Image is the card's frame.")]
        private Button _survivalCard;
        [SerializeField] [Tooltip("Card that picks sandbox for the new world; its Image is the card's frame.")]
        private Button _sandboxCard;
        [SerializeField] private Button _createButton;
        [SerializeField] private Button _cancelCreateButton;

        [Header("Delete")]
        [SerializeField] private GameObject _deletePanel;
        [SerializeField] private Text _deleteQuestion;
        [SerializeField] private Button _confirmDeleteButton;
        [SerializeField] private Button _cancelDeleteButton;

        [Header("Rename")]
        [SerializeField] [Tooltip("Opens the rename dialog for the selected world.")]
        private Button _renameButton;
        [SerializeField] private GameObject _renamePanel;
        [SerializeField] [Tooltip("Names the world being renamed.")]
        private Text _renameQuestion;
        [SerializeField] private InputField _renameField;
        [SerializeField] private Button _confirmRenameButton;
        [SerializeField] private Button _cancelRenameButton;

        [Header("Scene")]
        [SerializeField] private MainMenu _mainMenu;

        [Header("Look")]
        [SerializeField] private Color _rowColor = UiPalette.Control;
        /// <summary>
        /// Applied to the row whose world equals SelectedWorld; every other row gets _rowColor.
        /// </summary>
        [SerializeField] [Tooltip("The selected row: a dark copper, so its bone white text stays readable.")]
        private Color _selectedRowColor = new Color32(74, 44, 22, 255);
        [SerializeField] [Tooltip("Frame of the mode card that is not picked.")]
        private Color _cardFrameColor = UiPalette.PanelStroke;
        [SerializeField] [Tooltip("Frame of the picked mode card.")]
        private Color _pickedCardFrameColor = UiPalette.CopperOrange;

        /// <summary>Overridden in edit-mode tests; the player always uses the real one.</summary>
        private WorldLibrary _library;

        /// <summary>
        /// Created lazily on the first get from LocalGameHost.DefaultSavesRoot. Setting null makes
        /// the next get create the default library again.
        /// </summary>
        public WorldLibrary Library
        {
            get { return _library ?? (_library = new WorldLibrary(LocalGameHost.DefaultSavesRoot)); }
            set { _library = value; }
        }

        /// <summary>
        /// Kept parallel with _rows after Refresh: row i was built for world i. Select depends on
        /// that pairing when it colours rows.
        /// </summary>
        private readonly List<SavedWorldInfo> _worlds = new List<SavedWorldInfo>();
        private readonly List<Button> _rows = new List<Button>();

        public IReadOnlyList<SavedWorldInfo> Worlds { get { return _worlds; } }
        public IReadOnlyList<Button> Rows { get { return _rows; } }
        /// <summary>
        /// Null when nothing is selected. Only Select, ConfirmDelete and ConfirmRename write it.
        /// </summary>
        public string SelectedWorld { get; private set; }
        /// <summary>
        /// True while any one of the four panels is active, not just the list.
        /// </summary>
        public bool IsOpen { get { return IsActive(_listPanel) || IsNewWorldOpen || IsDeleteOpen || IsRenameOpen; } }

        public bool IsRenameOpen { get { return IsActive(_renamePanel); } }

        /// <summary>Mode picked in the new world dialog; survival unless the player picks otherwise.</summary>
        public GameMode NewWorldMode { get; private set; }
        public bool IsNewWorldOpen { get { return IsActive(_newWorldPanel); } }
        public bool IsDeleteOpen { get { return IsActive(_deletePanel); } }

        /// <summary>
        /// For EditMode tests, which cannot serialize fields onto a scene object and
        /// have nothing deterministic to navigate by. Unbinds the buttons first so a
        /// rebind never leaves a button bound twice.
        /// </summary>
        public void Configure(
            GameObject listPanel, RectTransform listContent, Button rowTemplate, Text emptyLabel,
            Button play, Button newWorld, Button delete, Button back,
            GameObject newWorldPanel, InputField nameField, InputField seedField,
            Button create, Button cancelCreate,
            GameObject deletePanel, Text deleteQuestion, Button confirmDelete, Button cancelDelete,
            MainMenu mainMenu, Button survivalCard = null, Button sandboxCard = null)
        {
            // Unbinds from the buttons held so far before they are replaced, so the old buttons
            // stop calling this component.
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
            // Binds the new buttons and marks the new panels for gamepad navigation.
            SetListeners(true);
            MarkMenus();
        }

        public void ConfigureRename(
            Button rename, GameObject panel, Text question, InputField field,
            Button confirm, Button cancel)
        {
            // Same unbind, assign, rebind order as Configure, so calling both never binds a button
            // twice.
            SetListeners(false);
            _renameButton = rename;
            _renamePanel = panel;
            _renameQuestion = question;
            _renameField = field;
            _confirmRenameButton = confirm;
            _cancelRenameButton = cancel;
            SetListeners(true);
            MarkMenus();
        }

        /// <summary>Shows the list. The start menu calls this and only swaps panels.</summary>
        public void Open()
        {
            // The list panel is shown before Refresh, so a listing error appears over the list
            // page.
            ShowOnly(_listPanel);
            Refresh();
        }

        /// <summary>Closes the list without reopening the start menu.</summary>
        public void Hide()
        {
            ShowOnly(null);
        }

        public void Back()
        {
            Hide();
            // Without a main menu, Back only hides every panel.
            if (_mainMenu != null)
            {
                _mainMenu.ShowMainButtons();
            }
        }

        /// <summary>Rereads the library and rebuilds the rows, keeping a still-existing selection.</summary>
        public void Refresh()
        {
            // Cleared first, so a failed listing leaves an empty list and the empty label shows.
            _worlds.Clear();
            try
            {
                _worlds.AddRange(Library.List());
            }
            catch (Exception exception) when (exception is System.IO.IOException || exception is UnauthorizedAccessException)
            {
                // Only I/O and access errors are caught here; any other exception leaves Refresh.
                ShowMessage(Texts.Get("worlds.cannot_list", exception.Message));
            }

            // The null check skips rows that Unity has already destroyed.
            foreach (Button row in _rows)
            {
                if (row != null) { Destroy(row.gameObject); }
            }

            _rows.Clear();
            if (_rowTemplate != null)
            {
                // The template stays inactive, so it never shows as a world row; each clone is
                // activated on its own.
                _rowTemplate.gameObject.SetActive(false);
                foreach (SavedWorldInfo world in _worlds)
                {
                    Button row = Instantiate(_rowTemplate,
                        _listContent != null ? _listContent : _rowTemplate.transform.parent, false);
                    row.name = "World Row (" + world.Name + ")";
                    row.gameObject.SetActive(true);
                    // Passing true also finds an inactive Text and checks the row object itself
                    // first.
                    Text label = row.GetComponentInChildren<Text>(true);
                    if (label != null)
                    {
                        label.text = Describe(world);
                    }

                    // Copied into a local so each row's click handler keeps its own world name.
                    string name = world.Name;
                    row.onClick.AddListener(() => OnRowClicked(name));
                    _rows.Add(row);
                }
            }

            if (_emptyLabel != null)
            {
                _emptyLabel.gameObject.SetActive(_worlds.Count == 0);
            }

            // Keeps the selection if that world is still listed, otherwise selects the first
            // world, otherwise null. For example, after ConfirmDelete clears the selection, a list
            // of A and C selects A.
            bool selectionStillExists = SelectedWorld != null
                && _worlds.Exists(w => w.Name == SelectedWorld);
            Select(selectionStillExists ? SelectedWorld
                : _worlds.Count > 0 ? _worlds[0].Name : null);
        }

        public void Select(string worldName)
        {
            // A name that is not in the current list becomes null rather than a stale selection.
            SelectedWorld = (worldName != null && _worlds.Exists(w => w.Name == worldName))
                ? worldName : null;

            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i].targetGraphic != null)
                {
                    // Indexes _worlds by the row index, which relies on the row-to-world pairing
                    // built by Refresh.
                    _rows[i].targetGraphic.color = _worlds[i].Name == SelectedWorld ? _selectedRowColor : _rowColor;
                }
            }

            // Play requires a readable world. Delete and rename only need a selection, so an
            // unreadable world can still be removed or renamed.
            UiButtons.SetUsable(_playButton, SelectedInfo != null && SelectedInfo.IsReadable);
            UiButtons.SetUsable(_deleteButton, SelectedWorld != null);
            UiButtons.SetUsable(_renameButton, SelectedWorld != null);
        }

        private SavedWorldInfo SelectedInfo
        {
            get
            {
                // Looks the world up by name and returns the first match.
                return SelectedWorld == null ? null : _worlds.Find(w => w.Name == SelectedWorld);
            }
        }

        public void PlaySelected()
        {
            SavedWorldInfo world = SelectedInfo;
            // Does nothing silently when no world is selected or there is no main menu.
            if (world == null || _mainMenu == null)
            {
                return;
            }

            if (!world.IsReadable)
            {
                // Shows a separate message for a world from an older version and for any other
                // unreadable world.
                ShowMessage(Texts.Get(world.IsFromOlderVersion ? "worlds.older" : "worlds.unreadable", world.Name));
                return;
            }

            // Existing worlds are passed a null seed and GameMode.Survival, whatever
            // world.DefaultMode says.
            _mainMenu.PlaySinglePlayer(world.Name, null, GameMode.Survival);
        }

        /// <summary>Delete becomes a confirm page in place of the list.</summary>
        public void AskDelete()
        {
            if (SelectedWorld == null)
            {
                return;
            }

            ShowOnly(_deletePanel);
            if (_deleteQuestion != null)
            {
                _deleteQuestion.text = Texts.Get("worlds.delete_question", SelectedWorld);
            }
        }

        public void OpenNewWorld()
        {
            ShowOnly(_newWorldPanel);
            if (_nameField != null)
            {
                // Names are limited to 32 characters. The suggested name is the localized default
                // passed through FreeName, which picks a name not yet in use.
                _nameField.characterLimit = 32;
                _nameField.text = Library.FreeName(Texts.Get("worlds.default_name"));
                GamepadMenu.SelectField(_nameField);
            }

            if (_seedField != null)
            {
                _seedField.text = string.Empty;
            }

            // Every opening resets the mode to Survival and reframes both cards.
            PickNewWorldMode(GameMode.Survival);
        }

        /// <summary>Picks the new world's mode and frames its card.</summary>
        public void PickNewWorldMode(GameMode mode)
        {
            NewWorldMode = mode;
            ShowCard(_survivalCard, mode == GameMode.Survival);
            ShowCard(_sandboxCard, mode == GameMode.Sandbox);
        }

        public void CreateWorld()
        {
            // FreeName runs again at creation, so a typed name already in use is replaced by one
            // that is free. A missing field passes null.
            string name = Library.FreeName(_nameField != null ? _nameField.text : null);
            // A null result from SeedFromText, for example for an empty field, falls back to
            // RandomSeed.
            int seed = WorldLibrary.SeedFromText(_seedField != null ? _seedField.text : null) ?? RandomSeed();
            if (_mainMenu != null)
            {
                _mainMenu.PlaySinglePlayer(name, seed, NewWorldMode);
            }
        }

        public void CancelNewWorld()
        {
            Open();
        }

        public void ConfirmDelete()
        {
            // Captured before the selection is cleared, so the error message can still name the
            // world.
            string name = SelectedWorld;
            try
            {
                if (name != null) { Library.Delete(name); }
            }
            catch (Exception exception) when (exception is System.IO.IOException || exception is UnauthorizedAccessException)
            {
                ShowMessage(Texts.Get("worlds.cannot_delete", name, exception.Message));
            }
            // Cleared even when deletion fails, so Open's Refresh selects the first listed world.
            SelectedWorld = null;
            Open();
        }

        public void CancelDelete()
        {
            Open();
        }

        /// <summary>Rename is its own page; Back there returns to the world list.</summary>
        public void AskRename()
        {
            if (SelectedWorld == null)
            {
                return;
            }

            ShowOnly(_renamePanel);
            // Clears any message left over from the list page.
            ShowMessage(null);
            if (_renameQuestion != null)
            {
                _renameQuestion.text = Texts.Get("worlds.rename_question", SelectedWorld);
            }

            if (_renameField != null)
            {
                _renameField.characterLimit = 32;
                _renameField.text = SelectedWorld;
                GamepadMenu.SelectField(_renameField);
            }
        }

        public void ConfirmRename()
        {
            string name = SelectedWorld;
            if (name == null)
            {
                Open();
                return;
            }

            try
            {
                string renamed;
                // On false, the page stays open and shows the name-taken message with the name in
                // renamed; the return skips Open.
                if (!Library.TryRename(name, _renameField != null ? _renameField.text : null, out renamed))
                {
                    ShowMessage(Texts.Get("worlds.name_taken", renamed));
                    return;
                }

                ShowMessage(null);
                // The selection follows the new name, so Open's Refresh keeps it selected.
                SelectedWorld = renamed;
            }
            catch (Exception exception) when (exception is System.IO.IOException
                || exception is UnauthorizedAccessException || exception is ArgumentException)
            {
                ShowMessage(Texts.Get("worlds.cannot_rename", name, exception.Message));
            }

            // Reached after a successful rename or a caught error, and returns to the list.
            Open();
        }

        public void CancelRename()
        {
            ShowMessage(null);
            Open();
        }

        private void Awake()
        {
            // Binds the serialized buttons; Configure and ConfigureRename rebind later for tests.
            SetListeners(true);
            MarkMenus();
        }

        /// <summary>Once per panel; the menu tells which is open by which panel is shown.</summary>
        private void MarkMenus()
        {
            // Gives each panel its back action, so the gamepad's back goes from the list to the
            // main buttons and from each other panel back to the list.
            GamepadMenu.Mark(_listPanel, Back);
            GamepadMenu.Mark(_newWorldPanel, CancelNewWorld);
            GamepadMenu.Mark(_deletePanel, CancelDelete);
            GamepadMenu.Mark(_renamePanel, CancelRename);
        }

        private void OnDestroy()
        {
            SetListeners(false);
        }

        /// <summary>One click selects; a click on the row that is already selected plays it.</summary>
        private void OnRowClicked(string worldName)
        {
            // The second click on the already selected row plays that world.
            if (worldName == SelectedWorld)
            {
                PlaySelected();
                return;
            }

            Select(worldName);
        }

        private void ShowOnly(GameObject panel)
        {
            // Activates the given panel and deactivates the others; passing null hides all four.
            SetActive(_listPanel, panel == _listPanel && panel != null);
            SetActive(_newWorldPanel, panel == _newWorldPanel && panel != null);
            SetActive(_deletePanel, panel == _deletePanel && panel != null);
            SetActive(_renamePanel, panel == _renamePanel && panel != null);
        }

        private void ShowMessage(string message)
        {
            // Messages go to the main menu, where null clears them. Without a main menu, only
            // non-empty messages are logged as warnings.
            if (_mainMenu != null)
            {
                _mainMenu.ShowMessage(message);
            }
            else if (!string.IsNullOrEmpty(message))
            {
                Debug.LogWarning(message, this);
            }
        }

        /// <summary>Colours the card's own Image as its frame.</summary>
        private void ShowCard(Button card, bool picked)
        {
            // A missing card, or a card without an Image, is left unchanged.
            Image frame = card != null ? card.GetComponent<Image>() : null;
            if (frame != null)
            {
                frame.color = picked ? _pickedCardFrameColor : _cardFrameColor;
            }
        }

        /// <summary>
        /// Argument-free wrappers, so the mode cards can be bound like every other button in
        /// SetListeners.
        /// </summary>
        private void PickSurvival() { PickNewWorldMode(GameMode.Survival); }
        private void PickSandbox() { PickNewWorldMode(GameMode.Sandbox); }

        /// <summary>Name in bold on the first line; mode, date and seed smaller beneath.</summary>
        private static string Describe(SavedWorldInfo world)
        {
            // Shown as local time in the current culture's short date and time format; the seed
            // uses the invariant culture.
            string when = world.LastPlayedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            string line = world.IsReadable
                ? Texts.Get("worlds.row", Texts.Get(TextKeys.Mode(world.DefaultMode)), when,
                    world.Seed.ToString(CultureInfo.InvariantCulture))
                : Texts.Get(world.IsFromOlderVersion ? "worlds.row_older" : "worlds.row_damaged");
            // Unity rich text: the name in bold, and the detail line in size 21 under it.
            return "<b>" + world.Name + "</b>\n<size=21>" + line + "</size>";
        }

        private static int RandomSeed()
        {
            // The upper bound of Next is exclusive, so int.MaxValue is never returned.
            return new System.Random().Next(int.MinValue, int.MaxValue);
        }

        private static bool IsActive(GameObject panel)
        {
            // Uses activeSelf, so a panel counts as shown even while one of its parents is
            // inactive.
            return panel != null && panel.activeSelf;
        }

        private static void SetActive(GameObject panel, bool active)
        {
            if (panel != null)
            {
                panel.SetActive(active);
            }
        }

        private void SetListeners(bool add)
        {
            // The same method is passed when adding and removing, which lets a later removal match
            // the earlier binding.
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
