using UnityEngine;

namespace VoxelGame.Player
{
    /// <summary>
    ///     The arm's motions outside first-person walking: the single swing of the attack
    ///     button, and the rhythmic one while a tool's own button is down.
    /// </summary>
    public sealed class ArmSwing
    {
        public const float SwingSeconds = 0.25f;

        /// <summary>How long one rhythmic motion lasts before it repeats.</summary>
        public const float UsingSeconds = 0.35f;

        /// <summary>Where the motion turns from rising to falling, as a fraction of its length.</summary>
        public const float ContactFraction = 0.35f;

        /// <summary>The moment of a strike's contact, in seconds from the start of the motion.</summary>
        public const float FirstContactSeconds = 0.122499995f;

        public const float Amplitude = 60f;

        private float _usingTime;
        /// <summary>
        /// Starts past the swing's length, so no swing plays until Swing is called.
        /// </summary>
        private float _sinceSwing = float.MaxValue;

        /// <summary>True while a tool's button is down.</summary>
        public bool IsUsing { get; set; }

        /// <summary>The arm's current forward angle, in degrees.</summary>
        public float Angle { get; private set; }

        /// <summary>How far into its length the motion in <see cref="Angle"/> is, 0 to 1:
        /// the single swing's own, and while using the rhythmic one's.</summary>
        public float Progress { get; private set; }

        public void Swing()
        {
            _sinceSwing = 0f;
        }

        /// <summary>Advances the motions by a frame, and returns the arm's current angle.</summary>
        public float Advance(float deltaTime)
        {
            // A negative delta would run the motions backwards.
            deltaTime = Mathf.Max(0f, deltaTime);

            float swing = 0f;
            float swingProgress = 0f;
            if (_sinceSwing < SwingSeconds)
            {
                _sinceSwing += deltaTime;
                swingProgress = Mathf.Clamp01(_sinceSwing / SwingSeconds);
                swing = Pulse(swingProgress);
            }

            float using_ = 0f;
            float usingProgress = 0f;
            if (IsUsing)
            {
                _usingTime += deltaTime;
                usingProgress = Mathf.Repeat(_usingTime / UsingSeconds, 1f);
                using_ = Pulse(usingProgress);
            }
            else
            {
                // Letting go resets the rhythm, so the next press starts from rest.
                _usingTime = 0f;
            }

            Angle = Mathf.Max(swing, using_) * Amplitude;
            // Progress follows whichever motion sets the angle. A finished swing's 1 reads as 0,
            // keeping Progress below 1.
            Progress = using_ >= swing ? IsUsing ? usingProgress : 0f : swingProgress;
            if (Progress >= 1f)
                Progress = 0f;
            return Angle;
        }

        /// <summary>
        ///     A rise along a quarter sine over the first 35% of the motion, then a fall along a
        ///     quarter cosine over the rest.
        /// </summary>
        private static float Pulse(float t)
        {
            // 0 at the start, 1 at contact, 0 at the end, with no jump where the two halves meet.
            return t < ContactFraction
                ? Mathf.Sin(t / ContactFraction * Mathf.PI * 0.5f)
                : Mathf.Cos((t - ContactFraction) / (1f - ContactFraction) * Mathf.PI * 0.5f);
        }
    }
}
