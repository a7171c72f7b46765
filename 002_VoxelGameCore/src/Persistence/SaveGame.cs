using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Persistence;

// A world being played together with where it is saved: opens it from its folder (or makes it
// new there), ticks it, saves it every minute and when a player leaves on a thread beside the
// game's, and in full when asked. A world made by `Unsaved` has no folder and is never written.
public sealed class SaveGame
{
    // A minute of the game's ticks between two autosaves.
    public const int AutosaveIntervalTicks = 60 * SimulationTime.TicksPerSecond;

    private readonly List<string> _notes = [];
    // Players who left since the last save that went through, saved with the next one.
    private readonly Dictionary<string, PlayerRecord> _leftPlayers = new(StringComparer.OrdinalIgnoreCase);
    private long _lastSaveTick;
    private BackgroundSave? _writing;
    private bool _saveAtLeaveDue;

    private SaveGame(GameSimulation simulation, WorldStore? store, GameMode defaultMode, bool isNewWorld)
    {
        Simulation = simulation;
        Store = store;
        DefaultMode = defaultMode;
        IsNewWorld = isNewWorld;
        _lastSaveTick = simulation.CurrentTick;
    }

    public GameSimulation Simulation { get; }

    // Null for a world that is not saved.
    public WorldStore? Store { get; }

    // The mode players joining for the first time get.
    public GameMode DefaultMode { get; }

    public bool IsNewWorld { get; }

    // How long opening the world took, and the last full save.
    public Took LastOpen { get; private set; }

    public Took LastSave { get; private set; }

    // Milliseconds the last search for the world's spawn took (0 when the spawn was known).
    public double LastSpawnSought { get; private set; }

    // Background saves taken on the game's thread, and how long the last one took there.
    public int SavesTaken { get; private set; }

    public double LastSaveTakenMilliseconds { get; private set; }

    // A background save that could not be written; the next one writes what it held.
    public event Action<Exception>? AutosaveFailed;

    public event Action<SaveTimes>? BackgroundSaveWritten;

    // A world kept in memory only.
    public static SaveGame Unsaved(GameSimulation simulation, GameMode mode)
        => new(simulation ?? throw new ArgumentNullException(nameof(simulation)), null, mode, true);

    // Opens the world saved in `folder`, or creates a new one there with `terrain` and `newPlayerMode`.
    // A saved world keeps its own terrain and mode. Throws InvalidDataException for a damaged save,
    // IOException or UnauthorizedAccessException when the folder cannot be read or written.
    public static SaveGame Open(string folder, TerrainSettings terrain, GameMode newPlayerMode, GameRules? rulesOverride = null)
    {
        if (terrain == null) throw new ArgumentNullException(nameof(terrain));
        long started = Stopwatch.GetTimestamp();
        WorldStore store = new(folder);
        // A save cut off after it was staged whole is finished before anything is read.
        store.FinishPendingSave();
        SaveGame save;
        if (!store.Exists)
        {
            save = new SaveGame(new GameSimulation(terrain, null, rulesOverride), store, newPlayerMode, true);
            store.SaveWorld(new SavedWorld(terrain, 0, newPlayerMode));
        }
        else
        {
            SavedWorld world = store.LoadWorld();
            GameSimulation simulation = new(world.Terrain, null, rulesOverride, null, world.Tick);
            simulation.SpawnColumn = world.Spawn;
            save = new SaveGame(simulation, store, world.DefaultMode, false);
            save.Restore(world);
        }
        save.LastOpen = new Took(SimulationTime.MillisecondsSince(started));
        return save;
    }

