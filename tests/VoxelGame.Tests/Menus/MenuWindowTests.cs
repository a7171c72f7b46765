/*
 * Runs the game client from its main menu through scripted steps and checks the text screens it
 * writes and the log lines it sends. Play hands UnityPlayer.Player.Run a Script of steps and one
 * StringWriter, then cuts the new output at each "--- screen" marker. Script reads steps lazily,
 * so Open, Until and ToTheDeath read _screen only after the earlier steps have run, and can choose
 * their next steps from it. Log messages arrive through Application.logMessageReceivedThreaded and
 * are gathered under a lock. The class shares the PlayerRunTests collection so its runs never
 * overlap those tests, and Dispose undoes what a run leaves behind in the process.
 */
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using VoxelGame.Audio;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Net;
using VoxelGame.Server;
using VoxelGame.UI;
using VoxelGame.Tests.Player;
using Xunit;

namespace VoxelGame.Tests.Menus;

/// <summary>
/// The game's windows (map, chat, pause menu, settings, overlays, gamepad) played by the stand-in player from the
/// main menu, as a new user would, and read off its screen.
/// </summary>
[Collection(nameof(VoxelGame.Tests.Player.PlayerRunTests))]
public sealed class MenuWindowTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary data folder, passed to the client as --data and
    /// deleted with everything in it by Dispose.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("vg-menus-").FullName;
    /// <summary>
    /// Holds the output of every Play call in one test; Play and the helpers keep a start offset so
    /// each of them reads only its own part.
    /// </summary>
    private readonly StringWriter _screen = new();
    private readonly StringBuilder _log = new();

    /// <summary>
    /// The handler is added here and removed in Dispose, so log lines from every Play call in one
    /// test land in the same builder.
    /// </summary>
    public MenuWindowTests() => Application.logMessageReceivedThreaded += Logged;

    private void Logged(string message, string stack, LogType type)
    {
        // The threaded callback can run off the test thread, so appending and reading (Logged())
        // share this lock.
        lock (_log) _log.AppendLine(message);
    }

    public void Dispose()
    {
        Application.logMessageReceivedThreaded -= Logged;
        // Play also clears this flag before each run; clearing it here keeps a quit from this test
        // from carrying over to the next one.
        StandIn.QuitRequested = false;
        // A pad plugged in by a step stays with the process: unplug it for the runs after this one.
        if (UnityEngine.InputSystem.Gamepad.current is { } pad) UnityEngine.InputSystem.InputSystem.RemoveDevice(pad);
        VoxelGame.App.DeviceInUse.ForgetTheGamepad();
        Directory.Delete(_data, true);
    }

    [Fact]
    public void MapShowsTheWorldAndKeepsAMarkerAfterLeaving()
    {
        // After the marker is saved, Escape and Main menu leave the world, and Single player then
        // Play reopen it, with Open waiting for the chunks, before the map is opened again.
        var screens = Play(NewWorld("Mapland").Concat(["key M"]).Concat(Until("Spawn")).Concat([
            "point Map/Stage", "mouse wheel up 3", "click Contours", "drag Map/Stage 40 0", "screen",
            "click Center", "tap Map/Stage right", "type Name Field Camp", "click Icon House", "click Color 2", "click Save",
            "key N", "frames 2", "screen", "key N", "key Escape", "click Main menu", "frames 30", "click Single player",
        ]).Concat(Open("click Play")).Concat(["key M", "frames 2", "screen"]));

        // Until("Spawn") can write map screens of its own, so only the last three are kept: the
        // first after the drag, the second after the first N, the third after reopening the world.
        var maps = screens.Where(screen => screen.Contains("tiles shown")).ToArray()[^3..];
        Assert.Contains("Spawn", maps[0]);
        // The pattern is read after the wheel zoom, the Contours click and the 40-pixel drag, and
        // before any marker is saved.
        Assert.Matches(@"Map: [1-9]\d* tiles shown, zoom 2 px : 1, centre \(-49, 5\), contours off, 0 markers", maps[0]);
        Assert.Contains("walking, 1 markers", maps[1]);
        Assert.Contains("Camp", maps[2]);
        Assert.Contains("1 markers", maps[2]);
    }

    [Fact]
    public void ChatSendsAMessageAndACommandAndShowsTheAnswer()
    {
        var screens = Play(NewWorld("Chatland").Concat([
            "key T", "type Chat Field hello there", "key Enter", "key T", "type Chat Field /help", "key Enter", "frames 5", "screen",
        ]));

        // Carriage returns are removed so the expected newline also matches Windows line endings.
        Assert.Contains("Player:\n  hello there", screens[^1].Replace("\r", ""));
        Assert.Contains("/help - Lists the commands you may use.", screens[^1]);
        Assert.Equal(0.5f, ChatView.LineAlpha(10.75f, 10f, 1.5f));
    }

    [Fact]
    public void PauseMenuStopsTheGameAndEscapeClosesTheOpenWindowFirst()
    {
        var screens = Play(NewWorld("Pauseland").Concat([
            "key M", "key Escape", "screen", "key Escape", "screen", "click Settings", "key Escape", "screen",
            "click Report Bug", "screen", "key Escape", "click Resume", "screen", "key Escape", "click Quit",
        ]));

        // Indexed from the end: ^5 is after M then Escape (only the map closed), ^4 after the
        // second Escape, ^3 after Settings then Escape, ^2 after Report Bug, ^1 after Resume.
        Assert.DoesNotContain("PAUSED", screens[^5]);
        Assert.DoesNotContain("Map:", screens[^5]);
        Assert.Contains("PAUSED", screens[^4]);
        Assert.Contains("Game time: stopped", screens[^4]);
        Assert.Contains("PAUSED", screens[^3]);
        Assert.DoesNotContain("Settings Window:", screens[^3]);
        Assert.Contains("Report Dialog:", screens[^2]);
        Assert.DoesNotContain("Game time: stopped", screens[^1]);
        // Quit at the end leaves the world, and the save it triggers shows up only in the log.
        Assert.Contains("[World] Saved on leaving", Logged());
    }

    [Fact]
    public void SettingsAreAppliedAndKeptAfterARestart()
    {
        // The first run changes the settings and quits; the second run starts again from the menu
        // and reads them back, so they must have been stored between runs.
        Play([
            "click Settings", "slide Volume Slider 0.5", "slide View Distance Slider 6", "slide Frame Rate Slider 3",
            "click Language Button", "click Language en", "click Back", "quit",
        ]);
        var screens = Play(["click Settings", "screen", "quit"]);

        Assert.Contains("Volume Slider: 0.5", screens[^1]);
        Assert.Contains("6 chunks (96 blocks)", screens[^1]);
        Assert.Contains("120 frames a second", screens[^1]);
        Assert.Contains("[ENGLISH]", screens[^1]);
        Assert.Contains("Settings: language en, view distance 6 chunks, FPS limit 120 FPS, volume 50 %", Logged());
        Assert.Equal(0.5f, SoundVolume.Value);
        Assert.Equal("en", PlayerPrefs.GetString(Texts.LanguagePreference));
    }

    [Fact]
    public void LoadingScreenDebugOverlayResourceHelpAndSavingScreenShow()
    {
        // Open's loop writes its first screen right after Create world, so screens[0] is the
        // loading screen.
        var screens = Play(Open("click Single player", "click New world", "type World Name Helpland", "type Seed 42", "click Create world", "screen")
            .Concat(["key F3", "key F1", "frames 30", "screen", "key Escape", "click Main menu", "frames 5"]));

        Assert.Contains("Opening the world", screens[0]);
        // The last screen comes after F3 and F1; the Escape and Main menu steps that follow write
        // no screen, so the saving screen is checked through the log.
        Assert.Contains("XYZ -27.500", screens[^1]);
        Assert.Contains("Where to find things", screens[^1]);
        Assert.Contains("In wide basins", screens[^1]);
        Assert.Contains("/ Peat / Sand\n", screens[^1].Replace("\r", ""));
        Assert.DoesNotContain("help.", screens[^1]);
        Assert.Contains("saving it behind the saving screen", Logged());
    }

    [Fact]
    public void GamepadDrivesTheMenusThePauseMenuTheMapAndTheInventory()
    {
        // The pad steps before NewWorld move the focus through the main menu and into and out of
        // the New world form.
        var screens = Play(new[] { "pad dpad/down", "pad dpad/down", "screen", "pad dpad/up", "pad buttonSouth", "screen",
                "pad buttonSouth", "screen", "pad buttonEast", "screen" }
            .Concat(NewWorld("Padland")).Concat([
                "pad start", "pad dpad/down", "screen", "pad dpad/up", "pad buttonSouth", "pad rightShoulder", "pad leftStick/left 10", "screen",
                "pad buttonWest", "pad buttonSouth", "screen", "pad buttonNorth", "pad leftStick/right", "screen",
            ]));

        Assert.Contains("[MULTIPLAYER] <focus>", screens[0]);
        Assert.Contains("[NEW WORLD] <focus>", screens[1]);
        Assert.Contains("[CREATE WORLD]", screens[2]);
        Assert.Contains("[NEW WORLD] <focus>", screens[3]);
        Assert.Contains("PAUSED", screens[^4]);
        Assert.Contains("[MAIN MENU] <focus>", screens[^4]);
        Assert.Matches(@"Map: .*centre \(-[1-9]\d\d, 5\)", screens[^3]);
        Assert.Contains("centre (-28, 5), contours on, walking", screens[^2]);
        Assert.Contains("Gamepad cursor: Hotbar Slot 2", screens[^1]);
    }

    [Fact]
    public void TheMapShowsWhereThePlayerDiedAndItsDialogDeletesIt()
    {
        var screens = Play(Open("click Single player", "click New world", "type World Name Deathland", "type Seed 42", "click Sandbox",
            "click Create world").Concat([
                "key Space", "key Space", "hold Space+W 200", "key T", "type Chat Field /gamemode survival", "key Enter",
                "frames 200", "key M", "screen",
            ]).Concat(ToTheDeath()).Concat(["tap Map/Stage", "screen", "click Delete", "screen"]));

        // ^3 is the map screen written before ToTheDeath runs; that helper reads it to choose the
        // drag.
        Assert.Matches(@"Map: .*, 0 markers, death at -28, \d\d", screens[^3]);
        Assert.Contains("Where you died\n  [Save]\n  [Delete]", screens[^2].Replace("\r", ""));
        Assert.DoesNotContain("death at", screens[^1]);
    }

    /// <summary>Drags the map until the death's spot lies in its middle (at 1 px : 1).</summary>
    private IEnumerable<string> ToTheDeath()
    {
        // RightToLeft returns the last match, which belongs to the newest map screen. Groups 1 and
        // 2 are the centre and groups 3 and 4 the death spot, so a centre of (-28, 5) with a death
        // at -40, 60 gives "drag Map/Stage 12 -55".
        var at = Regex.Match(_screen.ToString(), @"centre \((-?\d+), (-?\d+)\).*death at (-?\d+), (-?\d+)", RegexOptions.RightToLeft);
        int Of(int group) => int.Parse(at.Groups[group].Value);
        yield return $"drag Map/Stage {Of(1) - Of(3)} {Of(2) - Of(4)}";
    }

    [Fact]
    public void OnTheServerTheMapShowsTheOtherPlayer()
    {
        // Port 0 lets the server take any free port, which is then read from server.Port.
        using var server = new GameServer(SaveGame.Open(Path.Combine(_data, "server"), new TerrainSettings { Seed = 42 }, GameMode.Survival));
        server.Start(0);
        using var bob = new NetworkGameClient("Bob");
        bool stop = false;
        // Play blocks this thread while the client runs, so this thread keeps updating the server
        // and polling Bob in the meantime.
        var pump = new Thread(() =>
        {
            // The flag is written from the test thread in the finally block, so both sides access
            // it through Volatile.
            for (var clock = System.Diagnostics.Stopwatch.StartNew(); !Volatile.Read(ref stop); Thread.Sleep(5))
            {
                // Each Update gets the seconds since the previous one, and the clock restarts for
                // the next round.
                server.Update((float)clock.Elapsed.TotalSeconds);
                clock.Restart();
                bob.PollEvents();
            }
        });
        bob.Connect("127.0.0.1", server.Port);
        pump.Start();
        try
        {
            // Bob's join seeks the world's spawn, which holds the server longer than the game tries to connect.
            Assert.True(SpinWait.SpinUntil(() => bob.IsConnected, TimeSpan.FromSeconds(60)));
            // Ann joins through the multiplayer form, and Until keeps adding frames until Bob
            // appears on her screen.
            var screens = Play(new[] { "click Multiplayer", $"type Address 127.0.0.1:{server.Port}", "type Name Ann", "click Connect" }
                .Concat(Until("Other player: Bob")).Concat(["key M", "screen", "quit"]));

            // Bob has to appear as a line of his own among the indented lines under "Map:".
            Assert.Matches(@"Map:\n(  .*\n)*  Bob\n", screens[^1].Replace("\r", ""));
        }
        finally
        {
            Volatile.Write(ref stop, true);
            // The pump thread is joined inside finally, before the server and Bob are disposed at
            // the end of the method, so it never updates them after disposal.
            pump.Join();
        }
    }

    private string Logged()
    {
        lock (_log) return _log.ToString();
    }

    /// <summary>Plays the steps from the main menu; the screens they wrote down, in order.</summary>
    private string[] Play(IEnumerable<string> steps)
    {
        StandIn.QuitRequested = false;
        // Output of earlier Play calls in this test is skipped by starting at the current length.
        int start = _screen.GetStringBuilder().Length;
        UnityPlayer.Player.Run(["--data", _data, "--resources", Script.RepositoryRoot()], new Script(steps), _screen);
        // The text before the first marker is dropped, so each element holds what one "screen"
        // step wrote.
        return _screen.ToString()[start..].Split("--- screen").Skip(1).ToArray();
    }

    private IEnumerable<string> NewWorld(string name)
        => Open("click Single player", "click New world", $"type World Name {name}", "type Seed 42", "click Create world");

    /// <summary>The steps that open a world, then frames until the chunks round the player are drawn.</summary>
    private IEnumerable<string> Open(params string[] steps)
    {
        foreach (var step in steps) yield return step;
        int from = _screen.GetStringBuilder().Length;
        // At most 60 rounds of 60 frames. from is taken when the loop is reached, after the steps
        // above have run, so output written before this world opened cannot end the wait.
        for (int i = 0; i < 60 && !_screen.ToString()[from..].Contains("25 of 25 drawn round the player"); i++)
        {
            yield return "frames 60";
            yield return "screen";
        }
    }

    /// <summary>Frames until the screen shows the text: the game works some things out in the background.</summary>
    private IEnumerable<string> Until(string text)
    {
        int from = _screen.GetStringBuilder().Length;
        // At most 30 rounds of 30 frames, counting only output written after this point.
        for (int i = 0; i < 30 && !_screen.ToString()[from..].Contains(text); i++)
        {
            yield return "frames 30";
            yield return "screen";
        }
    }


}
