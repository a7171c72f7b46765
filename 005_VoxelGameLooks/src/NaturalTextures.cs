/*
 * Paints procedural block textures one pixel at a time. The public entry points take an integer
 * pixel position, wrap it to `Period` (or to `Tile` for Spring and the spruce art) and return a
 * `Color32`. `TryGetMaterial` turns a world `BlockPattern` into a `Material`, `Window` picks which
 * of the `Span` windows a block face shows, and `Pixel` sends the wrapped pixel to one painter per
 * material. Each painter builds a brightness factor and a base color from hashed value noise, fBm
 * and Worley cells, then finishes with `Tint` or `Lerp` on the caller's color. Every value comes
 * from integer hashes and fixed seeds, so the same inputs always give the same pixel. Some
 * painters call `Pixel`, `Granite` or `SpruceBark` to get a host rock or rim.
 */
using UnityEngine;
using VoxelGame.Core.World;
namespace VoxelGame.Looks
{
    /// <summary>
    /// Procedural natural block surfaces: continuous fields from integer
    /// noise on wrapping tiles. Each material has <see cref="Span"/> windows
    /// per axis; a block's integer coordinate along each of the face's axes
    /// selects the window it shows.
    /// </summary>
    public static class NaturalTextures
    {
        /// <summary>
        /// The integer value of each member feeds the seed that `Pixel` hands to the painters from
        /// Stone to Slag, so reordering the enum changes those pictures. The painters from Gravel
        /// to Spring use fixed seeds of their own and are not affected.
        /// </summary>
        public enum Material
        {
            Stone,
            CoalSeam,
            MalachiteVein,
            HematiteVein,
            Limestone,
            Clay,
            Dirt,
            Tailings,
            Chippings,
            Slag,
            Gravel,
            Granite,
            Sandstone,
            Shale,
            Gossan,
            MalachiteBloom,
            Peat,
            Snow,
            Spring
        }

        /// <summary>
        /// Top selects the top-face art. Every painter also adds 104729 to its seed for Top, so top
        /// and side faces draw unrelated noise.
        /// </summary>
        public enum Face
        {
            Side,
            Top
        }

        /// <summary>
        /// Side of one window in pixels. Spring and the spruce painters wrap at this size, not at
        /// `Period`, so they repeat inside every window.
        /// </summary>
        public const int Tile = 64;
        /// <summary>
        /// Number of windows per axis that one material cycles through before a picture repeats.
        /// </summary>
        public const int Span = 4;
        /// <summary>Wrap period along U (<see cref="Span"/> stacked tiles).</summary>
        public const int Period = Tile * Span;

        public static readonly Color32 DefaultRock = new Color32(134, 136, 140, 255);
        /// <summary>
        /// Host color that `Pixel` passes to Granite for MalachiteBloom and Spring, in place of its
        /// own rock argument.
        /// </summary>
        public static readonly Color32 GraniteRock = new Color32(178, 164, 156, 255);

        /// <summary>
        /// Most patterns map to the material of the same name, but three do not: Soil paints as
        /// Dirt, Gravel as Tailings, and Pebbles as the Gravel material.
        /// </summary>
        public static bool TryGetMaterial(BlockPattern pattern, out Material material)
        {
            switch (pattern)
            {
                case BlockPattern.Stone:
                    material = Material.Stone;
                    break;
                case BlockPattern.CoalSeam:
                    material = Material.CoalSeam;
                    break;
                case BlockPattern.MalachiteVein:
                    material = Material.MalachiteVein;
                    break;
                case BlockPattern.HematiteVein:
                    material = Material.HematiteVein;
                    break;
                case BlockPattern.Limestone:
                    material = Material.Limestone;
                    break;
                case BlockPattern.Clay:
                    material = Material.Clay;
                    break;
                case BlockPattern.Soil:
                    material = Material.Dirt;
                    break;
                // The world's Gravel pattern paints as Tailings, while Pebbles below paints as the
                // Gravel material.
                case BlockPattern.Gravel:
                    material = Material.Tailings;
                    break;
                case BlockPattern.Chippings:
                    material = Material.Chippings;
                    break;
                case BlockPattern.Slag:
                    material = Material.Slag;
                    break;
                case BlockPattern.Pebbles:
                    material = Material.Gravel;
                    break;
                case BlockPattern.Granite:
                    material = Material.Granite;
                    break;
                case BlockPattern.Sandstone:
                    material = Material.Sandstone;
                    break;
                case BlockPattern.Shale:
                    material = Material.Shale;
                    break;
                case BlockPattern.Gossan:
                    material = Material.Gossan;
                    break;
                case BlockPattern.MalachiteBloom:
                    material = Material.MalachiteBloom;
                    break;
                case BlockPattern.Peat:
                    material = Material.Peat;
                    break;
                case BlockPattern.Snow:
                    material = Material.Snow;
                    break;
                case BlockPattern.Spring:
                    material = Material.Spring;
                    break;
                // An unlisted pattern returns false. Stone is assigned only because an out
                // parameter must be set on every path.
                default:
                    material = Material.Stone;
                    return false;
            }

            return true;
        }

        /// <summary>Chippings and gravel use a single picture.</summary>
        public static bool HasOnePicture(Material material) =>
            material == Material.Chippings || material == Material.Gravel;

        /// <summary>
        /// The (u, v) window of a block face: the integer block coordinate
        /// along each of the face's axes, wrapped into [0, Span); axes running
        /// in the negative direction are mirrored.
        /// </summary>
        public static Vector2Int Window(BlockFace face, BlockPos block)
        {
            // The edge from corner 0 to corner 3 sets u and the edge from corner 0 to corner 1
            // sets v. Each edge's dominant axis decides which block coordinate feeds that half of
            // the window.
            Vector3[] corners = BlockFaces.GetCorners(face);
            return new Vector2Int(
                Index(corners[0], corners[3], block),
                Index(corners[0], corners[1], block));
        }

        /// <summary>Direction codes: 0 = x, 1 = y, 2 = z.</summary>
        private static int Index(Vector3 from, Vector3 to, BlockPos block)
        {
            // The edge vector between two face corners has one component near ±1. A threshold of
            // 0.5 finds that component even if the corners carry small offsets.
            Vector3 d = to - from;
            int axis = Mathf.Abs(d.x) > 0.5f ? 0 : Mathf.Abs(d.y) > 0.5f ? 1 : 2;
            int cell = axis == 0 ? block.X : axis == 1 ? block.Y : block.Z;
            float normalComponent = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
            // A positive edge uses the coordinate as is. A negative edge uses -cell-1, so
            // neighbouring blocks step through the windows in reverse. With Span 4, X = 5 and X =
            // 6 map to 1 and 2 going forward, but to 2 and 1 going backward (Wrap(-6,4) = 2,
            // Wrap(-7,4) = 1).
            return normalComponent > 0f ? Wrap(cell, Span) : Wrap(-cell - 1, Span);
        }

        /// <param name="x">Window u, any integer.</param>
        /// <param name="y">Window v, any integer.</param>
        public static Color32 Pixel(Material material, Face face, int x, int y, Color32 color,
            Color32 rock)
        {
            // Wrapping first lets callers pass any window-scaled integer. All noise below also
            // wraps at `Period`, so pixel 256 matches pixel 0.
            x = Wrap(x, Period);
            y = Wrap(y, Period);
            // The noise is sampled at pixel centres. The painters that take integers later cast
            // back with `(int)`, which returns the same pixel.
            float sx = x + 0.5f;
            float sy = y + 0.5f;
            bool top = face == Face.Top;
            // Example: Clay is member 5, so its side seed is 5 × 7919 = 39595 and its top seed is
            // 144324.
            int seed = (int)material * 7919 + (top ? 104729 : 0);
            switch (material)
            {
                case Material.Stone: return Stone(sx, sy, seed, top, color);
                case Material.CoalSeam: return Coal(sx, sy, seed, top, color);
                case Material.MalachiteVein: return Malachite(sx, sy, seed, top, color, rock);
                case Material.HematiteVein: return Hematite(sx, sy, seed, top, color, rock);
                case Material.Limestone: return Limestone(sx, sy, seed, top, color);
                case Material.Clay: return Clay(sx, sy, seed, top, color);
                case Material.Dirt: return Dirt(sx, sy, seed, top, color);
                case Material.Tailings: return Tailings(sx, sy, seed, top, color);
                case Material.Chippings: return Chippings(sx, sy, seed, color);
                // The painters from here on take the wrapped integer pixel and use fixed seeds of
                // their own. The computed seed and the sample offset are not passed to them.
                case Material.Gravel: return Gravel(x, y, color);
                case Material.Granite: return Granite(x, y, top, color);
                case Material.Sandstone: return Sandstone(x, y, top, color);
                case Material.Shale: return Shale(x, y, top, color);
                case Material.Gossan: return Gossan(x, y, top, color);
                case Material.MalachiteBloom:
                    // MalachiteBloom always grows over granite in `GraniteRock`. The caller's rock
                    // color is not used for it.
                    return MalachiteBloom(x, y, top, color, GraniteRock);
                case Material.Peat: return Peat(x, y, top, color);
                case Material.Snow: return Snow(x, y, top, color);
                // The first pair sets the pool geometry, which Spring wraps at `Tile`. The second
                // pair drives the granite backdrop, which wraps at `Period`. Passing x and y twice
                // keeps the two pairs aligned.
                case Material.Spring: return Spring(x, y, x, y, top, GraniteRock);
                // The default branch catches Slag and any other value.
                default: return Slag(sx, sy, seed, top, color);
            }
        }

        // ---------------- block-specific art ----------------

        public static Color32 GrassTop(int x, int y, Color32 grass)
        {
            // The fixed seed 31337 gives top faces the same grass field as the grass band in
            // `GrassSide`, which also uses 31337.
            x = Wrap(x, Period);
            y = Wrap(y, Period);
            return Grass(x + 0.5f, y + 0.5f, 31337, grass);
        }

        public static Color32 GrassSide(int x, int y, Color32 grass, Color32 dirt)
        {
            x = Wrap(x, Period);
            y = Wrap(y, Period);
            // py counts rows down from the last row of each 64-pixel window: row 63 gives py = 0.
            // Every stacked window therefore starts with its own grass edge.
            int py = Tile - 1 - Wrap(y, Tile);
            float fx = x + 0.5f;

            // Lobed grass top edge hanging over the dirt.
            float lobes = ValueNoise(fx, 0.5f, 8, 8, 4242, Period);
            // Overhang is 5 plus 0 to 6 from the lobes and hash, plus 3 on about 12% of columns.
            // That gives 5 to 14 rows of grass.
            int overhang = 5 + (int)(lobes * 3.5f + Hash01(x, 0, 4243) * 2.5f)
                + (Hash01(x, 0, 4248) > 0.88f ? 3 : 0);
            // The dark transition soil spans 6 to 9 rows below the grass, set by a second u-only
            // noise.
            int dirtBase = overhang + 6 + (int)(ValueNoise(fx, 0.5f, 16, 16, 4244, Period) * 3.5f);

            if (py < overhang)
            {
                // The grass field is read at a v that moves three units per row, so the overhang
                // shows a longer stretch of grass than its height.
                Color32 g = Grass(fx, Tile - 0.5f - py * 3f, 31337, grass);
                float depth = (float)py / overhang;
                // Brightness falls from 1.02 at the edge to about 0.80 at the bottom of the
                // overhang. About 20% of pixels drop a further 0.16. Example: py 5 of an overhang
                // of 10 gives 1.02 − 0.5 × 0.22 = 0.91.
                return Tint(g, 1.02f - depth * 0.22f + (Hash01(x, py, 4245) < 0.2f ? -0.16f : 0f));
            }

            if (py < dirtBase)
            {
                // Dark soil blending down out of the grass into the dirt.
                float k = (float)(py - overhang) / (dirtBase - overhang);
                // The soil moves at most 45% of the way from a fixed dark brown toward the
                // caller's dirt color, so this band stays darker than the soil below.
                Color32 dirtLow = Lerp(new Color32(58, 42, 30, 255), dirt, k * 0.45f);
                float inclusion = Hash01(x, y, 4246);
                // Pale stone inclusions appear in about 4% of pixels, and only below the top
                // quarter of the band.
                if (inclusion > 0.96f && k > 0.25f)
                    return Tint(new Color32(150, 126, 92, 255), 0.85f + inclusion * 0.15f);
                // Stray grass specks appear only in the top 30% of the band, on about 12% of
                // pixels.
                if (k < 0.3f && inclusion < 0.12f)
                    return Tint(grass, 0.6f);
                return Tint(dirtLow,
                    0.86f + (Fbm(fx, y + 0.5f, 8, 2, 4247, Period) - 0.5f) * 0.30f
                    + (inclusion - 0.5f) * 0.12f);
            }

            // The seed 47514 is fixed, so the soil is the same whichever face or material asked
            // for it.
            Color32 soil = Dirt(fx, y + 0.5f, 47514, false, dirt);
            // The first two soil rows ramp in brightness: 0.86 at `dirtBase`, then 0.92, then full
            // soil from `dirtBase` + 2.
            return py >= dirtBase + 2 ? soil : Tint(soil, 0.86f + (py - dirtBase) * 0.06f);
        }

        // ---------------- rock ----------------

