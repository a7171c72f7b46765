/*
 * Builds joint-angle poses for a voxel character from speed, gait phase and time instead of stored
 * clips. Locomotion drives both legs from one phase: each ankle either slides along a planted path
 * or follows a spline swing, HipsDrop sets the root height from those ankles, and Leg then solves
 * two-bone inverse kinematics against that root. Idle, Airborne and Landing each build a whole
 * pose. Work layers a tool swing onto a pose that already exists, and Add and Blend combine poses
 * field by field. The swing spline shares static scratch arrays, which are rewritten on every
 * call.
 */
using UnityEngine;

namespace VoxelGame.Player
{
    /// <summary>
    /// Joint-angle targets for the voxel body. Limb angles act about local X and are positive
    /// when they swing that limb forward; abduction is sideways. The legs hang from hips at HipY,
    /// HipX to either side, with a thigh of Thigh and a shin of Shin, and the ankle sits AnkleY
    /// above the sole.
    /// </summary>
    public static class CharacterPose
    {
        public const float HipY = 0.92f;
        public const float HipX = 0.09f;
        /// <summary>
        /// HipY − AnkleY is 0.82, which is exactly Thigh + Shin, so a straight leg just reaches a
        /// flat ankle; LegDrop measures against that length and Leg clamps its reach just below it.
        /// </summary>
        public const float Thigh = 0.445f;
        public const float Shin = 0.375f;
        public const float AnkleY = 0.1f;
        /// <summary>
        /// Speed windows for Smooth: the running blend starts at 2 and is complete at 2.6, and the
        /// sprint blend runs from 5 to 7.5; below the lower bound the factor is 0, above the upper
        /// bound it is 1.
        /// </summary>
        public const float RunFrom = 2f, RunFull = 2.6f;
        public const float SprintFrom = 5f, SprintFull = 7.5f;
        /// <summary>
        /// Clip time at which the Work strike lands, which WorkTime maps environment contact onto.
        /// WorkRest is a 20° base shoulder angle in Work and is reused as the falling knee and
        /// elbow angle in Airborne.
        /// </summary>
        public const float WorkHit = 0.75f;
        public const float WorkRest = 20f;
        /// <summary>
        /// LandingDown is the squat ramp time in seconds and LandingRise is the time constant of
        /// the recovery in Landing.
        /// </summary>
        public const float LandingDown = 0.08f, LandingRise = 0.09f, LandingSeconds = 1f;
        /// <summary>
        /// Heel and toe contact points relative to the ankle, with +Z forward; StanceAnkle pivots
        /// the foot about one of them.
        /// </summary>
        public static readonly Vector3 HeelFromAnkle = new Vector3(0f, -0.1f, -0.1f);
        public static readonly Vector3 ToeFromAnkle = new Vector3(0f, -0.1f, 0.17f);
        const float LandingEase = 0.15f;
        const float EaseSlack = 0.3f;
        /// <summary>
        /// Swing-phase knot times for the five ankle knots; SwingPoints and SwingPitches are
        /// scratch arrays that every SwingAnkle call fills anew.
        /// </summary>
        static readonly float[] SwingKnots = { 0f, 0.3f, 0.6f, 0.85f, 1f };
        static readonly Vector3[] SwingPoints = new Vector3[5];
        static readonly float[] SwingPitches = new float[5];

        /// <summary>
        /// Angles are in degrees, since Leg, LegDrop and Rotate convert them with Deg2Rad. Root is
        /// an offset in the same units as the leg lengths: x is sideways sway and y is vertical
        /// drop.
        /// </summary>
        public struct Pose
        {
            public float HipR, HipL, KneeR, KneeL, AnkleR, AnkleL, HipAbdR, HipAbdL;
            public float ShoulderR, ShoulderL, ShoulderAbdR, ShoulderAbdL, ElbowR, ElbowL;
            public float SpineLean, SpineYaw, SpineRoll, PelvisYaw, PelvisRoll, NeckPitch, NeckYaw;
            public Vector3 Root;
        }

        /// <summary>
        /// Stride frequency comes from a walk line, which never falls below its value at speed 0.3
        /// (EaseSlack), blended into a run line. At 1.4 this gives 0.5 + 0.34·1.4 = 0.976 cycles
        /// per second; at 4 only the run line counts, giving 1.44 + 0.27 = 1.71.
        /// </summary>
        public static float CyclesPerSecond(float speed)
        {
            float walk = 0.5f + 0.34f * Mathf.Max(speed, EaseSlack);
            float run = 1.44f + 0.0675f * speed;
            return Mathf.Lerp(walk, run, Smooth(RunFrom, RunFull, speed));
        }

