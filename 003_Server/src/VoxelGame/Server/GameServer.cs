using System.Diagnostics;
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
/// The authoritative headless server. It owns the world and every chunk's contents, runs
/// the simulation at the protocol's tick, serves the chunks the connected players ask for,
/// relays the events the simulation raised, and saves.
/// </summary>
public sealed class GameServer : IDisposable
{
    /// <summary>How many of each client's chunk requests are served per tick.</summary>
    public const int ChunksPerTickPerClient = 4;

    /// <summary>The most chunk requests a client may have queued at once.</summary>
    public const int MaxQueuedChunkRequests = 512;

    /// <summary>
    /// How far from the player, in chunks, a requested chunk may be. A request further out
    /// is dropped; the client asks again once the player is closer.
    /// </summary>
    public const int MaxChunkDistance = 16;

    /// <summary>
    /// How near a player must be to the chunk an event happened in, in chunks, to be sent
    /// that event.
    /// </summary>
    public const int NewsChunkDistance = 17;

    /// <summary>
    /// Connections that have not joined yet, at which a further connection request is
    /// refused outright. A player who has joined is never counted.
    /// </summary>
    public const int MaxConnectingClients = 16;

    /// <summary>
    /// The most ticks one update will run, so a single late update does not run the world
    /// through a long stall all at once.
    /// </summary>
    private const int MaxTicksPerUpdate = 10;

    private readonly NetManager _manager;
    private readonly int _spawnX;
    private readonly int _spawnZ;

    /// <summary>The due time of the last message held in each direction, in milliseconds on the server's clock, so they stay in order.</summary>
    private double _lastIncomingDue;
    private double _lastOutgoingDue;
    private readonly SaveGame _save;
    private bool _allFrozenTold;
    /// <summary>
    /// This holds every connection, joined or not, while _sessionsByPlayer holds only the joined
    /// ones. Join and OnPeerDisconnected keep the two in step.
    /// </summary>
    private readonly Dictionary<NetPeer, Session> _sessions = [];
    private readonly Dictionary<int, Session> _sessionsByPlayer = [];
    private readonly List<IGameEvent> _events = [];
    private readonly List<Session> _silentSessions = [];
    /// <summary>
    /// This is shared by every single send. Each use resets it and hands its bytes over before the
    /// next use.
    /// </summary>
    private readonly PacketWriter _writer = new(1024);
    private readonly DelayQueue _delayedIncoming = new();
    private readonly DelayQueue _delayedOutgoing = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Random _random = new();
    private readonly TickClock _ticks = new(MaxTicksPerUpdate);

    /// <summary>
    /// How often the server lines are written, each period's figures summed. Zero logs
    /// every update.
    /// </summary>
    public double StatsIntervalSeconds { get; set; } = 10;

    private readonly ServerStats _stats = new();

    /// <summary>How long a connection may wait for its greeting before it is dropped.</summary>
    public double HelloTimeoutSeconds { get; set; } = 10;

    /// <summary>A level-processing step at least this long is singled out by name in the log. Zero singles every one out.</summary>
    public double SlowWaterStepLogMilliseconds { get; set; } = 50;

    /// <summary>How many ticks the game failed to run since the process started.</summary>
    public int FailedTicks { get; private set; }

    /// <summary>
    /// Ticks between two failure lines. The first failure is written; after that only one
    /// in every interval, with what was missed counted.
    /// </summary>
    private const int FailureLogIntervalTicks = 3000;

    private long _ticksRun;
    /// <summary>
    /// Starting one interval in the past means the first failure is always written. At tick 1, 1
    /// minus -3000 is 3001, which reaches the interval.
    /// </summary>
    private long _lastFailureLoggedAt = -FailureLogIntervalTicks;
    private int _failuresSinceLog;

