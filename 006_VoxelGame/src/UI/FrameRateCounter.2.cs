using System;

namespace VoxelGame.UI
{
    /// <summary>
    /// Counts frames over a window of time, so the overlay can show a frame rate that does not
    /// flicker: the number covers the whole window, not one noisy frame. Fed with the real,
    /// unscaled frame time, so it keeps counting while the game is paused.
    /// </summary>
    public sealed class FrameRateCounter
    {
        private readonly float _window;
        private float _elapsed;
        private float _slowest;
        private int _frames;

        public FrameRateCounter(float windowSeconds = 0.5f)
        {
            // A window of zero or less would close on every frame.
            if (windowSeconds <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(windowSeconds), "The window must be longer than zero.");
            }

            _window = windowSeconds;
        }

        /// <summary>Frames per second over the last full window.</summary>
        public float FramesPerSecond { get; private set; }

        /// <summary>Average frame time in milliseconds over the last full window.</summary>
        public float AverageMilliseconds { get; private set; }

        /// <summary>The slowest frame of the last full window, in milliseconds.</summary>
        public float SlowestMilliseconds { get; private set; }

        /// <summary>
        /// Count one frame. Returns <c>true</c> when a window has just closed and the numbers refreshed.
        /// </summary>
        public bool AddFrame(float deltaTime)
        {
            // Frames with no time are not counted, so they cannot inflate the frame rate.
            if (deltaTime <= 0f)
            {
                return false;
            }

            _frames++;
            _elapsed += deltaTime;
            if (deltaTime > _slowest)
            {
                _slowest = deltaTime;
            }

            if (_elapsed < _window)
            {
                return false;
            }

            // The real elapsed time is used, not the window, since the last frame overshoots it.
            // For example, 16 frames in 0.26 s give 61.5 fps and a 16.25 ms average.
            FramesPerSecond = _frames / _elapsed;
            AverageMilliseconds = _elapsed * 1000f / _frames;
            SlowestMilliseconds = _slowest * 1000f;
            // Time past the window is not carried into the next one.
            _frames = 0;
            _elapsed = 0f;
            _slowest = 0f;
            return true;
        }
    }
}
