using UnityEngine;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.World;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The full-screen cover that hides the world (and whatever is under it: a server that is opening, a world that is being read, a connection being made) until the ground right around the player is drawn, so that they spawn onto land rather than falling through what is not there yet. It is the picture the main menu has: the backdrop, under a translucent "Loading World" or "Connecting…". It takes the whole screen, so nothing the player does can reach what is drawn under it.
    /// <para>
    /// It reads the renderer's count of drawn chunks around the player, the bootstrap's connection, and a time-out that gives in on a world too broken to draw, shows what is, and takes the screen away. It builds its look with scripts, and it persists nothing.
    /// </para>
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class LoadingScreen : MonoBehaviour
    {
        private const float BarWidth = 520f;
        private const float BarHeight = 8f;

        /// <summary>The part of the bar a waiting that cannot be put a number on slides along it — so that the cover still moves while it waits.</summary>
        private const float SlidingShare = 0.25f;

        /// <summary>Blocks per chunk along a side.</summary>
        private const float ChunkSize = 16f;

        [SerializeField]
        [Tooltip("Whose world, player and connection it waits for.")]
        private GameBootstrap _bootstrap;

        [SerializeField]
        [Tooltip("The picture behind it: the main menu's (Textures/MenuBackground).")]
        private Texture _background;

        [SerializeField]
        [Min(0)]
        [Tooltip("Chunks round the player's that must be drawn (a circle), at most the view distance.")]
        private int _radius = 2;

        [SerializeField]
        [Min(1)]
        [Tooltip("Seconds after which it hides even if the world is not drawn yet.")]
        private float _maxSeconds = 30f;

        /// <summary>The bar that fills with the part of the ground drawn.</summary>
        private RectTransform _fill;

        /// <summary>What it is waiting for, said: Loading World… or Connecting to ….</summary>
        private Text _label;

        /// <summary>
        /// Seconds counted against the limit; it only ever grows.
        /// </summary>
        private float _elapsed;
        private float _sliding;
        /// <summary>
        /// Makes Build run once, whether it is first called from Awake or from ShowSaving.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Nothing in this class clears it once set, so the saving cover stays until the object
        /// goes.
        /// </summary>
        private bool _saving;

        /// <summary>Whether it is in front of the game.</summary>
        public bool IsShown => gameObject.activeSelf;

        /// <summary>The part of the ground around the player that is drawn, from zero to one.</summary>
        public float Progress { get; private set; }

        /// <summary>What it says, for the test, and so the screen is not only paint.</summary>
        public string Line => _label != null ? _label.text : string.Empty;

        /// <summary>The time-out: the point after which it hides even if there is still ground undrawn.</summary>
        public float MaxSeconds => _maxSeconds;

        /// <summary>
        /// What to count and to wait for: whose world it is and how wide a circle round the player to wait for. The centre is the player's, whenever the count is taken.
        /// </summary>
        public void Configure(GameBootstrap bootstrap, Texture background, int radius = 2, float maxSeconds = 30f)
        {
            _bootstrap = bootstrap;
            _background = background;
            // These are the same floors as the inspector's Min attributes, applied to values set
            // from code.
            _radius = Mathf.Max(0, radius);
            _maxSeconds = Mathf.Max(1f, maxSeconds);

            if (_built)
            {
                // The "Background" child exists only after Build, and this lookup needs the name
                // Build gives it.
                transform.Find("Background").GetComponent<RawImage>().texture = background;
            }
        }

        /// <summary>The part of the bar that is filled: nothing to count counts as done.</summary>
        public static float ProgressOf(int drawn, int total)
        {
            // Nothing to count counts as done, and a count above the total is capped: 5 of 13
            // gives about 0.38, 0 of 0 gives 1, and 14 of 13 gives 1.
            return total <= 0 ? 1f : Mathf.Clamp01((float)drawn / total);
        }

        /// <summary>Whether it is showing that the world is being saved before the main menu.</summary>
        public bool IsSaving => _saving && IsShown;

        /// <summary>Covers with "Saving World…" before the main menu, so quitting some worlds doesn't seem to hang there for a few seconds.</summary>
        public void ShowSaving()
        {
            // Build comes first because ShowSaving can run before Awake on an inactive object, and
            // SetText needs the label. A second Build does nothing.
            Build();
            _saving = true;
            SetText(Texts.Get("game.saving_world"));
            gameObject.SetActive(true);
        }

        // ------------------------------------------------------------------ the loop

        private void Awake()
        {
            Build();
        }

        private void Update()
        {
            // Unscaled time keeps the slide and the limit running even when the game's time scale
            // is zero.
            _sliding += Time.unscaledDeltaTime;
            var world = _bootstrap != null ? _bootstrap.World : null;

            // Checked before the world, so a world still loaded while saving is never counted and
            // cannot take the cover away.
            if (_saving)
            {
                // A saving cover (shown before the menu): no timeout, no world to count — it simply stays until the scene unloads.
                SetText(Texts.Get("game.saving_world"));
                Progress = 0f;
                Slide();
                return;
            }

            if (world == null || !world.IsInitialized)
            {
                var connecting = _bootstrap != null
                                 && _bootstrap.CurrentConnectionMode == GameBootstrap.ConnectionMode.JoinServer;
                var opening = _bootstrap != null && _bootstrap.Host != null && _bootstrap.Host.IsOpening;

                SetText(connecting
                            ? Texts.Get("game.connecting", new[] { _bootstrap.ServerEndPoint })
                            : Texts.Get(opening ? "game.opening_world" : "game.loading_world"));
                Progress = 0f;
                Slide();

                // While the host is still opening, the elapsed time does not grow at all, so the
                // limit starts counting only once opening ends.
                if (!opening)
                {
                    // A world its host is still opening has no bound; any other wait gives up at the limit.
                    GiveUpAfterTheLimit();
                }

                return;
            }

            // The limit is shared with the wait for a connection. Time already spent there counts
            // here too, so with the default 30 s a 25 s connection leaves 5 s for the ground to be
            // drawn.
            _elapsed += Time.unscaledDeltaTime;
            SetText(Texts.Get("game.loading_world"));

            // With no player, the count is taken round the chunk at the origin.
            var player = _bootstrap.Player != null ? _bootstrap.Player.transform.position : Vector3.zero;
            // Floor rather than truncation keeps negative positions in the right chunk: x = -1
            // gives -0.0625, which is chunk -1 rather than 0.
            var centre = new Vector2Int(
                Mathf.FloorToInt(player.x / ChunkSize),
                Mathf.FloorToInt(player.z / ChunkSize));

            // The radius is capped at the view distance because chunks past it are never drawn, so
            // the count could never be complete.
            var drawn = world.DrawnChunksAround(centre, Mathf.Min(_radius, world.ViewDistance), out var total);
            Progress = ProgressOf(drawn, total);
            // Slide moves the left end as well, so it is put back to zero here.
            _fill.anchorMin = Vector2.zero;
            _fill.anchorMax = new Vector2(Progress, 1f);

            // This also hides the cover at once when there is nothing to count (total 0).
            if (drawn >= total)
            {
                gameObject.SetActive(false);
                return;
            }

            if (_elapsed >= _maxSeconds)
            {
                Debug.LogWarning($"The loading screen gave up waiting for the world after {_maxSeconds:0} s.", this);
                gameObject.SetActive(false);
            }
        }

        /// <summary>The wait on a connection or a world that the loading screen cannot do anything about, taken off at the limit without naming it an error.</summary>
        private void GiveUpAfterTheLimit()
        {
            _elapsed += Time.unscaledDeltaTime;

            if (_elapsed >= _maxSeconds)
            {
                Debug.LogWarning($"The loading screen gave up waiting for the connection after {_maxSeconds:0} s.", this);
                gameObject.SetActive(false);
            }
        }

        /// <summary>The bar has no number while the world is not counted yet, and a bar that sits still looks as though the game has stopped: it slides instead.</summary>
        private void Slide()
        {
            // The position runs from -0.25 to 1.0 at 0.6 a second, one pass about every 2.1 s.
            // Clamping both ends makes the quarter-wide piece slide in at the left edge and out at
            // the right: 0.5 fills 0.5 to 0.75, and -0.1 fills 0 to 0.15.
            var position = Mathf.Repeat(_sliding * 0.6f, 1f + SlidingShare) - SlidingShare;
            _fill.anchorMin = new Vector2(Mathf.Clamp01(position), 0f);
            _fill.anchorMax = new Vector2(Mathf.Clamp01(position + SlidingShare), 1f);
        }

        private void SetText(string text)
        {
            if (_label.text != text)
            {
                _label.text = text;
            }
        }

        // ---------------------------------------------------------------- the look

        private void Build()
        {
            if (_built)
            {
                return;
            }

            // Set before anything is made, so a second call to Build never makes a second set of
            // children.
            _built = true;

            var rect = (RectTransform)transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;

            // The cover: the whole of its parent, opaque to clicks.
            var cover = gameObject.GetComponent<Image>();

            if (cover == null)
            {
                cover = gameObject.AddComponent<Image>();
            }

            cover.color = UiPalette.Graphite;
            // The cover alone catches clicks and keeps them from what is drawn under it; every
            // child below leaves raycasting off.
            cover.raycastTarget = true;

            var background = new GameObject("Background",
                typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter));
            ((RectTransform)background.transform).SetParent(rect, false);
            var picture = background.GetComponent<RawImage>();
            picture.texture = _background;
            picture.raycastTarget = false;

            // The painting fills the window whole: covered, not letterboxed.
            var fit = background.GetComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            // The backdrop is taken as 16:9. A wider or taller window crops it rather than showing
            // bars.
            fit.aspectRatio = 16f / 9f;

            // The panel the two live lines sit in, over the picture.
            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(Outline)).GetComponent<RectTransform>();
            panel.SetParent(rect, false);
            panel.anchorMax = panel.anchorMin = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(600f, 124f);
            panel.anchoredPosition = new Vector2(0f, 12f);
            var panelImage = panel.GetComponent<Image>();
            panelImage.color = new Color(UiPalette.Panel.r, UiPalette.Panel.g, UiPalette.Panel.b, 0.9f);
            panelImage.raycastTarget = false;
            var panelStroke = panel.GetComponent<Outline>();
            panelStroke.effectColor = UiPalette.PanelStroke;
            panelStroke.effectDistance = new Vector2(1f, -1f);

            // The little copper stroke along the panel's top.
            var strip = new GameObject("Accent", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            strip.SetParent(panel, false);
            strip.anchorMin = new Vector2(0f, 1f);
            strip.anchorMax = new Vector2(1f, 1f);
            strip.pivot = new Vector2(0.5f, 1f);
            strip.sizeDelta = new Vector2(0f, 4f);
            var stripImage = strip.GetComponent<Image>();
            stripImage.color = UiPalette.CopperOrange;
            stripImage.raycastTarget = false;

            // The words: the game's own font, shadowed.
            _label = GameFont.CreateText(rect, "Label", UiPalette.BoneWhite, 30);
            _label.alignment = TextAnchor.MiddleCenter;
            _label.horizontalOverflow = HorizontalWrapMode.Overflow;
            var wordShadow = _label.gameObject.AddComponent<Shadow>();
            wordShadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            wordShadow.effectDistance = new Vector2(2f, -2f);
            var labelRect = _label.rectTransform;
            labelRect.anchorMin = labelRect.anchorMax = new Vector2(0.5f, 0.5f);
            labelRect.sizeDelta = new Vector2(1040f, 44f);
            labelRect.anchoredPosition = new Vector2(0f, 30f);

            // The bar: a well, a stroke, and the fill inside it.
            var barRect = new GameObject("Bar", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            barRect.SetParent(rect, false);
            barRect.anchorMin = barRect.anchorMax = new Vector2(0.5f, 0.5f);
            barRect.sizeDelta = new Vector2(BarWidth, BarHeight);
            barRect.anchoredPosition = new Vector2(0f, -10f);
            var barImage = barRect.GetComponent<Image>();
            barImage.color = UiPalette.ListWell;
            barImage.raycastTarget = false;
            var barOutline = barRect.gameObject.AddComponent<Outline>();
            barOutline.effectColor = UiPalette.PanelStroke;
            barOutline.effectDistance = new Vector2(1f, -1f);

            _fill = new GameObject("Fill", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _fill.SetParent(barRect, false);
            _fill.anchorMin = Vector2.zero;
            _fill.anchorMax = new Vector2(0f, 1f);
            // Zero offsets leave the fill's width to its anchors alone, which the loop sets each
            // frame; the fill starts empty.
            _fill.offsetMin = _fill.offsetMax = Vector2.zero;
            var fillImage = _fill.GetComponent<Image>();
            fillImage.color = UiPalette.CopperOrange;
            fillImage.raycastTarget = false;
        }
    }
}
