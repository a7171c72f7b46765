using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace VoxelGame.UI
{
    /// <summary>
    /// Replaces a text with a row of words and controller button glyphs while a
    /// gamepad is the device in use. The localized string marks each button with
    /// a place <c>{0}</c>, <c>{1}</c>, …, and every place is filled with the
    /// button of that index from the hint's binding list.
    /// <para>
    /// A text whose string does not match its bindings, or names a binding that
    /// <see cref="GamepadButtons"/> cannot draw, keeps showing the plain text.
    /// </para>
    /// </summary>
    [RequireComponent(typeof(Text))]
    [DisallowMultipleComponent]
    public sealed class GamepadHint : MonoBehaviour
    {
        /// <summary>The height of a drawn button.</summary>
        public const float ButtonHeight = 20f;

        /// <summary>The width of a space, drawn between two words of one run.</summary>
        public const float SpaceWidth = 4f;

        /// <summary>
        /// The smallest scale the row may be set down to while fitting its lines
        /// into the text's height.
        /// </summary>
        private const float SmallestScale = 0.5f;

        private static readonly Regex Place = new Regex(@"\{(\d+)\}",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The buttons each hint names, in the order its text gives them: the first
        /// belongs to each <c>{0}</c>, the second to each <c>{1}</c>.
        /// </summary>
        private static readonly Dictionary<string, string[]> Buttons =
            new Dictionary<string, string[]>
            {
                ["inventory.hint.gamepad"] =
                    new[] { "<Gamepad>/buttonSouth", "<Gamepad>/buttonWest",
                            "<Gamepad>/rightShoulder", "<Gamepad>/leftShoulder",
                            "<Gamepad>/buttonEast", "<Gamepad>/leftTrigger",
                            "<Gamepad>/rightTrigger", "<Gamepad>/select", },
                ["craft.hint.gamepad"] =
                    new[] { "<Gamepad>/buttonSouth", "<Gamepad>/buttonWest",
                            "<Gamepad>/rightShoulder", },
                ["craft.queue.gamepad"] = new[] { "<Gamepad>/buttonSouth", },
                ["recipes.hint.gamepad"] =
                    new[] { "<Gamepad>/buttonSouth", "<Gamepad>/buttonWest",
                            "<Gamepad>/leftStick", "<Gamepad>/leftTrigger",
                            "<Gamepad>/rightTrigger", "<Gamepad>/rightStick",
                            "<Gamepad>/buttonNorth", "<Gamepad>/buttonEast", },
                ["map.hint.gamepad"] =
                    new[] { "<Gamepad>/leftStick", "<Gamepad>/leftTrigger",
                            "<Gamepad>/rightTrigger", "<Gamepad>/buttonWest",
                            "<Gamepad>/buttonNorth", "<Gamepad>/buttonSouth",
                            "<Gamepad>/buttonEast", },
                ["container.serve_hint_chest.gamepad"] =
                    new[] { "<Gamepad>/leftShoulder", "<Gamepad>/leftTrigger" },
                ["container.serve_hint_site.gamepad"] =
                    new[] { "<Gamepad>/leftShoulder", "<Gamepad>/leftTrigger" },
                ["container.serve_hint_machine.gamepad"] =
                    new[] { "<Gamepad>/leftShoulder", "<Gamepad>/leftTrigger",
                            "<Gamepad>/buttonWest" },
            };

        /// <summary>The keys of the hints that name controller buttons.</summary>
        public static IEnumerable<string> Twins => Buttons.Keys;

        /// <summary>The controller buttons, by tag, that a hint's text points to.</summary>
        public static IReadOnlyList<string> ButtonsOf(string twin) =>
            twin != null && Buttons.TryGetValue(twin, out var buttons)
                ? buttons
                : Array.Empty<string>();

        /// <summary>
        /// Keeps a text shown for the device that reads it, under the controller's
        /// key when the controller last touched the game.
        /// </summary>
        public static GamepadHint Attach(Text text, string key, bool upperCase) =>
            AttachWith(text, key, upperCase, ButtonsOf(key));

        private static GamepadHint AttachWith(Text text, string key, bool upperCase,
            IReadOnlyList<string> bindings)
        {
            // An existing hint is reused and re-aimed, in line with DisallowMultipleComponent.
            if (!text.TryGetComponent(out GamepadHint hint))
            {
                hint = text.gameObject.AddComponent<GamepadHint>();
            }
            hint._key = key;
            hint._upperCase = upperCase;
            hint._bindings = bindings;
            // The same text with new bindings would otherwise match _built and skip the rebuild.
            hint._built = null;
            hint._failed = null; // a second Attach may carry buttons the first one did not
            hint.Apply();
            return hint;
        }

        private readonly List<Item> _items = new List<Item>();
        private IReadOnlyList<string> _bindings = Array.Empty<string>();
        private readonly List<PadButton> _buttons = new List<PadButton>();
        private readonly List<string> _words = new List<string>();
        private Text _text;
        private string _key;
        private bool _upperCase;
        private RectTransform _row;
        private string _built;
        private string _failed;
        private bool _held;

        /// <summary>Whether the row of words and buttons is shown instead of the text.</summary>
        public bool ShowsButtons => _row != null && _row.gameObject.activeSelf;

        private void OnEnable()
        {
            // The hint keeps the device tracking alive while it is enabled.
            App.DeviceInUse.Hold();
            _held = true;
            App.DeviceInUse.Changed += Apply;
            Texts.Changed += Apply;
            Apply();
        }

        private void OnDisable()
        {
            App.DeviceInUse.Changed -= Apply;
            Texts.Changed -= Apply;
            // Let is called only after a Hold by this instance, so each Hold is matched by exactly
            // one Let.
            if (_held)
            {
                _held = false;
                App.DeviceInUse.Let();
            }
        }

        private void OnRectTransformDimensionsChange()
        {
            // A size change only re-lays the existing items; the row is rebuilt only through
            // Apply.
            if (ShowsButtons) Layout();
        }

        private void Apply()
        {
            if (_text == null) _text = GetComponent<Text>();
            // The short-circuit order keeps Build, and its error log, from running unless a
            // gamepad is in use, a key is set and the hint is active; Attach calls Apply even on a
            // disabled object.
            bool show = App.DeviceInUse.Gamepad
                && !string.IsNullOrEmpty(_key)
                && isActiveAndEnabled
                && Build();
            _text.enabled = !show;
            if (_row != null && _row.gameObject.activeSelf != show)
            {
                _row.gameObject.SetActive(show);
            }
        }

        /// <returns>False while the string names a button this device cannot read.</returns>
        private bool Build()
        {
            string pattern = LocalizedLabel.TextOf(_key, _upperCase);
            bool steamDeck = WindowStyle.OnSteamDeck;
            string signature = steamDeck + "|" + pattern;
            // The signature joins the Steam Deck flag and the localized text, so a change of glyph
            // set or language rebuilds the row; a cached hit also needs the row to exist.
            if (_row != null && signature == _built) return true;

            // A faulty string is rejected before the row is taken down, and the
            // plain text is shown instead.
            string fault = FaultOf(pattern, _bindings, steamDeck);
            if (fault != null)
            {
                // Each failing signature is logged once, not on every device or text change.
                if (_failed != signature)
                {
                    _failed = signature;
                    Debug.LogError($"[GamepadHint] '{_key}' keeps the keys' text: {fault}");
                }
                return false;
            }
            _built = signature;

            if (_row == null) _row = CreateRow();
            foreach (var item in _items)
            {
                item.Rect.gameObject.SetActive(false); // hidden at once, destroyed at the end of the frame
                Destroy(item.Rect.gameObject);
            }
            _items.Clear();
            _buttons.Clear();
            _words.Clear();

            int done = 0, spaces = 0;
            foreach (Match match in Place.Matches(pattern))
            {
                // Spaces left at the end of a run become the gap before the button, and are reset
                // once the button takes them.
                spaces = AddWords(pattern.Substring(done, match.Index - done), spaces);
                // FaultOf has already parsed every place and checked it against _bindings, so
                // neither the parse nor the index can fail here.
                int of = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                AddButton(
                    GamepadButtons.Of(_bindings[of], steamDeck), spaces * SpaceWidth);
                spaces = 0;
                done = match.Index + match.Length;
            }
            AddWords(pattern.Substring(done), spaces);
            Layout();
            return true;
        }

        /// <summary>
        /// Why a string cannot be drawn, or <c>null</c> when every button it
        /// points to and every place for a button is there.
        /// </summary>
        public static string FaultOf(string text, IReadOnlyList<string> bindings,
            bool steamDeck)
        {
            var reached = new bool[bindings.Count];
            foreach (Match place in Place.Matches(text ?? string.Empty))
            {
                // NumberStyles.None refuses signs and spaces; a number too large for int, or
                // non-ASCII digits the pattern still matches, fail here and are reported instead
                // of throwing later in Build.
                if (!int.TryParse(place.Groups[1].Value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out int of)
                    || of >= bindings.Count)
                {
                    return string.Format("a place {0} but {1} buttons",
                        place.Value, bindings.Count);
                }
                // A place may repeat, drawing the same button more than once.
                reached[of] = true;
            }
            // Every binding needs at least one place, so a binding list longer than the text uses
            // is a fault too.
            for (int of = 0; of < bindings.Count; of++)
            {
                if (!reached[of])
                {
                    // The tripled braces print a literal place, such as {2}.
                    return string.Format("no place {{{0}}} for its button {1}",
                        of, bindings[of]);
                }
                try
                {
                    // An ArgumentException from GamepadButtons.Of marks a binding it cannot draw;
                    // other exceptions pass through.
                    GamepadButtons.Of(bindings[of], steamDeck);
                }
                catch (ArgumentException fault)
                {
                    return fault.Message;
                }
            }
            return null;
        }

        private RectTransform CreateRow()
        {
            var rect = new GameObject("Gamepad Hint",
                typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // The top-left pivot makes the row scale toward the text's top-left corner, the origin
            // Layout measures from.
            rect.pivot = new Vector2(0f, 1f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return rect;
        }

        /// <summary>Lays a run of words as Texts.</summary>
        private int AddWords(string words, int spaces)
        {
            // Only the plain space splits words; tabs and other whitespace stay inside a word.
            // Each boundary counts one space, so "a  b" gives "a", an empty piece and "b" with a
            // gap of 2 * SpaceWidth = 8.
            string[] split = words.Split(' ');
            for (int i = 0; i < split.Length; i++)
            {
                if (i > 0) spaces++;
                // Empty pieces from leading, trailing or doubled spaces add only to the gap.
                if (split[i].Length == 0) continue;
                Text word = GameFont.CreateText(
                    _row, "Word", _text.color, _text.fontSize);
                word.fontStyle = _text.fontStyle;
                word.alignment = TextAnchor.MiddleLeft;
                word.horizontalOverflow = HorizontalWrapMode.Overflow;
                word.verticalOverflow = VerticalWrapMode.Overflow;
                word.text = split[i];
                _items.Add(new Item
                {
                    Rect = word.rectTransform,
                    Width = word.preferredWidth,
                    Height = LineHeight,
                    Gap = spaces * SpaceWidth,
                });
                _words.Add(split[i]);
                spaces = 0;
            }
            // The count after the last word is handed back so it widens the gap of the following
            // button.
            return spaces;
        }

        private void AddButton(PadButton button, float gap)
        {
            var node = new GameObject("Button " + button.ToString(),
                typeof(RectTransform), typeof(RawImage));
            node.transform.SetParent(_row, false);
            var raw = node.GetComponent<RawImage>();
            raw.texture = GamepadButtons.TextureOf(button.Shape);
            raw.color = _text.color;
            raw.raycastTarget = false;
            // The width scales GamepadButtons.WidthOf by ButtonHeight / 64: a value of 64 gives
            // 20, one of 96 gives 30.
            float width = ButtonHeight * GamepadButtons.WidthOf(button.Shape) / 64f;
            _items.Add(new Item
            {
                Rect = (RectTransform)node.transform,
                Width = width,
                Height = ButtonHeight,
                Gap = gap,
            });
            _buttons.Add(button);

            // A button without a label is drawn by its texture alone.
            if (button.Label.Length == 0) return;

            var letters = GameFont.CreateText(node.transform, "Letters", _text.color,
                button.Label.Length > 1 ? 9 : 11);
            letters.fontStyle = FontStyle.Bold;
            letters.alignment = TextAnchor.MiddleCenter;
            letters.horizontalOverflow = HorizontalWrapMode.Overflow;
            letters.verticalOverflow = VerticalWrapMode.Overflow;
            letters.text = button.Label;
            // The label fills the button, so it sits centered on it.
            var rect = letters.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            // A stick's label is lifted a little above the middle.
            if (button.Shape == PadShape.Stick)
            {
                rect.anchoredPosition = new Vector2(0f, 2f);
            }
        }

        /// <summary>
        /// Lines are at least as tall as a button; otherwise 1.3 times the font size, rounded up,
        /// so size 18 gives 24.
        /// </summary>
        private float LineHeight =>
            Mathf.Max(ButtonHeight, Mathf.Ceil(_text.fontSize * 1.3f));

        /// <summary>
        /// Sets the row's scale down until its wrapped lines fit the text's
        /// height, and then places each item according to the text's alignment.
        /// </summary>
        private void Layout()
        {
            // An empty string leaves no items, so the row is shown empty and LineEnd, which needs
            // a first item, is never reached.
            if (_row == null || _items.Count == 0) return;
            Rect rect = ((RectTransform)transform).rect;
            float scale = 1f;
            // The row is scaled as a whole, so at scale s it has rect.width / s units across; at
            // 0.9 a 200-wide text offers about 222.
            int lines = CountLines(rect.width / scale);
            while (scale > SmallestScale
                && lines * LineHeight * scale > Mathf.Max(rect.height, LineHeight) + 0.5f)
            {
                // Each step takes 10% off, clamped at SmallestScale: 1, 0.9, 0.81, 0.73, 0.66,
                // 0.59, 0.53, then 0.5, where the loop stops whether or not the lines fit.
                scale = Mathf.Max(SmallestScale, scale * 0.9f);
                lines = CountLines(rect.width / scale);
            }
            _row.localScale = new Vector3(scale, scale, 1f);
            float width = rect.width / scale;
            float height = rect.height / scale;

            TextAnchor alignment = _text.alignment;
            float across = Across(alignment);
            float down = Down(alignment);
            // If the lines still overflow at the smallest scale, this goes negative and a middle
            // or lower aligned row sticks out above the top.
            float startY = (height - lines * LineHeight) * down;
            int start = 0;
            int line = 0;
            while (start < _items.Count)
            {
                int end = LineEnd(start, width, out float lineWidth);
                // Across gives 0 for left, 0.5 for centre and 1 for right, splitting the spare
                // width accordingly.
                float x = (width - lineWidth) * across;
                for (int i = start; i < end; i++)
                {
                    Item item = _items[i];
                    // The gap of the first item on a line is dropped, so a wrapped line starts
                    // flush with its alignment.
                    if (i > start) x += item.Gap;
                    item.Rect.anchorMin = item.Rect.anchorMax = new Vector2(0f, 1f);
                    item.Rect.pivot = new Vector2(0f, 0.5f);
                    item.Rect.sizeDelta = new Vector2(item.Width, item.Height);
                    // Items hang below the row's top edge, with their vertical middle on the
                    // middle of their line.
                    item.Rect.anchoredPosition =
                        new Vector2(x, -(startY + line * LineHeight + LineHeight * 0.5f));
                    x += item.Width;
                }
                start = end;
                line++;
            }
        }

        private int CountLines(float width)
        {
            int lines = 0;
            for (int start = 0; start < _items.Count; lines++)
            {
                start = LineEnd(start, width, out _);
            }
            return lines;
        }

        /// <summary>
        /// The item after the last one that fits <paramref name="width"/> on the
        /// line that starts at <paramref name="start"/>. A line always takes at
        /// least the item that starts it, so a button wider than the slot draws
        /// anyway instead of wrapping forever.
        /// </summary>
        private int LineEnd(int start, float width, out float lineWidth)
        {
            lineWidth = _items[start].Width;
            int end = start + 1;
            // A line always takes its first item; the 0.01 slack keeps rounding from pushing an
            // exactly fitting item onto the next line.
            while (end < _items.Count && lineWidth + _items[end].Gap + _items[end].Width
                <= width + 0.01f)
            {
                lineWidth += _items[end].Gap + _items[end].Width;
                end++;
            }
            return end;
        }

        private static float Across(TextAnchor alignment)
        {
            switch (alignment)
            {
                case TextAnchor.UpperCenter:
                case TextAnchor.MiddleCenter:
                case TextAnchor.LowerCenter:
                    return 0.5f;
                case TextAnchor.UpperRight:
                case TextAnchor.MiddleRight:
                case TextAnchor.LowerRight:
                    return 1f;
                default:
                    return 0f;
            }
        }

        private static float Down(TextAnchor alignment)
        {
            switch (alignment)
            {
                case TextAnchor.MiddleLeft:
                case TextAnchor.MiddleCenter:
                case TextAnchor.MiddleRight:
                    return 0.5f;
                case TextAnchor.LowerLeft:
                case TextAnchor.LowerCenter:
                case TextAnchor.LowerRight:
                    return 1f;
                default:
                    return 0f;
            }
        }

        private struct Item
        {
            public RectTransform Rect;
            public float Width;
            public float Height;
            public float Gap;
        }

        // ---------------------------------------------------------- test hooks

        internal static GamepadHint AttachForcing(Text text, string key, bool upperCase,
            params string[] bindings) =>
            AttachWith(text, key, upperCase, bindings);

        internal IReadOnlyList<PadButton> ShownButtons => _buttons;
        internal IReadOnlyList<string> ShownWords => _words;
    }
}
