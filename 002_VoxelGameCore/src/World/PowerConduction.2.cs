namespace VoxelGame.Core.World
{
    /// <summary>
    /// None is 0, so an unset value conducts nothing.
    /// </summary>
    public enum PowerConduction : byte
    {
        // Carries nothing.
        None,
        // One axis, both ways through the cell.
        Axis,
        // Every side.
        AllSides
    }
}
