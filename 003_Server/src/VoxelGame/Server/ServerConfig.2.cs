/*
 * Turns a "key = value" settings text into a configuration whose values can only be read from
 * outside. On first run it also writes a default settings file and reads it back. LoadOrCreate
 * resolves the path, writes DefaultText when no file exists, and passes the text and the file's
 * folder to Parse. Parse walks the lines once: each known key is checked and stored in a property,
 * and each unknown key becomes a warning. Any bad or out-of-range value ends the parse with a
 * FormatException naming the line, so a returned config holds only checked values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Server;

/// <summary>
/// The server's settings, read from a small text file so that the server is set up by editing that
/// file rather than by remembering command line options. Parsing takes the text, so that it can be tested
/// without touching the file system.
/// </summary>
public sealed class ServerConfig
{
    public const string FileName = "server.ini";

    /// <summary>The file written when the server starts without one, every setting and what it means.</summary>
    public static readonly string DefaultText = string.Join(Environment.NewLine,
        "# Voxineer server settings. Lines starting with # are comments; restart the server after a change.",
        "",
        $"# UDP port the server listens on (1-65535). Players connect to <address>:<port>.",
        "port = 7777",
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
        "# Threads the water may step on (1-64).",
        "# More threads make no other water, only a cheaper step.",
        "water_threads = 1",
        "");

    /// <summary>
    /// When the text leaves a key out, these defaults apply; for port, world, seed, admins and
    /// water_threads they match what DefaultText writes.
    /// </summary>
    public int Port { get; private set; } = 7777;
    public string WorldFolder { get; private set; }
    /// <summary>
    /// Stays null when no seed line is present; otherwise it holds what WorldLibrary.SeedFromText
    /// returned for SeedText.
    /// </summary>
    public int? Seed { get; private set; }
    public string SeedText { get; private set; } = string.Empty;
    public GameMode Mode { get; private set; }
    public int WaterThreads { get; private set; } = 1;
    /// <summary>
    /// Names are kept in file order and are trimmed but not deduplicated, so a name listed twice
    /// appears twice.
    /// </summary>
    private readonly List<string> _admins = new();
    public IReadOnlyList<string> Admins => _admins;
    private readonly List<string> _warnings = new();
    /// <summary>Settings that were not known and so were ignored, one per line, for the server to report.</summary>
    public IReadOnlyList<string> Warnings => _warnings;

    /// <summary>
    /// Starts with the folder "world" beside the settings file, the same place DefaultText names,
    /// so leaving out world never falls back to the working directory.
    /// </summary>
    private ServerConfig(string folder) => WorldFolder = Path.GetFullPath(Path.Combine(folder, "world"));

    public static ServerConfig Parse(string text, string folder)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));
        if (folder == null) throw new ArgumentNullException(nameof(folder));

        var config = new ServerConfig(folder);
        // Unknown keys are added here too, so setting an unknown key twice also fails.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' alone still handles CRLF text, because the Trim below removes the
        // trailing '\r'.
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string trimmed = lines[i].Trim();
            // Only a # at the start of the trimmed line marks a comment; a # after a value stays
            // part of the value.
            if (trimmed.Length == 0 || trimmed[0] == '#') continue;

            int lineNumber = i + 1;
            int equals = trimmed.IndexOf('=');
            // equals is -1 when there is no '=' and 0 when the key is empty, as in "= 5"; both are
            // rejected. Only the first '=' splits the line, so "a = b = c" gives key "a" and value
            // "b = c".
            if (equals <= 0) throw new FormatException($"Line {lineNumber}: expected 'key = value', found '{trimmed}'.");

            string key = trimmed[..equals].Trim();
            string value = trimmed[(equals + 1)..].Trim();
            if (!seen.Add(key)) throw new FormatException($"Line {lineNumber}: '{key}' is set more than once.");

            switch (key.ToLowerInvariant())
            {
                case "port":
                    if (!int.TryParse(value, out int port) || port < 1 || port > 65535)
                        throw new FormatException($"Line {lineNumber}: port must be a number from 1 to 65535, found '{value}'.");
                    config.Port = port;
                    break;
                case "world":
                    if (value.Length == 0) throw new FormatException($"Line {lineNumber}: world needs a folder.");
                    // Path.Combine ignores folder when value is absolute, so an absolute world is
                    // used as given, while "world = w" becomes folder/w; GetFullPath also resolves
                    // ".." segments.
                    config.WorldFolder = Path.GetFullPath(Path.Combine(folder, value));
                    break;
                case "seed":
                    // The value is not checked here; an empty one, as in DefaultText's "seed =",
                    // is passed on as it stands.
                    config.SeedText = value;
                    config.Seed = WorldLibrary.SeedFromText(value);
                    break;
                case "mode":
                    if (!GameModes.TryParse(value, out GameMode mode))
                        throw new FormatException($"Line {lineNumber}: mode must be survival or sandbox, found '{value}'.");
                    config.Mode = mode;
                    break;
                case "admins":
                    // Empty entries are skipped, so "admins =" gives no admins and "a, ,b" gives
                    // two. A name that fails GameProtocol.IsValidPlayerName fails the whole parse.
                    string[] names = value.Split(',');
                    for (int k = 0; k < names.Length; k++)
                    {
                        string name = names[k].Trim();
                        if (name.Length == 0) continue;
                        if (!GameProtocol.IsValidPlayerName(name))
                            throw new FormatException($"Line {lineNumber}: '{name}' in admins is not a player name (1 to 16 characters).");
                        config._admins.Add(name);
                    }
                    break;
                case "water_threads":
                    if (!int.TryParse(value, out int threads) || threads < 1 || threads > 64)
                        throw new FormatException($"Line {lineNumber}: water_threads must be a number from 1 to 64, found '{value}'.");
                    config.WaterThreads = threads;
                    break;
                default:
                    // An unknown key does not stop the server; it is collected so that a misspelt
                    // setting can be reported rather than silently dropped.
                    config._warnings.Add($"Line {lineNumber}: unknown setting '{key}' is ignored.");
                    break;
            }
        }
        return config;
    }

    /// <summary>
    /// Reads the file at <paramref name="path"/>, writing a current, fully explained one if there is none;
    /// <c>created</c> tells whether the file was just written.
    /// </summary>
    public static ServerConfig LoadOrCreate(string path, out bool created)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        // The parse below gets this full path's folder, so a relative world is found beside the
        // file whatever the current directory is.
        string full = Path.GetFullPath(path);
        created = !File.Exists(full);
        if (created)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, DefaultText, new UTF8Encoding(false));
        }
        // A newly written file is read back and parsed like any other, so the default text is held
        // to the same rules as an edited one.
        return Parse(File.ReadAllText(full), Path.GetDirectoryName(full));
    }
}
