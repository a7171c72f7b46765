/*
 * Builds uGUI pieces for the windows in code: a rounded-rectangle sprite, tinted boxes that use
 * it, an outline made of two nested boxes, and a button and a single-line input field built on
 * those. Rounded is the only method that creates textures. It keeps one sprite per radius in a
 * static cache shared by every caller. SmallButton and Field both start from FramedBox, then add a
 * Button or InputField to the outer box with the inner fill as its target graphic. TopLeft and
 * Stretch set RectTransform anchors for the layouts built from these pieces.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VoxelGame.UI
{
    /// <summary>
    /// Factories shared by the windows: a flat tinted box, a button with the look's
    /// hover and pressed tints, and a single-line field.
    /// </summary>
    public static class WindowStyle
    {
        /// <summary>Rounded-corner sprites by resolved radius, one per amount the look uses.</summary>
        private static readonly Dictionary<int, Sprite> RoundedSprites = new Dictionary<int, Sprite>();

        /// <summary>The look's page, panel and row colours.</summary>
        public static readonly Color Page = UiPalette.Graphite;
        /// <summary>Panel fill, a blue-black.</summary>
        public static readonly Color Surface = new Color32(22, 27, 34, 255);
        /// <summary>Well fill for lists and the chat log.</summary>
        public static readonly Color Well = UiPalette.ListWell;
        /// <summary>The panel hairline.</summary>
        public static readonly Color Stroke = UiPalette.PanelStroke;
        /// <summary>The stronger hairline under a button.</summary>
        public static readonly Color StrongStroke = UiPalette.ButtonFrame;
        /// <summary>Light body text.</summary>
        public static readonly Color Text = UiPalette.BoneWhite;
        /// <summary>Dimmer supporting text.</summary>
        public static readonly Color Muted = UiPalette.MutedText;
        /// <summary>Copper accent for the selected row and amounts you need.</summary>
        public static readonly Color Accent = UiPalette.CopperOrange;

        /// <summary>
        /// The radius is clamped to 1–30 before the lookup, so 0 reuses the radius-1 sprite and 50
        /// reuses the radius-30 one. The cached sprite is also checked against null, because Unity
        /// reports a destroyed object as null. A destroyed entry is rebuilt and replaced.
        /// </summary>
        public static Sprite Rounded(int radius)
        {
            radius = Mathf.Clamp(radius, 1, 30);
            if (RoundedSprites.TryGetValue(radius, out Sprite existing) && existing != null) return existing;
            // A border texture: white rounded rectangle on transparent, stretched by its
            // border values.
            int size = radius * 2 + 4;
            // The texture is 2r + 4 pixels square, e.g. 12 for radius 4: a corner of r pixels on
            // each side with a 4-pixel straight run between them. DontSave keeps it out of saved
            // scenes, and Clamp stops bilinear filtering from sampling the opposite edge.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "Window Rounded " + radius,
                hideFlags = HideFlags.DontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy measure how far the pixel centre (x + 0.5) lies past the straight
                    // middle band, toward the nearest corner centre at r or size − r; inside the
                    // band they are 0. signed is the distance to that corner circle's edge,
                    // negative inside. Alpha is 0.5 − signed clamped to 0–1, which gives a
                    // one-pixel soft edge. For radius 4, pixel (1,1) has dx = dy = 2.5, distance
                    // 3.54, signed −0.46 and alpha 245. Pixel (0,0) has signed 0.95 and is fully
                    // clear.
                    float dx = Mathf.Max(0f, Mathf.Max(radius - (x + 0.5f), x + 0.5f - (size - radius)));
                    float dy = Mathf.Max(0f, Mathf.Max(radius - (y + 0.5f), y + 0.5f - (size - radius)));
                    float signed = Mathf.Sqrt(dx * dx + dy * dy) - radius;
                    byte alpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(0.5f - signed) * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, alpha);
                }
            }
            texture.SetPixels32(pixels);
            // makeNoLongerReadable drops the CPU copy of the pixels after upload, so the texture
            // cannot be read or rewritten later.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // A border of r + 1 on every side makes sliced mode keep the whole corner curve at its
            // drawn size and stretch only the middle. For radius 4 that is 5 of the 12 pixels on
            // each side, leaving a 2-pixel centre to scale.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(radius + 1, radius + 1, radius + 1, radius + 1));
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.DontSave;
            RoundedSprites[radius] = sprite;
            return sprite;
        }

        /// <summary>An Image on its own RectTransform.</summary>
        public static Image Box(string name, Transform parent, Color color, int radius = 0)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.color = color;
            // Boxes ignore pointer input by default; SmallButton and Field switch it on for their
            // fill so clicks reach the control. A radius of 0 or less leaves the Image without a
            // sprite, so it draws a square-cornered rectangle. Otherwise the white sprite takes
            // the colour as its tint.
            image.raycastTarget = false;
            if (radius > 0)
            {
                image.sprite = Rounded(radius);
                image.type = Image.Type.Sliced;
                image.pixelsPerUnitMultiplier = 1f;
            }
            return image;
        }

        /// <summary>
        /// A rounded outline box: a stroke image under a rounded fill image inset by width.
        /// The stroke takes the radius; the fill stays inside it.
        /// </summary>
        public static Image FramedBox(string name, Transform parent, Color fill, Color stroke,
            float width, int radius, out Image fillImage)
        {
            Image strokeBox = Box(name, parent, stroke, radius);
            // The fill is a child of the stroke, so it draws on top, inset by width on every side.
            // Its radius is radius − width rounded, but at least 1: SmallButton's 4 and 1.5 give
            // 2.5, which Mathf.RoundToInt rounds to 2. The stroke box is returned for placement,
            // and the fill comes back through fillImage.
            fillImage = Box("Fill", strokeBox.transform, fill, Mathf.Max(1, Mathf.RoundToInt(radius - width)));
            var fillRect = (RectTransform)fillImage.transform;
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = new Vector2(width, width);
            fillRect.offsetMax = new Vector2(-width, -width);
            return strokeBox;
        }

        public static Text Label(Transform parent, string name, string text, Color color, int size,
            FontStyle style = FontStyle.Normal, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            Text label = GameFont.CreateText(parent, name, color, size);
            label.text = text;
            label.fontStyle = style;
            label.alignment = anchor;
            return label;
        }

        public static Button SmallButton(Transform parent, string name, string text, int size,
            UnityAction onClick, out Text label, out Image fill, int radius = 4)
        {
            // The fill is white because the Button's colour tint multiplies the target graphic's
            // colour, so the block's colours show exactly. selectedColor copies normalColor so a
            // clicked button does not stay lit while it holds selection. Navigation None stops
            // arrow keys and a gamepad from moving between buttons.
            Image box = FramedBox(name, parent, Color.white, StrongStroke, 1.5f, radius, out fill);
            fill.raycastTarget = true;
            var button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;
            ColorBlock colors = button.colors;
            colors.normalColor = UiPalette.Control;
            colors.highlightedColor = UiPalette.HoverFill;
            colors.pressedColor = UiPalette.CopperOrange;
            colors.selectedColor = colors.normalColor;
            colors.disabledColor = UiPalette.DisabledFill;
            colors.fadeDuration = 0.06f;
            button.colors = colors;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            if (onClick != null) button.onClick.AddListener(onClick);

            // The label is added after the framed box, so it is the last child and draws over the
            // fill. Overflow lets a long caption run past the edges instead of wrapping.
            label = Label(box.transform, "Label", text, Text, size, FontStyle.Bold, TextAnchor.MiddleCenter);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            Stretch(label.rectTransform);
            return button;
        }

        /// <summary>
        /// A single-line field on its own outline box. On the Steam Deck a hint shows
        /// while the field is empty.
        /// </summary>
        public static InputField Field(Transform parent, string name, string placeholder, int size)
        {
            // The text and the placeholder share the 12 by 4 inset and the single-line settings.
            // InputField shows the placeholder only while the text is empty.
            Image box = FramedBox(name, parent, UiPalette.Graphite, UiPalette.PanelStroke, 2f, 3, out Image fillImage);
            fillImage.raycastTarget = true;
            var text = GameFont.CreateText(box.transform, "Text", UiPalette.BoneWhite, size);
            var hint = GameFont.CreateText(box.transform, "Placeholder", UiPalette.MutedText, size);
            hint.fontStyle = FontStyle.Italic;
            hint.text = placeholder;
            foreach (Text label in new[] { text, hint })
            {
                Stretch(label.rectTransform);
                label.rectTransform.offsetMin = new Vector2(12f, 4f);
                label.rectTransform.offsetMax = new Vector2(-12f, -4f);
                label.alignment = TextAnchor.MiddleLeft;
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                label.verticalOverflow = VerticalWrapMode.Truncate;
            }
            var input = box.gameObject.AddComponent<InputField>();
            input.targetGraphic = fillImage;
            input.textComponent = text;
            input.placeholder = hint;
            input.lineType = InputField.LineType.SingleLine;
            input.caretColor = UiPalette.ElectricCyan;
            input.customCaretColor = true;
            input.selectionColor = UiPalette.TextSelection;
            ColorBlock colors = input.colors;
            // A white normalColor leaves the graphite fill unchanged; only hovering changes its
            // tint.
            colors.normalColor = Color.white;
            colors.highlightedColor = UiPalette.FieldHighlight;
            input.colors = colors;
            input.navigation = new Navigation { mode = Navigation.Mode.None };
            // The Steam Deck hint is a third Text in the same inset, right-aligned and 3 points
            // smaller but never below 10 (size 12 gives 10). It starts shown. The value listener
            // hides it once anything is typed and shows it again when the field is emptied.
            if (OnSteamDeck)
            {
                Text steam = GameFont.CreateText(box.transform, "Steam Keyboard Hint", UiPalette.MutedText, Mathf.Max(10, size - 3));
                LocalizedLabel.Attach(steam, UiText.SteamKeyboardHint, false);
                Stretch(steam.rectTransform);
                steam.rectTransform.offsetMin = new Vector2(12f, 4f);
                steam.rectTransform.offsetMax = new Vector2(-12f, -4f);
                steam.alignment = TextAnchor.MiddleRight;
                steam.horizontalOverflow = HorizontalWrapMode.Overflow;
                steam.raycastTarget = false;
                input.onValueChanged.AddListener(typed => steam.enabled = string.IsNullOrEmpty(typed));
            }
            return input;
        }

        /// <summary>
        /// True on the Steam Deck. Tests set <see cref="SteamDeckForTests"/> to decide
        /// the keyboard hint without an environment variable.
        /// </summary>
        public static bool OnSteamDeck => SteamDeckForTests
            ?? Environment.GetEnvironmentVariable("SteamDeck") == "1";
        /// <summary>
        /// While this is null, the SteamDeck environment variable decides, and only the exact value
        /// "1" counts as true. The field is static, so it stays set across tests until it is put
        /// back to null. It is read only when Field builds a field, so later changes do not affect
        /// fields already made.
        /// </summary>
        internal static bool? SteamDeckForTests;

        /// <summary>Pin a RectTransform to the panel's top-left at a fixed size.</summary>
        public static void TopLeft(RectTransform rect, float x, float y, float width, float height)
        {
            // With anchors and pivot at the top-left, y counts upward from the parent's top edge,
            // so anything below that edge needs a negative y: (10, −20) puts the rect's top-left
            // corner 10 right and 20 down.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>Stretch a RectTransform to fill its parent with no inset.</summary>
        public static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
    }
}
