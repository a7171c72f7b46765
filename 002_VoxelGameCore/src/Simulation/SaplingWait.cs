/*
 * Reasons a sapling waits, stored in a byte; None is zero and is the default.
 */
namespace VoxelGame.Core.Simulation;

public enum SaplingWait : byte
{
    None = 0,
    NoSky = 1,
    NoRoom = 2,
}
