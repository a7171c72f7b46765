using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using VoxelGame.Core.Localization;

namespace VoxelGame.UI
{
    /// <summary>
    /// The shipped languages, the one in use, and the change run-time code listens to.
    /// English comes first and is the fallback of every other language.
    /// </summary>
    public static class Texts
    {
        /// <summary>The PlayerPrefs key the chosen code is remembered under.</summary>
        public const string LanguagePreference = "VoxelGame.Language";
        /// <summary>
        /// Each text file under a Resources folder of this name is one language, named by its code.
        /// </summary>
        private const string ResourceFolder = "Languages";

        private static List<Language> s_languages;
        private static Language s_current;

        /// <summary>Fires whenever <see cref="Select"/> changes the language in use; live texts re-read themselves then.</summary>
        public static event Action Changed;

        /// <summary>Every language shipped as a text file, English first.</summary>
        public static IReadOnlyList<Language> Languages { get { Load(); return s_languages; } }

        /// <summary>The language all texts render in; English until the player picks one.</summary>
        public static Language Current { get { Load(); return s_current; } }

        /// <summary>The authored text, still available when the current language lacks a key.</summary>
        public static Language English { get { return Languages[0]; } }

        /// <summary>The text of <paramref name="key"/> in the current language.</summary>
        public static string Get(string key) { return Current.Get(key); }

        /// <summary>The text of <paramref name="key"/>, its {0} markers filled from <paramref name="arguments"/>, in the current language.</summary>
        public static string Get(string key, params string[] arguments) { return Current.Get(key, arguments); }

        /// <summary>Renders <paramref name="text"/> in the current language.</summary>
        public static string Translate(LocalText text) { return Current.Translate(text); }

        /// <summary>
        /// Switches every text to <paramref name="code"/>. Unknown codes are rejected;
        /// <paramref name="remember"/> stores the choice under <see cref="LanguagePreference"/>.
        /// </summary>
        public static bool Select(string code, bool remember = true)
        {
            // Find triggers Load, so s_current is set before the comparison below.
            var language = Find(code);
            // An unknown code leaves both the stored preference and the current language
            // untouched.
            if (language == null) return false;
            if (remember)
            {
                // The language's own Code is stored rather than the argument, so "EN" is
                // remembered in the shipped casing.
                PlayerPrefs.SetString(LanguagePreference, language.Code);
                // Save writes the preference out at once instead of waiting for a later Save or
                // quit.
                PlayerPrefs.Save();
            }
            // Reselecting the current language still stores it but does not raise Changed.
            if (language != s_current)
            {
                s_current = language;
                // The local copy ensures the null check and the call see the same delegate.
                var changed = Changed;
                if (changed != null) changed();
            }
            return true;
        }

        /// <summary>
        /// Text lower-cased with accents stripped, so that typed input matches
        /// regardless of case and diacritics.
        /// </summary>
        public static string Fold(string text)
        {
            // Null folds to "". FormD splits a precomposed letter into its base and combining
            // marks, e.g. "é" into "e" plus a mark.
            var folded = (text ?? string.Empty).Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(folded.Length);
            foreach (var character in folded)
            {
                // Dropping the non-spacing marks removes the accents, so "Crème" folds to "creme".
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
                // The invariant culture keeps folding independent of the player's locale.
                builder.Append(char.ToLowerInvariant(character));
            }
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>The shipped language whose <see cref="Language.Code"/> matches, or null.</summary>
        public static Language Find(string code)
        {
            // Returns the first match, compared ordinally and ignoring case, with English checked
            // first.
            foreach (var language in Languages)
                if (string.Equals(language.Code, code, StringComparison.OrdinalIgnoreCase)) return language;
            return null;
        }

        private static void Load()
        {
            // Languages load lazily on the first use of Languages, Current, Find or Select. After
            // that the list never changes.
            if (s_languages != null) return;

            var files = Resources.LoadAll<TextAsset>(ResourceFolder);
            // English is identified by the file name "en". Without that file, English parses from
            // empty text and has no fallback.
            var english = Array.Find(files, file => file.name == "en");
            // English parses with no fallback; every other language is parsed with English as its
            // fallback.
            var authored = Language.Parse("en", english != null ? english.text : string.Empty, null);
            if (english == null) Debug.LogError("The English language file (Resources/Languages/en.txt) is missing: texts show as keys.");
            Report(authored);

            // English is inserted before the sort and skipped in the loop, so it is always index
            // 0, which English depends on.
            var result = new List<Language> { authored };
            // An ordinal sort on file names makes the order independent of how Resources returns
            // assets.
            Array.Sort(files, (a, b) => string.CompareOrdinal(a.name, b.name));
            foreach (var file in files)
            {
                if (file.name == "en") continue;
                var language = Language.Parse(file.name, file.text, authored);
                Report(language);
                result.Add(language);
            }
            s_languages = result;
            // English is in use unless the remembered code matches a shipped language.
            s_current = authored;

            var remembered = PlayerPrefs.GetString(LanguagePreference, "en");
            // There is no break, so if several codes match case-insensitively the last one wins.
            // An unknown code keeps English.
            foreach (var language in result)
                if (string.Equals(language.Code, remembered, StringComparison.OrdinalIgnoreCase)) s_current = language;
        }

        private static void Report(Language language)
        {
            foreach (var problem in language.Problems)
                Debug.LogWarning("Language file " + language.Code + ".txt, " + problem);
        }
    }

