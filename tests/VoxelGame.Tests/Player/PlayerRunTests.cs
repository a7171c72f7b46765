using VoxelGame.Core.Protocol;
using Xunit;

namespace VoxelGame.Tests.Player;

/// <summary>
/// The client started by the stand-in player, played from the main menu into a new world and back. The
/// engine stand-in is one per process and the player runs every live object's frame, so it runs alone.
/// </summary>
[CollectionDefinition(nameof(PlayerRunTests), DisableParallelization = true)]
[Collection(nameof(PlayerRunTests))]
public sealed class PlayerRunTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("vg-player-").FullName;
    private readonly StringWriter _screen = new();

    public void Dispose() => Directory.Delete(_data, true);

    [Fact]
    public void PlaysANewWorldAndComesBackToTheMenuWithTheWorldListed()
    {
        UnityPlayer.Player.Run(["--data", _data, "--resources", Script.RepositoryRoot()], new Script(Steps()), _screen);

        string shown = _screen.ToString();
        Assert.Contains(BuildVersion.GameName + " 0.1.0", shown);
        Assert.Contains("25 of 25 drawn round the player", shown);
        Assert.Contains("on the ground, connected, Survival", shown);
        // The menu is back, and its world list holds the world just played.
        Assert.Matches(@"\[Testland / Survival · last played .* seed 7\] <selected>", shown[shown.LastIndexOf("(MainMenu)", StringComparison.Ordinal)..]);
    }

    private IEnumerable<string> Steps()
    {
        yield return "click Single player";
        yield return "click New world";
        yield return "type World Name Testland";
        yield return "type Seed 7";
        yield return "click Create world";
        // The world opens at its own pace: up to a minute of frames, looking after each second.
        for (int i = 0; i < 60 && !_screen.ToString().Contains("25 of 25 drawn round the player"); i++)
        {
            yield return "frames 60";
            yield return "screen";
        }
        yield return "key Escape";
        yield return "click Main menu";
        yield return "frames 30";
        yield return "click Single player";
        yield return "screen";
        yield return "quit";
    }


}
