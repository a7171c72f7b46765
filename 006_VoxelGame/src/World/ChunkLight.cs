using System;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// The light of one chunk column: one packed byte per cell (see <see cref="ChunkLighting.Pack"/>),
    /// held per section and only for the sections whose light has been worked out.
    /// </summary>
    public sealed class ChunkLight
    {
        private const int SectionCells = 16 * 16 * 16;

        // The arrays are kept when cleared, so a reused light allocates nothing; _has says which
        // of them hold this column's light.
        private byte[][] _sections = new byte[0][];
        private bool[] _has = new bool[0];

        public ChunkLight(HeightRange heights)
        {
            Clear(heights);
        }

        /// <summary>The heights the light is laid out over.</summary>
        public HeightRange Heights { get; private set; }

        public int SectionCount => _sections.Length;

        /// <summary>Whether a section's light has been worked out.</summary>
        public bool Has(int section) => (uint)section < (uint)_has.Length && _has[section];

        /// <summary>Whether the light of a height has been worked out.</summary>
        public bool HasAt(int y) => Heights.Contains(y) && _has[Heights.SectionOf(y)];

        /// <summary>The packed light of a cell; 0 in a section without light.</summary>
        public byte Get(int x, int y, int z)
        {
            int section = Heights.SectionOf(y);
            return _has[section] ? _sections[section][Index(x, y, z)] : (byte)0;
        }

        /// <summary>The packed light of a cell, or <paramref name="fallback"/> where it is not known.</summary>
        public byte GetOr(int x, int y, int z, byte fallback) => HasAt(y) ? Get(x, y, z) : fallback;

        /// <summary>Sets a cell's light, and marks its section as having light.</summary>
        public void Set(int x, int y, int z, byte light)
        {
            int section = Heights.SectionOf(y);
            if (!_has[section])
            {
                if (_sections[section] == null) _sections[section] = new byte[SectionCells];
                else Array.Clear(_sections[section], 0, SectionCells);
                _has[section] = true;
            }
            _sections[section][Index(x, y, z)] = light;
        }

        /// <summary>Forgets all light and lays it out over <paramref name="heights"/>.</summary>
        public void Clear(HeightRange heights)
        {
            Heights = heights;
            if (_sections.Length != heights.SectionCount)
            {
                _sections = new byte[heights.SectionCount][];
                _has = new bool[heights.SectionCount];
            }
            else Array.Clear(_has, 0, _has.Length);
        }

        /// <summary>Takes on everything another light holds.</summary>
        public void CopyFrom(ChunkLight source)
        {
            Clear(source.Heights);
            for (int s = 0; s < _has.Length; s++)
            {
                if (!source._has[s]) continue;
                if (_sections[s] == null) _sections[s] = new byte[SectionCells];
                Buffer.BlockCopy(source._sections[s], 0, _sections[s], 0, SectionCells);
                _has[s] = true;
            }
        }

        /// <summary>The bytes the worked-out sections take.</summary>
        public long Bytes
        {
            get
            {
                long bytes = 0;
                foreach (bool has in _has) if (has) bytes += SectionCells;
                return bytes;
            }
        }

        private static int Index(int x, int y, int z) => (((y & 15) * 16) + z) * 16 + x;
    }
}
