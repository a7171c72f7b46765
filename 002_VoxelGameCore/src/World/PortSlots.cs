/*
 * Byte flags that combine, so Inputs|Fuel is 3 and None is 0.
 */
using System;

namespace VoxelGame.Core.World;

[Flags]
public enum PortSlots : byte
{
    None = 0,
    Inputs = 1,
    Fuel = 2,
}
