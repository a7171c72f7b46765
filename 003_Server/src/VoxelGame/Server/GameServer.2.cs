using System.Diagnostics;
using System.Reflection;
using System.Text;
using LiteNetLib;
using LiteNetLib.Utils;
using VoxelGame.Core;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Persistence;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Server;

/// <summary>
/// The authoritative side of the game: accepts client connections, runs the simulation and
/// streams the result back to the players.
/// </summary>
public sealed class GameServer : IDisposable
{
    /// <summary>The most chunks served to one client per server tick.</summary>
    public const int ChunksPerTickPerClient = 4;

    /// <summary>The most chunk requests the server accepts to queue from one client.</summary>
    public const int MaxQueuedChunkRequests = 512;

    /// <summary>How far from the player, in chunks, a requested chunk is still served.</summary>
    public const int MaxChunkDistance = 16;

    /// <summary>
    /// How far from a player, in chunks, events tied to a chunk still reach them: one more
    /// than the distance chunks are served to.
    /// </summary>
    public const int NewsChunkDistance = MaxChunkDistance + 1;

    /// <summary>How many connected peers may exist without having joined yet.</summary>
    public const int MaxConnectingClients = 16;

    /// <summary>
    /// At most this many simulation ticks run in one update, so that a long pause cannot
    /// make the update itself take long enough to compensate: the time that is dropped is
    /// lost rather than carried over.
    /// </summary>
    private const int MaxTicksPerUpdate = 10;

    /// <summary>The network endpoint that clients connect to.</summary>
    private readonly NetManager _manager;

    /// <summary>Where new players appear, their player record does not say one yet.</summary>
    private readonly int _spawnX;
    private readonly int _spawnZ;

    /// <summary>
    /// The due time of the last delayed incoming or outgoing message: a message is
    /// never due before the one queued for its direction is out, so that the simulated
    /// link keeps the order of the datagrams it delays, as a real one does.
    /// </summary>
    private double _lastIncomingDue;
    private double _lastOutgoingDue;

    /// <summary>The save game of the world, which times its own saving by the game clock.</summary>
    private readonly SaveGame _save;

    /// <summary>A failed tick is logged at most once in this many, so that a persistent
    /// fault cannot fill the log while its count in the statistics keeps growing.</summary>
    private const int FailureLogIntervalTicks = 3000;

    /// <summary>The ticks run so far, by which the failure lines are spaced out.</summary>
    private long _ticksRun;

    /// <summary>Ticks that failed since the last one logged about that, to be reported in the next line.</summary>
    private int _failuresSinceLog;

    /// <summary>The chunk-making line the server asks every chunk it loads for.</summary>
    private readonly ChunkMaker _maker;

    /// <summary>The players that are connected and have been on this server this time.</summary>
    private readonly Dictionary<NetPeer, Session> _sessions = [];

    /// <summary>The same players, looked up by the identifier the simulation knows them by.</summary>
    private readonly Dictionary<int, Session> _sessionsByPlayer = [];

    /// <summary>The events of one update, reused to avoid a new list for every tick.</summary>
    private readonly List<IGameEvent> _events = [];

    /// <summary>The connections without a join attempt yet, reused to find silent ones.</summary>
    private readonly List<Session> _silentSessions = [];

    /// <summary>Writes the packet that is sent next, reused to avoid a buffer per message.</summary>
    private readonly PacketWriter _writer = new(1024);

    /// <summary>Messages the simulated link holds back before handling them.</summary>
    private readonly DelayQueue _delayedIncoming = new();

    /// <summary>Messages the simulated link holds back before sending them.</summary>
    private readonly DelayQueue _delayedOutgoing = new();
    /// <summary>
    /// Measures real time for connection ages, statistics and delay due times, independent of the
    /// deltaTime given to Update.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Random _random = new();

    /// <summary>The fixed-step clock that <see cref="Update"/> advances by whatever time the
    /// game loop spent between two updates, running at most <see cref="MaxTicksPerUpdate"/> ticks each time.</summary>
    private readonly TickClock _ticks = new(MaxTicksPerUpdate);

    /// <summary>The seconds between two statistics reports.</summary>
    public double StatsIntervalSeconds { get; set; } = 10;

    /// <summary>Counts what this server has done, for its statistics.</summary>
    private readonly ServerStats _stats = new();

    /// <summary>
    /// How long a new connection may stay silent before being dropped, since
    /// <see cref="MaxConnectingClients"/> slots would otherwise stay taken by connections
    /// that never say hello.
    /// </summary>
    public double HelloTimeoutSeconds { get; set; } = 10;

