namespace VoxelGame.Core.World;

// The two tree kinds the forest places.
public enum TreeKind : byte
{
    /// <summary>
    /// Broadleaf is 0, the value of an unset TreeKind.
    /// </summary>
    Broadleaf,
    Spruce
}
