/*
 * Tests the core that the server and the client share, calling GameWorld, GameSimulation,
 * WorldStore and GameProtocol directly with no engine. Blocks flattens a chunk into one array in a
 * fixed order, so two chunks can be compared block for block. Generated builds a fresh world on
 * every call, so only the seed decides the blocks. FlatWorld gives a one-player simulation that
 * has already ticked once with its events drained, so each test sees only the events its own
 * commands cause. The tests cover generation, mining, water flow and its thread rounds, crafting,
 * saving and loading, and the wire protocol.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using VoxelGame.Core.Items;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using Xunit;

namespace VoxelGame.Tests.Core;

/// <summary>The rules the server and the client rest on, through the core as the programs join it.</summary>
public class CoreJobsTests
{
    /// <summary>
    /// Walks y from MinY up to but not including MaxY, then z, then x. With Size 16, the cell at y
    /// = MinY + 1, z 0, x 2 lands at 256 + 2 = 258.
    /// </summary>
    private static BlockId[] Blocks(ChunkData chunk)
    {
        var blocks = new List<BlockId>();
        for (int y = chunk.Heights.MinY; y < chunk.Heights.MaxY; y++)
            for (int z = 0; z < ChunkData.Size; z++)
                for (int x = 0; x < ChunkData.Size; x++)
                    blocks.Add(chunk.GetBlock(x, y, z));
        return blocks.ToArray();
    }

    private static ChunkData Generated(int seed, ChunkPos at)
        => new GameWorld(new TerrainSettings { Seed = seed }, BlockCatalog.Default).CopyChunk(at);

    [Fact]
    public void SameSeedMakesTheSameBlocks()
    {
        var at = new ChunkPos(3, -2);
        BlockId[] first = Blocks(Generated(42, at));

        // The same seed must repeat exactly. Air and solid must both be present, so an empty chunk
        // or an all-solid chunk fails, and seed 43 must differ.
        Assert.Equal(first, Blocks(Generated(42, at)));
        Assert.Contains(BlockId.Air, first);
        Assert.Contains(first, b => b != BlockId.Air);
        Assert.NotEqual(first, Blocks(Generated(43, at)));
    }

    private static (GameSimulation Sim, PlayerEntity Player, BlockPos Ground) FlatWorld(GameMode mode)
    {
        var sim = new GameSimulation(TerrainSettings.Flat(16));
        var player = sim.AddPlayer(0, 0, "Ann", mode);
        // One under the standing height: the top solid block under the player.
        var ground = new BlockPos(0, sim.World.GetStandingHeight(0, 0) - 1, 0);
        sim.Tick();
        // Drains the events of the first tick into a throwaway list.
        sim.DrainEvents(new List<IGameEvent>());
        return (sim, player, ground);
    }

    [Fact]
    public void BreakingABlockClearsItAndTellsThePlayers()
    {
        var (sim, player, ground) = FlatWorld(GameMode.Sandbox);
        BlockId before = sim.World.GetBlock(ground);

        sim.Submit(player.Id, new StartMiningCommand(ground));
        // In Sandbox mode a single tick is enough for the block to go.
        sim.Tick();
        var events = new List<IGameEvent>();
        sim.DrainEvents(events);

        Assert.NotEqual(BlockId.Air, before);
        Assert.Equal(BlockId.Air, sim.World.GetBlock(ground));
        // The change may come as a single BlockChangedEvent or inside a BlockChangesEvent batch;
        // either one counts.
        Assert.Contains(events, e => e is BlockChangedEvent { Block: BlockId.Air } changed && changed.Position == ground
            || e is BlockChangesEvent batch && batch.Cells.Any(c => batch.PositionOf(c) == ground && c.Block == BlockId.Air));
    }

    [Fact]
    public void WaterLevelsOutAcrossABasin()
    {
        // A basin two cells long dug into the ground, on a stone bed that soaks nothing up.
        var (sim, _, ground) = FlatWorld(GameMode.Sandbox);
        var source = new BlockPos(8, ground.Y, 8);
        var beside = source + BlockPos.East;
        foreach (var cell in new[] { source, beside })
        {
            // Stone under each cell and air in it makes a hole one cell deep and two cells long.
            sim.World.SetBlock(cell + BlockPos.Down, BlockId.Stone);
            sim.World.SetBlock(cell, BlockId.Air);
        }
        sim.World.SetBlock(source, BlockId.Water, BlockShapes.FullWater);

        for (int i = 0; i < 400; i++) sim.Tick();

        Assert.Equal(BlockId.Water, sim.World.GetBlock(beside));
        // After 400 ticks the full cell has split into about even shares, each between 3 and 5
        // units.
        Assert.InRange(BlockShapes.WaterUnits(sim.World.GetState(source)), 3, 5);
        Assert.InRange(BlockShapes.WaterUnits(sim.World.GetState(beside)), 3, 5);
    }

    [Fact]
    public void AWaterStepTellsWhereItsTimeWent()
    {
        var (sim, _, _) = FlatWorld(GameMode.Sandbox);
        sim.WaterThreads = 2;
        for (int i = 0; i < 20; i++) sim.Tick();

        WaterStepSummary step = sim.LastWaterStep;
        // Each of the three timed phases of the last water step must have taken some time.
        Assert.All(new[] { step.CallUpMilliseconds, step.ModelMilliseconds, step.PictureMilliseconds }, ms => Assert.True(ms > 0));
    }

    [Fact]
    public void AWaterRoundThatFailsOnTheCallingThreadEndsBeforeTheNext()
    {
        var model = new GameSimulation(TerrainSettings.Flat(16)).ColumnWater.Model;
        model.Threads = 2;
        // Items run on this thread throw; items run on other threads only set workerIn and return.
        int caller = System.Environment.CurrentManagedThreadId;
        var workerIn = new System.Threading.ManualResetEventSlim();
        Assert.ThrowsAny<System.Exception>(() => model.OverItems(i =>
        {
            if (System.Environment.CurrentManagedThreadId != caller) { workerIn.Set(); System.Threading.Thread.Sleep(2); return; }
            // Waits up to five seconds so that a worker is known to be running when the calling
            // thread throws.
            workerIn.Wait(5000);
            throw new System.InvalidOperationException("item " + i);
        }, 64));

        var ran = new int[64];
        // In the next round each of the 64 items must run exactly once, so nothing is left running
        // from the failed round. Interlocked is needed because the counts rise on several threads.
        model.OverItems(i => { System.Threading.Interlocked.Increment(ref ran[i]); System.Threading.Thread.Sleep(1); }, 64);
        Assert.All(ran, count => Assert.Equal(1, count));
    }

    [Fact]
    public void HandCraftingTurnsWoodIntoBeams()
    {
        var (sim, player, _) = FlatWorld(GameMode.Survival);
        player.Inventory.Add(ItemId.Wood, 1);

        sim.Submit(player.Id, new CraftCommand(RecipeId.Beam, 1));
        for (int i = 0; i < 200; i++) sim.Tick();

        Assert.Equal(0, player.Inventory.CountOf(ItemId.Wood));
        // One wood crafted once gives two beams.
        Assert.Equal(2, player.Inventory.CountOf(ItemId.Beam));
    }

    [Fact]
    public void WorldStoreOpensWhatItSaved()
    {
        string folder = Path.Combine(Path.GetTempPath(), "vg-core-" + Path.GetRandomFileName());
        try
        {
            var terrain = new TerrainSettings { Seed = 9 };
            var world = new GameWorld(terrain, BlockCatalog.Default);
            var cell = new BlockPos(5, 3, 7);
            world.SetBlock(cell, BlockId.Chest);
            // The one SetBlock leaves a single chunk to save, which the Single call below expects.
            // The saved tick is 77, the default mode is Sandbox and the spawn is (4, 5).
            new WorldStore(folder).SaveAll(new SavedWorld(terrain, 77, GameMode.Sandbox, (4, 5)), world.TakeDirtyChunks(),
                new List<PlayerRecord>(), new List<SavedItem>());

            // A new store instance, so loading must read what was written to disk.
            var store = new WorldStore(folder);
            SavedWorld saved = store.LoadWorld();
            ChunkData chunk = store.LoadAllChunks().Single();

            Assert.Equal((77L, GameMode.Sandbox, (4, 5)), (saved.Tick, saved.DefaultMode, saved.Spawn!.Value));
            Assert.Equal(terrain.Seed, saved.Terrain.Seed);
            Assert.Equal(BlockId.Chest, chunk.GetBlock(5, 3, 7));
            // Checks the loaded chunk block for block against the world's own copy.
            Assert.Equal(Blocks(world.CopyChunk(chunk.Coordinate)), Blocks(chunk));
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void WorldStoreOpensAChunkWestOfZeroSavedWhereTheMinusSignIsAnother()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        string folder = Path.Combine(Path.GetTempPath(), "vg-core-" + Path.GetRandomFileName());
        try
        {
            // Under sv-SE a negative number formatted with the current culture uses another minus
            // character than '-', so a chunk west of zero must still be found.
            CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
            var terrain = new TerrainSettings { Seed = 9 };
            var world = new GameWorld(terrain, BlockCatalog.Default);
            world.SetBlock(new BlockPos(-5, 3, 7), BlockId.Chest);
            new WorldStore(folder).SaveAll(new SavedWorld(terrain, 77, GameMode.Sandbox, (4, 5)), world.TakeDirtyChunks(),
                new List<PlayerRecord>(), new List<SavedItem>());

            // -5 & 15 = 11, the local x of block -5 within its chunk.
            Assert.Equal(BlockId.Chest, new WorldStore(folder).LoadAllChunks().Single().GetBlock(-5 & 15, 3, 7));
        }
        finally
        {
            // The culture is restored even when the assert fails, since it belongs to the whole
            // thread.
            CultureInfo.CurrentCulture = culture;
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ProtocolReadsBackACommandAndAnEvent()
    {
        var writer = new PacketWriter();
        // The negative x checks that signed coordinates survive the round trip.
        GameProtocol.WriteCommand(writer, new StartMiningCommand(new BlockPos(-3, 40, 9)));
        var command = Assert.IsType<StartMiningCommand>(GameProtocol.Read(new PacketReader(writer.ToArray())));
        Assert.Equal(new BlockPos(-3, 40, 9), command.Block);

        // A served chunk travels as an event; it must come back block for block.
        ChunkData chunk = Generated(5, new ChunkPos(-1, 2));
        // A water state of 3 units makes the round trip carry states as well as block ids.
        chunk.SetBlock(4, 10, 6, BlockId.Water, BlockShapes.WaterState(3));
        writer = new PacketWriter();
        GameProtocol.WriteEvent(writer, new ChunkDataEvent(chunk));
        var served = Assert.IsType<ChunkDataEvent>(GameProtocol.Read(new PacketReader(writer.ToArray()))).Chunk;
        // The coordinate and heights must also survive, or the block comparison below could walk
        // different ranges.
        Assert.Equal((chunk.Coordinate, chunk.Heights), (served.Coordinate, served.Heights));
        Assert.Equal(Blocks(chunk), Blocks(served));
        Assert.Equal(3, BlockShapes.WaterUnits(served.GetState(4, 10, 6)));
    }
}
