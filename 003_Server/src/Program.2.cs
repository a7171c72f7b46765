/*
 * Starts the headless game server. It parses the command-line options, copies console output into
 * a log file, loads or creates the settings file and opens or generates the saved world. It then
 * runs a loop that handles console commands and advances the server by the real time elapsed,
 * until a stop is requested. Ctrl+C, SIGHUP, SIGTERM and the console's stop command all cancel one
 * CancellationTokenSource. On the way out the world is saved, the server is disposed and an event
 * is set that a signal handler may be waiting on. OneLineNetLogger sends LiteNetLib's messages to
 * the console as single timestamped lines.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using LiteNetLib;
using VoxelGame.Core;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Server;

internal class Program
{
    private static int Main(string[] args)
    {
        // UTF-8 without a byte-order mark, so redirected output and the log file do not begin with
        // a BOM, and characters such as the ± printed later come out correctly.
        Console.OutputEncoding = new UTF8Encoding(false);
        var version = Protocol.BuildVersion.Parse(typeof(GameServer).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion);
        // --version works only as the sole argument; next to other arguments it reaches the
        // default case below and exits with 1.
        if (args.Length == 1 && args[0] == "--version")
        {
            Console.WriteLine($"{version.DisplayName} (protocol {Protocol.Version})");
            return 0;
        }

        string configPath = Path.Combine(AppContext.BaseDirectory, ServerConfig.FileName);
        int simulatedLatencyMs = 0;
        int simulatedJitterMs = 0;
        for (int i = 0; i < args.Length; i++)
        {
            // next is null for the last argument, and int.TryParse(null) returns false, so a
            // trailing "--latency" or "--jitter" with no value falls to the default case.
            string next = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                // Each option advances i past its value. A negative or non-numeric value fails its
                // guard, as in "--latency -5", and ends the program with exit code 1.
                case "--config" when next != null: configPath = next; i++; break;
                case "--latency" when int.TryParse(next, out int l) && l >= 0: simulatedLatencyMs = l; i++; break;
                case "--jitter" when int.TryParse(next, out int j) && j >= 0: simulatedJitterMs = j; i++; break;
                default:
                    Console.Error.WriteLine($"Unknown or incomplete argument '{args[i]}'.");
                    Console.Error.WriteLine("Usage: [--config <file>] [--latency <ms>] [--jitter <ms>], or --version. "
                        + "Port, world and seed are set in server.ini.");
                    return 1;
            }
        }

        // The console output also goes to a log file in logs/ next to the server.ini.
        ServerLogFile logFile = null;
        // The logs folder sits beside the settings file, for example "--config
        // /srv/game/server.ini" gives /srv/game/logs. The fallback covers a path whose directory
        // part is null.
        string logDirectory = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(configPath)) ?? AppContext.BaseDirectory, "logs");
        try
        {
            logFile = ServerLogFile.Start(logDirectory, DateTime.Now);
            // Both writers are replaced before any startup message, so everything printed from
            // here on also reaches the file.
            Console.SetOut(logFile.Tee(Console.Out));
            Console.SetError(logFile.Tee(Console.Error));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A log file that cannot be written is not fatal; the server keeps running with
            // console output only.
            Console.Error.WriteLine($"Cannot write a log file in '{logDirectory}', the log goes to this console only: {e.Message}");
        }

        Console.WriteLine($"{Protocol.Title} server {version.DisplayName} (protocol {Protocol.Version})");
        if (logFile != null) Console.WriteLine($"Log file {logFile.Path}.");

        ServerConfig config;
        try
        {
            config = ServerConfig.LoadOrCreate(configPath, out bool created);
            Console.WriteLine(created
                ? $"Created the settings file {Path.GetFullPath(configPath)} with the defaults."
                : $"Settings from {Path.GetFullPath(configPath)}.");
        }
        catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Cannot use the settings file '{Path.GetFullPath(configPath)}': {e.Message}");
            return 1;
        }

        foreach (var warning in config.Warnings)
            Console.WriteLine($"Warning, server.ini: {warning}");

        var terrainSettings = new TerrainSettings();
        terrainSettings.Seed = config.Seed ?? Random.Shared.Next(); // used only when the world is generated

        // Ctrl+C, closing the window, SIGTERM (service stop) and the console "stop" command
        // stop the loop like "stop". A signal waits up to four seconds for the save, since the
        // process may end right after the handler returns.
        using var stop = new CancellationTokenSource();
        // Setting e.Cancel keeps the runtime from ending the process, so the loop exits normally
        // and the finally block saves.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

        SaveGame save;
        try
        {
            save = SaveGame.Open(config.WorldFolder, terrainSettings, config.Mode);
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Cannot open the world in '{config.WorldFolder}': {e.Message}");
            Console.Error.WriteLine("Fix or move that folder, or set another one as 'world' in server.ini.");
            return 1;
        }

        // The seed is read from the opened world, not from terrainSettings, because a loaded world
        // keeps the seed it was generated with.
        int worldSeed = save.Simulation.World.Terrain.Seed;
        string joinMode = GameModes.Name(save.DefaultMode);
        if (save.IsNewWorld)
            Console.WriteLine($"Created a new world (seed {worldSeed}, new players in {joinMode}) in {save.Store.Directory}.");
        else
            Console.WriteLine($"Loaded the world (seed {worldSeed}, new players in {joinMode}, {save.Simulation.World.ChunkCount} saved chunks) from {save.Store.Directory} in {save.LastOpen}.");
        if (save.WaterRecordsPassedOver > 0)
            Console.WriteLine($"Note: {save.WaterRecordsPassedOver} records of the saved water did not fit the world " +
                              "(edited by a tool, or a file lost) and were passed over; that water is read from its cells.");
        // 'seed' in server.ini only applies when the world is generated.
        if (!save.IsNewWorld && config.Seed != null && config.Seed != worldSeed)
            Console.WriteLine($"Note: seed '{config.SeedText}' in {ServerConfig.FileName} is ignored, " +
                              $"the saved world keeps seed {worldSeed}. Delete the world folder for a new world.");
        // 'mode' in server.ini only applies when the world is generated.
        if (!save.IsNewWorld && config.Mode != save.DefaultMode)
            Console.WriteLine($"Note: mode {GameModes.Name(config.Mode)} in {ServerConfig.FileName} is ignored, " +
                              $"the saved world starts new players in {joinMode}. Delete the world folder for a new world.");

        // Admins and water threads are applied to the simulation before the server starts
        // accepting players.
        foreach (string admin in config.Admins) save.Simulation.Admins.Add(admin);
        save.Simulation.WaterThreads = config.WaterThreads;
        Console.WriteLine(config.Admins.Count > 0
            ? $"Admins: {string.Join(", ", config.Admins)}."
            : $"No admins: no player may use /gamemode or /setgametime, only this console (set 'admins' in {ServerConfig.FileName}).");

        // Set only at the end of the finally block, after the save and Dispose, so a signal
        // handler waiting on it knows shutdown has finished.
        using var saved = new ManualResetEventSlim();
        using PosixSignalRegistration hup = PosixSignalRegistration.Create(PosixSignal.SIGHUP, Stop);
        using PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        // Handles both SIGHUP and SIGTERM. context.Cancel suppresses the default termination. If
        // saving takes longer than the wait, the handler returns anyway and the process may end.
        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            stop.Cancel();
            saved.Wait(TimeSpan.FromSeconds(4));
        }

        var log = new Action<string>(line => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {line}"));

        // Assigned before the server is created, so messages from the network library during Start
        // already use the one-line format.
        NetDebug.Logger = new OneLineNetLogger();
        var server = new GameServer(save)
        {
            SimulatedRoundTripMs = simulatedLatencyMs,
            SimulatedJitterMs = simulatedJitterMs,
        };
        server.Log += log;
        try
        {
            try
            {
                // A failed Start is reported as a taken port. The return inside the try still runs
                // the finally block, so Save and Dispose are called in that case too.
                server.Start(config.Port);
            }
            catch (InvalidOperationException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine($"Stop the other program, or set another 'port' in {ServerConfig.FileName}.");
                return 1;
            }

            // The console's stop command cancels the same token source as Ctrl+C and the signals.
            var console = new ServerConsole(save.Simulation, stop.Cancel, Console.WriteLine);
            // What the operator typed joins the log file too, marked as typed.
            if (logFile != null) console.LineRunning += line => logFile.WriteFileOnly($"[{DateTime.Now:HH:mm:ss}] > {line}");
            console.StartReading(Console.In);

            Console.WriteLine($"{Protocol.Title} server running. Type a command (help lists them), stop or Ctrl+C to stop (the world is saved on exit and every minute).");
            if (simulatedLatencyMs > 0 || simulatedJitterMs > 0)
                Console.WriteLine($"Simulating {simulatedLatencyMs} ms round trip ± {simulatedJitterMs / 2} ms.");

            var clock = System.Diagnostics.Stopwatch.StartNew();
            double previous = clock.Elapsed.TotalSeconds;
            while (!stop.IsCancellationRequested)
            {
                // Queued console commands run on this thread, between two server updates.
                console.RunPending();
                double now = clock.Elapsed.TotalSeconds;
                // The server gets the real seconds since the previous pass, for example 10.016 −
                // 10.000 gives Update(0.016f). Stopwatch is used because it is not affected by
                // changes to the wall clock.
                server.Update((float)(now - previous));
                previous = now;
                Thread.Sleep(1);
            }
        }
        finally
        {
            // The save is retried a few times, half a second apart.
            for (int attempt = 1; attempt < 3 && !server.Save(); attempt++) Thread.Sleep(500);
            // The loop above calls Save at most twice, with a 500 ms pause after each failure,
            // before the server is disposed.
            server.Dispose();
            saved.Set();
        }
        Console.WriteLine("Server stopped.");
        return 0;
    }
}

// The headless server's console and the log file get one line per event.
internal sealed class OneLineNetLogger : INetLogger
{
    public void WriteNet(NetLogLevel level, string str, params object[] args)
    {
        // Format runs only when arguments are given, so a plain message containing braces is
        // printed as is instead of throwing.
        string text = args is { Length: > 0 } ? string.Format(str, args) : str;
        // Only the text before the first line break is kept. A multi-line message, such as one
        // with a stack trace, prints just its first line.
        int multiLine = text.IndexOfAny(new[] { '\r', '\n' });
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [Net] {(multiLine < 0 ? text : text[..multiLine])}");
    }
}
