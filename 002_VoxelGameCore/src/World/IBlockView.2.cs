namespace VoxelGame.Core.World;

// Reading access to blocks by position, without caring how the blocks are
// stored: Chunk can answer from its own array, and the world-level view
// routes a position across chunk borders.
public interface IBlockView
{
    // The block catalog the view's blocks are described by.
    BlockCatalog Blocks { get; }

    // World extent.
    HeightRange Heights { get; }

    /// <summary>
    /// Gives the block id alone. Its state byte is read separately through GetState.
    /// </summary>
    BlockId GetBlock(BlockPos block);

    byte GetState(BlockPos block);
}
