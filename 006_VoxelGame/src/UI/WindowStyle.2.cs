/*
 * Builds uGUI pieces in code with one shared look. Rounded makes and caches a white
 * rounded-rectangle sprite per radius, and Box puts that sprite on an Image and tints it.
 * FramedBox nests two boxes to get a stroke and a face. SmallButton and Field attach a Button or
 * InputField to a FramedBox and add game-font text laid out by Stretch. Colours come from
 * UiPalette, apart from the literal Surface; TopLeft places a rect by its upper-left corner.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VoxelGame.UI
{
    /// <summary>
    /// The shared window look: page and control colours, rounded frames drawn
    /// from tinted sprites made in code, and builders for labels, buttons and
    /// text fields.
    /// </summary>
    public static class WindowStyle
    {
        public static readonly Color Page = UiPalette.Graphite;
        public static readonly Color Surface = new Color32(22, 27, 34, 255);
        public static readonly Color Well = UiPalette.ListWell;
        public static readonly Color Stroke = UiPalette.PanelStroke;
        public static readonly Color StrongStroke = UiPalette.ButtonFrame;
        public static readonly Color Text = UiPalette.BoneWhite;
        public static readonly Color Muted = UiPalette.MutedText;
        public static readonly Color Accent = UiPalette.CopperOrange;

        /// <summary>
        /// Keyed by the radius after clamping, so asking for radius 40 and radius 30 reads and
        /// fills the same entry.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Sprite> RoundedSprites =
            new System.Collections.Generic.Dictionary<int, Sprite>();

        /// <summary>
        /// A white rounded-rect sprite with the given corner radius (1 to 30),
        /// sliced with its radius as the border so it stretches without smearing
        /// the corners. Made once per radius and cached.
        /// </summary>
        public static Sprite Rounded(int radius)
        {
            // Clamping happens before the lookup, so any radius maps to an entry from 1 to 30:
            // zero or less becomes 1, and anything above 30 becomes 30.
            radius = Mathf.Clamp(radius, 1, 30);
            // The null check uses Unity's overloaded equality, under which a destroyed sprite
            // compares equal to null. Such an entry is rebuilt and overwritten instead of being
            // returned.
            if (RoundedSprites.TryGetValue(radius, out Sprite cached) && cached != null)
            {
                return cached;
            }
            // Twice the radius plus four pixels leaves a short straight middle between the
            // corners; for example, radius 4 gives a 12 by 12 texture.
            int size = radius * 2 + 4;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "Window Rounded " + radius,
                hideFlags = HideFlags.DontSave,
            };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // cx and cy measure how far the pixel centre lies beyond the inner square
                    // inset by radius from each side, and are zero inside it. Only corner pixels
                    // get both values non-zero, and so a diagonal distance.
                    float cx = Mathf.Max(0f,
                        Mathf.Max(radius - (x + 0.5f), (x + 0.5f) - (size - radius)));
                    float cy = Mathf.Max(0f,
                        Mathf.Max(radius - (y + 0.5f), (y + 0.5f) - (size - radius)));
                    // distance is the signed gap from the pixel centre to the rounded edge, and
                    // 0.5 minus it, clamped, gives a one-pixel soft rim. With radius 4, pixel
                    // (0,0) has offsets 3.5 and 3.5, so distance is about 0.95 and alpha is 0.
                    // Pixel (0,6) has cx 3.5 and cy 0, so distance is -0.5 and alpha is 255.
                    float distance = Mathf.Sqrt(cx * cx + cy * cy) - radius;
                    byte alpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(0.5f - distance) * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, alpha);
                }
            }
            tex.SetPixels32(pixels);
            // No mipmaps are built, and the second argument drops the CPU copy of the pixels.
            // After this the texture can no longer be read or rewritten from script.
            tex.Apply(false, true);
            // The FullRect mesh and a border of radius plus one on every side make a nine-slice
            // sprite. For radius 4, the borders take 5 of the 12 pixels on each side, leaving a
            // 2-pixel centre that stretches while the corners keep their shape.
            Sprite made = Sprite.Create(
                tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(radius + 1, radius + 1, radius + 1, radius + 1));
            made.name = tex.name;
            // DontSave on both the texture and the sprite keeps them out of saved scenes and
            // assets.
            made.hideFlags = HideFlags.DontSave;
            RoundedSprites[radius] = made;
            return made;
        }

        /// <summary>A filled box, with rounded corners when a radius is given.</summary>
        public static Image Box(string name, Transform parent, Color color, int radius = 0)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = color;
            // Boxes do not catch pointer events by default. SmallButton and Field turn this back
            // on for the fill that acts as their target graphic.
            image.raycastTarget = false;
            // Radius 0 leaves the Image without a sprite, which draws a plain filled rectangle. A
            // multiplier of 1 keeps the sprite's own pixels-per-unit for the sliced corners.
            if (radius > 0)
            {
                image.sprite = Rounded(radius);
                image.type = Image.Type.Sliced;
                image.pixelsPerUnitMultiplier = 1f;
            }
            return image;
        }

        /// <summary>
        /// A frame and its face: a <paramref name="radius"/> box in the stroke
        /// colour and, inset by <paramref name="width"/>, a fill whose radius is
        /// that much smaller. Returns the frame and hands the fill back.
        /// </summary>
        public static Image FramedBox(string name, Transform parent, Color fill, Color stroke,
            float width, int radius, out Image fillImage)
        {
            Image frame = Box(name, parent, stroke, radius);
            // The fill radius is the outer radius minus the stroke width, rounded and never below
            // 1. Radius 4 with width 1.5 gives Mathf.RoundToInt(2.5), which rounds half to even,
            // so 2. Even a frame with radius 0 gets a fill of radius 1.
            fillImage = Box("Fill", frame.transform, fill, Mathf.Max(1, Mathf.RoundToInt(radius - width)));
            // The fill is anchored to the frame's whole rect and inset by width on every side. It
            // follows the frame's size, and the stroke shows at that thickness all around.
            RectTransform rt = (RectTransform)fillImage.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(width, width);
            rt.offsetMax = new Vector2(-width, -width);
            return frame;
        }

        /// <summary>
        /// A label in the game font with the given text, colour, size, style and anchor.
        /// </summary>
        public static Text Label(Transform parent, string name, string text, Color color, int size,
            FontStyle style = FontStyle.Normal, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            Text t = GameFont.CreateText(parent, name, color, size);
            t.text = text;
            t.fontStyle = style;
            t.alignment = anchor;
            return t;
        }

        public static Button SmallButton(Transform parent, string name, string text, int size,
            UnityEngine.Events.UnityAction onClick, out Text label, out Image fill, int radius = 4)
        {
            // The fill is white because a colour-tint transition multiplies the target graphic's
            // colour. A white fill shows the palette tints below unchanged.
            Image frame = FramedBox(name, parent, Color.white, StrongStroke, 1.5f, radius,
                out fill);
            // Re-enabled because the fill is the button's target graphic and must receive the
            // pointer events the Button reacts to.
            fill.raycastTarget = true;
            Button b = frame.gameObject.AddComponent<Button>();
            b.targetGraphic = fill;
            ColorBlock c = b.colors;
            // Graphite control, copper only while pressed.
            c.normalColor = UiPalette.Control;
            c.highlightedColor = UiPalette.HoverFill;
            c.pressedColor = UiPalette.CopperOrange;
            c.selectedColor = UiPalette.Control;
            c.disabledColor = UiPalette.DisabledFill;
            c.fadeDuration = 0.06f;
            b.colors = c;
            // With navigation off, arrow keys and gamepad selection do not move to or from this
            // button.
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            // A null onClick is accepted and simply adds no listener.
            if (onClick != null)
            {
                b.onClick.AddListener(onClick);
            }
            // The label is added after the fill, so as a later child of the frame it draws above
            // the fill. It covers the whole frame and runs past its sides instead of wrapping.
            label = Label(frame.transform, "Label", text, Text, size,
                FontStyle.Bold, TextAnchor.MiddleCenter);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            Stretch(label.rectTransform);
            return b;
        }

        /// <summary>
        /// The same single-line input field across screens: a framed box with the
        /// text and an italic placeholder inset inside it.
        /// </summary>
        public static InputField Field(Transform parent, string name, string placeholder, int size)
        {
            // A stroke width of 2 with radius 3 gives the fill a radius of 1.
            Image frame = FramedBox(name, parent, UiPalette.Graphite, UiPalette.PanelStroke,
                2f, 3, out Image image);
            image.raycastTarget = true;

            Text text = GameFont.CreateText(frame.transform, "Text", UiPalette.BoneWhite, size);
            Text hint = GameFont.CreateText(frame.transform, "Placeholder", UiPalette.MutedText, size);
            hint.fontStyle = FontStyle.Italic;
            hint.text = placeholder;
            // Text and placeholder get the same placement, so the hint sits exactly where typed
            // text appears: 12 pixels in from the sides and 4 from the top and bottom. Truncate
            // cuts lines that do not fit vertically.
            foreach (Text t in new[] { text, hint })
            {
                Stretch(t.rectTransform);
                t.rectTransform.offsetMin = new Vector2(12f, 4f);
                t.rectTransform.offsetMax = new Vector2(-12f, -4f);
                t.alignment = TextAnchor.MiddleLeft;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Truncate;
            }

            InputField input = frame.gameObject.AddComponent<InputField>();
            input.targetGraphic = image;
            input.textComponent = text;
            input.placeholder = hint;
            input.lineType = InputField.LineType.SingleLine;
            input.caretColor = UiPalette.ElectricCyan;
            input.customCaretColor = true;
            input.selectionColor = UiPalette.TextSelection;
            ColorBlock color = input.colors;
            // A white normal tint leaves the fill's own Graphite colour as it is; only the
            // highlighted tint changes its look.
            color.normalColor = Color.white;
            color.highlightedColor = UiPalette.FieldHighlight;
            input.colors = color;
            input.navigation = new Navigation { mode = Navigation.Mode.None };
            return input;
        }

        /// <summary>Places a rect by its upper-left corner plus width and height.</summary>
        public static void TopLeft(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchors and pivot both sit at the parent's upper-left, so the position moves the
            // rect's own upper-left corner and y grows upward. For example, x 10 and y -20 put it
            // 10 right of and 20 below the parent's top-left corner.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        public static void Stretch(RectTransform rect)
        {
            // Anchors at the parent's corners with zero offsets make the rect exactly the parent's
            // size, and it follows the parent when it resizes.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
    }
}
