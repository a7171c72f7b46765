using UnityEngine;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// Paints one square of the world map from what the game has explored of it. Knows nothing of Unity's UI: it turns the recorded blocks, heights and water of a square into the colours the screen draws.
    /// <para>
    /// The ground takes the terrain's own colours, shaded lighter or darker by the slope between its neighbours, with contour lines every ten blocks and a heavier one every fifty. Water is drawn from shallow to deep blue by how much of it there is. Unexplored pixels beside explored ones are drawn in a colour of their own, as the edge of the map.
    /// </para>
    /// </summary>
    public static class MapPainter
    {
        /// <summary>Ten blocks per contour step.</summary>
        public const int ContourStep = 10;

        /// <summary>Fifty blocks per heavier contour line.</summary>
        public const int MajorContourStep = 50;

        /// <summary>How far a block's shade moves per block of slope between its neighbours.</summary>
        public const float ShadePerBlock = 0.06f;

        /// <summary>Strongest a block's shade gets, up or down.</summary>
        public const float MaxShade = 0.24f;

        /// <summary>A pixel on a minor contour line keeps this much of its colour.</summary>
        public const float MinorContour = 0.78f;

        /// <summary>A pixel on a major contour line keeps this much.</summary>
        public const float MajorContour = 0.55f;

        /// <summary>The deepest a water column is drawn, in blocks of water.</summary>
        private const int DeepWater = 16;

        /// <summary>Pixels along a side of a map square.</summary>
        private const int TileWidth = 256;

        /// <summary>The shallow end of the water.</summary>
        private static readonly Color32 Shallow = new Color32(0x40, 0x8e, 0xc4, 0xff);

        /// <summary>The deep end.</summary>
        private static readonly Color32 Deep = new Color32(0x12, 0x30, 0x68, 0xff);

        /// <summary>The edge of the map: not of a block, so a colour of its own.</summary>
        public static readonly Color32 Edge = new Color32(0x34, 0x3f, 0x4e, 0xff);

        /// <summary>
        /// What each block draws as, from the appearance the game draws with: its surface colour, or its top face's colour, and grey for a block it does not know.
        /// </summary>
        public static Color32[] ColorsOf(BlockAppearance appearance)
        {
            // There is one entry for each id from 0 to 255; Paint indexes it with the block's id.
            var colors = new Color32[256];

            for (var i = 0; i < colors.Length; i++)
            {
                colors[i] = new Color32(128, 128, 128, 255);

                if (appearance != null && appearance.TryGetVisual((BlockId)i, out var visual))
                {
                    colors[i] = visual.HasSurface ? visual.SurfaceColor : visual.GetColor(BlockFace.Top);
                }
            }

            return colors;
        }

        /// <summary>
        /// Paints a square into <paramref name="into"/>: one colour per pixel, row by row along z.
        /// </summary>
        public static void Paint(ExploredMap map, MapTile tile, Color32[] colors, bool contours, Color32[] into)
        {
            for (var z = 0; z < TileWidth; z++)
            {
                for (var x = 0; x < TileWidth; x++)
                {
                    // Pixels run row by row, 256 to a row: x 3, z 2 is index 515. The tile's
                    // arrays and into must each hold 65536.
                    var index = x + z * TileWidth;
                    var block = tile.Blocks[index];

                    // Air in a tile stands for an unexplored pixel, here and in HeightAt and
                    // IsExplored.
                    if (block == BlockId.Air)
                    {
                        // Unexplored pixels with no explored neighbour stay fully transparent.
                        into[index] = BesideExplored(map, tile, x, z) ? Edge : new Color32(0, 0, 0, 0);
                        continue;
                    }

                    var height = tile.Heights[index];

                    // The four neighbours a block's shade leans on: their height in this square, or in the map beside it, and this block's own height where neither is known.
                    var west = HeightAt(map, tile, x - 1, z, height);
                    var east = HeightAt(map, tile, x + 1, z, height);
                    var south = HeightAt(map, tile, x, z - 1, height);
                    var north = HeightAt(map, tile, x, z + 1, height);

                    Color colored;
                    var water = (int)tile.Water[index];

                    if (water > 0)
                    {
                        // Four blocks of water are a quarter of the way to deep, and 16 or more
                        // are fully deep. Water skips the slope shade but still takes contours.
                        colored = Color32.Lerp(Shallow, Deep, Mathf.Min(water, DeepWater) / (float)DeepWater);
                    }
                    else
                    {
                        // The slope runs across the block: east 12, west 10, north 9 and south 11
                        // give 4, so the shade is 4 × 0.5 × 0.06 = 0.12, or 12% lighter. The 0.24
                        // cap is reached at a slope of 8.
                        var slope = (east - west) - (north - south);
                        var shade = Mathf.Clamp(slope * 0.5f * ShadePerBlock, -MaxShade, MaxShade);
                        colored = (Color)colors[(int)block] * (1f + shade);
                    }

                    if (contours)
                    {
                        colored *= ContourAt(height, west, east, south, north);
                    }

                    // Shading and contours scale alpha too, so it is set back to opaque.
                    colored.a = 1f;
                    into[index] = colored;
                }
            }
        }

        /// <summary>
        /// What the contour lines do to a pixel: where its lowest neighbour lies below a contour step the pixel's own height is in, it is darkened — more where that step is also a major one.
        /// </summary>
        public static float ContourAt(int height, int west, int east, int south, int north)
        {
            var lowest = Mathf.Min(Mathf.Min(west, east), Mathf.Min(south, north));

            // A line is drawn only on the higher side of a step. Height 21 with a lowest neighbour
            // of 19 crosses the step at 20 and darkens to 0.78, while 51 over 49 crosses the major
            // step at 50 and gives 0.55. FloorDiv keeps negative heights in the right step: -1 is
            // in step -1, not 0.
            if (VoxelMath.FloorDiv(lowest, ContourStep) >= VoxelMath.FloorDiv(height, ContourStep))
            {
                return 1f;
            }

            // The major lines also take over the minor ones where the two meet.
            return VoxelMath.FloorDiv(lowest, MajorContourStep) >= VoxelMath.FloorDiv(height, MajorContourStep)
                       ? MinorContour
                       : MajorContour;
        }

        /// <summary>The height at a pixel: from this square where it is explored, from the map beside it off the square, or <paramref name="fallback"/> where it is not explored.</summary>
        private static int HeightAt(ExploredMap map, MapTile tile, int x, int z, int fallback)
        {
            if (x >= 0 && x < TileWidth && z >= 0 && z < TileWidth)
            {
                var index = x + z * TileWidth;

                return tile.Blocks[index] == BlockId.Air ? fallback : tile.Heights[index];
            }

            // Off the square, the lookup is in world pixels: x = -1 on tile 2 reads column 511,
            // the last of tile 1.
            var column = map.Get(tile.X * TileWidth + x, tile.Z * TileWidth + z);

            return column.IsExplored ? column.Height : fallback;
        }

        /// <summary>Whether an unexplored pixel has explored world beside it, and so paints <see cref="Edge"/>.</summary>
        private static bool BesideExplored(ExploredMap map, MapTile tile, int x, int z)
        {
            return IsExplored(map, tile, x - 1, z) || IsExplored(map, tile, x + 1, z)
                   || IsExplored(map, tile, x, z - 1) || IsExplored(map, tile, x, z + 1);
        }

        /// <summary>Whether the pixel stands in explored world, whether in this square or a recorded one beside it.</summary>
        private static bool IsExplored(ExploredMap map, MapTile tile, int x, int z)
        {
            if (x >= 0 && x < TileWidth && z >= 0 && z < TileWidth)
            {
                return tile.Blocks[x + z * TileWidth] != BlockId.Air;
            }

            return map.Get(tile.X * TileWidth + x, tile.Z * TileWidth + z).IsExplored;
        }
    }
}
