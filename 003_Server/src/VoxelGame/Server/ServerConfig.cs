/*
 * Turns the text of the settings file into a ServerConfig whose properties start at defaults and
 * are overwritten by each recognized key. LoadOrCreate makes the path absolute, writes DefaultText
 * when no file exists, then reads the file back and hands it to Parse with the file's folder. A
 * fresh file therefore goes through the same checks as an edited one, and a relative world folder
 * is resolved beside the file. Parse stops with a FormatException that names the line at the first
 * malformed line, repeated key or bad value, while unrecognized keys only add a note to Warnings.
 */
using System.Text;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Server;

/// <summary>
/// Settings of a server, read from its <c>server.ini</c> once when it starts.
///
/// The file is made with defaults the first time a server is started, so the settings live
/// beside the world that belongs to it and can be changed between starts. A line is a setting
/// written as <c>key = value</c>; a line starting with <c>#</c> is a comment, as is anything the
/// server does not know, which is kept with a note rather than refused.
/// </summary>
public sealed class ServerConfig
{
    /// <summary>The name of the settings file, beside the world it belongs to.</summary>
    public const string FileName = "server.ini";

    /// <summary>A new settings file, written out in full the first time a server is started.</summary>
    public static readonly string DefaultText = string.Join(
        Environment.NewLine,
        "# Talrivan server settings. Lines starting with # are comments; restart the server after a change.",
        "",
        "# UDP port the server listens on (1-65535). Players connect to <address>:<port>.",
        $"port = {7777}",
        "",
        "# Folder of the world, relative to this file or absolute. A missing folder starts a new world.",
        "world = world",
        "",
        "# Seed of a new world: a whole number, or any text (it is turned into a number). Empty: a random seed.",
        "# Used only when the world is created; delete the world folder for a new world.",
        "seed =",
        "",
        "# Game mode of players joining a new world for the first time: survival or sandbox.",
        "# Used only when the world is created; each player keeps their own mode after that.",
        "mode = survival",
        "",
        "# Players who may use admin commands such as /gamemode: names separated by commas, ignoring case.",
        "# Players are known by name only, so whoever joins under a listed name is an admin.",
        "admins =",
        "",
        "# Threads the water may step on: a number (1-64), or auto (the processors less two, 1 to 6).",
        "# More threads make no other water. Here the step is cheapest on one: on more, each busy step waits to call them.",
        "water_threads = 1",
        "");

    /// <summary>
    /// Filled by Parse in the order the names appear; empty entries are dropped, but a name listed
    /// twice is kept twice.
    /// </summary>
    private readonly List<string> _admins = new();

    /// <summary>
    /// One note per unrecognized key, in file order; Parse adds nothing else here.
    /// </summary>
    private readonly List<string> _warnings = new();

    /// <summary>
    /// The world folder for a file with no world line: a folder named world beside the file, made
    /// absolute.
    /// </summary>
    private ServerConfig(string folder)
    {
        WorldFolder = Path.GetFullPath(Path.Combine(folder, "world"));
    }

    /// <summary>The UDP port the server listens on.</summary>
    public int Port { get; private set; } = 7777;

    /// <summary>The folder of the world, absolute.</summary>
    public string WorldFolder { get; private set; }

    /// <summary>The seed of a new world, or <c>null</c> for a random one.</summary>
    public int? Seed { get; private set; }

    /// <summary>The game mode of players joining a new world.</summary>
    public GameMode Mode { get; private set; }

    /// <summary>The player names the admin commands allow.</summary>
    public IReadOnlyList<string> Admins => _admins;

    /// <summary>Threads the water may step on; <c>null</c> asks the server to count the processors by itself.</summary>
    public int? WaterThreads { get; private set; } = 1;

    /// <summary>The text the seed was written as, to be said back when the world is started.</summary>
    public string SeedText { get; private set; } = string.Empty;

    /// <summary>Notes on settings that were not known and are ignored.</summary>
    public IReadOnlyList<string> Warnings => _warnings;

