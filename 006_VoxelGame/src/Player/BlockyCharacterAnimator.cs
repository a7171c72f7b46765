using System;
using UnityEngine;
using VoxelGame.Looks;
using Blocky = VoxelGame.Looks.TechnicianLooks;

namespace VoxelGame.Player
{
    /// <summary>
    ///   The character figure's motion, as <see cref="CharacterPose" /> and
    ///   <see cref="BonePose" /> say it should be: every frame the joints
    ///   are set to the current pose.
    ///
    ///   The source of the motion is whatever the player is doing:
    ///   horizontal speed for the gait, and vertical speed and grounding for
    ///   jumps and landings. The walk cycle's phase only advances while the
    ///   player moves. The idle, walking and airborne poses are blended
    ///   exponentially, and a landing after a fall adds a pose that lasts
    ///   for a second.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BlockyCharacterAnimator : MonoBehaviour
    {
        /// <summary>Time constant of the blends between poses.</summary>
        public const float BlendSeconds = 0.08f;

        /// <summary>Horizontal speed, m/s, that counts as walking.</summary>
        public const float MovingFrom = 0.2f;

        /// <summary>
        ///   Component implementing <see cref="ICharacterMotion" />. Found
        ///   automatically when empty.
        /// </summary>
        [SerializeField]
        [Tooltip("Component implementing ICharacterMotion. Found automatically when empty.")]
        MonoBehaviour _motionSource;

        ICharacterMotion _motor;

        /// <summary>The arm work's swing state; see <see cref="ArmSwing" />.</summary>
        readonly ArmSwing _swing = new ArmSwing();

        /// <summary>
        ///   How far forward the right arm is held while the hand holds an
        ///   item, in degrees.
        /// </summary>
        [Header("Work")]
        [SerializeField]
        [Range(0f, 90f)]
        [Tooltip("How far forward the right arm is held while the hand holds an item, in degrees.")]
        float _holdAngle = 20f;

        float _phase;
        float _moving;
        float _gaitSpeed;
        float _inAir;
        float _airTime;
        float _fallSpeed;
        float _landingSpeed;
        float _sinceLanding = 1f;
        float _working;
        float _idleOffset;

        static int s_characters;

        /// <summary>
        ///   Time constant of the remembered fall speed the landing pose is
        ///   judged by.
        /// </summary>
        const float FallMemorySeconds = 0.15f;

        bool _wasGrounded = true;

        /// <summary>
        ///   Each joint's transform, parallel to <see cref="Blocky.Bones" />,
        ///   looked up by name in the figure's model; complete only once
        ///   <see cref="_bonesFound" />.
        /// </summary>
        readonly Transform[] _bones = new Transform[29];

        /// <summary>The bones' turns this frame, parallel to <see cref="_bones" />.</summary>
        readonly Quaternion[] _turns = new Quaternion[29];

        float _nextSearch = float.NegativeInfinity;
        bool _bonesFound;

        /// <summary>
        ///   The current hold blend, 0 with an empty hand and 1 while it
        ///   holds an item: how far the fingers have closed from the rest
        ///   fist to the holding one.
        /// </summary>
        float _holding;

        /// <summary>
        ///   Whether the right hand holds an item: the arm is held forward
        ///   and the fist closes around it.
        /// </summary>
        public bool HoldsItem { get; set; }

        /// <summary>Whether the right arm's continuous work is under way.</summary>
        public bool IsUsing
        {
            get => _swing.IsUsing;
            set => _swing.IsUsing = value;
        }

        /// <summary>The current swing angle, degrees (0 at rest, negative forward).</summary>
        public float SwingAngle => _swing.Angle;

        /// <summary>Where the walk cycle is now, in cycles (0..1).</summary>
        public float Phase => _phase;

        /// <summary>The pose the figure was laid in this frame.</summary>
        public CharacterPose.Pose CurrentPose { get; private set; }

        public void Swing() => _swing.Swing();

        void Awake()
        {
            _motor = _motionSource as ICharacterMotion
                     ?? GetComponentInParent<ICharacterMotion>();
            // Spreads characters' idle motion apart: the first gets 4.7 s, the second 9.4, the
            // third 14.1 wrapped to 1.1, always within 0..13.
            _idleOffset = Mathf.Repeat(++s_characters * 4.7f, 13f);
        }

        void Update()
        {
            var dt = Time.deltaTime;
            var swinging = _swing.Advance(dt);

            FindBones();

            // The cast is needed because a destroyed Unity object only compares equal to null
            // through UnityEngine.Object's own operator. Without a live motor the figure counts as
            // grounded and still.
            var alive = _motor != null
                        && (!(_motor is UnityEngine.Object unity) || unity != null);
            var grounded = !alive || _motor.IsGrounded;
            var vertical = alive ? _motor.VerticalSpeed : 0f;
            // Horizontal speed is zeroed in the air, so the walk cycle fades out during a jump.
            var horizontal = alive && grounded ? _motor.HorizontalSpeed : 0f;

            // Frame-rate independent blend weight: at 60 fps it is 1 - e^(-0.0167/0.08) ≈ 0.19,
            // and after 0.08 s a blend has covered about 63% of the way.
            var fraction = 1f - Mathf.Exp(-dt / BlendSeconds);
            _moving = Mathf.Lerp(_moving, horizontal >= MovingFrom ? 1f : 0f, fraction);
            // The gait speed only follows while walking, so cadence and stride keep their last
            // value while the walk fades out.
            if (horizontal >= MovingFrom)
                _gaitSpeed = Mathf.Lerp(_gaitSpeed, horizontal, fraction);
            // Scaled by the walk blend, so the phase slows to a stop instead of freezing at once.
            _phase = Mathf.Repeat(_phase
                                  + CharacterPose.CyclesPerSecond(_gaitSpeed) * dt * _moving,
                1f);

            // Runs before the blends below so a landing starts its pose on the frame of touchdown.
            TrackAir(grounded, vertical, dt);
            _inAir = Mathf.Lerp(_inAir, grounded ? 0f : 1f, fraction);

            var pose = CharacterPose.Blend(
                CharacterPose.Idle(Time.time + _idleOffset),
                CharacterPose.Locomotion(_phase, _gaitSpeed),
                _moving);
            pose = CharacterPose.Blend(pose, CharacterPose.Airborne(vertical, _airTime), _inAir);
            // The landing pose is added on top for one second only; _sinceLanding starts at 1, so
            // none shows before a first landing.
            if (_sinceLanding < 1f)
                pose = CharacterPose.Add(pose, CharacterPose.Landing(_landingSpeed, _sinceLanding));

            var working = swinging > 0f || _swing.IsUsing;
            _working = Mathf.Lerp(_working, working ? 1f : 0f, fraction);
            // Applied after the airborne and landing blends, so the arm's work shows over them.
            ApplyWork(ref pose);
            CurrentPose = pose;

            _holding = Mathf.Lerp(_holding, HoldsItem ? 1f : 0f, fraction);
            Lay(pose);
        }

        /// <summary>Tracks the airborne state, the fall and the landing.</summary>
        void TrackAir(bool grounded, float vertical, float dt)
        {
            _sinceLanding += dt;
            if (!grounded)
            {
                if (_wasGrounded)
                {
                    _airTime = 0f;
                    _fallSpeed = 0f;
                }

                _airTime += dt;
                // Fall speed is positive downward and holds the recent peak, decaying with a 0.15
                // s time constant, so a speed that drops as the ground is hit still counts. A 10
                // m/s peak is remembered as about 3.7 m/s after 0.15 s.
                _fallSpeed = Mathf.Max(-vertical,
                    _fallSpeed * Mathf.Exp(-dt / FallMemorySeconds));
            }
            else if (!_wasGrounded)
            {
                // Only on the first grounded frame after being airborne.
                _landingSpeed = _fallSpeed;
                _sinceLanding = 0f;
            }

            _wasGrounded = grounded;
        }

        /// <summary>
        ///   Holds the right arm forward while the hand holds an item, and
        ///   blends in the arm's work while it swings or is in use.
        /// </summary>
        void ApplyWork(ref CharacterPose.Pose pose)
        {
            if (HoldsItem)
                pose.ShoulderR = pose.ShoulderR * 0.4f + _holdAngle;
            // Once the work blend has all but faded, the work pose is not computed at all.
            if (_working < 0.001f)
                return;
            var carried = pose;
            CharacterPose.Work(CharacterPose.WorkTime(_swing.Progress, 0.35f), ref carried);
            pose = CharacterPose.Blend(pose, carried, _working);
        }

        /// <summary>Turns every bone into the pose's turn, and puts the pelvis.</summary>
        void Lay(CharacterPose.Pose pose)
        {
            if (!_bonesFound)
                return;
            // Running share of the fist: 0 up to 2 m/s and 1 from about 2.6 m/s, so 2.3 m/s while
            // fully walking gives 0.5.
            var run = _moving * Mathf.Clamp01((_gaitSpeed - 2f) / 0.5999999f);
            var rest = BonePose.Fingers.Lerp(BonePose.Fingers.Free, BonePose.Fingers.Running, run);
            // Only the right hand closes around a held item; the left keeps the rest fist.
            var hand = BonePose.Fingers.Lerp(rest, BonePose.Fingers.Holding, _holding);
            BonePose.Turn(pose, hand, rest, _turns);

            // Bone 0's turn is always identity, so only its position carries the pelvis shift.
            _bones[0].localPosition = Blocky.PelvisAt + pose.Root;
            for (var i = 0; i < _bones.Length; ++i)
                _bones[i].localRotation = _turns[i];
        }

        /// <summary>
        ///   Looks the figure's bones up by name once its model has been
        ///   built, trying again every second until all of them are found.
        /// </summary>
        void FindBones()
        {
            // Unscaled time, so the search keeps retrying while the game's time scale is zero.
            if (_bonesFound || Time.unscaledTime < _nextSearch)
                return;
            // Set before the checks so a failed search waits a second before the next try.
            _nextSearch = Time.unscaledTime + 1f;

            var model = transform.Find("Model");
            // The first bone's presence directly under the model is taken as a sign that the
            // figure has been built.
            if (model == null || model.Find(Blocky.Bones[0].Name) == null)
                return;

            // Inactive children are searched too. A bone already found is never overwritten, so
            // the first transform with a name wins.
            foreach (var transform in model.GetComponentsInChildren<Transform>(true))
                for (var bone = 0; bone < _bones.Length; ++bone)
                    if (_bones[bone] == null
                        && transform.name == Blocky.Bones[bone].Name)
                        _bones[bone] = transform;

            // Laying stays off until all 29 bones are found.
            _bonesFound = Array.TrueForAll(_bones, bone => bone != null);
        }
    }

