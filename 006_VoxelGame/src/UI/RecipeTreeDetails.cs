/*
 * Builds the recipe tree's side card as Unity UI children of one content rect, and keeps the same
 * words as plain text. Show clears the old children and the text, resets the vertical cursor _y,
 * then draws one of three layouts: nothing picked, a process node, or an item node. Each drawing
 * helper places its element at _y and moves _y down by the height it used, so calls must run top
 * to bottom. Show then sizes the content to the final _y. Runs of inline text, swatches and links
 * go through the flow helpers, which wrap. Links and chips call _goto with their item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;

namespace VoxelGame.UI
{
    /// <summary>The card of the recipe tree that shows what the picked item is made of, and what it becomes.</summary>
    public sealed class RecipeTreeDetails
    {
        /// <summary>The card's width.</summary>
        public const float Width = 400f;

        const int TitleSize = 24;
        const int KindSize = 13;
        const int SubheadingSize = 13;
        const int BodySize = 15;
        const float Left = 20f;
        /// <summary>
        /// The text column is the card width less 20 on each side, so 360 wide.
        /// </summary>
        const float Inner = Width - 40f;
        const float Gap = 18f;
        const float LineHeight = 25f;
        const float ChipHeight = 30f;

        /// <summary>
        /// Every element is parented here, and Show destroys all of them before each redraw.
        /// </summary>
        readonly RectTransform _content;
        /// <summary>
        /// Returns a string's width for a font size and style. Flow wrapping and chip widths rest
        /// on it.
        /// </summary>
        readonly Func<string, int, FontStyle, float> _measure;
        readonly Action<ItemId> _goto;
        /// <summary>
        /// Each drawn string is appended as its own line, which gives the Text property its
        /// content.
        /// </summary>
        readonly StringBuilder _text = new StringBuilder();

        /// <summary>
        /// The distance from the content's top to where the next element starts. Positions use -_y
        /// because the card grows downward.
        /// </summary>
        float _y;

        // Where the next item of the current paragraph goes — the line wraps on its own.
        float _flowLeft, _flowRight, _flowX, _flowY, _flowLine;

        public RecipeTreeDetails(RectTransform content, Func<string, int, FontStyle, float> measure,
            Action<ItemId> @goto)
        {
            _content = content;
            _measure = measure;
            _goto = @goto;
        }

        /// <summary>The card as plain text.</summary>
        public string Text { get { return _text.ToString(); } }

        /// <summary>Fills the card with a node's details.</summary>
        public void Show(RecipeTreeLayout layout, GameContent content, RecipeTreeLayout.Node node,
            bool coke, Func<ItemId, string> nameOf, Func<Recipe, string> makerName)
        {
            // Unity's Destroy takes effect at the end of the frame, so the old children only
            // disappear after this redraw.
            for (var i = _content.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);
            _text.Clear();
            _y = Gap;

            // A null node shows the intro. A process node shows its recipe, and any other node is
            // drawn as an item.
            if (node == null)
                ShowNothing(content, nameOf);
            else if (node.IsProcess)
                ShowProcess(layout, node, nameOf, makerName);
            else
                ShowItem(layout, node, coke, nameOf, makerName);

            // The content's height is the final cursor plus 24, leaving space below the last
            // element. The scroll position is reset to the top.
            _content.sizeDelta = new Vector2(_content.sizeDelta.x, _y + 24f);
            _content.anchoredPosition = Vector2.zero;
        }

        void ShowNothing(GameContent content, Func<ItemId, string> nameOf)
        {
            Heading(null, Texts.Get("recipes.pick"), null);
            Paragraph(Texts.Get("recipes.intro"), WindowStyle.Text);
            _y += Gap;

            // Each legend row is a 22×3 coloured stroke at x 20, with its text at x 52.
            foreach (var entry in new (string Key, Color Color)[]
            {
                ("recipes.up_legend", RecipeTreeStyle.Up), ("recipes.down_legend", RecipeTreeStyle.Down),
            })
            {
                // An offset of 11 puts the stroke near the middle of the 25-unit row.
                WindowStyle.TopLeft(WindowStyle.Box("Legend Line", _content, entry.Color,
                    0).rectTransform, Left, -(_y + 11f), 22f, 3f);
                var legend = Texts.Get(entry.Key);
                var legendText = WindowStyle.Label(_content, "Legend", legend, WindowStyle.Text, BodySize,
                    FontStyle.Normal, TextAnchor.MiddleLeft);
                legendText.horizontalOverflow = HorizontalWrapMode.Overflow;
                WindowStyle.TopLeft(legendText.rectTransform, 52f, -_y, Inner - 32f, LineHeight);
                _text.AppendLine(legend);
                _y += LineHeight;
            }

            _y += Gap;
            var count = content.Recipes.Recipes.Count;
            // The recipe count is formatted with the invariant culture and passed as the text's
            // argument.
            Subheading(Texts.Get("recipes.all", new[] { count.ToString(CultureInfo.InvariantCulture) }));
            Paragraph(Texts.Get("recipes.chips_note", new[] { FuelsOf(content, nameOf) }), WindowStyle.Muted);
        }

        void ShowProcess(RecipeTreeLayout layout, RecipeTreeLayout.Node node,
            Func<ItemId, string> nameOf, Func<Recipe, string> makerName)
        {
            // A process is titled with its maker's name and tagged with the process kind word.
            Heading(null, makerName(node.Recipe), Texts.Get("recipes.process"));
            RecipeCard(layout, node.Recipe, nameOf, makerName);
            _y += Gap;

            // The label and a link to the recipe's Output item share one run, wrapping if they
            // don't fit.
            BeginFlow(Left, Left + Inner, LineHeight);
            FlowText(Texts.Get("recipes.result"), WindowStyle.Muted, BodySize, FontStyle.Normal);
            FlowLink(node.Recipe.Output.Item, nameOf);
            EndFlow();
            Paragraph(Texts.Get("recipes.result_hint"), WindowStyle.Muted);
        }

        void ShowItem(RecipeTreeLayout layout, RecipeTreeLayout.Node node, bool coke,
            Func<ItemId, string> nameOf, Func<Recipe, string> makerName)
        {
            var item = node.Item;
            var kind = node.Kind;
            // An item heading gets a colour swatch left of the title.
            Heading(item, nameOf(item), Texts.Get(UiText.RecipesKind(kind)));

            if (kind == RecipeTreeLayout.ItemKind.Raw)
            {
                Subheading(Texts.Get("recipes.mined"));
                var raw = RecipeTreeStyle.KeyOf(item);
                // Only raw items whose key is in RecipesRawItems have a description. Other raw
                // items show just the subheading.
                if (Array.IndexOf(UiText.RecipesRawItems, raw) >= 0)
                    Paragraph(Texts.Get(UiText.RecipesRaw(raw)), WindowStyle.Text);
                _y += Gap;
            }

            var making = layout.RecipesMaking(item);
            if (making.Count > 0)
            {
                // The subheading depends on whether the item is a by-product. Every recipe making
                // it is then drawn as its own card, 8 units apart.
                Subheading(Texts.Get(kind == RecipeTreeLayout.ItemKind.ByProduct
                    ? "recipes.byproduct_of" : "recipes.made_by"));
                for (var i = 0; i < making.Count; i++)
                {
                    if (i > 0) _y += 8f;
                    RecipeCard(layout, making[i], nameOf, makerName);
                }
                _y += Gap;
            }

            // The raw-material breakdown is drawn only for items that are neither raw nor
            // by-products.
            if (kind != RecipeTreeLayout.ItemKind.Raw && kind != RecipeTreeLayout.ItemKind.ByProduct)
            {
                // coke picks the variant passed to RawMaterialsOf and also the subheading. The
                // machines list filled here is drawn as chips below.
                var raws = layout.RawMaterialsOf(item, coke, out var machines);
                Subheading(Texts.Get(coke ? "recipes.raw_per_coke" : "recipes.raw_per"));

                const float RawLeft = 86f;
                const float BarHeight = 4f;
                // scale is the largest amount, so the biggest bar runs full length. An empty list
                // leaves scale 0, and the fraction falls back to 0.
                var scale = 0.0;
                foreach (var raw in raws) scale = Math.Max(scale, raw.Value);

                foreach (var raw in raws)
                {
                    // The amount is right-aligned in a 56-wide column at x 20. The swatch and link
                    // then flow from x 86.
                    var amount = Amount(raw.Value);
                    WindowStyle.TopLeft(WindowStyle.Label(_content, "Amount", amount, WindowStyle.Text,
                        BodySize, FontStyle.Bold, TextAnchor.MiddleRight).rectTransform, Left, -_y, 56f, LineHeight);
                    _text.AppendLine(amount);

                    BeginFlow(RawLeft, Left + Inner, LineHeight);
                    FlowSwatch(raw.Key);
                    FlowLink(raw.Key, nameOf);
                    EndFlow();

                    // What the item is made of, as far as it can be traced to what is mined.
                    var fraction = scale > 0 ? (float)(raw.Value / scale) : 0f;
                    // The track sits below the name line and spans from x 86 to the right edge,
                    // 294 wide. For example, amounts 2 and 0.5 give fractions 1 and 0.25, so the
                    // bars are 294 and 73.5 wide.
                    var track = WindowStyle.Box("Track", _content, WindowStyle.Well, 2);
                    WindowStyle.TopLeft(track.rectTransform, RawLeft, -_y, Left + Inner - RawLeft, BarHeight);
                    // The fraction is floored at 0.04, so even a tiny amount shows a stub about
                    // 11.8 wide.
                    WindowStyle.TopLeft(WindowStyle.Box("Bar", track.transform, WindowStyle.Accent,
                        2).rectTransform, 0f, 0f, Mathf.Max(0.04f, fraction)
                        * (Left + Inner - RawLeft), BarHeight);
                    // The bar row takes 10 units: the 4-unit bar plus spacing.
                    _y += 10f;
                }

                _y += 4f;
                Paragraph(Texts.Get("recipes.fractions"), WindowStyle.Muted);
                _y += Gap;

                if (machines.Count > 0)
                {
                    Subheading(Texts.Get("recipes.machines"));
                    Chips(machines, nameOf);
                    _y += Gap;
                }
            }

            Subheading(Texts.Get("recipes.used_in"));
            var recipes = layout.UsedIn(item);
            // When no recipe uses the item, a muted note replaces the chips.
            if (recipes.Count > 0) Chips(recipes, nameOf);
            else Paragraph(Texts.Get("recipes.nowhere"), WindowStyle.Muted);

            // Common nodes get an extra note naming the item.
            if (node.IsCommon)
            {
                _y += Gap;
                Paragraph(Texts.Get("recipes.common_note", new[] { nameOf(item) }), WindowStyle.Muted);
            }
        }

        /// <summary>
        /// Rounds to two decimals and drops trailing zeros. For example, 0.3333 gives "0.33", 2.5
        /// gives "2.5" and 3.0 gives "3".
        /// </summary>
        static string Amount(double value)
        {
            var rounded = Math.Round(value * 100d) / 100d;
            return rounded.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>The fuels with their burn times.</summary>
        public static string FuelsOf(GameContent content, Func<ItemId, string> nameOf)
        {
            // Ticks become seconds by dividing by 50, so 400 ticks reads "8 s". Items without fuel
            // ticks are skipped, and when there are no fuels the result is an empty string.
            var fuels = new List<string>();
            foreach (var type in content.Items.Types)
                if (type.FuelTicks > 0)
                    fuels.Add(nameOf(type.Id) + " " + (type.FuelTicks / 50.0).ToString("0.##",
                        CultureInfo.InvariantCulture) + " s");
            return string.Join(", ", fuels);
        }

        /// <summary>
        /// Draws the title at _y, shifted right by 28 when a swatch is shown, then an optional
        /// upper-cased kind word, then a gap.
        /// </summary>
        void Heading(ItemId? item, string title, string kind)
        {
            const float ChipSize = 18f;

            var titleLeft = Left;
            if (item.HasValue)
            {
                WindowStyle.TopLeft(WindowStyle.Box("Swatch", _content, RecipeTreeStyle.ColorOf(item.Value),
                    3).rectTransform, titleLeft, -(_y + 8f), ChipSize, ChipSize);
                titleLeft += ChipSize + 10f;
            }

            var heading = WindowStyle.Label(_content, "Heading", title, WindowStyle.Text,
                TitleSize, FontStyle.Bold, TextAnchor.MiddleLeft);
            heading.horizontalOverflow = HorizontalWrapMode.Wrap;
            heading.verticalOverflow = VerticalWrapMode.Overflow;
            // The width is set before preferredHeight is read, because the wrapped height depends
            // on it.
            WindowStyle.TopLeft(heading.rectTransform, titleLeft, -_y, Inner - (titleLeft - Left), 34f);
            _text.AppendLine(title);
            // A title takes at least 34 units. A title that wraps to a preferred height of 62
            // moves _y by 62.
            _y += Mathf.Max(34f, Mathf.Ceil(heading.preferredHeight));

            if (kind != null)
            {
                // The kind word is upper-cased with the current culture, and _text receives that
                // upper-cased form.
                var shown = kind.ToUpper(CultureInfo.CurrentCulture);
                var word = WindowStyle.Label(_content, "Kind", shown, WindowStyle.Accent, KindSize,
                    FontStyle.Bold, TextAnchor.MiddleLeft);
                word.horizontalOverflow = HorizontalWrapMode.Overflow;
                WindowStyle.TopLeft(word.rectTransform, titleLeft, -_y, Inner, Gap);
                _text.AppendLine(shown);
                _y += Gap;
            }

            _y += Gap;
        }

        void Subheading(string text)
        {
            const float RuleRowOffset = 21f;

            // A subheading is an upper-cased muted label with a 1-unit rule 21 below its top, and
            // the row takes 30 units.
            var shown = text.ToUpper(CultureInfo.CurrentCulture);
            var label = WindowStyle.Label(_content, "Subheading", shown, WindowStyle.Muted, KindSize,
                FontStyle.Bold, TextAnchor.MiddleLeft);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            WindowStyle.TopLeft(label.rectTransform, Left, -_y, Inner, Gap);
            WindowStyle.TopLeft(WindowStyle.Box("Rule", _content, WindowStyle.Stroke,
                0).rectTransform, Left, -(_y + RuleRowOffset), Inner, 1f);
            _text.AppendLine(shown);
            _y += ChipHeight;
        }

        void Paragraph(string text, Color color)
        {
            var label = WindowStyle.Label(_content, "Text", text, color, BodySize, FontStyle.Normal,
                TextAnchor.UpperLeft);
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.lineSpacing = 1.1f;
            // The label is placed with a provisional height of 10 so its width is set, then
            // resized to its measured height.
            WindowStyle.TopLeft(label.rectTransform, Left, -_y, Inner, 10f);
            var height = Mathf.Ceil(label.preferredHeight);
            label.rectTransform.sizeDelta = new Vector2(Inner, height);
            _text.AppendLine(text);
            _y += height;
        }

        /// <summary>One recipe, with what it takes and what it makes.</summary>
        void RecipeCard(RecipeTreeLayout layout, Recipe recipe, Func<ItemId, string> nameOf,
            Func<Recipe, string> makerName)
        {
            const float CardPad = 10f;
            const float CardX = 12f;
            // The content width inside the card is 360 less 12 on each side, so 336.
            const float CardInner = Inner - 2f * CardX;

            // The frame is created before the card's contents so it draws behind them, as later
            // siblings render on top. It is sized at the end, once the height is known.
            var box = WindowStyle.FramedBox("Recipe", _content, RecipeTreeStyle.BoxFill,
                WindowStyle.Stroke, 1f, 4, out _);
            var boxTop = _y;
            _y += CardPad;

            // The summary joins the maker's name and the duration in seconds, so 100 ticks reads
            // "2 s".
            var summary = makerName(recipe) + " · " + (recipe.Ticks / 50.0).ToString("0.##",
                CultureInfo.InvariantCulture) + " s";
            RecipeTreeLayout.Node process = null;
            // Finds the layout's process node for this exact recipe instance, keeping the last
            // match. That node supplies the alternative's name and the maker colour; without it
            // the summary uses the plain text colour.
            foreach (var node in layout.Nodes)
                if (node.IsProcess && ReferenceEquals(node.Recipe, recipe)) process = node;
            if (process != null && process.Alternative != ItemId.None)
                summary += " · " + nameOf(process.Alternative);

            BeginFlow(Left + CardX, Left + CardX + CardInner, 22f);
            FlowText(summary, process != null ? RecipeTreeStyle.ColorOf(process.Maker) : WindowStyle.Text,
                BodySize, FontStyle.Bold);
            EndFlow();
            _y += 2f;

            // Inputs, an arrow and outputs flow as one wrapping run.
            BeginFlow(Left + CardX, Left + CardX + CardInner, LineHeight);
            Stacks(recipe.Inputs, nameOf);
            FlowText("→", WindowStyle.Muted, BodySize, FontStyle.Bold);
            Stacks(recipe.Outputs, nameOf);
            EndFlow();

            var machine = layout.MachineItemOf(recipe.Maker);
            // The build-first line appears only when the maker has an item that builds it.
            if (machine != ItemId.None)
            {
                BeginFlow(Left + CardX, Left + CardX + CardInner, LineHeight);
                FlowText(Texts.Get("recipes.build_first"), WindowStyle.Muted, BodySize, FontStyle.Normal);
                FlowLink(machine, nameOf);
                EndFlow();
            }
            _y += CardPad;

            // The frame spans from where the card began to the cursor after its bottom padding.
            WindowStyle.TopLeft(box.rectTransform, Left, -boxTop, Inner, _y - boxTop);
        }

        /// <summary>
        /// Each stack flows as its count with ×, a swatch and a link, with + between stacks.
        /// </summary>
        void Stacks(IReadOnlyList<ItemStack> stacks, Func<ItemId, string> nameOf)
        {
            for (var i = 0; i < stacks.Count; i++)
            {
                if (i > 0) FlowText("+", WindowStyle.Muted, BodySize, FontStyle.Normal);
                FlowText(stacks[i].Count + "×", WindowStyle.Text, BodySize, FontStyle.Bold);
                FlowSwatch(stacks[i].Item);
                FlowLink(stacks[i].Item, nameOf);
            }
        }

        /// <summary>Each item as a little button of its own colour.</summary>
        void Chips(IEnumerable<ItemId> items, Func<ItemId, string> nameOf)
        {
            const float ChipGap = 8f;
            const float ChipTextLeft = 29f;
            const float ChipSwatchInset = 9f;
            const float ChipSwatchSize = 12f;
            const float ChipLineHeight = 38f;

            BeginFlow(Left, Left + Inner, ChipLineHeight);
            foreach (var item in items)
            {
                var name = nameOf(item);
                // A chip's width is 29 to the text start, plus the bold name's width at size 14,
                // plus 12 of right padding.
                var width = ChipTextLeft + _measure(name, 14, FontStyle.Bold) + 12f;
                // Chips sit 8 apart. The 38-unit line against the 30-unit chip height leaves 8
                // between rows.
                var place = FlowPlace(width, ChipGap);

                Text caption;
                Image image;
                // The button starts with an empty caption, which is then filled and offset past
                // the swatch. The lambda captures the foreach variable, which is fresh each
                // iteration, so each chip goes to its own item.
                var button = (RectTransform)WindowStyle.SmallButton(_content, "Chip", string.Empty, 14,
                    () => _goto(item), out caption, out image, 4).transform;
                WindowStyle.TopLeft(button, place.x, -place.y, width, ChipHeight);
                WindowStyle.TopLeft(WindowStyle.Box("Swatch", button, RecipeTreeStyle.ColorOf(item),
                    2).rectTransform, ChipSwatchInset, -ChipSwatchInset,
                    ChipSwatchSize, ChipSwatchSize);
                caption.text = name;
                caption.alignment = TextAnchor.MiddleLeft;
                caption.rectTransform.offsetMin = new Vector2(ChipTextLeft, 0);
                _text.AppendLine(name);
            }
            EndFlow();
        }

        // ---- a run of clickable, wrapping links ----------------------------------------------------

        void BeginFlow(float left, float right, float line)
        {
            // A run starts at the left edge on the current cursor line.
            _flowLeft = _flowX = left;
            _flowRight = right;
            _flowLine = line;
            _flowY = _y;
        }

        /// <summary>
        /// Moves the cursor below the run's last line, however many lines it wrapped to.
        /// </summary>
        void EndFlow() { _y = _flowY + _flowLine; }

        /// <summary>
        /// Where the next item of the run goes, starting a line of its own when it no longer fits.
        /// </summary>
        Vector2 FlowPlace(float width, float gap)
        {
            // A piece wraps only when it is not first on its line, so an over-wide piece is still
            // placed and overflows. For example, with left 20, right 380 and x 300, a piece 100
            // wide ends at 400, past 380, so it moves to x 20 one line lower.
            if (_flowX > _flowLeft && _flowX + width > _flowRight)
            {
                _flowX = _flowLeft;
                _flowY += _flowLine;
            }
            var place = new Vector2(_flowX, _flowY);
            // The gap is added even after the last piece, and only matters for the next piece's
            // fit check.
            _flowX += width + gap;
            return place;
        }

        void FlowText(string text, Color color, int size, FontStyle style = FontStyle.Normal)
        {
            // The label is made 2 units wider than its measured width.
            var width = _measure(text, size, style);
            var place = FlowPlace(width, 5f);
            var label = WindowStyle.Label(_content, "Text", text, color, size, style, TextAnchor.MiddleLeft);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            WindowStyle.TopLeft(label.rectTransform, place.x, -place.y, width + 2f, _flowLine);
            _text.AppendLine(text);
        }

        void FlowSwatch(ItemId item)
        {
            const float SwatchSize = 12f;

            // The swatch is centred vertically in the line and rounded to a whole unit. A 25 line
            // gives an offset of 6.5 before rounding.
            var place = FlowPlace(SwatchSize, 5f);
            WindowStyle.TopLeft(WindowStyle.Box("Swatch", _content, RecipeTreeStyle.ColorOf(item),
                    2).rectTransform, place.x,
                -Mathf.Round(place.y + (_flowLine - SwatchSize)
                    / 2f), SwatchSize,
                SwatchSize);
        }

        /// <summary>An item that opens what is known about it.</summary>
        void FlowLink(ItemId item, Func<ItemId, string> nameOf)
        {
            var name = nameOf(item);
            var width = _measure(name, BodySize, FontStyle.Normal);
            var place = FlowPlace(width, 5f);

            var label = WindowStyle.Label(_content, "Link", name, WindowStyle.Text, BodySize,
                FontStyle.Normal, TextAnchor.MiddleLeft);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The label must be a raycast target for the Button on it to receive clicks.
            label.raycastTarget = true;
            WindowStyle.TopLeft(label.rectTransform, place.x, -place.y, width + 2f, _flowLine);

            // The white underline is the button's target graphic, so the colour block tints only
            // the underline: steel gray at rest, accent on hover and press.
            var underline = WindowStyle.Box("Underline", label.transform, Color.white, 0);
            WindowStyle.TopLeft(underline.rectTransform, 0, -(_flowLine - 3f), width, 1f);

            var button = label.gameObject.AddComponent<Button>();
            button.targetGraphic = underline;
            var colors = button.colors;
            colors.normalColor = UiPalette.SteelGray;
            colors.highlightedColor = WindowStyle.Accent;
            colors.pressedColor = WindowStyle.Accent;
            colors.selectedColor = UiPalette.SteelGray;
            colors.fadeDuration = 0.05f;
            button.colors = colors;
            // Navigation is off, so keyboard or gamepad input does not move selection between
            // links.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => _goto(item));
            _text.AppendLine(name);
        }
    }
}
