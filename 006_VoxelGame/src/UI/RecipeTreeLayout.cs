using System;
using System.Collections.Generic;
using System.Linq;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using UnityEngine;

namespace VoxelGame.UI {
    /// <summary>
    /// Lays out the recipe graph for the recipe book: items and recipe processes are boxes
    /// in bands, ranked into columns, with wires routed between them through the column
    /// gaps and the corridors between bands. The block and machine bands are laid out as
    /// grids of recipe and product instead.
    /// </summary>
    public sealed class RecipeTreeLayout {
        /// <summary>
        /// A box in the layout, either an item or a recipe process. Item, Kind and IsCommon are set
        /// only on items. Recipe, Maker, Alternative and the chips are set only on processes.
        /// </summary>
        public sealed class Node {
            internal Node(string id, bool isProcess, int order) {
                Id = id;
                IsProcess = isProcess;
                Order = order;
            }
            public string Id { get; }
            public bool IsProcess { get; }
            internal int Order { get; }
            public int Rank { get; internal set; } = -1;
            internal readonly List<Edge> Ins = new List<Edge>();
            internal readonly List<Edge> Outs = new List<Edge>();
            internal readonly List<Node> Deps = new List<Node>();
            internal float Barycentre;

            public ItemId Item { get; internal set; }
            public ItemKind Kind { get; internal set; }
            public bool IsCommon { get; internal set; }

            public Recipe Recipe { get; internal set; }
            public MakerClass Maker { get; internal set; }
            public ItemId Alternative { get; internal set; }
            internal readonly List<Chip> ChipList = new List<Chip>();
            public IReadOnlyList<Chip> Chips => ChipList;

            public int Band { get; internal set; }
            public float X { get; internal set; }
            public float Y { get; internal set; }
            public float Width { get; internal set; }
            public float Height { get; internal set; }
            public Rect Box => new Rect(X, Y, Width, Height);
            public IReadOnlyList<Edge> In => Ins;
            public IReadOnlyList<Edge> Out => Outs;
            internal float CentreY => Y + Height / 2f;
        }

        /// <summary>
        /// A common ingredient drawn on its process's box rather than as a wire of its own;
        /// <see cref="Row"/> is the row of chips it sits in.
        /// </summary>
        public sealed class Chip {
            internal Chip(ItemId item, int count, string label, float width) {
                Item = item;
                Count = count;
                Label = label;
                Width = width;
            }
            public ItemId Item { get; }
            public int Count { get; }
            public string Label { get; }
            public float Width { get; }
            public int Row { get; internal set; }
        }

        /// <summary>
        /// A wire between an item and a process: ingredient wires run from item to process, and
        /// product wires run from process to item.
        /// </summary>
        public sealed class Edge {
            internal Edge(Node from, Node to, ItemId item, int count, bool incoming) {
                From = from;
                To = to;
                Item = item;
                Count = count;
                Incoming = incoming;
            }
            public Node From { get; }
            public Node To { get; }
            public ItemId Item { get; }
            public int Count { get; }

            /// <summary>
            /// Whether the edge carries an ingredient into its process rather than a product
            /// out of it.
            /// </summary>
            public bool Incoming { get; }
            internal bool Grid;
            internal int G1;
            internal int G2;
            internal int Corridor = -1;
            internal int CorridorTrack;
            internal float Ys;
            internal float Yt;
            internal float Vx = float.NaN;
            internal float V1x;
            internal float V2x;
            internal readonly List<Vector2> PointList = new List<Vector2>();
            public IReadOnlyList<Vector2> Points => PointList;
            /// <summary>
            /// Whether the count is drawn: always on ingredients, and on products when more
            /// than one is made or the process makes more than one thing.
            /// </summary>
            public bool ShowsCount => Incoming || Count != 1 || From.Outs.Count != 1;
        }

        public sealed class Band {
            internal Band(string key, bool grid) {
                Key = key;
                Grid = grid;
            }
            public string Key { get; }
            public bool Grid { get; }
            public float Top { get; internal set; }
            public float Height { get; internal set; }
        }

        private sealed class Segment {
            public Segment(Edge edge, SegmentPart part, float y1, float y2) {
                Edge = edge;
                Part = part;
                // Padded by TrackGap at both ends, so drops that come within 5 of each other take
                // separate tracks rather than touching.
                Low = Mathf.Min(y1, y2) - TrackGap;
                High = Mathf.Max(y1, y2) + TrackGap;
            }
            public Edge Edge { get; }
            public SegmentPart Part { get; }
            /// <summary>Track of the column gap it runs down.</summary>
            public int Track { get; set; }
            public float Low { get; }
            public float High { get; }
        }

        private enum SegmentPart { Single, First, Second }

        public enum ItemKind { Raw, Material, Tool, Block, Machine, ByProduct }
        public enum MakerClass { Hand, Heat, Structure, Water, Air }

        public const float ItemWidth = 236f;
        public const float ItemHeight = 40f;
        public const float ProcessWidth = 216f;
        /// <summary>Height of the head above a process's chips.</summary>
        public const float ProcessTitleHeight = 48f;
        public const float ChipHeight = 22f;
        public const float ChipRowStep = ChipHeight + 5f;
        /// <summary>Width a chip adds to its label.</summary>
        public const float ChipPadding = 32f;
        private const float BandPad = 16f;
        private const float BandLabel = 46f;
        public const float Margin = 24f;
        private const float RowGap = 16f;
        private readonly float _top;
        private const float ExitZone = 30f;
        private const float EntryZone = 34f;
        private const float Track = 9f;
        private const float TrackGap = 5f;
        public static readonly string[] BandKeys = {
            "basics", "fuel", "copper", "iron", "tools", "blocks", "machines"
        };
        private static readonly bool[] GridBands = { false, false, false, false, false, true, true };