    /// <summary>
    ///   From a pose's joint angles to the local turn each bone is laid
    ///   with: the pelvis, the spine's two bones, the neck and head, and
    ///   each arm and leg with its own chain of bones.
    ///
    ///   <para>
    ///     The spine's lean, yaw and roll are split between its lower and
    ///     upper bone, and the neck's pitch and yaw between the neck and the
    ///     head. An arm's reach is taken in the figure's upright axes and
    ///     carried back through the spine's turns, with the clavicle lifted
    ///     and pushed forward by part of the shoulder's angle.
    ///   </para>
    ///   <para>
    ///     A leg's toes bend back to lie flat while the foot is dorsiflexed
    ///     and the toe is near the ground, and follow the foot otherwise.
    ///   </para>
    /// </summary>
    public static class BonePose
    {
        /// <summary>
        ///   The share of the spine's lean, yaw and roll the spine's lower
        ///   bone takes; the upper bone takes the rest.
        /// </summary>
        public const float SpineLowerShare = 0.4f;

        /// <summary>
        ///   The clavicles: each is lifted by <see cref="ClavicleLiftShare" />
        ///   of the arm's angle from hanging down beyond
        ///   <see cref="ClavicleLiftFrom" />, up to
        ///   <see cref="ClavicleLiftMost" />, and pushed forward by
        ///   <see cref="ClavicleForwardShare" /> of the shoulder's flexion,
        ///   between <see cref="ClavicleForwardLeast" /> and
        ///   <see cref="ClavicleForwardMost" />.
        /// </summary>
        public const float ClavicleLiftFrom = 60f;
        public const float ClavicleLiftShare = 0.3f;
        public const float ClavicleLiftMost = 25f;
        public const float ClavicleForwardShare = 0.12f;
        public const float ClavicleForwardLeast = -5f;
        public const float ClavicleForwardMost = 12f;