    /// <summary>The tick a failed tick last logged in, or far enough in the past that the first one does.</summary>
    private long _lastFailureLoggedAt = -FailureLogIntervalTicks;

    /// <summary>
    /// The sessions waiting on a chunk from the line, keyed by where it is. One chunk
    /// asked for by several players is asked of the line once.
    /// </summary>
    private readonly Dictionary<ChunkPos, List<Session>> _askedBy = [];

    /// <summary>The chunks the line made in one update, and who had asked for each, reused.</summary>
    private readonly List<(Session Session, ChunkPos Chunk)> _chunksServed = [];

    /// <summary>The water events one chunk brings to a player, reused for each of them.</summary>
    private readonly List<IGameEvent> _chunkWater = [];

    /// <summary>The bodies of one update's events, written once and copied into each player's batch.</summary>
    private readonly PacketWriter _batchBody = new(4096);

    /// <summary>Where each part of the batch sits in it, and who it is for.</summary>
    private readonly List<BatchPart> _batchParts = [];

    /// <summary>Serves the simulation of the given save game, placing new players at the given spawn point.</summary>
    public GameServer(SaveGame save, int spawnX = 0, int spawnZ = 0)
    {
        _save = save ?? throw new ArgumentNullException(nameof(save));
        // A full or unreachable store is a fault like any other failed write, and autosave
        // has no caller to report it to.
        _save.AutosaveFailed += error =>
            Log?.Invoke($"Autosave failed, retrying with the next save: {error.Message}");
        Simulation = save.Simulation;
        _maker = new ChunkMaker(Simulation.World);
        _spawnX = spawnX;
        _spawnZ = spawnZ;
        EventBasedNetListener listener = new();
        listener.ConnectionRequestEvent += OnConnectionRequest;
        // A session is already made when the request is accepted, so TryAdd keeps that one and its
        // connection time. It adds one only for a peer that arrived here without it.
        listener.PeerConnectedEvent += peer => _sessions.TryAdd(peer, new Session(peer, _clock.Elapsed.TotalSeconds));
        listener.PeerDisconnectedEvent += OnPeerDisconnected;
        listener.NetworkReceiveEvent += OnReceive;
        _manager = new NetManager(listener)
        {
            AutoRecycle = true, // the payload is consumed before the packet is returned
            DisconnectTimeout = 5_000,
            EnableStatistics = true, // per-peer bytes and round-trip time, for the statistics line
        };
    }

    /// <summary>Serves a simulation that is not saved anywhere.</summary>
    public GameServer(GameSimulation simulation, int spawnX = 0, int spawnZ = 0)
        : this(SaveGame.Unsaved(simulation, default), spawnX, spawnZ)
    {
    }

    /// <summary>
    /// Raised with a line that an operator would want to see, for instance when a player
    /// joins or leaves. Called from the thread that advances the simulation.
    /// </summary>
    public event Action<string>? Log;

    /// <summary>The simulation being served; tests seed it and control the game clock through it.</summary>
    public GameSimulation Simulation { get; }

    /// <summary>The port for clients to connect to, available once <see cref="Start"/> has opened it.</summary>
    public int Port => _manager.LocalPort;

    /// <summary>
    /// Counts joined players only, not connections that have yet to say hello.
    /// </summary>
    public int PlayerCount => _sessionsByPlayer.Count;

    /// <summary>The round trip the simulated link adds to every message, half in each direction; 0 turns it off.</summary>
    public int SimulatedRoundTripMs { get; set; }

    /// <summary>
    /// The variation of the simulated link on top of its steady delay: each message's delay
    /// varies by up to half of this either side of half the round trip.
    /// </summary>
    public int SimulatedJitterMs { get; set; }

    /// <summary>Opens the listening port and keeps the server in the state to accept connections.</summary>
    public void Start(int port = 7777)
    {
        if (!_manager.Start(port))
        {
            throw new InvalidOperationException(
                $"Could not listen on UDP port {port}: another program, perhaps another server, is using it.");
        }

        // The world was loaded before listening, so events raised while loading are cleared
        // again: players arrive with a snapshot of it rather than a backlog.
        _events.Clear();
        Simulation.DrainEvents(_events);
        _events.Clear();
        Log?.Invoke($"Listening on UDP port {Port}.");
    }

