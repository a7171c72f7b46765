using System.Runtime.CompilerServices;

namespace VoxelGame.Tests.Player;

/// <summary>Steps for the stand-in player, read lazily so a step can look at what the ones before it showed.</summary>
internal sealed class Script(IEnumerable<string> steps) : TextReader
{
    private readonly IEnumerator<string> _steps = steps.GetEnumerator();
    public override string? ReadLine() => _steps.MoveNext() ? _steps.Current : null;

    /// <summary>The checkout's root, which holds Languages/en.txt for the player's Resources.</summary>
    public static string RepositoryRoot([CallerFilePath] string here = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", ".."));
}