        /// <summary>
        ///   The toes: fully flat while the toe's height is at most
        ///   <see cref="ToeFlatBelow" /> less <see cref="ToeFlatBand" />,
        ///   following the foot from <see cref="ToeFlatBelow" /> up, and
        ///   blended in between.
        /// </summary>
        public const float ToeFlatBelow = 0.07f;
        public const float ToeFlatBand = 0.02f;

        /// <summary>
        ///   Turns every bone for a pose, with the right and left hands'
        ///   fingers held as given (<see cref="Fingers.Free" />,
        ///   <see cref="Fingers.Running" /> or <see cref="Fingers.Holding" />),
        ///   in the order of <see cref="Blocky.Bones" />. Each turn is local
        ///   to the bone's parent; see <see cref="BonePose.Place" />.
        /// </summary>
        public static void Turn(CharacterPose.Pose pose, Fingers right, Fingers left,
            Quaternion[] turns)
        {
            // Exactly 29, one per bone in the order of Blocky.Bones.
            if (turns == null || turns.Length != 29)
                throw new ArgumentException(
                    "A turn for each of the 29 bones.", nameof(turns));

            turns[0] = Quaternion.identity;
            turns[1] = Quaternion.Euler(0f, pose.PelvisYaw, pose.PelvisRoll);
            // The lower and upper shares sum to 1, so a 20° lean becomes 8° below and 12° above.
            var lean = Quaternion.Euler(pose.SpineLean * SpineLowerShare,
                pose.SpineYaw * SpineLowerShare, pose.SpineRoll * SpineLowerShare);
            var spineUpper = 0.6f;
            var rise = Quaternion.Euler(pose.SpineLean * spineUpper,
                pose.SpineYaw * spineUpper, pose.SpineRoll * spineUpper);
            turns[2] = lean;
            turns[3] = rise;
            // Neck and head take half each, so a 30° pitch becomes 15° on each.
            var head = Quaternion.Euler(pose.NeckPitch * .5f, pose.NeckYaw * .5f, 0f);
            turns[4] = head;
            turns[5] = head;
            turns[6] = Quaternion.identity;

            var upright = Quaternion.Euler(pose.SpineLean, pose.SpineYaw, pose.SpineRoll);
            // Undoes the two spine bones' turns, so an arm's reach can be given against the
            // upright turn instead.
            var carried = Quaternion.Inverse(lean * rise);
            Arm(true, pose.ShoulderR, pose.ShoulderAbdR, pose.ElbowR, right,
                upright, carried, turns);
            Arm(false, pose.ShoulderL, pose.ShoulderAbdL, pose.ElbowL, left,
                upright, carried, turns);
            Leg(true, pose, turns);
            Leg(false, pose, turns);
        }