        private readonly IReadOnlyList<Recipe> _recipes;
        private readonly GameContent _content;
        private readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();
        private readonly List<Node> _nodeList = new List<Node>();
        public IReadOnlyList<Node> Nodes => _nodeList;
        private readonly List<Edge> _edges = new List<Edge>();
        public IReadOnlyList<Edge> Edges => _edges;
        private readonly List<Band> _bands = new List<Band>();
        public IReadOnlyList<Band> Bands => _bands;

        /// <summary>Width of the laid-out page.</summary>
        public float Width { get; private set; }
        /// <summary>Height of the laid-out page.</summary>
        public float Height { get; private set; }
        private int _maxRank;

        public RecipeTreeLayout(GameContent content, Func<ItemId, int, string> chipLabel,
            Func<string, float> chipLabelWidth, float top = Margin) {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _top = top;
            _recipes = content.Recipes.Recipes;
            for (int i = 0; i < BandKeys.Length; i++) {
                _bands.Add(new Band(BandKeys[i], GridBands[i]));
            }
            BuildGraph(chipLabel, chipLabelWidth);
            Rank();
            Size();
            OrderBands();
            Route();
        }

        /// <summary>The whole chain of a node: what it needs above it and what grows out of it below.</summary>
        public HashSet<Node> ChainOf(Node node) {
            HashSet<Node> chain = new HashSet<Node>(AncestorsOf(node));
            chain.Add(node);
            chain.UnionWith(DescendantsOf(node));
            return chain;
        }

        /// <summary>
        /// Collects everything reachable back through Deps, chip ingredients included. The start
        /// node is not part of the result, since the constructor rejects cycles.
        /// </summary>
        public HashSet<Node> AncestorsOf(Node node) {
            HashSet<Node> seen = new HashSet<Node>();
            Stack<Node> stack = new Stack<Node>();
            stack.Push(node);
            while (stack.Count > 0) {
                foreach (Node input in stack.Pop().Deps) {
                    if (seen.Add(input)) {
                        stack.Push(input);
                    }
                }
            }
            return seen;
        }

        /// <summary>
        /// Collects everything reachable forward. As with ancestors, the start node is not part of
        /// the result.
        /// </summary>
        public HashSet<Node> DescendantsOf(Node node) {
            HashSet<Node> seen = new HashSet<Node>();
            Stack<Node> stack = new Stack<Node>();
            stack.Push(node);
            while (stack.Count > 0) {
                Node current = stack.Pop();
                // Products run on to the processes they feed...
                foreach (Edge edge in current.Outs) {
                    if (seen.Add(edge.To)) {
                        stack.Push(edge.To);
                    }
                }
                // ...and a common item, drawn as a chip, has no wire to the processes that use it.
                if (!current.IsProcess && current.IsCommon) {
                    foreach (Node process in _nodeList) {
                        if (process.IsProcess && process.Deps.Contains(current) && seen.Add(process)) {
                            stack.Push(process);
                        }
                    }
                }
            }
            return seen;
        }

        /// <summary>
        /// Items and processes whose name contains the query: names starting with it first,
        /// then those where it starts a word, then the rest; items before processes, then by
        /// name. At most <paramref name="max"/> results.
        /// </summary>
        public List<Node> Search(string query, Func<Node, string> nameOf, int max) {
            List<(int Rank, int Process, string Name, Node Node)> found = new List<(int, int, string, Node)>();
            string needle = Texts.Fold(query ?? string.Empty).Trim();
            // A blank query or a null name function gives an empty list. A max of zero or less
            // also gives an empty list.
            if (needle.Length > 0 && nameOf != null) {
                foreach (Node node in _nodeList) {
                    // Only the node NodeOf returns stands for an item here. A by-product with
                    // nodes in several bands is therefore listed once.
                    if (!node.IsProcess && !ReferenceEquals(NodeOf(node.Item), node)) {
                        continue;
                    }
                    string name = nameOf(node) ?? string.Empty;
                    string folded = Texts.Fold(name);
                    int at = folded.IndexOf(needle, StringComparison.Ordinal);
                    if (at < 0) {
                        continue;
                    }
                    // The rank is 0 when the match opens the name. It is 1 when the character
                    // before the match is not a letter or digit, so the match starts a word. It is
                    // 2 when the match sits inside a word. For the query "bar", "Iron bar" ranks 1
                    // and "Crowbar" ranks 2.
                    int rank = at == 0 ? 0 : char.IsLetterOrDigit(folded[at - 1]) ? 2 : 1;
                    found.Add((rank, node.IsProcess ? 1 : 0, name, node));
                }
            }
            found.Sort((a, b) => {
                int c = a.Rank.CompareTo(b.Rank);
                if (c == 0) c = a.Process.CompareTo(b.Process);
                // Equal ranks and kinds fall back to a culture-aware, case-insensitive name order.
                if (c == 0) c = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
                return c;
            });
            List<Node> result = new List<Node>();
            for (int i = 0; i < found.Count && i < max; i++) {
                result.Add(found[i].Node);
            }
            return result;
        }

        public Node NodeOf(ItemId item) {
            Node first = null;
            foreach (Node node in _nodeList) {
                if (node.IsProcess || node.Item != item) {
                    continue;
                }
                // The plain "i:" id is the item's own node. By-product copies carry a band suffix
                // and are returned only when no plain node exists, with the first one created
                // winning.
                if (node.Id == "i:" + (ushort)item) {
                    return node;
                }
                first = first ?? node;
            }
            return first;
        }

        /// <summary>Every recipe that makes an item, by-products included, in file order.</summary>
        public IReadOnlyList<Recipe> RecipesMaking(ItemId item) {
            return _recipes.Where(recipe => recipe.Outputs.Any(output => output.Item == item)).ToList();
        }

