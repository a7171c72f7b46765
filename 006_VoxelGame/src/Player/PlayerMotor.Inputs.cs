using UnityEngine;

using VoxelGame.Core.Client;
using VoxelGame.Core.Physics;

namespace VoxelGame.Player
{
    public sealed partial class PlayerMotor
    {
        /// <summary>
        /// The upper bound on inputs sent in one rendered frame — small on purpose.
        /// </summary>
        public const int MaxInputsPerFrame = 5;

        /// <summary>
        /// Latched from input presses and cleared once a tick has sent them.
        /// </summary>
        private bool _jumpQueued;
        private bool _toggleFlyQueued;
    }
}