        /// <summary>One arm's turns, in its own bones' axes.</summary>
        static void Arm(bool right, float flexion, float abduction, float elbow, Fingers fingers,
            Quaternion spine, Quaternion carried, Quaternion[] turns)
        {
            var side = right ? 1f : -1f;
            var reach = Quaternion.Euler(-flexion, 0f, side * abduction);
            // Lift grows with the arm's angle from hanging down. Raised 90° it gives (90 - 60) ×
            // 0.3 = 9°, and overhead it gives 36°, capped at 25°.
            var lift = Mathf.Clamp(
                (Vector3.Angle(reach * Vector3.down, Vector3.down) - ClavicleLiftFrom) * ClavicleLiftShare,
                0f, ClavicleLiftMost);
            // A flexion of 50° pushes 6° forward. A flexion of 120° would give 14.4° and is capped
            // at 12°, and -60° is held at -5°.
            var forward = Mathf.Clamp(flexion * ClavicleForwardShare,
                ClavicleForwardLeast, ClavicleForwardMost);
            // The side sign mirrors the clavicle's yaw and roll for the left arm.
            var clavicle = Quaternion.Euler(0f, -side * forward, side * lift);
            var shoulder = right ? Blocky.BoneId.ClavicleR : Blocky.BoneId.ClavicleL;
            turns[(int)shoulder] = clavicle;
            // The shoulder's local turn undoes the clavicle and the spine, then applies the
            // spine's full turn and the reach. The offsets +1..+6 rely on the arm's bones
            // following the clavicle in order.
            turns[(int)shoulder + 1]
                = Quaternion.Inverse(clavicle) * carried * spine * reach;
            turns[(int)shoulder + 2] = Quaternion.Euler(-elbow, 0f, 0f);
            turns[(int)shoulder + 3] = Quaternion.identity;
            turns[(int)shoulder + 4] = Quaternion.Euler(0f, 0f, -side * fingers.Knuckle);
            turns[(int)shoulder + 5] = Quaternion.Euler(0f, 0f, -side * fingers.Middle);
            turns[(int)shoulder + 6] = Quaternion.Euler(0f, 0f, -side * fingers.Thumb);
        }