        /// <summary>The products of every recipe that takes the item, group ingredients included.</summary>
        public IReadOnlyList<ItemId> UsedIn(ItemId item) {
            return _recipes.Where(recipe => recipe.Inputs.Any(input => ItemGroups.Matches(input.Item, item)))
                .Select(recipe => recipe.Output.Item).Distinct().ToList();
        }

        /// <summary>The item that places the machine a recipe is made in, for its icon; 0 for hand recipes or when there is none.</summary>
        public ItemId MachineItemOf(MakerId maker) {
            if (maker == MakerId.Hand) {
                return 0;
            }
            // Finds the first block type whose machine uses this maker, then the first item that
            // places that block. If no item places it, the search goes on to later block types.
            foreach (BlockType type in _content.Blocks.Types) {
                if (type.Machine != null && type.Machine.Maker == maker) {
                    foreach (ItemType item in _content.Items.Types) {
                        if (_content.Items.PlacedBlock(item.Id) == type.Id) {
                            return item.Id;
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// The raw materials one of an item takes, worked back through its recipes: each item
        /// is made by its first recipe that is not an alternative, or, with coke, by the one
        /// that uses coke instead. Amounts add across the steps and come largest first;
        /// <paramref name="machines"/> lists the machines the steps need, in the order met.
        /// </summary>
        public List<KeyValuePair<ItemId, double>> RawMaterialsOf(ItemId item, bool coke,
            out List<ItemId> machines) {
            Dictionary<ItemId, double> totals = new Dictionary<ItemId, double>();
            List<ItemId> order = new List<ItemId>();
            List<ItemId> machineParts = new List<ItemId>();
            Gather(item, 1.0, coke, totals, order, machineParts, 0);
            machines = machineParts;
            return order.Select(key => new KeyValuePair<ItemId, double>(key, totals[key]))
                .OrderByDescending(pair => pair.Value).ToList();
        }

        private void Gather(ItemId item, double quantity, bool coke, Dictionary<ItemId, double> totals,
            List<ItemId> order, List<ItemId> machines, int depth) {
            // Raw items, items no recipe makes, and anything deeper than 32 steps are counted as
            // they stand rather than worked back through recipes. The depth cap bounds the
            // recursion.
            Recipe recipe = KindOf(item) == ItemKind.Raw || depth > 32 ? null : RecipeFor(item, coke);
            if (recipe == null) {
                // An item's first appearance fixes its place in the order. OrderByDescending is
                // stable, so items with equal amounts keep that order.
                if (!totals.ContainsKey(item)) {
                    totals[item] = 0.0;
                    order.Add(item);
                }
                totals[item] += quantity;
                return;
            }
            // Each machine is listed once, in the order its first step is met, depth first.
            ItemId machine = MachineItemOf(recipe.Maker);
            if (machine != 0 && !machines.Contains(machine)) {
                machines.Add(machine);
            }
            // Works out how many runs of the recipe are needed. Wanting 3 from a recipe that makes
            // 2 means 1.5 runs, so an ingredient counted 4 per run contributes 6.
            double steps = quantity / recipe.Output.Count;
            foreach (ItemStack input in recipe.Inputs) {
                Gather(input.Item, steps * input.Count, coke, totals, order, machines, depth + 1);
            }
        }

        private Recipe RecipeFor(ItemId item, bool coke) {
            Recipe first = null;
            Recipe nonAlternative = null;
            for (int i = 0; i < _recipes.Count; i++) {
                if (_recipes[i].Output.Item != item) {
                    continue;
                }
                first = first ?? _recipes[i];
                ItemId alternative = AlternativeOf(i);
                // With coke, the first recipe whose differing ingredient is coke wins outright,
                // even over an earlier main recipe.
                if (coke && alternative == ItemId.Coke) {
                    return _recipes[i];
                }
                if (alternative == 0) {
                    nonAlternative = nonAlternative ?? _recipes[i];
                }
            }
            // Without coke, this picks the first recipe that is not an alternative. If every
            // recipe making the item is an alternative, it falls back to the first in file order.
            return nonAlternative ?? first;
        }

        /// <summary>The node whose box holds the point, for the hit test.</summary>
        public Node NodeAt(Vector2 point) {
            foreach (Node node in _nodeList) {
                if (node.Box.Contains(point)) {
                    return node;
                }
            }
            return null;
        }

        private Node GetNode(string id, bool isProcess) {
            if (!_nodes.TryGetValue(id, out Node node)) {
                node = new Node(id, isProcess, _nodeList.Count);
                _nodes.Add(id, node);
                _nodeList.Add(node);
            }
            return node;
        }

        /// <summary>A process node for every recipe, joined to the nodes of its ingredients and products.</summary>
        private void BuildGraph(Func<ItemId, int, string> chipLabel, Func<string, float> chipLabelWidth) {
            for (int index = 0; index < _recipes.Count; index++) {
                Recipe recipe = _recipes[index];
                ItemId product = recipe.Output.Item;
                int band = BandOf(product);
                // Process ids are "p:" plus the recipe id, and item ids are "i:" plus the item id.
                // Each recipe and each plain item therefore gets exactly one node.
                Node process = GetNode("p:" + (int)recipe.Id, true);
                process.Recipe = recipe;
                process.Band = band;
                process.Maker = MakerOf(recipe.Maker);
                process.Alternative = AlternativeOf(index);
                foreach (ItemStack input in recipe.Inputs) {
                    Node inputNode = ItemNode(input.Item);
                    // A common ingredient becomes a chip on the process rather than a wire of
                    // its own, unless the product is common too.
                    if (IsCommon(input.Item) && !IsCommon(product)) {
                        string label = chipLabel(input.Item, input.Count);
                        process.ChipList.Add(new Chip(input.Item, input.Count, label,
                            chipLabelWidth(label) + ChipPadding));
                        // Chip ingredients are still dependencies, so ranks and ancestor chains
                        // take them into account even though no wire is drawn.
                        process.Deps.Add(inputNode);
                        continue;
                    }
                    _edges.Add(new Edge(inputNode, process, input.Item, input.Count, true));
                }
                foreach (ItemStack output in recipe.Outputs) {
                    // A by-product gets a node of its own in the band of the recipe making it.
                    bool byProduct = KindOf(output.Item) == ItemKind.ByProduct;
                    Node outputNode = ItemNode(output.Item, byProduct ? band : null);
                    _edges.Add(new Edge(process, outputNode, output.Item, output.Count, false));
                }
            }
            // Ins, Outs and Deps are filled in the order the edges were created.
            foreach (Edge edge in _edges) {
                edge.From.Outs.Add(edge);
                edge.To.Ins.Add(edge);
                edge.To.Deps.Add(edge.From);
            }
        }

        /// <summary>The node of an item; a by-product gets one for each band it is made in.</summary>
        private Node ItemNode(ItemId item, int? byProductBand = null) {
            // A by-product's id carries its band, so each band that makes it gets a separate node.
            string id = byProductBand == null ? "i:" + (ushort)item : $"i:{(int)(ushort)item}@{byProductBand}";
            Node node = GetNode(id, false);
            node.Item = item;
            node.Kind = KindOf(item);
            node.IsCommon = IsCommon(item);
            node.Band = byProductBand ?? BandOf(item);
            return node;
        }

        /// <summary>
        /// Items used by many recipes, drawn as chips on the process rather than as wires of
        /// their own.
        /// </summary>
        private static bool IsCommon(ItemId item) {
            return item == ItemId.Stone || item == ItemId.Hematite || item == ItemId.WroughtIron
                || item == ItemId.Malachite;
        }

        /// <summary>
        /// The special cases come first so they win over the tool and recipe checks below.
        /// </summary>
        public ItemKind KindOf(ItemId item) {
            if (item == ItemId.Slag) {
                return ItemKind.ByProduct;
            }
            if (item == ItemId.WroughtIron) {
                return ItemKind.Material;
            }
            if (_content.Items.ToolOf(item) != null) {
                return ItemKind.Tool;
            }
            // The item is not any recipe's main product. An item that appears only as a later
            // product is a by-product; one that appears in no product at all is raw.
            if (!_recipes.Any(recipe => recipe.Output.Item == item)) {
                if (_recipes.Any(recipe => recipe.Outputs.Skip(1).Any(output => output.Item == item))) {
                    return ItemKind.ByProduct;
                }
                return ItemKind.Raw;
            }
            BlockId block = _content.Items.PlacedBlock(item);
            if (block != 0) {
                // An item that places a machine block is a machine. Any other placeable block is a
                // block.
                return _content.Blocks.MachineTypeOf(block) != null ? ItemKind.Machine : ItemKind.Block;
            }
            return ItemKind.Material;
        }

        public static MakerClass MakerOf(MakerId maker) {
            switch (maker) {
                case MakerId.Hand: return MakerClass.Hand;
                case MakerId.Kiln: return MakerClass.Structure;
                default: return MakerClass.Heat;
            }
        }

        private int BandOf(ItemId item) {
            switch (item) {
                case ItemId.Gravel: case ItemId.Sand:
                case ItemId.Stone:
                case ItemId.Limestone: case ItemId.LimestoneBlock:
                case ItemId.Sandstone: case ItemId.Wood:
                    return 0;
                case ItemId.Charcoal: case ItemId.Coal: case ItemId.Coke:
                case ItemId.Slag:
                case ItemId.Clay:
                    return 1;
                case ItemId.CopperIngot: case ItemId.Malachite:
                    return 2;
                case ItemId.IronShaft: case ItemId.IronGear:
                case ItemId.Hematite: case ItemId.WroughtIron:
                    return 3;
            }
            // Items not listed fall into a band by kind: tools with heat in band 4, blocks in 5,
            // machines in 6, and anything else in 0.
            if (KindOf(item) == ItemKind.Tool) {
                return 4;
            }
            if (KindOf(item) == ItemKind.Block) {
                return 5;
            }
            if (KindOf(item) == ItemKind.Machine) {
                return 6;
            }
            return 0;
        }

        /// <summary>
        /// Returns the ingredient that sets this recipe apart from an earlier one making the same
        /// product in the same maker. Returns 0 when there is no such earlier recipe or when no
        /// ingredient differs.
        /// </summary>
        private ItemId AlternativeOf(int index) {
            Recipe recipe = _recipes[index];
            Recipe alternative = null;
            // Starting below zero lets an earlier match that shares no ingredients still count.
            // Because the comparison is >=, the later of two tied earlier recipes wins.
            int overlap = -1;
            for (int e = 0; e < index; e++) {
                Recipe earlier = _recipes[e];
                if (earlier.Output.Item != recipe.Output.Item || earlier.Maker != recipe.Maker) {
                    continue;
                }
                int shared = recipe.Inputs.Count(input =>
                    earlier.Inputs.Any(other => other.Item == input.Item));
                if (shared >= overlap) {
                    alternative = earlier;
                    overlap = shared;
                }
            }
            if (alternative == null) {
                return 0;
            }
            // Only this recipe's first ingredient that is missing from the matched recipe is
            // returned. An alternative with two new ingredients is therefore known by the first of
            // them.
            foreach (ItemStack input in recipe.Inputs) {
                if (!alternative.Inputs.Any(other => other.Item == input.Item)) {
                    return input.Item;
                }
            }
            return 0;
        }

        private void Rank() {
            HashSet<Node> visiting = new HashSet<Node>();
            foreach (Node node in _nodeList) {
                RankOf(node, visiting);
            }
            // A raw material rides at the column before its first use rather than at its
            // own depth.
            foreach (Node node in _nodeList) {
                // Only items with no inputs that feed something are moved. The new rank is one
                // column left of their earliest consumer and is never lower than before. A wire
                // from such an item to its earliest consumer is therefore one gap long.
                if (node.IsProcess || node.Deps.Count > 0 || node.Outs.Count == 0) {
                    continue;
                }
                int rank = node.Outs.Min(edge => edge.To.Rank) - 1;
                if (rank > node.Rank) {
                    node.Rank = rank;
                }
            }
        }

        /// <summary>
        /// Computes the longest path from a node with no inputs. A node's rank is one more than its
        /// highest-ranked dependency, or 0 if it has none. Chip ingredients count because they are
        /// in Deps. Ranks are cached once set, so each node is worked out only once.
        /// </summary>
        private int RankOf(Node node, HashSet<Node> visiting) {
            if (node.Rank >= 0) {
                return node.Rank;
            }
            // A node met again while its own inputs are still being ranked lies on a cycle. Such a
            // cycle cannot be ranked, so construction fails.
            if (!visiting.Add(node)) {
                throw new InvalidOperationException("The recipes go round in a circle at " + node.Id + ".");
            }
            int rank = 0;
            foreach (Node input in node.Deps) {
                rank = Math.Max(rank, RankOf(input, visiting) + 1);
            }
            visiting.Remove(node);
            node.Rank = rank;
            return rank;
        }

        private bool IsGrid(Node node) {
            return GridBands[node.Band];
        }

        // ------------------------------------------------------------------ sizes

        private void Size() {
            foreach (Node node in _nodeList) {
                if (!node.IsProcess) {
                    node.Width = ItemWidth;
                    node.Height = ItemHeight;
                    continue;
                }
                node.Width = ProcessWidth;
                // Chips wrap into rows below the head; the box is also tall enough for its ports.
                float rowWidth = 0f;
                int row = 0;
                foreach (Chip chip in node.ChipList) {
                    // A chip starts a new row when it would take the row past 200. The rowWidth
                    // check keeps a chip wider than 200 alone on its row instead of leaving an
                    // empty row above it. Each chip adds 5 for the gap after it: chips of 90, 90
                    // and 90 fill 95, then 190, and the third moves to row 1.
                    if (rowWidth > 0f && rowWidth + chip.Width > 200f) {
                        rowWidth = 0f;
                        row++;
                    }
                    chip.Row = row;
                    rowWidth += chip.Width + 5f;
                }
                int rows = node.ChipList.Count > 0 ? row + 1 : 0;
                // Two chip rows take 27 + 22 + 10 = 59 under the 48 head, 107 in all. With no
                // chips, the head gets 4 extra. The port term allows 14 per wire on the busier
                // side, so 5 inputs need 84.
                float chips = rows > 0 ? (rows - 1) * ChipRowStep + ChipHeight + 10f : 4f;
                node.Height = Mathf.Max(ProcessTitleHeight + chips, 14f * Mathf.Max(node.Ins.Count, node.Outs.Count) + 14f);
            }
        }

        /// <summary>
        /// Gives the file index used to order boxes. For a process it is the index of its own
        /// recipe. For an item it is the first recipe that makes or uses it. An item no recipe
        /// touches gets -1 and sorts first.
        /// </summary>
        private int RecipeIndex(Node node) {
            if (node.IsProcess) {
                return IndexOf(node.Recipe);
            }
            for (int i = 0; i < _recipes.Count; i++) {
                bool makes = _recipes[i].Outputs.Any(stack => stack.Item == node.Item);
                bool uses = _recipes[i].Inputs.Any(stack => stack.Item == node.Item);
                if (makes || uses) {
                    return i;
                }
            }
            return -1;
        }

        private int IndexOf(Recipe recipe) {
            for (int i = 0; i < _recipes.Count; i++) {
                if (ReferenceEquals(_recipes[i], recipe)) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Only neighbours in the same band count. Wires that cross bands have no effect on
        /// ordering or spacing.
        /// </summary>
        private static IEnumerable<Node> InBand(IEnumerable<Edge> edges, Func<Edge, Node> other, Node node) {
            return edges.Select(other).Where(m => m.Band == node.Band);
        }

        private IEnumerable<Node> NeighboursIn(Node node) => InBand(node.Ins, edge => edge.From, node);
        private IEnumerable<Node> NeighboursOut(Node node) => InBand(node.Outs, edge => edge.To, node);

        /// <summary>
        /// Orders the boxes down each band's columns by barycentre sweeps, alternately down
        /// and up the ranks, then spaces them: stacked in order, pulled toward their
        /// neighbours and repacked, and a box fed from a single box lined up with it where
        /// the column allows. Each band then starts at zero.
        /// </summary>
        private void OrderBands() {
            // Grid bands have their own layout, so only the other nodes decide how many columns
            // there are.
            _maxRank = _nodeList.Where(n => !IsGrid(n)).Max(n => n.Rank);
            for (int band = 0; band < _bands.Count; band++) {
                if (GridBands[band]) {
                    continue;
                }
                List<Node>[] columns = new List<Node>[_maxRank + 1];
                for (int r = 0; r <= _maxRank; r++) {
                    columns[r] = _nodeList.Where(n => n.Band == band && n.Rank == r).ToList();
                }
                Dictionary<Node, int> position = new Dictionary<Node, int>();
                for (int r = 0; r <= _maxRank; r++) {
                    // File order is the starting order and also the tie-break in every sweep, so
                    // ties are settled the same way each time.
                    columns[r] = columns[r].OrderBy(RecipeIndex).ToList();
                    for (int j = 0; j < columns[r].Count; j++) {
                        position[columns[r][j]] = j;
                    }
                }
                for (int sweep = 0; sweep < 24; sweep++) {
                    bool down = sweep % 2 == 0;
                    for (int step = 0; step <= _maxRank; step++) {
                        int r = down ? step : _maxRank - step;
                        foreach (Node node in columns[r]) {
                            List<Node> neighbours = (down ? NeighboursIn(node) : NeighboursOut(node)).ToList();
                            // Even sweeps go down the ranks and average the positions of same-band
                            // inputs. Odd sweeps go up the ranks and use outputs. A box with no
                            // such neighbour keeps its current position as its sort key.
                            node.Barycentre = neighbours.Count > 0 ? (float)neighbours.Average(m => position[m]) : position[node];
                        }
                        columns[r] = columns[r].OrderBy(n => n.Barycentre).ThenBy(RecipeIndex).ToList();
                        for (int j = 0; j < columns[r].Count; j++) {
                            position[columns[r][j]] = j;
                        }
                    }
                }
                // Each column stacked in its order.
                foreach (List<Node> column in columns) {
                    float y = 0f;
                    foreach (Node node in column) {
                        node.Y = y;
                        y += node.Height + RowGap;
                    }
                }
                // Every box pulled halfway toward the middle of its neighbours, column by
                // column in alternating direction, and the column repacked after each.
                for (int pass = 0; pass < 60; pass++) {
                    // LINQ's Reverse yields the columns backwards without changing the array.
                    foreach (List<Node> column in pass % 2 == 0 ? columns : columns.Reverse()) {
                        foreach (Node node in column) {
                            List<Node> neighbours = NeighboursIn(node).Concat(NeighboursOut(node)).ToList();
                            if (neighbours.Count > 0) {
                                float pulled = neighbours.Average(m => m.CentreY) - node.Height / 2f;
                                // Moves the box half a step each pass. A box at 0 whose
                                // neighbours' middle asks for 40 moves to 20.
                                node.Y = (node.Y + pulled) / 2f;
                            }
                        }
                        Pack(column);
                    }
                }
                // A box fed from a single box that feeds nothing else in the band moves level
                // with it where its neighbours in the column leave room.
                for (int pass = 0; pass < 3; pass++) {
                    foreach (List<Node> column in columns) {
                        for (int i = 0; i < column.Count; i++) {
                            Node node = column[i];
                            List<Node> from = NeighboursIn(node).ToList();
                            // The source must have exactly one wire into this band. The alignment
                            // therefore never pulls several of one source's targets onto the same
                            // height.
                            if (from.Count != 1 || from[0].Outs.Count(edge => edge.To.Band == node.Band) != 1) {
                                continue;
                            }
                            float y = from[0].Y + from[0].Height / 2f - node.Height / 2f;
                            // Bounds come from the boxes above and below in the column, gap
                            // included. The first and last boxes have no bound on their open side.
                            float up = i > 0 ? column[i - 1].Y + column[i - 1].Height + RowGap : float.NegativeInfinity;
                            float down = i < column.Count - 1 ? column[i + 1].Y - node.Height - RowGap : float.PositiveInfinity;
                            if (y >= up && y <= down) {
                                node.Y = y;
                            }
                        }
                    }
                }
                List<Node> placed = _nodeList.Where(n => n.Band == band).ToList();
                if (placed.Count > 0) {
                    // Pulling can move boxes to negative heights. The band is shifted so its
                    // highest box sits at 0.
                    float shift = placed.Min(n => n.Y);
                    foreach (Node node in placed) {
                        node.Y -= shift;
                    }
                }
            }
        }

        /// <summary>
        /// Pushes boxes apart by at least RowGap while keeping them near where they were. One pass
        /// pushes down from the top, another pushes up from the bottom, and each box takes the
        /// middle of the two. For heights 40 with Ys 0 and 10, the tops are 0 and 56 and the
        /// bottoms −46 and 10. The boxes land at −23 and 33, exactly 16 apart.
        /// </summary>
        private static void Pack(List<Node> column) {
            int count = column.Count;
            if (count == 0) {
                return;
            }
            float[] top = new float[count];
            float[] bottom = new float[count];
            for (int i = 0; i < count; i++) {
                top[i] = bottom[i] = column[i].Y;
            }
            for (int i = 1; i < count; i++) {
                top[i] = Mathf.Max(top[i], top[i - 1] + column[i - 1].Height + RowGap);
            }
            for (int i = count - 2; i >= 0; i--) {
                bottom[i] = Mathf.Min(bottom[i], bottom[i + 1] - column[i].Height - RowGap);
            }
            for (int i = 0; i < count; i++) {
                column[i].Y = (top[i] + bottom[i]) / 2f;
            }
            // And again, going down, so no box comes closer to the one above than the gap.
            for (int i = 1; i < count; i++) {
                column[i].Y = Mathf.Max(column[i].Y, column[i - 1].Y + column[i - 1].Height + RowGap);
            }
        }

        // ------------------------------------------------------------------ geometry

        /// <summary>
        /// Places the bands and their boxes, sends every wire that spans more than one column
        /// gap through a corridor track between bands, gives each wire its own track in the
        /// column gaps it runs down, lays out the grid bands and collects every wire's points.
        /// </summary>
        private void Route() {
            Dictionary<int, List<Edge>> corridorRuns = new Dictionary<int, List<Edge>>();
            foreach (Edge edge in _edges) {
                if (IsGrid(edge.From) || IsGrid(edge.To)) {
                    edge.Grid = true;
                    continue;
                }
                // Gap r lies right of column r. A wire from rank 2 to rank 5 has G1 = 2 and G2 =
                // 4: it drops in gap 2, runs along a corridor, then drops again in gap 4. Ranks
                // rise along every edge, so G2 never falls below G1. When G2 equals G1 the columns
                // are adjacent and a single drop is enough.
                edge.G1 = edge.From.Rank;
                edge.G2 = edge.To.Rank - 1;
                if (edge.G2 <= edge.G1) {
                    continue;
                }
                // The corridor above the target's band, or below it when the wire comes from
                // a band further down.
                edge.Corridor = edge.From.Band < edge.To.Band ? edge.To.Band : edge.To.Band + 1;
                if (!corridorRuns.TryGetValue(edge.Corridor, out List<Edge> run)) {
                    corridorRuns[edge.Corridor] = run = new List<Edge>();
                }
                run.Add(edge);
            }
            Dictionary<int, int> corridorTracks = new Dictionary<int, int>();
            foreach (KeyValuePair<int, List<Edge>> corridor in corridorRuns) {
                List<int> ends = new List<int>();
                // This is first-fit interval packing. Runs are sorted by their first gap, longer
                // runs first, and each takes the first track whose last run ended before it
                // starts. Runs that share even one gap therefore never share a track.
                foreach (Edge edge in corridor.Value.OrderBy(e => e.G1).ThenByDescending(e => e.G2)) {
                    int track = ends.FindIndex(end => end < edge.G1);
                    if (track < 0) {
                        track = ends.Count;
                        ends.Add(0);
                    }
                    ends[track] = edge.G2;
                    edge.CorridorTrack = track;
                }
                corridorTracks[corridor.Key] = ends.Count;
            }
            Dictionary<int, float> corridorTop = new Dictionary<int, float>();
            float top = _top;
            int topGrid = -1;
            for (int i = 0; i < _bands.Count; i++) {
                if (i > 0) {
                    corridorTop[i] = top;
                    int tracks = corridorTracks.TryGetValue(i, out int n) ? n : 0;
                    // A corridor with 3 tracks is 14 + 27 + 6 = 47 high. A corridor with no tracks
                    // is just a ChipHeight gap.
                    top += tracks > 0 ? 14f + tracks * Track + 6f : ChipHeight;
                }
                // The first grid band ends this pass. Grid bands are laid out further down, once
                // the page width is known, because their column count depends on it.
                if (_bands[i].Grid) {
                    _bands[i].Top = top;
                    topGrid = i;
                    break;
                }
                List<Node> column = _nodeList.Where(n => n.Band == i).ToList();
                float bottom = column.Count > 0 ? column.Max(n => n.Y + n.Height) : 0f;
                _bands[i].Top = top;
                // The band holds its label above its boxes and a pad below them.
                _bands[i].Height = BandLabel + bottom + BandPad;
                foreach (Node node in column) {
                    node.Y += top + BandLabel;
                }
                top += BandLabel + bottom + BandPad;
            }
            // Each box's wires spread down its side, in the order of the heights they come
            // from or go to.
            foreach (Node node in _nodeList) {
                if (IsGrid(node)) {
                    continue;
                }
                // Ports are ordered by the height of the wire's other end, or by the corridor
                // level for corridor wires. This keeps the wires at one box from crossing on their
                // way in or out.
                PlacePorts(node, node.Ins.Where(e => !e.Grid).OrderBy(e => e.Corridor >= 0 ? CorridorHeight(e) : e.From.CentreY), true);
                PlacePorts(node, node.Outs.Where(e => !e.Grid).OrderBy(e => e.Corridor >= 0 ? CorridorHeight(e) : e.To.CentreY), false);
            }
            // One list per gap between columns. There is at least one list, so a layout with a
            // single column still has an array to index.
            List<Segment>[] order = new List<Segment>[Math.Max(1, _maxRank)];
            for (int i = 0; i < order.Length; i++) {
                order[i] = new List<Segment>();
            }
            foreach (Edge edge in _edges) {
                if (edge.Grid) {
                    continue;
                }
                if (edge.Corridor < 0) {
                    // A wire that stays level needs no track.
                    if (Mathf.Abs(edge.Ys - edge.Yt) > 0.5f) {
                        order[edge.G1].Add(new Segment(edge, SegmentPart.Single, edge.Ys, edge.Yt));
                    } else {
                        // Snapping Yt to Ys and leaving Vx as NaN makes the wire a straight
                        // two-point line.
                        edge.Yt = edge.Ys;
                    }
                    continue;
                }
                float corridorLevel = CorridorHeight(edge);
                order[edge.G1].Add(new Segment(edge, SegmentPart.First, edge.Ys, corridorLevel));
                order[edge.G2].Add(new Segment(edge, SegmentPart.Second, corridorLevel, edge.Yt));
            }
            // Runs down the same column gap that overlap in height get different tracks.
            int[] columnTracks = new int[order.Length];
            for (int r = 0; r < order.Length; r++) {
                List<float> ends = new List<float>();
                foreach (Segment segment in order[r].OrderBy(s => s.Low)) {
                    // Uses the same first-fit packing as the corridors, on the padded heights. The
                    // number of tracks in gap r sets that gap's width below.
                    int track = ends.FindIndex(end => end < segment.Low);
                    if (track < 0) {
                        track = ends.Count;
                        ends.Add(0f);
                    }
                    ends[track] = segment.High;
                    segment.Track = track;
                }
                columnTracks[r] = ends.Count;
            }
            float[] columnLeft = new float[_maxRank + 1];
            float[] outLeft = new float[Math.Max(1, _maxRank)];
            // The left margin is ItemHeight. Even ranks get item-width columns and odd ranks get
            // process-width ones.
            float left = ItemHeight;
            for (int r = 0; r <= _maxRank; r++) {
                columnLeft[r] = left;
                left += r % 2 == 0 ? ItemWidth : ProcessWidth;
                if (r < _maxRank) {
                    outLeft[r] = left;
                    // A gap is the exit zone plus its tracks plus the entry zone, less one track.
                    // Two tracks give 30 + 18 + 34 − 9 = 73. An empty gap counts as one track,
                    // which gives 55.
                    left += ExitZone + Mathf.Max(1, columnTracks[r]) * Track + EntryZone - Track;
                }
            }
            Width = left + BandPad + Margin;
            // Boxes centred in their columns.
            foreach (Node node in _nodeList) {
                if (!IsGrid(node)) {
                    // Centres the box in the column width for its rank's parity, which may differ
                    // from the box's own width.
                    node.X = columnLeft[node.Rank] + ((node.Rank % 2 == 0 ? ItemWidth : ProcessWidth) - node.Width) / 2f;
                }
            }
            for (int r = 0; r < order.Length; r++) {
                foreach (Segment segment in order[r]) {
                    // Track t of gap r runs 30 + 9t to the right of the gap's left edge.
                    float x = outLeft[r] + ExitZone + segment.Track * Track;
                    switch (segment.Part) {
                        case SegmentPart.Single: segment.Edge.Vx = x; break;
                        case SegmentPart.First: segment.Edge.V1x = x; break;
                        default: segment.Edge.V2x = x; break;
                    }
                }
            }
            // Grid bands, top down: each recipe with its product beside it, in as many
            // columns as the page width allows.
            int band2 = Math.Max(0, topGrid);
            while (topGrid >= 0 && band2 < _bands.Count) {
                float gridTop = _bands[band2].Top;
                List<Node> grids = _nodeList.Where(n => n.Band == band2 && n.IsProcess)
                    .OrderBy(RecipeIndex).ToList();
                // With a Width of 2000, room is 1920 and (1920 + 36) / 536 gives 3 columns. They
                // step (1920 − 500) / 2 = 710 apart.
                float room = Width - ProcessTitleHeight - ChipPadding;
                int columns = Mathf.Max(1, Mathf.FloorToInt((room + 36f) / (ProcessWidth + 320f)));
                float columnStep = (room - 500f) / Mathf.Max(1, columns - 1);
                float rowTop = gridTop + BandLabel;
                float rowHeight = 0f;
                for (int i = 0; i < grids.Count; i++) {
                    if (i % columns == 0 && i > 0) {
                        rowTop += rowHeight + RowGap;
                        rowHeight = 0f;
                    }
                    Node process = grids[i];
                    // Only a recipe's first product is placed beside it. The product sits 48 right
                    // of the process box and is centred on it vertically.
                    Node product = process.Outs[0].To;
                    process.X = ItemHeight + i % columns * (columns > 1 ? columnStep : 0f);
                    process.Y = rowTop;
                    product.X = process.X + ProcessWidth + ProcessTitleHeight;
                    product.Y = rowTop + (process.Height - product.Height) / 2f;
                    rowHeight = Mathf.Max(rowHeight, process.Height);
                    // A grid wire runs level at the product's middle, starting from the process's
                    // right edge.
                    process.Outs[0].Ys = process.Outs[0].Yt = product.CentreY;
                }
                _bands[band2].Height = rowTop + rowHeight + RowGap - gridTop;
                // The next band starts a gap below this one.
                top = gridTop + _bands[band2].Height;
                // Each later band starts ChipHeight below the one before. No corridor space is
                // added here because grid wires never take one.
                if (band2 < _bands.Count - 1) {
                    top += ChipHeight;
                    _bands[band2 + 1].Top = top;
                }
                band2++;
            }
            Height = top + Margin;
            // Each wire's points, from the source's right edge to the target's left edge.
            foreach (Edge edge in _edges) {
                float nodeRight = edge.From.X + edge.From.Width;
                float boxLeft = edge.To.X - 1f;
                List<Vector2> list = edge.PointList;
                list.Clear();
                list.Add(new Vector2(nodeRight, edge.Ys));
                if (!edge.Grid && edge.Corridor < 0 && !float.IsNaN(edge.Vx)) {
                    list.Add(new Vector2(edge.Vx, edge.Ys));
                    list.Add(new Vector2(edge.Vx, edge.Yt));
                } else if (!edge.Grid && edge.Corridor >= 0) {
                    float height = CorridorHeight(edge);
                    list.Add(new Vector2(edge.V1x, edge.Ys));
                    list.Add(new Vector2(edge.V1x, height));
                    list.Add(new Vector2(edge.V2x, height));
                    list.Add(new Vector2(edge.V2x, edge.Yt));
                }
                list.Add(new Vector2(boxLeft, edge.Yt));
            }

            // Track t of a corridor lies 14 + 9t below the corridor's top, which matches the 14
            // added to its height in the band loop.
            float CorridorHeight(Edge edge) {
                return corridorTop[edge.Corridor] + 14f + edge.CorridorTrack * Track;
            }
        }

        /// <summary>
        /// Spreads a box's wires evenly down its side, inset from its top and bottom, or puts
        /// a single wire at its middle.
        /// </summary>
        private static void PlacePorts(Node node, IEnumerable<Edge> edges, bool incoming) {
            List<Edge> list = edges.ToList();
            int count = list.Count;
            float stand = node.IsProcess ? 11f : 9f;
            for (int i = 0; i < count; i++) {
                // Wires are spread from stand below the top to stand above the bottom. On a
                // 40-high item with 3 wires, they sit at 9, 20 and 31 from its top. A single wire
                // sits at the middle.
                float y = count == 1 ? node.CentreY
                    : node.Y + stand + (node.Height - 2f * stand) * i / (count - 1);
                if (incoming) {
                    list[i].Yt = y;
                } else {
                    list[i].Ys = y;
                }
            }
        }
    }
}
