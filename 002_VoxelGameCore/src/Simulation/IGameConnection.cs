using System;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>The client's link to a game: what the server told it, and the way to send commands.</summary>
public interface IGameConnection
{
    bool IsConnected { get; }

    int LocalPlayerId { get; }

    GameMode LocalPlayerMode { get; }

    TerrainSettings Terrain { get; }

    GameContent Content { get; }

    GameRules Rules { get; }

    /// <summary>
    /// Assigning these to PlayerPredictor.Settings makes prediction step with them. A null there
    /// falls back to the defaults.
    /// </summary>
    PlayerMovementSettings Movement { get; }

    event Action Connected;

    event Action<LocalText> Disconnected;

    event Action<IGameEvent> EventReceived;

    void Send(IPlayerCommand command);

    void RequestChunk(ChunkPos chunk);
}
