using System;
using System.Collections.Generic;
using System.Text;

namespace VoxelGame.Core.Localization;

/// <summary>
/// One language's texts, parsed from a flat file of 'key = text' lines. Keys it
/// does not give are looked up in its fallback language.
/// </summary>
public sealed class Language
{
    /// <summary>The code of the English language.</summary>
    public const string EnglishCode = "en";

    /// <summary>The key whose text is the language's own name.</summary>
    public const string NameKey = "language.name";

    /// <summary>Each key's text, unescaped</summary>
    readonly Dictionary<string, string> _texts = new(StringComparer.Ordinal);

    /// <summary>The keys in the order the file gives them</summary>
    private readonly List<string> _keys = [];

    /// <summary>What was wrong with the file, one entry per line</summary>
    readonly List<string> _problems = [];

    Language(String code, Language fallback)
    {
        this.Code = code;
        this.Fallback = fallback;
    }

    public static Language Parse(string code, string fileText, Language fallback = null!)
    {
        var language = new Language(code ?? String.Empty, fallback);

        // Windows line endings are normalised. A null text parses as a single empty line, which
        // gives no keys and no problems.
        string[] lines = (fileText ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            string line = lines[index].Trim();
            // A byte-order mark can only lead the file. Trim does not remove it, so without this
            // the first key would fail validation.
            if (index == 0) line = line.TrimStart('\uFEFF');
            // A '#' only comments out a line when it comes first; further along a line it is part
            // of the text.
            if (line.Length == 0 || line[0] == '#') continue;

            // The line splits at the first '=' only: "a.b = x = y" gives key "a.b" and text "x =
            // y".
            int equals = line.IndexOf('=');
            if (equals < 0)
            {
                language._problems.Add(String.Format("Line {0}: expected 'key = text'.", index + 1));
                continue;
            }

            string key = line.Substring(0, equals).Trim();
            if (!IsValidKey(key))
            {
                language._problems.Add(String.Format("Line {0}: '{1}' is not a key (lower-case letters, digits, '_' and '.').", index + 1, key));
                continue;
            }
            // The first text for a key is kept, and later ones are only reported.
            if (language._texts.ContainsKey(key))
            {
                language._problems.Add(String.Format("Line {0}: '{1}' is given twice.", index + 1, key));
                continue;
            }

            // Trimming happens before unescaping, so a trailing "\n" survives while plain
            // surrounding spaces do not.
            language._texts.Add(key, Unescape(line.Substring(equals + 1).Trim()));
            language._keys.Add(key);
        }

        return language;
    }

    public string Code { get; }

    /// <see cref="Language.NameKey" />
    public string Name
    {
        get
        {
            // A missing or empty name falls back to the code.
            return _texts.TryGetValue(NameKey, out var name) && name.Length > 0 ? name : Code;
        }
    }

    /// <summary>The language asked for keys this one does not give</summary>
    public Language Fallback { get; }

    /// <summary>Keys this language gives, in file order</summary>
    public IReadOnlyList<string> Keys => _keys;

    /// <summary>What was wrong with the file</summary>
    public IReadOnlyList<string> Problems => _problems;

    /// <summary>True for a key of lower-case letters, digits, '_' and '.'</summary>
    public static bool IsValidKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;

        string source = key;
        for (var i = 0; i < source.Length; i++)
        {
            char c = source[i];
            if ((c >= 'a' && c <= 'z') ||
                (c >= '0' && c <= '9') ||
                (c == '_' || c == '.')) continue;

            return false;
        }

        return true;
    }

    /// <remarks>Case-sensitive operation, since key is a case-sensitive string</remarks>
    public bool Has(string key) => key != null && _texts.ContainsKey(key);

    public bool TryGetOwn(string key, out string text)
    {
        text = null!;
        return key != null && _texts.TryGetValue(key, out text!);
    }

    public string Get(string key)
    {
        if (key == null) return string.Empty;

        // The fallback is fixed at construction to a language that already exists, so the chain
        // cannot loop.
        for (Language level = this; level != null; level = level.Fallback)
        {
            if (level._texts.TryGetValue(key, out string text)) return text;
        }

        // A key found nowhere shows as itself.
        return key;
    }

    public string Get(string key, params string[] arguments)
    {
        return Format(Get(key), arguments);
    }

    /// <summary>
    /// Arguments are translated first, recursively, and then substituted.
    /// </summary>
    public string Translate(LocalText text)
    {
        if (text == null) return string.Empty;
        if (text.IsLiteral) return text.LiteralText;
        if (text.Arguments.Count == 0) return Get(text.Key);
        
        var arguments = new string[text.Arguments.Count];
        for (var i = 0; i < arguments.Length; i++)
        {
            arguments[i] = Translate(text.Arguments[i]);
        }

        return Format(Get(text.Key), arguments);
    }

    public static string Format(string pattern, IReadOnlyList<string> arguments)
    {
        // A null pattern gives an empty string, and a pattern without '{' is returned unchanged.
        if (string.IsNullOrEmpty(pattern) || pattern.IndexOf('{') < 0) return pattern ?? String.Empty;

        var text = new StringBuilder(pattern.Length + 16);
        for (var i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            // Only a single digit counts, so "{10}" stays literal. For example, "{0} of {1}" with
            // "3" and "5" gives "3 of 5". Substituted text is never rescanned for placeholders.
            if (c == '{' && i + 2 < pattern.Length && pattern[i + 2] == '}' &&
                pattern[i + 1] >= '0' && pattern[i + 1] <= '9')
            {
                int argument = pattern[i + 1] - '0';
                if (arguments != null && argument < arguments.Count)
                {
                    text.Append(arguments[argument]);
                    i += 2;
                }
                else
                {
                    // {9} with only three arguments is a string with two braces in it.
                    text.Append(c);
                }
                continue;
            }

            text.Append(c);
        }

        return text.ToString();
    }

    // ---------- text ----------

    /// <summary>Every {n} the pattern holds, sorted, each once</summary>
    public static IReadOnlyList<int> PlaceholdersOf(string pattern)
    {
        var found = new SortedSet<int>();
        for (var i = 0; pattern != null && i + 2 < pattern.Length; i++)
        {
            // For example, "{1}{0}{1}" gives [0, 1].
            if (pattern[i] == '{' && pattern[i + 2] == '}' && pattern[i + 1] >= '0' && pattern[i + 1] <= '9')
            {
                found.Add(pattern[i + 1] - '0');
            }
        }
        return new List<int>(found);
    }

    // ---------- private ----------

    private static string Unescape(string text)
    {
        if (text.IndexOf('\\') < 0) return text;

        var result = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            // Only \n and \\ are escapes. Anything else, including a trailing lone backslash, is
            // kept as written.
            if (text[i] == '\\' && i + 1 < text.Length && (text[i + 1] == 'n' || text[i + 1] == '\\'))
            {
                result.Append(text[i + 1] == 'n' ? '\n' : '\\');
                i++;
            }
            else
                result.Append(text[i]);
        }
        return result.ToString();
    }

    /// <summary>A language with no texts and no fallback: every key reads as itself</summary>
    public static Language None { get; } = new(String.Empty, null!);
}
