/*
 * Chat commands run by the simulation. Each ServerCommand bundles a validated name, a usage
 * string, a language key for its description, the action to run and an optional permission check.
 * ServerCommands keeps commands in an ordinally sorted dictionary keyed by name; CreateDefault
 * registers /help, plus /gamemode and /setgametime, both of which check simulation.IsAdmin. A
 * single call is carried by a ServerCommandContext. It sends replies to the sender either as a
 * ChatMessageEvent with their id or through the console callback. Announcements go out with id 0.
 */
using System;
using System.Collections.Generic;
using VoxelGame.Core.Localization;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// A server chat command such as <c>/help</c>, run by the simulation.
/// </summary>
public sealed class ServerCommand
{
    /// <summary>
    /// When null, every player may use the command.
    /// </summary>
    private readonly Func<GameSimulation, PlayerEntity?, bool>? _mayUse;

    public ServerCommand(
        string name,
        string usage,
        string description,
        Action<ServerCommandContext> run,
        Func<GameSimulation, PlayerEntity?, bool>? mayUse = null)
    {
        // Only lowercase ASCII letters, digits and '-' are accepted, so "set-time2" is valid but
        // "Help" throws. This is what lets TryGet lowercase its lookup and still find every
        // registered command.
        if (!IsValidName(name)) throw new ArgumentException($"Invalid command name '{name}'.", nameof(name));
        if (string.IsNullOrWhiteSpace(usage)) throw new ArgumentException("A command needs its usage.", nameof(usage));
        // The description is a language key (<see cref="Language"/>).
        if (!Language.IsValidKey(description))
            throw new ArgumentException("A command needs the key of its description.", nameof(description));

        Name = name;
        Usage = usage;
        Description = description;
        Run = run ?? throw new ArgumentNullException(nameof(run));
        _mayUse = mayUse;
    }

    public string Name { get; }
    public string Usage { get; }
    public string Description { get; }

    public Action<ServerCommandContext> Run { get; }

    /// <summary>
    /// The console (a null player) always passes, and so does every player when no check was given.
    /// The console can therefore run /gamemode without IsAdmin being consulted.
    /// </summary>
    public bool MayBeUsedBy(GameSimulation simulation, PlayerEntity? player) =>
        player is null || _mayUse is null || _mayUse(simulation, player);

    private static bool IsValidName(string? name)
    {
        // A null or empty name is rejected.
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var c in name)
            if (c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')) return false;
        return true;
    }
}

/// <summary>
/// One call of a command, with its sender and arguments.
/// </summary>
public sealed class ServerCommandContext
{
    private readonly List<IGameEvent> _events;
    /// <summary>
    /// When this is null, replies to the console are dropped.
    /// </summary>
    private readonly Action<LocalText>? _consoleReply;

    internal ServerCommandContext(
        GameSimulation simulation, PlayerEntity? sender, ServerCommand command,
        IReadOnlyList<string> arguments, List<IGameEvent> events, Action<LocalText>? consoleReply = null)
    {
        Simulation = simulation;
        Sender = sender;
        Command = command;
        Arguments = arguments;
        _events = events;
        _consoleReply = consoleReply;
    }

    public GameSimulation Simulation { get; }

    /// <summary>The user, or <c>null</c> if the command is from the console.</summary>
    public PlayerEntity? Sender { get; }
    public bool IsConsole => Sender is null;

    /// <summary>How the sender appears in the text.</summary>
    public LocalText SenderName =>
        Sender is null
            ? LocalText.Of("chat.the_server")
            : Sender.Name.Length > 0 ? LocalText.Literal(Sender.Name) : LocalText.Of("chat.a_player");

    /// <summary>The command being run.</summary>
    public ServerCommand Command { get; }
    public IReadOnlyList<string> Arguments { get; }

    /// <summary>Replies to the sender only; for the console, through its reply callback.</summary>
    public void Reply(LocalText text)
    {
        // Sender! cannot be null here, because IsConsole is false on this path.
        if (IsConsole) _consoleReply?.Invoke(text);
        else _events.Add(new ChatMessageEvent(text, Sender!.Id));
    }

    /// <summary>Tells everyone, as the server.</summary>
    public void Announce(LocalText text) => _events.Add(new ChatMessageEvent(text, 0));
}

/// <summary>The available commands; a new command is added by registering it.</summary>
public sealed class ServerCommands
{
    /// <summary>
    /// The ordinal sorting makes All list the default commands as gamemode, help, setgametime,
    /// which is the order /help prints them in.
    /// </summary>
    private readonly SortedDictionary<string, ServerCommand> _commands = new(StringComparer.Ordinal);

