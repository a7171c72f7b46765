namespace VoxelGame.Core.Simulation;

// What is keeping a Pump from throwing water -- or that nothing is. Narrower
// than MachineWait.
public enum PumpWait : byte
{
    /// <summary>
    /// None, the default, means the pump can throw water.
    /// </summary>
    None,
    NoWater,
    NoTarget,
    NoPower
}