    public GameServer(SaveGame save, int spawnX = 0, int spawnZ = 0)
    {
        _save = save ?? throw new ArgumentNullException(nameof(save));
        // The save reports through the same log the rest of the server uses.
        _save.AutosaveFailed += failure => Log?.Invoke("Autosave failed, retrying with the next save: " + failure.Message);
        _save.BackgroundSaveWritten += times => Log?.Invoke(ServerStats.SaveLine(times));
        Simulation = save.Simulation;
        _maker = new ChunkMaker(Simulation.World, 2);
        _spawnX = spawnX;
        _spawnZ = spawnZ;

        var listener = new EventBasedNetListener();
        listener.ConnectionRequestEvent += OnConnectionRequest;
        // TryAdd keeps the session made when the connection was accepted, so ConnectedAt counts
        // from acceptance.
        listener.PeerConnectedEvent += peer => _sessions.TryAdd(peer, new Session(peer, _clock.Elapsed.TotalSeconds));
        listener.PeerDisconnectedEvent += OnPeerDisconnected;
        listener.NetworkReceiveEvent += OnReceive;

        // A client that vanishes without saying goodbye is dropped after five seconds.
        _manager = new NetManager(listener)
        {
            AutoRecycle = true,
            DisconnectTimeout = 5000,
            EnableStatistics = true,
        };
    }

    /// <summary>Wraps a fresh world that has no player data yet and is not written anywhere.</summary>
    public GameServer(GameSimulation simulation, int spawnX = 0, int spawnZ = 0)
        : this(SaveGame.Unsaved(simulation, GameMode.Sandbox), spawnX, spawnZ)
    { }

    public event Action<string>? Log;

    public GameSimulation Simulation { get; }

    public int Port => _manager.LocalPort;

    /// <summary>
    /// The players who have joined. Clients that are still connecting are not counted.
    /// </summary>
    public int PlayerCount => _sessionsByPlayer.Count;

    /// <summary>
    /// A simulated round trip added to every message, in milliseconds. Zero sends and
    /// handles messages at once.
    /// </summary>
    public int SimulatedRoundTripMs
    {
        get;
        set;
    }

    /// <summary>The spread either side of half the simulated round trip.</summary>
    public int SimulatedJitterMs
    {
        get;
        set;
    }

    /// <summary>
    /// Starts listening on the given UDP port.
    /// </summary>
    public void Start(int port = 7777)
    {
        // Start returns false when the port cannot be bound.
        if (!_manager.Start(port))
        {
            throw new InvalidOperationException($"Could not listen on UDP port {port}: another program, perhaps another server, is using it.");
        }

        foreach (var note in _save.OpeningNotes())
        {
            Log?.Invoke("Note: " + note);
        }

        // The events raised while the world was loaded are drained once here, so the first
        // tick reports only what happened after the server started.
        _events.Clear();
        Simulation.DrainEvents(_events);
        _events.Clear();

        Log?.Invoke($"Listening on UDP port {Port}.");
    }

    public void Update(float deltaTime)
    {
        // The whole update is timed, and its parts separately, so the stats show where the
        // frame's time went.
        var updateStarted = Stopwatch.GetTimestamp();
        _stats.Begin(_clock.Elapsed.TotalSeconds);
        // LiteNetLib raises the listener's events inside PollEvents. Every handler therefore runs
        // on the thread calling Update.
        _manager.PollEvents();
        // Held incoming messages that are due are handled before the ticks run, so their commands
        // are submitted in time for them.
        FlushDelayedMessages();

        // The tick is the protocol's: every client plans with the same rate, so the
        // authoritative world runs as many ticks as the elapsed time holds.
        var ticks = _ticks.Advance(deltaTime);
        ServerStats.UpdateParts parts = default;
        // This runs the body exactly as many times as there are ticks, up to MaxTicksPerUpdate.
        for (var keep = ticks; keep-- > 0;)
        {
            var wasteSteps = Simulation.WaterSteps;
            var savesTaken = _save.SavesTaken;
            var collectionPause = GC.GetTotalPauseDuration();
            var tickStarted = Stopwatch.GetTimestamp();
            RunTick();
            parts.Ticks += SimulationTime.MillisecondsSince(tickStarted);
            _stats.AddTick();
            // Comparing the counters taken before the tick records water stats only for a tick in
            // which a water step ran. The collection pause is the difference across that same
            // tick.
            if (Simulation.WaterSteps != wasteSteps)
            {
                parts.Water += Simulation.LastWaterStepMilliseconds;
                _stats.AddWaterStep(Simulation.LastWaterStep, Simulation.LastWaterStepChanges, Simulation.CurrentTick, (GC.GetTotalPauseDuration() - collectionPause).TotalMilliseconds);
            }
            if (_save.SavesTaken != savesTaken)
            {
                parts.SaveTaken += _save.LastSaveTakenMilliseconds;
            }
        }

        var sendStarted = Stopwatch.GetTimestamp();
        // There is a budget of four chunks per tick for each client. An update with no ticks
        // serves none, and one with three serves twelve.
        ServeChunkRequests(ticks * ChunksPerTickPerClient);
        SendMadeChunks();
        KickSilentConnections();
        BroadcastEvents();
        // This runs after the chunk data and the broadcast have been handed over. On one reliable
        // ordered channel, a client receives a chunk before the water that belongs to it.
        SendChunkWater();
        FlushDelayedMessages();
        parts.Sent = SimulationTime.MillisecondsSince(sendStarted);

        // The whole is taken once the sends are in, so it covers the frame from start to end.
        parts.Total = SimulationTime.MillisecondsSince(updateStarted);
        _stats.AddUpdate(parts);
        ReportStats();
    }

