/*
 * Moves console input onto the game's thread. A background thread reads lines into a concurrent
 * queue, and RunPending drains that queue and runs each line through
 * GameSimulation.RunConsoleCommand, sending answers through the write callback after translating
 * them. The constructor registers stop as a game command, so /stop takes the same command path as
 * every other line.
 */
using System.Collections.Concurrent;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Server;

/// <summary>
/// Reads the console the server was started from, on a thread of its own, and hands each line to
/// the game's thread to be run as a console command. Its own command is <c>/stop</c>, turned into
/// the stopping of the server; every other command is the game's.
/// </summary>
public sealed class ServerConsole
{
    private readonly GameSimulation _simulation;

    private readonly Action<string> _write;

    /// <summary>
    /// Filled by the reading thread and by Enqueue callers and emptied by RunPending; the
    /// concurrent queue lets these threads share it without a lock.
    /// </summary>
    private readonly ConcurrentQueue<string> _lines = new();

    /// <summary>Registers the server's <c>/stop</c>, whose answers go where <c>write</c> sends them.</summary>
    public ServerConsole(GameSimulation simulation, Action stop, Action<string> write)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        if (stop is null)
            throw new ArgumentNullException(nameof(stop));
        _write = write ?? throw new ArgumentNullException(nameof(write));

        _simulation.Commands.Register(new ServerCommand(
            "stop", "/stop", "command.stop",
            context =>
            {
                // Replies first, then invokes the stop callback given to the constructor.
                context.Reply(LocalText.Literal("Stopping the server: saving the world."));
                stop();
            },
            (_, _) => false));
    }

    /// <summary>Told of each line the console was given, just before it is run.</summary>
    public event Action<string>? LineRunning;

    /// <summary>Accepts a line thought of elsewhere, such as one of the game's own commands.</summary>
    public void Enqueue(string line)
    {
        // Null lines are dropped, so RunPending never sees one.
        if (line is not null)
            _lines.Enqueue(line);
    }

    /// <summary>Reads lines until the console is closed; only the reading thread sees the console.</summary>
    public void StartReading(TextReader input)
    {
        if (input is null)
            throw new ArgumentNullException(nameof(input));

        // A background thread, so a thread blocked on ReadLine does not keep the process alive.
        new Thread(() =>
            {
                try
                {
                    string? line;
                    // ReadLine returns null at the end of input, which ends the thread.
                    while ((line = input.ReadLine()) is not null)
                        Enqueue(line);
                }
                catch (Exception exception) when (exception is IOException or ObjectDisposedException)
                {
                    // Nobody gave the server a console.
                }
            })
        { IsBackground = true, Name = "Server console" }.Start();
    }

    /// <summary>Runs, on the game's thread, each line the console was given since this was last asked.</summary>
    public void RunPending()
    {
        // Drains until the queue is empty, so lines queued while earlier ones run are run in the
        // same call.
        while (_lines.TryDequeue(out string? line))
        {
            LineRunning?.Invoke(line);
            // Each answer is translated to English before it is written.
            _simulation.RunConsoleCommand(line, answer => _write(GameServer.English.Translate(answer)));
        }
    }
}
