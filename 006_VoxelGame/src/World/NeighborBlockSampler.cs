using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>Samples the block at a local coordinate (may reach across chunk borders).</summary>
    public delegate BlockId NeighborBlockSampler(UnityEngine.Vector3Int localCoordinate);

    /// <summary>Samples the baked skylight level at a local coordinate; may reach across chunk borders.</summary>
    public delegate byte NeighborLightSampler(UnityEngine.Vector3Int localCoordinate);

    /// <summary>
    /// Samples the per-block state at a local coordinate; may reach across chunk borders.
    /// </summary>
    public delegate byte NeighborStateSampler(UnityEngine.Vector3Int localCoordinate);
}
