namespace VoxelGame.Core.Simulation
{
    /// <summary>Something the simulation tells its players: every event class implements this.</summary>
    public interface IGameEvent
    {
    }
}
