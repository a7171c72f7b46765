namespace VoxelGame.Core.Simulation
{
    /// <summary>Something a player asks the simulation to do: every command class implements this.</summary>
    public interface IPlayerCommand
    {
    }
}
