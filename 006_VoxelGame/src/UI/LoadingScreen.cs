using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Audio;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The loading screen of the game: a full-screen cover the player sees while a world is opened, loaded or joined
    /// and the chunks round him are drawn. It also waits for the item icons to be prepared, the recipe tree to be
    /// built and the sounds' recordings to be loaded, so no window or sound does that work in a frame of its own.
    /// It shows what it waits for and a bar. It hides once everything is ready, or anyway at a limit, because a game
    /// that does not start must not be a black screen for good. It can also show the "saving world" notice.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class LoadingScreen : MonoBehaviour
    {
        [SerializeField, Tooltip("Whose world, player and connection it waits for.")]
        private GameBootstrap _bootstrap;

        [SerializeField, Tooltip("The items' icons it has prepared and waits for, so no window makes one when it first opens.")]
        private BlockIcons _icons;

        [SerializeField, Tooltip("The recipe tree it has built and waits for, once the icons are, so its first opening builds nothing.")]
        private RecipeTreeWindow _recipeTree;

        [SerializeField, Tooltip("The game's sounds, whose recordings it loads, so no sound loads in the frame of its first play.")]
        private GameSounds _sounds;

        [SerializeField, Min(0), Tooltip("Chunks round the player's that must be drawn (a circle), at most the view distance.")]
        private int _radius = 2;

        [SerializeField, Min(1), Tooltip("Seconds after which it hides even if the world is not drawn yet.")]
        private float _maxSeconds = 30f;

        [SerializeField, Tooltip("The picture behind it: the main menu's (Textures/MenuBackground).")]
        private Texture _background;

        private const float BarWidth = 520f;
        private const float BarHeight = 8f;

        /// <summary>The share of the bar that slides while no target is at hand.</summary>
        private const float SlidingShare = 0.25f;

        /// <summary>The most milliseconds a frame's icon work may take.</summary>
        private const float PrepareBudgetMs = 10f;

        private RectTransform _fill;
        private Text _label;
        private float _elapsed;
        private float _sliding;
        private bool _built;
        private bool _saving;

        /// <summary>When the screen showed, in real seconds since the startup, or -1.</summary>
        private float _shownSince = -1f;

        /// <summary>When the world was at hand, in seconds since shown, or -1.</summary>
        private float _worldAt = -1f;
        private float _chunksAt = -1f;
        private float _iconsAt = -1f;
        private float _treeAt = -1f;

        private float _longestFrame;
        private int _drawn;
        private int _total;
        private bool _told;

        /// <summary>Is it displayed (it has not finished yet).</summary>
        public bool IsShown => gameObject.activeSelf;

        /// <summary>The bar's progress between 0 and 1, for the tests.</summary>
        public float Progress { get; private set; }

        /// <summary>What the screen says, for the tests.</summary>
        public string Line => _label != null ? _label.text : string.Empty;

        /// <summary>The most seconds it waits, for the tests.</summary>
        public float MaxSeconds => _maxSeconds;

        /// <summary>Hands it what it waits for, the background and, optionally, the tuning (tests).</summary>
        public void Configure(GameBootstrap bootstrap, Texture background, int radius = 2, float maxSeconds = 30f,
            BlockIcons icons = null, RecipeTreeWindow recipeTree = null, GameSounds sounds = null)
        {
            _bootstrap = bootstrap;
            _icons = icons;
            _recipeTree = recipeTree;
            _sounds = sounds;
            _background = background;
            _radius = Mathf.Max(0, radius);
            _maxSeconds = Mathf.Max(1f, maxSeconds);
            // Build creates the Background child only once, so after that a new picture has to be
            // put on that child directly; before Build, the picture is taken from _background when
            // the child is made.
            if (_built) transform.Find("Background").GetComponent<RawImage>().texture = background;
        }

        /// <summary>The bar's share of drawn against total, tested without a screen: nothing to draw is a bar full.</summary>
        public static float ProgressOf(int drawn, int total)
        {
            // A total of zero or less counts as a full bar, and no division happens. For example,
            // 3 of 12 drawn gives 0.25, and 14 of 12 is clamped to 1.
            if (total <= 0) return 1f;
            return Mathf.Clamp01((float)drawn / total);
        }

        /// <summary>Is it showing the "saving world" notice.</summary>
        public bool IsSaving => _saving && IsShown;

        /// <summary>Covers the screen with the "saving world" notice, so the player sees his world being put away before the game leaves the scene (tests too).</summary>
        public void ShowSaving()
        {
            // The object may have been inactive all along, so Awake has not run yet and the screen
            // must be built here.
            Build();
            _saving = true;
            SetText(Texts.Get("game.saving_world"));
            gameObject.SetActive(true);
        }

        private void Awake()
        {
            Build();
        }

        private void Update()
        {
            // Unscaled time keeps the sliding bar moving even when the game's time scale is zero.
            _sliding += Time.unscaledDeltaTime;
            var world = _bootstrap != null ? _bootstrap.World : null;
            // The "saving world" notice: the bar slides and the screen stays until the scene is left.
            if (_saving)
            {
                // While saving, no chunk wait and no time limit apply, so the notice stays until
                // the scene is left.
                SetText(Texts.Get("game.saving_world"));
                Progress = 0f;
                Slide();
                return;
            }
            var now = Time.realtimeSinceStartup;
            // The first frame only marks the start; the longest frame is measured from the second one on.
            if (_shownSince < 0f) _shownSince = now;
            else _longestFrame = Mathf.Max(_longestFrame, Time.unscaledDeltaTime);
            var shown = now - _shownSince;
            if (world == null || !world.IsInitialized)
            {
                // No world yet: it says whether it connects, opens or loads. Unless a world is being opened, it
                // hides at the limit as well, or a failed join would be a black screen for good.
                var joining = _bootstrap != null && _bootstrap.CurrentConnectionMode == GameBootstrap.ConnectionMode.JoinServer;
                var opening = _bootstrap != null && _bootstrap.Host != null && _bootstrap.Host.IsOpening;
                SetText(joining ? Texts.Get("game.connecting", _bootstrap.ServerEndPoint) : opening ? Texts.Get("game.opening_world") : Texts.Get("game.loading_world"));
                Progress = 0f;
                Slide();
                // The limit counts only while no world is being opened. The same _elapsed keeps
                // running after the world arrives, so waiting for a connection uses up part of the
                // later limit too.
                if (!opening) GiveUpAfterTheLimit(shown);
                return;
            }
            // The moment the world was first at hand.
            if (_worldAt < 0f) _worldAt = shown;
            _elapsed += Time.unscaledDeltaTime;
            SetText(Texts.Get("game.loading_world"));
            // The chunks round the player's chunk, at most the view distance, drawn or not.
            var at = _bootstrap.Player != null ? _bootstrap.Player.transform.position : Vector3.zero;
            // Chunks are 16 units wide. FloorToInt puts negative positions in the right chunk: x =
            // -1 gives chunk -1 rather than 0, and x = 35 gives chunk 2.
            var around = new Vector2Int(Mathf.FloorToInt(at.x / 16f), Mathf.FloorToInt(at.z / 16f));
            // Chunks beyond the view distance are never asked for.
            var drawn = world.DrawnChunksAround(around, Mathf.Min(_radius, world.ViewDistance), out var total);
            // The sounds' recordings behind the cover.
            if (_sounds != null) _sounds.LoadRecordings();
            // The icon work behind the cover, bounded by the frame's budget.
            var iconsReady = _icons == null || _icons.Prepare(PrepareBudgetMs);
            // The recipe tree behind the cover, once the icons are ready.
            var treeReady = _recipeTree == null || (iconsReady && _recipeTree.Prepare());
            var iconShare = _icons != null ? _icons.PreparedShare : 1f;
            // Half the bar is the chunks, the other half the icons and the recipe tree. The bar never goes back.
            Progress = Mathf.Max(Progress, 0.5f * ProgressOf(drawn, total) + 0.5f * (iconsReady && treeReady ? 1f : 0.9f * iconShare));
            // Slide may have moved anchorMin while there was no world, so both anchors are set
            // again.
            _fill.anchorMin = Vector2.zero;
            _fill.anchorMax = new Vector2(Progress, 1f);
            _drawn = drawn;
            _total = total;
            // Each moment is taken only the first time that part is ready, for the summary in the
            // log.
            if (_chunksAt < 0f && drawn >= total) _chunksAt = shown;
            if (_iconsAt < 0f && iconsReady) _iconsAt = shown;
            if (_treeAt < 0f && treeReady) _treeAt = shown;
            if (drawn >= total && iconsReady && treeReady)
            {
                Progress = 1f;
                TellTheOpening(shown);
                gameObject.SetActive(false);
                return;
            }
            // The world phase gives up at the same limit, even with chunks, icons or the tree
            // still missing.
            if (_elapsed >= _maxSeconds)
            {
                Debug.LogWarning($"The loading screen gave up waiting for the world after {_maxSeconds:0} s ({drawn} of {total} chunks drawn, icons prepared: {iconsReady}, recipe tree built: {treeReady}).", this);
                TellTheOpening(shown);
                gameObject.SetActive(false);
            }
        }

        private void GiveUpAfterTheLimit(float at)
        {
            _elapsed += Time.unscaledDeltaTime;
            if (_elapsed < _maxSeconds) return;
            Debug.LogWarning($"The loading screen gave up waiting for the connection after {_maxSeconds:0} s.", this);
            TellTheOpening(at);
            gameObject.SetActive(false);
        }

        /// <summary>Logs the rhythm of the last opening once: what was ready when, and the worst frame.</summary>
        private void TellTheOpening(float shown)
        {
            // The summary is logged once, whether the screen hid because everything was ready or
            // because the limit ran out.
            if (_told) return;
            _told = true;
            Debug.Log(string.Format(CultureInfo.InvariantCulture, "[World] The loading screen showed {0:0.0} s: the world given{1}, the chunks round the player drawn{2} ({3} of {4}), the icons ready{5}, the recipe tree{6}; the longest frame {7:0} ms.",
                shown, At(_worldAt), At(_chunksAt), _drawn, _total, At(_iconsAt), At(_treeAt), _longestFrame * 1000f), this);
        }

        /// <summary>
        /// Minus one means the step was never reached, and it is logged as "not done".
        /// </summary>
        private static string At(float seconds) => seconds >= 0f ? $" at {seconds.ToString("0.0", CultureInfo.InvariantCulture)} s" : ": not done";

        /// <summary>A short copper bar running across the track: the player sees that the screen has not frozen.</summary>
        private void Slide()
        {
            // A quarter of the track running from left to right and wrapping; the clamp hides it at the ends.
            var phase = Mathf.Repeat(_sliding * 0.6f, 1f + SlidingShare) - SlidingShare;
            _fill.anchorMin = new Vector2(Mathf.Clamp01(phase), 0f);
            _fill.anchorMax = new Vector2(Mathf.Clamp01(phase + SlidingShare), 1f);
        }

        private void SetText(string text)
        {
            // Update calls this every frame; the text is only assigned when it differs.
            if (_label.text != text) _label.text = text;
        }

        /// <summary>Makes the screen: a black full-size cover with the background picture, a panel, the state text and a bar.</summary>
        private void Build()
        {
            // Awake and ShowSaving both call this, and the guard keeps a second call from making a
            // second set of children.
            if (_built) return;
            _built = true;
            var root = (RectTransform)transform;
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;
            // The screen's own black, opaque, and catching clicks.
            var cover = gameObject.GetComponent<Image>();
            if (cover == null) cover = gameObject.AddComponent<Image>();
            cover.color = UiPalette.Graphite;
            // An opaque cover that catches raycasts keeps clicks from reaching anything behind the
            // loading screen.
            cover.raycastTarget = true;

            // The background image, covering the screen at 16:9, with raycasts off.
            var photo = new GameObject("Background", typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter));
            var photo_rect = (RectTransform)photo.transform;
            photo_rect.SetParent(root, false);
            var raw = photo.GetComponent<RawImage>();
            raw.texture = _background;
            raw.raycastTarget = false;
            var ratio = photo.GetComponent<AspectRatioFitter>();
            // EnvelopeParent fills the whole screen at 16:9 and crops the overflow instead of
            // leaving bars.
            ratio.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            ratio.aspectRatio = 16f / 9f;

            // The panel with its stroke and a copper stripe along the top.
            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(Outline)).GetComponent<RectTransform>();
            panel.SetParent(root, false);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(600f, 124f);
            panel.anchoredPosition = new Vector2(0f, 12f);
            var panel_face = panel.GetComponent<Image>();
            panel_face.color = new Color(UiPalette.Panel.r, UiPalette.Panel.g, UiPalette.Panel.b, 0.9f);
            panel_face.raycastTarget = false;
            var stroke = panel.GetComponent<Outline>();
            stroke.effectColor = UiPalette.PanelStroke;
            stroke.effectDistance = new Vector2(1f, -1f);
            var accent = new GameObject("Accent", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            accent.SetParent(panel, false);
            accent.anchorMin = new Vector2(0f, 1f);
            accent.anchorMax = new Vector2(1f, 1f);
            accent.pivot = new Vector2(0.5f, 1f);
            accent.sizeDelta = new Vector2(0f, 4f);
            var accent_mark = accent.GetComponent<Image>();
            accent_mark.color = UiPalette.CopperOrange;
            accent_mark.raycastTarget = false;

            // The state text: what the load is waiting for.
            _label = GameFont.CreateText(root, "Label", UiPalette.BoneWhite, 30);
            _label.alignment = TextAnchor.MiddleCenter;
            // Overflow keeps long lines, such as the server's endpoint, on one line.
            _label.horizontalOverflow = HorizontalWrapMode.Overflow;
            // A soft black drop shadow, so the text reads on the picture.
            var shadow = _label.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            shadow.effectDistance = new Vector2(2f, -2f);
            var label_rect = _label.rectTransform;
            label_rect.anchorMin = label_rect.anchorMax = new Vector2(0.5f, 0.5f);
            label_rect.sizeDelta = new Vector2(1040f, 44f);
            label_rect.anchoredPosition = new Vector2(0f, 30f);

            // The bar: a dark track with a copper fill growing from the left (an anchored stretch, no mask).
            var track = new GameObject("Bar", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            track.SetParent(root, false);
            track.anchorMin = track.anchorMax = new Vector2(0.5f, 0.5f);
            track.sizeDelta = new Vector2(BarWidth, BarHeight);
            track.anchoredPosition = new Vector2(0f, -10f);
            var back = track.GetComponent<Image>();
            back.color = UiPalette.ListWell;
            back.raycastTarget = false;
            var rim = track.gameObject.AddComponent<Outline>();
            rim.effectColor = UiPalette.PanelStroke;
            rim.effectDistance = new Vector2(1f, -1f);
            // With zero offsets, the anchors alone set the fill's width. It starts empty; Progress
            // 0.5 gives 260 of the 520 px.
            _fill = new GameObject("Fill", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _fill.SetParent(track, false);
            _fill.anchorMin = Vector2.zero;
            _fill.anchorMax = new Vector2(0f, 1f);
            _fill.offsetMin = _fill.offsetMax = Vector2.zero;
            var steel = _fill.GetComponent<Image>();
            steel.color = UiPalette.CopperOrange;
            steel.raycastTarget = false;
        }
    }
}
