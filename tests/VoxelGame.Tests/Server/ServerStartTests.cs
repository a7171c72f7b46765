/*
 * Tests how the server program starts: its entry point and command-line checks, reading or writing
 * the settings file, log files kept per start, console commands and the periodic background save.
 * `Run` calls the assembly's real entry point through reflection, with console output captured and
 * restored afterwards. The other tests drive `ServerConfig`, `ServerLogFile`, `ServerConsole` and
 * `SaveGame` directly inside a temporary folder that `Dispose` deletes.
 */
using System.Reflection;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Server;
using Xunit;

namespace VoxelGame.Tests.Server;

/// <summary>The command line, the settings file, the log files, the console and the save, as the program starts them.</summary>
public sealed class ServerStartTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("vg-start-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    // Runs the program's own entry point, catching what it prints.
    private static (int Code, string Output) Run(params string[] args)
    {
        // Both writers are saved first so the `finally` block can put them back even when the
        // entry point throws.
        TextWriter output = Console.Out, error = Console.Error;
        var caught = new StringWriter();
        Console.SetOut(caught);
        Console.SetError(caught);
        try
        {
            // The string array is wrapped as the single argument of the entry point, and its
            // return value is the exit code.
            var code = (int)typeof(GameServer).Assembly.EntryPoint!.Invoke(null, [args])!;
            return (code, caught.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    [Fact]
    public void VersionAloneIsPrintedAndAnythingElseGetsTheUsage()
    {
        var (code, output) = Run("--version");
        Assert.Equal(0, code);
        Assert.Contains("0.1.0 dev (protocol 170)", output);

        // --version is accepted only on its own; extra arguments, --config with no path or a
        // negative jitter get exit code 1 and the usage text.
        Assert.Equal(1, Run("--version", "--latency", "5").Code);
        Assert.Equal(1, Run("--config").Code);
        Assert.Contains("Usage:", Run("--jitter", "-1").Output);
    }

    [Fact]
    public void ABrokenSettingsFileIsRefusedAfterTheLogIsStarted()
    {
        var path = Path.Combine(_folder, "server.ini");
        // 80000 is above the highest UDP port, 65535.
        File.WriteAllText(path, "port = 80000\n");
        var (code, output) = Run("--config", path);
        Assert.Equal(1, code);
        Assert.Contains("port must be a number", output);
        // Exactly one log file in a logs folder beside the settings file shows that the log was
        // started before the settings were refused.
        Assert.Single(Directory.GetFiles(Path.Combine(_folder, "logs")));
    }

    [Fact]
    public void AMissingSettingsFileIsWrittenWithTheDefaultsAndEveryKeyIsRead()
    {
        var path = Path.Combine(_folder, "server.ini");
        var defaults = ServerConfig.LoadOrCreate(path, out var created);
        Assert.True(created);
        Assert.Equal(ServerConfig.DefaultText, File.ReadAllText(path));
        // Defaults put the world folder beside the settings file, leave the seed unset and use one
        // water thread.
        Assert.Equal((7777, Path.Combine(_folder, "world"), null, GameMode.Survival, 1), (defaults.Port, defaults.WorldFolder, defaults.Seed, defaults.Mode, defaults.WaterThreads));

        // The unknown key `colour` gives a warning instead of an error, and `water_threads = auto`
        // comes back as null.
        var config = ServerConfig.Parse("port = 4000\nworld = w\nseed = green hills\nmode = sandbox\nadmins = Ann, Bea\nwater_threads = auto\ncolour = red\n", _folder);
        Assert.Equal((4000, Path.Combine(_folder, "w"), GameMode.Sandbox, null), (config.Port, config.WorldFolder, config.Mode, config.WaterThreads));
        // A seed that is not a number is turned into one from its text, so changing one letter
        // changes the seed, while "42" is read as the number 42.
        Assert.Equal(WorldLibrary.SeedFromText("green hills"), config.Seed);
        Assert.NotEqual(WorldLibrary.SeedFromText("green hill"), config.Seed);
        Assert.Equal(42, ServerConfig.Parse("seed = 42", _folder).Seed);
        Assert.Equal(["Ann", "Bea"], config.Admins);
        Assert.Contains("unknown setting 'colour'", Assert.Single(config.Warnings));
        // A key given twice makes the whole text invalid.
        Assert.Throws<FormatException>(() => ServerConfig.Parse("port = 1\nport = 2", _folder));
    }

    [Fact]
    public void EachStartHasItsLogFileAndTheNewestTenAreKept()
    {
        var logs = Path.Combine(_folder, "logs");
        var start = new DateTime(2024, 1, 1, 12, 0, 0);
        // Thirteen starts, one minute apart: only the newest ten files may be kept, so the oldest
        // left is minute 3.
        for (var i = 0; i < 12; i++)
            ServerLogFile.Start(logs, start.AddMinutes(i)).Dispose();
        using var log = ServerLogFile.Start(logs, start.AddMinutes(12));
        var console = new StringWriter();
        // `Tee` writes the line to the console and to the log file.
        log.Tee(console).WriteLine("Listening.");

        var files = Directory.GetFiles(logs).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(10, files.Count);
        Assert.Equal("server-2024-01-01_12-03-00.log", files[0]);
        Assert.Equal("Listening." + Environment.NewLine, console.ToString());
        // The log is still open for writing, so it is read with `FileShare.ReadWrite`.
        using var reader = new StreamReader(new FileStream(log.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        Assert.Contains("Listening.", reader.ReadToEnd());
    }

    [Fact]
    public void TheConsoleRunsHelpGameModeTimeAndStop()
    {
        var save = SaveGame.Unsaved(new GameSimulation(new TerrainSettings { Seed = 1 }), GameMode.Survival);
        var ann = save.AddPlayer("Ann", 0, 0);
        var lines = new List<string>();
        var stopped = false;
        var console = new ServerConsole(save.Simulation, () => stopped = true, lines.Add);
        // Lines are read from the reader in the background and run only when `RunPending` is
        // called, so the loop below calls it.
        console.StartReading(new StringReader("help\ngamemode sandbox Ann\nsetgametime noon\n"));
        var events = new List<IGameEvent>();
        // Runs pending commands and drains simulation events for up to 5 s, until the time-set
        // notice from `setgametime noon` appears.
        SpinWait.SpinUntil(() => { console.RunPending(); save.Simulation.DrainEvents(events); return events.OfType<ChatMessageEvent>().Any(e => e.Notice?.Key == "chat.time_set"); }, 5000);
        Assert.Contains(lines, line => line.StartsWith("/gamemode"));
        Assert.Equal(GameMode.Sandbox, ann.Mode);
        Assert.Contains(events, e => e is ChatMessageEvent { Notice.Key: "chat.time_set" });
        Assert.False(stopped);

        // `Enqueue` adds a command directly; `stop` must call the callback passed in.
        console.Enqueue("stop");
        console.RunPending();
        Assert.True(stopped);
    }

    [Fact]
    public void TheWorldIsSavedEveryMinuteBesideTheGame()
    {
        var save = SaveGame.Open(Path.Combine(_folder, "world"), new TerrainSettings { Seed = 3 }, GameMode.Survival);
        var written = new List<SaveGame.SaveTimes>();
        save.BackgroundSaveWritten += written.Add;
        save.AddPlayer("Ann", 0, 0);
        // Ticks up to the autosave interval, then keeps ticking until the background write
        // reports, for at most 60 s.
        for (var tick = 0; tick < SaveGame.AutosaveIntervalTicks; tick++) save.Tick();
        SpinWait.SpinUntil(() => { save.Tick(); return written.Count > 0; }, 60000);
        // A periodic save, not one made as a player left, and it counts the one player.
        Assert.False(Assert.Single(written).AtLeave);
        Assert.Equal(1, written[0].Players);
        Assert.True(save.Store!.TryLoadPlayer("Ann", out _));
        // The spin's ticks may have begun the next autosave; Save waits for its write before the folder goes.
        save.Save();
    }
}
