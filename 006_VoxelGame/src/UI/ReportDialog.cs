/*
 * Builds at runtime and runs a modal window where the player writes a bug report or an idea and
 * sends it through a ReportSender, optionally with a log tail, the session state and a screenshot.
 * Open resets the window and gets a picture, either straight from ScreenshotSource or by hiding
 * the whole canvas and grabbing the screen at the end of a frame. If that grab never arrives,
 * Update brings the canvas back after CaptureFrames frames. Submit packs the inputs into a
 * GameReport and hands it to the sender with OnAnswered as the callback; a successful answer turns
 * the window into a read-only receipt whose send button opens the ticket. Refresh recomputes the
 * button faces, their usability and the counter after every change, and Close and OnDestroy both
 * cancel any upload.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.Protocol;
using VoxelGame.Looks;
using VoxelGame.Reports;

namespace VoxelGame.UI
{
    /// <summary>Lets the player send a bug report or an idea.</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class ReportDialog : MonoBehaviour, IModalWindow
    {
        /// <summary>Frames after which a capture that never came gives the
        /// canvas back.</summary>
        public const int CaptureFrames = 3;

        /// <summary>The first JPEG quality tried for the screenshot.</summary>
        public const int ScreenshotQuality = 90;

        /// <summary>
        /// When a hub is set, Open asks TryOpen for the slot and Close calls NotifyClosed. When it
        /// stays null, HandleEscape closes the window itself. Configure can assign the hub from
        /// code.
        /// </summary>
        [SerializeField][Tooltip("Lets one window open at a time and silences " +
            "the player while one is (the game scene; none in the main menu).")]
        private ModalWindows _modals;

        /// <summary>
        /// Open, Close and Build always switch the blocker and the panel together, but IsOpen looks
        /// only at the panel.
        /// </summary>
        private GameObject _blocker;
        private GameObject _panel;
        /// <summary>Hides the whole canvas for the capture, so the window does
        /// not appear in the screenshot.</summary>
        private CanvasGroup _group;
        private Text _heading;
        private InputField _titleField;
        private InputField _descriptionField;
        private Text _descriptionHint;
        private Text _counter;
        private Toggle _attachLog;
        private Toggle _attachScreenshot;
        private RawImage _thumbnail;
        /// <summary>
        /// The dialog owns this texture. SetScreenshot destroys the previous one when a different
        /// one replaces it, and OnDestroy destroys whatever is left.
        /// </summary>
        private Texture2D _screenshot;
        /// <summary>
        /// Set between StartCapture and EndCapture. While it is true, Submit does nothing and
        /// Refresh keeps the send button unusable.
        /// </summary>
        private bool _capturing;
        /// <summary>
        /// The deadline frame for the capture. A capture started at frame 100 with CaptureFrames 3
        /// holds 103, and Update ends it on the first frame above that, frame 104.
        /// </summary>
        private int _captureUntilFrame;
        private Text _status;
        private Button _sendButton;
        private Text _sendText;
        private Button _cancelButton;
        private Text _cancelText;
        /// <summary>The answer once one came: a sent report stays until closed.</summary>
        private ReportResult? _sent;
        /// <summary>
        /// Awake creates it from the report server in the launch arguments. The Sender setter can
        /// replace it only while nothing is being sent.
        /// </summary>
        private ReportSender _sender;
        /// <summary>
        /// The callback passed to Open. Close clears it before invoking it, so it runs at most once
        /// per opening.
        /// </summary>
        private Action _closed;
        /// <summary>
        /// Awake creates it, OnEnable and OnDisable switch it on and off with the component, and
        /// OnDestroy disposes it.
        /// </summary>
        private InputAction _escapeAction;

        // --- Sources, defaulted from the running app ------------------------

        /// <summary>Who is playing right now, or null (the main menu field).</summary>
        public Func<string> PlayerNameSource { get; set; } = MainMenu.RememberedPlayerName;

        /// <summary>The tail of this session's log, or null when not wanted.</summary>
        public Func<string> LogSource { get; set; } = () => LogTail.Game.ForReport();

        /// <summary>The session state right at the press.</summary>
        public Func<string> StateSource { get; set; } = SessionMonitor.DescribeState;

        /// <summary>Opens a finished ticket in the browser.</summary>
        public Action<string> OpenUrl { get; set; } = Application.OpenURL;

        public bool IsOpen => _panel != null && _panel.activeSelf;
        public ReportKind Kind { get; private set; }

        /// <summary>Handles for the tests to fill and push — the play-mode suite
        /// works on exactly what the player sees.</summary>
        public InputField TitleField => _titleField;
        public InputField DescriptionField => _descriptionField;
        public Toggle AttachLog => _attachLog;
        public Toggle AttachScreenshot => _attachScreenshot;
        public Texture2D Screenshot => _screenshot;

        /// <summary>Whether the screenshot is still being taken (the canvas
        /// hidden for it); sending waits for it.</summary>
        public bool IsCapturing => _capturing;

        /// <summary>Whether the open window carries an answered ticket.</summary>
        public bool IsSent => _sent.HasValue;
        /// <summary>
        /// Null until an answer arrives, and also null when the answer carries no URL.
        /// </summary>
        public string TicketUrl => _sent?.Url;

        /// <summary>The controls an honest press works on, by name.</summary>
        public Button SendButton => _sendButton;
        public Button CancelButton => _cancelButton;

        public string Heading => _heading.text;
        public string SendButtonText => _sendText.text;
        public string CancelButtonText => _cancelText.text;
        public string Status => _status.text;
        /// <summary>
        /// False when there is no sender; otherwise it is the sender's own flag.
        /// </summary>
        public bool IsSending => _sender != null && _sender.IsSending;

        /// <summary>The sender; it cannot be switched while a report is being
        /// sent.</summary>
        public ReportSender Sender
        {
            get => _sender;
            set
            {
                // Close and OnDestroy cancel through _sender, so swapping the sender mid-upload
                // would leave the running upload beyond their reach.
                if (IsSending) throw new InvalidOperationException(
                    "Not while a report is being sent.");
                // Null is refused. Awake has already made a sender, so this setter only ever
                // replaces one.
                _sender = value ?? throw new ArgumentNullException(nameof(value));
            }
        }

        /// <summary>Where the screenshot of 'the game as it was' comes from, or
        /// null for a capture of the open screen.</summary>
        public Func<Texture2D> ScreenshotSource { get; set; }

        /// <summary>
        /// Supplies the modal hub from code when it was not set in the inspector.
        /// </summary>
        public void Configure(ModalWindows modals) => _modals = modals;

        /// <summary>Picks the text, starts forgetting anything left from a
        /// previous window and asks for the screenshot.</summary>
        public void Open(ReportKind kind, Action closed = null)
        {
            // A second Open while the window is open is ignored, and so is one the hub refuses. In
            // both cases nothing changes, including the stored closed callback.
            if (IsOpen || (_modals != null && !_modals.TryOpen(this))) return;

            Kind = kind;
            _closed = closed;
            // Dropping the previous answer returns the window to its sending state, which Refresh
            // and SetScreenshot both read.
            _sent = null;
            bool bug = kind == ReportKind.Bug;
            _heading.text = LocalizedLabel.TextOf(bug ? "report.bug_title" : "report.idea_title", true);
            _descriptionHint.text = Texts.Get(bug ? "report.bug_hint" : "report.idea_hint");
            _titleField.text = string.Empty;
            _descriptionField.text = string.Empty;
            // Re-enables the fields that a successful answer locked. The screenshot toggle's
            // interactable flag is set by SetScreenshot instead.
            _titleField.interactable = _descriptionField.interactable = _attachLog.interactable = true;
            // The log is attached by default only for bug reports.
            _attachLog.isOn = bug;
            _status.text = string.Empty;
            // A success turns the status bone white, so the warning colour is restored for any
            // error shown during this opening.
            _status.color = UiPalette.Warning;

            _blocker.SetActive(true);
            _panel.SetActive(true);
            // Drops any leftover picture. With _sent cleared, this leaves the screenshot toggle
            // off and disabled until a texture arrives.
            SetScreenshot(null);

            // A supplied source gives the picture at once. Otherwise the canvas is hidden and the
            // screen is grabbed at the end of the frame, so for a few frames the window is open
            // but invisible.
            if (ScreenshotSource != null)
                SetScreenshot(ScreenshotSource());
            else
                StartCapture();

            // During a capture this Refresh leaves send unusable. CaptureAtFrameEnd or Update
            // refresh again once the capture ends.
            Refresh();
            _titleField.Select();
            _titleField.ActivateInputField();
        }

        public void Close()
        {
            // Closing cancels the upload: the ticket must not appear with a
            // window nobody is looking at.
            if (_sender != null) _sender.Cancel();
            // Everything below runs only for an open window, so a repeated Close does nothing
            // beyond cancelling.
            if (!IsOpen) return;
            _blocker.SetActive(false);
            _panel.SetActive(false);
            // Ends any pending capture so the canvas returns. The coroutine, if it wakes later,
            // then finds _capturing false and grabs nothing.
            EndCapture();
            SetScreenshot(null);
            if (_modals != null) _modals.NotifyClosed(this);
            // The field is cleared before the call, so a callback that reopens the dialog keeps
            // the new callback it passes to Open.
            Action closed = _closed;
            _closed = null;
            closed?.Invoke();
        }

        public void Submit()
        {
            // Ignored while closed, while sending and while capturing, so repeated presses cannot
            // start a second upload or send before the picture exists.
            if (!IsOpen || IsSending || _capturing) return;

            if (_sent.HasValue)
            {
                // The ticket is here: the button opens it, the window is for
                // closing.
                if (_sent.Value.Url != null) OpenUrl?.Invoke(_sent.Value.Url);
                return;
            }

            // The same check Refresh uses to make the button usable, repeated here because Submit
            // can also be called directly.
            if (!CanSend()) return;

            // Both the log and the state follow the log toggle. A missing source yields null.
            string log = _attachLog.isOn ? LogSource?.Invoke() : null;
            string state = _attachLog.isOn ? StateSource?.Invoke() : null;
            // Encoded only at send time. If the picture fails the size check at every quality, no
            // screenshot is sent.
            byte[] jpeg = _attachScreenshot.isOn ? EncodeScreenshot(_screenshot) : null;
            // Alongside the typed texts, Create receives the parsed build version, the operating
            // system, the player name and the user profile folder path.
            GameReport report = GameReport.Create(Kind, _titleField.text, _descriptionField.text,
                                                  BuildVersion.Parse(Application.version),
                                                  SystemInfo.operatingSystem, PlayerNameSource?.Invoke(),
                                                  log, Environment.GetFolderPath(
                                                      Environment.SpecialFolder.UserProfile),
                                                  state, jpeg);

            _status.text = string.Empty;
            // The sender calls OnAnswered with the result. Refresh right after reads IsSending to
            // show the sending label and lock the button.
            _sender.Send(report, OnAnswered);
            Refresh();
        }

        /// <summary>A JPEG of the screenshot at the best quality that passes
        /// the size check, or null when none does.</summary>
        public static byte[] EncodeScreenshot(Texture2D screenshot)
        {
            // Tries qualities 90, 70 and 50 in that order and returns the first whose bytes pass
            // IsValidScreenshot. For example, if 90 fails and 70 passes, 70 is returned and 50 is
            // never encoded.
            if (screenshot == null) return null;
            foreach (int quality in new[] { ScreenshotQuality, 70, 50 })
            {
                byte[] jpeg = screenshot.EncodeToJPG(quality);
                if (GameReport.IsValidScreenshot(jpeg)) return jpeg;
            }
            return null;
        }

        private bool CanSend() => CanSend(out _);

        private bool CanSend(out int descriptionLength)
        {
            // The length is measured after CleanDescription, so both the counter and the limit see
            // the cleaned text rather than the raw field.
            descriptionLength = GameReport.CleanDescription(_descriptionField.text).Length;
            return GameReport.IsValidTitle(_titleField.text)
                && GameReport.FitsDescription(descriptionLength);
        }

        private void OnAnswered(ReportResult result)
        {
            // On success the answer is kept and the window becomes a receipt. Focus goes to the
            // send button when there is a ticket to open, otherwise to cancel.
            if (result.Sent)
            {
                _sent = result;
                _heading.text = LocalizedLabel.TextOf("report.sent_title", true);
                _status.color = UiPalette.BoneWhite;
                _status.text = result.Message;
                // Locked so the sent text cannot be edited under a receipt; Open unlocks the
                // fields again.
                _titleField.interactable = _descriptionField.interactable =
                    _attachLog.interactable = _attachScreenshot.interactable = false;
                Refresh();
                EventSystemSelect(result.Url != null ? _sendButton : _cancelButton);
            }
            else
            {
                // A failure leaves _sent null and the inputs open, so the player can press send
                // again. The message appears in the warning colour that Open set.
                _status.text = result.Message;
                Refresh();
            }
        }

        private static void EventSystemSelect(Selectable control)
        {
            // A control that is not active in the hierarchy is not selected.
            if (control != null && control.gameObject.activeInHierarchy) control.Select();
        }

        /// <summary>The button faces and the count follow what the window is
        /// doing.</summary>
        private void Refresh()
        {
            // Computed before branching because the counter needs the length in both states.
            bool sending = IsSending;
            bool canSend = CanSend(out int length);

            if (_sent.HasValue)
            {
                _sendText.text = LocalizedLabel.TextOf("report.open_ticket", true);
                _cancelText.text = LocalizedLabel.TextOf("report.close", true);
                // Open ticket is usable only when the answer carries a URL.
                UiButtons.SetUsable(_sendButton, _sent.Value.Url != null);
            }
            else
            {
                _sendText.text = LocalizedLabel.TextOf(sending ? "report.sending" : "report.send", true);
                _cancelText.text = LocalizedLabel.TextOf("menu.cancel", true);
                // The send button works only when the report can be sent.
                UiButtons.SetUsable(_sendButton, !sending && canSend && !_capturing);
            }
            // The cleaned length over 10000, the same figure as the description field's
            // characterLimit, for example "120 / 10000".
            _counter.text = $"{length} / {10000}";
        }

        // --- The screenshot of the game as it was --------------------------

        private void StartCapture()
        {
            _capturing = true;
            _captureUntilFrame = Time.frameCount + CaptureFrames;
            // Fading the CanvasGroup instead of closing the panel keeps the dialog open but keeps
            // it out of the grabbed frame.
            _group.alpha = 0f;
            StartCoroutine(CaptureAtFrameEnd());
        }

        private IEnumerator CaptureAtFrameEnd()
        {
            // Waiting for the end of the frame grabs the fully rendered image, with the canvas
            // already faded out.
            yield return new WaitForEndOfFrame();
            // Close or the Update grace may have ended the capture first; in that case nothing is
            // grabbed.
            if (!_capturing) yield break;

            Texture2D shot = null;
            try
            {
                // A failing grab is logged and leaves shot null, so the window continues with no
                // picture and the screenshot toggle off.
                shot = ScreenCapture.CaptureScreenshotAsTexture();
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[Reports] No screenshot: {exception.Message}");
            }
            // The canvas comes back first, then the picture is shown and Refresh makes send usable
            // again.
            EndCapture();
            SetScreenshot(shot);
            Refresh();
        }

        private void EndCapture()
        {
            _capturing = false;
            if (_group != null) _group.alpha = 1f;
        }

        private void SetScreenshot(Texture2D shot)
        {
            // The old texture is destroyed only when a different one replaces it, so passing the
            // current texture again keeps it alive.
            if (_screenshot != null && _screenshot != shot) Destroy(_screenshot);
            _screenshot = shot;
            _thumbnail.texture = shot;
            _thumbnail.enabled = shot != null;
            // The toggle can be changed only when there is a picture and no answer yet.
            _attachScreenshot.interactable = shot != null && !_sent.HasValue;
            // It starts on only for bug reports, and never without a picture.
            _attachScreenshot.isOn = shot != null && Kind == ReportKind.Bug;
        }

        /// <summary>Closes the window on escape when no modal hub handles it.</summary>
        public void HandleEscape()
        {
            // With a hub present, escape is left to the hub. Here only an open window closes.
            if (_modals == null && IsOpen) Close();
        }

        // --- Lifecycle ------------------------------------------------------

        private void Awake()
        {
            _sender = new ReportSender(ReportSender.ServerFrom(
                LaunchArguments.OfThisProcess().ReportServer));
            // Escape on the keyboard or the east button on a gamepad both reach HandleEscape.
            _escapeAction = CodeInputActions.Button("Close Report", OnEscapePerformed,
                "<Keyboard>/escape", "<Gamepad>/buttonEast");
            // Built in Awake so every control exists before the first Open.
            Build();
        }

        private void OnEnable() => _escapeAction.Enable();
        private void OnDisable() => _escapeAction.Disable();

        private void OnEscapePerformed(InputAction.CallbackContext context) => HandleEscape();

        private void Update()
        {
            // A safety grace: a frame lost to the editor still brings the
            // canvas back.
            if (_capturing && Time.frameCount > _captureUntilFrame)
            {
                // Brings the canvas back with no picture and refreshes so send becomes usable. A
                // later-waking coroutine sees _capturing false and stops.
                EndCapture();
                Refresh();
            }
        }

        private void OnDestroy()
        {
            // Frees the texture the dialog owns.
            if (_screenshot != null) Destroy(_screenshot);
            // A destroyed window cancels any upload still running.
            if (_sender != null) _sender.Cancel();
            // Unsubscribes before disposing the action.
            _escapeAction.performed -= OnEscapePerformed;
            _escapeAction.Dispose();
        }

        // --- UI construction (one component, built at runtime) -------------

        private void Build()
        {
            RectTransform root = (RectTransform)transform;
            // Reuses an existing CanvasGroup or adds one. This is the group that StartCapture
            // fades.
            if (!TryGetComponent(out _group)) _group = gameObject.AddComponent<CanvasGroup>();

            // The dim layer behind the window, catching clicks.
            _blocker = CreateImage("Blocker", root,
                                   new Color(UiPalette.Graphite.r, UiPalette.Graphite.g,
                                             UiPalette.Graphite.b, 0.75f)).gameObject;
            Stretch((RectTransform)_blocker.transform);
            // CreateImage turned raycasting off, so it is turned back on here; clicks outside the
            // panel then land on the dim layer and not on the UI beneath.
            _blocker.GetComponent<Image>().raycastTarget = true;

            // A 900 by 780 panel. Its children are placed from its top-left corner through Place.
            RectTransform panel = CreateImage("Report Panel", root, UiPalette.Panel);
            panel.sizeDelta = new Vector2(900f, 780f);
            panel.GetComponent<Image>().raycastTarget = true;
            AddOutline(panel.gameObject, UiPalette.PanelStroke, 2f);
            // A 5-pixel copper strip along the panel's top edge.
            Place(CreateImage("Accent", panel, UiPalette.CopperOrange), 0f, 0f, 900f, 5f);
            _panel = panel.gameObject;

            // --- Heading ---------------------------------------------------
            _heading = GameFont.CreateText(panel, "Heading", UiPalette.BoneWhite, 40);
            _heading.fontStyle = FontStyle.Bold;
            Place(_heading.rectTransform, 40f, 34f, 820f, 52f);

            // --- Title -----------------------------------------------------
            Place(Label(panel, "Title Label", "report.title_label"), 40f, 108f, 820f, 26f);
            // The title's placeholder gets a fixed localized hint. The description's placeholder
            // is kept as _descriptionHint, and Open writes it per report kind.
            _titleField = CreateField(panel, "Title Field", 26, false, out Text placeholder);
            LocalizedLabel.Attach(placeholder, "report.title_hint", false);
            Place((RectTransform)_titleField.transform, 40f, 138f, 820f, 58f);
            // The field itself stops input at 200 characters.
            _titleField.characterLimit = 200;

            // --- Description -----------------------------------------------
            Place(Label(panel, "Description Label", "report.description_label"), 40f, 216f, 820f, 26f);
            _descriptionField = CreateField(panel, "Description Field", 22, true, out _descriptionHint);
            Place((RectTransform)_descriptionField.transform, 40f, 246f, 820f, 200f);
            // Matches the 10000 shown as the counter's total.
            _descriptionField.characterLimit = 10000;

            // The privacy note.
            Text privacy = GameFont.CreateText(panel, "Privacy Note", UiPalette.MutedText, 18);
            LocalizedLabel.Attach(privacy, "report.privacy", false);
            privacy.horizontalOverflow = HorizontalWrapMode.Wrap;
            Place(privacy.rectTransform, 40f, 454f, 650f, 46f);

            _counter = GameFont.CreateText(panel, "Counter", UiPalette.MutedText, 18);
            _counter.alignment = TextAnchor.UpperRight;
            Place(_counter.rectTransform, 700f, 454f, 160f, 26f);

            // --- Attachments -----------------------------------------------
            _attachLog = CreateToggle(panel, "Attach Log", "report.attach_log");
            Place((RectTransform)_attachLog.transform, 40f, 508f, 608f, 36f);

            _attachScreenshot = CreateToggle(panel, "Attach Screenshot", "report.attach_screenshot");
            Place((RectTransform)_attachScreenshot.transform, 40f, 554f, 608f, 36f);

            RectTransform shotHolder = CreateImage("Screenshot Frame", panel, UiPalette.Graphite);
            AddOutline(shotHolder.gameObject, UiPalette.PanelStroke, 2f);
            Place(shotHolder, 668f, 500f, 192f, 108f);
            var shot = new GameObject("Screenshot", typeof(RectTransform), typeof(RawImage));
            shot.transform.SetParent(shotHolder, false);
            Stretch((RectTransform)shot.transform);
            _thumbnail = shot.GetComponent<RawImage>();
            _thumbnail.raycastTarget = false;
            _thumbnail.enabled = false;

            // --- Status + buttons ------------------------------------------
            _status = GameFont.CreateText(panel, "Status", UiPalette.Warning, 20);
            _status.horizontalOverflow = HorizontalWrapMode.Wrap;
            Place(_status.rectTransform, 40f, 612f, 820f, 56f);

            _sendButton = UiButtons.Create(panel, "Send Button", null, UiIcon.Send, true, 28, out _sendText);
            Place((RectTransform)_sendButton.transform, 520f, 676f, 340f, 70f);
            _cancelButton = UiButtons.Create(panel, "Cancel Button", null, UiIcon.Back, false, 28, out _cancelText);
            // Cancel sits at x 160 to 500 and send at x 520 to 860, with a 20-pixel gap between
            // them.
            Place((RectTransform)_cancelButton.transform, 160f, 676f, 340f, 70f);

            // Each button goes through its method's own checks, so a press in the wrong state does
            // nothing.
            _sendButton.onClick.AddListener(Submit);
            _cancelButton.onClick.AddListener(Close);
            // Every keystroke refreshes the counter and the send button's usability.
            _titleField.onValueChanged.AddListener(_ => Refresh());
            _descriptionField.onValueChanged.AddListener(_ => Refresh());

            // --- Navigation ------------------------------------------------
            Lead(_titleField, null, _descriptionField, null, null);
            // The fields and toggles chain downward to send. Send and cancel point sideways at
            // each other, and both go up to the screenshot toggle.
            Lead(_descriptionField, _titleField, _attachLog, null, null);
            Lead(_attachLog, _descriptionField, _attachScreenshot, null, null);
            Lead(_attachScreenshot, _attachLog, _sendButton, null, null);
            Lead(_cancelButton, _attachScreenshot, null, null, _sendButton);
            Lead(_sendButton, _attachScreenshot, null, _cancelButton, null);

            // Built hidden; Open shows it.
            _blocker.SetActive(false);
            _panel.SetActive(false);
        }

        private static void Lead(Selectable control, Selectable up, Selectable down,
                                 Selectable left, Selectable right)
        {
            // Explicit mode makes gamepad moves follow only these links. A null link means no move
            // in that direction.
            control.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = up,
                                                  selectOnDown = down, selectOnLeft = left, selectOnRight = right };
        }

        /// <summary>A small caption above a field.</summary>
        private static RectTransform Label(Transform parent, string name, string key)
        {
            Text label = GameFont.CreateText(parent, name, UiPalette.MutedText, 18);
            LocalizedLabel.Attach(label, key, true);
            label.fontStyle = FontStyle.Bold;
            return label.rectTransform;
        }

        /// <summary>An input field: graphite, an electric cyan caret,
        /// outlined.</summary>
        private static InputField CreateField(Transform parent, string name, int fontSize,
                                              bool multiLine, out Text placeholder)
        {
            // The root image is the field's background, tinted graphite below.
            var root = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(InputField));
            root.transform.SetParent(parent, false);
            root.GetComponent<Image>().color = UiPalette.Graphite;
            AddOutline(root, UiPalette.PanelStroke, 2f);

            Text text = GameFont.CreateText(root.transform, "Text", UiPalette.BoneWhite, fontSize);
            placeholder = GameFont.CreateText(root.transform, "Placeholder", UiPalette.MutedText, fontSize);
            placeholder.fontStyle = FontStyle.Italic;
            foreach (var part in new[] { text, placeholder })
            {
                RectTransform rect = part.rectTransform;
                Stretch(rect);
                // Pads the text 14 pixels on each side and 8 pixels top and bottom inside the
                // stretched rect.
                rect.offsetMin = new Vector2(14f, 8f);
                rect.offsetMax = new Vector2(-14f, -8f);
                // A multi-line field wraps from the top-left. A single-line field is vertically
                // centred and runs past its right edge.
                part.alignment = multiLine ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft;
                part.horizontalOverflow = multiLine ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
                part.verticalOverflow = VerticalWrapMode.Truncate;
            }

            var field = root.GetComponent<InputField>();
            field.textComponent = text;
            field.placeholder = placeholder;
            field.lineType = multiLine ? InputField.LineType.MultiLineNewline
                                       : InputField.LineType.SingleLine;
            field.caretColor = UiPalette.ElectricCyan;
            // Unity applies caretColor only when customCaretColor is on.
            field.customCaretColor = true;
            field.selectionColor = UiPalette.TextSelection;
            // ColorBlock is a struct, so it is copied, changed and assigned back.
            ColorBlock colors = field.colors;
            colors.highlightedColor = UiPalette.FieldHighlight;
            field.colors = colors;
            return field;
        }

        /// <summary>A toggle with a copper check and no transition of its
        /// own.</summary>
        private static Toggle CreateToggle(Transform parent, string name, string key)
        {
            var root = new GameObject(name, typeof(RectTransform), typeof(Toggle));
            root.transform.SetParent(parent, false);

            RectTransform box = CreateImage("Box", root.transform, UiPalette.Graphite);
            // The box is pinned to the left middle of the toggle row, 30 by 30 pixels.
            box.anchorMin = box.anchorMax = new Vector2(0f, 0.5f);
            box.pivot = new Vector2(0f, 0.5f);
            box.sizeDelta = new Vector2(30f, 30f);
            // The box catches clicks for the toggle on the parent object.
            box.GetComponent<Image>().raycastTarget = true;
            AddOutline(box.gameObject, UiPalette.SteelGray, 2f);
            RectTransform check = CreateImage("Checkmark", box, UiPalette.CopperOrange);
            Stretch(check);
            check.offsetMin = new Vector2(6f, 6f);
            check.offsetMax = new Vector2(-6f, -6f);

            Text label = GameFont.CreateText(root.transform, "Label", UiPalette.BoneWhite, 22);
            LocalizedLabel.Attach(label, key, false);
            label.alignment = TextAnchor.MiddleLeft;
            // The label catches clicks too, so clicking the text also flips the toggle.
            label.raycastTarget = true;
            RectTransform labelRect = label.rectTransform;
            Stretch(labelRect);
            // The label starts 44 pixels from the left, past the box.
            labelRect.offsetMin = new Vector2(44f, 0f);

            var toggle = root.GetComponent<Toggle>();
            toggle.targetGraphic = box.GetComponent<Image>();
            toggle.graphic = check.GetComponent<Image>();
            // With no transition, only the checkmark shows the toggle's state.
            toggle.transition = Selectable.Transition.None;
            return toggle;
        }

        private static RectTransform CreateImage(string name, Transform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = color;
            // Images start out unclickable; callers enable raycasting where it is needed.
            image.raycastTarget = false;
            return (RectTransform)go.transform;
        }

        private static void AddOutline(GameObject target, Color color, float distance)
        {
            var outline = target.AddComponent<Outline>();
            outline.effectColor = color;
            // Shifts the outline right and down by the given distance.
            outline.effectDistance = new Vector2(distance, -distance);
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Fills the parent exactly, with no offsets.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        private static void Place(RectTransform rect, float left, float top, float width, float height)
        {
            // Anchors at the parent's top-left and measures top downward, so y is negative. For
            // example, Place(heading, 40, 34, 820, 52) puts its corner 40 pixels right and 34
            // pixels down.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(left, -top);
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
