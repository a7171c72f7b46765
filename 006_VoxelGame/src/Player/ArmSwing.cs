using UnityEngine;

namespace VoxelGame.Player
{
    /// <summary>
    /// Turns two pulses into an arm angle: a single swing started by Swing, and a motion that
    /// repeats while IsUsing holds.
    /// </summary>
    public sealed class ArmSwing
    {
        public const float SwingSeconds = 0.25f;   // One swing, ending ready to swing again.
        public const float UsingSeconds = 0.35f;   // Time for one motion while using something.
        public const float ContactFraction = 0.35f;   // Where in a motion the arm is at its furthest.
        /// <summary>
        /// 0.35 × 0.35 = 0.1225 s after use starts, the arm first reaches its furthest.
        /// </summary>
        public const float FirstContactSeconds = ContactFraction * UsingSeconds;
        public const float Amplitude = 60f;

        public bool IsUsing { get; set; }
        public float Angle { get; private set; }
        public float Progress { get; private set; }
        float _sinceSwing = float.MaxValue;   // Started quiet, so the arm does not swing with no reason on the first frame.
        float _usingTime;

        public void Swing()
        {
            _sinceSwing = 0f;
        }

        /// <summary>
        /// Steps time along and returns the angle. The larger of the two pulses wins.
        /// </summary>
        public float Advance(float deltaTime)
        {
            // A negative step is clamped, so time never runs backward.
            deltaTime = Mathf.Max(0f, deltaTime);

            float swing = 0f;
            float swingProgress = 0f;
            // The swing advances only until it reaches SwingSeconds, after which it stays at rest.
            if (_sinceSwing < SwingSeconds)
            {
                // Calling Swing mid-swing restarts the swing from the beginning.
                _sinceSwing += deltaTime;
                swingProgress = Mathf.Clamp01(_sinceSwing / SwingSeconds);
                swing = Pulse(swingProgress);
            }

            float use = 0f;
            float useProgress = 0f;
            if (IsUsing)
            {
                _usingTime += deltaTime;
                // The motion wraps every UsingSeconds; 0.42 s of use gives progress 0.2.
                useProgress = Mathf.Repeat(_usingTime / UsingSeconds, 1f);
                use = Pulse(useProgress);
            }
            else
            {
                // Stopping resets the motion, so the next use starts from rest.
                _usingTime = 0f;
            }

            Angle = Mathf.Max(swing, use) * Amplitude;
            // Progress follows whichever pulse gives the angle. A tie goes to use, which is 0 when
            // not using.
            Progress = use >= swing ? (IsUsing ? useProgress : 0f) : swingProgress;

            // A finished pulse reports 0, the same as rest.
            if (Progress >= 1f) Progress = 0f;
            return Angle;
        }

        /// <summary>
        /// Rises by a quarter sine from 0 to 1 at ContactFraction, then falls by a quarter cosine
        /// back to 0 at t = 1.
        /// </summary>
        static float Pulse(float t)
        {
            if (t < ContactFraction) return Mathf.Sin((t / ContactFraction) * Mathf.PI * 0.5f);
            return Mathf.Cos(((t - ContactFraction) / (1f - ContactFraction)) * Mathf.PI * 0.5f);
        }
    }
}
