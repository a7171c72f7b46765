namespace VoxelGame.Looks
{
    /// <summary>
    /// Tile kinds usable by uniform-cube blocks.
    /// </summary>
    public enum BlockTile { Top = 0, Side = 1, Bottom = 2, SurfaceTop = 3, SurfaceSide = 4 }
}
