/*
 * Game modes stored in a byte; default(GameMode) is Survival, because Survival is zero.
 */
namespace VoxelGame.Core.Simulation;

public enum GameMode : byte
{
    Survival = 0,
    Sandbox = 1,
}
