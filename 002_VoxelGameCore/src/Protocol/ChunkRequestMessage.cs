using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Protocol;

/// <summary>Client -> server: please send me this chunk.</summary>
public sealed class ChunkRequestMessage
{
    public ChunkRequestMessage(ChunkPos chunk)
    {
        // Any position is accepted; no range check happens here.
        Chunk = chunk;
    }

    public ChunkPos Chunk { get; }
}
