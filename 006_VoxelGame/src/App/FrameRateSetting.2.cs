using System;
using UnityEngine;

namespace VoxelGame.App
{
    /// <summary>
    /// The number of frames a second the game renders, as the player chooses it.
    /// </summary>
    public static class FrameRateSetting
    {
        /// <summary>Where the player's choice is kept.</summary>
        public const string PrefsKey = "VoxelGame.FrameRateLimit";

        /// <summary>The limit that stands for no limit.</summary>
        public const int Unlimited = 0;

        /// <summary>The choice read before the player chooses one; what the options dialog offers first.</summary>
        public const int Default = Unlimited;

        /// <summary>
        /// The limits the player chooses between, the last being unlimited.
        /// </summary>
        public static readonly int[] Steps = { 30, 60, 90, 120, 144, 165, 240, Unlimited };

        public static event Action<int> Changed;

        public static int Value
        {
            // A stored value is snapped to a step. Stored 75 is equally far from 60 and 90, and
            // the strict comparison in IndexOf keeps the earlier one, so it reads as 60. Zero or
            // less reads as unlimited.
            get => Steps[IndexOf(PlayerPrefs.GetInt(PrefsKey, Default))];
            set
            {
                int limit = Steps[IndexOf(value)];
                // Read before writing, so Changed fires only on a real change. Apply still runs
                // every time.
                int previous = Value;
                PlayerPrefs.SetInt(PrefsKey, limit);
                Apply(limit);
                if (limit != previous)
                    Changed?.Invoke(limit);
            }
        }

        /// <summary>The index of the step nearest a limit; the unlimited step for zero or less.</summary>
        public static int IndexOf(int limit)
        {
            if (limit <= 0)
                return Steps.Length - 1; // the unlimited step is the only non-positive one, and the last

            // The nearest rather than the equal one: a limit saved by a build whose list it
            // is not any more reads as the number in it that is closest.
            int best = 0;
            // Starts at 1 because best begins at 0, and stops before the last step, so a positive
            // limit never maps to unlimited. For example, 1000 reads as 240.
            for (int i = 1; i < Steps.Length - 1; i++)
                if (Math.Abs(Steps[i] - limit) < Math.Abs(Steps[best] - limit))
                    best = i;
            return best;
        }

        /// <summary>The limit Unity is given for a step; -1, uncapped, stands for unlimited.</summary>
        public static int TargetFrameRate(int limit) => limit > 0 ? limit : -1;

        public static void Apply(int limit)
        {
            Application.targetFrameRate = TargetFrameRate(limit);
        }

        /// <summary>
        /// Runs before the first scene loads, so the first frames already render at the saved
        /// limit.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ApplyAtStart()
        {
            Apply(Value);
        }
    }
}
