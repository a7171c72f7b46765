/*
 * Builds 64×64 block textures one pixel at a time. Paint walks every pixel through Pixel. Pixel
 * sends surface tiles and authored natural materials to NaturalTextures; every other pattern goes
 * to PatternPixel, which chooses a painter for the block's pattern and seeds it from the block id
 * and tile. The painters share a small toolkit: an integer hash, value noise, fractal Fbm and
 * Worley cells, each wrapped at Size so textures tile, plus Tint to scale colours. Nothing is
 * stored between calls beyond constants, so calls may come in any order. IsNatural, JoinsEdges and
 * Wraps tell callers how a texture tiles and connects.
 */
using System;
using UnityEngine;

namespace VoxelGame.World
{
    /// <summary>
    /// Procedural 64x64 block tiles: stone fissures from Worley noise, bark
    /// from stretched value noise, log end rings, leaf clumps and the fronts
    /// of workshop blocks.
    /// </summary>
    public static class BlockTexturePainter
    {
        /// <summary>
        /// Edge length of every tile in pixels. The noise helpers divide Size by their cell size to
        /// get the wrap period, so a pattern repeats exactly across the tile only when its cell
        /// size divides 64.
        /// </summary>
        public const int Size = 64;
        /// <summary>
        /// Returns the pixels row by row at index y * Size + x. The painters treat a larger y as
        /// higher on the face: the well's ledge at y ≥ 52 lies along the top of its front. joins
        /// reaches every pixel but only the glass painter reads it.
        /// </summary>
        public static Color32[] Paint(BlockVisual visual, BlockTile tile, int joins = 0)
        {
            // Checked here, before the 4096-pixel array is allocated, as well as again inside
            // Pixel.
            if (visual == null)
            {
                throw new ArgumentNullException(nameof(visual));
            }

            var pixels = new Color32[Size * Size];
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    pixels[(y * Size) + x] = Pixel(visual, tile, x, y, joins);
                }
            }

