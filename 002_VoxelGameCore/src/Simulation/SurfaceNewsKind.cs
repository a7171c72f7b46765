/*
 * Four kinds of surface news stored in a byte, running from Level at zero to Whole.
 */
namespace VoxelGame.Core.Simulation;

public enum SurfaceNewsKind : byte
{
    Level = 0,
    LevelAndFlow = 1,
    Flow = 2,
    Whole = 3,
}
