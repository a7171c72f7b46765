/*
 * Renders the in-game chat as a runtime-built overlay: a fixed pool of line views stacked above a
 * single-line input field, all under a root anchored to the HUD's bottom-left corner. Chat events
 * from the connection are appended to a capped history and set a dirty flag, and Update then
 * copies the newest entries into the pool and fades each shown line by its age unless the field is
 * open. Opening asks the modal coordinator first, swaps which input actions are enabled, and waits
 * for the field to report focus before putting in any starting text. Submitting sends the cleaned
 * text only when it is non-empty and the connection is up, then closes, which clears the field and
 * notifies the modals. Every keyboard, including ones connected later, is watched for a typed "/",
 * which opens the chat prefilled for a command.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.Simulation;
using VoxelGame.Networking;

namespace VoxelGame.UI
{
    /// <summary>
    ///     The ingame chat: the last few messages as small lines above an input field. Server messages
    ///     (join/leave notices) render cyan, player messages bone with the sender's name in copper.
    ///     Opening the field steals the focus from the game — the chat's own actions switch off and the
    ///     player's actions with them (<see cref="ModalWindows" />), so typing never walks the body.
    /// </summary>
    /// <remarks>
    ///     The controls come from <see cref="CodeInputActions" />: T and Enter open, numpad divide or a
    ///     typed "/" opens for a command, Enter sends.
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class ChatView : GameConnectionListener, IModalWindow
    {
        /// <summary>
        /// Cap on stored lines, independent of how many are shown; when full, the oldest entry is
        /// removed before the new one is added, so the count stays at 50.
        /// </summary>
        public const int HistorySize = 50;
        private const float LineBackgroundAlpha = 0.6f;
        /// <summary>
        /// The lines container is lifted FieldHeight + 6 above the root's bottom, so the lines sit
        /// above the field with a 6-pixel gap.
        /// </summary>
        private const float FieldHeight = 44f;

        /// <summary>
        /// May stay null; Open then opens without asking anyone, and closing notifies no one.
        /// </summary>
        [Header("Scene")]
        [SerializeField]
        [Tooltip("Lets one window open at a time (not over the pause menu or the inventory) and " +
                 "silences the player while typing.")]
        private ModalWindows _modals;

        /// <summary>
        /// Read only in Build during Awake, so the size of the line pool is fixed from then on.
        /// </summary>
        [Header("Look")]
        [SerializeField]
        [Min(1f)]
        [Tooltip("Lines shown at once.")]
        private int _shownLines = 10;

        [SerializeField]
        [Min(0.5f)]
        [Tooltip("Seconds a new line stays fully visible before it fades.")]
        private float _lineSeconds = 10f;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Seconds a line takes to fade out.")]
        private float _fadeSeconds = 1.5f;

        [SerializeField]
        [Min(200f)]
        [Tooltip("Width of the chat in reference pixels (the HUD scales from 1920 × 1080).")]
        private float _width = 720f;

        [SerializeField]
        [Tooltip("Bottom-left corner of the chat, from the HUD's bottom-left corner (above the hotbar).")]
        private Vector2 _offset = new(16f, 160f);

        [SerializeField]
        [Min(8f)]
        [Tooltip("Font size of the lines and the field, in reference pixels.")]
        private int _fontSize = 22;

        /// <summary>
        /// History is oldest first; the line views are a pool of _shownLines views reused for the
        /// newest entries; the keyboard list records each keyboard subscribed to onTextInput so it
        /// is subscribed once and can be unsubscribed.
        /// </summary>
        private readonly List<Line> _history = new();
        private readonly List<LineView> _lineViews = new();
        private readonly List<Keyboard> _keyboards = new();
        private InputAction _openAction;
        private InputAction _commandAction;
        private InputAction _submitAction;
        private RectTransform _root;
        private GameObject _fieldPanel;
        private InputField _field;
        /// <summary>
        /// Starting text waiting for the field to gain focus; null means nothing is pending, and
        /// Open always sets a non-null value, even an empty one.
        /// </summary>
        private string _pendingText;
        private bool _isOpen;
        /// <summary>
        /// Set for each incoming message and cleared in Update, so several messages in one frame
        /// cause one refresh of the line views.
        /// </summary>
        private bool _dirty;

        /// <inheritdoc />
        public bool IsOpen => _isOpen;

        /// <summary>The input field, for tests to drive without pressing a key.</summary>
        public InputField Field => _field;

        /// <summary>The last lines received, oldest first (no more than <see cref="HistorySize" />).</summary>
        public IReadOnlyList<Line> History => _history;

        /// <summary>Tells the chat which modals to coordinate with.</summary>
        public void Configure(ModalWindows modals) => _modals = modals;

        /// <summary>
        ///     Starts typing, with <paramref name="text" /> already in the field — "/" opens it that way
        ///     for commands. Does nothing while another modal is open.
        /// </summary>
        public void Open(string text = "")
        {
            // The _isOpen check comes first, so a second Open never asks the modals again; if
            // TryOpen refuses, no state changes.
            if (_isOpen || (_modals != null && !_modals.TryOpen(this)))
                return;

            SetOpen(true);
            // The field is emptied now and the pending text is written in Update once focus
            // arrives: "/" from OpenForCommand ends up as the text "/" with the caret at 1.
            _pendingText = text ?? string.Empty;
            _field.text = string.Empty;
            _field.ActivateInputField();
        }

        /// <summary>Goes back to normal play without sending.</summary>
        public void Close()
        {
            if (!_isOpen)
                return;

            SetOpen(false);
        }

        /// <summary>Sends the field's message (if any) and closes. Escape is <see cref="Close" />.</summary>
        public void Submit()
        {
            if (!_isOpen)
                return;

            // Text that is empty after cleaning, or typed while not connected, is dropped without
            // a message, and the chat still closes below.
            var message = Chat.Clean(_field.text);
            if (message.Length > 0 && Connection != null && Connection.IsConnected)
                Connection.Send(new ChatCommand(message));

            SetOpen(false);
        }

        /// <summary>
        ///     How visible a line is, <paramref name="ageSeconds" /> after it arrived: fully visible for
        ///     <paramref name="lineSeconds" />, then fading to invisible over <paramref name="fadeSeconds" />.
        /// </summary>
        public static float LineAlpha(float ageSeconds, float lineSeconds, float fadeSeconds)
        {
            // Up to and including lineSeconds the line is fully opaque.
            if (ageSeconds <= lineSeconds)
                return 1f;

            // With 10 s shown and 1.5 s fade, age 10.75 gives 1 − 0.75 / 1.5 = 0.5, and age 12
            // gives a negative value clamped to 0; a zero or negative fade is floored at 0.001 s,
            // which avoids a division by zero and makes the fade nearly instant.
            return Mathf.Clamp01(1f - (ageSeconds - lineSeconds) / Mathf.Max(0.001f, fadeSeconds));
        }

        /// <summary>The sender's visible part: "Name:" for a player message, nothing for a server one.</summary>
        public static string NameLabel(ChatMessageEvent message)
        {
            // A player with an empty name shows as "?:", so the copper label never goes blank for
            // a player line.
            return message.IsFromServer ? string.Empty : (message.SenderName.Length > 0 ? message.SenderName : "?") + ":";
        }

        /// <summary>The text a line shows: the player's words, or the translated notice.</summary>
        public static string TextOf(ChatMessageEvent message)
        {
            // Server notices go through Texts.Translate; player text is shown as received.
            return message.IsFromServer ? Texts.Translate(message.Notice) : message.Text;
        }

        // ---------------------------------------------------------------
        //  Lifecycle
        // ---------------------------------------------------------------

        private void Awake()
        {
            // Enter is bound both here and for sending; SetActions keeps only one of the two
            // enabled, so Enter opens while closed and sends while open.
            _openAction = CodeInputActions.Button(
                "Chat", _ => Open(),
                "<Keyboard>/t", "<Keyboard>/enter", "<Keyboard>/numpadEnter");
            _commandAction = CodeInputActions.Button(
                "Chat Command", _ => OpenForCommand(),
                "<Keyboard>/numpadDivide");
            _submitAction = CodeInputActions.Button(
                "Chat Send", _ => Submit(),
                "<Keyboard>/enter", "<Keyboard>/numpadEnter");

            // Build must run before SetOpen, which hides _fieldPanel and clears _field; OnEnable
            // enables the actions afterwards through SetActions.
            Build();
            SetOpen(false);
        }

        private void OnEnable()
        {
            SetActions();
            InputSystem.onDeviceChange += OnDeviceChange;

            // Keyboards present before enabling are subscribed here; later ones come through
            // OnDeviceChange.
            foreach (var device in InputSystem.devices)
                if (device is Keyboard keyboard)
                    Listen(keyboard);
        }

        private void OnDisable()
        {
            InputSystem.onDeviceChange -= OnDeviceChange;

            foreach (var keyboard in _keyboards)
                keyboard.onTextInput -= OnTextInput;

            // Clearing lets the next OnEnable subscribe the same keyboards again, because Listen
            // skips any keyboard already in the list.
            _keyboards.Clear();
            _openAction.Disable();
            _commandAction.Disable();
            _submitAction.Disable();
        }

        protected override void OnDestroy()
        {
            // The base listener is torn down first, then the three actions created in Awake are
            // disposed.
            base.OnDestroy();
            _openAction.Dispose();
            _commandAction.Dispose();
            _submitAction.Dispose();
        }

        // --- Typed characters, for "/" to open a command ---

        private void Listen(Keyboard keyboard)
        {
            // Without this guard, a Reconnected event for a keyboard already watched would
            // subscribe it twice and deliver each character twice.
            if (_keyboards.Contains(keyboard))
                return;

            keyboard.onTextInput += OnTextInput;
            _keyboards.Add(keyboard);
        }

        private void OnDeviceChange(InputDevice device, InputDeviceChange change)
        {
            if (device is not Keyboard keyboard)
                return;

            if (change == InputDeviceChange.Added || change == InputDeviceChange.Reconnected)
            {
                Listen(keyboard);
            }
            else if (change == InputDeviceChange.Removed && _keyboards.Remove(keyboard))
            {
                keyboard.onTextInput -= OnTextInput;
            }
        }

        private void OnTextInput(char character)
        {
            // While the chat is open, "/" is ordinary text for the field and does not reopen
            // anything.
            if (!_isOpen && character == '/')
                OpenForCommand();
        }

        private void OpenForCommand()
        {
            Open("/");
        }

        // --- Session ---

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            // Every other game event is ignored.
            if (gameEvent is not ChatMessageEvent message)
                return;

            if (_history.Count >= HistorySize)
                _history.RemoveAt(0);

            // Unscaled time keeps ages, and so the fading, running while the time scale is 0.
            _history.Add(new Line(message, Time.unscaledTime));
            _dirty = true;
        }

        // ---------------------------------------------------------------
        //  Update
        // ---------------------------------------------------------------

        private void Update()
        {
            if (_isOpen && _field.isFocused && _pendingText != null)
            {
                // The field only takes the focus a frame after activation; the starting text is put in
                // once it has it, with the caret at its end.
                _field.text = _pendingText;
                _field.caretPosition = _pendingText.Length;
                // Once pending is null, the branch below may re-activate the field whenever it
                // loses focus while open.
                _pendingText = null;
            }
            else if (_isOpen && !_field.isFocused && _pendingText == null)
            {
                // Anything else took the focus while open (a stray click) — take it back: an open
                // chat that types into nothing is a window the player cannot get out of.
                _field.ActivateInputField();
            }

            if (_dirty)
            {
                ShowNewestLines();
                _dirty = false;
            }

            // Lines that have been standing long enough fade out; while typing, all stay visible.
            var now = Time.unscaledTime;
            foreach (var line in _lineViews)
            {
                // Only active views are faded; their ReceivedAt comes from ShowNewestLines, so
                // with the defaults a line aged 11 s has alpha 1 − 1 / 1.5 ≈ 0.33.
                if (line.Root.activeSelf)
                    line.Group.alpha = _isOpen ? 1f : LineAlpha(now - line.ReceivedAt, _lineSeconds, _fadeSeconds);
            }
        }

        // ---------------------------------------------------------------

        private void SetOpen(bool open)
        {
            _isOpen = open;

            if (!open)
            {
                // Clearing pending stops Update from writing stale starting text into a later
                // session.
                _pendingText = null;
                if (_field != null)
                {
                    _field.DeactivateInputField();
                    _field.text = string.Empty;
                }
            }

            if (_fieldPanel != null)
                _fieldPanel.SetActive(open);

            // The modals are told only on close; opening registers through TryOpen in Open.
            if (!open && _modals != null)
                _modals.NotifyClosed(this);

            // When inactive or disabled, SetActions is left to OnEnable, and OnDisable turns all
            // three actions off.
            if (isActiveAndEnabled)
                SetActions();
        }

        private void SetActions()
        {
            if (_isOpen)
            {
                _openAction.Disable();
                _commandAction.Disable();
                _submitAction.Enable();
            }
            else
            {
                _submitAction.Disable();
                _openAction.Enable();
                _commandAction.Enable();
            }
        }

        /// <summary>Puts the stored history into the line views: the newest <see cref="_shownLines" />, oldest on top.</summary>
        private void ShowNewestLines()
        {
            // With 23 stored lines and 10 views, first is 13 and views 0–9 show entries 13–22,
            // oldest on top; with 4 stored lines, views 0–3 show them and views 4–9 are hidden.
            var first = Mathf.Max(0, _history.Count - _lineViews.Count);
            for (var i = 0; i < _lineViews.Count; i++)
            {
                var historyIndex = first + i;
                var view = _lineViews[i];
                var shown = historyIndex < _history.Count;
                view.Root.SetActive(shown);

                if (!shown)
                    continue;

                var line = _history[historyIndex];
                view.Name.text = NameLabel(line.Message);
                // The name is hidden for server lines, and its minimum width is set to its
                // preferred width, so the non-wrapping name keeps its full width and only the
                // message text wraps.
                view.Name.gameObject.SetActive(!line.Message.IsFromServer);
                view.NameLayout.minWidth = view.Name.preferredWidth;
                view.Text.text = TextOf(line.Message);
                view.Text.color = line.Message.IsFromServer ? UiPalette.ElectricCyan : UiPalette.BoneWhite;
                view.ReceivedAt = line.ReceivedAt;
            }
        }

        // ---------------------------------------------------------------
        //  Build — at runtime
        // ---------------------------------------------------------------

        private void Build()
        {
            var rootObject = new GameObject("Chat Root", typeof(RectTransform));
            _root = (RectTransform) rootObject.transform;
            _root.SetParent(transform, false);
            // Anchors and pivot at zero measure _offset from the parent's bottom-left corner; the
            // root has zero height, and its children are placed from its bottom edge.
            _root.anchorMin = _root.anchorMax = _root.pivot = Vector2.zero;
            _root.anchoredPosition = _offset;
            _root.sizeDelta = new Vector2(_width, 0f);

            var linesObject = new GameObject("Chat Lines", typeof(RectTransform),
                typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            var lines = (RectTransform) linesObject.transform;
            lines.SetParent(_root, false);
            lines.anchorMin = new Vector2(0f, 0f);
            lines.anchorMax = new Vector2(1f, 0f);
            lines.pivot = new Vector2(0f, 0f);
            lines.anchoredPosition = new Vector2(0f, FieldHeight + 6f);
            lines.sizeDelta = Vector2.zero;

            var layout = linesObject.GetComponent<VerticalLayoutGroup>();
            layout.childAlignment = TextAnchor.LowerLeft;
            // The container sizes its children and fits its own height to them; with the bottom
            // pivot, it grows upward as more lines become active.
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 2f;
            linesObject.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The pool is created once here; ShowNewestLines only toggles and refills these views.
            for (var i = 0; i < _shownLines; i++)
                _lineViews.Add(BuildLine(lines, i));

            BuildField();
        }

        private LineView BuildLine(RectTransform parent, int index)
        {
            var lineObject = new GameObject("Chat Line " + index, typeof(RectTransform), typeof(Image),
                typeof(HorizontalLayoutGroup), typeof(CanvasGroup));
            lineObject.transform.SetParent(parent, false);

            var background = lineObject.GetComponent<Image>();
            var backdrop = UiPalette.Graphite;
            // The palette colour is copied into a local Color struct, so setting its alpha changes
            // only this backdrop.
            backdrop.a = LineBackgroundAlpha;
            background.color = backdrop;
            // Neither the backdrop nor the line group catches pointer events, so the chat lines
            // never take clicks meant for what lies behind them.
            background.raycastTarget = false;

            var layout = lineObject.GetComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 3, 3);
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;

            var group = lineObject.GetComponent<CanvasGroup>();
            group.interactable = group.blocksRaycasts = false;

            var nameText = GameFont.CreateText(lineObject.transform, "Name", UiPalette.CopperOrange, _fontSize);
            // The name never wraps and takes no spare width; the message below wraps and takes all
            // remaining width through flexibleWidth 1.
            nameText.horizontalOverflow = HorizontalWrapMode.Overflow;
            var nameLayout = nameText.gameObject.AddComponent<LayoutElement>();
            nameLayout.flexibleWidth = 0f;

            var text = GameFont.CreateText(lineObject.transform, "Text", UiPalette.BoneWhite, _fontSize);
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            var messageLayout = text.gameObject.AddComponent<LayoutElement>();
            messageLayout.flexibleWidth = 1f;

            // Views start hidden until ShowNewestLines activates them.
            lineObject.SetActive(false);
            return new LineView(lineObject, group, nameText, nameLayout, text);
        }

        private void BuildField()
        {
            _fieldPanel = new GameObject("Chat Field", typeof(RectTransform), typeof(Image), typeof(Outline), typeof(InputField));
            var fieldRect = (RectTransform) _fieldPanel.transform;
            fieldRect.SetParent(_root, false);
            fieldRect.anchorMin = new Vector2(0f, 0f);
            fieldRect.anchorMax = new Vector2(1f, 0f);
            fieldRect.pivot = new Vector2(0f, 0f);
            fieldRect.anchoredPosition = Vector2.zero;
            // The field stretches across the root's width at FieldHeight, at the bottom, under the
            // lines.
            fieldRect.sizeDelta = new Vector2(0f, FieldHeight);
            _fieldPanel.GetComponent<Image>().color = UiPalette.Panel;

            var outline = _fieldPanel.GetComponent<Outline>();
            outline.effectColor = UiPalette.ElectricCyan;
            outline.effectDistance = new Vector2(1f, -1f);

            // Unity's InputField: a text child to show the letters, a placeholder child, and the
            // component itself wiring them together.
            var text = GameFont.CreateText(fieldRect, "Text", UiPalette.BoneWhite, _fontSize);
            var placeholder = GameFont.CreateText(fieldRect, "Placeholder", UiPalette.MutedText, _fontSize);
            // The placeholder text is localized under the key "chat.placeholder".
            LocalizedLabel.Attach(placeholder, "chat.placeholder", false);
            placeholder.fontStyle = FontStyle.Italic;

            foreach (var graphic in new[] { text, placeholder })
            {
                var rect = graphic.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                // Text and placeholder fill the field, inset 12 px left and right and 4 px top and
                // bottom.
                rect.offsetMin = new Vector2(12f, 4f);
                rect.offsetMax = new Vector2(-12f, -4f);
                graphic.alignment = TextAnchor.MiddleLeft;
                graphic.horizontalOverflow = HorizontalWrapMode.Overflow;
            }

            _field = _fieldPanel.GetComponent<InputField>();
            _field.textComponent = text;
            _field.placeholder = placeholder;
            // The field holds at most 200 characters, and as a single line, Enter does not insert
            // a line break.
            _field.characterLimit = 200;
            _field.lineType = InputField.LineType.SingleLine;
            _field.caretColor = UiPalette.ElectricCyan;
            _field.customCaretColor = true;
            _field.selectionColor = UiPalette.TextSelection;
            _field.transition = Selectable.Transition.None;

            var navigation = _field.navigation;
            // No navigation, so arrow keys move the caret rather than the selection to another UI
            // element.
            navigation.mode = Navigation.Mode.None;
            _field.navigation = navigation;
        }

        /// <summary>
        /// References to one pooled line's parts; ReceivedAt is rewritten on each refresh, so the
        /// view fades by the age of the entry it currently shows.
        /// </summary>
        private sealed class LineView
        {
            public LineView(GameObject root, CanvasGroup group, Text name, LayoutElement nameLayout, Text text)
            {
                Root = root;
                Group = group;
                Name = name;
                NameLayout = nameLayout;
                Text = text;
            }

            public GameObject Root { get; }
            public CanvasGroup Group { get; }
            public Text Name { get; }
            public LayoutElement NameLayout { get; }
            public Text Text { get; }
            public float ReceivedAt { get; set; }
        }

        /// <summary>One message the chat has shown (the "last few" are <see cref="History" />).</summary>
        public readonly struct Line
        {
            /// <summary>
            /// An immutable pair of the event and its unscaled arrival time, copied into a view's
            /// ReceivedAt when shown.
            /// </summary>
            public Line(ChatMessageEvent message, float receivedAt)
            {
                Message = message;
                ReceivedAt = receivedAt;
            }

            public ChatMessageEvent Message { get; }
            public float ReceivedAt { get; }
        }
    }
}
