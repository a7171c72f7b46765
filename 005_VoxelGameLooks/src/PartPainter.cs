/*
 * Computes a deterministic procedural texture colour for one pixel of a voxel part from its
 * material and surface coordinates. Pixel picks a base palette colour per material and scales it
 * through Shade, drawing variation from Hash (integer scrambling), Noise (smoothed value noise) or
 * OreLumps (a cellular lump pattern). Grain-like materials read the floored along/across
 * coordinates, while most others read u/v. Edge darkens or highlights pixels near a face border,
 * and height drives soot on brick types. PortMark is a separate overlay that returns a frame
 * colour or null, so a caller can draw a port outline over a painted face.
 */
using UnityEngine;

namespace VoxelGame.Looks;
public static class PartPainter
{
    public const int PortMarkWidth = 3;
    /// <summary>
    /// MouthFrom and MouthTo bound a square window in u/v, inclusive at both ends, 24 units wide on
    /// each axis.
    /// </summary>
    public const int MouthFrom = 20;
    public const int MouthTo = 44;
    public static readonly Color32 PortOrange = new(224, 122, 46, 255);
    public static readonly Color32 PortCyan = new(64, 208, 224, 255);
    public static readonly Color32 PortBlue = new(58, 128, 214, 255);
    /// <summary>
    /// Returns null outside the mouth square and also inside it once the pixel is PortMarkWidth or
    /// more from every side, so only a 3-unit frame is coloured. Example: u=22, v=30 gives side
    /// distances 2, 22, 10 and 14; the minimum of 2 is below 3, so the pixel is marked. At u=v=30
    /// the minimum is 10, so it returns null. Pixels with edge below 1 are drawn at 0.72
    /// brightness.
    /// </summary>
    public static Color32? PortMark(Color32 port, float u, float v, float edge)
    {
        if (u < MouthFrom || u > MouthTo || v < MouthFrom || v > MouthTo) return null;
        if (Mathf.Min(Mathf.Min(u - MouthFrom, MouthTo - u), Mathf.Min(v - MouthFrom, MouthTo - v)) >= PortMarkWidth) return null;
        return Shade(port, edge < 1f ? 0.72f : 1f);
    }
    /// <summary>
    /// u, v and height default to 0, so materials that read them need them passed in. With height 0
    /// the soot terms clamp to 0. Smaller edge values mean closer to the face border: below 1 is
    /// the darkest band, and 1 to 2 is a secondary band that some metals brighten as a bevel.
    /// </summary>
    public static Color32 Pixel(PartMaterial material, float along, float across, bool endGrain, float edge, float u = 0f, float v = 0f, float height = 0f)
    {
        int alongPx = Mathf.FloorToInt(along);
        int acrossPx = Mathf.FloorToInt(across);
        // Shared rim factor (0.62, 0.86 or 1) used by the oak, granite and clay cases. The metal
        // cases use their own edge ramps instead.
        float rim = edge < 1f ? 0.62f : edge < 2f ? 0.86f : 1f;
        switch (material)
        {
            case PartMaterial.Oak:
            case PartMaterial.OakDark:
            {
                Color32 wood = material == PartMaterial.Oak ? Oak : OakDark;
                if (endGrain)
                {
                    // End grain gets cosine ring bands, giving a factor between 0.76 and 0.96
                    // before the extra 0.9 and rim.
                    float rings = 0.86f + 0.1f * Mathf.Cos((alongPx * 0.9f + acrossPx * 0.7f) * 1.3f);
                    return Shade(wood, rings * 0.9f * rim);
                }
                // Noise returns values in [-1, 1). The along axis is sampled at 0.06 against 0.7
                // across, so features stretch along the grain into streaks. The combined factor
                // spans roughly 0.73 to 1.07.
                float grain = 0.9f + 0.12f * Noise(acrossPx * 0.7f, alongPx * 0.06f, 3) + 0.05f * Noise(acrossPx * 2f, alongPx * 0.5f, 5);
                // Hash is taken per 19-by-9 block, and about 1 block in 23 gets a knot. The knot
                // covers only along offsets 7 to 9 within that block, drawn at 0.72.
                bool knot = Hash(alongPx / 19, acrossPx / 9, 7) % 23 == 0 && alongPx % 19 > 6 && alongPx % 19 < 10;
                return Shade(wood, grain * rim * (knot ? 0.72f : 1f));
            }
            case PartMaterial.Granite:
            {
                // Hash is taken per 2x2 pixel block, so speckles are two pixels wide.
                int h = Hash(alongPx / 2, acrossPx / 2, 11);
                // Base shade runs from 0.84 to 1.005, since h % 100 is at most 99 and 99/600 =
                // 0.165.
                float shade = 0.84f + h % 100 / 600f;
                // Multiples of 13 become dark flecks first, then remaining multiples of 11 become
                // bright flecks. A hash divisible by both is therefore dark.
                if (h % 13 == 0) shade = 0.55f;
                else if (h % 11 == 0) shade = 1.12f;
                return Shade(Granite, shade * rim);
            }
            case PartMaterial.Iron:
            {
                float sheen = 0.92f + 0.08f * Noise(alongPx * 0.3f, acrossPx * 0.3f, 13);
                // Rivets sit in a band 2 to 4 edge units in from the border, on diagonals where
                // along+across is a multiple of 9, and are brightened to 1.45.
                bool rivet = edge > 2f && edge < 4f && (alongPx + acrossPx) % 9 == 0;
                return Shade(Iron, (rivet ? 1.45f : sheen) * (edge < 1f ? 0.7f : edge < 2f ? 1.15f : 1f));
            }
            case PartMaterial.Ore:
                // Ore ignores edge and u/v and builds its lumps from the grain pixel coordinates.
                return OreLumps(alongPx, acrossPx);
            case PartMaterial.Copper:
            {
                float sheen = 0.9f + 0.1f * Mathf.Sin(alongPx * 0.4f + acrossPx * 0.15f);
                // About 1 in 17 of the 3x3 blocks takes the green Verdigris colour instead of
                // Copper. The sine sheen and edge ramp apply to both.
                return Shade(Hash(alongPx / 3, acrossPx / 3, 21) % 17 == 0 ? Verdigris : Copper, sheen * (edge < 1f ? 0.7f : edge < 2f ? 1.12f : 1f));
            }
            case PartMaterial.Water:
            {
                float wave = Mathf.Sin(acrossPx * 0.9f + Mathf.Sin(alongPx * 0.12f) * 1.5f);
                // About 1 in 61 of the 2x1 cells returns a fixed pale glint, unshaded. Water never
                // uses edge.
                if (Hash(alongPx / 2, acrossPx, 31) % 61 == 0) return new Color32(176, 206, 226, 255);
                return Shade(Water, 0.96f + 0.07f * wave);
            }
            case PartMaterial.Tailings:
            {
                int h = Hash(alongPx, acrossPx, 23);
                // About 1 in 23 pixels takes the Concentrate colour, so tailings carry scattered
                // green grains.
                return Shade(h % 23 == 0 ? Concentrate : Tailings, 0.78f + h % 100 / 450f);
            }
            case PartMaterial.Concentrate:
            {
                int h = Hash(alongPx, acrossPx, 29);
                return Shade(h % 5 == 0 ? new Color32(84, 176, 118, 255) : Concentrate, 0.85f + h % 100 / 500f);
            }
            case PartMaterial.Coal:
                // Coal varies per 3x3 u/v block, with shade from 0.7 to about 1.25.
                return Shade(Coal, 0.7f + Hash(Mathf.FloorToInt(u / 3f), Mathf.FloorToInt(v / 3f), 93) % 100 / 180f);
            case PartMaterial.FirebrickLightSoot:
                // The soot variants call Pixel again as the plain brick type with height scaled
                // down, which delays soot onset. Firebrick soot starts at 40, so here it starts
                // near height 72.7 (40/0.55). For BrickLightSoot it starts near 60 (36/0.6).
                return Pixel(PartMaterial.Firebrick, along, across, endGrain, edge, u, v, height * 0.55f);
            case PartMaterial.BrickLightSoot:
                return Pixel(PartMaterial.Brick, along, across, endGrain, edge, u, v, height * 0.6f);
            case PartMaterial.Sandstone:
            {
                // Alternate 3-unit rows of v are dimmed to 0.94, which gives horizontal bedding
                // bands.
                float band = Mathf.FloorToInt(v / 3f) % 2 == 0 ? 1f : 0.94f;
                return Shade(Sandstone, band * (0.9f + Hash(Mathf.FloorToInt(u), Mathf.FloorToInt(v), 103) % 100 / 600f) * (edge < 1f ? 0.75f : 1f));
            }
            case PartMaterial.Bar:
                // Every fourth across column is brightened by 0.18, a ridge pattern.
                return Shade(Bar, (0.9f + (acrossPx % 4 == 0 ? 0.18f : 0f)) * (edge < 1f ? 0.7f : 1f));
            case PartMaterial.Steel:
                // Shading follows a cosine with a 16-unit period across the part, ranging from
                // 0.65 to 1.15.
                return Shade(Steel, (0.9f + 0.25f * Mathf.Cos(across % 16f / 16f * Mathf.PI * 2f)) * (edge < 1f ? 0.7f : 1f));
            case PartMaterial.Plate:
                // Alternating 6-unit stripes in u shade at 0.92 and 0.97.
                return Shade(Plate, (0.92f + Mathf.FloorToInt(u / 6f) % 2 * 0.05f) * (edge < 1f ? 0.7f : edge < 2f ? 1.2f : 1f));
            case PartMaterial.Bloom:
            {
                int h = Hash(Mathf.FloorToInt(u / 2f), Mathf.FloorToInt(v / 2f), 97);
                // About 1 in 6 of the 2x2 blocks is a dark pit, returned unshaded.
                if (h % 6 == 0) return BloomPit;
                return Shade(Bloom, 0.85f + h % 100 / 400f);
            }
            case PartMaterial.Coke:
            {
                int h = Hash(Mathf.FloorToInt(u / 2f), Mathf.FloorToInt(v / 2f), 101);
                // Cracks are tested before pores, so hashes divisible by both 5 and 4 become
                // glowing cracks.
                if (h % 5 == 0) return CokeCrack;
                if (h % 4 == 0) return CokePore;
                return Shade(CokeGrey, 0.85f + h % 100 / 400f);
            }
            case PartMaterial.Firebrick:
            {
                // Running-bond layout: rows are 8 units tall and bricks 16 long, and odd rows
                // shift by 8 so joints stagger. Example: u=8, v=9 gives row 1 and run 16, which is
                // a joint. u=8, v=1 gives row 0 and run 8, which is brick face.
                int row = Mathf.FloorToInt(v / 8f);
                float run = u + (row % 2 == 1 ? 8f : 0f);
                // The first hash gives each whole brick a tone, and the second adds fine per-pixel
                // grain.
                float shade = Mathf.FloorToInt(v) % 8 == 0 || Mathf.FloorToInt(run) % 16 == 0
                    ? 0.72f
                    : 0.9f + Hash(Mathf.FloorToInt(run / 16f), row, 53) % 100 / 700f + Hash(Mathf.FloorToInt(u), Mathf.FloorToInt(v), 59) % 100 / 1500f;
                // Soot is 0 up to height 40 and reaches 1 at 124. It is squared, so darkening
                // starts slowly. At height 82 soot is 0.5 and the shade factor is 1 - 0.6*0.25 =
                // 0.85; at 124 and above it bottoms out at 0.4.
                float soot = Mathf.Clamp01((height - 40f) / 84f);
                shade *= 1f - 0.6f * soot * soot;
                return Shade(Firebrick, shade * (edge < 1f ? 0.75f : 1f));
            }
            case PartMaterial.Clay:
                return Shade(Clay, (0.88f + Hash(Mathf.FloorToInt(u / 2f), Mathf.FloorToInt(v / 2f), 47) % 100 / 500f) * rim);
            case PartMaterial.Leather:
            {
                // Every third v row is darkened to 0.7 as a stitch line.
                bool stitch = Mathf.FloorToInt(v) % 3 == 0;
                return Shade(Leather, (stitch ? 0.7f : 1f) * (0.92f + Hash(Mathf.FloorToInt(u), Mathf.FloorToInt(v), 43) % 100 / 800f));
            }
            case PartMaterial.Glow:
                return Shade(Glow, 0.85f + Hash(Mathf.FloorToInt(u / 2f), Mathf.FloorToInt(v / 2f), 41) % 100 / 400f);
            case PartMaterial.Brick:
            {
                int row = Mathf.FloorToInt(v / 8f);
                float run = u + (row % 2 == 1 ? 8f : 0f);
                bool joint = Mathf.FloorToInt(v) % 8 == 0 || Mathf.FloorToInt(run) % 16 == 0;
                float shade = joint
                    ? 0.66f
                    : 0.88f + Hash(Mathf.FloorToInt(run / 16f), row, 61) % 100 / 600f + Hash(Mathf.FloorToInt(u), Mathf.FloorToInt(v), 67) % 100 / 1500f;
                // Brick soots over a shorter span, from height 36 to 64, with at most a 50%
                // darkening.
                float soot = Mathf.Clamp01((height - 36f) / 28f);
                shade *= 1f - 0.5f * soot * soot;
                // Joints switch to the lighter BrickJoint colour rather than only darkening the
                // brick colour.
                return Shade(joint ? BrickJoint : Brick, shade * (edge < 1f ? 0.75f : 1f));
            }
            case PartMaterial.CopperIngot:
                return Shade(CopperIngot, (0.92f + 0.14f * Mathf.Sin(u * 0.6f + v * 0.2f)) * (edge < 1f ? 0.7f : edge < 2f ? 1.2f : 1f));
            case PartMaterial.RawCopper:
            {
                int h = Hash(Mathf.FloorToInt(u / 4f), Mathf.FloorToInt(v / 4f), 71);
                // Within each 4x4 cell, hash bit 0 opens a vertical gap line at u%4==0 and bit 1
                // opens a horizontal one at v%4==0. Cells are therefore bounded irregularly.
                bool gap = (Mathf.FloorToInt(u) % 4 == 0 && (h & 1) == 0) || (Mathf.FloorToInt(v) % 4 == 0 && (h & 2) == 0);
                if (gap) return BlisterGap;
                return Shade(h % 9 == 0 ? Patina : Blister, 0.8f + h % 100 / 350f);
            }
            case PartMaterial.Masonry:
            {
                // Masonry uses 10-unit rows with the same 16-unit staggered bricks.
                int row = Mathf.FloorToInt(v / 10f);
                float run = u + (row % 2 == 1 ? 8f : 0f);
                float shade = Mathf.FloorToInt(v) % 10 == 0 || Mathf.FloorToInt(run) % 16 == 0
                    ? 0.68f
                    : 0.86f + Hash(Mathf.FloorToInt(run / 16f), row, 81) % 100 / 500f + Hash(Mathf.FloorToInt(u / 2f), Mathf.FloorToInt(v / 2f), 83) % 100 / 1200f;
                // Above height 230 the stone darkens linearly, not squared, reaching 45% darker at
                // 320. At 275 the factor is 1 - 0.45*0.5 = 0.775.
                shade *= 1f - 0.45f * Mathf.Clamp01((height - 230f) / 90f);
                return Shade(Masonry, shade * (edge < 1f ? 0.75f : 1f));
            }
            case PartMaterial.Limestone:
            {
                int row = Mathf.FloorToInt(v / 10f);
                float run = u + (row % 2 == 1 ? 8f : 0f);
                float shade = Mathf.FloorToInt(v) % 10 == 0 || Mathf.FloorToInt(run) % 16 == 0
                    ? 0.72f
                    : 0.88f + Hash(Mathf.FloorToInt(run / 16f), row, 107) % 100 / 600f;
                int streak = Mathf.FloorToInt(u / 3f);
                // About 1 in 5 of the 3-unit columns carries a dust streak. The second hash breaks
                // each streak into 24-unit segments, and those where it is a multiple of 3 stay
                // clean.
                bool dusty = Hash(streak, 0, 109) % 5 == 0 && Hash(streak, Mathf.FloorToInt(v / 24f), 113) % 3 != 0;
                return Shade(dusty ? LimeDust : Limestone, shade * (edge < 1f ? 0.75f : 1f));
            }
            case PartMaterial.Cement:
            {
                int h = Hash(Mathf.FloorToInt(u / 3f), Mathf.FloorToInt(v / 3f), 127);
                // About 1 in 6 of the 3x3 blocks is a flat darker fleck, unshaded.
                if (h % 6 == 0) return CementDark;
                return Shade(Cement, 0.85f + h % 100 / 400f);
            }
            case PartMaterial.CastIron:
            {
                float sheen = 0.86f + 0.06f * Mathf.Sin(u * 0.9f) * Mathf.Sin(v * 0.7f);
                // Rivets sit in a band 1.5 to 3 edge units in from the border, on diagonals where
                // u+v is a multiple of 7.
                bool rivet = edge > 1.5f && edge < 3f && (Mathf.FloorToInt(u) + Mathf.FloorToInt(v)) % 7 == 0;
                return Shade(CastIron, (rivet ? 1.5f : sheen) * (edge < 1f ? 0.7f : edge < 2f ? 1.15f : 1f));
            }
            case PartMaterial.Brass:
                // Across is used unfloored here, so the cosine banding is smooth rather than
                // stepped.
                return Shade(Brass, (0.9f + 0.14f * Mathf.Cos(across * 0.8f)) * (edge < 1f ? 0.7f : 1f));
            case PartMaterial.BoilerPlate:
            {
                bool seamU = Mathf.FloorToInt(u) % 16 == 0;
                bool seamV = Mathf.FloorToInt(v) % 16 == 0;
                // Seams run every 16 units in both u and v, with a rivet every 4 units along each
                // seam. Rivets return the fixed Rivet colour, ignoring edge.
                if ((seamU && Mathf.FloorToInt(v) % 4 == 2) || (seamV && Mathf.FloorToInt(u) % 4 == 2)) return Rivet;
                return Shade(BoilerPlate, (seamU || seamV ? 0.8f : 0.95f + 0.05f * Mathf.Sin(u * 0.3f)) * (edge < 1f ? 0.7f : 1f));
            }
            case PartMaterial.Strainer:
            {
                // Holes appear only more than 3 edge units from the border. Each open 4x4 cell has
                // a 3x3 hole inside a 1-unit frame, and open cells alternate in a checkerboard.
                bool hole = edge > 3f && Mathf.FloorToInt(u) % 4 != 0 && Mathf.FloorToInt(v) % 4 != 0
                    && (Mathf.FloorToInt(u / 4f) + Mathf.FloorToInt(v / 4f)) % 2 == 0;
                if (hole) return StrainerHole;
                return Shade(Brass, edge < 1f ? 0.7f : 0.95f);
            }
            case PartMaterial.CurbStone:
            {
                int row = Mathf.FloorToInt(v / 10f);
                float run = u + (row % 2 == 1 ? 8f : 0f);
                bool joint = Mathf.FloorToInt(v) % 10 == 0 || Mathf.FloorToInt(run) % 16 == 0;
                // Tone comes from a fixed formula per brick, not from Hash. It ranges from 0 to
                // 10, so the shade runs from 0.86 to 1.06.
                int tone = (Mathf.FloorToInt(run / 16f) * 37 + row * 17) % 11;
                return Shade(CurbStone, (joint ? 0.66f : 0.86f + tone / 50f) * (edge < 1f ? 0.75f : 1f));
            }
            case PartMaterial.Shingle:
            {
                // Shingle courses are 4 units across and shingles 6 units along. Alternate courses
                // shift by 3 so the joints stagger. Edge is ignored.
                bool joint = Mathf.FloorToInt(across) % 4 == 0 || Mathf.FloorToInt(along + Mathf.FloorToInt(across / 4f) % 2 * 3) % 6 == 0;
                int tone = (Mathf.FloorToInt(along / 6f) * 13 + Mathf.FloorToInt(across / 4f) * 7) % 9;
                return Shade(Shingle, joint ? 0.62f : 0.88f + tone / 45f);
            }
            case PartMaterial.Rope:
                // Stripes where u + 2v steps through multiples of 4 form diagonal twists.
                return Shade(Rope, Mathf.FloorToInt(u + v * 2f) % 4 == 0 ? 0.74f : 0.98f);
            case PartMaterial.Depth:
                return Depth;
            case PartMaterial.FreshLeaves:
                return Leaves(u, v, FreshLight, FreshDark);
            case PartMaterial.WiltingLeaves:
                return Leaves(u, v, WiltingLight, WiltingDark);
            case PartMaterial.DryLitter:
                return Leaves(u, v, LitterLight, LitterDark);
            case PartMaterial.Wicker:
            {
                bool over = (Mathf.FloorToInt(u / 3f) + Mathf.FloorToInt(v / 3f)) % 2 == 0;
                return Shade(Wicker, (over ? 1f : 0.78f) * (edge < 1f ? 0.7f : 1f));
            }
            case PartMaterial.Log:
            {
                if (endGrain)
                {
                    // Rings are drawn around the centre of each 28x12 u/v tile, as a cosine of the
                    // distance from that centre.
                    float radius = Mathf.Sqrt((u % 28f - 14f) * (u % 28f - 14f) + (v % 12f - 6f) * (v % 12f - 6f));
                    return Shade(LogEnd, 0.85f + 0.12f * Mathf.Cos(radius * 1.6f));
                }
                // Log sides reuse the oak side-grain pattern. Oak reads only along and across, so
                // u/v are not forwarded.
                return Pixel(PartMaterial.Oak, along, across, false, edge);
            }
            case PartMaterial.Bark:
                return Shade(Bark, 0.8f + (Mathf.FloorToInt(u) * 7 + Mathf.FloorToInt(v / 3f) * 13) % 11 / 40f);
            case PartMaterial.Sawdust:
                return Shade(Sawdust, 0.85f + (Mathf.FloorToInt(u) * 31 + Mathf.FloorToInt(v) * 17) % 13 / 60f);
            case PartMaterial.Mortar:
            {
                int h = Hash(Mathf.FloorToInt(u), Mathf.FloorToInt(v), 131);
                float wave = 0.96f + 0.05f * Mathf.Sin((u + v) * 0.35f);
                return Shade(h % 9 == 0 ? MortarGrain : Mortar, wave * (0.94f + h % 100 / 900f));
            }
            case PartMaterial.Lime:
                return Shade(Lime, 0.9f + Hash(Mathf.FloorToInt(u / 2f), Mathf.FloorToInt(v / 2f), 139) % 100 / 800f);
            case PartMaterial.RawBrick:
            case PartMaterial.FiredBrick:
            {
                // Small 8x4 bricks, with alternate rows offset by 4. Joints drop to 0.55, and each
                // brick gets one of five tones between 0.92 and about 1.05.
                bool joint = Mathf.FloorToInt(v) % 4 == 0 || Mathf.FloorToInt(u + Mathf.FloorToInt(v / 4f) % 2 * 4) % 8 == 0;
                return Shade(material == PartMaterial.RawBrick ? RawBrick : FiredBrick,
                    joint ? 0.55f : 0.92f + (Mathf.FloorToInt(u / 8f) * 7 + Mathf.FloorToInt(v / 4f) * 3) % 5 / 30f);
            }
            case PartMaterial.Glass:
                return Shade(Glass, (edge < 1f ? 0.75f : 1f) * (0.95f + 0.1f * Mathf.Sin(u + v)));
            case PartMaterial.Beam:
                // A beam is the oak pixel, end grain included, brightened by 1.18 with clamping in
                // Shade.
                return Shade(Pixel(PartMaterial.Oak, along, across, endGrain, edge), 1.18f);
            case PartMaterial.Panel:
            {
                bool groove = Mathf.FloorToInt(u) % 8 == 0;
                // A groove falls every 8 units of u, and each 8-unit board gets a tone from 0.95
                // to 1.05.
                return Shade(Panel, groove ? 0.6f : 0.95f + Mathf.FloorToInt(u / 8f) * 7 % 5 / 40f);
            }
            case PartMaterial.Shavings:
                return Shade(Shavings, 0.82f + (Mathf.FloorToInt(u) * 19 + Mathf.FloorToInt(v) * 29) % 11 / 50f);
            case PartMaterial.RoughStone:
            {
                int tone = (Mathf.FloorToInt(u / 3f) * 41 + Mathf.FloorToInt(v / 3f) * 23) % 19;
                // Tone runs from 0 to 18, and tones below 3 (about 3 in 19 blocks) become flat
                // crack colour.
                if (tone < 3) return RoughCrack;
                return Shade(RoughStone, 0.8f + tone / 60f);
            }
            case PartMaterial.DressedStone:
            {
                bool joint = Mathf.FloorToInt(u) % 16 == 0 || Mathf.FloorToInt(v) % 16 == 0;
                bool tooled = Mathf.FloorToInt(u + v) % 3 == 0;
                return Shade(DressedStone, (joint ? 0.7f : tooled ? 0.94f : 1f) * (edge < 1f ? 0.75f : 1f));
            }
            case PartMaterial.Chippings:
                return Shade(Chippings, 0.75f + (Mathf.FloorToInt(u) * 37 + Mathf.FloorToInt(v) * 11) % 13 / 40f);
            case PartMaterial.Sand:
                return Shade(Sand, 0.85f + Hash(Mathf.FloorToInt(u), Mathf.FloorToInt(v), 87) % 100 / 450f);
            case PartMaterial.PigIron:
                return Shade(PigIron, (0.9f + Hash(Mathf.FloorToInt(u / 2f), Mathf.FloorToInt(v / 2f), 89) % 100 / 600f) * (edge < 1f ? 0.7f : edge < 2f ? 1.15f : 1f));
            case PartMaterial.Slag:
            {
                int h = Hash(Mathf.FloorToInt(u / 2f), Mathf.FloorToInt(v / 2f), 91);
                if (h % 7 == 0) return SlagGrain;
                return Shade(Slag, 0.8f + h % 100 / 400f);
            }
            default:
            {
                int h = Hash(alongPx, acrossPx, 17);
                // Any material without its own case falls here and shows a mix of malachite,
                // hematite and granite speckles.
                return Shade(h % 7 == 0 ? Malachite : h % 7 == 1 ? Hematite : Granite, 0.62f + h % 100 / 400f);
            }
        }
    }
    static Color32 Leaves(float u, float v, Color32 light, Color32 dark)
    {
        // Tone runs from 0 to 16 per 2x2 block. About 6 in 17 blocks return the dark colour
        // unshaded; the rest shade the light colour from 0.85 to about 1.06.
        int tone = (Mathf.FloorToInt(u / 2f) * 73 + Mathf.FloorToInt(v / 2f) * 31) % 17;
        if (tone < 6) return dark;
        return Shade(light, 0.85f + tone / 70f);
    }
    /// <summary>
    /// Cellular lump pattern: each 5x5 cell holds one seed point placed by its hash. The 3x3
    /// neighbouring cells are scanned for the nearest and second-nearest seeds to the pixel centre.
    /// The 1e9 starting values guarantee that the first seed checked replaces them.
    /// </summary>
    static Color32 OreLumps(int u, int v)
    {
        float nearest = 1e9f;
        float second = 1e9f;
        int nearestHash = 0;
        int cellX = Mathf.FloorToInt(u / 5f);
        int cellY = Mathf.FloorToInt(v / 5f);
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                int h = Hash(cellX + dx, cellY + dy, 70);
                // The seed's x offset within its cell comes from the hash's lowest three decimal
                // digits, and the y offset from the next three.
                float seedX = (cellX + dx + h % 1000 / 1000f) * 5f;
                float seedY = (cellY + dy + h / 1000 % 1000 / 1000f) * 5f;
                float distance = Mathf.Sqrt((u + 0.5f - seedX) * (u + 0.5f - seedX) + (v + 0.5f - seedY) * (v + 0.5f - seedY));
                if (distance < nearest)
                {
                    second = nearest;
                    nearest = distance;
                    nearestHash = h;
                }
                else if (distance < second)
                {
                    second = distance;
                }
            }
        }
        // When the two nearest seeds are almost equally far away, the pixel lies on a border
        // between lumps and is drawn as a dark seam.
        if (second - nearest < 0.9f) return new Color32(34, 30, 28, 255);
        // The nearest seed's hash picks the mineral: 1 in 5 hematite, 2 in 5 malachite and 2 in 5
        // granite.
        int kind = nearestHash % 5;
        Color32 mineral = kind == 0 ? Hematite : kind == 1 || kind == 2 ? Malachite : Granite;
        return Shade(mineral, 0.7f + nearestHash % 100 / 400f);
    }
    /// <summary>
    /// Scales each channel by k, clamps to 0..255 and forces alpha to 255. Factors above 1 can
    /// saturate a channel: Glow (255,150,50) at 1.1 keeps red at 255 while green becomes 165.
    /// </summary>
    static Color32 Shade(Color32 c, float k)
    {
        return new Color32((byte)Mathf.Clamp(c.r * k, 0f, 255f), (byte)Mathf.Clamp(c.g * k, 0f, 255f), (byte)Mathf.Clamp(c.b * k, 0f, 255f), 255);
    }
    static int Hash(int x, int y, int seed)
    {
        // Mixes coordinates and seed with large odd multipliers and xor-shifts, relying on int
        // overflow wrapping. The final mask clears the sign bit, so results are never negative and
        // every h % n in Pixel lands in 0..n-1.
        int h = x * 374761393 + y * 668265263 + seed * 1442695041;
        h = (h ^ (int)((uint)h >> 13)) * 1274126177;
        return (h ^ (int)((uint)h >> 16)) & int.MaxValue;
    }
    static float Noise(float x, float y, int seed)
    {
        // Value noise: hash values at the four surrounding lattice corners are scaled to 0..0.999
        // and blended, then mapped to [-1, 1).
        int x0 = Mathf.FloorToInt(x);
        int y0 = Mathf.FloorToInt(y);
        float fx = x - x0;
        float fy = y - y0;
        float n00 = Hash(x0, y0, seed) % 1000 / 1000f;
        float n10 = Hash(x0 + 1, y0, seed) % 1000 / 1000f;
        float n01 = Hash(x0, y0 + 1, seed) % 1000 / 1000f;
        float n11 = Hash(x0 + 1, y0 + 1, seed) % 1000 / 1000f;
        // Smoothstep weights (3t² - 2t³) flatten the slope at lattice points, so cell borders show
        // no visible creases.
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        return Mathf.Lerp(Mathf.Lerp(n00, n10, fx), Mathf.Lerp(n01, n11, fx), fy) * 2f - 1f;
    }
    /// <summary>
    /// Palette entries. Public colours can be read by other code; the private ones are accents used
    /// only within these patterns.
    /// </summary>
    public static readonly Color32 Oak = new(150, 108, 66, 255), OakDark = new(116, 82, 50, 255), Granite = new(150, 140, 136, 255), Iron = new(84, 86, 92, 255);
    static readonly Color32 Malachite = new(58, 150, 96, 255), Hematite = new(150, 72, 52, 255);
    public static readonly Color32 Copper = new(178, 102, 62, 255), Water = new(58, 104, 140, 255), Tailings = new(132, 126, 118, 255), Concentrate = new(52, 128, 88, 255);
    static readonly Color32 Verdigris = new(96, 150, 120, 255);
    public static readonly Color32 Firebrick = new(184, 140, 100, 255), Clay = new(150, 112, 82, 255), Leather = new(92, 60, 40, 255), Glow = new(255, 150, 50, 255);
    public static readonly Color32 Brick = new(160, 82, 60, 255), CopperIngot = new(206, 120, 70, 255), Masonry = new(168, 158, 138, 255), Sand = new(190, 162, 112, 255), PigIron = new(80, 80, 86, 255);
    public static readonly Color32 Slag = new(54, 62, 66, 255), Coal = new(34, 32, 32, 255);
    static readonly Color32 SlagGrain = new(96, 120, 118, 255), CokeGrey = new(118, 120, 124, 255), CokePore = new(46, 46, 50, 255), CokeCrack = new(255, 140, 50, 255);
    public static readonly Color32 Sandstone = new(196, 170, 124, 255), Bar = new(104, 108, 118, 255), Bloom = new(96, 90, 86, 255);
    static readonly Color32 BloomPit = new(48, 44, 42, 255);
    public static readonly Color32 Steel = new(150, 156, 166, 255), Plate = new(92, 96, 104, 255), Limestone = new(192, 186, 170, 255), Cement = new(170, 172, 158, 255);
    public static readonly Color32 CastIron = new(70, 74, 82, 255), Brass = new(196, 160, 82, 255), BoilerPlate = new(58, 62, 68, 255);
    public static readonly Color32 RoughStone = new(140, 136, 130, 255), DressedStone = new(190, 184, 172, 255), Chippings = new(168, 162, 152, 255);
    public static readonly Color32 Panel = new(170, 128, 82, 255), Shavings = new(222, 190, 140, 255);
    public static readonly Color32 RawBrick = new(176, 150, 120, 255), FiredBrick = new(168, 76, 54, 255);
    public static readonly Color32 Glass = new(170, 214, 222, 255), Mortar = new(132, 132, 128, 255), Lime = new(232, 230, 222, 255);
    static readonly Color32 StrainerHole = new(30, 44, 56, 255);
    public static readonly Color32 CurbStone = new(150, 144, 132, 255), Shingle = new(104, 86, 70, 255), Rope = new(172, 146, 98, 255), Depth = new(26, 30, 34, 255);
    public static readonly Color32 Wicker = new(168, 132, 82, 255);
    static readonly Color32 FreshLight = new(74, 132, 52, 255), FreshDark = new(46, 98, 40, 255);
    static readonly Color32 WiltingLight = new(132, 132, 60, 255), WiltingDark = new(98, 104, 46, 255);
    static readonly Color32 LitterLight = new(146, 108, 62, 255), LitterDark = new(110, 78, 46, 255);
    public static readonly Color32 LogEnd = new(196, 156, 104, 255), Bark = new(88, 66, 46, 255), Sawdust = new(214, 182, 132, 255);
    static readonly Color32 MortarGrain = new(150, 140, 120, 255), RoughCrack = new(70, 68, 66, 255), Rivet = new(120, 122, 128, 255), LimeDust = new(224, 222, 214, 255), CementDark = new(110, 112, 104, 255), BrickJoint = new(176, 160, 140, 255), Blister = new(122, 70, 46, 255), Patina = new(70, 130, 100, 255), BlisterGap = new(40, 28, 22, 255);
}
