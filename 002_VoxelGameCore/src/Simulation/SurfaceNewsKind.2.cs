namespace VoxelGame.Core.Simulation;

// Which parts of a surface column the server answered for.
public enum SurfaceNewsKind : byte
{
    /// <summary>
    /// Level is 0 and so the value of an unset SurfaceNewsKind.
    /// </summary>
    Level,
    LevelAndFlow,
    Flow,
    Whole
}
