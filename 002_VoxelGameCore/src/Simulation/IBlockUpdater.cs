/*
 * Takes one list of block positions that are due and updates them in a single call.
 */
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

public interface IBlockUpdater
{
    void Update(List<BlockPos> due);
}
