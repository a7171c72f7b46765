using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Looks;
using VoxelGame.Core.World;
using UnityEngine;

namespace VoxelGame.UI
{
    /// <summary>The tree's coat of paint: a colour per ingredient (its swatch) and per
    /// maker class, read off the slab palette in <see cref="UiPalette"/>, a fixed swatch
    /// table and the block swatches the world already renders. Every ingredient colour is
    /// brought <see cref="OnDark"/> before it is returned, so every swatch sits clearly on
    /// the near-black band.</summary>
    public static class RecipeTreeStyle
    {
        // --- LINES & GROUND ----------------------------------------------------------------
        /// <summary>The band itself: deep, quiet blue-black the diagram rests on.</summary>
        public static readonly Color BandGround = new Color32(18, 24, 33, 255);

        /// <summary>The painted panel behind one box: <see cref="UiPalette.Control"/>.</summary>
        public static readonly Color BoxFill = UiPalette.Control;

        /// <summary>The hover veil: <see cref="UiPalette.ElectricCyan"/> at ten percent over
        /// the box.</summary>
        public static readonly Color HoverVeil = new(UiPalette.ElectricCyan.r, UiPalette.ElectricCyan.g,
            UiPalette.ElectricCyan.b, 0.1f);

        /// <summary>A connector that pays out: copper.</summary>
        public static readonly Color Up = UiPalette.CopperOrange;

        /// <summary>A connector that goes in: aqua.</summary>
        public static readonly Color Down = UiPalette.ElectricCyan;

        /// <summary>Every connector: a slate grey that reads on the band and on the box
        /// alike.</summary>
        public static readonly Color Line = new Color32(75, 85, 99, 255);

        // --- LOOK UP -----------------------------------------------------------------------
        /// <summary>An ingredient's swatch on the dark band: the table entry, the first
        /// member of a group, the placed block's colour or the item look's pick, set
        /// OnDark.</summary>
        public static Color ColorOf(ItemId item, GameContent content) => OnDark(MarkOf(item, content));

        /// <summary>A maker class's hue: one identifying tint per class (the hand, the heat,
        /// the water, the air); anything else keeps the steel grey.</summary>
        public static Color ColorOf(RecipeTreeLayout.MakerClass maker) => maker switch
        {
            RecipeTreeLayout.MakerClass.Hand => Hex("#C9CDD3"),
            RecipeTreeLayout.MakerClass.Heat => UiPalette.CopperOrange,
            RecipeTreeLayout.MakerClass.Water => Hex("#26A9BC"),
            RecipeTreeLayout.MakerClass.Air => Hex("#84A668"),
            _ => UiPalette.SteelGray,
        };

        /// <summary>Caps the saturation and lifts the brightness so a swatch reads on the
        /// near-black band.</summary>
        private static Color OnDark(Color color)
        {
            // Hue is kept and only saturation and brightness move, so a swatch keeps its identity.
            // Colours already at or under 0.65 saturation and at or over 0.62 value come back as
            // they went in.
            Color.RGBToHSV(color, out var hue, out var saturation, out var value);
            // Example: coal #2b2b2e has value 46/255 ≈ 0.18 and is lifted to 0.62, a mid grey.
            // Malachite concentrate #1f7a55 has saturation ≈ 0.75 and value ≈ 0.48 and becomes
            // 0.65 and 0.62. HSVToRGB returns alpha 1, so any alpha in the raw swatch is dropped.
            return Color.HSVToRGB(hue, Mathf.Min(saturation, 0.65f), Mathf.Max(value, 0.62f));
        }

        /// <summary>A hex string's colour, or magenta for a miss: a typo in the palette
        /// stays loud instead of swatching black.</summary>
        private static Color Hex(string hex) => ColorUtility.TryParseHtmlString(hex, out var color)
            ? color : Color.magenta;

        /// <summary>The snake-case id the swatch table is keyed by.</summary>
        public static string KeyOf(ItemId item) => Snake(item.ToString());

        /// <summary>
        /// Puts an underscore before every capital but the first and lowercases everything:
        /// "CopperIngot" gives "copper_ingot". A run of capitals is split letter by letter ("AB"
        /// gives "a_b"), digits are not split, and an empty name gives an empty key.
        /// </summary>
        private static string Snake(string name)
        {
            // The extra 4 is only a starting capacity; the builder grows past it for names with
            // more capitals.
            var snake = new System.Text.StringBuilder(name.Length + 4);
            for (var i = 0; i < name.Length; i++)
            {
                // The i > 0 test keeps a leading capital from producing a leading underscore.
                if (char.IsUpper(name[i]) && i > 0) snake.Append('_');
                // Invariant lowering keeps the keys the same under every culture, so they match
                // the table's ASCII keys.
                snake.Append(char.ToLowerInvariant(name[i]));
            }

            return snake.ToString();
        }

        // --- THE PALETTE CHOICES -----------------------------------------------------------

        /// <summary>An item's raw swatch: the table entry first, then a group's first member,
        /// then the colour of the block it places, then its item look, else steel grey.</summary>
        private static Color MarkOf(ItemId item, GameContent content)
        {
            // The table outranks every other source, group aliases included, so an entry here
            // overrides the block and look colours.
            if (Marks.TryGetValue(KeyOf(item), out var made)) return made;
            // A group takes the swatch of its first member, found by the same lookup order. A
            // first member that is itself a group recurses again.
            if (ItemGroups.IsGroup(item)) return MarkOf(ItemGroups.MembersOf(item)[0], content);
            // With no content the block lookup is skipped and the item look or steel grey decides.
            var block = content?.Items.PlacedBlock(item) ?? BlockId.Empty;
            // The first default appearance with this block id wins, and its Plus face colour is
            // used. With no match the lookup falls through to the item look.
            if (block != BlockId.Empty)
                foreach (var visual in BlockAppearance.Defaults)
                    if (visual.Id == block) return visual.GetColor(BlockFace.Plus);
            // Steel grey is the last resort, and like every other result it still passes through
            // OnDark.
            return ItemLooks.TryGet(item, out var look) ? look.SwatchColor : UiPalette.SteelGray;
        }

