/*
 * Eight block shapes stored in a byte, with Cube at zero as the default.
 */
namespace VoxelGame.Core.World;

public enum BlockShape : byte
{
    Cube = 0,
    Stairs = 1,
    Torch = 2,
    Sapling = 3,
    Layer = 4,
    Shaft = 5,
    Pipe = 6,
    Tap = 7,
}