    /// <summary>
    /// Handles what arrived from the clients since the last update, runs the accumulated
    /// simulation ticks and sends the resulting events on.
    /// </summary>
    /// <param name="deltaTime">Seconds since the previous update; each of the ticks served runs for one fixed tick length of it.</param>
    public void Update(float deltaTime)
    {
        long updateStart = Stopwatch.GetTimestamp();
        _stats.Begin(_clock.Elapsed.TotalSeconds);
        _manager.PollEvents();
        // Held-back incoming messages that have come due are handled before the ticks run, so
        // their commands reach those ticks.
        FlushDelayedMessages();

        // Returns how many fixed ticks the elapsed time pays for, at most 10. Time beyond that is
        // dropped.
        int count = _ticks.Advance(deltaTime);
        for (int n = count; n > 0; n--)
        {
            // Only ticks that actually ran a water step add one to the statistics.
            long stepsBefore = Simulation.WaterSteps;
            RunTick();
            _stats.AddTick();
            if (Simulation.WaterSteps != stepsBefore)
            {
                _stats.AddWaterStep(Simulation.LastWaterStepMilliseconds, Simulation.LastWaterStepChanges);
            }
        }

        // The chunk budget grows with the ticks this update ran: 3 ticks let each player receive
        // up to 12 chunks, and an update without a tick serves none.
        ServeChunkRequests(count * ChunksPerTickPerClient);
        SendMadeChunks();
        KickSilentConnections();
        BroadcastEvents();
        SendChunkWater();
        // Flushed again, so that messages written in this update whose delay has already passed go
        // out now and do not wait for the next update.
        FlushDelayedMessages();
        // Records how long this whole update took, for the statistics.
        _stats.AddUpdate(SimulationTime.MillisecondsSince(updateStart));
        ReportStats();
    }

    /// <summary>Writes the server's statistics line and one line per player when a report is due and players are online and busy.</summary>
    private void ReportStats()
    {
        double now = _clock.Elapsed.TotalSeconds;
        if (!_stats.IsDue(now, StatsIntervalSeconds))
        {
            return;
        }

        bool queued = false;
        foreach (Session session in _sessionsByPlayer.Values)
        {
            // Channel 0 is the reliable ordered channel that SendWritten uses.
            queued |= session.Peer.GetPacketsCountInReliableQueue(0, ordered: true) > 0
                      || session.QueuedChunks.Count > 0;
        }

        // The | binds tighter than &&, so the lines are written only with players online and with
        // the server either busy or holding queued data for someone; the | also calls IsBusy
        // whether or not anything is queued.
        if (_sessionsByPlayer.Count > 0 && _stats.IsBusy(now) | queued)
        {
            Log?.Invoke(_stats.Summary(now));
            foreach (Session session in _sessionsByPlayer.Values)
            {
                Log?.Invoke(ServerStats.PlayerLine(session.Name,
                    session.Peer.Statistics.BytesSent - session.StatsBytesSent,
                    now - session.StatsSince, session.Peer.RoundTripTime,
                    session.Peer.GetPacketsCountInReliableQueue(0, ordered: true),
                    session.QueuedChunks.Count));
            }
        }

        // The baseline advances whether or not a line was written, so the figures of one
        // are always current over the cumulative totals they are taken from.
        foreach (Session session in _sessionsByPlayer.Values)
        {
            session.StatsBytesSent = session.Peer.Statistics.BytesSent;
            session.StatsSince = now;
        }

        _stats.Reset(now);
    }

    /// <summary>How many of the ticks this server has run crashed and were caught, which a persistent fault would otherwise do silently while holding the tick loop.</summary>
    public int FailedTicks { get; private set; }

    /// <remarks>
    /// Caught at all rather than left to hold the tick loop, which is the one thread every
    /// connection, save and the statistics line rely on, so a single fault would otherwise
    /// end the process with the world unsaved since the last autosave. Unless it is the
    /// memory dying under it, which this process has no chance of repairing and must not
    /// go on believing.
    /// </remarks>
    private void RunTick()
    {
        _ticksRun++;
        try
        {
            _save.Tick();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            FailedTicks++;
            _failuresSinceLog++;
            // The first failure is always logged, since the last-logged tick starts 3000 ticks
            // back. With a failure at tick 1 and at every tick after it, tick 1 is logged, ticks 2
            // to 3000 are only counted, and tick 3001 logs a line that reports 3000 failed ticks.
            if (_ticksRun - _lastFailureLoggedAt < FailureLogIntervalTicks)
            {
                return;
            }

            string since = _failuresSinceLog > 1 ? $" ({_failuresSinceLog} failed ticks since the last such line)" : "";
            Log?.Invoke($"A game tick failed{since}; the server goes on: {error}");
            _lastFailureLoggedAt = _ticksRun;
            _failuresSinceLog = 0;
        }
    }

