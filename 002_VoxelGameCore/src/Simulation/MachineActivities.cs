/*
 * Tracks which activity flags each machine position was last reported with, and emits only the
 * differences. Each tick BeginDriven must run first, then SetDriven for every powered machine,
 * then Tell once. Tell marks positions that started or stopped being driven, recomputes the flags
 * of every marked position and records the changes in the event list. Snapshot returns the full
 * recorded state for a joiner.
 */
using System;
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// What the machines in the world are visibly doing, and what has been told about it.
    /// </summary>
    internal sealed class MachineActivities
    {
        /// <summary>
        /// Holds only positions whose last reported activity isn't None; a position going back to
        /// None is removed.
        /// </summary>
        private readonly Dictionary<BlockPos, MachineActivity> _told =
            new Dictionary<BlockPos, MachineActivity>();

        private readonly HashSet<BlockPos> _marked = new HashSet<BlockPos>();
        /// <summary>
        /// The set blocks duplicates, and the list keeps first-marked order so changes are reported
        /// in a stable order.
        /// </summary>
        private readonly List<BlockPos> _markedOrder = new List<BlockPos>();

        /// <summary>
        /// Two double-buffered set and list pairs: the positions driven this tick and those driven
        /// last tick.
        /// </summary>
        private HashSet<BlockPos> _driven = new HashSet<BlockPos>();
        private HashSet<BlockPos> _drivenBefore = new HashSet<BlockPos>();
        private List<BlockPos> _drivenOrder = new List<BlockPos>();
        private List<BlockPos> _drivenBeforeOrder = new List<BlockPos>();

        public void Mark(BlockPos position)
        {
            if (_marked.Add(position))
            {
                _markedOrder.Add(position);
            }
        }

        public void BeginDriven()
        {
            // Swapping reuses the buffers instead of allocating: last tick's current set becomes
            // the previous one, and the stale previous one is cleared for this tick.
            HashSet<BlockPos> beforeSet = _drivenBefore;
            HashSet<BlockPos> currentSet = _driven;
            _driven = beforeSet;
            _drivenBefore = currentSet;

            List<BlockPos> beforeOrder = _drivenBeforeOrder;
            _drivenBeforeOrder = _drivenOrder;
            _drivenOrder = beforeOrder;

            _driven.Clear();
            _drivenOrder.Clear();
        }

        public void SetDriven(BlockPos position)
        {
            if (_driven.Add(position))
            {
                _drivenOrder.Add(position);
            }
        }

        public void Tell(Func<BlockPos, MachineActivity> worksAndLit, List<IGameEvent> events)
        {
            // A position that starts or stops being driven changes its Driven flag even if nothing
            // else marked it.
            foreach (BlockPos position in _drivenOrder)
            {
                if (!_drivenBefore.Contains(position))
                {
                    Mark(position);
                }
            }
            foreach (BlockPos position in _drivenBeforeOrder)
            {
                if (!_driven.Contains(position))
                {
                    Mark(position);
                }
            }

            if (_markedOrder.Count == 0)
            {
                return;
            }

            List<MachineActivityChange> changes = null;
            foreach (BlockPos position in _markedOrder)
            {
                MachineActivity now = worksAndLit(position) | (_driven.Contains(position) ? MachineActivity.Driven : MachineActivity.None);
                // An absent position yields the default, None, so a first activity always counts
                // as a change.
                _told.TryGetValue(position, out MachineActivity told);
                if (now != told)
                {
                    if (now == MachineActivity.None)
                    {
                        _told.Remove(position);
                    }
                    else
                    {
                        _told[position] = now;
                    }
                    (changes ?? (changes = new List<MachineActivityChange>())).Add(new MachineActivityChange(position, now));
                }
            }

            // Marks are cleared even when nothing changed, so the next tick starts empty.
            _marked.Clear();
            _markedOrder.Clear();
            if (changes != null)
            {
                events.Add(new MachineActivityEvent(changes, complete: false));
            }
        }

        public MachineActivityEvent Snapshot()
        {
            var changes = new List<MachineActivityChange>(_told.Count);
            foreach (KeyValuePair<BlockPos, MachineActivity> shown in _told)
            {
                changes.Add(new MachineActivityChange(shown.Key, shown.Value));
            }
            // Dictionary order isn't defined; sorting makes the snapshot deterministic.
            changes.Sort((a, b) => BlockNetworks<object>.Compare(a.Position, b.Position));
            return new MachineActivityEvent(changes, complete: true);
        }

        internal MachineActivity ToldAt(BlockPos position) =>
            _told.TryGetValue(position, out MachineActivity activity) ? activity : MachineActivity.None;
    }
}
