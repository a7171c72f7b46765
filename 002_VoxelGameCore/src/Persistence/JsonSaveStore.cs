using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Persistence;

/// <summary>One chunk whose save could not be trusted.</summary>
public sealed class DamagedChunk
{
    /// <summary>
    /// Only this assembly creates these; the backup fields are filled in later through the internal
    /// setters. ToString expects BackupNotKept to be set whenever InBackup is true and BackupKeptAs
    /// is null, and throws otherwise.
    /// </summary>
    internal DamagedChunk(ChunkPos coordinate, string piece, string reason)
    {
        Coordinate = coordinate;
        Piece = piece;
        Reason = reason;
    }

    /// <summary>Where the chunk lies.</summary>
    public ChunkPos Coordinate { get; }

    /// <summary>The file that held it.</summary>
    public string Piece { get; }

    /// <summary>What was wrong with it.</summary>
    public string Reason { get; }

    /// <summary>Where what could not be read was set aside.</summary>
    public string? SetAsideAs { get; internal set; }

    /// <summary>Whether the backup held a copy of the chunk.</summary>
    public bool InBackup { get; internal set; }

    /// <summary>The backup's copy, set aside where it can be put back by hand.</summary>
    public string? BackupKeptAs { get; internal set; }

    /// <summary>Why the backup's copy could not be saved to one side as well.</summary>
    public string? BackupNotKept { get; internal set; }

    /// <inheritdoc />
    public override string ToString() =>
        $"{Piece} ({Reason.TrimEnd('.')}), moved to {SetAsideAs}; " +
        (BackupKeptAs is not null ? $"the save before's chunk kept as {BackupKeptAs}, to be put back by hand with the game closed" :
         InBackup ? $"backup held the save before's chunk, but it could not be kept ({BackupNotKept!.TrimEnd('.')})" :
         "backup held no copy of it");
}

/// <summary>
/// Files written together, with the files they supersede.
/// </summary>
public sealed class PreparedSave
{
    /// <summary>
    /// Both lists are kept as passed, not copied, so changes the caller makes to them afterwards
    /// show through here.
    /// </summary>
    internal PreparedSave(List<KeyValuePair<string, byte[]>> files, List<string> removed)
    {
        Files = files;
        Removed = removed;
    }

    /// <summary>What to write.</summary>
    internal List<KeyValuePair<string, byte[]>> Files { get; }

    /// <summary>Files to remove.</summary>
    internal List<string> Removed { get; }
}
