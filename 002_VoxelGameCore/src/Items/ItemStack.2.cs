using System;

namespace VoxelGame.Core.Items
{
    /// <summary>
    /// A count of one kind of item, stacked or not — the content of one slot.
    ///
    /// Empty is the default (Item = None, Count = 0), so an all-default slot is the
    /// canonical empty stack. StacksWith tells whether two stacks may merge.
    /// </summary>
    public readonly struct ItemStack : IEquatable<ItemStack>
    {
        /// <summary>The empty slot content.</summary>
        public static readonly ItemStack Empty = default;

        /// <summary>
        /// This normalises every empty stack to the default: a count of zero or less, or None,
        /// gives None, 0 and wear 0. Wear below zero becomes 0.
        /// </summary>
        public ItemStack(ItemId item, int count, int wear = 0)
        {
            Item = count > 0 ? item : ItemId.None;
            Count = Item == ItemId.None ? 0 : Math.Max(0, count);
            Wear = Count == 0 ? 0 : Math.Max(0, wear);
        }

        public ItemId Item { get; }
        public int Count { get; }

        /// <summary>How worn a tool is: 0 brand new, positive after use, never negative.</summary>
        public int Wear { get; }

        /// <summary>
        /// Count 0 always comes with None and wear 0, so every empty stack equals Empty.
        /// </summary>
        public bool IsEmpty => Count == 0;

        /// <summary>
        /// WithCount(0) empties the stack and drops its wear.
        /// </summary>
        public ItemStack WithCount(int count) => new(Item, count, Wear);

        /// <summary>True when the two stacks may merge: same item and same wear.</summary>
        public bool StacksWith(ItemStack other) => !IsEmpty && Item == other.Item && Wear == other.Wear;

        /// <summary>
        /// Count is part of equality, while StacksWith ignores it.
        /// </summary>
        public bool Equals(ItemStack other) => Item == other.Item && Count == other.Count && Wear == other.Wear;
        public override bool Equals(object obj) => obj is ItemStack other && Equals(other);
        public override int GetHashCode() => ((ushort)Item * 397 ^ Count) * 31 + Wear;

        public override string ToString() => IsEmpty ? "Empty" : Wear == 0 ? $"{Item} x{Count}" : $"{Item} x{Count} (wear {Wear})";
    }
}
