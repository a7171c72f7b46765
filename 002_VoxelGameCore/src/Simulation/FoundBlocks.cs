using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>The restore pass's handoff: each requested kind's found block positions — a missing key is «none of that kind».</summary>
    internal sealed class FoundBlocks
    {
        private readonly Dictionary<BlockId, List<BlockPos>> _found;

        public FoundBlocks(Dictionary<BlockId, List<BlockPos>> found)
        {
            _found = found;
        }

        /// <summary>
        /// Kinds that were not found share the one static empty list, so callers must not add to
        /// what this returns.
        /// </summary>
        public List<BlockPos> Of(BlockId block) => _found.TryGetValue(block, out List<BlockPos> positions)
            ? positions
            : None;

        /// <summary>Every found position of the kinds the predicate takes.</summary>
        public IEnumerable<BlockPos> Where(System.Func<BlockId, bool> matches)
        {
            // Evaluated lazily, so the predicate runs only when the result is enumerated.
            foreach (var pair in _found)
            {
                if (!matches(pair.Key)) continue;
                foreach (BlockPos position in pair.Value) yield return position;
            }
        }

        private static readonly List<BlockPos> None = new List<BlockPos>();
    }
}
