using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Persistence;

/// <summary>A save folder: world.dat, a file per chunk and per player, items, containers, torches, plants and water.</summary>
/// <remarks>
/// Each file is rewritten under a new name and swapped in as one file, so a power
/// cut mid-save leaves the previous save intact, never a half-written one.
/// </remarks>
public sealed class WorldStore
{
    const string WorldFileName = "world.dat";
    const string ItemsFileName = "items.dat";
    const string ContainersFileName = "containers.dat";
    const string TorchesFileName = "torches.dat";
    const string PlantsFileName = "plants.dat";
    const string ChunkFolder = "chunks";
    const string PlayerFolder = "players";
    const string ChunkExtension = ".chunk";
    const string PlayerExtension = ".player";
    const string WaterFileName = "water.dat";
    const string WaterFolder = "water";
    const string WaterExtension = ".water";

    /// <summary>Written beside each file while the save is pending, swapped in when done.</summary>
    const string TemporarySuffix = ".tmp";

    /// <summary>The list of files a save removes, staged inside the pending folder.</summary>
    public const string RemovedListName = "removed";

    /// <summary>A save is STAGED here, every file written at its final relative path...</summary>
    public const string PendingFolderName = "pending";

    /// <summary>...then this empty file is written LAST, marking the stage complete...</summary>
    public const string CommitMarkerName = "commit";

    /// <summary>The save folder, as a full path.</summary>
    public string Directory { get; }

    public WorldStore(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("A save directory is required.", nameof(directory));

        // Resolved once, against the working directory at construction, so a later change of
        // working directory does not move the save.
        Directory = Path.GetFullPath(directory);
    }

    /// <summary>
    /// Only world.dat decides this: a folder holding chunks or players but no world.dat counts as
    /// no save.
    /// </summary>
    public bool Exists => File.Exists(WorldFile);

    string WorldFile => Path.Combine(Directory, WorldFileName);

    /// <summary>What the world itself is, read from its own file.</summary>
    public SavedWorld LoadWorld()
    {
        if (!Exists)
            throw new InvalidDataException($"No world is saved in '{Directory}'.");

        return SaveFormat.ReadWorld(File.ReadAllBytes(WorldFile));
    }

    public void SaveWorld(SavedWorld world) => WriteAtomically(WorldFile, SaveFormat.WriteWorld(world));

    /// <summary>
    /// Every chunk on disk, each in its own file under <c>chunks/</c>. The file is
    /// named after the chunk, and a chunk read from the wrong file is refused.
    /// </summary>
    public List<ChunkData> LoadAllChunks()
    {
        var all = new List<ChunkData>();
        var read = default(FileReadTimes);
        // Reset before anything can throw, so a failed or empty load leaves zeroed times rather
        // than the previous load's.
        LastChunksRead = read;
        var lap = Stopwatch.GetTimestamp();
        var folder = Path.Combine(Directory, ChunkFolder);
        if (!System.IO.Directory.Exists(folder))
            return all;

        string[] files = System.IO.Directory.GetFiles(folder, "*" + ChunkExtension);
        read.Listed = FileReadTimes.Lap(ref lap);
        foreach (string path in files)
        {
            byte[] data = File.ReadAllBytes(path);
            read.Read += FileReadTimes.Lap(ref lap);
            read.Files++;
            read.Bytes += data.Length;

            ChunkData chunk;
            try
            {
                chunk = SaveFormat.ReadChunk(data);
            }
            catch (InvalidDataException error)
            {
                // The path is added so the error names the damaged file; exceptions of any other
                // type pass through unwrapped.
                throw new InvalidDataException(path + ": " + error.Message, error);
            }

            // The name is the only place the chunk is recorded besides its own bytes, so a
            // file holding a chunk that belongs elsewhere is damage, not data to be moved.
            if (Path.GetFileName(path) != ChunkFileName(chunk.Coordinate))
                throw new InvalidDataException($"{path}: holds chunk {chunk.Coordinate}, which belongs in another file.");

            all.Add(chunk);
            read.Decoded += FileReadTimes.Lap(ref lap);
        }
        LastChunksRead = read;
        return all;
    }

