/*
 * Supplies the colors for drawing a recipe tree in Unity: fixed surface colors, a table of hex
 * marks keyed by snake_case item names, and a tag color for each maker class. An item's color is
 * found by turning its enum name into a snake_case key, looking that key up in the table, and
 * passing the hit through an HSV adjustment. A miss uses steel gray, which goes through the same
 * adjustment. The hex strings are parsed once, while the static fields initialize, and any string
 * that fails to parse becomes magenta. Every field is static readonly, and no method changes the
 * table after initialization.
 */
using UnityEngine;
using VoxelGame.Core.Items;

namespace VoxelGame.UI
{
    /// <summary>
    /// The recipe tree's colors: per-item marks, maker-class tag colors and the tree's
    /// surface colors. Item marks are adjusted for the dark surface by <c>OnDark</c>
    /// (saturation capped at 65%, value floored at 62%).
    /// </summary>
    public static class RecipeTreeStyle
    {
        /// <summary>Background behind the tree.</summary>
        public static readonly Color BandGround = new Color32(0x12, 0x18, 0x21, 0xFF);

        /// <summary>A resting cell's fill.</summary>
        public static readonly Color BoxFill = UiPalette.Control;

        /// <summary>Copper fill band.</summary>
        public static readonly Color Up = UiPalette.CopperOrange;

        /// <summary>Cyan fill band.</summary>
        public static readonly Color Down = UiPalette.ElectricCyan;

        /// <summary>The slate color of the tree's lines and outlines.</summary>
        public static readonly Color Line = new Color32(0x4B, 0x55, 0x63, 0xFF);

        /// <summary>The cyan wash over a hovered cell.</summary>
        public static readonly Color HoverVeil =
            new Color(UiPalette.ElectricCyan.r, UiPalette.ElectricCyan.g, UiPalette.ElectricCyan.b, 0.1f);

        /// <summary>Base marks per item key, before <c>OnDark</c>.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, Color> Marks =
            new System.Collections.Generic.Dictionary<string, Color>
            {
                ["wood"] = Hex("#8a5a32"),
                ["leaves"] = Hex("#4f8a34"),
                ["stone"] = Hex("#7d8287"),
                ["sand"] = Hex("#c9ae5c"),
                ["clay"] = Hex("#7a8894"),
                ["limestone"] = Hex("#a89f80"),
                ["coal"] = Hex("#2b2b2e"),
                ["malachite"] = Hex("#2f9e6e"),
                ["hematite"] = Hex("#8e3b26"),
                ["beam"] = Hex("#b0804c"),
                ["brick"] = Hex("#a9503a"),
                ["charcoal"] = Hex("#3d3631"),
                ["coke"] = Hex("#55585c"),
                ["dry_leaves"] = Hex("#9a8240"),
                ["crushed_malachite"] = Hex("#43a87b"),
                ["malachite_concentrate"] = Hex("#1f7a55"),
                ["raw_copper"] = Hex("#a8653a"),
                ["copper_ingot"] = Hex("#d27a3e"),
                ["crushed_hematite"] = Hex("#a85a44"),
                ["hematite_concentrate"] = Hex("#6e2a1c"),
                ["pig_iron"] = Hex("#5b5e63"),
                ["wrought_iron"] = Hex("#6f777e"),
                ["steel"] = Hex("#5a7ba6"),
                ["tailings"] = Hex("#9c8f74"),
                ["slag"] = Hex("#3f4448"),
                ["glass"] = Hex("#5fa9b8"),
                ["timber_panel"] = Hex("#b98a55"),
                ["brick_wall"] = Hex("#9a4835"),
                ["stone_stairs"] = Hex("#7f8488"),
                ["chest"] = Hex("#9b6a3b"),
                ["torch"] = Hex("#e08a2e"),
                ["burnt_torch"] = Hex("#5a4a3c"),
                ["kiln"] = Hex("#8a6a5a"),
                ["drying_rack"] = Hex("#a88a52"),
                ["crusher"] = Hex("#6f767b"),
                ["washer"] = Hex("#5d8a8f"),
                ["well"] = Hex("#7a8590"),
                ["shaft_furnace"] = Hex("#9a5a40"),
                ["refining_furnace"] = Hex("#b0603a"),
                ["blast_furnace"] = Hex("#7a3c2c"),
                ["finery_forge"] = Hex("#8b4a2e"),
                ["coke_oven"] = Hex("#6b4a3e"),
                ["cementation_furnace"] = Hex("#a4553f"),
                ["pickaxe"] = Hex("#7d8287"),
                ["axe"] = Hex("#7d8287"),
                ["shovel"] = Hex("#7d8287"),
                ["copper_pickaxe"] = Hex("#d27a3e"),
                ["copper_axe"] = Hex("#d27a3e"),
                ["copper_shovel"] = Hex("#d27a3e"),
                ["iron_pickaxe"] = Hex("#6f777e"),
                ["iron_axe"] = Hex("#6f777e"),
                ["iron_shovel"] = Hex("#6f777e"),
                ["steel_pickaxe"] = Hex("#5a7ba6"),
                ["steel_axe"] = Hex("#5a7ba6"),
                ["steel_shovel"] = Hex("#5a7ba6"),
                ["masonry_bench"] = Hex("#8f8f8a"),
                ["stone_block"] = Hex("#8e9094"),
                ["limestone_block"] = Hex("#bdb495"),
                ["limestone_stairs"] = Hex("#b3aa8c"),
                ["stone_chippings"] = Hex("#9a9892"),
                ["barrel"] = Hex("#a87c4a"),
                ["water_barrel"] = Hex("#3a7a98"),
                ["spruce_wood"] = Hex("#9c7a52"),
                ["any_stone"] = Hex("#7d8287"),
                ["any_wood"] = Hex("#8a5a32"),
                ["any_foliage"] = Hex("#4f8a34"),
                ["any_coal"] = Hex("#3a3a3e"),
                ["sandstone"] = Hex("#b89a62"),
                ["shale"] = Hex("#4e535c"),
                ["sandstone_block"] = Hex("#c4a872"),
                ["sandstone_stairs"] = Hex("#b89a62"),
                ["shale_block"] = Hex("#5a5f68"),
                ["shale_stairs"] = Hex("#4e535c"),
                ["peat"] = Hex("#4e3626"),
                ["dry_peat"] = Hex("#684a32"),
                ["joiner_bench"] = Hex("#c4965f"),
                ["tar"] = Hex("#3a281c"),
                ["tar_torch"] = Hex("#8a5a34"),
                ["angle_gear"] = Hex("#96703f"),
                ["stamp_mill"] = Hex("#8c643e"),
                ["sawmill"] = Hex("#9c7246"),
                ["water_wheel"] = Hex("#845e3a"),
                ["smithy"] = Hex("#7c4638"),
                ["iron_fittings"] = Hex("#646b72"),
                ["iron_plate"] = Hex("#79818a"),
                ["iron_shaft"] = Hex("#6a737c"),
                ["iron_gear"] = Hex("#5f666e"),
            };

