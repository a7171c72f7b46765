using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>Refills a well that isn't full one unit at a time, each after the rules' refill time, through the block updater.</summary>
    internal sealed class WellRefill : WorldSubsystem, IBlockUpdater
    {
        private readonly GameSimulation _simulation;
        private readonly HashSet<BlockPos> _waiting = new HashSet<BlockPos>();

        public WellRefill(GameSimulation simulation)
        {
            _simulation = simulation;
        }

        /// <summary>
        /// Seconds are counted at 50 ticks each, so 3 seconds gives 150 ticks. The floor of 1 still
        /// schedules a tick when the rule is zero or negative.
        /// </summary>
        private int RefillTicks
            => System.Math.Max(1, _simulation.Rules.WellRefillSeconds * 50);

        // A well that isn't full is scheduled once, until its update is due.
        public override void OnBlockChanged(BlockPos position, BlockId block, byte state)
        {
            // Add returns false for a position that is already waiting, so repeated changes never
            // stack updates. A full well (8 units) is not scheduled.
            if (block == BlockId.Well && BlockShapes.WellUnits(state) < 8 && _waiting.Add(position))
            {
                _simulation.Updates.Schedule(this, position, RefillTicks);
            }
        }

        public override void AddSought(BlockCatalog blocks, System.Collections.Generic.ICollection<BlockId> sought)
        {
            sought.Add(BlockId.Well);
        }

        // Every well found on restore is treated as if it had just changed.
        public override void Restore(FoundBlocks found)
        {
            foreach (BlockPos position in found.Of(BlockId.Well))
            {
                OnBlockChanged(position, BlockId.Well, _simulation.World.GetState(position));
            }
        }

        public override bool TryGetStatus(BlockPos position, out BlockStatus status)
        {
            bool isWell = _simulation.World.GetBlock(position) == BlockId.Well;
            status = isWell
                ? BlockStatus.OfWell(BlockShapes.WellUnits(_simulation.World.GetState(position)))
                : BlockStatus.Nothing;
            return isWell;
        }

        public void Update(List<BlockPos> due)
        {
            foreach (BlockPos position in due)
            {
                // Removed before the checks, so a later OnBlockChanged for this position can
                // schedule it again.
                _waiting.Remove(position);

                if (_simulation.World.GetBlock(position) != BlockId.Well) continue;

                int units = BlockShapes.WellUnits(_simulation.World.GetState(position));
                if (units >= 8) continue;

                // Adds exactly one unit per due update.
                _simulation.SetBlockByNobody(position, BlockId.Well, BlockShapes.WellState(_simulation.World.GetState(position), units + 1));
            }
        }
    }
}