    private void Restore(SavedWorld world)
    {
        List<DamagedChunk> damaged = [];
        foreach (ChunkData chunk in Store!.LoadAllChunks(damaged))
            Simulation.World.RestoreChunk(chunk);
        if (damaged.Count > 0)
        {
            Store.SetAside(damaged);
            foreach (DamagedChunk chunk in damaged)
                _notes.Add($"Chunk {chunk.Coordinate} could not be read and is made anew: {chunk}");
        }
        (List<KeyValuePair<BlockPos, int>> saplings, List<TreeShape> trees) = Store.LoadPlants();
        Simulation.RestoreTorchesAndPlants(Store.LoadTorches(), saplings, trees);
        foreach (SavedContainer container in Store.LoadContainers())
            Simulation.RestoreContainer(container.Position, container.Slots, container.Machine);
        Simulation.RestoreCapsules(Store.LoadCapsules());
        foreach (SavedItem item in Store.LoadItems())
            Simulation.SpawnItem(item.Stack, item.Position, default, 0, item.AgeTicks);
        Simulation.TakeSavedWater(Store.LoadWater(), world.Tick);
        if (Simulation.BuildPartsClearedAtOpen > 0)
            _notes.Add($"{Simulation.BuildPartsClearedAtOpen} parts of unfinished buildings did not fit the saved blocks and were cleared.");
    }

    // What opening the world found worth telling: files set aside, parts cleared.
    public IEnumerable<string> OpeningNotes() => _notes;

    // One tick of the world, then the autosave when a minute has passed since the last save.
    public void Tick()
    {
        Simulation.Tick();
        if (Store == null) return;
        FinishBackgroundSave(wait: false);
        if (_writing != null) return;
        if (_saveAtLeaveDue) StartBackgroundSave(atLeave: true);
        else if (Simulation.CurrentTick - _lastSaveTick >= AutosaveIntervalTicks) StartBackgroundSave(atLeave: false);
    }

    // The player saved under this name, or a new one in the world's mode.
    public PlayerEntity AddPlayer(string name, int spawnX, int spawnZ)
    {
        PlayerRecord? record = null;
        // One who left and comes back before that was written is taken from what they left with.
        if (_leftPlayers.Remove(name, out PlayerRecord? left)) record = left.Named(name);
        else if (Store != null && Store.TryLoadPlayer(name, out PlayerRecord? saved)) record = saved!.Named(name);
        record ??= new PlayerRecord(name, mode: DefaultMode);

        LastSpawnSought = 0;
        if (Simulation.SpawnColumn == null)
        {
            // The world's spawn is sought once, for its first player, and kept with the world.
            long sought = Stopwatch.GetTimestamp();
            var site = Simulation.World.Generator.SpawnNear(spawnX, spawnZ);
            Simulation.SpawnColumn = (site.X, site.Z);
            LastSpawnSought = SimulationTime.MillisecondsSince(sought);
        }
        return Simulation.AddPlayer(spawnX, spawnZ, record);
    }

    // Takes the player out of the world; a saved world saves them (and the world) as they leave.
    public bool RemovePlayer(int playerId)
    {
        if (!Simulation.TryGetPlayer(playerId, out PlayerEntity player)) return false;
        _leftPlayers[player.Name] = RecordOf(player);
        Simulation.RemovePlayer(playerId);
        if (Store != null)
        {
            if (_writing == null) StartBackgroundSave(atLeave: true);
            else _saveAtLeaveDue = true;
        }
        return true;
    }

    // Saves everything changed, at once, on this thread. Returns the chunks written. Throws
    // IOException when the save could not be written; what it held is saved by the next one.
    public int Save()
    {
        if (Store == null) return 0;
        long started = Stopwatch.GetTimestamp();
        FinishBackgroundSave(wait: true);
        Prepared prepared = Prepare();
        try
        {
            Store.Write(prepared.Save);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Failed(prepared);
            throw error as IOException ?? new IOException(error.Message, error);
        }
        Written(prepared);
        LastSave = new Took(SimulationTime.MillisecondsSince(started));
        return prepared.Chunks.Count;
    }

    private void StartBackgroundSave(bool atLeave)
    {
        _saveAtLeaveDue = false;
        long started = Stopwatch.GetTimestamp();
        Prepared prepared = Prepare();
        double taken = SimulationTime.MillisecondsSince(started);
        SavesTaken++;
        LastSaveTakenMilliseconds = taken;
        WorldStore store = Store!;
        _writing = new BackgroundSave(prepared, atLeave, taken, Task.Run(() =>
        {
            long writing = Stopwatch.GetTimestamp();
            store.Write(prepared.Save);
            return SimulationTime.MillisecondsSince(writing);
        }));
    }

