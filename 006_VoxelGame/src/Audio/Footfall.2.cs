namespace VoxelGame.Audio {
    /// <summary>The kind of foot sound a player made.</summary>
    public enum Footfall {
        /// <summary>No sound is due.</summary>
        None,
        /// <summary>One walking step.</summary>
        Step,
        /// <summary>A landing from a small fall.</summary>
        Land,
        /// <summary>A landing from a long fall.</summary>
        HardLand
    }
}
