using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using VoxelGame.App;
using VoxelGame.Audio;
using VoxelGame.Core.Localization;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The settings overlay: persisted player preferences for the game. It is modal, like the exit dialog.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class SettingsWindow : MonoBehaviour, IModalWindow
    {
        /// <summary>Panel width. Everything in the window is positioned inside it, in pixels.</summary>
        private const float Width = 880f;

        /// <summary>Left, right, and bottom padding between the panel edge and its content.</summary>
        private const float Margin = 40f;

        /// <summary>Top of the first settings row, below the heading.</summary>
        private const float RowTop = 120f;

        /// <summary>Vertical distance between settings rows.</summary>
        private const float RowStep = 72f;

        /// <summary>Height of each settings control.</summary>
        private const float RowHeight = 44f;

        /// <summary>Back button size.</summary>
        private const float BackWidth = 260f;

        /// <summary>Back button height.</summary>
        private const float BackHeight = 70f;

        [Tooltip("Lets one window open at a time and silences the player while one is (the game scene; none in the main menu).")]
        [SerializeField] private ModalWindows _modals;

        private GameObject _blocker;
        private GameObject _panel;
        private Slider _volumeSlider;
        private Slider _viewDistanceSlider;
        private Slider _frameRateSlider;
        private Text _volumeValue;
        private Text _viewDistanceValue;
        private Text _frameRateValue;
        private Button _backButton;
        private System.Action _closed;
        private InputAction _escapeAction;
        private RectTransform _panelRect;
        private GameObject _languageRow;
        private readonly List<(Button button, Language language)> _languageButtons = new List<(Button, Language)>();

        /// <summary>
        /// Whether the window carries its own language row: only when no modal registry is assigned.
        /// </summary>
        public bool ShowsLanguage => _modals == null;

        /// <summary>Whether the language row is laid out and switchable right now.</summary>
        public bool IsLanguageShown => _languageRow != null && _languageRow.activeInHierarchy;

        /// <summary>The button registered for a language code, or null when there is none.</summary>
        public Button LanguageButtonFor(string code)
        {
            foreach ((Button button, Language language) in _languageButtons)
            {
                if (language.Code == code) return button;
            }
            return null;
        }

        /// <summary>Picks a language and repaints the selection — the same path the buttons take.</summary>
        public void ChooseLanguage(string code)
        {
            Texts.Select(code, true);
            ShowLanguage();
        }

        /// <summary>Whether the settings overlay is currently visible.</summary>
        public bool IsOpen => _panel != null && _panel.activeSelf;

        /// <summary>The music loudness slider in the 0–1 range.</summary>
        public Slider VolumeSlider => _volumeSlider;

        /// <summary>The square load-radius slider measured in chunks.</summary>
        public Slider ViewDistanceSlider => _viewDistanceSlider;

        /// <summary>The frame-rate slider, indexed into <see cref="FrameRateSetting.Steps"/>.</summary>
        public Slider FrameRateSlider => _frameRateSlider;

        /// <summary>The music percentage as displayed on the right of the slider.</summary>
        public string VolumeText => _volumeValue.text;

        /// <summary>The load radius in chunks and blocks as displayed beside the square slider.</summary>
        public string ViewDistanceText => _viewDistanceValue.text;

        /// <summary>The nominal cap as displayed beside the frame-rate slider.</summary>
        public string FrameRateText => _frameRateValue.text;

        /// <summary>The back/resume button for an application-level interaction test.</summary>
        public Button BackButton => _backButton;

        /// <summary>Assigns the modal registry this window reports to.</summary>
        public void Configure(ModalWindows modals)
        {
            _modals = modals;
        }

        /// <summary>Creates the escape action and builds the widget tree.</summary>
        private void Awake()
        {
            _escapeAction = global::VoxelGame.App.CodeInputActions.Button(
                "Close Settings", OnEscapePerformed, "<Keyboard>/escape", "<Gamepad>/buttonEast");
            Build();
        }

        /// <summary>Subscribes keyboard/gamepad Back handling and language changes while enabled.</summary>
        private void OnEnable()
        {
            _escapeAction.Enable();
            Texts.Changed += OnLanguageChanged;
        }

        /// <summary>Stops Back handling and language updates while disabled.</summary>
        private void OnDisable()
        {
            _escapeAction.Disable();
            Texts.Changed -= OnLanguageChanged;
        }

        /// <summary>Relabels the open overlay's static captions after the player's language changes.</summary>
        private void OnLanguageChanged()
        {
            if (IsOpen) ShowSettings();
        }

        /// <summary>Forwards the escape action to <see cref="HandleEscape"/>.</summary>
        private void OnEscapePerformed(InputAction.CallbackContext context)
        {
            HandleEscape();
        }

        /// <summary>Releases the action's delegate when the controller is destroyed.</summary>
        private void OnDestroy()
        {
            _escapeAction.performed -= OnEscapePerformed;
            _escapeAction.Dispose();
        }

        /// <summary>Opens the current values for editing. Re-opening simply reads them back.</summary>
        public void Open(System.Action closed = null)
        {
            // The IsOpen check runs first, so an open window never asks the registry again. A
            // refused TryOpen leaves the window shut and the earlier callback in place.
            if (IsOpen || (_modals != null && !_modals.TryOpen(this))) return;
            _closed = closed;
            // Layout runs on every open because Configure can assign the registry after Build, and
            // that decides whether the language row shows.
            LayOut(ShowsLanguage);
            ShowSettings();
            _blocker.SetActive(true);
            _panel.SetActive(true);
            _volumeSlider.Select();
        }

        /// <summary>Hides the window without changing the committed settings.</summary>
        public void Close()
        {
            if (!IsOpen) return;
            _blocker.SetActive(false);
            _panel.SetActive(false);
            if (_modals != null) _modals.NotifyClosed(this);
            // The callback is cleared before it is invoked. A callback that reopens the window
            // therefore keeps its new callback, and each one runs at most once.
            var closed = _closed;
            _closed = null;
            closed?.Invoke();
        }

        /// <summary>Lets keyboard/gamepad cancel close the settings overlay like its Back button. Inert when the
        /// settings belong to a scene's modal registry, which handles escape itself.</summary>
        public void HandleEscape()
        {
            // With a registry assigned, escape is left to the registry, so the window is not
            // closed twice.
            if (_modals == null && IsOpen) Close();
        }

        /// <summary>Applies the music volume.</summary>
        public void SetVolume(float volume)
        {
            SoundVolume.Value = volume;
            // The label reads the setting back rather than the argument, so it shows the value the
            // setting actually kept.
            _volumeValue.text = VolumeLabel(SoundVolume.Value);
        }

        /// <summary>Applies the requested load radius in chunks.</summary>
        public void SetViewDistance(float chunks)
        {
            ViewDistanceSetting.Value = Mathf.RoundToInt(chunks);
            _viewDistanceValue.text = ViewDistanceLabel(ViewDistanceSetting.Value);
        }

        /// <summary>Applies the selected frame-rate preset.</summary>
        public void SetFrameRateStep(float step)
        {
            // The slider holds an index into Steps, not a frame rate. Rounding and clamping keep
            // direct calls with any float inside the array.
            int index = Mathf.Clamp(Mathf.RoundToInt(step), 0, FrameRateSetting.Steps.Length - 1);
            FrameRateSetting.Value = FrameRateSetting.Steps[index];
            _frameRateValue.text = FrameRateLabel(FrameRateSetting.Value);
        }

        /// <summary>Formats volume as a percentage.</summary>
        public static string VolumeLabel(float volume)
        {
            // For example, 0.456 shows as 46. Values outside 0–1 show as 0 or 100.
            int percent = Mathf.RoundToInt(Mathf.Clamp01(volume) * 100f);
            // Invariant culture keeps the digits unaffected by the machine's regional format. The
            // localized template supplies the wording.
            return Texts.Get("settings.volume_value", percent.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Formats load radius as square chunk count and corresponding block width.</summary>
        public static string ViewDistanceLabel(int chunks)
        {
            return Texts.Get(
                "settings.view_distance_value",
                chunks.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
                ViewDistanceSetting.Blocks(chunks).ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Formats a rendering cap, with 0 represented as unlimited.</summary>
        public static string FrameRateLabel(int limit)
        {
            // Zero or any negative cap reads as unlimited.
            if (limit <= 0) return Texts.Get("settings.frame_rate_unlimited");
            return Texts.Get("settings.frame_rate_value", limit.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Loads current values into the sliders and numeric value labels.</summary>
        private void ShowSettings()
        {
            float volume = SoundVolume.Value;
            // SetValueWithoutNotify keeps the loaded values from firing the onValueChanged
            // listeners, which would write each setting straight back.
            _volumeSlider.SetValueWithoutNotify(volume);
            _volumeValue.text = VolumeLabel(volume);

            int chunks = ViewDistanceSetting.Value;
            _viewDistanceSlider.SetValueWithoutNotify(chunks);
            _viewDistanceValue.text = ViewDistanceLabel(chunks);

            int frameRate = FrameRateSetting.Value;
            // The slider shows the preset's index, while the label shows the cap itself.
            _frameRateSlider.SetValueWithoutNotify(FrameRateSetting.IndexOf(frameRate));
            _frameRateValue.text = FrameRateLabel(frameRate);
            ShowLanguage();
        }

        /// <summary>Marks the active language and resets the rest, whose colour says which ones to click.</summary>
        private void ShowLanguage()
        {
            foreach ((Button button, Language language) in _languageButtons)
            {
                button.GetComponent<Image>().color =
                    language == Texts.Current ? UiPalette.CopperOrange : UiPalette.ButtonFrame;
            }
        }

        /// <summary>Sizes the panel for three or four rows, depending on whether the language row is shown, moves
        /// the Back button to its bottom, and links the controls' navigation.</summary>
        private void LayOut(bool language)
        {
            int count = language ? 4 : 3;
            // With three rows the height is 120 + 216 + 110 = 446, matching the size Build starts
            // with. With four it is 518, and the Back button's top moves from 336 to 408.
            float height = RowTop + (count * RowStep) + 110f;
            _panelRect.sizeDelta = new Vector2(Width, height);
            Place((RectTransform)_backButton.transform, Width - Margin - BackWidth, height - Margin - BackHeight, BackWidth, BackHeight);
            _languageRow.SetActive(language);
            // The first language button is null when the row is hidden or no languages exist, and
            // navigation then skips straight between Frame Rate and Back.
            Selectable first = language && _languageButtons.Count > 0 ? _languageButtons[0].button : null;
            Lead(_frameRateSlider, _viewDistanceSlider, first != null ? first : _backButton);
            // Down from Back is left unset, so the chain ends at Back.
            Lead(_backButton, first != null ? first : _frameRateSlider, null);
            for (int index = 0; index < _languageButtons.Count; index++)
            {
                // Every language button leads up to Frame Rate and down to Back. Left and right
                // stop at the ends of the row rather than wrapping.
                _languageButtons[index].button.navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = _frameRateSlider,
                    selectOnDown = _backButton,
                    selectOnLeft = index > 0 ? _languageButtons[index - 1].button : null,
                    selectOnRight = index + 1 < _languageButtons.Count ? _languageButtons[index + 1].button : null,
                };
            }
        }

        /// <summary>Builds the modal widget tree.</summary>
        private void Build()
        {
            RectTransform root = (RectTransform)transform;

            // The blocker is created before the panel so it draws beneath it. It spans the whole
            // root at 75% opacity and takes raycasts, which keeps clicks from reaching anything
            // behind the window.
            _blocker = CreateImage("Blocker", root, new Color(UiPalette.Graphite.r, UiPalette.Graphite.g, UiPalette.Graphite.b, 0.75f)).gameObject;
            Stretch((RectTransform)_blocker.transform);
            _blocker.GetComponent<Image>().raycastTarget = true;

            RectTransform panel = CreateImage("Settings Panel", root, UiPalette.Panel);
            // 446 is the three-row height. LayOut resizes the panel before it is ever shown.
            panel.sizeDelta = new Vector2(Width, 446f);
            _panelRect = panel;
            panel.GetComponent<Image>().raycastTarget = true;
            AddOutline(panel.gameObject, UiPalette.PanelStroke, 2f);
            // A 5-pixel accent strip runs along the top edge.
            Place(CreateImage("Accent", panel, UiPalette.CopperOrange), 0f, 0f, Width, 5f);
            _panel = panel.gameObject;

            Text title = GameFont.CreateText(panel, "Heading", UiPalette.BoneWhite, 40);
            LocalizedLabel.Attach(title, "menu.settings", true);
            title.fontStyle = FontStyle.Bold;
            Place(title.rectTransform, Margin, 34f, Width - (Margin * 2f), 52f);

            _volumeSlider = Row(panel, 0, "Volume", "settings.volume", 0f, 1f, false, out _volumeValue);
            _volumeSlider.onValueChanged.AddListener(SetVolume);
            _viewDistanceSlider = Row(panel, 1, "View Distance", "settings.view_distance", 4f, 14f, true, out _viewDistanceValue);
            _viewDistanceSlider.onValueChanged.AddListener(SetViewDistance);
            // The range is the index span of the presets, not frame rates.
            _frameRateSlider = Row(panel, 2, "Frame Rate", "settings.frame_rate", 0f, FrameRateSetting.Steps.Length - 1, true, out _frameRateValue);
            _frameRateSlider.onValueChanged.AddListener(SetFrameRateStep);

            BuildLanguageRow(panel, 3);

            _backButton = UiButtons.Create(panel, "Back Button", "menu.back", UiIcon.Back, false, 28, out Text backText);
            Place((RectTransform)_backButton.transform, Width - Margin - BackWidth, 336f, BackWidth, BackHeight);
            _backButton.onClick.AddListener(Close);

            // Only these links are fixed. Frame Rate and Back depend on the language row, so
            // LayOut sets them.
            Lead(_volumeSlider, null, _viewDistanceSlider);
            Lead(_viewDistanceSlider, _volumeSlider, _frameRateSlider);

            // Awake builds the tree with the window hidden, so nothing shows until Open.
            LayOut(ShowsLanguage);
            _blocker.SetActive(false);
            _panel.SetActive(false);
        }

        /// <summary>One button per registered language, plus the caption naming the row.</summary>
        private void BuildLanguageRow(RectTransform panel, int index)
        {
            float top = RowTop + (index * RowStep);
            _languageRow = new GameObject("Language Row", typeof(RectTransform));
            RectTransform row = (RectTransform)_languageRow.transform;
            row.SetParent(panel, false);
            // The row fills the panel, so Place puts its children in panel coordinates, and one
            // SetActive hides the caption and buttons together.
            Stretch(row);

            Text label = GameFont.CreateText(row, "Language Label", UiPalette.BoneWhite, 26);
            LocalizedLabel.Attach(label, "menu.language", false);
            label.alignment = TextAnchor.MiddleLeft;
            Place(label.rectTransform, Margin, top, 230f, RowHeight);

            IReadOnlyList<Language> languages = Texts.Languages;
            const float buttonsLeft = 290f;
            const float gap = 12f;
            // The buttons share the space from x 290 to 840 with 12-pixel gaps. For example, two
            // languages give (550 − 12) / 2 = 269 each. Max(1, …) only prevents a division by
            // zero.
            float width = (Width - Margin - buttonsLeft - (languages.Count - 1) * gap) / Mathf.Max(1, languages.Count);
            for (int slot = 0; slot < languages.Count; slot++)
            {
                Language language = languages[slot];
                Button button = UiButtons.Create(
                    row, "Language " + language.Code, null, UiIcon.None, false, 22, out Text caption);
                caption.text = language.Name.ToUpperInvariant();
                // The buttons are 52 pixels tall, 4 more than the 44-pixel row above and below, so
                // they stay centred on the row.
                Place((RectTransform)button.transform, buttonsLeft + slot * (width + gap), top - 4f, width, 52f);
                string code = language.Code;
                button.onClick.AddListener(() => ChooseLanguage(code));
                _languageButtons.Add((button, language));
            }
        }

        /// <summary>Creates one labelled control row whose slider spans the row.</summary>
        private static Slider Row(RectTransform panel, int index, string name, string key, float min, float max, bool wholeNumbers, out Text value)
        {
            float top = RowTop + (index * RowStep);
            const float sliderLeft = 290f;
            const float sliderWidth = 310f;

            Text label = GameFont.CreateText(panel, name + " Label", UiPalette.BoneWhite, 26);
            LocalizedLabel.Attach(label, key, false);
            label.alignment = TextAnchor.MiddleLeft;
            Place(label.rectTransform, Margin, top, 230f, RowHeight);

            Slider slider = CreateSlider(panel, name + " Slider");
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = wholeNumbers;
            // The slider spans x 290 to 600, leaving a 20-pixel gap before the value text.
            Place((RectTransform)slider.transform, sliderLeft, top, sliderWidth, RowHeight);

            value = GameFont.CreateText(panel, name + " Value", UiPalette.MutedText, 22);
            value.alignment = TextAnchor.MiddleRight;
            value.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The value text ends at 840, the right margin. Overflow keeps longer translations
            // from wrapping or being cut.
            Place(value.rectTransform, 620f, top, 220f, RowHeight);
            return slider;
        }

        /// <summary>Creates a basic slider with directly manipulable recessed background, fill, and handle art.</summary>
        private static Slider CreateSlider(Transform parent, string name)
        {
            GameObject root = new GameObject(name, typeof(RectTransform), typeof(Slider));
            RectTransform rootRect = (RectTransform)root.transform;
            rootRect.SetParent(parent, false);

            RectTransform background = CreateImage("Background", rootRect, UiPalette.ListWell);
            // The fill area uses the same 30–70% band as the track, so the fill lines up with it.
            Band(background, 0.30f, 0.70f);
            background.GetComponent<Image>().raycastTarget = true;
            AddOutline(background.gameObject, UiPalette.PanelStroke, 1f);

            RectTransform fillArea = new GameObject("Fill Area", typeof(RectTransform)).GetComponent<RectTransform>();
            fillArea.SetParent(rootRect, false);
            Band(fillArea, 0.30f, 0.70f);
            RectTransform fill = CreateImage("Fill", fillArea, UiPalette.CopperOrange);
            // The Slider drives the fill's anchors, so a zero size makes the fill match them
            // exactly.
            fill.sizeDelta = Vector2.zero;

            RectTransform slideArea = new GameObject("Handle Slide Area", typeof(RectTransform)).GetComponent<RectTransform>();
            slideArea.SetParent(rootRect, false);
            Stretch(slideArea);
            // The 9-pixel inset is half the handle's 18-pixel width, so at either end the handle
            // stays within the slider's bounds.
            slideArea.offsetMin = new Vector2(9f, 4f);
            slideArea.offsetMax = new Vector2(-9f, -4f);
            RectTransform handle = CreateImage("Handle", slideArea, Color.white);
            // A zero height offset lets the handle take the full height of the slide area.
            handle.sizeDelta = new Vector2(18f, 0f);
            Image handleImage = handle.GetComponent<Image>();
            handleImage.raycastTarget = true;

            Slider slider = root.GetComponent<Slider>();
            slider.fillRect = fill;
            slider.handleRect = handle;
            slider.targetGraphic = handleImage;
            slider.direction = Slider.Direction.LeftToRight;
            ColorBlock colors = slider.colors;
            colors.normalColor = UiPalette.BoneWhite;
            colors.highlightedColor = UiPalette.ElectricCyan;
            colors.selectedColor = UiPalette.ElectricCyan;
            colors.pressedColor = UiPalette.CopperOrange;
            colors.disabledColor = UiPalette.SteelGray;
            colors.fadeDuration = 0.08f;
            slider.colors = colors;
            return slider;
        }

        /// <summary>Ties a control's up/down to its neighbouring rows with explicit navigation.</summary>
        private static void Lead(Selectable control, Selectable up, Selectable down)
        {
            control.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = up,
                selectOnDown = down,
            };
        }

        /// <summary>Creates an anchored Image child and returns its rectangle.</summary>
        private static RectTransform CreateImage(string name, Transform parent, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = color;
            // Images start without raycasts. Callers switch them on only where input must be
            // caught: the blocker, the panel, the track and the handle.
            image.raycastTarget = false;
            return (RectTransform)go.transform;
        }

        /// <summary>Adds a pixel-style outline.</summary>
        private static void AddOutline(GameObject target, Color color, float distance)
        {
            Outline outline = target.AddComponent<Outline>();
            outline.effectColor = color;
            // A negative y offsets the outline downward, because Unity UI's y axis points up.
            outline.effectDistance = new Vector2(distance, -distance);
        }

        /// <summary>Fills a rectangle transform with its parent.</summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>Anchors a rectangle across a fraction of its parent's height.</summary>
        private static void Band(RectTransform rect, float bottom, float top)
        {
            rect.anchorMin = new Vector2(0f, bottom);
            rect.anchorMax = new Vector2(1f, top);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>Positions a rectangle by its top-left corner and fixed pixel size.</summary>
        private static void Place(RectTransform rect, float left, float top, float width, float height)
        {
            // The anchor and pivot sit at the parent's top-left, and top is negated so positive
            // values measure downward from the top edge.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(left, -top);
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
