using UnityEngine;

namespace VoxelGame.World {
    /// <summary>Reads a neighbouring chunk's per-voxel state at the matching
    /// edge coordinate.</summary>
    public delegate byte NeighborStateSampler(Vector3Int localCoordinate);
}
