/*
 * Six power uses stored in a byte; Drives is zero and so is the default.
 */
namespace VoxelGame.Core.World;

public enum PowerUse : byte
{
    Drives = 0,
    Speeds = 1,
    Pumps = 2,
    Supplies = 3,
    Lifts = 4,
    Sends = 5,
}