        /// <summary>The item's mark on the dark surface; unknown items fall back to steel gray.</summary>
        public static Color ColorOf(ItemId item)
        {
            // Because the fallback also goes through OnDark, an unknown item's gray is lifted the
            // same way as a listed mark. The key must match the table exactly, so an enum member
            // whose snake form differs from its table entry also falls back.
            return OnDark(Marks.TryGetValue(KeyOf(item), out var mark) ? mark : UiPalette.SteelGray);
        }

        /// <summary><c>ItemId.WoodenPickaxe</c> → <c>"wooden_pickaxe"</c>.</summary>
        public static string KeyOf(ItemId item)
        {
            // This relies on the enum's ToString giving the member name. An enum value with no
            // named member prints as digits, which never match a table key, so the item gets the
            // fallback color.
            return Snake(item.ToString());
        }

        /// <summary>The tag color of a maker class.</summary>
        public static Color ColorOf(RecipeTreeLayout.MakerClass maker)
        {
            // Unlike item marks, these tag colors are returned as they are, without the OnDark
            // adjustment. Any maker class not listed here, including one added later, gets plain
            // steel gray.
            switch (maker)
            {
                case RecipeTreeLayout.MakerClass.Hand:
                    return new Color32(0xC9, 0xCD, 0xD3, 0xFF);
                case RecipeTreeLayout.MakerClass.Heat:
                    return UiPalette.CopperOrange;
                case RecipeTreeLayout.MakerClass.Water:
                    return new Color32(0x26, 0xA9, 0xBC, 0xFF);
                case RecipeTreeLayout.MakerClass.Air:
                    return new Color32(0x84, 0xA6, 0x68, 0xFF);
                default:
                    return UiPalette.SteelGray;
            }
        }

        private static Color OnDark(Color color)
        {
            // Unity returns hue, saturation and value each in the 0 to 1 range. The input's alpha
            // is not carried into the result.
            Color.RGBToHSV(color, out var hue, out var saturation, out var value);
            // Hue is always kept; saturation can only fall and value can only rise. For coal,
            // #2b2b2e, the value is 46/255 ≈ 0.18, which is raised to 0.62, so coal draws as a mid
            // gray instead of near-black. For #1f7a55, the saturation is (122−31)/122 ≈ 0.75,
            // capped to 0.65, and the value 0.48 is raised to 0.62. For steel, #5a7ba6, the value
            // is ≈0.65 and the saturation ≈0.46, so the color passes through unchanged.
            return Color.HSVToRGB(hue, Mathf.Min(saturation, 0.65f), Mathf.Max(value, 0.62f));
        }

        private static Color Hex(string hex)
        {
            // A malformed table entry therefore shows up as magenta instead of throwing while the
            // static fields are being initialized.
            if (!ColorUtility.TryParseHtmlString(hex, out var color))
                return Color.magenta;
            return color;
        }

        private static string Snake(string name)
        {
            // The extra 4 is only an initial capacity; the builder grows when a name needs more
            // underscores.
            var key = new System.Text.StringBuilder(name.Length + 4);
            for (var i = 0; i < name.Length; i++)
            {
                // Every capital letter after the first starts a new segment, so consecutive
                // capitals split one by one, as in "ABC" → "a_b_c". Digits never start a segment,
                // as in "Tier2Axe" → "tier2_axe". The i > 0 check keeps the key from starting with
                // an underscore. For "WoodenPickaxe", the W at index 0 gets no underscore and the
                // P at index 6 does, which gives "wooden_pickaxe".
                if (char.IsUpper(name[i]) && i > 0)
                    key.Append('_');
                // Invariant lowering keeps the keys the same under every culture setting, so
                // lookups in the table do not depend on the player's locale.
                key.Append(char.ToLowerInvariant(name[i]));
            }
            return key.ToString();
        }
    }
}
