/*
 * Reasons a pump waits, stored in a byte; None is zero and is the default.
 */
namespace VoxelGame.Core.Simulation;

public enum PumpWait : byte
{
    None = 0,
    NoWater = 1,
    NoTarget = 2,
    NoPower = 3,
}
