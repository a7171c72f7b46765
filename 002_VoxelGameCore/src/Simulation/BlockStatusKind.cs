/*
 * Eleven kinds of block status stored in a byte, running from None at zero to Spring at 10.
 */
namespace VoxelGame.Core.Simulation;

public enum BlockStatusKind : byte
{
    None = 0,
    Torch = 1,
    Sapling = 2,
    Machine = 3,
    Well = 4,
    PowerPart = 5,
    WaterWheel = 6,
    Pipe = 7,
    Site = 8,
    Post = 9,
    Spring = 10,
}