    public static ServerCommands CreateDefault()
    {
        var commands = new ServerCommands();
        commands.Register(new ServerCommand("help", "/help", "command.help", ListCommands));
        commands.Register(new ServerCommand(
            "gamemode", "/gamemode <survival|sandbox> [player]", "command.gamemode",
            ChangeMode, static (simulation, player) => simulation.IsAdmin(player)));

        commands.Register(new ServerCommand(
            "setgametime", "/setgametime <hh:mm|sunrise|noon|sunset|midnight>", "command.setgametime",
            SetGameTime, static (simulation, player) => simulation.IsAdmin(player)));
        return commands;
    }

    /// <summary><c>/setgametime</c>: sets the time of day of the shared world.</summary>
    private static void SetGameTime(ServerCommandContext context)
    {
        // A wrong argument count and an unparseable time both give the same usage reply, and the
        // time of day is left unchanged.
        if (context.Arguments.Count != 1 || !DayCycle.TryParseTime(context.Arguments[0], out var timeOfDay))
        {
            context.Reply(LocalText.Of("chat.usage", LocalText.Literal(context.Command.Usage)));
            return;
        }

        context.Simulation.SetTimeOfDay(timeOfDay);
        // The new time goes to everyone, formatted by DayCycle.ClockText and attributed to the
        // sender's display name.
        context.Announce(LocalText.Of("chat.time_set", context.SenderName, LocalText.Literal(DayCycle.ClockText(timeOfDay))));
    }

    /// <summary><c>/gamemode &lt;survival|sandbox&gt; [player]</c>: sets the play mode of the sender or of the named player.</summary>
    private static void ChangeMode(ServerCommandContext context)
    {
        var arguments = context.Arguments;
        // One argument means the mode for the sender; two means the mode plus a player name.
        if (arguments.Count is < 1 or > 2)
        {
            context.Reply(LocalText.Of("chat.usage", LocalText.Literal(context.Command.Usage)));
            return;
        }

        // From the console, the mode is always aimed at a particular player.
        if (arguments.Count == 1 && context.IsConsole)
        {
            context.Reply(LocalText.Of("chat.console_names_player", LocalText.Literal(context.Command.Usage)));
            return;
        }

        if (!GameModes.TryParse(arguments[0], out var mode))
        {
            context.Reply(LocalText.Of("chat.unknown_mode", LocalText.Literal(arguments[0])));
            return;
        }

        // With one argument the target stays the sender. That is non-null here because the console
        // case already returned, which is what makes target! below hold.
        var target = context.Sender;
        if (arguments.Count == 2 && !TryFindPlayer(context.Simulation, arguments[1], out target))
        {
            context.Reply(LocalText.Of("chat.no_such_player", LocalText.Literal(arguments[1])));
            return;
        }

        var name = target!.Name.Length > 0 ? LocalText.Literal(target.Name) : LocalText.Of("chat.a_player");
        var newMode = LocalText.Of(TextKeys.Mode(mode));
        // A false result from SetMode is reported only to the sender, as the target already
        // playing that mode. Nothing is announced.
        if (!context.Simulation.SetMode(target, mode))
        {
            context.Reply(LocalText.Of("chat.already_plays", name, newMode));
            return;
        }

        context.Announce(LocalText.Of("chat.now_plays", name, newMode));
    }

    /// <summary>
    /// Finds a connected player by display name, ignoring case.
    /// </summary>
    private static bool TryFindPlayer(GameSimulation simulation, string name, out PlayerEntity? player)
    {
        // Players are scanned in order and the first case-insensitive match wins, so if "Alex" and
        // "alex" are both connected, the earlier one is chosen.
        foreach (var candidate in simulation.Players)
            if (string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                player = candidate;
                return true;
            }

        player = null;
        return false;
    }

    public IEnumerable<ServerCommand> All => _commands.Values;

    public void Register(ServerCommand command)
    {
        if (command is null) throw new ArgumentNullException(nameof(command));
        // Registering a second command with the same name throws instead of replacing the first.
        if (_commands.ContainsKey(command.Name))
            throw new ArgumentException($"The command /{command.Name} exists already.", nameof(command));
        _commands.Add(command.Name, command);
    }

    /// <summary>
    /// "HELP" is lowercased to "help" and found. A null name becomes the empty string, which never
    /// matches, because empty names cannot be registered.
    /// </summary>
    public bool TryGet(string? name, out ServerCommand command) =>
        _commands.TryGetValue((name ?? string.Empty).ToLowerInvariant(), out command!);

    private static void ListCommands(ServerCommandContext context)
    {
        // Each permitted command produces its own reply line. Commands the sender may not use are
        // left out, and the console sees all of them.
        foreach (var command in context.Simulation.Commands.All)
            if (command.MayBeUsedBy(context.Simulation, context.Sender))
                context.Reply(LocalText.Of(
                    "chat.help_line", LocalText.Literal(command.Usage), LocalText.Of(command.Description)));
    }
}
