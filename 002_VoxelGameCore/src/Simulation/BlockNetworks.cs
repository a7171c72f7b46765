using System;
using System.Collections.Generic;
using BlockId = VoxelGame.Core.World.BlockId;
using BlockPos = VoxelGame.Core.World.BlockPos;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// One kind of connected block's bookkeeping: the set of positions of the kind,
    /// the rebuild when the set changes, and networks found by following links from
    /// their starts. What a network holds is up to the caller's build function.
    /// </summary>
    internal sealed class BlockNetworks<TNetwork> where TNetwork : class
    {
        private readonly Func<BlockId, bool> _isPart;
        private readonly Func<BlockPos, bool> _starts;
        private readonly Func<BlockPos, HashSet<BlockPos>, TNetwork> _build;
        /// <summary>
        /// Every position whose block is currently of the kind, in no order.
        /// </summary>
        private readonly HashSet<BlockPos> _parts = new();
        private readonly List<TNetwork> _networks = new();
        private readonly Dictionary<BlockPos, TNetwork> _networkOf = new();
        private bool _dirty;

        /// The kind's block test, where the networks begin (in rising order) and how a
        /// network is built from a start (growing a shared set so a position is visited
        /// once).
        public BlockNetworks(
            Func<BlockId, bool> isPart,
            Func<BlockPos, bool> starts,
            Func<BlockPos, HashSet<BlockPos>, TNetwork> build)
        {
            _isPart = isPart ?? throw new ArgumentNullException(nameof(isPart));
            _starts = starts ?? throw new ArgumentNullException(nameof(starts));
            _build = build ?? throw new ArgumentNullException(nameof(build));
        }

        /// The networks as the last build saw them.
        public IReadOnlyList<TNetwork> All => _networks;

        /// The networks right now, rebuilt first if needed.
        public int Count
        {
            // Reading Count rebuilds when needed; All does not, so it may lag until a Refresh.
            get { Refresh(); return _networks.Count; }
        }

        /// A block has changed: keeps the set up to what is there now and marks a
        /// rebuild when a part changed or one went; returns whether the block is of
        /// the kind.
        public bool OnBlockChanged(BlockPos position, BlockId block)
        {
            bool isPart = _isPart(block);
            // Add is false when the position was already a part, and Remove is false when it
            // wasn't one.
            bool moved = isPart ? _parts.Add(position) : _parts.Remove(position);
            // A part changed in place still marks a rebuild. A non-part that never was one changes
            // nothing.
            if (isPart || moved) _dirty = true;
            return isPart;
        }

        /// Positions of the kind read back from a save, before the networks are built.
        public void Restore(IEnumerable<BlockPos> parts)
        {
            foreach (var position in parts) _parts.Add(position);
            _dirty = true;
        }

        /// Rebuild the networks if anything changed since the last build - else nothing;
        /// returns whether it did.
        public bool Refresh()
        {
            if (!_dirty) return false;
            // The claims are cleared with the networks; callers must claim again after each
            // rebuild.
            _dirty = false;
            _networks.Clear();
            _networkOf.Clear();
            var sorted = new List<BlockPos>(_parts);
            // Without the sort, network order would follow the HashSet's order.
            sorted.Sort(Compare);         // the networks start in a decided order
            var seen = new HashSet<BlockPos>();
            foreach (var start in sorted)
                if (!seen.Contains(start) && _starts(start))
                    _networks.Add(_build(start, seen));
            return true;
        }

        /// Remembers the network a position belongs to; the first claim for a position
        /// stays until the next rebuild.
        public void Claim(BlockPos position, TNetwork network)
        {
            // The first claim wins; later claims for the same position are ignored until the next
            // rebuild.
            if (!_networkOf.ContainsKey(position)) _networkOf[position] = network;
        }

        public bool TryGet(BlockPos position, out TNetwork network) =>
            _networkOf.TryGetValue(position, out network);

        /// The one order used throughout: by height, then across.
        public static int Compare(BlockPos a, BlockPos b) =>
            a.Y != b.Y ? a.Y.CompareTo(b.Y) :
            a.Z != b.Z ? a.Z.CompareTo(b.Z) :
            a.X.CompareTo(b.X);
    }
}
