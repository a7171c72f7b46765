using UnityEngine;

using VoxelGame.Core.Simulation;

namespace VoxelGame.Networking
{
    /// <summary>
    /// A MonoBehaviour that handles events from a game connection
    /// </summary>
    public abstract partial class GameConnectionListener : MonoBehaviour
    {
        private IGameConnection _connection;

        /// <summary>
        /// Called for each event raised by the connection currently assigned to Connection.
        /// </summary>
        protected abstract void OnGameEvent(IGameEvent gameEvent);
    }
}
