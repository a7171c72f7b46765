/*
 * Wraps a LiteNetLib client link to a game server, with PollEvents driving every callback on the
 * caller's thread. Connect opens the socket and starts the transport handshake, and
 * OnTransportConnected answers with a hello carrying the player name. The session counts as
 * connected only once a WelcomeMessage fills in the player id, mode, terrain, rules and movement
 * and raises Connected. From then on, incoming events, single or batched, pass through Deliver to
 * EventReceived, while Send and RequestChunk serialize through one shared writer. Protocol errors
 * and rejections go through Fail, which raises Disconnected itself so the later transport callback
 * stays silent.
 */
using System;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Protocol;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using LiteNetLib;
using LiteNetLib.Layers;
using LiteNetLib.Utils;

namespace VoxelGame.Net;

/// <summary>Client-side network adapter: packets in, simulation events out.</summary>
public sealed class NetworkGameClient : IGameConnection, IDisposable
{
    private readonly NetManager _manager;
    private readonly string _playerName;
    private NetPeer? _server;
    private bool _disposed;
    private bool _failed;
    /// <summary>
    /// Shared by every outgoing packet: each sender resets it and fills it completely before
    /// SendToServer, so only one packet is built at a time.
    /// </summary>
    private readonly PacketWriter _writer = new(256);

    /// <summary>Rules the server enforces.</summary>
    public GameRules Rules { get; private set; } = GameRules.Default;

    /// <summary>Movement constants the server moves the player with.</summary>
    public PlayerMovementSettings Movement { get; private set; } = PlayerMovementSettings.Default;

    public NetworkGameClient(string playerName = "Player",
        int timeoutMs = NetworkSettings.DisconnectTimeoutMs)
    {
        // A zero or negative timeout would also make the reconnect delay zero and the attempt
        // count a division by zero.
        if (timeoutMs < 1) throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        // Connection attempts are spaced in LiteNetLib's 500 ms reconnect steps.
        var reconnectDelayMs = Math.Min(500, timeoutMs);
        _playerName = playerName ?? string.Empty;
        var listener = new EventBasedNetListener();
        listener.PeerConnectedEvent += OnTransportConnected;
        listener.PeerDisconnectedEvent += OnTransportDisconnected;
        listener.NetworkReceiveEvent += OnReceive;
        // With the default 5000 ms the delay is 500 ms and attempts are 5000 / 500 = 10; with 300
        // ms the delay is 300 ms and attempts are 1, so the whole attempt stays within the
        // timeout.
        _manager = new NetManager(listener)
        {
            AutoRecycle = true,
            DisconnectTimeout = timeoutMs,
            ReconnectDelay = reconnectDelayMs,
            MaxConnectAttempts = Math.Max(1, timeoutMs / reconnectDelayMs)
        };
    }

    public event Action? Connected;
    public event Action<LocalText>? Disconnected;
    public event Action<IGameEvent>? EventReceived;

    public bool IsConnected { get; private set; }
    public int LocalPlayerId { get; private set; }
    public GameMode LocalPlayerMode { get; private set; }

    /// <summary>Welcome handshake fields.</summary>
    public TerrainSettings Terrain { get; private set; }

    /// <summary>Block types: the compiled-in registry.</summary>
    public GameContent Content => GameContent.Default;

    /// <summary>Last LiteNetLib round-trip in ms; -1 while not connected.</summary>
    public int PingMs => _server?.Ping ?? -1;

    // ---- Connection ----

    public void Connect(string host, int port)
    {
        ThrowIfDisposed();
        if (_manager.IsRunning)
            throw new InvalidOperationException("The client is already connecting or connected.");
        // Start returns false when the socket cannot be bound, and the peer callbacks never fire.
        if (!_manager.Start())
            throw new InvalidOperationException("Could not open a UDP socket.");
        // The key must match the server's, since datagrams with any other key are dropped.
        _manager.Connect(host, port, NetworkSettings.ConnectionKey);
    }

    /// <summary>Receives datagrams; fires Connected/Disconnected/EventReceived on the calling thread.</summary>
    public void PollEvents()
    {
        // After Dispose nothing is polled, so no event fires once the client is disposed.
        if (!_disposed) _manager.PollEvents();
    }

    // ---- IGameConnection ----

    public void Send(IPlayerCommand command)
    {
        if (!IsConnected) return;  // dropped: the server would not accept it yet
        _writer.Reset();
        GameProtocol.WriteCommand(_writer, command);
        SendToServer();
    }

    public void RequestChunk(ChunkPos chunk)
    {
        if (!IsConnected) return;
        _writer.Reset();
        GameProtocol.WriteChunkRequest(_writer, chunk);
        SendToServer();
    }

    public void Disconnect()
    {
        // Disconnected is raised later, from PollEvents, through OnTransportDisconnected rather
        // than here.
        if (_server is { } server) _manager.DisconnectPeer(server);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        IsConnected = false;
        // IsConnected is cleared first so a send racing with disposal is dropped by its guard.
        _manager.Stop();
    }

