/*
 * Tests the client-side VoxelWorld against an in-process connection that serves a flat world's
 * chunks whenever they are asked for. Each test joins a new world through Join and drives it by
 * calling its private Update through reflection. It then reads back what the world loaded, lit,
 * drew and let go. Server records each chunk it is asked for and answers inside the same call by
 * raising EventReceived, so a chunk arrives in the frame that requests it. Settle runs frames
 * until nothing waits to be drawn, and only then can drawn counts, light and meshes be compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.World;
using Xunit;

namespace VoxelGame.Tests.Client;

/// <summary>The client's world as the game joins it: a connection that answers chunk requests the way the host does.</summary>
[Collection(nameof(VoxelGame.Tests.Player.PlayerRunTests))]
public class ClientWorldTests
{
    /// <summary>Serves a flat world's chunks as copies, as LocalGameHost does.</summary>
    private sealed class Server : IGameConnection
    {
        /// <summary>
        /// The world the client's chunks come from; a test may change it before joining to shape
        /// what the client is sent.
        /// </summary>
        public readonly GameWorld World = new GameWorld(TerrainSettings.Flat(16), BlockCatalog.Default);
        /// <summary>
        /// Every chunk the client requested, in request order; the first entry shows which chunk it
        /// asks for first.
        /// </summary>
        public readonly List<ChunkPos> Asked = new List<ChunkPos>();
        public bool IsConnected => true;
        public int LocalPlayerId => 1;
        public GameMode LocalPlayerMode => GameMode.Survival;
        public TerrainSettings Terrain => World.Terrain;
        public GameContent Content => GameContent.Default;
        public GameRules Rules => GameRules.Default;
        public PlayerMovementSettings Movement => null;
        /// <summary>
        /// Subscribing to these does nothing, so only EventReceived ever carries anything to the
        /// client.
        /// </summary>
        public event Action Connected { add { } remove { } }
        public event Action<LocalText> Disconnected { add { } remove { } }
        public event Action<IGameEvent> EventReceived;
        public void Send(IPlayerCommand command) { }

        public void RequestChunk(ChunkPos chunk)
        {
            // The answer is raised before this call returns, so the chunk reaches the client while
            // it is still making its requests.
            Asked.Add(chunk);
            Tell(new ChunkDataEvent(World.CopyChunk(chunk)));
        }

        /// <summary>
        /// Lets a test push any event to the client as though the host had sent it; with no
        /// subscriber it does nothing.
        /// </summary>
        public void Tell(IGameEvent gameEvent) => EventReceived?.Invoke(gameEvent);
    }

    /// <summary>
    /// Update is non-public, so it is looked up once here; Frames invokes it with no arguments, one
    /// call per frame.
    /// </summary>
    private static readonly MethodInfo Update = typeof(VoxelWorld).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Sets up the world before Initialize connects it: no builder threads, a view distance of one
    /// and a viewer at the origin, so the tests expect the nine chunks of the three by three around
    /// chunk (0, 0).
    /// </summary>
    private static (VoxelWorld World, Server Server, Transform Viewer) Join(Server server = null)
    {
        server ??= new Server();
        var world = new GameObject("World").AddComponent<VoxelWorld>();
        world.Configure(null, null, builderThreads: 0);
        world.ViewDistance = 1;
        world.Viewer = new GameObject("Viewer").transform;
        // Initialize comes last, once the distance and the viewer are set.
        world.Initialize(server);
        return (world, server, world.Viewer);
    }

    private static void Frames(VoxelWorld world, int count)
    {
        for (int i = 0; i < count; i++) Update.Invoke(world, null);
    }

    /// <summary>Runs frames until nothing waits to be lit or drawn, as the loading screen waits.</summary>
    private static void Settle(VoxelWorld world)
    {
        // One frame always runs, because before any chunk has arrived nothing waits to be drawn
        // and the loop below would not start. After that, up to 500 more frames run until the
        // count reaches zero.
        Frames(world, 1);
        for (int i = 0; i < 500 && world.ChunksWaitingToBeDrawn > 0; i++) Frames(world, 1);
    }

    /// <summary>
    /// The height a player stands at in column (0, 0); the tests also use it at other columns of
    /// the flat world.
    /// </summary>
    private static int Ground(Server server) => server.World.GetStandingHeight(0, 0);

    [Fact]
    public void KeepsTheChunksItIsSentAndAnswersBlockQueriesFromThem()
    {
        var (world, server, _) = Join();
        // One under the standing height, so the top solid block of column (3, 5).
        var below = new BlockPos(3, Ground(server) - 1, 5);

        // Before the first frame nothing is loaded, and an unloaded cell answers Air.
        Assert.Equal(BlockId.Air, world.GetBlock(below));
        Frames(world, 1);

        Assert.Equal(new ChunkPos(0, 0), server.Asked[0]);
        // All nine chunks are loaded and none is pending after one frame, because the server
        // answers each request at once.
        Assert.Equal(9, world.LoadedChunkCount);
        Assert.Equal(0, world.PendingChunkCount);
        Assert.NotEqual(BlockId.Air, world.GetBlock(below));
        Assert.Equal(server.World.GetBlock(below), world.GetBlock(below));
        Assert.Equal(BlockId.Air, world.GetBlock(below + BlockPos.Up * 2));
        // x 100 is far outside the nine loaded chunks, so it answers Air even though the server's
        // world is solid there.
        Assert.Equal(BlockId.Air, world.GetBlock(new BlockPos(100, below.Y, 5)));
    }

    [Fact]
    public void DrawsTheChunksRoundTheViewerAndPutsThemOnTheMap()
    {
        var (world, _, _) = Join();
        world.Map = new ExploredMap();
        Frames(world, 1);
        // After one frame the chunks are loaded but none is drawn; total gives how many chunks lie
        // within the radius.
        Assert.Equal(0, world.DrawnChunksAround(new Vector2Int(0, 0), 1, out int total));

        Settle(world);

        Assert.Equal(total, world.DrawnChunksAround(new Vector2Int(0, 0), 1, out _));
        Assert.True(world.Map.Get(3, 5).IsExplored);
    }

    [Fact]
    public void ABlockEventChangesWhatItAnswersAndDrawsTheChunkAgain()
    {
        var (world, server, _) = Join();
        Settle(world);
        // The mesh count before the change, so the comparison below shows that the event caused a
        // rebuild.
        int meshes = world.MeshBuilds;
        var cell = new BlockPos(3, Ground(server), 5);
        var replaced = new List<(BlockPos, BlockId, BlockId, int)>();
        world.BlockReplaced += (at, before, now, player) => replaced.Add((at, before, now, player));

        // Only the event carries the change, because the server's own world is left as it was.
        server.Tell(new BlockChangedEvent(cell, BlockId.Stone, playerId: 1));
        Settle(world);

        Assert.Equal(BlockId.Stone, world.GetBlock(cell));
        // Exactly one replacement: the cell at standing height was Air, and player 1 made it
        // Stone.
        Assert.Equal(new[] { (cell, BlockId.Air, BlockId.Stone, 1) }, replaced);
        Assert.True(world.MeshBuilds > meshes);
    }

    [Fact]
    public void ChunksPastTheViewDistanceAreLetGo()
    {
        var (world, server, viewer) = Join();
        Frames(world, 1);
        var gone = new List<ChunkPos>();
        world.ChunkUnloaded += gone.Add;
        var below = new BlockPos(3, Ground(server) - 1, 5);

        // Ten chunks east, so every chunk of the old three by three falls outside the view
        // distance.
        viewer.position = new Vector3(16 * 10, 0, 0);
        Frames(world, 1);

        Assert.Contains(new ChunkPos(0, 0), gone);
        Assert.Equal(9, gone.Count);
        // The nine old chunks go and nine new ones take their place, so the old cell answers Air
        // and the same cell 160 blocks east is solid.
        Assert.Equal(9, world.LoadedChunkCount);
        Assert.Equal(BlockId.Air, world.GetBlock(below));
        Assert.NotEqual(BlockId.Air, world.GetBlock(below + new BlockPos(16 * 10, 0, 0)));
    }

    [Fact]
    public void SkyLightLosesALevelEachStepUnderARoofAndBlockLightSpreadsFromItsSource()
    {
        var server = new Server();
        int ground = Ground(server);
        // A stone roof one cell above the ground over x 0 to 7, the whole loaded breadth of z.
        for (int x = 0; x < 8; x++)
            for (int z = -16; z < 32; z++)
                server.World.SetBlock(new BlockPos(x, ground + 1, z), BlockId.Stone);
        // Joining with the prepared server means the roofed world is what the client is sent.
        var (world, _, _) = Join(server);
        Settle(world);

        // x 12 has open sky above it, so it keeps the full level of 15.
        Assert.Equal(15, ChunkLighting.Sky(world.GetLight(new Vector3Int(12, ground, 8))));
        // Four steps from the open column at x 8, five from the one at x -1.
        Assert.Equal(11, ChunkLighting.Sky(world.GetLight(new Vector3Int(4, ground, 8))));
        // Three cells down inside the solid ground, no sky light reaches.
        Assert.Equal(0, ChunkLighting.Sky(world.GetLight(new Vector3Int(4, ground - 3, 8))));

        server.Tell(new BlockChangedEvent(new BlockPos(4, ground, 8), BlockId.Torch));
        Settle(world);

        // The torch's own cell reads 14, and two cells east it reads 12, one level less for each
        // step.
        Assert.Equal(14, ChunkLighting.Block(world.GetLight(new Vector3Int(4, ground, 8))));
        Assert.Equal(12, ChunkLighting.Block(world.GetLight(new Vector3Int(6, ground, 8))));
    }

    [Fact]
    public void TheWaterSheetStandsAtTheLevelTheServerTells()
    {
        var (world, server, _) = Join();
        var sheet = WaterSurfaceView.Attach(world);
        // The sheet hears the server's water events only through this connection.
        sheet.Connection = server;
        Settle(world);
        int ground = Ground(server);
        var pool = new BlockPos(3, ground - 1, 5);

        server.Tell(new BlockChangedEvent(pool, BlockId.Water, state: BlockShapes.FullWater));
        // Three quarters of the cell, in the sixty-fourths the server tells levels in.
        int level = (pool.Y - server.Terrain.MinY) * WaterSurfaces.PerBlock + 48;
        server.Tell(new WaterSurfaceEvent(new ChunkPos(0, 0),
            new[] { SurfaceNews.Whole(WaterSurfaces.ColumnOf(pool.X, pool.Z), level, 0) }, complete: false));
        // The sheet's Update is also non-public; the loop calls it after each world frame.
        var sheetUpdate = typeof(WaterSurfaceView).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
        // Runs at most 500 rounds, sleeping 2 ms each, and stops once the sheet has built a mesh.
        for (int i = 0; i < 500 && sheet.Builds == 0; i++)
        {
            Frames(world, 1);
            sheetUpdate.Invoke(sheet, null);
            System.Threading.Thread.Sleep(2);
        }

        // The sheet keeps one child per chunk, named after the chunk's coordinates.
        Mesh mesh = sheet.transform.Find("Water [0, 0]").GetComponent<MeshFilter>().sharedMesh;
        Assert.True(mesh.vertexCount > 0);
        // The highest vertex stands 48/64 = 0.75 above the pool cell's floor, compared to three
        // decimal places.
        Assert.Equal(pool.Y + 0.75f, mesh.vertices.Max(v => v.y), 3);
    }
}
