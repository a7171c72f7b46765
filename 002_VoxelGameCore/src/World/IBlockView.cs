namespace VoxelGame.Core.World;

/// <summary>Read access to the blocks of a world and their state bytes.</summary>
public interface IBlockView
{
    BlockCatalog Blocks { get; }

    HeightRange Heights { get; }

    BlockId GetBlock(BlockPos block);

    /// <summary>
    /// Each block has one state byte, read separately from its id.
    /// </summary>
    byte GetState(BlockPos block);
}