    /// <summary>
    /// Writes the period's server lines: the summary, the slowest level-processing step, the
    /// far level's state and a line per player with what was sent to them.
    /// </summary>
    private void ReportStats()
    {
        var now = _clock.Elapsed.TotalSeconds;
        if (!_stats.IsDue(now, StatsIntervalSeconds)) return;

        var frozen = Simulation.WaterFrozenCensus();
        bool report;
        if (_sessionsByPlayer.Count > 0)
        {
            var anyDemand = false;
            foreach (var session in _sessionsByPlayer.Values)
            {
                // Every send uses the reliable ordered method on channel zero. Packets still
                // waiting there, or chunks still queued, count as demand.
                anyDemand |= session.Peer.GetPacketsCountInReliableQueue(0, ordered: true) > 0
                          || session.QueuedChunks.Count > 0;
            }
            report = _stats.IsBusy(now) | anyDemand;
            // Cleared while players are present, so once they leave the empty-server rule writes
            // at least one line.
            _allFrozenTold = false;
        }
        else
        {
            // Empty, the lines are written while the far level still moves, and once more
            // when it has come to rest.
            report = frozen.TilesAwake > 0 || !_allFrozenTold;
            _allFrozenTold = frozen.TilesAwake == 0;
        }
        if (report)
        {
            Log?.Invoke(_stats.Summary(now, Simulation.WaterElementsAwake,
                Simulation.WaterElementsAwake + Simulation.WaterElementsAsleep,
                Simulation.World.ChunkCount));
            // Below the summary on purpose: the slowest step of the period, so it is named
            // rather than hidden inside an average.
            if (_stats.SlowestWaterStep(SlowWaterStepLogMilliseconds) is { } slow)
            {
                Log?.Invoke(slow);
            }
            Log?.Invoke(_stats.FarWaterLine(frozen));
            foreach (var session in _sessionsByPlayer.Values)
            {
                VoxelGame.Core.World.ChunkPos? playerChunk = Simulation.TryGetPlayer(session.PlayerId, out var player)
                    ? VoxelGame.Core.World.VoxelMath.WorldToChunk(player.State.Position)
                    : null;
                Log?.Invoke(ServerStats.PlayerLine(session.Name, playerChunk,
                    session.Peer.Statistics.BytesSent - session.StatsBytesSent,
                    now - session.StatsSince, session.Peer.RoundTripTime,
                    session.Peer.GetPacketsCountInReliableQueue(0, ordered: true),
                    session.QueuedChunks.Count));
            }
        }
        // The baselines move on every due period, even unreported ones. Each written line then
        // covers only its own period.
        foreach (var session in _sessionsByPlayer.Values)
        {
            session.StatsBytesSent = session.Peer.Statistics.BytesSent;
            session.StatsSince = now;
        }
        _stats.Reset(now, frozen);
    }