        private static Color32 Stone(float x, float y, int seed, bool top, Color32 color)
        {
            // The base relief from `RockShade` is later scaled by the joint bands.
            float shade = RockShade(x, y, seed);

            // Jointing, darkest in the cracks.
            float joints = Joints(x, y, seed + 50);
            // Crack half-width varies from 0.3 to 1.8 px across the face.
            float jointWidth = 0.3f + ValueNoise(x, y, 16, 16, seed + 51, Period) * 1.5f;
            // Inside a crack, brightness runs from 0.48 at its centre to 0.68 at its edge. The
            // next 1.2 px form a darker rim (0.84), and the 1 px after that a lighter lip (1.08).
            if (joints < jointWidth)
                shade *= 0.48f + joints / jointWidth * 0.2f;
            else if (joints < jointWidth + 1.2f)
                shade *= 0.84f;
            else if (joints < jointWidth + 2.2f)
                shade *= 1.08f;

            // Rare pale quartz seam.
            float seam = Line(x, y, seed + 90, at: 60f, wobble: 0.2f, slope: top ? 1f : 0.5f);
            // The seam is visible only where 32-px noise exceeds 0.55, which breaks it into
            // segments.
            if (seam < 0.7f && ValueNoise(x, y, 32, 32, seed + 91, Period) > 0.55f)
            {
                Color32 q = Lerp(color, new Color32(214, 212, 204, 255), 0.6f);
                return Tint(q, 0.95f + Grain(x, y, seed, Period) * 0.10f);
            }

            return Tint(color, shade);
        }

        /// <summary>Rock relief: warped faceted mosaic plus broad noise,
        /// patches and grain.</summary>
        private static float RockShade(float x, float y, int seed)
        {
            // The position is warped by up to ±7 px before the mosaic is sampled, so facet borders
            // wobble. The broad noise below uses the unwarped position.
            float wx = x + (Fbm(x, y, 32, 2, seed + 30, Period) - 0.5f) * 14f;
            float wy = y + (Fbm(x, y, 32, 2, seed + 31, Period) - 0.5f) * 14f;
            // Three facet scales (64, 32 and 16 px) are weighted 0.16, 0.10 and 0.06, so large
            // facets dominate.
            float shade = 0.95f
                + Facet(wx, wy, Tile, seed + 32) * 0.16f
                + Facet(wx, wy, 32, seed + 33) * 0.10f
                + Facet(wx, wy, 16, seed + 34) * 0.06f;
            shade += (Fbm(x, y, 128, 3, seed, Period) - 0.5f) * 0.16f
                + (Fbm(x, y, 8, 2, seed + 7, Period) - 0.5f) * 0.10f
                + Grain(x, y, seed, Period) * 0.08f;

            // A 2-px value noise darkens low cells by 20% and lightens high ones by 10%, giving
            // small blotches.
            float patch = ValueNoise(x, y, 2, 2, seed + 13, Period);
            if (patch < 0.16f) shade *= 0.80f;
            else if (patch > 0.86f) shade *= 1.10f;

            // About 1.5% of pixels get a bright glint.
            if (Hash01((int)x, (int)y, seed + 14) > 0.985f) shade *= 1.16f;
            return shade;
        }

        /// <summary>One faceted-mosaic term: a random tone per Voronoi cell
        /// plus a slope in a random direction across it.</summary>
        private static float Facet(float x, float y, int cell, int seed)
        {
            // `CellPoint` repeats Worley's search with the same seed and the same tie order. The
            // centre it returns is therefore the site whose cell `c.Id` names.
            Cells c = Worley(x, y, cell, seed, Period);
            Vector2 center = CellPoint(x, y, cell, seed, Period);
            // The slope direction is a random angle from 0 to 2π for each cell.
            float a = Hash01(c.Id, 7, seed) * 6.2832f;
            float dot = (x - center.x) * Mathf.Cos(a) + (y - center.y) * Mathf.Sin(a);
            // The cell tone is ±0.4. The slope adds 0.5 for each cell-width of distance from the
            // site along the chosen direction.
            return (Hash01(c.Id, 8, seed) - 0.5f) * 0.8f + dot / cell * 0.5f;
        }

        /// <summary>Distance to the nearest fracture: two warped sets
        /// across u, one across v.</summary>
        private static float Joints(float x, float y, int seed)
        {
            // The value 99 means no joint is near. Callers compare against a few pixels, so 99
            // reads as unbroken rock.
            float d = 99f;
            for (int set = 0; set < 2; set++)
            {
                // Set 0 sits somewhere in [0,128) and set 1 in [128,256), so the two never share a
                // half of the tile.
                float at = (set + Hash01(set, 0, seed)) * (Period / 2f);
                float dip = (Hash01(set, 1, seed) - 0.5f) * 2f;
                // The warp depends only on v, so each joint is a wavy line running along v. The
                // sine term tilts the line by up to ±10 px and completes one cycle per `Period`,
                // so the line still meets itself at the seam.
                float warp = (Fbm(0.5f, y, Tile, 3, seed + set * 11, Period) - 0.5f) * 40f
                    + dip * 10f * Mathf.Sin(y / Period * Mathf.PI * 2f);
                // Shifting by 128 before wrapping to 256 and subtracting 128 afterwards gives a
                // signed offset in [-128,128). The absolute value is the distance to the nearest
                // copy of the line. Example: an offset of 250 wraps to 122 − 128 = −6, a distance
                // of 6.
                float a = Mathf.Abs(WrapF(x - at - warp + 128f, Period) - 128f);
                // The joint only counts where noise is at least 0.55, so each fracture shows as
                // broken segments.
                if (ValueNoise(x, y, 32, Tile, seed + 20 + set, Period) < 0.55f) continue;
                d = Mathf.Min(d, a);
            }
            // A single set runs across v. Its warp depends only on u.
            for (int set = 0; set < 1; set++)
            {
                float at = (set + Hash01(set, 2, seed)) * (Period / 1f);
                float warp = (Fbm(x, 0.5f, Tile, 3, seed + 40 + set * 11, Period) - 0.5f) * 30f;
                float a = Mathf.Abs(WrapF(y - at - warp + 128f, Period) - 128f);
                if (ValueNoise(x, y, Tile, 32, seed + 60 + set, Period) < 0.6f) continue;
                d = Mathf.Min(d, a);
            }
            return d;
        }

        /// <summary>Distance from a warped diagonal line, period accounting
        /// for the slope so the picture tiles perfectly.</summary>
        private static float Line(float x, float y, int seed, float at, float wobble, float slope)
        {
            // The period is scaled by the slope so that moving v by `Period` shifts the coordinate
            // by a whole period. With slope 0.5, v + 256 shifts the coordinate by 128, which
            // equals the period.
            float period = Period * slope;
            float coordinate = x - y * slope;
            // The warp spans ±48 × `wobble` px, so a wobble of 0.2 gives ±9.6 px.
            float warp = (Fbm(x, y, 32, 2, seed, Period) - 0.5f) * 24f * wobble * 4f;
            // This uses the same signed-wrap trick as the joints, but centred on half the
            // slope-scaled period.
            return Mathf.Abs(WrapF(coordinate - at + warp + period * 0.5f, period) - period * 0.5f);
        }

        // ---------------- ores ----------------

        private static Color32 Coal(float x, float y, int seed, bool top, Color32 color)
        {
            float grain = Grain(x, y, seed, Period);
            if (!top)
            {
                // Strata warped along u, with one continuous seam.
                float warp = (Fbm(x, 0.5f, Tile, 2, seed, Period) - 0.5f) * 6f;
                float waved = y + warp;
                // This is the distance to a single seam at v = 150 in every `Period` of the warped
                // v.
                float d = Mathf.Abs(WrapF(waved - 150f + Period / 2f, Period) - Period / 2f);
                // The seam is 2.6 px to each side of its line, with a darker core within 1 px.
                if (d < 2.6f)
                    return Tint(new Color32(84, 84, 88, 255),
                        0.85f + grain * 0.15f + (d < 1f ? -0.12f : 0f));
                // The noise is stretched 128 by 4 along u, so vein streaks run along the strata.
                float vein = ValueNoise(x, waved, 128, 4, seed + 3, Period) * 0.75f
                    + ValueNoise(x, waved, 64, 2, seed + 4, Period) * 0.25f;
                float shade = 0.95f + (Fbm(x, waved, 16, 2, seed + 5, Period) - 0.5f) * 0.30f
                    + grain * 0.14f;
                Color32 c = color;
                // Above 0.7, the color moves toward blue-black, reaching it fully at 0.825. The
                // shade is also recomputed to give vein pixels a sheen.
                if (vein > 0.7f)
                {
                    c = Lerp(color, new Color32(66, 70, 80, 255),
                        Mathf.Clamp01((vein - 0.7f) * 8f));
                    shade = 1f + (vein - 0.7f) * 1.2f + grain * 0.08f;
                }
                // Vertical cleats fall every 16 px along u, within 0.6 px of each multiple. They
                // are visible only where the second noise exceeds 0.58.
                if (Mathf.Abs(WrapF(x + ValueNoise(0.5f, y, 8, 8, seed + 9, Period) * 3f, 16f) - 8f) > 7.4f
                    && ValueNoise(x, y, 8, 16, seed + 10, Period) > 0.58f)
                    shade *= 0.7f;
                // About 0.6% of pixels get a bright fleck.
                if (Hash01((int)x, (int)y, seed + 12) > 0.994f) shade += 0.9f;
                return Tint(c, shade);
            }
            else
            {
                // A separate grain for the top: a blocky mosaic
                // crosscutting the strata.
                float shade = 0.95f + (Fbm(x, y, 32, 3, seed + 5, Period) - 0.5f) * 0.35f
                    + grain * 0.14f;
                // The cleats repeat every 16 px along u and every 32 px along v. Together they
                // form a blocky grid that does not follow the side strata.
                float joints = Mathf.Abs(WrapF(x + ValueNoise(0.5f, y, 8, 8, seed + 9, Period) * 3f, 16f) - 8f);
                float ah = Mathf.Abs(WrapF(y + ValueNoise(x, 0.5f, 8, 8, seed + 19, Period) * 3f, 32f) - 16f);
                if (joints > 7.4f && ValueNoise(x, y, 8, 16, seed + 10, Period) > 0.6f) shade *= 0.7f;
                if (ah > 15.4f && ValueNoise(x, y, 16, 8, seed + 20, Period) > 0.6f) shade *= 0.72f;
                float patch = Fbm(x, y, 32, 2, seed + 30, Period);
                // Fbm patches above 0.66 brighten the surface.
                if (patch > 0.66f) shade += (patch - 0.66f) * 2.4f;
                return Tint(color, shade);
            }
        }

        private static Color32 Malachite(float x, float y, int seed, bool top, Color32 color,
            Color32 rockColor)
        {
            float grain = Grain(x, y, seed, Period);
            // F2 − F1 is near zero on the borders between mottle cells. The value is therefore the
            // distance to a cell edge, and veins grow along those edges.
            Cells mottle = Worley(x, y, 32, seed + 3, Period);
            float centers = mottle.F2 - mottle.F1;
            float compact = Fbm(x, y, Tile, 3, seed + 5, Period);
            // Vein width is zero below 0.36 and grows 10 px per unit above it, capped at 4.
            // Example: compact 0.5 gives 1 + 1.4 = 2.4 px.
            float vein = compact > 0.36f ? 1f + (compact - 0.36f) * 10f : 0f;
            vein = Mathf.Min(vein, 4f);

            // Concentrically banded nodules.
            Cells note = Worley(x, y, 32, seed + 7, Period);
            // Nodule radius is 6 to 13 px. About 40% of cells carry one.
            float strikeRadius = 6f + Hash01(note.Id, 1, seed) * 7f;
            if (Hash01(note.Id, 2, seed) < 0.4f && note.F1 < strikeRadius)
            {
                Vector2 center = CellPoint(x, y, 32, seed + 7, Period);
                // Rings are 1.6 to 3.0 px apart for each nodule, and fbm makes their spacing
                // wander.
                float phase = Frac((note.F1 + (Fbm(x, y, 8, 3, seed + 9, Period) - 0.5f) * 3.2f)
                    / (1.6f + Hash01(note.Id, 3, seed) * 1.4f));
                // The dip term brightens toward −u and +v across each nodule.
                float dip = (-(x - center.x) + (y - center.y)) / strikeRadius * 0.12f;
                float shade = (phase < 0.4f ? 0.80f : 1.04f) + grain * 0.08f
                    + (1f - note.F1 / strikeRadius) * 0.12f + dip;
                // The outermost 0.8 px of a nodule is a dark rim.
                if (note.F1 > strikeRadius - 0.8f) return Tint(color, 0.6f);
                return Tint(color, shade);
            }

            // Patchy veins along the mottle cell edges.
            vein *= 0.35f + ValueNoise(x, y, 8, 8, seed + 17, Period) * 1.1f;
            if (ValueNoise(x, y, 16, 16, seed + 18, Period) < 0.22f) vein = 0f;

            if (centers < vein)
            {
                // Banded concentrations with a dark core.
                float shade = (Frac(centers / 1.6f) < 0.4f ? 0.7f : 1.05f) + grain * 0.08f;
                // Within 0.8 px of the cell edge the vein is dark.
                if (centers < 0.8f) shade = 0.5f;
                return Tint(color, shade);
            }

            // The host is the Stone painter reached through `Pixel` with the rock color in both
            // slots. `(int)` turns the sample centre back into the same pixel.
            Color32 rock = Pixel(Material.Stone, top ? Face.Top : Face.Side, (int)x, (int)y, rockColor, rockColor);
            // A 2-px fringe around a vein darkens the rock. About 10% of the fringe pixels are
            // blue specks.
            if (vein > 0f && centers < vein + 2f)
            {
                if (Hash01((int)x, (int)y, seed + 15) > 0.9f)
                    return Tint(new Color32(44, 78, 168, 255), 0.9f + grain * 0.2f);
                return Tint(rock, 0.7f);
            }

            // Rusty staining of the host rock.
            float hematite = Fbm(x, y, 32, 3, seed + 21, Period);
            // Staining begins at 0.55 and blends at 1.6 per unit above it. The stain is scaled by
            // the rock's red channel, so it keeps the rock's brightness.
            if (hematite > 0.55f)
                rock = Lerp(rock, Tint(new Color32(150, 112, 70, 255), rock.r / 140f),
                    (hematite - 0.55f) * 1.6f);
            return rock;
        }

