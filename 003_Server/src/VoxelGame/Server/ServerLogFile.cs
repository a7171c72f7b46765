/*
 * Start picks an unused file name from the start time and opens the file with AutoFlush. It then
 * writes a header line and trims the folder to the newest keep files. Every later write goes
 * through the private Write or WriteFileOnly under one lock. Tee wraps a console writer so that
 * each write reaches the console first and then the file. Dispose closes the file under the same
 * lock.
 */
using System.Globalization;
using System.Text;

namespace VoxelGame.Server;

/// <summary>
/// Keeps a copy of what the server writes to its console in a file beside the world, one file
/// for each start of the server, named by when it started so the files sort by time. Only the
/// newest starts' files are kept, the oldest ones of the folder are deleted at the start of each
/// start, so the folder cannot grow without end.
///
/// Writes may come from more than one thread; each one goes to the file under a lock, so a
/// line written at once stays whole.
/// </summary>
public sealed class ServerLogFile : IDisposable
{
    /// <summary>The folder inside the world's own folder that the logs are kept in.</summary>
    public const string FolderName = "logs";

    /// <summary>How many of the newest starts' logs are kept; older ones are deleted when a start is logged.</summary>
    public const int DefaultKeep = 10;

    /// <summary>
    /// DeleteOldest considers only files with this prefix and extension, so other files in the
    /// folder are left alone.
    /// </summary>
    private const string Prefix = "server-";

    private const string Extension = ".log";

    private readonly StreamWriter _file;

    /// <summary>
    /// Guards the StreamWriter, which is not thread-safe, across every write and Dispose.
    /// </summary>
    private readonly object _lock = new();

    private ServerLogFile(string path, StreamWriter file)
    {
        Path = path;
        _file = file;
    }

    /// <summary>The file this start of the server is written to.</summary>
    public string Path { get; }

    /// <summary>Starts a new file in <paramref name="folder"/>, naming it after <paramref name="startedAt"/>.</summary>
    public static ServerLogFile Start(string folder, DateTime startedAt, int keep = DefaultKeep)
    {
        // keep counts the new file too, so a value below 1 would leave no room for it.
        if (keep < 1)
            throw new ArgumentOutOfRangeException(nameof(keep), keep, "At least this start's log is kept.");

        Directory.CreateDirectory(folder);
        // The stamp runs from year down to second in fixed widths, so the ordinal order of names
        // is their time order.
        string stamp = startedAt.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        // System.IO.Path is spelled out because this class's own Path property hides it here.
        string path = System.IO.Path.Combine(folder, Prefix + stamp + Extension);
        // A second start within the same second of stamp S gets S_2, then S_3 and so on. S.log
        // sorts before S_2.log because '.' orders before '_'.
        for (int attempt = 2; System.IO.File.Exists(path); attempt++)
            path = System.IO.Path.Combine(folder, Prefix + stamp + "_" + attempt.ToString(CultureInfo.InvariantCulture) + Extension);

        // CreateNew throws rather than overwrite a file of that name that appears after the check.
        // FileShare.Read lets others read the log while the server runs. AutoFlush flushes after
        // every write, so what a start wrote survives an early end.
        StreamWriter file = new(
            new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
        { AutoFlush = true };

        ServerLogFile log = new(path, file);
        log.WriteFileOnly("Log started " + startedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ".");
        // Runs after the new file exists, so the new file counts as one of the keep files.
        DeleteOldest(folder, keep, path);
        return log;
    }

    /// <summary>
    /// A writer that passes everything to <paramref name="console"/> and also writes it to the file.
    /// </summary>
    public TextWriter Tee(TextWriter console)
    {
        ArgumentNullException.ThrowIfNull(console);
        return new TeeWriter(console, this);
    }

    /// <summary>Writes a line that is about the log itself; it never reaches the console.</summary>
    public void WriteFileOnly(string line)
    {
        lock (_lock)
            _file.WriteLine(line);
    }

    /// <summary>Flushes and closes the file; a start of the server that ended early keeps what it had written.</summary>
    public void Dispose()
    {
        // Taken under the lock, so a write from another thread never runs on a writer that is
        // being closed.
        lock (_lock)
            _file.Dispose();
    }

    private void Write(string text)
    {
        lock (_lock)
            _file.Write(text);
    }

    /// <summary>Deletes the older start's files beyond the newest ones (the folder may hold any excess, not only one more).</summary>
    private static void DeleteOldest(string folder, int keep, string current)
    {
        string[] files = Directory.GetFiles(folder, Prefix + "*" + Extension);
        Array.Sort(files, StringComparer.Ordinal);
        // excess is how many files are over keep. For example, keep 10 with 13 files deletes the 3
        // earliest names.
        for (int excess = files.Length - keep, index = 0; index < files.Length && excess > 0; index++)
        {
            // The current file is never deleted, even if it sorts among the oldest.
            if (string.Equals(files[index], current, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                System.IO.File.Delete(files[index]);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A file still in use or not ours to delete is kept.
            }
            // A file that could not be deleted still counts against excess, so no newer file is
            // deleted in its place.
            excess--;
        }
    }

    /// <summary>
    /// TextWriter's other Write and WriteLine overloads fall back on these overrides, so all output
    /// reaches both targets, the console always first.
    /// </summary>
    private sealed class TeeWriter : TextWriter
    {
        private readonly TextWriter _console;

        private readonly ServerLogFile _log;

        public TeeWriter(TextWriter console, ServerLogFile log)
        {
            _console = console;
            _log = log;
        }

        /// <summary>
        /// Reports the console's encoding, while the file is always written as UTF-8.
        /// </summary>
        public override Encoding Encoding => _console.Encoding;

        public override void Write(char value)
        {
            _console.Write(value);
            _log.Write(value.ToString());
        }

        public override void Write(string? value)
        {
            _console.Write(value);
            _log.Write(value ?? string.Empty);
        }

        public override void Write(char[] buffer, int index, int count)
        {
            _console.Write(buffer, index, count);
            _log.Write(new string(buffer, index, count));
        }

        public override void WriteLine(string? value)
        {
            _console.WriteLine(value);
            // The file gets Environment.NewLine, whatever NewLine the console writer uses.
            _log.Write((value ?? string.Empty) + Environment.NewLine);
        }

        /// <summary>
        /// Only the console is flushed here; the file is already flushed on every write by
        /// AutoFlush.
        /// </summary>
        public override void Flush() => _console.Flush();
    }
}