    private readonly ChunkMaker _maker;
    private readonly Dictionary<ChunkPos, List<Session>> _askedBy = [];
    private readonly List<(Session Session, ChunkPos Chunk)> _chunksServed = [];
    private readonly List<IGameEvent> _chunkWater = [];
    /// <summary>
    /// This is kept apart from _writer because batch parts are copied out of it into _writer.
    /// </summary>
    private readonly PacketWriter _batchBody = new(4096);
    private readonly List<BatchPart> _batchParts = [];

    private void RunTick()
    {
        // This counts before the tick runs, so failed ticks advance the interval too.
        _ticksRun++;
        try
        {
            _save.Tick();
        }
        #pragma warning disable CA1031 // A tick that fails is reported and the server goes on serving
        catch (Exception exception) when (exception is not OutOfMemoryException)
        #pragma warning restore CA1031
        {
            FailedTicks++;
            _failuresSinceLog++;
            // After a line is written at tick 100, failures up to tick 3099 are only counted. The
            // next line can come at tick 3100, carrying the count.
            if (_ticksRun - _lastFailureLoggedAt < FailureLogIntervalTicks)
            {
                return;
            }
            var missed = _failuresSinceLog > 1 ? $" ({_failuresSinceLog} failed ticks since the last such line)" : "";
            Log?.Invoke($"A game tick failed{missed}; the server goes on: {exception}");
            _lastFailureLoggedAt = _ticksRun;
            _failuresSinceLog = 0;
        }
    }

    /// <summary>
    /// Saves the world and the players, if the world has a place to be saved to. False when
    /// writing failed.
    /// </summary>
    public bool Save()
    {
        // A world with nowhere to be written has nothing to fail, so this counts as success.
        if (_save.Store is null)
        {
            return true;
        }
        try
        {
            var changed = _save.Save();
            Log?.Invoke($"Saved the world to {_save.Store.Directory} ({changed} changed chunks, {PlayerCount} players) in {_save.LastSave}.");
            return true;
        }
        catch (IOException exception)
        {
            Log?.Invoke("Saving the world failed: " + exception.Message);
            return false;
        }
    }

    /// <summary>Saves, then stops listening and the chunk maker.</summary>
    public void Dispose()
    {
        Save();
        _manager.Stop();
        _maker.Dispose();
    }

    private void OnReceive(NetPeer peer, NetPacketReader packet, byte channel, DeliveryMethod deliveryMethod)
    {
        // A held copy rather than the reader's own buffer: LiteNetLib recycles that as soon
        // as this returns.
        var bytes = packet.GetRemainingBytesSegment();
        // Without a simulated delay, the message is handled here while the reader's buffer is
        // still valid, so no copy is made.
        if (SimulatedRoundTripMs > 0)
        {
            var held = new byte[bytes.Count];
            Array.Copy(bytes.Array!, bytes.Offset, held, 0, bytes.Count);
            _delayedIncoming.Enqueue(NextDueTime(ref _lastIncomingDue), peer, held);
            return;
        }
        Handle(peer, bytes);
    }

    private void Handle(NetPeer peer, ArraySegment<byte> bytes)
    {
        // Messages from a peer with no session, or one already kicked, are dropped. This includes
        // held messages whose peer has since left.
        if (!_sessions.TryGetValue(peer, out var session) || session.Kicked)
        {
            return;
        }

        object message;
        try
        {
            // Only a ProtocolException is turned into a kick; any other exception from reading
            // propagates out of the update.
            message = GameProtocol.Read(new PacketReader(bytes.Array!, bytes.Offset, bytes.Count));
        }
        catch (ProtocolException exception)
        {
            Kick(session, LocalText.Of("reject.invalid_data", LocalText.Literal(exception.Message)));
            return;
        }

        // Before joining, only a greeting is accepted. After joining, a greeting or anything else
        // that is neither a command nor a chunk request leads to a kick.
        switch (message, session.HasJoined)
        {
            case (HelloMessage hello, false):
                Join(session, hello);
                break;
            case (_, false):
                Kick(session, LocalText.Of("reject.expected_hello"));
                break;
            case (IPlayerCommand command, true):
                Simulation.Submit(session.PlayerId, command);
                break;
            case (ChunkRequestMessage request, true):
                QueueChunkRequest(session, request.Chunk);
                break;
            default:
                Kick(session, LocalText.Of("reject.unexpected_message", LocalText.Literal(message.GetType().Name)));
                break;
        }
    }

