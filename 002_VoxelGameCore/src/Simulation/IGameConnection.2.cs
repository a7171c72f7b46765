using VoxelGame.Core.Items;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

// Everything a game needs from its connection: the settings it was started
// with, the events that happen, and the sending of commands. Gameplay talks
// to the connection, whether it is local or over the wire.
public interface IGameConnection
{
    bool IsConnected { get; }

    int LocalPlayerId { get; }

    GameMode LocalPlayerMode { get; }

    // Known from the handshake, so the client can build its own copy of
    // the world.
    TerrainSettings Terrain { get; }

    /// <summary>
    /// Content, Rules and Movement come with the connection, as Terrain does.
    /// </summary>
    GameContent Content { get; }

    GameRules Rules { get; }

    // The run's movement settings: the client predicts against the same
    // ones.
    PlayerMovementSettings Movement { get; }

    event System.Action Connected;

    event System.Action<LocalText>? Disconnected;

    // Everything that happened, in the order it happened.
    event System.Action<IGameEvent> EventReceived;

    /// <summary>
    /// The one way a command leaves gameplay. A local and a remote connection take it alike.
    /// </summary>
    void Send(IPlayerCommand command);

    // Asks for a chunk's full contents.
    void RequestChunk(ChunkPos chunk);
}
