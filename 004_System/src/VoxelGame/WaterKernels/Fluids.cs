using VoxelGame.Core.World;

namespace VoxelGame.WaterKernels
{
    /// <summary>
    /// The block ids of the water the kernels move.
    /// </summary>
    public static class Fluids
    {
        /// <summary>
        /// The block that holds still water; its state gives how much.
        /// </summary>
        public const BlockId StillId = BlockId.Water;
    }
}
