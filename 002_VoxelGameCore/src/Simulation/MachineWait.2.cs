namespace VoxelGame.Core.Simulation;

// What is holding a machine back -- or that nothing is.
public enum MachineWait : byte
{
    /// <summary>
    /// None, the default, means the machine is not held back.
    /// </summary>
    None,
    NoRecipe,
    NoWater,
    OutputFull,
    NoFuel,
    NoPower,
    NoDemand,
    Missing,
    NoRoom
}
