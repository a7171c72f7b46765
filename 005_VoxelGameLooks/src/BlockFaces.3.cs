using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.Looks
{
    /// Geometry of the six faces of a block.
    public static class BlockFaces
    {
        public const int Count = 6;

        public static readonly BlockFace[] All =
        {
            BlockFace.Top, BlockFace.Bottom, BlockFace.North, BlockFace.South, BlockFace.East, BlockFace.West
        };

        /// <summary>
        /// Normals and Corners are indexed by (int)face, so their rows must follow BlockFace's
        /// numeric order. Here North is +z and East is +x.
        /// </summary>
        static readonly Vector3Int[] Normals =
        {
            Vector3Int.up, Vector3Int.down, new(0, 0, 1), new(0, 0, -1), Vector3Int.right, Vector3Int.left
        };

        // The four corners of each face, indexed by face.
        static readonly Vector3[][] Corners =
        {
            new Vector3[] { new(0, 1, 0), new(0, 1, 1), new(1, 1, 1), new(1, 1, 0) },
            new Vector3[] { new(0, 0, 0), new(1, 0, 0), new(1, 0, 1), new(0, 0, 1) },
            new Vector3[] { new(1, 0, 1), new(1, 1, 1), new(0, 1, 1), new(0, 0, 1) },
            new Vector3[] { new(0, 0, 0), new(0, 1, 0), new(1, 1, 0), new(1, 0, 0) },
            new Vector3[] { new(1, 0, 0), new(1, 1, 0), new(1, 1, 1), new(1, 0, 1) },
            new Vector3[] { new(0, 0, 1), new(0, 1, 1), new(0, 1, 0), new(0, 0, 0) }
        };

        public static Vector3Int GetNormal(BlockFace face)
        {
            return Normals[(int)face];
        }

        /// <summary>
        /// Returns the shared array, not a copy, so callers must not write into it. For every face,
        /// (c1 − c0) × (c2 − c0) points along the normal, and the edge numbering depends on this
        /// order.
        /// </summary>
        public static Vector3[] GetCorners(BlockFace face)
        {
            return Corners[(int)face];
        }

        /// <summary>
        /// Must stay below Corners, because static initializers run in textual order and
        /// CreateEdgeSteps reads Corners.
        /// </summary>
        static readonly Vector3Int[] EdgeSteps = CreateEdgeSteps();

        /// <summary>The step out of the face across one of its edges: edge 0 joins corners 0 and 1,
        /// edge 1 corners 2 and 3, edge 2 corners 0 and 3, edge 3 corners 1 and 2.</summary>
        public static Vector3Int GetEdgeStep(BlockFace face, int edge)
        {
            // edge must be 0..3. A larger value reads the next face's steps or runs past the
            // array.
            return EdgeSteps[(int)face * 4 + edge];
        }

        static Vector3Int[] CreateEdgeSteps()
        {
            var steps = new Vector3Int[Count * 4];
            for (var i = 0; i < Count; i++)
            {
                var corners = Corners[i];
                var center = (corners[0] + corners[1] + corners[2] + corners[3]) / 4f;
                // This is twice the edge midpoint minus the centre, a unit step in the face plane
                // with the normal part cancelling. For Top: (0,2,1) − (1,2,1) = (−1,0,0).
                steps[i * 4] = Vector3Int.RoundToInt(corners[0] + corners[1] - 2f * center);
                steps[i * 4 + 1] = Vector3Int.RoundToInt(corners[2] + corners[3] - 2f * center);
                steps[i * 4 + 2] = Vector3Int.RoundToInt(corners[0] + corners[3] - 2f * center);
                steps[i * 4 + 3] = Vector3Int.RoundToInt(corners[1] + corners[2] - 2f * center);
            }
            return steps;
        }
    }

    /// The joins a face has with its neighbours, stored as eight bits in face-local space.
    /// Bit 1 and 2 are the left and right edge, 4 and 8 the bottom and top edge,
    /// 16 to 128 the corners. A corner only counts when both edges beside it are set.
    public static class FaceJoins
    {
        public const int Left = 1;
        public const int Right = 2;
        public const int Bottom = 4;
        public const int Top = 8;
        public const int BottomLeft = 16;
        public const int BottomRight = 32;
        public const int TopLeft = 64;
        public const int TopRight = 128;

        /// <summary>
        /// Each of the 16 edge sets allows only the corners whose two edges are both set.
        /// </summary>
        public const int DistinctCount = 47;

        /// A byte exists for every combination, but only 47 distinct patterns.
        public static int Normalize(int joins)
        {
            // Drops the bits above the eighth. Example: Left | BottomLeft (17) becomes 1, because
            // Bottom is unset.
            joins &= 255;
            if ((joins & (Left | Bottom)) != (Left | Bottom)) joins &= ~BottomLeft;
            if ((joins & (Right | Bottom)) != (Right | Bottom)) joins &= ~BottomRight;
            if ((joins & (Left | Top)) != (Left | Top)) joins &= ~TopLeft;
            if ((joins & (Right | Top)) != (Right | Top)) joins &= ~TopRight;
            return joins;
        }

        static readonly int[] IndexOfMask = CreateIndices();

        public static int IndexOf(int normalizedJoins)
        {
            // Accepts any byte, normalized or not, because CreateIndices maps every byte to its
            // normalized form's index. Example: 0 gives 0, and 255 gives 46.
            return IndexOfMask[normalizedJoins & 255];
        }

        /// The normalized byte with a given index.
        public static int MaskAt(int index)
        {
            for (var mask = 0; mask < 256; mask++)
            {
                if (Normalize(mask) == mask && IndexOfMask[mask] == index) return mask;
            }
            // Thrown for any index outside 0..46.
            throw new System.ArgumentOutOfRangeException(nameof(index));
        }

        static int[] CreateIndices()
        {
            var result = new int[256];
            var next = 0;
            for (var i = 0; i < 256; i++)
            {
                // Normalized bytes are numbered in ascending order, so indices 0..46 follow their
                // numeric order.
                if (Normalize(i) == i) result[i] = next++;
            }
            for (var i = 0; i < 256; i++)
            {
                // Normalized slots map to themselves, so the numbers from the first pass are kept.
                result[i] = result[Normalize(i)];
            }
            return result;
        }
    }
}
