using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.Looks
{
    /// <summary>
    /// Resolves a block face to the UV rect its appearance tile occupies on the shared atlas.
    /// </summary>
    public interface IBlockUvProvider
    {
        /// <summary>The UV rect of the face's tile.</summary>
        Rect GetUvRect(BlockId block, BlockFace face, bool openTop, int joins, BlockPos position);
    }
}
