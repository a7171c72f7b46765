/*
 * Turns a build shape, at a given turn, into one mesh made of unit-cell quads. Fill collects the
 * occupied cells, always including the origin, trims each cell to the height range from–to, and
 * emits a quad for every exposed side, top and bottom. Faces on ports take the tile for their port
 * kind through TileOf. Quads accumulates positions, UVs into a horizontal strip of tiles, normals
 * and optional per-vertex front cells, then writes them into the mesh. PortMark separately colours
 * the pixels of a port-mark texture.
 */
using System.Collections.Generic;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using UnityEngine;

namespace VoxelGame.World
{
    /// <summary>Builds the mesh of a build shape, cell by cell, with port faces given their own tiles.</summary>
    public static class BuildModel
    {
        /// <summary>
        /// Fills a mesh. <paramref name="from"/> and <paramref name="to"/> trim it in height,
        /// <paramref name="turn"/> turns the shape. <paramref name="fronts"/>, when given, lines up
        /// with the mesh's vertices one for one and holds the cell each face looks into.
        /// </summary>
        public static void Fill(
            Mesh mesh,
            BuildShape shape,
            int turn,
            float from,
            float to,
            int sideTile,
            int topTile,
            int bottomTile,
            int tiles,
            bool twoSided,
            List<Vector3Int> fronts = null,
            int putsInTile = -1,
            int takesOutTile = -1,
            int shaftTile = -1,
            int waterTile = -1)
        {
            // A port face gets the tile of its kind where one is given, otherwise the plain tile.
            int TileOf(Vector3Int cell, Vector3Int face, int plain)
            {
                // A negative tile means there is none of that kind.
                switch (shape.PortAt(turn, new BlockPos(cell.x, cell.y, cell.z), new BlockPos(face.x, face.y, face.z)).Kind)
                {
                    // Each port kind falls back to the plain tile when no tile was given for it.
                    case PortKind.TakesOut: return takesOutTile < 0 ? plain : takesOutTile;
                    case PortKind.PutsIn: return putsInTile < 0 ? plain : putsInTile;
                    case PortKind.Shaft: return shaftTile < 0 ? plain : shaftTile;
                    case PortKind.Water: return waterTile < 0 ? plain : waterTile;
                    default: return plain;
                }
            }

            // The origin cell is added explicitly, so it is filled even when Parts does not list
            // it.
            var occupied = new HashSet<Vector3Int>();
            occupied.Add(Vector3Int.zero);
            foreach (var part in shape.Parts(turn))
            {
                occupied.Add(new Vector3Int(part.X, part.Y, part.Z));
            }

            var quads = new Quads(tiles, twoSided, fronts);

            foreach (var cell in occupied)
            {
                // Each cell is clipped to the trim. Example: cell y = 1 with from 0 and to 1.5
                // spans 1–1.5; cell y = 2 gets bottom 2 and top 1.5 and is skipped.
                float bottom = Mathf.Max(cell.y, from);
                float top = Mathf.Min(cell.y + 1, to);
                if (top <= bottom) continue;

                foreach (var side in Sides)
                {
                    // Sides are only drawn facing empty cells, so faces between occupied cells are
                    // never emitted.
                    if (!occupied.Contains(cell + side))
                    {
                        quads.Side(cell, side, bottom, top, TileOf(cell, side, sideTile));
                    }
                }

                // A lid is needed when the trim cuts this cell, or when the trim ends exactly at
                // its top while the cell above is occupied, since that cell is skipped. Cut lids
                // use the plain top tile and face into this cell rather than the one above.
                bool partial = top < cell.y + 1 || (to <= cell.y + 1 && occupied.Contains(cell + Vector3Int.up));
                if (partial || !occupied.Contains(cell + Vector3Int.up))
                    quads.Flat(cell, top, true, partial ? topTile : TileOf(cell, Vector3Int.up, topTile),
                        partial ? cell : cell + Vector3Int.up);

                // Mirrors the lid rule for the floor: a floor raised by the trim, or sitting at
                // the trim's start, uses the plain bottom tile and faces into this cell.
                bool raised = bottom > cell.y || (from >= cell.y && occupied.Contains(cell + Vector3Int.down));
                if (raised || !occupied.Contains(cell + Vector3Int.down))
                    quads.Flat(cell, bottom, false, raised ? bottomTile : TileOf(cell, Vector3Int.down, bottomTile),
                        raised ? cell : cell + Vector3Int.down);
            }

            quads.ApplyTo(mesh);
        }

        /// <summary>
        /// Only the four horizontal directions are listed; tops and bottoms are handled separately.
        /// </summary>
        private static readonly Vector3Int[] Sides =
        {
            Vector3Int.forward, Vector3Int.right, Vector3Int.back, Vector3Int.left,
        };

        /// <summary>
        /// The colour of one pixel of a port mark: a three-pixel frame, and a dark middle
        /// where the port is an opening.
        /// </summary>
        public static Color32 PortMark(Color32 under, int x, int y, int size, bool opening, Color32? frame = null)
        {
            // across is the pixel's distance to the nearest edge. Example, size 16: pixel (1, 8)
            // gives 1, which is frame; pixel (8, 8) gives 7, which is at least 16 / 4 = 4 and so
            // is dark for an opening.
            int across = Mathf.Min(Mathf.Min(x, size - 1 - x), Mathf.Min(y, size - 1 - y));
            if (across < 3) return frame ?? PortOrange;

            return opening && across >= size / 4
                ? new Color32(24, 20, 18, 255)
                : under;
        }

