using System;
using VoxelGame.Core.World;

namespace VoxelGame.Looks
{
    /// <summary>
    /// A block face's joins mask: one bit per neighbour along the face's four
    /// edges and four corners. A corner bit only counts when both edges beside
    /// it are joined too, which leaves 47 distinct masks out of 256.
    /// </summary>
    public static class FaceJoins
    {
        /// <summary>
        /// Bits 0-3 are the edges, and bits 4-7 are the corners.
        /// </summary>
        public const int Left = 1;
        public const int Right = 2;
        public const int Bottom = 4;
        public const int Top = 8;
        public const int BottomLeft = 16;
        public const int BottomRight = 32;
        public const int TopLeft = 64;
        public const int TopRight = 128;

        /// <summary>The number of masks FaceJoins.IndexOf distinguishes.</summary>
        public const int DistinctCount = 47;

        static readonly int[] IndexOfMask = CreateIndices();

        /// <summary>A joins mask with every corner bit cleared whose two neighbouring edge bits are not both set.</summary>
        public static int Normalize (int joins)
        {
            // Bits above the lowest eight are dropped.
            joins &= 0xFF;
            // For example, Left | BottomLeft (17) becomes Left (1). BottomLeft survives only when
            // Left and Bottom are both set.
            if ((joins & (Left | Bottom)) != (Left | Bottom))
            {
                joins &= ~BottomLeft;
            }
            if ((joins & (Right | Bottom)) != (Right | Bottom))
            {
                joins &= ~BottomRight;
            }
            if ((joins & (Left | Top)) != (Left | Top))
            {
                joins &= ~TopLeft;
            }
            if ((joins & (Right | Top)) != (Right | Top))
            {
                joins &= ~TopRight;
            }
            return joins;
        }

        /// <summary>The index of a (normalized) joins mask: FaceJoins.MaskAt is the other direction.</summary>
        public static int IndexOf (int normalizedJoins)
        {
            // Any int works here: the bits are masked, and every raw mask holds its normalized
            // mask's index.
            return IndexOfMask[normalizedJoins & 0xFF];
        }

        /// <summary>The normalized joins mask of an index.</summary>
        public static int MaskAt (int index)
        {
            // Walks all 256 masks on each call. An index outside 0..46 reaches the throw.
            for (int joins = 0; joins < 256; joins++)
            {
                if (Normalize(joins) == joins && IndexOfMask[joins] == index)
                {
                    return joins;
                }
            }
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        static int[] CreateIndices ()
        {
            var indices = new int[256];
            // Indices go to normalized masks in ascending order: masks 0..15 get 0..15, and 21
            // (Left | Bottom | BottomLeft) gets 16.
            int next = 0;
            for (int joins = 0; joins < 256; joins++)
            {
                if (Normalize(joins) == joins)
                {
                    indices[joins] = next++;
                }
            }
            // Normalizing only clears bits, so the normalized mask is never larger than the raw
            // one, and its slot was already set in the first pass.
            for (int joins = 0; joins < 256; joins++)
            {
                indices[joins] = indices[Normalize(joins)];
            }
            return indices;
        }
    }
}
