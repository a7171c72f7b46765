/*
 * Lets the operator run commands typed on standard input. A background thread reads lines into a
 * concurrent queue. RunPending, called on the simulation thread, drains the queue and passes each
 * line to the simulation's console command runner. Replies are translated to English and handed to
 * the write callback. The constructor also registers /stop, which calls back into the host through
 * the stop delegate.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Server;

/// <summary>
/// The server's commands through its console: the ones the simulation registered, plus the server's own
/// <c>/stop</c>. Lines are read on a thread of their own but run on the simulation thread and answered
/// on the console.
/// </summary>
public sealed class ServerConsole
{
    private readonly GameSimulation _simulation;
    private readonly Action<string> _write;
    /// <summary>
    /// Shared by two threads: the reader thread only enqueues, and the simulation thread only
    /// dequeues in RunPending.
    /// </summary>
    private readonly ConcurrentQueue<string> _lines = new();

    /// <summary>
    /// The console and the server's <c>/stop</c> command, which no player may use: only the console.
    /// </summary>
    public ServerConsole(GameSimulation simulation, Action stop, Action<string> write)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        if (stop == null) throw new ArgumentNullException(nameof(stop));
        _write = write ?? throw new ArgumentNullException(nameof(write));
        // The last delegate returns false for every input; per the summary above, that shuts
        // players out, so /stop is reached only from the console.
        _simulation.Commands.Register(new ServerCommand("stop", "/stop", "command.stop",
            context =>
            {
                context.Reply(LocalText.Literal("Stopping the server: saving the world."));
                stop();
            },
            (_, _) => false));
    }

    /// <summary>A line read, before it is run: what it does is reported only after the simulation has, later.</summary>
    public event Action<string> LineRunning;

    /// <summary>A line of console text, as if typed: run on the simulation thread, answered on the console.</summary>
    public void Enqueue(string line)
    {
        if (line != null) _lines.Enqueue(line);
    }

    /// <summary>Reads lines from <paramref name="input"/> until it ends, on a thread of their own.</summary>
    public void StartReading(TextReader input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        // IsBackground lets the process exit while this thread is still blocked in ReadLine.
        var thread = new Thread(() =>
        {
            try
            {
                string line;
                while ((line = input.ReadLine()) != null) Enqueue(line);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                // The console is gone; there is nothing left to read.
            }
        })
        { IsBackground = true, Name = "Server console" };
        thread.Start();
    }

    /// <summary>Runs the lines read since the last time; each answer goes to the console.</summary>
    public void RunPending()
    {
        // Loops until the queue is empty, so a line the reader adds during the loop runs in this
        // same call.
        while (_lines.TryDequeue(out string line))
        {
            // Before the line is run, so that the line is reported ahead of the command's reply.
            LineRunning?.Invoke(line);
            _simulation.RunConsoleCommand(line, answer => _write(GameServer.English.Translate(answer)));
        }
    }
}
