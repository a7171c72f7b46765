namespace VoxelGame.Audio {
    /// <summary>What a voxel clip has to say, beyond which material it comes from.</summary>
    public enum SoundKind {
        /// <summary>A tool struck a block, without breaking it.</summary>
        Hit,
        /// <summary>A block broke and fell apart.</summary>
        Break,
        /// <summary>A block was set down.</summary>
        Place,
        /// <summary>One walking step.</summary>
        Step,
        /// <summary>Landing from a small fall.</summary>
        Land,
        /// <summary>Landing from a long fall.</summary>
        HardLand,
        /// <summary>A block was picked up into the inventory.</summary>
        Pickup,
        /// <summary>A tool wore out and broke.</summary>
        ToolBreak
    }
}