    // Hands on the result of a background write once it is done (or, with `wait`, waits for it).
    private void FinishBackgroundSave(bool wait)
    {
        BackgroundSave? writing = _writing;
        if (writing == null || (!wait && !writing.Task.IsCompleted)) return;
        _writing = null;
        try
        {
            double written = writing.Task.GetAwaiter().GetResult();
            Written(writing.Prepared);
            BackgroundSaveWritten?.Invoke(new SaveTimes
            {
                AtLeave = writing.AtLeave,
                Chunks = writing.Prepared.Chunks.Count,
                Players = writing.Prepared.Players.Count,
                WaterTiles = writing.Prepared.Water.Tiles.Count,
                Files = writing.Prepared.Save.Files.Count,
                Bytes = writing.Prepared.Save.Files.Sum(file => (long)file.Value.Length),
                Prepared = writing.Taken,
                Written = written,
                Write = Store!.LastWrite,
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Failed(writing.Prepared);
            AutosaveFailed?.Invoke(error);
        }
    }

    // Everything to be saved, turned into the files' bytes on the game's thread.
    private Prepared Prepare()
    {
        GameSimulation simulation = Simulation;
        List<ChunkData> chunks = simulation.World.TakeDirtyChunks();
        Dictionary<string, PlayerRecord> players = new(_leftPlayers, StringComparer.OrdinalIgnoreCase);
        foreach (PlayerEntity player in simulation.Players) players[player.Name] = RecordOf(player);
        List<SavedItem> items = simulation.Items.Select(item => new SavedItem(item.Stack, item.Position, item.AgeTicks)).ToList();
        List<SavedContainer> containers = [];
        foreach (KeyValuePair<BlockPos, Inventory> container in simulation.Containers)
        {
            MachineState machine = simulation.TryGetMachine(container.Key, out MachineProcess process) ? process.State : default;
            containers.Add(new SavedContainer(container.Key, container.Value.GetSnapshot(), machine));
        }
        WaterRecords water = simulation.PrepareWaterSave();
        SavedWorld world = new(simulation.World.Terrain, simulation.CurrentTick, DefaultMode, simulation.SpawnColumn);
        PreparedSave save = WorldStore.PrepareSave(world, chunks, players.Values, items, containers,
            simulation.BurningTorches.ToList(), simulation.GrowingSaplings.ToList(),
            simulation.World.PlantedTrees.All.ToList(), water, simulation.PostCapsules.ToList());
        _lastSaveTick = simulation.CurrentTick;
        return new Prepared(save, chunks, players, water);
    }

    private void Written(Prepared prepared)
    {
        // A player who left is kept until the record written is the one they left with.
        foreach (KeyValuePair<string, PlayerRecord> player in prepared.Players)
        {
            if (_leftPlayers.TryGetValue(player.Key, out PlayerRecord? left) && ReferenceEquals(left, player.Value))
                _leftPlayers.Remove(player.Key);
        }
    }

    // What a failed save held stays to be saved by the next one.
    private void Failed(Prepared prepared)
    {
        foreach (ChunkData chunk in prepared.Chunks) Simulation.World.MarkChunkDirty(chunk.Coordinate);
        Simulation.WaterSaveFailed(prepared.Water);
    }

    private static PlayerRecord RecordOf(PlayerEntity player)
        => new(player.Name, player.State.Position, player.Inventory.GetSnapshot(), player.Inventory.SelectedSlot,
            player.Mode, player.State.IsFlying, player.Health, player.CraftQueue.GetSnapshot(), player.CraftQueue.ProgressTicks);

    private sealed record Prepared(PreparedSave Save, List<ChunkData> Chunks, Dictionary<string, PlayerRecord> Players, WaterRecords Water);

    private sealed record BackgroundSave(Prepared Prepared, bool AtLeave, double Taken, Task<double> Task);

    // A time something took, written as milliseconds.
    public readonly record struct Took(double Milliseconds)
    {
        public override string ToString() => Milliseconds.ToString("F0", CultureInfo.InvariantCulture) + " ms";
    }

    // What a background save held and what it cost.
    public struct SaveTimes
    {
        public bool AtLeave;
        public int Chunks;
        public int Players;
        public int WaterTiles;
        public int Files;
        public long Bytes;
        // Milliseconds taken on the game's thread, and written beside it.
        public double Prepared;
        public double Written;
        public WorldStore.WriteTimes Write;
    }
}
