using System.Text;

namespace VoxelGame.Core.Localization;

/// <summary>
/// One translation table read from a word file, falling back key by key to another language.
/// </summary>
public sealed class Language
{
    /// <summary>An empty language without a fallback.</summary>
    public static Language None { get; } = new(string.Empty, null);

    /// <summary>The code of the English language.</summary>
    public const string EnglishCode = "en";

    /// <summary>The key whose text names the language.</summary>
    public const string NameKey = "language.name";

    /// <summary>
    /// Ordinal comparison, so keys match character for character, independent of culture.
    /// </summary>
    private readonly Dictionary<string, string> _texts = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Records the file order, which the dictionary does not keep.
    /// </summary>
    private readonly List<string> _keys = [];

    private readonly List<string> _problems = [];

    private Language(string code, Language? fallback)
    {
        Code = code;
        Fallback = fallback;
    }

    /// <summary>Reads a word file of lines <c>key = text</c>; '#' beginnings are comments.</summary>
    public static Language Parse(string? code, string fileText, Language? fallback = null)
    {
        // A null code becomes empty, and a null file gives an empty table rather than an error.
        var result = new Language(code ?? string.Empty, fallback);
        // Windows line ends are folded first; the Trim below also removes any stray '\r'.
        var lines = (fileText ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            // A byte order mark can only lead the file. Left in place, it would make the first key
            // fail IsValidKey.
            if (i == 0) line = line.TrimStart('\uFEFF');
            if (line.Length == 0 || line[0] == '#') continue;
            // Only the first '=' splits the line, so "a.b = x = y" gives the text "x = y".
            var sign = line.IndexOf('=');
            if (sign < 0)
            {
                // Problem lines are numbered from 1, as an editor shows them.
                result._problems.Add($"Line {i + 1}: expected 'key = text'.");
                continue;
            }

            var key = line[..sign].Trim();
            if (!IsValidKey(key))
            {
                result._problems.Add($"Line {i + 1}: '{key}' is not a key (lower-case letters, digits, '_' and '.').");
            }
            else if (result._texts.ContainsKey(key))
            {
                // The first definition wins; later repeats are reported and ignored.
                result._problems.Add($"Line {i + 1}: '{key}' is given twice.");
            }
            else
            {
                // Trimming happens before unescaping, so spaces at either end of a text are lost,
                // but an escaped line break there is kept.
                result._texts.Add(key, Unescape(line[(sign + 1)..].Trim()));
                result._keys.Add(key);
            }
        }

        return result;
    }

    /// <summary>The code the table was read under.</summary>
    public string Code { get; }

    /// <summary>The name its file gives under <c>language.name</c>, or <see cref="Code"/> if it gives none.</summary>
    public string Name =>
        _texts.TryGetValue(NameKey, out var name) && name.Length > 0 ? name : Code;

    /// <summary>The language asked for keys this one lacks.</summary>
    public Language? Fallback { get; }

    /// <summary>The keys the file defines, in the order of the file.</summary>
    public IReadOnlyList<string> Keys => _keys;

    /// <summary>Lines not read: invalid or repeated keys and malformed lines.</summary>
    public IReadOnlyList<string> Problems => _problems;

    /// <summary>Whether a key is made only of lower-case letters, digits, '_' and '.'.</summary>
    public static bool IsValidKey(string? key)
    {
        // Keys are lower-case only, so "Item.Stone" is reported as a problem rather than read.
        if (string.IsNullOrEmpty(key)) return false;
        foreach (var c in key)
        {
            // ASCII ranges only: letters such as 'é' or 'Z' make a key invalid.
            if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '.') continue;
            return false;
        }