    /// <summary>
    /// Writes the world now, so that the server does not lose what changed since the last
    /// autosave. The server's owner calls this when it stops or before shutting down.
    /// </summary>
    public bool Save()
    {
        // An unsaved server counts as saved.
        if (_save.Store is null)
        {
            return true; // a server without a save directory has nothing to write to
        }

        try
        {
            int chunks = _save.Save();
            Log?.Invoke($"Saved the world to {_save.Store.Directory} ({chunks} changed chunks, {PlayerCount} players) in {_save.LastSave}.");
            return true;
        }
        catch (IOException error)
        {
            Log?.Invoke("Saving the world failed: " + error.Message);
            return false;
        }
    }

    /// <summary>Saves the world, closes all connections and stops listening for new ones.</summary>
    public void Dispose()
    {
        // Saved first, while the sessions and their players are still in place; the line maker is
        // disposed once the network has stopped.
        Save();
        _manager.Stop();
        _maker.Dispose();
    }

    private void OnReceive(NetPeer peer, NetPacketReader packet, byte channel, DeliveryMethod deliveryMethod)
    {
        // AutoRecycle returns the packet as soon as the handler returns, so the payload is
        // read within this handler, using the length so that leftover buffer content is not read.
        ArraySegment<byte> bytes = packet.GetRemainingBytesSegment();
        // With the simulated link on, every incoming message is delayed, commands and hellos
        // alike.
        if (SimulatedRoundTripMs > 0)
        {
            // Copied out and held back: the handler below would otherwise still read the bytes
            // after AutoRecycle has returned the packet to the buffer pool.
            byte[] copy = new byte[bytes.Count];
            Array.Copy(bytes.Array!, bytes.Offset, copy, 0, bytes.Count);
            _delayedIncoming.Enqueue(NextDueTime(ref _lastIncomingDue), peer, copy);
            return;
        }

        Handle(peer, bytes);
    }

    private void Handle(NetPeer peer, ArraySegment<byte> bytes)
    {
        // Messages from a peer without a session are dropped, as are those from a kicked one. This
        // includes delayed messages that come due after the peer has disconnected.
        if (!_sessions.TryGetValue(peer, out Session? session) || session.Kicked)
        {
            return;
        }

        object message;
        try
        {
            message = GameProtocol.Read(new PacketReader(bytes.Array!, bytes.Offset, bytes.Count));
        }
        catch (ProtocolException error)
        {
            Kick(session, LocalText.Of("reject.invalid_data", LocalText.Literal(error.Message)));
            return;
        }

        // The first message of a connection must be the hello; anything else ends it.
        if (!session.HasJoined)
        {
            if (message is not HelloMessage hello)
            {
                Kick(session, LocalText.Of("reject.expected_hello"));
                return;
            }

            Join(session, hello);
            return;
        }

        switch (message)
        {
            case IPlayerCommand command:
                Simulation.Submit(session.PlayerId, command);
                break;
            case ChunkRequestMessage request:
                QueueChunkRequest(session, request.Chunk);
                break;
            default:
                Kick(session, LocalText.Of("reject.unexpected_message", LocalText.Literal(message.GetType().Name)));
                break;
        }
    }

    /// <summary>Accepts the connection unless too many peers are still connecting without having joined.</summary>
    private void OnConnectionRequest(ConnectionRequest request)
    {
        int connecting = 0;
        foreach (Session session in _sessions.Values)
        {
            if (!session.HasJoined)
            {
                connecting++;
            }
        }

        // Connections that have not joined yet are counted, including kicked ones whose disconnect
        // is still under way; the 17th is rejected while 16 are counted.
        if (connecting >= MaxConnectingClients)
        {
            request.Reject();
            return;
        }

        // Peers that connect with another key get no peer and no session. For an accepted peer,
        // the hello timeout counts from this moment.
        NetPeer? peer = request.AcceptIfKey("VoxelGame");
        if (peer is not null)
        {
            _sessions[peer] = new Session(peer, _clock.Elapsed.TotalSeconds);
        }
    }

