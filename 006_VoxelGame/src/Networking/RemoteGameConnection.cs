/*
 * Connects to a server through a NetworkGameClient created by Connect and polled once per frame in
 * Update. The client's Connected, Disconnected and EventReceived are relayed through this
 * component's own events. Before Connect and after destroy, every property falls back to a
 * default: not connected, player id 0, default content, rules and movement, and a ping of -1.
 */
using System;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Net;
using UnityEngine;

namespace VoxelGame.Networking
{
    /// <summary>A connection to a server over the network.</summary>
    [DisallowMultipleComponent]
    public sealed class RemoteGameConnection : MonoBehaviour, IGameConnection
    {
        /// <summary>
        /// Null until Connect, and set back to null in OnDestroy.
        /// </summary>
        private NetworkGameClient? _client;

        /// <summary>How long the connection may take to answer before giving up, in milliseconds.</summary>
        public int TimeoutMs { get; set; } = NetworkSettings.DisconnectTimeoutMs;

        /// <inheritdoc />
        public event Action? Connected;
        /// <inheritdoc />
        public event Action<LocalText>? Disconnected;
        /// <inheritdoc />
        public event Action<IGameEvent>? EventReceived;

        /// <inheritdoc />
        public bool IsConnected => _client != null && _client.IsConnected;
        /// <inheritdoc />
        public int LocalPlayerId => _client?.LocalPlayerId ?? 0;
        /// <inheritdoc />
        public TerrainSettings? Terrain => _client?.Terrain;
        /// <inheritdoc />
        public GameContent Content => _client?.Content ?? GameContent.Default;
        /// <inheritdoc />
        public GameRules Rules => _client?.Rules ?? GameRules.Default;
        /// <inheritdoc />
        public PlayerMovementSettings Movement => _client?.Movement ?? PlayerMovementSettings.Default;
        /// <inheritdoc />
        public GameMode LocalPlayerMode => _client?.LocalPlayerMode ?? default;
        /// <inheritdoc />
        public int PingMs => _client?.PingMs ?? -1;

        /// <inheritdoc />
        public void Connect(string host, int port, string playerName)
        {
            // Because _client is cleared only in OnDestroy, a second Connect on the same component
            // throws, even after a disconnect.
            if (_client != null) throw new InvalidOperationException("Already connecting or connected.");
            // TimeoutMs is read here, so it has to be set before Connect.
            _client = new NetworkGameClient(playerName, TimeoutMs);
            _client.Connected += () => Connected?.Invoke();
            _client.Disconnected += reason => Disconnected?.Invoke(reason);
            _client.EventReceived += e => EventReceived?.Invoke(e);
            // The handlers are attached before connecting, so no early event from the client is
            // missed.
            _client.Connect(host, port);
        }

        /// <inheritdoc />
        public void Send(IPlayerCommand command) => _client?.Send(command);

        /// <inheritdoc />
        public void RequestChunk(ChunkPos chunk) => _client?.RequestChunk(chunk);

        /// <summary>
        /// The client is polled once per frame.
        /// </summary>
        private void Update() => _client?.PollEvents();

        private void OnDestroy()
        {
            _client?.Dispose();
            // Clearing the field turns later Send and RequestChunk calls into no-ops, and the
            // properties go back to their defaults.
            _client = null;
        }
    }
}
