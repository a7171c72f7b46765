using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Events;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Networking;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The Recipe Tree: every recipe drawn as a tree of results, their ingredients and the station they are made in, with
    /// zoom, pan, a search and the details of the chosen node. Opens as a modal window from its key; <see cref="StepBack"/>
    /// answers Escape before the window closes. Lays itself out for the game's content and keeps that layout until the
    /// content changes.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RecipeTreeWindow : GameConnectionListener, IModalWindow, IStepsBackOnEscape,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler, IPointerClickHandler
    {
        /// <summary>The smallest zoom factor.</summary>
        public const float MinZoom = 0.15f;

        /// <summary>The largest zoom factor.</summary>
        public const float MaxZoom = 2f;

        /// <summary>The factor a zoom button changes the zoom by.</summary>
        public const float ButtonZoomStep = 1.25f;

        /// <summary>Full size, which the zoom snaps to.</summary>
        public const float FocusZoom = 1f;

        /// <summary>
        /// SetZoom turns any zoom within this distance of full size into exactly 1.
        /// </summary>
        private const float SnapToFullSize = 0.04f;
        private const float BarHeight = 60f;
        /// <summary>
        /// Each notch multiplies the zoom by exp of this, about 1.16.
        /// </summary>
        private const float WheelZoomPerNotch = 0.15f;
        /// <summary>'a window is open'.</summary>
        [SerializeField]
        [Tooltip("The owner of 'a window is open' (Game's ModalWindows).")]
        private ModalWindows _modals;

        /// <summary>The 3D item icons, seen on every square.</summary>
        [SerializeField]
        [Tooltip("Optional. The 3D item icons (Block Icons), shown on each item's square.")]
        private BlockIcons _icons;

        private GameObject _panel;
        private Canvas _panelCanvas;
        private GraphicRaycaster _panelRaycaster;
        private CanvasGroup _panelGroup;
        private RectMask2D _stageMask;
        private bool _shown;
        private bool _drawn;
        /// <summary>
        /// -1 never equals Time.frameCount, so the first Prepare always does its work.
        /// </summary>
        private int _preparedFrame = -1;
        private RectTransform _viewport;
        private RectTransform _content;
        private Text _zoomLevel;
        private Image _cokeBox;
        private Image _cokeCheck;
        private Text _measure;
        private Texture2D _arrow;
        private InputAction _toggle;
        private RecipeTreeLayout _layout;
        private RecipeTreeGraph _graph;
        private RecipeTreeDetails _details;
        private GameContent _builtFor;
        private RecipeTreeLayout.Node _selected;
        private RecipeTreeLayout.Node _hovered;
        private bool _coke;
        private bool _dragging;
        private Action _closed;
        private InputField _search;
        private GameObject _results;
        private Text _noResults;
        private readonly List<(Button Row, Image Frame, Text Name, Text Detail)> _resultRows = new List<(Button, Image, Text, Text)>();
        private List<RecipeTreeLayout.Node> _found = new List<RecipeTreeLayout.Node>();
        /// <summary>
        /// NaN so that the first Update always works out a hover.
        /// </summary>
        private Vector2 _lastMouse = new Vector2(float.NaN, float.NaN);
        private int _highlight;

        /// <summary>The most matches the search window lists at one time.</summary>
        public const int MaxSearchResults = 8;

        /// <summary>True while the window is open.</summary>
        public bool IsOpen => _shown;

        /// <summary>False until <see cref="Prepare"/> has drawn the content the game currently has.</summary>
        public bool IsPrepared => _layout != null && _drawn
                                  && ReferenceEquals(_builtFor, GameConnections.ContentOrDefault(Connection));

        /// <summary>Draws the Recipe Tree the game currently has, once it has something to draw.</summary>
        public bool Prepare()
        {
            // Does its work at most once a frame. Repeated calls in one frame, and calls before
            // Build has made the panel, only report the state.
            if (_preparedFrame == Time.frameCount || _panel == null)
            {
                return IsPrepared;
            }

            _preparedFrame = Time.frameCount;
            GameContent content = GameConnections.ContentOrDefault(Connection);
            // The content is compared by reference, so any new content object is laid out afresh.
            if (_layout == null || !ReferenceEquals(_builtFor, content))
            {
                LayOut(content);
            }
            else if (!_drawn)
            {
                Draw();
            }

            return IsPrepared;
        }

        /// <summary>How often a layout was built.</summary>
        internal int LayoutsBuilt { get; private set; }

        /// <summary>The nodes of the tree — null until laid out.</summary>
        public RecipeTreeLayout Layout => _layout;
        /// <summary>The picture of <see cref="Layout"/>.</summary>
        public RecipeTreeGraph Graph => _graph;
        /// <summary>The node the reader chose, null until then.</summary>
        public RecipeTreeLayout.Node Selected => _selected;
        /// <summary>The node under the pointer, null when there is none.</summary>
        public RecipeTreeLayout.Node HoveredNode => _hovered;
        /// <summary>The shown zoom factor, 1 at full size.</summary>
        public float Zoom => _content != null ? _content.localScale.x : 1f;
        /// <summary>The zoom readout as it is, '100 %'.</summary>
        public string ZoomLevelText => _zoomLevel != null ? _zoomLevel.text : string.Empty;
        /// <summary>Whether the coke switch is on.</summary>
        public bool Coke => _coke;
        /// <summary>The text the Details shows, for the window and its tests.</summary>
        public string DetailsText => _details != null ? _details.Text : string.Empty;
        /// <summary>Where the content's top-left corner is, and so the pan.</summary>
        public Vector2 Offset => _content != null
            ? new Vector2(_content.anchoredPosition.x, _content.anchoredPosition.y)
            : Vector2.zero;
        /// <summary>The rectangle the tree is seen through.</summary>
        public RectTransform Viewport => _viewport;
        /// <summary>What is being searched for, exactly as typed.</summary>
        public string SearchText => _search != null ? _search.text : string.Empty;
        /// <summary>True while the search field has the focus.</summary>
        public bool IsTypingInSearch => _search != null && _search.isFocused;
        /// <summary>What the search lists, best match first.</summary>
        public IReadOnlyList<RecipeTreeLayout.Node> SearchResults => _found;
        /// <summary>True when the search window is shown.</summary>
        public bool IsSearchListOpen => _results != null && _results.activeSelf;
        /// <summary>The search row marked, 0 being the best match.</summary>
        public int SearchHighlight => _highlight;

        /// <summary>Called by Game when it builds the tree.</summary>
        public void Configure(ModalWindows modals, BlockIcons icons)
        {
            // Replaces whatever the inspector set.
            _modals = modals;
            _icons = icons;
        }

        private void Awake()
        {
            Build();
            // Bound to R here and enabled in OnEnable, which runs after Awake.
            _toggle = new InputAction("Recipe Tree", InputActionType.Button, "<Keyboard>/r");
            _toggle.performed += _ => Toggle();
            _gamepad = new GamepadView("Recipe Tree", ChooseUnderReticle, GamepadBack, FocusSearch,
                () => SetCoke(!_coke));
        }

        private GamepadView _gamepad;
        private RectTransform _reticle;
        private ScrollRect _detailsScroll;

        /// <summary>The pad seeing this window.</summary>
        public GamepadView Gamepad => _gamepad;

        /// <summary>The node the reticle is over, in the content's own space.</summary>
        public RecipeTreeLayout.Node NodeUnderReticle
        {
            get
            {
                if (_layout == null)
                {
                    return null;
                }
                // The stage's middle, measured from its top-left corner with y up, then taken into
                // content units. Example: an 800 × 600 stage with a centred pivot has centre (0,
                // 0) and top-left offset (-400, 300), giving (400, -300). At position (0, 0) and
                // zoom 0.5 that is (800, -600), sent as (800, 600) because the layout's y goes
                // down.
                Vector2 point = (_viewport.rect.center - TopLeftOffset() - _content.anchoredPosition) / Zoom;
                return _layout.NodeAt(new Vector2(point.x, -point.y));
            }
        }

        /// <summary>Chooses the node under the reticle, as a click would.</summary>
        public void ChooseUnderReticle()
        {
            if (IsOpen)
            {
                Select(NodeUnderReticle);
            }
        }

        private void GamepadBack()
        {
            // An open search field takes Back first: it loses focus and the selection is cleared,
            // and nothing else steps back.
            if (_search != null && _search.isFocused)
            {
                _search.DeactivateInputField();
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
                return;
            }
            // The window closes only when StepBack has nothing left, meaning no search and no
            // choice.
            if (!StepBack())
            {
                Close();
            }
        }

        private const float SearchWidth = 280f;
        private const float ResultsWidth = 440f;
        private const float ResultHeight = 36f;

        private void UpdateGamepad()
        {
            _gamepad.Read(out Vector2 move, out float pinch, out Vector2 scroll);
            float time = Time.unscaledDeltaTime;
            if (move != Vector2.zero)
            {
                // The content moves against the stick, so the view travels the way the stick
                // points, GamepadPanSpeed units a second at full tilt.
                Pan(-move * GamepadPanSpeed * time);
            }
            if (pinch != 0f)
            {
                // The exponential keeps the rate per second the same at any frame rate: a full
                // trigger held for one second multiplies the zoom by exp(1.6), about 4.95.
                _gamepadZoom *= Mathf.Exp(pinch * GamepadZoomSpeed * time);
                // Steps are gathered until they move the zoom by more than 6 %, because SetZoom
                // snaps anything within 4 % of full size back to 1. Frame-sized steps (a full
                // trigger at 60 fps gives exp(1.6 / 60), about 2.7 %) would never get away from
                // full size.
                if (Mathf.Abs(_gamepadZoom - 1f) > 0.06f)
                {
                    ZoomBy(_gamepadZoom);
                    _gamepadZoom = 1f;
                }
            }
            else
            {
                // With the triggers let go, a gathered step still under the threshold is dropped,
                // so it does not add to the next press.
                _gamepadZoom = 1f;
            }
            if (scroll.y != 0f && _detailsScroll != null)
            {
                // The normalized position runs from 0 at the bottom to 1 at the top. A full stick
                // moves 1.2 of the whole range a second, clamped at the ends.
                _detailsScroll.verticalNormalizedPosition = Mathf.Clamp01(
                    _detailsScroll.verticalNormalizedPosition + scroll.y * GamepadScrollSpeed * time);
            }

            // The reticle, and the hover it drives, show only while the pad is in use; Update then
            // leaves the mouse hover alone.
            _reticle.gameObject.SetActive(_gamepad.InUse);
            if (_gamepad.InUse)
            {
                RecipeTreeLayout.Node found = NodeUnderReticle;
                if (!ReferenceEquals(found, _hovered))
                {
                    _hovered = found;
                    _graph?.Hover(found);
                }
            }
        }

        /// <summary>How fast the stick pans, in window pixels per second.</summary>
        public const float GamepadPanSpeed = 900f;
        /// <summary>How fast the triggers zoom.</summary>
        public const float GamepadZoomSpeed = 1.6f;
        /// <summary>How fast the stick scrolls the Details.</summary>
        public const float GamepadScrollSpeed = 1.2f;
        private float _gamepadZoom = 1f;

        private void OnEnable()
        {
            _toggle?.Enable();
        }

        private void OnDisable()
        {
            _toggle?.Disable();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _toggle?.Dispose();
            _gamepad?.Dispose();
            if (_arrow != null)
            {
                // hideFlags DontSave wants an explicit Destroy, because nothing here owns one.
                Destroy(_arrow);
            }
        }

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
        }

        /// <summary>Opens the window, unless it is open already or another window will not let it.</summary>
        public void Open(Action closed = null)
        {
            // When the window is already open or the modal owner refuses, nothing changes and the
            // callback is not stored.
            if (IsOpen || (_modals != null && !_modals.TryOpen(this)))
            {
                return;
            }
            _closed = closed;
            Show(true);
            GameContent content = GameConnections.ContentOrDefault(Connection);
            if (_layout == null || !ReferenceEquals(_builtFor, content))
            {
                LayOut(content);
            }
            if (!_drawn)
            {
                Draw();
            }
            // NaN never equals a position, so the next Update works out the hover again even if
            // the mouse has not moved.
            _lastMouse = new Vector2(float.NaN, float.NaN); // the old spot under the pointer
            _gamepad.SetEnabled(true);
        }

        /// <summary>Closes the window; keeps the zoom, the spot and the choice for next time.</summary>
        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            // The search is cleared while the field still exists and has focus, before the panel
            // is hidden.
            ClearSearch();
            _gamepad.SetEnabled(false);
            Show(false);
            // a selection left inside the hidden panel would still take keys
            EventSystem events = EventSystem.current;
            if (events != null && events.currentSelectedGameObject != null
                && events.currentSelectedGameObject.transform.IsChildOf(_panel.transform))
            {
                events.SetSelectedGameObject(null);
            }
            HoverAt(null); // no pointer over a closed window
            _dragging = false;
            if (_modals != null)
            {
                _modals.NotifyClosed(this);
            }
            // The callback is taken and cleared before it runs, so a callback that opens the
            // window again with a new callback keeps that new one.
            Action closed = _closed;
            _closed = null;
            closed?.Invoke();
        }

        /// <summary>Closes the window, or opens it when it has been shut. Tapping R while the search is being typed types the R.</summary>
        public void Toggle()
        {
            // While the search is being typed, R belongs to the field and does not toggle the
            // window.
            if (_search != null && _search.isFocused)
            {
                return;
            }
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>Backs off one level: the search window first, the search next, then the choice. False when there is none.</summary>
        public bool StepBack()
        {
            // The order is the search list or its text first, then the choice.
            if (IsSearchListOpen || SearchText.Length > 0)
            {
                ClearSearch();
                return true;
            }
            if (_selected == null)
            {
                return false;
            }
            Select(null);
            return true;
        }

        /// <summary>Chooses a node — null puts the choice away — and, when <paramref name="reveal"/>ed, moves the view to it.</summary>
        public void Select(RecipeTreeLayout.Node node, bool reveal = false)
        {
            if (_layout == null)
            {
                return;
            }
            _selected = node;
            _graph.Select(node);
            ShowDetails();
            if (reveal && node != null)
            {
                Reveal(node);
            }
        }

        /// <summary>Chooses an item's node and moves the view to it.</summary>
        public void GoTo(ItemId item)
        {
            RecipeTreeLayout.Node node = _layout != null ? _layout.NodeOf(item) : null;
            if (node != null)
            {
                Select(node, reveal: true);
            }
        }

        /// <summary>Turns the coke switch on or off, and shows it in the details.</summary>
        public void SetCoke(bool coke)
        {
            _coke = coke;
            _cokeBox.color = coke ? WindowStyle.Accent : WindowStyle.StrongStroke;
            _cokeCheck.enabled = coke;
            ShowDetails();
        }

        /// <summary>Puts the tree back at full size, at the top left.</summary>
        public void ShowFullSize()
        {
            if (_layout == null)
            {
                return;
            }
            // Lays the canvases out so Clamp sees the current stage size.
            Canvas.ForceUpdateCanvases();
            SetZoom(FocusZoom);
            _content.anchoredPosition = Vector2.zero;
            Clamp();
        }

        /// <summary>Zooms until the whole width is in view, at the top.</summary>
        public void FitWidth()
        {
            if (_layout == null)
            {
                return;
            }
            Canvas.ForceUpdateCanvases(); // the viewport is still being laid out the first frame
            // A 4-unit margin: with a stage 804 wide and a layout 1600 wide the zoom is 0.5.
            // SetZoom still clamps the result to [0.15, 2] and snaps it near 1.
            SetZoom((_viewport.rect.width - 4f) / _layout.Width);
            _content.anchoredPosition = Vector2.zero;
            Clamp();
        }

        /// <summary>Zooms about the middle of the stage, between <see cref="MinZoom"/> and <see cref="MaxZoom"/>.</summary>
        public void ZoomBy(float factor)
        {
            ZoomAt(factor, _viewport.rect.center);
        }

        /// <summary>Zooms about <paramref name="viewportPoint"/>, a point of the viewport in its own coordinates.</summary>
        public void ZoomAt(float factor, Vector2 viewportPoint)
        {
            float old = Zoom;
            float zoom = old * factor;
            // A zoom that crosses full size stops at full size.
            if ((old < FocusZoom && zoom > FocusZoom) || (old > FocusZoom && zoom < FocusZoom))
            {
                // Starting exactly at full size nothing is crossed, so a step leaves 1 unless
                // SetZoom snaps it back.
                zoom = FocusZoom;
            }
            // This is the content point under viewportPoint at the old zoom; the position set
            // below puts that same point back under it at the new zoom. Example: top-left offset
            // (-400, 300), point (0, 0), position (0, 0), old zoom 1 gives under (400, -300); at
            // zoom 2 the position becomes (-400, 300), before Clamp.
            Vector2 under = (viewportPoint - TopLeftOffset() - _content.anchoredPosition) / old;
            SetZoom(zoom);
            _content.anchoredPosition = viewportPoint - TopLeftOffset() - under * Zoom;
            Clamp();
        }

        /// <summary>Moves the tree by a drag delta, in viewport pixels.</summary>
        public void Pan(Vector2 delta)
        {
            _content.anchoredPosition += delta;
            Clamp();
        }

        /// <summary>Sends a pointer position, in the viewport's own coordinates, over the tree; null clears it.</summary>
        public void HoverAt(Vector2? point)
        {
            // Without a layout or a point, the hover is cleared.
            RecipeTreeLayout.Node node = point.HasValue && _layout != null ? _layout.NodeAt(point.Value) : null;
            // An unchanged hover does not touch the graph.
            if (ReferenceEquals(node, _hovered))
            {
                return;
            }
            _hovered = node;
            _graph?.Hover(node);
        }

        private void Update()
        {
            // While closed, the tree is laid out ahead once the icons are ready.
            if (!IsOpen && _icons != null && _icons.IsPrepared && !IsPrepared)
            {
                Prepare();
            }
            if (!IsOpen)
            {
                return;
            }
            HandleSearchKeys();
            UpdateGamepad();
            var mouse = Mouse.current;
            // With the pad in use, the reticle decides the hover instead of the mouse.
            if (mouse == null || _gamepad.InUse)
            {
                return;
            }
            Vector2 current = mouse.position.ReadValue();
            if (current == _lastMouse)
            {
                return; // the pointer has not moved
            }
            _lastMouse = current;
            HoverAt(TreePointAt(current, out Vector2 point) ? point : null);
        }

        /// <summary>Takes the keys to the search field.</summary>
        public void FocusSearch()
        {
            if (!IsOpen)
            {
                return;
            }
            _search.Select();
            _search.ActivateInputField();
        }

        /// <summary>Puts <paramref name="text"/> in the search and runs the search on it.</summary>
        public void SetSearch(string text)
        {
            // A null text counts as empty.
            _search.SetTextWithoutNotify(text ?? string.Empty);
            OnSearchChanged(_search.text);
        }

        /// <summary>Chooses a row of the search window, the player's way to choose a recipe by keyboard.</summary>
        public void ChooseSearchResult(int index)
        {
            if (index < 0 || index >= _found.Count)
            {
                return;
            }
            // The node is read before the list is hidden and the selection moves the view.
            RecipeTreeLayout.Node node = _found[index];
            HideResults();
            if (_search.isFocused)
            {
                _search.DeactivateInputField();
            }
            Select(node, reveal: true);
        }

        /// <summary>Marks the row Enter would choose, moving it by <paramref name="step"/> rows. The best match is where it starts.</summary>
        public void MoveSearchHighlight(int step)
        {
            if (_found.Count == 0)
            {
                return;
            }
            // Clamped, with no wrapping: Down on the last row stays there.
            _highlight = Mathf.Clamp(_highlight + step, 0, _found.Count - 1);
            ShowHighlight();
        }

        /// <summary>Empties the search and treats it as ended: the Escape of the search, and a real Enter's way out of it.</summary>
        public void ClearSearch()
        {
            if (_search == null)
            {
                return;
            }
            // Set without notifying, so OnSearchChanged does not run; the matches are therefore
            // emptied by hand below.
            _search.SetTextWithoutNotify(string.Empty);
            if (_search.isFocused)
            {
                _search.DeactivateInputField();
            }
            _found.Clear();
            HideResults();
        }

        private void OnSearchChanged(string text)
        {
            // The matches are replaced and the highlight reset even for blank text; for blank text
            // the list is then hidden.
            _found = _layout != null ? _layout.Search(text, SearchName, MaxSearchResults) : new List<RecipeTreeLayout.Node>();
            _highlight = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                HideResults();
                return;
            }
            for (int i = 0; i < _resultRows.Count; i++)
            {
                bool shown = i < _found.Count;
                _resultRows[i].Row.gameObject.SetActive(shown);
                if (shown)
                {
                    RecipeTreeLayout.Node node = _found[i];
                    _resultRows[i].Name.text = node.IsProcess ? NameOf(node.Recipe.Output.Item) : NameOf(node.Item);
                    _resultRows[i].Detail.text = node.IsProcess ? MakerName(node.Recipe) : string.Empty;
                }
            }
            _noResults.gameObject.SetActive(_found.Count == 0);
            RectTransform frame = (RectTransform)_results.transform;
            // There is room for at least one row, so the "nothing found" line fits. 3 matches give
            // 3 × 36 + 8 = 116; none give 44.
            frame.sizeDelta = new Vector2(frame.sizeDelta.x, Mathf.Max(1, _found.Count) * ResultHeight + 8f);
            _results.SetActive(true);
            ShowHighlight();
        }

        private void HideResults()
        {
            if (_results != null)
            {
                _results.SetActive(false);
            }
        }

        private void ShowHighlight()
        {
            for (int i = 0; i < _resultRows.Count; i++)
            {
                _resultRows[i].Frame.color = i == _highlight ? WindowStyle.Accent : WindowStyle.StrongStroke;
            }
        }

        private string SearchName(RecipeTreeLayout.Node node)
        {
            return node.IsProcess ? NameOf(node.Recipe.Output.Item) + " · " + MakerName(node.Recipe) : NameOf(node.Item);
        }

        /// <summary>The search's own keys: CTRL+F for the search, and the rows' choice by keyboard.</summary>
        private void HandleSearchKeys()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }
            if (keyboard.fKey.wasPressedThisFrame && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed))
            {
                FocusSearch();
            }
            if (!IsSearchListOpen)
            {
                return;
            }
            if (keyboard.downArrowKey.wasPressedThisFrame)
            {
                MoveSearchHighlight(1);
            }
            if (keyboard.upArrowKey.wasPressedThisFrame)
            {
                MoveSearchHighlight(-1);
            }
        }

        /// <summary>A real Enter ends editing and comes here: the marked recipe is chosen; Tab and a click away are not.</summary>
        private void OnSearchEnded(string text)
        {
            var keyboard = Keyboard.current;
            // onEndEdit also fires for Tab and for a click away; only an Enter pressed this frame
            // chooses the marked row.
            if (keyboard != null && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
            {
                ChooseSearchResult(_highlight);
            }
        }

        /// <summary>Closes the search window for a click on the stage; otherwise a click on the stage chooses the node under it.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // While the list is open, a left click on the stage only closes it and chooses
            // nothing.
            if (IsSearchListOpen && eventData.button == PointerEventData.InputButton.Left && InStage(eventData.pressPosition))
            {
                HideResults();
                return;
            }
            if (!IsOpen || eventData.button != PointerEventData.InputButton.Left || !InStage(eventData.pressPosition))
            {
                return;
            }
            // A click on the stage where no node lies chooses null, which puts the choice away.
            Select(TreePointAt(eventData.position, out Vector2 point) ? _layout.NodeAt(point) : null);
        }

        /// <summary>A press starts a drag only inside the stage, so dragging from the frame around it does nothing.</summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            // The press position, where the drag began, decides; the pointer may have left the
            // stage since.
            _dragging = IsOpen && InStage(eventData.pressPosition);
        }

        /// <summary>Follows the pointer.</summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (_dragging)
            {
                // The delta is in screen pixels; dividing by the canvas scale turns it into canvas
                // units, so the tree keeps up with the pointer. At scale 2 a 10-pixel drag pans by
                // 5.
                Pan(eventData.delta / CanvasScale());
            }
        }

        /// <summary>Lets go of the drag.</summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            _dragging = false;
        }

        /// <summary>The roller zooms, about where the pointer is — in or out; outside the stage it does nothing.</summary>
        public void OnScroll(PointerEventData eventData)
        {
            if (!IsOpen || Mathf.Approximately(eventData.scrollDelta.y, 0f) || !InStage(eventData.position))
            {
                return;
            }
            // The Input System module tells how much scroll one notch is; other modules count one.
            var module = EventSystem.current != null ? EventSystem.current.currentInputModule as InputSystemUIInputModule : null;
            // A missing, zero or negative notch size counts as 1, so the division below never
            // divides by zero.
            float perTick = module != null && module.scrollDeltaPerTick > 0f ? module.scrollDeltaPerTick : 1f;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_viewport, eventData.position, EventCamera(), out Vector2 point))
            {
                // Exponential rather than steps of a size: every notch the same factor.
                float notches = Mathf.Clamp(eventData.scrollDelta.y / perTick, -2f, 2f);
                // One notch zooms by exp(0.15), about 1.16. The clamp to two notches limits a
                // single event to exp(0.3), about 1.35, either way.
                ZoomAt(Mathf.Exp(notches * WheelZoomPerNotch), point);
            }
        }

        private void SetZoom(float zoom)
        {
            // Clamped first, then snapped: 0.97 becomes 1, while 0.1 becomes 0.15.
            zoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);

            // Close enough to 100 percent is 100 percent.
            if (Mathf.Abs(zoom - FocusZoom) < SnapToFullSize)
            {
                zoom = FocusZoom;
            }
            _content.localScale = new Vector3(zoom, zoom, 1f);
            // 0.5 shows as "50 %". The invariant culture writes the digits the same way in every
            // locale.
            _zoomLevel.text = Mathf.RoundToInt(zoom * 100f).ToString(CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>Keeps the content over the stage.</summary>
        private void Clamp()
        {
            Rect viewport = _viewport.rect;
            float zoom = Zoom;
            Vector2 point = _content.anchoredPosition;
            // When it is smaller than the stage it sits against the left edge and the top: there is nowhere else to be drawn.
            point.x = Mathf.Clamp(point.x, Mathf.Min(0f, viewport.width - _layout.Width * zoom), 0f);
            // A positive y lifts the content and shows lower rows. Example for x: a 2000-wide
            // layout at zoom 0.5 over an 800-wide stage keeps x between -200 and 0; a layout
            // narrower than the stage keeps x at 0.
            point.y = Mathf.Clamp(point.y, 0f, Mathf.Max(0f, _layout.Height * zoom - viewport.height));
            // At full size a half pixel is a blurred edge.
            if (Mathf.Approximately(zoom, 1f))
            {
                point = new Vector2(Mathf.Round(point.x), Mathf.Round(point.y));
            }
            _content.anchoredPosition = point;
        }

        private void Reveal(RecipeTreeLayout.Node node)
        {
            // Lays the canvases out so the stage rectangle read below is current.
            Canvas.ForceUpdateCanvases();
            // A reveal from below 0.6 zoom jumps to full size first; from 0.6 up the zoom is kept.
            if (Zoom < 0.6f)
            {
                SetZoom(FocusZoom);
            }
            Rect viewport = _viewport.rect;
            Rect box = node.Box;
            // The box's y counts down from the top, so its centre enters with the opposite sign to
            // x. The box centre lands in the middle of the stage unless Clamp pushes it back at an
            // edge.
            _content.anchoredPosition = new Vector2(viewport.width / 2f - box.center.x * Zoom,
                box.center.y * Zoom - viewport.height / 2f);
            Clamp();
        }

        private bool InStage(Vector2 screen)
        {
            return _viewport != null && RectTransformUtility.RectangleContainsScreenPoint(_viewport, screen, EventCamera());
        }

        /// <summary>The screen point inside the content's own coordinates, top left at zero and y going down.</summary>
        private bool TreePointAt(Vector2 screen, out Vector2 point)
        {
            point = default;
            if (_layout == null || !InStage(screen)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, screen, EventCamera(), out Vector2 local))
            {
                return false;
            }
            point = new Vector2(local.x, -local.y);
            return true;
        }

        private Vector2 TopLeftOffset()
        {
            // The stage's top-left corner relative to its pivot, where the content is anchored;
            // every conversion between stage points and content points starts from here.
            return new Vector2(_viewport.rect.xMin, _viewport.rect.yMax);
        }

        private Camera EventCamera()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            // Overlay canvases must pass a null camera to the RectTransformUtility calls.
            return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        }

        private float CanvasScale()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            return canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        }

        private string NameOf(ItemId item)
        {
            return SlotDisplay.ItemName(GameConnections.ContentOrDefault(Connection), item);
        }

        // The station a recipe is made in: "Hand", the machine's block name, or the Blast Furnace's two blocks.
        private string MakerName(Recipe recipe)
        {
            if (recipe.Maker == MakerId.Hand)
            {
                return Texts.Get("recipes.hand");
            }
            GameContent content = GameConnections.ContentOrDefault(Connection);
            // The first block whose machine uses this maker gives the name.
            foreach (BlockType type in content.Blocks.Types)
            {
                if (type.Machine != null && type.Machine.Maker == recipe.Maker)
                {
                    return SlotDisplay.BlockName(content, type.Id);
                }
            }
            return recipe.Maker.ToString(); // a maker no block uses
        }

        private string ProcessMaker(RecipeTreeLayout.Node node)
        {
            return MakerName(node.Recipe);
        }

        /// <summary>The recipe's time in seconds, and its alternative item when it has one.</summary>
        private string ProcessDetail(RecipeTreeLayout.Node node)
        {
            // 125 ticks give "2.5 s" and 100 give "2 s"; the invariant culture keeps the point as
            // the separator in every locale.
            string time = (node.Recipe.Ticks / 50d)
                .ToString("0.##", CultureInfo.InvariantCulture) + " s";
            return node.Alternative == ItemId.None
                ? time
                : time + " · " + NameOf(node.Alternative);
        }

        private void ShowDetails()
        {
            if (_layout == null)
            {
                return;
            }
            _details.Show(_layout, _builtFor, _selected, _coke, NameOf, MakerName);
        }

        // A bar, then the view, then the details.

        private void Build()
        {
            RectTransform root = (RectTransform)transform;
            WindowStyle.Stretch(root);
            _panel = new GameObject("Recipe Tree Panel", typeof(RectTransform), typeof(Image));
            RectTransform panel = (RectTransform)_panel.transform;
            panel.SetParent(root, false);
            WindowStyle.Stretch(panel);
            Image page = _panel.GetComponent<Image>();
            page.color = WindowStyle.Page;
            page.raycastTarget = true;

            // A hidden, clear text that Measure uses only to find preferred widths.
            _measure = GameFont.CreateText(panel, "Measure", Color.clear, 12);
            _measure.horizontalOverflow = HorizontalWrapMode.Overflow;
            _measure.gameObject.SetActive(false);

            // The stage the tree is seen through: left of the details and under the bar.
            _viewport = new GameObject("Stage", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            _stageMask = _viewport.GetComponent<RectMask2D>();
            _viewport.SetParent(panel, false);
            WindowStyle.Stretch(_viewport);
            // Leaves 400 on the right for the details and BarHeight at the top for the bar,
            // matching the offsets in BuildDetails.
            _viewport.offsetMax = new Vector2(-400f, -BarHeight);

            _content = new GameObject("Tree", typeof(RectTransform)).GetComponent<RectTransform>();
            _content.SetParent(_viewport, false);
            // anchored to the top left corner and centred there, so the zoom keeps the point straight under the mouse
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(0f, 1f);
            _content.pivot = new Vector2(0f, 1f);

            _arrow = ArrowTexture();
            _graph = new RecipeTreeGraph(_content, _arrow);
            // The gamepad's aim: a ring on the stage, away while the mouse drives.
            _reticle = GamepadView.CreateReticle(_viewport);

            BuildDetails(panel);
            BuildBar(panel);

            // The canvas, raycaster and group are added last and then hidden, so the window starts
            // closed.
            _panelCanvas = _panel.AddComponent<Canvas>();
            _panelRaycaster = _panel.AddComponent<GraphicRaycaster>();
            _panelGroup = _panel.AddComponent<CanvasGroup>();
            Show(false);
        }

        private void Show(bool shown)
        {
            _shown = shown;
            _stageMask.enabled = shown;
            _panelCanvas.enabled = shown;          // a hidden canvas draws and takes nothing
            _panelRaycaster.enabled = shown;
            _panelGroup.interactable = shown;
            _panelGroup.blocksRaycasts = shown;
        }

        private void BuildDetails(RectTransform panel)
        {
            RectTransform details = WindowStyle.Box("Details", panel, WindowStyle.Surface, 0).rectTransform;
            details.anchorMin = new Vector2(1f, 0f);
            details.anchorMax = Vector2.one;
            details.pivot = new Vector2(1f, 1f);
            details.offsetMin = new Vector2(-400f, 0f);
            details.offsetMax = new Vector2(0f, -BarHeight);

            Image rule = WindowStyle.Box("Rule", details, WindowStyle.Stroke, 0);
            rule.rectTransform.anchorMin = Vector2.zero;
            rule.rectTransform.anchorMax = new Vector2(0f, 1f);
            rule.rectTransform.pivot = new Vector2(0f, 0.5f);
            rule.rectTransform.sizeDelta = new Vector2(1f, 0f);

            ScrollRect view = ScrollViews.CreateView(details, "Details View", 40f);
            _detailsScroll = view;
            WindowStyle.Stretch((RectTransform)view.transform);
            RectTransform content = new GameObject("Details Content", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(view.transform, false);
            WindowStyle.TopLeft(content, 0f, 0f, 400f, 100f);
            view.content = content;

            _details = new RecipeTreeDetails(content, Measure, item => GoTo(item));
        }

        private void BuildBar(RectTransform panel)
        {
            RectTransform bar = WindowStyle.Box("Bar", panel, WindowStyle.Surface, 0).rectTransform;
            bar.anchorMin = new Vector2(0f, 1f);
            bar.anchorMax = Vector2.one;
            bar.pivot = new Vector2(0.5f, 1f);
            bar.sizeDelta = new Vector2(0f, BarHeight);
            bar.anchoredPosition = Vector2.zero;

            RectTransform cap = WindowStyle.Box("Accent", bar, WindowStyle.Accent, 0).rectTransform;
            cap.anchorMin = new Vector2(0f, 1f);
            cap.anchorMax = Vector2.one;
            cap.pivot = new Vector2(0.5f, 1f);
            cap.sizeDelta = new Vector2(0f, 4f);

            RectTransform rule = WindowStyle.Box("Rule", bar, WindowStyle.Stroke, 0).rectTransform;
            rule.anchorMin = Vector2.zero;
            rule.anchorMax = new Vector2(1f, 0f);
            rule.pivot = new Vector2(0.5f, 0f);
            rule.sizeDelta = new Vector2(0f, 1f);

            float x = 20f;
            string titleText = Texts.Get("recipes.title").ToUpper(CultureInfo.CurrentCulture);
            Text title = WindowStyle.Label(bar, "Title", titleText, WindowStyle.Text, 22, FontStyle.Bold, TextAnchor.MiddleLeft);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            LocalizedLabel.Attach(title, "recipes.title", upperCase: true);
            float titleWidth = Measure(titleText, 22, FontStyle.Bold);
            WindowStyle.TopLeft(title.rectTransform, x, -2f, titleWidth + 4f, BarHeight - 2f);

            x += titleWidth + 28f;

            x = BarButton(bar, "Zoom Out Button", "−", 22, x, -15f, 38f, 34f, () => ZoomBy(1f / ButtonZoomStep)) + 4f;

            _zoomLevel = WindowStyle.Label(bar, "Zoom Level", "100 %", WindowStyle.Text, 15, FontStyle.Bold, TextAnchor.MiddleCenter);
            WindowStyle.TopLeft(_zoomLevel.rectTransform, x, -15f, 60f, 34f);
            x += 64f;

            x = BarButton(bar, "Zoom In Button", "+", 22, x, -15f, 38f, 34f, () => ZoomBy(ButtonZoomStep)) + 8f;

            string fitText = Texts.Get("recipes.fit");
            x = BarButton(bar, "Fit Button", fitText, 15, x, -15f, Measure(fitText, 15, FontStyle.Bold) + 28f, 34f, FitWidth, "recipes.fit") + 20f;

            string cokeText = Texts.Get("recipes.coke");
            float cokeWidth = Measure(cokeText, 15, FontStyle.Bold) + 50f;
            Button coke = WindowStyle.SmallButton(bar, "Coke Switch", cokeText, 15, () => SetCoke(!_coke), out Text cokeLabel, out Image cokeFrame);
            WindowStyle.TopLeft((RectTransform)coke.transform, x, -15f, cokeWidth, 34f);
            cokeLabel.alignment = TextAnchor.MiddleLeft;
            cokeLabel.rectTransform.offsetMin = new Vector2(38f, 0f);
            LocalizedLabel.Attach(cokeLabel, "recipes.coke");

            _cokeBox = WindowStyle.FramedBox("Box", coke.transform, WindowStyle.Well, WindowStyle.StrongStroke, 2f, 3, out cokeFrame);
            WindowStyle.TopLeft(_cokeBox.rectTransform, 10f, -8f, 18f, 18f);
            _cokeCheck = WindowStyle.Box("Check", _cokeBox.transform, WindowStyle.Accent, 2);
            WindowStyle.TopLeft(_cokeCheck.rectTransform, 4f, -4f, 10f, 10f);
            _cokeCheck.enabled = false;

            x += cokeWidth + 24f;

            _search = WindowStyle.Field(bar, "Search Field", Texts.Get("recipes.search"), 15);
            LocalizedLabel.Attach(_search.placeholder as Text, "recipes.search");
            WindowStyle.TopLeft((RectTransform)_search.transform, x, -15f, SearchWidth, 34f);
            _search.onValueChanged.AddListener(OnSearchChanged);
            _search.onEndEdit.AddListener(OnSearchEnded);
            BuildResults(panel, x);
            x += SearchWidth + 24f;

            Text hint = WindowStyle.Label(bar, "Hint", Texts.Get("recipes.hint"), WindowStyle.Muted, 14, FontStyle.Normal, TextAnchor.MiddleLeft);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            LocalizedLabel.Attach(hint, "recipes.hint");
            GamepadHint.Attach(hint, "recipes.hint.gamepad", false);
            // The close button takes the right side, so the hint fits to it and wraps where there is no room.
            hint.rectTransform.anchorMin = new Vector2(0f, 0f);
            hint.rectTransform.anchorMax = new Vector2(1f, 1f);
            hint.rectTransform.offsetMin = new Vector2(x, 0f);
            hint.rectTransform.offsetMax = new Vector2(-72f, -4f);

            Button close = WindowStyle.SmallButton(bar, "Close Button", "×", 26, Close, out Text closeLabel, out Image closeFrame);
            RectTransform closeRect = (RectTransform)close.transform;
            closeRect.anchorMin = closeRect.anchorMax = Vector2.one;
            closeRect.pivot = new Vector2(1f, 1f);
            closeRect.anchoredPosition = new Vector2(-16f, -15f);
            closeRect.sizeDelta = new Vector2(44f, 34f);
        }

        private void BuildResults(RectTransform panel, float x)
        {
            // The list lies over the stage, right under the search field.
            Image results = WindowStyle.FramedBox("Search Results", panel, WindowStyle.Surface, WindowStyle.StrongStroke, 1.5f, 4, out Image border);
            results.raycastTarget = true;
            _results = results.gameObject;
            // Placed at the search field's x, with its top 4 units above the bar's lower edge.
            WindowStyle.TopLeft(results.rectTransform, x, -BarHeight + 4, ResultsWidth, ResultHeight + 8f);
            for (int i = 0; i < MaxSearchResults; i++)
            {
                // Each row gets its own copy. The lambda would otherwise capture the loop's single
                // i, and every row would ask for index MaxSearchResults, which ChooseSearchResult
                // ignores as out of range.
                int index = i;
                Button row = WindowStyle.SmallButton(results.transform, "Result " + i, string.Empty, 15, () => ChooseSearchResult(index), out Text name, out Image frame, 3);
                WindowStyle.TopLeft((RectTransform)row.transform, 4f, -4f - i * ResultHeight, ResultsWidth - 8f, ResultHeight - 2f);
                name.alignment = TextAnchor.MiddleLeft;
                name.rectTransform.offsetMin = new Vector2(12f, 0f);
                Text detail = WindowStyle.Label(row.transform, "Detail", string.Empty, WindowStyle.Muted, 13, FontStyle.Normal, TextAnchor.MiddleRight);
                WindowStyle.Stretch(detail.rectTransform);
                detail.rectTransform.offsetMax = new Vector2(-12f, 0f);
                _resultRows.Add((row, row.GetComponent<Image>(), name, detail));
            }
            _noResults = WindowStyle.Label(results.transform, "Nothing Found", Texts.Get("recipes.search_none"), WindowStyle.Muted, 15, FontStyle.Italic, TextAnchor.MiddleLeft);
            LocalizedLabel.Attach(_noResults, "recipes.search_none");
            WindowStyle.TopLeft(_noResults.rectTransform, 16f, -4f, ResultsWidth - 32f, ResultHeight);
            _results.SetActive(false);
        }

        private static float BarButton(RectTransform bar, string name, string text, int size, float x, float y, float width, float height,
            UnityAction onClick, string key = null)
        {
            Button button = WindowStyle.SmallButton(bar, name, text, size, onClick, out Text label, out Image frame);
            if (key != null)
            {
                LocalizedLabel.Attach(label, key);
            }
            WindowStyle.TopLeft((RectTransform)button.transform, x, y, width, height);
            // Returns the button's right edge, so the caller can place the next control after it.
            return x + width;
        }

        private float Measure(string text, int size, FontStyle style)
        {
            _measure.fontSize = size;
            _measure.fontStyle = style;
            _measure.text = text;
            // Rounded up, so a control sized to this width is never a fraction too narrow for its
            // text.
            return Mathf.Ceil(_measure.preferredWidth);
        }

        private void LayOut(GameContent content)
        {
            _builtFor = content;
            _layout = new RecipeTreeLayout(content,
                (item, count) => count.ToString() + "× " + SlotDisplay.ItemName(content, item),
                label => Measure(label, 13, FontStyle.Normal));
            // A new layout has to be drawn before the window counts as prepared.
            _drawn = false;
            LayoutsBuilt++;
        }

        private void Draw()
        {
            _graph.Build(_layout,
                _icons,
                NameOf, ProcessMaker, ProcessDetail, Measure,
                RecipeTreeDetails.FuelsOf(_builtFor, NameOf));
            _drawn = true;
            // The old hovered and chosen nodes belong to the layout just replaced, so both are
            // dropped.
            _hovered = null;
            Select(null);
            // Full size at the top left.
            ShowFullSize();
        }

        /// <summary>
        /// The arrowhead: a white 16 × 16 triangle, white because the lines that use it tint it.
        /// </summary>
        private static Texture2D ArrowTexture()
        {
            const int size = 16;
            var glyph = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "Recipe Tree Arrow",
                hideFlags = HideFlags.DontSave,
            };
            var pixels = new Color32[size * size];
            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    // How far the triangle reaches from its middle at this point.
                    float across = (size - y) / (float)size * 8f;
                    bool inside = Mathf.Abs(x + 0.5f - 8f) <= across;
                    pixels[x * size + y] = inside
                        ? new Color32(255, 255, 255, 255)
                        : new Color32(255, 255, 255, 0);
                }
            }
            glyph.SetPixels32(pixels);
            // No mipmaps, and the CPU copy of the pixels is released once they are uploaded.
            glyph.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return glyph;
        }
    }
}
