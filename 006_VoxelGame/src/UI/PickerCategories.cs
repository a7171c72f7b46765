/*
 * Sorts each item type of the game content into one picker tab and lists the items a tab shows. Of
 * decides an item's tab by checks in a fixed order: tool, placed block, block traits, then recipe
 * outputs. Filter runs Of for each item type and keeps the items whose folded name contains the
 * folded search text. KeyOf gives each tab's label key.
 */
using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;

namespace VoxelGame.UI
{
    /// <summary>The picker's category tabs.</summary>
    public static class PickerCategories
    {
        /// <summary>The tabs, in the order they are shown.</summary>
        public static readonly PickerCategory[] Tabs =
        {
            PickerCategory.All,
            PickerCategory.Nature,
            PickerCategory.Building,
            PickerCategory.Machines,
            PickerCategory.Materials,
            PickerCategory.Tools,
        };

        /// <summary>The category an item belongs to, from the content alone.</summary>
        public static PickerCategory Of(GameContent content, ItemId item)
        {
            // Checked first, so a tool stays in Tools even if it also places a block or is
            // crafted.
            if (content.Items.ToolOf(item) != null)
                return PickerCategory.Tools;

            // An item whose placed block is Air goes to Materials, so every check below sees only
            // items that place a real block.
            var block = content.Items.PlacedBlock(item);
            if (block == VoxelGame.Core.World.BlockId.Air)
                return PickerCategory.Materials;

            // Machines, blocks with container slots, and chests all share the Machines tab.
            if (content.Blocks.MachineTypeOf(block) != null || content.Blocks.ContainerSlotsOf(block) > 0
                || block == VoxelGame.Core.World.BlockId.Chest)
                return PickerCategory.Machines;

            // Stair-shaped blocks go to Building before any recipe is looked at.
            if (content.Blocks.ShapeOf(block) == VoxelGame.Core.World.BlockShape.Stairs)
                return PickerCategory.Building;

            // made means the item is some recipe's first output, and byProduct means it is a later
            // output. Every recipe is scanned, so both flags can be set.
            bool made = false, byProduct = false;
            foreach (var recipe in content.Recipes.Recipes)
                for (var i = 0; i < recipe.Outputs.Count; i++)
                    if (recipe.Outputs[i].Item == item)
                    {
                        if (i == 0) made = true; else byProduct = true;
                    }

            // A block that no recipe outputs first is Nature, unless it comes out as a by-product
            // somewhere, which makes it Materials.
            if (!made) return byProduct ? PickerCategory.Materials : PickerCategory.Nature;

            // Being a first output wins, even if another recipe also yields the item as a
            // by-product.
            return PickerCategory.Building;
        }

        /// <summary>The readable items of a tab, filtered by the search text.</summary>
        public static List<ItemId> Filter(GameContent content, PickerCategory tab, string search,
            Func<ItemId, string> nameOf)
        {
            // A null search counts as empty. The query is folded once, and each name is folded the
            // same way before the ordinal match.
            var query = Texts.Fold(search ?? string.Empty).Trim();
            var items = new List<ItemId>();
            foreach (var type in content.Items.Types)
            {
                // All skips the category test, so it lists every item type.
                if (tab != PickerCategory.All && Of(content, type.Id) != tab) continue;
                if (query.Length > 0 && Texts.Fold(nameOf(type.Id)).IndexOf(query, StringComparison.Ordinal) < 0)
                    continue;
                items.Add(type.Id);
            }
            return items;
        }

        /// <summary>The locale key of a tab's label.</summary>
        public static string KeyOf(PickerCategory tab)
        {
            switch (tab)
            {
                case PickerCategory.Nature: return "inventory.picker_tab.nature";
                case PickerCategory.Building: return "inventory.picker_tab.building";
                case PickerCategory.Machines: return "inventory.picker_tab.machines";
                case PickerCategory.Materials: return "inventory.picker_tab.materials";
                case PickerCategory.Tools: return "inventory.picker_tab.tools";
                // All and any unlisted value share the all label.
                default: return "inventory.picker_tab.all";
            }
        }
    }
}
