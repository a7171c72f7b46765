using System;
using System.Collections.Generic;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// What was last told to the players about a set of things, and what holds now: each round
    /// <see cref="Begin"/>s, <see cref="Add"/>s what holds, and asks whether that <see cref="Changed"/>
    /// from what was told. The order things are added in does not count.
    /// </summary>
    internal sealed class ToldSet<T>
    {
        private readonly bool _tellsEmpty;
        private readonly Func<T, T, bool> _same;
        private List<T> _told = new List<T>();
        private List<T> _now = new List<T>();

        /// <param name="tellsEmpty">Whether going from something to nothing is a change to tell.</param>
        /// <param name="same">When two things count as the same for telling; plain equality when none is given.</param>
        public ToldSet(bool tellsEmpty, Func<T, T, bool>? same = null)
        {
            _tellsEmpty = tellsEmpty;
            _same = same ?? EqualityComparer<T>.Default.Equals;
        }

        /// <summary>What was last told.</summary>
        public IReadOnlyList<T> Told => _told;

        /// <summary>Starts a round: nothing holds yet.</summary>
        public void Begin() => _now.Clear();

        public void Add(T item) => _now.Add(item);

        /// <summary>
        /// Whether what holds now differs from what was told; when it does, it becomes what was told.
        /// </summary>
        public bool Changed()
        {
            if (_now.Count == 0 && !_tellsEmpty)
                return false;
            if (Matches())
                return false;
            (_told, _now) = (_now, _told);
            _now.Clear();
            _now.AddRange(_told);
            return true;
        }

        /// <summary>A copy of what holds now.</summary>
        public T[] NowArray() => _now.ToArray();

        private bool Matches()
        {
            if (_now.Count != _told.Count)
                return false;
            var matched = new bool[_told.Count];
            foreach (T item in _now)
            {
                int found = -1;
                for (int i = 0; i < _told.Count && found < 0; i++)
                    if (!matched[i] && _same(item, _told[i]))
                        found = i;
                if (found < 0)
                    return false;
                matched[found] = true;
            }
            return true;
        }
    }
}
