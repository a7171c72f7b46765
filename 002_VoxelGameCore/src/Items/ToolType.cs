using System;

namespace VoxelGame.Core.Items;

/// <summary>
/// A tool: a kind, a tier, a speed and a durability.
///
/// <see cref="Tier"/> is what the tool can reach, starting at 1. <see cref="SpeedPercent"/> is
/// the pace as a percentage of the hand: the hand works at 100, and a tool is never slower.
/// <see cref="Durability"/> is how much work it does before it breaks.
/// </summary>
public sealed class ToolType
{
    /// <summary>
    /// Every rule is checked before any property is set. So a ToolType that exists always has a
    /// kind, a tier of at least 1, a speed of at least 100 and a durability of at least 1.
    /// </summary>
    public ToolType(ToolKind kind, int tier, int speedPercent, int durability)
    {
        if (kind == ToolKind.None)
        {
            throw new ArgumentException("A tool needs a kind.", nameof(kind));
        }

        if (tier < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(tier));
        }

        // At 150 a tool works half again as fast as the hand. At 200 it works twice as fast.
        if (speedPercent < 100)
        {
            throw new ArgumentOutOfRangeException(
                nameof(speedPercent), "A tool is never slower than the hand.");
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

    public ToolKind Kind { get; }

    public int Tier { get; }

    public int SpeedPercent { get; }

    public int Durability { get; }
}
