using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// One block kind's behavior behind the simulation: what it schedules, restores, and reports.
    /// Every member has a do-nothing default.
    /// </summary>
    internal abstract class WorldSubsystem
    {
        /// <summary>A block changed.</summary>
        public virtual void OnBlockChanged(BlockPos position, BlockId block, byte state)
        {
        }

        /// <summary>Adds the block kinds the subsystem wants the restore pass to find.</summary>
        public virtual void AddSought(BlockCatalog blocks, ICollection<BlockId> sought)
        {
        }

        /// <summary>What the restore pass found.</summary>
        public virtual void Restore(FoundBlocks found)
        {
        }

        /// <summary>Advanced once per simulation step.</summary>
        public virtual void Tick()
        {
        }

        /// <summary>What's known about one block of this kind; false, and <paramref name="status"/> is nothing, if the block isn't one.</summary>
        public virtual bool TryGetStatus(BlockPos position, out BlockStatus status)
        {
            // By default no position is of this subsystem's kind.
            status = BlockStatus.Nothing;
            return false;
        }

        /// <summary>Adds what a new connection needs to the join snapshot.</summary>
        public virtual void AddJoinSnapshot(List<IGameEvent> destination)
        {
        }
    }
}
