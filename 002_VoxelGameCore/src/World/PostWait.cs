/*
 * Eleven post states stored in a byte; Sending is zero, so default(PostWait) is Sending rather
 * than a wait.
 */
namespace VoxelGame.Core.World;

public enum PostWait : byte
{
    Sending = 0,
    NoTube = 1,
    TwoStations = 2,
    MoreEnds = 3,
    LeadsNowhere = 4,
    NothingToSend = 5,
    NoPower = 6,
    Blocked = 7,
    NoStation = 8,
    TargetOnlyGives = 9,
    SourceOnlyTakes = 10,
}
