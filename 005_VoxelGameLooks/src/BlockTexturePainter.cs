/*
 * Produces 64x64 RGBA tiles for block types by working out each pixel on its own: Paint walks the
 * grid row by row and asks Pixel for each colour. Pixel sends surface tiles and natural materials
 * to NaturalTextures, and everything else to PatternPixel. PatternPixel derives a seed from the
 * block id and tile, picks the face colour, and switches on the block's pattern to a painter
 * method. Painters test their regions in a fixed order and return the first that covers the pixel,
 * shading with shared helpers: hash-based value noise, fractal sums, cellular noise and Tint. No
 * state is shared between calls, so a given visual, tile and joins mask always give the same
 * pixels.
 */
using System;
using UnityEngine;

namespace VoxelGame.Looks
{
    // Paints every block type's tiles procedurally at 64x64. A block's presentation is not one colour but a
    // set of tiles: top, bottom and sides. Noise is hash-based and inline, so a block's texture is a pure
    // function of its colours, its id and the fixed seeds below.
    public static class BlockTexturePainter
    {
        /// <summary>
        /// Edge length of every tile in pixels. The painters hard-code coordinates against it, such
        /// as 32 for the centre and 63 for the last column, and the noise periods are found by
        /// dividing it.
        /// </summary>
        public const int Size = 64;
        /// <summary>
        /// Alpha given to every pixel of the Water pattern, out of 255. Elsewhere Tint keeps the
        /// alpha of the colour it is given.
        /// </summary>
        public const byte WaterAlpha = 170;
        /// <summary>
        /// How many pixels in from an unjoined edge belong to a glass pane's frame. Glass paints
        /// distances 0 to 4 as frame and leaves the rest clear, apart from the glints.
        /// </summary>
        public const int GlassFrameWidth = 5;

        /// <summary>
        /// Fixed colours for materials drawn into tiles whatever the block's own colours are, such
        /// as iron fittings, brass, ore, litter and copper. Painters shade them with Tint just like
        /// the block colour.
        /// </summary>
        static readonly Color32 CrusherGranite = new Color32(150, 140, 136, 255);
        static readonly Color32 BenchSlabStone = new Color32(150, 150, 148, 255);
        static readonly Color32 LutingClay = new Color32(176, 146, 112, 255);
        static readonly Color32 LitterOchre = new Color32(178, 132, 60, 255);
        static readonly Color32 LitterOlive = new Color32(122, 120, 62, 255);
        static readonly Color32 LitterNeedle = new Color32(140, 84, 44, 255);
        static readonly Color32 OreMalachite = new Color32(70, 150, 100, 255);
        static readonly Color32 OreHematite = new Color32(146, 78, 52, 255);
        static readonly Color32 WellWater = new Color32(28, 58, 92, 255);
        static readonly Color32 WellMoss = new Color32(84, 112, 58, 255);
        static readonly Color32 SmithyIron = new Color32(74, 78, 88, 255);
        static readonly Color32 AnvilSteel = new Color32(118, 124, 134, 255);
        static readonly Color32 TorchTar = new Color32(58, 36, 22, 255);
        static readonly Color32 TorchTow = new Color32(150, 118, 70, 255);
        static readonly Color32 MechIron = new Color32(96, 102, 112, 255);
        static readonly Color32 MechStone = new Color32(132, 134, 138, 255);
        static readonly Color32 MechSteel = new Color32(150, 160, 174, 255);
        static readonly Color32 MechOre = new Color32(146, 78, 52, 255);
        static readonly Color32 Sawdust = new Color32(214, 186, 140, 255);
        static readonly Color32 PlateIron = new Color32(70, 72, 78, 255);
        static readonly Color32 EngineBrick = new Color32(124, 70, 56, 255);
        static readonly Color32 Brass = new Color32(200, 160, 72, 255);
        static readonly Color32 Lagging = new Color32(146, 92, 54, 255);
        static readonly Color32 PipeCopper = new Color32(184, 115, 51, 255);
        static readonly Color32 Verdigris = new Color32(86, 148, 124, 255);
        static readonly Color32 Solder = new Color32(176, 172, 160, 255);
        // Worked beech: pale and close-grained.
        static readonly Color32 Beech = new Color32(198, 160, 108, 255);

        /// <summary>
        /// Allocates Size*Size pixels and fills them at index z*Size+x, so array row z is texture
        /// row y=z in Pixel. The result is 4096 colours in a new array on each call. joins is
        /// passed unchanged to every pixel and only matters to Glass.
        /// </summary>
        public static Color32[] Paint(BlockVisual visual, BlockTile tile, int joins = 0)
        {
            // Checked here as well as in Pixel, so a null visual fails before the array is
            // allocated.
            if (visual == null) throw new ArgumentNullException("visual");
            Color32[] pixels = new Color32[Size * Size];
            for (int z = 0; z < Size; z++)
            {
                for (int x = 0; x < Size; x++) pixels[z * Size + x] = Pixel(visual, tile, x, z, joins);
            }
            return pixels;
        }

        public static Color32 Pixel(BlockVisual visual, BlockTile tile, int x, int y, int joins = 0)
        {
            // Uses NaturalTextures.DefaultRock as the rock colour. A caller without a rock colour
            // of its own gets the same picture as the six-argument overload called with that
            // colour.
            return Pixel(visual, tile, x, y, NaturalTextures.DefaultRock, joins);
        }

        public static Color32 Pixel(BlockVisual visual, BlockTile tile, int x, int y, Color32 rock, int joins = 0)
        {
            if (visual == null) throw new ArgumentNullException("visual");

            // Surface tiles are decided before the pattern is looked at. So a block with a surface
            // paints its SurfaceTop and SurfaceSide tiles from SurfaceColor whatever its pattern
            // is, and the side tile also takes the North colour as its second colour.
            if (tile == BlockTile.SurfaceTop) return NaturalTextures.GrassTop(x, y, visual.SurfaceColor);
            if (tile == BlockTile.SurfaceSide)
            {
                return NaturalTextures.GrassSide(x, y, visual.SurfaceColor, visual.GetColor(BlockFace.North));
            }
            NaturalTextures.Material material;
            // Patterns that NaturalTextures maps to a material are painted there and never reach
            // PatternPixel, so joins has no effect on them.
            if (NaturalTextures.TryGetMaterial(visual.Pattern, out material))
            {
                // A material with only one picture paints it on every face.
                bool lateral = tile != BlockTile.Side || NaturalTextures.HasOnePicture(material);
                // The Top and Bottom tiles, and every tile of a one-picture material, use the
                // material's Top picture. Only the Side tile of a material with several pictures
                // uses its Side picture. The colour still follows the tile: Top, Bottom, or North
                // for any side tile.
                BlockFace face = tile == BlockTile.Top ? BlockFace.Top
                    : tile == BlockTile.Bottom ? BlockFace.Bottom : BlockFace.North;
                return NaturalTextures.Pixel(material, lateral ? NaturalTextures.Face.Top : NaturalTextures.Face.Side,
                    x, y, visual.GetColor(face), rock);
            }
            // Every pattern not handled above goes to the procedural painters, which are the only
            // path that reads joins.
            return PatternPixel(visual, tile, x, y, joins);
        }

        // Whether a block type is painted from the natural materials or carries a surface.
        public static bool IsNatural(BlockVisual visual)
        {
            // A block counts as natural when it has a surface or when its pattern maps to a
            // NaturalTextures material. A null visual gives false rather than throwing.
            NaturalTextures.Material material;
            return visual != null && (visual.HasSurface || NaturalTextures.TryGetMaterial(visual.Pattern, out material));
        }

        // Whether neighbouring blocks of this type join seamlessly at their edges: only glass panes do.
        public static bool JoinsEdges(BlockVisual visual)
        {
            // Glass is the only painter in this class that reads the joins mask, and it is the
            // only pattern answered with true. Null gives false.
            return visual != null && visual.Pattern == BlockPattern.Glass;
        }

        // Whether the mesher may let a tile repeat across a larger quad: not the ends of logs, not saplings
        // and not natural materials.
        public static void Wraps(BlockVisual visual, BlockTile tile, out bool horizontally, out bool vertically)
        {
            // Log ends, the Top and Bottom tiles of the two wood patterns, are excluded because
            // LogEnd centres its rings on one tile. Saplings and natural blocks are excluded on
            // every tile. Unlike IsNatural, this method dereferences the visual without a null
            // check.
            bool wood = (visual.Pattern == BlockPattern.Wood || visual.Pattern == BlockPattern.SpruceWood) && (tile == BlockTile.Top || tile == BlockTile.Bottom);
            bool sapling = visual.Pattern == BlockPattern.Sapling || visual.Pattern == BlockPattern.SpruceSapling;
            bool natural = IsNatural(visual);
            // Both directions come from the same test, so a tile either repeats both ways or not
            // at all.
            horizontally = !wood && !sapling && !natural;
            vertically = !wood && !sapling && !natural;
        }

        static int SeedOf(BlockVisual visual, BlockTile tile)
        {
            // Mixes the block id and the tile kind into one seed, so each tile of each block type
            // draws its own noise. The painters then add small offsets such as seed + 3 to get
            // further independent layers from the same base.
            return (int)visual.Id * 7919 + (int)tile * 104729;
        }

        #region Patterns

        /// <summary>
        /// Paints every tile that Pixel does not send to NaturalTextures. It works out the shared
        /// inputs once, then hands the pixel to the painter chosen by the block's pattern.
        /// </summary>
        static Color32 PatternPixel(BlockVisual visual, BlockTile tile, int x, int y, int joins = 0)
        {
            int seed = SeedOf(visual, tile);
            // Every side tile takes the North colour, so all four sides of a pattern block are
            // painted alike. Painters test face == BlockFace.North to mean any side.
            BlockFace face = tile == BlockTile.Top ? BlockFace.Top : tile == BlockTile.Bottom ? BlockFace.Bottom : BlockFace.North;
            Color32 color = visual.GetColor(face); // A block may want a different shade on each of its faces.
            // Noise is sampled at pixel centres, x + 0.5, so value noise never lands exactly on a
            // lattice point. Painters that work on exact rows and columns are passed the integer x
            // and y instead.
            float fx = x + 0.5f;
            float fy = y + 0.5f;
            // grain is per-pixel white noise from -0.5 to 0.5. Nearly every painter adds it with a
            // small weight to break up flat areas. Its seed offset of 101 keeps it apart from the
            // painters' own seed + n layers.
            float grain = PixelHash(fx, fy, seed + 101) - 0.5f;

            switch (visual.Pattern)
            {
                case BlockPattern.Sand: return Sand(color, fx, fy, grain, seed);
                case BlockPattern.Bedrock: return Bedrock(color, fx, fy, grain, seed);
                // Wood: the Top and Bottom faces draw the log end from the face colour, with the
                // North colour as its bark. The sides draw bark. SpruceWood below makes the same
                // split through NaturalTextures.
                case BlockPattern.Wood: return face != BlockFace.North ? LogEnd(color, visual.GetColor(BlockFace.North), fx, fy, grain, seed) : Bark(color, fx, fy, grain, seed);
                case BlockPattern.Leaves: return Leaves(color, fx, fy, grain, seed);
                // Glass gets the integer pixel and the joins mask.
                case BlockPattern.Glass: return Glass(color, x, y, grain, joins);
                case BlockPattern.Planks: return Planks(color, fx, fy, grain, seed);
                case BlockPattern.Bricks: return Bricks(color, fx, fy, grain, seed);
                // Chest gets a bool that is true for side faces, so its top and bottom share one
                // look.
                case BlockPattern.Chest: return Chest(color, x, y, grain, seed, face == BlockFace.North);
                case BlockPattern.Kiln: return Kiln(color, x, y, grain, seed, face);
                case BlockPattern.Crusher: return Crusher(color, x, y, grain, seed, face);
                case BlockPattern.Washer: return Washer(color, x, y, grain, seed, face);
                case BlockPattern.Well: return Well(color, x, y, grain, seed, face);
                case BlockPattern.ShaftFurnace: return ShaftFurnace(color, x, y, grain, seed, face);
                case BlockPattern.RefiningFurnace: return RefiningFurnace(color, x, y, grain, seed, face);
                case BlockPattern.BlastFurnace: return BlastFurnace(color, x, y, grain, seed, face);
                case BlockPattern.FineryForge: return FineryForge(color, x, y, grain, seed, face);
                case BlockPattern.CokeOven: return CokeOven(color, x, y, grain, seed, face);
                case BlockPattern.DryingRack: return DryingRack(color, x, y, grain, seed, face);
                case BlockPattern.Torch: return Torch(color, x, y, grain, seed, face);
                case BlockPattern.TarTorch: return TarTorch(color, x, y, grain, seed, face);
                case BlockPattern.Shaft: return Shaft(color, x, y, grain, seed);
                case BlockPattern.AngleGear: return AngleGear(color, x, y, grain, seed);
                case BlockPattern.StampMill: return StampMill(color, x, y, grain, seed, face);
                case BlockPattern.Sawmill: return Sawmill(color, x, y, grain, seed, face);
                case BlockPattern.WaterWheel: return WheelAxle(color, x, y, grain, seed);
                case BlockPattern.SteamEngine: return SteamEngine(color, x, y, grain, seed, face);
                case BlockPattern.CopperPipe: return CopperPipe(color, x, y, grain, seed);
                case BlockPattern.Pump: return Pump(color, x, y, grain, seed, face);
                case BlockPattern.Tap: return Tap(color, x, y, grain, seed);
                case BlockPattern.Scaffolding: return Scaffolding(color, x, y, grain);
                case BlockPattern.BurntTorch: return BurntTorch(color, x, y, grain, seed, face);
                case BlockPattern.Sapling: return Sapling(color, x, y, grain, seed, face);
                case BlockPattern.CementationFurnace: return CementationFurnace(color, x, y, grain, seed, face);
                case BlockPattern.DressedStone: return DressedStone(color, x, y, grain, seed);
                case BlockPattern.MasonryBench: return MasonryBench(color, x, y, grain, seed, face);
                case BlockPattern.Smithy: return Smithy(color, x, y, grain, seed, face);
                case BlockPattern.JoinerBench: return JoinerBench(color, x, y, grain, seed, face);
                case BlockPattern.Water: return Water(color, fx, fy, grain, seed);
                case BlockPattern.SpruceWood: return face != BlockFace.North ? NaturalTextures.SpruceEnd(x, y, color, visual.GetColor(BlockFace.North)) : NaturalTextures.SpruceBark(x, y, color);
                case BlockPattern.SpruceNeedles: return NaturalTextures.SpruceNeedles(x, y, color);
                case BlockPattern.SpruceSapling: return NaturalTextures.SpruceSapling(x, y, color);
                // Any pattern without its own case gets a soft cloud. Four octaves of fractal
                // noise from 16-pixel cells are scaled into 0.85 to 1.15, with grain adding up to
                // ±0.04.
                default: return Tint(color, 0.85f + Fbm(fx, fy, 16, 4, seed) * 0.3f + grain * 0.08f);
            }
        }

        /// <summary>
        /// Water painted in the block's own colour with a fixed alpha. The four-argument overload
        /// further down is a separate, fixed-colour water used inside the Washer.
        /// </summary>
        static Color32 Water(Color32 color, float x, float y, float grain, int seed)
        {
            float g = Fbm(x, y, 16, 3, seed);
            // The phase runs along x + y/2. Its period is 8 pixels in x, because 2π/16 is doubled.
            // The fractal term g shifts the phase by up to six radians so the crests bend.
            float wave = Mathf.Sin((x + y * 0.5f) * (2.0f * Mathf.PI / 16.0f) * 2.0f + g * 6.0f); // Crests run along the flow.
            // Crests, where the wave is positive, brighten by up to 12 percent, and troughs darken
            // by up to 5 percent, on a base of 0.88 to 1.04 from g. For example, g = 0.5 and wave
            // = 1 give 0.88 + 0.08 + 0.12 = 1.08 before grain.
            float shade = 0.88f + g * 0.16f + Mathf.Max(0.0f, wave) * 0.12f - Mathf.Max(0.0f, -wave) * 0.05f + grain * 0.02f;
            Color32 pixel = Tint(color, shade);
            // Alpha is set after Tint, which would otherwise keep the face colour's alpha.
            pixel.a = WaterAlpha;
            return pixel;
        }

        static Color32 Sand(Color32 color, float x, float y, float grain, int seed)
        {
            // n varies over cells of 32, 16 and 8 pixels. The term named coarse varies over cells
            // of 4 and 2 pixels.
            float n = Fbm(x, y, 32, 3, seed) - 0.5f;
            float coarse = Fbm(x, y, 4, 2, seed + 5) - 0.5f;
            // grain has its largest weight of any pattern here, 0.18, which gives the sand a
            // speckled look.
            float shade = 0.92f + n * 0.06f + coarse * 0.1f + grain * 0.18f;
            float pick = PixelHash(x, y, seed + 19);
            // About 7 percent of pixels (hash below 0.07) are darkened by a fifth, and about 5
            // percent (hash above 0.95) are brightened by a tenth. This hash has its own seed
            // offset, so these grains do not follow grain.
            if (pick < 0.07f) shade *= 0.8f;
            else if (pick > 0.95f) shade *= 1.1f;
            return Tint(color, shade);
        }