        /// <summary>
        /// Fraction of a cycle that one foot stays planted: 0.6 when walking, so both feet share
        /// the ground for a time. It drops to 0.36 running and 0.32 sprinting, below 0.5, which
        /// leaves flight phases with no foot down.
        /// </summary>
        public static float StanceShare(float speed) =>
            Mathf.Lerp(0.6f, Mathf.Lerp(0.36f, 0.32f,
                Smooth(SprintFrom, SprintFull, speed)), Smooth(RunFrom, RunFull, speed));

        /// <summary>
        /// Phase is the position within one gait cycle, from 0 to 1, with the right foot touching
        /// down at 0; speed drives every walk, run and sprint blend.
        /// </summary>
        public static Pose Locomotion(float phase, float speed)
        {
            var pose = new Pose();
            float run = Smooth(RunFrom, RunFull, speed);
            float sprint = Smooth(SprintFrom, SprintFull, speed);
            float gait = Mathf.Clamp01(speed / 1.4f);
            float cyc = CyclesPerSecond(speed);
            float share = StanceShare(speed);
            // Distance the body travels while one foot is planted, which sets the length of the
            // stance slide, since stance lasts share / cyc seconds. At speed 1.4: 1.4 · 0.6 /
            // 0.976 ≈ 0.86.
            float contact = speed * share / cyc;

            pose.SpineLean = Mathf.Lerp(2f + 1f * gait, Mathf.Lerp(8f, 13f, sprint), run);
            // s = cos(omega) is +1 at the right foot's touchdown and −1 half a cycle later; the
            // pelvis yaw and the arm swing key off it.
            float omega = phase * 2f * Mathf.PI, s = Mathf.Cos(omega);
            pose.PelvisYaw = s * Mathf.Lerp(5f * gait, 8f, run);
            // The spine twists against the pelvis and overshoots it by 20%.
            pose.SpineYaw = -pose.PelvisYaw * 1.2f;
            pose.PelvisRoll = -Mathf.Sin(omega) * Mathf.Lerp(3f * gait, 2f, run);
            pose.Root.x = Mathf.Sin(omega + 0.4f) * Mathf.Lerp(0.02f * gait, 0.01f, run);
            // Root must be filled before the Leg calls, because they solve their IK relative to
            // pose.Root.
            pose.Root.y = HipsDrop(phase, speed, contact, share, cyc, run);

            Leg(true, phase, contact, share, run, sprint, ref pose);
            // The left leg runs the same cycle half a period later.
            Leg(false, Mathf.Repeat(phase + 0.5f, 1f), contact, share, run, sprint, ref pose);

            float swing = Mathf.Lerp(12f * gait, Mathf.Lerp(26f, 40f, sprint), run);
            float chest = Mathf.Lerp(-3f, 4f, run);
            // Arms swing opposite their legs: at phase 0 the right foot lands ahead while the
            // right shoulder sits swing degrees behind chest.
            pose.ShoulderR = chest - swing * s;
            pose.ShoulderL = chest + swing * s;
            float bend = Mathf.Lerp(12f + 6f * gait, Mathf.Lerp(82f, 92f, sprint), run);
            // Extra elbow bend is added only while that arm swings forward (positive shoulder
            // angle), scaled by 0.6 walking and 0.3 running.
            pose.ElbowR = bend + Mathf.Max(0f, pose.ShoulderR) * Mathf.Lerp(0.6f, EaseSlack, run);
            pose.ElbowL = bend + Mathf.Max(0f, pose.ShoulderL) * Mathf.Lerp(0.6f, EaseSlack, run);
            pose.ShoulderAbdR = pose.ShoulderAbdL = Mathf.Lerp(4f, 8f, run);
            pose.NeckPitch = -pose.SpineLean * 0.8f;
            // This equals 0.2 × PelvisYaw, so pelvis, spine and neck yaw add up to zero.
            pose.NeckYaw = -(pose.SpineYaw + pose.PelvisYaw);
            return pose;
        }

