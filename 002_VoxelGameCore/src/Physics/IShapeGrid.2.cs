using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Physics;

// What a sweep asks the world: which cells hold geometry at all, what that
// geometry is, and where the water is.
public interface IShapeGrid
{
    // Whether a cell holds geometry at all -- a stair, a torch, a log. Air
    // and water read as false: neither is geometry.
    bool Occupies(BlockPos cell);

    // The geometry inside a cell, in whole blocks: one full box for a cube,
    // the parts of the shape for stairs and torches. Only asked of cells
    // Occupies said yes about.
    IReadOnlyList<Aabb> BoxesOf(BlockPos cell);

    // Whether a cell is water.
    bool HoldsWater(BlockPos cell);
}