    /// <summary>Where the last <see cref="LoadAllChunks"/> spent its time.</summary>
    public FileReadTimes LastChunksRead { get; private set; }

    /// <summary>Where the last <see cref="LoadWater"/> spent its time.</summary>
    public FileReadTimes LastWaterRead { get; private set; }

    /// <summary>Rewrites one chunk's file.</summary>
    internal void SaveChunk(ChunkData chunk)
    {
        WriteAtomically(
            Path.Combine(Directory, ChunkFolder, ChunkFileName(chunk.Coordinate)),
            SaveFormat.WriteChunk(chunk));
    }

    /// <summary>The save file name of a chunk, which says where it belongs.</summary>
    static string ChunkFileName(ChunkPos coordinate) => $"{coordinate.X}_{coordinate.Z}{ChunkExtension}";

    string PlayerPath(string name) => Path.Combine(Directory, PlayerFolder, PlayerFileName(name));

    /// <summary>True when this player has been saved before.</summary>
    public bool TryLoadPlayer(string name, out PlayerRecord player)
    {
        string path = PlayerPath(name);
        if (!File.Exists(path))
        {
            player = null;
            return false;
        }

        player = SaveFormat.ReadPlayer(File.ReadAllBytes(path));
        return true;
    }

    /// <summary>Rewrites one player's file.</summary>
    internal void SavePlayer(PlayerRecord player) => WriteAtomically(PlayerPath(player.Name), SaveFormat.WritePlayer(player));

    public List<SavedItem> LoadItems()
    {
        string path = Path.Combine(Directory, ItemsFileName);
        if (!File.Exists(path))
            return new List<SavedItem>();

        return SaveFormat.ReadItems(File.ReadAllBytes(path));
    }

    /// <summary>Chests and furnaces: where each stands and what it holds.</summary>
    public List<SavedContainer> LoadContainers()
    {
        string path = Path.Combine(Directory, ContainersFileName);
        return File.Exists(path) ? SaveFormat.ReadContainers(File.ReadAllBytes(path)) : new List<SavedContainer>();
    }

    /// <summary>Torches still burning.</summary>
    public List<KeyValuePair<BlockPos, int>> LoadTorches()
    {
        string path = Path.Combine(Directory, TorchesFileName);
        return File.Exists(path) ? SaveFormat.ReadTorches(File.ReadAllBytes(path)) : new List<KeyValuePair<BlockPos, int>>();
    }

    /// <summary>Saplings still growing and the trees already drawn.</summary>
    public (List<KeyValuePair<BlockPos, int>> Saplings, List<TreeShape> Trees) LoadPlants()
    {
        string path = Path.Combine(Directory, PlantsFileName);
        return File.Exists(path)
            ? SaveFormat.ReadPlants(File.ReadAllBytes(path))
            : (new List<KeyValuePair<BlockPos, int>>(), new List<TreeShape>());
    }

    /// <summary>
    /// The water header and every water tile on disk. The header is null when the
    /// save has no water file.
    /// </summary>
    public WaterRecords LoadWater()
    {
        var read = default(FileReadTimes);
        var lap = Stopwatch.GetTimestamp();

        string path = Path.Combine(Directory, WaterFileName);
        // A missing header does not stop the tiles from being read.
        byte[] header = File.Exists(path) ? File.ReadAllBytes(path) : null;

        var tiles = new Dictionary<ChunkPos, byte[]>();
        string folder = Path.Combine(Directory, WaterFolder);
        if (System.IO.Directory.Exists(folder))
        {
            string[] files = System.IO.Directory.GetFiles(folder, "*" + WaterExtension);
            read.Listed = FileReadTimes.Lap(ref lap);
            foreach (string file in files)
            {
                // A file not named by two chunk coordinates belongs to no tile and is skipped.
                string[] parts = Path.GetFileNameWithoutExtension(file).Split('_');
                // For example, "4_-7.water" becomes tile (4, -7), and "notes.water" is skipped.
                if (parts.Length != 2 || !int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int z))
                    continue;

                byte[] data = File.ReadAllBytes(file);
                // Indexed rather than added, so two names that parse to one tile, such as "04_7"
                // and "4_7", leave the one read last.
                tiles[new ChunkPos(x, z)] = data;
                read.Files++;
                read.Bytes += data.Length;
            }
            // Timed once for the whole loop, and nothing is decoded here, so Decoded stays 0 and
            // ToString leaves it out.
            read.Read = FileReadTimes.Lap(ref lap);
        }

