using UnityEngine;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.Simulation;
using VoxelGame.Networking;

namespace VoxelGame.UI
{
    /// <summary>
    /// The local player's health: a heart and a filled bar at the bottom left of the HUD, with
    /// the number written over it. It listens for the health events the server pushes rather
    /// than asking, and shows only while connected and the local player can take damage.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HealthBarView : GameConnectionListener
    {
        /// <summary>
        /// The pivot is the panel's bottom-left corner and the anchor is the HUD's bottom centre. A
        /// negative x therefore puts the bar's left edge left of centre.
        /// </summary>
        [SerializeField]
        [Tooltip("Bottom-left corner of the bar, from the bottom centre of the HUD (the hotbar's left end, just above it).")]
        private Vector2 _offset = new(-327f, 92f);

        [SerializeField]
        [Tooltip("Size of the bar in reference pixels (the HUD scales from 1920 × 1080), the heart included.")]
        [Min(80f)]
        private Vector2 _size = new(160f, 26f);

        [SerializeField]
        [Tooltip("Font size of the number, in reference pixels.")]
        [Min(8f)]
        private int _fontSize = 16;

        [SerializeField]
        [Tooltip("Colour of the bar's filled part.")]
        private Color _fillColor = UiPalette.Danger;

        private GameObject _panel;
        private RectTransform _fill;
        private Text _label;

        private int _health;
        private int _maxHealth;

        /// <summary>The health the bar is showing. Public so tests can see what it drew.</summary>
        public int Health => _health;

        /// <summary>The maximum the bar draws against. Public for tests.</summary>
        public int MaxHealth => _maxHealth;

        /// <summary>
        /// The filled fraction of the bar, the number read back the way a test would.
        /// </summary>
        public float Fill => _maxHealth > 0 ? Mathf.Clamp01((float)_health / _maxHealth) : 0f;

        /// <summary>Whether the bar is showing the local player's health right now.</summary>
        public bool IsShown => _panel != null && _panel.activeSelf;

        /// <summary>The text over the bar, exactly as drawn. Public for tests.</summary>
        public string Label => _label != null ? _label.text : string.Empty;

        /// <summary>
        /// The number the bar draws for a health and its maximum: the same string a test can
        /// build from the same two integers.
        /// </summary>
        public static string LabelOf(int health, int maxHealth) => $"{health} / {maxHealth}";

        /// <summary>
        /// Built in Awake so the panel, fill and label exist before the first event or Update
        /// touches them.
        /// </summary>
        private void Awake() => Build();

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            // Health for other players is dropped, and so is any event that arrives with no
            // connection.
            if (gameEvent is not HealthEvent healthEvent || Connection == null || healthEvent.PlayerId != Connection.LocalPlayerId)
            {
                return;
            }

            _health = healthEvent.Health;
            _maxHealth = healthEvent.MaxHealth;
            // The fill is health over maximum, clamped. 15 of 20 gives 0.75, so the fill spans
            // three quarters of the track less its 2-unit inset. More health than maximum draws
            // full, and a zero maximum draws empty.
            _fill.anchorMax = new Vector2(Fill, 1f);
            // At zero the anchors meet and the 2-unit insets would leave a width of -4, so the
            // fill is hidden instead.
            _fill.gameObject.SetActive(_health > 0);
            _label.text = LabelOf(_health, _maxHealth);
        }

        /// <summary>
        /// Checked every frame rather than from a flag the HUD is meant to flip: the bar must
        /// never show once the connection is gone or while the local player cannot take damage.
        /// </summary>
        private void Update()
        {
            // _maxHealth stays 0 until the first health event, which keeps the bar hidden until
            // there is a number to draw.
            bool relevant = _maxHealth > 0 && Connection != null && Connection.IsConnected
                && GameConnections.LocalAbilities(Connection).TakesDamage;
            // SetActive is only called when the state changes, not every frame.
            if (_panel.activeSelf != relevant)
            {
                _panel.SetActive(relevant);
            }
        }

        private void Build()
        {
            _panel = new GameObject("Health Bar Panel", typeof(RectTransform));
            RectTransform panel = (RectTransform)_panel.transform;
            panel.SetParent(transform, worldPositionStays: false);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0f);
            panel.pivot = Vector2.zero;
            panel.anchoredPosition = _offset;
            panel.sizeDelta = _size;

            // The heart is a square as tall as the bar. With the default 160 by 26, the track runs
            // from 34 to 160, so it is 126 wide. It is inset 3 at top and bottom, so it is 20
            // tall.
            float heart = _size.y;

            GameObject heartPart = new("Heart", typeof(RectTransform), typeof(RawImage));
            RectTransform heartRect = (RectTransform)heartPart.transform;
            heartRect.SetParent(panel, worldPositionStays: false);
            heartRect.anchorMin = heartRect.anchorMax = new Vector2(0f, 0.5f);
            heartRect.pivot = new Vector2(0f, 0.5f);
            heartRect.sizeDelta = new Vector2(heart, heart);
            RawImage heartImage = heartPart.GetComponent<RawImage>();
            heartImage.texture = ButtonIcon.TextureOf(UiIcon.Heart);
            heartImage.color = _fillColor;
            heartImage.raycastTarget = false;

            // The track holds the bar: the same dark panel and thin light outline as anything
            // else on the screen, rather than an unoutlined rectangle against the sea.
            RectTransform track = CreateImage("Track", panel, UiPalette.Panel);
            track.anchorMin = Vector2.zero;
            track.anchorMax = Vector2.one;
            track.offsetMin = new Vector2(heart + 8f, 3f);
            track.offsetMax = new Vector2(0f, -3f);
            Outline outline = track.gameObject.AddComponent<Outline>();
            outline.effectColor = UiPalette.PanelStroke;
            outline.effectDistance = new Vector2(1f, -1f);

            _fill = CreateImage("Fill", track, _fillColor);
            _fill.anchorMin = Vector2.zero;
            _fill.anchorMax = Vector2.one;
            _fill.offsetMin = new Vector2(2f, 2f);
            _fill.offsetMax = new Vector2(-2f, -2f);

            // The label is created after the fill, so it draws over it.
            _label = GameFont.CreateText(track, "Value", UiPalette.BoneWhite, _fontSize);
            _label.alignment = TextAnchor.MiddleCenter;
            RectTransform labelRect = _label.rectTransform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;
            _label.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.6f);

            // The bar stays hidden until Update finds it relevant.
            _panel.SetActive(false);
        }

        private static RectTransform CreateImage(string name, Transform parent, Color color)
        {
            GameObject gameObject = new(name, typeof(RectTransform), typeof(Image));
            gameObject.transform.SetParent(parent, worldPositionStays: false);
            Image image = gameObject.GetComponent<Image>();
            image.color = color;
            // Images here take no raycasts, so the bar never blocks clicks meant for the world or
            // other UI.
            image.raycastTarget = false;
            return (RectTransform)gameObject.transform;
        }
    }
}
