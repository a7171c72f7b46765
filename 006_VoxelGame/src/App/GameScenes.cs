namespace VoxelGame.App
{
    /// <summary>
    /// Build scene names.
    /// </summary>
    public static class GameScenes
    {
        /// <summary>
        /// Each value must equal the scene's name in the build.
        /// </summary>
        public const string MainMenu = "MainMenu";
        public const string Game = "VoxelWorld";
    }
}
