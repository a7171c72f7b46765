namespace VoxelGame.Core.Items;

/// <summary>
/// An immutable stack of items of one type and one wear.
/// </summary>
public readonly struct ItemStack : IEquatable<ItemStack>
{
    /// <summary>
    /// The default value has no item, a count of 0 and no wear, and equals every stack built empty.
    /// </summary>
    public static readonly ItemStack Empty;

    public ItemStack(ItemId item, int count, int wear = 0)
    {
        // A non-positive count or a None item gives (None, 0, 0), so every empty stack equals
        // Empty.
        Item = count > 0 ? item : ItemId.None;
        Count = item == ItemId.None ? 0 : Math.Max(0, count);
        Wear = Count == 0 ? 0 : Math.Max(0, wear);
    }

    public ItemId Item { get; }

    public int Count { get; }

    public int Wear { get; }

    public bool IsEmpty => Count == 0;

    /// <summary>
    /// Keeps the item and wear; a count of 0 or less gives Empty.
    /// </summary>
    public ItemStack WithCount(int count) => new(Item, count, Wear);

    /// <summary>
    /// True when the other stack may be merged into this one at all: the items match and so does
    /// the wear, so that tools with differing wear never pile onto each other.
    /// </summary>
    public bool StacksWith(ItemStack other) => !IsEmpty && Item == other.Item && Wear == other.Wear;

    public bool Equals(ItemStack other) => Item == other.Item && Count == other.Count && Wear == other.Wear;

    public override bool Equals(object? obj) => obj is ItemStack other && Equals(other);

    /// <summary>
    /// Consistent with Equals, because it uses the same three fields.
    /// </summary>
    public override int GetHashCode() => ((ushort)Item * 397 ^ Count) * 31 + Wear;

    public override string ToString() => IsEmpty ? "Empty" : Wear == 0 ? $"{Item} x{Count}" : $"{Item} x{Count} (wear {Wear})";
}
