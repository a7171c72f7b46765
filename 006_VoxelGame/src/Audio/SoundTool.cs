namespace VoxelGame.Audio {
    /// <summary>The tool a clip was rendered for.</summary>
    public enum SoundTool {
        /// <summary>
        /// Hand comes first, so it is the default value of SoundTool.
        /// </summary>
        Hand,
        Pickaxe,
        Axe,
        Shovel
    }
}