        LastWaterRead = read;
        return new WaterRecords(header, tiles, null);
    }

    /// <summary>
    /// Writes each piece to its own file.
    /// </summary>
    public void SaveAll(
        SavedWorld world,
        IEnumerable<ChunkData> chunks,
        IEnumerable<PlayerRecord> players,
        IReadOnlyCollection<SavedItem> items,
        IReadOnlyCollection<SavedContainer> containers = null,
        IReadOnlyCollection<KeyValuePair<BlockPos, int>> torches = null,
        IReadOnlyCollection<KeyValuePair<BlockPos, int>> saplings = null,
        IReadOnlyCollection<TreeShape> trees = null,
        WaterRecords water = null)
    {
        // Prepares and writes on the caller's thread.
        Write(PrepareSave(world, chunks, players, items, containers, torches, saplings, trees, water));
    }

    /// <summary>
    /// Turns the save into the bytes to write, on the caller's thread so the game
    /// cannot change underneath them; writing them is then safe on another.
    /// </summary>
    public static PreparedSave PrepareSave(
        SavedWorld world,
        IEnumerable<ChunkData> chunks,
        IEnumerable<PlayerRecord> players,
        IReadOnlyCollection<SavedItem> items,
        IReadOnlyCollection<SavedContainer> containers = null,
        IReadOnlyCollection<KeyValuePair<BlockPos, int>> torches = null,
        IReadOnlyCollection<KeyValuePair<BlockPos, int>> saplings = null,
        IReadOnlyCollection<TreeShape> trees = null,
        WaterRecords water = null)
    {
        // Only the world is required; every other null argument reads as empty.
        if (world == null)
            throw new ArgumentNullException(nameof(world));

        var files = new List<KeyValuePair<string, byte[]>>();
        // Only the chunks given are staged. Chunk files already on disk that are not given stay as
        // they are, because only the removal list deletes anything.
        foreach (var chunk in chunks ?? Array.Empty<ChunkData>())
            files.Add(new(Path.Combine(ChunkFolder, ChunkFileName(chunk.Coordinate)), SaveFormat.WriteChunk(chunk)));

        foreach (var player in players ?? Array.Empty<PlayerRecord>())
            files.Add(new(Path.Combine(PlayerFolder, PlayerFileName(player.Name)), SaveFormat.WritePlayer(player)));

        // These four files are always rewritten, so a null argument here empties that file on disk
        // rather than keeping it.
        files.Add(new(ItemsFileName, SaveFormat.WriteItems(items ?? Array.Empty<SavedItem>())));
        files.Add(new(ContainersFileName, SaveFormat.WriteContainers(containers ?? Array.Empty<SavedContainer>())));
        files.Add(new(TorchesFileName, SaveFormat.WriteTorches(torches ?? Array.Empty<KeyValuePair<BlockPos, int>>())));
        files.Add(new(PlantsFileName, SaveFormat.WritePlants(
            saplings ?? Array.Empty<KeyValuePair<BlockPos, int>>(),
            trees ?? Array.Empty<TreeShape>())));

        // The water record names the tiles to write and the tiles to delete. Without a
        // record nothing is added and nothing is deleted.
        var removed = new List<string>();
        if (water != null)
        {
            foreach (var tile in water.Tiles)
                files.Add(new(WaterTilePath(tile.Key), tile.Value));
            foreach (var tile in water.Removed)
                removed.Add(WaterTilePath(tile));

            // A record without a header still adds and removes tiles; the world it stood
            // on then keeps the header it had.
            if (water.Header != null)
                files.Add(new(WaterFileName, water.Header));
        }

        files.Add(new(WorldFileName, SaveFormat.WriteWorld(world)));

        // Nothing before this touches the save folder; the staged files and the removal
        // list wait until this is handed to Write, together.
        return new PreparedSave(files, removed);
    }

    static string WaterTilePath(ChunkPos tile) => Path.Combine(WaterFolder, $"{tile.X}_{tile.Z}{WaterExtension}");

    /// <summary>
    /// Stages the save beside the working files, then swaps it in one rename at a time.
    /// A crash before the commit marker leaves the whole previous save; after it, the
    /// next save finishes swapping in what this one staged.
    /// </summary>
    public void Write(PreparedSave save)
    {
        if (save == null)
            throw new ArgumentNullException(nameof(save));

        // An earlier committed stage goes in first, because this save reuses the same pending
        // folder. If that stage still cannot be swapped in, this throws before staging, and the
        // older stage stays in place.
        FinishPendingSave();

        var wrote = default(WriteTimes);
        var lap = Stopwatch.GetTimestamp();

        string folder = PendingDirectory;
        try
        {
            System.IO.Directory.CreateDirectory(folder);
            foreach (var file in save.Files)
                WriteStaged(file.Key, file.Value);

            // The list is staged too, so it is committed together with the files.
            if (save.Removed.Count > 0)
                WriteStaged(RemovedListName, Encoding.UTF8.GetBytes(string.Join("\n", save.Removed)));

            string marker = Path.Combine(folder, CommitMarkerName);
            // The marker is written under a temporary name and renamed, so it appears in one step.
            // A crash before the rename leaves no marker, and the stage is discarded.
            File.WriteAllBytes(marker + TemporarySuffix, Array.Empty<byte>());
            File.Move(marker + TemporarySuffix, marker);
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            // A stage that was never committed is not a save waiting to happen; leaving
            // it would have the next save swap it in as if it had finished.
            TryDeleteFolder(folder);
            throw new IOException("Could not write the save: " + error.Message, error);
        }
        wrote.Staged = FileReadTimes.Lap(ref lap);

        // After the marker the stage is the whole save; whatever cannot be swapped in
        // now is finished by the next call.
        _swapRetries = 0;
        try
        {
            FinishPendingSave();
        }
        finally
        {
            // Set even when the swap throws, so a failed save still reports its times.
            wrote.SwappedIn = FileReadTimes.Lap(ref lap);
            wrote.Retries = _swapRetries;
            LastWrite = wrote;
        }
    }

    /// <summary>Where the last <see cref="Write"/> spent its time.</summary>
    public WriteTimes LastWrite { get; private set; }

    int _swapRetries;

    /// <summary>
    /// Finishes a save that wrote its stage but not its swap, and throws while any
    /// staged file still cannot be moved into place.
    /// </summary>
    public void FinishPendingSave()
    {
        string folder = PendingDirectory;
        if (!System.IO.Directory.Exists(folder))
            return;

        string marker = Path.Combine(folder, CommitMarkerName);
        if (!File.Exists(marker))
        {
            // Without the marker this save never finished staging, so there is nothing to
            // swap in; whatever is here is half-written by definition.
            System.IO.Directory.Delete(folder, true);
            return;
        }

        Exception lastError = null;
        int stuck = 0;
        string removedList = Path.Combine(folder, RemovedListName);
        // Each staged file goes to the same relative path in the save, for example
        // pending/chunks/3_-2.chunk to chunks/3_-2.chunk. A swapped file leaves the stage, so a
        // rerun only sees the files that were stuck.
        foreach (string staged in System.IO.Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            if (staged == marker || staged == removedList)
                continue;

            string target = Path.Combine(Directory, Path.GetRelativePath(folder, staged));
            try
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target));
                _swapRetries += SwapIn(staged, target);
            }
            catch (IOException error)
            {
                lastError = lastError ?? error;
                stuck++;
            }
        }

        // Deletions run after the swaps, and a target that is already gone is skipped, so running
        // the list a second time is harmless.
        if (File.Exists(removedList))
        {
            // Empty lines name nothing and are skipped.
            foreach (string name in File.ReadAllText(removedList).Split('\n'))
            {
                string target = Path.Combine(Directory, name);
                if (name.Length == 0 || !File.Exists(target))
                    continue;

                try { File.Delete(target); }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                {
                    lastError = lastError ?? error;
                    stuck++;
                }
            }
        }

        // Kept while anything is still waiting to move: a later save finds the stage
        // here and finishes it.
        if (stuck > 0)
            throw new IOException($"{stuck} save file(s) are still waiting to be written: {lastError!.Message}", lastError);

        // The marker goes first, so a folder delete that fails partway leaves a stage without a
        // marker. The next call then discards it instead of committing it again.
        File.Delete(marker);
        System.IO.Directory.Delete(folder, true);
    }

    /// <summary>The folder a save is staged in.</summary>
    string PendingDirectory => Path.Combine(Directory, PendingFolderName);

    /// <summary>
    /// Writes one staged save file at its relative path inside the stage.
    /// </summary>
    void WriteStaged(string relativePath, byte[] data)
    {
        string path = Path.Combine(PendingDirectory, relativePath);
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    static void TryDeleteFolder(string folder)
    {
        try
        {
            if (System.IO.Directory.Exists(folder))
                System.IO.Directory.Delete(folder, true);
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            // A stage that nothing reads again is harmless whether or not this goes.
        }
    }

    static string PlayerFileName(string name)
    {
        // Upper-cased so names differing only in case are the same player on any file
        // system, and hex-encoded so a name cannot climb out of the folder.
        if (name == null)
            throw new ArgumentNullException(nameof(name));

        var sb = new System.Text.StringBuilder();
        // For example, "Steve" becomes "STEVE", then bytes 53 54 45 56 45, then
        // "5354455645.player". An empty name gives ".player".
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name.ToUpperInvariant()))
            sb.Append(b.ToString("x2"));
        return sb + PlayerExtension;
    }

    /// <summary>
    /// Gives <paramref name="name"/> a player file when it has none, by copying the
    /// most recently written player file in <paramref name="directory"/>.
    /// </summary>
    /// <returns>False when the player has no file and there is none to copy.</returns>
    public static bool StandAsNewestPlayer(string directory, string name)
    {
        string folder = Path.Combine(directory, PlayerFolder);
        string own = Path.Combine(folder, PlayerFileName(name));
        // An existing file is left as it is and nothing is copied.
        if (File.Exists(own))
            return true;
        if (!System.IO.Directory.Exists(folder))
            return false;

        string newest = null;
        var when = DateTime.MinValue;
        foreach (string file in System.IO.Directory.GetFiles(folder, "*" + PlayerExtension))
        {
            var changed = File.GetLastWriteTimeUtc(file);
            // Strictly greater, so among files with equal times the first one listed wins.
            if (newest == null || changed > when)
            {
                newest = file;
                when = changed;
            }
        }
        if (newest == null)
            return false;

        // Copy does not overwrite, so this throws if the player's file appeared after the check
        // above.
        File.Copy(newest, own);
        return true;
    }

    /// <summary>
    /// Writes the file beside <paramref name="path"/> and swaps it onto it once it is
    /// whole.
    /// </summary>
    public static void WriteAtomically(string path, byte[] data)
    {
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));

        // The temporary file sits beside the target so that Replace and Move stay within one
        // volume.
        string temporary = path + TemporarySuffix;
        File.WriteAllBytes(temporary, data);

        SwapIn(temporary, path);
    }

    /// <summary>The waits between attempts to swap a held file in.</summary>
    static readonly int[] RetryDelaysMs = { 10, 20, 40, 80, 160 };

    /// <summary>
    /// Swaps a whole file in, waiting between attempts for the thing holding
    /// <c>path</c> to let go. Every attempt after the first is counted in the return.
    /// </summary>
    static int SwapIn(string temporary, string path)
    {
        Exception lastError = null;
        // Six attempts in all: attempt 0 does not wait, and each later attempt waits for the
        // matching delay first.
        for (int attempt = 0; attempt <= RetryDelaysMs.Length; attempt++)
        {
            if (attempt > 0)
                System.Threading.Thread.Sleep(RetryDelaysMs[attempt - 1]);

            try
            {
                // Replace needs an existing target and Move needs a missing one. If the file
                // appears or vanishes between the check and the call, the error is caught and the
                // attempt is retried.
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);
                return attempt;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                lastError = error;
            }
        }

        // Still held: copy the bytes over instead of swapping the file.
        try
        {
            File.Copy(temporary, path, true);
            File.Delete(temporary);
            // Counted as five waits, the same as the last retry.
            return RetryDelaysMs.Length;
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            lastError = error;
        }

        throw new IOException($"Could not write {path}, another program keeps it open: {lastError.Message}", lastError);
    }

    /// <summary>Where one load spent its time.</summary>
    public struct FileReadTimes
    {
        public double Listed;
        public double Read;
        public double Decoded;
        public int Files;
        public long Bytes;

        /// <summary>
        /// For example, 10 files and 2,097,152 bytes give "10 files of 2.0 MB: listed 3, read 40
        /// (4.00 ms a file)". With zero files, the per-file figure is 0 instead of a division by
        /// zero.
        /// </summary>
        public override string ToString() => string.Format(
            CultureInfo.InvariantCulture,
            "{0} files of {1:F1} MB: listed {2:F0}, read {3:F0} ({4:F2} ms a file){5}",
            Files, Bytes / 1048576.0, Listed, Read, Files > 0 ? Read / Files : 0,
            Decoded > 0 ? string.Format(CultureInfo.InvariantCulture, ", decoded {0:F0}", Decoded) : "");

        internal static double Lap(ref long mark)
        {
            long now = Stopwatch.GetTimestamp();
            // Each lap moves the mark, so consecutive laps add up to the total. For example, a
            // Frequency of 10,000,000 and 25,000 ticks give 2.5 ms.
            double ms = (now - mark) * 1000.0 / Stopwatch.Frequency;
            mark = now;
            return ms;
        }
    }

    /// <summary>Where one save spent its time, like <see cref="FileReadTimes"/>.</summary>
    public struct WriteTimes
    {
        public double Staged;
        public double SwappedIn;
        public int Retries;

        public override string ToString() => string.Format(
            CultureInfo.InvariantCulture,
            "staged {0:F0}, swapped in {1:F0}, {2} waits for a held file", Staged, SwappedIn, Retries);
    }
}

/// <summary>
/// Everything one save does to the save folder, not yet written:
/// <see cref="WorldStore.PrepareSave"/> makes it on the thread that owns the game,
/// <see cref="WorldStore.Write"/> writes it, on the one that does not.
/// </summary>
public sealed class PreparedSave
{
    /// <summary>Each file and what it should hold, in the order they are written.</summary>
    internal List<KeyValuePair<string, byte[]>> Files { get; }

    /// <summary>Files that should no longer be here at all, by their path in the save.</summary>
    internal List<string> Removed { get; }

    /// <summary>
    /// The lists are kept as given, not copied.
    /// </summary>
    internal PreparedSave(List<KeyValuePair<string, byte[]>> files, List<string> removed)
    {
        Files = files;
        Removed = removed;
    }
}