    /// <summary>Programmatic styling helpers for UI widgets.</summary>
    public static class UiButtons
    {
        /// <summary>The opacity a not-yet-usable button dims itself to.</summary>
        public const float UnusableAlpha = 0.35f;

        /// <summary>
        /// Adds (or removes, when <paramref name="add"/> is false) <paramref name="action"/>
        /// as a click listener on <paramref name="button"/>; does nothing when the button is null.
        /// </summary>
        public static void Bind(Button button, UnityAction action, bool add)
        {
            if (button == null) return;
            if (add) button.onClick.AddListener(action);
            else     button.onClick.RemoveListener(action);
        }

        /// <summary>Marks a button usable or not: dimmed and non-interactable when not, fully on when it is.</summary>
        public static void SetUsable(Button button, bool usable)
        {
            if (button == null) return;
            // A non-interactable button also tints its target graphic with DisabledFill.
            button.interactable = usable;
            var group = button.GetComponent<CanvasGroup>();
            // The CanvasGroup is added once and reused. Its alpha dims the frame, icon and label
            // together.
            if (group == null) group = button.gameObject.AddComponent<CanvasGroup>();
            group.alpha = usable ? 1f : UnusableAlpha;
        }

        /// <summary>
        /// Creates a bordered button with a centred <paramref name="key"/> label.
        /// Passing an <paramref name="icon"/> reserves a 32 px slot near the left edge
        /// that holds the engine-drawn symbol.
        /// The label component is returned so callers can bind live text (e.g. a hotkey that rebinds).
        /// </summary>
        public static Button Create(Transform parent, string name, string key, UiIcon icon, bool primary, int fontSize, out Text label)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            // Passing false keeps local values, so the parent's world scale does not distort the
            // sizes.
            go.transform.SetParent(parent, false);
            // The outer Image is the frame. The fill is inset 3 px on each side, leaving a 3 px
            // border.
            go.GetComponent<Image>().color = primary ? UiPalette.CopperOrange : UiPalette.ButtonFrame;

            var fill = CreateImage("Fill", go.transform, Color.white);
            fill.offsetMin = new Vector2(3f, 3f);
            fill.offsetMax = new Vector2(-3f, -3f);
            // CreateImage turns raycasts off; the fill is turned back on so the face takes clicks.
            fill.GetComponent<Image>().raycastTarget = true;