    private void QueueChunkRequest(Session session, ChunkPos chunk)
    {
        // A chunk stays in QueuedChunks until it is delivered, not until it leaves ChunkQueue, so
        // the cap of 512 and the duplicate check also cover chunks already asked of the line.
        if (session.QueuedChunks.Count >= MaxQueuedChunkRequests
            || session.QueuedChunks.Contains(chunk))
        {
            return;
        }

        // Only chunks within the served distance around the player are queued; a request
        // from far off is refused rather than generated.
        if (!Simulation.TryGetPlayer(session.PlayerId, out PlayerEntity? player))
        {
            return;
        }
        ChunkPos playerChunk = VoxelMath.WorldToChunk(player.State.Position);
        // Compared squared, so no square root is taken; a reach of 16 chunks allows a squared
        // distance of up to 256, and the limit is computed as a long.
        if (chunk.SqrDistanceTo(playerChunk)
            > (long)MaxChunkDistance * MaxChunkDistance)
        {
            return;
        }

        session.QueuedChunks.Add(chunk);
        session.ChunkQueue.Enqueue(chunk);
    }

    /// <summary>Fetches and sends up to <paramref name="perClient"/> queued chunks per player.</summary>
    private void ServeChunkRequests(int perClient)
    {
        if (perClient <= 0)
        {
            return;
        }

        foreach (Session session in _sessionsByPlayer.Values)
        {
            // At most perClient chunks leave each player's queue per update; the rest wait for
            // later updates.
            for (int n = 0; n < perClient && session.ChunkQueue.Count > 0; n++)
            {
                ChunkPos coordinate = session.ChunkQueue.Dequeue();
                // Two clients may ask for the same chunk within a tick or two; the line
                // makes it once, for whichever of them is first.
                if (!_askedBy.TryGetValue(coordinate, out List<Session>? waiting))
                {
                    _askedBy[coordinate] = waiting = [];
                }
                waiting.Add(session);
                _maker.Request(coordinate);
            }
        }
    }

    /// <summary>Sends every chunk the line has made to the players that asked for it.</summary>
    private void SendMadeChunks()
    {
        while (_maker.TryTake(out ChunkData chunk))
        {
            if (!_askedBy.TryGetValue(chunk.Coordinate, out List<Session>? waiting))
            {
                // Chunks nobody is waiting for any longer are taken from the line and dropped.
                continue; // asked of the line but nobody left to send it to
            }

            // Removed before sending, so a later request for this chunk starts a new waiting list
            // and a new request to the line.
            _askedBy.Remove(chunk.Coordinate);
            foreach (Session session in waiting)
            {
                // Only to a player still online and on their own connection: an identifier
                // can be taken over by a player that left and joined again before the line
                // delivered.
                if (session.Kicked
                    || !_sessionsByPlayer.TryGetValue(session.PlayerId, out Session? current)
                    || !ReferenceEquals(current, session))
                {
                    continue;
                }
                // Removed only on delivery, so the player can ask for this chunk again afterwards.
                session.QueuedChunks.Remove(chunk.Coordinate);
                SendTo(session, new ChunkDataEvent(chunk));
                // Recorded so that the chunk's water follows in SendChunkWater, after this
                // update's event batch.
                _chunksServed.Add((session, chunk.Coordinate));
            }
        }
    }

    /// <summary>Sends each freshly delivered chunk's player the water events of that chunk.</summary>
    /// <remarks>
    /// After the chunk data that lets the client apply them.
    /// </remarks>
    private void SendChunkWater()
    {
        foreach ((Session session, ChunkPos chunk) in _chunksServed)
        {
            // Water is sent only to players still online and not kicked when the batch has been
            // sent.
            if (session.Kicked || !_sessionsByPlayer.ContainsKey(session.PlayerId))
            {
                continue;
            }

            _chunkWater.Clear();
            Simulation.AddChunkWater(chunk, _chunkWater);
            foreach (IGameEvent gameEvent in _chunkWater)
            {
                SendTo(session, gameEvent);
            }
        }

        _chunksServed.Clear();
    }

    /// <summary>Drops connections that have said nothing for <see cref="HelloTimeoutSeconds"/>, so that silent peers do not hold the connecting slots forever.</summary>
    private void KickSilentConnections()
    {
        double now = _clock.Elapsed.TotalSeconds;
        _silentSessions.Clear();
        foreach (Session session in _sessions.Values)
        {
            // Kicked sessions are left out, so that each silent connection is kicked only once.
            if (!session.HasJoined && !session.Kicked && now - session.ConnectedAt > HelloTimeoutSeconds)
            {
                _silentSessions.Add(session);
            }
        }

        // Kicked in a second pass, so that nothing done while kicking runs inside the enumeration
        // of _sessions.
        foreach (Session session in _silentSessions)
        {
            Kick(session, LocalText.Of("reject.no_hello"));
        }
    }

