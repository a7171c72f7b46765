using System;

namespace VoxelGame.UI {

    /// <summary>
    /// Counts frames over a window of real time, so the F3 overlay can show a
    /// frame rate that moves once per window instead of once a frame. Takes the
    /// frame's length in seconds rather than asking Unity for it, so the
    /// arithmetic can be tested without running the game.
    /// </summary>
    public sealed class FrameRateCounter {

        private readonly float _window;

        private float _elapsed;
        private float _slowest;
        private int _frames;

        /// <summary>
        /// A zero or negative window would close on every frame, so it is rejected here.
        /// </summary>
        public FrameRateCounter(float windowSeconds = 0.5f) {
            if (windowSeconds <= 0f) {
                throw new ArgumentOutOfRangeException(nameof(windowSeconds), "The window must be longer than zero.");
            }
            _window = windowSeconds;
        }

        /// <summary>Frames per second over the last window.</summary>
        public float FramesPerSecond { get; private set; }

        /// <summary>How many milliseconds an average frame of the last window took.</summary>
        public float AverageMilliseconds { get; private set; }

        /// <summary>The slowest frame of the last window, in milliseconds.</summary>
        public float SlowestMilliseconds { get; private set; }

        /// <summary>
        /// Counts one frame and reports whether a window has just finished - the values
        /// above only change on those frames, so the caller redraws at the same rate.
        /// </summary>
        public bool AddFrame(float deltaTime) {
            // A zero or negative delta is ignored and not counted as a frame.
            if (deltaTime <= 0f) {
                return false;
            }

            _frames++;
            _elapsed += deltaTime;
            if (deltaTime > _slowest) {
                _slowest = deltaTime;
            }

            // A window closes on the first frame that reaches it, so it may run a little long. The
            // values divide by the true elapsed time: 15 frames over 0.25 s give 60 FPS and 16.7
            // ms.
            if (_elapsed < _window) {
                return false;
            }

            FramesPerSecond = _frames / _elapsed;
            AverageMilliseconds = _elapsed * 1000f / _frames;
            SlowestMilliseconds = _slowest * 1000f;

            // Every window starts from nothing, slowest frame included.
            _frames = 0;
            _elapsed = 0f;
            _slowest = 0f;

            return true;
        }
    }
}
