using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Persistence;

public sealed class WorldStore
{
    private const string WorldFileName = "world.dat";
    private const string ItemsFileName = "items.dat";
    private const string ContainersFileName = "containers.dat";
    private const string TorchesFileName = "torches.dat";
    private const string PostFileName = "post.dat";
    private const string PlantsFileName = "plants.dat";
    private const string ChunkFolder = "chunks";
    private const string PlayerFolder = "players";
    private const string ChunkExtension = ".chunk";
    private const string PlayerExtension = ".player";
    private const string WaterFileName = "water.dat";
    private const string WaterFolder = "water";
    private const string WaterExtension = ".water";
    private const string TemporarySuffix = ".tmp";

    // A save is not written straight over the one it replaces. It is made first as a whole,
    // in its own folder, and only then swapped in, so an interruption leaves the old save and a
    // folder to finish from, never a world with some files from one save and some from the other.
    public struct WriteTimes
    {
        public double Staged;
        public double BackupCleared;
        public double SwappedIn;
        public int Retries;

        public override string ToString() =>
            FormattableString.Invariant(
                $"staged {Staged:F0}, backup cleared {BackupCleared:F0}, swapped in {SwappedIn:F0}, {Retries} waits for a held file");
    }

    public const string RemovedListName = "removed";
    public const string PendingFolderName = "pending";
    public const string CommitMarkerName = "commit";
    public const string BackupFolderName = "backup";
    public const string DamagedFolderName = "damaged";

    // How many damaged chunk files one opening will set aside and start without. More than this
    // is not a file here or there, and taking them quietly would be taking a world.
    public const int MostChunksSetAside = 3;

    private static readonly int[] RetryDelaysMs = [10, 20, 40, 80, 160];

    public WorldStore(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("A save directory is required.", nameof(directory));

        // Made absolute once, so a later change of the current directory does not move the save.
        Directory = Path.GetFullPath(directory);
    }

    public string Directory { get; }

    public bool Exists => File.Exists(WorldFile);

    private string WorldFile => Path.Combine(Directory, WorldFileName);

    public SavedWorld LoadWorld()
    {
        if (!Exists) throw new InvalidDataException($"No world is saved in '{Directory}'.");

        return SaveFormat.ReadWorld(File.ReadAllBytes(WorldFile));
    }

    public void SaveWorld(SavedWorld world)
    {
        WriteAtomically(WorldFile, SaveFormat.WriteWorld(world));
    }

    public List<ChunkData> LoadAllChunks() => LoadAllChunks(null); // the cost is read back as `LastChunksRead`