        return true;
    }

    /// <summary>Whether this language itself, without its fallback, defines the key.</summary>
    public bool Has(string key) => key is not null && _texts.ContainsKey(key);

    /// <summary>This language's own text for the key, without its fallback.</summary>
    public bool TryGetOwn(string? key, out string? text)
    {
        // On a miss, text is left null.
        text = null;
        return key is not null && _texts.TryGetValue(key, out text);
    }

    /// <summary>The text of a key from this language or its fallbacks; a key that nothing defines is returned as it is, so a missing entry stays visible.</summary>
    public string Get(string? key)
    {
        // A null key gives an empty text, not the key itself.
        if (key is null) return string.Empty;
        // A fallback is fixed at construction to a language that already exists, so the chain
        // cannot loop and always ends.
        for (var language = this; language is not null; language = language.Fallback)
        {
            if (language._texts.TryGetValue(key, out var text)) return text;
        }

        // An unknown key is shown as itself, so a missing entry stays visible on screen.
        return key;
    }

    /// <summary>The text of a key with its placeholders filled by <see cref="Format"/>.</summary>
    /// <param name="arguments">The texts for placeholders 0, 1, ...</param>
    public string Get(string? key, params string[] arguments)
    {
        // A missing key is formatted too, so arguments can still fill placeholders in the key
        // text.
        return Format(Get(key), arguments);
    }

    /// <summary>The text of a <see cref="LocalText"/>, with its arguments translated and filled in.</summary>
    public string Translate(LocalText? text)
    {
        if (text is null) return string.Empty;
        // A literal is never formatted, so braces in it are shown verbatim.
        if (text.IsLiteral) return text.LiteralText;
        if (text.Arguments.Count == 0) return Get(text.Key);
        var parts = new string[text.Arguments.Count];
        // Arguments are translated by this same language; the recursion is bounded by
        // LocalText.MaxDepth.
        for (var i = 0; i < parts.Length; i++) parts[i] = Translate(text.Arguments[i]);
        return Format(Get(text.Key), parts);
    }

    /// <summary>Fills {0} to {9} with the arguments; a placeholder without an argument stays as it is.</summary>
    public static string Format(string? pattern, IReadOnlyList<string>? arguments)
    {
        // Without a '{' there is nothing to fill, and the pattern is returned unchanged.
        if (string.IsNullOrEmpty(pattern) || pattern.IndexOf('{') < 0) return pattern ?? string.Empty;
        var text = new StringBuilder(pattern.Length + 16);
        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            // Only single digits count as placeholders, so "{10}" is copied as it stands.
            if (c == '{' && i + 2 < pattern.Length && pattern[i + 2] == '}' && pattern[i + 1] >= '0' && pattern[i + 1] <= '9')
            {
                var number = pattern[i + 1] - '0';
                // Format("{0} of {1}", ["3"]) gives "3 of {1}".
                if (arguments is not null && number < arguments.Count)
                {
                    // Argument texts are inserted as they are and not scanned again, so braces
                    // inside them stay.
                    text.Append(arguments[number]);
                    i += 2;
                    continue;
                }
            }

            text.Append(c);
        }

        return text.ToString();
    }

    /// <summary>The placeholder digits a pattern uses, each once, in ascending order.</summary>
    public static IReadOnlyList<int> PlaceholdersOf(string? pattern)
    {
        // The sorted set drops repeats and orders the digits, so "{1} {0} {1}" gives [0, 1].
        var numbers = new SortedSet<int>();
        for (var i = 0; pattern is not null && i + 2 < pattern.Length; i++)
        {
            if (pattern[i] == '{' && pattern[i + 2] == '}' && pattern[i + 1] >= '0' && pattern[i + 1] <= '9') numbers.Add(pattern[i + 1] - '0');
        }

        return new List<int>(numbers);
    }

    /// <summary>Turns \n into a line break and \\ into a backslash; other backslashes stay as they are.</summary>
    private static string Unescape(string text)
    {
        if (text.IndexOf('\\') < 0) return text;
        var result = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            // A backslash at the very end is kept.
            if (text[i] == '\\' && i + 1 < text.Length)
            {
                // Any other pair, such as "\t", stays as a backslash followed by the letter.
                if (text[i + 1] is 'n' or '\\')
                {
                    result.Append(text[i + 1] == 'n' ? '\n' : '\\');
                    i++;
                    continue;
                }
            }

            result.Append(text[i]);
        }

        return result.ToString();
    }
}

/// <summary>A text translated where it is shown: a key with arguments, or a literal.</summary>
public sealed class LocalText : System.IEquatable<LocalText>
{
    /// <summary>The most arguments one text takes.</summary>
    public const int MaxArguments = 8;

    /// <summary>How deep texts may nest.</summary>
    public const int MaxDepth = 3;

    /// <summary>
    /// One shared empty array serves every text without arguments; it is never written to.
    /// </summary>
    private static readonly LocalText[] NoArguments = [];

    private readonly LocalText[] _arguments;

    private LocalText(string? key, string? literal, LocalText[] arguments)
    {
        Key = key;
        LiteralText = literal;
        _arguments = arguments;
    }

    /// <summary>A text for a key with its arguments; see <see cref="Language.Format"/> for how they are filled in.</summary>
    public static LocalText Of(string key, params LocalText[] arguments)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("A text needs its key.", nameof(key));
        // A null params array counts as no arguments.
        arguments ??= NoArguments;
        if (arguments.Length > MaxArguments) throw new ArgumentException($"At most {MaxArguments} arguments.", nameof(arguments));
        // The arguments are copied, so the caller changing its array later cannot alter this text.
        var copy = new LocalText[arguments.Length];
        for (var i = 0; i < arguments.Length; i++)
        {
            copy[i] = arguments[i] ?? throw new ArgumentException("An argument is null.", nameof(arguments));
            // Arguments of depth MaxDepth are refused, so a text is at most MaxDepth deep (3).
            if (copy[i].Depth >= MaxDepth) throw new ArgumentException($"Texts nest at most {MaxDepth} deep.", nameof(arguments));
        }

