using UnityEngine;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Looks {
    /// <summary>
    /// One moving group of a model: how it moves, about which pivot and axis, how far and how fast, and which activity of the machine drives it.
    /// </summary>
    public readonly struct MovingGroup {
        /// <summary>
        /// The share of each Lift cycle spent rising. The remaining 0.3 of the cycle stays at zero.
        /// </summary>
        public const float RisingShare = 0.7f;

        public MovingGroup(int id, PartMotion motion, Vector3 pivot, Vector3 axis, float amount = 0f, float strokesPerSecond = 0f, MachineActivity bit = MachineActivity.None, bool perShaftTurn = false, float offset = 0f, GroupShown shown = GroupShown.Always, StrokeCurve curve = StrokeCurve.Lift, GroupLevel level = GroupLevel.None, int follows = -1) {
            Id = id;
            Motion = motion;
            Pivot = pivot;
            Axis = axis;
            Amount = amount;
            StrokesPerSecond = strokesPerSecond;
            Bit = bit;
            PerShaftTurn = perShaftTurn;
            Offset = offset;
            Shown = shown;
            Curve = curve;
            Level = level;
            Follows = follows;
        }

        public int Id { get; }
        public PartMotion Motion { get; }
        public Vector3 Pivot { get; }
        public Vector3 Axis { get; }
        public float Amount { get; }
        public float StrokesPerSecond { get; }
        public bool PerShaftTurn { get; }
        /// <summary>Strokes this group runs behind the one the machine shows.</summary>
        public float Offset { get; }
        /// <summary>Whether the group's parts are shown always, or only with the machine on or off.</summary>
        public GroupShown Shown { get; }
        /// <summary>Whether the group is shown with the machine on or off.</summary>
        public bool IsSeen(bool on) => Shown == GroupShown.Always || (Shown == GroupShown.WhileOn) == on;
        public MachineActivity Bit { get; }
        /// <summary>The shape of one stroke.</summary>
        public StrokeCurve Curve { get; }
        public GroupLevel Level { get; }
        /// <summary>An earlier group of the model this one follows, or -1.</summary>
        public int Follows { get; }

        /// <summary>Where the group stands in its stroke at a phase, shifted by its offset.</summary>
        public float Reach(float phase) {
            var turn = phase + Offset;
            // Crank gives a smooth wave. Rock swings from -1 to 1, and other motions go from 0 at
            // phase 0 up to 1 and back.
            if (Curve == StrokeCurve.Crank)
                return Motion == PartMotion.Rock ? Mathf.Sin(turn * 2f * Mathf.PI) : (1f - Mathf.Cos(turn * 2f * Mathf.PI)) * 0.5f;
            // Rock takes a second lift half a cycle later away from the first, so it pushes both
            // ways within -1 to 1. Other motions stay within 0 to 1.
            return Motion == PartMotion.Rock ? Lift(turn) - Lift(turn + 0.5f) : Lift(turn);
        }

        /// <summary>A smooth climb over the first share of each cycle, then zero for the rest of it.</summary>
        public static float Lift(float phase) {
            // Only the fraction of the phase counts. Floor wraps negative phases too, so -0.25
            // acts as 0.75.
            var turn = phase - Mathf.Floor(phase);
            if (turn >= RisingShare) return 0f;
            var step = turn / RisingShare;
            // Smoothstep over the rising share: phase 0.35 gives 0.5. It nears 1 just before 0.7,
            // then drops straight to 0.
            return step * step * (3f - 2f * step);
        }
    }
}
