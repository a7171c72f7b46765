using System;

namespace VoxelGame.Reports
{
    /// <summary>
    /// A ring of recent frame times, summarized as the average frame rate, the
    /// ninety-fifth percentile and the worst frame. Sorting happens in a scratch
    /// array at read time.
    /// </summary>
    public sealed class FrameStats
    {
        private readonly float[] _seconds;
        private readonly float[] _sorted;
        private int _next;
        private int _count;

        public FrameStats(int capacity)
        {
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Keep at least one frame.");
            }
            _seconds = new float[capacity];
            _sorted = new float[capacity];
        }

        public int Capacity => _seconds.Length;

        /// <summary>One rendered frame's length in seconds.</summary>
        public void Add(float seconds)
        {
            // Negative times count as zero.
            _seconds[_next] = Math.Max(0f, seconds);
            // Once full, each new sample overwrites the oldest, and the count stays at capacity.
            _next = (_next + 1) % _seconds.Length;
            _count = Math.Min(_count + 1, _seconds.Length);
        }

        /// <summary>Throw every sample away.</summary>
        public void Clear()
        {
            // Old values stay in the array but are never read, because reads stop at _count.
            _next = _count = 0;
        }

        /// <summary>False while there is not yet a frame to report on.</summary>
        public bool TrySummarize(float window, out int frames, out float seconds,
            out float averageFps, out float p95Ms, out float worstMs)
        {
            frames = 0;
            seconds = averageFps = p95Ms = worstMs = 0f;
            // Walks from the newest frame back until the window is covered, possibly one frame
            // past it. At least one frame is always taken, even for a window of zero or less.
            for (int back = 0; back < _count && (seconds < window || frames == 0); back++)
            {
                float value = _seconds[(_next - 1 - back + _seconds.Length) % _seconds.Length];
                _sorted[frames++] = value;
                seconds += value;
                worstMs = Math.Max(worstMs, value * 1000f);
            }
            if (frames == 0)
            {
                return false;
            }
            Array.Sort(_sorted, 0, frames);
            // Nearest rank. With 20 frames, ceil(19) - 1 gives index 18, the 19th smallest.
            p95Ms = _sorted[Math.Min(frames - 1, (int)Math.Ceiling(frames * 0.95) - 1)] * 1000f;
            // When every kept frame is zero, the rate is reported as 0 rather than dividing by
            // zero.
            averageFps = seconds > 0f ? frames / seconds : 0f;
            return true;
        }
    }
}
