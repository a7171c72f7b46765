using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

// The shared shape of everything that keeps its own block updates.
public interface IBlockUpdater
{
    /// <summary>
    /// Receives every block position due this time in one call.
    /// </summary>
    void Update(List<BlockPos> due);
}
