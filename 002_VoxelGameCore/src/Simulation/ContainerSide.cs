/*
 * Two container sides stored in one byte; Player is zero, so it is the default.
 */
namespace VoxelGame.Core.Simulation;

public enum ContainerSide : byte
{
    Player = 0,
    Open = 1,
}
