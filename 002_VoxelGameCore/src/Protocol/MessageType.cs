/*
 * Message tags stored in a byte and numbered from 1, so a zero byte matches no member.
 */
namespace VoxelGame.Core.Protocol;

public enum MessageType : byte
{
    Hello = 1,
    Welcome = 2,
    Command = 3,
    Event = 4,
    ChunkRequest = 5,
    Rejected = 6,
    EventBatch = 7,
}