        private static Color32 Hematite(float x, float y, int seed, bool top, Color32 color,
            Color32 rockColor)
        {
            float grain = Grain(x, y, seed, Period);
            float iron = Fbm(x, y, Tile, 3, seed + 3, Period);

            // Banding where the iron is, stone country elsewhere.
            float wavy = top
                ? y + (Fbm(x, y, 32, 2, seed + 4, Period) - 0.5f) * 40f
                : y + (Fbm(x, 0.5f, Tile, 3, seed + 4, Period) - 0.5f) * 22f
                + (Fbm(x, y, 16, 2, seed + 6, Period) - 0.5f) * 3f;
            // Bands repeat every 16 px on top and every 12 px on sides. Noise shifts the band
            // phase so the band edges wander.
            float phase = wavy / (top ? 16f : 12f) + ValueNoise(x, y, 64, 64, seed + 8, Period) * 0.6f
                + (Fbm(x, wavy, 128, 2, seed + 9, Period) - 0.5f) * 1.5f;
            float band = Frac(phase);
            // Each band number, wrapped to 64, gets its own dark fraction between 0.18 and 0.48 of
            // the band.
            float dark = 0.18f + Hash01(Wrap(Mathf.FloorToInt(phase), Tile), 0, seed + 13) * 0.30f;

            Color32 stone = new Color32(78, 74, 80, 255);
            // Above 0.46 the pixel is iron formation. Below that it is stone host with a faint
            // iron blush.
            if (iron > 0.46f)
            {
                if (band < dark)
                {
                    float shade = 0.9f + grain * 0.2f + (Fbm(x, y, 8, 2, seed + 10, Period) - 0.5f) * 0.3f;
                    if (Hash01((int)x, (int)y, seed + 11) > 0.985f)
                        return Tint(new Color32(196, 196, 204, 255), 0.9f + grain * 0.2f);
                    return Tint(stone, shade);
                }
                // A 0.06-wide dark line follows each dark layer.
                if (band < dark + 0.06f) return Tint(color, 0.6f);
                return Tint(color, 0.9f + grain * 0.14f
                    + (Fbm(x, y, 16, 3, seed + 12, Period) - 0.5f) * 0.3f);
            }
            Color32 rock = Pixel(Material.Stone, top ? Face.Top : Face.Side, (int)x, (int)y, rockColor, rockColor);
            // The blush runs from 30% at iron 0.26 to 80% at 0.46, which is where the banded zone
            // begins. The tint uses the rock's red channel over 128 to follow the rock's
            // brightness.
            float patch = Mathf.Clamp01((iron - 0.26f) / 0.20f);
            return Lerp(rock, Tint(color, rock.r / 128f), 0.3f + patch * 0.5f);
        }

        // ---------------- surface blocks ----------------

        private static Color32 Limestone(float x, float y, int seed, bool top, Color32 color)
        {
            float grain = Grain(x, y, seed, Period);

            // Warped faceted relief.
            float vx = x + (Fbm(x, y, 32, 2, seed + 30, Period) - 0.5f) * 14f;
            float vy = y + (Fbm(x, y, 32, 2, seed + 31, Period) - 0.5f) * 14f;
            float facet = 0.96f + (Fbm(x, y, 64, 3, seed, Period) - 0.5f) * 0.14f
                + (Fbm(x, y, 8, 2, seed + 2, Period) - 0.5f) * 0.07f + grain * 0.06f
                + Facet(vx, vy, 64, seed + 32) * 0.08f
                + Facet(vx, vy, 32, seed + 33) * 0.05f;
            if (!top)
            {
                // Bedding planes along u, lighter just below each parting.
                float warped = y + (Fbm(x, 0.5f, 128, 3, seed + 3, Period) - 0.5f) * 8f;
                // Each plane gives a 1-px parting wherever noise exceeds 0.25. The noise is read
                // at that plane's own v, so each parting has its own gaps. Pixels 0.5 to 2 px on
                // the lower-v side of a plane brighten by 5%.
                foreach (float bed in BeddingPlanes)
                {
                    float d = warped - bed;
                    if (Mathf.Abs(d) < 1f && ValueNoise(x, bed, 64, 64, seed + (int)bed, Period) > 0.25f)
                        return Tint(color, facet * 0.66f);
                    if (d < -0.5f && d > -2f) facet *= 1.05f;
                }
                // A cell size of `Period` along u leaves a single cell, so this term varies only
                // along v. It gives faint horizontal banding.
                facet += (ValueNoise(x, warped, Period, 4, seed + 5, Period) - 0.5f) * 0.05f;

                // A wavy crest line and a vertical fissure.
                float sky = (ValueNoise(x, 0.5f, 2, 2, seed + 6, Period) - 0.5f) * 2.6f
                    + (ValueNoise(x, 0.5f, 4, 4, seed + 16, Period) - 0.5f) * 2.2f;
                // The crest follows the warped v near 152 px.
                float crest = Mathf.Abs(warped - 152f + sky + (Fbm(x, 0.5f, 32, 2, seed + 7, Period) - 0.5f) * 6f);
                if (crest < 0.6f && ValueNoise(x, 0.5f, 64, 64, seed + 8, Period) > 0.3f)
                    return Tint(color, facet * 0.72f);
                // The value is wrapped into [0,256) and then folded with `Period` minus itself,
                // which gives the distance to a fissure near u = 90.
                float plane = Mathf.Abs(WrapF(x - 90f - (Fbm(0.5f, y, 32, 2, seed + 9, Period) - 0.5f) * 10f, Period));
                plane = Mathf.Min(plane, Period - plane);
                if (plane < 0.8f && ValueNoise(x, y, 32, 64, seed + 10, Period) > 0.4f)
                    return Tint(color, facet * 0.70f);
            }

            // Fossils riding on Worley sites: curved shells and round ossicles.
            Cells carrier = Worley(x, y, 32, seed + 11, Period);
            float species = Hash01(carrier.Id, 1, seed);
            // Half of the cells carry a fossil: hash values below 0.25 give a shell and 0.25 to
            // 0.5 give a round ossicle.
            if (species < 0.5f)
            {
                // Fossil size is 2.2 to 4.6 px.
                float size = 2.2f + Hash01(carrier.Id, 2, seed) * 2.4f;
                if (species < 0.25f)
                {
                    float angle = Hash01(carrier.Id, 3, seed) * 6.2832f;
                    Vector2 c = CellPoint(x, y, 32, seed + 11, Period);
                    Vector2 w = new Vector2(x - c.x, y - c.y);
                    float d = w.magnitude;
                    float along = w.x * Mathf.Cos(angle) + w.y * Mathf.Sin(angle);
                    // The shell wall is a ring of the fossil's size, about 1.5 px thick. Only the
                    // part facing the random angle is drawn, so it reads as a curved shell.
                    if (along > -0.4f * size && Mathf.Abs(d - size) < 0.75f)
                        return Tint(color, facet * 0.74f); // shell wall
                    if (along > -0.4f * size && d < size - 0.6f && d > size - 1.8f)
                        return Tint(color, facet * 1.07f); // shell interior
                }
                else if (carrier.F1 < size * 0.6f)
                {
                    if (carrier.F1 < 0.7f) return Tint(color, facet * 0.75f);
                    return Tint(color, carrier.F1 > size * 0.6f - 0.8f ? facet * 0.80f : facet * 1.08f);
                }
            }

            // Scattered dark pits.
            float hash = Hash01((int)x, (int)y, seed + 13);
            // About 0.4% of pixels are dark pits, and about 2% are darkened by 10%.
            if (hash > 0.996f) return Tint(color, facet * 0.6f);
            if (hash < 0.02f) facet *= 0.9f;
            return Tint(color, facet);
        }

        private static Color32 Clay(float x, float y, int seed, bool top, Color32 color)
        {
            float grain = Grain(x, y, seed, Period);
            // The body varies only a little (±6% plus fine detail), so clay reads as smooth.
            float body = 0.96f + (Fbm(x, y, 128, 3, seed, Period) - 0.5f) * 0.12f
                + (Fbm(x, y, 16, 2, seed + 2, Period) - 0.5f) * 0.05f + grain * 0.025f;
            if (!top)
                body += (ValueNoise(x, y, 128, 8, seed + 3, Period) - 0.5f) * 0.05f;

            // Rust mottling.
            Color32 c = color;
            float rust = Fbm(x, y, 32, 3, seed + 5, Period);
            // Rust mottle blends at most 55% toward orange. It reaches that full amount at 0.89.
            if (rust > 0.64f)
                c = Lerp(c, new Color32(170, 120, 78, 255),
                    Mathf.Clamp01((rust - 0.64f) * 4f) * 0.55f);

            // Root traces: dark hairlines with rusty halos.
            if (!top)
            {
                // There are three root lines, one in each third of the u range. Each wavers with a
                // v-only warp of ±9 px.
                for (int p = 0; p < 3; p++)
                {
                    float at = (p + Hash01(p, 0, seed + 7)) * (Period / 3f);
                    float warp = (Fbm(0.5f, y, 16, 3, seed + 8 + p, Period) - 0.5f) * 18f;
                    float d = Mathf.Abs(WrapF(x - at - warp + 128f, Period) - 128f);
                    // Roots are hidden wherever noise falls below 0.55, which breaks them into
                    // segments.
                    if (ValueNoise(x, y, 64, 64, seed + 12 + p, Period) < 0.55f) continue;
                    // The hairline is 0.7 px to each side. The rusty halo fades from 70% to
                    // nothing over 2.6 px.
                    if (d < 0.7f) return Tint(new Color32(96, 92, 88, 255), body);
                    if (d < 2.6f) c = Lerp(c, new Color32(176, 118, 70, 255),
                        (2.6f - d) / 2.6f * 0.7f);
                }
            }

            // About 0.5% of pixels are dark specks.
            if (Hash01((int)x, (int)y, seed + 15) > 0.995f) body *= 0.7f;
            return Tint(c, body);
        }

        private static Color32 Dirt(float x, float y, int seed, bool top, Color32 color)
        {
            float grain = Grain(x, y, seed, Period);
            // The body is centred on zero and shifts the shade by up to ±0.13 below.
            float body = Fbm(x, y, 64, 3, seed, Period) - 0.5f;

            // Scattered burrows filled with paler soil.
            Cells burrow = Worley(x, y, 32, seed + 3, Period);
            // The radius is 1.6 px plus 5 px times the product of two hashes. The product makes
            // small burrows more common than large ones.
            float radius = 1.6f + Hash01(burrow.Id, 1, seed) * Hash01(burrow.Id, 4, seed) * 5f;
            // About 42% of cells hold a burrow.
            if (Hash01(burrow.Id, 2, seed) < 0.42f)
            {
                Vector2 center = CellPoint(x, y, 32, seed + 3, Period);
                float dx = x - center.x;
                float dy = y - center.y;
                // The distance mixes 55% of a rotated-square distance with 45% of the round Worley
                // distance. The result is a blunt, tilted outline.
                float softened = Mathf.Max(Mathf.Abs(dx * 0.8f + dy * 0.6f),
                    Mathf.Abs(-dx * 0.6f + dy * 0.8f)) * 0.55f + burrow.F1 * 0.45f;
                // The fill is one of a range of pale soils. On side faces it brightens toward +v.
                if (softened < radius)
                {
                    float tone = Hash01(burrow.Id, 3, seed);
                    return Tint(Lerp(new Color32(128, 120, 108, 255), new Color32(168, 150, 120, 255), tone),
                        0.86f + (top ? 0f : dy / radius * 0.16f) + grain * 0.10f);
                }
                // A shadow band 1.4 px wide lines only the −v side of a burrow on side faces.
                if (!top && softened < radius + 1.4f && dy < 0f)
                    return Tint(color, 0.62f + body * 0.20f); // walls in shadow
            }

            // Crumbs are 16 px where noise exceeds 0.5 and 8 px elsewhere.
            int grainy = ValueNoise(x, y, 32, 32, seed + 6, Period) > 0.5f ? 16 : 8;
            Cells c = Worley(x, y, grainy, seed + 5, Period);
            float edge = c.F2 - c.F1;
            float shade = 0.92f + body * 0.26f + (Hash01(c.Id, 0, seed) - 0.5f) * 0.12f + grain * 0.14f;
            Vector2 center2 = CellPoint(x, y, grainy, seed + 5, Period);
            // Each crumb brightens toward +v on sides, and toward both +u and +v on top, so it
            // looks rounded.
            shade += ((top ? x - center2.x : 0f) + (y - center2.y)) / grainy * 0.09f;

            // Aggregate crumb edges.
            if (edge < 0.9f && ValueNoise(x, y, 16, 16, seed + 11, Period) > 0.45f)
                shade *= 0.78f;
            else if (edge < 0.9f)
                shade *= 0.92f;
            // The 2-px noise adds small dark blotches.
            if (ValueNoise(x, y, 2, 2, seed + 12, Period) < 0.12f) shade *= 0.85f;

            // Pale root traces on the side faces.
            float root = Mathf.Abs(WrapF(x + (Fbm(0.5f, y, 16, 3, seed + 7, Period) - 0.5f) * 30f - 60f,
                85.333f) - 42.66f);
            if (!top && root < 0.6f && ValueNoise(x, y, 16, 32, seed + 8, Period) > 0.62f)
                return Tint(new Color32(170, 140, 100, 255), 0.9f + grain * 0.1f);

            // About 3.5% of pixels are dark specks.
            if (Hash01((int)x, (int)y, seed + 9) < 0.035f) shade *= 0.66f;
            return Tint(color, shade);
        }

