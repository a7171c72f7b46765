/*
 * Two serve actions stored in a byte; PutHeld is zero and so is the default.
 */
namespace VoxelGame.Core.Simulation;

public enum ServeAction : byte
{
    PutHeld = 0,
    TakeProducts = 1,
}
