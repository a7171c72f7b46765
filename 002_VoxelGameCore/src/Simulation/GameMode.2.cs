namespace VoxelGame.Core.Simulation;

// Survival for the game's own rules, sandbox for everything outside them.
public enum GameMode : byte
{
    /// <summary>
    /// Survival is 0, so an unset GameMode is survival.
    /// </summary>
    Survival,
    Sandbox
}
