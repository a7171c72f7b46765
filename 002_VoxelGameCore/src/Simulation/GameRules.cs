namespace VoxelGame.Core.Simulation;

/// <summary>
/// Gameplay tuning for the shared simulation.
/// </summary>
public sealed class GameRules
{
    /// <summary>Hand/pick reach in blocks.</summary>
    public float Reach { get; init; } = 5f;
    /// <summary>Added once to the reach distance check.</summary>
    public float ReachTolerance { get; init; } = 0.5f;
    /// <summary>Minimum ticks between accepted block placements/removals per
    /// player.</summary>
    public int BlockActionIntervalTicks { get; init; } = 4;
    /// <summary>Chat limiter, per player: up to ChatBurst messages, one more
    /// every ChatIntervalTicks.</summary>
    public int ChatBurst { get; init; } = 5;
    /// <summary>
    /// With the defaults, 5 messages may go at once, then one more per 50 ticks.
    /// </summary>
    public int ChatIntervalTicks { get; init; } = 50;

    // Item slots.
    public int HotbarSlots { get; init; } = 10;
    public int BackpackSlots { get; init; } = 30;
    public int MaxStackSize { get; init; } = 100;
    public int ThrownItemPickupDelayTicks { get; init; } = 100;
    public int MinedItemPickupDelayTicks { get; init; } = 10;
    public float MinedItemPopSpeed { get; init; } = 3.0f;
    public int ItemDespawnTicks { get; init; } = 15000;
    public float ItemPickupRange { get; init; } = 1f;
    /// <summary>Merge radius between nearby ground items and the ticks
    /// between merge passes.</summary>
    public float ItemMergeRange { get; init; } = 0.5f;
    public int ItemMergeIntervalTicks { get; init; } = 10;
    /// <summary>Horizontal toss speed for dropped/thrown items.</summary>
    public float ItemThrowSpeed { get; init; } = 6f;
    /// <summary>Cap on simultaneously dropped items.</summary>
    public int MaxDroppedItems { get; init; } = 1000;
    /// <summary>Respawn threshold in blocks below the world floor.</summary>
    public float RespawnBelowWorld { get; init; } = 16f;

    // Health.
    public int MaxHealth { get; init; } = 100;
    /// <summary>Blocks of fall allowed without damage; further blocks hurt
    /// FallDamagePerBlock apiece.</summary>
    public float SafeFallBlocks { get; init; } = 3f;
    /// <summary>
    /// With the defaults, a 7-block fall deals (7 − 3) × 5 = 20 of the 100 health.
    /// </summary>
    public float FallDamagePerBlock { get; init; } = 5f;
    /// <summary>Wait this many ticks, then heal a point every
    /// HealIntervalTicks.</summary>
    public int HealDelayTicks { get; init; } = 500;
    /// <summary>
    /// With the defaults, healing from 0 to 100 takes 100 × 150 = 15,000 ticks beyond the delay.
    /// </summary>
    public int HealIntervalTicks { get; init; } = 150;
    /// <summary>How long a lit torch burns; a tar torch burns four times as
    /// long.</summary>
    public int TorchBurnTicks { get; init; } = 180_000;
    /// <summary>
    /// Set separately from TorchBurnTicks; the four-times ratio holds only for the defaults (4 ×
    /// 180,000 = 720,000).
    /// </summary>
    public int TarTorchBurnTicks { get; init; } = 720_000;

    // Tree growth.
    /// <summary>Chance of dropping a sapling.</summary>
    public float SaplingChance { get; init; } = 0.05f;
    /// <summary>Sapling growth time range in ticks.</summary>
    public int SaplingGrowMinTicks { get; init; } = 360_000;
    /// <summary>
    /// Keep at or above SaplingGrowMinTicks; nothing here enforces the order.
    /// </summary>
    public int SaplingGrowMaxTicks { get; init; } = 450_000;

    // Water flow.
    /// <summary>Ticks between flow steps.</summary>
    public int WaterStepTicks { get; init; } = 5;
    public bool SeasAreInfinite { get; init; } = true;
    /// <summary>
    /// Measured in seconds, unlike the tick-based values around it.
    /// </summary>
    public int WellRefillSeconds { get; init; } = 25;
    public bool WaterSoaksIn { get; init; } = true;
    public int WaterSurfaceSixtyFourths { get; init; } = 2;

    /// <summary>
    /// Computed on each read, so it follows any init overrides: 10 + 30 = 40 slots by default.
    /// </summary>
    public int InventorySlots => HotbarSlots + BackpackSlots;

    /// <summary>The standard rule set.</summary>
    public static GameRules Default { get; } = new();
}
