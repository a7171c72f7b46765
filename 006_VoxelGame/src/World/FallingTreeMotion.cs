using UnityEngine;
using VoxelGame.Core.Simulation;

namespace VoxelGame.World
{
    /// <summary>
    /// How a felled tree turns about its stump and where it is at a moment,
    /// read from Core's model of the fall.
    /// </summary>
    public readonly struct FallingTreeMotion
    {
        /// <summary>The share of the impact speed the trunk rebounds with on hitting the ground.</summary>
        public const float FirstBounce = 0.22f;

        /// <summary>The share of its speed the trunk keeps on each later bounce.</summary>
        public const float SecondBounce = 0.15f;

        /// <summary>The step, in seconds, the bounces are integrated with.</summary>
        private const double BounceStep = 0.002;

        public FallingTreeMotion(TreeFall fall)
        {
            Fall = fall;
        }

        public TreeFall Fall { get; }

        /// <summary>Seconds from the start of the fall to the impact.</summary>
        public float ImpactSeconds => Fall.ImpactTicks * 0.02f;

        /// <summary>Seconds from the start of the fall until the pieces come apart.</summary>
        public float ApartSeconds => Fall.ApartTicks * 0.02f;

        /// <summary>How long the shrink out runs once the pieces have come apart.</summary>
        public const float ShrinkSeconds = 0.16f;

        public float GoneSeconds => ApartSeconds + ShrinkSeconds;

        /// <summary>Where the trunk turns about: the stump.</summary>
        public Vector3 Pivot => CoreConversions.ToUnity(Fall.Axis);

        /// <summary>
        /// How far over the trunk is at a time after it began to fall. Before
        /// the impact this is Core's angle, capped at the lying angle; after it
        /// the trunk bounces off the ground until it comes to rest there.
        /// </summary>
        public double AngleAt(float seconds)
        {
            if (Fall.Stands || seconds <= 0f)
            {
                // A standing tree stays upright. A falling one shows a lean of 0.035 radians at or
                // before its start.
                return Fall.Stands ? 0d : 0.035;
            }

            if (seconds < ImpactSeconds)
            {
                // Dividing by 0.02 turns seconds into ticks. The cap stops the trunk passing the
                // lying angle before the impact tick.
                return System.Math.Min(
                    Fall.AngleAtTicks((double)seconds / 0.02f),
                    Fall.Angle);
            }

            double target = Fall.Angle;
            double angle = target;
            double pull = Fall.Pull;
            // The negative speed turns the trunk back up off the ground, with 22% of the impact
            // speed.
            double speed = -FirstBounce * Fall.SpeedAtTicks(Fall.ImpactTicks);
            double remaining = seconds - ImpactSeconds;
            int bounce = 1;
            // Only the first rebound and one more are played out. From the second landing on, the
            // trunk lies still.
            while (remaining > 0d && bounce < 3)
            {
                // The last step is shortened so the motion lands exactly on the asked time.
                double step = System.Math.Min(BounceStep, remaining);
                // The pull grows with sin(angle), drawing the rising trunk back down towards the
                // lying angle.
                speed += pull * System.Math.Sin(angle) * step;
                angle += speed * step;
                remaining -= step;
                // Reaching the lying angle again counts as a landing. The next rebound keeps 15%
                // of the speed, reversed.
                if (angle >= target)
                {
                    angle = target;
                    bounce++;
                    speed = -SecondBounce * speed;
                }
            }

            return bounce < 3 ? angle : target;
        }

        /// <summary>
        /// The trunk's rotation about the stump at a moment: up swung over by
        /// the angle in the fall's direction.
        /// </summary>
        public Quaternion RotationAt(float seconds)
        {
            double angle = AngleAt(seconds);
            float sin = (float)System.Math.Sin(angle);
            float cos = (float)System.Math.Cos(angle);
            // An angle of 0 leaves the trunk upright, and a larger angle leans it towards
            // DirectionX and DirectionZ.
            return Quaternion.FromToRotation(Vector3.up,
                new Vector3(Fall.DirectionX * sin, cos, Fall.DirectionZ * sin));
        }

        /// <summary>
        /// The scale of the pieces once they have come apart: a smoothstep from
        /// 1 down to 0 over ShrinkSeconds.
        /// </summary>
        public float ScaleAt(float seconds)
        {
            // With ShrinkSeconds at 0.16, t reaches 0.5 eighty milliseconds after the pieces come
            // apart.
            float t = (seconds - ApartSeconds) / ShrinkSeconds;
            if (t <= 0f)
            {
                return 1f;
            }

            if (t >= 1f)
            {
                return 0f;
            }

            // At t = 0.5 the scale is 0.5, and at t = 0.25 it is 1 - 0.0625 × 2.5 = 0.84375.
            return 1f - t * t * (3f - 2f * t);
        }
    }
}
