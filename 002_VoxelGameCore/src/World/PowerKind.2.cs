namespace VoxelGame.Core.World;

// What kind of power a building works with.
public enum PowerKind : byte
{
    /// <summary>
    /// None is 0, the value of an unset PowerKind.
    /// </summary>
    None,
    Mechanical
}
