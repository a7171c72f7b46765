using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VoxelGame.Core.Protocol;

namespace VoxelGame.Reports
{
    /// <summary>
    /// A report of a bug or an enhancement written in the pause menu.
    /// <para>
    /// Every part is checked and cleaned here, and only then is the report built:
    /// <list type="bullet">
    /// <item><description>The title and the text may not be empty and have a longest length.</description></item>
    /// <item><description>The log is sent at most <see cref="MaxLogBytes"/> long, with the head of the
    /// session put before it when one is given (see <see cref="LogHeader"/>).</description></item>
    /// <item><description>Every control character becomes a space in the parts that should be one line;
    /// the text keeps its line breaks and tabs but none of the others.</description></item>
    /// <item><description>The folder of this user account (for example <c>C:\Users\name</c>) is
    /// replaced by the word <c>%USERPROFILE%</c> in the log; <see cref="ScrubUserFolder"/> has the details.</description></item>
    /// <item><description>An IP address is replaced by <see cref="AddressMark"/> in the
    /// log; <see cref="ScrubAddresses"/> has the details.</description></item>
    /// </list>
    /// </para>
    /// </summary>
    public sealed class GameReport
    {
        /// <summary>Shortest length of a title, in UTF-16 characters.</summary>
        public const int TitleMinLength = 3;
        /// <summary>Longest length of a title, in UTF-16 characters.</summary>
        public const int TitleMaxLength = 200;
        /// <summary>Longest length of the text itself, in UTF-16 characters.</summary>
        public const int DescriptionMaxLength = 10000;
        /// <summary>Longest length of a value put in brackets, in UTF-16 characters.</summary>
        public const int InfoMaxLength = 100;
        /// <summary>Longest log a report can carry, in bytes.</summary>
        public const int MaxLogBytes = 1 << 20;
        /// <summary>Longest screenshot a report can carry, in bytes.</summary>
        public const int MaxScreenshotBytes = 5 << 20;
        /// <summary>What the user folder of this computer becomes in the log; see <see cref="ScrubUserFolder"/>.</summary>
        public const string UserFolderMark = "%USERPROFILE%";
        /// <summary>What an address becomes in the log; see <see cref="ScrubAddresses"/>.</summary>
        public const string AddressMark = "<IP>";
        private GameReport(ReportKind kind, string title, string description, string version, int? build, string os,
            string playerName, string log, string logHeader, byte[] screenshot)
        {
            Screenshot = screenshot;
            LogHeader = logHeader;
            Kind = kind;
            Title = title;
            Description = description;
            Version = version;
            Build = build;
            Os = os;
            PlayerName = playerName;
            Log = log;
        }
        public ReportKind Kind { get; }
        public string Title { get; }
        public string Description { get; }
        public string Version { get; }
        /// <summary>Null for a report written by a development build.</summary>
        public int? Build { get; }
        public string Os { get; }
        public string PlayerName { get; }
        public string Log { get; }
        /// <summary>
        /// The head of the session, put before <see cref="Log"/> in the log file; null when there is
        /// no log or no head.
        /// </summary>
        public string LogHeader { get; }
        /// <summary>PNG or JPEG bytes of a picture of the screen; null when there is none. See <see cref="ReportSender"/>.</summary>
        public byte[] Screenshot { get; }
        /// <summary>
        /// Cleans the parts and builds the report to send.
        /// </summary>
        /// <param name="kind">The kind of the report.</param>
        /// <param name="title">An opinion or a thing to enhance.</param>
        /// <param name="description">What the writer saw, without the log.</param>
        /// <param name="version">The version of the build on the writer's device.</param>
        /// <param name="os">Version, distribution, and arch of the operating system, for example <c>ubuntu-22.04-x64</c> or <c>windows-11-x64</c>.</param>
        /// <param name="playerName">The name of this device's player.</param>
        /// <param name="log">This session's log so far; an empty string or null removes it.</param>
        /// <param name="userFolder">
        /// The folder of this user account (for example <c>C:\Users\name</c>), so what is written
        /// into the log about it never gives the name of the account away; see
        /// <see cref="ScrubUserFolder"/>.
        /// </param>
        /// <param name="logHeader">
        /// The head of the session, put before the log; see <see cref="LogHeader"/>.
        /// </param>
        /// <param name="screenshot">
        /// The picture of the screen to send with the report, as PNG or JPEG bytes at most
        /// <see cref="MaxScreenshotBytes"/> long; <c>null</c> sends none. See
        /// <see cref="ReportSender"/> for what it adds to the upload.
        /// </param>
        /// <exception cref="ArgumentException">The title, the text, or the screenshot is empty or too long.</exception>
        public static GameReport Create(ReportKind kind, string title, string description, BuildVersion version,
            string os, string playerName, string log, string userFolder, string logHeader = null, byte[] screenshot = null)
        {
            // Validation measures the cleaned title, which is the same one built below. "\t ab \n"
            // cleans to "ab", two characters, so it is refused although it has six.
            if (!IsValidTitle(title)) {
                throw new ArgumentException($"A title has {TitleMinLength} to {TitleMaxLength} characters.", nameof(title));
            }
            if (!IsValidDescription(description)) {
                throw new ArgumentException($"A description has 1 to {DescriptionMaxLength} characters.",
                    nameof(description));
            }
            // A null screenshot sends none. An empty array is refused rather than treated as none.
            if (screenshot != null && !IsValidScreenshot(screenshot)) {
                throw new ArgumentException($"A screenshot is a PNG or a JPEG of at most {MaxScreenshotBytes} bytes.",
                    nameof(screenshot));
            }
            // The user's own folder and any addresses are removed from what is sent.
            string reportedLog = string.IsNullOrEmpty(log)
                ? null
                : ScrubAddresses(ScrubUserFolder(log, userFolder));
            // The head goes through the same passes as the log, and only comes with a log.
            string header = reportedLog == null || string.IsNullOrEmpty(logHeader)
                ? null
                : ScrubAddresses(ScrubUserFolder(logHeader, userFolder));
            return new GameReport(
                kind,
                CleanTitle(title),
                CleanDescription(description),
                CleanInfo(version.Version),
                // A development build reports no build number.
                version.IsDevelopment ? null : version.Build,
                CleanInfo(os),
                CleanInfo(playerName),
                reportedLog,
                header,
                screenshot);
        }
        /// <summary>
        /// Whether <paramref name="image"/> is a PNG or a JPEG small enough to send.
        /// </summary>
        public static bool IsValidScreenshot(byte[] image)
        {
            // Eight bytes are needed to read the PNG signature, so a shorter image is refused,
            // even a JPEG. An empty array fails here too.
            if (image == null || image.Length < 8 || image.Length > MaxScreenshotBytes) {
                return false;
            }
            // The eight-byte PNG file signature.
            bool png = image[0] == 0x89 && image[1] == 0x50 && image[2] == 0x4E && image[3] == 0x47 &&
                       image[4] == 0x0D && image[5] == 0x0A && image[6] == 0x1A && image[7] == 0x0A;
            // The JPEG start-of-image marker FF D8, followed by the FF that opens the next marker.
            bool jpeg = image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF;
            return png || jpeg;
        }
        // ASCII only; it names the format.
        public string ScreenshotFileName => Screenshot is {Length: > 0} && Screenshot[0] == 0x89
            ? "screenshot.png"
            : "screenshot.jpg";
        public string ScreenshotContentType => Screenshot is {Length: > 0} && Screenshot[0] == 0x89
            ? "image/png"
            : "image/jpeg";
        /// <summary>The wire name of a report's kind.</summary>
        public static string TypeName(ReportKind kind) => kind switch {
            ReportKind.Bug => "bug",
            ReportKind.Enhancement => "enhancement",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
        /// <summary>Whether the cleaned title has an allowed length.</summary>
        public static bool IsValidTitle(string title) =>
            CleanTitle(title).Length is >= TitleMinLength and <= TitleMaxLength;
        /// <summary>The text itself, without the log and the details.</summary>
        public static bool IsValidDescription(string description) =>
            FitsDescription(CleanDescription(description).Length);
        /// <summary>Whether a cleaned description of this length is allowed.</summary>
        public static bool FitsDescription(int length) =>
            length is >= 1 and <= DescriptionMaxLength;
        /// <summary>Replaces every line break and other control character with a space, and trims the result.</summary>
        public static string CleanTitle(string title) => OneLine(title);
        /// <summary>Keeps the line breaks and the tabs and removes the other control characters; LF line breaks.</summary>
        public static string CleanDescription(string description)
        {
            // "\r\n" is replaced before a lone '\r', so a CRLF becomes one LF and not two.
            string normalized = (description ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            var clean = new StringBuilder(normalized.Length);
            foreach (char c in normalized) {
                // Unlike OneLine, other control characters are removed here rather than turned
                // into spaces.
                if (c == '\n' || c == '\t' || !char.IsControl(c)) {
                    clean.Append(c);
                }
            }
            // The trim comes after cleaning, so a text of only line breaks, tabs or spaces becomes
            // empty and fails FitsDescription.
            return clean.ToString().Trim();
        }
        /// <summary>Replaces control characters with spaces, shortens it to <see cref="InfoMaxLength"/>, and trims it; null when nothing is left.</summary>
        public static string CleanInfo(string value)
        {
            string clean = OneLine(value);
            if (clean.Length > InfoMaxLength) {
                // TrimEnd runs after the cut, so the value can end up shorter than InfoMaxLength.
                // A 101-character value whose 100th character is a space keeps 99.
                clean = KeepStart(clean, InfoMaxLength).TrimEnd();
            }
            return clean.Length > 0 ? clean : null;
        }
        /// <summary>
        /// Replaces every occurrence of <paramref name="userFolder"/> in <paramref name="text"/> by
        /// <see cref="UserFolderMark"/>, in either spelling of a path's separator, ignoring letter
        /// case. What a line holds next to the folder is kept as it is, so the scrubbed log still
        /// reads as a log; a whole name that only starts with the folder's, as in
        /// <c>C:\Users\name-1</c>, is left alone.
        /// </summary>
        public static string ScrubUserFolder(string text, string userFolder)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(userFolder)) {
                return text;
            }
            // Trailing separators are trimmed so the folder matches whether or not a separator
            // follows it, and that separator stays in the text. A root such as "C:\" trims to
            // "C:", two characters, and is caught below.
            string folder = userFolder.TrimEnd('\\', '/');
            // Replacing a folder this short, such as a root, would tear names apart rather than hide a user.
            if (folder.Length < 3) {
                return text;
            }
            // A folder written with either separator matches in both spellings, so "C:\Users\name"
            // also covers "C:/Users/name". A folder with no separator gives the same string twice,
            // and the second pass changes nothing more.
            foreach (string spelled in new[] {folder.Replace('/', '\\'), folder.Replace('\\', '/')}) {
                text = ReplaceIgnoringCase(text, spelled, UserFolderMark);
            }
            return text;
        }
        // A dotted quad; IsIpv4 decides whether it is an address.
        private static readonly Regex Ipv4Candidate = new(
            @"(?<![\w.])(?:\d{1,3}\.){3}\d{1,3}(?!\w|\.\d)",
            RegexOptions.Compiled);
        // Hex digits and colons; IPAddress.TryParse decides whether it is an IPv6 address.
        private static readonly Regex Ipv6Candidate = new(@"(?<![\w:.])(?:[0-9A-Fa-f]{0,4}:){2,7}[0-9A-Fa-f]{0,4}(?![\w:])",
            RegexOptions.Compiled);
        /// <summary>
        /// Replaces an IPv4 or IPv6 address by <see cref="AddressMark"/> in <paramref name="text"/>.
        /// <para>
        /// A dotted quad only counts when every part is at most 255 (<c>256.1.1.1</c> is no
        /// address), and a shape of hex digits and colons only when it parses as an IPv6 address.
        /// </para>
        /// </summary>
        public static string ScrubAddresses(string text)
        {
            if (string.IsNullOrEmpty(text)) {
                return text;
            }
            text = Ipv4Candidate.Replace(text,
                match => IsIpv4(match.Value) ? AddressMark : match.Value);
            // Only a result of the IPv6 family is replaced. A candidate that parses some other way
            // stays as it is.
            return Ipv6Candidate.Replace(text, match =>
                IPAddress.TryParse(match.Value, out var address) &&
                address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                    ? AddressMark
                    : match.Value);
        }
        private static bool IsIpv4(string candidate)
        {
            foreach (string part in candidate.Split('.')) {
                // The regex gives exactly four parts of one to three digits; a part that is not
                // ASCII digits, or is above 255, rejects it. A leading zero, as in "010", reads as
                // 10 and counts.
                if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value > 255) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// The report's log as a file's bytes: <see cref="LogHeader"/> followed by <see cref="Log"/>,
        /// with bytes dropped from the start of <see cref="Log"/> so the whole fits in
        /// <see cref="MaxLogBytes"/> bytes.
        /// </summary>
        /// <returns>The file's bytes, or <c>null</c> when there is no log at all.</returns>
        public byte[] LogFile()
        {
            // Create leaves LogHeader null whenever Log is null, so no log also means no header in
            // the file.
            if (string.IsNullOrEmpty(Log)) {
                return null;
            }
            string header = LogHeader ?? string.Empty;
            int tail = MaxLogBytes - Encoding.UTF8.GetByteCount(header);
            string log = Log;
            // Example: a 200-byte header leaves tail = 1,048,376, so a 1,050,000-byte log loses
            // its first 1,624 bytes, or a few more. A header longer than MaxLogBytes makes tail
            // negative, and the clamp to 0 then drops the whole log.
            int surplus = Encoding.UTF8.GetByteCount(log) - Math.Max(0, tail);
            if (surplus > 0) {
                log = DropBytesFromStart(log, surplus);
            }
            return Encoding.UTF8.GetBytes(header + log);
        }
        /// <summary>The report as the API route's JSON body, without the log, which travels aside; see <see cref="ReportSender"/>.</summary>
        public string ToJson()
        {
            var json = new JObject {["type"] = TypeName(Kind), ["title"] = Title, ["description"] = Description};
            // Version, Os and PlayerName are null when CleanInfo left nothing, and Build is null
            // for a development build. Each such field is left out rather than sent as null.
            if (Version != null) {
                json["version"] = Version;
            }
            if (Build != null) {
                json["build"] = Build.Value;
            }
            if (Os != null) {
                json["os"] = Os;
            }
            if (PlayerName != null) {
                json["playerName"] = PlayerName;
            }
            return json.ToString(Formatting.None);
        }
        /// <summary>Replaces every line break and other control character with a space, and trims the result.</summary>
        private static string OneLine(string value)
        {
            // Null reads as empty, so a null title is refused and a null info value becomes null.
            var clean = new StringBuilder(value?.Length ?? 0);
            foreach (char c in value ?? string.Empty) {
                // A line break becomes a space rather than nothing, so words on two lines stay
                // apart. The Trim below removes spaces at the ends.
                clean.Append(char.IsControl(c) ? ' ' : c);
            }
            return clean.ToString().Trim();
        }
        /// <summary>The first <paramref name="length"/> characters of <paramref name="text"/>, without halving a surrogate pair.</summary>
        private static string KeepStart(string text, int length)
        {
            // When the last kept character is the high half of a pair, it is left out too. The
            // result can then be one character shorter than length.
            if (length < text.Length && length > 0 && char.IsHighSurrogate(text[length - 1])) {
                length--;
            }
            return text.Substring(0, length);
        }
        /// <summary>What is left of <paramref name="text"/> once a start of at least <paramref name="bytes"/> bytes in UTF-8 is dropped, without halving a surrogate pair.</summary>
        private static string DropBytesFromStart(string text, int bytes)
        {
            int dropped = 0;
            int i = 0;
            while (i < text.Length && dropped < bytes) {
                char c = text[i++];
                // Adds the UTF-8 length of each character: 1 below 0x80, 2 below 0x800, and 3
                // above. Each surrogate half counts 2, so a pair counts its 4 bytes. Only whole
                // characters are dropped, so a few bytes more than asked can go. Asking for 1 byte
                // of "é…" drops both bytes of é.
                dropped += c < 0x80 ? 1 : c < 0x800 || char.IsSurrogate(c) ? 2 : 3;
            }
            // When the count was reached on the high half of a pair, the low half goes too, so the
            // kept text never starts with a lone surrogate.
            if (i < text.Length && char.IsLowSurrogate(text[i])) {
                i++;
            }
            return text.Substring(i);
        }
        /// <summary>
        /// Replaces <paramref name="find"/> in <paramref name="text"/> by
        /// <paramref name="replacement"/>, ignoring letter case, except where
        /// <paramref name="find"/> ends in the middle of a name that continues, so a folder named
        /// <c>user</c> is not taken out of <c>user-1</c>.
        /// </summary>
        private static string ReplaceIgnoringCase(string text, string find, string replacement)
        {
            var result = new StringBuilder(text.Length);
            int copied = 0;
            int match = text.IndexOf(find, StringComparison.OrdinalIgnoreCase);
            while (match >= 0) {
                int end = match + find.Length;
                // Only the character after the match is checked. A letter, digit, dot, underscore
                // or hyphen there means a longer name, so "C:\Users\name-1" stays.
                // "C:\Users\name\x" and a match at the very end are replaced.
                if (end == text.Length || !IsNameCharacter(text[end])) {
                    result.Append(text, copied, match - copied).Append(replacement);
                    copied = end;
                }
                // The search resumes after the match whether or not it was replaced, so matches
                // never overlap. It stops at the end of the text.
                match = end < text.Length ? text.IndexOf(find, end, StringComparison.OrdinalIgnoreCase) : -1;
            }
            // copied stays 0 only when nothing was replaced, because find is never empty here. In
            // that case the original string is returned as it is.
            return copied == 0 ? text : result.Append(text, copied, text.Length - copied).ToString();
        }
        private static bool IsNameCharacter(char c) => char.IsLetterOrDigit(c) || c is '.' or '_' or '-';
    }
}
