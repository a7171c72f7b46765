/*
 * Holds an immutable release string and a non-negative build number, built either directly or by
 * Parse from text of the form «version+build», and written back by ToString in that same form.
 * Build 0 marks a development build: DisplayName labels it «dev» and ToString drops the suffix,
 * which Parse reads back as build 0. Equality and hashing compare the version ordinally together
 * with the build.
 */
using System;
using System.Globalization;

namespace VoxelGame.Core.Protocol
{
    /// <summary>
    /// Release number plus build number.
    /// </summary>
    public readonly struct BuildVersion : IEquatable<BuildVersion>
    {
        private const char BuildSeparator = '+';

        public BuildVersion(string version, int build)
        {
            if (string.IsNullOrWhiteSpace(version))
                throw new ArgumentException("The version must not be empty.", nameof(version));
            if (build < 0)
                throw new ArgumentOutOfRangeException(nameof(build), build,
                    "The build number must not be negative.");

            // The version is stored trimmed, so « 1.2 » and «1.2» compare equal.
            Version = version.Trim();
            Build = build;
        }

        public const string GameName = "Voxineer";

        public string Version { get; }
        public int Build { get; }

        /// <summary>True for build 0.</summary>
        public bool IsDevelopment => Build == 0;

        public string DisplayName => IsDevelopment
            ? Version + " dev"
            : Version + " build " + Build.ToString(CultureInfo.InvariantCulture);

        /// <summary>Parses «version» and optional «+build» suffix; blank uses the development build.</summary>
        public static BuildVersion Parse(string text)
        {
            string value = text?.Trim() ?? string.Empty;
            if (value.Length == 0) return new BuildVersion("0.0.0", 0);
            int separator = value.IndexOf(BuildSeparator);
            if (separator < 0) return new BuildVersion(value, 0);

            string version = value.Substring(0, separator);
            // Only the digits right after the separator are scanned, so «1.2.3+45-rc» gives build
            // 45 and the rest is dropped.
            int digits = separator + 1;
            while (digits < value.Length && char.IsDigit(value[digits]))
                ++digits;

            // An empty digit run, as in «1.0+», or one too large for an int falls back to build 0.
            int build = int.TryParse(
                    value.Substring(separator + 1, digits - separator - 1),
                    NumberStyles.None, CultureInfo.InvariantCulture, out int parsed)
                ? parsed
                : 0;
            // A leading separator, as in «+7», keeps the build but uses version 0.0.0, because the
            // constructor rejects an empty version.
            return new BuildVersion(version.Length > 0 ? version : "0.0.0", build);
        }

        public override string ToString() => IsDevelopment
            ? Version
            : Version + BuildSeparator + Build.ToString(CultureInfo.InvariantCulture);

        public bool Equals(BuildVersion other)
            => string.Equals(Version, other.Version, StringComparison.Ordinal) && Build == other.Build;

        public override bool Equals(object obj) => obj is BuildVersion other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                return ((Version != null ? StringComparer.Ordinal.GetHashCode(Version) : 0) * 397) ^ Build;
            }
        }
    }
}