    // ---- Transport ----

    private void OnTransportConnected(NetPeer peer)
    {
        // IsConnected stays false here; Send and RequestChunk keep dropping packets until the
        // Welcome arrives.
        _server = peer;
        _writer.Reset();
        GameProtocol.WriteHello(_writer, _playerName);
        SendToServer();
    }

    private void OnTransportDisconnected(NetPeer peer,
        DisconnectInfo info)
    {
        // Captured before clearing so the report can tell a lost session from a connection that
        // never completed.
        var wasConnected = IsConnected;
        IsConnected = false;
        _server = null;
        // Fail has already raised Disconnected and cleared _server, so this transport callback
        // adds nothing.
        if (_failed) return;  // our own disconnect; reason already reported
        var reason = ReadRejectionReason(info);
        if (reason is not null)
            Disconnected?.Invoke(LocalText.Of(
                "disconnect.server_closed", reason));
        else
            Disconnected?.Invoke(LocalText.Of(
                wasConnected ? "disconnect.lost" : "disconnect.could_not_connect",
                LocalText.Literal(info.Reason.ToString())));
    }

    /// <summary>LiteNetLib reports the raw disconnect datagram, including our rejection reason.</summary>
    private static LocalText? ReadRejectionReason(DisconnectInfo info)
    {
        // Only a remote close with a non-empty payload can carry a RejectedMessage; every other
        // reason falls back to the generic text.
        if (info.Reason != DisconnectReason.RemoteConnectionClose ||
            info.AdditionalData is not { AvailableBytes: var available } || available == 0)
            return null;
        try
        {
            var bytes = info.AdditionalData.GetRemainingBytesSegment();
            return GameProtocol.Read(new PacketReader(bytes.Array!, bytes.Offset, bytes.Count))
                is RejectedMessage { Text: var text } ? text : null;
        }
        catch (ProtocolException)
        {
            return null;  // the datagram was not one of ours
        }
    }

    private void OnReceive(NetPeer peer, NetPacketReader packet,
        byte channel, DeliveryMethod deliveryMethod)
    {
        // The reader wraps the packet's own buffer, so parsing must finish inside this callback.
        var bytes = packet.GetRemainingBytesSegment();
        object message;
        try
        {
            message = GameProtocol.Read(new PacketReader(bytes.Array!, bytes.Offset, bytes.Count));
        }
        catch (ProtocolException e)
        {
            Fail(LocalText.Of(
                "disconnect.invalid_data",
                LocalText.Literal(e.Message)));
            return;
        }
        switch (message)
        {
            // A Welcome is only applied before the session starts; a later one is not re-applied.
            case WelcomeMessage welcome when !IsConnected:
                LocalPlayerId = welcome.PlayerId;
                LocalPlayerMode = welcome.Mode;
                Terrain = welcome.Terrain;
                Rules = welcome.Rules;
                Movement = welcome.Movement;
                IsConnected = true;
                Connected?.Invoke();
                break;
            case RejectedMessage rejected:
                Fail(LocalText.Of(
                    "disconnect.refused", rejected.Text));
                break;
            // Events arriving before the Welcome match no case and end in the default branch,
            // failing the connection.
            case IGameEvent gameEvent when IsConnected:
                Deliver(gameEvent);
                break;
            case EventBatchMessage batch when IsConnected:
                foreach (var gameEvent in batch.Events)
                {
                    // A handler may call Fail or Dispose, which clear IsConnected; the rest of the
                    // batch is then dropped.
                    if (!IsConnected) return;
                    Deliver(gameEvent);
                }
                break;
            default:
                Fail(LocalText.Of(
                    "disconnect.unexpected", LocalText.Literal(message.GetType().Name)));
                break;
        }
    }

    /// <summary>Maintains the local mode mirror.</summary>
    private void Deliver(IGameEvent gameEvent)
    {
        // Updated before subscribers run, so they already see the new local mode.
        if (gameEvent is GameModeEvent modeEvent && modeEvent.PlayerId == LocalPlayerId)
            LocalPlayerMode = modeEvent.Mode;
        EventReceived?.Invoke(gameEvent);
    }

    private void Fail(LocalText reason)
    {
        // Guards against reporting twice, for example when a batch event and a later packet both
        // fail.
        if (_failed) return;
        _failed = true;
        IsConnected = false;
        // The resulting transport disconnect returns early because _failed is already set.
        if (_server is not null) _manager.DisconnectPeer(_server);
        _server = null;
        Disconnected?.Invoke(reason);
    }

    /// <summary>
    /// With no server peer nothing is sent; ReliableOrdered keeps commands in the order they were
    /// written.
    /// </summary>
    private void SendToServer() =>
        _server?.Send(_writer.Buffer, 0, _writer.Length, DeliveryMethod.ReliableOrdered);

    private void ThrowIfDisposed()
    {
        // Only Connect checks this; the other public members are no-ops after disposal.
        if (_disposed) throw new ObjectDisposedException(nameof(NetworkGameClient));
    }
}