    private void Join(Session session, HelloMessage hello)
    {
        // Stored before the version check, because Kick reads it to decide whether the client gets
        // the keyed reason, including when the version is refused.
        session.ProtocolVersion = hello.ProtocolVersion;
        // Only protocol 122 is served; an older or newer client is turned away.
        if (hello.ProtocolVersion != 122)
        {
            // The reason carries both versions, so the client can tell which side is out of date.
            Kick(session, LocalText.Of("reject.protocol",
                LocalText.Number(hello.ProtocolVersion), LocalText.Number(122)));
            return;
        }

        if (!GameProtocol.IsValidPlayerName(hello.PlayerName))
        {
            Kick(session, LocalText.Of("reject.invalid_name", LocalText.Number(16)));
            return;
        }

        foreach (Session connected in _sessionsByPlayer.Values)
        {
            // Names are compared ignoring case, so no two online players have names that differ
            // only by case.
            if (string.Equals(connected.Name, hello.PlayerName, StringComparison.OrdinalIgnoreCase))
            {
                Kick(session, LocalText.Of("reject.name_taken", LocalText.Literal(hello.PlayerName)));
                return;
            }
        }

        // A player whose saved data cannot be read is turned away rather than served as
        // though without a record: overwriting it on every save would destroy what could
        // still be recovered from it.
        PlayerEntity player;
        try
        {
            // Throws when the player's saved data cannot be read; the exceptions below turn the
            // join into a rejection.
            player = _save.AddPlayer(hello.PlayerName, _spawnX, _spawnZ);
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Log?.Invoke($"The saved data of '{hello.PlayerName}' cannot be read: {error.Message}");
            Kick(session, LocalText.Of("reject.unreadable_player"));
            return;
        }

        int playerId = player.Id;
        // HasJoined follows from PlayerId, so from here the session no longer counts as connecting
        // and the hello timeout no longer applies to it.
        session.PlayerId = playerId;
        session.Name = hello.PlayerName;
        // Restarts the baseline so the first player line covers what the player is receiving now.
        session.StatsSince = _clock.Elapsed.TotalSeconds;
        _sessionsByPlayer.Add(playerId, session);

        // The welcome goes out before the join snapshot on the same reliable ordered channel, so
        // the client reads it first.
        _writer.Reset();
        GameProtocol.WriteWelcome(_writer, playerId, Simulation.CurrentTick, Simulation.World.Terrain, player.Mode, Simulation.Rules, Simulation.Movement);
        SendWritten(session.Peer);

        // The state the player needs before playing, in one reliable packet after the
        // welcome, so that none of it can be dropped or reordered.
        var joinState = new List<IGameEvent>();
        Simulation.AddJoinSnapshot(playerId, joinState);
        if (joinState.Count > 0)
        {
            _writer.Reset();
            GameProtocol.WriteEventBatchHeader(_writer, joinState.Count);
            foreach (IGameEvent snapshotEvent in joinState)
            {
                GameProtocol.WriteEventBody(_writer, snapshotEvent);
            }

            SendWritten(session.Peer);
        }

        Log?.Invoke($"Player {playerId} '{session.Name}' joined from {session.Peer}.");
    }