        /// <summary>
        /// Standing loop on absolute time in seconds: a 4 s breath drives the lean and the elbows,
        /// and a 13 s weight shift moves the root sideways and bends the unloaded knee.
        /// </summary>
        public static Pose Idle(float time)
        {
            var pose = new Pose();
            float breathe = Mathf.Sin(time * 2f * Mathf.PI / 4f);
            pose.SpineLean = 1f + breathe * 0.8f;
            pose.NeckPitch = -pose.SpineLean * 0.6f;
            // The sine is tripled and clamped to ±1, so the weight stays parked on one side for
            // about four fifths of each half period and switches over in between.
            float weight = Mathf.Clamp(Mathf.Sin(time * 2f * Mathf.PI / 13f) * 3f, -1f, 1f);
            pose.Root.x = 0.02f * weight;
            pose.PelvisRoll = -2f * weight;
            pose.SpineRoll = 2.2f * weight;
            // A negative weight bends the right knee by up to 6° and a positive weight bends the
            // left; the other knee keeps 1°. Hips and ankles follow at 0.5 and 0.4 of their knee.
            pose.KneeR = weight < 0f ? -6f * weight : 1f;
            pose.KneeL = weight > 0f ? 6f * weight : 1f;
            pose.HipR = pose.KneeR * 0.5f;
            pose.HipL = pose.KneeL * 0.5f;
            pose.AnkleR = pose.KneeR * 0.4f;
            pose.AnkleL = pose.KneeL * 0.4f;
            pose.ElbowR = pose.ElbowL = 9f + breathe;
            pose.ShoulderR = pose.ShoulderL = -2f;
            pose.ShoulderAbdR = pose.ShoulderAbdL = 4f;
            return pose;
        }