        // The port colours are the painter's.

        public static readonly Color32 PortOrange = PartPainter.PortOrange;
        public static readonly Color32 PortCyan = PartPainter.PortCyan;
        public static readonly Color32 PortBlue = PartPainter.PortBlue;

        /// <summary>The shape's height, unturned.</summary>
        public static int HeightOf(BuildShape shape) => shape.Size(0).Y;

        private sealed class Quads
        {
            /// <summary>
            /// The caller's fronts list is cleared so that its entries line up with the vertices
            /// from index zero.
            /// </summary>
            public Quads(int tiles, bool twoSided, List<Vector3Int> fronts)
            {
                _tiles = tiles;
                _twoSided = twoSided;
                _fronts = fronts;
                _fronts?.Clear();
            }

            /// <summary>
            /// across is the side turned a quarter about the vertical. For forward, across is (−1,
            /// 0, 0) and the corner is (x + 1, bottom, z + 1).
            /// </summary>
            public void Side(Vector3Int cell, Vector3Int side, float bottom, float top, int tile)
            {
                Vector3 outward = side;
                Vector3 across = new Vector3(-side.z, 0f, side.x);
                Vector3 corner = new Vector3(cell.x + 0.5f, 0f, cell.z + 0.5f)
                               + outward * 0.5f - across * 0.5f + Vector3.up * bottom;

                // V runs over the trimmed part of the cell, so a half-height side samples v 0–0.5
                // of its tile.
                Add(corner, across, Vector3.up * (top - bottom), outward, tile,
                    bottom - cell.y, top - cell.y, cell + side);
            }

            /// <summary>
            /// The bottom face swaps the two spanning axes so that its winding faces down.
            /// </summary>
            public void Flat(Vector3Int cell, float y, bool up, int tile, Vector3Int front)
            {
                if (up)
                {
                    Add(new Vector3(cell.x, y, cell.z), Vector3.right, Vector3.forward, Vector3.up, tile,
                        0f, 1f, front);
                }
                else
                {
                    Add(new Vector3(cell.x, y, cell.z), Vector3.forward, Vector3.right, Vector3.down, tile,
                        0f, 1f, front);
                }
            }

            /// <summary>
            /// The tile picks a column in the strip. Example: tile 3 of 8 spans u 0.375–0.5.
            /// Two-sided faces add a back quad with the normal reversed.
            /// </summary>
            private void Add(Vector3 origin, Vector3 across, Vector3 up, Vector3 normal, int tile,
                float vFrom, float vTo, Vector3Int front)
            {
                float u0 = (float)tile / _tiles;
                float u1 = (float)(tile + 1) / _tiles;

                Quad(origin, across, up, normal, u0, u1, vFrom, vTo, false, front);
                if (_twoSided) Quad(origin, across, up, -normal, u0, u1, vFrom, vTo, true, front);
            }

            private void Quad(Vector3 origin, Vector3 across, Vector3 up, Vector3 normal,
                float u0, float u1, float v0, float v1, bool flip, Vector3Int front)
            {
                // The triangle indices are offsets from the vertex count before this quad is
                // added.
                int start = _vertices.Count;

                _vertices.Add(origin);
                _vertices.Add(origin + up);
                _vertices.Add(origin + up + across);
                _vertices.Add(origin + across);

                _uvs.Add(new Vector2(u0, v0));
                _uvs.Add(new Vector2(u0, v1));
                _uvs.Add(new Vector2(u1, v1));
                _uvs.Add(new Vector2(u1, v0));

                for (int i = 0; i < 4; i++)
                {
                    _normals.Add(normal);
                    _colors.Add(new Color32(0xFF, 0, 0xFF, 0xFF));
                    // One front is added per vertex, keeping the list one-for-one with the
                    // vertices.
                    _fronts?.Add(front);
                }

                // Flipped quads reverse the winding so that the back face is visible from the
                // other side.
                if (flip)
                {
                    _triangles.Add(start + 0); _triangles.Add(start + 2); _triangles.Add(start + 1);
                    _triangles.Add(start + 0); _triangles.Add(start + 3); _triangles.Add(start + 2);
                }
                else
                {
                    _triangles.Add(start + 0); _triangles.Add(start + 1); _triangles.Add(start + 2);
                    _triangles.Add(start + 0); _triangles.Add(start + 2); _triangles.Add(start + 3);
                }
            }

            /// <summary>
            /// The mesh is cleared first so that old triangles cannot point past the new vertex
            /// list, and triangles are set after the vertices they index.
            /// </summary>
            public void ApplyTo(Mesh mesh)
            {
                mesh.Clear();
                mesh.SetVertices(_vertices);
                mesh.SetNormals(_normals);
                mesh.SetUVs(0, _uvs);
                mesh.SetColors(_colors);
                mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateBounds();
            }

            private readonly int _tiles;
            private readonly bool _twoSided;
            private readonly List<Vector3Int> _fronts;
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<Color32> _colors = new List<Color32>();
            private readonly List<int> _triangles = new List<int>();
        }
    }
}
