using System;
using System.Collections.Generic;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// What each machine is doing, as the server tells it, kept by block so the
    /// world's drawing can show it.
    /// </summary>
    [UnityEngine.DisallowMultipleComponent]
    public sealed class MachineActivityView : Networking.GameConnectionListener
    {
        private readonly Dictionary<BlockPos, MachineActivity> _activity = new Dictionary<BlockPos, MachineActivity>();

        /// <summary>
        /// Like FallingTreesView.Attach, it sets World even on a view found already there.
        /// </summary>
        public static MachineActivityView Attach(VoxelWorld world)
        {
            MachineActivityView view = world.GetComponent<MachineActivityView>();
            if (view == null)
                view = world.gameObject.AddComponent<MachineActivityView>();

            view.World = world;
            return view;
        }

        public VoxelWorld World { get; set; }

        /// <summary>Raised for a cell whose activity changed.</summary>
        public event Action<BlockPos> Changed;

        public MachineActivity ActivityAt(BlockPos position)
        {
            if (_activity.TryGetValue(position, out MachineActivity activity))
                return activity;

            // A conveyor cell that is part of a larger build answers with its anchor's activity.
            if (World != null
                && World.GetBlock(position) == BlockId.BuildPart
                && BuildCells.TryResolve(World, position, out BlockPos builtAt, out _, out _)
                && _activity.TryGetValue(builtAt, out activity))
                return activity;

            return default;
        }

        /// <summary>
        /// True only when every requested flag is set; asking for None is always false.
        /// </summary>
        public bool Has(BlockPos position, MachineActivity flags)
            => flags != MachineActivity.None && (ActivityAt(position) & flags) == flags;

        // A complete event replaces everything known; cells it no longer names
        // are reported as changed too.
        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            if (gameEvent is not MachineActivityEvent activity)
                return;

            List<BlockPos> gone = null;
            // Cleared before the changes are applied, so only cells this event names remain.
            if (activity.Complete && _activity.Count > 0)
            {
                gone = new List<BlockPos>(_activity.Keys);
                _activity.Clear();
            }

            foreach (MachineActivityChange change in activity.Changes)
            {
                // None removes the entry rather than storing it.
                if (change.Activity == MachineActivity.None)
                    _activity.Remove(change.Position);
                else
                    _activity[change.Position] = change.Activity;

                // Raised for every named cell, even when its value is unchanged.
                Changed?.Invoke(change.Position);
            }

            if (gone == null)
                return;

            foreach (BlockPos position in gone)
                if (!_activity.ContainsKey(position))
                    Changed?.Invoke(position);
        }
    }
}
