using UnityEngine;

namespace VoxelGame.Looks
{
    /// <summary>
    /// The six outward face normals and corners of a block, once for the whole world.
    /// </summary>
    public static class BlockFaces
    {
        /// <summary>The number of faces of a block.</summary>
        public const int Count = 6;

        /// <summary>The six faces, in the order GetNormal and GetCorners table them.</summary>
        public static readonly BlockFace[] All =
        {
            BlockFace.Top,
            BlockFace.Bottom,
            BlockFace.North,
            BlockFace.South,
            BlockFace.East,
            BlockFace.West,
        };

        /// <summary>The block's outward normal from the asked face, in whole blocks.</summary>
        public static Vector3Int GetNormal (BlockFace face)
        {
            // Indexes by the enum's value, so Normals, Corners and EdgeSteps must follow the order
            // of All.
            return Normals[(int)face];
        }

        /// <summary>The face's four corners, in the block's (lower corner's) frame.</summary>
        public static Vector3[] GetCorners (BlockFace face)
        {
            // Returns the stored array, not a copy. Writing into it changes the corners for every
            // caller, and EdgeSteps, built once from Corners, would not follow.
            return Corners[(int)face];
        }

        /// <summary>
        /// The face that stands for the given face along a world axis: Top when
        /// the face's normal lies along <paramref name="axis"/>; otherwise Bottom
        /// when it lies along <paramref name="web"/>, else North.
        /// <paramref name="quarterTurn"/> tells whether the face's first two
        /// corners share their coordinate on the other axis.
        ///
        /// Axis numbers are world axis numbers (x 0, y 1, z 2).
        /// </summary>
        public static BlockFace AlongAxis (BlockFace face, int axis, int web, out bool quarterTurn)
        {
            var normal = Normals[(int)face];
            BlockFace along;
            int across;
            // Vector3Int's indexer takes only 0..2; any other axis number throws.
            if (normal[axis] != 0)
            {
                along = BlockFace.Top;
                across = web;
            }
            else
            {
                // Here the normal lies along neither given axis, so it lies along the third one.
                along = normal[web] != 0 ? BlockFace.Bottom : BlockFace.North;
                across = axis;
            }
            var corner = Corners[(int)face];
            // Example: East with axis 0 gives Top. With web 2, its corners (1,0,0) and (1,1,0)
            // share z = 0, so quarterTurn is true. With web 1 they differ in y, so it is false.
            quarterTurn = corner[1][across] == corner[0][across];
            return along;
        }

        /// <summary>
        /// The step, within the face's plane, from the face's centre out across
        /// the given edge.
        /// </summary>
        /// <param name="edge">
        /// 0: the corner0-corner1 edge; 1: corner2-corner3; 2: corner0-corner3;
        /// 3: corner1-corner2.
        /// </param>
        public static Vector3Int GetEdgeStep (BlockFace face, int edge)
        {
            // edge must be 0..3. A larger value reads the next face's steps.
            return EdgeSteps[(int)face * 4 + edge];
        }

        static Vector3Int[] CreateEdgeSteps ()
        {
            // Example for Top: the centre is (0.5,1,0.5). Edge 0 gives (0,1,0)+(0,1,1)-(1,2,1) =
            // (-1,0,0), and edge 3 gives (0,0,1).
            var steps = new Vector3Int[Count * 4];
            for (int face = 0; face < Count; face++)
            {
                var c = Corners[face];
                var center = (c[0] + c[1] + c[2] + c[3]) * 0.25f;
                // The sum of an edge's two corners minus twice the centre is
                // twice the offset from the centre to the edge's midpoint: a
                // unit step pointing out across that edge.
                steps[face * 4] = Vector3Int.RoundToInt(c[0] + c[1] - 2f * center);
                steps[face * 4 + 1] = Vector3Int.RoundToInt(c[2] + c[3] - 2f * center);
                steps[face * 4 + 2] = Vector3Int.RoundToInt(c[0] + c[3] - 2f * center);
                steps[face * 4 + 3] = Vector3Int.RoundToInt(c[1] + c[2] - 2f * center);
            }
            return steps;
        }

        static readonly Vector3Int[] Normals =
        {
            Vector3Int.up,
            Vector3Int.down,
            new Vector3Int (0, 0, 1),
            new Vector3Int (0, 0, -1),
            Vector3Int.right,
            Vector3Int.left,
        };

        /// <summary>
        /// Each face's corners run round it in turn, so edges 0 and 1 lie opposite, as do edges 2
        /// and 3. CreateEdgeSteps relies on this.
        /// </summary>
        static readonly Vector3[][] Corners =
        {
            new[] // Top
            {
                new Vector3 (0, 1, 0),
                new Vector3 (0, 1, 1),
                new Vector3 (1, 1, 1),
                new Vector3 (1, 1, 0),
            },
            new[] // Bottom
            {
                new Vector3 (0, 0, 0),
                new Vector3 (1, 0, 0),
                new Vector3 (1, 0, 1),
                new Vector3 (0, 0, 1),
            },
            new[] // North (+z)
            {
                new Vector3 (1, 0, 1),
                new Vector3 (1, 1, 1),
                new Vector3 (0, 1, 1),
                new Vector3 (0, 0, 1),
            },
            new[] // South (-z)
            {
                new Vector3 (0, 0, 0),
                new Vector3 (0, 1, 0),
                new Vector3 (1, 1, 0),
                new Vector3 (1, 0, 0),
            },
            new[] // East (+x)
            {
                new Vector3 (1, 0, 0),
                new Vector3 (1, 1, 0),
                new Vector3 (1, 1, 1),
                new Vector3 (1, 0, 1),
            },
            new[] // West (-x)
            {
                new Vector3 (0, 0, 1),
                new Vector3 (0, 1, 1),
                new Vector3 (0, 1, 0),
                new Vector3 (0, 0, 0),
            },
        };

        /// <summary>
        /// Static initializers run in text order. This is declared after Corners so CreateEdgeSteps
        /// finds Corners already set; moved above, it would meet a null Corners.
        /// </summary>
        static readonly Vector3Int[] EdgeSteps = CreateEdgeSteps();
    }
}
