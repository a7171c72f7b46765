using VoxelGame.Core.Localization;
using VoxelGame.Core.Protocol;

namespace VoxelGame.Core.Simulation;

// Chat stays limited (200 characters), anything starting with '/' is a command run as the sending player,
// and a command that is unknown or not allowed is answered as unknown.
public static class Chat
{
    // The longest a cleaned message or command may be.
    public const int MaxLength = 200;

    // What a command starts with.
    public const char CommandPrefix = '/';

    // A message as anyone else sees it: hidden characters (line breaks, NUL) become spaces, surrounding
    // spaces are dropped, and what's left is cut to Chat.MaxLength characters. Empty after that when the
    // text carried no visible character.
    public static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var buffer = new System.Text.StringBuilder(text.Length);

        foreach (char c in text)
            buffer.Append(GameProtocol.IsHiddenCharacter(c) ? ' ' : c);

        // The text is trimmed before cutting so that leading spaces take no room. It is trimmed
        // again afterwards because the cut can end on a space.
        string cut = GameProtocol.CutWhole(buffer.ToString().Trim(), Chat.MaxLength).TrimEnd();

        return GameProtocol.HasVisibleCharacter(cut)
                ? cut
                : string.Empty;
    }

    // Whether a cleaned message is a command.
    public static bool IsCommand(string cleanedText) =>
        cleanedText.Length > 0 && cleanedText[0] == Chat.CommandPrefix;

    internal static void Accept(GameSimulation simulation, PlayerEntity player, string text,
        System.Collections.Generic.List<IGameEvent> events)
    {
        string cleanedText = Clean(text);

        // An empty message is dropped before the allowance, so it costs nothing.
        if (cleanedText.Length == 0)
            return;

        // Commands use the same allowance as messages.
        if (!TakeAllowance(player, simulation.CurrentTick, simulation.Rules, events))
            return;

        if (Chat.IsCommand(cleanedText))
            RunCommand(simulation, player, cleanedText.Substring(1), events, null);
        else
            events.Add(new ChatMessageEvent(player.Id, player.Name, cleanedText));
    }

    // The player's next allowance, or false — refused and warned about once — when their balance is in
    // debt. The balance is the game tick the next message would be sent at, spaced by ChatIntervalTicks,
    // and up to ChatBurst messages may be sent ahead of it.
    static bool TakeAllowance(PlayerEntity player, long tick, GameRules rules,
        System.Collections.Generic.List<IGameEvent> events)
    {
        int interval = System.Math.Max(1, rules.ChatIntervalTicks);
        // A balance in the past restarts from now, so idle time never banks more than ChatBurst
        // messages. With an interval of 20 and a burst of 3, a player at tick 100 may send at 100,
        // 120 and 140 worth of balance. The fourth message is refused, since 160 - 100 = 60
        // exceeds 40.
        long nextFree = System.Math.Max(player.ChatFreeAtTick, tick);

        if (nextFree - tick > (long) (System.Math.Max(1, rules.ChatBurst) - 1) * interval)
        {
            // A refusal does not move ChatFreeAtTick. The warning is sent only on the first
            // refusal in a row.
            if (!player.ChatThrottled)
                events.Add(new ChatMessageEvent(LocalText.Of("chat.too_fast"), player.Id));

            player.ChatThrottled = true;

            return false;
        }

        player.ChatFreeAtTick = nextFree + interval;
        // Resetting this here lets the next run of refusals warn again.
        player.ChatThrottled = false;

        return true;
    }

    // The same command box a player has, with no player behind it: the leading '/' is optional and the
    // replies go to reply rather than to anyone's client.
    internal static void RunFromConsole(GameSimulation simulation, string text,
        System.Action<LocalText> reply, System.Collections.Generic.List<IGameEvent> events)
    {
        string cleanedText = Clean(text);

        if (cleanedText.Length != 0)
            RunCommand(simulation, null, Chat.IsCommand(cleanedText) ? cleanedText.Substring(1) : cleanedText, events, reply);
    }

    // The command named and its arguments split into words, the command looked up by its name, and either
    // run when the player may use it or answered as an unknown command.
    static void RunCommand(GameSimulation simulation, PlayerEntity? player, string command,
        System.Collections.Generic.List<IGameEvent> events, System.Action<LocalText>? consoleReply)
    {
        // Empty entries are removed, so repeated spaces give no empty arguments. A bare "/" gives
        // an empty name and is answered as unknown.
        string[] words = command.Split(new[] {' '}, System.StringSplitOptions.RemoveEmptyEntries);

        string name = words.Length > 0
                ? words[0]
                : string.Empty;

        string[] arguments = new string[System.Math.Max(0, words.Length - 1)];

        if (arguments.Length > 0)
            System.Array.Copy(words, 1, arguments, 0, arguments.Length);

        bool found = simulation.Commands.TryGet(name, out var serverCommand);
        // A command the player may not use is answered exactly like a missing one.
        bool mayUse = found && serverCommand != null && serverCommand.MayBeUsedBy(simulation, player);

        var context = new ServerCommandContext(simulation, player, mayUse
                    ? serverCommand
                    : null, arguments, events, consoleReply);

        if (!mayUse)
        {
            context.Reply(LocalText.Of("chat.unknown_command", LocalText.Literal("/" + name)));

            return;
        }

        // mayUse is only true when serverCommand is non-null.
        serverCommand!.Run(context);
    }
}
