using System.Collections.Generic;
using UnityEngine;
namespace VoxelGame.World
{
    /// <summary>
    /// Makes a changed water surface arrive over time instead of at once.
    ///
    /// This remembers, for every point of a surface that was last drawn, the
    /// height the surface has now and the height it had then, and eases between
    /// the two. Of the drawn surfaces at a point, the one nearest in height to
    /// the new level is the one it eases from; one further apart than
    /// <see cref="SameCorner"/> is a different sheet of water and is ignored.
    /// A point with no drawn surface to ease from is shown a little below its
    /// level, by at most <see cref="Rise"/> and never more than its depth.
    /// </summary>
    public sealed class WaterSurfaceBlend
    {
        public float Seconds { get; }
        public bool HasDrawn { get; private set; }

        // The drawn surfaces, keyed by which chunk column and where in it. Built
        // once and then only swapped - the same dictionaries cleared and refilled
        // every time round, with their lists kept for reuse.
        private Dictionary<long, List<(float Height, float From)>> _corners = new Dictionary<long, List<(float, float)>>();
        private Dictionary<long, List<(float Height, float From)>> _next = new Dictionary<long, List<(float, float)>>();
        private readonly Stack<List<(float, float)>> _spare = new Stack<List<(float, float)>>();
        private float _startedAt;

        /// A change of more than this many blocks is a corner with a different
        /// sheet of water at it, not a move.
        public const float SameCorner = 2f;

        /// The most a point with no drawn surface to ease from is shown below
        /// its level; never more than its depth.
        public const float Rise = 0.5f;

        public WaterSurfaceBlend(float seconds)
        {
            // Kept above zero so LeftAt never divides by zero.
            Seconds = Mathf.Max(0.01f, seconds);
        }

        /// How far a change has travelled, as the amount it has yet to: 1 just
        /// noted, 0 fully arrived.
        public float LeftAt(float now)
        {
            if (!HasDrawn) return 0f;
            // With Seconds 0.5, asking 0.2 seconds after Drawn gives 1 - 0.4 = 0.6; a time before
            // the start clamps to 1.
            return 1f - Mathf.Clamp01((now - _startedAt) / Seconds);
        }

        /// <summary>
        /// z goes through uint so a negative z fills only the low 32 bits and leaves x intact; z =
        /// -1 puts 0xFFFFFFFF in the low half only.
        /// </summary>
        private static long Key(int x, int z) => ((long)x << 32) | (uint)z;

        /// What to draw at a point, rather than the level it has now.
        public float ShownAt(int x, int z, float height, float depth, float now)
        {
            if (!HasDrawn) return height;

            float left = LeftAt(now);
            float moving = float.MaxValue;
            // Used when no drawn surface is close enough: depth 0.2 shows 0.2 below, depth 3 shows
            // 0.5 below, and a negative depth shows the level itself.
            float shown = height - Mathf.Min(Rise, Mathf.Max(0f, depth));
            if (_corners.TryGetValue(Key(x, z), out var drawn))
                foreach (var (from, was) in drawn)
                {
                    // Each entry holds the noted start first and the noted target second, and the
                    // target is what is compared with the level now. On a tie the earlier entry is
                    // kept.
                    float apart = Mathf.Abs(was - height);
                    if (apart > SameCorner || apart >= moving) continue;
                    moving = apart;
                    // Eases from start to target: start 4, target 6 and left 0.25 give 6 - 2 *
                    // 0.25 = 5.5.
                    shown = was + (from - was) * left;
                }
            return shown;
        }

        /// A point's level changed from start to target. A target already
        /// noted at that point is not noted again.
        public void Note(int x, int z, float start, float target)
        {
            long key = Key(x, z);
            if (!_next.TryGetValue(key, out var column))
            {
                column = _spare.Count > 0 ? _spare.Pop() : new List<(float, float)>(2);
                _next.Add(key, column);
            }
            foreach (var (from, to) in column)
                if (Mathf.Abs(to - target) < 0.0001f) return;
            column.Add((start, target));
        }

        /// The surfaces given to the mesh, which are now what is on screen.
        public void Drawn(float now)
        {
            // The old entries are handed back before the swap; after it, the emptied dictionary
            // collects the next round of notes.
            GiveBack(_corners);
            (_corners, _next) = (_next, _corners);
            _startedAt = now;
            HasDrawn = true;
        }

        /// The world changed enough that what was shown last says little about
        /// what it gets changed to.
        public void Forget()
        {
            GiveBack(_corners);
            GiveBack(_next);
            // Notes gathered since the last Drawn are dropped as well, and ShownAt returns levels
            // unchanged until Drawn is called again.
            HasDrawn = false;
        }

        private void GiveBack(Dictionary<long, List<(float Height, float From)>> corners)
        {
            foreach (var column in corners.Values)
            {
                column.Clear();
                _spare.Push(column);
            }
            corners.Clear();
        }
    }
}
