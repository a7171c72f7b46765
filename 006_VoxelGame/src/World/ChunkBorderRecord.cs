using System;
using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// What a section's meshing asked about the blocks just across its four side borders, and what it
    /// decided: for each border block it was given, whether the face towards it was hidden, and the
    /// neighbour's state it saw. A later change on the neighbour's side can then be checked against
    /// this to find out whether the section has to be meshed again.
    /// </summary>
    public sealed class ChunkBorderRecord
    {
        /// <summary>
        /// Sides in SideOf's order: -X, +X, -Z, +Z.
        /// </summary>
        private const int Sides = 4;

        /// <summary>
        /// 16 heights × 16 blocks along a border.
        /// </summary>
        private const int BitsPerSide = 256;

        /// <summary>Whole words per side, the stride of every side's bits in the flat arrays.</summary>
        private const int WordsPerSide = 4;

        private readonly ulong[] _asked = new ulong[Sides * WordsPerSide];
        private readonly ulong[] _hidden = new ulong[Sides * WordsPerSide];
        private readonly ulong[] _stateAsked = new ulong[Sides * WordsPerSide];

        /// <summary>
        /// One byte per bit of every side, 4 × 256, indexed by the same bit number as the flags.
        /// </summary>
        private readonly byte[] _states = new byte[Sides * BitsPerSide];

        /// <summary>The lowest height the record covers.</summary>
        public int Bottom { get; private set; }

        /// <summary>Forgets everything asked and starts again from the given bottom height.</summary>
        public void Clear(int bottom)
        {
            Bottom = bottom;
            Clear();
        }

        /// <summary>
        /// _states is left as it is; it is only read where _stateAsked has its bit set.
        /// </summary>
        public void Clear()
        {
            Array.Clear(_asked, 0, _asked.Length);
            Array.Clear(_hidden, 0, _hidden.Length);
            Array.Clear(_stateAsked, 0, _stateAsked.Length);
        }

        /// <summary>Takes on everything another record holds.</summary>
        public void CopyFrom(ChunkBorderRecord source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            Bottom = source.Bottom;
            Array.Copy(source._asked, _asked, _asked.Length);
            Array.Copy(source._hidden, _hidden, _hidden.Length);
            Array.Copy(source._stateAsked, _stateAsked, _stateAsked.Length);
            Array.Copy(source._states, _states, _states.Length);
        }

        /// <summary>Remembers the state of a border block as the mesher saw it.</summary>
        public void RecordState(Vector3Int local, byte state)
        {
            if (!TryGetBit(local, out int bit)) return;
            // bit >> 6 is the word and bit & 63 the place in it: bit 300 is bit 44 of word 4, side
            // 1's first word.
            _stateAsked[bit >> 6] |= 1UL << (bit & 63);
            _states[bit] = state;
        }

        /// <summary>Remembers that the mesher was given this block to ask about, and what the opaque mesh did about it.</summary>
        public void Record(Vector3Int local, bool hidden)
        {
            if (!TryGetBit(local, out int bit)) return;
            ulong mask = 1UL << (bit & 63);
            _asked[bit >> 6] |= mask;
            if (hidden) _hidden[bit >> 6] |= mask;
            else _hidden[bit >> 6] &= ~mask;
        }

        /// <summary>
        /// Whether the neighbour now gives an answer this one was never given: a face it now hides where
        /// this one drew it, or the reverse, or a state that has changed.
        /// </summary>
        public bool IsStale(Vector2Int towardsNeighbour, ChunkData neighbour, ChunkData own, BlockCatalog blocks)
        {
            if (neighbour == null) throw new ArgumentNullException(nameof(neighbour));
            if (own == null) throw new ArgumentNullException(nameof(own));
            if (blocks == null) throw new ArgumentNullException(nameof(blocks));

            int side = SideOf(towardsNeighbour);
            for (int word = 0; word < WordsPerSide; word++)
            {
                ulong asked = _asked[side * WordsPerSide + word];
                // A word with nothing asked is skipped whole.
                if (asked == 0) continue;
                ulong hidden = _hidden[side * WordsPerSide + word];
                for (int b = 0; b < 64; b++)
                {
                    ulong mask = 1UL << b;
                    if ((asked & mask) == 0) continue;
                    int bit = word * 64 + b;
                    // Within a side, bit = y × 16 + along: bit 37 is height Bottom + 2, position
                    // 5.
                    int y = Bottom + bit / 16;
                    int along = bit % 16;
                    // Asks the question the mesher asked, against the neighbour's blocks now.
                    bool now = blocks.HidesFace(OwnBorderBlock(own, side, along, y), BlockFacing(neighbour, side, along, y));
                    if (now != ((hidden & mask) != 0)) return true;
                }
            }

            for (int word = 0; word < WordsPerSide; word++)
            {
                ulong asked = _stateAsked[side * WordsPerSide + word];
                for (int b = 0; asked != 0 && b < 64; b++)
                {
                    if ((asked & (1UL << b)) == 0) continue;
                    int bit = word * 64 + b;
                    int y = Bottom + bit / 16;
                    // The bit is within one side, so the side's offset is added to find its stored
                    // state.
                    if (StateFacing(neighbour, side, bit % 16, y) != _states[side * BitsPerSide + bit]) return true;
                }
            }
            return false;
        }

        /// <seealso cref="ChunkData.GetState"/>
        private static byte StateFacing(ChunkData neighbour, int side, int along, int y)
        {
            // The block just across the border in the neighbour's frame: across -X it is the
            // neighbour's x = 15.
            switch (side)
            {
                case 0: return neighbour.GetState(15, y, along);
                case 1: return neighbour.GetState(0, y, along);
                case 2: return neighbour.GetState(along, y, 15);
                default: return neighbour.GetState(along, y, 0);
            }
        }

        private static int SideOf(Vector2Int direction)
        {
            // Vector2Int's y stands for Z here: down is -Z and up is +Z.
            if (direction == Vector2Int.left) return 0;
            if (direction == Vector2Int.right) return 1;
            if (direction == Vector2Int.down) return 2;
            if (direction == Vector2Int.up) return 3;
            throw new ArgumentOutOfRangeException(nameof(direction), direction, "Expected one step along X or Z.");
        }

        /// <summary>
        /// Which bit a block sits under in one chunk's own frame, or false for a block that is not just
        /// across one of the section's side borders.
        /// </summary>
        private bool TryGetBit(Vector3Int local, out int bit)
        {
            bit = -1;
            int y = local.y - Bottom;
            if (y < 0 || y >= 16) return false;
            // Only a block just past one border and within the other axis counts; corners like
            // (-1, y, -1) are not recorded.
            bool along = local.x >= 0 && local.x < 16;
            bool across = local.z >= 0 && local.z < 16;
            int side, at;
            if (local.x == -1 && across) { side = 0; at = local.z; }
            else if (local.x == 16 && across) { side = 1; at = local.z; }
            else if (local.z == -1 && along) { side = 2; at = local.x; }
            else if (local.z == 16 && along) { side = 3; at = local.x; }
            else return false;
            // Example: local (-1, Bottom + 3, 7) is side 0, bit 0 × 256 + 3 × 16 + 7 = 55.
            bit = side * BitsPerSide + y * 16 + at;
            return true;
        }

        /// <summary>The block on this chunk's own boundary a face towards the neighbour looks at — the one the mesher itself looked up.</summary>
        private static BlockId OwnBorderBlock(ChunkData own, int side, int along, int y)
        {
            switch (side)
            {
                case 0: return own.GetBlock(0, y, along);
                case 1: return own.GetBlock(15, y, along);
                case 2: return own.GetBlock(along, y, 0);
                default: return own.GetBlock(along, y, 15);
            }
        }

        private static BlockId BlockFacing(ChunkData neighbour, int side, int along, int y)
        {
            switch (side)
            {
                case 0: return neighbour.GetBlock(15, y, along);
                case 1: return neighbour.GetBlock(0, y, along);
                case 2: return neighbour.GetBlock(along, y, 15);
                default: return neighbour.GetBlock(along, y, 0);
            }
        }
    }
}