        private static Color32 Grass(float x, float y, int seed, Color32 color)
        {
            // Grass uses no Worley relief, only noise layers and per-pixel hashes. The worn
            // patches below are the one exception.
            float grain = Grain(x, y, seed, Period);
            float mottle = Fbm(x, y, 16, 2, seed + 1, Period);
            float drift = Fbm(x, y, 128, 2, seed + 2, Period) - 0.5f;

            // One per-pixel hash picks straw blades and gaps: values above 0.965 are straw, values
            // below 0.08 are gaps.
            float dead = Hash01((int)x, (int)y, seed + 3);

            // The noise is very fine: cells are 1 by 4 and 4 by 1 px. This gives short streaks in
            // both directions.
            float blend = ValueNoise(x, y, 1, 4, seed + 4, Period) * 0.6f
                + ValueNoise(x, y, 4, 1, seed + 5, Period) * 0.4f;
            float shade = 0.82f + mottle * 0.2f + drift * 0.14f + (blend - 0.5f) * 0.25f
                + grain * 0.10f;

            // Occasional bleached straw blade.
            if (dead > 0.965f) return Tint(Lerp(color, new Color32(190, 176, 104, 255), 0.6f), shade);

            // Dark gaps between blades.
            if (dead < 0.08f) return Tint(color, shade * 0.62f);

            // About 18% of 32-px cells have a worn patch within 2.6 px of their site, with a
            // darker core inside 0.8 px.
            Cells patch = Worley(x, y, 32, seed + 6, Period);
            if (Hash01(patch.Id, 1, seed) < 0.18f && patch.F1 < 2.6f)
            {
                Color32 worn = Lerp(color, new Color32(60, 130, 70, 255), 0.6f);
                return Tint(worn, patch.F1 < 0.8f ? 0.70f : 1.05f);
            }
            return Tint(color, shade);
        }

        // ---------------- feature blocks ----------------

        /// <summary>Granite: biotite, quartz and feldspar grains over a
        /// crystalline relief, cut by joints.</summary>
        private static Color32 Granite(int ix, int iy, bool top, Color32 color)
        {
            // Granite wraps its own input because MalachiteBloom and Spring call it with unwrapped
            // coordinates.
            float x = Wrap(ix, Period) + 0.5f;
            float y = Wrap(iy, Period) + 0.5f;
            // MalachiteBloom repeats this seed, plus 50, to find the same joints. The two must
            // change together.
            int seed = 87109 + (top ? 104729 : 0);
            // Mineral grains are cells of about 4 px.
            Cells grain = Worley(x, y, 4, seed + 1, Period);
            float tone = Hash01(grain.Id, 1, seed);
            float fine = Grain(x, y, seed, Period);
            Color32 grainColor;
            float bias = 0f;
            // Biotite is the 9% of grains darkest in tone, and only within 1.3 px of their site. A
            // fifth of its pixels add +0.5 brightness as glints.
            if (tone < 0.09f && grain.F1 < 1.3f)
            {
                grainColor = new Color32(52, 48, 52, 255); // biotite
                bias = Hash01((int)x, (int)y, seed + 2) > 0.8f ? 0.5f : 0f;
            }
            else if (tone < 0.36f)
                grainColor = Lerp(color, new Color32(146, 146, 152, 255), 0.62f); // quartz
            else if (tone < 0.5f)
                grainColor = Lerp(color, new Color32(236, 232, 226, 255), 0.5f); // feldspar
            else
                grainColor = Tint(color, 0.94f + Hash01(grain.Id, 2, seed) * 0.12f);
            float graining = CrystallineShade(x, y, seed) + bias;
            // Pixels within 0.5 px of a grain border darken by 5%.
            if (grain.F2 - grain.F1 < 0.5f) graining *= 0.95f; // grain boundary
            // Quartz grains get only a third of the fine grain noise, so they look glassy.
            graining += fine * (tone < 0.36f && tone >= 0.09f ? 0.02f : 0.06f);

            // Joints.
            float joints = CrystallineJoints(x, y, seed + 50);
            // Joint widths are 0.3 to 1.7 px, a little narrower than in Stone. The crack, rim and
            // lip bands follow the same pattern.
            float platelets = 0.3f + ValueNoise(x, y, 16, 16, seed + 51, Period) * 1.4f;
            if (joints < platelets) graining *= 0.5f + joints / platelets * 0.2f;
            else if (joints < platelets + 1.2f) graining *= 0.85f;
            else if (joints < platelets + 2.2f) graining *= 1.07f;
            return Tint(grainColor, graining);
        }

        /// <summary>Faceted relief for crystalline rock, without the fine
        /// noise, grain and patches of <see cref="RockShade"/>.</summary>
        private static float CrystallineShade(float x, float y, int seed)
        {
            // This is the same warp and three facet scales as `RockShade`, with slightly lower
            // weights.
            float wx = x + (Fbm(x, y, 32, 2, seed + 30, Period) - 0.5f) * 14f;
            float wy = y + (Fbm(x, y, 32, 2, seed + 31, Period) - 0.5f) * 14f;
            return 0.95f
                + Facet(wx, wy, Tile, seed + 32) * 0.15f
                + Facet(wx, wy, 32, seed + 33) * 0.09f
                + Facet(wx, wy, 16, seed + 34) * 0.05f
                + (Fbm(x, y, 128, 3, seed, Period) - 0.5f) * 0.14f;
        }

        /// <summary>Distance to the nearest joint: two warped sets across u,
        /// one across v, in px.</summary>
        private static float CrystallineJoints(float x, float y, int seed)
        {
            // The layout matches `Joints` but has no sine dip term.
            float d = 99f;
            for (int set = 0; set < 2; set++)
            {
                float at = (set + Hash01(set, 0, seed)) * (Period / 2f);
                float warp = (Fbm(0.5f, y, Tile, 3, seed + set * 11, Period) - 0.5f) * 40f;
                float a = Mathf.Abs(WrapF(x - at - warp + 128f, Period) - 128f);
                if (ValueNoise(x, y, 32, Tile, seed + 20 + set, Period) < 0.55f) continue;
                d = Mathf.Min(d, a);
            }
            // The single v-running set is written out directly. Its position is the set-0 formula
            // from `Joints`: a hash times `Period`.
            float atB = Hash01(0, 2, seed) * Period;
            float warpB = (Fbm(x, 0.5f, Tile, 3, seed + 40, Period) - 0.5f) * 30f;
            float b = Mathf.Abs(WrapF(y - atB - warpB + 128f, Period) - 128f);
            if (ValueNoise(x, y, Tile, 32, seed + 60, Period) >= 0.6f) d = Mathf.Min(d, b);
            return d;
        }

        /// <summary>
        /// Sandstone with beds along u: partings, cross-beds in some beds,
        /// iron staining and pebbles near some partings.
        /// </summary>
        private static Color32 Sandstone(int ix, int iy, bool top, Color32 color)
        {
            float x = Wrap(ix, Period) + 0.5f;
            float y = Wrap(iy, Period) + 0.5f;
            // The sandstone seed is fixed. Only the face offset changes it.
            int seed = 95028 + (top ? 104729 : 0);
            float grain = Grain(x, y, seed, Period);
            float shade = 0.97f + grain * 0.14f
                + (Fbm(x, y, 64, 3, seed + 1, Period) - 0.5f) * 0.10f;
            // About 5% of pixels darken and 3% brighten, as loose sand grains.
            float rim = Hash01((int)x, (int)y, seed + 2);
            if (rim < 0.05f) shade *= 0.86f;
            else if (rim > 0.97f) shade *= 1.08f;
            Color32 block = color;
            // `Frac` of a scaled fbm cuts the surface into contour bands. The darker 35% of each
            // band takes extra stain.
            float fold = Frac(Fbm(x, y, 64, 3, seed + 3, Period) * 9f
                + (Fbm(x, y, 16, 2, seed + 4, Period) - 0.5f) * 0.8f);
            float mottle = Fbm(x, y, 128, 2, seed + 5, Period);
            // Stain appears above 0.6. It is strongest in those darker contour bands.
            if (mottle > 0.6f)
            {
                float stain = Mathf.Clamp01((mottle - 0.6f) * 6f);
                block = Lerp(block, new Color32(184, 118, 72, 255), stain * (0.18f + (fold < 0.35f ? 0.22f : 0f)));
            }
            // Top faces stop here, with only a faint 32-px variation and no beds.
            if (top)
                return Tint(block, shade
                    + (ValueNoise(x, y, 32, 32, seed + 6, Period) - 0.5f) * 0.06f);

            // Bed partings: the nearest plane below and above the warped v.
            float waved = y + (Fbm(x, 0.5f, 128, 3, seed + 7, Period) - 0.5f) * 16f;
            // Each plane gives the distance up from it to the sample and the distance from the
            // sample up to it, both wrapped. Example: at waved 100 the plane at 92 is nearest
            // below (8 px, bed 2) and the plane at 164 is next above (64 px).
            int bed = 0;
            float nearest = 999f;
            float gap = 999f;
            for (int k = 0; k < SandstonePlanes.Length; k++)
            {
                float d = WrapF(waved - SandstonePlanes[k], Period);
                if (d < nearest) { nearest = d; bed = k; }
                gap = Mathf.Min(gap, WrapF(SandstonePlanes[k] - waved, Period));
            }
            // Each parting is hollow or flat along u. The noise is read at the plane's v, so the
            // pattern belongs to the parting.
            float hollows = ValueNoise(x, SandstonePlanes[bed], 32, 32, seed + 9, Period);
            // A hollow parting is 1.6 px deep. A flat one is 0.6 px.
            float half = hollows > 0.45f ? 1.6f : 0.6f;
            float d2 = nearest;
            // Inside a parting, hollow ones darken to 0.66 and flat ones to 0.86.
            if (d2 < half)
                return Tint(block, shade * (hollows > 0.45f ? 0.66f : 0.86f));
            // A hollow parting casts a 1.2-px shadow on the bed above it and lifts a 1.2-px
            // highlight under the next plane.
            if (d2 < half + 1.2f && hollows > 0.45f) shade *= 0.90f;
            if (gap < 1.2f && hollows > 0.45f) shade *= 1.08f;

            // Cross-beds, slanted in some beds.
            int dip = (int)(Hash01(bed, 0, seed) * 9f) - 4;
            // About 60% of beds are slanted, unless their dip came out as 0.
            bool slanted = Hash01(bed, 1, seed) > 0.4f && dip != 0;
            // Over a full `Period` of u, `x * dip / 64` changes by 4 × dip. That is a whole number
            // of the 4-px line spacing, so slanted cross-beds still tile.
            float diag = waved + (slanted ? x * dip / 64f : 0f);
            // The cross-bed lines are 0.9 px wide and repeat every 4 px.
            if (WrapF(diag, 4f) < 0.9f) shade *= slanted ? 0.90f : 0.95f;

            // Iron-stained beds.
            if (Hash01(bed, 2, seed) > 0.82f)
                block = Lerp(block, new Color32(184, 112, 76, 255), 0.35f);

            // Pebbles near some partings.
            if (d2 < 7f && Hash01(bed, 3, seed) > 0.5f)
            {
                // The pebble cells are read in warped coordinates so they follow the bed.
                Cells pebble = Worley(x, waved, 4, seed + 8, Period);
                if (Hash01(pebble.Id, 1, seed) < 0.25f && pebble.F1 < 1.5f)
                    return Tint(Lerp(block, new Color32(120, 110, 100, 255), 0.6f), 0.95f + grain * 0.2f);
            }
            return Tint(block, shade);
        }

