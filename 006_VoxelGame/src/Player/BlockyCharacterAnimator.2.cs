using UnityEngine;
using VoxelGame.Core.Simulation;
using CharacterModels = VoxelGame.Looks.CharacterModels;

namespace VoxelGame.Player
{
    /// <summary>
    /// Poses a blocky character: idle, walking, in the air, landing, and the right arm's work.
    /// <para/>
    /// The arm and leg pivots are assigned; the other joints (Pelvis, Hips, Spine, Neck, Elbow R/L,
    /// Knee R/L, Ankle R/L) are found by name at runtime. Locomotion is read through
    /// <see cref="ICharacterMotion"/>; work is a right-arm swing started with <see cref="Swing"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BlockyCharacterAnimator : MonoBehaviour
    {
        [SerializeField, Tooltip("Component implementing ICharacterMotion. Found automatically when empty.")]
        private MonoBehaviour _motionSource;
        private ICharacterMotion _motor;

        [Header("Work")]
        [SerializeField, Range(0f, 90f), Tooltip("How far forward the right arm is held while the hand holds an item, in degrees.")]
        private float _holdAngle = 20f;
        private readonly ArmSwing _swing = new ArmSwing();

        [Header("Limb Pivots")]
        [SerializeField] private Transform _leftArm;
        [SerializeField] private Transform _rightArm;
        [SerializeField] private Transform _leftLeg;
        [SerializeField] private Transform _rightLeg;

        // The walk's phase in cycles; keeps turning while the body stands, scaled by `_moving` below.
        private float _phase;
        // How much of the locomotion pose is on: eased toward whether the body is really on the move.
        private float _moving;
        // Easing time of the pose blends, and the ground speed from which the body counts as moving.
        public const float BlendSeconds = 0.08f;
        public const float MovingFrom = 0.2f;

        // Idle offset per character, so a crowd does not breathe in step.
        private static int s_characters;
        private float _idleOffset;

        // Air memory: time off the ground and the fastest fall, read by the air and landing poses.
        private float _gaitSpeed;
        private float _inAir;
        private float _airTime;
        private float _fallSpeed;
        private float _landingSpeed;
        private float _working;
        private float _sinceLanding = 1f;
        private bool _wasGrounded = true;
        private const float FallMemorySeconds = 0.15f;

        // Joints found by name, cached.
        private Transform _pelvis;
        private Transform _hips;
        private Transform _spine;
        private Transform _neck;
        private Transform _elbowR, _elbowL, _kneeR, _kneeL, _ankleR, _ankleL;
        private Vector3 _pelvisRest;
        private bool _jointsFound;
        private float _nextSearch = float.NegativeInfinity;

        /// <summary>Whether the hand holds an item: the right arm is then held forward. Set by code.</summary>
        public bool HoldsItem { get; set; }

        /// <summary>Last frame's pose, read-only for tests and diagnostics.</summary>
        public CharacterPose.Pose CurrentPose { get; private set; }

        /// <summary>Whether the body is in a use motion: the press swings it, holding keeps it on the part, releasing lets go. Set by code.</summary>
        public bool IsUsing { get => _swing.IsUsing; set => _swing.IsUsing = value; }

        /// <summary>Throws the right arm: the mining/place swing. Calling it again mid-swing restarts the sweep.</summary>
        public void Swing() => _swing.Swing();

        /// <summary>Right-arm swing angle in degrees, for diagnostics. Zero at rest.</summary>
        public float SwingAngle => _swing.Angle;

        /// <summary>Current phase of the locomotion cycle, in cycles.</summary>
        public float Phase => _phase;

        private void Awake()
        {
            _motor = (_motionSource as ICharacterMotion)
                     ?? GetComponentInParent<ICharacterMotion>();
            // Wrapped to one idle cycle: unbounded, the sine loses float precision.
            _idleOffset = Mathf.Repeat(++s_characters * 4.7f, 13f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            float swingAngle = _swing.Advance(dt);
            FindJoints();

            // A destroyed Unity object is not a null reference, but it compares equal to null
            // through Unity's operator. The pattern applies that check, while a plain C#
            // implementation only needs to exist.
            bool ground = _motor != null && (_motor is not UnityEngine.Object unityObject || unityObject != null);
            // With no live motor, the body is treated as grounded and still.
            bool grounded = !ground || _motor.IsGrounded;
            float vertical = ground ? _motor.VerticalSpeed : 0f;
            // Ground speed only: the step rhythm is for walking, and a character in air holds its gait still.
            float speed = ground && grounded ? _motor.HorizontalSpeed : 0f;

            // Frame-rate independent easing. At 60 fps (dt ≈ 0.0167) the blend is about 0.19, and
            // after 0.08 s a value has covered about 63% of the gap.
            float blend = 1f - Mathf.Exp(-dt / BlendSeconds);
            _moving = Mathf.Lerp(_moving, speed >= MovingFrom ? 1f : 0f, blend);
            // Gait speed is only updated while moving, so a stopping body fades its step at the
            // last walking rhythm.
            if (speed >= MovingFrom)
            {
                _gaitSpeed = Mathf.Lerp(_gaitSpeed, speed, blend);
            }
            // The phase advances by the eased moving weight, so stopping fades the step out rather than
            // snapping the legs back.
            _phase = Mathf.Repeat(_phase + CharacterPose.CyclesPerSecond(_gaitSpeed) * dt * _moving, 1f);

            TrackAir(grounded, vertical, dt);
            _inAir = Mathf.Lerp(_inAir, grounded ? 0f : 1f, blend);

            CharacterPose.Pose pose = CharacterPose.Blend(CharacterPose.Idle(Time.time + _idleOffset),
                CharacterPose.Locomotion(_phase, _gaitSpeed), _moving);
            pose = CharacterPose.Blend(pose, CharacterPose.Airborne(vertical, _airTime), _inAir);
            // Starting at 1, this keeps the landing pose off until the first landing.
            if (_sinceLanding < 1f)
            {
                // Added over the air pose for the settle time after touching down.
                pose = CharacterPose.Add(pose, CharacterPose.Landing(_landingSpeed, _sinceLanding));
            }

            // The work eases in and out rather than snapping; a body in a use motion counts as working too.
            bool using_ = swingAngle > 0f || _swing.IsUsing;
            _working = Mathf.Lerp(_working, using_ ? 1f : 0f, blend);
            ApplyWork(ref pose);
            CurrentPose = pose;
            Lay(pose);
        }

        /// <summary>Time in the air and the fastest fall, and the landing speed once the body touches down.</summary>
        private void TrackAir(bool grounded, float vertical, float dt)
        {
            _sinceLanding += dt;
            if (!grounded)
            {
                if (_wasGrounded)
                {
                    _airTime = 0f;
                    _fallSpeed = 0f; // a fresh fall, not the tail of the last one
                }
                _airTime += dt;
                // Held at the fastest fall, decaying once the fall slows.
                _fallSpeed = Mathf.Max(-vertical, _fallSpeed * Mathf.Exp(-dt / FallMemorySeconds));
            }
            else if (!_wasGrounded)
            {
                // Taken from the remembered peak, because vertical speed on the touchdown frame is
                // already near zero.
                _landingSpeed = _fallSpeed;
                _sinceLanding = 0f;
            }
            _wasGrounded = grounded;
        }

        /// <summary>The right arm's work: held forward with an item, blended toward the work pose while working.</summary>
        private void ApplyWork(ref CharacterPose.Pose pose)
        {
            if (HoldsItem)
            {
                // Keeps 40% of the arm's own swing on top of the hold. Example: 30° of walking
                // swing gives 12 + 20 = 32°.
                pose.ShoulderR = (pose.ShoulderR * 0.4f) + _holdAngle;
            }

            // Below this weight the work pose would change nothing visible, so it is skipped.
            if (_working < 0.001f)
            {
                return;
            }
            CharacterPose.Pose worked = pose;
            CharacterPose.Work(CharacterPose.WorkTime(_swing.Progress, 0.35f), ref worked);
            pose = CharacterPose.Blend(pose, worked, _working);
        }

        /// <summary>Poses the found joints. Unfound parts (no model yet, headless) are skipped.</summary>
        private void Lay(CharacterPose.Pose pose)
        {
            if (_pelvis != null)
            {
                _pelvis.localPosition = _pelvisRest + pose.Root;
            }
            Turn(_hips, 0f, pose.PelvisYaw, pose.PelvisRoll);
            Turn(_spine, pose.SpineLean, pose.SpineYaw, pose.SpineRoll);
            Turn(_neck, pose.NeckPitch, pose.NeckYaw, 0f);
            // Sign at the pose/joint seam: the two are mirror images, so a negative joint bends backward
            // while a negative pose bends forward.
            Turn(_rightArm, -pose.ShoulderR, 0f, pose.ShoulderAbdR);
            Turn(_leftArm, -pose.ShoulderL, 0f, -pose.ShoulderAbdL);
            Turn(_elbowR, -pose.ElbowR, 0f, 0f);
            Turn(_elbowL, -pose.ElbowL, 0f, 0f);
            Turn(_rightLeg, -pose.HipR, 0f, pose.HipAbdR);
            Turn(_leftLeg, -pose.HipL, 0f, -pose.HipAbdL);
            Turn(_kneeR, pose.KneeR, 0f, 0f);
            Turn(_kneeL, pose.KneeL, 0f, 0f);
            Turn(_ankleR, -pose.AnkleR, 0f, 0f);
            Turn(_ankleL, -pose.AnkleL, 0f, 0f);
        }

        private static void Turn(Transform joint, float x, float y, float z)
        {
            if (joint != null)
            {
                joint.localRotation = Quaternion.Euler(x, y, z);
            }
        }

        /// <summary>Joints arrive with the assembled model, seconds after the body: a short retry instead of none.</summary>
        private void FindJoints()
        {
            // At most one search per unscaled second, so it still retries while time is paused. No
            // search runs at all without the right arm.
            if (_jointsFound || _rightArm == null || Time.unscaledTime < _nextSearch)
            {
                return;
            }
            _nextSearch = Time.unscaledTime + 1f;
            Transform model = CharacterModels.ModelOf(_rightArm);
            if (model == null)
            {
                return;
            }
            _pelvis = Joint(model, "Pelvis");
            // The pelvis decides success; without it, everything is retried later. Once it is
            // found, other missing joints stay null and are skipped by Turn.
            if (_pelvis == null)
            {
                return;
            }
            _hips = Joint(model, "Hips");
            _spine = Joint(model, "Spine");
            _neck = Joint(model, "Neck");
            _elbowR = Joint(model, "Elbow R");
            _elbowL = Joint(model, "Elbow L");
            _kneeR = Joint(model, "Knee R");
            _kneeL = Joint(model, "Knee L");
            _ankleR = Joint(model, "Ankle R");
            _ankleL = Joint(model, "Ankle L");
            // The rest position is captured once, so pose.Root is applied as an offset each frame
            // and never accumulates.
            _pelvisRest = _pelvis.localPosition;
            _jointsFound = true;
        }

        private static Transform Joint(Transform model, string name)
        {
            // Includes inactive children and the model itself; the first name match in hierarchy
            // order wins. It allocates an array, but only runs during searches.
            foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name)
                {
                    return child;
                }
            }
            return null;
        }
    }
}
