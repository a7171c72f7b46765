using UnityEngine;
using UnityEngine.UI;

namespace VoxelGame.UI {

    /// <summary>
    /// The font every piece of the game's UI uses, so the menus and the HUD read
    /// as one game. Unity's builtin `LegacyRuntime.ttf` ships with the runtime,
    /// so the build needs no font asset.
    /// </summary>
    public static class GameFont {

        public static Font Font {
            // Looked up on every access, not kept.
            get { return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
        }

        /// <summary>Creates a text with the game's font, so every panel and menu keeps the same font.</summary>
        public static Text CreateText(Transform parent, string name, Color color, int fontSize) {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);

            var text = go.GetComponent<Text>();
            text.font = Font;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = TextAnchor.UpperLeft;
            // Text does not catch clicks, and rich text is off by default, so any caller that uses
            // tags must turn it back on.
            text.raycastTarget = false;
            text.supportRichText = false;

            return text;
        }
    }
}