        /// <summary>Shale: thin laminae with soft partings, lenses, a
        /// carbonate band, flattened nodules and rust staining; cell
        /// outlines on top faces.</summary>
        private static Color32 Shale(int ix, int iy, bool top, Color32 color)
        {
            float x = Wrap(ix, Period) + 0.5f;
            float y = Wrap(iy, Period) + 0.5f;
            int seed = 102947 + (top ? 104729 : 0);
            float grain = Grain(x, y, seed, Period);
            float shade = 0.96f + grain * 0.05f + (Fbm(x, y, 64, 3, seed + 1, Period) - 0.5f) * 0.10f;
            Color32 block = color;
            if (top)
            {
                shade += (ValueNoise(x, y, 32, 32, seed + 2, Period) - 0.5f) * 0.08f;
                // On top faces, 64-px cells form outlines that are only visible where noise
                // exceeds 0.55. Each outline has a dark centre line and a brighter margin.
                Cells shell = Worley(x, y, 64, seed + 3, Period);
                if (shell.F2 - shell.F1 < 0.8f && ValueNoise(x, y, 32, 32, seed + 4, Period) > 0.55f)
                    shade *= 0.86f;
                else if (shell.F2 - shell.F1 < 1.8f && ValueNoise(x, y, 32, 32, seed + 4, Period) > 0.55f)
                    shade *= 1.04f;
                float topStain = Fbm(x, y, 64, 2, seed + 5, Period);
                // Stain appears above 0.68 and reaches full strength at 1.18.
                if (topStain > 0.68f)
                    block = Lerp(block, new Color32(132, 86, 54, 255), (topStain - 0.68f) * 2f);
                return Tint(block, shade);
            }
            // The warp depends only on u, so all laminae bend together by ±5 px.
            float warped = y + (Fbm(x, 0.5f, 128, 2, seed + 6, Period) - 0.5f) * 10f;
            // Laminae are 2.5 px thick. Example: warped 7.3 gives band 2 and offset 0.8 before the
            // next parting... that is, offset 2.3 within band 2.
            int band = Mathf.FloorToInt(warped / 2.5f);
            float offset = warped - band * 2.5f;
            // Band numbers are wrapped to [0,1024) before hashing. A cell size of 256 along u
            // leaves one cell, so the extra term varies only along v.
            shade *= 0.95f + Hash01(Wrap(band, 1024), 0, seed) * 0.07f
                + (ValueNoise(x, warped, 256, 16, seed + 12, Period) - 0.5f) * 0.12f;
            // Moving x by 53 px for each band gives every lamina its own pattern of soft spots.
            float softness = ValueNoise(x + band * 53f, 0.5f, 32, 32, seed + 7, Period);
            // The first 0.8 px of a lamina is its parting: dark where it is soft, 3% darker
            // elsewhere.
            if (offset < 0.8f && softness > 0.72f) return Tint(block, shade * 0.6f);
            if (offset < 0.8f) shade *= 0.97f;
            // The last 0.8 px brightens by 8% when the next band's parting is soft at that point.
            if (offset > 1.7f && ValueNoise(x + (band + 1) * 53f, 0.5f, 32, 32, seed + 7, Period) > 0.72f)
                shade *= 1.08f;
            // Lenses are grouped in runs of 40 px of warped v.
            int run = Mathf.FloorToInt(warped / 40f);
            for (int k = 0; k < 3; k++)
            {
                // Each of three lens slots appears in about 45% of runs.
                if (Hash01(Wrap(run, 1024), k + 5, seed) >= 0.45f) continue;
                // Lenses sit in thirds of the u range. Each drifts 0.15 px in u for every pixel it
                // climbs, so they run slightly slanted.
                float lens = (k + Hash01(Wrap(run, 1024), k, seed + 8)) * (Period / 3f)
                    + (warped - run * 40f) * 0.15f;
                // This is the signed-wrap distance at period 256, as in `Joints`.
                float sideways = Mathf.Abs(WrapF(x - lens + 128f, 256f) - 128f);
                if (sideways < 0.6f) return Tint(color, shade * 0.62f);
                if (sideways < 1.6f) shade *= 1.05f;
            }
            // The carbonate band covers 7 px of warped v starting at 180.
            if (WrapF(warped - 180f, 256f) < 7f)
                block = Lerp(block, new Color32(146, 144, 136, 255), 0.45f); // carbonate band
            // Nodules use warped coordinates so they follow the laminae.
            Cells diagenesis = Worley(x, warped, 64, seed + 9, Period);
            Vector2 center = CellPoint(x, warped, 64, seed + 9, Period);
            float radius = 6f + Hash01(diagenesis.Id, 1, seed) * 5f;
            float across = (x - center.x) / radius;
            // Dividing by 0.35 of the radius flattens each nodule to an ellipse 0.35 times as tall
            // as it is wide.
            float along = (warped - center.y) / (radius * 0.35f);
            // About 20% of cells hold a nodule. Its upper half, where along exceeds 0.5, is lit.
            if (Hash01(diagenesis.Id, 2, seed) < 0.2f && across * across + along * along < 1f)
                return Tint(Lerp(color, new Color32(104, 80, 62, 255), 0.6f),
                    (along > 0.5f ? 1.10f : 0.92f) + grain * 0.08f);
            // This stain uses the unwarped position, so it ignores the laminae.
            float stain = Fbm(x, y, 64, 2, seed + 10, Period);
            if (stain > 0.7f)
                block = Lerp(block, new Color32(132, 86, 54, 255), (stain - 0.7f) * 2f);
            return Tint(block, shade);
        }

        /// <summary>
        /// Gravel: rounded pebbles in two sizes over a sandy matrix.
        /// </summary>
        private static Color32 Gravel(int ix, int iy, Color32 color)
        {
            // The gravel seed is fixed and does not change between top and side faces.
            float x = Wrap(ix, Period) + 0.5f;
            float y = Wrap(iy, Period) + 0.5f;
            int seed = 79190;
            float grain = Grain(x, y, seed, Period);
            // Large pebbles come from 16-px cells with radius 4.8 to 8 px. 55% of the sites carry
            // one.
            if (TryPebble(x, y, 16, 0.30f, 0.50f, seed + 1, color, grain, 0.55f, out Color32 pebble))
                return pebble;

            // Smaller pebbles in the gaps.
            if (TryPebble(x, y, 8, 0.30f, 0.66f, seed + 2, color, grain, 1f, out Color32 shading))
                return shading;

            // Sandy matrix.
            float speck = Hash01((int)x, (int)y, seed + 3);
            return Tint(Lerp(Tint(color, 0.6f), new Color32(120, 104, 84, 255), 0.4f),
                0.7f + grain * 0.3f + (speck > 0.9f ? 0.25f : 0f));
        }

        /// <summary>One pebble site of a gravel field: an elliptic blob of
        /// radius fraction [minR, maxR] * cell, shaded as a dome lit from
        /// one side, in one of a few stone tones. Returns false outside
        /// every pebble.</summary>
        private static bool TryPebble(float x, float y, int cell, float minR, float maxR, int seed,
            Color32 color, float grain, float share, out Color32 pebble)
        {
            // The out value must be set on every path. It is meaningful only when the method
            // returns true.
            pebble = default;
            Cells site = Worley(x, y, cell, seed, Period);
            // `share` is the fraction of sites that carry a pebble.
            if (Hash01(site.Id, 9, seed) > share) return false;
            Vector2 center = CellPoint(x, y, cell, seed, Period);
            // The radius is `cell` times a hash between `minR` and `maxR`.
            float radius = cell * (minR + Hash01(site.Id, 1, seed) * (maxR - minR));
            // Scale runs from 0.8 to 1.2. Stretching u by the scale and v by its inverse makes the
            // ellipse while keeping its area near that of the circle.
            float scale = 0.8f + Hash01(site.Id, 5, seed) * 0.4f;
            float dx = (x - center.x) / (radius * scale);
            float dy = (y - center.y) / (radius / scale);
            // The squared normalised distance is 1 at the ellipse edge.
            float sphere = dx * dx + dy * dy;
            if (sphere >= 1f) return false;
            // The dome height is 1 at the centre and 0 at the rim.
            float tilt = Mathf.Sqrt(1f - sphere);
            // Light comes from −u and +v.
            float shade = (-dx + dy) * 0.18f + tilt * 0.22f;
            float shading = 0.74f + Hash01(site.Id, 0, seed) * 0.30f + shade + grain * 0.05f;
            // The outer 18% of the dome's squared radius darkens on the side away from the light.
            if (sphere > 0.82f && dx - dy > 0f) shading *= 0.8f; // rim dim
            float stone = Hash01(site.Id, 4, seed);
            // The hash picks the tone: below 0.22 tan, 0.70 to 0.82 pale quartz, above 0.82
            // blue-grey, and the plain base color otherwise.
            Color32 mineral = stone < 0.22f
                ? Lerp(color, new Color32(160, 128, 104, 255), 0.5f) // tan
                : stone > 0.82f
                    ? Lerp(color, new Color32(112, 122, 136, 255), 0.45f) // blue-grey
                    : stone > 0.70f
                        ? Lerp(color, new Color32(196, 190, 178, 255), 0.4f) // pale quartz
                        : color;
            pebble = Tint(mineral, shading);
            return true;
        }

        /// <summary>
        /// Snow: wavy blue-tinted ripples on top faces; layered firn with
        /// occasional grooves on the sides; rare white sparkles.
        /// </summary>
        private static Color32 Snow(int ix, int iy, bool top, Color32 color)
        {
            float x = Wrap(ix, Period) + 0.5f;
            float y = Wrap(iy, Period) + 0.5f;
            // The snow seed is fixed apart from the face offset.
            int seed = 158380 + (top ? 104729 : 0);
            float grain = Grain(x, y, seed, Period);
            Color32 blue = new Color32(176, 196, 224, 255);
            float blueness;
            float shade = 0.98f + grain * 0.03f;
            if (top)
            {
                // Ripples are warped by ±20 px.
                float wavy = (Fbm(x, y, 64, 3, seed + 1, Period) - 0.5f) * 40f;
                // Ripples repeat every 16 px along v + u/4. Over a full `Period` of u this shifts
                // by 64 px, four whole ripples, so the pattern tiles.
                float plate = Mathf.Sin((y + wavy + x * 0.25f) / 16f * Mathf.PI * 2f);
                float melt = Fbm(x, y, 128, 2, seed + 2, Period);
                // Ripple troughs turn blue and crests brighten a little. The melt fbm scales both.
                blueness = Mathf.Max(0f, -plate) * melt * 0.55f;
                shade += Mathf.Max(0f, plate) * melt * 0.03f;
                // Extra blue appears where another fbm exceeds 0.58.
                blueness += Mathf.Max(0f, Fbm(x, y, 64, 3, seed + 3, Period) - 0.58f) * 0.6f;
            }
            else
            {
                float warped = y + (Fbm(x, 0.5f, 128, 2, seed + 4, Period) - 0.5f) * 6f;
                // Side faces get faint blue bands that vary only along v, because a 256-px cell
                // along u leaves a single cell.
                blueness = ValueNoise(x, warped, 256, 8, seed + 5, Period) * 0.22f;
                // A firn groove about 1.1 px tall falls every 128 px of warped v, starting at 70.
                // It is hidden where u-only noise is 0.3 or less.
                if (WrapF(warped - 70f, 128f) < 1.1f
                    && ValueNoise(x, 0.5f, 32, 32, seed + 6, Period) > 0.3f)
                    return Tint(Lerp(color, new Color32(206, 220, 236, 255), 0.6f), 1f); // firn groove
                // `bed` falls from 1 to 0 over each 64-px layer, so grain texture fades toward the
                // top of each layer.
                float bed = 1f - WrapF(warped, 64f) / 64f;
                shade += grain * 0.04f * bed;
            }
            // About 0.6% of pixels are pure white sparkles.
            if (Hash01((int)x, (int)y, seed + 7) > 0.994f)
                return new Color32(255, 255, 255, 255);
            return Tint(Lerp(color, blue, blueness), shade);
        }

        /// <summary>Gossan: red-brown and yellow oxide blotches over a small
        /// cell relief, with dark vesicles and oxide-rich patches.</summary>
        private static Color32 Gossan(int ix, int iy, bool top, Color32 color)
        {
            float x = Wrap(ix, Period) + 0.5f;
            float y = Wrap(iy, Period) + 0.5f;
            // The gossan seed is fixed apart from the face offset.
            int seed = 118785 + (top ? 104729 : 0);
            float grain = Grain(x, y, seed, Period);
            float red = Fbm(x, y, 64, 4, seed + 1, Period);
            float yellow = Fbm(x, y, 32, 3, seed + 2, Period);

            Color32 body = color;
            // The red oxide blends in from 0.52 and is fully on at about 0.85.
            body = Lerp(body, new Color32(122, 54, 32, 255),
                Mathf.Clamp01((red - 0.52f) * 3f));
            // The yellow oxide is capped at 80% strength.
            body = Lerp(body, new Color32(214, 162, 64, 255),
                Mathf.Clamp01((yellow - 0.56f) * 3.5f) * 0.8f);

            // Small relief cells, darker along their edges.
            float shade = 0.95f + grain * 0.14f;
            // Relief comes from 4-px cells.
            Cells irisSite = Worley(x, y, 4, seed + 3, Period);
            Vector2 irisCenter = CellPoint(x, y, 4, seed + 3, Period);
            // Each cell brightens toward +v and gets its own ±0.05 offset.
            shade += (y - irisCenter.y) * 0.03f
                + (Hash01(irisSite.Id, 1, seed) - 0.5f) * 0.10f;
            if (irisSite.F2 - irisSite.F1 < 0.6f) shade *= 0.88f;

            // Dark vesicles in clusters.
            if (Fbm(x, y, 64, 2, seed + 4, Period) > 0.58f)
            {
                Cells maw = Worley(x, y, 8, seed + 5, Period);
                // Inside a cluster, cell borders within 0.9 px are dark brown. 30% of cells also
                // get a black pit 2.4 px across.
                if (maw.F2 - maw.F1 < 0.9f)
                    return Tint(new Color32(72, 44, 28, 255), 0.95f + grain * 0.15f);
                if (Hash01(maw.Id, 1, seed) < 0.3f && maw.F1 < 2.4f)
                    return Tint(new Color32(36, 24, 18, 255), 0.9f + grain * 0.2f);
            }

            // Where fbm exceeds 0.7, oxide-rich patches cover the relief. About 7% of their pixels
            // are pale flecks.
            if (Fbm(x, y, 16, 3, seed + 6, Period) > 0.7f)
            {
                if (Hash01((int)x, (int)y, seed + 8) > 0.93f)
                    return Tint(new Color32(170, 120, 80, 255), 1f);
                return Tint(Lerp(new Color32(74, 42, 28, 255), body, 0.25f),
                    0.95f + grain * 0.12f);
            }
            // Outside those, about 1.5% of pixels are dark cavities.
            if (Hash01((int)x, (int)y, seed + 7) > 0.985f)
                return Tint(new Color32(40, 26, 20, 255), 1f); // vesicle cavity
            return Tint(body, shade);
        }