        return new LocalText(key, null, copy);
    }

    /// <summary>Text shown verbatim, never translated.</summary>
    public static LocalText Literal(string? text) => new(null, text ?? string.Empty, NoArguments);

    /// <summary>
    /// Translates to an empty string.
    /// </summary>
    public static LocalText Empty { get; } = new(null, string.Empty, NoArguments);

    /// <summary>A number written in the invariant culture, as a literal.</summary>
    public static LocalText Number(long value) => Literal(value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>The key, or null for a literal.</summary>
    public string? Key { get; }

    /// <summary>The verbatim text of a literal.</summary>
    public string? LiteralText { get; }

    /// <summary>Whether the text is a literal rather than a key.</summary>
    public bool IsLiteral => Key is null;

    /// <summary>The arguments, each itself a text.</summary>
    public IReadOnlyList<LocalText> Arguments => _arguments;

    /// <summary>How deeply the arguments nest: one for a text without arguments.</summary>
    public int Depth
    {
        get
        {
            var deepest = 0;
            // Recomputed on each call by walking the arguments; the work is bounded by MaxDepth
            // and MaxArguments.
            foreach (var argument in _arguments) deepest = System.Math.Max(deepest, argument.Depth);
            return deepest + 1;
        }
    }

    /// <inheritdoc />
    public bool Equals(LocalText? other)
    {
        if (ReferenceEquals(this, other)) return true;
        // A literal never equals a keyed text, because exactly one of them has a null Key.
        if (other is null || Key != other.Key || LiteralText != other.LiteralText || _arguments.Length != other._arguments.Length) return false;
        for (var i = 0; i < _arguments.Length; i++)
        {
            if (!_arguments[i].Equals(other._arguments[i])) return false;
        }

        return true;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as LocalText);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Exactly one of Key and LiteralText is non-null: Of requires a key, and Literal and Empty
        // always give a non-null literal.
        var hash = (Key ?? LiteralText)!.GetHashCode();
        // The hash depends on argument order, matching Equals, which compares arguments position
        // by position.
        foreach (var argument in _arguments) hash = hash * 31 + argument.GetHashCode();
        return hash;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var text = new System.Text.StringBuilder();
        Append(text);
        return text.ToString();
    }

    private void Append(System.Text.StringBuilder builder)
    {
        if (IsLiteral)
        {
            // Gives a readable form such as chat.joined("x"); it is not translated.
            builder.Append('"').Append(LiteralText).Append('"');
            return;
        }

        builder.Append(Key);
        if (_arguments.Length == 0) return;
        builder.Append('(');
        for (var i = 0; i < _arguments.Length; i++)
        {
            if (i > 0) builder.Append(", ");
            _arguments[i].Append(builder);
        }

        builder.Append(')');
    }
}

/// <summary>The keys of the texts the program itself shows.</summary>
public static class TextKeys
{
    /// <summary>
    /// These values must match keys in the word files; Language.Get shows an unmatched key as
    /// itself.
    /// </summary>
    public const string ChatTooFast = "chat.too_fast";

    public const string PortCharging = "port.charging";
    public const string PortTap = "port.tap";
    public const string PortBellows = "port.bellows";
    public const string PortFlywheel = "port.flywheel";
    public const string PortFeed = "port.feed";
    public const string PortFirebox = "port.firebox";
    public const string PortChargingHoles = "port.charging_holes";
    public const string PortPusher = "port.pusher";
    public const string PortDoor = "port.door";
    public const string PortMillInput = "port.mill_input";
    public const string PortMillOutput = "port.mill_output";
    public const string PortMillDrive = "port.mill_drive";
    public const string PortDrawHole = "port.draw_hole";
    public const string PortHopper = "port.hopper";
    public const string PortSpout = "port.spout";
    public const string PortDrive = "port.drive";
    public const string PortChargingDoor = "port.charging_door";
    public const string PortCastingBench = "port.casting_bench";
    public const string PortWorkingDoor = "port.working_door";
    public const string PortFeedTrough = "port.feed_trough";
    public const string PortCoalBunker = "port.coal_bunker";
    public const string PortBloomChute = "port.bloom_chute";
    public const string PortStoneCrate = "port.stone_crate";
    public const string PortBlocks = "port.blocks";
    public const string PortChippings = "port.chippings";
    public const string PortBeamTrestle = "port.beam_trestle";
    public const string PortGoods = "port.goods";
    public const string PortWicket = "port.wicket";
    public const string PortMixHopper = "port.mix_hopper";
    public const string PortWaterIn = "port.water_in";
    public const string PortMortarBox = "port.mortar_box";
    public const string PortLogRack = "port.log_rack";
    public const string PortBeamStack = "port.beam_stack";
    public const string PortBasket = "port.basket";
    public const string PortLitterBox = "port.litter_box";
    public const string PortIntake = "port.intake";
    public const string PortOutlet = "port.outlet";
    public const string PortSource = "port.source";
    public const string PortTubeOut = "port.tube_out";
    public const string PortPartsCrate = "port.parts_crate";
    public const string PortAxle = "port.axle";

