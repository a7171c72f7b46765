using UnityEngine;

namespace VoxelGame.World
{
    /// <summary>
    /// The six faces of a cube: their directions and which corners belong to
    /// each face.
    /// </summary>
    public static class BlockFaces
    {
        /// <summary>
        /// All, Normals and Corners are indexed by (int)face, so their order must follow the
        /// BlockFace values.
        /// </summary>
        public const int Count = 6;

        /// <summary>All faces.</summary>
        public static readonly BlockFace[] All =
        {
            BlockFace.Top, BlockFace.Bottom,
            BlockFace.North, BlockFace.South,
            BlockFace.East, BlockFace.West,
        };

        /// <summary>
        /// The unit step to the cell across each face.
        /// </summary>
        private static readonly Vector3Int[] Normals =
        {
            Vector3Int.up,
            Vector3Int.down,
            new Vector3Int(0, 0, 1),
            new Vector3Int(0, 0, -1),
            Vector3Int.right,
            Vector3Int.left,
        };

        /// <summary>
        /// Corners of each face, wound so the face points outwards.
        /// </summary>
        private static readonly Vector3[][] Corners =
        {
            // Top (+Y)
            new[] { new Vector3(0, 1, 0), new Vector3(0, 1, 1),
                    new Vector3(1, 1, 1), new Vector3(1, 1, 0) },
            // Bottom (-Y)
            new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0),
                    new Vector3(1, 0, 1), new Vector3(0, 0, 1) },
            // North (+Z)
            new[] { new Vector3(1, 0, 1), new Vector3(1, 1, 1),
                    new Vector3(0, 1, 1), new Vector3(0, 0, 1) },
            // South (-Z)
            new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0),
                    new Vector3(1, 1, 0), new Vector3(1, 0, 0) },
            // East (+X)
            new[] { new Vector3(1, 0, 0), new Vector3(1, 1, 0),
                    new Vector3(1, 1, 1), new Vector3(1, 0, 1) },
            // West (-X)
            new[] { new Vector3(0, 0, 1), new Vector3(0, 1, 1),
                    new Vector3(0, 1, 0), new Vector3(0, 0, 0) },
        };

        public static Vector3Int GetNormal(BlockFace face) => Normals[(int)face];

        /// <summary>The four corners of a face, wound so the face points outwards.</summary>
        public static Vector3[] GetCorners(BlockFace face) => Corners[(int)face];

        /// <summary>
        /// The neighbour an edge of a face is shared with, in world cells.
        /// Edge 0 runs between corners 0 and 1, edge 1 between corners 2 and 3,
        /// edge 2 between corners 0 and 3 and edge 3 between corners 1 and 2.
        /// Derived from the corners rather than written down, so it cannot
        /// disagree with what gets drawn.
        /// </summary>
        public static Vector3Int GetEdgeStep(BlockFace face, int edge) =>
            EdgeSteps[(int)face * 4 + edge];

        /// <summary>
        /// For Top, the centre is (0.5,1,0.5). Edge 0 gives (0,2,1)-(1,2,1) = (-1,0,0). Edge 1
        /// gives (1,0,0), edge 2 gives (0,0,-1) and edge 3 gives (0,0,1).
        /// </summary>
        private static Vector3Int[] CreateEdgeSteps()
        {
            var steps = new Vector3Int[Count * 4];
            for (int face = 0; face < Count; face++)
            {
                var corners = Corners[face];
                var centre = (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25f;
                // The sum of an edge's two corners less twice the centre is the
                // step to the neighbouring cell. All corners are whole, so this is exact.
                steps[face * 4] = Vector3Int.RoundToInt(corners[0] + corners[1] - 2f * centre);
                steps[face * 4 + 1] = Vector3Int.RoundToInt(corners[2] + corners[3] - 2f * centre);
                steps[face * 4 + 2] = Vector3Int.RoundToInt(corners[0] + corners[3] - 2f * centre);
                steps[face * 4 + 3] = Vector3Int.RoundToInt(corners[1] + corners[2] - 2f * centre);
            }
            return steps;
        }

        /// <summary>
        /// This must stay declared after Corners. Static initializers run in textual order, and
        /// CreateEdgeSteps reads Corners.
        /// </summary>
        private static readonly Vector3Int[] EdgeSteps = CreateEdgeSteps();
    }

    /// <summary>
    /// Which edges and corners of a face have a neighbour it joins with, as
    /// eight bits. <see cref="Normalize"/> decides which of those bits count.
    /// </summary>
    public static class FaceJoins
    {
        /// <summary>Edges, on the low nibble.</summary>
        public const int Left = 1, Right = 2, Bottom = 4, Top = 8;

        /// <summary>Corners, on the high nibble.</summary>
        public const int BottomLeft = 16, BottomRight = 32, TopLeft = 64, TopRight = 128;

        /// <summary>
        /// The number of distinct normalized masks.
        /// </summary>
        public const int DistinctCount = 47;

        /// <summary>
        /// A corner counts only when both edges beside it do, leaving 47
        /// distinct masks.
        /// </summary>
        public static int Normalize(int joins)
        {
            // Only the eight join bits matter. Higher bits are ignored.
            joins &= 0xFF;
            // For example, Left|Top|BottomLeft (25) becomes 9, because BottomLeft lacks Bottom.
            if ((joins & (Left | Bottom)) != (Left | Bottom))
                joins &= ~BottomLeft;
            if ((joins & (Right | Bottom)) != (Right | Bottom))
                joins &= ~BottomRight;
            if ((joins & (Left | Top)) != (Left | Top))
                joins &= ~TopLeft;
            if ((joins & (Right | Top)) != (Right | Top))
                joins &= ~TopRight;
            return joins;
        }

        /// <summary>The tile a normalized mask draws, in 0..46.</summary>
        public static int IndexOf(int normalizedJoins) =>
            IndexOfMask[normalizedJoins & 0xFF];

        /// <summary>The mask drawn by a tile, for building the atlas.</summary>
        public static int MaskAt(int index)
        {
            // Only normalized masks are returned. Indices outside 0..46 match nothing and throw.
            for (int mask = 0; mask < 256; mask++)
                if (Normalize(mask) == mask && IndexOfMask[mask] == index)
                    return mask;
            throw new System.ArgumentOutOfRangeException(nameof(index));
        }

        private static int[] CreateIndices()
        {
            var indices = new int[256];
            int next = 0;
            // Normalized masks get consecutive indices in ascending order. Masks 0..15 map to
            // 0..15, and 21 (Left|Bottom|BottomLeft) maps to 16. Changing Normalize reorders the
            // atlas tiles.
            for (int mask = 0; mask < 256; mask++)
                if (Normalize(mask) == mask)
                    indices[mask] = next++;
            // Every other mask borrows its normalized form's index. The first pass has already
            // filled those entries, so any mask passed to IndexOf finds its tile.
            for (int mask = 0; mask < 256; mask++)
                indices[mask] = indices[Normalize(mask)];
            return indices;
        }

        private static readonly int[] IndexOfMask = CreateIndices();
    }
}