            return pixels;
        }

        /// <summary>
        /// Alpha of every Water-pattern pixel, about two thirds opaque (170 / 255). It is set after
        /// tinting because Tint keeps the input alpha.
        /// </summary>
        public const byte WaterAlpha = 170;
        /// <summary>
        /// Glass pixels closer than this to an unjoined edge become frame, so the frame is five
        /// pixels wide (distances 0 to 4).
        /// </summary>
        public const int GlassFrameWidth = 5;
        /// <summary>
        /// Fixed grey for the crusher's stamp columns, used in place of the block's face colour.
        /// </summary>
        private static readonly Color32 OreStone = new Color32(134, 136, 140, 255);
        /// <summary>
        /// Fixed stone colour for the masonry bench's rim, base and slab areas, whatever the
        /// block's own colour.
        /// </summary>
        private static readonly Color32 BenchStone = new Color32(146, 148, 152, 255);

        /// <summary>
        /// Uses NaturalTextures.DefaultRock as the rock colour. That colour only affects blocks
        /// with an authored natural material.
        /// </summary>
        public static Color32 Pixel(BlockVisual visual, BlockTile tile, int x, int y, int joins = 0)
            => Pixel(visual, tile, x, y, NaturalTextures.DefaultRock, joins);

        /// <summary>
        /// Surface tiles are settled first, before the pattern is looked at. Any block asking for
        /// SurfaceTop or SurfaceSide gets grass, whatever its pattern.
        /// </summary>
        public static Color32 Pixel(BlockVisual visual, BlockTile tile, int x, int y,
            Color32 rock, int joins = 0)
        {
            if (visual == null)
            {
                throw new ArgumentNullException(nameof(visual));
            }

            switch (tile)
            {
                case BlockTile.SurfaceTop:
                    return NaturalTextures.GrassTop(x, y, visual.SurfaceColor);

                case BlockTile.SurfaceSide:
                    // The grass side gets two colours: the surface colour for the grass and the
                    // North face colour for the soil below it.
                    return NaturalTextures.GrassSide(x, y, visual.SurfaceColor,
                        visual.GetColor(BlockFace.North));

                default:
                    // Authored natural materials come from NaturalTextures,
                    // tinted with the face colour; every other pattern is
                    // procedural.
                    if (NaturalTextures.TryGetMaterial(visual.Pattern, out var material))
                    {
                        // Top, bottom and other non-side tiles use the material's Desktop picture.
                        // Side tiles use Vertical, unless the material has only one picture, in
                        // which case they also use Desktop.
                        var desktop = tile != BlockTile.Side
                            || NaturalTextures.HasOnePicture(material);
                        // Maps the tile to the face whose colour tints it: Top to Top, Bottom to
                        // Bottom, and every other tile to North.
                        var face = tile == BlockTile.Top ? BlockFace.Top
                            : tile == BlockTile.Bottom ? BlockFace.Bottom : BlockFace.North;
                        return NaturalTextures.Pixel(material, desktop
                                ? NaturalTextures.Face.Desktop
                                : NaturalTextures.Face.Vertical,
                            x, y, visual.GetColor(face), rock);
                    }

                    // Everything without a natural material is painted procedurally, even a block
                    // whose colours come from its surface layer.
                    return PatternPixel(visual, tile, x, y, joins);
            }
        }

        /// <summary>
        /// True for blocks with a surface layer or an authored natural
        /// material; their tiles are not wrapped.
        /// </summary>
        public static bool IsNatural(BlockVisual visual)
        {
            // A null visual counts as not natural instead of throwing, unlike Paint and Pixel.
            return visual != null
                && (visual.HasSurface
                    || NaturalTextures.TryGetMaterial(visual.Pattern, out _));
        }

        /// <summary>
        /// Glass panes connect to neighbouring panes: which edges to extend
        /// to is resolved per draw.
        /// </summary>
        public static bool JoinsEdges(BlockVisual visual)
        {
            // Only glass asks for joined edges. Callers pass the resulting bitmask to Paint as
            // joins.
            return visual != null && visual.Pattern == BlockPattern.Glass;
        }

        /// <summary>Per-axis tiling flags for a tile (both tiled by default).</summary>
        public static void Wraps(BlockVisual visual, BlockTile tile,
            out bool horizontally, out bool vertically)
        {
            // Reads visual.Pattern without a null check, so visual must not be null. Log ends are
            // excluded from wrapping because LogEnd draws its rings around the tile centre with a
            // border, so the tile does not repeat.
            var endGrain = (visual.Pattern == BlockPattern.Wood
                    || visual.Pattern == BlockPattern.SpruceWood)
                && (tile == BlockTile.Top || tile == BlockTile.Bottom);
            // Saplings are rooted in the ground: their empty top and sides
            // clamp instead of tiling like a grass cube.
            var standing = visual.Pattern == BlockPattern.Sapling
                || visual.Pattern == BlockPattern.SpruceSapling;
            // Both flags are always equal. Example: a Planks side gets true and true; a Wood top,
            // any sapling tile, or a grass block gets false and false.
            horizontally = !endGrain && !standing && !IsNatural(visual);
            vertically = !endGrain && !standing && !IsNatural(visual);
        }

        /// <summary>
        /// Gives each block/tile pair its own seed, so a block's top and sides get different noise.
        /// Example: Id 2 on a tile whose value is 1 gives 2 × 7919 + 104729 = 120567. Large ids
        /// overflow and wrap like any int product.
        /// </summary>
        private static int SeedOf(BlockVisual visual, BlockTile tile)
            => ((int)visual.Id * 7919) + ((int)tile * 104729);

        /// <summary>
        /// Common setup for every procedural painter: a seed, a face colour and a grain term.
        /// Painters that draw shapes at exact pixel positions take the integer x and y. Noise-only
        /// painters take pixel centres (x + 0.5), which keeps lattice sampling off cell corners.
        /// </summary>
        private static Color32 PatternPixel(BlockVisual visual, BlockTile tile, int x, int y,
            int joins = 0)
        {
            var seed = SeedOf(visual, tile);
            var face = tile == BlockTile.Top ? BlockFace.Top
                : tile == BlockTile.Bottom ? BlockFace.Bottom : BlockFace.North;
            var color = visual.GetColor(face);

            var fx = x + 0.5f;
            var fy = y + 0.5f;
            // Per-pixel grain in [-0.5, 0.5]. Each painter scales it into a small random
            // brightness jitter. Its seed is offset by 101 so it differs from the painter's other
            // noise.
            var grain = PixelHash(fx, fy, seed + 101) - 0.5f;
            switch (visual.Pattern)
            {
                case BlockPattern.Sand: return Sand(color, fx, fy, grain, seed);
                case BlockPattern.Bedrock: return Bedrock(color, fx, fy, grain, seed);
                case BlockPattern.Wood:
                    // Wood end faces (Top and Bottom) draw rings in the face colour, framed by
                    // bark in the North colour. The sides draw bark only.
                    return face != BlockFace.North
                        ? LogEnd(color, visual.GetColor(BlockFace.North), fx, fy, grain, seed)
                        : Bark(color, fx, fy, grain, seed);
                case BlockPattern.Leaves: return Leaves(color, fx, fy, grain, seed);
                // Glass alone gets the joins mask.
                case BlockPattern.Glass: return Glass(color, x, y, grain, joins);
                case BlockPattern.Planks: return Planks(color, fx, fy, grain, seed);
                case BlockPattern.Bricks: return Bricks(color, fx, fy, grain, seed);
                case BlockPattern.Chest: return Chest(color, x, y, grain, seed, face == BlockFace.North);
                case BlockPattern.Kiln: return Kiln(color, x, y, grain, seed, face);
                case BlockPattern.Crusher: return Crusher(color, x, y, grain, seed, face);
                case BlockPattern.Washer: return Washer(color, x, y, grain, seed, face);
                case BlockPattern.Well: return Well(color, x, y, grain, seed, face);
                case BlockPattern.ShaftFurnace:
                    return ShaftFurnace(color, x, y, grain, seed, face);
                case BlockPattern.RefiningFurnace:
                    return RefiningFurnace(color, x, y, grain, seed, face);
                case BlockPattern.BlastFurnace:
                    return BlastFurnace(color, x, y, grain, seed, face);
                case BlockPattern.FineryForge:
                    return FineryForge(color, x, y, grain, seed, face);
                case BlockPattern.CokeOven:
                    return CokeOven(color, x, y, grain, seed, face);
                case BlockPattern.DryingRack:
                    return DryingRack(color, x, y, grain, seed, face);
                case BlockPattern.Torch:
                    return Torch(color, x, y, grain, seed, face);
                case BlockPattern.BurntTorch:
                    return BurntTorch(color, x, y, grain, seed, face);
                case BlockPattern.Sapling: return Sapling(color, x, y, grain, seed, face);
                case BlockPattern.CementationFurnace:
                    return CementationFurnace(color, x, y, grain, seed, face);
                case BlockPattern.DressedStone:
                    return DressedStone(color, x, y, grain, seed);
                case BlockPattern.MasonryBench:
                    return MasonryBench(color, x, y, grain, seed, face);
                case BlockPattern.Water: return Water(color, fx, fy, grain, seed);
                case BlockPattern.SpruceWood:
                    // Spruce logs delegate to authored NaturalTextures functions with the same
                    // end/side split as Wood, and no seed is passed.
                    return face != BlockFace.North
                        ? NaturalTextures.SpruceEnd(x, y, color, visual.GetColor(BlockFace.North))
                        : NaturalTextures.SpruceBark(x, y, color);
                case BlockPattern.SpruceNeedles:
                    return NaturalTextures.SpruceNeedles(x, y, color);
                case BlockPattern.SpruceSapling:
                    return NaturalTextures.SpruceSapling(x, y, color);
                // Fallback for any other pattern: mottled face colour. Example: Fbm 0.5 and grain
                // 0 give shade 0.85 + 0.15 = 1.0. Across all inputs the shade stays within about
                // 0.81 to 1.19.
                default: return Tint(color, 0.85f + (Fbm(fx, fy, 16, 4, seed) * 0.3f) + (grain * 0.08f));
            }
        }

        private static Color32 Water(Color32 color, float x, float y, float grain, int seed)
        {
            var level = Fbm(x, y, 16, 3, seed);
            // Wave phase is (x + y/2) × π/4, which repeats every 8 pixels along x and every 16
            // along y. Both periods divide 64, so the wave tiles. The Fbm term bends the crests.
            var wave = Mathf.Sin(((x + (y * 0.5f)) * Mathf.PI / 8f * 2f) + (level * 6f));

            // Crests brighten by up to 12%, troughs darken by up to 5%, and Fbm adds up to 16% on
            // top of the 0.88 base.
            var shade = 0.88f + (level * 0.16f) + (Mathf.Max(0f, wave) * 0.12f)
                - (Mathf.Max(0f, -wave) * 0.05f) + (grain * 0.02f);
            var pixel = Tint(color, shade);
            pixel.a = WaterAlpha;
            return pixel;
        }

        /// <summary>
        /// Stone: Worley cells with dark fissures along the cell borders and
        /// rare bright flecks.
        /// </summary>
        private static Color32 Stone(Color32 color, float x, float y, float grain, int seed)
        {
            // Worley with 16-pixel cells gives a 4×4 grid of stones. Each stone's brightness comes
            // from its cell Id, so each stone is flat-toned apart from the noise.
            var cells = Worley(x, y, 16, seed);

            var shade = 0.88f + (Hash01(cells.Id, 0, seed) * 0.18f)
                + ((Fbm(x, y, 8, 3, seed + 3) - 0.5f) * 0.25f)
                + (grain * 0.08f);

            // F2 − F1 is near zero along the border between two cells, so it measures closeness to
            // a seam.
            var edge = cells.F2 - cells.F1;
            // Dark fissures only where the seam is under one pixel wide and value noise exceeds
            // 0.35, which breaks the cracks into segments. The else branch gives a softer
            // 2.2-pixel halo along every seam.
            if (edge < 1f && ValueNoise(x, y, 8, 8, seed + 9) > 0.35f)
            {
                shade *= 0.62f;
            }
            else if (edge < 2.2f)
            {
                shade *= 0.88f;
            }

            // About 1.5% of pixels (hash above 0.985) become bright flecks.
            if (PixelHash(x, y, seed + 17) > 0.985f)
            {
                shade *= 1.2f;
            }

            return Tint(color, shade);
        }

        private static Color32 Sand(Color32 color, float x, float y, float grain, int seed)
        {
            // Two noise scales: broad 32-pixel drifts at low weight and fine 4-pixel ripples.
            // Grain carries the largest weight here (0.18), so sand reads as granular.
            var large = Fbm(x, y, 32, 3, seed) - 0.5f;
            var medium = Fbm(x, y, 4, 2, seed + 5) - 0.5f;
            var shade = 0.92f + (large * 0.06f) + (medium * 0.10f) + (grain * 0.18f);
            var speck = PixelHash(x, y, seed + 19);
            // Roughly 7% of pixels become dark specks and 5% bright ones; the two hash ranges do
            // not overlap.
            if (speck < 0.07f)
            {
                shade *= 0.8f;
            }
            else if (speck > 0.95f)
            {
                shade *= 1.1f;
            }

            return Tint(color, shade);
        }

        private static Color32 Bedrock(Color32 color, float x, float y, float grain, int seed)
        {
            // 8-pixel cells give an 8×8 grid of rock chunks.
            var cells = Worley(x, y, 8, seed);
            // Pronounced cell-to-cell variation plus fissure seams, so the
            // block reads as bedrock rather than flat concrete.
            var shade = 0.60f + (Hash01(cells.Id, 0, seed) * 0.80f)
                + ((Fbm(x, y, 8, 2, seed + 2) - 0.5f) * 0.3f) + (grain * 0.12f);
            // Seam pixels are forced to a flat 0.45, which discards the cell shade, noise and
            // grain computed above.
            if (cells.F2 - cells.F1 < 1.2f)
            {
                shade = 0.45f;
            }

            return Tint(color, shade);
        }

        private static Color32 Bark(Color32 color, float x, float y, float grain, int seed)
        {
            // Narrow, irregular furrows from noise stretched along the trunk;
            // exact wrap periods keep the tile seamless.
            var noise = ValueNoise(x, y, 4, 32, seed);
            // Value noise stretched 4 wide by 32 tall runs its furrows up the trunk. A second 2×16
            // layer adds finer streaks. 64 divided by each cell size is a whole number, so both
            // layers wrap.
            var lengthwise = ValueNoise(x, y, 2, 16, seed + 1);
            var bark = (noise * 0.7f) + (lengthwise * 0.3f);
            var shade = 0.75f + (bark * 0.45f) + (grain * 0.06f);
            // Pixels where the combined noise falls below 0.32 are deepened into furrows on top of
            // the normal shading.
            if (bark < 0.32f)
            {
                shade *= 0.7f;
            }

            return Tint(color, shade);
        }

        /// <summary>End grain: rings around the pith inside a bark border.</summary>
        private static Color32 LogEnd(Color32 wood, Color32 bark,
            float x, float y, float grain, int seed)
        {
            // Distances are measured from the tile centre (32, 32), so the rings are concentric
            // about the pith.
            var dx = x - 32f;
            var dy = y - 32f;
            var radius = Mathf.Sqrt((dx * dx) + (dy * dy));
            // Chebyshev distance gives a square bark border around the end
            // grain; the low-frequency wobble roughens both the border and
            // the rings.
            var wobble = (Fbm(x, y, 16, 2, seed) - 0.5f) * 4f;
            // Border test: the larger of |dx| and |dy|, plus up to ±1 of wobble, beyond 28. This
            // leaves a bark frame about four pixels wide. The bark uses seed + 31 so it differs
            // from the log's side texture.
            if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) + (wobble * 0.5f) > 28f)
            {
                return Bark(bark, x, y, grain, seed + 31);
            }

            // Rings repeat every 4.5 pixels of radius. The cosine gives each ring a ±5% light-dark
            // swell.
            var shade = 0.92f + (Mathf.Cos(Mathf.Repeat((radius + wobble) / 4.5f, 1f) * Mathf.PI * 2f)
                * 0.05f) + (grain * 0.06f);
            // The outer fifth of every ring period is darkened a further 20%, giving each ring a
            // sharp dark edge. Example: radius 8.6 with no wobble gives 8.6 / 4.5 ≈ 1.91, fraction
            // 0.91, which is darkened.
            if (Mathf.Repeat((radius + wobble) / 4.5f, 1f) > 0.8f)
            {
                shade *= 0.8f;
            }

            // A dark pith spot of about 1.6-pixel radius at the centre.
            if (radius < 1.6f)
            {
                shade *= 0.75f;
            }

            return Tint(wood, shade);
        }

        /// <summary>
        /// Glass: a lead frame along every edge that is not joined to a
        /// neighbouring pane, two short light glints, and a fully
        /// transparent pane everywhere else.
        /// </summary>
        private static Color32 Glass(Color32 color, int x, int y, float grain, int joins)
        {
            // Glass uses integer pixel positions because frame width and glints are counted in
            // whole pixels.
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            // Distance to the nearest pane edge that a neighbour does not
            // also extend into. Single pane: the frame. Row of panes: the
            // ends stay, the shared edges go. Where two sides are joined but
            // the pane between them diagonally is not, a corner piece stays.
            var toLeft = u;
            // Each to- value is the pixel's distance from one tile edge, measured in pixels: 0 on
            // the edge itself and 63 at the far side.
            var toRight = 63 - u;
            var toBottom = v;
            var toTop = 63 - v;
            // Starts at int.MaxValue, so a pane joined on all sides with every diagonal present
            // has no frame at all.
            var distance = int.MaxValue;
            // Bits 1, 2, 4 and 8 mark left, right, bottom and top neighbours. A set bit drops that
            // edge from the frame. Example: joins = 3 (left and right) keeps only the top and
            // bottom frame, so a horizontal row of panes reads as one long window.
            if ((joins & 1) == 0) distance = Mathf.Min(distance, toLeft);
            if ((joins & 2) == 0) distance = Mathf.Min(distance, toRight);
            if ((joins & 4) == 0) distance = Mathf.Min(distance, toBottom);
            if ((joins & 8) == 0) distance = Mathf.Min(distance, toTop);
            // Bits 16, 32, 64 and 128 mark the bottom-left, bottom-right, top-left and top-right
            // diagonal neighbours. Each call adds a corner piece only when its two side bits are
            // set and its diagonal bit is clear.
            distance = Mathf.Min(distance, InnerCorner(joins, 1, 4, 16, toLeft, toBottom));
            distance = Mathf.Min(distance, InnerCorner(joins, 2, 4, 32, toRight, toBottom));
            distance = Mathf.Min(distance, InnerCorner(joins, 1, 8, 64, toLeft, toTop));
            distance = Mathf.Min(distance, InnerCorner(joins, 2, 8, 128, toRight, toTop));
            if (distance < GlassFrameWidth)
            {
                // Lead frame: darkest at the outer edge, with a lighter line
                // along its inner edge.
                var shade = distance == 4 ? 0.86f
                    : distance == 0 ? 0.72f : 0.97f + (grain * 0.06f);
                return Tint(color, shade);
            }

            // Two short diagonal glints across the clear pane.
            var diagonal = u + toTop;
            if ((diagonal >= 22 && diagonal <= 24 && u >= 9 && u <= 18)
                || (diagonal >= 30 && diagonal <= 31 && u >= 13 && u <= 20))
            {
                // Glints are the face colour pulled 70% toward a pale cyan.
                return Tint(Color32.Lerp(color, new Color32(190, 246, 255, 255), 0.7f), 1f);
            }

            // The clear pane keeps the face colour's RGB but gets alpha 0, so it is fully
            // transparent.
            color.a = 0;
            return color;
        }

        /// <summary>
        /// Inner corner between two sided frames: only when both sides are
        /// joined and the diagonal between them is not, so a corner piece of
        /// the frame remains.
        /// </summary>
        private static int InnerCorner(int joins, int first, int second,
            int diagonal, int toFirst, int toSecond)
        {
            // Requires exactly the two side bits set and the diagonal bit clear among these three
            // bits; any other combination contributes nothing.
            if ((joins & (first | second | diagonal)) != (first | second))
            {
                return int.MaxValue;
            }
            // Taking the larger distance makes the corner piece a 5×5 square in that corner.
            // Example: joins = 1 | 4 without 16, pixel (2, 3) gives max(2, 3) = 3, under the frame
            // width, so it is frame.
            return Mathf.Max(toFirst, toSecond);
        }

        /// <summary>Horizontal dressed planks with a nail mark per board and grain.</summary>
        private static Color32 Planks(Color32 color, float x, float y, float grain, int seed)
        {
            // Four boards per tile, each with its own shade and wear; a dark
            // joint with a light edge separates the boards and each board
            // carries one nail. Rows wrap, so tops and sides tile across faces.
            var board = Wrap(Mathf.FloorToInt(y / 16f), 4);
            var boardY = Mathf.Repeat(y, 16f);
            // Each board's nail column is hashed into the range 8 to 56, so the nail and its
            // highlight column (at most 57) always sit inside the tile.
            var nailX = 8 + (int)(Hash01(board, 0, seed) * 48f);
            var boardShade = 0.86f + (Hash01(board, 1, seed) * 0.20f) + (grain * 0.05f);
            // The wear noise is seeded per board, so neighbouring boards do not share the same
            // streaks.
            var wear = ValueNoise(x, y, 32, 2, seed + board);
            boardShade *= 0.93f + (wear * 0.12f);

            // The first row of each board is the dark joint, the second a light edge at 110% of
            // the board shade.
            if (boardY < 1f)
            {
                return Tint(color, 0.55f);
            }

            if (boardY < 2f)
            {
                return Tint(color, boardShade * 1.1f);
            }

            // Nail columns are compared as whole wrapped pixel columns. The nail pixel is dark and
            // the pixel to its right is a highlight.
            var columnX = Wrap(Mathf.FloorToInt(x), Size);
            if (columnX == nailX)
            {
                return Tint(color, 0.6f);
            }

            if (columnX == nailX + 1)
            {
                return Tint(color, boardShade * 1.08f);
            }

            return Tint(color, boardShade);
        }

        private static Color32 Chest(Color32 color, int x, int y, float grain, int seed, bool side)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            // edge is the pixel's distance to the nearest tile border, 0 on the border and up to
            // 31 at the centre.
            var edge = Mathf.Min(Mathf.Min(u, 63 - u), Mathf.Min(v, 63 - v));
            if (edge < 1)
            {
                return Tint(color, 0.45f);
            }

            // The 5×5 squares in each corner become grey metal fittings. They are tested before
            // the frame band, so they cover it.
            var insetU = u < 5 || u >= 59;
            var insetV = v < 5 || v >= 59;
            if (insetU && insetV)
            {
                return Tint(new Color32(72, 74, 80, 255), 0.92f + (grain * 0.12f));
            }

            // Frame band for edges 1 to 4: the innermost ring (edge 4) is darker at 0.62 than the
            // rest at 0.74.
            if (edge < 5)
            {
                return Tint(color, (edge == 4 ? 0.62f : 0.74f) + (grain * 0.06f));
            }

            // side is true for every tile other than top and bottom, because PatternPixel maps all
            // those to North.
            if (side)
            {
                // Lid seam and a latch plate with a keyhole on the front
                if (v == 42 || v == 41)
                {
                    // The lid seam (dark row 42, light row 41) is tested before the latch plate,
                    // so it cuts across the plate.
                    return Tint(color, v == 42 ? 0.5f : 1.05f);
                }
                var cx = u + 0.5f;
                var fromCenter = Mathf.Abs(cx - 32f);
                // The latch plate covers columns 27–36 (ten pixels around the centre line at 32)
                // and rows 33–46. Its outer pixel ring is darker.
                if (fromCenter <= 5f && v >= 33 && v <= 46)
                {
                    var ring = fromCenter > 4f || v == 33 || v == 46;
                    // The keyhole is the two centre columns, 31 and 32, over rows 36–39.
                    var notch = fromCenter < 1f && v >= 36 && v <= 39;
                    return Tint(new Color32(217, 128, 52, 255), notch ? 0.30f : ring ? 0.68f : 0.95f + (grain * 0.10f));
                }
            }

            // Everything left over is planks sampled at pixel centres.
            return Planks(color, x + 0.5f, y + 0.5f, grain, seed);
        }

        private static Color32 Kiln(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            if (face == BlockFace.North)
            {
                var fromCenter = (u + 0.5f) - 32f;
                // Arch opening: up to 14 pixels either side of centre. The top is an elliptical
                // curve reaching row 35.8 at the centre and row 26 at the sides.
                var inner = 26f + (Mathf.Sqrt(Mathf.Max(0f, 196f - (fromCenter * fromCenter))) * 0.7f);
                if (Mathf.Abs(fromCenter) <= 14f && v >= 8 && v <= inner)
                {
                    // A dark surround, about 1.5 pixels at the sides, two rows at the bottom and
                    // two along the arch curve, outlines the fire.
                    if (Mathf.Abs(fromCenter) > 12.5f || v < 10 || v > inner - 2f)
                    {
                        return Tint(color, 0.42f);
                    }
                    // Fire heat falls from 1 at row 8 by 1/30 per row, so the bottom of the
                    // opening glows hottest.
                    var heat = 1f - (((float)v - 8) / 30f);
                    return Tint(Color32.Lerp(new Color32(140, 50, 20, 255), new Color32(255, 170, 70, 255),
                        Mathf.Clamp01(heat + (Fbm(u, v, 8, 2, seed) * 0.3f))), 0.9f + (grain * 0.2f));
                }
            }
            else if (face == BlockFace.Top)
            {
                var fromCenter = (u + 0.5f) - 32f;
                var fromRow = (v + 0.5f) - 32f;
                // Top face: a 20-pixel square flue whose outer 1.5-pixel rim is mid-dark and whose
                // inside is nearly black.
                if (Mathf.Abs(fromCenter) <= 10f && Mathf.Abs(fromRow) <= 10f)
                {
                    var rim = Mathf.Abs(fromCenter) > 8.5f || Mathf.Abs(fromRow) > 8.5f;
                    return Tint(color, rim ? 0.5f : 0.22f + (grain * 0.06f));
                }
            }
            return FireBricks(color, x, y, grain, seed);
        }

        private static Color32 FireBricks(Color32 color, int x, int y, float grain, int seed)
        {
            // Rows are 8 pixels tall with 16-pixel bricks, so a tile holds 8 rows of 4 bricks. Odd
            // rows shift half a brick. Row and column wrap at 8 and 4 so brick shades repeat with
            // the tile.
            var row = Wrap(Mathf.FloorToInt(y / 8f), 8);
            var stagger = row % 2 == 0 ? 0f : 8f;
            var column = Wrap(Mathf.FloorToInt((x + stagger) / 16f), 4);
            var by = Mathf.Repeat(y, 8f);
            var bx = Mathf.Repeat(x + stagger, 16f);
            // One-pixel mortar lines at the bottom and left of each brick. Unlike Bricks, this
            // mortar is darker than the brick.
            if (by < 1f || bx < 1f)
            {
                return Tint(color, 0.48f + (grain * 0.06f));
            }
            return Tint(color, 0.86f + (Hash01(column, row, seed) * 0.22f) + ((Fbm(x, y, 8, 2, seed + 3) - 0.5f) * 0.12f) + (grain * 0.06f));
        }

        /// <summary>Glowing embers: a dark-red to orange heat ramp broken up by noise.</summary>
        private static Color32 Glow(float heat, int u, int v, float grain, int seed)
        {
            // Heat is clamped to [0, 1] after adding up to 0.3 of noise, so even zero heat shows
            // some red-orange. Example: heat 0.5 with Fbm 0.5 lerps 65% toward orange.
            return Tint(Color32.Lerp(new Color32(140, 50, 20, 255), new Color32(255, 170, 70, 255),
                Mathf.Clamp01(heat + (Fbm(u, v, 8, 2, seed) * 0.3f))), 0.9f + (grain * 0.2f));
        }

        /// <summary>
        /// The crusher: a wooden body whose front shows a grey stone cap band
        /// above two framed stone stamp columns and a dark base, and whose
        /// top has a dark hopper opening.
        /// </summary>
        private static Color32 Crusher(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            if (face == BlockFace.North)
            {
                // The cap band spans rows 50–55. Its outer rows are darkened to 0.62.
                if (v >= 50 && v <= 55)
                {
                    // Stone cap band with darker top and bottom rows.
                    var cap = new Color32(120, 126, 136, 255);
                    var rim = v == 50 || v == 55 ? 0.62f : 0.95f;
                    return Tint(cap, rim + (grain * 0.08f));
                }
                // Two 12-pixel stamp columns at u 16–27 and 36–47, from row 10 up to the cap.
                if (((u >= 16 && u <= 27) || (u >= 36 && u <= 47)) && v >= 10 && v < 50)
                {
                    // Despite its name, this marks the four outline columns at each stamp's left
                    // and right edges. Together with row 10 they form a frame around each stamp.
                    var centered = u == 16 || u == 27 || u == 36 || u == 47;
                    if (centered || v == 10)
                    {
                        // Frame lines around the stamp columns.
                        return Tint(OreStone, 0.55f);
                    }
                    // Stamp interiors use the Stone painter with the fixed ore-stone grey, seeded
                    // apart from the wood.
                    return Stone(OreStone, x + 0.5f, y + 0.5f, grain, seed + 5);
                }
                // Below row 10, the base strip across the full width is dark wood.
                if (v < 10)
                {
                    return Tint(color, 0.62f + (grain * 0.06f));
                }
            }
            else if (face == BlockFace.Top)
            {
                var fromCenter = (u + 0.5f) - 32f;
                var fromRow = (v + 0.5f) - 32f;
                // Top face: a 28-pixel hopper square. The outer two pixels of rim are mid-dark and
                // the interior is nearly black.
                if (Mathf.Abs(fromCenter) <= 14f && Mathf.Abs(fromRow) <= 14f)
                {
                    var rim = Mathf.Abs(fromCenter) > 12f || Mathf.Abs(fromRow) > 12f;
                    return Tint(color, rim ? 0.5f : 0.2f + (grain * 0.06f));
                }
            }
            return Planks(color, x + 0.5f, y + 0.5f, grain, seed);
        }

        /// <summary>Washing water: deep blue with wavy ripple highlights.</summary>
        private static Color32 Water(float x, float y, float grain, int seed)
        {
            var water = new Color32(52, 104, 168, 255);
            // Ripples repeat every 16 pixels along x, shifted by up to 10 pixels of Fbm, so the
            // bands wave instead of running straight.
            var ripple = Mathf.Sin(((x + (Fbm(x, y, 16, 2, seed) * 10f)) * Mathf.PI * 2f) / 16f);
            // Only the very top of each ripple (sine above 0.92) becomes a pale highlight.
            if (ripple > 0.92f)
            {
                return Tint(new Color32(150, 200, 240, 255), 0.95f + (grain * 0.10f));
            }
            return Tint(water, 0.85f + (ripple * 0.08f) + (grain * 0.06f));
        }

        /// <summary>
        /// The washer's wooden tub: a water band across the front and a pool
        /// of water inside the planked rim on top.
        /// </summary>
        private static Color32 Washer(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            if (face == BlockFace.North)
            {
                // Rows 18 and 38 are dark tub lines and the water band fills rows 19–37 between
                // them.
                if (v == 18 || v == 38)
                {
                    return Tint(color, 0.5f);
                }
                if (v > 18 && v < 38)
                {
                    return Water(x + 0.5f, y + 0.5f, grain, seed + 9);
                }
            }
            else if (face == BlockFace.Top)
            {
                // On top the water fills every pixel at least 7 from the border. Edge 6 is a dark
                // lip, and the outer six pixels stay planks.
                var edge = Mathf.Min(Mathf.Min(u, 63 - u), Mathf.Min(v, 63 - v));
                if (edge >= 7)
                {
                    return Water(x + 0.5f, y + 0.5f, grain, seed + 9);
                }
                if (edge == 6)
                {
                    return Tint(color, 0.5f);
                }
            }
            return Planks(color, x + 0.5f, y + 0.5f, grain, seed);
        }

        private static Color32 Well(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            // The front's top 12 rows form a ledge in a fixed plank brown, not the block colour.
            // Row 52 is its dark underside.
            if (face == BlockFace.North && v >= 52)
            {
                // Wooden ledge along the top of the front
                var plank = new Color32(150, 108, 66, 255);
                return v == 52 ? Tint(plank, 0.5f) : Planks(plank, x + 0.5f, y + 0.5f, grain, seed);
            }
            if (face == BlockFace.Top)
            {
                // Shaft opening: darkened water inside a dark lip
                var fromCenter = u + 0.5f - 32f;
                var fromRow = v + 0.5f - 32f;
                // Top face: circular water within radius 20, darkened to 0.55, inside a dark lip
                // from radius 20 to 22.
                var radius = Mathf.Sqrt((fromCenter * fromCenter) + (fromRow * fromRow));
                if (radius < 20f)
                {
                    return Tint(Water(x + 0.5f, y + 0.5f, grain, seed + 9), 0.55f);
                }
                if (radius < 22f)
                {
                    return Tint(color, 0.45f);
                }
            }
            // Everything else, including the bottom face and the top's corners, is cobbled Stone
            // in the block colour.
            return Stone(color, x + 0.5f, y + 0.5f, grain, seed);
        }

        /// <summary>
        /// The shaft furnace: a round glowing stokehole in a dark ring on the
        /// front, brickwork darkening upward, and a glowing throat on top.
        /// </summary>
        private static Color32 ShaftFurnace(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            if (face == BlockFace.North)
            {
                var fromCenter = (u + 0.5f) - 32f;
                // The stokehole is centred low on the front, at (32, 16).
                var fromRow = (v + 0.5f) - 16f;
                var radius = Mathf.Sqrt((fromCenter * fromCenter) + (fromRow * fromRow));
                if (radius < 6f)
                {
                    // Heat falls from 1 at the centre to 0.25 at radius 6, then a grey iron ring
                    // runs from radius 6 to 8.5.
                    return Glow(1f - (radius / 8f), u, v, grain, seed);
                }
                if (radius < 8.5f)
                {
                    return Tint(new Color32(90, 94, 102, 255), 0.85f + (grain * 0.10f));
                }
                // Brickwork darkens upward by up to 25%: the factor is 1 at row 0 and about 0.75
                // at row 63.
                var lift = 1f - (v / 64f * 0.25f);
                return Tint(FireBricks(color, x, y, grain, seed), lift);
            }
            if (face == BlockFace.Top)
            {
                var fromCenter = (u + 0.5f) - 32f;
                var fromRow = (v + 0.5f) - 32f;
                var radius = Mathf.Sqrt((fromCenter * fromCenter) + (fromRow * fromRow));
                if (radius < 15f)
                {
                    // Throat heat runs from 1 at the centre to about 0.17 at radius 15. A dark rim
                    // follows out to radius 17.
                    return Glow(1f - (radius / 18f), u, v, grain, seed);
                }
                if (radius < 17f)
                {
                    return Tint(color, 0.4f);
                }
            }
            return FireBricks(color, x, y, grain, seed);
        }

        private static Color32 CokeOven(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            if (face == BlockFace.North)
            {
                var fromCenter = (u + 0.5f) - 32f;
                // Arch width: 22 pixels either side of centre. The curve rises from row 22 at the
                // sides to row 34 at the centre. The test reaches three rows above the curve,
                // which leaves room for a stone surround.
                var inner = 22f + (Mathf.Sqrt(Mathf.Max(0f, 400f - (fromCenter * fromCenter))) * 0.6f);
                if (Mathf.Abs(fromCenter) <= 22f && v >= 4 && v <= inner + 3f)
                {
                    // The surround (outer 1.5 columns, the three rows above the curve and rows
                    // 4–5) is pale stone. Its shade is hashed per 5×5 block.
                    if (Mathf.Abs(fromCenter) > 20f || v > inner || v < 6)
                    {
                        var faceStone = new Color32(176, 168, 150, 255);
                        var faceShade = 0.82f + (Hash01(Mathf.FloorToInt((u + 0.5f) / 5f),
                            Mathf.FloorToInt((float)v / 5f), seed) * 0.16f) + (grain * 0.06f);
                        return Tint(faceStone, faceShade);
                    }
                    // Inside the arch, small 8×4 bricks with a 4-pixel stagger on alternate rows.
                    var stair = Mathf.FloorToInt((float)v / 4);
                    var brickOffset = stair % 2 == 0 ? 0f : 4f;
                    var brickColumn = Mathf.FloorToInt((u + brickOffset) / 8);
                    var bx = Mathf.Repeat(u + brickOffset, 8f);
                    var by = Mathf.Repeat((float)v, 4f);
                    // Mortar lines glow where Fbm exceeds 0.56. Heat rises with the excess: Fbm
                    // 0.7 gives 0.4 + 0.14 × 3 = 0.82.
                    if ((by < 1f || bx < 1f) && Fbm(u, v, 16, 3, seed + 11) > 0.56f)
                    {
                        return Glow(0.4f + ((Fbm(u, v, 16, 3, seed + 11) - 0.56f) * 3f), u, v, grain, seed);
                    }
                    return Tint(color, (by < 1f || bx < 1f ? 0.36f
                        : 0.55f + (Hash01(brickColumn, stair, seed + 5) * 0.14f) + (grain * 0.06f)));
                }
            }
            else if (face == BlockFace.Top)
            {
                var fromCenter = (u + 0.5f) - 32f;
                var fromRow = (v + 0.5f) - 32f;
                var radius = Mathf.Sqrt((fromCenter * fromCenter) + (fromRow * fromRow));
                if (radius < 7f)
                {
                    // Top vent: a faint glow inside radius 7 (heat 0.15 to 0.5), then a
                    // dark-to-mid ramp out to radius 13.
                    return Glow(0.15f + ((1f - (radius / 7f)) * 0.35f), u, v, grain, seed);
                }
                if (radius < 13f)
                {
                    return Tint(color, 0.28f + ((radius - 7f) / 6f * 0.30f) + (grain * 0.05f));
                }
            }
            // Remaining brickwork: the top is uniformly dimmed to 0.8; every other face darkens
            // upward by up to 30%.
            return Tint(FireBricks(color, x, y, grain, seed),
                face == BlockFace.Top ? 0.8f : 1f - (v / 64f * 0.3f));
        }

        private static Color32 CementationFurnace(Color32 color, int x, int y, float grain,
            int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            if (face == BlockFace.North)
            {
                // A glowing vent grate near the floor and two casket doors
                // above it.
                if (Mathf.Abs((u + 0.5f) - 32f) <= 22f && v >= 3 && v <= 10)
                {
                    // Dark iron bars every fourth column and along rows 3 and 10. Between them,
                    // heat runs from 1.0 at row 4 down to about 0.58 at row 9.
                    var beam = Mathf.Repeat((float)u, 4f) < 1f || v == 3 || v == 10;
                    return beam ? Tint(new Color32(58, 58, 64, 255), 0.85f + (grain * 0.10f))
                        : Glow(0.5f + ((10 - v) / 12f), u, v, grain, seed);
                }
                // Doors occupy columns 10–29 and 34–53. The second call runs only when the first
                // misses, and it overwrites chest.
                if (ChestDoor(u, v, 10, grain, seed, out var chest)
                    || ChestDoor(u, v, 34, grain, seed, out chest))
                {
                    return chest;
                }
            }
            if (face == BlockFace.Top)
            {
                var fromCenter = u + 0.5f - 32f;
                var fromRow = v + 0.5f - 32f;
                var radius = Mathf.Sqrt((fromCenter * fromCenter) + (fromRow * fromRow));
                // Top: a near-black opening within radius 8, then a ramp from 0.30 to 0.65 out to
                // radius 14.
                if (radius < 8f)
                {
                    return Tint(color, 0.12f + (grain * 0.04f));
                }
                if (radius < 14f)
                {
                    return Tint(color, 0.30f + ((radius - 8f) / 6f * 0.35f) + (grain * 0.05f));
                }
            }
            // Remaining brickwork: the top is dimmed to 0.85; other faces brighten upward from
            // 0.92 at row 0 to about 1.06 at row 63.
            return Tint(FireBricks(color, x, y, grain, seed),
                face == BlockFace.Top ? 0.85f : 0.92f + (v / 64f * 0.14f));
        }

        /// <summary>
        /// A casket door occupying u in [left, left+20), v in [13, 33): a
        /// pale frame around a dark recessed door with four bright rivets.
        /// Returns false off the door.
        /// </summary>
        private static bool ChestDoor(int u, int v, int left, float grain, int seed, out Color32 pixel)
        {
            // pixel is assigned before the early return because an out parameter must be set on
            // every path.
            pixel = default;
            if (u < left || u >= left + 20 || v < 13 || v >= 33)
            {
                return false;
            }
            // The frame is two pixels wide on every side, leaving a 16×16 recessed door at u
            // left+2 to left+17 and v 15–30. Its texture is hashed in 3×3 blocks.
            if (u < left + 2 || u >= left + 18 || v < 15 || v >= 31)
            {
                // Pale frame around the recessed door.
                pixel = Tint(new Color32(198, 176, 146, 255),
                    0.84f + (Hash01(u / 3, v / 3, seed + 9) * 0.12f) + (grain * 0.06f));
                return true;
            }
            // The recessed door, with bright rivets near its corners.
            var knot = (u == left + 4 || u == left + 15) && (v == 17 || v == 28);
            pixel = Tint(new Color32(72, 76, 86, 255),
                (knot ? 1.6f : 0.88f + (Fbm(u, v, 8, 2, seed + 7) * 0.2f) + (grain * 0.06f)));
            return true;
        }

        private static Color32 DryingRack(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            // The bottom face is plain planks, with no frame or leaves.
            if (face == BlockFace.Bottom)
            {
                return Planks(color, x + 0.5f, y + 0.5f, grain, seed);
            }
            if (face == BlockFace.Top)
            {
                // A mat of drying leaves with dark slat gaps showing through
                // in places.
                if (!((Mathf.Repeat(u, 8f) < 1.5f) && Fbm(u, v, 8, 2, seed + 21) < 0.45f))
                {
                    return DryingLeaf(u, v, grain, seed);
                }
                return Tint(color, 0.35f);
            }
            // Sides: a frame around three shelves, each a board carrying a
            // heap of leaves.
            if (u < 6 || u >= 58 || v < 5 || v >= 59)
            {
                var stile = u == 0 || u == 63 || v == 0 || v == 63 || u == 5 || u == 58 || v == 4 || v == 59;
                return Tint(color, (stile ? 0.62f : 0.88f) + (Hash01(u / 6, v / 5, seed) * 0.08f) + (grain * 0.06f));
            }
            // Shelves repeat every 18 rows from row 8: rows 8–25, 26–43 and 44–61. The frame from
            // row 59 up cuts the top shelf short. Rows 5–7 give berth −1 and stay dark recess.
            var berthV = (float)v - 8f;
            var berth = Mathf.FloorToInt(berthV / 18f);
            var vInBerth = berthV - (berth * 18f);
            if (berth >= 0 && berth < 3)
            {
                // Each shelf starts with a three-row board whose lowest row is darker.
                if (vInBerth < 3f)
                {
                    return Tint(color, 0.8f + (vInBerth < 1f ? -0.15f : 0f) + (grain * 0.06f));
                }
                // The heap is tallest at the centre column and tapers to nothing 26 pixels out.
                // Example: at the centre the limit is 3 + 6 = 9 rows plus up to ±2 of noise.
                var spread = 1f - (Mathf.Abs((float)u + 0.5f - 32f) / 26f);
                // berth × 31 feeds the noise as its y input, so each shelf's heap outline differs.
                var limit = 3f + (6f * Mathf.Sqrt(Mathf.Clamp01(spread))) + ((Fbm(u, berth * 31, 4, 2, seed + 13) - 0.5f) * 4f);
                if (vInBerth < limit)
                {
                    return DryingLeaf(u, v, grain, seed);
                }
            }
            // Pixels above the heap show the dark recess behind the shelves.
            return Tint(color, 0.28f + (Fbm(u, v, 16, 2, seed + 5) * 0.08f));
        }

        /// <summary>
        /// Lit torch: a banded wooden shaft with a sooted, flickering head,
        /// and a glowing flame disc on top.
        /// </summary>
        private static Color32 Torch(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            if (face == BlockFace.Top)
            {
                var fromCenter = u + 0.5f - 32f;
                var fromRow = v + 0.5f - 32f;
                // Bright at the center, fading to orange toward the rim
                var radius = 1f - (Mathf.Sqrt((fromCenter * fromCenter) + (fromRow * fromRow)) / 46.08f);
                // The flame colour runs from orange at the rim to pale yellow at the centre.
                // Closeness is scaled by 1.3 plus ±0.2 noise before clamping, so the inner part
                // saturates to the bright colour.
                return Tint(Color32.Lerp(new Color32(232, 96, 24, 255), new Color32(255, 236, 160, 255),
                    Mathf.Clamp01((radius * 1.3f) + ((Fbm(u, v, 8, 2, seed) - 0.5f) * 0.4f))), 0.95f + (grain * 0.10f));
            }
            if (face == BlockFace.Bottom)
            {
                return Tint(color, 0.7f + (Fbm(u, v, 8, 2, seed + 3) * 0.2f));
            }
            // Rows below 45 are the wooden shaft. Its banding is hashed per 3-column strip.
            if (v < 45)
            {
                // Wood with column-wise banding.
                var band = Hash01(u / 3, 0, seed) * 0.16f;
                return Tint(color, 0.82f + band + ((Fbm(u, v, 16, 2, seed + 7) - 0.5f) * 0.1f) + (grain * 0.06f));
            }
            // The sooted head: flame licks grow toward the top
            var flame = Fbm(u, v, 8, 3, seed + 17) + ((float)(v - 45) / 19 * 0.45f);
            if (flame > 0.78f)
            {
                return Glow(flame - 0.3f, u, v, grain, seed);
            }
            return Tint(new Color32(38, 34, 32, 255), 0.85f + (grain * 0.2f));
        }

        /// <summary>
        /// Burnt-out torch: the shaft chars toward an ash-grey head, with no
        /// glow anywhere.
        /// </summary>
        private static Color32 BurntTorch(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            if (face == BlockFace.Top)
            {
                var fromCenter = u + 0.5f - 32f;
                var fromRow = v + 0.5f - 32f;
                // Char fading to grey ash toward the center.
                var radius = 1f - (Mathf.Sqrt((fromCenter * fromCenter) + (fromRow * fromRow)) / 46.08f);
                // Same closeness as the lit torch, but lerping char to ash with ±0.25 noise and no
                // 1.3 boost.
                return Tint(Color32.Lerp(new Color32(30, 28, 27, 255), new Color32(150, 146, 140, 255),
                    Mathf.Clamp01(radius + ((Fbm(u, v, 8, 2, seed) - 0.5f) * 0.5f))), 0.92f + (grain * 0.14f));
            }
            if (face == BlockFace.Bottom)
            {
                return Tint(color, 0.7f + (Fbm(u, v, 8, 2, seed + 3) * 0.2f));
            }
            if (v < 45)
            {
                // Banded wood charring toward the head along a noisy line.
                var band = Hash01(u / 3, 0, seed) * 0.16f;
                var wood = Tint(color, 0.82f + band + ((Fbm(u, v, 16, 2, seed + 7) - 0.5f) * 0.1f) + (grain * 0.06f));
                // Charring ramps in from about row 33 and is complete by row 45, with ±4 rows of
                // noise. Example: row 39 with neutral noise gives 0.5, a 42.5% blend toward char.
                var shoulder = Mathf.Clamp01((v - 33 + ((Fbm(u, v, 8, 2, seed + 11) - 0.5f) * 8f)) / 12f);
                return Color32.Lerp(wood, new Color32(34, 30, 28, 255), shoulder * 0.85f);
            }
            // Charred head: soot-black with sparse ash mottles.
            var noise = Fbm(u, v, 8, 3, seed + 17);
            // Only where head noise exceeds 0.62 do pale ash mottles appear over the soot.
            if (noise > 0.62f)
            {
                return Tint(new Color32(122, 118, 112, 255), 0.8f + (noise * 0.3f));
            }
            return Tint(new Color32(28, 26, 25, 255), 0.85f + (grain * 0.2f));
        }

        private static Color32 DryingLeaf(int u, int v, float grain, int seed)
        {
            // With 6-pixel cells the grid is 64 / 6 = 10 cells, so the leaf pattern repeats every
            // 60 pixels instead of every 64.
            var cells = Worley(u, v, 6, seed + 29);
            // Each leaf cell gets one tone between green and brown, chosen by its Id.
            var tone = Hash01(cells.Id, 3, seed);
            var leaf = Color32.Lerp(new Color32(104, 122, 52, 255), new Color32(176, 132, 58, 255), tone);
            // Borders between leaves are darkened, as with stone fissures.
            if (cells.F2 - cells.F1 < 0.9f)
            {
                return Tint(leaf, 0.62f);
            }
            return Tint(leaf, 0.88f + (Hash01(u, v, seed + 31) * 0.14f) + (grain * 0.06f));
        }

        private static Color32 RefiningFurnace(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            // Front window: columns 8–55 and rows 8–26. The outer three pixels are an iron frame.
            if (face == BlockFace.North && u >= 8 && u <= 55 && v >= 8 && v <= 26)
            {
                if (u <= 10 || u >= 53 || v <= 10 || v >= 24)
                {
                    return Tint(new Color32(70, 72, 78, 255), 0.85f + (grain * 0.12f));
                }
                // Heat is 1 at row 10 and falls by 1/16 per row, to about 0.19 at row 23.
                var heat = 1f - (((float)v - 10) / 16f);
                return Glow(heat, u, v, grain, seed);
            }
            if (face == BlockFace.Top)
            {
                var fromCenter = (u + 0.5f) - 32f;
                var fromRow = (v + 0.5f) - 32f;
                // Top: an 18-pixel square port with a 1.5-pixel rim.
                if (Mathf.Abs(fromCenter) <= 9f && Mathf.Abs(fromRow) <= 9f)
                {
                    var rim = Mathf.Abs(fromCenter) > 7.5f || Mathf.Abs(fromRow) > 7.5f;
                    return Tint(color, rim ? 0.5f : 0.2f + (grain * 0.06f));
                }
            }
            return FireBricks(color, x, y, grain, seed);
        }

        /// <summary>Ashlar: coursed rectangular blocks in a seamless running bond.</summary>
        private static Color32 Ashlar(Color32 color, int x, int y, float grain, int seed)
        {
            // Courses are 16 rows tall with two 32-pixel blocks each. Odd courses shift half a
            // block. Wrapping the indices at 4 and 2 matches the tile.
            var course = Wrap(Mathf.FloorToInt(y / 16f), 4);
            var offset = course % 2 == 0 ? 0f : 16f;
            var block = Wrap(Mathf.FloorToInt((x + offset) / 32f), 2);
            var ry = Mathf.Repeat(y, 16f);
            var rx = Mathf.Repeat(x + offset, 32f);
            // With integer inputs, the test below 1.5 selects two rows and two columns, so joints
            // are two pixels wide.
            if (ry < 1.5f || rx < 1.5f)
            {
                return Tint(color, 0.45f + (grain * 0.06f));
            }
            var face = 0.84f + (Hash01(block, course, seed) * 0.20f) + ((Fbm(x, y, 8, 3, seed + 3) - 0.5f) * 0.18f) + (grain * 0.07f);
            // The top two rows of each block are lightened 8%.
            if (ry > 13.5f)
            {
                face *= 1.08f;
            }
            return Tint(color, face);
        }

        private static Color32 BlastFurnace(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            if (face == BlockFace.North)
            {
                var fromCenter = (u + 0.5f) - 32f;
                // The hearth arch is 12 pixels either side of centre. Its curve rises from row 22
                // at the sides to row 34 at the centre, and it reaches down to row 0 with no sill.
                var inner = 22f + Mathf.Sqrt(Mathf.Max(0f, 144f - (fromCenter * fromCenter)));
                if (Mathf.Abs(fromCenter) <= 12f && v <= inner)
                {
                    if (Mathf.Abs(fromCenter) > 10f || v > inner - 2f)
                    {
                        return Tint(color, 0.4f);
                    }
                    // A tuyère glow centred at (32, 12): heat 1 at the centre, about 0.14 at
                    // radius 6.
                    var dx = u + 0.5f - 32f;
                    var dy = v + 0.5f - 12f;
                    var dist = Mathf.Sqrt((dx * dx) + (dy * dy));
                    if (dist < 6f)
                    {
                        return Glow(1f - (dist / 7f), u, v, grain, seed);
                    }
                    // The rest of the arch is sooty firebrick in a fixed grey at 60%.
                    return Tint(FireBricks(new Color32(104, 98, 94, 255), x, y, grain, seed), 0.6f);
                }
                // Ashlar outside the arch darkens upward by up to 30%.
                return Tint(Ashlar(color, x, y, grain, seed), 1f - (v / 64f * 0.3f));
            }
            else if (face == BlockFace.Top)
            {
                var fromCenter = (u + 0.5f) - 32f;
                var fromRow = (v + 0.5f) - 32f;
                var radius = Mathf.Sqrt((fromCenter * fromCenter) + (fromRow * fromRow));
                // The top's glowing mouth runs within radius 20, heat 1 down to about 0.17, with a
                // dark ring from 20 to 23.
                if (radius < 20f)
                {
                    return Glow(1f - (radius / 24f), u, v, grain, seed);
                }
                if (radius < 23f)
                {
                    return Tint(color, 0.38f);
                }
            }
            return Ashlar(color, x, y, grain, seed);
        }

        /// <summary>
        /// The finery forge: a wooden hood with a copper band above a glowing
        /// hearth opening on the front, and a glowing ember bed on top.
        /// </summary>
        private static Color32 FineryForge(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            if (face == BlockFace.North)
            {
                // The hood covers rows 40–63, with dark lines at rows 40 and 63. Wood planks take
                // rows 41–43 and 60–62; the copper band fills 44–59.
                if (v >= 40)
                {
                    var wood = new Color32(150, 108, 66, 255);
                    if (v == 40 || v == Size - 1)
                    {
                        return Tint(wood, 0.5f);
                    }
                    if (v < 44 || v > 59)
                    {
                        return Planks(wood, x + 0.5f, y + 0.5f, grain, seed);
                    }
                    // Copper band with ridged rows.
                    var copper = new Color32(96, 64, 42, 255);
                    // Copper ridges repeat every four rows: a dark row, a bright row, then two mid
                    // rows.
                    var s = Mathf.Repeat(v - 44f, 4f);
                    var rim = s < 1f ? 0.6f : s < 2f ? 1.1f : 0.9f;
                    return Tint(copper, rim + (grain * 0.08f));
                }
                // The hearth opening spans columns 18–45 and rows 10–30, with a three-pixel iron
                // frame.
                if (u >= 18 && u <= 45 && v >= 10 && v <= 30)
                {
                    if (u <= 20 || u >= 43 || v <= 12 || v >= 28)
                    {
                        return Tint(new Color32(70, 72, 78, 255), 0.85f + (grain * 0.12f));
                    }
                    // Glowing coals broken into cells
                    var cells = Worley(x + 0.5f, y + 0.5f, 8, seed + 59);
                    // Borders between coals glow faintly (0.15); each coal gets 0.55 to 1.0. The
                    // height factor then fades them upward: full at row 13, about 0.53 at row 27.
                    var heat = cells.F2 - cells.F1 < 1.2f ? 0.15f
                        : (0.55f + (Hash01(cells.Id, 1, seed) * 0.45f));
                    return Glow(heat * (1f - ((float)(v - 13) / 30f)), u, v, grain, seed);
                }
            }
            else if (face == BlockFace.Top)
            {
                var edge = Mathf.Min(Mathf.Min(u, 63 - u), Mathf.Min(v, 63 - v));
                // Top: an ember bed for edge ≥ 10, a dark two-pixel rim at edges 8–9, and bricks
                // around the outside.
                if (edge >= 10)
                {
                    var cells = Worley(x + 0.5f, y + 0.5f, 8, seed + 53);
                    var heat = cells.F2 - cells.F1 < 1.2f ? 0.1f : 0.6f + (Hash01(cells.Id, 1, seed) * 0.4f);
                    return Glow(heat, u, v, grain, seed);
                }
                if (edge >= 8)
                {
                    return Tint(color, 0.45f);
                }
            }
            return FireBricks(color, x, y, grain, seed);
        }

        /// <summary>Dressed masonry: sharply coursed ashlar with faux-bond offset, ~16px courses.</summary>
        private static Color32 DressedStone(Color32 color, int x, int y, float grain, int seed)
        {
            // Same course and block layout as Ashlar.
            var course = Wrap(Mathf.FloorToInt(y / 16f), 4);
            var offset = course % 2 == 0 ? 0f : 16f;
            var block = Wrap(Mathf.FloorToInt((x + offset) / 32f), 2);
            var cy = Mathf.Repeat(y, 16f);
            var cx = Mathf.Repeat(x + offset, 32f);
            // With integer inputs only row 0 and column 0 of each block are joints, so joints are
            // one pixel wide and lighter than in Ashlar.
            if (cy < 1f || cx < 1f)
            {
                return Tint(color, 0.62f + (grain * 0.04f));
            }
            // Distance to the block's own joints. Pixels within two of them are lightened 7%,
            // giving each block a pale arris. Example: cy = 15 gives 16 − 15 = 1, so it is lit.
            var edge = Mathf.Min(Mathf.Min(cy - 1f, 16f - cy), Mathf.Min(cx - 1f, 32f - cx));
            // Variation is kept small (±4% per block, ±3% noise), so the stone reads as even.
            var shade = 0.95f + ((Hash01(block, course, seed) - 0.5f) * 0.08f)
                + ((Fbm(x, y, 16, 2, seed + 3) - 0.5f) * 0.06f) + (grain * 0.035f);
            if (edge < 2f)
            {
                shade *= 1.07f;
            }
            return Tint(color, shade);
        }

        /// <summary>
        /// The mason's bench: a stone rim around a worktop carrying a tool
        /// shelf, a framed trough and a shallow dish; the sides show a dark
        /// recess between posts, crossed by a rail, above a stone base.
        /// </summary>
        private static Color32 MasonryBench(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            if (face == BlockFace.Bottom)
            {
                return Planks(color, x + 0.5f, y + 0.5f, grain, seed);
            }
            if (face == BlockFace.Top)
            {
                var edge = Mathf.Min(Mathf.Min(u, 63 - u), Mathf.Min(v, 63 - v));
                // The top's three-pixel stone rim has a darker outermost row.
                if (edge < 3)
                {
                    return Tint(BenchStone, (edge == 0 ? 0.55f : 0.75f) + (grain * 0.05f));
                }
                // Tool shelf and wooden ledge.
                if (v >= 42 && v <= 46)
                {
                    if (u >= 8 && u < 36)
                    {
                        var shelf = new Color32(150, 156, 166, 255);
                        // The shelf's first three columns are brightest. Within the rest, row 44
                        // is lit and rows 42 and 46 are shaded.
                        var lit = u < 11 ? 1.3f : v == 44 ? 1.12f : (v == 42 || v == 46) ? 0.7f : 0.92f;
                        return Tint(shelf, lit + (grain * 0.06f));
                    }
                    if (u >= 36 && u <= 56)
                    {
                        var ledge = new Color32(120, 84, 50, 255);
                        return Tint(ledge, (v == 42 || v == 46 ? 0.72f : 1f) + (grain * 0.06f));
                    }
                }
                // Framed trough.
                if (u >= 36 && u < 54 && v >= 10 && v < 24)
                {
                    // The trough is outlined on its four border lines. Columns 40–49 inside are
                    // fully lit; the rest are at 0.86.
                    var frame = u == 36 || u == 53 || v == 10 || v == 23;
                    return Tint(new Color32(166, 122, 76, 255),
                        (frame ? 0.66f : u >= 40 && u <= 49 ? 1f : 0.86f) + (grain * 0.06f));
                }
                // Shallow dish.
                if (u >= 12 && u < 36 && v >= 15 && v <= 18)
                {
                    var dish = new Color32(130, 92, 56, 255);
                    return Tint(dish, (v == 15 || v == 18 ? 0.75f : 0.98f) + (grain * 0.06f));
                }
                return BenchSlab(u, v, grain, seed);
            }
            // On side faces, rows 46–63 form a stone base with dark lines at rows 46 and 63.
            if (v >= 46)
            {
                // Stone base along the bottom of the side.
                return v == 46 || v == Size - 1 ? Tint(BenchStone, 0.6f)
                    : BenchSlab(u, v, grain, seed);
            }
            // Side posts and a rail across the recess.
            var inset = u < 8 || u >= 56;
            var rail = v >= 18 && v < 24;
            if (inset || rail)
            {
                // Outline pixels: the outer and inner post columns, plus the rail's top and bottom
                // rows where it is not on a post.
                var edgeCell = u == 0 || u == 63
                    || u == 7 || u == 56 || (rail && !inset && (v == 18 || v == 23));
                return Tint(color, (edgeCell ? 0.62f : 0.92f)
                    + (Hash01(u / 8, v / 6, seed) * 0.08f) + (grain * 0.06f));
            }
            // What remains is a dark recess between the posts.
            return Tint(color, 0.3f + (Fbm(u, v, 16, 2, seed + 5) * 0.08f));
        }

        /// <summary>
        /// Plain bench stone with gentle three-octave noise, for the worktop and the side base.
        /// </summary>
        private static Color32 BenchSlab(int u, int v, float grain, int seed)
            => Tint(BenchStone, 0.92f + ((Fbm(u, v, 16, 3, seed + 11) - 0.5f) * 0.14f)
                + (grain * 0.05f));

        /// <summary>Running-bond brickwork with light mortar joints and a few pale specks.</summary>
        private static Color32 Bricks(Color32 color, float x, float y, float grain, int seed)
        {
            var joint = new Color32(186, 178, 166, 255);
            var row = Wrap(Mathf.FloorToInt(y / 8f), 8);
            var stagger = row % 2 == 0 ? 0f : 8f;
            var brick = Wrap(Mathf.FloorToInt((x + stagger) / 16f), 4);
            var by = Mathf.Repeat(y, 8f);
            var bx = Mathf.Repeat(x + stagger, 16f);

            // With pixel-centre inputs only row 0 and column 0 of each brick fall below 1, so
            // mortar joints are one pixel wide in a fixed pale colour.
            if (by < 1f || bx < 1f)
            {
                return Tint(joint, 0.9f + (grain * 0.1f));
            }

            var shade = 0.85f + (Hash01(brick, row, seed) * 0.25f)
                + ((Fbm(x, y, 8, 2, seed + 3) - 0.5f) * 0.12f) + (grain * 0.06f);
            // The second row of each brick is lightened 8%.
            if (by < 2f)
            {
                shade *= 1.08f;
            }

            // About 3% of pixels are blended halfway toward the mortar colour as pale specks.
            if (PixelHash(x, y, seed + 23) > 0.97f)
            {
                return Tint(Color32.Lerp(color, joint, 0.5f), shade);
            }

            return Tint(color, shade);
        }

        /// <summary>Sapling: leaf clumps around a thin stem on a transparent background.</summary>
        private static Color32 Sapling(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            var u = Wrap(x, Size);
            var v = Wrap(y, Size);
            var trunk = new Color32(104, 74, 46, 255);
            // Transparent pixels carry the face colour darkened to 0.4 with alpha 0, not black.
            var alpha = Tint(color, 0.4f);
            alpha.a = 0;

            // The bottom face is entirely transparent.
            if (face == BlockFace.Bottom)
            {
                return alpha;
            }

            float full;
            if (face == BlockFace.Top)
            {
                // Crown seen from above: a rounded clump with open gaps.
                full = 1f - (Dist(u, v, Size / 2f, Size / 2f) / 24f);
            }
            else
            {
                // Four leaf clumps (a main one, two side forks and a top
                // tip), their outline broken where noise is low.
                var main = 1f - (Dist(u, v, 32f, 46f) / 14f);
                var fork = 1f - (Dist(u, v, 20f, 37f) / 10f);
                var fork2 = 1f - (Dist(u, v, 44f, 35f) / 10f);
                var tips = 1f - (Dist(u, v, 31f, 58f) / 7f);
                full = Mathf.Max(Mathf.Max(main, fork), Mathf.Max(fork2, tips));

                // The stem shows where no clump covers it.
                if (full <= 0f && u >= Size / 2 - 2 && u <= Size / 2 + 1 && v < 40)
                {
                    return Tint(trunk, 0.85f + (Hash01(u, v / 4, seed) * 0.2f) + (grain * 0.05f));
                }
            }

            // Up to ±0.175 of noise is added to the closeness. Pixels left below 0.08 are cut
            // away, so the outline is ragged.
            if (full <= 0f || full + ((Fbm(u, v, 8, 2, seed + 9) - 0.5f) * 0.35f) < 0.08f)
            {
                return alpha;
            }

            var cells = Worley(u, v, 8, seed);
            // 8-pixel Worley cells give separate leaf clusters, each with its own shade. Pixels
            // nearer a clump centre are up to 12% brighter.
            var shade = 0.8f + (Hash01(cells.Id, 2, seed) * 0.25f) + (full * 0.12f) + (grain * 0.06f);
            return Tint(Color32.Lerp(color, new Color32(120, 168, 52, 255), Hash01(cells.Id, 3, seed) * 0.35f), shade);
        }

        private static float Dist(float x, float y, float cx, float cy)
            => Mathf.Sqrt(((x - cx) * (x - cx)) + ((y - cy) * (y - cy)));

        /// <summary>Leaf canopy as cell clumps with transparent gaps.</summary>
        private static Color32 Leaves(Color32 color, float x, float y, float grain, int seed)
        {
            // Two offset noise layers overlap, so a clump edge in one layer
            // sits in the interior of the other: gaps stay bounded in extent
            // and every gap fills back in right next to a clump.
            var a = Worley(x, y, 8, seed);
            // Layer B is shifted four pixels, half a cell, so its clumps sit over A's borders.
            var b = Worley(x + 4f, y + 4f, 8, seed + 1);
            // Each clump's radius is hashed per cell, between 3.2 and 4.5 pixels.
            var radiusA = 3.2f + (Hash01(a.Id, 0, seed) * 1.3f);
            var radiusB = 3.2f + (Hash01(b.Id, 0, seed + 1) * 1.3f);
            var atA = a.F1 < radiusA;
            var atB = b.F1 < radiusB;
            // Outside both layers the pixel is a transparent gap.
            if (!atA && !atB)
            {
                var gap = Tint(color, 0.42f + (Fbm(x, y, 16, 2, seed + 2) * 0.15f));
                gap.a = 0;
                return gap;
            }

            // Layer A wins where both cover a pixel and is drawn brighter (0.95 base against
            // 0.78). This gives a front and a back layer of leaves.
            var cells = atA ? a : b;
            var radius = atA ? radiusA : radiusB;
            // Clumps brighten toward their centre by up to 12%.
            var shade = (atA ? 0.95f : 0.78f) + (Hash01(cells.Id, 2, seed) * 0.22f)
                + ((1f - (cells.F1 / radius)) * 0.12f) + (grain * 0.06f);
            return Tint(Color32.Lerp(color, new Color32(110, 150, 40, 255),
                Hash01(cells.Id, 3, seed) * 0.3f), shade);
        }

        /// <summary>
        /// Worley result: F1 and F2 are the distances to the nearest and second-nearest sites. Id
        /// is the nearest site's wrapped cell index, from 0 to gridSize² − 1.
        /// </summary>
        private struct Cells
        {
            public float F1;
            public float F2;
            public int Id;
        }

        private static Cells Worley(float x, float y, int cell, int seed)
        {
            // Cells per tile side, using integer division. The pattern wraps exactly only when
            // cell divides Size.
            var gridSize = Size / cell;
            var cellX = Mathf.FloorToInt(x / cell);
            var cellY = Mathf.FloorToInt(y / cell);

            var best = new Cells { F1 = float.MaxValue, F2 = float.MaxValue };
            // Searching the 3×3 block of cells around the pixel finds every site close enough to
            // matter, since each site lies inside its own cell.
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    var neighborX = cellX + dx;
                    var neighborY = cellY + dy;
                    // Site offsets are hashed from wrapped cell coordinates, but positions stay in
                    // unwrapped space. Example: with 16-pixel cells, at x = 1.5 the neighbour at
                    // −1 uses the hash of cell 3, so the site it reaches across the left edge is
                    // the same site seen near the right edge. The tile therefore tiles seamlessly.
                    var wrappedX = Wrap(neighborX, gridSize);
                    var wrappedY = Wrap(neighborY, gridSize);
                    var siteX = (neighborX + Hash01(wrappedX, wrappedY, seed)) * cell;
                    var siteY = (neighborY + Hash01(wrappedX, wrappedY, seed + 1)) * cell;

                    var distX = x - siteX;
                    var distY = y - siteY;
                    var distance = Mathf.Sqrt((distX * distX) + (distY * distY));
                    // The new nearest distance pushes the old nearest into F2, so F2 remains
                    // second-nearest.
                    if (distance < best.F1)
                    {
                        best.F2 = best.F1;
                        best.F1 = distance;
                        best.Id = wrappedX + (wrappedY * gridSize);
                    }
                    else if (distance < best.F2)
                    {
                        best.F2 = distance;
                    }
                }
            }

            return best;
        }

        /// <summary>One octave of smoothly interpolated value noise.</summary>
        private static float ValueNoise(float x, float y, int cellX, int cellY, int seed)
        {
            // Lattice sizes along each axis. Corners are wrapped at these counts, so the noise
            // repeats every 64 pixels when the cell sizes divide 64.
            var gridX = Size / cellX;
            var gridY = Size / cellY;
            var fx = x / cellX;
            var fy = y / cellY;
            var ix = Mathf.FloorToInt(fx);
            var iy = Mathf.FloorToInt(fy);
            // Smoothstep weights hide the lattice lines. Example: x = 6 with cellX = 4 gives fx =
            // 1.5, corner ix = 1, and weight Smooth(0.5) = 0.5.
            var tx = Smooth(fx - ix);
            var ty = Smooth(fy - iy);

            var x0 = Wrap(ix, gridX);
            var x1 = Wrap(ix + 1, gridX);
            var y0 = Wrap(iy, gridY);
            var y1 = Wrap(iy + 1, gridY);
            // The result is bilinear between four hashed corner values, each in [0, 1], so the
            // result stays in [0, 1].
            var top = Mathf.Lerp(Hash01(x0, y0, seed), Hash01(x1, y0, seed), tx);
            var bottom = Mathf.Lerp(Hash01(x0, y1, seed), Hash01(x1, y1, seed), tx);
            return Mathf.Lerp(top, bottom, ty);
        }

        /// <summary>Jagged fractal noise: octaves down to pixel size, amplitudes normalized.</summary>
        private static float Fbm(float x, float y, int largestCell, int octaves, int seed)
        {
            var sum = 0f;
            var amplitude = 1f;
            var total = 0f;
            var cell = largestCell;
            // Each octave halves both the cell size and its weight, and the loop stops before
            // cells shrink below one pixel. Example: largestCell 16 with 4 octaves uses cells 16,
            // 8, 4 and 2 with weights 1, 0.5, 0.25 and 0.125.
            for (var octave = 0; octave < octaves && cell >= 1; octave++)
            {
                sum += ValueNoise(x, y, cell, cell, seed + (octave * 1013)) * amplitude;
                total += amplitude;
                amplitude *= 0.5f;
                cell /= 2;
            }

            // Dividing by the total weight, 1.875 in that example, keeps the result in [0, 1].
            // Callers must give octaves ≥ 1 and largestCell ≥ 1, or total stays 0.
            return sum / total;
        }

        /// <summary>
        /// Smoothstep 3t² − 2t³ has zero slope at 0 and 1, so the noise shows no creases at lattice
        /// lines.
        /// </summary>
        private static float Smooth(float t)
            => t * t * (3f - (2f * t));

        /// <summary>
        /// Modulo that is never negative. Example: Wrap(−1, 4) = 3, where plain % would give −1.
        /// </summary>
        private static int Wrap(int value, int period)
            => ((value % period) + period) % period;

        /// <summary>
        /// Floors to the pixel and wraps into 0..63, so a pixel's hash does not depend on its
        /// fractional offset and repeats with the tile.
        /// </summary>
        private static float PixelHash(float x, float y, int seed)
            => Hash01(Wrap(Mathf.FloorToInt(x), Size), Wrap(Mathf.FloorToInt(y), Size), seed);

        /// <summary>
        /// The lowest 24 bits divided by 0xFFFFFF give a value in [0, 1], both ends included.
        /// </summary>
        private static float Hash01(int x, int y, int seed)
            => (Hash(x, y, seed) & 0xFFFFFF) / (float)0xFFFFFF;

        private static uint Hash(int x, int y, int seed)
        {
            // The casts are unchecked because these literals exceed int.MaxValue. The products
            // overflow int and wrap in the default unchecked context. The shifts go through uint
            // so they bring in zeros rather than sign bits.
            var value = (x * unchecked((int)0x8DA6B343)) ^ (y * unchecked((int)0xD8163841)) ^ (seed * unchecked((int)0xCB1AB31F));
            value = (value ^ ((int)((uint)value >> 13))) * 0x5BD1E995;
            return (uint)(value ^ ((int)((uint)value >> 15)));
        }

        /// <summary>
        /// Scales RGB by shade, clamps to 0–255 and truncates to a byte; alpha passes through
        /// unchanged. Example: (100, 120, 80) at 1.2 gives (120, 144, 96), and a channel of 100 at
        /// shade 3 clamps to 255.
        /// </summary>
        private static Color32 Tint(Color32 color, float shade)
            => new Color32(
                (byte)Mathf.Clamp(color.r * shade, 0f, 255f),
                (byte)Mathf.Clamp(color.g * shade, 0f, 255f),
                (byte)Mathf.Clamp(color.b * shade, 0f, 255f),
                color.a);
    }
}
