using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using UnityEngine;
using VoxelGame.App;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Reports;
using VoxelGame.Server;
using VoxelGame.UI;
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
    private readonly string _data = Directory.CreateTempSubdirectory("vg-launch-").FullName;
    private readonly StringWriter _screen = new();
    private readonly StringBuilder _log = new();
    private bool _stepsRanOut;

    public LaunchTests()
    {
        StandIn.QuitRequested = false;
        Application.logMessageReceivedThreaded += Logged;
    }

    private void Logged(string message, string stack, LogType type)
    {
        lock (_log) _log.AppendLine(message);
    }

    public void Dispose()
    {
        Application.logMessageReceivedThreaded -= Logged;
        StandIn.QuitRequested = false;
        Directory.Delete(_data, true);
    }

    private string Play(string[] arguments, Func<IEnumerable<string>> steps)
    {
        IEnumerable<string> Played()
        {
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
        for (int i = 0; i < 60 && !_screen.ToString().Contains(text); i++)
        {
            yield return "frames 60";
            yield return "screen";
        }
    }

    [Fact]
    public void ConnectAndNameJoinTheServerAtOnceAndLeavingKeepsItsMap()
    {
        using var server = new GameServer(SaveGame.Open(Path.Combine(_data, "server"), TerrainSettings.Flat(16, seed: 9), GameMode.Survival));
        server.Start(0);
        using var stop = new CancellationTokenSource();
        var serving = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested) { server.Update(0.02f); await Task.Delay(20); }
        });

        string shown = Play(["-connect", $"127.0.0.1:{server.Port}", "-name", "Ann"],
            () => Until("on the ground, connected").Append("quit"));
        stop.Cancel();
        serving.Wait();

        Assert.Contains($"Connecting to 127.0.0.1:{server.Port} as 'Ann'", _log.ToString());
        Assert.Contains("on the ground, connected, Survival", shown);
        Assert.Equal("Ann", MainMenu.RememberedPlayerName());
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(_data, "Maps", $"127.0.0.1_{server.Port}", "9"), "*.map"));
    }

    [Fact]
    public void GenerationFingerprintsWriteTheSameFileAsAnotherRun()
    {
        var other = Task.Run(GenerationFingerprints.All);

        Play(["-generationFingerprints"], () => ["frames 6000"]);

        Assert.False(_stepsRanOut);
        string[] lines = File.ReadAllLines(Path.Combine(_data, "generation-fingerprints.txt"));
        Assert.Equal(other.Result.Select(f => $"{f.Name}: {f.Code}"), lines.Skip(2));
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

        string shown = Play([], () => SendReport(server, "Report a bug", "Quit sticks").Concat(Until("number 1.")).Append("quit"));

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

        string shown = Play([], () => SendReport($"http://127.0.0.1:{port}", "Suggest an idea", "Wider lakes")
            .Concat(Until("Ideas are closed today.")).Append("quit"));

        Assert.Contains("Ideas are closed today.", shown[shown.LastIndexOf("Report Dialog:", StringComparison.Ordinal)..]);
    }

    private static IEnumerable<string> SendReport(string server, string button, string title)
    {
        Object.FindAnyObjectByType<ReportDialog>()!.Sender = new ReportSender(server);
        yield return "click " + button;
        yield return "type Title Field " + title;
        yield return "type Description Field It happens each time.";
        yield return "click Send";
    }

    [Fact]
    public void SessionLogAndStateAreWhatReportsCarry()
    {
        string state = "", log = "";
        Play([], () =>
        {
            state = SessionMonitor.DescribeState();
            log = LogTail.Game.ForReport();
            return ["quit"];
        });

        Assert.StartsWith("=== The game when reported", state);
        Assert.Contains("Scene: MainMenu; window open: none", state);
        Assert.Contains("[Start] Voxineer", log);
        Assert.Contains("[Game] Scene MainMenu loaded.", log);
    }

    [Fact]
    public void ClosingTheGameSavesTheWorldAndItsMap()
    {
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
        StandIn.DataFolder = _data;
        PlayerPrefs.SetInt(FrameRateSetting.PrefsKey, 60);
        PlayerPrefs.Save();
        Application.targetFrameRate = -1;
        Screen.fullScreenMode = FullScreenMode.Windowed;

        Play([], () => ["quit"]);

        Assert.Equal(60, Application.targetFrameRate);
        Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
    }

    private static int FreePort()
    {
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
        var main = Assembly.Load("ReportServer").EntryPoint!;
        new Thread(() => main.Invoke(null, [new[] { "--port", port.ToString(), "--folder", folder }])) { IsBackground = true }.Start();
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
