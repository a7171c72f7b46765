using System;

namespace VoxelGame.Core.Items;

// What sort a tool is and what it is worth. Immutable, so it can be read
// from a background thread.
public sealed class ToolType
{
    /// <summary>
    /// Every argument is checked before any property is set, so a ToolType never exists with a
    /// value out of range.
    /// </summary>
    public ToolType(ToolKind kind, int tier, int speedPercent, int durability)
    {
        // ToolKind.None is the enum's default and stands for no tool, so it is refused.
        if (kind == ToolKind.None)
        {
            throw new ArgumentException("A tool needs a kind.", nameof(kind));
        }
        if (tier < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(tier));
        }
        // 100 is the hand's own pace, so the least a tool may have.
        if (speedPercent < 100)
        {
            throw new ArgumentOutOfRangeException(nameof(speedPercent), "A tool is never slower than the hand.");
        }
        if (durability < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(durability));
        }

        Kind = kind;
        Tier = tier;
        SpeedPercent = speedPercent;
        Durability = durability;
    }

    // Pickaxe, axe or shovel.
    public ToolKind Kind { get; }

    // The tool's tier, 1 or more.
    public int Tier { get; }

    // 200 digs twice as fast against its own material. Never below 100:
    // a tool is better than the hand or it is not a tool at all.
    public int SpeedPercent { get; }

    // Uses before it is worn away.
    public int Durability { get; }
}
