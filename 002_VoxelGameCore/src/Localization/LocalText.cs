using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VoxelGame.Core.Localization
{
    /// <summary>
    /// A text that is not yet words: a translation key, its arguments, or plain text that
    /// needs no translating.
    ///
    /// Much of what the game has to say is built from parts. A name carries its stack size,
    /// a screen the score it reached. No culture puts those parts in the same place, and some
    /// change the words around them, so concatenating two translations cannot say it. A
    /// missing piece therefore stays what it is — the translation key and its arguments —
    /// until the translator is asked, and then it is asked as one text.
    ///
    /// An argument is itself a text, but texts nest at most MaxDepth deep. Arguments are
    /// positional — "{0}", "{1}", in the order the key declares them — so a translation can
    /// place them in the order its own language writes them.
    /// </summary>
    public sealed class LocalText : IEquatable<LocalText>
    {
        /// <summary>The most arguments a text can carry.</summary>
        public const int MaxArguments = 8;

        /// <summary>How deep texts nest, counting the outermost text.</summary>
        public const int MaxDepth = 3;

        /// <summary>
        /// One shared empty array for every text without arguments. `Of` copies into an array of
        /// its own, so nothing outside can write into this one.
        /// </summary>
        private static readonly LocalText[] NoArguments = new LocalText[0];

        /// <summary>The text that says nothing. What a button shows before a name arrives.</summary>
        public static LocalText Empty { get; } = new(null, string.Empty, NoArguments);

        private readonly LocalText[] _arguments;

        /// <summary>
        /// Exactly one of key and literal is set. `Of` passes a null literal and `Literal` a null
        /// key, and equality and hashing rely on that.
        /// </summary>
        private LocalText(string key, string literal, LocalText[] arguments)
        {
            Key = key;
            LiteralText = literal;
            _arguments = arguments;
        }

        /// <summary>A translated text: the key, and the texts that fill its "{0}"s.</summary>
        public static LocalText Of(string key, params LocalText[] arguments)
        {
            // An empty key is refused as well as a null one, because a null key is what marks a
            // literal.
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("A text needs its key.", nameof(key));
            // An explicit null for the params array arrives here as a null array, not as one null
            // argument.
            arguments ??= NoArguments;
            if (arguments.Length > MaxArguments) throw new ArgumentException($"At most {MaxArguments} arguments.", nameof(arguments));

            // The copy keeps later writes to the caller's array from changing a text whose
            // equality and hash are already in use.
            var copy = new LocalText[arguments.Length];
            for (var i = 0; i < arguments.Length; i++)
            {
                copy[i] = arguments[i] ?? throw new ArgumentException("An argument is null.", nameof(arguments));
                // Each argument may be at most MaxDepth - 1 deep, so the result stays within
                // MaxDepth. A literal is 1, Of("a", literal) is 2 and Of("b", that) is 3; nesting
                // that once more is refused.
                if (copy[i].Depth >= MaxDepth)
                    throw new ArgumentException($"Texts nest at most {MaxDepth} deep.", nameof(arguments));
            }

            return new LocalText(key, null, copy);
        }

        /// <summary>Text that is already words, in any language: a message, a seed, a name.</summary>
        public static LocalText Literal(string text)
            => new(null, text ?? string.Empty, NoArguments);

        /// <summary>A count, as a literal text of its own, written with invariant digits.</summary>
        public static LocalText Number(long value)
            => Literal(value.ToString(CultureInfo.InvariantCulture));

        /// <summary>The translation key. Null for text that needs no translating.</summary>
        public string Key { get; }

        /// <summary>The words, when there is no translation: a message, a seed, a player's name.</summary>
        public string LiteralText { get; }

        public bool IsLiteral => Key == null;

        public IReadOnlyList<LocalText> Arguments => _arguments;

        /// <summary>How many texts deep this one is, counting itself. A literal is one.</summary>
        public int Depth
        {
            // This is recomputed on every call. The recursion is bounded by MaxDepth.
            get
            {
                var deepest = 0;
                foreach (var argument in _arguments) deepest = Math.Max(deepest, argument.Depth);
                return deepest + 1;
            }
        }

        public bool Equals(LocalText other)
        {
            if (ReferenceEquals(this, other)) return true;
            // Both key and literal are compared, so a literal "x" never equals a key "x".
            if (other == null || Key != other.Key || LiteralText != other.LiteralText || _arguments.Length != other._arguments.Length)
                return false;

            for (var i = 0; i < _arguments.Length; i++)
            {
                if (!_arguments[i].Equals(other._arguments[i])) return false;
            }

            return true;
        }

        public override bool Equals(object obj) => Equals(obj as LocalText);

        public override int GetHashCode()
        {
            // This is never null, because `Of` requires a key and `Literal` turns null into an
            // empty string. Equal texts share key, literal and arguments, so they share the hash.
            var hash = (Key ?? LiteralText).GetHashCode();
            // In the default unchecked context the multiplication wraps on overflow.
            foreach (var argument in _arguments) hash = (hash * 31) + argument.GetHashCode();
            return hash;
        }

        /// <summary>A text, but for tests and logs — the renderer picks the language.</summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            Append(builder);
            return builder.ToString();
        }

        private void Append(StringBuilder builder)
        {
            if (IsLiteral)
            {
                // Quotes keep a literal apart from a key in logs. Of("k", Number(5)) writes
                // k("5").
                builder.Append('"').Append(LiteralText).Append('"');
                return;
            }

            builder.Append(Key);
            // A key without arguments is written bare, without "()".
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
}
