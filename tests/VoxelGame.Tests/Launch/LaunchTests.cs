/*
 * Runs the game's main menu through UnityPlayer.Player and checks what launch arguments, closing
 * and reports lead to. Most tests use Play, which runs the player in this process with a script of
 * steps. The screen text gathers in _screen and every Unity log line gathers in _log, so
 * assertions can read both after the run. Tests that need the game to read its own command line
 * use PlayStarted instead, which starts a separate dotnet process and talks to it over stdin and
 * stdout. Each test gets a fresh temporary data folder, which Dispose deletes along with
 * everything the run wrote there.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using UnityEngine;
using VoxelGame.App;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Networking;
using VoxelGame.Reports;
using VoxelGame.Server;
using VoxelGame.Tests.Player;
using Xunit;
using Object = UnityEngine.Object;

namespace VoxelGame.Tests.Launch;

/// <summary>
/// The game started by the stand-in player at the main menu, which then takes launch arguments as its
/// Start takes the process's own (MainMenu.ApplyLaunchArguments). One stand-in engine per process, so
/// these run with the other player runs, one at a time.
/// </summary>
[Collection(nameof(VoxelGame.Tests.Player.PlayerRunTests))]
public sealed class LaunchTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder; saves, maps,
    /// reports and output files all land under it.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("vg-launch-").FullName;
    private readonly StringWriter _screen = new();
    private readonly StringBuilder _log = new();
    /// <summary>
    /// Set only when the script yields its last step. A test asserting it is false shows that the
    /// game quit on its own before the frames ran out.
    /// </summary>
    private bool _stepsRanOut;

    public LaunchTests()
    {
        // Reset here and again in Dispose, so a quit flag left by one run in the shared process
        // can't end the next run at once.
        StandIn.QuitRequested = false;
        // The threaded event also delivers messages logged off the main thread, such as the game
        // server's, which is why Logged takes a lock.
        Application.logMessageReceivedThreaded += Logged;
    }

    private void Logged(string message, string stack, LogType type)
    {
        // Threaded callbacks may arrive from several threads at once, and StringBuilder is not
        // thread-safe.
        lock (_log) _log.AppendLine(message);
    }

    public void Dispose()
    {
        Application.logMessageReceivedThreaded -= Logged;
        StandIn.QuitRequested = false;
        Directory.Delete(_data, true);
    }

    /// <summary>
    /// Played is lazy: its body, including the launch arguments, only runs when the player first
    /// asks the script for a step, when the main menu already exists. The steps function is also
    /// called at that point, so work done in it sees the running game.
    /// </summary>
    private string Play(string[] arguments, Func<IEnumerable<string>> steps)
    {
        IEnumerable<string> Played()
        {
            // With no arguments the menu is left as its Start set it up; otherwise "game" goes
            // ahead of the arguments before they are parsed.
            if (arguments.Length > 0)
                Object.FindAnyObjectByType<MainMenu>()!.ApplyLaunchArguments(LaunchArguments.Parse(["game", .. arguments]));
            foreach (var step in steps()) yield return step;
            _stepsRanOut = true;
        }
        UnityPlayer.Player.Run(["--data", _data, "--resources", Script.RepositoryRoot()], new Script(Played()), _screen);
        return _screen.ToString();
    }

    /// <summary>Frames, a second at a time, until the screen shows <paramref name="text"/> or a minute passed.</summary>
    private IEnumerable<string> Until(string text)
    {
        // At most 60 rounds of 60 frames; each round ends with a "screen" step, which writes the
        // screen to _screen and gives the check something new to read.
        for (int i = 0; i < 60 && !_screen.ToString().Contains(text); i++)
        {
            yield return "frames 60";
            yield return "screen";
        }
    }

    [Fact]
    public void ConnectAndNameJoinTheServerAtOnceAndLeavingKeepsItsMap()
    {
        // Port 0 lets the operating system choose a free port, which is read back through
        // server.Port. The server is then ticked every 20 ms with a 0.02 s step on a pool thread.
        using var server = new GameServer(SaveGame.Open(Path.Combine(_data, "server"), TerrainSettings.Flat(16, seed: 9), GameMode.Survival));
        server.Start(0);
        using var stop = new CancellationTokenSource();
        var serving = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested) { server.Update(0.02f); await Task.Delay(20); }
        });

        string shown = Play(["-connect", $"127.0.0.1:{server.Port}", "-name", "Ann"],
            () => Until("on the ground, connected").Append("quit"));
        // The tick loop is stopped and awaited before the assertions and before the using blocks
        // dispose the server.
        stop.Cancel();
        serving.Wait();

        Assert.Contains($"Connecting to 127.0.0.1:{server.Port} as 'Ann'", _log.ToString());
        Assert.Contains("on the ground, connected, Survival", shown);
        Assert.Equal("Ann", MainMenu.RememberedPlayerName());
        // Maps are kept under the server's host_port folder and then a folder named after the
        // seed, 9 here.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(_data, "Maps", $"127.0.0.1_{server.Port}", "9"), "*.map"));
    }

    [Fact]
    public void GenerationFingerprintsWriteTheGoldenValues()
    {
        // A run takes a minute and a half on two cores, so the values are written here and not taken again.
        Play(["-generationFingerprints"], () => ["frames 24000"]);

        // The run must end by itself within 24000 frames.
        Assert.False(_stepsRanOut);
        string[] lines = File.ReadAllLines(Path.Combine(_data, "generation-fingerprints.txt"));
        // The first two lines of the file are skipped, and every later line is compared in order.
        Assert.Equal(
        [
            "random: 2454886589211414944", "noise: 0.62666195152103499", "terrain: -165898293", "trees: -1671929814",
            "deposits: 648073806", "small deposits: 932675132", "caves: -210128779", "ores: 1953852558", "iron: 271733473",
            "clay: -1389862781", "sea: -448853662", "biomes: -1475595833", "rocks: -1828109381", "rivers: 372891170",
            "lowered lakes: 831073496", "open mouths: 1535632151", "dry dell: 443423388",
        ], lines.Skip(2));
    }

    [Fact]
    public void FloodBenchmarkBreachesItsArenaWritesItsFileAndQuits()
    {
        Play(["-floodBenchmark", "1", "dam", "-waterThreads", "2"], () => ["frames 6000"]);

        Assert.False(_stepsRanOut);
        string report = File.ReadAllText(Path.Combine(_data, "flood-benchmark.txt"));
        Assert.Contains("the water on 2 threads", report);
        Assert.Matches(@"scenario: dam, 1 s measured, [1-9]\d* units of water in the valley", report);
        Assert.Matches(@"water: [1-9]\d* steps", report);
    }

    [Fact]
    public void ReportFromTheMenuReachesTheReportServerWithLogStateAndScreenshot()
    {
        string reports = Path.Combine(_data, "reports");
        string server = StartReportServer(reports);

        // PlayStarted is used because the game reads -reportServer from its own command line.
        string shown = PlayStarted(["-reportServer", server], SendReport("Report a bug", "Quit sticks"), "number 1.");

        Assert.Contains("Thank you! Your report is number 1.", shown);
        Assert.Contains("\"title\":\"Quit sticks\"", File.ReadAllText(Path.Combine(reports, "1", "report.json")));
        string log = File.ReadAllText(Path.Combine(reports, "1", ReportSender.LogFileName));
        Assert.Contains("Scene: MainMenu", log);
        Assert.Contains("[Game] Scene MainMenu loaded.", log);
        Assert.True(File.Exists(Path.Combine(reports, "1", "screenshot.jpg")));
    }

    [Fact]
    public void RefusedIdeaShowsTheServersError()
    {
        using var refusing = new HttpListener();
        int port = FreePort();
        refusing.Prefixes.Add($"http://127.0.0.1:{port}/");
        refusing.Start();
        _ = Task.Run(async () =>
        {
            var context = await refusing.GetContextAsync();
            context.Response.StatusCode = 400;
            context.Response.ContentType = "application/json";
            byte[] body = Encoding.UTF8.GetBytes("{\"error\": \"Ideas are closed today.\"}");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        string shown = PlayStarted(["-reportServer", $"http://127.0.0.1:{port}"], SendReport("Suggest an idea", "Wider lakes"),
            "Ideas are closed today.");

        // Only text after the last "Report Dialog:" dump is searched, so the error has to show in
        // the dialog's latest state.
        Assert.Contains("Ideas are closed today.", shown[shown.LastIndexOf("Report Dialog:", StringComparison.Ordinal)..]);
    }

    private static IEnumerable<string> SendReport(string button, string title)
    {
        yield return "click " + button;
        yield return "type Title Field " + title;
        yield return "type Description Field It happens each time.";
        yield return "click Send";
    }

    [Fact]
    public void SessionLogAndStateAreWhatReportsCarry()
    {
        string state = "", log = "";
        // The lambda runs inside the player once the menu has loaded, so it captures the live
        // session state and log tail.
        Play([], () =>
        {
            state = SessionMonitor.DescribeState();
            log = LogTail.Game.ForReport();
            return ["quit"];
        });

        Assert.StartsWith("=== The game when reported", state);
        Assert.Contains("Scene: MainMenu; window open: none", state);
        Assert.Contains("[Start] " + BuildVersion.GameName, log);
        Assert.Contains("[Game] Scene MainMenu loaded.", log);
        // Other digits than 0 to 9 in a dotted quad are no address, and they don't stop the report.
        Assert.Equal("at \u0661.\u0662.\u0663.\u0664", GameReport.ScrubAddresses("at \u0661.\u0662.\u0663.\u0664"));
    }

    [Fact]
    public void ClosingTheGameSavesTheWorldAndItsMap()
    {
        // Until makes quit wait until the world round the player is fully drawn, so there is a
        // world to save.
        Play([], () => new[] { "click Single player", "click New world", "type World Name Quitland", "type Seed 7", "click Create world" }
            .Concat(Until("25 of 25 drawn round the player")).Append("quit"));

        Assert.Contains("[World] Leaving the world: saving it behind the saving screen.", _log.ToString());
        string save = Path.Combine(_data, "Saves", "Quitland");
        Assert.True(File.Exists(Path.Combine(save, "world.dat")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(save, "map"), "*.map"));
    }

    [Fact]
    public void FrameRateAndFullScreenAreSetAtStart()
    {
        // The frame rate and window mode start opposite to the expected values, so the assertions
        // can only pass if startup changed them.
        StandIn.DataFolder = _data;
        PlayerPrefs.SetInt(FrameRateSetting.PrefsKey, 60);
        PlayerPrefs.Save();
        Application.targetFrameRate = -1;
        Screen.fullScreenMode = FullScreenMode.Windowed;

        Play([], () => ["quit"]);

        Assert.Equal(60, Application.targetFrameRate);
        Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
    }

    [Fact]
    public void FloodArenaIsBuiltAndItsWorldOpensAgainOnTheNextStart()
    {
        int lake = 0;
        bool builtAgain = false;
        IEnumerable<string> Arena()
        {
            foreach (var step in Until("25 of 25 drawn round the player")) yield return step;
            // The arena is built once the world round the player is drawn; its builder goes when it is done.
            for (int i = 0; i < 60 && Object.FindAnyObjectByType<FloodBenchmark>() != null; i++) yield return "frames 60";
            lake = LakeWater();
            yield return "quit";
        }

        // The first run builds the arena. The second run must find it saved: its builder is absent
        // and the log shows a load from Saves.
        Play(["-floodArena", "dam"], Arena);
        // 12 x-columns by 40 z-rows in LakeWater's box is 480 cells, so 3840 water blocks equal
        // eight full layers of that box.
        Assert.Equal(12 * 40 * 8, lake);

        lake = 0;
        // The screen is cleared so Until in the second run waits for that run's own text. _log
        // keeps both runs' lines.
        _screen.GetStringBuilder().Clear();
        Play(["-floodArena", "dam"], () =>
        {
            // This check runs before Arena's first step, while the world is only starting to load.
            builtAgain = Object.FindAnyObjectByType<FloodBenchmark>() != null;
            return Arena();
        });
        Assert.Contains($"[World] Loaded the world from {Path.Combine(_data, "Saves", FloodBenchmark.ArenaWorldName)}", _log.ToString());
        Assert.False(builtAgain);
        Assert.Equal(12 * 40 * 8, lake);
    }

    /// <summary>The water in the dam arena's lake, which lies one chunk over and one back from the player's.</summary>
    private static int LakeWater()
    {
        // The player's feet give the block column, from which the chunk is found. Offset(1, -1)
        // gives the lake's chunk, and ChunkOrigin gives its corner.
        var feet = Object.FindAnyObjectByType<GameBootstrap>()!.Player.transform.position;
        var corner = VoxelMath.ChunkOrigin(VoxelMath.BlockToChunk(Mathf.FloorToInt(feet.x), Mathf.FloorToInt(feet.z)).Offset(1, -1));
        int water = 0;
        // The count runs on the simulation through the host, and the result is read after Wait
        // returns, or after one minute at the latest.
        Object.FindAnyObjectByType<LocalGameHost>()!.Run(simulation =>
        {
            // Every height from MinY up to but not including MaxY is checked, inside x 1 to 12 and
            // z 4 to 43 from the corner.
            for (int y = simulation.World.Heights.MinY; y < simulation.World.Heights.MaxY; y++)
                for (int z = 4; z < 44; z++)
                    for (int x = 1; x < 13; x++)
                        if (simulation.World.GetBlock(new BlockPos(corner.X + x, y, corner.Z + z)) == BlockId.Water) water++;
        }).Wait(TimeSpan.FromMinutes(1));
        return water;
    }

    /// <summary>
    /// The stand-in player started as its own process, as a user starts it, with the game's <paramref name="arguments"/> on
    /// its command line, where the game reads -reportServer; after the steps it looks each second until the screen shows
    /// <paramref name="text"/> or a minute passed.
    /// </summary>
    private string PlayStarted(string[] arguments, IEnumerable<string> steps, string text)
    {
        // dotnet runs UnityPlayer.dll from the test output folder; steps go in on stdin and
        // screens come out on stdout.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"), "--data", _data, "--resources", Script.RepositoryRoot() }.Concat(arguments))
            start.ArgumentList.Add(argument);
        using var player = Process.Start(start)!;
        var shown = new StringBuilder();
        using var screens = new SemaphoreSlim(0);
        player.OutputDataReceived += (_, e) =>
        {
            lock (shown) shown.AppendLine(e.Data);
            // A "---" line ends a screen dump. Each release lets the loop below look at the dump
            // it asked for.
            if (e.Data == "---") screens.Release();
        };
        player.BeginOutputReadLine();
        // All the steps are written at once, and the player reads them in order.
        foreach (string step in steps) player.StandardInput.WriteLine(step);
        for (int i = 0; i < 60 && !Shown().Contains(text); i++)
        {
            // The newline puts two steps into one write: 60 frames, then a screen dump.
            player.StandardInput.WriteLine("frames 60\nscreen");
            // A timed-out Wait only returns false, so a missing dump costs one minute and the loop
            // goes on.
            screens.Wait(TimeSpan.FromMinutes(1));
        }
        player.StandardInput.WriteLine("quit");
        player.WaitForExit();
        return Shown();

        string Shown()
        {
            lock (shown) return shown.ToString();
        }
    }

    private static int FreePort()
    {
        // Port 0 picks a free loopback port. The listener is stopped at once, so the port is only
        // likely to stay free for its next user.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>stubs/ReportServer, run in this process on a free loopback port.</summary>
    private static string StartReportServer(string folder)
    {
        int port = FreePort();
        // The report server assembly's entry point runs on a background thread, so it doesn't keep
        // the test process alive.
        var main = Assembly.Load("ReportServer").EntryPoint!;
        new Thread(() => main.Invoke(null, [new[] { "--port", port.ToString(), "--folder", folder }])) { IsBackground = true }.Start();
        // Up to 100 connection attempts 100 ms apart, about ten seconds in all, wait for the
        // server to listen. The address is returned even if none succeeds.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException) { Thread.Sleep(100); }
        }
        return $"http://127.0.0.1:{port}";
    }


}
