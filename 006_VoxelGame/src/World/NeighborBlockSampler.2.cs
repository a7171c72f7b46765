using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.World {
    /// <summary>Reads a neighbouring chunk's block at the matching edge coordinate.</summary>
    public delegate BlockId NeighborBlockSampler(Vector3Int localCoordinate);
}
