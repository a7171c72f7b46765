namespace VoxelGame.Looks
{
    /// <summary>
    /// What sets an assembled machine part moving.
    /// </summary>
    public enum PartDrive : byte { Network, Working, Engine, Lever }
}