        /// <summary>One leg's turns, in its own bones' axes.</summary>
        static void Leg(bool right, CharacterPose.Pose pose, Quaternion[] turns)
        {
            Vector3 Pivot(Blocky.BoneId bone) => Blocky.Bones[(int)bone].Pivot;

            var side = right ? 1f : -1f;
            var hip = Quaternion.Euler(-(right ? pose.HipR : pose.HipL), 0f,
                side * (right ? pose.HipAbdR : pose.HipAbdL));
            var knee = Quaternion.Euler(right ? pose.KneeR : pose.KneeL, 0f, 0f);
            var ankle = Quaternion.Euler(-(right ? pose.AnkleR : pose.AnkleL), 0f, 0f);
            var thigh = right ? Blocky.BoneId.ThighR : Blocky.BoneId.ThighL;
            turns[(int)thigh] = hip;
            turns[(int)thigh + 1] = knee;
            turns[(int)thigh + 2] = ankle;
            // The next joint's position for this pose: the pelvis shift plus the hip's turn
            // applied to the thigh's pivot offset.
            var shin = Pivot(thigh) + pose.Root + hip * (Pivot(thigh + 1) - Pivot(thigh));
            var folded = hip * knee;
            var planted = folded * ankle;
            var toe = shin + folded * (Pivot(thigh + 2) - Pivot(thigh + 1))
                           + planted * (Pivot(thigh + 3) - Pivot(thigh + 2));
            var sole = planted * Vector3.forward;
            // Pitch of the foot's forward axis, positive while it points below the horizontal.
            var dorsi = Mathf.Atan2(-sole.y, new Vector2(sole.x, sole.z).magnitude) * Mathf.Rad2Deg;
            // 1 with the toe at or below 0.05, 0 at 0.07 and above; a toe at 0.06 gives 0.5.
            var raised = dorsi > 0f
                ? Mathf.Clamp01((ToeFlatBelow - toe.y) / ToeFlatBand)
                : 0f;
            // Counter-pitches the toe by the blended share of the foot's pitch to lay it flat.
            turns[(int)thigh + 3] = Quaternion.Euler(-dorsi * raised, 0f, 0f);
        }

        /// <summary>
        ///   The turned skeleton's placements: each bone's position and
        ///   rotation for the turns of <see cref="Turn" />, the root bones
        ///   shifted by <paramref name="pelvisShift" /> and every other bone
        ///   placed from its parent's position and rotation.
        /// </summary>
        public static void Place(Quaternion[] turns, Vector3 pelvisShift,
            Vector3[] positions, Quaternion[] rotations)
        {
            // A parent's placement is read while placing its child, so every parent must come
            // earlier in Blocky.Bones. The arrays need at least 29 entries.
            for (var i = 0; i < 29; ++i)
            {
                var pivot = Blocky.Bones[i].Pivot;
                var parent = CharacterModels.ParentOf(i);
                if (parent < 0)
                {
                    positions[i] = pivot + pelvisShift;
                    rotations[i] = turns[i];
                }
                else
                {
                    positions[i] = positions[parent] + rotations[parent]
                                 * (pivot - Blocky.Bones[parent].Pivot);
                    rotations[i] = rotations[parent] * turns[i];
                }
            }
        }

        /// <summary>The angles, degrees, a hand's fingers are held at.</summary>
        public readonly struct Fingers
        {
            public Fingers(float knuckle, float middle, float thumb)
                => (Knuckle, Middle, Thumb) = (knuckle, middle, thumb);

            public float Knuckle { get; }
            public float Middle { get; }
            public float Thumb { get; }

            /// <summary>At rest: a loose fist, knuckles a little curled.</summary>
            public static Fingers Free => new Fingers(
                knuckle: 18f, middle: 22f, thumb: 10f);

            /// <summary>Running: a firmer fist.</summary>
            public static Fingers Running => new Fingers(
                knuckle: 50f, middle: 60f, thumb: 25f);

            /// <summary>Holding an item: the closed-tight fist the item lies in.</summary>
            public static Fingers Holding => new Fingers(
                knuckle: 88f, middle: 85f, thumb: 55f);

            public static Fingers Lerp(Fingers a, Fingers b, float t) => new Fingers(
                Mathf.Lerp(a.Knuckle, b.Knuckle, t),
                Mathf.Lerp(a.Middle, b.Middle, t),
                Mathf.Lerp(a.Thumb, b.Thumb, t));
        }
    }
}
