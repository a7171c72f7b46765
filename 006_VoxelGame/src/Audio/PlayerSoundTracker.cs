using System;
using VoxelGame.Core.Physics;
using CNumerics = System.Numerics;

namespace VoxelGame.Audio
{
    /// <summary>Where a player's feet are heard to have stepped, from the player's state reports.</summary>
    /// <remarks>
    /// The tracker walks the horizontal distance the reported positions cover, a stride at a time, and sounds a landing
    /// from the speed of the fall before it. A move between reports longer than <see cref="TeleportDistance"/> sounds nothing.
    /// </remarks>
    public sealed class PlayerSoundTracker
    {
        /// <summary>A walking player's stride: the distance walked between two steps heard.</summary>
        public const float StrideLength = 1.8f;
        /// <summary>The fall speed, in blocks a second, from which landing is sounded at all.</summary>
        public const float LandSpeed = 6f;
        /// <summary>A move between reports longer than this is a teleport, not a step.</summary>
        public const float TeleportDistance = 4f;

        private CNumerics.Vector3 _last;
        private bool _hasState;
        private float _walked;
        private bool _wasGrounded;
        private float _fallSpeed;

        /// <param name="hardLandSpeed">The fall speed, in blocks a second, from which a landing hurts: <see cref="FallSpeedOf"/> of the safe fall height.</param>
        public PlayerSoundTracker(float hardLandSpeed) => HardLandSpeed = hardLandSpeed;

        /// <summary>From which a landing hurts, used to pick which landing is heard.</summary>
        public float HardLandSpeed { get; }

        /// <summary>The speed a fall of the given height reaches at impact: <c>sqrt(2*g*blocks)</c>.</summary>
        public static float FallSpeedOf(float blocks, float gravity) => (float)Math.Sqrt(2.0 * Math.Abs(gravity) * Math.Max(0f, blocks));

        /// <summary>Feeds the player's latest state in (whenever it is reported) and returns what their feet did.</summary>
        public Footfall Advance(PlayerState state)
        {
            var position = state.Position;
            if (!_hasState)
            {
                Remember(state, position);
                // With a stride of 1.8, this puts the first step 0.72 blocks of walking away.
                _walked = 1.08f; // the first report sounds nothing: someone joining is already standing somewhere
                return Footfall.None;
            }
            var moved = position - _last;
            // Remember also takes the grounding from this report, so a teleport onto the ground
            // sounds no landing.
            if (moved.Length() > TeleportDistance)
            {
                Remember(state, position);
                _fallSpeed = 0f; // a teleport starts no fall
                return Footfall.None;
            }

            var grounded = state.IsGrounded && !state.IsFlying;
            var heard = Footfall.None;
            if (!grounded)
            {
                // The fastest downward speed of the fall is kept. Flying drops it, so flying down
                // to the ground sounds no landing.
                _fallSpeed = state.IsFlying ? 0f : Math.Max(_fallSpeed, -state.Velocity.Y);
            }
            else if (!_wasGrounded)
            {
                // HardLand is tried first, so it wins wherever HardLandSpeed is below LandSpeed.
                if (_fallSpeed >= HardLandSpeed) heard = Footfall.HardLand;
                else if (_fallSpeed >= LandSpeed) heard = Footfall.Land;
                _fallSpeed = 0f;
                // After a landing, the next step needs a whole stride.
                _walked = 0f;
            }
            else
            {
                var walked = new CNumerics.Vector2(moved.X, moved.Z).Length();
                if (walked < 0.001f)
                {
                    // Standing still primes the next step to come after 0.72 blocks rather than up
                    // to a full stride.
                    _walked = Math.Max(_walked, 1.08f);
                }
                else
                {
                    _walked += walked;
                    if (_walked >= StrideLength)
                    {
                        // The remainder carries over. One report sounds at most one step, however
                        // far it moved within TeleportDistance.
                        _walked -= StrideLength;
                        heard = Footfall.Step;
                    }
                }
            }

            Remember(state, position);
            return heard;
        }

        private void Remember(PlayerState state, CNumerics.Vector3 position)
        {
            _hasState = true;
            _last = position;
            _wasGrounded = state.IsGrounded && !state.IsFlying;
        }
    }
}
