/*
 * Reasons a machine waits, stored in a byte; None is zero and is the default.
 */
namespace VoxelGame.Core.Simulation;

public enum MachineWait : byte
{
    None = 0,
    NoRecipe = 1,
    NoWater = 2,
    OutputFull = 3,
    NoFuel = 4,
    NoPower = 5,
    NoDemand = 6,
    Missing = 7,
    NoRoom = 8,
}
