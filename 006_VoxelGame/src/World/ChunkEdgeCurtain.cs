using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// A curtain of light drawn along the outer edges of a chunk. It has one quad for each run of
    /// equal light in an edge column. It carries that light down the side from the cells that let
    /// light through but are not in full sky light. It is built on its own mesh.
    /// </summary>
    public static class ChunkEdgeCurtain
    {
        /// <summary>The four sides a curtain may run along - one bit each.</summary>
        public const int East = 1,
                         West = 2,
                         North = 4,
                         South = 8;

        /// <summary>The four sides, with the way each one looks out, as X then Z.</summary>
        public static readonly (int Bit, int X, int Z)[] Sides =
        {
            (East, 1, 0),
            (West, -1, 0),
            (North, 0, 1),
            (South, 0, -1)
        };

        /// <summary>(Re)builds the curtain of a chunk along each listed side.</summary>
        public static void Build(ChunkData data,
                                  ChunkLight light,
                                  BlockCatalog blocks,
                                  int sides,
                                  Rect uv,
                                  MeshData into)
        {
            // Cleared either way, so a rebuild is not stacked on the old curtain.
            into.Clear();
            // With no light map the curtain is left empty.
            if (light == null)
                return;

            HeightRange heights = data.Heights;
            foreach ((int bit, int dx, int dz) in Sides)
            {
                if ((sides & bit) == 0)
                    continue;
                // Each column along the side.
                for (int step = 0; step < 16; step++)
                {
                    // The column is pinned to the edge the side faces and walks along the other
                    // axis. East uses x 15 with z from 0 to 15.
                    int x = dx > 0 ? 15 : dx < 0 ? 0 : step;
                    int z = dz > 0 ? 15 : dz < 0 ? 0 : step;
                    // Runs do not carry from one column to the next.
                    int runFrom = 0;
                    byte runLight = 0;
                    bool open = false;
                    for (int section = 0; section < light.SectionCount; section++)
                    {
                        int bottom = heights.BottomOf(section);
                        // A section without light closes the open run at that section's bottom,
                        // and no run continues across it.
                        if (!light.Has(section))
                        {
                            if (open)
                                AddFace(into, x, z, dx, dz, runFrom, bottom, runLight, uv);
                            open = false;
                            continue;
                        }
                        for (int y = bottom; y < bottom + 16; y++)
                        {
                            BlockId block = data.GetBlock(x, y, z);
                            // Packed sky and block light; a run continues only while both stay the
                            // same.
                            byte gathered = light.Get(x, y, z);
                            // A cell that does not stop light and is not in full sky light.
                            bool phantom = !blocks.IsLightStoppingCube(block)
                                           && ChunkLighting.Sky(gathered)
                                           < 15;
                            // One face per run of equal light.
                            if (open)
                            {
                                if (phantom && gathered == runLight)
                                    continue;
                                // The run's quad ends at the bottom of this cell, which may then
                                // open a new run.
                                AddFace(into, x, z, dx, dz, runFrom, y, runLight, uv);
                                open = false;
                            }
                            if (!phantom)
                                continue;
                            open = true;
                            runFrom = y;
                            runLight = gathered;
                        }
                    }
                    // A run still open at the top closes at the top of the heights.
                    if (open)
                        AddFace(into, x, z, dx, dz, runFrom, heights.MaxY, runLight, uv);
                }
            }
        }

        /// <summary>
        /// One run's quad on the outer face of a cell, from <paramref name="from"/> to
        /// <paramref name="to"/>, with the run's light in its colour and the whole uv rectangle.
        /// </summary>
        private static void AddFace(MeshData into,
                                    int x,
                                    int z,
                                    int dx,
                                    int dz,
                                    int from,
                                    int to,
                                    byte light,
                                    Rect uv)
        {
            // Across is the way the side looks out; along runs with the edge.
            Vector3 across = new Vector3(dx, 0f, dz);
            // For East, across is (1, 0, 0) and along is Cross(up, across) = (0, 0, -1).
            Vector3 along = Vector3.Cross(Vector3.up, across);
            // The middle of the cell's outer face, on the chunk edge. East cell x 15, z 3 gives
            // (16, 0, 3.5), so far is (16, 0, 4) and near is (16, 0, 3).
            Vector3 box = new Vector3(x + 0.5f + (dx * 0.5f), 0f, z + 0.5f + (dz * 0.5f));
            Vector3 far = box - along * 0.5f;
            Vector3 near = box + along * 0.5f;

            int start = into.Vertices.Count;
            into.Vertices.Add(new Vector3(far.x, from, far.z));
            into.Vertices.Add(new Vector3(far.x, to, far.z));
            into.Vertices.Add(new Vector3(near.x, to, near.z));
            into.Vertices.Add(new Vector3(near.x, from, near.z));

            // Sky and block levels of 0 to 15 are scaled by 17, so 15 gives 255.
            Color32 each = new Color32(
                (byte)(ChunkLighting.Sky(light) * 17),
                (byte)(ChunkLighting.Block(light) * 17),
                byte.MaxValue,
                byte.MaxValue);
            // One normal and one colour per vertex keep those lists as long as Vertices.
            for (int i = 0; i < 4; i++)
            {
                // The normal points back into the chunk, away from the side.
                into.Normals.Add(-across);
                into.Colors.Add(each);
            }

            into.Uvs.Add(new Vector2(uv.xMin, uv.yMin));
            into.Uvs.Add(new Vector2(uv.xMin, uv.yMax));
            into.Uvs.Add(new Vector2(uv.xMax, uv.yMax));
            into.Uvs.Add(new Vector2(uv.xMax, uv.yMin));

            // Two triangles, 0-1-2 and 0-2-3, over the quad's corners. start offsets them past
            // quads added earlier.
            into.Triangles.Add(start);
            into.Triangles.Add(start + 1);
            into.Triangles.Add(start + 2);
            into.Triangles.Add(start);
            into.Triangles.Add(start + 2);
            into.Triangles.Add(start + 3);
        }
    }
}
