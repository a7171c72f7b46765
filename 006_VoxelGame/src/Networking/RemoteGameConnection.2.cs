/*
 * Wraps a NetworkGameClient as an IGameConnection. Connect creates the client once and forwards
 * its Connected, Disconnected and EventReceived events to this component's own events. Update
 * calls PollEvents every frame, so those events reach subscribers on Unity's main thread.
 * OnDestroy disposes the client and clears it. Before Connect, the properties fall back to
 * defaults (player id 0, ping -1, default content, rules and movement, Survival), and Send and
 * RequestChunk do nothing.
 */
using System;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Net;
using UnityEngine;
using IGameEvent = VoxelGame.Core.Simulation.IGameEvent;
using IPlayerCommand = VoxelGame.Core.Simulation.IPlayerCommand;

namespace VoxelGame.Networking
{
    /// <summary>Implements IGameConnection for a remote server: connects, relays commands and events, and polls the events on the main thread.</summary>
    [DisallowMultipleComponent]
    public sealed class RemoteGameConnection : MonoBehaviour, IGameConnection
    {
        private NetworkGameClient _client;

        // --- IGameConnection ---
        public event Action Connected;
        public event Action<LocalText> Disconnected;
        public event Action<IGameEvent> EventReceived;

        public bool IsConnected => _client != null && _client.IsConnected;
        public int LocalPlayerId => _client?.LocalPlayerId ?? 0;
        public TerrainSettings Terrain => _client?.Terrain;
        public GameContent Content => _client != null ? _client.Content : GameContent.Default;
        public GameRules Rules => _client != null ? _client.Rules : GameRules.Default;
        public PlayerMovementSettings Movement => _client != null ? _client.Movement : PlayerMovementSettings.Default;
        public GameMode LocalPlayerMode => _client != null ? _client.LocalPlayerMode : GameMode.Survival;
        public int PingMs => _client?.PingMs ?? -1;

        /// <summary>
        /// Read only when Connect creates the client, so changing it afterwards does not affect a
        /// connection already started.
        /// </summary>
        public int TimeoutMs { get; set; } = 5000;

        /// <summary>Starts connecting; throws if a connection was already started.</summary>
        public void Connect(string host, int port, string playerName)
        {
            // _client is cleared only in OnDestroy, so a second Connect on the same component
            // throws even after a disconnect.
            if (_client != null)
                throw new InvalidOperationException("Already connecting or connected.");

            _client = new NetworkGameClient(playerName, TimeoutMs);
            // Each lambda reads the event field when it fires, so handlers added after Connect are
            // still reached.
            _client.Connected += () => Connected?.Invoke();
            _client.Disconnected += reason => Disconnected?.Invoke(reason);
            _client.EventReceived += gameEvent => EventReceived?.Invoke(gameEvent);

            _client.Connect(host, port);
        }

        public void Send(IPlayerCommand command)
        {
            _client?.Send(command);
        }

        public void RequestChunk(ChunkPos chunk)
        {
            _client?.RequestChunk(chunk);
        }

        private void Update()
        {
            // Client events are dispatched here, on the main thread.
            _client?.PollEvents();
        }

        private void OnDestroy()
        {
            _client?.Dispose();
            _client = null;
        }
    }
}
