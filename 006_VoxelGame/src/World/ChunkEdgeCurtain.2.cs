using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// Vertical panels along chosen sides of a chunk. Along each edge column, runs of cubes that do not
    /// stop light and are not fully sky-lit become one panel each, split wherever the light changes,
    /// and each panel is coloured with the light of its run.
    /// </summary>
    public static class ChunkEdgeCurtain
    {
        /// <summary>
        /// Bit flags, combined with OR into Build's sides.
        /// </summary>
        public const int East = 1;
        public const int West = 2;
        public const int North = 4;
        public const int South = 8;

        private const int MaxLight = 15;

        /// <summary>
        /// The direction points out of the chunk, across that side.
        /// </summary>
        public static readonly (int Side, int DirX, int DirZ)[] Sides =
        {
            (East, 1, 0), (West, -1, 0), (North, 0, 1), (South, 0, -1),
        };

        /// <param name="into">Cleared, then filled with the panels.</param>
        public static void Build(ChunkData data, ChunkLight light, BlockCatalog blocks,
                         int sides, Rect uv, MeshData into)
        {
            into.Clear();
            // With no light there is nothing to colour, so the mesh stays empty.
            if (light == null) return;

            HeightRange heights = data.Heights;
            foreach (var (side, dirX, dirZ) in Sides)
            {
                if ((sides & side) == 0) continue;
                for (int lane = 0; lane < ChunkData.Size; lane++)
                {
                    // The edge column for this lane of the side.
                    int x = dirX > 0 ? ChunkData.Size - 1 : dirX < 0 ? 0 : lane;
                    int z = dirZ > 0 ? ChunkData.Size - 1 : dirZ < 0 ? 0 : lane;

                    int from = 0;
                    byte from_light = 0;
                    bool panel = false;
                    for (int s = 0; s < light.SectionCount; s++)
                    {
                        int section_bottom = heights.BottomOf(s);
                        if (!light.Has(s))
                        {
                            // A section without light ends any open panel.
                            if (panel) AddFace(into, x, z, dirX, dirZ, from, section_bottom, from_light, uv);
                            panel = false;
                            continue;
                        }
                        for (int y = section_bottom; y < section_bottom + ChunkData.Size; y++)
                        {
                            BlockId block = data.GetBlock(x, y, z);
                            byte packed = light.Get(x, y, z);

                            // A fully sky-lit cube gets no panel, because open daylight needs
                            // none.
                            bool curtain = !blocks.IsLightStoppingCube(block)
                                           && ChunkLighting.Sky(packed) < MaxLight;
                            if (panel)
                            {
                                // The panel ends where the cube no longer qualifies or its light changes.
                                if (!curtain || packed != from_light)
                                {
                                    // The panel covers from up to y, not including y.
                                    AddFace(into, x, z, dirX, dirZ, from, y, from_light, uv);
                                    panel = false;
                                }
                            }
                            if (curtain && !panel)
                            {
                                panel = true;
                                from = y;
                                from_light = packed;
                            }
                        }
                    }
                    // A panel still open at the top of the column closes at MaxY; panels never
                    // carry from one lane to the next.
                    if (panel) AddFace(into, x, z, dirX, dirZ, from, heights.MaxY, from_light, uv);
                }
            }
        }

        private static void AddFace(MeshData into, int x, int z, int dirX, int dirZ, int from, int to,
                            byte light, Rect uv)
        {
            Vector3 d = new Vector3(dirX, 0f, dirZ);
            // Runs along the side; e.g. for East, d is (1,0,0) and cross is (0,0,-1), so the panel
            // is one block wide in z.
            Vector3 cross = Vector3.Cross(Vector3.up, d);
            // On the outer face of the edge column; e.g. for East with x = 15, this is 16.
            Vector3 face = new Vector3(x + 0.5f + dirX * 0.5f, 0f, z + 0.5f + dirZ * 0.5f);
            Vector3 a = face - cross * 0.5f;
            Vector3 b = face + cross * 0.5f;

            int first = into.Vertices.Count;
            into.Vertices.Add(new Vector3(a.x, from, a.z));
            into.Vertices.Add(new Vector3(a.x, to, a.z));
            into.Vertices.Add(new Vector3(b.x, to, b.z));
            into.Vertices.Add(new Vector3(b.x, from, b.z));
            // Sky and block light go into the colour, like a voxel face.
            Color32 colour = new Color32((byte)(ChunkLighting.Sky(light) * 17), (byte)(ChunkLighting.Block(light) * 17), 255, 255);
            for (int i = 0; i < 4; i++)
            {
                // The normal faces back into the chunk.
                into.Normals.Add(-d);
                into.Colors.Add(colour);
            }
            into.Uvs.Add(new Vector2(uv.xMin, uv.yMin));
            into.Uvs.Add(new Vector2(uv.xMin, uv.yMax));
            into.Uvs.Add(new Vector2(uv.xMax, uv.yMax));
            into.Uvs.Add(new Vector2(uv.xMax, uv.yMin));
            into.Triangles.Add(first);
            into.Triangles.Add(first + 1);
            into.Triangles.Add(first + 2);
            into.Triangles.Add(first);
            into.Triangles.Add(first + 2);
            into.Triangles.Add(first + 3);
        }
    }
}