    public const string ServeNothingFits = "chat.serve_nothing_fits";

    public const string ServeNothingToTake = "chat.serve_nothing_to_take";

    public const string StoreNothingAlike = "chat.store_nothing_alike";

    public const string ChatUnknownCommand = "chat.unknown_command";

    public const string ChatUsage = "chat.usage";

    public const string ChatUnknownMode = "chat.unknown_mode";

    public const string ChatNoSuchPlayer = "chat.no_such_player";

    public const string ChatAlreadyPlays = "chat.already_plays";

    public const string ChatNowPlays = "chat.now_plays";

    public const string ChatTimeSet = "chat.time_set";

    public const string ChatHelpLine = "chat.help_line";

    public const string ChatFellFromHigh = "chat.fell_from_high";

    public const string ChatFellOutOfWorld = "chat.fell_out_of_world";

    public const string ChatAPlayer = "chat.a_player";

    public const string ChatTheServer = "chat.the_server";

    public const string ChatConsoleNamesPlayer = "chat.console_names_player";

    public const string ChatJoined = "chat.joined";

    public const string ChatLeft = "chat.left";

    public const string ChatChunksSetAside = "chat.chunks_set_aside";

    public const string CommandHelp = "command.help";

    public const string CommandSetGameMode = "command.setgamemode";

    public const string CommandSetGameTime = "command.setgametime";

    public const string CommandStop = "command.stop";

    public const string RejectInvalidData = "reject.invalid_data";

    public const string RejectExpectedHello = "reject.expected_hello";

    public const string RejectUnexpectedMessage = "reject.unexpected_message";

    public const string RejectNoHello = "reject.no_hello";

    public const string RejectProtocol = "reject.protocol";

    public const string RejectInvalidName = "reject.invalid_name";

    public const string RejectNameTaken = "reject.name_taken";

    public const string RejectUnreadablePlayer = "reject.unreadable_player";

    public const string DisconnectServerClosed = "disconnect.server_closed";

    public const string DisconnectLost = "disconnect.lost";

    public const string DisconnectCouldNotConnect = "disconnect.could_not_connect";

    public const string DisconnectInvalidData = "disconnect.invalid_data";

    public const string DisconnectRefused = "disconnect.refused";

    public const string DisconnectUnexpected = "disconnect.unexpected";

    /// <summary>The key of an item's name.</summary>
    public static string Item(Items.ItemId item) => "item." + Snake(item.ToString());

    /// <summary>The key of a block's name.</summary>
    public static string Block(World.BlockId block) => "block." + Snake(block.ToString());

    /// <summary>The key of a game mode's name.</summary>
    public static string Mode(Simulation.GameMode mode) => "mode." + Simulation.GameModes.Name(mode);

    /// <summary>The key of a recipe category's name.</summary>
    public static string Category(Items.RecipeCategory category) => "category." + Snake(category.ToString());

    /// <summary>Every key the given content needs a text for.</summary>
    public static IEnumerable<string> ContentKeys(Simulation.GameContent content)
    {
        foreach (var type in content.Blocks.Types)
        {
            // Air has no name, so no key is required for it.
            if (type.Id != World.BlockId.Air) yield return Block(type.Id);
        }

        foreach (var type in content.Items.Types) yield return Item(type.Id);
        foreach (var item in Items.ItemGroups.All) yield return Item(item);
        // Only these categories and modes require a text.
        foreach (var category in new[] { Items.RecipeCategory.Materials, Items.RecipeCategory.Building, Items.RecipeCategory.Tools }) yield return Category(category);
        foreach (var mode in new[] { Simulation.GameMode.Survival, Simulation.GameMode.Sandbox }) yield return Mode(mode);
    }

    /// <summary>Turns <c>FireboxApron</c> into <c>firebox_apron</c>.</summary>
    private static string Snake(string name)
    {
        var text = new System.Text.StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // Each capital after the first gets its own underscore, so "IOPort" becomes
            // "i_o_port".
            if (char.IsUpper(c) && i > 0) text.Append('_');
            text.Append(char.ToLowerInvariant(c));
        }

        return text.ToString();
    }
}
