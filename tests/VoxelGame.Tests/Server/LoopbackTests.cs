/*
 * Starts a GameServer on a free loopback port for each test, with a Survival world of seed 5 in a
 * temporary folder and its log lines gathered in a list. Join connects NetworkGameClients as the
 * game does and records their events and disconnect reasons, and Raw connects bare LiteNetLib
 * managers for checks at protocol level. Pump does everything on the test thread: it updates the
 * server with the time since its last update and polls every joined client until a condition holds
 * or a deadline passes, then asserts the condition. Next waits through Pump for a matching event
 * and removes it. Tests that stop the server themselves set _stopped, so Pump and Dispose leave it
 * alone.
 */
using System.Diagnostics;
using LiteNetLib;
using VoxelGame.Core.Items;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Net;
using VoxelGame.Server;
using Xunit;

namespace VoxelGame.Tests.Server;

/// <summary>A server on a free loopback port, with clients joining it as the game does.</summary>
public sealed class LoopbackTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("vg-server-").FullName;
    private readonly GameServer _server;
    private readonly List<string> _log = [];
    private readonly List<NetworkGameClient> _clients = [];
    /// <summary>
    /// Measures the time Pump passes to the server; _last is the elapsed time at the previous
    /// update and starts at zero.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _last;
    private bool _stopped;

    public LoopbackTests()
    {
        // Seed 5 and Survival are what the join and reopen tests expect to get back.
        _server = new GameServer(SaveGame.Open(Path.Combine(_folder, "world"), new TerrainSettings { Seed = 5 }, GameMode.Survival));
        _server.Log += _log.Add;
        _server.Start(0);
    }

    public void Dispose()
    {
        foreach (var client in _clients) client.Dispose();
        // A server already disposed by a test is not disposed again.
        if (!_stopped) _server.Dispose();
        Directory.Delete(_folder, true);
    }

    private (NetworkGameClient Client, List<IGameEvent> Events, List<LocalText> Gone) Join(string name, bool wait = true)
    {
        var client = new NetworkGameClient(name);
        var events = new List<IGameEvent>();
        var gone = new List<LocalText>();
        client.EventReceived += events.Add;
        client.Disconnected += gone.Add;
        _clients.Add(client);
        client.Connect("127.0.0.1", _server.Port);
        // wait is false for clients expected to be refused, since those never become connected.
        if (wait) Pump(() => client.IsConnected);
        return (client, events, gone);
    }

    private void Pump(Func<bool> done, double seconds = 30)
    {
        var until = _clock.Elapsed.TotalSeconds + seconds;
        while (!done() && _clock.Elapsed.TotalSeconds < until)
        {
            var now = _clock.Elapsed.TotalSeconds;
            // Once the server is stopped, only the clients are polled, so they can notice that it
            // is gone.
            if (!_stopped) _server.Update((float)(now - _last));
            _last = now;
            foreach (var client in _clients) client.PollEvents();
            Thread.Sleep(1);
        }
        // A condition still false at the deadline fails the test here rather than returning
        // quietly.
        Assert.True(done());
    }

    private T Next<T>(List<IGameEvent> events, Func<T, bool> match, double seconds = 30) where T : IGameEvent
    {
        T? found = default;
        // The lambda stores each match in found, so the event that ended the wait is the one
        // returned.
        Pump(() => (found = events.OfType<T>().FirstOrDefault(match)) != null, seconds);
        // Removing the event stops a later Next with a looser match from picking it up again.
        events.Remove(found!);
        return found!;
    }

    [Fact]
    public void APlayerJoinsGetsChunksEditsAndChats()
    {
        // Ann is made an admin before she joins, so her /gamemode command is allowed.
        _server.Simulation.Admins.Add("Ann");
        var (ann, events, _) = Join("Ann");
        Assert.Equal(5, ann.Terrain!.Seed);
        Assert.Equal(GameMode.Survival, ann.LocalPlayerMode);
        var at = Next<PlayerJoinedEvent>(events, e => e.PlayerId == ann.LocalPlayerId).State.Position;

        var feet = VoxelMath.WorldToBlock(at);
        // The column two blocks east of the feet, at height 0, only picks the chunk to request;
        // its top is found below.
        var column = new BlockPos(feet.X + 2, 0, feet.Z);
        var chunkPos = VoxelMath.BlockToChunk(column);
        ann.RequestChunk(chunkPos);
        var chunk = Next<ChunkDataEvent>(events, e => e.Chunk.Coordinate.Equals(chunkPos)).Chunk;

        ann.Send(new ChatCommand("/gamemode sandbox"));
        Next<GameModeEvent>(events, e => e.PlayerId == ann.LocalPlayerId);
        Assert.Equal(GameMode.Sandbox, ann.LocalPlayerMode);

        var local = VoxelMath.BlockToLocal(column);
        // Both scans start three blocks above the feet and move down past air, to the top of this
        // column and of the one at z + 1.
        int top = feet.Y + 3, dugTop = feet.Y + 3;
        while (chunk.GetBlock(local.X, top, local.Z) == BlockId.Air) top--;
        while (chunk.GetBlock(local.X, dugTop, local.Z + 1) == BlockId.Air) dugTop--;
        var dug = new BlockPos(column.X, dugTop, column.Z + 1);
        ann.Send(new BreakBlockCommand(dug));
        Assert.Equal(BlockId.Air, Next<BlockChangedEvent>(events, e => e.Position.Equals(dug)).Block);

        ann.Send(new TakeItemCommand(ItemId.Glass, 0, 1));
        ann.Send(new SelectSlotCommand(0));
        // Placing on the top block's Up face puts the glass one higher: with a top of 64 it lands
        // at 65.
        ann.Send(new PlaceBlockCommand(new BlockPos(column.X, top, column.Z), BlockPos.Up));
        var placed = new BlockPos(column.X, top + 1, column.Z);
        Assert.Equal(BlockId.Glass, Next<BlockChangedEvent>(events, e => e.Position.Equals(placed)).Block);

        ann.Send(new ChatCommand("hello"));
        Assert.Equal("Ann", Next<ChatMessageEvent>(events, e => e.Text == "hello").SenderName);
        Assert.Contains("[Chat] Ann: hello", _log);
    }

    [Fact]
    public void ANonAdminIsToldTheCommandIsUnknownAndChatIsRateLimited()
    {
        var (bea, events, _) = Join("Bea");
        bea.Send(new ChatCommand("/setgametime noon"));
        // Bea is not an admin, so the time command is answered as unknown and no time-set notice
        // follows.
        Next<ChatMessageEvent>(events, e => e.IsFromServer && e.Notice.Key == "chat.unknown_command");
        Assert.DoesNotContain(events, e => e is ChatMessageEvent { IsFromServer: true, Notice.Key: "chat.time_set" });

        // The command took one of the burst; the rest of it passes and the next message is refused.
        var burst = _server.Simulation.Rules.ChatBurst;
        // Sends burst messages on top of the command, so the last one is over the limit.
        for (var i = 1; i <= burst; i++) bea.Send(new ChatCommand("line " + i));
        Next<ChatMessageEvent>(events, e => e.IsFromServer && e.Notice.Key == "chat.too_fast");
        Assert.DoesNotContain(events, e => e is ChatMessageEvent { Text: var text } && text == "line " + burst);
    }

    [Fact]
    public void AnUpdateAfterAWeekAsleepRunsItsCappedTicksAndReturns()
    {
        var before = _server.Simulation.CurrentTick;
        // The update runs on another task with a 30-second bound, so a catch-up that never ends
        // fails the test instead of hanging it.
        Assert.True(Task.Run(() => _server.Update(7 * 24 * 3600f)).Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(before + 10, _server.Simulation.CurrentTick);
    }

    [Fact]
    public void AnInvalidOrTakenNameIsRefusedWithItsReason()
    {
        Join("Ann");
        // "ann" differs from the joined "Ann" only in case and is still refused as taken.
        var (_, _, taken) = Join("ann", wait: false);
        var (_, _, invalid) = Join(" ", wait: false);
        Pump(() => taken.Count > 0 && invalid.Count > 0);
        Assert.Contains("reject.name_taken", taken[0].ToString());
        Assert.Contains("reject.invalid_name", invalid[0].ToString());
    }

    // A client of another version, or one that never says hello, speaking LiteNetLib directly.
    private (NetManager Manager, List<(DisconnectReason Reason, string? Rejection)> Gone) Raw(Action<NetPeer>? hello)
    {
        var listener = new EventBasedNetListener();
        var gone = new List<(DisconnectReason, string?)>();
        var manager = new NetManager(listener);
        // A null hello gives a peer that connects but never says which protocol it speaks.
        listener.PeerConnectedEvent += peer => hello?.Invoke(peer);
        // The payload is read at once: LiteNetLib recycles it when the handler returns.
        listener.PeerDisconnectedEvent += (_, info) => gone.Add((info.Reason, info.AdditionalData.AvailableBytes > 0
            ? ((RejectedMessage)GameProtocol.Read(new PacketReader(info.AdditionalData.GetRemainingBytes()))).Reason
            : null));
        manager.Start();
        manager.Connect("127.0.0.1", _server.Port, "VoxelGame");
        return (manager, gone);
    }

    [Fact]
    public void AWrongProtocolOrNoHelloInTimeIsRefused()
    {
        // A short hello timeout lets the silent peer be dropped within the Pump deadline.
        _server.HelloTimeoutSeconds = 0.3;
        var (old, oldGone) = Raw(peer =>
        {
            var writer = new PacketWriter(64);
            writer.WriteByte((byte)MessageType.Hello);
            // Version - 1 gives a protocol number the server does not speak.
            writer.WriteInt(GameProtocol.Version - 1);
            writer.WriteString("Old");
            peer.Send(writer.ToArray(), DeliveryMethod.ReliableOrdered);
        });
        var (silent, silentGone) = Raw(null);
        // Raw managers are not in _clients, so the condition polls them itself.
        Pump(() => { old.PollEvents(); silent.PollEvents(); return oldGone.Count > 0 && silentGone.Count > 0; });
        // A client that never said which protocol it speaks gets the English reason only.
        Assert.Contains("protocol 169", oldGone[0].Rejection);
        Assert.Equal(GameServer.English.Get("reject.no_hello"), silentGone[0].Rejection);
        old.Stop();
        silent.Stop();
    }

    [Fact]
    public void MoreWaitingConnectionsThanAllowedAreTurnedAway()
    {
        // Fills every connecting slot with peers that stay silent and waits until each is
        // connected at the transport level.
        var waiting = Enumerable.Range(0, GameServer.MaxConnectingClients).Select(_ => Raw(null)).ToList();
        Pump(() => { waiting.ForEach(w => w.Manager.PollEvents()); return waiting.All(w => w.Manager.ConnectedPeersCount == 1); });
        var (late, lateGone) = Raw(null);
        // The next peer over the limit is turned away while the others still wait.
        Pump(() => { late.PollEvents(); return lateGone.Count > 0; });
        Assert.Equal(DisconnectReason.ConnectionRejected, lateGone[0].Reason);
        late.Stop();
        waiting.ForEach(w => w.Manager.Stop());
    }

    [Fact]
    public void ThePlayerIsSavedWhenLeavingAndTheWorldOpensAgainWithTheEdit()
    {
        var (ann, _, _) = Join("Ann");
        var block = new BlockPos(3, 40, 3);
        // The block is set directly in the server's world, not sent by a client.
        _server.Simulation.World.SetBlock(block, BlockId.Glass);
        ann.Dispose();
        // Disposing the client makes the server save her when she leaves; the log line shows that
        // the save has happened.
        Pump(() => _log.Any(line => line.StartsWith("Saved as a player left")));
        _server.Dispose();
        _stopped = true;

        // The reopen passes another seed and mode, so getting seed 5 back shows the stored world's
        // settings are the ones used.
        var reopened = SaveGame.Open(Path.Combine(_folder, "world"), new TerrainSettings { Seed = 9 }, GameMode.Sandbox);
        Assert.False(reopened.IsNewWorld);
        Assert.Equal(5, reopened.Simulation.World.Terrain.Seed);
        Assert.Equal(BlockId.Glass, reopened.Simulation.World.GetBlock(block));
        Assert.True(reopened.Store!.TryLoadPlayer("Ann", out _));
    }

    [Fact]
    public void SimulatedLatencyDelaysTheWelcomeAndStatsAreLogged()
    {
        _server.SimulatedRoundTripMs = 400;
        var started = _clock.Elapsed.TotalSeconds;
        Join("Ann");
        // A little under the 0.4 s of simulated round trip, which leaves room for timer rounding.
        Assert.True(_clock.Elapsed.TotalSeconds - started >= 0.38);
        // A zero interval lets the next update write the stats line.
        _server.StatsIntervalSeconds = 0;
        Pump(() => _log.Any(line => line.StartsWith("[Stats]")));
    }

    [Fact]
    public void TheClientTellsWhyItWasDisconnected()
    {
        var (_, _, gone) = Join("Ann");
        // Bea connects with a 300 ms timeout to a port taken from FreePort, where nothing listens.
        var nowhere = new NetworkGameClient("Bea", timeoutMs: 300);
        var missed = new List<LocalText>();
        nowhere.Disconnected += missed.Add;
        _clients.Add(nowhere);
        nowhere.Connect("127.0.0.1", FreePort());
        // Stopping the server cuts Ann off, so her reason should be a lost connection, while Bea
        // never got through at all.
        _server.Dispose();
        _stopped = true;
        Pump(() => gone.Count > 0 && missed.Count > 0);
        Assert.Equal("disconnect.lost", gone[0].Key);
        Assert.Equal("disconnect.could_not_connect", missed[0].Key);
    }

    private static int FreePort()
    {
        // Binds a UDP socket on loopback port 0 to get a free port from the system; the socket is
        // closed on return, so the port is free again.
        using var socket = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        return ((System.Net.IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }
}
