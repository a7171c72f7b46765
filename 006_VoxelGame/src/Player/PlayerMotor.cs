using UnityEngine;

using VoxelGame.Core;
using VoxelGame.Core.Client;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;
using VoxelGame.Networking;
using VoxelGame.World;

namespace VoxelGame.Player
{
    /// <summary>
    /// The network-replicated first-person character that moves through voxels.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed partial class PlayerMotor : GameConnectionListener, ICharacterMotion
    {
        /// <summary>
        /// Server corrections longer than this, in world units, snap the player and raise
        /// MovedFarByServer rather than blending.
        /// </summary>
        private const float TeleportDistance = 4f;
        /// <summary>
        /// Height changes below this count as ordinary ground motion, not a step. It is also the
        /// slack allowed above StepHeight.
        /// </summary>
        private const float MinStepRise = 0.01f;
        /// <summary>
        /// Caps the drawn step offset, so several steps in quick succession never leave the
        /// character drawn more than one unit away.
        /// </summary>
        private const float MaxStepOffset = 1f;

        [Header("References")]
        [SerializeField] private PlayerInputReader _input;

        [SerializeField]
        [Tooltip("Movement is relative to this transform's yaw. Usually the main camera.")]
        private Transform _cameraTransform;

        [Header("Presentation")]
        [SerializeField, Min(0f)]
        [Tooltip("Turning speed towards the movement direction, in degrees per second.")]
        private float _turnSpeed = 720f;

        [SerializeField, Min(0.01f)]
        [Tooltip("Seconds over which a prediction correction is blended away (half-life).")]
        private float _correctionHalfLife = 0.05f;

        [SerializeField, Min(0.01f)]
        [Tooltip("Seconds over which a step up or down (a stair) is glided instead of jumped (half-life).")]
        private float _stepHalfLife = 0.06f;

        private readonly PlayerPredictor _predictor = new PlayerPredictor(null);
        /// <summary>
        /// At most MaxInputsPerFrame ticks run in one frame. After a long stall, the inputs go out
        /// in a bounded burst rather than all at once.
        /// </summary>
        private readonly TickClock _ticks = new TickClock(MaxInputsPerFrame);

        private PlayerState _serverState;
        private Vector3 _previousPosition;
        private Vector3 _correctionOffset;
        private float _stepOffset;

        /// <summary>Fired when the player is moved without movement (a teleport or a forced move).</summary>
        public event System.Action Teleported;

        /// <summary>
        /// Fired when the server corrects the player by more than the teleport distance, with where the
        /// player was shown before. Such a correction is a hard reset, never blended.
        /// </summary>
        public event System.Action<Vector3> MovedFarByServer;

        /// <summary>The world the player moves within, set by whoever owns it.</summary>
        public VoxelWorld World { get; set; }

        /// <summary>The movement parameters in effect — local, or fetched by a joined player.</summary>
        public PlayerMovementSettings Settings
            => GameConnections.MovementOrDefault(Connection);

        /// <summary>True while the player can move immediately, without waiting for the server.</summary>
        public bool IsPredicting => Connection != null && Connection.IsConnected && World != null
            && World.IsInitialized && _predictor.HasState;

        /// <summary>The state the player is shown at — predicted while it has the world to predict, otherwise the server's.</summary>
        public PlayerState State => IsPredicting ? _predictor.Predicted : _serverState;

        /// <summary>How many of this player's inputs have been sent to its own server.</summary>
        public int InputsSent => _predictor.LastSequence;

        /// <summary>Inputs sent but not yet confirmed by the server.</summary>
        public int UnconfirmedInputs => _predictor.PendingInputCount;

        /// <summary>Horizontal speed in m/s, for animation and effects.</summary>
        public float HorizontalSpeed => State.HorizontalSpeed;

        /// <summary>The horizontal walking speed in m/s — how fast the character moves, to wind its feet.</summary>
        public float WalkSpeed => Settings.WalkSpeed;

        /// <summary>True when standing on something.</summary>
        public bool IsGrounded => State.IsGrounded;

        /// <summary>Vertical speed in m/s: positive rising, negative falling.</summary>
        public float VerticalSpeed => State.Velocity.Y;

        /// <summary>True while flying.</summary>
        public bool IsFlying => State.IsFlying;

        /// <summary>How far the character is currently raised above its foot position.</summary>
        public float StepOffset => _stepOffset;

        /// <summary>The player's occupied bounding box, for prompts and tests.</summary>
        public Core.Physics.Aabb Bounds => PlayerMovement.GetBounds(State.Position, Settings);

        private void Awake()
        {
            if (_input == null) _input = GetComponent<PlayerInputReader>();
            if (_cameraTransform == null && Camera.main != null) _cameraTransform = Camera.main.transform;

            // Starts wherever the scene placed the object, with no offsets left over.
            SnapTo(PlayerState.At(transform.position.ToNumerics()));
        }

        private void Update()
        {
            if (Connection == null || !Connection.IsConnected)
            {
                // While offline, the transform leads and the state follows it every frame, so a
                // later connection starts from where the player stands.
                _serverState = PlayerState.At(transform.position.ToNumerics());
                SnapTo(_serverState);
                return;
            }

            // Presses are latched here and cleared only after a tick has sent them. A press in a
            // frame that runs no tick carries over to the next frame.
            if (_input != null && _input.ConsumeJumpRequest()) _jumpQueued = true;
            if (_input != null && _input.ConsumeToggleFlyRequest()) _toggleFlyQueued = true;

            // Creative flight is only a request until the server grants it — it answers with the game
            // state, which is where the predictor learns of it.
            _predictor.CanFly = GameConnections.LocalAbilities(Connection).MayFly;
            // Refreshed every frame because the settings can change once a player has joined.
            _predictor.Settings = Settings;

            if (IsPredicting)
            {
                UpdatePredicted();
            }
            else
            {
                // Without prediction the player is drawn exactly at the server's last state, with
                // no smoothing.
                transform.position = _serverState.Position.ToUnity();
            }

            FaceMovementDirection(Time.deltaTime);
        }

        /// <summary>
        /// Runs the player's own movement at the server's tick rate.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Running movement as ticks keeps prediction identical to the server and leaves one number —
        /// how far into the next tick the player has got — to smooth by.
        /// </para>
        /// </remarks>
        private void UpdatePredicted()
        {
            // Runs zero or more whole ticks, each sending exactly one input.
            for (int step = _ticks.Advance(Time.deltaTime); step > 0; step--)
            {
                PlayerState before = _predictor.Predicted;

                // The tick remembers where it began: between ticks the transform is only ever drawn
                // partway along it, until the newest tick arrives and becomes the new place to draw from.
                _previousPosition = before.Position.ToUnity();

                Connection.Send(_predictor.Predict(ReadInput(), World.Queries.Collision));
                // Must run after Predict, because it compares the state before the tick with the
                // state after it.
                GlideStep(before, _predictor.Predicted);

                _jumpQueued = false;
                _toggleFlyQueued = false;
            }

            // Whatever of a tick is still owed this frame is drawn partway along the way, and any owed
            // correction or step glide has its smooth part taken here.
            _correctionOffset *= Mathf.Pow(0.5f, Time.deltaTime / _correctionHalfLife);
            // Decay is by elapsed time, not frame count. At 60 fps with the 0.06 s half-life, each
            // frame keeps 0.5^(0.0167/0.06) ≈ 0.83 of the offset.
            _stepOffset *= Mathf.Pow(0.5f, Time.deltaTime / _stepHalfLife);

            // Alpha is how far into the next tick the frame has got. The offsets are added after
            // the lerp, so they fade independently of tick progress.
            transform.position =
                Vector3.Lerp(_previousPosition, _predictor.Predicted.Position.ToUnity(), _ticks.Alpha)
                + _correctionOffset + new Vector3(0f, _stepOffset, 0f);
        }

        /// <summary>
        /// Glides a step up or a stair down rather than letting the ticks jump the character along them.
        /// </summary>
        /// <remarks>
        /// The move is applied in full this tick; only how it is drawn across the step is smoothed, and
        /// something already under way carries on from where it had got to.
        /// </remarks>
        private void GlideStep(PlayerState before, PlayerState after)
        {
            float rise = after.Position.Y - before.Position.Y;
            // Only a grounded-to-grounded change between 0.01 and StepHeight + 0.01 counts as a
            // step. Jumps, falls and bigger drops move without gliding.
            if (!before.IsGrounded || !after.IsGrounded || Mathf.Abs(rise) < MinStepRise
                || Mathf.Abs(rise) > Settings.StepHeight + MinStepRise) return;

            // Shifting the lerp start by the rise keeps the interpolation from also climbing the
            // step.
            _previousPosition.y += rise;
            // The offset cancels the rise in the drawn position, then decays. A 0.5 step up from
            // rest gives -0.5, so the character is first drawn where it stood and then rises.
            _stepOffset = Mathf.Clamp(_stepOffset - rise, -MaxStepOffset, MaxStepOffset);
        }

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            switch (gameEvent)
            {
                // Only the local player's states land here. Other players' states belong to their
                // avatars.
                case PlayerStateEvent state when state.PlayerId == Connection.LocalPlayerId:
                    ReceiveServerState(state.State, state.LastInputSequence);
                    break;

                case PlayerJoinedEvent joined when joined.PlayerId == Connection.LocalPlayerId:
                    // Arriving places the player at a known spot, so there is nothing to predict from.
                    _predictor.Reset(joined.State);
                    // Kept in step with the predictor, so State is correct even when prediction is
                    // unavailable.
                    _serverState = joined.State;
                    SnapTo(joined.State);
                    Teleported?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Takes the server's state, replaying any inputs it has not yet seen so the player stays where
        /// their own input put them.
        /// </summary>
        private void ReceiveServerState(PlayerState state, int lastInputSequence)
        {
            _serverState = state;

            if (World == null || !World.IsInitialized)
            {
                // Adopted outright: without the world there is nothing to predict against.
                _predictor.Reset(state);
                return;
            }

            // The returned correction is how far the replayed prediction moved from what was being
            // predicted before.
            Vector3 correction = _predictor.Reconcile(
                state, lastInputSequence, World.Queries.Collision).ToUnity();

            if (correction.magnitude > TeleportDistance)
            {
                // Captured before SnapTo moves the transform, so listeners receive the position
                // that was shown.
                Vector3 from = transform.position;

                // The server says the player ended up somewhere the client could not see. That is not a
                // correction, it is a hard reset — say so rather than dragging the camera across.
                SnapTo(_predictor.Predicted);
                Teleported?.Invoke();
                MovedFarByServer?.Invoke(from);
                return;
            }

            // Moving the lerp start by the correction and subtracting the same amount from the
            // offset leaves this frame's drawn position unchanged. For example, a 0.3 correction
            // starts the offset at -0.3 and halves it every 0.05 s.
            _previousPosition += correction;
            _correctionOffset -= correction;
        }

        /// <summary>
        /// Puts the player straight at a state, with nothing to glide across.
        /// </summary>
        private void SnapTo(PlayerState state)
        {
            // Clears both offsets, so nothing that was still gliding survives the snap.
            _previousPosition = state.Position.ToUnity();
            _correctionOffset = Vector3.zero;
            _stepOffset = 0f;
            transform.position = _previousPosition;
        }

        private PlayerInput ReadInput()
        {
            Vector2 move = _input != null ? _input.Move : Vector2.zero;
            bool sprinting = _input != null && _input.IsSprinting;
            // Taken from the predicted state, so a toggle only counts once a tick has applied it.
            bool flying = _predictor.Predicted.IsFlying;

            // A jump held rises steadily, so sending the button with every input lets prediction carry
            // the ascent. In flight the same button is that ascent.
            bool jumping = _jumpQueued || (_input != null && _input.IsJumpHeld);
            // Descend has an effect only while flying. On the ground the input is always false.
            bool descending = flying && _input != null && _input.IsDescending;

            return new PlayerInput(move.x, move.y, ViewYawDegrees, jumping, sprinting, descending, _toggleFlyQueued);
        }

        /// <summary>
        /// Yaw of the view, in degrees clockwise from north — the single number an input needs to know
        /// which way the player faces.
        /// </summary>
        public float ViewYawDegrees
        {
            get
            {
                // Without a camera, input always faces yaw 0.
                if (_cameraTransform == null) return 0f;

                // Movement is in the horizontal plane, so the pitch of the camera must not enter into it.
                Vector3 forward = _cameraTransform.forward;
                // Forward along +z gives 0 and along +x gives 90. The result ranges from -180 to
                // 180.
                return Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            }
        }

        private void FaceMovementDirection(float deltaTime)
        {
            PlayerState state = State;
            var heading = new Vector3(state.Velocity.X, 0f, state.Velocity.Z);
            // Below 0.1 units/s horizontally (0.01 squared) the facing is kept. This also keeps a
            // zero vector away from LookRotation.
            if (heading.sqrMagnitude < MinStepRise) return;

            var target = Quaternion.LookRotation(heading, Vector3.up);
            // The turn is capped per frame. At 720°/s and 60 fps that is 12° per frame.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, target, _turnSpeed * deltaTime);
        }
    }
}
