namespace VoxelGame.Core.Simulation;

// What is holding a sapling back from growing.
public enum SaplingWait : byte
{
    /// <summary>
    /// None, the default, means nothing holds the sapling back.
    /// </summary>
    None,
    NoSky,
    NoRoom
}
