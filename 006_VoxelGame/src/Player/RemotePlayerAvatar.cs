using System;

using UnityEngine;

using VoxelGame.Core.Client;
using VoxelGame.Core.Items;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;
using VoxelGame.World;

namespace VoxelGame.Player
{
    /// <summary>
    /// A visual-only avatar for another player: smooth, but never simulated.
    /// </summary>
    /// <remarks>
    /// The server owns avatar state and the local client owns its own player. This component only receives
    /// snapshots and displays interpolated transforms and animation state.
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class RemotePlayerAvatar : MonoBehaviour, ICharacterMotion
    {
        [SerializeField, Min(0f)]
        [Tooltip("Turning speed towards the movement direction, in degrees per second.")]
        private float _turnSpeed = 720f;

        [SerializeField, Min(0f)]
        [Tooltip("How far behind the newest server state playback runs, in ticks. More = smoother, later.")]
        private float _interpolationDelayTicks = 3f;

        private StateInterpolator _interpolator;
        private PlayerState _shown;

        // Where another player is digging, as shown on this client's screen.
        private BlockHighlight _miningHighlight;
        private TickProgress _mining;

        // The hands of this avatar's character model.
        // Cached: it is looked up on every frame and every placement.
        private CharacterHands _hands;

        /// <summary>The connection id of this visual player. Zero until initialized.</summary>
        public int PlayerId { get; private set; }

        /// <summary>The displayed name. Empty until the server has told this client what it is.</summary>
        public string PlayerName { get; private set; } = string.Empty;

        /// <summary>The floating name above this player's head, once the server has sent one.</summary>
        public PlayerNameTag NameTag { get; private set; }

        /// <summary>Horizontal speed, for animation.</summary>
        public float HorizontalSpeed => _shown.HorizontalSpeed;

        /// <summary>The horizontal walking speed in m/s — how fast the character moves, to wind its feet.</summary>
        public float WalkSpeed { get; private set; }

        /// <summary>True when the displayed state is grounded.</summary>
        public bool IsGrounded => _shown.IsGrounded;

        /// <summary>Vertical speed, for animation.</summary>
        public float VerticalSpeed => _shown.Velocity.Y;

        /// <summary>Creates this visual player's interpolation buffer from authoritative data.</summary>
        public void Initialize(int playerId, string playerName, PlayerState state, PlayerMovementSettings movement)
        {
            // Throws before any field changes, so a failed call leaves the avatar as it was.
            if (movement == null) throw new ArgumentNullException(nameof(movement));

            PlayerId = playerId;
            // A null name is stored as empty and gets neither a label nor a tag.
            PlayerName = playerName ?? string.Empty;
            WalkSpeed = movement.WalkSpeed;
            name = PlayerName.Length > 0 ? $"Remote Player {playerId} ({PlayerName})" : $"Remote Player {playerId}";

            // The tag is built once, and only when there is a name to show.
            if (NameTag == null && PlayerName.Length > 0)
            {
                NameTag = PlayerNameTag.Create(transform, PlayerName, movement.Height);
            }
            // A fresh buffer drops any states buffered before a repeated Initialize.
            _interpolator = new StateInterpolator(_interpolationDelayTicks);
            _shown = state;
            // Drawn at the given state at once, with no interpolation from the prefab's position.
            transform.position = state.Position.ToUnity();
        }

        /// <summary>Adds an authoritative state at the given server tick.</summary>
        public void ReceiveState(long tick, PlayerState state) => _interpolator?.Add(tick, state);

        /// <summary>
        /// The character model's hands, found once and remembered.
        /// </summary>
        public CharacterHands Hands => _hands != null ? _hands : _hands = GetComponent<CharacterHands>();

        /// <summary>What the server says this player is holding.</summary>
        public ItemId HeldItem { get; private set; }

        /// <summary>Holds an item in this avatar's hands — what the server reports.</summary>
        public void ShowHeldItem(ItemId item)
        {
            HeldItem = item;
            // The model may have no hands. The item is still recorded.
            if (Hands != null) Hands.Hold(item);
        }

        /// <summary>Plays one swing of the arm, as when this player changes a block.</summary>
        public void Swing()
        {
            if (Hands != null) Hands.Swing();
        }

        /// <summary>True while the server says this player is digging.</summary>
        public bool IsMining { get; private set; }

        /// <summary>The block being dug, in world coordinates.</summary>
        public Vector3Int MiningBlock { get; private set; }

        /// <summary>How far this player has got, as displayed right now, from 0 to 1.</summary>
        public float MiningProgress { get; private set; }

        /// <summary>The highlight around the block being dug, for tests.</summary>
        public BlockHighlight MiningHighlight => _miningHighlight;

        /// <summary>
        /// Starts, advances or ends the mining indicator from what the server just said.
        /// </summary>
        /// <remarks>
        /// The client works out how far through the dig is from the figures it was sent, so the
        /// pace here is not the frame rate's.
        /// </remarks>
        public void ShowMining(MiningEvent mining, Material outlineMaterial)
        {
            // A null block means the player has stopped digging.
            IsMining = mining.Block.HasValue;

            // The hands play the dig for as long as the server says this player is digging.
            if (Hands != null) Hands.IsUsing = IsMining;

            if (!IsMining)
            {
                MiningProgress = 0f;
                if (_miningHighlight != null) _miningHighlight.Hide();
                return;
            }

            MiningBlock = mining.Block.Value.ToVector3Int();
            // Rebuilt from the server's figures at each event and timed against Time.time, so the
            // displayed progress keeps moving between events.
            _mining = new TickProgress(
                mining.MinedTicks, mining.NeededTicks, Time.time, true, 1000);

            // Created on first need and reused after: most remote players never dig.
            if (_miningHighlight == null && outlineMaterial != null)
            {
                // Without a material no highlight is made, but MiningProgress is still tracked.
                _miningHighlight = BlockHighlight.Create(transform, outlineMaterial, "Mined Block");
            }

            // Shows the new figures immediately rather than on the next frame.
            AdvanceMining();
        }

        private void AdvanceMining()
        {
            if (!IsMining) return;

            MiningProgress = _mining.FractionAt(Time.time);

            if (_miningHighlight == null) return;
            _miningHighlight.Show(MiningBlock);
            _miningHighlight.SetProgress(MiningProgress);
        }

        private void Update()
        {
            // Runs before the interpolator check, so mining still advances on an avatar that is
            // not yet initialized.
            AdvanceMining();

            // Before Initialize there is nothing to sample, and states received so far have been
            // dropped.
            if (_interpolator == null) return;

            _interpolator.Advance(Time.deltaTime);
            System.Numerics.Vector3 position;
            // Without a sample, the previous transform and shown state are kept.
            if (!_interpolator.TrySample(out position, out _shown)) return;

            transform.position = position.ToUnity();

            Vector3 heading = new(_shown.Velocity.X, 0f, _shown.Velocity.Z);
            if (IsMining)
            {
                // Faces the block's centre, +0.5 in each horizontal axis, while digging, whatever
                // the avatar's velocity.
                heading = new Vector3(MiningBlock.x + 0.5f - transform.position.x, 0f,
                    MiningBlock.z + 0.5f - transform.position.z);
            }

            // 0.01 squared is 0.1 units, so tiny velocities and a block straight underfoot keep
            // the current facing.
            if (heading.sqrMagnitude > 0.01f)
            {
                var target = Quaternion.LookRotation(heading, Vector3.up);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, target, _turnSpeed * Time.deltaTime);
            }
        }
    }
}