    private void OnConnectionRequest(ConnectionRequest request)
    {
        // Too many connections that have not joined yet, and further requests are refused.
        var connecting = 0;
        // Kicked sessions count until their disconnect arrives, because they stay in _sessions
        // until then.
        foreach (var session in _sessions.Values)
        {
            if (!session.HasJoined) connecting++;
        }
        if (connecting >= MaxConnectingClients)
        {
            request.Reject();
            return;
        }
        // A request with another key is not accepted and makes no session.
        if (request.AcceptIfKey("VoxelGame") is { } peer)
        {
            _sessions[peer] = new Session(peer, _clock.Elapsed.TotalSeconds);
        }
    }

    /// <summary>
    /// Queues a chunk a client asked for, unless its queue is full, the chunk is already
    /// queued, or it is too far from the player to have been asked for.
    /// </summary>
    private void QueueChunkRequest(Session session, ChunkPos chunk)
    {
        if (session.QueuedChunks.Count >= MaxQueuedChunkRequests || session.QueuedChunks.Contains(chunk))
        {
            return;
        }
        // A request is checked against where the player stands, so a forged one cannot
        // have chunks far away made and held.
        if (!Simulation.TryGetPlayer(session.PlayerId, out var player)) return;
        var near = VoxelGame.Core.World.VoxelMath.WorldToChunk(player.State.Position);
        // The bound is 16 squared, 256. A chunk at an offset of (16, 0) passes and one at (16, 1)
        // does not.
        if (chunk.SqrDistanceTo(near) > MaxChunkDistance * MaxChunkDistance) return;

        // The set and the queue are filled together. The set entry stays after the chunk is
        // dequeued for making and is cleared only when the chunk is sent. A repeat request while
        // the chunk is being made is therefore ignored.
        session.QueuedChunks.Add(chunk);
        session.ChunkQueue.Enqueue(chunk);
    }

    private void ServeChunkRequests(int perClient)
    {
        // With no ticks run this update, no requests leave the queues.
        if (perClient <= 0) return;
        foreach (var session in _sessionsByPlayer.Values)
        {
            for (var i = 0; i < perClient && session.ChunkQueue.Count > 0; i++)
            {
                var chunk = session.ChunkQueue.Dequeue();
                if (!_askedBy.TryGetValue(chunk, out var askers))
                {
                    _askedBy[chunk] = askers = [];
                }
                askers.Add(session);
                _maker.Request(chunk);
            }
        }
    }

    private void SendMadeChunks()
    {
        while (_maker.TryTake(out var chunk))
        {
            if (_askedBy.TryGetValue(chunk.Coordinate, out var askers))
            {
                // The entry is removed before sending, so a later request for the same chunk has
                // it made again.
                _askedBy.Remove(chunk.Coordinate);
                foreach (var session in askers)
                {
                    // A chunk goes only to the session that still holds that player id and has not
                    // been kicked. A session that left, or was replaced under the same id, gets
                    // nothing.
                    if (!session.Kicked && _sessionsByPlayer.TryGetValue(session.PlayerId, out var current)
                        && ReferenceEquals(current, session))
                    {
                        session.QueuedChunks.Remove(chunk.Coordinate);
                        SendTo(session, new ChunkDataEvent(chunk));
                        _chunksServed.Add((session, chunk.Coordinate));
                    }
                }
            }
        }
    }

    // Each chunk handed over this update is followed by the water events that belong to it,
    // sent to the client it went to.
    private void SendChunkWater()
    {
        foreach (var (session, chunk) in _chunksServed)
        {
            if (session.Kicked || !_sessionsByPlayer.ContainsKey(session.PlayerId))
            {
                continue;
            }
            _chunkWater.Clear();
            Simulation.AddChunkWater(chunk, _chunkWater);
            foreach (var water in _chunkWater)
            {
                SendTo(session, water);
            }
        }
        _chunksServed.Clear();
    }