            // A square 32 px slot on the left; the label starts to its right.
            var iconInset = 0f;
            if (icon != UiIcon.None)
            {
                var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(RawImage), typeof(ButtonIcon));
                var iconRect = (RectTransform)iconGo.transform;
                iconRect.SetParent(go.transform, false);
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
                iconRect.pivot = new Vector2(0f, 0.5f);
                // With the left anchor and pivot, the icon occupies x = 20–52 from the button's
                // left edge.
                iconRect.anchoredPosition = new Vector2(20f, 0f);
                iconRect.sizeDelta = new Vector2(32f, 32f);
                var rendered = iconGo.GetComponent<RawImage>();
                rendered.color = primary ? UiPalette.CopperOrange : UiPalette.BoneWhite;
                // The icon ignores raycasts so it never swallows the button's clicks.
                rendered.raycastTarget = false;
                iconGo.GetComponent<ButtonIcon>().Icon = icon;
                // 52 = the 20 px margin + the 32 px slot, so the label area begins at the icon's
                // right edge.
                iconInset = 52f;
            }
            label = GameFont.CreateText(go.transform, "Text", UiPalette.BoneWhite, fontSize);
            // A null key leaves the label for the caller to fill.
            if (key != null) LocalizedLabel.Attach(label, key, true);
            label.fontStyle = FontStyle.Bold;
            label.alignment = TextAnchor.MiddleCenter;
            var labelRect = label.rectTransform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(iconInset, 0f);
            labelRect.offsetMax = Vector2.zero;

            var button = go.GetComponent<Button>();
            // Tint transitions colour the fill, not the frame.
            button.targetGraphic = fill.GetComponent<Image>();
            // ColorBlock is a struct, so the copy is edited and then assigned back below.
            var colors = button.colors;
            colors.normalColor = primary ? UiPalette.PrimaryFill : UiPalette.Control;
            colors.highlightedColor = UiPalette.HoverFill;
            colors.selectedColor = UiPalette.HoverFill;
            colors.pressedColor = UiPalette.CopperOrange;
            colors.disabledColor = UiPalette.DisabledFill;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            return button;
        }

