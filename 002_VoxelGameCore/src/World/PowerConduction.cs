/*
 * Four ways of conducting power, stored in a byte, with None at zero.
 */
namespace VoxelGame.Core.World;

public enum PowerConduction : byte
{
    None = 0,
    Axis = 1,
    AllSides = 2,
    Ports = 3,
}
