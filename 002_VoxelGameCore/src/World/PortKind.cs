/*
 * Port kinds stored in a byte and numbered zero to eight, with None as the default.
 */
namespace VoxelGame.Core.World;

public enum PortKind : byte
{
    None = 0,
    Any = 1,
    PutsIn = 2,
    TakesOut = 3,
    Shaft = 4,
    Water = 5,
    Door = 6,
    Intake = 7,
    Outlet = 8,
}
