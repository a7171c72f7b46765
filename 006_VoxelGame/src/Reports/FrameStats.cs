using System;

namespace VoxelGame.Reports
{
    /// <summary>
    /// A window of recent frame times from one client. It keeps enough raw
    /// samples to answer average, 95% and worst questions without allocating,
    /// because a diagnostic that changes the frame it measures lies by itself.
    /// </summary>
    public sealed class FrameStats
    {
        private readonly float[] _seconds;
        private readonly float[] _sorted;
        private int _next;
        private int _count;

        public FrameStats(int capacity)
        {
            // A capacity of 0 would make the index wrap divide by zero.
            if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Keep at least one frame.");
            _seconds = new float[capacity];
            _sorted = new float[capacity];
        }

        public int Capacity => _seconds.Length;

        public void Add(float seconds)
        {
            // Negative times are stored as zero.
            _seconds[_next] = Math.Max(0f, seconds);
            _next = (_next + 1) % _seconds.Length;
            _count = Math.Min(_count + 1, _seconds.Length);
        }

        public void Clear()
        {
            // Old samples stay in the array; only _count decides what is read.
            _next = _count = 0;
        }

        /// <summary>
        /// Summarize the newest frames covering at least the window. A single frame
        /// longer than the window still counts.
        /// </summary>
        public bool TrySummarize(float window, out int frames, out float seconds,
            out float averageFps, out float p95Ms, out float worstMs)
        {
            frames = 0;
            seconds = averageFps = p95Ms = worstMs = 0f;
            // Walks newest to oldest until the window is covered. frames == 0 forces at least one
            // frame.
            for (int i = 0; i < _count && (seconds < window || frames == 0); i++)
            {
                float frame = _seconds[(_next - 1 - i + _seconds.Length) % _seconds.Length];
                _sorted[frames++] = frame;
                seconds += frame;
                worstMs = Math.Max(worstMs, frame * 1000f);
            }
            if (frames == 0) return false;

            Array.Sort(_sorted, 0, frames);
            // Nearest-rank 95th percentile: 10 frames give ceil(9.5) - 1 = 9, the worst frame.
            p95Ms = _sorted[Math.Min(frames - 1,
                (int)Math.Ceiling(frames * 0.95) - 1)] * 1000f;
            // This is zero when every frame in the window took zero time.
            averageFps = seconds > 0f ? frames / seconds : 0f;
            return true;
        }
    }
}
