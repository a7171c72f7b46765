using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// A persisted condition of a player, as stored in a saved world.
/// </summary>
public sealed class PlayerRecord
{
    /// <summary>
    /// Missing lists become empty lists, and negative health or craft progress becomes 0. A health
    /// of 0 is the default.
    /// </summary>
    public PlayerRecord(
        string name,
        Vector3? position = null,
        IReadOnlyList<ItemStack>? slots = null,
        int selectedSlot = 0,
        GameMode mode = GameMode.Survival,
        bool isFlying = false,
        int health = 0,
        IReadOnlyList<CraftOrder>? craftOrders = null,
        int craftProgressTicks = 0)
    {
        Name = name ?? string.Empty;
        Position = position;
        // A given list is kept as the same reference, not copied.
        Slots = slots ?? Array.Empty<ItemStack>();
        SelectedSlot = selectedSlot;
        Mode = mode;
        IsFlying = isFlying;
        Health = Math.Max(0, health);
        CraftOrders = craftOrders ?? Array.Empty<CraftOrder>();
        CraftProgressTicks = Math.Max(0, craftProgressTicks);
    }

    public string Name { get; }

    /// <summary>Where the player stands, if known.</summary>
    public Vector3? Position { get; }

    /// <summary>The inventory slots; empty when absent.</summary>
    public IReadOnlyList<ItemStack> Slots { get; }

    /// <summary>
    /// Stored as given; it is not checked against Slots.
    /// </summary>
    public int SelectedSlot { get; }

    public GameMode Mode { get; }
    /// <summary>Never negative.</summary>
    public int Health { get; }
    public bool IsFlying { get; }

    /// <summary>The queued crafting orders; empty when absent.</summary>
    public IReadOnlyList<CraftOrder> CraftOrders { get; }

    /// <summary>Clamped to &gt;= 0.</summary>
    public int CraftProgressTicks { get; }

    /// <summary>A copy under another name.</summary>
    public PlayerRecord Named(string name)
        => new(name, Position, Slots, SelectedSlot, Mode, IsFlying, Health, CraftOrders, CraftProgressTicks);
}