        /// <summary>
        /// Stretches the image over its parent's rect and ignores raycasts.
        /// </summary>
        private static RectTransform CreateImage(string name, Transform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return rect;
        }
    }

    /// <summary>
    /// Paints the engine-drawn button symbols: 64 px white RGBA shapes from signed
    /// distance functions, with the anti-aliasing baked in.
    /// </summary>
    public static class UiIconPainter
    {
        /// <summary>Edge length of a painted symbol in pixels.</summary>
        public const int Size = 64;
        /// <summary>Half-width of the default stroke in pixels.</summary>
        private const float Stroke = 3.2f;

        /// <summary>Every symbol at <see cref="Size"/> × <see cref="Size"/>, white RGBA, origin bottom-left.</summary>
        public static Color32[] Paint(UiIcon icon)
        {
            var pixels = new Color32[Size * Size];
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    // Coverage is a one-pixel linear ramp centred on the edge. A distance of -0.5
                    // or less is opaque, 0 gives half coverage (alpha 128), and +0.5 or more is
                    // transparent; for example, d = 0.25 gives alpha 64.
                    var coverage = Mathf.Clamp01(0.5f - Distance(icon, x + 0.5f, y + 0.5f));
                    // Rows are stored bottom row first, each row left to right.
                    pixels[y * Size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(coverage * 255f));
                }
            }
            return pixels;
        }

        /// <summary>Signed distance of pixel centre (<paramref name="x"/>, <paramref name="y"/>) to the symbol: negative inside, positive outside, in pixels.</summary>
        public static float Distance(UiIcon icon, float x, float y)
        {
            switch (icon)
            {
                case UiIcon.None:
                    // The MaxValue distance paints every pixel transparent.
                    return float.MaxValue;
                case UiIcon.Play:       // triangle pointing right
                    // Subtracting 1 grows the triangle by one pixel all round.
                    return Triangle(x, y, 20f, 12f, 20f, 52f, 51f, 32f) - 1f;
                case UiIcon.Network:    // three vertices, three edges
                    return Min(Circle(x, y, 32f, 49f, 7f), Circle(x, y, 13f, 16f, 7f), Circle(x, y, 51f, 16f, 7f),
                               Segment(x, y, 32f, 49f, 13f, 16f, Stroke * 0.75f),
                               Segment(x, y, 32f, 49f, 51f, 16f, Stroke * 0.75f),
                               Segment(x, y, 13f, 16f, 51f, 16f, Stroke * 0.75f));
                // The sweep 125°→415° spans 290°. The gap covers 55°–125°, centred on straight up,
                // where the vertical segment runs.
                case UiIcon.Power:      // 290° arc open at the top, vertical stroke through the gap
                    return Math.Min(Arc(x, y, 32f, 29f, 19f, 125f, 415f, Stroke),
                                    Segment(x, y, 32f, 32f, 32f, 55f, Stroke));
                case UiIcon.Plus:
                    return Math.Min(Segment(x, y, 32f, 12f, 32f, 52f, 4f),
                                    Segment(x, y, 12f, 32f, 52f, 32f, 4f));
                case UiIcon.Back:       // shaft with an arrowhead pointing left
                    return Min(Segment(x, y, 13f, 32f, 51f, 32f, Stroke),
                               Segment(x, y, 13f, 32f, 29f, 48f, Stroke),
                               Segment(x, y, 13f, 32f, 29f, 16f, Stroke));
                case UiIcon.Trash:      // can: lid with handle, outlined body, two ribs
                    return Min(Segment(x, y, 12f, 47f, 52f, 47f, Stroke),
                               BoxOutline(x, y, 26f, 47f, 38f, 55f, 2.6f),
                               BoxOutline(x, y, 18f, 9f, 46f, 41f, Stroke),
                               Segment(x, y, 27f, 16f, 27f, 34f, 2.2f),
                               Segment(x, y, 37f, 16f, 37f, 34f, 2.2f));
                case UiIcon.Home:       // roof, outlined house, filled door
                    return Min(Segment(x, y, 9f, 32f, 32f, 54f, Stroke), Segment(x, y, 32f, 54f, 55f, 32f, Stroke),
                               BoxOutline(x, y, 17f, 9f, 47f, 36f, Stroke), Box(x, y, 28f, 9f, 36f, 24f));
                case UiIcon.Pickaxe:    // handle plus a curved head
                    return Math.Min(Segment(x, y, 11f, 11f, 42f, 42f, 3.4f),
                                    Arc(x, y, 11f, 11f, 45f, 13f, 77f, 4.2f));
                case UiIcon.Blocks:     // 2×2 blocks, the top right one filled
                    return Min(BoxOutline(x, y, 10f, 10f, 28f, 28f, 2.8f), BoxOutline(x, y, 34f, 10f, 52f, 28f, 2.8f),
                               BoxOutline(x, y, 10f, 34f, 28f, 52f, 2.8f), Box(x, y, 36f, 36f, 54f, 54f));
                case UiIcon.Heart:      // two circles plus the downward point
                    return Min(Circle(x, y, 21.5f, 40f, 12.5f), Circle(x, y, 42.5f, 40f, 12.5f),
                               Triangle(x, y, 10f, 35f, 54f, 35f, 32f, 9f));
                case UiIcon.Bug:        // body split down the middle, head, six legs, two antennae
                    // Max(A, -B) is A with B removed; here the thin segment splits the body in
                    // two.
                    return Min(Math.Max(Circle(x, y, 32f, 26f, 13f), -Segment(x, y, 32f, 12f, 32f, 37f, 1.3f)),
                               Circle(x, y, 32f, 44f, 6.5f),
                               Segment(x, y, 21f, 33f, 10f, 39f, 2.2f), Segment(x, y, 43f, 33f, 54f, 39f, 2.2f),
                               Segment(x, y, 19f, 26f, 8f, 26f, 2.2f), Segment(x, y, 45f, 26f, 56f, 26f, 2.2f),
                               Segment(x, y, 21f, 18f, 11f, 11f, 2.2f), Segment(x, y, 43f, 18f, 53f, 11f, 2.2f),
                               Segment(x, y, 29f, 49f, 23f, 57f, 2f), Segment(x, y, 35f, 49f, 41f, 57f, 2f));
                case UiIcon.Idea:       // bulb: glass open at the base, neck and base lines
                    // The sweep -55°→235° leaves a 70° gap centred on straight down, where the
                    // neck lines start.
                    return Min(Arc(x, y, 32f, 38f, 15f, -55f, 235f, Stroke),
                               Segment(x, y, 23.4f, 25.7f, 25.5f, 19f, Stroke),
                               Segment(x, y, 40.6f, 25.7f, 38.5f, 19f, Stroke),
                               Segment(x, y, 25.5f, 18f, 38.5f, 18f, Stroke),
                               Segment(x, y, 27.5f, 10f, 36.5f, 10f, Stroke));
                case UiIcon.Send:       // paper-plane outline with a fold line running to the nose
                    // Abs of the filled triangle minus 2.72 leaves an outline 5.44 px wide,
                    // centred on the triangle's edges.
                    return Math.Min(Math.Abs(Triangle(x, y, 8f, 33f, 56f, 52f, 37f, 9f)) - 2.72f,
                                    Segment(x, y, 56f, 52f, 28f, 29f, 2.72f));
                case UiIcon.Flame:      // tear-drop minus an inner tear-drop
                    // Same subtraction as above: the outer tear-drop minus the inner one.
                    return Math.Max(Math.Min(Circle(x, y, 32f, 24f, 15f), Triangle(x, y, 17.4f, 27f, 46.6f, 27f, 35f, 58f)),
                                    -Math.Min(Circle(x, y, 32f, 19f, 6f), Triangle(x, y, 26.2f, 20.5f, 37.8f, 20.5f, 33f, 36f)));
                case UiIcon.Settings:   // three sliders with knobs
                    return Min(Segment(x, y, 10f, 48f, 54f, 48f, 2.2f), Circle(x, y, 22f, 48f, 6f),
                               Segment(x, y, 10f, 32f, 54f, 32f, 2.2f), Circle(x, y, 42f, 32f, 6f),
                               Segment(x, y, 10f, 16f, 54f, 16f, 2.2f), Circle(x, y, 30f, 16f, 6f));
                case UiIcon.Rename:     // pen: outlined body, a band, and the tip at the bottom left
                    // Abs hollows the capsule into an outline 4.8 px wide.
                    return Min(Math.Abs(Segment(x, y, 24f, 24f, 47f, 47f, 7f)) - 2.4f,
                               Segment(x, y, 35f, 45f, 45f, 35f, 2.2f), Triangle(x, y, 9f, 9f, 23f, 15f, 15f, 23f));
                case UiIcon.Gear:       // eight-tooth gear with a hole in the middle
                    var dx = x - 32f;
                    var dy = y - 32f;
                    // The Atan2 angle is split into eight 45° sectors. A point is on a tooth when
                    // its place within the sector lies between 0.25 and 0.75, so teeth and gaps
                    // take 22.5° each. Straight right (0°) is a gap, and 22.5° is the middle of a
                    // tooth.
                    var toothed = Mathf.Abs(Mathf.Repeat(Mathf.Atan2(dy, dx) / (2f * Mathf.PI) * 8f, 1f) - 0.5f) < 0.25f;
                    // The outer radius is 27 on a tooth and 20 in a gap.
                    var annulus = Length(dx, dy) - (toothed ? 27f : 20f);
                    // Max with the negated circle cuts out the centre hole of radius 8.
                    return Math.Max(annulus, -(Length(dx, dy) - 8f));
                default:
                    // Any UiIcon member without a case throws, so each new member needs a case
                    // here.
                    throw new ArgumentOutOfRangeException("icon", icon, null);
            }
        }

        /// <summary>Smallest of several signed distances, float.MaxValue for an empty list.</summary>
        internal static float Min(params float[] distances)
        {
            // Starting at float.MaxValue makes an empty list yield float.MaxValue, which Paint
            // turns into alpha 0.
            var result = float.MaxValue;
            foreach (var distance in distances) result = Math.Min(result, distance);
            return result;
        }

        /// <summary>Circle of <paramref name="radius"/> around (<paramref name="cx"/>, <paramref name="cy"/>).</summary>
        internal static float Circle(float x, float y, float cx, float cy, float radius)
        {
            return Length(x - cx, y - cy) - radius;
        }

        /// <summary>Capsule from (<paramref name="ax"/>, <paramref name="ay"/>) to (<paramref name="bx"/>, <paramref name="by"/>) with round ends.</summary>
        internal static float Segment(float x, float y, float ax, float ay, float bx, float by, float radius)
        {
            float px = x - ax, py = y - ay, vx = bx - ax, vy = by - ay;
            var length2 = vx * vx + vy * vy;
            // The point is projected onto the segment and clamped to its end points. For a
            // zero-length segment the division is skipped and end point a stands in.
            var t = length2 > 1e-6f ? Mathf.Clamp01((px * vx + py * vy) / length2) : 0f;
            return Length(px - vx * t, py - vy * t) - radius;
        }

        /// <summary>Round-ended arc over the counter-clockwise angle <paramref name="from"/>°→<paramref name="to"/>° (0° = right, y up) with centreline radius <paramref name="ringRadius"/>.</summary>
        private static float Arc(float x, float y, float cx, float cy, float ringRadius, float from, float to, float radius)
        {
            float dx = x - cx, dy = y - cy;
            // The angle is measured from the arc's start and wrapped into [0, 360), so sweeps past
            // 360° such as 125°→415° work. The sweep to − from must lie between 0 and 360.
            var angle = Mathf.Repeat(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg - from, 360f);
            // Within the sweep the distance is to the centreline circle, which turns the ring into
            // a stroke.
            if (angle <= to - from) return Math.Abs(Length(dx, dy) - ringRadius) - radius;
            // Outside the sweep: distance to the nearer end point, giving round caps.
            var start = from * Mathf.Deg2Rad;
            var end = to * Mathf.Deg2Rad;
            var beside1 = Length(dx - Mathf.Cos(start) * ringRadius, dy - Mathf.Sin(start) * ringRadius);
            var beside2 = Length(dx - Mathf.Cos(end) * ringRadius, dy - Mathf.Sin(end) * ringRadius);
            return Math.Min(beside1, beside2) - radius;
        }

        /// <summary>Rectangle with the given corners; negative inside, the usual SDF box.</summary>
        private static float Box(float x, float y, float x0, float y0, float x1, float y1)
        {
            float centreX = (x0 + x1) * 0.5f, centreY = (y0 + y1) * 0.5f;
            // This assumes x0 ≤ x1 and y0 ≤ y1. Swapped corners give a negative half-size.
            var dx = Math.Abs(x - centreX) - (x1 - x0) * 0.5f;
            var dy = Math.Abs(y - centreY) - (y1 - y0) * 0.5f;
            var outside = Length(Math.Max(dx, 0f), Math.Max(dy, 0f));
            var inside = Math.Min(Math.Max(dx, dy), 0f);
            return outside + inside;
        }

        /// <summary>Box centred on (<paramref name="cx"/>, <paramref name="cy"/>) with half-sizes <paramref name="halfWidth"/> and <paramref name="halfHeight"/> and corners rounded by <paramref name="radius"/>; negative inside.</summary>
        internal static float RoundBox(float x, float y, float cx, float cy, float halfWidth, float halfHeight, float radius)
        {
            var dx = Math.Abs(x - cx) - (halfWidth - radius);
            var dy = Math.Abs(y - cy) - (halfHeight - radius);
            return Length(Math.Max(dx, 0f), Math.Max(dy, 0f)) + Math.Min(Math.Max(dx, dy), 0f) - radius;
        }

        /// <summary>The perimeter of the rectangle with the given corners as a stroke of half-width <paramref name="radius"/>.</summary>
        private static float BoxOutline(float x, float y, float x0, float y0, float x1, float y1, float radius)
        {
            // Abs of the box distance is the distance to the perimeter. Subtracting the radius
            // makes a stroke that straddles the edge.
            return Math.Abs(Box(x, y, x0, y0, x1, y1)) - radius;
        }

        /// <summary>Closed triangle with corners (<paramref name="ax"/>, <paramref name="ay"/>), (<paramref name="bx"/>, <paramref name="by"/>), (<paramref name="cx"/>, <paramref name="cy"/>): the distance to its nearest side, negative inside.</summary>
        private static float Triangle(float x, float y, float ax, float ay, float bx, float by, float cx, float cy)
        {
            var d1 = Side(x, y, ax, ay, bx, by);
            var d2 = Side(x, y, bx, by, cx, cy);
            var d3 = Side(x, y, cx, cy, ax, ay);
            // Zero-radius segments give the plain distance to each edge.
            var edge = Math.Min(Math.Min(Segment(x, y, ax, ay, bx, by, 0f), Segment(x, y, bx, by, cx, cy, 0f)),
                                Segment(x, y, cx, cy, ax, ay, 0f));
            // A point is inside only when all three side tests agree, which holds for either
            // winding order of the corners. The sign comes from this test and the size from the
            // nearest edge.
            return (d1 != d2 || d2 != d3) ? edge : -edge;
        }

        /// <summary>True when (<paramref name="x"/>,<paramref name="y"/>) lies on or left of the edge from (<paramref name="ax"/>,<paramref name="ay"/>) to (<paramref name="bx"/>,<paramref name="by"/>).</summary>
        private static bool Side(float x, float y, float ax, float ay, float bx, float by)
        {
            var cross = (bx - ax) * (y - ay) - (by - ay) * (x - ax);
            return cross >= 0f;
        }

        /// <summary>Euclidean norm of (<paramref name="x"/>, <paramref name="y"/>).</summary>
        private static float Length(float x, float y)
        {
            return Mathf.Sqrt(x * x + y * y);
        }
    }

    /// <summary>The menus' fixed colour palette.</summary>
    public static class UiPalette
    {
        public static readonly Color Graphite      = new Color32(0x0D, 0x11, 0x17, 0xFF);
        /// <summary>
        /// Alpha 0xEB is about 92 % opaque.
        /// </summary>
        public static readonly Color Panel         = new Color32(0x16, 0x1B, 0x22, 0xEB);
        public static readonly Color Control       = new Color32(0x1F, 0x27, 0x33, 0xFF);
        public static readonly Color PanelStroke   = new Color32(0x2A, 0x34, 0x41, 0xFF);
        public static readonly Color SteelGray     = new Color32(0x6B, 0x72, 0x80, 0xFF);
        public static readonly Color CopperOrange  = new Color32(0xF9, 0x73, 0x16, 0xFF);
        /// <summary>
        /// ElectricCyan must stay above TextSelection. Static initialisers run in textual order,
        /// and one placed after it would read transparent black.
        /// </summary>
        public static readonly Color ElectricCyan  = new Color32(0x00, 0xE5, 0xFF, 0xFF);
        public static readonly Color BoneWhite     = new Color32(0xE5, 0xE7, 0xEB, 0xFF);
        public static readonly Color MutedText     = new Color32(0x9C, 0xA3, 0xAF, 0xFF);
        public static readonly Color Danger        = new Color32(0xEF, 0x44, 0x44, 0xFF);
        public static readonly Color Warning       = new Color32(0xF5, 0x9E, 0x0B, 0xFF);

        /// <summary>Border colour of ordinary buttons.</summary>
        public static readonly Color ButtonFrame   = new Color32(0x34, 0x3F, 0x4E, 0xFF);
        /// <summary>A shade darker than <see cref="Panel"/>.</summary>
        public static readonly Color ListWell      = new Color32(0x0F, 0x14, 0x1C, 0xFF);
        /// <summary>Normal face of the primary button.</summary>
        public static readonly Color PrimaryFill   = new Color32(0x38, 0x22, 0x12, 0xFF);
        /// <summary>Face of a highlighted or selected button.</summary>
        public static readonly Color HoverFill     = new Color32(0x16, 0x3E, 0x4A, 0xFF);
        /// <summary>Face of a disabled button.</summary>
        public static readonly Color DisabledFill  = new Color32(0x18, 0x1C, 0x23, 0xFF);
        /// <summary><see cref="ElectricCyan"/> at 35 % opacity.</summary>
        public static readonly Color TextSelection = new Color(ElectricCyan.r, ElectricCyan.g, ElectricCyan.b, 0.35f);
        /// <summary>A light grey highlight colour.</summary>
        public static readonly Color FieldHighlight = new Color32(0xE1, 0xEB, 0xF0, 0xFF);

        /// <summary>Every palette colour, in declaration order.</summary>
        public static readonly Color[] All =
        {
            Graphite, Panel, Control, PanelStroke, SteelGray, CopperOrange, ElectricCyan, BoneWhite, MutedText,
            Danger, Warning, ButtonFrame, ListWell, PrimaryFill, HoverFill, DisabledFill, TextSelection, FieldHighlight,
        };
    }
}
