using System;
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Physics;

/// <summary>
/// Convenience adapters so callers do not have to write an interface type per usage.
/// </summary>
public static class ShapeGrid
{
    /// <summary>A cube-only shape grid. <paramref name="holdsWater"/> defaults to none.</summary>
    public static IShapeGrid Cubes(
        Func<BlockPos, bool> occupies,
        Func<BlockPos, bool>? holdsWater = null)
    {
        // A null occupancy delegate fails here, at construction, not at the first query.
        return new CubeGrid(occupies ?? throw new ArgumentNullException(nameof(occupies)), holdsWater);
    }

    /// <summary>Cubes only: no cell yields boxes instead of its full face.</summary>
    private sealed class CubeGrid : IShapeGrid
    {
        private readonly Func<BlockPos, bool> _occupies;
        private readonly Func<BlockPos, bool>? _holdsWater;

        public CubeGrid(Func<BlockPos, bool> occupies, Func<BlockPos, bool>? holdsWater)
        {
            _occupies = occupies;
            _holdsWater = holdsWater;
        }

        public bool Occupies(BlockPos cell) => _occupies(cell);

        /// <summary>
        /// A null result tells VoxelCollision that every occupied cell is a full unit cube.
        /// </summary>
        public IReadOnlyList<Aabb>? BoxesOf(BlockPos cell) => null;

        /// <summary>
        /// Without a delegate no cell holds water. The == true also turns a missing result into
        /// false.
        /// </summary>
        public bool HoldsWater(BlockPos cell) => _holdsWater?.Invoke(cell) == true;
    }
}
