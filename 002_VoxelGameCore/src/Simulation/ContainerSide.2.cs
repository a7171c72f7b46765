/*
 * Container sides stored as bytes. Player is 0, the default value.
 */
namespace VoxelGame.Core.Simulation;

public enum ContainerSide : byte
{
    Player,
    Open
}
