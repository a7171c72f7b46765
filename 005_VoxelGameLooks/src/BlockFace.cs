namespace VoxelGame.Looks
{
    /// <summary>
    /// The six faces of a cube block.
    /// </summary>
    public enum BlockFace { Top = 0, Bottom = 1, North = 2, South = 3, East = 4, West = 5 }
}
