using System;
using UnityEngine;

namespace VoxelGame.App
{
    /// <summary>
    /// The speed limit for rendering, chosen on the settings screen.
    /// Unity draws a frame as fast as it can otherwise, and a machine
    /// that nearly keeps up stutters between frames.
    /// </summary>
    public static class FrameRateSetting
    {
        /// <summary>How the choice is kept between runs.</summary>
        public const string PrefsKey = "VoxelGame.FrameRateLimit";

        /// <summary>A limit of 0 frames per second, which is read as "as fast as possible".</summary>
        public const int Unlimited = 0;

        /// <summary>What a fresh install renders at: no limit.</summary>
        public const int Default = Unlimited;

        /// <summary>The limits the settings screen offers, slowest first, then «As fast as possible».</summary>
        public static readonly int[] Steps = { 30, 60, 90, 120, 144, 165, 240, Unlimited };

        /// <summary>A choice changed, with the new limit in frames per second, where 0 is no limit.</summary>
        public static event Action<int> Changed;

        /// <summary>The limit in frames per second, where 0 is no limit.</summary>
        public static int Value
        {
            get
            {
                int limit = PlayerPrefs.GetInt(PrefsKey, Default);
                // A stored value between steps reads as the nearest one, so 25 reads as 30 and the
                // getter only ever returns a listed step.
                return Steps[IndexOf(limit)];
            }
            set
            {
                int chosen = Steps[IndexOf(value)];
                // Read before saving, so Changed fires only when the step really moves: asking for
                // 58 while 60 is stored saves 60 again and raises nothing.
                int previous = Value;
                PlayerPrefs.SetInt(PrefsKey, chosen);
                Apply(chosen);
                if (chosen != previous) Changed?.Invoke(chosen);
            }
        }

        /// <summary>
        /// The index of the step nearest to a limit, so that a stored value
        /// between steps (25, say) reads as the nearest one (30) rather than failing.
        /// </summary>
        public static int IndexOf(int limit)
        {
            // Zero and every negative limit mean no limit, the last step.
            if (limit <= 0) return Steps.Length - 1;
            int nearest = 0;
            // The loop stops short of the last step, so a positive limit never lands on Unlimited:
            // 1000 reads as 240. A tie keeps the slower step, so 45 reads as 30.
            for (int i = 1; i < Steps.Length - 1; i++)
                if (Math.Abs(Steps[i] - limit) < Math.Abs(Steps[nearest] - limit)) nearest = i;
            return nearest;
        }

        /// <summary>What Unity's targetFrameRate is for a limit, where -1 is no limit.</summary>
        public static int TargetFrameRate(int limit) => limit > 0 ? limit : -1;

        public static void Apply(int limit) => Application.targetFrameRate = TargetFrameRate(limit);

        /// <summary>
        /// Runs before the first scene loads, so the stored limit holds from the first frame.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ApplyAtStart() => Apply(Value);
    }
}
