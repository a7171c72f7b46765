using System;
using VoxelGame.Core.Items;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// Everything of a machine's process that saving needs back
    /// (<see cref="MachineProcess.State"/>, <see cref="MachineProcess.Restore"/>).
    /// The sub-tick counters are left out: they are a tick's worth at most.
    /// </summary>
    public readonly struct MachineState : IEquatable<MachineState>
    {
        /// <summary>
        /// Negative counts become zero, and the burn left never exceeds the whole burn.
        /// </summary>
        public MachineState(RecipeId recipe, int progressTicks, bool isWorking, int burnTicksLeft, int burnTicks, RecipeId chosen = RecipeId.None, int waterLiters = 0, int speedPermille = MachineProcess.FullSpeed)
        {
            Recipe = recipe;
            ProgressTicks = Math.Max(0, progressTicks);
            IsWorking = isWorking;
            BurnTicks = Math.Max(0, burnTicks);
            // This runs after BurnTicks is clamped: 50 left of 40 reads as 40.
            BurnTicksLeft = Math.Max(0, Math.Min(burnTicksLeft, BurnTicks));
            Chosen = chosen;
            WaterLiters = Math.Max(0, waterLiters);
            // Speed is clamped to 0..2000 and kept as a shortfall. 1600 is stored as -600 and
            // reads back as 1600, and a default state reads 1000.
            _speedLost = MachineProcess.FullSpeed - Math.Max(0, Math.Min(MachineProcess.MostSpeed, speedPermille));
        }

        /// <summary>What it is running at, in thousandths — <see cref="MachineProcess.Speed"/>, clamped to what one can be.</summary>
        public int SpeedPermille => MachineProcess.FullSpeed - _speedLost;

        /// <summary>The shortfall below full speed, kept so that a default state reads full speed.</summary>
        private readonly int _speedLost;

        public int WaterLiters { get; }

        public RecipeId Recipe { get; }

        public int ProgressTicks { get; }

        public bool IsWorking { get; }

        public int BurnTicksLeft { get; }

        public int BurnTicks { get; }

        /// <summary>What the player chose of its menu; <see cref="RecipeId.None"/> for the first match.</summary>
        public RecipeId Chosen { get; }

        public bool Equals(MachineState other) =>
            Recipe == other.Recipe && ProgressTicks == other.ProgressTicks
            && IsWorking == other.IsWorking && BurnTicksLeft == other.BurnTicksLeft && BurnTicks == other.BurnTicks && Chosen == other.Chosen && WaterLiters == other.WaterLiters && _speedLost == other._speedLost;
        public override bool Equals(object obj) => obj is MachineState state && Equals(state);
        public override int GetHashCode() => HashCode.Combine(Recipe, ProgressTicks, IsWorking, BurnTicksLeft, BurnTicks, Chosen, WaterLiters, _speedLost);

        /// <summary>
        /// Only a speed under full is written; one above full is not shown.
        /// </summary>
        public override string ToString() =>
            $"{Recipe} {ProgressTicks} ticks{(IsWorking ? " working" : "")}, fire {BurnTicksLeft}/{BurnTicks}"
            + (Chosen != RecipeId.None ? $", chosen {Chosen}" : "")
            + (WaterLiters > 0 ? $", water {WaterLiters} l" : "")
            + (_speedLost > 0 ? $", speed {SpeedPermille}/1000" : "");
    }
}