        static Color32 Bedrock(Color32 color, float x, float y, float grain, int seed)
        {
            // 8-pixel Worley cells form plates. Each plate gets one brightness from its Id,
            // anywhere from 0.6 to 1.4, so neighbouring plates contrast strongly.
            Cells cells = Worley(x, y, 8, seed);
            float shade = 0.6f + Hash01(cells.Id, 0, seed) * 0.8f + (Fbm(x, y, 8, 2, seed + 2) - 0.5f) * 0.3f + grain * 0.12f;
            // A pixel whose two nearest feature points are almost the same distance away, less
            // than 1.2 apart, lies on a cell border. It is painted flat whatever the plate's
            // brightness.
            if (cells.F2 - cells.F1 < 1.2f) shade = 0.45f; // Fractures between the plates.
            return Tint(color, shade);
        }

        static Color32 Bark(Color32 color, float x, float y, float grain, int seed)
        {
            // Cells 4 wide and 32 tall stretch the noise up the tile. The cracks use 2 by 16 cells
            // for a finer layer of the same kind.
            float ridges = ValueNoise(x, y, 4, 32, seed); // Long fibres going up the trunk.
            float cracks = ValueNoise(x, y, 2, 16, seed + 1);
            float relief = ridges * 0.7f + cracks * 0.3f;
            // relief lies between 0 and 1, so the shade runs from 0.75 to 1.2 before grain. Where
            // relief drops below 0.32, the shade is cut by a further 30 percent.
            float shade = 0.75f + relief * 0.45f + grain * 0.06f;
            if (relief < 0.32f) shade *= 0.7f; // The fissures between ridges.
            return Tint(color, shade);
        }

        static Color32 LogEnd(Color32 wood, Color32 bark, float x, float y, float grain, int seed)
        {
            // Growth rings around the heart, with the bark showing at the rim.
            float dx = x - 32.0f;
            float dy = y - 32.0f;
            // Distance from the tile centre (32,32) in pixels, used for the rings. The rim test
            // below uses the larger of |dx| and |dy| instead, so the bark border is square and
            // follows the tile's edges.
            float dist = Mathf.Sqrt(dx * dx + dy * dy);
            // wobble is fractal noise mapped to -2..2 pixels. It is added to the ring distance
            // and, halved, to the rim test, so both the rings and the rim are irregular.
            float wobble = (Fbm(x, y, 16, 2, seed) - 0.5f) * 4.0f;
            // Pixels more than about 28 pixels out along either axis, a border about 4 wide, are
            // bark. It is painted in the North colour with a shifted seed, so it does not copy the
            // side faces.
            if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) + wobble * 0.5f > 28.0f) return Bark(bark, x, y, grain, seed + 31);