        /// <summary>Green banded vein bodies over granite, wedging into its
        /// joints, with a paler halo and rusty staining.</summary>
        private static Color32 MalachiteBloom(int ix, int iy, bool top, Color32 green, Color32 granite)
        {
            float x = Wrap(ix, Period) + 0.5f;
            float y = Wrap(iy, Period) + 0.5f;
            // The bloom seed is separate from Granite's.
            int seed = 126704 + (top ? 104729 : 0);
            float grain = Grain(x, y, seed, Period);
            // Granite is passed the raw coordinates and wraps them itself.
            Color32 rock = Granite(ix, iy, top, granite);

            // Vein bodies: warped blobs, also following the granite's joints.
            float wx = x + (Fbm(x, y, 32, 2, seed + 9, Period) - 0.5f) * 24f;
            float body = Fbm(wx, y, 64, 4, seed + 1, Period);
            // This rebuilds Granite's seed plus 50, the value Granite passes to its own joint
            // search. The veins therefore follow the cracks drawn in the host.
            float boundary = CrystallineJoints(x, y, 87109 + (top ? 104729 : 0) + 50);
            // A pocket is 1 on a joint and fades to 0 at 2.2 px from it. Where 32-px noise is 0.3
            // or less it is cut off.
            float pocket = Mathf.Max(0f, 1f - boundary / 2.2f)
                * (ValueNoise(x, y, 32, 32, seed + 3, Period) > 0.3f ? 1f : 0f);
            // A second fbm field at a shifted position adds more vein bodies.
            body = Mathf.Max(body, Fbm(wx + 97f, y + 41f, 32, 3, seed + 11, Period));
            // Blob strength is 0 at body 0.56 and 1 at 0.685. Whichever of blob and pocket is
            // larger decides.
            float strength = Mathf.Max((body - 0.56f) * 8f, pocket);
            if (strength > 0.5f)
            {
                // `Frac` of `body` × 22 cuts the vein into bands. The darker 40% of each band sits
                // at 0.86.
                float shade = (Frac(body * 22f + pocket * 1.5f
                    + (Fbm(x, y, 8, 2, seed + 10, Period) - 0.5f) * 0.6f) < 0.4f
                    ? 0.86f : 1.03f) + grain * 0.08f + Mathf.Clamp01(strength - 1f) * 0.06f;
                // About 2.5% of vein pixels are black specks and about 0.8% are azurite blue.
                if (Hash01((int)x, (int)y, seed + 5) > 0.975f)
                    return Tint(new Color32(28, 30, 30, 255), 1f);
                if (Hash01((int)x, (int)y, seed + 6) > 0.992f)
                    return Tint(new Color32(44, 78, 168, 255), 1f); // azurite
                return Tint(green, shade);
            }

            // Pale green halo around the veins.
            float compact = Mathf.Max((body - 0.46f) * 5f,
                Mathf.Max(0f, 1f - boundary / 6f) * (pocket > 0f ? 0.6f : 0f));
            if (compact > 0f)
                return Lerp(rock, Lerp(green, new Color32(170, 214, 186, 255), 0.45f),
                    Mathf.Clamp01(compact) * 0.6f);
            float hematite = Fbm(x, y, 32, 3, seed + 8, Period);
            if (hematite > 0.6f)
                rock = Lerp(rock, Tint(new Color32(150, 112, 70, 255), rock.r / 160f), (hematite - 0.6f) * 1.5f);
            return rock;
        }

        /// <summary>
        /// Peat: dark mottled mat with bog-iron streaks and thin plant
        /// blades.
        /// </summary>
        private static Color32 Peat(int ix, int iy, bool top, Color32 color)
        {
            float x = Wrap(ix, Period) + 0.5f;
            float y = Wrap(iy, Period) + 0.5f;
            // The peat seed is fixed apart from the face offset.
            int seed = 134623 + (top ? 104729 : 0);
            float grain = Grain(x, y, seed, Period);

            float shade = 0.82f + (Fbm(x, y, 64, 3, seed + 1, Period) - 0.5f) * 0.18f + grain * 0.08f;
            if (!top)
            {
                // Faint horizontal moisture streaks.
                float wet = y + (Fbm(x, 0.5f, 128, 2, seed + 2, Period) - 0.5f) * 10f;
                // A cell size of `Period` along u leaves one cell, so the moisture streaks vary
                // only along v.
                shade *= 0.94f + ValueNoise(x, wet, Period, 16, seed + 3, Period) * 0.12f;
            }

            // Bog-iron streaks.
            Cells cell = Worley(x, y, 64, seed + 4, Period);
            Vector2 center = CellPoint(x, y, 64, seed + 4, Period);
            // On top faces streaks take any angle. On sides they stay within ±0.25 rad of
            // horizontal.
            float tilt = top ? Hash01(cell.Id, 2, seed) * 3.1416f : (Hash01(cell.Id, 2, seed) - 0.5f) * 0.5f;
            // The offset from the site is rotated into the streak's frame: dx runs along the
            // streak and dz across it.
            float dx = (x - center.x) * Mathf.Cos(tilt) + (y - center.y) * Mathf.Sin(tilt);
            float dz = -(x - center.x) * Mathf.Sin(tilt) + (y - center.y) * Mathf.Cos(tilt);
            // About 35% of cells carry a streak 24 px long and 5.2 px wide, with light stripes
            // across it.
            if (Hash01(cell.Id, 1, seed) < 0.35f && Mathf.Abs(dx) < 12f && Mathf.Abs(dz) < 2.6f)
                return Tint(new Color32(44, 30, 22, 255),
                    0.90f + (Frac(dz * 0.8f) < 0.3f ? 0.25f : 0f) + grain * 0.1f);

            // Plant matter: thin blades at two sizes.
            for (int level = 0; level < 2; level++)
            {
                // The 8-px blade level is checked first, so small blades cover larger ones.
                int sx = level == 0 ? 8 : 16;
                Cells plant = Worley(x, y, sx, seed + 10 + level, Period);
                Vector2 c = CellPoint(x, y, sx, seed + 10 + level, Period);
                // Blades take any angle on top faces but stay within ±0.35 rad of horizontal on
                // sides.
                float bladeTilt = top
                    ? Hash01(plant.Id, 1, seed + level) * 3.1416f
                    : (Hash01(plant.Id, 1, seed + level) - 0.5f) * 0.7f;
                // The half-length is 0.5 to 1.1 cell widths. Blades are 1.2 px wide.
                float blade = sx * (0.5f + Hash01(plant.Id, 2, seed + level) * 0.6f);
                float bx = (x - c.x) * Mathf.Cos(bladeTilt) + (y - c.y) * Mathf.Sin(bladeTilt);
                float bz = -(x - c.x) * Mathf.Sin(bladeTilt) + (y - c.y) * Mathf.Cos(bladeTilt);
                if (Mathf.Abs(bx) < blade && Mathf.Abs(bz) < 0.6f)
                {
                    float variant = Hash01(plant.Id, 3, seed + level);
                    // The blade color is fixed light or dark brown for 30% of blades. The rest are
                    // the base color brightened or darkened.
                    Color32 run = variant < 0.1f ? new Color32(132, 106, 72, 255)
                        : variant < 0.3f ? new Color32(126, 76, 44, 255)
                        : variant < 0.7f ? Tint(color, 1.25f) // lit blade
                        : Tint(color, 0.7f); // shaded blade
                    return Tint(run, 0.90f + grain * 0.15f);
                }
            }

            float rust = Fbm(x, y, 32, 2, seed + 5, Period);
            // Where fbm exceeds 0.66 the peat brightens slightly.
            if (rust > 0.66f) shade += (rust - 0.66f) * 0.9f;
            return Tint(color, shade);
        }

        /// <summary>
        /// Spring: granite darkened around a pool; on side faces a dark
        /// opening with a water surface, a rim with moss below, and a
        /// streak running down; on top faces moss patches.
        /// </summary>
        private static Color32 Spring(int ix, int iy, int mx, int my, bool top, Color32 granite)
        {
            // The pool geometry wraps at `Tile`, so one pool sits in each 64-px window. The
            // granite behind it uses the Period-wrapped pair instead.
            float x = Wrap(ix, Tile) + 0.5f;
            float y = Wrap(iy, Tile) + 0.5f;
            int seed = 443464 + (top ? 104729 : 0);
            float grain = Grain(x, y, seed, Tile);
            Color32 rock = Granite(mx, my, top, granite);
            // The pool centre is at (32, 22) px, with a 13-px half-width and a 9-px half-height.
            const float cx = 32f, cy = 22f, rx = 13f, rz = 9f;
            // `reach` is 1 within an ellipse about 12 by 10 px around the pool. It falls to 0 at
            // 1.6 on the normalised scale, which is 32 px out along u.
            float reach = Mathf.Clamp01(1.6f - Mathf.Sqrt(
                (x - cx) * (x - cx) / 400f + (y - cy) * (y - cy) / 300f));
            // Below v = 22, a column about 17 px to each side of the pool centre is also darkened.
            float flow = y < 22f ? Mathf.Clamp01(1.4f - Mathf.Abs(x - cx) / 12f) : 0f;
            // Even far from the pool the darkening is at least 25%.
            float immerse = Mathf.Clamp01(0.25f + Mathf.Max(reach, flow) * 0.75f);
            Color32 backdrop = Lerp(rock, Tint(Lerp(rock, new Color32(70, 80, 92, 255), 0.4f), 0.62f), immerse);

            float shade = 1f;
            Color32 moss = new Color32(70, 104, 54, 255);
            if (top)
            {
                float z = Fbm(x, y, 16, 3, seed + 3, Tile);
                if (z > 0.6f)
                    return Tint(Lerp(backdrop, moss, Mathf.Clamp01((z - 0.6f) * 4f)), shade + grain * 0.1f);
                return Tint(backdrop, shade + (Fbm(x, y, 8, 2, seed + 4, Tile) > 0.66f ? 0.15f : 0f));
            }

            float coordU = (x - cx) / rx;
            // The opening is centred 2 px above the pool centre.
            float coordV = (y - (cy + 2f)) / rz;
            float warp = (Fbm(x, y, 8, 2, seed + 5, Tile) - 0.5f) * 0.35f;
            // Fbm warps the squared radius by ±0.175, which roughens the rim.
            float r = coordU * coordU + coordV * coordV + warp;
            if (r < 1f)
            {
                // Inside the opening, the part below v = 20.5 is water. A bright 1-px surface line
                // sits at 20.5 to 21.5, and the dark cave fills the rest above.
                if (y < cy - 1.5f)
                    return Tint(new Color32(52, 104, 120, 255), 0.85f + (cy - 1.5f - y) * 0.02f + grain * 0.06f);
                if (y < cy - 0.5f)
                    return Tint(new Color32(200, 230, 236, 255), 1f); // water surface
                return Tint(new Color32(14, 14, 16, 255), 1f + (1f - r) * 0.3f);
            }
            // The rim band reaches out to a squared radius of 1.35. Its lower half is 60% moss.
            // Otherwise it is lit above and shaded below.
            if (r < 1.35f)
            {
                if (coordV < 0f && Hash01((int)x, (int)y, seed + 6) < 0.6f)
                    return Tint(moss, 0.85f + grain * 0.2f);
                return Tint(backdrop, coordV > 0f ? 1.2f : 0.7f);
            }

            // Flow streak beneath the pool.
            float plateZ = 5f - (15f - y) * 0.08f;
            float streak = plateZ + (Fbm(0.5f, y, 8, 2, seed + 7, Tile) - 0.5f) * 3f;
            float lateral = Mathf.Abs(x - cx + (Fbm(0.5f, y, 16, 2, seed + 8, Tile) - 0.5f) * 6f);
            // Below v = 16 the streak is pale water with churn.
            if (y < 16f && lateral < streak)
            {
                float churn = ValueNoise(x, y, 2, 8, seed + 9, Tile);
                return Tint(Lerp(backdrop, new Color32(120, 170, 186, 255), 0.5f), 0.9f + churn * 0.35f);
            }
            // A 3-px moss fringe lines the streak up to v = 18.
            if (y < 18f && lateral < streak + 3f && Hash01((int)x, (int)y, seed + 10) < 0.7f)
                return Tint(moss, 0.8f + grain * 0.3f);
            // Tall 2-by-16-px noise adds wet highlights where the darkening exceeds 0.5.
            if (ValueNoise(x, y, 2, 16, seed + 11, Tile) > 0.84f && immerse > 0.5f)
                shade += 0.3f;
            return Tint(backdrop, shade);
        }

