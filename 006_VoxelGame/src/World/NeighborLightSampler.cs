using UnityEngine;

namespace VoxelGame.World {
    /// <summary>Reads a neighbouring chunk's encoded lighting at the matching
    /// edge coordinate.</summary>
    public delegate byte NeighborLightSampler(Vector3Int localCoordinate);
}
