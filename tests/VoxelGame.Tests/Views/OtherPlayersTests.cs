using UnityEngine;
using VoxelGame.Core.Items;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Net;
using VoxelGame.Player;
using VoxelGame.Server;
using VoxelGame.Tests.Player;
using Xunit;
using Object = UnityEngine.Object;

namespace VoxelGame.Tests.Views;

/// <summary>
/// The game joins a 003 server where another player already stands holding torches, as a new user would; that player
/// sets one down where the game's player looks, and the HUD asks the server what it has to say about it.
/// </summary>
[Collection(nameof(VoxelGame.Tests.Player.PlayerRunTests))]
public sealed class OtherPlayersTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("vg-views-server-").FullName;
    private readonly StringWriter _screen = new();

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void OnTheServerAnotherPlayerShowsWithNameTagAndHeldItemAndTheHudAsksAboutWhatTheyPlace()
    {
        using var server = new GameServer(SaveGame.Open(Path.Combine(_folder, "world"), new TerrainSettings { Seed = 42 }, GameMode.Sandbox));
        server.Start(0);
        using var bob = new NetworkGameClient("Bob");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        void Step()
        {
            server.Update((float)clock.Elapsed.TotalSeconds);
            clock.Restart();
            bob.PollEvents();
            Thread.Sleep(5);
        }
        // Bob joins first; then the server and Bob run beside the game, as another machine would.
        bob.Connect("127.0.0.1", server.Port);
        for (int i = 0; i < 1000 && !bob.IsConnected; i++) Step();
        Assert.True(bob.IsConnected);
        bool stop = false;
        var pump = new Thread(() =>
        {
            while (!Volatile.Read(ref stop)) Step();
        });
        pump.Start();
        try
        {
            bob.Send(new TakeItemCommand(ItemId.Torch, 0, 2));
            Thread.Sleep(300);

            int heldVertices = 0;
            IEnumerable<string> Steps()
            {
                yield return "click Multiplayer";
                yield return "type Address 127.0.0.1:" + server.Port;
                yield return "type Name Ann";
                yield return "click Connect";
                for (int i = 0; i < 60 && !_screen.ToString().Contains("25 of 25 drawn round the player"); i++)
                {
                    yield return "frames 60";
                    yield return "screen";
                }
                yield return "frames 30";
                yield return "screen";
                if (Object.FindAnyObjectByType<RemotePlayerAvatar>() is { } avatar)
                    heldVertices = avatar.GetComponentsInChildren<MeshFilter>().Where(f => f.name == "Item").Sum(f => f.sharedMesh?.vertexCount ?? 0);
                // On the ground the player looks at, lifting the look a little onto it.
                bob.Send(new PlaceBlockCommand(Object.FindAnyObjectByType<BlockInteractor>().Target.Block, BlockPos.Up));
                yield return "mouse move 0 -8 2";
                yield return "frames 40";
                yield return "screen";
                yield return "quit";
            }

            // The player before this one in the process closed the game.
            UnityEngine.StandIn.QuitRequested = false;
            UnityPlayer.Player.Run(["--data", Path.Combine(_folder, "client"), "--resources", Script.RepositoryRoot()], new Script(Steps()), _screen);

            string[] screens = _screen.ToString().Split("--- screen");
            Assert.Contains("connected, Sandbox", screens[^2]);
            // Where the server put him on joining, one step beside the spawn.
            Assert.Matches(@"Other player: Bob at \(-27\.5, 15\.0, [34]\.5\), name tag ""Bob"", holding Torch", screens[^2]);
            Assert.True(heldVertices > 0);
            Assert.Contains("Target Info:\n  Torch\n  Burns for 59:", screens[^1].Replace("\r", ""));
        }
        finally
        {
            Volatile.Write(ref stop, true);
            pump.Join();
        }
    }


}