        /// <summary>Spruce bark: vertical plates from stretched cells with
        /// dark seams, reddish and grey plates, resin drops and lichen.</summary>
        public static Color32 SpruceBark(int ix, int iy, Color32 bark)
        {
            // The bark wraps at `Tile`.
            float x = Wrap(ix, Tile) + 0.5f;
            float y = Wrap(iy, Tile) + 0.5f;
            int seed = 340517;
            float grain = Grain(x, y, seed, Tile);
            // A v-only bend of ±4 px sways the ribbon noise.
            float bend = (Fbm(0.5f, y, 16, 2, seed + 6, Tile) - 0.5f) * 8f;
            float ribbon = ValueNoise(x + bend, y, 4, 32, seed + 5, Tile);
            // The stretched cells are 8 px wide and 16 px tall. The edge values below are in cell
            // units times 8, not in pixels.
            Cells strip = WorleyStretched(x, y, 8, 16, seed + 1, Tile);
            Vector2 center = CellPointStretched(x, y, 8, 16, seed + 1, Tile);
            float edge = strip.F2 - strip.F1;
            // The offset from the site along v, in units of cell height, shades each plate from
            // one end to the other.
            float nudge = (y - center.y) / 16f;
            float shade = 0.92f + nudge * 0.10f + (Hash01(strip.Id, 1, seed) - 0.5f) * 0.08f
                + (ribbon - 0.5f) * 0.20f + grain * 0.08f;
            // Seams darken toward the −v end of each plate.
            if (edge < 0.3f && nudge < 0.1f) shade *= 0.74f;
            else if (edge < 0.8f && nudge < 0f) shade *= 0.88f;
            Color32 c = Lerp(bark, new Color32(110, 78, 58, 255), 0.25f);
            float tint = Hash01(strip.Id, 2, seed);
            // About 7% of plates turn reddish, away from their lowest fifth. About 18% turn grey.
            if (tint < 0.07f && nudge > -0.2f) c = Lerp(bark, new Color32(150, 90, 62, 255), 0.75f);
            else if (tint < 0.25f) c = Lerp(c, new Color32(124, 118, 110, 255), 0.25f);

            // About 20% of 32-px cells have a resin drop 1.3 px in radius with a bright 0.6-px
            // core.
            Cells blister = Worley(x, y, 32, seed + 3, Tile);
            if (Hash01(blister.Id, 1, seed) < 0.2f && blister.F1 < 1.3f)
                return Tint(new Color32(204, 148, 62, 255),
                    blister.F1 < 0.6f ? 1.2f : 0.95f);
            float patch = Fbm(x, y, 16, 2, seed + 4, Tile);
            // Lichen appears where fbm exceeds 0.72.
            if (patch > 0.72f) c = Lerp(c, new Color32(146, 156, 128, 255), (patch - 0.72f) * 2.2f);
            return Tint(c, shade);
        }

        /// <summary>Spruce cut end: wavering rings around a central pith,
        /// resin specks, and a bark rim at the outer edge.</summary>
        public static Color32 SpruceEnd(int ix, int iy, Color32 wood, Color32 bark)
        {
            // Coordinates are clamped, not wrapped. Pixels outside the tile repeat the nearest
            // edge pixel.
            float x = Mathf.Clamp(ix, 0, Tile - 1) + 0.5f;
            float y = Mathf.Clamp(iy, 0, Tile - 1) + 0.5f;
            int seed = 340524;
            float grain = Grain(x, y, seed, Tile);
            float fx = x - 32f, fy = y - 32f;
            float warp = (Fbm(x, y, 16, 2, seed, Tile) - 0.5f) * 3f;
            // The larger of the two offsets is used as the radius, so the rim follows the square
            // tile edge.
            float r = Mathf.Max(Mathf.Abs(fx), Mathf.Abs(fy)) + warp * 0.4f;
            // Beyond 29.5 px the end shows bark. Passing coordinates times 3 to `SpruceBark` packs
            // the bark pattern three times tighter.
            if (r > 29.5f) return SpruceBark(ix * 3, iy * 3, bark);
            // A 1-px reddish cambium line sits just inside the bark.
            if (r > 28.5f) return Tint(new Color32(150, 96, 66, 255), 0.9f);
            // Rings use the true round distance. They repeat every 2.6 px, and the last 28% of
            // each ring is dark.
            float d = Mathf.Sqrt(fx * fx + fy * fy) + warp;
            float band = Frac(d / 2.6f);
            float shade = 0.94f + grain * 0.05f - (band > 0.72f ? 0.12f : 0f);
            // The pith darkens within 1.4 px of the centre.
            if (d < 1.4f) shade *= 0.8f;
            // About 0.5% of pixels are resin specks.
            if (Hash01((int)x, (int)y, seed + 2) > 0.995f)
                return Tint(new Color32(210, 150, 60, 255), 1f);
            return Tint(wood, shade);
        }

        /// <summary>
        /// Spruce needles: star-shaped sprigs from two cell sizes, lit from
        /// one side and tinted toward their tips; outside the sprigs the
        /// pixel is transparent or a dim speck.
        /// </summary>
        public static Color32 SpruceNeedles(int ix, int iy, Color32 color)
        {
            // Needles wrap at `Tile`.
            float x = Wrap(ix, Tile) + 0.5f;
            float y = Wrap(iy, Tile) + 0.5f;
            int seed = 348436;
            // The transparent result keeps the color's rgb and sets alpha to 0. It is returned
            // directly because `Tint` and `Lerp` always set alpha to 255.
            Color32 clear = new Color32(color.r, color.g, color.b, 0);
            float field = -1f;
            float shade = 0f;
            // The 16-px sprigs are tested first and the first hit wins, so small sprigs only fill
            // the gaps.
            for (int k = 0; k < 2; k++)
            {
                int cell = k == 0 ? 16 : 8;
                Cells sprig = Worley(x, y, cell, seed + k * 17, Tile);
                Vector2 center = CellPoint(x, y, cell, seed + k * 17, Tile);
                // Sprig radius is 0.55 to 0.8 cell widths.
                float radius = cell * (0.55f + Hash01(sprig.Id, 1, seed + k) * 0.25f);
                float angle = Mathf.Atan2(y - center.y, x - center.x);
                // The spine count is 7 to 10. It reaches 11 only when the hash is exactly 1.
                int spines = 7 + (int)(Hash01(sprig.Id, 2, seed + k) * 4f);
                float offset = Hash01(sprig.Id, 3, seed + k) * 6.2832f;
                // `fan` scales the radius between 0.62 and 1 with the angle. This notches the
                // round outline into a star.
                float fan = 0.62f + 0.38f * Mathf.Abs(Mathf.Sin(angle * spines * 0.5f + offset));
                // A value below 1 is inside the sprig: 0 at the centre, 1 at the outline.
                float value = sprig.F1 / (radius * fan);
                if (value >= 1f) continue;
                // Light comes from −u and +v.
                float flurry = (-(x - center.x) + (y - center.y)) / radius * 0.12f;
                shade = 0.82f + flurry + Hash01((int)x, (int)y, seed + 5 + k) * 0.2f
                    + (k == 0 ? 0.06f : 0f);
                field = value;
                break;
            }
            // About 45% of pixels outside every sprig are dim specks. The rest are transparent.
            if (field < 0f)
                return Hash01((int)x, (int)y, seed + 9) < 0.45f
                    ? Tint(color, 0.45f) : clear;
            // Needles move toward blue-green from 0.55 of the radius outward, up to 55%.
            Color32 c = Lerp(color, new Color32(78, 136, 124, 255),
                Mathf.Clamp01((field - 0.55f) * 1.6f) * 0.55f);
            // The inner 18% of the radius is a dark core.
            if (field < 0.18f) c = Tint(color, 0.7f);
            return Tint(c, shade);
        }

        /// <summary>Spruce sapling: a thin trunk and tiers of needles
        /// narrowing upward; transparent elsewhere.</summary>
        public static Color32 SpruceSapling(int x, int y, Color32 color)
        {
            Color32 clear = new Color32(color.r, color.g, color.b, 0);
            // The sapling does not wrap. Anything outside the 64-by-64 tile is transparent.
            if (x < 0 || y < 0 || x >= Tile || y >= Tile) return clear;
            float ex = x + 0.5f - 32f;
            float py = y + 0.5f;
            // The trunk is 3.2 px wide and reaches up to v = 50. Its −u half is shaded.
            if (Mathf.Abs(ex) < 1.6f && py < 50f)
                return Tint(new Color32(98, 70, 50, 255), ex < 0f ? 0.85f : 1f);
            // Above v = 58 there is nothing to draw.
            if (py > 58f) return clear;
            // Tier ranges overlap, and the first tier that contains the row and pixel wins.
            for (int t = 0; t < SaplingTiers.GetLength(0); t++)
            {
                float bottom = SaplingTiers[t, 0], top = SaplingTiers[t, 1], maximum = SaplingTiers[t, 2];
                if (py < bottom || py > top) continue;
                float u = (py - bottom) / (top - bottom);
                // Width shrinks linearly up each tier. Every tier but the last keeps 0.6 px at its
                // top, so only the last comes to a point.
                float halfWidth = maximum * (1f - u) + (t == 3 ? 0f : 0.6f);
                // The underside of a tier curves up away from the trunk. Example: the first tier
                // with half-width 24 at 12 px from the trunk gives amplitude 1.5, so the tier
                // starts at v = 7 there instead of 6.
                float amplitude = Mathf.Abs(ex) / Mathf.Max(1f, maximum) * 3f;
                if (py - bottom < amplitude - 0.5f || Mathf.Abs(ex) > halfWidth) continue;
                // About half of the pixels within 1.2 px of a tier's edge are transparent, which
                // makes the edge ragged.
                if (halfWidth - Mathf.Abs(ex) < 1.2f && Hash01(x, y, 445) < 0.5f)
                    return clear;
                // Needles are sampled at twice the coordinate, so the pattern is finer than the
                // sapling.
                Color32 denser = SpruceNeedles(x * 2, y * 2, color);
                // Transparent needle pixels inside a tier are filled with a dark shade.
                if (denser.a == 0) denser = Tint(color, 0.6f);
                return Tint(denser, 0.85f + u * 0.2f);
            }
            return clear;
        }

        // ---------------- loose and industrial ----------------

        private static Color32 Tailings(float x, float y, int seed, bool top, Color32 color)
        {
            // The tailings use the seed passed in from `Pixel`, so top and side faces differ.
            float grain = Grain(x, y, seed, Period);
            float clump = Fbm(x, y, Tile, 3, seed + 1, Period);
            // Clumps darken by 0.5 per unit of fbm above 0.55.
            float shade = 0.96f + grain * 0.22f - Mathf.Max(0f, clump - 0.55f) * 0.5f;
            if (!top)
                shade += (ValueNoise(x, y, Period, 3, seed + 2, Period) - 0.5f) * 0.08f;

            // Scattered mineral flecks.
            float fleck = Hash01((int)x, (int)y, seed + 3);
            if (fleck < 0.06f) return Tint(new Color32(84, 82, 80, 255), shade);
            if (fleck > 0.955f) return Tint(new Color32(196, 192, 180, 255), shade);
            if (fleck > 0.94f) return Tint(new Color32(102, 146, 116, 255), shade);
            if (fleck > 0.932f) return Tint(new Color32(150, 96, 64, 255), shade);
            return Tint(color, shade);
        }

        private static Color32 Chippings(float x, float y, int seed, Color32 color)
        {
            float grain = Grain(x, y, seed, Period);
            // Chips are 16 px where noise exceeds 0.6 and 8 px elsewhere.
            int size = ValueNoise(x, y, 32, 32, seed + 5, Period) > 0.6f ? 16 : 8;
            // The seed includes the size, so the two chip sizes come from unrelated site fields.
            Cells chip = Worley(x, y, size, seed + 1 + size, Period);
            Vector2 center = CellPoint(x, y, size, seed + 1 + size, Period);
            float slopeX = (Hash01(chip.Id, 1, seed) - 0.5f) * 0.36f / size;
            // Subtracting 0.3 instead of 0.5 leans the chip slopes toward +v, so most chips
            // brighten in that direction.
            float slopeY = (Hash01(chip.Id, 2, seed) - 0.3f) * 0.36f / size;
            float edge = chip.F2 - chip.F1;
            // Within 1.4 px of a chip border the pixel is gap.
            if (edge < 1.4f)
            {
                // Fines in the gaps between chips.
                Cells fines = Worley(x, y, 4, seed + 3, Period);
                // About 30% of 4-px fines cells show as mid-grey grains in the gaps.
                if (Hash01(fines.Id, 1, seed) < 0.3f && fines.F2 - fines.F1 > 0.9f)
                    return Tint(color, 0.6f + Hash01(fines.Id, 2, seed) * 0.2f + grain * 0.08f);
                // The rest of the gap is darkest at the border, 0.32, and lightens toward the
                // chip.
                return Tint(color, 0.32f + edge * 0.14f);
            }

            // Flat chip faces, each tilted its own way.
            float shade = 0.84f + Hash01(chip.Id, 0, seed) * 0.24f
                + Mathf.Clamp((x - center.x) * slopeX + (y - center.y) * slopeY, -0.16f, 0.16f)
                + grain * 0.07f;
            // Within 2.4 px of the border each chip gets a bevel, either lit or shaded.
            if (edge < 2.4f)
                shade *= Hash01(chip.Id, 3, seed) < 0.5f ? 1.1f : 0.88f;
            // About 20% of chips take a paler stone tone.
            Color32 tone = Hash01(chip.Id, 4, seed) < 0.2f
                ? Lerp(color, new Color32(170, 160, 140, 255), 0.5f)
                : color;
            return Tint(tone, shade);
        }

