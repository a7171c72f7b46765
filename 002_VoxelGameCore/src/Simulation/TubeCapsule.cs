using VoxelGame.Core.Items;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>One capsule in a tube line: where it sits, what it carries, how far along its run it is.</summary>
public readonly struct TubeCapsule
{
    /// <summary>
    /// Being a readonly struct, a capsule never changes in place: a move or a tick is a new value
    /// with its new cell or progress.
    /// </summary>
    public TubeCapsule(BlockPos station, ItemStack stack, BlockPos cell, int progress)
    {
        Station = station;
        Stack = stack;
        Cell = cell;
        Progress = progress;
    }

    /// <summary>The station it belongs to.</summary>
    public BlockPos Station { get; }

    /// <summary>What it carries.</summary>
    public ItemStack Stack { get; }

    /// <summary>The cell it is over.</summary>
    public BlockPos Cell { get; }

    /// <summary>Ticks along its current run.</summary>
    public int Progress { get; }
}
