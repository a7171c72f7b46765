/*
 * Keeps OnGameEvent subscribed only to the current connection's EventReceived, unhooking the
 * previous connection whenever another is assigned or the listener is destroyed.
 */
using UnityEngine;

using VoxelGame.Core.Simulation;

namespace VoxelGame.Networking
{
    public abstract partial class GameConnectionListener
    {
        public IGameConnection Connection
        {
            get => _connection;
            set
            {
                if (_connection != null) _connection.EventReceived -= OnGameEvent;
                _connection = value;
                if (_connection != null) _connection.EventReceived += OnGameEvent;
            }
        }

        /// <summary>
        /// Clearing through the property unhooks the handler, so a connection that outlives this
        /// component stops calling it.
        /// </summary>
        protected virtual void OnDestroy() => Connection = null;
    }
}
