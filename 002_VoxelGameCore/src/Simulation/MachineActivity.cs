/*
 * Byte flags a machine can combine, so Works|Lit|Driven is 7 and None is 0.
 */
using System;

namespace VoxelGame.Core.Simulation;

[Flags]
public enum MachineActivity : byte
{
    None = 0,
    Works = 1,
    Lit = 2,
    Driven = 4,
}
