using System;
using System.Collections.Generic;

using VoxelGame.Core.Localization;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Items
{
    /// <summary>
    /// What every ItemId is: what it looks like, whether it is a tool or fuel,
    /// and how much of it someone can carry. One list for the whole game.
    ///
    /// An item this catalog does not describe is simply not in it, and
    /// callers must be ready for that.
    /// </summary>
    public sealed class ItemCatalog
    {
        /// <summary>
        /// Kept in step with _types: every id in the lookup has exactly one entry in the list, and
        /// both are added together.
        /// </summary>
        private readonly Dictionary<ItemId, ItemType> _lookup = new Dictionary<ItemId, ItemType>();
        private readonly List<ItemType> _types = new List<ItemType>();

        /// <summary>
        /// Fails on the first bad entry. Null types, a null entry, ItemId.None or an id given twice
        /// all throw, and no catalog is made.
        /// </summary>
        public ItemCatalog(IEnumerable<ItemType> types)
        {
            if (types == null)
                throw new ArgumentNullException(nameof(types));

            foreach (var type in types)
            {
                if (type == null)
                    throw new ArgumentException("The catalog contains a null entry.", nameof(types));

                // ItemId.None means no item, and ItemPlacing returns it for blocks no item places,
                // so it must never be found as a real entry.
                if (type.Id == ItemId.None)
                    throw new ArgumentException("None is implicit and must not have an entry.", nameof(types));

                // A second entry would leave the answer depending on which one was kept, so a
                // duplicate throws instead.
                if (_lookup.ContainsKey(type.Id))
                    throw new ArgumentException($"Item {type.Id} is described more than once.", nameof(types));

                _lookup.Add(type.Id, type);
                _types.Add(type);
            }
        }

        /// <summary>The described items, in the order they were given.</summary>
        public IReadOnlyList<ItemType> Types => _types;

        public bool TryGet(ItemId id, out ItemType type) => _lookup.TryGetValue(id, out type);

        /// <summary>
        /// An item not in the catalog places Air, the same answer as an item that places nothing.
        /// </summary>
        public BlockId PlacedBlock(ItemId id) =>
            _lookup.TryGetValue(id, out var type) ? type.PlacesBlock : BlockId.Air;

        /// <summary>
        /// The item that puts this block back, or ItemId.None for a block no
        /// item puts back. Looks at the items rather than keeping a second
        /// table from block to item: an item already says which block it
        /// places, so a table here would be the same answer written twice and
        /// able to disagree with it.
        /// </summary>
        public ItemId ItemPlacing(BlockId block)
        {
            // Many items place Air (tools, ingots, fuels), so without this check picking Air would
            // return whichever of them comes first in the list.
            if (block == BlockId.Air) return ItemId.None;

            // A linear scan in list order. If two items place the same block, the one given first
            // wins.
            foreach (var type in _types)
                if (type.PlacesBlock == block) return type.Id;

            return ItemId.None;
        }

        /// <summary>
        /// Null for an item not in the catalog, so callers must check before using the tool.
        /// </summary>
        public ToolType ToolOf(ItemId id) => _lookup.TryGetValue(id, out var type) ? type.Tool : null;
        /// <summary>
        /// Zero for an item not in the catalog, so it never burns.
        /// </summary>
        public int FuelTicksOf(ItemId id) => _lookup.TryGetValue(id, out var type) ? type.FuelTicks : 0;
        /// <summary>
        /// An item not in the catalog stacks to 100, the size most entries in Default use.
        /// </summary>
        public int MaxStackOf(ItemId id) => _lookup.TryGetValue(id, out var type) ? type.MaxStack : 100;

        /// <summary>
        /// The text key of the item's name. An item this catalog does not
        /// describe falls back to the key made from its id, so it is still named.
        /// </summary>
        public string NameKeyOf(ItemId id) =>
            _lookup.TryGetValue(id, out var type) ? type.NameKey : TextKeys.Item(id);

        /// <summary>
        /// The items the game has.
        /// </summary>
        public static ItemCatalog Default { get; } = new ItemCatalog(new[]
        {
            new ItemType(ItemId.Dirt,        BlockId.Dirt,      100),
            new ItemType(ItemId.Stone,       BlockId.Stone,     100),
            new ItemType(ItemId.Sand,        BlockId.Sand,      100),
            new ItemType(ItemId.Bedrock,     BlockId.Bedrock,   100),
            new ItemType(ItemId.Wood,        BlockId.Wood,      100, fuelTicks: 500),
            new ItemType(ItemId.Leaves,      BlockId.Leaves,    100),
            new ItemType(ItemId.Glass,       BlockId.Glass,     100),
            new ItemType(ItemId.Beam,        BlockId.Air,       100, fuelTicks: 200),
            new ItemType(ItemId.Brick,       BlockId.Air,       100),
            new ItemType(ItemId.TimberPanel, BlockId.TimberPanel, 100),
            new ItemType(ItemId.BrickWall,   BlockId.BrickWall,   100),

            new ItemType(ItemId.Chest, BlockId.Chest, 100),
            new ItemType(ItemId.Kiln,  BlockId.Kiln,  100),

            new ItemType(ItemId.Pickaxe, BlockId.Air, 100, new ToolType(ToolKind.Pickaxe, tier: 1, speedPercent: 200, durability: 150)),
            new ItemType(ItemId.Axe,     BlockId.Air, 100, new ToolType(ToolKind.Axe,     tier: 1, speedPercent: 200, durability: 150)),
            new ItemType(ItemId.Shovel,  BlockId.Air, 100, new ToolType(ToolKind.Shovel,  tier: 1, speedPercent: 200, durability: 150)),

            new ItemType(ItemId.Coal, BlockId.Air, 100, fuelTicks: 2000),

            new ItemType(ItemId.Malachite,    BlockId.Air, 100),
            new ItemType(ItemId.CopperIngot,  BlockId.Air, 100),

            // Tier 2: better than the first tools at the same work.
            new ItemType(ItemId.CopperPickaxe, BlockId.Air, 100, new ToolType(ToolKind.Pickaxe, tier: 2, speedPercent: 300, durability: 300)),
            new ItemType(ItemId.CopperAxe,     BlockId.Air, 100, new ToolType(ToolKind.Axe,     tier: 2, speedPercent: 300, durability: 300)),
            new ItemType(ItemId.CopperShovel,  BlockId.Air, 100, new ToolType(ToolKind.Shovel,  tier: 2, speedPercent: 300, durability: 300)),

            new ItemType(ItemId.Hematite,  BlockId.Air, 100),
            new ItemType(ItemId.WroughtIron, BlockId.Air, 100),

            new ItemType(ItemId.IronPickaxe, BlockId.Air, 100, new ToolType(ToolKind.Pickaxe, tier: 3, speedPercent: 400, durability: 500)),
            new ItemType(ItemId.IronAxe,     BlockId.Air, 100, new ToolType(ToolKind.Axe,     tier: 3, speedPercent: 400, durability: 500)),
            new ItemType(ItemId.IronShovel,  BlockId.Air, 100, new ToolType(ToolKind.Shovel,  tier: 3, speedPercent: 400, durability: 500)),

            new ItemType(ItemId.CrushedMalachite,     BlockId.Air, 100),
            new ItemType(ItemId.MalachiteConcentrate, BlockId.Air, 100),
            new ItemType(ItemId.Tailings,             BlockId.Tailings, 100),

            new ItemType(ItemId.Charcoal, BlockId.Air, 100, fuelTicks: 1500),
            new ItemType(ItemId.RawCopper, BlockId.Air, 100),
            new ItemType(ItemId.Slag,      BlockId.Slag, 100),

            // Machines are items here too: a block in the world is an item
            // that was put down.
            new ItemType(ItemId.Crusher,     BlockId.Crusher, 100),
            new ItemType(ItemId.Washer,      BlockId.Washer, 100),
            new ItemType(ItemId.Well,        BlockId.Well, 100),
            new ItemType(ItemId.ShaftFurnace, BlockId.ShaftFurnace, 100),
            new ItemType(ItemId.RefiningFurnace, BlockId.RefiningFurnace, 100),

            new ItemType(ItemId.CrushedHematite, BlockId.Air, 100),
            new ItemType(ItemId.HematiteConcentrate, BlockId.Air, 100),
            new ItemType(ItemId.PigIron,     BlockId.Air, 100),

            new ItemType(ItemId.Limestone,       BlockId.Limestone, 100),

            new ItemType(ItemId.BlastFurnace,    BlockId.BlastFurnace, 100),
            new ItemType(ItemId.FineryForge,     BlockId.FineryForge, 100),
            new ItemType(ItemId.StoneStairs,     BlockId.StoneStairs, 100),

            new ItemType(ItemId.Coke,            BlockId.Air, 100, fuelTicks: 2500),
            new ItemType(ItemId.CokeOven,        BlockId.CokeOven, 100),

            new ItemType(ItemId.DryLeaves,       BlockId.Air, 100, fuelTicks: 100),
            new ItemType(ItemId.DryingRack,      BlockId.DryingRack, 100),

            // A lit torch and a burnt one.
            new ItemType(ItemId.Torch,        BlockId.Torch, 100),
            new ItemType(ItemId.BurntTorch,   BlockId.BurntTorch, 100),

            new ItemType(ItemId.Clay,    BlockId.Clay, 100),

            // A sapling is an item before it is placed.
            new ItemType(ItemId.Sapling, BlockId.Sapling, 100),

            new ItemType(ItemId.Steel,    BlockId.Air, 100),

            // Tier 4, the top tier.
            new ItemType(ItemId.SteelPickaxe, BlockId.Air, 100, new ToolType(ToolKind.Pickaxe, tier: 4, speedPercent: 500, durability: 1000)),
            new ItemType(ItemId.SteelAxe,     BlockId.Air, 100, new ToolType(ToolKind.Axe,     tier: 4, speedPercent: 500, durability: 1000)),
            new ItemType(ItemId.SteelShovel,  BlockId.Air, 100, new ToolType(ToolKind.Shovel,  tier: 4, speedPercent: 500, durability: 1000)),

            new ItemType(ItemId.CementationFurnace, BlockId.CementationFurnace, 100),
            new ItemType(ItemId.MasonryBench,       BlockId.MasonryBench, 100),
            new ItemType(ItemId.StoneBlock,         BlockId.StoneBlock, 100),
            new ItemType(ItemId.LimestoneBlock,     BlockId.LimestoneBlock, 100),
            new ItemType(ItemId.LimestoneStairs,    BlockId.LimestoneStairs, 100),
            new ItemType(ItemId.StoneChippings,     BlockId.StoneChippings, 100),

            // Not a block: a carried container. A barrel of water and an
            // empty one are different items, not one item with a hidden
            // state, because an item is exactly what stacks and what an
            // inventory counts.
            new ItemType(ItemId.Barrel,      BlockId.Air, maxStack: 16),
            new ItemType(ItemId.WaterBarrel, BlockId.Air, maxStack: 1),

            // Biome variation.
            new ItemType(ItemId.Gravel, BlockId.Gravel, 100),
            new ItemType(ItemId.Snow,   BlockId.Snow,   100),

            // A second wood.
            new ItemType(ItemId.SpruceWood,     BlockId.SpruceWood,     100, fuelTicks: 500),
            new ItemType(ItemId.SpruceNeedles,  BlockId.SpruceNeedles,  100),
            new ItemType(ItemId.SpruceSapling,  BlockId.SpruceSapling,  100),

            // More stones, and the blocks and stairs cut from them.
            new ItemType(ItemId.Sandstone,      BlockId.Sandstone, 100),
            new ItemType(ItemId.Shale,          BlockId.Shale, 100),
            new ItemType(ItemId.SandstoneBlock, BlockId.SandstoneBlock, 100),
            new ItemType(ItemId.SandstoneStairs, BlockId.SandstoneStairs, 100),
            new ItemType(ItemId.ShaleBlock,     BlockId.ShaleBlock, 100),
            new ItemType(ItemId.ShaleStairs,    BlockId.ShaleStairs, 100),

            // Peat, and peat dried to burn.
            new ItemType(ItemId.Peat,           BlockId.Peat, 100),
            new ItemType(ItemId.DryPeat,        BlockId.Air, 100, fuelTicks: 400),

            // The second wave: the smithy and its parts, steam power, and the
            // machines it drives.
            new ItemType(ItemId.Smithy, BlockId.Smithy, 100),
            new ItemType(ItemId.IronFittings, BlockId.Air, 100),
            new ItemType(ItemId.IronPlate, BlockId.Air, 100),
            // A shaft is carried and put down like any other block, so it is
            // an item too, not just a recipe's result.
            new ItemType(ItemId.IronShaft, BlockId.Shaft, 100),
            new ItemType(ItemId.IronGear, BlockId.Air, 100),
            new ItemType(ItemId.JoinerBench, BlockId.JoinerBench, 100),
            new ItemType(ItemId.Tar, BlockId.Air, 100),
            new ItemType(ItemId.TarTorch, BlockId.TarTorch, 100),
            new ItemType(ItemId.AngleGear, BlockId.AngleGear, 100),
            new ItemType(ItemId.StampMill, BlockId.StampMill, 100),
            new ItemType(ItemId.Sawmill, BlockId.Sawmill, 100),
            new ItemType(ItemId.WaterWheel, BlockId.WaterWheel, 100),
            new ItemType(ItemId.SteamEngine, BlockId.SteamEngine, 100),
            new ItemType(ItemId.CopperPipe, BlockId.CopperPipe, 100),
            new ItemType(ItemId.Pump, BlockId.Pump, 100),
            new ItemType(ItemId.Tap, BlockId.Tap, 100),
            // The building site: carried and set down.
            new ItemType(ItemId.Scaffolding, BlockId.ConstructionSite, 100),
            new ItemType(ItemId.PostTube, BlockId.PostTube, 100),
            new ItemType(ItemId.DispatchStation, BlockId.DispatchStation, 100),
            new ItemType(ItemId.IronGirder, BlockId.IronGirder, 100),
            new ItemType(ItemId.PuddlingFurnace, BlockId.PuddlingFurnace, 100),
            new ItemType(ItemId.RollingMill, BlockId.RollingMill, 100),
            new ItemType(ItemId.Quicklime, BlockId.Air, 100),
            new ItemType(ItemId.MixingTrough, BlockId.MixingTrough, 100),
            new ItemType(ItemId.Mortar, BlockId.Air, 100),
            new ItemType(ItemId.LimeKiln, BlockId.LimeKiln, 100),
            new ItemType(ItemId.Cement, BlockId.Air, 100),
            new ItemType(ItemId.ConcreteBlock, BlockId.ConcreteBlock, 100)
        });
    }

    /// <summary>
    /// Recipe ingredients that stand for a family of items rather than one
    /// item: any stone, any wood, any foliage, any coal. A family is a game
    /// fact - which items count as which - so it lives here beside the items.
    ///
    /// A group id is never the held item of a stack. A recipe that asks for
    /// one named member asks exactly for that member, because its input is
    /// what it is, not a group.
    /// </summary>
    public static class ItemGroups
    {
        /// <summary>
        /// Hands out the shared Groups array as a read-only list; these ids are exactly the
        /// ones MembersOfGroup answers for.
        /// </summary>
        public static IReadOnlyList<ItemId> All => Groups;

        /// <summary>
        /// A group is exactly an id that MembersOfGroup has members for; every other id is a single
        /// item.
        /// </summary>
        public static bool IsGroup(ItemId item) => MembersOfGroup(item) != null;

        /// <summary>
        /// What an ingredient stands for: the group's members, or the one
        /// item itself. One list to ask rather than the cases repeated
        /// everywhere that totals or books an ingredient up.
        /// </summary>
        public static IReadOnlyList<ItemId> MembersOf(ItemId ingredient) =>
            MembersOfGroup(ingredient) ?? new[] { ingredient };

        /// <summary>
        /// Whether a held stack fits where the ingredient is asked for: it
        /// is the ingredient, or it is a member of the group the ingredient
        /// names.
        /// </summary>
        public static bool Matches(ItemId ingredient, ItemId held)
        {
            // The exact match is tried first, so a plain ingredient is settled without the group
            // lookup.
            if (held == ingredient) return true;

            var members = MembersOfGroup(ingredient);
            // Null members means the ingredient is a plain item that already failed the exact test
            // above.
            return members != null && Array.IndexOf(members, held) >= 0;
        }

        /// <summary>
        /// How many of the ingredient the inventory holds: the count for one
        /// item, or the total across the group's members.
        /// </summary>
        public static int CountIn(Inventory inventory, ItemId ingredient)
        {
            if (inventory == null) throw new ArgumentNullException(nameof(inventory));

            // A plain item is counted directly, without the one-element array MembersOf would
            // allocate.
            if (!IsGroup(ingredient)) return inventory.CountOf(ingredient);

            var count = 0;
            // A group's members are distinct, so no stack is counted twice. Example: AnyCoal with
            // 3 Coal and 4 Charcoal held gives 7.
            foreach (var member in MembersOf(ingredient))
                count += inventory.CountOf(member);

            return count;
        }

        /// <summary>
        /// Which item to show for an ingredient at the given step: a group
        /// shows one of its members at a time, so it reads as every item it
        /// accepts rather than only the first one.
        /// </summary>
        public static ItemId Shown(ItemId ingredient, int step)
        {
            var members = MembersOf(ingredient);
            // The double modulo keeps the index in range for a negative step too. With 4 members,
            // step -1 gives (-1 + 4) % 4 = 3, the last member, and step 5 gives 1. A plain item
            // has one member and always shows as itself. MembersOf never returns an empty list, so
            // the modulo never divides by zero.
            return members[((step % members.Count) + members.Count) % members.Count];
        }

        private static ItemId[] MembersOfGroup(ItemId item)
        {
            // Returns the shared arrays, not copies: anything written into one would change that
            // group for every caller.
            switch (item)
            {
                case ItemId.AnyStone: return Stones;
                case ItemId.AnyWood: return Woods;
                case ItemId.AnyFoliage: return Foliage;
                case ItemId.AnyCoal: return Coals;
                case ItemId.AnyAggregate: return Aggregates;
                // Null marks a plain item, and IsGroup, MembersOf and Matches all depend on it.
                default: return null;
            }
        }

        // Shown steps through the members in this order.
        private static readonly ItemId[] Stones =
            { ItemId.Stone, ItemId.Sandstone, ItemId.Shale, ItemId.Limestone };

        /// <summary>
        /// No item belongs to two groups. A recipe naming two groups that shared a member would be
        /// rejected by Recipe's duplicate check.
        /// </summary>
        private static readonly ItemId[] Woods = { ItemId.Wood, ItemId.SpruceWood };

        private static readonly ItemId[] Foliage = { ItemId.Leaves, ItemId.SpruceNeedles };

        private static readonly ItemId[] Coals = { ItemId.Coal, ItemId.Charcoal };

        private static readonly ItemId[] Aggregates = { ItemId.Gravel, ItemId.StoneChippings };

        // What All returns.
        private static readonly ItemId[] Groups =
        {
            ItemId.AnyStone, ItemId.AnyWood, ItemId.AnyFoliage, ItemId.AnyCoal, ItemId.AnyAggregate
        };
    }

    /// <summary>
    /// What picking a block does to the inventory, decided without changing
    /// anything.
    /// </summary>
    public readonly struct ItemPick
    {
        /// <summary>
        /// Slot and FromSlot default to -1, the value their docs give for no slot.
        /// </summary>
        public ItemPick(PickAction action, ItemId item, int slot = -1, int fromSlot = -1)
        {
            Action = action;
            Item = item;
            Slot = slot;
            FromSlot = fromSlot;
        }

        public PickAction Action { get; }

        /// <summary>
        /// The item that puts the block back, or none.
        /// </summary>
        public ItemId Item { get; }

        /// <summary>
        /// The hotbar slot the action is for; -1 where there is none.
        /// </summary>
        public int Slot { get; }

        /// <summary>
        /// The backpack slot the action uses; -1 where there is none.
        /// </summary>
        public int FromSlot { get; }

        /// <summary>
        /// No action and no item: the block has no item that places it, or there was no inventory
        /// or catalog to look in.
        /// </summary>
        public static ItemPick Nothing => new ItemPick(PickAction.None, ItemId.None);
    }

    /// <summary>
    /// Plans how the item for a picked block is brought into the player's
    /// hand.
    /// </summary>
    public static class ItemPicking
    {
        public static ItemPick Plan(Inventory inventory, ItemCatalog items, BlockId block, ModeAbilities abilities)
        {
            // A missing inventory or catalog yields a plan to do nothing rather than an exception.
            if (inventory == null || items == null) return ItemPick.Nothing;

            var item = items.ItemPlacing(block);
            // Covers Air and any block that no item places, so there is nothing to bring into
            // hand.
            if (item == ItemId.None) return ItemPick.Nothing;

            var selected = inventory.SelectedSlot;

            // Holding it in the hotbar already: select that slot.
            for (var slot = 0; slot < inventory.HotbarSize; slot++)
            {
                // Hotbar slots are searched first, so a copy already in the hotbar is selected
                // rather than another being moved in from the backpack. The lowest matching slot
                // wins.
                if (!Holds(inventory, slot, item)) continue;

                // Already in the selected slot, so there is nothing to do, but Item still names
                // the item.
                return slot == selected
                    ? new ItemPick(PickAction.None, item)
                    : new ItemPick(PickAction.Select, item, slot);
            }

            // Backpack slots run from HotbarSize up to SlotCount, and the first one holding the
            // item is used.
            for (var slot = inventory.HotbarSize; slot < inventory.SlotCount; slot++)
            {
                if (!Holds(inventory, slot, item)) continue;

                // Move it from the backpack into the selected slot.
                return new ItemPick(PickAction.Move, item, selected, slot);
            }

            // Without this ability the player only gets items they already carry.
            if (!abilities.MayTakeAnyItem)
                return new ItemPick(PickAction.None, item);

            // Taking a new one needs the selected slot free, or an empty
            // backpack slot for the stack it holds.
            if (inventory.SelectedStack.IsEmpty)
                return new ItemPick(PickAction.Take, item, selected);

            // The selected slot is taken, so its stack needs an empty backpack slot to go to, and
            // FromSlot names that slot.
            for (var slot = inventory.HotbarSize; slot < inventory.SlotCount; slot++)
            {
                if (!inventory.GetSlot(slot).IsEmpty) continue;

                return new ItemPick(PickAction.Take, item, selected, slot);
            }

            // There is nowhere to put the held stack, so nothing happens, though Item still names
            // what would have been taken.
            return new ItemPick(PickAction.None, item);
        }

        private static bool Holds(Inventory inventory, int slot, ItemId item)
        {
            var held = inventory.GetSlot(slot);
            // An empty slot never matches, whatever item id it keeps.
            return !held.IsEmpty && held.Item == item;
        }
    }
}
