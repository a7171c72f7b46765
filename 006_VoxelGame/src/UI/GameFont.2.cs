using UnityEngine;
using UnityEngine.UI;

namespace VoxelGame.UI
{
    /// <summary>
    /// One readable font for every screen the game creates in code, taken from Unity's builtin
    /// resources while the project has nothing of its own.
    /// </summary>
    public static class GameFont
    {
        /// <summary>The builtin font everything is written in.</summary>
        public static Font Font => Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        /// <summary>Create a text the screens can use: the right font, colour, size and no tricks.</summary>
        public static Text CreateText(Transform parent, string name, Color color, int fontSize)
        {
            var gameObject = new GameObject(name, typeof(RectTransform), typeof(Text));
            // false keeps the new object's local layout values instead of its world position.
            gameObject.transform.SetParent(parent, false);
            Text text = gameObject.GetComponent<Text>();
            text.font = Font;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = TextAnchor.UpperLeft;
            // No raycasts, so texts never block clicks.
            text.raycastTarget = false;
            // Off by default so text shows exactly as written; a caller that wants tags turns it
            // back on.
            text.supportRichText = false;
            return text;
        }
    }
}
