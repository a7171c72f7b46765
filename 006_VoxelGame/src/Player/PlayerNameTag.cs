using UnityEngine;
using UnityEngine.UI;

using VoxelGame.UI;

namespace VoxelGame.Player
{
    /// <summary>
    /// A world-space name label floating over a remote player: who that character is.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The tag always faces the way the camera does and sizes its plate from the text, so no
    /// per-name layout is needed.
    /// </para>
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class PlayerNameTag : MonoBehaviour
    {
        /// <summary>Clearance above the player's top.</summary>
        public const float GapAboveHead = 0.34f;

        private const int FontSize = 64;
        /// <summary>
        /// 64 px text at 0.004 units per pixel is about 0.26 world units tall.
        /// </summary>
        private const float WorldUnitsPerPixel = 0.004f;
        private const int Padding = 12;

        private Text _label;
        private Camera _camera;

        /// <summary>The name currently shown, for tests and debugging.</summary>
        public string ShownName => _label != null ? _label.text : string.Empty;

        /// <summary>
        /// Builds a name tag above a player's transform and points it at the local camera.
        /// </summary>
        public static PlayerNameTag Create(Transform character, string playerName, float playerHeight)
        {
            // The Canvas is required for UI Text and Image to render in the world.
            var go = new GameObject("Name Tag", typeof(RectTransform), typeof(Canvas), typeof(PlayerNameTag));
            // worldPositionStays is false, so the local position below is measured from the
            // character and the tag follows it.
            go.transform.SetParent(character, false);
            go.transform.localPosition = new Vector3(0f, playerHeight + GapAboveHead, 0f);
            // Scales pixel-sized UI down to world units.
            go.transform.localScale = Vector3.one * WorldUnitsPerPixel;

            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;

            var tag = go.GetComponent<PlayerNameTag>();
            tag.Build(playerName);
            return tag;
        }

        private void Build(string playerName)
        {
            // A dark plate behind the name keeps it legible against any sky or wall.
            var plate = new GameObject("Plate", typeof(RectTransform), typeof(Image),
                typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
            plate.transform.SetParent(transform, false);
            var plateImage = plate.GetComponent<Image>();
            Color graphite = UiPalette.Graphite;
            graphite.a = 0.6f;
            plateImage.color = graphite;
            // Neither the plate nor the text takes raycasts, so the tag never blocks pointer
            // input.
            plateImage.raycastTarget = false;

            var layout = plate.GetComponent<HorizontalLayoutGroup>();
            // That is 24 px left and right and 6 px top and bottom, about 0.096 and 0.024 world
            // units.
            layout.padding = new RectOffset(Padding * 2, Padding * 2, Padding / 2, Padding / 2);
            layout.childAlignment = TextAnchor.MiddleCenter;

            var fitter = plate.GetComponent<ContentSizeFitter>();
            // The plate resizes to the text's preferred size, so any name length fits.
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var text = new GameObject("Name", typeof(RectTransform), typeof(Text));
            text.transform.SetParent(plate.transform, false);
            _label = text.GetComponent<Text>();
            _label.font = GameFont.Font;
            _label.fontSize = FontSize;
            _label.alignment = TextAnchor.MiddleCenter;
            // Long names widen the plate rather than wrap or clip.
            _label.horizontalOverflow = HorizontalWrapMode.Overflow;
            _label.verticalOverflow = VerticalWrapMode.Overflow;
            _label.color = UiPalette.BoneWhite;
            _label.raycastTarget = false;
            _label.text = playerName;
        }

        private void LateUpdate()
        {
            // Looks the camera up again whenever the cached one is gone or disabled, for example
            // after a camera swap.
            if (_camera == null || !_camera.isActiveAndEnabled) _camera = Camera.main;
            // With no camera, the last rotation is kept.
            if (_camera == null) return;

            // Face the same way the camera does, not at its position: a tag angled at the eye reads
            // correctly in the middle of the screen and skews towards the edges.
            transform.rotation = _camera.transform.rotation;
        }
    }
}
