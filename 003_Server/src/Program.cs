using System.Reflection;
using System.Runtime.InteropServices;
using LiteNetLib;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Server;

// Write the console output as UTF-8 without a byte order mark.
Console.OutputEncoding = new System.Text.UTF8Encoding(false);

string version = BuildVersion.Parse(
    typeof(GameServer).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion).DisplayName;

// Port, world and seed live in server.ini, the command line only picks the file and the simulated lag.
if (args.Length == 1 && args[0] == "--version")
{
    // The protocol number is also printed at startup, and the two must stay equal.
    Console.WriteLine($"{version} (protocol {GameProtocol.Version})");
    return 0;
}

string configPath = Path.Combine(AppContext.BaseDirectory, "server.ini");
int latency = 0, jitter = 0;
for (int i = 0; i < args.Length; i++)
{
    // On the last argument the value is null, so an option without a value fails its guard and
    // reaches the usage error.
    string? value = i + 1 < args.Length ? args[i + 1] : null;
    switch (args[i])
    {
        // Each matched option consumes its value with i++, and continue skips the error below.
        // Anything unmatched, including --version next to other arguments, ends with exit code 1.
        case "--config" when value != null: configPath = value; i++; continue;
        case "--latency" when int.TryParse(value, out int ms) && ms >= 0: latency = ms; i++; continue;
        case "--jitter" when int.TryParse(value, out int sigma) && sigma >= 0: jitter = sigma; i++; continue;
    }
    Console.Error.WriteLine($"Unknown or incomplete argument '{args[i]}'.");
    Console.Error.WriteLine("Usage: [--config <file>] [--latency <ms>] [--jitter <ms>], or --version. Port, world and seed are set in server.ini.");
    return 1;
}

// Start the log file first, so that it holds every line that follows.
ServerLogFile? logFile = null;
// The logs folder sits beside the settings file, not beside the program, unless the settings path
// has no parent directory.
string logFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configPath)) ?? AppContext.BaseDirectory, "logs");
try
{
    logFile = ServerLogFile.Start(logFolder, DateTime.Now, 10);
    Console.SetOut(logFile.Tee(Console.Out));
    Console.SetError(logFile.Tee(Console.Error));
}
catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
{
    Console.Error.WriteLine($"Cannot write a log file in '{logFolder}', the log goes to this console only: {exception.Message}");
}

Console.WriteLine($"Talrivan server {version} (protocol {GameProtocol.Version})");
if (logFile != null)
{
    Console.WriteLine($"Log file {logFile.Path}.");
}

ServerConfig config;
try
{
    config = ServerConfig.LoadOrCreate(configPath, out bool created);
    Console.WriteLine(created
        ? $"Created the settings file {Path.GetFullPath(configPath)} with the defaults."
        : $"Settings from {Path.GetFullPath(configPath)}.");
}
catch (Exception exception) when (exception is FormatException or IOException or UnauthorizedAccessException)
{
    Console.Error.WriteLine($"Cannot use the settings file '{Path.GetFullPath(configPath)}': {exception.Message}");
    return 1;
}
foreach (string warning in config.Warnings)
{
    Console.WriteLine($"Warning, server.ini: {warning}");
}

// The seed (random if left empty) only matters for a world that is created fresh,
// a world that comes off the disk carries its own seed.
TerrainSettings terrainSettings = new TerrainSettings { Seed = config.Seed ?? Random.Shared.Next() };

using var stop = new CancellationTokenSource();
// Setting Cancel keeps the process alive, so the main loop ends and the finally block saves the
// world.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

ServerLogFile? commandLog = logFile;
SaveGame save;
try
{
    save = SaveGame.Open(config.WorldFolder, terrainSettings, config.Mode);
}
catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
{
    Console.Error.WriteLine($"Cannot open the world in '{config.WorldFolder}': {exception.Message}");
    Console.Error.WriteLine("Fix or move that folder, or set another one as 'world' in server.ini.");
    return 1;
}

int worldSeed = save.Simulation.World.Terrain.Seed;
string worldMode = GameModes.Name(save.DefaultMode);
if (save.IsNewWorld)
{
    Console.WriteLine($"Created a new world (seed {worldSeed}, new players in {worldMode}) in {save.Store.Directory}.");
}
else
{
    Console.WriteLine($"Loaded the world (seed {worldSeed}, new players in {worldMode}, {save.Simulation.World.ChunkCount} saved chunks) from {save.Store.Directory} in {save.LastOpen}.");
}

