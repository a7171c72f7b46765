/*
 * String constants naming the two scenes, so callers share one spelling.
 */
namespace VoxelGame.App {
    public static class GameScenes {
        public const string MainMenu = "MainMenu";
        public const string Game = "VoxelWorld";
    }
}