            // There is one ring every 4.5 pixels of distance, and ring is the position within it,
            // from 0 to 1. For dist 20 and wobble 0.5: 20.5/4.5 = 4.56, so ring = 0.56. The cosine
            // is then about -0.93, so lit ≈ 0.87 before grain.
            float ring = Mathf.Repeat((dist + wobble) / 4.5f, 1.0f);
            float lit = 0.92f + Mathf.Cos(ring * 2.0f * Mathf.PI) * 0.05f + grain * 0.06f;
            if (ring > 0.8f) lit *= 0.8f;       // The dark joint between rings,
            if (dist < 1.6f) lit *= 0.75f;      // and over the heart itself.
            return Tint(wood, lit);
        }

        // A square frame of posts with one diagonal brace; the rest is clear.
        static Color32 Scaffolding(Color32 color, int x, int y, float grain)
        {
            // u and v are the pixel wrapped into 0..63, so a call with coordinates outside the
            // tile still lands on the same picture.
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            // Distance to the nearest tile edge: 0 on the border and 31 in the middle, the same as
            // EdgeOf.
            int towardEdge = Mathf.Min(Mathf.Min(u, Size - 1 - u), Mathf.Min(v, Size - 1 - v));
            bool inPost = towardEdge < 5;
            // The brace follows the u = v diagonal and covers pixels where u and v differ by less
            // than 3. So it is five pixels wide and runs from corner to corner.
            bool inBrace = Mathf.Abs(u - v) < 3;
            // Pixels outside the posts and the brace keep the face colour and get alpha 0, so only
            // the alpha makes them see-through.
            if (!inPost && !inBrace)
            {
                Color32 clear = color;
                clear.a = 0;
                return clear;
            }

            float shade;
            // The branch order sets the look. The crossing of post and brace is checked first.
            // Next come the posts' outermost ring and the brace's two outer lines, |u - v| == 2,
            // which are only drawn outside the posts. Everything else is the wood body with grain.
            if (inPost && inBrace) shade = 0.72f;        // Where the two meet.
            else if (towardEdge == 0 || (!inPost && Mathf.Abs(u - v) == 2)) shade = 0.78f; // The outer edge and the brace's line.
            else shade = 0.90f + grain * 0.12f;
            return Tint(color, shade);
        }

        /// <summary>
        /// A pane: a frame along each unjoined edge and around inner corners, two glints, and clear
        /// glass everywhere else.
        /// </summary>
        static Color32 Glass(Color32 color, int x, int y, float grain, int joins)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            // Where pane meets pane the glass keeps going, so the frame is left out on each joined side.
            int toLeft = u;
            // Distances to each edge. toBottom counts from v = 0 and toTop from v = 63.
            int toRight = Size - 1 - u;
            int toBottom = v;
            int toTop = Size - 1 - v;
            // Starting from int.MaxValue means a pane joined on all four sides has no straight
            // frame at all. Only the inner-corner checks below can bring it under the frame width.
            int towardEdge = int.MaxValue;
            // Bit 1 is west, 2 east, 4 south and 8 north. A set bit means a pane continues on that
            // side, so that edge's distance is left out. For example, joins = 2 drops toRight, and
            // the frame then follows only the other three edges.
            if ((joins & 1) == 0) towardEdge = Mathf.Min(towardEdge, toLeft);    // West.
            if ((joins & 2) == 0) towardEdge = Mathf.Min(towardEdge, toRight);   // East.
            if ((joins & 4) == 0) towardEdge = Mathf.Min(towardEdge, toBottom);  // South.
            if ((joins & 8) == 0) towardEdge = Mathf.Min(towardEdge, toTop);     // North.

            // Where both sides of a corner are joined but the diagonal neighbour is not, the frame turns
            // the inner corner.
            towardEdge = Mathf.Min(towardEdge, InnerCorner(joins, 1, 4, 16, toLeft, toBottom));
            // The diagonal bits are 16 for the west-south corner, 32 for east-south, 64 for
            // west-north and 128 for east-north. Each call pairs a diagonal bit with the two edge
            // bits of the same corner.
            towardEdge = Mathf.Min(towardEdge, InnerCorner(joins, 2, 4, 32, toRight, toBottom));
            towardEdge = Mathf.Min(towardEdge, InnerCorner(joins, 1, 8, 64, toLeft, toTop));
            towardEdge = Mathf.Min(towardEdge, InnerCorner(joins, 2, 8, 128, toRight, toTop));

            // Any pixel under the frame width is frame, because this test returns before the
            // glints are checked. The outermost line (distance 0) is 0.72, distance 4 is 0.86, and
            // distances 1 to 3 are about 0.97 with grain.
            if (towardEdge < GlassFrameWidth)
            {
                // Frame: a dark outer edge, a lit inner line, the body between.
                float shade = towardEdge == 0 ? 0.72f : towardEdge == 4 ? 0.86f : 0.97f + grain * 0.06f;
                return Tint(color, shade);
            }

            // Two short diagonal glints.
            int a = toLeft + toTop;
            // a = toLeft + toTop stays constant along diagonal lines. The glints are bands 3 and 2
            // values wide in a, each clipped to a short run of columns (toLeft 9..18 and 13..20).
            // So they appear as short diagonal strokes near the corner where toLeft and toTop are
            // both small.
            if (((a >= 22 && a <= 24) && toLeft >= 9 && toLeft <= 18)
                || ((a >= 30 && a <= 31) && toLeft >= 13 && toLeft <= 20))
            {
                // The glint colour lies 70 percent of the way from the face colour to a fixed pale
                // cyan. Color32.Lerp blends alpha too, so the glint moves toward alpha 255. Tint
                // at 1.0 leaves the blend as it is.
                return Tint(Color32.Lerp(color, new Color32(190, 246, 255, 255), 0.7f), 1.0f);
            }

            // Hollow: window glass is clear.
            Color32 clear = color;
            // Open glass keeps the face colour with alpha 0, so it is fully see-through wherever
            // alpha is used.
            clear.a = 0;
            return clear;
        }

        // The distance to the inner corner frame, or int.MaxValue where the corner is not an inner one.
        static int InnerCorner(int joins, int first, int second, int diagonal, int toFirst, int toSecond)
        {
            // The corner counts only when both edge bits are set and the diagonal bit is clear.
            // The code masks with all three bits and compares the result with the two edge bits.
            // For example, joins = 5 (west and south) gives 5 & 21 = 5, confirmed. joins = 21 also
            // has the diagonal: 21 & 21 = 21, not confirmed.
            bool confirmed = (joins & (first | second | diagonal)) == (first | second);
            // Returning the larger of the two distances means only a 5 by 5 square at that corner
            // falls under GlassFrameWidth. So the frame turns the inner corner as a small block.
            return confirmed ? Mathf.Max(toFirst, toSecond) : int.MaxValue;
        }

        static Color32 Planks(Color32 color, float x, float y, float grain, int seed)
        {
            // Four planks, each 16 rows tall, stacked along y. plank wraps mod 4, so y outside
            // 0..63 repeats them.
            int plank = Wrap(Mathf.FloorToInt(y / 16), 4);
            float along = Mathf.Repeat(y, 16);
            // Each plank has one butt joint at a hashed column from 8 to 56. Joints are therefore
            // staggered between planks and never sit at the tile edge.
            int joint = 8 + (int)(Hash01(plank, 0, seed) * 48);
            float shade = 0.86f + Hash01(plank, 1, seed) * 0.20f + grain * 0.05f;
            // ValueNoise with 32 by 2 cells stretches the noise along x, so the streaks run the
            // length of each plank. Adding the plank index to the seed gives each plank its own
            // streaks.
            shade *= 0.93f + ValueNoise(x, y, 32, 2, seed + plank) * 0.12f; // Grain runs along.

            if (along < 1) return Tint(color, 0.55f); // The dark slit between planks.
            // Row 1 of each plank is brightened by 10 percent, a lit edge just after the dark slit
            // on row 0.
            if (along < 2) return Tint(color, shade * 1.10f);
            // across is the whole-pixel column, wrapped. The column right after the joint is lit,
            // just like the row after the slit.
            int across = Wrap(Mathf.FloorToInt(x), Size);
            if (across == joint) return Tint(color, 0.6f); // A butt joint.
            if (across == joint + 1) return Tint(color, shade * 1.08f);
            return Tint(color, shade);
        }

        static int HashInt(int x, int y, int seed)
        {
            // Clears the sign bit, so the result is never negative and can pick cases with %, as
            // the painters do with HashInt(...) % n.
            return (int)(Hash(x, y, seed) & 0x7fffffff);
        }

        // The iron mountings the furnaces share: two upright straps with rivets and a band near the top.
        // Null where the body goes on.
        static Color32? Binding(int u, int v, float grain)
        {
            // The straps are columns 2..4 and 59..61. Columns 2 and 59 are lit at 1.2, columns 4
            // and 61 are shaded at 0.65, and the middle column is 0.95.
            if ((u >= 2 && u <= 4) || (u >= 59 && u <= 61))
            {
                // Rivets sit on each strap's middle column at rows 12 and 52.
                if ((v == 52 || v == 12) && (u == 3 || u == 60))
                {
                    return Tint(MechIron, 1.5f); // Rivet near each strap's ends.
                }
                return Tint(PlateIron, ((u == 2 || u == 59) ? 1.2f : (u == 4 || u == 61) ? 0.65f : 0.95f) + grain * 0.06f);
            }
            // The band spans rows 56 and 57 across the full width, lit on row 57 and shaded on row
            // 56. The straps are tested first, so they pass over the band.
            if (v >= 56 && v <= 57) return Tint(PlateIron, v == 57 ? 1.15f : 0.7f);
            // Null tells the caller the pixel is free. Kiln, CokeOven and CementationFurnace then
            // paint the rest of their side faces.
            return null;
        }

        // The chest: iron brackets at the corners, iron bands, boards, and on the sides the lid seam and a
        // brass lock under a hasp.
        static Color32 Chest(Color32 oak, int x, int y, float grain, int seed, bool side)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            // Two four-column battens at u 13..16 and 47..50 run the full height. Brackets are
            // checked before them, so the corner irons lie on top.
            bool band = (u >= 13 && u <= 16) || (u >= 47 && u <= 50); // End battens.
            Color32? bracket = ChestBracket(u, v, grain);
            if (bracket.HasValue) return bracket.Value;

            // Top and bottom faces show battens, a dark one-pixel border, then boards. u and v are
            // swapped in this call, so the boards run the other way from the sides.
            if (!side)
            {
                if (band) return ChestBand(u, v, grain);
                if (EdgeOf(u, v) == 0) return Tint(oak, 0.55f);
                return ChestBoards(oak, v, u, grain, seed);
            }

            if (v == 45) return Tint(oak, 0.30f); // Seam between lid and body.
            if (v == 46) return Tint(oak, 1.15f);

            // The hasp, and the lock under it.
            if (u >= 29 && u <= 34 && v >= 40 && v <= 52)
            {
                // The hasp is a six-column iron strip from row 40 to row 52, crossing the lid seam
                // at rows 45 and 46. The seam is tested first, so its two lines run straight
                // through the hasp.
                return Tint(PlateIron, (u == 29 || v == 40) ? 0.6f : 1.0f);
            }
            // The lock takes up u 28..35 and rows 31..39, right next to the hasp's rows.
            if (u >= 28 && u <= 35 && v >= 31 && v <= 39)
            {
                // Rows 37 to 39 form the gap by the hasp. Their border pixels are dark brass,
                // darker still in the middle of row 39. Interior pixels fall through to the oak
                // shadow below.
                if (v >= 37)
                {
                    if (u == 28 || u == 35 || v == 39)
                    {
                        return Tint(Brass, (u > 29 && u < 34 && v == 39) ? 0.6f : 0.75f);
                    }
                }
                // The lock body, rows 31 to 36, is brass at 1.1 with its first column and first
                // row shaded. The keyhole is the single pixel (31,33), lowered to 0.5.
                if (v < 37) return Tint(Brass, (u == 28 || v == 31) ? 0.7f : 1.1f - ((u == 31 && v == 33) ? 0.6f : 0.0f)); // Keyhole.
                return Tint(oak, 0.5f); // Between lock and hasp: shadow.
            }
            if (band) return ChestBand(u, v, grain);
            if (EdgeOf(u, v) == 0) return Tint(oak, 0.55f);
            return ChestBoards(oak, u, v, grain, seed);
        }

        static Color32? ChestBracket(int u, int v, float grain)
        {
            // Folds the tile onto its nearest corner: ux and vy are the distances, 0 to 31, from
            // the nearest vertical and horizontal edges. So one test draws all four brackets.
            int ux = u < 32 ? u : 63 - u;
            int vy = v < 32 ? v : 63 - v;
            // The bracket is an L: within 8 pixels of the corner on both axes, and within 3 pixels
            // of at least one edge. Anything else returns null.
            if (ux > 8 || vy > 8 || (ux > 3 && vy > 3)) return null;
            if ((ux == 2 && vy == 6) || (vy == 2 && ux == 6)) return Tint(MechIron, 1.5f); // Rivet.
            // The bracket's outermost row and column, where ux or vy is 0, are shaded to 0.7.
            return Tint(PlateIron, ((ux == 0 || vy == 0) ? 0.7f : 1.0f) + grain * 0.08f);
        }

        static Color32 ChestBand(int u, int v, float grain)
        {
            // Rivets come every nine rows, where v % 9 == 4 (rows 4, 13, 22 and so on), down the
            // second column of each batten.
            if ((u == 14 || u == 48) && v % 9 == 4) return Tint(MechIron, 1.5f); // Rivet.
            return Tint(PlateIron, ((u == 13 || u == 47) ? 1.15f : (u == 16 || u == 50) ? 0.7f : 0.95f) + grain * 0.06f);
        }

        static Color32 ChestBoards(Color32 oak, int a, int b, float grain, int seed)
        {
            // Boards are 15 pixels wide across b. Each starts with a dark line where b % 15 == 0,
            // then a lit line. b = 63 gives strip 4, which covers only 60..63, so the last board
            // is four pixels wide.
            int strip = b / 15;
            if (b % 15 == 0) return Tint(oak, 0.5f);
            if (b % 15 == 1) return Tint(oak, 1.1f);
            // The early wood is value noise with 16 by 2 cells, stretched along a. Each strip has
            // its own seed, so the streaks follow each board.
            float earlyWood = ValueNoise(a, b, 16, 2, seed + strip);
            return Tint(oak, 0.86f + Hash01(strip, 3, seed) * 0.16f + (earlyWood - 0.5f) * 0.14f + grain * 0.04f);
        }

        // The kiln: firebrick everywhere, a flue on top, and an arched firebox mouth on the sides.
        static Color32 Kiln(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            // The bottom face is plain brick. Only the top and the sides carry features.
            if (face == BlockFace.Bottom) return FireBricks(color, x, y, grain, seed);

            if (face == BlockFace.Top)
            {
                // Distance from the top face's centre. Going outward: the flue, a dark lip, then
                // soot and brick, with the iron frame and corner plates drawn over them.
                float dist = Dist(u + 0.5f, v + 0.5f, 32, 32);
                if (dist < 9) return Tint(new Color32(24, 22, 22, 255), 1 + Fbm(u, v, 4, 1, seed) * 0.3f); // Flue opening.
                if (dist < 10) return Tint(color, 0.35f);
                // inset is twice the distance from the centre along the farther axis, measured
                // from pixel centres, so it traces square outlines. For u = 47: 2*47 + 1 - 64 =
                // 31. The band up to 31 is a square iron frame about three pixels wide, lit on its
                // outermost line.
                int inset = Mathf.Max(Mathf.Abs(u * 2 + 1 - Size), Mathf.Abs(v * 2 + 1 - Size));
                if (inset >= 26 && inset <= 31) return Tint(PlateIron, inset == 31 ? 1.2f : inset == 26 ? 0.6f : 0.95f);
                // Soot brightens linearly from 0.38 at distance 10 to 0.8 at 22, plus noise. It is
                // tested after the frame, so the frame stays on top where they overlap.
                if (dist < 22) return Tint(color, 0.38f + (dist - 10) * 0.035f + Fbm(u, v, 4, 1, seed + 2) * 0.1f); // Soot around the flue.
                if ((u < 5 || u > 58) && (v < 5 || v > 58)) return Tint(PlateIron, 1.05f); // Corner plates.
                return FireBricks(color, x, y, grain, seed);
            }

            // Side faces start with the shared strap binding, so the straps and band lie over the
            // arch and the door below.
            Color32? bracket = Binding(u, v, grain);
            if (bracket.HasValue) return bracket.Value;
            float a = u + 0.5f - 32.0f;
            float b = v + 0.5f - 30.0f;
            // Above the arch centre (32,30), up is the true distance from it. Below the centre, it
            // is only the horizontal offset, so the curve turns into straight jambs. For example,
            // at u = 45 below row 30, up = 13.5, inside the band of voussoirs.
            float up = b > 0.0f ? Mathf.Sqrt(a * a + b * b) : Mathf.Abs(a);
            if (v >= 17 && up >= 12 && up < 15.5f) // The arch's voussoirs.
            {
                float angle = Mathf.Atan2(Mathf.Max(b, 0.0f), a);
                // The half circle's angle, 0 to π, is split into nine voussoirs, and a groove is
                // drawn in the first 12 percent of each. Below the centre b is not positive, so
                // the jambs get no grooves.
                bool groove = b > 0.0f && Mathf.Repeat(angle * 9.0f / Mathf.PI, 1.0f) < 0.12f;
                return Tint(color, groove ? 0.5f : 1.12f + grain * 0.06f);
            }
            if (v >= 17 && up < 12) // The fire within the arch.
            {
                if (v <= 19) return Tint(PlateIron, v == 19 ? 1.1f : 0.6f); // The sill, and its shade.
                // heat falls from 1 at the sill row 19 by 0.05 per row. From row 33 on, heat is
                // under 0.35 and the pixel is the firebox's dark back instead of glow.
                float heat = 1.0f - (v - 19.0f) / 20.0f;
                if (heat < 0.35f) return Tint(new Color32(40, 26, 20, 255), 1.0f + grain * 0.1f); // Dark back of the firebox.
                return Glow(heat, u, v, grain, seed);
            }
            if (u >= 24 && u <= 39 && v >= 4 && v <= 12) // The ash door: its own edges, a latch.
            {
                // The door's outline is drawn in iron, lit along row 12. Inside, a 2 by 2 latch at
                // u 36..37, rows 7..8 is drawn over a noisy iron panel.
                if (u == 24 || u == 39 || v == 4 || v == 12) return Tint(PlateIron, v == 12 ? 1.15f : 0.7f);
                if (u >= 36 && u <= 37 && v >= 7 && v <= 8) return Tint(MechIron, 1.4f);
                return Tint(PlateIron, 0.85f + Fbm(u, v, 4, 1, seed) * 0.15f);
            }
            return FireBricks(color, x, y, grain, seed);
        }

        // Coursed brick over a mortared face.
        static Color32 FireBricks(Color32 color, int x, int y, float grain, int seed)
        {
            // Courses are 8 pixels tall, eight to the tile. Odd courses shift by 8 pixels to make
            // a running bond.
            int course = Wrap(Mathf.FloorToInt(y / 8.0f), 8);
            float bond = course % 2 == 0 ? 0.0f : 8.0f;
            // Bricks are 16 pixels long, four per course. Brick and course together hash to each
            // brick's own brightness.
            int brick = Wrap(Mathf.FloorToInt((x + bond) / 16.0f), 4);
            float rise = Mathf.Repeat(y, 8.0f);
            float along = Mathf.Repeat(x + bond, 16.0f);
            // Mortar is one pixel: the first row of each course and the first column of each
            // brick, in the brick colour darkened to about half.
            if (rise < 1 || along < 1) return Tint(color, 0.48f + grain * 0.06f);

            float shade = 0.86f + Hash01(brick, course, seed) * 0.22f + (Fbm(x, y, 8, 2, seed + 3) - 0.5f) * 0.12f + grain * 0.06f;
            return Tint(color, shade);
        }

        static Color32 Glow(float heat, int u, int v, float grain, int seed)
        {
            // heat plus up to 0.3 of fractal noise is clamped to 0..1, then picks a colour between
            // a dark red and a bright orange. Callers pass heats above 1 and below 0, and the
            // clamp brings them into range. For example, heat 0.5 with noise 0.5 lands 0.65 of the
            // way to orange.
            Color32 ember = Color32.Lerp(new Color32(140, 50, 20, 255), new Color32(255, 170, 70, 255), Mathf.Clamp01(heat + Fbm(u, v, 8, 2, seed) * 0.3f));
            return Tint(ember, 0.9f + grain * 0.2f);
        }

        // Ore in a bound plank frame.
        static Color32 Crusher(Color32 oak, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            if (face == BlockFace.Bottom) return Planks(oak, x + 0.5f, y + 0.5f, grain, seed);

            // The top face has a plank rim 6 pixels wide, the corner straps, a box of ore at u
            // 22..41 and rows 26..37, and sloping hopper walls around it.
            if (face == BlockFace.Top)
            {
                int edge = EdgeOf(u, v);
                if (edge < 6) return Tint(oak, (edge == 0 ? 0.55f : edge == 5 ? 0.65f : 0.95f) + Hash01(u / 16, v / 16, seed) * 0.11f + grain * 0.06f);
                Color32? strap = CrusherStrap(u, v, grain);
                if (strap.HasValue) return strap.Value;
                if (u >= 22 && u <= 41 && v >= 26 && v <= 37) return OreLumps(u, v, grain, seed, 0.30f);
                // The hopper's walls, darker toward the middle.
                float depth = Mathf.Max(Mathf.Abs(u + 0.5f - 32.0f), Mathf.Abs(v + 0.5f - 32.0f)) / 26.0f;
                // lit runs from 0.5 at the middle to 1.0 at a square distance of 26, so the walls
                // darken toward the ore box.
                float lit = 0.5f + depth * 0.5f;
                // The hopper's corner seams are the diagonals where |dx| and |dy| are within 0.8
                // of each other. They are tested before the wall shading.
                bool groove = Mathf.Abs(Mathf.Abs(u + 0.5f - 32.0f) - Mathf.Abs(v + 0.5f - 32.0f)) < 0.8f; // The hopper's corners.
                if (groove) return Tint(oak, 0.45f);
                return Tint(oak, lit + (ValueNoise(u, v, 2, 8, seed) - 0.5f) * 0.1f + grain * 0.05f);
            }

            Color32? bolt = CrusherStrap(u, v, grain);
            if (bolt.HasValue) return bolt.Value;
            // Sides: strap corners first, then side posts 7 pixels wide, with rails on rows 54..63
            // and 0..7.
            if (u < 7 || u > 56) return Tint(oak, ((u == 0 || u == 63) ? 0.55f : (u == 6 || u == 57) ? 0.7f : 0.95f) + grain * 0.06f);
            if (v > 53) return Tint(oak, (v == 63 ? 1.1f : v == 54 ? 0.55f : 0.95f) + grain * 0.06f);
            if (v < 8) return Tint(oak, (v == 7 ? 1.1f : v == 0 ? 0.55f : 0.9f) + grain * 0.06f);

            // The crushing roller between iron cheeks, ore spilling out below it and a heap of grains at the foot.
            if (v >= 25 && v <= 39)
            {
                // Rows 25..39 hold the roller. Iron cheeks sit at columns 7..9 and 54..56, and
                // iron bearings reach to columns 12 and 51, lit on rows 37 and 38. The granite
                // roller lies between them.
                if (u <= 9 || u >= 54)
                {
                    if ((u >= 7 && u <= 9) || (u >= 54 && u <= 56)) return Tint(PlateIron, v == 39 ? 1.2f : 0.85f);
                    return Tint(oak, 0.2f);
                }
                if (u <= 12 || u >= 51) return Tint(PlateIron, v == 37 || v == 38 ? 1.25f : 0.8f);
                // slope runs from about -1 at row 25 to +1 at row 39. sqrt(1 - slope²) shades the
                // roller like a cylinder, brightest near row 32, and the slope term adds a slight
                // tilt. For example, v = 32 gives lit 0.9, and v = 39 gives lit ≈ 0.72.
                float slope = (v - 32) / 7.5f;
                float lit = 0.45f + Mathf.Sqrt(Mathf.Max(0.0f, 1.0f - slope * slope)) * 0.45f + slope * 0.12f;
                // HashInt over 2 by 2 pixel blocks adds up to 0.2 in steps, speckling the stone.
                return Tint(CrusherGranite, lit + (HashInt(u / 2, v / 2, seed) % 100) / 500f + grain * 0.04f);
            }
            if (v >= 40 && v <= 53)
            {
                // The spill widens by 0.9 pixels per row, from a half-width of 6 at row 40 to
                // about 17.7 at row 53. Ore lumps fill it, a two-pixel oak rim edges it, and
                // pixels outside it fall through.
                float apron = 6 + (v - 40) * 0.9f; // The spill's half-width at each row.
                float off = Mathf.Abs(u + 0.5f - 32.0f);
                if (off < apron - 1.5f) return OreLumps(u, v, grain, seed + 3, 0.0f);
                if (off < apron + 0.5f) return Tint(oak, 0.75f);
            }
            // The heap's outline is a bell curve, 8 + 12·exp(-((u-32)/13)²), reaching row 19 at
            // the centre and flattening toward row 8 at the sides. Rows under 8 are already frame,
            // and rows above 22 are excluded.
            if (v <= 22 && v < 8 + 12 * Mathf.Exp(-Mathf.Pow((u + 0.5f - 32.0f) / 13.0f, 2)))
            {
                return OreGrains(u, v, grain, seed);
            }
            // Anything left behind the frame is a near-black interior.
            return Tint(oak, 0.2f + Fbm(u, v, 8, 1, seed) * 0.06f);
        }

        static Color32? CrusherStrap(int u, int v, float grain)
        {
            // Folds the tile onto its nearest corner, as ChestBracket does. The strap is an L 3
            // pixels wide and 11 long along each edge, with a bolt head 7 pixels along each arm.
            int a = u < 32 ? u : 63 - u;
            int b = v < 32 ? v : 63 - v;
            if (!((a < 3 && b < 11) || (b < 3 && a < 11))) return null;
            if ((a == 1 && b == 7) || (b == 1 && a == 7)) return Tint(MechIron, 1.5f); // The bolt head.
            return Tint(PlateIron, 0.95f + grain * 0.08f);
        }

        // Lumps of ore: each lit on its lower half, dark gaps between them.
        static Color32 OreLumps(int u, int v, float grain, int seed, float shade)
        {
            // Finds the nearest and second-nearest feature points in the 3 by 3 block of 5-pixel
            // cells around the pixel. It keeps the nearest point's hash and its y. Unlike Worley,
            // the cell indices are not wrapped.
            float best1 = float.MaxValue, best2 = float.MaxValue, atY = 0.0f;
            int bestId = 0;
            int cellU = Mathf.FloorToInt(u / 5.0f), cellV = Mathf.FloorToInt(v / 5.0f);
            for (int j = -1; j <= 1; j++)
            {
                for (int i = -1; i <= 1; i++)
                {
                    int h = HashInt(cellU + i, cellV + j, seed + 70);
                    float cx = (cellU + i + (h % 1000) / 1000f) * 5.0f;
                    float cy = (cellV + j + (h / 1000 % 1000) / 1000f) * 5.0f;
                    float d = Mathf.Sqrt((u + 0.5f - cx) * (u + 0.5f - cx) + (v + 0.5f - cy) * (v + 0.5f - cy));
                    if (d < best1) { best2 = best1; best1 = d; bestId = h; atY = cy; }
                    else if (d < best2) best2 = d;
                }
            }
            // Pixels almost equally far from two points, with distances less than 0.9 apart, form
            // the gaps between lumps, painted a fixed near-black.
            if (best2 - best1 < 0.9f) return new Color32(28, 24, 22, 255);
            // The nearest point's hash picks the ore: 1 in 7 hematite, 1 in 7 malachite, the rest
            // granite. The same hash adds up to 0.165 to the tone, so lumps differ.
            int which = bestId % 7;
            Color32 ore = which == 0 ? OreHematite : which == 1 ? OreMalachite : CrusherGranite;
            float tone = 0.62f + shade + (bestId % 100) / 600f;
            // Pixels past the point's y get 1.12 and the rest 0.85, lighting one half of each
            // lump. shade is added to the base of 0.62: callers pass 0.30 for the brighter box on
            // the Crusher top and 0 for the spill.
            float facing = v + 0.5f > atY ? 1.12f : 0.85f;
            return Tint(ore, tone * facing + grain * 0.05f);
        }

        static Color32 OreGrains(int u, int v, float grain, int seed)
        {
            // One hash per pixel picks both the colour and the tone: 1 in 9 hematite, 1 in 9
            // malachite, else granite. Pixels whose hash divides by 4 get an extra 0.15.
            int h = HashInt(u, v, seed + 9);
            return Tint(h % 9 == 0 ? OreHematite : h % 9 == 1 ? OreMalachite : CrusherGranite, 0.6f + (h % 100) / 400f + (h % 4 == 0 ? 0.15f : 0.0f) + grain * 0.05f);
        }

        /// <summary>
        /// Current-line water used by the Washer. It ignores the block colour.
        /// </summary>
        static Color32 Water(float x, float y, float grain, int seed)
        {
            // Always paints from this fixed blue, with crests in a fixed pale blue.
            Color32 draught = new Color32(52, 104, 168, 255);
            // Current lines, and a brighter crest along each.
            float wave = Mathf.Sin(2.0f * Mathf.PI * (x + Fbm(x, y, 16, 2, seed) * 10.0f) / 16.0f);
            // The sine has a period of 16 pixels in x, with x displaced by up to 10 pixels of
            // fractal noise so the current lines meander. Only where the sine exceeds 0.92 does
            // the crest colour appear.
            if (wave > 0.92f) return Tint(new Color32(150, 200, 240, 255), 0.95f + grain * 0.1f);
            return Tint(draught, 0.85f + wave * 0.08f + grain * 0.06f);
        }

        // A plank tub with running water in it.
        static Color32 Washer(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            if (face == BlockFace.North)
            {
                // North face: the bearing without its plate, then a strip of water between dark
                // lip lines at rows 46 and 58.
                Color32? drive = Drive(u, v, grain, false);
                if (drive.HasValue) return drive.Value;
                if (v == 46 || v == 58) return Tint(color, 0.5f);
                // The water uses seed + 9 like the top face, so both draw the same current field
                // at the same coordinates.
                if (v > 46 && v < 58) return Water(x + 0.5f, y + 0.5f, grain, seed + 9); // Water running over the lip.
            }
            else if (face == BlockFace.Top)
            {
                if (u >= Size - 20 && v >= Size - 20) // A board across one corner.
                {
                    // The board's dark edges are row and column 44 (Size - 20), and its outer row
                    // and column 63 are shaded. Planks gets y and x swapped, so the board's planks
                    // run the other way.
                    if (u == Size - 20 || v == Size - 20) return Tint(color, 0.5f);
                    if (u == Size - 1 || v == Size - 1) return Tint(color, 0.6f);
                    return Planks(color, y + 0.5f, x + 0.5f, grain, seed + 4);
                }
                // off is the distance to the nearest edge. From 7 inward is water, 6 is a dark
                // line at the water's edge, and the outer six pixels fall through to planks as the
                // tub's rim.
                int off = Mathf.Min(Mathf.Min(u, Size - 1 - u), Mathf.Min(v, Size - 1 - v));
                if (off >= 7) return Water(x + 0.5f, y + 0.5f, grain, seed + 9);
                if (off == 6) return Tint(color, 0.5f);
            }
            // Other faces, and every pixel the branches above leave, are planks.
            return Planks(color, x + 0.5f, y + 0.5f, grain, seed);
        }

        // The well: water in a round shaft with a bucket on top, a stone curb, rubble walls.
        static Color32 Well(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            if (face == BlockFace.Bottom) return Rubble(color, u, v, grain, seed);

            if (face == BlockFace.Top)
            {
                // Going outward from the centre: water under radius 14, wet masonry from 14 to 22,
                // a lit rim from 22 to 23, then the curb.
                float radius = Dist(u + 0.5f, v + 0.5f, 32, 32);
                if (radius < 14)
                {
                    if (Dist(u + 0.5f, v + 0.5f, 27, 37) < 3) return Tint(new Color32(120, 160, 200, 255), 0.9f); // Bucket.
                    // The water ripples with a sine of u + v, about 10.5 pixels per cycle, over a
                    // fixed dark colour.
                    return Tint(WellWater, 0.8f + Mathf.Sin((u + v) * 0.6f) * 0.05f + grain * 0.05f);
                }
                if (radius < 22)
                {
                    // wet is 1 at the water's edge, radius 14, and 0 at radius 22. It cuts up to
                    // 60 percent of the masonry's brightness.
                    float wet = (22 - radius) / 8.0f; // Darkening toward the water.
                    // Radial joints split each course into 24 stones around the circle, at 12/π
                    // per radian. Each 2.5-pixel course shifts them by half a stone, so the joints
                    // alternate. The second test draws the course lines every 2.5 pixels.
                    bool groove = Mathf.Repeat(Mathf.Atan2(v + 0.5f - 32, u + 0.5f - 32) * 12.0f / Mathf.PI + Mathf.Floor(radius / 2.5f) * 0.5f, 1.0f) < 0.12f
                        || Mathf.Repeat(radius, 2.5f) < 0.4f; // The shaft's masonry joints.
                    return Tint(color, (groove ? 0.45f : 0.95f) * (1.0f - wet * 0.6f) + grain * 0.05f);
                }
                if (radius < 23) return Tint(color, 1.3f); // The lit rim.
                // Lines through the middle, columns and rows 31 and 32, split the curb into four
                // slabs. The outer border is shaded, and about 1 pixel in 29 is moss.
                if ((u == 31 || u == 32) || (v == 31 || v == 32)) return Tint(color, 0.55f);
                if (EdgeOf(u, v) == 0) return Tint(color, 0.6f);
                if (HashInt(u, v, seed + 4) % 29 == 0) return Tint(WellMoss, 0.9f);
                return Tint(color, 1.02f + (Fbm(u, v, 8, 1, seed + 1) - 0.5f) * 0.12f + grain * 0.05f);
            }

            if (v >= 52)
            {
                // Side faces: rows 52..63 are the curb, two courses of 32-pixel blocks. For rows
                // 58..63 the column is offset by 16 when picking each block's brightness.
                int block = (u + (v >= 58 ? 16 : 0)) / 32;
                if (v == 52) return Tint(color, 0.45f); // Shadow under the curb.
                // A vertical joint every 32 columns, at u 0 and 32.
                if (u % (Size / 2) == 0) return Tint(color, 0.55f);
                // Moss on rows 62 and 63 covers whole columns, picked by hashing the column alone,
                // about one in five.
                if (v >= 62 && HashInt(u, 1, seed + 6) % 5 == 0) return Tint(WellMoss, 0.95f + grain * 0.1f);
                // Row 63 is lit at 1.3, and each block adds up to 0.11 from its hash.
                return Tint(color, (v == 63 ? 1.3f : 1.05f) + HashInt(block, 2, seed) % 100 / 900f + grain * 0.05f);
            }
            // A dark line at row 51, next to the curb's shadow row, before the rubble wall.
            if (v == 51) return Tint(color, 0.35f);
            return Rubble(color, u, v, grain, seed);
        }

        // Rubble stone: irregular cells with dark joints between them.
        static Color32 Rubble(Color32 color, int u, int v, float grain, int seed)
        {
            float best1 = float.MaxValue;
            float best2 = float.MaxValue;
            int bestId = 0;
            // Cells are 12 pixels wide and 10 tall.
            int cellU = Mathf.FloorToInt(u / 12.0f);
            int cellV = Mathf.FloorToInt(v / 10.0f);
            for (int j = -1; j <= 1; j++)
            {
                for (int i = -1; i <= 1; i++)
                {
                    // The hashes use cell indices wrapped by 6 and 7, while the point positions
                    // use the unwrapped cell.
                    int sx = Wrap(cellU + i, 6), sy = Wrap(cellV + j, 7);
                    int h = HashInt(sx, sy, seed + 50);
                    // Each point lies between 0.2 and about 0.82 of its cell on each axis, keeping
                    // points away from the cell borders.
                    float cx = (cellU + i + 0.2f + (h % 1000) / 1600f) * 12.0f;
                    float cy = (cellV + j + 0.2f + (h / 1000 % 1000) / 1600f) * 10.0f;
                    // The vertical difference is weighted by 1.3 before the square root, so stones
                    // read wider than they are tall.
                    float d = Mathf.Sqrt((u + 0.5f - cx) * (u + 0.5f - cx) + (v + 0.5f - cy) * (v + 0.5f - cy) * 1.3f);
                    if (d < best1) { best2 = best1; best1 = d; bestId = h; }
                    else if (d < best2) best2 = d;
                }
            }
            if (best2 - best1 < 1.4f) return Tint(color, 0.42f + grain * 0.05f); // Joint.
            // Stones get 0.82 to 1.06 from their hash. They gain up to 0.08 more toward the middle
            // as the gap between the two nearest distances grows to 4.
            float shade = 0.82f + bestId % 1000 / 1000f * 0.24f + Mathf.Min(best2 - best1, 4) * 0.02f + grain * 0.05f;
            return Tint(color, shade);
        }

        static Color32 ShaftFurnace(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            if (face == BlockFace.North)
            {
                // The bearing and its plate are tested first, so they cover the bricks wherever
                // they overlap.
                Color32? drive = Drive(u, v, grain, true);
                if (drive.HasValue) return drive.Value;
                // The tap hole sits low on the face, centred at (32, 9). It glows inside radius 5,
                // with heat falling from 1 at the centre to about 0.29 at the edge. An iron ring
                // runs out to radius 7.
                float dist = Dist(u + 0.5f, v + 0.5f, 32, 9);
                if (dist < 5) return Glow(1.0f - dist / 7.0f, u, v, grain, seed); // The glowing tap hole.
                if (dist < 7) return Tint(MechIron, 0.85f + grain * 0.1f);
                // The bricks darken up the face: the factor is 1 at row 0 and about 0.75 at row
                // 63.
                return Tint(FireBricks(color, x, y, grain, seed), 1.0f - v / 64.0f * 0.25f);
            }

            if (face == BlockFace.Top)
            {
                float dist = Dist(u + 0.5f, v + 0.5f, 32, 32);
                // The throat's heat falls from 1 at the centre to about 0.17 at radius 15.
                if (dist < 15) return Glow(1.0f - dist / 18.0f, u, v, grain, seed); // The charge glowing in the throat.
                if (dist < 17) return Tint(color, 0.4f); // Under the rim.
            }
            // Bottom faces, and top and side pixels outside the features, are plain brick.
            return FireBricks(color, x, y, grain, seed);
        }

        static Color32 RefiningFurnace(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            if (face == BlockFace.North)
            {
                Color32? drive = Drive(u, v, grain, true);
                if (drive.HasValue) return drive.Value;
                if (u >= 8 && u <= 55 && v >= 2 && v <= 15) // The working door.
                {
                    // The door frame is three pixels wide on each side, lit along rows 13..15.
                    if (u <= 10 || u >= 53 || v <= 4 || v >= 13) return Tint(PlateIron, (v >= 13 ? 1.05f : 0.85f) + grain * 0.12f);
                    // The glow's heat falls from 1 at row 5 to about 0.22 at row 12, so the
                    // opening is brightest next to row 5.
                    return Glow(1.0f - (v - 5) / 9.0f, u, v, grain, seed);
                }
            }
            // The stack is 18 by 18 pixels, u and v 23..40, at the top's centre: a one-pixel rim
            // at 0.5 around a near-black inside.
            if (face == BlockFace.Top && Mathf.Abs(u + 0.5f - 32.0f) <= 9 && Mathf.Abs(v + 0.5f - 32.0f) <= 9) // The stack.
            {
                bool rim = Mathf.Abs(u + 0.5f - 32.0f) > 7.5f || Mathf.Abs(v + 0.5f - 32.0f) > 7.5f;
                return Tint(color, rim ? 0.5f : 0.2f + grain * 0.06f);
            }
            return FireBricks(color, x, y, grain, seed);
        }

        // Ashlar: 32x16 blocks, deep joints, value varied per block.
        static Color32 Ashlar(Color32 color, int x, int y, float grain, int seed)
        {
            // Four courses, each 16 pixels tall. Odd courses shift by 16, so the two 32-pixel
            // blocks in each course stagger against the courses next to them.
            int course = Wrap(Mathf.FloorToInt(y / 16.0f), 4);
            float bond = course % 2 == 0 ? 0.0f : 16.0f;
            int block = Wrap(Mathf.FloorToInt((x + bond) / 32.0f), 2);
            float rise = Mathf.Repeat(y, 16.0f);
            float along = Mathf.Repeat(x + bond, 32.0f);
            // Joints here are two pixels wide (rows and columns 0 and 1 of each block), darker
            // than fire-brick mortar.
            if (rise < 1.5f || along < 1.5f) return Tint(color, 0.45f + grain * 0.06f);

            float shade = 0.84f + Hash01(block, course, seed) * 0.20f + (Fbm(x, y, 8, 3, seed + 3) - 0.5f) * 0.18f + grain * 0.07f;
            if (rise > 13.5f) shade *= 1.08f; // Lit on top of each course.
            return Tint(color, shade);
        }

        static Color32 BlastFurnace(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            if (face == BlockFace.North)
            {
                // An arched mouth with the hearth glowing at its foot.
                Color32? drive = Drive(u, v, grain, true);
                if (drive.HasValue) return drive.Value;

                float dx = u + 0.5f - 32.0f;
                // inner is the top of the mouth in each column: 8 plus a half circle of radius 9.
                // That is about row 17 near the centre and lower toward the sides. The mouth
                // covers |dx| ≤ 9 from row 0 up to it.
                float inner = 8.0f + Mathf.Sqrt(Mathf.Max(0.0f, 81 - dx * dx));
                if (Mathf.Abs(dx) <= 9 && v <= inner)
                {
                    // A band 1.5 pixels deep along the arch and its side columns forms the dark
                    // edge.
                    if (Mathf.Abs(dx) > 7.5f || v > inner - 1.5f) return Tint(color, 0.4f); // The arch's edge.
                    float dist = Dist(u + 0.5f, v + 0.5f, 32, 6);
                    // The hearth glows within radius 4 of (32, 6). The rest of the mouth is a
                    // fixed grey firebrick at 60 percent.
                    if (dist < 4) return Glow(1.0f - dist / 5.0f, u, v, grain, seed);
                    return Tint(FireBricks(new Color32(104, 98, 94, 255), x, y, grain, seed), 0.6f);
                }
                // Outside the mouth the face is ashlar, darkening from 1 at row 0 to about 0.7 at
                // row 63.
                return Tint(Ashlar(color, x, y, grain, seed), 1.0f - v / 64.0f * 0.3f);
            }
            if (face == BlockFace.Top)
            {
                float dist = Dist(u + 0.5f, v + 0.5f, 32, 32);
                // Heat falls from 1 at the centre to about 0.17 at radius 20. The rim runs out to
                // radius 23.
                if (dist < 20) return Glow(1.0f - dist / 24.0f, u, v, grain, seed); // The charge glowing in the throat.
                if (dist < 23) return Tint(color, 0.38f); // Under the rim.
            }
            return Ashlar(color, x, y, grain, seed);
        }

        static Color32 FineryForge(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int a = Wrap(x, Size);
            int b = Wrap(y, Size);

            if (face == BlockFace.North)
            {
                Color32? drive = Drive(a, b, grain, true);
                if (drive.HasValue) return drive.Value;
                // Rows 48 and up are the bellows: dark lines at rows 48 and 63, plank boards on
                // rows 49..50 and 61..62, and pleated leather between them.
                if (b >= 48)
                {
                    // The bellows.
                    Color32 rim = new Color32(150, 108, 66, 255);
                    if (b == 48 || b == 63) return Tint(rim, 0.5f);
                    if (b <= 50 || b >= 61) return Planks(rim, x + 0.5f, y + 0.5f, grain, seed);
                    Color32 oakDark = new Color32(96, 74, 42, 255);
                    // The ten rows from 51 to 60 hold three pleats about 3.33 rows apart. Each
                    // pleat has a dark row, a lit row and a middle tone.
                    float along = Mathf.Repeat(b - 51, 3.3333333f);
                    return Tint(oakDark, (along < 1 ? 0.6f : along < 2 ? 1.1f : 0.9f) + grain * 0.08f);
                }
                if (a >= 18 && a <= 45 && b >= 2 && b <= 16) // The hearth's opening.
                {
                    // The opening is framed by three-pixel iron on each side.
                    if (a <= 20 || a >= 43 || b <= 4 || b >= 14) return Tint(PlateIron, 0.85f + grain * 0.12f);
                    Cells mouth = Worley(x + 0.5f, y + 0.5f, 8, seed + 59);
                    // 8-pixel Worley cells make the coals. Cell borders, where distances are less
                    // than 1.2 apart, are 0.15, and each coal is 0.55 to 1.0 from its Id. The heat
                    // is then scaled by 1 - (b - 5)/20, so the glow fades from row 5 on.
                    float shade = mouth.F2 - mouth.F1 < 1.2f ? 0.15f : 0.55f + Hash01(mouth.Id, 1, seed) * 0.45f;
                    return Glow(shade * (1.0f - (b - 5) / 20.0f), a, b, grain, seed);
                }
            }
            else if (face == BlockFace.Bottom)
            {
                // shown is the distance to the nearest edge. From 10 inward is the coal bed, 8 and
                // 9 form a dark lip, and the outer eight pixels are brick.
                int shown = Mathf.Min(Mathf.Min(a, Size - 1 - a), Mathf.Min(b, Size - 1 - b));
                if (shown >= 10)
                {
                    Cells bed = Worley(x + 0.5f, y + 0.5f, 8, seed + 53);
                    float shade = bed.F2 - bed.F1 < 1.2f ? 0.1f : 0.6f + Hash01(bed.Id, 1, seed) * 0.4f;
                    return Glow(shade, a, b, grain, seed);
                }
                if (shown >= 8) return Tint(color, 0.45f);
            }
            return FireBricks(color, x, y, grain, seed);
        }

        static Color32 CokeOven(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            if (face == BlockFace.Bottom) return FireBricks(color, x, y, grain, seed);

            if (face == BlockFace.Top)
            {
                float dist = Dist(u + 0.5f, v + 0.5f, 32, 32);
                float lid = Dist(u + 0.5f, v + 0.5f, 38, 35);
                // The lid is a disc of radius 9 at (38, 35), off centre. It is tested before the
                // opening, so it covers part of it. Its ring past radius 8 is shaded, and a knob
                // inside radius 2 is lit.
                if (lid < 9) return Tint(PlateIron, lid > 8 ? 0.6f : (lid < 2 ? 1.3f : 0.95f) + grain * 0.06f); // The charging lid, pushed aside.
                // The opening glows only dimly: heat 0.45 at the centre, down to about 0.18 at
                // radius 8.
                if (dist < 8) return Glow(0.45f - dist / 30.0f, u, v, grain, seed);
                if (dist < 9) return Tint(PlateIron, 0.8f);
                // Soot runs from radius 9 to 20, then brick darkened to 80 percent.
                if (dist < 20) return Tint(color, 0.35f + (dist - 9) * 0.03f + Fbm(u, v, 4, 1, seed) * 0.1f);
                return Tint(FireBricks(color, x, y, grain, seed), 0.8f);
            }

            Color32? bracket = Binding(u, v, grain);
            if (bracket.HasValue) return bracket.Value;
            float a = u + 0.5f - 32.0f;
            float b = v + 0.5f - 22.0f;
            float up = b > 0.0f ? Mathf.Sqrt(a * a + b * b) : Mathf.Abs(a);
            // The door uses the kiln's arch construction, centred at (32, 22), from row 3 up. Pale
            // stone voussoirs lie at distances 12 to 15.5, and brick infill inside 12.
            if (v >= 3 && up < 15.5f) // The bricked-up door, luted with clay.
            {
                if (up >= 12)
                {
                    bool groove = b > 0.0f && Mathf.Repeat(Mathf.Atan2(Mathf.Max(b, 0.0f), a) * 9.0f / Mathf.PI, 1.0f) < 0.12f;
                    return Tint(new Color32(186, 176, 160, 255), (groove ? 0.6f : 1.0f) + grain * 0.06f);
                }
                // The infill is small bricks 8 wide and 4 tall, counted from row 3, with alternate
                // courses offset by 4.
                int course = (v - 3) / 4;
                int offset = course % 2 == 0 ? 0 : 4;
                int brick = (u + offset) / 8;
                // Joint pixels take the hash of their brick and course. Three bricks in four get
                // clay joints, and in the rest the joint pixels glow. So each glowing crack
                // follows the joints of a single brick.
                if ((v - 3) % 4 == 0 || (u + offset) % 8 == 0)
                {
                    if (HashInt(brick, course, seed + 8) % 4 != 0) return Tint(LutingClay, 0.85f + grain * 0.08f);
                    return Glow(0.7f, u, v, grain, seed); // Fire showing through a crack.
                }
                // The bricks are dark: 0.55 plus up to 0.165 from their hash.
                return Tint(color, 0.55f + HashInt(brick, course, seed) % 100 / 600f + grain * 0.06f);
            }
            // Outside the door, brick darkens from 1.05 at row 0 to about 0.7 at row 63.
            return Tint(FireBricks(color, x, y, grain, seed), 1.05f - v / 64.0f * 0.35f);
        }

        static Color32 CementationFurnace(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            if (face == BlockFace.Bottom) return FireBricks(color, x, y, grain, seed);

            if (face == BlockFace.Top)
            {
                float dist = Dist(u + 0.5f, v + 0.5f, 32, 32);
                if (dist < 8) return new Color32(24, 22, 22, 255); // The chimney.
                if (dist < 9) return Tint(PlateIron, 1.1f);
                // Soot runs from 0.32 at radius 9 to about 0.85 at radius 24, plus noise.
                if (dist < 24) return Tint(color, 0.32f + (dist - 9) * 0.035f + Fbm(u, v, 4, 1, seed) * 0.1f);
                return FireBricks(color, x, y, grain, seed);
            }

            Color32? bracket = Binding(u, v, grain);
            if (bracket.HasValue) return bracket.Value;
            float a = u + 0.5f - 31.0f;
            float b = v + 0.5f - 37.0f;
            // Same arch construction as the kiln, centred at (31, 37). Beyond row 37 the door is
            // round. On the other side of it, the door is straight-sided, 22 columns wide, down to
            // row 20.
            float up = b > 0.0f ? Mathf.Sqrt(a * a + b * b) : Mathf.Abs(a);
            if (v >= 20 && up < 11.5f) // The arched iron door.
            {
                // The outline is where up exceeds 10.2, plus the door's end row 20.
                if (up > 10.2f || v == 20) return Tint(PlateIron, 0.6f);
                if (v == 26 || v == 38) return Tint(PlateIron, 1.2f); // Hinge straps.
                if ((v == 25 || v == 37) && (u == 23 || u == 28 || u == 33 || u == 38)) return Tint(MechIron, 1.5f); // Rivets.
                if (u >= 37 && u <= 38 && v >= 30 && v <= 33) return Tint(MechIron, 1.3f); // Handle.
                return Tint(PlateIron, 0.95f + Fbm(u, v, 4, 1, seed + 3) * 0.12f + grain * 0.05f);
            }
            // A spy hole of radius 4 at (50, 36), beside the door: glowing inside radius 2, with
            // an iron ring whose outer edge is shaded.
            float peep = Dist(u + 0.5f, v + 0.5f, 50, 36);
            if (peep < 4) // A spy hole.
            {
                if (peep < 2) return Glow(0.9f, u, v, grain, seed);
                return Tint(PlateIron, peep > 3.3f ? 0.6f : 1.1f);
            }
            if (u >= 12 && u <= 51 && v >= 4 && v <= 13) // The firing grate.
            {
                if (v == 4 || v == 13 || u == 12 || u == 51) return Tint(PlateIron, v == 13 ? 1.15f : 0.65f);
                // Grate bars come every five columns from column 12. Between them Worley coals
                // glow, with their borders almost dark.
                if ((u - 12) % 5 == 0) return Tint(PlateIron, 0.85f);
                Cells coals = Worley(x + 0.5f, y + 0.5f, 8, seed + 50);
                return Glow(coals.F2 - coals.F1 < 1.0f ? 0.1f : 0.5f + Hash01(coals.Id, 1, seed) * 0.5f, u, v, grain, seed);
            }
            return FireBricks(color, x, y, grain, seed);
        }

        static Color32 Smithy(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            if (face == BlockFace.North)
            {
                Color32? drive = Drive(u, v, grain, true);
                if (drive.HasValue) return drive.Value;
                if (u >= 10 && u <= 53 && v >= 2 && v <= 15) // The forge's opening.
                {
                    // The forge's frame is two pixels wide, lit along rows 14 and 15.
                    if (u <= 11 || u >= 52 || v <= 3 || v >= 14) return Tint(SmithyIron, (v >= 14 ? 1.1f : 0.85f) + grain * 0.1f);
                    Cells hearth = Worley(x + 0.5f, y + 0.5f, 8, seed + 61);
                    // The coal glow is scaled by 1.05 at row 4, falling to about 0.43 at row 14,
                    // so it dims away from the bottom.
                    return Glow((hearth.F2 - hearth.F1 < 1.2f ? 0.12f : 0.5f + Hash01(hearth.Id, 1, seed) * 0.5f) * (1.05f - (v - 4) / 16.0f), u, v, grain, seed);
                }
                // The hood's half-width narrows linearly from 26 at row 47 to 10 at row 60.
                // Clamp01 holds it at those values outside that range.
                float half = Mathf.Lerp(26.0f, 10.0f, Mathf.Clamp01((v - 47.0f) / 13.0f));
                float off = Mathf.Abs(u + 0.5f - 32.0f);
                if (v >= 47 && v <= 60 && off <= half) // The hood.
                {
                    if (v <= 48) return Tint(SmithyIron, 1.25f + grain * 0.08f);
                    if (off > half - 1) return Tint(SmithyIron, 0.6f + grain * 0.06f);
                    // Rivets sit on row 51 at every sixth column from 2. Seams every six rows from
                    // 49 darken the iron to 0.78.
                    bool rivet = v == 51 && Mathf.Repeat(u - 2.0f, 6.0f) < 1.0f;
                    float seam = Mathf.Repeat(v - 49.0f, 6.0f) < 1.0f ? 0.78f : 1.0f;
                    return Tint(SmithyIron, rivet ? 1.55f : (0.86f + Fbm(u, v, 8, 2, seed + 7) * 0.18f) * seam + grain * 0.06f);
                }
                // Beyond the hood, a brick chimney 20 columns wide runs to the edge at 55 percent.
                if (v > 60 && off <= 10) return Tint(FireBricks(color, x, y, grain, seed), 0.55f); // The chimney.
                // Between the forge opening and the hood lies a slightly darker brick breast, 44
                // columns wide. Pixels outside it, and any side pixel no branch took, are plain
                // brick from the last line.
                if (v > 16 && v < 47 && off < 22) return Tint(FireBricks(color, x, y, grain, seed), 0.88f);
            }
            else if (face == BlockFace.Top)
            {
                int edge = EdgeOf(u, v);
                // across is the distance from row 18's centre line, and half is the anvil's
                // half-width per column. There is no anvil under column 14. The half-width is 4.5
                // for columns 14..19 and 6.5 for 20..45, then tapers to 0 at column 60 for the
                // horn. Past that there is no anvil again.
                float across = Mathf.Abs(v + 0.5f - 18.0f);
                float half = u < 14 ? -1.0f : u < 20 ? 4.5f : u < 46 ? 6.5f : u < 60 ? 6.5f * (1.0f - (u - 46.0f) / 14.0f) : -1.0f;
                if (across <= half) // The anvil, its horn toward the right.
                {
                    if (u >= 22 && u <= 24 && v >= 16 && v <= 19) return Tint(SmithyIron, 0.25f); // Hardy hole.
                    float hx = u + 0.5f - 28.5f;
                    float hy = v + 0.5f - 18.0f;
                    if (hx * hx + hy * hy < 2.3f) return Tint(SmithyIron, 0.25f); // Pritchel hole.
                    // The rim is the outermost pixel of the outline, plus the heel's end column 14
                    // and the step at column 20 where the body widens.
                    bool rim = across > half - 1 || u == 14 || (u == 20 && across > 3.5f);
                    // crown lightens the body toward its centre line. Over the horn it is measured
                    // against the narrowing half-width.
                    float crown = u < 46 ? 1.0f - across / 6.5f : 0.6f - across / Mathf.Max(1.0f, half) * 0.5f;
                    return Tint(AnvilSteel, (rim ? 0.58f : 0.86f + crown * 0.34f) + grain * 0.05f);
                }
                // The shadow falls only on rows below 18, one side of the anvil, and reaches two
                // pixels past the outline.
                if (u >= 13 && u < 60 && across <= half + 2 && v < 18) return Tint(FireBricks(color, x, y, grain, seed), 0.45f); // The anvil's shadow.
                if (u >= 6 && u <= 57 && v >= 30 && v <= 58) // The hearth.
                {
                    // The hearth has a three-pixel wall at 0.5. Rows 49..55 are a near-black back,
                    // from 0.1 up to about 0.17. Worley coals glow on the rows below 49.
                    if (u <= 8 || u >= 55 || v <= 32 || v >= 56) return Tint(color, 0.5f + grain * 0.05f);
                    if (v >= 49) return Tint(color, 0.1f + (v - 49) / 7.0f * 0.08f + grain * 0.04f);
                    Cells coals = Worley(x + 0.5f, y + 0.5f, 8, seed + 67);
                    return Glow(coals.F2 - coals.F1 < 1.2f ? 0.1f : 0.55f + Hash01(coals.Id, 1, seed) * 0.45f, u, v, grain, seed);
                }
                // Outside the anvil and hearth: a two-pixel dark border, then brick at 80 percent.
                if (edge < 2) return Tint(color, 0.55f);
                return Tint(FireBricks(color, x, y, grain, seed), 0.8f);
            }
            return FireBricks(color, x, y, grain, seed);
        }

        static Color32 DryingRack(Color32 oak, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            if (face == BlockFace.Bottom) return Planks(oak, x + 0.5f, y + 0.5f, grain, seed);

            if (face == BlockFace.Top)
            {
                int edge = EdgeOf(u, v);
                if (edge < 4) return Tint(oak, (edge == 3 ? 0.7f : edge == 0 ? 0.55f : 1.0f) + grain * 0.06f);
                // Slats peek through in the columns where u % 12 == 6, in runs of six rows, about
                // one run in three by hash.
                if (u % 12 == 6 && HashInt(u, v / 6, seed) % 3 == 0) return Tint(oak, 0.8f); // Slats showing through.
                return Litter(u, v, grain, seed);
            }

            // Sides: posts 5 pixels wide at both ends, and rails of 4 rows at each end of the
            // face.
            if (u < 5 || u > 58) return Tint(oak, ((u == 0 || u == 63) ? 0.55f : (u == 4 || u == 59) ? 0.7f : 1.0f) + grain * 0.06f);
            if (v < 4 || v > 59) return Tint(oak, (v == 63 ? 1.1f : v == 0 ? 0.55f : 0.95f) + grain * 0.06f);
            for (int shelf = 6; shelf <= 42; shelf += 18) // Three shelves, each with a heap on it.
            {
                // Each shelf is three rows, its third row lit.
                if (v >= shelf && v < shelf + 3) return Tint(oak, v == shelf + 2 ? 1.1f : 0.8f);
                // The heap's top lies 9 to 15 rows past the shelf's first row. It varies by column
                // through value noise sampled on the shelf's row, and litter fills from just past
                // the shelf up to it. The loop returns on the first match, so pixels between heaps
                // reach the dark backing after the loop.
                float heap = shelf + 9.0f + ValueNoise(u, shelf, 4, 4, seed) * 6.0f;
                if (v >= shelf + 3 && v < heap) return Litter(u, v, grain, seed + shelf);
            }
            return Tint(oak, 0.22f + Fbm(u, v, 8, 1, seed) * 0.05f);
        }

        // Drying leaves and needles.
        static Color32 Litter(int u, int v, float grain, int seed)
        {
            // About one pixel in 17 is a loose needle. The rest belong to leaves 3 by 2 pixels in
            // size, whose hash picks olive 1 in 5, needle brown 1 in 5, and ochre otherwise.
            if (HashInt(u, v, seed + 2) % 17 == 0) return Tint(LitterNeedle, 0.9f);
            int h = HashInt(u / 3 + v / 2 * 5, v / 2, seed);
            Color32 leaf = h % 5 == 0 ? LitterOlive : h % 5 == 1 ? LitterNeedle : LitterOchre;
            // The first column and row of each leaf are darkened to 0.75, outlining it.
            float edge = u % 3 == 0 || v % 2 == 0 ? 0.75f : 1.0f;
            return Tint(leaf, edge * (0.82f + h % 100 / 400f) + grain * 0.06f);
        }

        static Color32 DressedStone(Color32 color, int x, int y, float grain, int seed)
        {
            // Same grid as Ashlar, 32 by 16 blocks in a half bond, but with one-pixel joints and a
            // lighter mortar.
            int course = Wrap(Mathf.FloorToInt(y / 16.0f), 4);
            float bond = course % 2 == 0 ? 0.0f : 16.0f;
            int block = Wrap(Mathf.FloorToInt((x + bond) / 32.0f), 2);
            float rise = Mathf.Repeat(y, 16.0f);
            float along = Mathf.Repeat(x + bond, 32.0f);
            if (rise < 1 || along < 1) return Tint(color, 0.62f + grain * 0.04f); // The joint.

            // edge is the distance inside the block to its nearest joint. Pixels within 2 of a
            // joint get a 7 percent lift.
            float edge = Mathf.Min(Mathf.Min(rise - 1, 16 - rise), Mathf.Min(along - 1, 32 - along));
            // The per-block variation is centred on zero, ±0.04, so dressed stone stays even.
            float shade = 0.95f + (Hash01(block, course, seed) - 0.5f) * 0.08f + (Fbm(x, y, 16, 2, seed + 3) - 0.5f) * 0.06f + grain * 0.035f;
            if (edge < 2) shade *= 1.07f; // A touch lit along each block's edge.
            return Tint(color, shade);
        }

        static Color32 MasonryBench(Color32 oak, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            if (face == BlockFace.Bottom) return Planks(oak, x + 0.5f, y + 0.5f, grain, seed);

            // The slab always uses the fixed bench-stone colour. The block's own colour is only
            // used for the wood.
            Color32 slab = BenchSlabStone;
            if (face == BlockFace.Top)
            {
                int edge = EdgeOf(u, v);
                if (edge < 2) return Tint(slab, edge == 0 ? 0.6f : 1.2f); // The top's arris.
                if (u >= 30 && u <= 55 && v >= 28 && v <= 52) // A stone being dressed.
                {
                    // The stone being dressed has a dark outline, a lit margin three pixels wide,
                    // and hashed chisel marks inside.
                    if (u == 30 || u == 55 || v == 28 || v == 52) return Tint(slab, 0.55f);
                    if (u < 34 || u > 51 || v < 32 || v > 48) return Tint(slab, 1.2f + grain * 0.04f);
                    return Tint(slab, 0.85f + HashInt(u, v, seed) % 100 / 300f + grain * 0.05f); // Chisel work.
                }
                if (u >= 31 && u <= 56 && v == 27) return Tint(slab, 0.6f); // Its shadow.
                if (v == 20 && u >= 6 && u <= 18) return Tint(new Color32(168, 174, 182, 255), 1.15f); // Chisel blade.
                if (v >= 19 && v <= 21 && u >= 19 && u <= 26) return Tint(new Color32(130, 86, 48, 255), v == 21 ? 1.1f : 0.85f); // Chisel handle.
                if (u >= 8 && u <= 16 && v >= 40 && v <= 48) // Mallet head.
                {
                    return Tint(new Color32(176, 132, 84, 255), (u == 8 || v == 40) ? 0.7f : 1.05f);
                }
                if (u >= 17 && u <= 27 && v >= 43 && v <= 45) return Tint(new Color32(150, 104, 60, 255), v == 45 ? 1.1f : 0.85f); // Mallet handle.

                // Stone chips scatter about one pixel in 11 within 20 pixels of (42, 40), around
                // the stone.
                if (HashInt(u, v, seed + 3) % 11 == 0 && Dist(u + 0.5f, v + 0.5f, 42, 40) < 20) // Stone chips.
                {
                    return Tint(slab, 1.35f);
                }
                return Tint(slab, 0.95f + (Fbm(u, v, 4, 1, seed + 1) - 0.5f) * 0.12f + grain * 0.05f);
            }
            // Sides: rows 50 and up are the slab's edge. Below it come legs, a rail at rows
            // 22..25, two stored blocks next to that rail, a stretcher at rows 8..11 and shadow.
            if (v >= 50)
            {
                if (v == 50) return Tint(slab, 0.45f); // Shadow under the slab.
                if (v >= 61) return Tint(slab, 1.25f + grain * 0.04f); // Its lit edge.
                return Tint(slab, 0.9f + HashInt(u / 2, v / 2, seed) % 100 / 600f + (ValueNoise(u, v, 4, 4, seed) - 0.5f) * 0.1f + grain * 0.05f);
            }
            if ((u >= 6 && u <= 12) || (u >= 51 && u <= 57)) // Legs.
            {
                return Tint(oak, ((u == 6 || u == 51) ? 1.1f : (u == 12 || u == 57) ? 0.6f : 0.95f) + grain * 0.06f);
            }
            if (v >= 22 && v <= 25 && u > 12 && u < 51) return Tint(oak, v == 25 ? 1.1f : 0.75f);
            if (v >= 26 && v <= 41 && u >= 15 && u <= 48) // Two blocks stored on the shelf.
            {
                // blockX is 15 or 32, picking one brightness per stored block. Columns 31 and 32
                // outline the two blocks where they meet.
                int blockX = u < 32 ? 15 : 32;
                if (u == 15 || u == 31 || u == 32 || u == 48 || v == 26 || v == 41) return Tint(slab, 0.5f);
                return Tint(slab, (v == 40 ? 1.2f : 0.92f) + HashInt(blockX, 1, seed) % 100 / 800f + grain * 0.05f);
            }
            if (v >= 8 && v <= 11) return Tint(oak, v == 11 ? 1.05f : 0.75f); // The lower stretcher.
            return Tint(oak, 0.22f + Fbm(u, v, 8, 1, seed) * 0.05f); // Shadow under the bench.
        }

        // The joiner's bench: a beech top with its vise, legs and stretcher, and a rack of slots below.
        static Color32 JoinerBench(Color32 oak, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            if (face == BlockFace.Bottom) return Planks(oak, x + 0.5f, y + 0.5f, grain, seed);
            if (face == BlockFace.Top) return JoinerTop(oak, u, v, grain, seed);
            // Sides: the beech top's edge on rows 52..63, the vise, legs, a stretcher on rows
            // 14..19, slots, and shadow behind.
            if (v >= 52)
            {
                if (v == 52) return Tint(Beech, 0.55f);
                if (v == 63) return Tint(Beech, 1.12f);
                return BeechBoard(u, v, grain, seed, true);
            }
            if (u >= 6 && u <= 21 && v >= 34) // The vise.
            {
                // off is the distance from the vise screw's centre (13.5, 43).
                float off = Dist(u + 0.5f, v + 0.5f, 13.5f, 43);
                // The screw bar crosses rows 42..44, except within radius 3 of the screw centre
                // where the disc shows. The disc's ring past 3.6 is shaded, and its face darkens
                // slightly outward.
                if (v >= 42 && v <= 44 && u >= 2 && u <= 25 && off > 3) return Tint(new Color32(150, 112, 70, 255), v == 44 ? 1.2f : 0.85f);
                if (off < 4.5f) return Tint(new Color32(118, 80, 46, 255), (off > 3.6f ? 0.6f : 1.15f - off * 0.06f));
                // The vise chop is outlined at columns 6 and 21 and row 34, and filled with beech
                // boards running across (along = false).
                if (u == 6 || u == 21 || v == 34) return Tint(Beech, 0.6f);
                return BeechBoard(u, v, grain, seed, false);
            }
            if (u < 7 || u > 56) // Legs.
            {
                // Legs are columns 0..6 and 57..63, with dark lines on their outer and inner
                // columns and a brightness hashed from u / 7.
                return Tint(oak, ((u == 0 || u == 63 || u == 6 || u == 57) ? 0.6f : 0.95f) + Hash01(u / 7, 1, seed) * 0.1f + grain * 0.06f);
            }
            if (v >= 14 && v <= 19) return Tint(oak, v == 14 || v == 19 ? 0.62f : 0.95f + grain * 0.06f); // Stretcher.
            if (v < 14) // The lower slots: a file rising toward the right.
            {
                if (v < 3) return Tint(oak, v == 2 ? 0.62f : 0.9f);
                // Three slot rows of four pixels each, from row 3: rows 3..6, 7..10 and 11..13.
                // Each row's board ends at floor, which moves nine columns left per row: 56, 47,
                // 38. Beyond it is a dark opening.
                int column = (v - 3) / 4;
                int floor = (Size - 8) - column * 9;
                if (u > floor) return Tint(oak, 0.26f);
                // The last row of each slot is a dark line, and the end column floor is shaded.
                if ((v - 3) % 4 == 3) return Tint(Beech, 0.5f);
                if (u == floor) return Tint(Beech, 0.7f);
                return Tint(Beech, 0.84f + Hash01(column, 5, seed) * 0.14f + (ValueNoise(u, v, 8, 1, seed + column) - 0.5f) * 0.12f + grain * 0.04f);
            }
            // Behind everything is shadow, from 0.24 at row 51 brightening slightly toward row 20.
            return Tint(oak, 0.24f + (51 - v) * 0.003f + Fbm(u, v, 8, 1, seed) * 0.05f);
        }

        static Color32 JoinerTop(Color32 oak, int u, int v, float grain, int seed)
        {
            // Rows 48..60 of the top form a tray: dark edge rows, a beech block, a brown bar, and
            // two steel strips with handle-coloured ends, on a dark floor.
            if (v >= 48 && v <= 60)
            {
                if (v == 48 || v == 60) return Tint(Beech, 0.5f);
                if (u >= 6 && u <= 15 && v >= 50 && v <= 57) return Tint(Beech, (u == 6 || u == 15 || v == 50) ? 0.7f : 1.08f);
                if (u >= 16 && u <= 30 && v >= 53 && v <= 54) return Tint(new Color32(150, 104, 60, 255), v == 54 ? 1.15f : 0.85f);
                Color32 steel = new Color32(168, 174, 182, 255);
                Color32 handle = new Color32(130, 86, 48, 255);
                if (v == 51 && u >= 34 && u <= 54) return u >= 44 ? handle : Tint(steel, 1.1f);
                if (v == 55 && u >= 36 && u <= 57) return u >= 45 ? Tint(handle, 0.95f) : Tint(steel, 1.05f);
                if (v == 56 && u >= 46 && u <= 57) return Tint(handle, 0.7f);
                return Tint(oak, 0.4f + Fbm(u, v, 8, 1, seed) * 0.08f);
            }
            // The top's outer border is shaded beech.
            if (u == 0 || v == 0 || u == Size - 1 || v == Size - 1) return Tint(Beech, 0.6f);
            // From column 54 on and under row 48 lies a second beech piece with its boards running
            // across, and a 4 by 4 hole at columns 57..60, rows 20..23.
            if (u >= 54 && v < 48)
            {
                if (u == 54) return Tint(Beech, 0.45f);
                if (v >= 20 && v <= 23 && u >= 57 && u <= 60) return Tint(Beech, 0.3f); // Its hole.
                return BeechBoard(u, v, grain, seed + 5, false);
            }
            // A rectangle at u 22..43, rows 26..33, is outlined and lit on row 33. It holds an
            // iron strip at columns 31..33, lit on column 32, and a brown block at columns 36..40.
            if (u >= 22 && u <= 43 && v >= 26 && v <= 33)
            {
                if (u >= 31 && u <= 33 && v >= 27 && v <= 32) return Tint(PlateIron, u == 32 ? 1.6f : 0.9f);
                if (u >= 36 && u <= 40 && v >= 28 && v <= 31) return Tint(new Color32(140, 96, 56, 255), 1.15f);
                Color32 whetted = new Color32(176, 132, 84, 255);
                if (u == 22 || u == 43 || v == 26 || v == 33) return Tint(whetted, v == 33 ? 1.15f : 0.66f);
                return Tint(whetted, 1.0f + grain * 0.05f);
            }
            // A one-pixel shadow along row 25, shifted one column from the rectangle.
            if (u >= 23 && u <= 44 && v == 25) return Tint(Beech, 0.6f);
            if (v >= 6 && v <= 9 && u >= 4 && u < 50 && (u - 4) % 10 < 4) return Tint(Beech, 0.28f); // Bench dog holes.
            return BeechBoard(u, v, grain, seed, true);
        }

        // Beech boards with a dark joint every twelve pixels, running along or across.
        static Color32 BeechBoard(int u, int v, float grain, int seed, bool along)
        {
            // strip is the board index, counted along v when along is true and along u otherwise.
            // Every twelfth line is the joint.
            int strip = (along ? v : u) / 12;
            if ((along ? v : u) % 12 == 0) return Tint(Beech, 0.6f);
            // The noise cells are 16 by 1 or 1 by 16, stretching the grain along the boards.
            float earlyWood = along ? ValueNoise(u, v, 16, 1, seed + strip * 3) : ValueNoise(u, v, 1, 16, seed + strip * 3);
            return Tint(Beech, 0.86f + Hash01(strip, 3, seed) * 0.14f + (earlyWood - 0.5f) * 0.14f + grain * 0.04f);
        }

        static Color32 Bricks(Color32 color, float x, float y, float grain, int seed)
        {
            // Mortar is a fixed pale colour, unlike FireBricks, which darkens the brick colour.
            Color32 mortar = new Color32(186, 178, 166, 255);
            int course = Wrap(Mathf.FloorToInt(y / 8), 8);
            float bond = course % 2 == 0 ? 0.0f : 8.0f;               // Running bond.
            int brick = Wrap(Mathf.FloorToInt((x + bond) / 16), 4);
            float rise = Mathf.Repeat(y, 8);
            float along = Mathf.Repeat(x + bond, 16);
            if (rise < 1 || along < 1) return Tint(mortar, 0.9f + grain * 0.1f);

            // Each brick's brightness is 0.85 to 1.10 from its hash, plus fractal noise and grain.
            float shade = 0.85f + Hash01(brick, course, seed) * 0.25f
                + (Fbm(x, y, 8, 2, seed + 3) - 0.5f) * 0.12f + grain * 0.06f;
            if (rise < 2) shade *= 1.08f; // Lit along the top of each course.
            if (PixelHash(x, y, seed + 23) > 0.97f) return Tint(Color32.Lerp(color, mortar, 0.5f), shade); // A chip.
            return Tint(color, shade);
        }

        static Color32 Sapling(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            // A few overlapping tufts of green on a stem; the rest is clear.
            Color32 stem = new Color32(104, 74, 46, 255);
            // earth is a darkened face colour with alpha 0. It is returned for the whole bottom
            // face and for every clear pixel.
            Color32 earth = Tint(color, 0.4f);
            earth.a = 0;
            if (face == BlockFace.Bottom) return earth;

            float tuft;
            if (face == BlockFace.Top)
            {
                // Top face: one tuft of radius 24 around the centre. tuft is 1 at the centre and
                // reaches 0 at the radius.
                tuft = 1.0f - Dist(u, v, 32, 32) / 24.0f;
            }
            else
            {
                // Sides: four tufts with radii 14, 10, 10 and 7. The largest value of the four
                // wins.
                tuft = Mathf.Max(1.0f - Dist(u, v, 32, 46) / 14.0f, 1.0f - Dist(u, v, 20, 37) / 10.0f);
                tuft = Mathf.Max(tuft, Mathf.Max(1.0f - Dist(u, v, 44, 35) / 10.0f, 1.0f - Dist(u, v, 31, 58) / 7.0f));
                // The stem is columns 30..33 under row 40, drawn only where no tuft reaches.
                if (tuft <= 0 && u >= 30 && u <= 33 && v < 40) return Tint(stem, 0.85f + Hash01(u, v / 4, seed) * 0.2f + grain * 0.05f);
            }
            // Noise moves the outline by up to ±0.175, eating into or extending the edge. Pixels
            // with tuft ≤ 0 stay clear regardless.
            float ragged = tuft + (Fbm(u, v, 8, 2, seed + 9) - 0.5f) * 0.35f; // Ragged edge.
            if (tuft <= 0 || ragged < 0.08f) return earth;
            Cells leaf = Worley(u, v, 8, seed);
            // Each Worley leaf gets its own brightness and is pulled up to 35 percent toward a
            // fixed yellow-green.
            float shade = 0.8f + Hash01(leaf.Id, 2, seed) * 0.25f + tuft * 0.12f + grain * 0.06f;
            return Tint(Color32.Lerp(color, new Color32(120, 168, 52, 255), Hash01(leaf.Id, 3, seed) * 0.35f), shade);
        }

        // -- The factory set --------------------------------------------------------------------------
        // An axle bearing: an iron saddle with four bolts around a collar and the shaft's end.
        // Null off the bearing, so the wall goes on.
        static Color32? Bearing(int u, int v, float cx, float cy, float grain, bool capped)
        {
            // Distances are measured from pixel centres to (cx, cy). Everything past radius 13
            // returns null.
            float dx = u + 0.5f - cx, dy = v + 0.5f - cy;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            if (r > 13) return null;
            if (r > 11.5f) return Tint(MechIron, 0.6f); // Saddle rim.
            for (int i = 0; i < 4; i++)
            {
                float angle = (Mathf.PI / 2) * i + Mathf.PI / 4; // The saddle's four bolts.
                // The bolts sit 8.5 pixels out at 45, 135, 225 and 315 degrees. Any pixel within
                // about 1.6 pixels of one (squared distance 2.6) is bolt head.
                float bx = dx - Mathf.Cos(angle) * 8.5f, by = dy - Mathf.Sin(angle) * 8.5f;
                if (bx * bx + by * by < 2.6f) return Tint(MechIron, 1.45f);
            }
            // When capped, the shaft end is 0.75 with a lit centre inside radius 2. Otherwise it
            // is a dark bore at 0.3.
            if (r < 5) return capped
                ? Tint(MechIron, 0.75f + (r < 2 ? 0.2f : 0.0f)) // A capped shaft end.
                : Tint(MechIron, 0.3f); // An open bore.
            if (r < 6) return Tint(MechIron, 0.55f); // Collar's edge.
            // The face brightens by 0.008 per pixel toward smaller v.
            return Tint(MechIron, 1.0f + grain * 0.06f - dy * 0.008f);
        }

        // An axle drive on a wall: the bearing, and optionally a bolted plate behind it.
        static Color32? Drive(int u, int v, float grain, bool plate)
        {
            // The bearing always wins. With plate false, the result is the bearing or null.
            Color32? bearing = Bearing(u, v, 32, 32, grain, false);
            if (bearing.HasValue || !plate) return bearing;
            // du and dv are twice the distance from the centre, measured from pixel centres, so
            // they are always odd. 27 marks the plate's edge at columns 18 and 45, so the plate
            // spans u and v 18..45. Bolts sit in 2 by 2 clusters at 19..20 and 43..44.
            int du = Mathf.Abs(u * 2 + 1 - Size), dv = Mathf.Abs(v * 2 + 1 - Size);
            if (du > 28 || dv > 28) return null;
            if ((du == 23 || du == 25) && (dv == 23 || dv == 25)) return Tint(MechIron, 1.45f); // Bolts in the plate's corners.
            if (du == 27 || dv == 27) return Tint(PlateIron, 0.55f); // The plate's edge.
            // The plate brightens by 0.004 per row toward smaller v, like the bearing's face.
            return Tint(PlateIron, 0.92f + grain * 0.08f - (v - 32) * 0.004f);
        }

        // Bolted iron straps over the corners. Null off the straps.
        static Color32? CornerStrap(int u, int v, float grain)
        {
            int ux = u < 32 ? u : 63 - u;
            int vy = v < 32 ? v : 63 - v;
            // An L 3 pixels wide and 12 long at each corner, folded with ux and vy as in
            // ChestBracket. Bolt heads sit at (1,1), (1,9) and (9,1) on each.
            if (!((ux < 3 && vy < 12) || (vy < 3 && ux < 12))) return null;
            bool head = (ux == 1 && (vy == 1 || vy == 9)) || (vy == 1 && ux == 9);
            return Tint(MechIron, head ? 1.4f : ((ux == 0 || vy == 0) ? 0.7f : 0.95f) + grain * 0.05f);
        }

        // Oak boards ten pixels wide with a dark joint between them, the grain running along; upright
        // turns them a quarter over.
        static Color32 MechBoards(Color32 oak, int u, int v, bool upright, float grain, int seed)
        {
            // With upright true the grain runs along v and the joints are columns. With false they
            // swap.
            int along = upright ? v : u, across = upright ? u : v;
            // Boards are 10 pixels wide, with joints where across is 7, 17, 27 and so on. For
            // across 0..6, C# division and remainder truncate toward zero, so those pixels join
            // strip 0 with no joint.
            int strip = (across - 7) / 10;
            if ((across - 7) % 10 == 0) return Tint(oak, 0.48f); // Joint.
            // The noise's second coordinate jumps by 37 per strip, so neighbouring boards get
            // unrelated grain. Within a board, across is compressed by 0.8.
            float grained = Fbm(along, strip * 37 + across * 0.8f, 8, 2, seed + strip);
            // Odd strips are 0.03 brighter.
            return Tint(oak, 0.84f + grained * 0.16f + grain * 0.05f + (strip & 1) * 0.03f);
        }

        static Color32 MechStoneAt(int u, int v, int seed)
        {
            float pick = Fbm(u, v, 8, 2, seed + 11);
            // Blocks are 12 rows tall and 32 columns long. v / 12 * 16 shifts each course's
            // vertical joints by 16. For example, row 13 is course 1, with joints at u = 16 and
            // 48.
            bool joint = v % 12 == 0 || (u + v / 12 * 16) % 32 == 0; // Small blocks on a half bond.
            return Tint(MechStone, joint ? 0.62f : 0.8f + pick * 0.3f);
        }

        static int EdgeOf(int u, int v)
        {
            // 0 on the outermost ring of pixels, rising to 31 at the four centre pixels.
            return Mathf.Min(Mathf.Min(u, Size - 1 - u), Mathf.Min(v, Size - 1 - v));
        }

        // The steam engine: a brick firebox with its door, a lagged boiler with gauges, and the flywheel.
        static Color32 SteamEngine(Color32 iron, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            // The bottom is always engine brick. The block's own colour is used for the iron
            // parts.
            if (face == BlockFace.Bottom) return FireBricks(EngineBrick, x, y, grain, seed);
            if (face == BlockFace.Top) return SteamEngineTop(iron, u, v, grain, seed);

            // The drive with its plate comes first, covering whatever lies at the face's centre.
            Color32? drive = Drive(u, v, grain, true);
            if (drive.HasValue) return drive.Value;
            // Rows 0..17 are the brick firebox, with its door at u 20..43, rows 2..15, and a dark
            // line at row 17 where the boiler meets it.
            if (v < 18)
            {
                if (u >= 20 && u <= 43 && v >= 2 && v <= 15) // The firebox door.
                {
                    if (u <= 21 || u >= 42 || v <= 3 || v >= 14) return Tint(PlateIron, (v >= 14 ? 1.15f : 0.75f) + grain * 0.08f); // Frame.
                    // Slits are tested before the straps, hinges and latch, so those show only
                    // where IsFireSlit is false.
                    if (MechanicalModels.IsFireSlit(u, v)) return Tint(PlateIron, 0.22f);
                    if ((v == 6 || v == 9) && u >= 26 && u <= 37) return Tint(PlateIron, 1.2f); // Straps.
                    if ((u == 22 || u == 23) && (v == 5 || v == 12)) return Tint(MechIron, 1.4f); // Hinges.
                    if (u >= 38 && u <= 40 && v >= 8 && v <= 9) return Tint(Brass, 1.05f); // Latch.
                    return Tint(PlateIron, 0.95f + Fbm(u, v, 6, 1, seed + 5) * 0.12f + grain * 0.05f);
                }
                return v == 17 ? Tint(EngineBrick, 0.42f) : FireBricks(EngineBrick, x, y, grain, seed);
            }
            // Rows 56 and up are the iron band: a dark line at row 56, rivets on row 59 every five
            // columns from column 2, brightening by 0.03 per row.
            if (v >= 56)
            {
                if (v == 56) return Tint(iron, 0.5f);
                if (v == 59 && u % 5 == 2) return Tint(iron, 1.45f); // Rivets.
                return Tint(iron, 0.9f + (v - 56) * 0.03f + Fbm(u, v, 8, 1, seed + 3) * 0.1f + grain * 0.05f);
            }
            if (u >= 5 && u <= 10 && v >= 21 && v <= 52) // The water gauge glass.
            {
                // Brass fittings sit at rows 21..24 and 49..52, darkened on rows 24 and 49 where
                // they meet the glass.
                if (v <= 24 || v >= 49) return Tint(Brass, ((u == 5 || u == 10) ? 0.7f : 1.05f) + ((v == 24 || v == 49) ? -0.2f : 0.0f) + grain * 0.06f);
                if (u == 5 || u == 10) return Tint(Brass, 0.62f);
                // Water fills the glass up to row 36, with a pale empty tube past it. Column 7
                // carries a highlight.
                if (v <= 36) return Tint(new Color32(70, 170, 190, 255), (u == 7 ? 1.25f : 0.95f) + grain * 0.05f);
                return Tint(new Color32(196, 210, 214, 255), u == 7 ? 1.08f : 0.82f);
            }
            float rim = Dist(u + 0.5f, v + 0.5f, 53, 45);
            if (rim < 7) // The pressure gauge.
            {
                if (rim > 5.6f) return Tint(Brass, 0.8f + (v - 45) * 0.04f + grain * 0.05f);
                float rx = u + 0.5f - 53, ry = v + 0.5f - 45;
                // along is the offset projected onto the needle direction (0.6, 0.8), and across
                // is the distance from that line. The needle runs from 1 pixel behind the centre
                // to 4.6 pixels out.
                float along = rx * 0.6f + ry * 0.8f, across = Mathf.Abs(rx * 0.8f - ry * 0.6f);
                if (along > -1 && along < 4.6f && across < 0.6f) return new Color32(30, 30, 34, 255); // Needle.
                // The coloured bands lie in the ring between 4.2 and 5.6: red in one quadrant,
                // green wherever ry > 0. The needle is tested first, so it is drawn over both.
                if (rim > 4.2f && rx > 1.5f && ry < -1) return new Color32(176, 52, 40, 255); // Red band.
                if (rim > 4.2f && ry > 0) return new Color32(60, 130, 70, 255); // Green band.
                return new Color32(226, 222, 206, 255); // Dial face.
            }
            // A small brass stub at u 51..55, rows 36..38, next to the gauge.
            if (u >= 51 && u <= 55 && v >= 36 && v < 39) return Tint(Brass, 0.75f);
            if (v == 20 || v == 21 || v == 52 || v == 53) return Tint(Brass, ((v == 21 || v == 53) ? 1.25f : 0.78f) + grain * 0.06f); // Brass bands.
            if (v == 19 || v == 54) return Tint(Lagging, 0.5f);
            int bar = u / 4; // Lagging staves, each with a dark and a lit edge.
            if (u % 4 == 0) return Tint(Lagging, 0.62f);
            // Each stave has its own brightness, with its first column dark and its second lit,
            // and vertical streaks from value noise in 2 by 16 cells.
            float shade = 0.86f + Hash01(bar, 7, seed) * 0.2f + (ValueNoise(u, v, 2, 16, seed + bar) - 0.5f) * 0.14f;
            if (u % 4 == 1) shade *= 1.1f;
            return Tint(Lagging, shade + grain * 0.05f);
        }

        // The engine's top: the chimney, a brass valve, the feedwater pipe and a riveted iron plate.
        static Color32 SteamEngineTop(Color32 iron, int u, int v, float grain, int seed)
        {
            // m is the distance from the chimney centre (16, 16): black flue inside 6.5, an iron
            // ring to 9.5 with a shaded outer edge, then soot to 13.
            float m = Dist(u + 0.5f, v + 0.5f, 16, 16);
            if (m < 9.5f)
            {
                if (m < 6.5f) return Tint(new Color32(24, 22, 22, 255), 1 + grain * 0.1f);
                if (m > 8.3f) return Tint(iron, 0.5f);
                return Tint(iron, 1.1f + grain * 0.05f);
            }
            if (m < 13) return Tint(new Color32(52, 50, 50, 255), 0.85f + Fbm(u, v, 3, 1, seed) * 0.3f); // Soot.
            float boss = Dist(u + 0.5f, v + 0.5f, 46, 44);
            // A brass boss at (46, 44) with a shaded rim, and a smaller plain one at (50, 14).
            if (boss < 6) return Tint(Brass, boss > 5f ? 0.65f : 1.1f - boss * 0.04f);
            if (Dist(u + 0.5f, v + 0.5f, 50, 14) < 3.5f) return Tint(Brass, 1.15f);

            if (v >= 13 && v <= 15 && u >= 33 && u <= 50) return Tint(Brass, v == 15 ? 1.2f : 0.8f); // Feedwater pipe.
            // The pipe is tested first, so it crosses this iron block on rows 13..15.
            if (u >= 32 && u <= 37 && v >= 10 && v <= 18) return Tint(PlateIron, (u == 32 || v == 10) ? 0.6f : 1.1f);
            int towardEdge = EdgeOf(u, v);
            if (towardEdge < 2) return Tint(iron, 0.55f);
            // The seam at columns 31..32 divides the plate. Rivets sit on rows where v % 5 == 2 at
            // columns 28 and 35, plus a ring of rivets four pixels in from the edge where (u + v)
            // % 5 == 0.
            if (u == 31 || u == 32) return Tint(iron, 0.5f); // Seam.
            if ((u == 28 || u == 35) && v % 5 == 2) return Tint(iron, 1.45f); // Rivets along the seam.
            if (towardEdge == 4 && (u + v) % 5 == 0) return Tint(iron, 1.45f); // Rivets around the edge.
            return Tint(iron, 0.9f + Fbm(u, v, 10, 1, seed + 9) * 0.12f + grain * 0.05f);
        }

        // A copper pipe: soldered seams and verdigris at the edges.
        static Color32 CopperPipe(Color32 copper, int x, int y, float grain, int seed)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            int towardEdge = EdgeOf(u, v);
            // The outer four pixels are the pipe's rim: solder on the innermost line, and copper
            // with occasional verdigris outside it.
            if (towardEdge < 4)
            {
                if (towardEdge == 3) return Tint(Solder, 0.95f + grain * 0.1f); // Seam's solder.
                // About one pixel in 23 of the outer three lines is verdigris.
                if (Hash(u, v, seed + 7) % 23 == 0 && towardEdge < 3) return Tint(Verdigris, 0.9f + grain * 0.1f);
                return Tint(copper, (towardEdge == 0 ? 0.62f : 0.8f) + grain * 0.05f);
            }
            // streak darkens only where it exceeds 0.66, by up to 0.17, giving sparse dark
            // streaks. wall adds a broad brightening of up to 0.18.
            float streak = ValueNoise(u, v, 8, 8, seed + 3);
            float wall = ValueNoise(u, v, 16, 16, seed + 11);
            return Tint(copper, 0.86f - (streak > 0.66f ? (streak - 0.66f) * 0.5f : 0.0f) + wall * 0.18f + grain * 0.04f);
        }

        // The pump: an impeller housing on top, a bearing and a name plate on the sides.
        static Color32 Pump(Color32 cast, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            if (face == BlockFace.Bottom) return Tint(cast, 0.8f + Fbm(u, v, 8, 1, seed) * 0.14f + grain * 0.05f);

            if (face == BlockFace.Top)
            {
                // Top face, going outward: a dark bore inside 3.5, a brass gland to 7, and the
                // cover to 19, with the cover's ring past 17.8 shaded.
                float hubDist = Dist(u + 0.5f, v + 0.5f, 32, 32);
                if (hubDist < 3.5f) return Tint(cast, 0.25f); // The bore.
                if (hubDist < 7) return Tint(Brass, hubDist > 6f ? 0.6f : 1.12f - hubDist * 0.03f); // The gland.
                if (hubDist < 19) // The housing's cover.
                {
                    for (int i = 0; i < 8; i++) // Eight bolts around the cover.
                    {
                        // The bolts sit on a circle of radius 15 at 45-degree steps, each drawn
                        // within 1.8 pixels of its centre.
                        float ang = i * Mathf.PI / 4;
                        if (Dist(u + 0.5f, v + 0.5f, 32 + Mathf.Cos(ang) * 15, 32 + Mathf.Sin(ang) * 15) < 1.8f) return Tint(MechIron, 1.5f);
                    }
                    return Tint(cast, hubDist > 17.8f ? 0.55f : 1.18f - hubDist * 0.012f + grain * 0.05f);
                }
                // Two ports of radius 4 on either side of the cover, at (12.5, 32) and (51.5, 32).
                if (Dist(u + 0.5f, v + 0.5f, 12.5f, 32) < 4f || Dist(u + 0.5f, v + 0.5f, 51.5f, 32) < 4f) return Tint(MechIron, 0.85f);
                int edge = EdgeOf(u, v);
                if (edge < 3) return Tint(cast, edge == 0 ? 0.5f : 1.1f);
                return Tint(cast, 0.9f + Fbm(u, v, 8, 1, seed + 2) * 0.12f + grain * 0.05f);
            }

            // The sides start with the bearing, without a plate.
            Color32? bearing = Drive(u, v, grain, false);
            if (bearing.HasValue) return bearing.Value;

            int towardEdge = EdgeOf(u, v);
            if (towardEdge < 4)
            {
                // Bolts appear only where u and v are each one of 2, 31, 32 or 61 and towardEdge
                // is 2. That gives the corners and edge midpoints of the frame's third ring.
                bool star = (u == 2 || u == 61 || u == 32 || u == 31) && (v == 2 || v == 61 || v == 32 || v == 31);
                if (towardEdge == 2 && star) return Tint(MechIron, 1.5f); // Bolts in the frame.
                return Tint(cast, towardEdge == 3 ? 0.62f : towardEdge == 0 ? 0.5f : 1.14f + grain * 0.05f);
            }
            if (u >= 14 && u <= 49 && v >= 5 && v <= 14) // The name plate.
            {
                if (u == 14 || u == 49 || v == 5 || v == 14) return Tint(PipeCopper, 0.62f);
                // Letters are two-pixel dashes every four columns on rows 7 and 10, over a fixed
                // dark ground.
                if (u >= 16 && u <= 47 && v >= 7 && v <= 12 && (u - 16) % 4 < 2 && (v - 7) % 3 < 1)
                {
                    return Tint(PipeCopper, 0.95f + grain * 0.08f); // Letters.
                }
                return new Color32(20, 30, 36, 255);
            }
            // Ribs come every eight columns from column 4: the first column of each is lit and the
            // second dark.
            int band = (u - 4) % 8; // Ribs.
            float turn = band == 0 ? 1.18f : band == 1 ? 0.7f : 0.9f + Fbm(u, v, 8, 1, seed + 4) * 0.1f;
            return Tint(cast, turn + grain * 0.05f);
        }

        // The tap: brass, brighter toward the middle.
        static Color32 Tap(Color32 brass, int x, int y, float grain, int seed)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            // wall falls from 1 at the centre to about 0.03 in the corners, brightening the middle
            // of the tap.
            float wall = 1.0f - Dist(u + 0.5f, v + 0.5f, 32, 32) / 46.0f;
            return Tint(brass, 0.82f + wall * 0.25f + (Fbm(u, v, 8, 2, seed + 7) - 0.5f) * 0.12f + grain * 0.06f);
        }

        // The water wheel's axle: worn wood with two iron bands.
        static Color32 WheelAxle(Color32 color, int x, int y, float grain, int seed)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            // The bands are five columns wide, at u 14..18 and 45..49, in a fixed dark iron.
            bool collar = Mathf.Abs(u - 16) < 3 || Mathf.Abs(u - 47) < 3; // Iron bands.
            if (collar) return Tint(new Color32(84, 88, 96, 255), 0.95f + grain * 0.05f);
            // Scaling u by 0.1 stretches the wear noise ten times along u, so it runs the length
            // of the axle.
            float wear = Fbm(u * 0.1f, v, 4, 2, seed + 3);
            return Tint(color, 0.9f + (wear - 0.5f) * 0.2f + grain * 0.06f);
        }

        static Color32 Torch(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            if (face == BlockFace.Top) // The flame seen from above: brightest at its centre.
            {
                float dx = u + 0.5f - 32.0f;
                float dy = v + 0.5f - 32.0f;
                // heat is 1 at the centre and about 0.03 at the corners. The flame lerps from deep
                // orange to pale yellow by heat × 1.3 plus noise, clamped.
                float heat = 1.0f - Mathf.Sqrt(dx * dx + dy * dy) / 46.08f;
                Color32 flame = Color32.Lerp(new Color32(232, 96, 24, 255), new Color32(255, 236, 160, 255), Mathf.Clamp01(heat * 1.3f + (Fbm(u, v, 8, 2, seed) - 0.5f) * 0.4f));
                return Tint(flame, 0.95f + grain * 0.1f);
            }

            // The bottom face is the handle's plain end in the face colour.
            if (face == BlockFace.Bottom) return Tint(color, 0.7f + Fbm(u, v, 8, 2, seed + 3) * 0.2f);

            if (v < 45) // The wooden handle.
            {
                // Each strip three columns wide adds up to 0.16 of its own.
                float strip = Hash01(u / 3, 0, seed) * 0.16f;
                return Tint(color, 0.82f + strip + (Fbm(u, v, 16, 2, seed + 7) - 0.5f) * 0.1f + grain * 0.06f);
            }
            // burn rises with the row: noise plus up to about 0.43 from row 45 to 63. Above 0.78
            // it glows, with heat burn - 0.3. For example, noise 0.6 at row 54 gives 0.6 + 0.21 =
            // 0.81: a glowing pixel with heat 0.51.
            float burn = Fbm(u, v, 8, 3, seed + 17) + (v - 45) / 19.0f * 0.45f;
            if (burn > 0.78f) return Glow(burn - 0.3f, u, v, grain, seed);
            return Tint(new Color32(38, 34, 32, 255), 0.85f + grain * 0.2f); // Charred head.
        }

        // A burnt-out torch: cold ash on top, a charred stub on the sides.
        static Color32 BurntTorch(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            if (face == BlockFace.Top) // Cold ash, darkest at its centre.
            {
                // heat is highest at the centre, so the lerp gives pale ash there and dark ash
                // toward the edges.
                float heat = 1f - Dist(u + 0.5f, v + 0.5f, 32, 32) / 46.08f;
                Color32 ash = Color32.Lerp(new Color32(30, 28, 27, 255), new Color32(150, 146, 140, 255), Mathf.Clamp01(heat + (Fbm(u, v, 8, 2, seed) - 0.5f) * 0.5f));
                return Tint(ash, 0.92f + grain * 0.14f);
            }

            if (face == BlockFace.Bottom) return Tint(color, 0.7f + Fbm(u, v, 8, 2, seed + 3) * 0.2f);

            if (v < 45)
            {
                float strip = Hash01(u / 3, 0, seed) * 0.16f;
                Color32 wood = Tint(color, 0.82f + strip + (Fbm(u, v, 16, 2, seed + 7) - 0.5f) * 0.1f + grain * 0.06f);
                // singe rises from 0 around row 33 to 1 at row 45, shifted by up to ±4 rows of
                // noise. It blends the wood toward char by up to 85 percent.
                float singe = Mathf.Clamp01((v - 33 + (Fbm(u, v, 8, 2, seed + 11) - 0.5f) * 8.0f) / 12.0f);
                return Color32.Lerp(wood, new Color32(34, 30, 28, 255), singe * 0.85f);
            }
            float heat0 = Fbm(u, v, 8, 3, seed + 17);
            // Where the fractal noise is over 0.62 the pixel is grey ash. The rest is the charred
            // stub.
            if (heat0 > 0.62f) return Tint(new Color32(122, 118, 112, 255), 0.8f + heat0 * 0.3f); // Grey ash.
            return Tint(new Color32(28, 26, 25, 255), 0.85f + grain * 0.2f); // Charred stub.
        }

        // A tar torch: the same flame on top and bottom, tar-wrapped sides.
        static Color32 TarTorch(Color32 color, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            // Top and bottom are delegated to Torch, which draws the flame only for Top and gives
            // Bottom a plain tinted end.
            if (face == BlockFace.Top || face == BlockFace.Bottom) return Torch(color, x, y, grain, seed, face);

            if (v < 38)
            {
                // The handle, with tar running down it.
                if ((u >= 20 && u <= 26 && v >= 29) || (u >= 44 && u <= 48 && v >= 33))
                {
                    // Tar drips run in columns 20..26 from row 29 and 44..48 from row 33 to the
                    // head. Columns 22 and 45 get a bright streak at 1.7.
                    return Tint(TorchTar, 0.9f + ((u == 22 || u == 45) ? 0.8f : 0.0f));
                }
                float strip = Hash01(u / 3, 0, seed) * 0.16f;
                return Tint(color, 0.82f + strip + (ValueNoise(u, v, 16, 4, seed + 7) - 0.5f) * 0.1f + grain * 0.06f);
            }
            else
            {
                // heat is value noise plus up to about 0.29 toward row 63. Flame appears only on
                // rows 60..63 where heat is over 0.88.
                float heat = ValueNoise(u, v, 8, 4, seed + 17) + (v - 38) / 26.0f * 0.3f;
                if (v >= 60 && heat > 0.88f) return Glow(heat - 0.3f, u, v, grain, seed); // Live flame at the tip.

                // The tar-soaked tow wound in ridges.
                float ripple = Mathf.Repeat(v - 38 + u * 0.18f, 7.0f);
                // ripple repeats every 7 rows, slanted by 0.18 per column. Past the first 1.5 of
                // each period, about one pixel in 13 shows tow.
                if (Hash(u, v, seed + 3) % 13 == 0 && ripple > 1.5f) return Tint(TorchTow, 0.7f + grain * 0.1f); // Tow showing through.
                // centre picks out the wrap around column 22, adding up to 1.3 to the shade there
                // and nothing seven columns away. The first 1.2 of each ripple period is a dark
                // groove.
                float centre = Mathf.Clamp01(1.0f - Mathf.Abs(u - 22.0f) / 7.0f);
                float tone = (ripple < 1.2f ? 0.55f : 0.95f) + centre * 1.3f + (ValueNoise(u, v, 8, 4, seed + 23) - 0.5f) * 0.16f + grain * 0.06f;
                return Tint(TorchTar, tone);
            }
        }

        // A shaft along its length: dark edges and a lit band in the middle.
        static Color32 Shaft(Color32 color, int x, int y, float grain, int seed)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            // Columns 0..3 and 60..63 are dark edges. Rows 30..34 are the lit boss band, and the
            // wear noise is stretched along u as in WheelAxle.
            if (u < 4 || u >= 60) return Tint(color, 0.62f + grain * 0.05f);
            float wear = Fbm(u * 0.1f, v, 4, 2, seed + 3);
            bool boss = Mathf.Abs(v - 32) < 3;
            return Tint(color, (boss ? 1.12f : 0.9f) + (wear - 0.5f) * 0.16f + grain * 0.05f);
        }

        // The angle gear's housing: oak boards in a frame, corner straps, a capped bearing.
        static Color32 AngleGear(Color32 oak, int x, int y, float grain, int seed)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            // Straps come first, then the capped bearing, then a 7-pixel frame, then upright
            // boards, each layer covering the ones after it.
            Color32? corner = CornerStrap(u, v, grain);
            if (corner.HasValue) return corner.Value;
            Color32? bearing = Bearing(u, v, 32, 32, grain, true);
            if (bearing.HasValue) return bearing.Value;
            int towardEdge = Mathf.Min(Mathf.Min(u, Size - 1 - u), Mathf.Min(v, Size - 1 - v));
            if (towardEdge < 7) return Tint(oak, (towardEdge == 0 ? 0.55f : towardEdge == 6 ? 0.7f : 0.92f) + grain * 0.08f);
            return MechBoards(oak, u, v, true, grain, seed);
        }

        // The stamp mill: three stamps seen from above, a stone bed with ore on the sides.
        static Color32 StampMill(Color32 oak, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);
            if (face == BlockFace.Bottom) return MechStoneAt(u, v, seed);

            if (face == BlockFace.Top)
            {
                for (int i = 0; i < 3; i++) // The three stamps' stems.
                {
                    // Stems at columns 16, 32 and 48 on the centre row: 12 by 12 iron squares with
                    // a near-black 10 by 10 inside.
                    int cx = 16 + i * 16;
                    if (Mathf.Abs(u + 0.5f - cx) <= 5.5f && Mathf.Abs(v + 0.5f - 32) <= 5.5f)
                    {
                        return Mathf.Abs(u + 0.5f - cx) <= 4.5f && Mathf.Abs(v + 0.5f - 32) <= 4.5f ? Tint(oak, 0.16f) : Tint(MechIron, 0.8f);
                    }
                }
                // The beam band, rows 23..41, is plain oak. Outside it come a frame 6 pixels wide
                // and darkened boards.
                if (v > 22 && v < 42) return Tint(oak, 0.95f + grain * 0.08f);
                int towardEdge = Mathf.Min(Mathf.Min(u, Size - 1 - u), Mathf.Min(v, Size - 1 - v));
                if (towardEdge < 6) return Tint(oak, (towardEdge == 0 ? 0.55f : 0.85f) + grain * 0.08f);
                return Tint(MechBoards(oak, u, v, false, grain, seed), 0.72f);
            }

            Color32? drive = Bearing(u, v, 32, 32, grain, false);
            if (drive.HasValue) return drive.Value;
            if (v < 16)
            {
                // Crushed ore on rows 13..15, over a stone bed on rows 0..12.
                if (v >= 13) return Tint(MechOre, 0.6f + Fbm(u, v, 2, 1, seed + 3) * 0.5f); // Crushed ore on the bed.
                return MechStoneAt(u, v, seed);
            }
            // The hoop covers rows 50..54.
            if (Mathf.Abs(v - 52) <= 2) return Tint(MechIron, (v == 54 ? 1.1f : 0.85f) + grain * 0.05f); // Hoop.
            if (u < 6 || u >= 58) return Tint(oak, (u == 0 || u == 63 ? 0.55f : 0.9f) + grain * 0.08f);
            if (v >= 58) return Tint(oak, (v == 63 ? 0.55f : 0.9f) + grain * 0.08f);
            return MechBoards(oak, u, v, false, grain, seed);
        }

        // The sawmill: the blade in its slot on top, a bearing in a plank frame on the sides.
        static Color32 Sawmill(Color32 oak, int x, int y, float grain, int seed, BlockFace face)
        {
            int u = Wrap(x, Size);
            int v = Wrap(y, Size);

            if (face == BlockFace.Bottom) return MechBoards(oak, u, v, true, grain, seed);

            if (face == BlockFace.Top)
            {
                // The blade's slot, the steel blade around it, and sawdust on the table.
                if (Mathf.Abs(u - 31.5f) < 2f && v > 6 && v < 58) return Tint(oak, 0.13f);
                // The slot is columns 30..33 from row 7 to 57, and the blade columns 26..37 from
                // row 4 to 60. They are tested in that order, so the slot sits inside the blade.
                if (Mathf.Abs(u - 31.5f) < 6 && v > 3 && v < 61) return Tint(MechSteel, ((Mathf.Abs(u - 31.5f) > 5 || v == 4 || v == 60) ? 0.7f : 1.0f) + grain * 0.06f);
                // Sawdust covers about one pixel in 23 within 20 columns of the centre, in a fixed
                // colour.
                if (Hash01(u, v, seed + 9) < 1.0f / 23.0f && Mathf.Abs(u - 32) < 20) return Sawdust;
                // Passing v and u swapped makes the table's boards run along u, across the slot.
                return MechBoards(oak, v, u, true, grain, seed);
            }

            Color32? drive = Bearing(u, v, 32, 32, grain, false);
            if (drive.HasValue) return drive.Value;
            if (v >= 58) return Tint(oak, (v == 63 ? 0.6f : 0.92f) + grain * 0.08f);
            if (u < 7 || u >= 57) return Tint(oak, (u == 0 || u == 63 ? 0.55f : 0.88f) + grain * 0.08f);
            if (v < 7) return Tint(oak, (v == 0 ? 0.55f : 0.85f) + grain * 0.08f);
            return MechBoards(oak, u, v, true, grain, seed);
        }

        static float Dist(float x, float y, float cx, float cy)
        {
            // Euclidean distance between two points.
            return Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
        }

        // Leaves: two layers of round clumps, gaps between them clear.
        static Color32 Leaves(Color32 color, float x, float y, float grain, int seed)
        {
            // Two Worley layers, the second shifted by half a cell (4 pixels) with its own seed,
            // so the clumps of one fill the gaps of the other.
            Cells near = Worley(x, y, 8, seed);
            Cells far = Worley(x + 4.0f, y + 4.0f, 8, seed + 1);
            // Clump radii of 3.2 to 4.5 are picked per cell. Where both layers cover a pixel, the
            // near layer wins, and it is drawn brighter.
            float nearSize = 3.2f + Hash01(near.Id, 0, seed) * 1.3f;
            float farSize = 3.2f + Hash01(far.Id, 0, seed + 1) * 1.3f;
            bool inNear = near.F1 < nearSize;
            bool inFar = far.F1 < farSize;
            if (!inNear && !inFar)
            {
                // Gaps keep a darkened colour but alpha 0.
                Color32 gap = Tint(color, 0.42f + Fbm(x, y, 16, 2, seed + 2) * 0.15f);
                gap.a = 0;
                return gap;
            }
            Cells leaf = inNear ? near : far;
            float size = inNear ? nearSize : farSize;
            // The shade falls by up to 0.12 from a clump's centre to its edge. Each clump is
            // pulled up to 30 percent toward a fixed green.
            float shade = (inNear ? 0.95f : 0.78f) + Hash01(leaf.Id, 2, seed) * 0.22f + (1.0f - leaf.F1 / size) * 0.12f + grain * 0.06f;
            return Tint(Color32.Lerp(color, new Color32(110, 150, 40, 255), Hash01(leaf.Id, 3, seed) * 0.3f), shade);
        }

        // Cellular noise that tiles over the texture: distances to the nearest and second-nearest point.
        static Cells Worley(float x, float y, int cell, int seed)
        {
            // period is the number of cells across the tile, 8 for 8-pixel cells. Feature points
            // are hashed from the wrapped cell index, so cells on opposite edges share points and
            // the pattern tiles.
            int period = Size / cell;
            int cellX = Mathf.FloorToInt(x / cell);
            int cellY = Mathf.FloorToInt(y / cell);
            // F1 and F2 start at float.MaxValue, so the first of the nine candidates always
            // becomes F1.
            Cells cells = new Cells { F1 = float.MaxValue, F2 = float.MaxValue };
            for (int j = -1; j <= 1; j++)
            {
                for (int i = -1; i <= 1; i++)
                {
                    int gx = cellX + i;
                    int gy = cellY + j;
                    int wx = Wrap(gx, period);
                    int wy = Wrap(gy, period);
                    float px = (gx + Hash01(wx, wy, seed)) * cell;
                    float py = (gy + Hash01(wx, wy, seed + 1)) * cell;
                    float dx = x - px;
                    float dy = y - py;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // When a new nearest point is found, the old nearest moves to F2.
                    if (d < cells.F1)
                    {
                        cells.F2 = cells.F1;
                        cells.F1 = d;
                        // Id is the wrapped cell index, from 0 to period² - 1, so a cell and its
                        // copy across an edge give the same Id.
                        cells.Id = wx + wy * period;
                    }
                    else if (d < cells.F2)
                    {
                        cells.F2 = d;
                    }
                }
            }
            return cells;
        }

        // Smoothed value noise that tiles over the texture.
        static float ValueNoise(float x, float y, int cellX, int cellY, int seed)
        {
            // For example, x = 20 with 8-pixel cells gives fx 2.5, ix 2 and t 0.5, which smooths
            // to 0.5, blending lattice values 2 and 3 equally. The lattice index wraps by Size /
            // cell, so the noise repeats every 64 pixels when the cell size divides 64.
            int periodX = Size / cellX;
            int periodY = Size / cellY;
            float fx = x / cellX;
            float fy = y / cellY;
            int ix = Mathf.FloorToInt(fx);
            int iy = Mathf.FloorToInt(fy);
            // Smooth eases the blend so the result has no creases at lattice lines.
            float tx = Smooth(fx - ix);
            float ty = Smooth(fy - iy);
            int x0 = Wrap(ix, periodX);
            int x1 = Wrap(ix + 1, periodX);
            int y0 = Wrap(iy, periodY);
            int y1 = Wrap(iy + 1, periodY);
            float bottom = Mathf.Lerp(Hash01(x0, y0, seed), Hash01(x1, y0, seed), tx);
            float top = Mathf.Lerp(Hash01(x0, y1, seed), Hash01(x1, y1, seed), tx);
            return Mathf.Lerp(bottom, top, ty);
        }

        // Octaves of value noise, each half the cell size and half the weight of the last.
        static float Fbm(float x, float y, int largestCell, int octaves, int seed)
        {
            float sum = 0.0f;
            float amplitude = 1.0f;
            float total = 0.0f;
            // The loop stops early if the cell size drops below 1, so a large octave count on
            // small cells is cut short.
            for (int cell = largestCell, octave = 0; octave < octaves && cell >= 1; cell /= 2, octave++)
            {
                sum += ValueNoise(x, y, cell, cell, seed + octave * 1013) * amplitude;
                total += amplitude;
                amplitude *= 0.5f;
            }
            // Dividing by the sum of weights keeps the result between 0 and 1. With largestCell 16
            // and 3 octaves, cells 16, 8 and 4 carry weights 1, 0.5 and 0.25, a total of 1.75.
            return sum / total;
        }

        static float Smooth(float t)
        {
            // Smoothstep, 3t² - 2t³: 0 and 1 stay put with zero slope, and 0.25 gives 0.15625.
            return t * t * (3.0f - 2.0f * t);
        }

        static int Wrap(int value, int period)
        {
            // A modulo that is never negative: Wrap(-1, 64) = (-1 + 64) % 64 = 63, while -1 % 64
            // alone is -1. period must not be 0.
            return (value % period + period) % period;
        }

        static float PixelHash(float x, float y, int seed)
        {
            // Floors to the whole pixel and wraps it into the tile, so x and x + 0.5 give the same
            // value and the result repeats every 64 pixels.
            return Hash01(Wrap(Mathf.FloorToInt(x), Size), Wrap(Mathf.FloorToInt(y), Size), seed);
        }

        static float Hash01(int x, int y, int seed)
        {
            // Keeps the low 24 bits and divides by 2^24 - 1, giving a value from 0 to 1 inclusive.
            return (Hash(x, y, seed) & 0xFFFFFFu) / 16777215.0f;
        }

        static uint Hash(int x, int y, int seed)
        {
            // Each input is multiplied by its own fixed constant and the products are combined
            // with XOR. Shift-XOR steps and a further multiply then mix the bits, so neighbouring
            // inputs give unrelated outputs.
            int h = x * -1918454973 ^ y * -669632447 ^ seed * -887442657;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            return (uint)(h ^ (int)((uint)h >> 15));
        }

        static Color32 Tint(Color32 color, float shade)
        {
            // Scales red, green and blue by shade, clamps them to 0..255 and truncates; alpha is
            // kept. For example, 200 at 1.5 gives 300, clamped to 255, and 150 at 0.45 gives 67.
            return new Color32(
                (byte)Mathf.Clamp(color.r * shade, 0.0f, 255.0f),
                (byte)Mathf.Clamp(color.g * shade, 0.0f, 255.0f),
                (byte)Mathf.Clamp(color.b * shade, 0.0f, 255.0f),
                color.a);
        }

        /// <summary>
        /// The result of a Worley lookup: F1 and F2 are the distances to the nearest and
        /// second-nearest feature points, and Id is the nearest point's cell, used by callers as a
        /// hash key.
        /// </summary>
        struct Cells
        {
            public float F1;
            public float F2;
            public int Id;
        }

        #endregion
    }
}
