using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Networking;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The recipe tree: every item with its recipes, each recipe under the
    /// device that processes it. The graph lives in RecipeTreeGraph /
    /// RecipeTreeLayout; this component shows it in a window, pans and zooms
    /// it, searches it and shows the details of the chosen node. The "Coke"
    /// switch changes how the details are worked out.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RecipeTreeWindow : GameConnectionListener, IModalWindow, IStepsBackOnEscape,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler, IPointerClickHandler
    {
        public const float MinZoom = 0.15f;
        public const float MaxZoom = 2f;
        public const float ButtonZoomStep = 1.25f;

        /// <summary>The zoom that shows the boxes in full, with the letters.</summary>
        public const float FocusZoom = 1f;

        private const float SnapToFullSize = 0.04f;
        private const float BarHeight = 60f;
        private const float WheelZoomPerNotch = 0.15f;

        /// <summary>The width of the details column on the right.</summary>
        private const float DetailsWidth = 400f;

        [SerializeField]
        [Tooltip("The owner of 'a window is open' (Game's ModalWindows).")]
        private ModalWindows _modals;

        [SerializeField]
        [Tooltip("Optional. The 3D item icons (Block Icons), shown on each item's square.")]
        private BlockIcons _icons;

        private GameObject _panel;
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
        /// <summary>
        /// NaN is unequal to every value, so the first mouse position read after opening always
        /// counts as a move and sets the hover.
        /// </summary>
        private Vector2 _lastMouse = new Vector2(float.NaN, float.NaN);
        private Action _closed;
        private InputField _search;
        private GameObject _results;
        private Text _noResults;
        private List<RecipeTreeLayout.Node> _found = new List<RecipeTreeLayout.Node>();
        private int _highlight;

        /// <summary>How many matches the list shows at most.</summary>
        public const int MaxSearchResults = 8;
        /// <summary>The width of the search field, in pixels.</summary>
        private const float SearchWidth = 280f;
        private const float ResultsWidth = 440f;
        private const float ResultHeight = 36f;
        private readonly List<(Button Row, Image Border, Text Name, Text Detail)> _resultRows = new List<(Button, Image, Text, Text)>();

        // Gamepad: one stick pans the tree under a fixed reticle, another axis
        // zooms, a third scrolls the details; choosing picks the node under
        // the reticle.
        private GamepadView _gamepad;
        private RectTransform _reticle;

        public const float GamepadPanSpeed = 900f;
        public const float GamepadZoomSpeed = 1.6f;
        public const float GamepadScrollSpeed = 1.2f;
        private ScrollRect _detailsScroll;
        private float _gamepadZoom = 1f;

        public bool IsOpen => _panel != null && _panel.activeSelf;
        public RecipeTreeLayout Layout => _layout;
        public RecipeTreeGraph Graph => _graph;
        public RecipeTreeLayout.Node Selected => _selected;
        public RecipeTreeLayout.Node HoveredNode => _hovered;

        /// <summary>The zoom now, 1 for the original size.</summary>
        public float Zoom => _content != null ? _content.localScale.x : 1f;

        public string ZoomLevelText => _zoomLevel != null ? _zoomLevel.text : string.Empty;
        public bool Coke => _coke;
        public string DetailsText => _details == null ? string.Empty : _details.Text;

        /// <summary>How far the tree is moved inside the viewport.</summary>
        public Vector2 Offset
        {
            get
            {
                return _content == null
                    ? Vector2.zero
                    : new Vector2(_content.anchoredPosition.x, _content.anchoredPosition.y);
            }
        }

        /// <summary>The part of the window the tree is seen through, for tests.</summary>
        public RectTransform Viewport => _viewport;

        /// <summary>What the search field says, empty without one.</summary>
        public string SearchText => _search != null ? _search.text : string.Empty;

        /// <summary>The matches the field shows, most similar first (for tests).</summary>
        public IReadOnlyList<RecipeTreeLayout.Node> SearchResults => _found;

        /// <summary>Whether the field is showing its matches (for tests).</summary>
        public bool IsSearchListOpen => _results != null && _results.activeSelf;
        public int SearchHighlight => _highlight;

        /// <summary>Optional, for a test: the owner of the modal windows, and the item icons.</summary>
        public void Configure(ModalWindows modals, BlockIcons icons)
        {
            _modals = modals;
            _icons = icons;
        }

        private void Awake()
        {
            Build();
            _toggle = new InputAction("Recipe Tree", InputActionType.Button, "<Keyboard>/r");
            _toggle.performed += _ => Toggle();
            _gamepad = new GamepadView("Recipe Tree", ChooseUnderReticle, GamepadBack,
                null, () => SetCoke(!_coke));
        }

        /// <summary>The fixed gamepad view (for tests and the like).</summary>
        public GamepadView Gamepad => _gamepad;

        /// <summary>The node the reticle stands over, item or process.</summary>
        public RecipeTreeLayout.Node NodeUnderReticle
        {
            get
            {
                if (_layout == null) return null;
                // The reticle stands in the middle of the stage. That point is turned into
                // content-local units, and y is then negated because tree space grows downward.
                var view = (_viewport.rect.center - TopLeftOffset() - _content.anchoredPosition) / Zoom;
                return _layout.NodeAt(new Vector2(view.x, -view.y));
            }
        }

        public void ChooseUnderReticle()
        {
            if (IsOpen) Select(NodeUnderReticle, false);
        }

        private void GamepadBack()
        {
            // Backs out of search and choice first, closes otherwise.
            if (!StepBack()) Close();
        }

        /// <summary>The pad's half of a frame: pan, zoom, scroll the details, hover under the reticle.</summary>
        private void UpdateGamepad()
        {
            // The pan uses the negative stick, moving the tree against the stick so the view
            // follows it. The movement is scaled by unscaled time, so it works while game time is
            // paused.
            _gamepad.Read(out var stick, out var dolly, out var scroll);
            float delta = Time.unscaledDeltaTime;
            if (stick != Vector2.zero)
            {
                Pan(-stick * GamepadPanSpeed * delta);
            }

            if (dolly != 0f)
            {
                // The small per-frame factors are collected and applied only once they pass 6 %.
                // Applied one by one, each step near 100 % would land inside SetZoom's 4 % snap
                // band and be pulled back to 1, so the pad could never zoom away from full size.
                _gamepadZoom *= Mathf.Exp(dolly * GamepadZoomSpeed * delta);
                if (Mathf.Abs(_gamepadZoom - 1f) > 0.06f)
                {
                    ZoomBy(_gamepadZoom);
                    _gamepadZoom = 1f;
                }
            }
            else
            {
                // Releasing the axis drops whatever was collected, so a leftover below 6 % never
                // carries into the next push.
                _gamepadZoom = 1f;
            }

            if (scroll.y != 0f && _detailsScroll != null)
            {
                // The scroll position is 1 at the top; it is clamped to 0..1 so holding the stick
                // stops at either end.
                _detailsScroll.verticalNormalizedPosition = Mathf.Clamp01(
                    _detailsScroll.verticalNormalizedPosition
                    + scroll.y * GamepadScrollSpeed * delta);
            }

            // The reticle is only visible while the pad is in use.
            _reticle.gameObject.SetActive(_gamepad.InUse);
            if (_gamepad.InUse)
            {
                var node = NodeUnderReticle;
                if (node != _hovered)
                {
                    _hovered = node;
                    _graph?.Hover(node);
                }
            }
        }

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
            // The arrow texture is created in code and owned by this component, so it is destroyed
            // here with it.
            if (_arrow != null) Destroy(_arrow);
        }

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
        }

        public void Open(Action closed = null)
        {
            // The modal owner can refuse, for instance while another window is open; in that case
            // nothing changes, including the callback.
            if (IsOpen || (_modals != null && !_modals.TryOpen(this))) return;
            _closed = closed;
            _panel.SetActive(true);
            // Other content (after a reset, say) needs a fresh tree.
            var content = GameConnections.ContentOrDefault(Connection);
            // The tree is rebuilt only when the content object differs, so reopening on the same
            // content keeps the zoom, offset and choice.
            if (_layout == null || _builtFor != content)
            {
                BuildTree(content);
                // Nodes chosen in the old layout do not belong to the new one, so the choice is
                // cleared right after the rebuild.
                Select(null);
                ShowFullSize();
            }
            // Resetting the last mouse position makes Update recompute the hover even if the
            // cursor has not moved since the window was closed.
            _lastMouse = new Vector2(float.NaN, float.NaN);
            _gamepad.SetEnabled(true);
        }

        public void Close()
        {
            if (!IsOpen) return;
            // The search is cleared first so the window reopens with an empty field and no list.
            ClearSearch();
            _gamepad.SetEnabled(false);
            _panel.SetActive(false);
            HoverAt(null);
            _dragging = false;
            if (_modals != null) _modals.NotifyClosed(this);
            // _closed is cleared before it is invoked, so a callback that reopens the window with
            // a new callback keeps that new one.
            var closed = _closed;
            _closed = null;
            closed?.Invoke();
        }

        public void Toggle()
        {
            // Typing an R into the search field may not close the window.
            if (_search != null && _search.isFocused) return;
            if (IsOpen) Close(); else Open();
        }

        /// <summary>Backs out of search and node choice first; false when there is nothing to back out of.</summary>
        public bool StepBack()
        {
            // Search is backed out of before the choice, so one step clears the field and the next
            // clears the chosen node.
            if (IsSearchListOpen || SearchText.Length > 0)
            {
                ClearSearch();
                return true;
            }

            if (_selected == null) return false;
            Select(null);
            return true;
        }

        /// <summary>Makes this node the chosen one (null chooses nothing).</summary>
        public void Select(RecipeTreeLayout.Node node, bool reveal = false)
        {
            // Without a layout nothing can be chosen, so a call made before the first opening is
            // ignored.
            if (_layout == null) return;
            _selected = node;
            _graph.Select(node);
            ShowDetails();
            // Reveal only moves the view for a real node; choosing nothing leaves the view where
            // it is.
            if (reveal && node != null) Reveal(node);
        }

        /// <summary>Picks the node of an item (choose, highlight, show details) - for finding it from anywhere.</summary>
        public void GoTo(ItemId item)
        {
            var node = _layout != null ? _layout.NodeOf(item) : null;
            if (node != null) Select(node, true);
        }

        public void SetCoke(bool coke)
        {
            _coke = coke;
            _cokeBox.color = coke ? WindowStyle.Accent : WindowStyle.StrongStroke;
            _cokeCheck.enabled = coke;
            ShowDetails();
        }

        /// <summary>The tree in its natural size, from the top left.</summary>
        public void ShowFullSize()
        {
            if (_layout == null) return;
            // The stage's size is read right after, so pending layout changes are applied before
            // it.
            Canvas.ForceUpdateCanvases();
            SetZoom(FocusZoom);
            _content.anchoredPosition = Vector2.zero;
            Clamp();
        }

        /// <summary>Zooms out until the whole width fits, from the top left.</summary>
        public void FitWidth()
        {
            if (_layout == null) return;
            Canvas.ForceUpdateCanvases();
            var viewport = _viewport.rect;
            // SetZoom still clamps this to at least 0.15, so a tree too wide for that zoom does
            // not fit completely.
            SetZoom((viewport.width - 2f * 2f) / _layout.Width);
            _content.anchoredPosition = Vector2.zero;
            Clamp();
        }

        /// <summary>Zooms by this factor around the middle of the visible part.</summary>
        public void ZoomBy(float factor)
        {
            ZoomAt(factor, _viewport.rect.center);
        }

        /// <summary>Zooms by this factor and keeps the tree point under this viewport point still.</summary>
        public void ZoomAt(float factor, Vector2 viewportPoint)
        {
            float before = Zoom;
            float after = before * factor;
            // Stepping across the full size stops on it.
            if (before < FocusZoom && after > FocusZoom || before > FocusZoom && after < FocusZoom)
            {
                after = FocusZoom;
            }
            var origin = TopLeftOffset();
            var point = (viewportPoint - origin - _content.anchoredPosition) / before;
            SetZoom(after);
            // Uses Zoom rather than after, because SetZoom may have clamped or snapped the value.
            // Example: before 1, point (100, -50); at zoom 2 the content moves so (200, -100)
            // lands under the same viewport point.
            _content.anchoredPosition = viewportPoint - origin - point * Zoom;
            Clamp();
        }

        /// <summary>Moves by this amount in viewport points; dragging and the pad.</summary>
        public void Pan(Vector2 delta)
        {
            _content.anchoredPosition += delta;
            Clamp();
        }

        /// <summary>Hovers the node at this tree point (or nothing).</summary>
        public void HoverAt(Vector2? point)
        {
            var node = point.HasValue && _layout != null ? _layout.NodeAt(point.Value) : null;
            if (node == _hovered) return;
            _hovered = node;
            _graph?.Hover(node);
        }

        private void Update()
        {
            if (!IsOpen) return;
            HandleSearchKeys();
            UpdateGamepad();
            // While the pad is in use, the reticle decides the hover; reading the mouse here would
            // overwrite it.
            if (Mouse.current == null || _gamepad.InUse) return;
            var screen = Mouse.current.position.ReadValue();
            // Hover is only recomputed when the cursor moves, so a node hovered by the pad is not
            // cleared by a still mouse.
            if (screen == _lastMouse) return;
            _lastMouse = screen;
            HoverAt(TreePointAt(screen, out var point) ? (Vector2?)point : null);
        }

        /// <summary>Puts the cursor into the field (Ctrl+F).</summary>
        public void FocusSearch()
        {
            if (!IsOpen) return;
            _search.Select();
            _search.ActivateInputField();
        }

        /// <summary>What was typed; for tests, writes through the field.</summary>
        public void SetSearch(string text)
        {
            _search.SetTextWithoutNotify(text ?? string.Empty);
            OnSearchChanged(_search.text);
        }

        /// <summary>Picks the numbered match and closes the list.</summary>
        public void ChooseSearchResult(int index)
        {
            // An index outside the matches does nothing, which covers Enter on an empty list.
            if (index < 0 || index >= _found.Count) return;
            var node = _found[index];
            // The list is hidden before the selection moves, so Reveal and the details run with
            // the list already gone.
            HideResults();
            if (_search.isFocused) _search.DeactivateInputField();
            Select(node, true);
        }

        /// <summary>One step in the list, for the arrow keys.</summary>
        public void MoveSearchHighlight(int step)
        {
            if (_found.Count == 0) return;
            _highlight = Mathf.Clamp(_highlight + step, 0, _found.Count - 1);
            ShowHighlight();
        }

        /// <summary>Empties the field and closes the list.</summary>
        public void ClearSearch()
        {
            if (_search == null) return;
            _search.SetTextWithoutNotify(string.Empty);
            if (_search.isFocused) _search.DeactivateInputField();
            _found.Clear();
            HideResults();
        }

        private void OnSearchChanged(string text)
        {
            // The layout knows nothing of the localisation, so the names come
            // from here; without them only the raw keys would be searchable.
            _found = _layout != null
                ? _layout.Search(text, SearchName, MaxSearchResults)
                : new List<RecipeTreeLayout.Node>();
            _highlight = 0;
            // The list only shows for text with something besides whitespace; blank text just
            // hides it.
            if (string.IsNullOrWhiteSpace(text))
            {
                HideResults();
                return;
            }

            // Every row object is created once; rows past the number of matches are hidden rather
            // than destroyed.
            for (var i = 0; i < _resultRows.Count; i++)
            {
                var used = i < _found.Count;
                _resultRows[i].Row.gameObject.SetActive(used);
                if (!used) continue;
                var node = _found[i];
                // A process row shows the name of its output item.
                _resultRows[i].Name.text = node.IsProcess ? NameOf(node.Recipe.Output.Item) : NameOf(node.Item);
                // Under the name, which recipe it is; nothing else tells an
                // iron plate from a copper plate.
                _resultRows[i].Detail.text = node.IsProcess ? MakerName(node.Recipe) : string.Empty;
            }
            _noResults.gameObject.SetActive(_found.Count == 0);
            var size = _results.transform as RectTransform;
            // One row height is kept even with no matches, so there is room for the "nothing
            // found" label. The 8 adds 4 above and 4 below the rows. Example: 3 matches give 3 ×
            // 36 + 8 = 116.
            size.sizeDelta = new Vector2(size.sizeDelta.x, Mathf.Max(1, _found.Count) * ResultHeight + 8f);
            _results.SetActive(true);
            ShowHighlight();
        }

        private void HideResults()
        {
            if (_results != null) _results.SetActive(false);
        }

        private void ShowHighlight()
        {
            for (var i = 0; i < _resultRows.Count; i++)
            {
                _resultRows[i].Border.color = i == _highlight ? WindowStyle.Accent : WindowStyle.StrongStroke;
            }
        }

        /// <summary>What the field compares: the item's name, or, for a process, the output and the device.</summary>
        private string SearchName(RecipeTreeLayout.Node node)
        {
            return node.IsProcess
                ? NameOf(node.Recipe.Output.Item) + " · " + MakerName(node.Recipe)
                : NameOf(node.Item);
        }

        private void HandleSearchKeys()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            // Search from anywhere, like in an editor - not only once the cursor is already there.
            if (keyboard.fKey.wasPressedThisFrame
                && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed)) FocusSearch();
            if (!IsSearchListOpen) return;
            // Enter reads onEndEdit; the arrow keys steer the list while it is up.
            if (keyboard.downArrowKey.wasPressedThisFrame) MoveSearchHighlight(+1);
            if (keyboard.upArrowKey.wasPressedThisFrame) MoveSearchHighlight(-1);
        }

        private void OnSearchEnded(string text)
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                // onEndEdit also fires when the field loses focus, so only Enter or keypad Enter
                // picks a match. With no matches the index is out of range and ChooseSearchResult
                // ignores it.
                ChooseSearchResult(_highlight);
            }
        }

        /// <summary>Choosing a node, or closing the result list; this window fills the page, the whole of it catches this.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // While the list is open, a left click on the stage only closes it and picks no node.
            if (IsSearchListOpen && eventData.button == PointerEventData.InputButton.Left
                && InStage(eventData.pressPosition))
            {
                HideResults();
                return;
            }

            if (!IsOpen || eventData.button != PointerEventData.InputButton.Left
                || !InStage(eventData.pressPosition)) return;
            Select(TreePointAt(eventData.position, out var point) ? _layout.NodeAt(point) : null);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            _dragging = IsOpen && InStage(eventData.pressPosition);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_dragging)
            {
                // The drag delta is in screen pixels and the offset is in canvas points. Example:
                // at scale factor 2, a 10-pixel drag moves the tree by 5 points.
                Pan(eventData.delta / CanvasScale());
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _dragging = false;
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (!IsOpen || Mathf.Approximately(eventData.scrollDelta.y, 0f) || !InStage(eventData.position))
            {
                return;
            }

            // One wheel notch, whatever the input module reports per tick.
            var input = EventSystem.current != null
                ? EventSystem.current.currentInputModule as InputSystemUIInputModule
                : null;
            // A zero or negative per-tick value would divide by zero or flip the direction, so
            // those fall back to 1.
            var step = input != null && input.scrollDeltaPerTick > 0f ? input.scrollDeltaPerTick : 1f;

            // The wheel points where the mouse is, not at the middle of the stage.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_viewport, eventData.position, EventCamera(), out var point))
            {
                // The wheel delta is turned into notches and capped at ±2 per event. One notch
                // zooms by e^0.15 ≈ ×1.16, two by e^0.3 ≈ ×1.35, and the negative values shrink by
                // the same factors.
                ZoomAt(Mathf.Exp(Mathf.Clamp(eventData.scrollDelta.y / step, -2f, 2f) * WheelZoomPerNotch), point);
            }
        }

        private void SetZoom(float zoom)
        {
            // The clamp comes before the snap, so the value stays within 0.15..2 either way, and
            // anything within 0.04 of 1 becomes exactly 1.
            zoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);
            // Zooming should land exactly on the full size, otherwise the
            // writing is blurred and the mouse wheel just misses 100%.
            if (Mathf.Abs(zoom - FocusZoom) < SnapToFullSize)
            {
                zoom = FocusZoom;
            }

            _content.localScale = new Vector3(zoom, zoom, 1f);
            // Rounded to whole percent with the invariant culture. Example: 0.15 shows "15 %".
            _zoomLevel.text = Mathf.RoundToInt(zoom * 100f).ToString(CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>Keeps the tree inside the viewport; small after zooming out, nothing left over after zooming in.</summary>
        private void Clamp()
        {
            var viewport = _viewport.rect;
            var zoom = Zoom;
            var position = _content.anchoredPosition;
            // The horizontal range is [min(0, stage width - tree width × zoom), 0]. Example: width
            // 2000, zoom 0.5, stage 800 gives -200..0. A tree narrower than the stage gets 0..0
            // and stays pinned to the left edge.
            position.x = Mathf.Clamp(position.x, Mathf.Min(0f, viewport.width - _layout.Width * zoom), 0f);
            // Positive y moves the tree up to show its lower part. A tree shorter than the stage
            // gets 0..0 and stays pinned to the top.
            position.y = Mathf.Clamp(position.y, 0f, Mathf.Max(0f, _layout.Height * zoom - viewport.height));
            // At 100 % the content stands on whole points; a half-pixel offset
            // smears every letter evenly, so snap it there.
            if (Mathf.Approximately(zoom, FocusZoom))
            {
                // At full size the offset is rounded to whole points. Example: (-120.5, 33.4)
                // becomes (-120, 33); (-120.5, …) rounds to -120 because Mathf.Round rounds halves
                // to the even neighbour.
                position = new Vector2(Mathf.Round(position.x), Mathf.Round(position.y));
            }

            _content.anchoredPosition = position;
        }

        /// <summary>Shows this node in the middle of the visible part, at full size if it has too little.</summary>
        private void Reveal(RecipeTreeLayout.Node node)
        {
            Canvas.ForceUpdateCanvases();
            // A zoom below 60 % is too small to read the revealed node, so it jumps to full size
            // first.
            if (Zoom < FocusZoom * 0.6f)
            {
                SetZoom(FocusZoom);
            }

            var viewport = _viewport.rect;
            var box = node.Box;
            // Centres the box. The x offset is negative to move the tree left, and the y offset is
            // positive to move it up, since tree y points down.
            _content.anchoredPosition = new Vector2(
                viewport.width / 2f - box.center.x * Zoom,
                box.center.y * Zoom - viewport.height / 2f);
            Clamp();
        }

        private bool InStage(Vector2 screen)
        {
            return _viewport != null && RectTransformUtility.RectangleContainsScreenPoint(_viewport, screen, EventCamera());
        }

        /// <summary>The point in tree space (+X right, +Y down, points); false without a hit.</summary>
        private bool TreePointAt(Vector2 screen, out Vector2 point)
        {
            point = default;
            if (_layout == null || !InStage(screen)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, screen, EventCamera(), out var local))
            {
                return false;
            }

            // Local y grows upward from the content's top-left pivot, while tree space grows
            // downward, so y is negated.
            point = new Vector2(local.x, -local.y);
            return true;
        }

        /// <summary>Where the content's (0, 0) is inside the viewport: its top left corner.</summary>
        private Vector2 TopLeftOffset()
        {
            var viewport = _viewport.rect;
            return new Vector2(viewport.xMin, viewport.yMax);
        }

        private Camera EventCamera()
        {
            var canvas = GetComponentInParent<Canvas>();
            // An overlay canvas converts screen points without a camera, and the
            // RectTransformUtility calls here expect null for it.
            if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                return null;
            }

            return canvas.worldCamera;
        }

        /// <summary>Screen points per canvas point; the mouse moves in screen, the zoom measures in canvas.</summary>
        private float CanvasScale()
        {
            var canvas = GetComponentInParent<Canvas>();
            // A missing canvas or a scale of zero falls back to 1, so drag deltas are never
            // divided by zero.
            return canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        }

        private string NameOf(ItemId item)
        {
            return SlotDisplay.ItemName(GameConnections.ContentOrDefault(Connection), item);
        }

        /// <summary>Which device processes this recipe: the hand, or the block that does it.</summary>
        private string MakerName(Recipe recipe)
        {
            if (recipe.Maker == GameContent.HandMaker)
            {
                return Texts.Get("recipes.hand");
            }

            var content = GameConnections.ContentOrDefault(Connection);
            // This recipe maker belongs to no single block, so it is named by both blocks
            // together.
            if (recipe.Maker == GameContent.CopperAlloySmelterRecipeMaker)
            {
                return SlotDisplay.BlockName(content, GameContent.CopperAlloySmelterBlock)
                    + " + " + SlotDisplay.BlockName(content, GameContent.BellowsBlock);
            }

            // The first block type whose machine has this maker gives the name.
            foreach (var type in content.Blocks.Types)
            {
                if (type.Machine != null && type.Machine.Maker == recipe.Maker)
                {
                    return SlotDisplay.BlockName(content, type.Id);
                }
            }

            // When no block matches, the maker's own text is shown.
            return recipe.Maker.ToString();
        }

        /// <summary>The machine-group box's title: the device's name.</summary>
        private string ProcessMaker(RecipeTreeLayout.Node node)
        {
            return MakerName(node.Recipe);
        }

        /// <summary>The process box's figures: the processing time, and the alternative item if there is one.</summary>
        private string ProcessDetail(RecipeTreeLayout.Node node)
        {
            // Ticks are divided by 50 and shown as seconds. "0.##" drops trailing zeros: 125 ticks
            // give "2.5 s" and 100 give "2 s".
            var time = (node.Recipe.Ticks / 50d)
                .ToString("0.##", CultureInfo.InvariantCulture) + " s";
            return node.Alternative == ItemId.None ? time : time + " · " + NameOf(node.Alternative);
        }

        private void ShowDetails()
        {
            if (_layout != null)
            {
                _details.Show(_layout, _builtFor, _selected, _coke, NameOf, MakerName);
            }
        }

        private void Build()
        {
            var root = (RectTransform)transform;
            WindowStyle.Stretch(root);

            _panel = new GameObject("Recipe Tree Panel", typeof(RectTransform), typeof(Image));
            var panel = (RectTransform)_panel.transform;
            panel.SetParent(root, false);
            WindowStyle.Stretch(panel);
            var background = _panel.GetComponent<Image>();
            background.color = WindowStyle.Page;
            background.raycastTarget = true;

            _measure = GameFont.CreateText(panel, "Measure", Color.clear, 12);
            _measure.horizontalOverflow = HorizontalWrapMode.Overflow;
            _measure.gameObject.SetActive(false);

            // The graph has to be cut off, not run into the text; the stage
            // fills everything below the bar and left of the details.
            _viewport = new GameObject("Stage", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            _viewport.SetParent(panel, false);
            WindowStyle.Stretch(_viewport);
            // On the right of the stage sits the details column; a tree wider
            // than the stage is panned instead.
            _viewport.offsetMax = new Vector2(-DetailsWidth, -BarHeight);

            _content = new GameObject("Tree", typeof(RectTransform)).GetComponent<RectTransform>();
            _content.SetParent(_viewport, false);
            // The content is anchored and pivoted at the top left, so an offset of (0, 0) puts the
            // tree's corner at the stage's corner, which is what TopLeftOffset and Clamp assume.
            _content.anchorMin = _content.anchorMax = new Vector2(0f, 1f);
            _content.pivot = new Vector2(0f, 1f);
            _arrow = ArrowTexture();
            _graph = new RecipeTreeGraph(_content, _arrow);
            _reticle = GamepadView.CreateReticle(_viewport);

            BuildDetails(panel);
            BuildBar(panel);
            _panel.SetActive(false);
        }

        private void BuildDetails(RectTransform panel)
        {
            var detailsPanel = WindowStyle.Box("Details", panel, WindowStyle.Surface).rectTransform;
            detailsPanel.anchorMin = new Vector2(1f, 0f);
            detailsPanel.anchorMax = Vector2.one;
            detailsPanel.pivot = new Vector2(1f, 1f);
            detailsPanel.offsetMin = new Vector2(-DetailsWidth, 0f);
            detailsPanel.offsetMax = new Vector2(0f, -BarHeight);
            var rule = WindowStyle.Box("Rule", detailsPanel, WindowStyle.Stroke);
            rule.rectTransform.anchorMin = Vector2.zero;
            rule.rectTransform.anchorMax = new Vector2(0f, 1f);
            rule.rectTransform.pivot = new Vector2(0f, 0.5f);
            rule.rectTransform.sizeDelta = new Vector2(1f, 0f);

            var scroll = ScrollViews.CreateView(detailsPanel, "Details View", 40f);
            _detailsScroll = scroll;
            WindowStyle.Stretch((RectTransform)scroll.transform);
            var content = new GameObject("Details Content", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(scroll.transform, false);
            WindowStyle.TopLeft(content, 0f, 0f, DetailsWidth, 100f);
            scroll.content = content;
            _details = new RecipeTreeDetails(content, Measure, GoTo);
        }

        private void BuildBar(RectTransform panel)
        {
            var bar = WindowStyle.Box("Bar", panel, WindowStyle.Surface).rectTransform;
            bar.anchorMin = new Vector2(0f, 1f);
            bar.anchorMax = Vector2.one;
            bar.pivot = new Vector2(0.5f, 1f);
            bar.sizeDelta = new Vector2(0f, BarHeight);
            bar.anchoredPosition = Vector2.zero;
            var accent = WindowStyle.Box("Accent", bar, WindowStyle.Accent);
            accent.rectTransform.anchorMin = new Vector2(0f, 1f);
            accent.rectTransform.anchorMax = Vector2.one;
            accent.rectTransform.pivot = new Vector2(0.5f, 1f);
            accent.rectTransform.sizeDelta = new Vector2(0f, 4f);
            var rule = WindowStyle.Box("Rule", bar, WindowStyle.Stroke);
            rule.rectTransform.anchorMin = Vector2.zero;
            rule.rectTransform.anchorMax = new Vector2(1f, 0f);
            rule.rectTransform.pivot = new Vector2(0.5f, 0f);
            rule.rectTransform.sizeDelta = new Vector2(0f, 1f);

            float x = 20f;
            var title = Texts.Get("recipes.title").ToUpper(CultureInfo.CurrentCulture);
            var heading = WindowStyle.Label(bar, "Title", title, WindowStyle.Text, 22,
                FontStyle.Bold, TextAnchor.MiddleLeft);
            heading.horizontalOverflow = HorizontalWrapMode.Overflow;
            LocalizedLabel.Attach(heading, "recipes.title", true);
            var titleWidth = Measure(title, 22, FontStyle.Bold);
            WindowStyle.TopLeft(heading.rectTransform, x, -2f, titleWidth + 4f, BarHeight - 2f);
            x += titleWidth + 28f;

            x = BarButton(bar, "Zoom Out Button", "−", 22, x, -15f, 38f, 34f, () => ZoomBy(1f / ButtonZoomStep)) + 4f;
            // The zoom label starts at "100 %", which matches the initial zoom of 1.
            _zoomLevel = WindowStyle.Label(bar, "Zoom Level", "100 %", WindowStyle.Text, 15,
                FontStyle.Bold, TextAnchor.MiddleCenter);
            WindowStyle.TopLeft(_zoomLevel.rectTransform, x, -15f, 60f, 34f);
            x += 64f;
            x = BarButton(bar, "Zoom In Button", "+", 22, x, -15f, 38f, 34f, () => ZoomBy(ButtonZoomStep)) + 8f;
            var fit = Texts.Get("recipes.fit");
            x = BarButton(bar, "Fit Button", fit, 15, x, -15f,
                Measure(fit, 15, FontStyle.Bold) + 28f, 34f, FitWidth, "recipes.fit") + 20f;

            var label = Texts.Get("recipes.coke");
            var switchWidth = Measure(label, 15, FontStyle.Bold) + 50f;
            var coke = WindowStyle.SmallButton(bar, "Coke Switch", label, 15, () => SetCoke(!_coke),
                out var text, out var box);
            WindowStyle.TopLeft((RectTransform)coke.transform, x, -15f, switchWidth, 34f);
            text.alignment = TextAnchor.MiddleLeft;
            text.rectTransform.offsetMin = new Vector2(38f, 0f);
            LocalizedLabel.Attach(text, "recipes.coke");
            // The box passed to SmallButton is discarded and replaced by the framed check box.
            _cokeBox = WindowStyle.FramedBox("Box", coke.transform, WindowStyle.Well, WindowStyle.StrongStroke, 2f, 3, out box);
            WindowStyle.TopLeft(_cokeBox.rectTransform, 10f, -8f, 18f, 18f);
            _cokeCheck = WindowStyle.Box("Check", _cokeBox.transform, WindowStyle.Accent, 2);
            WindowStyle.TopLeft(_cokeCheck.rectTransform, 4f, -4f, 10f, 10f);
            _cokeCheck.enabled = false;
            x += switchWidth + 24f;

            _search = WindowStyle.Field(bar, "Search Field", Texts.Get("recipes.search"), 15);
            LocalizedLabel.Attach(_search.placeholder as Text, "recipes.search");
            WindowStyle.TopLeft((RectTransform)_search.transform, x, -15f, SearchWidth, 34f);
            _search.onValueChanged.AddListener(OnSearchChanged);
            _search.onEndEdit.AddListener(OnSearchEnded);
            BuildResults(panel, x);
            x += SearchWidth + 24f;

            var hint = WindowStyle.Label(bar, "Hint", Texts.Get("recipes.hint"), WindowStyle.Muted, 14,
                FontStyle.Normal, TextAnchor.MiddleLeft);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            LocalizedLabel.Attach(hint, "recipes.hint");
            hint.rectTransform.anchorMin = new Vector2(0f, 0f);
            hint.rectTransform.anchorMax = new Vector2(1f, 1f);
            hint.rectTransform.offsetMin = new Vector2(x, 0f);
            hint.rectTransform.offsetMax = new Vector2(-72f, -4f);

            var close = WindowStyle.SmallButton(bar, "Close Button", "×", 26, Close, out _, out _);
            var closeRect = (RectTransform)close.transform;
            closeRect.anchorMin = closeRect.anchorMax = Vector2.one;
            closeRect.pivot = Vector2.one;
            closeRect.anchoredPosition = new Vector2(-16f, -15f);
            closeRect.sizeDelta = new Vector2(44f, 34f);
        }

        private void BuildResults(RectTransform panel, float x)
        {
            var box = WindowStyle.FramedBox("Search Results", panel, WindowStyle.Surface, WindowStyle.StrongStroke, 1.5f, 4, out _);
            // The box catches clicks, so clicks between the rows do not reach the stage behind it.
            box.raycastTarget = true;
            _results = box.gameObject;
            // Placed at the search field's x, just below the bar, overlapping it by 4 points.
            WindowStyle.TopLeft(box.rectTransform, x, -BarHeight + 4f, ResultsWidth, 44f);

            for (var i = 0; i < MaxSearchResults; i++)
            {
                // The for loop shares one i across all iterations, so each click handler needs its
                // own copy of the index.
                var index = i;
                var row = WindowStyle.SmallButton(box.transform, "Result " + i, string.Empty, 15,
                    () => ChooseSearchResult(index), out var name, out _, 3);
                WindowStyle.TopLeft((RectTransform)row.transform, 4f, -4f - i * ResultHeight, ResultsWidth - 8f, 34f);
                name.alignment = TextAnchor.MiddleLeft;
                name.rectTransform.offsetMin = new Vector2(12f, 0f);
                // Under the name, what it is - here as well the process's device, the only
                // thing saying which recipe a name stands for. Right, where the name leaves it.
                var detail = WindowStyle.Label(row.transform, "Detail", string.Empty, WindowStyle.Muted,
                    13, FontStyle.Normal, TextAnchor.MiddleRight);
                WindowStyle.Stretch(detail.rectTransform);
                detail.rectTransform.offsetMax = new Vector2(-12f, 0f);
                _resultRows.Add((row, row.GetComponent<Image>(), name, detail));
            }

            _noResults = WindowStyle.Label(box.transform, "Nothing Found", Texts.Get("recipes.search_none"),
                WindowStyle.Muted, 15, FontStyle.Italic, TextAnchor.MiddleLeft);
            LocalizedLabel.Attach(_noResults, "recipes.search_none");
            WindowStyle.TopLeft(_noResults.rectTransform, 16f, -4f, ResultsWidth - 32f, ResultHeight);
            _results.SetActive(false);
        }

        /// <summary>Places a small button; returns its right edge.</summary>
        private static float BarButton(RectTransform bar, string name, string text, int size,
            float x, float y, float width, float height, UnityEngine.Events.UnityAction onClick, string key = null)
        {
            var button = WindowStyle.SmallButton(bar, name, text, size, onClick, out var content, out _);
            if (key != null) LocalizedLabel.Attach(content, key);
            WindowStyle.TopLeft((RectTransform)button.transform, x, y, width, height);
            return x + width;
        }

        private float Measure(string text, int size, FontStyle style)
        {
            _measure.fontSize = size;
            _measure.fontStyle = style;
            _measure.text = text;
            // Rounded up so a shorter locale stays inside a box sized here.
            return Mathf.Ceil(_measure.preferredWidth);
        }

        private void BuildTree(GameContent content)
        {
            _builtFor = content;
            _layout = new RecipeTreeLayout(content, (item, count) => count.ToString() + "× " + SlotDisplay.ItemName(content, item),
                label => Measure(label, 13, FontStyle.Normal),
                156f);
            _graph.Build(_layout, _icons, NameOf, ProcessMaker, ProcessDetail, Measure,
                RecipeTreeDetails.FuelsOf(content, NameOf));
            // The old hovered node belongs to the previous layout, so it is dropped here.
            _hovered = null;
        }

        /// <summary>A white triangle pointing along +X, for the connectors' heads.</summary>
        private static Texture2D ArrowTexture()
        {
            var arrow = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "Recipe Tree Arrow",
                hideFlags = HideFlags.DontSave };
            var pixels = new Color32[16 * 16];
            for (var y = 0; y < 16; y++)
            {
                for (var x = 0; x < 16; x++)
                {
                    // The lit half-height shrinks linearly from 8 at x = 0 to 0.5 at x = 15. The
                    // left column is fully lit and the right end is a point, so the triangle
                    // points along +X.
                    var half = (16 - x) / 16f * 8f;
                    // The 0.5 measures from the middle of each pixel row. At x = 8 the half-height
                    // is 4, which lights rows 4 to 11.
                    var lit = Mathf.Abs(y + 0.5f - 8f) <= half;
                    pixels[y * 16 + x] = lit ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            }

            arrow.SetPixels32(pixels);
            // No mipmaps are built, and the texture stops being readable, so no copy is kept for
            // the CPU.
            arrow.Apply(false, true);
            return arrow;
        }
    }
}