    // `setAside` is what lets one damaged file not take the world with it: each named file is
    // decoded on its own, and one that does not come back is left here instead of the opening,
    // with the reason. Without it none is passed, and a damaged file is the error, as it was.
    public List<ChunkData> LoadAllChunks(List<DamagedChunk>? setAside)
    {
        List<ChunkData> chunks = [];
        // Reset before the early return, so a world with no chunk folder reports zeros rather than
        // the previous read.
        LastChunksRead = default;
        long at = Stopwatch.GetTimestamp();
        string folder = Path.Combine(Directory, ChunkFolder);
        if (!System.IO.Directory.Exists(folder)) return chunks;

        string[] files = System.IO.Directory.GetFiles(folder, "*" + ChunkExtension);
        FileReadTimes read = new() { Listed = FileReadTimes.Lap(ref at) };
        List<DamagedChunk> damaged = [];
        foreach (string file in files)
        {
            // A file whose name does not parse is neither read, counted nor reported as damaged.
            // It is left where it is.
            if (!TryParseChunkFileName(Path.GetFileName(file), out ChunkPos name)) continue;

            byte[] bytes = File.ReadAllBytes(file);
            // Each file's time is split at this mark. Disk time goes to `Read` and decoding to
            // `Decoded` below, so the two can be told apart.
            read.Read += FileReadTimes.Lap(ref at);
            read.Files++;
            read.Bytes += bytes.Length;
            ChunkData? recovered = null;
            string? failure;
            try
            {
                recovered = SaveFormat.ReadChunk(bytes);
                // A file that decodes to another column is treated like one that does not decode.
                failure = recovered.Coordinate == name
                    ? null
                    : $"holds chunk {recovered.Coordinate}, which belongs in another file.";
            }
            catch (InvalidDataException error)
            {
                failure = error.Message;
            }
            read.Decoded += FileReadTimes.Lap(ref at);

            if (failure != null)
            {
                // `Piece` is relative to the save folder, like "chunks/3_-2.chunk". `SetAside`
                // joins it to both the world and `backup`.
                damaged.Add(new(name, Path.Combine(ChunkFolder, Path.GetFileName(file)), failure));
                continue;
            }
            chunks.Add(recovered!);
        }
        LastChunksRead = read;

        if (damaged.Count == 0) return chunks;
        DamagedChunk first = damaged[0];
        // Without a list, the first damaged file found is the error, though every file was read.
        if (setAside == null)
            throw new InvalidDataException($"{Path.Combine(Directory, first.Piece)}: {first.Reason}");

        // All or nothing: with four damaged files none is handed back and `setAside` is left as it
        // was, so the caller moves nothing.
        if (damaged.Count > MostChunksSetAside)
            throw new InvalidDataException(
                $"{damaged.Count} chunk files are damaged, more than the {MostChunksSetAside} a world opens without; " +
                $"nothing was moved. The first, {Path.Combine(Directory, first.Piece)}: {first.Reason}");

        setAside.AddRange(damaged);
        return chunks;
    }

