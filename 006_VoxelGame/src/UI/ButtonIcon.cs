using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VoxelGame.UI
{
    /// <summary>
    /// Shows one of the engine-drawn button symbols (<see cref="UiIconPainter"/>) on the
    /// <see cref="RawImage"/> beside it. Each symbol is painted once and shared.
    /// </summary>
    [RequireComponent(typeof(RawImage))]
    public sealed class ButtonIcon : MonoBehaviour
    {
        private static readonly Dictionary<UiIcon, Texture2D> Painted = new Dictionary<UiIcon, Texture2D>();

        private UiIcon _icon;

        /// <summary>The symbol shown; setting it shows it at once.</summary>
        public UiIcon Icon
        {
            get => _icon;
            set
            {
                _icon = value;
                GetComponent<RawImage>().texture = TextureOf(value);
            }
        }

        /// <summary>The painted texture of a symbol, white on clear, made on first use.</summary>
        public static Texture2D TextureOf(UiIcon icon)
        {
            if (Painted.TryGetValue(icon, out Texture2D texture) && texture != null) return texture;
            texture = new Texture2D(UiIconPainter.Size, UiIconPainter.Size, TextureFormat.RGBA32, false)
            {
                name = "Icon " + icon, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            texture.SetPixels32(UiIconPainter.Paint(icon));
            texture.Apply();
            Painted[icon] = texture;
            return texture;
        }
    }
}
