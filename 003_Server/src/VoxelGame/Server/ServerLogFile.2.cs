/*
 * Keeps one log file per server start, named by its start time, and removes older ones so that
 * only the most recent few remain. Start picks an unused name, creates the file and prunes the
 * folder. Tee then wraps the console writer so that every write reaches both the console and this
 * file. All file writes, from the tee or from WriteFileOnly, and Dispose share one lock, so no
 * write interleaves with another or with closing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace VoxelGame.Server;

/// <summary>
/// The server's log file: everything written to the console, together, so that what the server did can be
/// looked at afterwards. The logs of the last <see cref="DefaultKeep"/> starts are kept and the rest are
/// deleted. Its writer may be written from more than one thread; the lock keeps one write whole.
/// </summary>
public sealed class ServerLogFile : IDisposable
{
    public const string FolderName = "logs";
    public const int DefaultKeep = 10;
    private const string Prefix = "server-";
    private const string Extension = ".log";
    private readonly StreamWriter _file;
    private readonly object _lock = new();

    private ServerLogFile(string path, StreamWriter file)
    {
        Path = path;
        _file = file;
    }

    /// <summary>The file the server is writing to.</summary>
    public string Path { get; }

    /// <summary>Starts the log at a path of its own, in <paramref name="folder"/>, and deletes all but the last <paramref name="keep"/> (at least one).</summary>
    public static ServerLogFile Start(string folder, DateTime startedAt, int keep = DefaultKeep)
    {
        if (keep < 1) throw new ArgumentOutOfRangeException(nameof(keep), keep, "At least this start's log is kept.");
        Directory.CreateDirectory(folder);
        // A fixed-width stamp that does not depend on culture, so log names sort in start order as
        // text.
        string stamp = startedAt.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        string path = System.IO.Path.Combine(folder, Prefix + stamp + Extension);
        // Two starts a second apart may not have distinct time stamps, so one gets a number of its own.
        for (int n = 2; File.Exists(path); n++)
            path = System.IO.Path.Combine(folder, Prefix + stamp + "_" + n.ToString(CultureInfo.InvariantCulture) + Extension);
        // CreateNew fails rather than overwrite if the name is taken between the check and the
        // open. FileShare.Read lets the log be read while the server runs, and AutoFlush pushes
        // each write to the file at once.
        var file = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false)) { AutoFlush = true };
        var log = new ServerLogFile(path, file);
        log.WriteFileOnly("Log started " + startedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ".");
        // Pruning runs after the new file exists, so the new file counts toward the logs kept.
        DeleteOldest(folder, keep, path);
        return log;
    }

    /// <summary>The console's writer, with lines also written to this file.</summary>
    public TextWriter Tee(TextWriter console) => new TeeWriter(console ?? throw new ArgumentNullException(nameof(console)), this);

    /// <summary>Writes a line to the file alone.</summary>
    public void WriteFileOnly(string line)
    {
        lock (_lock) _file.WriteLine(line);
    }

    /// <summary>Closes the file: everything the server wrote is in it.</summary>
    public void Dispose()
    {
        lock (_lock) _file.Dispose();
    }

    private void Write(string text)
    {
        lock (_lock) _file.Write(text);
    }

    /// <summary>Keeps the <paramref name="keep"/> most recent log files in the folder, the current one too.</summary>
    private static void DeleteOldest(string folder, int keep, string current)
    {
        // The time stamp leads the name, so sorting by name sorts by when a log was started.
        string[] files = Directory.GetFiles(folder, Prefix + "*" + Extension);
        Array.Sort(files, StringComparer.Ordinal);
        // excess is how many files go beyond keep: with 12 logs and keep 10 it starts at 2, and
        // the two that sort first are deleted. The current log is skipped without counting. A
        // delete that fails still counts, so the folder can then hold more than keep.
        for (int excess = files.Length - keep, i = 0; i < files.Length && excess > 0; i++)
        {
            if (string.Equals(files[i], current, StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(files[i]); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* nothing to keep it for */ }
            excess--;
        }
    }

    /// <summary>Writes to the console and to the file.</summary>
    private sealed class TeeWriter : TextWriter
    {
        private readonly TextWriter _console;
        private readonly ServerLogFile _log;

        public TeeWriter(TextWriter console, ServerLogFile log)
        {
            _console = console;
            _log = log;
        }

        public override Encoding Encoding => _console.Encoding;

        /// <summary>
        /// The TextWriter base routes its other Write and WriteLine overloads into these overrides,
        /// so each write reaches both the console and the file.
        /// </summary>
        public override void Write(char value)
        {
            _console.Write(value);
            _log.Write(value.ToString());
        }

        public override void Write(string value)
        {
            _console.Write(value);
            _log.Write(value);
        }

        public override void Write(char[] buffer, int index, int count)
        {
            _console.Write(buffer, index, count);
            _log.Write(new string(buffer, index, count));
        }

        public override void WriteLine(string value)
        {
            _console.WriteLine(value);
            // The file gets Environment.NewLine, whatever NewLine the console writer uses.
            _log.Write(value + Environment.NewLine);
        }

        /// <summary>
        /// Only the console needs flushing; the file writer flushes itself through AutoFlush.
        /// </summary>
        public override void Flush() => _console.Flush();
    }
}