    // Moves each damaged file out of the world into `damaged`, under its old path, so it is
    // kept, can be looked at, and is out of this world's way. A copy of the same file in
    // `backup` is copied into `damaged/backup` too, and left where it is.
    //
    // A name that is already in `damaged` is not taken over: the second one is kept as .2.
    public void SetAside(IReadOnlyList<DamagedChunk> damaged)
    {
        List<string> done = [];
        foreach (DamagedChunk chunk in damaged)
        {
            string path = Path.Combine(Directory, chunk.Piece);
            string backup = Path.Combine(BackupDirectory, chunk.Piece);
            chunk.InBackup = File.Exists(backup);
            string? kept = null;
            if (chunk.InBackup)
            {
                string home = FreeName(Path.Combine(DamagedFolderName, BackupFolderName, chunk.Piece));
                try
                {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Directory, home))!);
                    File.Copy(backup, Path.Combine(Directory, home));
                    kept = home;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    chunk.BackupNotKept = error.Message;
                }
            }

            // If "damaged/chunks/3_-2.chunk" exists this becomes "damaged/chunks/3_-2.2.chunk",
            // then .3 and so on.
            string away = FreeName(Path.Combine(DamagedFolderName, chunk.Piece));
            try
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Directory, away))!);
                File.Move(path, Path.Combine(Directory, away));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Undo what was done for this file first, so nothing is left of it in `damaged`.
                if (kept != null) TryDelete(Path.Combine(Directory, kept));
                // Removed innermost first, and only when empty, so folders still holding files set
                // aside earlier stay. Those earlier files stay set aside; only this one is undone.
                RemoveIfEmpty(Path.GetDirectoryName(Path.Combine(Directory, away))!);
                RemoveIfEmpty(Path.Combine(Directory, DamagedFolderName, BackupFolderName, ChunkFolder));
                RemoveIfEmpty(Path.Combine(Directory, DamagedFolderName, BackupFolderName));
                RemoveIfEmpty(Path.Combine(Directory, DamagedFolderName));
                string set = done.Count == 0 ? "" : " Set aside before it: " + string.Join(", ", done) + ".";
                throw new IOException(
                    $"{path}: damaged ({chunk.Reason}), and it could not be set aside into {DamagedFolderName}: " + error.Message + set, error);
            }
            // Set only once the move has gone through.
            chunk.SetAsideAs = away;
            chunk.BackupKeptAs = kept;
            done.Add($"{chunk.Piece} as {away}");
        }
    }

    // A name under `relative` for a file that must not replace the one already there.
    private string FreeName(string relative)
    {
        string extension = Path.GetExtension(relative);
        // `extension` keeps its dot, so "a.chunk" splits into "a" and ".chunk". A name with no
        // extension gets the number at its end.
        string stem = relative[..^extension.Length];
        string name = relative;
        for (int occupied = 2; File.Exists(Path.Combine(Directory, name)); occupied++)
        {
            name = $"{stem}.{occupied}{extension}";
        }
        return name;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private static void RemoveIfEmpty(string folder)
    {
        try
        {
            if (System.IO.Directory.Exists(folder) && System.IO.Directory.GetFileSystemEntries(folder).Length == 0)
                System.IO.Directory.Delete(folder);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    // A chunk file is named after its column, and `WorldStore` writes it back under that same
    // name from where it was loaded, so the name is where a chunk came from, not something that
    // has to match a position inside it.
    private static bool TryParseChunkFileName(string name, out ChunkPos coordinate)
    {
        coordinate = default;
        string[] parts = Path.GetFileNameWithoutExtension(name).Split('_');
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int x) ||
            !int.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int z))
            return false;

        coordinate = new(x, z);
        // Parsing alone accepts spellings such as "+3_07.chunk". Comparing with the canonical
        // "3_7.chunk" turns them away, so no two files can claim one column.
        return ChunkFileName(coordinate) == name; // no spelling that does not round-trip
    }

    // What the last read of each kind cost, so a world's opening can say which part of its time
    // was opening the files. Time going to the disk is one thing to do about and time going to
    // decoding them is another.
    public FileReadTimes LastChunksRead { get; private set; }

    public FileReadTimes LastWaterRead { get; private set; }

    // ------------------------------------------------------------------ chunks

    internal void SaveChunk(ChunkData chunk)
    {
        WriteAtomically(Path.Combine(Directory, ChunkFolder, ChunkFileName(chunk.Coordinate)), SaveFormat.WriteChunk(chunk));
    }

    // Load and save players

    public bool TryLoadPlayer(string name, out PlayerRecord? player)
    {
        string path = PlayerPath(name);
        if (!File.Exists(path))
        {
            player = null;
            return false;
        }

        // A file that is there but does not decode throws instead of returning false.
        player = SaveFormat.ReadPlayer(File.ReadAllBytes(path));
        return true;
    }

    internal void SavePlayer(PlayerRecord player)
    {
        WriteAtomically(PlayerPath(player.Name), SaveFormat.WritePlayer(player));
    }

    // ------------------------------------------------------------------ items

    public List<SavedItem> LoadItems()
    {
        string path = Path.Combine(Directory, ItemsFileName);
        return File.Exists(path) ? ReadNamed(path, SaveFormat.ReadItems) : [];
    }

    public List<SavedContainer> LoadContainers()
    {
        string path = Path.Combine(Directory, ContainersFileName);
        return File.Exists(path) ? ReadNamed(path, SaveFormat.ReadContainers) : [];
    }

    public List<KeyValuePair<BlockPos, int>> LoadTorches()
    {
        string path = Path.Combine(Directory, TorchesFileName);
        return File.Exists(path) ? ReadNamed(path, SaveFormat.ReadTorches) : [];
    }

    public List<TubeCapsule> LoadCapsules()
    {
        string path = Path.Combine(Directory, PostFileName);
        return File.Exists(path) ? ReadNamed(path, SaveFormat.ReadCapsules) : [];
    }

    public (List<KeyValuePair<BlockPos, int>> Saplings, List<TreeShape> Trees) LoadPlants()
    {
        string path = Path.Combine(Directory, PlantsFileName);
        return File.Exists(path) ? ReadNamed(path, SaveFormat.ReadPlants) : ([], []);
    }

    private static T ReadNamed<T>(string path, Func<byte[], T> read)
    {
        try { return read(File.ReadAllBytes(path)); }
        catch (InvalidDataException error)
        {
            // Only decoding errors gain the path. A failure to read the file passes through as it
            // is.
            throw new InvalidDataException($"{path}: {error.Message}", error);
        }
    }

    // The water as saved: the header, and the bytes of each tile that was saved.
    public WaterRecords LoadWater()
    {
        FileReadTimes read = default;
        long at = Stopwatch.GetTimestamp();
        string header = Path.Combine(Directory, WaterFileName);
        byte[]? headerBytes = File.Exists(header) ? File.ReadAllBytes(header) : null;
        Dictionary<ChunkPos, byte[]> tiles = [];
        string folder = Path.Combine(Directory, WaterFolder);
        if (System.IO.Directory.Exists(folder))
        {
            string[] files = System.IO.Directory.GetFiles(folder, "*" + WaterExtension);
            read.Listed = FileReadTimes.Lap(ref at);
            foreach (string file in files)
            {
                string[] parts = Path.GetFileNameWithoutExtension(file).Split('_');
                if (parts.Length != 2 || !int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int z)) continue;

                ChunkPos tile = new(x, z);
                byte[] bytes = File.ReadAllBytes(file);
                // One entry per tile: a second name that parses to the same tile takes the place
                // of the first.
                tiles[tile] = bytes;
                read.Files++;
                read.Bytes += bytes.Length;
            }
            // One lap from listing to end, since nothing is decoded here. `Decoded` stays 0 and is
            // left out of `ToString`.
            read.Read = FileReadTimes.Lap(ref at);
        }

        LastWaterRead = read;
        return new(headerBytes, tiles, null);
    }

    // Saves everything at once: the world, its chunks, its players and the rest of what it holds.
    public void SaveAll(
        SavedWorld world,
        IEnumerable<ChunkData> chunks,
        IEnumerable<PlayerRecord> players,
        IReadOnlyCollection<SavedItem> items,
        IReadOnlyCollection<SavedContainer>? containers = null,
        IReadOnlyCollection<KeyValuePair<BlockPos, int>>? torches = null,
        IReadOnlyCollection<KeyValuePair<BlockPos, int>>? saplings = null,
        IReadOnlyCollection<TreeShape>? trees = null,
        WaterRecords? water = null,
        IReadOnlyCollection<TubeCapsule>? capsules = null)
    {
        Write(PrepareSave(world, chunks, players, items, containers, torches, saplings, trees, water, capsules));
    }

    // Prepared on its own so the files of a save can be built apart from writing them.
    public static PreparedSave PrepareSave(
        SavedWorld world,
        IEnumerable<ChunkData> chunks,
        IEnumerable<PlayerRecord> players,
        IReadOnlyCollection<SavedItem> items,
        IReadOnlyCollection<SavedContainer>? containers = null,
        IReadOnlyCollection<KeyValuePair<BlockPos, int>>? torches = null,
        IReadOnlyCollection<KeyValuePair<BlockPos, int>>? saplings = null,
        IReadOnlyCollection<TreeShape>? trees = null,
        WaterRecords? water = null,
        IReadOnlyCollection<TubeCapsule>? capsules = null)
    {
        if (world == null) throw new ArgumentNullException(nameof(world));

        List<KeyValuePair<string, byte[]>> files = [];
        foreach (ChunkData chunk in chunks ?? [])
            files.Add(new(Path.Combine(ChunkFolder, ChunkFileName(chunk.Coordinate)), SaveFormat.WriteChunk(chunk)));
        foreach (PlayerRecord player in players ?? [])
            files.Add(new(Path.Combine(PlayerFolder, PlayerFileName(player.Name)), SaveFormat.WritePlayer(player)));
        files.Add(new(ItemsFileName, SaveFormat.WriteItems(items ?? [])));
        files.Add(new(ContainersFileName, SaveFormat.WriteContainers(containers ?? [])));
        files.Add(new(TorchesFileName, SaveFormat.WriteTorches(torches ?? [])));
        files.Add(new(PostFileName, SaveFormat.WriteCapsules(capsules ?? [])));
        files.Add(new(PlantsFileName, SaveFormat.WritePlants(saplings ?? [], trees ?? [])));

        List<string> removed = [];
        // Without water, nothing under `water` is written or removed, and the files saved before
        // stay as they are.
        if (water != null)
        {
            // One file per tile that holds water.
            foreach (KeyValuePair<ChunkPos, byte[]> tile in water.Tiles)
                files.Add(new(WaterTilePath(tile.Key), tile.Value));
            // The tiles saved last time that are not water anymore.
            foreach (ChunkPos tile in water.Removed) removed.Add(WaterTilePath(tile));
            // With no header, the `water.dat` already saved is left in place, because the swap
            // only touches files present in the staged folder.
            if (water.Header != null)
                files.Add(new(WaterFileName, water.Header));
        }

        // The world file goes last.
        files.Add(new(WorldFileName, SaveFormat.WriteWorld(world)));
        return new(files, removed);
    }

    private static string WaterTilePath(ChunkPos tile)
    {
        return Path.Combine(WaterFolder, $"{tile.X}_{tile.Z}{WaterExtension}");
    }

    public void Write(PreparedSave save)
    {
        if (save == null) throw new ArgumentNullException(nameof(save));

        // Whatever had already been made and not yet taken over by the world goes in first, so
        // a save is never written over a folder that is mid-way through another one.
        FinishPendingSave();

        WriteTimes times = default;
        long at = Stopwatch.GetTimestamp();
        string pending = PendingDirectory;
        try
        {
            System.IO.Directory.CreateDirectory(pending);
            StageAll(save.Files);
            if (save.Removed.Count > 0)
                WriteStaged(RemovedListName, Encoding.UTF8.GetBytes(string.Join("\n", save.Removed)));
            // The marker is what says the folder is whole, so it is written last.
            string marker = Path.Combine(pending, CommitMarkerName);
            WriteDurably(marker + TemporarySuffix, []);
            // Written under a temporary name and then renamed, so `commit` is either absent or
            // marks a folder whose files have all been flushed.
            File.Move(marker + TemporarySuffix, marker);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The marker is not yet in place, so the folder is not whole and is deleted. The save
            // already on disk is untouched.
            TryDeleteFolder(pending);
            throw new IOException("Could not write the save: " + error.Message, error);
        }
        times.Staged = FileReadTimes.Lap(ref at);

        // The old stand-by saves are obsolete once a new one has been written.
        TryDeleteFolder(BackupDirectory);
        times.BackupCleared = FileReadTimes.Lap(ref at);

        // Counts only this save's swap. Retries spent finishing an earlier folder at the start are
        // dropped here.
        _swapRetries = 0;
        try
        {
            FinishPendingSave();
        }
        finally
        {
            // Recorded even when the swap throws, so the times of a failed save can still be read.
            times.SwappedIn = FileReadTimes.Lap(ref at);
            times.Retries = _swapRetries;
            LastWrite = times;
        }
    }

    // What each step of the last save cost.
    public WriteTimes LastWrite { get; private set; }

    // Moves a staged save into place.
    public void FinishPendingSave()
    {
        string pending = PendingDirectory;
        if (!System.IO.Directory.Exists(pending)) return;

        string marker = Path.Combine(pending, CommitMarkerName);
        if (!File.Exists(marker))
        {
            // Not whole, so the save it was making never happened and what is saved is what it
            // was before this save started.
            System.IO.Directory.Delete(pending, true);
            return;
        }

        Exception? failure = null;
        int held = 0;
        string removedPath = Path.Combine(pending, RemovedListName);
        foreach (string file in System.IO.Directory.GetFiles(pending, "*", SearchOption.AllDirectories))
        {
            // The marker and the removed list describe the folder. They are not world files and
            // are never swapped in.
            if (file == marker || file == removedPath) continue;

            string relative = Path.GetRelativePath(pending, file);
            string target = Path.Combine(Directory, relative);
            try
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                _swapRetries += SwapIn(file, target, Path.Combine(BackupDirectory, relative));
            }
            catch (IOException error)
            {
                // A held file does not stop the rest. Each file that is swapped in leaves
                // `pending`, so a later call only tries what is left. Only the first failure is
                // kept for the message.
                failure ??= error;
                held++;
            }
        }

        if (File.Exists(removedPath))
        {
            // One relative path per line. An empty line is skipped, as is a name with no file to
            // move.
            foreach (string name in File.ReadAllText(removedPath).Split('\n'))
            {
                string target = Path.Combine(Directory, name);
                if (name.Length == 0 || !File.Exists(target)) continue;

                // Moved into `backup`, not deleted, so a tile removed by this save is kept the
                // same way as a replaced file.
                try { MoveToBackup(target, Path.Combine(BackupDirectory, name)); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    failure ??= error;
                    held++;
                }
            }
        }

        // When something is still held the marker stays, so the same folder is returned to by
        // the next save rather than a new one being laid over it.
        if (held > 0)
            throw new IOException($"{held} save file(s) are still waiting to be written: {failure!.Message}", failure);

        // The marker goes before the folder. If deleting the folder stops part way, what is left
        // has no marker, and the next call throws it away instead of swapping it in again.
        File.Delete(marker);
        System.IO.Directory.Delete(pending, true);
    }

    private string PendingDirectory => Path.Combine(Directory, PendingFolderName);
    private string BackupDirectory => Path.Combine(Directory, BackupFolderName);

    private void WriteStaged(string relativePath, byte[] data)
    {
        string path = Path.Combine(PendingDirectory, relativePath);
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        WriteDurably(path, data);
    }

    // How many files are being written at once.
    internal int StagingWriters { get; set; } = 8;

    // Writes every file of a save into the staging folder. The files only count once they are
    // all there, under `commit`, so running them alongside one another is safe exactly as
    // writing them one after another was.
    private void StageAll(IReadOnlyList<KeyValuePair<string, byte[]>> files)
    {
        // Each one's folder is looked for and made here, once, rather than racing if two of the
        // files being written share one.
        HashSet<string> folders = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, byte[]> file in files)
        {
            folders.Add(Path.GetDirectoryName(Path.Combine(PendingDirectory, file.Key))!);
        }

        // Made before the parallel writes, which only create files.
        foreach (string folder in folders) System.IO.Directory.CreateDirectory(folder);

        try
        {
            Parallel.For(
                0,
                files.Count,
                new ParallelOptions { MaxDegreeOfParallelism = StagingWriters },
                index => WriteDurably(
                    Path.Combine(PendingDirectory, files[index].Key),
                    files[index].Value));
        }
        catch (AggregateException error) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerExceptions[0]).Throw(); }
    }

    // Writes a file and flushes it to disk. Its folder is left to the caller to make.
    private static void WriteDurably(string path, byte[] data)
    {
        using FileStream stream = new(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.None);
        stream.Write(data, 0, data.Length);
        // Flush(true) pushes the data through to the disk, not only out of the stream's buffer,
        // before the file is renamed into place.
        stream.Flush(true);
    }

    private static void MoveToBackup(string path, string backup)
    {
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        if (File.Exists(backup)) File.Delete(backup);
        File.Move(path, backup);
    }

    private static void TryDeleteFolder(string folder)
    {
        try
        {
            if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private static string ChunkFileName(ChunkPos coordinate)
    {
        return FormattableString.Invariant($"{coordinate.X}_{coordinate.Z}{ChunkExtension}");
    }

    private string PlayerPath(string name)
    {
        return Path.Combine(Directory, PlayerFolder, PlayerFileName(name));
    }

    // Gives the named player a file when none is saved under that name, by copying the newest
    // player file in the folder. Says whether the name has a file afterwards.
    public static bool StandAsNewestPlayer(string directory, string name)
    {
        string folder = Path.Combine(directory, PlayerFolder);
        string file = Path.Combine(folder, PlayerFileName(name));
        if (File.Exists(file)) return true;
        if (!System.IO.Directory.Exists(folder)) return false;

        string? newest = null;
        DateTime newestWritten = DateTime.MinValue;
        foreach (string other in System.IO.Directory.GetFiles(folder, "*" + PlayerExtension))
        {
            DateTime written = File.GetLastWriteTimeUtc(other);
            // Compared in UTC. On a tie, the file listed first stays newest.
            if (newest == null || written > newestWritten) { newest = other; newestWritten = written; }
        }
        if (newest == null) return false;

        File.Copy(newest, file);
        return true;
    }

    // The file is named after the name rather than the slot a player happens to be in, so one
    // name keeps its inventory and flags across slots and rejoin. The name is upper-cased, so
    // spellings that differ only in case share one file, and hex-encoded, so any name makes a
    // valid file name.
    private static string PlayerFileName(string name)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));

        StringBuilder hex = new();
        // For example, "ann" becomes "ANN", UTF-8 bytes 41 4E 4E, and the file "414e4e.player".
        // The hex is lower case.
        foreach (byte code in Encoding.UTF8.GetBytes(name.ToUpperInvariant()))
        {
            hex.Append(code.ToString("x2"));
        }

        return hex + PlayerExtension;
    }

    public static void WriteAtomically(string path, byte[] data)
    {
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // The temporary file sits beside the target, so putting it in place is a rename within one
        // folder. FileMode.Create truncates one left from before.
        string temporary = path + TemporarySuffix;
        WriteDurably(temporary, data);

        // No backup is kept for a single-file write.
        SwapIn(temporary, path, null);
    }

    // How many retries the swaps of the current save needed.
    private int _swapRetries;

    // Moves a finished temporary file into place, keeping what it replaces in `backup` when one
    // is given. A file another program holds open is retried a few times. Copying over is the
    // last resort since the file is then written in place and a writer killed mid-way leaves it
    // truncated. Returns how many retries it took.
    private static int SwapIn(string temporary, string path, string? backup)
    {
        if (backup != null)
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            // Emptied first, so the backup only ever holds the file this swap replaces. The copy
            // below keeps one only when none is there, so an older backup is never taken for the
            // replaced file.
            if (File.Exists(backup)) File.Delete(backup);
        }

        Exception? failure = null;
        int attempt = 0;
        // Six tries: one at once, then after waits of 10, 20, 40, 80 and 160 ms. That is 310 ms in
        // all before copying over is tried.
        while (attempt <= RetryDelaysMs.Length)
        {
            if (attempt > 0) Thread.Sleep(RetryDelaysMs[attempt - 1]);
            try
            {
                // File.Replace needs an existing target and keeps the old one as `backup`. A file
                // new to the world is moved into place instead.
                if (File.Exists(path)) File.Replace(temporary, path, backup);
                else File.Move(temporary, path);
                return attempt;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { failure = error; attempt++; }
        }

        try
        {
            // Keep what is replaced, then copy over it.
            if (backup != null && File.Exists(path) && !File.Exists(backup)) File.Copy(path, backup);
            File.Copy(temporary, path, true);
            File.Delete(temporary);
            // Copying over is reported as 5, the same as using every retry.
            return RetryDelaysMs.Length;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            failure = error;
            throw new IOException($"Could not write {path}, another program keeps it open: " + failure.Message, failure);
        }
    }

    // One kind of file read: what the folder listing cost, what reading came to, what decoding
    // came to afterwards, and the size of it.
    public struct FileReadTimes
    {
        public double Listed;
        public double Read;
        public double Decoded;
        public int Files;
        public long Bytes;

        public override string ToString() =>
            FormattableString.Invariant($"{Files} files of {Bytes / 1048576.0:F1} MB: listed {Listed:F0}, read {Read:F0} ({(Files > 0 ? Read / Files : 0):F2} ms a file)") +
            (Decoded > 0 ? FormattableString.Invariant($", decoded {Decoded:F0}") : "");

        internal static double Lap(ref long mark)
        {
            long now = Stopwatch.GetTimestamp();
            // Turns Stopwatch ticks into milliseconds: 2,500,000 ticks at a frequency of
            // 10,000,000 a second come to 250 ms. `mark` moves on, so consecutive laps never
            // overlap.
            double milliseconds = (now - mark) * 1000d / Stopwatch.Frequency;
            mark = now;
            return milliseconds;
        }
    }
}
