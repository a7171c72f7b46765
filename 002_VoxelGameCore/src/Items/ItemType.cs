using VoxelGame.Core.Localization;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Items
{
    /// <summary>
    /// One kind of item.
    ///
    /// An item either places a block or is a tool — never both. Non-placeable items (ores,
    /// debris, coal, wood) only matter as crafting material; tools carry a ToolType and
    /// wear out instead of stacking.
    /// </summary>
    public sealed class ItemType
    {
        /// <summary>
        /// This is separate from Inventory.DefaultMaxStackSize; a slot holds the smaller of the two
        /// limits.
        /// </summary>
        public const int DefaultMaxStack = 100;

        /// <summary>
        /// A placesBlock of Air means the item places nothing.
        /// </summary>
        public ItemType(ItemId id, BlockId placesBlock = BlockId.Air, int maxStack = DefaultMaxStack, ToolType tool = null, int fuelTicks = 0)
        {
            if (maxStack < 1)
            {
                throw new System.ArgumentOutOfRangeException(nameof(maxStack), "A slot must hold at least one.");
            }

            // A fuelTicks of 0 means the item is not a fuel.
            if (fuelTicks < 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(fuelTicks));
            }

            FuelTicks = fuelTicks;

            if (tool != null && placesBlock != BlockId.Air)
            {
                throw new System.ArgumentException($"Tool {id} must not place a block.", nameof(tool));
            }

            Id = id;
            // The key comes from the id's name. IronOre gives "item.iron_ore".
            NameKey = TextKeys.Item(id);
            PlacesBlock = placesBlock;
            Tool = tool;
            // Tools are capped at 1 whatever maxStack says. maxStack is still validated first, so
            // a tool given 0 throws.
            MaxStack = tool != null ? 1 : maxStack;
        }

        /// <summary>The tool profile; null for non-tools.</summary>
        public ToolType Tool { get; }

        /// <summary>How long one of this burns when a furnace uses it as fuel. 0 is not a fuel.</summary>
        public int FuelTicks { get; }

        /// <summary>How many of this fit on one slot: 1 for tools, the given size for everything else.</summary>
        public int MaxStack { get; }
        public ItemId Id { get; }

        /// <summary>The localization key of this item's display name: never the name itself.</summary>
        public string NameKey { get; }
        public BlockId PlacesBlock { get; }
    }
}