    /// <summary>Reads the settings of a UDP port, a world, a seed, game modes and admins; defaults for the rest.</summary>
    public static ServerConfig Parse(string text, string folder)
    {
        // Both are needed: the text is split into lines, and the folder anchors a relative world
        // setting.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(folder);

        ServerConfig settings = new(folder);
        // Keys are compared ignoring case, so 'Port' and 'port' on two lines are one key set
        // twice. This check runs before the switch, so even an unrecognized key may appear only
        // once.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        // Splitting on '\n' alone still handles Windows line ends, because the Trim below removes
        // the trailing '\r'.
        string[] lines = text.Split('\n');
        for (int line = 0; line < lines.Length; line++)
        {
            string setting = lines[line].Trim();
            // Blank lines are skipped, as are lines whose first non-blank character is #. A #
            // later in a line is not treated as a comment and stays part of the value.
            if (setting.Length == 0 || setting[0] == '#')
                continue;
            // Line numbers in messages start at 1 and count the skipped lines too, so they match
            // the file as written.
            int number = line + 1;
            int separator = setting.IndexOf('=');
            // The line is trimmed and not blank, so a separator of 0 means the line starts with
            // '=', and -1 means there is no '='. Either way there is no key.
            if (separator <= 0)
                throw new FormatException($"Line {number}: expected 'key = value', found '{setting}'.");
            string key = setting[..separator].Trim();
            // Only the first '=' splits the line, so a value may itself contain '='.
            string value = setting[(separator + 1)..].Trim();
            if (!seen.Add(key))
                throw new FormatException($"Line {number}: '{key}' is set more than once.");
            // Matching is on the lower-cased key, and each case overwrites the default set in the
            // constructor or a property initializer.
            switch (key.ToLowerInvariant())
            {
                case "port":
                    // The accepted range is that of a UDP port; 0 and anything unparsable are
                    // refused.
                    if (!int.TryParse(value, out int port) || port is < 1 or > 65535)
                        throw new FormatException($"Line {number}: port must be a number from 1 to 65535, found '{value}'.");
                    settings.Port = port;
                    break;
                case "world":
                    if (value.Length == 0)
                        throw new FormatException($"Line {number}: world needs a folder.");
                    // A relative value is resolved against the file's folder, and an absolute one
                    // replaces it, because Path.Combine discards the first part when the second is
                    // rooted.
                    settings.WorldFolder = Path.GetFullPath(Path.Combine(folder, value));
                    break;
                case "seed":
                    // The text is kept exactly as written, and turning it into a number is left to
                    // WorldLibrary.SeedFromText.
                    settings.SeedText = value;
                    settings.Seed = WorldLibrary.SeedFromText(value);
                    break;
                case "mode":
                    if (!GameModes.TryParse(value, out GameMode mode))
                        throw new FormatException($"Line {number}: mode must be survival or sandbox, found '{value}'.");
                    settings.Mode = mode;
                    break;
                case "admins":
                    // Names are split on commas and trimmed. An empty value or a stray comma adds
                    // nothing, but any non-empty entry that GameProtocol.IsValidPlayerName refuses
                    // stops the whole parse.
                    foreach (string name in value.Split(','))
                    {
                        string admin = name.Trim();
                        if (admin.Length == 0)
                            continue;
                        if (!GameProtocol.IsValidPlayerName(admin))
                            throw new FormatException($"Line {number}: '{admin}' in admins is not a player name (1 to {16} characters).");
                        settings._admins.Add(admin);
                    }
                    break;
                case "water_threads":
                    // auto, in any case, leaves WaterThreads null. The break leaves the switch
                    // before the number check below is reached.
                    if (string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase))
                    {
                        settings.WaterThreads = null;
                        break;
                    }
                    // Numbers outside 1 to 64 are refused rather than clamped.
                    if (!int.TryParse(value, out int water) || water is < 1 or > 64)
                        throw new FormatException($"Line {number}: water_threads must be a number from 1 to 64 or auto, found '{value}'.");
                    settings.WaterThreads = water;
                    break;
                default:
                    // Unknown keys only add a warning, so a file carrying a setting this code does
                    // not handle still loads.
                    settings._warnings.Add($"Line {number}: unknown setting '{key}' is ignored.");
                    break;
            }
        }
        // Settings absent from the text keep their defaults.
        return settings;
    }

    /// <summary>Reads the settings file, or writes defaults first and reads those when it does not exist.</summary>
    public static ServerConfig LoadOrCreate(string path, out bool created)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Made absolute first, so GetDirectoryName below returns the containing folder even for a
        // bare file name.
        path = Path.GetFullPath(path);
        // Tells the caller whether the defaults were just written.
        created = !File.Exists(path);
        if (created)
        {
            // The folder may not exist yet on a first start.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(path, DefaultText, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        // The defaults just written are read back and parsed like any other file, with relative
        // settings anchored at the file's own folder.
        return Parse(File.ReadAllText(path), Path.GetDirectoryName(path)!);
    }
}
