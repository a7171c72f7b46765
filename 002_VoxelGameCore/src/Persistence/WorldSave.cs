using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Persistence;

/// <summary>The world-level save record.</summary>
public sealed class SavedWorld
{
    /// <summary>
    /// Terrain is required. Tick defaults to 0 and the mode to Survival.
    /// </summary>
    public SavedWorld(TerrainSettings terrain, long tick = 0L, GameMode defaultMode = GameMode.Survival)
    {
        Terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
        Tick = tick;
        DefaultMode = defaultMode;
    }

    public TerrainSettings Terrain { get; }

    /// <summary>Server tick at save time.</summary>
    public long Tick { get; }

    public GameMode DefaultMode { get; }
}

public sealed class SavedItem
{
    /// <summary>
    /// Nothing is checked. The values are stored as given.
    /// </summary>
    public SavedItem(ItemStack stack, System.Numerics.Vector3 position, int ageTicks)
    {
        Stack = stack;
        Position = position;
        AgeTicks = ageTicks;
    }

    public ItemStack Stack { get; }
    public System.Numerics.Vector3 Position { get; }
    public int AgeTicks { get; }
}

/// <summary>
/// The persistable state of a placed container: its position, its slot contents,
/// and — when the block is a machine — its processing/fuel progress.
/// </summary>
public sealed class SavedContainer
{
    public SavedContainer(
        BlockPos position,
        IReadOnlyList<ItemStack> slots,
        MachineState machine = default)
    {
        Position = position;
        // The list is held by reference, so changes a caller makes to the list it passed in show
        // through this record.
        Slots = slots ?? throw new ArgumentNullException(nameof(slots));
        // default stands for no machine progress.
        Machine = machine;
    }

    /// <summary>Machine progress; default for containers that are not machines.</summary>
    public MachineState Machine { get; }

    public BlockPos Position { get; }
    public IReadOnlyList<ItemStack> Slots { get; }
}