        private static Color32 Slag(float x, float y, int seed, bool top, Color32 color)
        {
            // Slag uses the seed passed in from `Pixel`.
            float grain = Grain(x, y, seed, Period);

            // Gas bubbles, lit on one side.
            Cells bubble = Worley(x, y, 16, seed + 1, Period);
            Vector2 center = CellPoint(x, y, 16, seed + 1, Period);
            // Bubble radius is 1.4 to 4.6 px. About 45% of 16-px cells hold one.
            float radius = 1.4f + Hash01(bubble.Id, 1, seed) * 3.2f;
            if (Hash01(bubble.Id, 2, seed) < 0.45f && bubble.F1 < radius)
            {
                float dx = x - center.x;
                float dy = y - center.y;
                // `lit` grows toward +u and −v. Above 0.45 the bubble shows a bright highlight and
                // elsewhere a dark hollow. Only the hollow gets grain.
                float lit = (dx - dy) / radius;
                return Tint(color, lit > 0.45f ? 1.35f : 0.35f + grain * 0.05f);
            }

            // Warped flow ripples.
            float warp = Fbm(x, y, 32, 2, seed + 3, Period) * 30f;
            // Top faces warp along u and side faces along v.
            float flow = top
                ? Fbm(x + warp, y, Tile, 3, seed + 4, Period)
                : Fbm(x, y + warp, Tile, 3, seed + 4, Period);
            // Six ripple cycles span the 0-to-1 range of the fbm.
            float ripple = Mathf.Sin(flow * 6f * 2f * Mathf.PI);
            // The top of each crest gets an extra 0.12.
            float shade = 0.92f + ripple * 0.08f + (ripple > 0.85f ? 0.12f : 0f) + grain * 0.06f;

            // Glassy sheen with an occasional bluish tint.
            float sheen = Fbm(x, y, 32, 2, seed + 6, Period);
            Color32 c = color;
            // Glassy sheen brightens above 0.66. Part of it takes a blue-violet tint where a
            // second fbm exceeds 0.66.
            if (sheen > 0.66f)
            {
                shade += (sheen - 0.66f) * 2f;
                float iridescence = Fbm(x, y, Tile, 2, seed + 7, Period);
                if (iridescence > 0.66f)
                    c = Lerp(c, new Color32(66, 64, 104, 255), (iridescence - 0.66f) * 3f);
            }
            return Tint(c, shade);
        }

        // ---------------- worley / noise kit ----------------

        /// <summary>First- and second-nearest jittered site distances,
        /// searching the +-1 cells (wrapping at the period).</summary>
        private static Cells Worley(float x, float y, int cell, int seed, int period = NaturalTextures.Period)
        {
            // `cell` must divide the period. Otherwise the last column of cells is cut short and
            // the seam shows. Every call here uses powers of two that divide 64 or 256.
            int cells = period / cell;
            int ci = Mathf.FloorToInt(x / cell);
            int cj = Mathf.FloorToInt(y / cell);
            Cells c = new Cells { F1 = float.MaxValue, F2 = float.MaxValue };
            // The 3×3 block of cells around the sample is searched, one jittered site per cell.
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                {
                    int ni = ci + i;
                    int nj = cj + j;
                    // Only the hash uses wrapped indices. The site position keeps the unwrapped
                    // index, so distances stay continuous across the tile seam.
                    int wi = Wrap(ni, cells);
                    int wj = Wrap(nj, cells);
                    // Each site sits at a hashed offset inside its cell.
                    float dx = x - (ni + Hash01(wi, wj, seed)) * cell;
                    float dy = y - (nj + Hash01(wi, wj, seed + 1)) * cell;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // A new nearest site moves the old nearest to second place.
                    if (d < c.F1)
                    {
                        c.F2 = c.F1;
                        c.F1 = d;
                        // The Id is unique for each wrapped cell, in [0, cells²), and stays the
                        // same across the seam. Painters hash it to give each cell its traits.
                        c.Id = wi + wj * cells;
                    }
                    else if (d < c.F2)
                    {
                        c.F2 = d;
                    }
                }
            return c;
        }

        /// <summary>Position of the nearest site.</summary>
        private static Vector2 CellPoint(float x, float y, int cell, int seed,
            int period = NaturalTextures.Period)
        {
            // This mirrors `Worley` step for step, so the site it returns is the one `Worley`
            // reports as F1.
            int cells = period / cell;
            int ci = Mathf.FloorToInt(x / cell);
            int cj = Mathf.FloorToInt(y / cell);
            float best = float.MaxValue;
            Vector2 point = default;
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                {
                    int ni = ci + i;
                    int nj = cj + j;
                    int wi = Wrap(ni, cells);
                    int wj = Wrap(nj, cells);
                    float px = (ni + Hash01(wi, wj, seed)) * cell;
                    float py = (nj + Hash01(wi, wj, seed + 1)) * cell;
                    // Squared distance is enough to pick the nearest site.
                    float d2 = (x - px) * (x - px) + (y - py) * (y - py);
                    if (d2 < best)
                    {
                        best = d2;
                        // The returned position is unwrapped and can lie outside [0, period). Only
                        // the offset from the sample is used.
                        point = new Vector2(px, py);
                    }
                }
            return point;
        }

        /// <summary>
        /// F1 and F2 are the distances to the nearest and second-nearest sites, so F2 − F1 is near
        /// zero on cell borders. Id names the nearest cell.
        /// </summary>
        private struct Cells
        {
            public float F1;
            public float F2;
            public int Id;
        }

        /// <summary>
        /// Worley over a rectangular grid of cellX by cellY cells, with
        /// distances measured in cell units.
        /// </summary>
        private static Cells WorleyStretched(float x, float y, int cellX, int cellY, int seed, int period)
        {
            // Cell counts are kept separately for each axis, so `cellX` and `cellY` must both
            // divide the period.
            int cx = period / cellX;
            int cy = period / cellY;
            int gx = Mathf.FloorToInt(x / cellX);
            int gy = Mathf.FloorToInt(y / cellY);
            Cells c = new Cells { F1 = float.MaxValue, F2 = float.MaxValue };
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                {
                    int ni = gx + i;
                    int nj = gy + j;
                    int wi = Wrap(ni, cx);
                    int wj = Wrap(nj, cy);
                    // Distances are measured in cell units times 8, so an 8-by-16 px cell is round
                    // in these units. One unit is one eighth of a cell.
                    float dx = (x / cellX - (ni + Hash01(wi, wj, seed))) * 8f;
                    float dy = (y / cellY - (nj + Hash01(wi, wj, seed + 1))) * 8f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d < c.F1)
                    {
                        c.F2 = c.F1;
                        c.F1 = d;
                        // The Id is unique for each wrapped cell of the rectangular grid.
                        c.Id = wi + wj * cx;
                    }
                    else if (d < c.F2)
                    {
                        c.F2 = d;
                    }
                }
            return c;
        }

        /// <summary>Position of the nearest site of the stretched grid.</summary>
        private static Vector2 CellPointStretched(float x, float y, int cellX, int cellY, int seed, int period)
        {
            int cx = period / cellX;
            int cy = period / cellY;
            int gx = Mathf.FloorToInt(x / cellX);
            int gy = Mathf.FloorToInt(y / cellY);
            float best = float.MaxValue;
            Vector2 point = default;
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                {
                    int ni = gx + i;
                    int nj = gy + j;
                    int wi = Wrap(ni, cx);
                    int wj = Wrap(nj, cy);
                    // The position is returned in pixels. The search measures in cell units so
                    // that it picks the same site as `WorleyStretched`.
                    float px = (ni + Hash01(wi, wj, seed)) * cellX;
                    float py = (nj + Hash01(wi, wj, seed + 1)) * cellY;
                    float dx = (x - px) / cellX;
                    float dy = (y - py) / cellY;
                    float d2 = dx * dx + dy * dy;
                    if (d2 < best)
                    {
                        best = d2;
                        point = new Vector2(px, py);
                    }
                }
            return point;
        }

        /// <summary>Smoothly interpolated hashed values on a wrapping
        /// grid (whose cell sizes divide the period).</summary>
        private static float ValueNoise(float x, float y, int cellX, int cellY, int seed,
            int period = NaturalTextures.Period)
        {
            // A cell size equal to the period leaves one cell. The two hashed columns then
            // coincide and the value varies only along the other axis.
            int cellsX = period / cellX;
            int cellsY = period / cellY;
            float fx = x / cellX;
            float fy = y / cellY;
            int i0 = Mathf.FloorToInt(fx);
            int j0 = Mathf.FloorToInt(fy);
            // Smoothstep gives zero slope at cell corners, so no creases show.
            float tx = Smooth(fx - i0);
            float ty = Smooth(fy - j0);
            // The lattice indices wrap so that the last column blends back into the first.
            int ia = Wrap(i0, cellsX);
            int ib = Wrap(i0 + 1, cellsX);
            int ja = Wrap(j0, cellsY);
            int jb = Wrap(j0 + 1, cellsY);
            float a = Mathf.Lerp(Hash01(ia, ja, seed), Hash01(ib, ja, seed), tx);
            float b = Mathf.Lerp(Hash01(ia, jb, seed), Hash01(ib, jb, seed), tx);
            // The result is a blend of hashes, so it stays within [0,1].
            return Mathf.Lerp(a, b, ty);
        }

        /// <summary>Octaves of ValueNoise halving from largestCell, each at
        /// half the weight, normalized by the total weight.</summary>
        private static float Fbm(float x, float y, int largestCell, int octaves, int seed,
            int period = NaturalTextures.Period)
        {
            // Example: a largest cell of 8 with three octaves sums cells 8, 4 and 2 at weights 1,
            // 0.5 and 0.25. Dividing by 1.75 keeps the result in [0,1].
            float sum = 0f;
            float amplitude = 1f;
            float total = 0f;
            int cell = largestCell;
            // The loop also stops when the cell falls below 1 px, so asking for too many octaves
            // cannot divide by zero.
            for (int o = 0; o < octaves && cell >= 1; o++, cell /= 2)
            {
                // Each octave adds 1013 to the seed so the layers are unrelated.
                sum += ValueNoise(x, y, cell, cell, seed + o * 1013, period) * amplitude;
                total += amplitude;
                amplitude *= 0.5f;
            }
            return sum / total;
        }

        /// <summary>
        /// Per-pixel noise, centred so it lies between −0.5 and +0.5.
        /// </summary>
        private static float Grain(float x, float y, int seed, int period = NaturalTextures.Period) =>
            Hash01(Wrap((int)Mathf.Floor(x), period), Wrap((int)Mathf.Floor(y), period), seed + 101) - 0.5f;

        /// <summary>
        /// Smoothstep: 0 at 0, 1 at 1, 0.5 at 0.5.
        /// </summary>
        private static float Smooth(float t) => t * t * (3f - 2f * t);
        private static float Frac(float v) => v - Mathf.Floor(v);
        /// <summary>
        /// The remainder is never negative: Wrap(-6, 4) is 2, where C#'s % would give −2.
        /// </summary>
        private static int Wrap(int v, int p) => ((v % p) + p) % p;
        /// <summary>
        /// The float version of `Wrap`. The result lies in [0, p) for any sign of v.
        /// </summary>
        private static float WrapF(float v, float p) => v - Mathf.Floor(v / p) * p;

        /// <summary>
        /// Deterministic hash of the integer cell in [0, 1], from the low
        /// 24 bits of <see cref="Hash"/>.
        /// </summary>
        private static float Hash01(int x, int y, int seed) =>
            (Hash(x, y, seed) & 0xFFFFFF) / 16777215f;

        /// <summary>
        /// Every picture depends on this mixing, so any change to it changes all textures.
        /// </summary>
        private static uint Hash(int x, int y, int seed)
        {
            // `unchecked` lets the multiplications wrap on overflow instead of throwing in a
            // checked build.
            unchecked
            {
                // The three inputs are mixed with wrapping multiplies and xor. The shifts that
                // follow spread high bits into the low bits that `Hash01` keeps.
                int h = x * -1918454973 ^ y * -669632447 ^ seed * -887442657;
                int m = (h ^ (int)((uint)h >> 13)) * 1540483477;
                return (uint)(m ^ (int)((uint)m >> 15));
            }
        }

        /// <summary>Brighten or darken a color, clamping at the limits.</summary>
        private static Color32 Tint(Color32 c, float s) =>
            new Color32(
                (byte)Mathf.Clamp(c.r * s, 0f, 255f),
                (byte)Mathf.Clamp(c.g * s, 0f, 255f),
                (byte)Mathf.Clamp(c.b * s, 0f, 255f), 255);

        /// <summary>
        /// `t` is clamped, so callers may pass an unbounded weight. The byte cast truncates: r from
        /// 100 to 200 at t = 0.25 gives 125.
        /// </summary>
        private static Color32 Lerp(Color32 a, Color32 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color32(
                (byte)(a.r + (b.r - a.r) * t),
                (byte)(a.g + (b.g - a.g) * t),
                (byte)(a.b + (b.b - a.b) * t), 255);
        }
        /// <summary>
        /// The v positions of the limestone bedding planes inside one `Period`.
        /// </summary>
        private static readonly float[] BeddingPlanes = { 28f, 112f, 186f };
        /// <summary>
        /// The v positions of the sandstone partings. They must lie in [0, `Period`) for the
        /// wrapped distances in `Sandstone` to work.
        /// </summary>
        private static readonly float[] SandstonePlanes = { 6f, 58f, 92f, 164f, 214f };
        /// <summary>
        /// Each row holds bottom row, top row and maximum half-width in pixels. The `t == 3` test
        /// in `SpruceSapling` marks the last row as the pointed tip.
        /// </summary>
        private static readonly float[,] SaplingTiers =
        {
            { 6f, 24f, 24f }, { 18f, 35f, 19f }, { 29f, 46f, 14f }, { 40f, 58f, 9f }
        };
    }
}