    private void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        // Forgotten with the connection, so that its chunks are not sent to a new connection
        // of the same player and its queue or bookkeeping do not survive it.
        if (_sessions.Remove(peer, out Session? session)
            && session.HasJoined)
        {
            _sessionsByPlayer.Remove(session.PlayerId);
            _save.RemovePlayer(session.PlayerId);
            Log?.Invoke($"Player {session.PlayerId} '{session.Name}' left ({info.Reason}).");
        }
    }

    private void Kick(Session session, LocalText reason)
    {
        // Set first, so that messages still arriving from this peer are ignored and chunks and
        // water are no longer sent to it while the disconnect completes.
        session.Kicked = true;
        // Clients from protocol 33 on also receive the keyed reason, which they show in their
        // own wording; every client gets the English notice.
        bool keyed = session.ProtocolVersion >= 33;
        string notice = English.Translate(reason);
        Log?.Invoke($"Disconnecting {session.Peer}: {notice}");
        _writer.Reset();
        GameProtocol.WriteRejected(_writer, notice, keyed ? reason : null);
        // The rejection goes out with the disconnect itself, not through SendWritten, so the
        // simulated delay does not hold it back and SentMessageCount does not count it.
        _manager.DisconnectPeer(session.Peer, _writer.Buffer, 0, _writer.Length);
    }

    private void BroadcastEvents()
    {
        _events.Clear();
        Simulation.DrainEvents(_events);
        if (_events.Count == 0)
        {
            return;
        }

        _batchBody.Reset();
        _batchParts.Clear();
        foreach (IGameEvent gameEvent in _events)
        {
            if (gameEvent is ChatMessageEvent chat)
            {
                LogChat(chat);
            }

            // A recipient of 0 means every player; any other value means that one player only.
            int recipient = GameEventRouting.RecipientOf(gameEvent);
            // Events for a player who is no longer online are neither written nor counted.
            if (recipient != 0 && !_sessionsByPlayer.ContainsKey(recipient))
            {
                continue; // for a player who has left since the event was queued
            }

            bool near = GameEventRouting.TryGetChunk(gameEvent, out ChunkPos chunk);
            // Each body is written once into _batchBody. Here its offset and length are kept so
            // that it can be copied into each player's batch.
            int start = _batchBody.Length;
            GameProtocol.WriteEventBody(_batchBody, gameEvent);
            _batchParts.Add(new BatchPart(recipient, start, _batchBody.Length - start, near, chunk));
        }

        foreach (Session session in _sessionsByPlayer.Values)
        {
            // The player's chunk is read at send time, so that an event near a player who has
            // just moved next to it is not kept by the distance sent towards where they were.
            ChunkPos playerChunk = Simulation.TryGetPlayer(session.PlayerId, out PlayerEntity? player)
                ? VoxelMath.WorldToChunk(player.State.Position)
                : new ChunkPos(int.MinValue / 4, int.MinValue / 4);

            // Counted first, because the batch header carries the count before the bodies are
            // copied.
            int mine = 0;
            foreach (BatchPart part in _batchParts)
            {
                if (part.IsFor(session.PlayerId, playerChunk))
                {
                    mine++;
                }
            }

            if (mine == 0)
            {
                continue; // nothing in this update concerns this player
            }

            // Sent as one length-prefixed stream, so that each event keeps its own framing
            // on the client while the link to each player still carries one packet.
            _writer.Reset();
            GameProtocol.WriteEventBatchHeader(_writer, mine);
            foreach (BatchPart part in _batchParts)
            {
                if (part.IsFor(session.PlayerId, playerChunk))
                {
                    // Copies the body already written, and does not write it again for each
                    // player.
                    _writer.WriteBytes(_batchBody.Buffer, part.Start, part.Length);
                }
            }

            SendWritten(session.Peer);
        }
    }

    /// <summary>The English wording of keyed texts, for the log and for the notice sent with a rejection, read once from the server's own English file.</summary>
    public static Language English { get; } = LoadEnglish();

    private static Language LoadEnglish()
    {
        Assembly assembly = typeof(GameServer).Assembly;
        using Stream source = assembly.GetManifestResourceStream("Languages.en.txt")
            ?? throw new InvalidOperationException("The server is built without its English language file.");
        using var reader = new StreamReader(source, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return Language.Parse("en", reader.ReadToEnd());
    }

    /// <summary>How one packed body of the batch splits among the players it reaches.</summary>
    private readonly struct BatchPart(int recipient, int start, int length, bool near, ChunkPos chunk)
    {
        public int Recipient { get; } = recipient;
        public int Start { get; } = start;
        public int Length { get; } = length;
        public bool Near { get; } = near;
        public ChunkPos Chunk { get; } = chunk;

        /// <summary>Whether the player of this identifier, standing in this chunk, is to receive it.</summary>
        public bool IsFor(int playerId, ChunkPos playerChunk) =>
            (Recipient == 0 || Recipient == playerId)
            && (!Near || Chunk.SqrDistanceTo(playerChunk) <= NewsChunkDistance * NewsChunkDistance);
    }

    /// <summary>Writes chat to the server's log as it passes through.</summary>
    private void LogChat(ChatMessageEvent chat)
    {
        if (!chat.IsFromServer)
        {
            Log?.Invoke($"[Chat] {chat.SenderName}: {chat.Text}");
            return;
        }

        // A notice for one player who is online is logged with their name.
        if (_sessionsByPlayer.TryGetValue(chat.RecipientId, out Session? player))
        {
            Log?.Invoke($"[Chat] to {player.Name}: {English.Translate(chat.Notice)}");
            return;
        }

        Log?.Invoke($"[Chat] {English.Translate(chat.Notice)}");
    }

    /// <summary>Sends one event on the connection's reliable channel.</summary>
    private void SendTo(Session session, IGameEvent gameEvent)
    {
        _writer.Reset();
        GameProtocol.WriteEvent(_writer, gameEvent);
        SendWritten(session.Peer);
    }

    /// <summary>How many messages this server has sent towards players.</summary>
    public long SentMessageCount { get; private set; }

    private void SendWritten(NetPeer peer)
    {
        SentMessageCount++;
        if (SimulatedRoundTripMs > 0)
        {
            // The writer's buffer is reused by the next message, so it is copied out rather
            // than referenced while the message waits.
            _delayedOutgoing.Enqueue(NextDueTime(ref _lastOutgoingDue), peer, _writer.ToArray());
            return;
        }

        peer.Send(_writer.Buffer, 0, _writer.Length, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Handles incoming and sends outgoing held-back messages that have come due on the simulated link.</summary>
    private void FlushDelayedMessages()
    {
        double now = _clock.Elapsed.TotalMilliseconds;
        while (_delayedIncoming.TryDequeueDue(now, out NetPeer? peer, out byte[]? bytes))
        {
            Handle(peer, new ArraySegment<byte>(bytes));
        }

        while (_delayedOutgoing.TryDequeueDue(now, out NetPeer? peer, out byte[]? bytes))
        {
            // Messages for peers that have disconnected in the meantime are dropped.
            if (peer.ConnectionState == ConnectionState.Connected)
            {
                peer.Send(bytes, DeliveryMethod.ReliableOrdered);
            }
        }
    }

    /// <summary>
    /// When a simulated-link message queued now is due: half the configured round trip with
    /// a random spread of the jitter either side, never before now nor before the previous
    /// message's due time.
    /// </summary>
    private double NextDueTime(ref double lastDue)
    {
        // NextDouble lies in [0, 1), so the factor runs from -1 up to just under 1. With a 200 ms
        // round trip and 50 ms jitter, the delay is 75 to 125 ms. With a 20 ms round trip and 100
        // ms jitter it can be negative, and it is then taken as 0 below.
        double delay = SimulatedRoundTripMs / 2.0 + (_random.NextDouble() * 2 - 1) * SimulatedJitterMs / 2.0;
        // The due time never falls before the previous one of its direction, so each queue stays
        // sorted by due time; if the last message was due at 1120 ms and this one draws 1090 ms,
        // it is due at 1120 ms as well.
        double ordered = Math.Max(lastDue, _clock.Elapsed.TotalMilliseconds + Math.Max(0, delay));
        lastDue = ordered;
        return ordered;
    }

    /// <summary>Messages of the simulated link held back from handling or sending, in the order they are then due.</summary>
    private sealed class DelayQueue
    {
        public void Enqueue(double due, NetPeer peer, byte[] bytes) => _queue.Enqueue((due, peer, bytes));

        public bool TryDequeueDue(double now, out NetPeer peer, out byte[] bytes)
        {
            // Only the head is checked, which is enough because NextDueTime hands out due times
            // that never decrease within one queue.
            if (_queue.Count > 0 && _queue.Peek().Due <= now)
            {
                (_, peer, bytes) = _queue.Dequeue();
                return true;
            }

            peer = null!;
            bytes = null!;
            return false;
        }

        private readonly Queue<(double Due, NetPeer Peer, byte[] Bytes)> _queue = new();
    }

    /// <summary>One connected peer and the state tracked for it from hello on.</summary>
    private sealed class Session(NetPeer peer, double connectedAt)
    {
        public NetPeer Peer { get; } = peer;
        public double ConnectedAt { get; } = connectedAt;
        public string Name { get; set; } = string.Empty;
        public Queue<ChunkPos> ChunkQueue { get; } = [];

        /// <summary>Mirrors the queue, so that duplicate requests are refused without searching it.</summary>
        public HashSet<ChunkPos> QueuedChunks { get; } = [];
        public int PlayerId { get; set; }
        public bool HasJoined => PlayerId != 0;
        public int ProtocolVersion { get; set; }
        public bool Kicked { get; set; }

        /// <summary>The peer's sent byte count at the start of the current statistics interval, so that the per-player line reports the interval's transferred bytes.</summary>
        public long StatsBytesSent { get; set; }

        /// <summary>The clock value at the start of the current statistics interval.</summary>
        public double StatsSince { get; set; }
    }
}