        /// <summary>The fixed swatch per item id.</summary>
        private static readonly Dictionary<string, Color> Marks = new()
        {
            // Raw materials.
            ["wood"] = Hex("#8a5a32"), ["leaves"] = Hex("#4f8a34"),
            ["stone"] = Hex("#7d8287"), ["sand"] = Hex("#c9ae5c"),
            ["clay"] = Hex("#7a8894"), ["limestone"] = Hex("#a89f80"),
            ["coal"] = Hex("#2b2b2e"), ["malachite"] = Hex("#2f9e6e"),
            ["hematite"] = Hex("#8e3b26"),
            // Worked materials and intermediates.
            ["beam"] = Hex("#b0804c"), ["brick"] = Hex("#a9503a"),
            ["charcoal"] = Hex("#3d3631"), ["coke"] = Hex("#55585c"),
            ["dry_leaves"] = Hex("#9a8240"),
            ["crushed_malachite"] = Hex("#43a87b"), ["malachite_concentrate"] = Hex("#1f7a55"),
            ["raw_copper"] = Hex("#a8653a"), ["copper_ingot"] = Hex("#d27a3e"),
            ["crushed_hematite"] = Hex("#a85a44"), ["hematite_concentrate"] = Hex("#6e2a1c"),
            ["pig_iron"] = Hex("#5b5e63"),
            ["wrought_iron"] = Hex("#6f777e"), ["steel"] = Hex("#5a7ba6"),
            ["tailings"] = Hex("#9c8f74"), ["slag"] = Hex("#3f4448"),
            ["glass"] = Hex("#5fa9b8"),
            // Building blocks and placeables.
            ["timber_panel"] = Hex("#b98a55"), ["brick_wall"] = Hex("#9a4835"),
            ["stone_stairs"] = Hex("#7f8488"),
            ["chest"] = Hex("#9b6a3b"), ["torch"] = Hex("#e08a2e"),
            ["burnt_torch"] = Hex("#5a4a3c"),
            // Stations.
            ["kiln"] = Hex("#8a6a5a"), ["drying_rack"] = Hex("#a88a52"),
            ["crusher"] = Hex("#6f767b"),
            ["washer"] = Hex("#5d8a8f"), ["well"] = Hex("#7a8590"),
            ["shaft_furnace"] = Hex("#9a5a40"), ["refining_furnace"] = Hex("#b0603a"),
            ["blast_furnace"] = Hex("#7a3c2c"), ["finery_forge"] = Hex("#8b4a2e"),
            ["coke_oven"] = Hex("#6b4a3e"), ["cementation_furnace"] = Hex("#a4553f"),
            // Tools, graded by tier.
            ["pickaxe"] = Hex("#7d8287"), ["axe"] = Hex("#7d8287"),
            ["shovel"] = Hex("#7d8287"),
            ["copper_pickaxe"] = Hex("#d27a3e"), ["copper_axe"] = Hex("#d27a3e"),
            ["copper_shovel"] = Hex("#d27a3e"),
            ["iron_pickaxe"] = Hex("#6f777e"), ["iron_axe"] = Hex("#6f777e"),
            ["iron_shovel"] = Hex("#6f777e"),
            ["steel_pickaxe"] = Hex("#5a7ba6"), ["steel_axe"] = Hex("#5a7ba6"),
            ["steel_shovel"] = Hex("#5a7ba6"),
            ["masonry_bench"] = Hex("#8F8F8A"),
            ["stone_block"] = Hex("#8E9094"), ["limestone_block"] = Hex("#BDB495"),
            ["limestone_stairs"] = Hex("#B3AA8C"), ["stone_chippings"] = Hex("#9A9892"),
            ["barrel"] = Hex("#A87C4A"), ["water_barrel"] = Hex("#3A7A98"),
            ["spruce_wood"] = Hex("#9C7A52"),
            // Group aliases.
            ["any_stone"] = Hex("#7d8287"), ["any_wood"] = Hex("#8a5a32"),
            ["any_foliage"] = Hex("#4f8a34"), ["any_coal"] = Hex("#3a3a3e"),
            // Sandstone and shale.
            ["sandstone"] = Hex("#b89a62"), ["shale"] = Hex("#4e535c"),
            ["sandstone_block"] = Hex("#c4a872"), ["sandstone_stairs"] = Hex("#b89a62"),
            ["shale_block"] = Hex("#5a5f68"), ["shale_stairs"] = Hex("#4e535c"),
            // Peat and tar.
            ["peat"] = Hex("#4e3626"), ["dry_peat"] = Hex("#684a32"),
            ["joiner_bench"] = Hex("#c4965f"),
            ["tar"] = Hex("#3a281c"), ["tar_torch"] = Hex("#8a5a34"),
            // Water-driven machinery.
            ["angle_gear"] = Hex("#96703f"), ["stamp_mill"] = Hex("#8c643e"),
            ["sawmill"] = Hex("#9c7246"), ["water_wheel"] = Hex("#845e3a"),
            ["smithy"] = Hex("#7c4638"),
            // Iron parts.
            ["iron_fittings"] = Hex("#646b72"),
            ["iron_plate"] = Hex("#79818a"), ["iron_shaft"] = Hex("#6a737c"),
            ["iron_gear"] = Hex("#5f666e"),
        };
    }
}
