namespace VoxelGame.Audio {
    /// <summary>A bus group the user scales separately from the others.</summary>
    public enum SoundGroup {
        /// <summary>Every gameplay sound: footsteps, breaking, placing, pickups.</summary>
        Effects
    }
}
