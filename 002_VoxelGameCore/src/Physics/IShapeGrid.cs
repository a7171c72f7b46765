using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Physics;

/// <summary>The solid shapes of the world, cell by cell, as movement collides with them.</summary>
public interface IShapeGrid
{
    bool Occupies(BlockPos cell);

    /// <summary>
    /// One cell can give more than one box.
    /// </summary>
    IReadOnlyList<Aabb> BoxesOf(BlockPos cell);

    bool HoldsWater(BlockPos cell);
}