    /// <summary>Drops the connections that have not greeted the server within the timeout.</summary>
    private void KickSilentConnections()
    {
        var now = _clock.Elapsed.TotalSeconds;
        _silentSessions.Clear();
        foreach (var session in _sessions.Values)
        {
            // Already kicked sessions are skipped, so a pending disconnect is not sent again on
            // each update.
            if (!session.HasJoined && !session.Kicked && now - session.ConnectedAt > HelloTimeoutSeconds)
            {
                _silentSessions.Add(session);
            }
        }
        foreach (var session in _silentSessions)
        {
            Kick(session, LocalText.Of("reject.no_hello"));
        }
    }

    private void Join(Session session, HelloMessage hello)
    {
        // The version is stored before it is checked, so even the protocol rejection can carry a
        // reason a newer client can show in its own language.
        session.ProtocolVersion = hello.ProtocolVersion;
        if (hello.ProtocolVersion != GameProtocol.Version)
        {
            Kick(session, LocalText.Of("reject.protocol", LocalText.Number(hello.ProtocolVersion), LocalText.Number(GameProtocol.Version)));
            return;
        }
        if (!GameProtocol.IsValidPlayerName(hello.PlayerName))
        {
            Kick(session, LocalText.Of("reject.invalid_name", LocalText.Number(GameProtocol.MaxPlayerNameLength)));
            return;
        }
        // A name already in use is refused. Ordinal rather than current culture, which
        // would fold differently under Turkish.
        foreach (var other in _sessionsByPlayer.Values)
        {
            // Names that differ only in case clash, so "Bob" is refused while "BOB" is playing.
            if (string.Equals(other.Name, hello.PlayerName, StringComparison.OrdinalIgnoreCase))
            {
                Kick(session, LocalText.Of("reject.name_taken", LocalText.Literal(hello.PlayerName)));
                return;
            }
        }
        PlayerEntity player;
        try
        {
            // A saved character is read back from the save.
            player = _save.AddPlayer(hello.PlayerName, _spawnX, _spawnZ);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Log?.Invoke("The saved data of '" + hello.PlayerName + "' cannot be read: " + exception.Message);
            Kick(session, LocalText.Of("reject.unreadable_player"));
            return;
        }
        // Setting a nonzero PlayerId is what makes HasJoined true. From here the session counts as
        // a player rather than a connection.
        session.PlayerId = player.Id;
        session.Name = hello.PlayerName;
        session.StatsSince = _clock.Elapsed.TotalSeconds;
        // Add throws if another session already holds this id.
        _sessionsByPlayer.Add(player.Id, session);

        // The welcome is sent before the snapshot. The ordered channel keeps that order at the
        // client.
        _writer.Reset();
        GameProtocol.WriteWelcome(_writer, player.Id, Simulation.CurrentTick, Simulation.World.Terrain, player.Mode, Simulation.Rules, Simulation.Movement);
        SendWritten(session.Peer);

        // What is already under way in the world is sent right after the welcome, so a
        // player who joins late sees it as it stands.
        var snapshot = new List<IGameEvent>();
        Simulation.AddJoinSnapshot(player.Id, snapshot);
        if (snapshot.Count > 0)
        {
            _writer.Reset();
            GameProtocol.WriteEventBatchHeader(_writer, snapshot.Count);
            foreach (var gameEvent in snapshot)
            {
                GameProtocol.WriteEventBody(_writer, gameEvent);
            }
            SendWritten(session.Peer);
        }

        Log?.Invoke($"Player {player.Id} '{session.Name}' joined from {session.Peer}.");
    }