        /// <summary>
        /// Work swing on clip time t: the right arm winds up over 0.55, strikes down into a
        /// follow-through crouch by 0.75 (WorkHit) and recovers over the last quarter. Sets the
        /// arms and layers onto the torso and legs.
        /// </summary>
        public static void Work(float t, ref Pose pose)
        {
            float raise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.55f));
            float strike = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.55f) / 0.2f));
            float recover = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - WorkHit) / 0.25f));
            float windup = raise * (1f - strike);
            float follow = strike * (1f - recover);
            // Arms are overwritten, not added. At t = 0.55 windup is 1 and follow is 0, so the
            // right shoulder reaches 20 + 130 = 150° with the elbow at 100°; at t = 0.75 the
            // shoulder is 35° with the elbow at 15°.
            pose.ShoulderR = WorkRest + 130f * windup + 15f * follow;
            pose.ElbowR = 25f + 75f * windup - 10f * follow;
            pose.ShoulderAbdR = 10f + 28f * windup;
            pose.ShoulderL = 25f + 10f * follow;
            pose.ElbowL = 45f;
            pose.ShoulderAbdL = 8f;
            // Torso, neck and legs are added onto the pose passed in, so Work must run after the
            // base pose is built.
            pose.SpineYaw += -12f * windup + 6f * follow;
            pose.SpineLean += -5f * windup + 12f * follow;
            pose.NeckPitch += 4f * windup - 8f * follow;
            pose.NeckYaw += 10f * windup - 4f * follow;
            pose.KneeR += 10f * follow;
            pose.KneeL += 10f * follow;
            pose.HipR += 5f * follow;
            pose.HipL += 5f * follow;
            pose.AnkleR += 4f * follow;
            pose.AnkleL += 4f * follow;
        }

        // =================================================== Work clip timing

        /// <summary>Map an environment-time fraction to the clip's own timeline: the part up to
        /// contact fills the clip up to WorkHit, the rest fills the remaining quarter.</summary>
        public static float WorkTime(float progress, float contact)
        {
            // The two halves meet at WorkHit when progress equals contact. With contact 0.4,
            // progress 0.2 maps to 0.375, and progress 0.7 maps to 0.75 + 0.25 · 0.3 / 0.6 =
            // 0.875.
            return progress < contact
                ? WorkHit * progress / contact
                : WorkHit + 0.25f * (progress - contact) / (1f - contact);
        }

        // =================================================== Airborne

        public static Pose Airborne(float verticalSpeed, float airTime)
        {
            // Full pose for time off the ground; verticalSpeed is positive upward and airTime is
            // in seconds.
            var pose = new Pose();
            // Rising saturates at 4 upward and falling saturates at 8 downward; only one of them
            // can be nonzero for a given speed, so rise equals rising.
            float rising = Mathf.Clamp01(verticalSpeed / 4f);
            float falling = Mathf.Clamp01(-verticalSpeed / 8f);
            float rise = rising * (1f - falling);
            // Taper grows from 0.6 s to 1.4 s of air time and only while falling, spreading the
            // legs and arms during a long drop.
            float taper = Mathf.Clamp01((airTime - 0.6f) / 0.8f) * falling;

            pose.HipR = 38f * rise + 22f * falling;
            pose.KneeR = 60f * rise + WorkRest * falling;
            pose.HipL = 26f * rise + 14f * falling;
            pose.KneeL = 48f * rise + 28f * falling;
            pose.AnkleR = pose.AnkleL = -12f * rise + 6f * falling;
            pose.HipAbdR = pose.HipAbdL = 4f * taper;
            pose.ShoulderR = pose.ShoulderL = 30f * rise + 18f * falling - 10f * taper;
            pose.ShoulderAbdR = pose.ShoulderAbdL = 10f + 30f * falling + 25f * taper;
            pose.ElbowR = pose.ElbowL = 35f * rise + WorkRest * falling;
            pose.SpineLean = 6f * rise - 4f * taper;
            pose.NeckPitch = -pose.SpineLean * 0.5f + 8f * falling;
            return pose;
        }

        // =================================================== Landing

        public static Pose Landing(float landingSpeed, float sinceLanding)
        {
            var pose = new Pose();
            // Squat depth in degrees of knee bend: 15 at landing speed 4, rising to 70 at 12 and
            // above.
            float depth = Mathf.Clamp(Mathf.Lerp(15f, 70f, Mathf.InverseLerp(4f, 12f, landingSpeed)), 0f, 85f);
            // Below 4 the depth scales linearly toward 0, so speed 2 gives 7.5°; zero or negative
            // speed gives no squat.
            if (landingSpeed < 4f) depth *= Mathf.Max(0f, landingSpeed) / 4f;
            float t = Mathf.Max(0f, sinceLanding);
            // The envelope ramps from 0 to 1 over LandingDown, then decays as e^−x(1 + x), with x
            // measured in units of LandingRise, so it equals 1 at the join. At 0.17 s, x = 1 and
            // the envelope is 2/e ≈ 0.74.
            float envelope = t < LandingDown
                ? Mathf.SmoothStep(0f, 1f, t / LandingDown)
                : Mathf.Exp(-(t - LandingDown) / LandingRise) * (1f + (t - LandingDown) / LandingRise);
            float value = depth * envelope;
            pose.KneeR = pose.KneeL = value;
            pose.HipR = pose.HipL = value * 0.55f;
            pose.AnkleR = pose.AnkleL = value * 0.45f;
            pose.SpineLean = value * 0.35f;
            pose.NeckPitch = -pose.SpineLean * 0.7f;
            pose.ShoulderR = pose.ShoulderL = value * 0.3f;
            // Arm flare is full for any landing with a depth of 15° or more and shrinks for softer
            // ones.
            float flare = envelope * Mathf.Clamp01(depth / 15f);
            pose.ShoulderAbdR = pose.ShoulderAbdL = 6f * flare + value * 0.25f;
            pose.ElbowR = pose.ElbowL = 10f * flare + value * 0.4f;
            // The root drops by the folded leg's height so the feet stay on the floor. At depth 70
            // and peak envelope, hip 38.5° and knee 70° give about −0.15.
            pose.Root.y = LegDrop(pose.HipR, pose.KneeR);
            return pose;
        }

        /// <summary>Root Δy of a leg folded by hip and knee, measured against the straight leg.</summary>
        public static float LegDrop(float hip, float knee) =>
            Thigh * Mathf.Cos(hip * Mathf.Deg2Rad) +
            Shin * Mathf.Cos((hip - knee) * Mathf.Deg2Rad) - (Thigh + Shin);

        // =================================================== layering

        public static Pose Add(Pose pose, Pose layer)
        {
            // Every angle and the root of layer are summed in; pose is a struct copy, so the
            // caller's value is untouched.
            pose.HipR += layer.HipR; pose.HipL += layer.HipL;
            pose.KneeR += layer.KneeR; pose.KneeL += layer.KneeL;
            pose.AnkleR += layer.AnkleR; pose.AnkleL += layer.AnkleL;
            pose.HipAbdR += layer.HipAbdR; pose.HipAbdL += layer.HipAbdL;
            pose.ShoulderR += layer.ShoulderR; pose.ShoulderL += layer.ShoulderL;
            pose.ShoulderAbdR += layer.ShoulderAbdR; pose.ShoulderAbdL += layer.ShoulderAbdL;
            pose.ElbowR += layer.ElbowR; pose.ElbowL += layer.ElbowL;
            pose.SpineLean += layer.SpineLean; pose.SpineYaw += layer.SpineYaw; pose.SpineRoll += layer.SpineRoll;
            pose.PelvisYaw += layer.PelvisYaw; pose.PelvisRoll += layer.PelvisRoll;
            pose.NeckPitch += layer.NeckPitch; pose.NeckYaw += layer.NeckYaw;
            pose.Root += layer.Root;
            return pose;
        }

        /// <summary>
        /// Per-field linear blend, where w = 0 gives a and w = 1 gives b. The angles use L, which
        /// does not clamp w, while Root uses Vector3.Lerp, which clamps w to 0..1.
        /// </summary>
        public static Pose Blend(Pose a, Pose b, float w)
        {
            Pose blended = a;
            blended.HipR = L(a.HipR, b.HipR, w); blended.HipL = L(a.HipL, b.HipL, w);
            blended.KneeR = L(a.KneeR, b.KneeR, w); blended.KneeL = L(a.KneeL, b.KneeL, w);
            blended.AnkleR = L(a.AnkleR, b.AnkleR, w); blended.AnkleL = L(a.AnkleL, b.AnkleL, w);
            blended.HipAbdR = L(a.HipAbdR, b.HipAbdR, w); blended.HipAbdL = L(a.HipAbdL, b.HipAbdL, w);
            blended.ShoulderR = L(a.ShoulderR, b.ShoulderR, w); blended.ShoulderL = L(a.ShoulderL, b.ShoulderL, w);
            blended.ShoulderAbdR = L(a.ShoulderAbdR, b.ShoulderAbdR, w); blended.ShoulderAbdL = L(a.ShoulderAbdL, b.ShoulderAbdL, w);
            blended.ElbowR = L(a.ElbowR, b.ElbowR, w); blended.ElbowL = L(a.ElbowL, b.ElbowL, w);
            blended.SpineLean = L(a.SpineLean, b.SpineLean, w); blended.SpineYaw = L(a.SpineYaw, b.SpineYaw, w); blended.SpineRoll = L(a.SpineRoll, b.SpineRoll, w);
            blended.PelvisYaw = L(a.PelvisYaw, b.PelvisYaw, w); blended.PelvisRoll = L(a.PelvisRoll, b.PelvisRoll, w);
            blended.NeckPitch = L(a.NeckPitch, b.NeckPitch, w); blended.NeckYaw = L(a.NeckYaw, b.NeckYaw, w);
            blended.Root = Vector3.Lerp(a.Root, b.Root, w);
            return blended;
        }

        // =================================================== leg gait

        /// <summary>Ankle Z of the planted foot over stance fraction u: it starts ahead of the hip
        /// and slides back over the contact length.</summary>
        static float FlatAnkleZ(float u, float contact, float run) =>
            contact * (Mathf.Lerp(0.46f, 0.34f, run) - u);

        /// <summary>Heel-first pitch over stance: lands 14° (6° running) dorsiflexed, settles flat
        /// over ease .15 (walk) / .12 (run), breaks over at .62/.45 to −55°/−50°.</summary>
        static float StancePitch(float u, float run)
        {
            float land = Mathf.Lerp(14f, 6f, run), ease = Mathf.Lerp(0.15f, 0.12f, run);
            float breakAt = Mathf.Lerp(0.62f, 0.45f, run), toe = Mathf.Lerp(55f, 50f, run);
            if (u < ease) return land * (1f - Mathf.SmoothStep(0f, 1f, u / ease));
            if (u < breakAt) return 0f;
            // At u = 1 the pitch reaches −toe, which is SwingAnkle's first knot pitch, so the foot
            // angle stays continuous at toe-off.
            return -toe * Mathf.SmoothStep(0f, 1f, (u - breakAt) / (1f - breakAt));
        }

        /// <summary>
        /// Planted ankle for stance fraction u. The foot pivots about its heel while pitched up and
        /// about its toe while pitched down, and that contact point stays fixed; side only chooses
        /// ±HipX.
        /// </summary>
        static Vector3 StanceAnkle(float u, float contact, float run, float side, out float pitch)
        {
            pitch = StancePitch(u, run);
            float zT = FlatAnkleZ(u, contact, run);
            var ankle = new Vector3(side * HipX, AnkleY, zT);
            var axis = pitch >= 0f ? HeelFromAnkle : ToeFromAnkle;
            // ankle + axis is the pivot, and subtracting the rotated offset keeps the pivot in
            // place. At pitch 14° the heel pivot lifts the ankle by about 0.021 and moves it about
            // 0.027 back.
            return ankle + axis - Rotate(axis, pitch);
        }

        /// <summary>
        /// Rotation about X; positive pitch turns +Z toward +Y, so positive means toe up.
        /// </summary>
        static Vector3 Rotate(Vector3 v, float pitchDeg)
        {
            float r = pitchDeg * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector3(v.x, v.y * c + v.z * s, -v.y * s + v.z * c);
        }

        /// <summary>Flight knots interpolated as a Hermite spline in phase time, with tangents
        /// taken from the neighbouring knots.</summary>
        static Vector3 SwingAnkle(float w, Vector3 off, Vector3 land, float run, float sprint, out float pitch)
        {
            // The walking foot passes low (0.17) halfway back from its toe-off z; running swings
            // it up to 0.42–0.5, behind the hip.
            float midY = Mathf.Lerp(0.17f, Mathf.Lerp(0.42f, 0.5f, sprint), run);
            float midZ = Mathf.Lerp(off.z * 0.5f, Mathf.Lerp(-0.3f, -0.22f, sprint), run);
            float pdY = Mathf.Lerp(0.19f, Mathf.Lerp(0.38f, 0.44f, sprint), run);
            float pdZ = Mathf.Lerp(0.05f, Mathf.Lerp(0.05f, 0.12f, sprint), run);
            float preY = Mathf.Lerp(0.15f, 0.22f, run);
            var p1 = new Vector3(off.x, midY, midZ);
            var p2 = new Vector3(off.x, pdY, pdZ);
            var p3 = new Vector3(off.x, preY, land.z + Mathf.Lerp(-0.03f, 0.02f, run)); // pre-contact foot
            // Five knots: toe-off ankle, lift, forward reach, pre-contact and touchdown. off and
            // land come from StanceAnkle at u = 1 and u = 0, so the path joins the stance slide at
            // both ends.
            SwingPoints[0] = off; SwingPoints[1] = p1; SwingPoints[2] = p2; SwingPoints[3] = p3; SwingPoints[4] = land;
            SwingPitches[0] = -Mathf.Lerp(55f, 50f, run);           // toe still down off the ground
            SwingPitches[1] = Mathf.Lerp(-10f, -40f, run);
            SwingPitches[2] = Mathf.Lerp(5f, -5f, run);
            SwingPitches[3] = Mathf.Lerp(10f, 4f, run);
            // This matches the landing pitch that StancePitch returns at u = 0.
            SwingPitches[4] = Mathf.Lerp(14f, 6f, run);

            // Finds the segment that holds w; any w above 0.85 lands in the last segment, and
            // InverseLerp clamps f to 0..1.
            int i = 0;
            while (i < 3 && w > SwingKnots[i + 1]) i++;
            float f = Mathf.InverseLerp(SwingKnots[i], SwingKnots[i + 1], w);
            var m0 = Tangent(SwingPoints, SwingKnots, i);
            var m1 = Tangent(SwingPoints, SwingKnots, i + 1);
            float dt = SwingKnots[i + 1] - SwingKnots[i];
            float f2 = f * f, f3 = f2 * f;
            pitch = Mathf.Lerp(SwingPitches[i], SwingPitches[i + 1], Mathf.SmoothStep(0f, 1f, f));
            // Cubic Hermite basis. The tangents are per unit of knot time, so they are scaled by
            // the segment length dt to match the 0..1 parameter f.
            return (2f * f3 - 3f * f2 + 1f) * SwingPoints[i] + (f3 - 2f * f2 + f) * dt * m0 +
                   (-2f * f3 + 3f * f2) * SwingPoints[i + 1] + (f3 - f2) * dt * m1;
        }

        /// <summary>
        /// Endpoints use a one-sided difference; inner knots use the difference of their two
        /// neighbours divided by the knot span between them.
        /// </summary>
        static Vector3 Tangent(Vector3[] p, float[] k, int i)
        {
            if (i == 0) return (p[1] - p[0]) / (k[1] - k[0]);
            return i == p.Length - 1
                ? (p[i] - p[i - 1]) / (k[i] - k[i - 1])
                : (p[i + 1] - p[i - 1]) / (k[i + 1] - k[i - 1]);
        }

        /// <summary>Hip-to-ankle distance of the leg with the knee bent by kneeDeg.</summary>
        static float Reach(float kneeDeg) =>
            Mathf.Sqrt(Thigh * Thigh + Shin * Shin +
                2f * Thigh * Shin * Mathf.Cos(kneeDeg * Mathf.Deg2Rad));

        /// <summary>
        /// Vertical root offset over the gait cycle. While a foot is planted the root dips so the
        /// slightly bent leg still reaches that ankle; feet just past toe-off or close to touchdown
        /// also constrain it with a small allowance. With both feet in the air the root follows
        /// the drops at the surrounding stance ends plus a ballistic arc.
        /// </summary>
        static float HipsDrop(float phase, float speed, float contact, float s, float f, float run)
        {
            // Baseline drop runs from −0.012 walking to −0.03 running; planted feet can only lower
            // it further.
            float resting = Mathf.Lerp(-0.012f, 0.03f * -1f, run);
            float min = float.MaxValue; bool havePlanted = false;
            // Hip-to-ankle length for a leg kept bent 6° walking to 14° running, which is about
            // 0.819 and 0.814.
            float floorR = Reach(Mathf.Lerp(6f, 14f, run));
            for (int leg = 0; leg < 2; leg++)
            {
                // Leg 0 follows phase and leg 1 the half-cycle offset, as in Locomotion; only the
                // ankles' y and z matter here, so side is fixed at 1.
                float lp = Mathf.Repeat(phase + leg * 0.5f, 1f);
                float earlier; Vector3 a;
                float w, rc; Vector3 aC; float pitchSign;
                if (lp >= s)
                {
                    earlier = (lp - s) / (1f - s);
                    // A swinging leg near a stance end still limits the root. Close to touchdown
                    // it uses the landing ankle, and just after toe-off it uses the toe-off ankle,
                    // each with an allowance of up to 0.3 that shrinks to 0 at the stance
                    // boundary. Mid-swing legs are skipped.
                    if (earlier > 0.85f)
                    {
                        a = StanceAnkle(0f, contact, run, 1f, out pitchSign);
                        w = (1f - Mathf.SmoothStep(0f, 1f, (earlier - 0.85f) / 0.15f)) * 0.3f;
                    }
                    else if (earlier < 0.15f)
                    {
                        a = StanceAnkle(1f, contact, run, 1f, out pitchSign);
                        w = Mathf.SmoothStep(0f, 1f, earlier / 0.15f) * 0.3f;
                    }
                    else continue;
                    // Clamping z to 98% of the reach keeps the square root real when the ankle is
                    // far ahead or behind.
                    rc = Mathf.Min(Mathf.Abs(a.z), floorR * 0.98f);
                    // Root drop at which a hip at HipY reaches this ankle with length floorR,
                    // loosened by the allowance w.
                    min = Mathf.Min(min, a.y + Mathf.Sqrt(floorR * floorR - rc * rc) - HipY + w);
                    continue;
                }
                havePlanted = true;
                earlier = lp / s; aC = StanceAnkle(earlier, contact, run, 1f, out pitchSign);
                rc = Mathf.Min(Mathf.Abs(aC.z), floorR * 0.98f);
                min = Mathf.Min(min, aC.y + Mathf.Sqrt(floorR * floorR - rc * rc) - HipY);
                // Walking bobs twice per cycle by ±0.006; running sinks an extra 0.04 at
                // mid-stance.
                resting = Mathf.Min(resting, Mathf.Lerp(
                    -0.012f + 0.006f * Mathf.Cos(4f * Mathf.PI * (phase - 0.3f)),
                    -0.03f - 0.04f * Mathf.Sin(Mathf.PI * earlier),              // lowest mid-stance
                    run));
            }
            // When any foot is planted, the lowest of all the limits wins.
            if (havePlanted) return Mathf.Min(resting, min);

            // Both feet in the air: interpolate between the drops at the surrounding stance ends
            // and add a ballistic arc for the flight time.
            float genesis = phase < 0.5f ? s : s + 0.5f, end = phase < 0.5f ? 0.5f : 1f;
            // Both probes sit 0.0001 inside a stance, so the recursion ends after one level.
            float prev = HipsDrop(genesis - 0.0001f, speed, contact, s, f, run);
            float next = HipsDrop(Mathf.Repeat(end, 1f) + 0.0001f, speed, contact, s, f, run);
            // l is the flight duration in seconds, since f is cycles per second.
            float k = (phase - genesis) / (end - genesis), l = (end - genesis) / f;
            // A ballistic arc with flight time l peaks at g·l²/8 at mid-flight. At speed 5, s =
            // 0.36 and f ≈ 1.78, so l ≈ 0.079 s and the peak adds about 0.008.
            return Mathf.Lerp(prev, next, k) + 9.81f * l * l / 2f * k * (1f - k);
        }

        /// <summary>
        /// Places one ankle for leg phase lp, solves hip and knee with two-bone IK in the y–z
        /// plane, then sets the ankle angle that gives the wanted foot pitch.
        /// </summary>
        static void Leg(bool right, float lp, float contact, float s, float run, float sprint, ref Pose pose)
        {
            float side = right ? 1f : -1f;
            float pitch;
            Vector3 ankle;
            if (lp < s) ankle = StanceAnkle(lp / s, contact, run, side, out pitch);
            else
            {
                // The swing path runs from this leg's toe-off ankle to its next touchdown ankle.
                var from = StanceAnkle(1f, contact, run, side, out _);
                var to = StanceAnkle(0f, contact, run, side, out _);
                ankle = SwingAnkle((lp - s) / (1f - s), from, to, run, sprint, out pitch);
            }
            var local = ankle - pose.Root;
            float dy = local.y - HipY, dz = local.z;
            // Reach is clamped just above Thigh − Shin (0.07) and just below Thigh + Shin (0.82),
            // which keeps both arccos arguments within −1..1. A straight-down target at full
            // length still yields about 4° of knee bend.
            float d = Mathf.Clamp(Mathf.Sqrt(dy * dy + dz * dz), Mathf.Abs(0.06999999f) + 0.01f, 0.81949997f);
            // Law of cosines: the knee angle is 180° minus the inner angle at the knee, so 0 means
            // straight.
            float knee = 180f - Mathf.Acos(Mathf.Clamp((Thigh * Thigh + Shin * Shin - d * d) / (2f * Thigh * Shin), -1f, 1f)) * Mathf.Rad2Deg;
            // alpha is the angle of the hip-to-ankle line from straight down, positive forward;
            // gamma swings the thigh forward of that line so the knee bends forward.
            float alpha = Mathf.Atan2(dz, -dy) * Mathf.Rad2Deg;
            float gamma = Mathf.Acos(Mathf.Clamp((Thigh * Thigh + d * d - Shin * Shin) / (2f * Thigh * d), -1f, 1f)) * Mathf.Rad2Deg;
            float hip = alpha + gamma;
            // The shin's angle is hip − knee, so subtracting it turns the wanted foot pitch into a
            // joint angle, using the same pitch measure as StancePitch and SwingPitches.
            float rest = pitch - (hip - knee);
            if (lp >= s)
            {
                float lt = (lp - s) / (1f - s);
                // During swing the ankle eases toward 3° walking or −4° running over the first
                // quarter and back out over the last 30%, so it matches the stance value at both
                // ends.
                float tr = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(lt / 0.25f)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((lt - 0.7f) / 0.3f)));
                rest = Mathf.Lerp(rest, Mathf.Lerp(3f, -4f, run), tr);
            }
            if (right) { pose.HipR = hip; pose.KneeR = knee; pose.AnkleR = rest; }
            else { pose.HipL = hip; pose.KneeL = knee; pose.AnkleL = rest; }
        }

        /// <summary>
        /// Returns 0 at or below a, 1 at or above b, and a smooth curve in between.
        /// </summary>
        static float Smooth(float a, float b, float x) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, x));

        /// <summary>
        /// Unclamped lerp: a w outside 0..1 extrapolates.
        /// </summary>
        static float L(float a, float b, float w) => a + (b - a) * w;
    }
}