// A seed or mode in server.ini is ignored with a note when the folder already holds a world.
if (!save.IsNewWorld && config.Seed != null && config.Seed.Value != worldSeed)
{
    Console.WriteLine($"Note: seed '{config.SeedText}' in server.ini is ignored, the saved world keeps seed {worldSeed}. Delete the world folder for a new world.");
}
if (!save.IsNewWorld && config.Mode != save.DefaultMode)
{
    Console.WriteLine($"Note: mode {GameModes.Name(config.Mode)} in server.ini is ignored, the saved world starts new players in {worldMode}. Delete the world folder for a new world.");
}
foreach (string admin in config.Admins)
{
    save.Simulation.Admins.Add(admin);
}
// A water_threads value wins over the count derived from the processors.
save.Simulation.WaterThreads = config.WaterThreads ?? GameSimulation.WaterThreadsFor(Environment.ProcessorCount);
string threadsFrom = config.WaterThreads == null
    ? $"The water runs on {save.Simulation.WaterThreads} thread{(save.Simulation.WaterThreads == 1 ? "" : "s")} (water_threads = auto: {Environment.ProcessorCount} processors)."
    : $"The water runs on {save.Simulation.WaterThreads} thread{(save.Simulation.WaterThreads == 1 ? "" : "s")} (water_threads in server.ini).";
Console.WriteLine(threadsFrom);
Console.WriteLine(config.Admins.Count > 0
    ? $"Admins: {string.Join(", ", config.Admins)}."
    : "No admins: no player may use /gamemode or /setgametime, only this console (set 'admins' in server.ini).");

using var saved = new ManualResetEventSlim(false);

// A shell script stops the server with "kill" (SIGTERM), a closed terminal sends SIGHUP.
// Answering the signal cancels the same token Ctrl+C does and waits up to four seconds
// for the world to be saved before the process ends.
using var hangupHandler = PosixSignalRegistration.Create(PosixSignal.SIGHUP, context => { context.Cancel = true; stop.Cancel(); saved.Wait(TimeSpan.FromSeconds(4)); });
using var terminationHandler = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Cancel(); saved.Wait(TimeSpan.FromSeconds(4)); });

NetDebug.Logger = new OneLineNetLogger();
var server = new GameServer(save, 0, 0)
{
    SimulatedRoundTripMs = latency,
    SimulatedJitterMs = jitter,
};
try
{
    // This is subscribed before Start, so messages from starting up also reach the log.
    server.Log += message => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
    try
    {
        server.Start(config.Port);
    }
    catch (InvalidOperationException exception)
    {
        Console.Error.WriteLine(exception.Message);
        Console.Error.WriteLine("Stop the other program, or set another 'port' in server.ini.");
        return 1;
    }

    // Passing stop.Cancel lets the stop command end the main loop just like Ctrl+C.
    var console = new ServerConsole(save.Simulation, stop.Cancel, Console.WriteLine);
    if (commandLog != null)
    {
        // Typed commands reach the log file only through this handler, because the console already
        // shows what was typed.
        console.LineRunning += line => commandLog.WriteFileOnly($"[{DateTime.Now:HH:mm:ss}] > {line}");
    }
    console.StartReading(Console.In);
    Console.WriteLine("Talrivan server running. Type a command (help lists them), stop or Ctrl+C to stop (the world is saved on exit and every minute).");
    if (latency > 0 || jitter > 0)
    {
        // Only half the jitter is shown: --jitter 20 prints "± 10 ms".
        Console.WriteLine($"Simulating {latency} ms round trip ± {jitter / 2} ms.");
    }

    var clock = System.Diagnostics.Stopwatch.StartNew();
    double last = clock.Elapsed.TotalSeconds;
    while (!stop.IsCancellationRequested)
    {
        console.RunPending();
        double now = clock.Elapsed.TotalSeconds;
        // Elapsed time since the last update is given in seconds. With the 1 ms sleep, a step is
        // rarely shorter than about 0.001.
        server.Update((float)(now - last));
        last = now;
        Thread.Sleep(1);
    }
}
finally
{
    // The world is saved on every way out, with a second attempt after a short pause.
    for (int attempt = 1; attempt < 3 && !server.Save(); attempt++)
    {
        // This pause follows every failed save, the second one too, so two failures add a full
        // second before the loop gives up.
        Thread.Sleep(500);
    }
    server.Dispose();
    // The signal handlers wait on this for up to four seconds. It is set only after saving and
    // disposing, and also on the early return when the port is taken.
    saved.Set();
}
Console.WriteLine("Server stopped.");
return 0;

// Keeps LiteNetLib's network log to one line per message.
internal sealed class OneLineNetLogger : INetLogger
{
    public void WriteNet(NetLogLevel level, string str, params object[] args)
    {
        // string.Format runs only when there are arguments, so a message containing braces but no
        // arguments is printed unchanged.
        string message = args != null && args.Length > 0 ? string.Format(str, args) : str;
        // Only the text before the first line break is kept, so a multi-line message prints its
        // first line.
        int end = message.IndexOfAny(new[] { '\r', '\n' });
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [Net] {(end < 0 ? message : message[..end])}");
    }
}