    private void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        // A connection that never joined has nothing in the player map or the save to remove.
        if (!_sessions.Remove(peer, out var session) || !session.HasJoined)
        {
            return;
        }
        _sessionsByPlayer.Remove(session.PlayerId);
        _save.RemovePlayer(session.PlayerId);
        Log?.Invoke($"Player {session.PlayerId} '{session.Name}' left ({info.Reason}).");
    }

    private void Kick(Session session, LocalText reason)
    {
        // This is set first, so Handle ignores anything more from the peer and no chunk is sent to
        // it while the disconnect is under way.
        session.Kicked = true;
        var text = English.Translate(reason);
        Log?.Invoke($"Disconnecting {session.Peer}: {text}");
        _writer.Reset();
        // The English sentence always goes along; a client new enough also gets the reason
        // itself, to show in its own language.
        GameProtocol.WriteRejected(_writer, text, session.ProtocolVersion >= GameProtocol.FirstVersionWithRejectedText ? reason : null);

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

        // Each event is serialized once for the whole frame, with an offset and length and
        // what is needed to decide which players get it.
        _batchBody.Reset();
        _batchParts.Clear();
        foreach (var gameEvent in _events)
        {
            if (gameEvent is ChatMessageEvent chat)
            {
                LogChat(chat);
            }
            // A recipient of zero means every player. An event for a player who is no longer
            // joined is dropped before it is written, although a chat message is logged first
            // either way.
            var recipient = GameEventRouting.RecipientOf(gameEvent);
            if (recipient != 0 && !_sessionsByPlayer.ContainsKey(recipient))
            {
                continue;
            }
            var near = GameEventRouting.TryGetChunk(gameEvent, out var chunk);
            var start = _batchBody.Length;
            GameProtocol.WriteEventBody(_batchBody, gameEvent);
            _batchParts.Add(new BatchPart(recipient, start, _batchBody.Length - start, near, chunk));
        }

        foreach (var session in _sessionsByPlayer.Values)
        {
            var playerChunk = Simulation.TryGetPlayer(session.PlayerId, out var player)
                ? VoxelGame.Core.World.VoxelMath.WorldToChunk(player.State.Position)
                : new VoxelGame.Core.World.ChunkPos(int.MinValue / 4, int.MinValue / 4);
            // The batch header needs the count before the bodies, so the parts are walked twice
            // with the same test.
            var count = 0;
            foreach (var part in _batchParts)
            {
                if (part.IsFor(session.PlayerId, playerChunk))
                {
                    count++;
                }
            }
            if (count == 0)
            {
                continue;
            }
            _writer.Reset();
            GameProtocol.WriteEventBatchHeader(_writer, count);
            foreach (var part in _batchParts)
            {
                if (part.IsFor(session.PlayerId, playerChunk))
                {
                    _writer.WriteBytes(_batchBody.Buffer, part.Start, part.Length);
                }
            }
            SendWritten(session.Peer);
        }
    }

    private readonly struct BatchPart
    {
        public BatchPart(int recipient, int start, int length, bool near, ChunkPos chunk)
        {
            (Recipient, Start, Length, Near, Chunk) = (recipient, start, length, near, chunk);
        }

        public int Recipient { get; }
        public int Start { get; }
        public int Length { get; }
        public bool Near { get; }
        public ChunkPos Chunk { get; }

        public bool IsFor(int playerId, ChunkPos playerChunk)
        {
            if (Recipient != 0 && Recipient != playerId)
            {
                return false;
            }
            // Events tied to a chunk go only to players within 17 chunks, compared as 289 against
            // SqrDistanceTo. Events without a chunk pass on the recipient test alone.
            return !Near || Chunk.SqrDistanceTo(playerChunk) <= NewsChunkDistance * NewsChunkDistance;
        }
    }

    /// <summary>Loaded once: it is what every log line about a rejection or a chat message is written in.</summary>
    public static Language English { get; } = LoadEnglish();

    private static Language LoadEnglish()
    {
        // The resource is read when the type is first initialized, so a build without it fails
        // before any server is made.
        using var stream = typeof(GameServer).Assembly.GetManifestResourceStream("Languages.en.txt")
            ?? throw new InvalidOperationException("The server is built without its English language file.");
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return Language.Parse("en", reader.ReadToEnd(), fallback: null);
    }

    private void LogChat(ChatMessageEvent chat)
    {
        // A player's message is logged as said; a notice from the server is logged in
        // English, with the player it went to if it went to one.
        if (!chat.IsFromServer) Log?.Invoke("[Chat] " + chat.SenderName + ": " + chat.Text);
        else if (_sessionsByPlayer.TryGetValue(chat.RecipientId, out var recipient)) Log?.Invoke("[Chat] to " + recipient.Name + ": " + English.Translate(chat.Notice));
        else Log?.Invoke("[Chat] " + English.Translate(chat.Notice));
    }

    /// <summary>How many messages have been handed over for sending.</summary>
    public long SentMessageCount { get; private set; }

    private void SendTo(Session session, IGameEvent gameEvent)
    {
        _writer.Reset();
        GameProtocol.WriteEvent(_writer, gameEvent);
        SendWritten(session.Peer);
    }

    private void SendWritten(NetPeer peer)
    {
        SentMessageCount++;
        // Reliable ordered: a respawn teleport must never lose to a stale movement snapshot.
        if (SimulatedRoundTripMs > 0)
        {
            // The writer is reused by the next send, so a held message needs its own copy.
            _delayedOutgoing.Enqueue(NextDueTime(ref _lastOutgoingDue), peer, _writer.ToArray());
            return;
        }
        peer.Send(_writer.Buffer, 0, _writer.Length, DeliveryMethod.ReliableOrdered);
    }

    private void FlushDelayedMessages()
    {
        var now = _clock.Elapsed.TotalMilliseconds;
        while (_delayedIncoming.TryDequeueDue(now, out var peer, out var bytes))
        {
            Handle(peer, new ArraySegment<byte>(bytes));
        }
        while (_delayedOutgoing.TryDequeueDue(now, out var peer, out var bytes))
        {
            // A peer that disconnected while its message was held is skipped.
            if (peer.ConnectionState == ConnectionState.Connected)
            {
                peer.Send(bytes, DeliveryMethod.ReliableOrdered);
            }
        }
    }

    /// <summary>
    /// Each leg is half the round trip plus or minus half the jitter. With a round trip of 100 and
    /// jitter of 20, a leg falls between 40 and 60 ms. A jitter larger than the round trip could
    /// make the leg negative, so it is floored at zero.
    /// </summary>
    private double NextDueTime(ref double lastDue)
    {
        var leg = SimulatedRoundTripMs / 2.0
            + ((_random.NextDouble() * 2.0) - 1.0) * SimulatedJitterMs / 2.0;
        // Hand-out order should be delivery order; jitter widens the round trip without
        // reordering messages.
        var due = Math.Max(lastDue, _clock.Elapsed.TotalMilliseconds + Math.Max(0, leg));
        lastDue = due;
        return due;
    }

    /// <summary>Messages held back until their due time, in the order they were held.</summary>
    private sealed class DelayQueue
    {
        private readonly Queue<(double Due, NetPeer Peer, byte[] Bytes)> _queue = new();

        public void Enqueue(double due, NetPeer peer, byte[] bytes)
        {
            _queue.Enqueue((due, peer, bytes));
        }

        public bool TryDequeueDue(double now, out NetPeer peer, out byte[] bytes)
        {
            // Only the head is checked. This is enough because NextDueTime hands out due times
            // that never decrease.
            if (_queue.Count > 0 && _queue.Peek().Due <= now)
            {
                var held = _queue.Dequeue();
                peer = held.Peer;
                bytes = held.Bytes;
                return true;
            }
            peer = null!;
            bytes = null!;
            return false;
        }
    }

    /// <summary>
    /// One connection's standing with the server.
    /// </summary>
    private sealed class Session
    {
        public Session(NetPeer peer, double connectedAt)
        {
            Peer = peer;
            ConnectedAt = connectedAt;
        }

        public NetPeer Peer { get; }

        /// <summary>The clock's reading when the connection was accepted.</summary>
        public double ConnectedAt { get; }

        /// <summary>Zero until the player has joined.</summary>
        public int PlayerId { get; set; }

        public bool HasJoined => PlayerId != 0;

        /// <summary>The name the player joined with, so the log can name this player.</summary>
        public string Name { get; set; } = string.Empty;

        public int ProtocolVersion { get; set; }

        public bool Kicked { get; set; }

        /// <summary>
        /// What the peer had sent when this period was last printed, so one period's bytes
        /// can be found.
        /// </summary>
        public long StatsBytesSent { get; set; }

        /// <summary>The instant that reading was taken.</summary>
        public double StatsSince { get; set; }

        public Queue<ChunkPos> ChunkQueue { get; } = new();

        /// <summary>
        /// The chunks asked for and not yet sent, so a chunk is queued once until the answer
        /// goes out.
        /// </summary>
        public HashSet<ChunkPos> QueuedChunks { get; } = [];
    }
}
