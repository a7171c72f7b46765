/*
 * Turns a precomputed recipe-tree layout into Unity UI objects under one content rectangle, then
 * restyles those objects in place as the user selects and hovers cards. Build clears the content,
 * then creates the legend, row bands, wires, band labels, count badges and cards in that order,
 * because later siblings draw on top. It keeps one view per layout node and per edge, holding the
 * overlay images and canvas groups that Select and Hover later switch. Select uses the layout's
 * ancestor and descendant sets to decide what stays lit, what fades and which colour each wire
 * takes. The query methods read that state back, so they only answer correctly after Build and
 * reflect the last Select or Hover.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using VoxelGame.Core.Items;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The tree's display: node frames, the L-shaped edges, process cards, selection dimming and
    /// count badges. It lays out nothing itself: it places what <see cref="RecipeTreeLayout"/>
    /// computed, so a card sits where its wires expect it.
    /// </summary>
    public sealed class RecipeTreeGraph
    {
        /// <summary>How far the rest of the screen fades when a node is selected.</summary>
        public const float FadedAlpha = 0.12f;
        /// <summary>
        /// Alpha for a material chip on a process card that has no link to the selection; it stays
        /// more visible than a faded card.
        /// </summary>
        public const float FadedChipAlpha = 0.35f;
        public const float LegendHeight = 156f;

        // Two sizes: item names (15) and the material chips and wire badges (13). The measurer uses
        // the same numbers as the labels, so a card is sized for the text it will really show.
        public const int NameSize = 15;
        public const int ChipTextSize = 13;
        public const int MinNameSize = 13;

        /// <summary>
        /// Base stroke of a wire; a lit wire grows to LitLineWidth, and the legend's line swatches
        /// use the same two thicknesses.
        /// </summary>
        private const float LineWidth = 2f;
        private const float LitLineWidth = 3f;
        /// <summary>
        /// Corner radius shared by card frames and their overlays; LitRadius derives from it.
        /// </summary>
        private const int Radius = 4;
        private const float ChipGap = 5f;
        /// <summary>
        /// Fixed chip height; BuildProcess steps rows by ChipHeight + ChipGap, so row n starts at
        /// 48 + 27n.
        /// </summary>
        private const float ChipHeight = 22f;

        /// <summary>
        /// Parent of every object Build creates; Build destroys all of its children before
        /// rebuilding.
        /// </summary>
        private readonly RectTransform _content;
        /// <summary>
        /// One texture shared by every arrow head.
        /// </summary>
        private readonly Texture2D _arrow;
        /// <summary>
        /// Set by Build; Select reads ancestors, descendants and chip nodes from it, so Select must
        /// not run before the first Build.
        /// </summary>
        private RecipeTreeLayout _layout;
        /// <summary>
        /// The node whose hover veil is on, or null; Build resets it because the old views are
        /// destroyed.
        /// </summary>
        private RecipeTreeLayout.Node _hovered;
        /// <summary>
        /// Keyed by layout node; AlphaOf, Glows, IsHovered and Hover answer only for nodes present
        /// in the current layout.
        /// </summary>
        private readonly Dictionary<RecipeTreeLayout.Node, NodeView> _nodes =
            new Dictionary<RecipeTreeLayout.Node, NodeView>();
        /// <summary>
        /// In layout edge order; ColorOf searches it linearly, and Select walks it to recolour and
        /// rethicken every wire.
        /// </summary>
        private readonly List<EdgeView> _edges = new List<EdgeView>();

        public RecipeTreeGraph(RectTransform content, Texture2D arrow)
        {
            _content = content;
            _arrow = arrow;
        }

        /// <summary>How present a node is right now — 1 when unselected, <see cref="FadedAlpha"/>
        /// when something else is selected and this node is not part of it.</summary>
        public float AlphaOf(RecipeTreeLayout.Node node)
        {
            // Unknown nodes give 0, so a caller can tell a node that is not drawn from one that is
            // faded.
            NodeView view;
            return _nodes.TryGetValue(node, out view)
                ? (view.Dim.enabled ? FadedAlpha : 1f)
                : 0f;
        }

        /// <summary>
        /// True only for the node last passed to Select, because only its glow image is enabled.
        /// </summary>
        public bool Glows(RecipeTreeLayout.Node node)
        {
            NodeView view;
            return _nodes.TryGetValue(node, out view) && view.Glow.enabled;
        }

        public bool IsHovered(RecipeTreeLayout.Node node)
        {
            NodeView view;
            return _nodes.TryGetValue(node, out view) && view.Hover.enabled;
        }

        /// <summary>
        /// Returns the arrow head's colour as the last Select set it (line, up or down), or
        /// Color.clear when the edge is not drawn.
        /// </summary>
        public Color ColorOf(RecipeTreeLayout.Edge edge)
        {
            foreach (var e in _edges)
                if (e.Edge == edge) return e.Arrow.color;
            return Color.clear;
        }

        /// <summary>Lay the tree out. <paramref name="nameOf"/> and <paramref name="maker"/> are
        /// lookups, not data, so this class stays the presentation and nothing else.</summary>
        public void Build(RecipeTreeLayout layout, BlockIcons icons, System.Func<ItemId, string> nameOf,
            System.Func<RecipeTreeLayout.Node, string> maker, System.Func<RecipeTreeLayout.Node, string> detail,
            System.Func<string, int, FontStyle, float> measure, string fuels)
        {
            // Walks children backwards because each destroy changes the indices of those after it.
            for (int i = _content.childCount - 1; i >= 0; i--) Object.Destroy(_content.GetChild(i).gameObject);
            _nodes.Clear();
            _edges.Clear();
            _hovered = null;
            _layout = layout;
            // The content is sized to the layout's full extent, so a scroll view can reach every
            // card.
            _content.sizeDelta = new Vector2(layout.Width, layout.Height);

            // Built first, so it lies beneath everything else on the content.
            BuildLegend(measure, fuels);
            // A band lies behind its row, its height showing the row's.
            foreach (var band in layout.Bands)
            {
                // The frame image from FramedBox is not used; the band's box is placed 24 px in
                // from each side.
                Image panel;
                var box = WindowStyle.FramedBox("Band " + band.Key, _content, RecipeTreeStyle.BandGround,
                    WindowStyle.Stroke, 1f, 6, out panel);
                WindowStyle.TopLeft(box.rectTransform, 24f,
                    -band.Top, layout.Width - 48f, band.Height);
            }

            // Wires are created before labels, badges and cards, so all of them draw over the
            // wires.
            foreach (var edge in layout.Edges) _edges.Add(BuildLine(edge));
            // Drawn over the wires.
            foreach (var band in layout.Bands) BuildBandLabel(band, measure);
            // After the lines, so a count's box sits over the wire running through it.
            foreach (var edge in _edges) if (edge.Edge.ShowsCount) edge.Count = BuildCount(edge.Edge, measure);
            // Cards come last, so their overlays cover wires and badges that pass under them.
            foreach (var node in layout.Nodes)
                _nodes[node] = node.IsProcess ? BuildProcess(node, maker, detail) : BuildItem(node, icons, nameOf, measure);
            // Resets every card, chip and wire to the unselected state, which turns the glow off
            // and undims all.
            Select(null);
        }

        /// <summary>Highlight a card and the lines into and out of it; dim everything else.</summary>
        public void Select(RecipeTreeLayout.Node chosen)
        {
            // Both sets stay null when nothing is chosen; every later use of them sits behind a
            // chosen == null or chosen != null test that short-circuits first.
            var above = chosen != null ? _layout.AncestorsOf(chosen) : null;
            var below = chosen != null ? _layout.DescendantsOf(chosen) : null;
            foreach (var pair in _nodes)
            {
                var node = pair.Key;
                // A card stays undimmed when it is the chosen one, one of its ancestors or one of
                // its descendants.
                bool part = chosen == null || node == chosen || above.Contains(node) || below.Contains(node);
                pair.Value.Dim.enabled = !part;
                pair.Value.Glow.enabled = node == chosen;
                foreach (var cell in pair.Value.Chips)
                {
                    // A chip is lit when its item's node is the chosen card or an ancestor of it;
                    // NodeOf can return null, which then leaves the chip faded.
                    var chip = _layout.NodeOf(cell.Item1);
                    bool lit = chosen == null || node == chosen || chip == chosen ||
                               (chip != null && above.Contains(chip));
                    cell.Item2.alpha = lit ? 1f : FadedChipAlpha;
                }
            }

            foreach (var edge in _edges)
            {
                // Up = a way it is made, down = a thing it is made into. The colour names the
                // selected card's relation to the wire.
                bool up = chosen != null && above.Contains(edge.Edge.From) &&
                          (above.Contains(edge.Edge.To) || edge.Edge.To == chosen);
                bool down = chosen != null && (below.Contains(edge.Edge.From) || edge.Edge.From == chosen) &&
                            below.Contains(edge.Edge.To);
                bool lit = up || down;
                float alpha = chosen == null || lit ? 1f : FadedAlpha;
                // Up takes precedence over down if a wire qualifies as both; unlit wires return to
                // the plain line colour.
                var color = up ? RecipeTreeStyle.Up : down ? RecipeTreeStyle.Down : RecipeTreeStyle.Line;
                edge.Line.alpha = alpha;
                edge.Arrow.color = color;
                if (edge.Count != null) edge.Count.alpha = alpha;
                foreach (var piece in edge.Pieces)
                {
                    piece.Item1.color = color;
                    // With widths 2 and 3, a lit piece grows by 0.5 px on each side, for example a
                    // horizontal rect (0, 9, 20, 2) becomes (0, 8.5, 20, 3).
                    float lift = lit ? (LitLineWidth - LineWidth) / 2f : 0f;
                    // Each piece keeps its unlit rect, so repeated selections rebuild from it and
                    // never thicken a piece twice; flagged pieces grow in height, the others in
                    // width.
                    var r = piece.Item3
                        ? new Rect(piece.Item2.x, piece.Item2.y - lift, piece.Item2.width, piece.Item2.height + 2 * lift)
                        : new Rect(piece.Item2.x - lift, piece.Item2.y, piece.Item2.width + 2 * lift, piece.Item2.height);
                    WindowStyle.TopLeft(piece.Item1.rectTransform, r.x, -r.y, r.width, r.height);
                }
                // Raising lit wires keeps them drawn over unlit wires where they cross.
                if (lit) edge.Line.transform.SetSiblingIndex(LastLineIndex());
            }
        }

        public void Hover(RecipeTreeLayout.Node node)
        {
            // Repeating the same node does nothing; passing null only clears the current veil.
            if (node == _hovered) return;
            if (_hovered != null && _nodes.TryGetValue(_hovered, out var previous)) previous.Hover.enabled = false;
            _hovered = node;
            if (node != null && _nodes.TryGetValue(node, out var next)) next.Hover.enabled = true;
        }

        /// <summary>
        /// Returns the highest sibling index held by any wire group; since wires were built before
        /// band labels, badges and cards, moving a wire there keeps it below those.
        /// </summary>
        private int LastLineIndex()
        {
            // Above every other line, never above a card.
            int last = 0;
            foreach (var e in _edges) last = Mathf.Max(last, e.Line.transform.GetSiblingIndex());
            return last;
        }

        // --- legend ---------------------------------------------------------

        private void BuildLegend(System.Func<string, int, FontStyle, float> measure, string fuels)
        {
            // Four rows: the makers' colours, the kinds of card with the frame each wears, what the
            // lines mean, then which fuels are burned. Each entry is measured, so no entry overlaps
            // another whatever the language makes it.
            float x = 24;
            float y = 18;
            // First row: one swatch, framed in the maker's colour, per value of the maker enum.
            foreach (RecipeTreeLayout.MakerClass maker in System.Enum.GetValues(typeof(RecipeTreeLayout.MakerClass)))
            {
                var key = UiText.RecipesLegendMaker(maker);
                Image panel;
                var swatch = WindowStyle.FramedBox("Legend Maker", _content, WindowStyle.Surface,
                    RecipeTreeStyle.ColorOf(maker), 2f, 4, out panel);
                // Swatches are 18 tall and drawn 1 px lower than their 20 px text, which centres
                // them on it.
                WindowStyle.TopLeft(swatch.rectTransform, x, -(y + 1), 28, 18);
                // The next entry starts after the measured text plus LegendGap (24 px), so entries
                // never overlap whatever their length.
                x = LegendText(Texts.Get(key), x + 28 + 8, y, measure) + LegendGap;
            }
            // Horizontal step between the three line swatches; each swatch is 6 px shorter,
            // leaving a gap.
            const float LineGap = 24;

            x = 24;
            // Rows are 34 px apart.
            y += 34;
            // Second row: one frame per kind label; index 1 and any index beyond 4 fall to the
            // material frame, and index 4 is a plain well box instead of an item frame.
            for (int i = 0; i < UiText.RecipesLegendKinds.Length; i++)
            {
                Image s;
                switch (i)
                {
                    case 0:
                        s = ItemFrame(_content, RecipeTreeLayout.ItemKind.Raw, 28, 18);
                        break;
                    case 2:
                        s = ItemFrame(_content, RecipeTreeLayout.ItemKind.Tool, 28, 18);
                        break;
                    case 3:
                        s = ItemFrame(_content, RecipeTreeLayout.ItemKind.ByProduct, 28, 18);
                        break;
                    case 4:
                        Image panel;
                        s = WindowStyle.FramedBox("Legend Kind", _content, WindowStyle.Well, WindowStyle.Stroke, 1f, 4, out panel);
                        break;
                    default:
                        s = ItemFrame(_content, RecipeTreeLayout.ItemKind.Material, 28, 18);
                        break;
                }
                WindowStyle.TopLeft(s.rectTransform, x, -(y + 1), 28, 18);
                x = LegendText(Texts.Get(UiText.RecipesLegendKinds[i]), x + 28 + 8, y, measure) + LegendGap;
            }
            x = 24;
            y += 34;
            // Third row: one stroke per wire colour, then a single shared caption.
            foreach (var c in new[] { RecipeTreeStyle.Line, RecipeTreeStyle.Up, RecipeTreeStyle.Down })
            {
                Image swatch = WindowStyle.Box("Legend Line", _content, c);
                // The plain line swatch is 2 px thick and the up and down swatches 3 px, matching
                // an unlit and a lit wire.
                WindowStyle.TopLeft(swatch.rectTransform, x, -(y + 9), LineGap - 6, c == RecipeTreeStyle.Line ? 2f : 3f);
                x += LineGap;
            }
            LegendText(Texts.Get("recipes.legend.lines"), x + 4, y, measure);
            y += 34;
            // Below the other rows; the fuels line may be long, so it overflows rather than wraps.
            var words = WindowStyle.Label(_content, "Legend Fuel", Texts.Get("recipes.legend.fuel", fuels),
                WindowStyle.Muted, 14, FontStyle.Normal, TextAnchor.MiddleLeft);
            // The wide fixed box together with overflow keeps a long fuel list on one line.
            words.horizontalOverflow = HorizontalWrapMode.Overflow;
            WindowStyle.TopLeft(words.rectTransform, 24, -y, 3000, 20);
        }

        /// <summary>
        /// LegendGap works out to 60 − 28 − 8 = 24 px, the space left between one entry's text and
        /// the next swatch.
        /// </summary>
        private const float LegendEntryStep = 28 + 8 + 24; // swatch + gap + gap
        private const float LegendGap = LegendEntryStep - 28 - 8;

        /// <summary>
        /// Places one unwrapped 14 px label at the measured width plus 4 px slack and returns the x
        /// where its text ends.
        /// </summary>
        private float LegendText(string text, float x, float y, System.Func<string, int, FontStyle, float> measure)
        {
            // Laid out at its measured width and not wrapped, so the row's next entry can start
            // exactly where this one ends.
            int size = 14;
            var words = WindowStyle.Label(_content, "Legend Text", text, WindowStyle.Text, size, FontStyle.Normal, TextAnchor.MiddleLeft);
            words.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The measure callback must use the label's own size and style, otherwise the next
            // entry would start at the wrong place.
            float width = measure(text, size, FontStyle.Normal);
            WindowStyle.TopLeft(words.rectTransform, x, -y, width + 4, 20);
            return x + width;
        }

        private void BuildBandLabel(RecipeTreeLayout.Band band, System.Func<string, int, FontStyle, float> measure)
        {
            // The title is upper-cased in the current culture before measuring, so its width
            // matches what is shown.
            var title = Texts.Get(UiText.RecipesBand(band.Key)).ToUpper(CultureInfo.CurrentCulture);
            const int titleSize = 18;
            // The extra 18 px separates the title from the hint that follows it.
            float titleWidth = measure(title, titleSize, FontStyle.Bold) + 18;
            var hint = Texts.Get(UiText.RecipesBandHint(band.Key));
            float hintWidth = measure(hint, NameSize, FontStyle.Normal);
            const float left = 38;
            Image plate;
            var box = WindowStyle.Box("Band Label", _content, RecipeTreeStyle.BandGround);
            // Plate width = 16 px left inset + title + hint + 12 px; it starts 4 px left of the 38
            // px label inset and 8 px below the band's top.
            WindowStyle.TopLeft(box.rectTransform, left - 4, -(band.Top + 8), 16 + titleWidth + hintWidth + 12, 28);
            plate = WindowStyle.Box("Accent", box.transform, WindowStyle.Accent);
            // A 4 × 18 accent bar at the plate's left edge, vertically centred in its 28 px
            // height.
            WindowStyle.TopLeft(plate.rectTransform, 4, -5, 4, 18);
            var heading = WindowStyle.Label(box.transform, "Title", title, WindowStyle.Text, titleSize,
                FontStyle.Bold, TextAnchor.MiddleLeft);
            heading.horizontalOverflow = HorizontalWrapMode.Overflow;
            WindowStyle.TopLeft(heading.rectTransform, 16, 0, titleWidth, 28);
            // The hint follows the title, muted.
            var words = WindowStyle.Label(box.transform, "Hint", hint, WindowStyle.Muted, NameSize,
                FontStyle.Normal, TextAnchor.MiddleLeft);
            words.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The hint's x comes from the measured title width, so the two never overlap.
            WindowStyle.TopLeft(words.rectTransform, 16 + titleWidth, 0, hintWidth + 4, 28);
        }

        // --- lines & count --------------------------------------------------

        private EdgeView BuildLine(RecipeTreeLayout.Edge edge)
        {
            // Each wire gets its own full-content group with a CanvasGroup, so Select can fade all
            // of its pieces, including the arrow, with one alpha.
            var view = new EdgeView { Edge = edge };
            // The group is stretched over the content, so layout points can be used directly as
            // content coordinates.
            var group = new GameObject("Line", typeof(RectTransform), typeof(CanvasGroup))
                .GetComponent<RectTransform>();
            group.SetParent(_content, false);
            WindowStyle.Stretch(group);
            view.Line = group.GetComponent<CanvasGroup>();
            // A byproduct's wire is dashed.
            bool dashed = !edge.To.IsProcess && edge.To.Kind == RecipeTreeLayout.ItemKind.ByProduct;
            var points = edge.Points;
            // One segment per pair of consecutive points; a two-point wire makes a single segment.
            for (int i = 1; i < points.Count; i++)
                Segment(group, points[i - 1], points[i], RecipeTreeStyle.Line, dashed, LineWidth, view.Pieces);
            // The arrow reads the last point, so an edge needs at least one point.
            var tip = points[points.Count - 1];
            var arrow = new GameObject("Arrow", typeof(RectTransform), typeof(RawImage)).GetComponent<RectTransform>();
            arrow.SetParent(group, false);
            view.Arrow = arrow.GetComponent<RawImage>();
            view.Arrow.texture = _arrow;
            view.Arrow.color = RecipeTreeStyle.Line;
            view.Arrow.raycastTarget = false;
            // The 11 × 11 head spans from 10 px before the tip to 1 px past it, centred on the
            // tip's y.
            WindowStyle.TopLeft(arrow, tip.x - 10, -(tip.y - 5.5f), 11, 11);
            return view;
        }

        /// <summary>
        /// Builds a straight run from a to b out of box images in y-down coordinates; a solid run
        /// is one piece, and a dashed run repeats 6 px dashes every 10 px.
        /// </summary>
        private static void Segment(RectTransform parent, Vector2 a, Vector2 b, Color color, bool dashed,
            float width, List<(Image, Rect, bool)> pieces)
        {
            float length = Vector2.Distance(a, b);
            // Runs shorter than half a pixel draw nothing and add no pieces.
            if (length < 0.5f) return;
            Vector2 along = (b - a) / length;
            // True when the run goes mostly along x; Select then grows such pieces in height,
            // across the run.
            bool vertical = Mathf.Abs(along.x) > Mathf.Abs(along.y);
            const float step = 6;
            float half = width / 2f;
            // Solid: the step equals the length, so the loop runs once. Dashed: for length 25,
            // pieces cover 0–6, 10–16 and 20–25, the last clamped to the end.
            for (float d = 0; d < length; d += dashed ? 10 : length)
            {
                Vector2 p = a + along * d;
                Vector2 q = a + along * Mathf.Min(length, d + (dashed ? step : length));
                // The rect is padded by half the width on every side; from (0,10) to (20,10) at
                // width 2 gives (−1, 9, 22, 2).
                var r = new Rect(Mathf.Min(p.x, q.x) - half, Mathf.Min(p.y, q.y) - half,
                    Mathf.Abs(q.x - p.x) + width, Mathf.Abs(q.y - p.y) + width);
                Image piece = WindowStyle.Box("Segment", parent, color);
                WindowStyle.TopLeft(piece.rectTransform, r.x, -r.y, r.width, r.height);
                // DashedFrame passes null, because card borders are never rethickened.
                pieces?.Add((piece, r, vertical));
            }
        }

        private CanvasGroup BuildCount(RecipeTreeLayout.Edge edge, System.Func<string, int, FontStyle, float> measure)
        {
            // The badge sits beside the card at the wire's end: the wire says *where*, the number
            // says *how much*.
            var end = edge.Incoming ? edge.To : edge.From;
            // The badge's y is the wire's endpoint at that card: the last point for an incoming
            // edge, the first for an outgoing one.
            var points = edge.Points;
            float height = edge.Incoming ? points[points.Count - 1].y : points[0].y;
            // A count of 3 shows as "3×"; the width is the measured bold text plus 10 px padding.
            string text = edge.Count + "×";
            float width = measure(text, ChipTextSize, FontStyle.Bold) + 10;
            // Incoming badges end 11 px left of the card, clearing the arrow head that reaches 10
            // px back; outgoing badges start 5 px right of it.
            float x = edge.Incoming ? end.X - width - 11 : end.X + end.Width + 5;
            Image box = WindowStyle.FramedBox("Count", _content, WindowStyle.Well, WindowStyle.Stroke, 1f, 4, out _);
            box.gameObject.AddComponent<CanvasGroup>();
            // Rounded to whole pixels and centred on the wire with its 20 px height.
            WindowStyle.TopLeft(box.rectTransform, Mathf.Round(x), -Mathf.Round(height - 10), width, 20);
            var label = WindowStyle.Label(box.transform, "Text", text, WindowStyle.Text, ChipTextSize, FontStyle.Bold, TextAnchor.MiddleCenter);
            WindowStyle.Stretch(label.rectTransform);
            return box.GetComponent<CanvasGroup>();
        }

        // --- cards ----------------------------------------------------------

        private NodeView BuildItem(RecipeTreeLayout.Node node, BlockIcons icons, System.Func<ItemId, string> nameOf,
            System.Func<string, int, FontStyle, float> measure)
        {
            // The stripe, and the tile when no icon exists, use the item's colour.
            var color = RecipeTreeStyle.ColorOf(node.Item);
            var kind = node.Kind;
            // Tools, blocks and machines get bold names; byproducts get a muted name colour.
            bool tool = kind == RecipeTreeLayout.ItemKind.Tool || kind == RecipeTreeLayout.ItemKind.Block ||
                        kind == RecipeTreeLayout.ItemKind.Machine;
            bool byproduct = kind == RecipeTreeLayout.ItemKind.ByProduct;
            var view = new NodeView();
            // Root also adds the glow behind the card, so it is created before the frame.
            var root = Root("Item " + node.Item, node, view);
            WindowStyle.Stretch(ItemFrame(root, kind, node.Width, node.Height).rectTransform);
            // A colour accent is the item's identity at a glance; the frame says what kind it is.
            Image stripe = WindowStyle.Box("Stripe", root, color, 2);
            WindowStyle.TopLeft(stripe.rectTransform, 3, -5, 4, node.Height - 10);

            // The icon sits in a well. For a group this is the group's first member.
            var icon = icons != null ? icons.GetIcon(ItemGroups.MembersOf(node.Item)[0]) : null;
            // Without an icon the tile is filled with the item's colour.
            Image tile = WindowStyle.Box("Tile", root, icon != null ? WindowStyle.Well : color, 3);
            WindowStyle.TopLeft(tile.rectTransform, 13, -6, 28, 28);
            if (icon != null)
            {
                // RawImage, not Image: the icons are textures, not sprites.
                var picture = new GameObject("Icon", typeof(RectTransform), typeof(RawImage)).GetComponent<RectTransform>();
                picture.SetParent(tile.transform, false);
                var box = picture.GetComponent<RawImage>();
                box.texture = icon;
                box.raycastTarget = false;
                WindowStyle.Stretch(picture);
                picture.offsetMin = new Vector2(1, 1);
                picture.offsetMax = new Vector2(-1, -1);
            }

            // The tag width is measured at the same 12 px bold as the tag label; with no tag it is
            // 0 and the name takes the extra room.
            var tag = TagOf(node);
            float tagWidth = tag != null ? measure(tag, 12, FontStyle.Bold) + 8 : 0;
            var label = WindowStyle.Label(root, "Name", nameOf(node.Item), byproduct ? WindowStyle.Muted : WindowStyle.Text,
                NameSize, tool ? FontStyle.Bold : FontStyle.Normal, TextAnchor.MiddleLeft);
            // Best fit shrinks long names from 15 down to 13 instead of letting them spill past
            // their box.
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = MinNameSize;
            label.resizeTextMaxSize = NameSize;
            // The name starts at 50 px, right of the 28 px tile at 13 px, and stops 8 px short of
            // the tag.
            WindowStyle.TopLeft(label.rectTransform, 50, 0,
                node.Width - 50 - tagWidth - 8, node.Height);
            if (tag != null)
            {
                var words = WindowStyle.Label(root, "Tag", tag, WindowStyle.Muted, 12, FontStyle.Bold, TextAnchor.MiddleRight);
                words.horizontalOverflow = HorizontalWrapMode.Overflow;
                // The tag is right-aligned, ending 10 px inside the card's right edge.
                WindowStyle.TopLeft(words.rectTransform, node.Width - 10 - tagWidth, 0, tagWidth, node.Height);
            }
            // Added last, so the hover veil and dim cover the whole card.
            Overlays(root, view, Radius);
            return view;
        }

        /// <summary>
        /// Chooses the border by kind: raw items get a strong 1.5 px stroke; tools, blocks and
        /// machines a 2 px steel-grey one; byproducts a dashed edge; anything else a thin standard
        /// stroke. Width and height are only used for the dashed frame.
        /// </summary>
        private static Image ItemFrame(Transform parent, RecipeTreeLayout.ItemKind kind, float width, float height)
        {
            switch (kind)
            {
                case RecipeTreeLayout.ItemKind.Raw:
                    return WindowStyle.FramedBox("Box", parent, WindowStyle.Well, WindowStyle.StrongStroke, 1.5f, Radius, out var marked);
                case RecipeTreeLayout.ItemKind.Tool:
                case RecipeTreeLayout.ItemKind.Block:
                case RecipeTreeLayout.ItemKind.Machine:
                    return WindowStyle.FramedBox("Box", parent, RecipeTreeStyle.BoxFill, UiPalette.SteelGray, 2f, Radius, out var tool);
                case RecipeTreeLayout.ItemKind.ByProduct:
                    // The byproduct box has no stroke; DashedFrame draws its border as segment
                    // images inside it.
                    Image dashes = WindowStyle.Box("Box", parent, WindowStyle.Well, Radius);
                    DashedFrame(dashes.rectTransform, width, height, UiPalette.SteelGray);
                    return dashes;
                default:
                    return WindowStyle.FramedBox("Box", parent, RecipeTreeStyle.BoxFill, WindowStyle.Stroke,
                        1f, Radius, out var material);
            }
        }

        /// <summary>
        /// Builds a recipe card: a frame in the maker's colour, a bold maker name, a detail line in
        /// that colour, then centred rows of material chips.
        /// </summary>
        private NodeView BuildProcess(RecipeTreeLayout.Node node, System.Func<RecipeTreeLayout.Node, string> makerOf,
            System.Func<RecipeTreeLayout.Node, string> detailOf)
        {
            var color = RecipeTreeStyle.ColorOf(node.Maker);
            var view = new NodeView();
            var root = Root("Process " + node.Recipe.Id, node, view);
            Image frame;
            WindowStyle.Stretch(WindowStyle.FramedBox("Box", root, WindowStyle.Surface, color, 1.5f, Radius, out frame).rectTransform);
            // Without chips, the 48 px header is centred vertically; a card 80 px tall gives (80 −
            // 48) / 2 + 4 = 20.
            float top = node.Chips.Count > 0 ? 4 : (node.Height - 48) / 2f + 4;
            var label = WindowStyle.Label(root, "Maker", makerOf(node), WindowStyle.Text, NameSize,
                FontStyle.Bold, TextAnchor.MiddleCenter);
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = MinNameSize;
            label.resizeTextMaxSize = NameSize;
            // The maker name is 21 px tall and the detail line sits right under it at top + 21.
            WindowStyle.TopLeft(label.rectTransform, 8, -Mathf.Round(top), node.Width - 16, 21);
            var detail = WindowStyle.Label(root, "Detail", detailOf(node), color, ChipTextSize,
                FontStyle.Normal, TextAnchor.MiddleCenter);
            detail.horizontalOverflow = HorizontalWrapMode.Overflow;
            WindowStyle.TopLeft(detail.rectTransform, 8, -Mathf.Round(top + 21), node.Width - 16, 18);

            // Rows of swatches, each centered on its row.
            int rows = 0;
            // The row count is the highest Row + 1; no chips means no rows.
            foreach (var chip in node.Chips) rows = Mathf.Max(rows, chip.Row + 1);
            for (int row = 0; row < rows; row++)
            {
                // Starting at −ChipGap leaves n − 1 gaps for n chips. Chips 60 and 80 wide give
                // 145, so on a 200 px card the row starts at Mathf.Round(27.5) = 28.
                float total = -ChipGap;
                foreach (var chip in node.Chips) if (chip.Row == row) total += chip.Width + ChipGap;
                float x = Mathf.Round((node.Width - total) / 2f);
                // Chip rows start under the 48 px header and are 27 px apart.
                float rowTop = 48 + row * (ChipHeight + ChipGap);
                foreach (var chip in node.Chips)
                {
                    if (chip.Row != row) continue;
                    Image swatchBox = WindowStyle.FramedBox("Chip", root, WindowStyle.Well, WindowStyle.Stroke, 1f, Radius, out var chipFrame);
                    WindowStyle.TopLeft(swatchBox.rectTransform, x, -rowTop, chip.Width, ChipHeight);
                    // Each chip's CanvasGroup is stored with its item, so Select can fade it
                    // depending on the item's node.
                    view.Chips.Add((chip.Item, swatchBox.gameObject.AddComponent<CanvasGroup>()));

                    Image swatch = WindowStyle.Box("Swatch", swatchBox.transform, RecipeTreeStyle.ColorOf(chip.Item), 2);
                    WindowStyle.TopLeft(swatch.rectTransform, 7, -6, 10, 10);
                    var words = WindowStyle.Label(swatchBox.transform, "Label", chip.Label, WindowStyle.Text, ChipTextSize,
                        FontStyle.Normal, TextAnchor.MiddleLeft);
                    words.horizontalOverflow = HorizontalWrapMode.Overflow;
                    WindowStyle.TopLeft(words.rectTransform, 23, 0, chip.Width - 25, ChipHeight);
                    // Advances by the chip's width plus the gap, mirroring how the total was
                    // summed.
                    x += chip.Width + ChipGap;
                }
            }
            Overlays(root, view, Radius);
            return view;
        }

        /// <summary>
        /// Creates the positioned, empty card object and its glow; the card's x and y are rounded
        /// to whole pixels.
        /// </summary>
        private RectTransform Root(string name, RecipeTreeLayout.Node node, NodeView view)
        {
            var card = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            card.SetParent(_content, false);
            WindowStyle.TopLeft(card, Mathf.Round(node.X), -Mathf.Round(node.Y), node.Width, node.Height);
            // As the first child, the glow draws behind the frame and content added later.
            view.Glow = WindowStyle.Box("Glow", card, WindowStyle.Accent, LitRadius);
            RectTransform glowRect = view.Glow.rectTransform;
            WindowStyle.Stretch(glowRect);
            // The glow reaches LitLineWidth (3 px) beyond each edge, which is why its radius is
            // the card's plus 3.
            glowRect.offsetMin = new Vector2(-LitLineWidth, -LitLineWidth);
            glowRect.offsetMax = new Vector2(LitLineWidth, LitLineWidth);
            view.Glow.enabled = false;
            return card;
        }

        private static void Overlays(RectTransform root, NodeView view, int radius)
        {
            // Added after the card's content, so the veil and dim lie on top; Dim comes last and
            // so covers Hover as well.
            view.Hover = WindowStyle.Box("Hover", root, RecipeTreeStyle.HoverVeil, radius);
            WindowStyle.Stretch(view.Hover.rectTransform);
            view.Hover.enabled = false;
            Color dim = RecipeTreeStyle.BandGround;
            // The dim uses the band background colour at 0.88 alpha, so a faded card mostly blends
            // into its band.
            view.Dim = WindowStyle.Box("Dim", root, new Color(dim.r, dim.g, dim.b, 0.88f), radius);
            WindowStyle.Stretch(view.Dim.rectTransform);
            view.Dim.enabled = false;
        }

        private const int LitRadius = Radius + 3;

        /// <summary>
        /// Draws four dashed 1.5 px runs, inset 1 px from each edge, clockwise from the top left.
        /// </summary>
        private static void DashedFrame(RectTransform box, float width, float height, Color color)
        {
            Segment(box, new Vector2(1, 1), new Vector2(width - 1, 1), color, true, 1.5f, null);
            Segment(box, new Vector2(width - 1, 1), new Vector2(width - 1, height - 1), color, true, 1.5f, null);
            Segment(box, new Vector2(width - 1, height - 1), new Vector2(1, height - 1), color, true, 1.5f, null);
            Segment(box, new Vector2(1, height - 1), new Vector2(1, 1), color, true, 1.5f, null);
        }

        /// <summary>
        /// A common node's tag wins over the byproduct tag; null means the card shows no tag.
        /// </summary>
        private static string TagOf(RecipeTreeLayout.Node node)
        {
            if (node.IsCommon) return Texts.Get("recipes.tag.labels").ToUpper(CultureInfo.CurrentCulture);
            if (node.Kind == RecipeTreeLayout.ItemKind.ByProduct)
                return Texts.Get("recipes.tag.byproduct").ToUpper(CultureInfo.CurrentCulture);
            return null;
        }

        /// <summary>
        /// Per-card overlays Select and Hover switch: a glow behind the card, then hover and dim
        /// layers over it, plus each chip's item and canvas group.
        /// </summary>
        private sealed class NodeView
        {
            public Image Glow;
            public Image Hover;
            public Image Dim;
            public readonly List<(ItemId, CanvasGroup)> Chips = new List<(ItemId, CanvasGroup)>();
        }

        /// <summary>
        /// Per-wire state: the group that fades the whole wire, the optional count badge, the arrow
        /// whose colour ColorOf reports, and the pieces with their unlit rects.
        /// </summary>
        private sealed class EdgeView
        {
            public RecipeTreeLayout.Edge Edge;
            public CanvasGroup Line;
            public CanvasGroup Count;
            public RawImage Arrow;
            /// <summary>
            /// Each entry holds a segment image, its unthickened rect in y-down content
            /// coordinates, and whether it runs mostly along x.
            /// </summary>
            public readonly List<(Image, Rect, bool)> Pieces = new List<(Image, Rect, bool)>();
        }
    }
}
