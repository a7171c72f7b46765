using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core;

namespace VoxelGame.Looks
{
    /// <summary>
    /// The scaffold around a structure while it goes up: wooden poles at the corners,
    /// ledgers across them with rope lashed round the ends, a diagonal brace and planks
    /// over the top. Every texture is 64 by 64 pixels and returns clear where there is no
    /// timber. Also draws the plan of a structure on the floor, the courses of blocks as
    /// it rises and the mark for what is in the way.
    /// </summary>
    public static class ScaffoldLooks
    {
        public const int PoleWidth = 7;     // the uprights, edge to edge
        public const int LedgerHeight = 6;  // the cross pieces, across each upright
        public const int BraceWidth = 5;
        public const int PlankWidth = 9;
        public const int Inset = 8;         // how far the rope lashings reach in from each side

        /// <summary>The alpha of the plan's tint over the floor.</summary>
        public const byte PlanAlpha = 140;

        /// <summary>The mark tiles per row and per column of the atlas.</summary>
        public const int MarkTiles = 4;

        // the sides of a tile that are edges of the mark
        public const int EdgeLeft = 1, EdgeRight = 2, EdgeBottom = 4, EdgeTop = 8;

        public static readonly int[] LedgerRows = { 2, 30, 57 };
        public static readonly int[] PlankRows = { 38, 48 };

        // colours
        public static readonly Color32 Pole = new Color32(176, 134, 86, 255);
        public static readonly Color32 Ledger = new Color32(138, 98, 60, 255);
        public static readonly Color32 Rope = new Color32(172, 146, 98, 255);
        public static readonly Color32 Nail = new Color32(70, 72, 76, 255);
        public static readonly Color32 Danger = new Color32(239, 68, 68, 255);
        public static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        /// <summary>
        /// The order of the tests decides overlap: lashings go over poles, poles over ledgers, and
        /// ledgers over the brace. The rope band runs from one pixel above a ledger to one pixel
        /// below it. Because Inset is 8 and PoleWidth is 7, it also reaches one pixel in past the
        /// pole.
        /// </summary>
        public static Color32 Side(int u, int v)
        {
            // rope lashed round the ends of each ledger, over the poles
            foreach (int r in LedgerRows) if (v >= r - 1 && v < r + 6 + 1 && (u < Inset || u > 63 - Inset)) return Twist(u, v);
            // The right pole is mirrored so that across runs 0 to 6 on both poles. The different
            // seeds keep the two grains apart.
            if (u < PoleWidth || u > 63 - PoleWidth)
                return PolePixel(u < PoleWidth ? u : 63 - u, v, u < PoleWidth ? 3 : 7);

            foreach (int r in LedgerRows) if (v >= r && v < r + LedgerHeight) return LedgerPixel(u, v - r, r);

            // the diagonal brace from the lowest ledger to the highest
            float t = (u - PoleWidth) / (float)(63 - 2 * PoleWidth);
            float br = Mathf.Lerp(LedgerRows[0] + 3, LedgerRows[2] + 3, t);
            // The brace runs from v 5 at u 7 to v 60 at u 56. Scaling by 0.72 lets it reach about
            // 3.5 pixels above and below its line.
            float d = Mathf.Abs(v - br) * 0.72f;
            // The outermost pixel on each side, beyond d 1.5, is darkened as an edge.
            if (d < BraceWidth / 2f)
                return Shade(Ledger, 0.92f + 0.08f * Grain(u + v, u - v, 11) - (d > BraceWidth / 2f - 1 ? 0.14f : 0f));

            return Clear;
        }

        public static Color32 Top(int u, int v)
        {
            // the pole tops in the corners...
            bool edgeU = u < PoleWidth || u > 63 - PoleWidth, edgeV = v < PoleWidth || v > 63 - PoleWidth;
            // The corner centre is 3 or 60 by integer division. Past radius 3.2 the pole top
            // darkens to a rim.
            if (edgeU && edgeV)
            {
                // ...shaded round from their centre
                float du = (u < PoleWidth ? PoleWidth / 2 : 63 - PoleWidth / 2) - u;
                float dv = (v < PoleWidth ? PoleWidth / 2 : 63 - PoleWidth / 2) - v;
                float r = Mathf.Sqrt(du * du + dv * dv);
                return Shade(Pole, r > 3.2f ? 0.72f : 0.86f + 0.1f * Mathf.Cos(r * 2.2f));
            }

            if (u < LedgerHeight || u > 63 - LedgerHeight || v < LedgerHeight || v > 63 - LedgerHeight)
                return LedgerPixel(edgeV ? u : v, (edgeV ? v : u) % LedgerHeight, 63 - LedgerHeight);

            // the planks across the top
            foreach (int r in PlankRows)
            {
                // The planks cover v 38 to 46 and 48 to 56, with a one-pixel gap between them,
                // clear of the top ledger rim from 58.
                if (v >= r && v < r + PlankWidth)
                {
                    int along = v - r;
                    if (along == 0 || along == PlankWidth - 1) return Shade(Ledger, 0.7f);          // the seam each side
                    if ((u == PlankWidth || u == 63 - PlankWidth) && along == PlankWidth / 2) return Nail; // the two nails
                    // The grain steps every four pixels along u and differs per plank through r.
                    return Shade(Ledger, 0.95f + 0.1f * Grain(u * 0.25f, r, 5));
                }
            }

            return Clear;
        }

        public static Color32 Bottom(int u, int v) =>
            u >= PoleWidth && u < 64 - PoleWidth && v >= PoleWidth && v < 64 - PoleWidth ? Clear : Shade(Ledger, 0.8f);

        /// <summary>The timbers as collision boxes: posts, lashings, rails, end rails and planks.</summary>
        public static List<(Vector3 min, Vector3 max)> Boxes()
        {
            var b = new List<(Vector3, Vector3)>();
            // fw is 57, so each post fills 0 to 7 or 57 to 64, matching the pole pixels in Side.
            int pw = PoleWidth, fw = 64 - pw;

            // the corner posts: floor to top
            foreach (var (cu, cv) in new[] { (0, 0), (fw, 0), (0, fw), (fw, fw) })
            {
                // The lashings stand half a pixel proud of the post and span row − 1 to row + 7,
                // the same band as the rope in Side. At the outer corners they reach past 0 and
                // 64.
                b.Add((new Vector3(cu, 0, cv), new Vector3(cu + pw, 64, cv + pw)));

                // the rope lashings round each post at every ledger row
                foreach (int row in LedgerRows)
                    b.Add((new Vector3(cu - 0.5f, row - 1, cv - 0.5f), new Vector3(cu + pw + 0.5f, row + LedgerHeight + 1, cv + pw + 0.5f)));
            }

            // the ledgers on all four sides
            foreach (int row in LedgerRows)
            {
                b.Add((new Vector3(pw, row, 1), new Vector3(fw, row + LedgerHeight, 6)));
                b.Add((new Vector3(pw, row, 64 - 6), new Vector3(fw, row + LedgerHeight, 64 - 1)));
                b.Add((new Vector3(1, row, pw), new Vector3(6, row + LedgerHeight, fw)));
                b.Add((new Vector3(64 - 6, row, pw), new Vector3(64 - 1, row + LedgerHeight, fw)));
            }

            // thin full-height panels between the posts at the two ends
            b.Add((new Vector3(pw, 0, 0), new Vector3(64 - pw, 64, 1)));
            // Only the two ends along z get a panel. The x sides have ledgers alone.
            b.Add((new Vector3(pw, 0, 64 - 1), new Vector3(64 - pw, 64, 64)));

            // the planks across the top
            foreach (int row in PlankRows)
                b.Add((new Vector3(pw, 64 - 4, row), new Vector3(64 - pw, 64, row + PlankWidth)));
            return b;
        }

        // ---- the plan out on the floor ----

        /// <summary>The footprint over the floor: the rim a fixed pale colour, the inside
        /// the structure's own colour washed out so the ground underneath still shows.</summary>
        public static Color32 Plan(Color32 machine, float edge)
        {
            // Within one unit of the edge, the rim ignores the structure's colour.
            if (edge < 1f) return new Color32(196, 236, 248, 230);

            // a pale version of the structure's own colour rather than one fixed
            // teal: the plan says which structure will go there
            float lum = (machine.r * 0.30f + machine.g * 0.59f + machine.b * 0.11f) / 255f;
            // lum runs from 0 to 1, so the lift is scaled between 0.55 and 1.15, from dim for a
            // dark structure to strong for a bright one.
            Color lifted = new Color(0.55f, 0.76f, 0.86f) * (0.55f + 0.6f * lum);
            Color wash = Color.Lerp(new Color(machine.r / 255f, machine.g / 255f, machine.b / 255f), lifted, 0.45f);
            return new Color32((byte)(Mathf.Clamp01(wash.r) * 255), (byte)(Mathf.Clamp01(wash.g) * 255),
                (byte)(Mathf.Clamp01(wash.b) * 255), PlanAlpha);
        }

        /// <summary>The height a structure has reached: progress in eight steps, built
        /// height rising from 8 to 56.</summary>
        public static int BuiltHeight(float progress)
        {
            // The small nudge keeps progress that float error leaves just under a step, such as
            // 0.375 computed as 0.37499, on that step and not the one below.
            int beat = Mathf.FloorToInt(Mathf.Clamp01(progress) * 8f + 0.0001f);
            // Each of the eight steps adds 6. Progress 0 gives 8, 0.5 gives 32, and 1 or more
            // gives 56. Negative progress counts as 0.
            return Mathf.RoundToInt(Mathf.Lerp(8, 56, beat / 8f));
        }

        /// <summary>A course of blocks: a fixed pale colour near the edge, the
        /// structure's top colour darkened further in.</summary>
        public static Color32 Course(Color32 machineTop, float edge) =>
            edge < 1.5f ? Shade(new Color32(214, 206, 188, 255), 1f) : Shade(machineTop, 0.8f);

        /// <summary>The mark's tile in the atlas for a set of edge flags.</summary>
        public static Vector2Int MarkTileAt(int edges) => new Vector2Int(edges % MarkTiles, MarkTiles - 1 - edges / MarkTiles);

        /// <summary>What is in the way: a solid red rim along the flagged edges, a darker
        /// line inside it and red warning stripes over the rest. Seen through, only a
        /// faint rim remains.</summary>
        public static Color32 InTheWay(int u, int v, int edges, bool seenThrough)
        {
            // Samples are taken at pixel centres. Starting near at 9, beyond any possible
            // distance, means a tile with no flags gets no rim, only stripes.
            float p = (u + 0.5f) / 64f, q = (v + 0.5f) / 64f;
            float near = 9f;
            if ((edges & EdgeLeft) != 0) near = Mathf.Min(near, p);
            if ((edges & EdgeRight) != 0) near = Mathf.Min(near, 1f - p);
            if ((edges & EdgeBottom) != 0) near = Mathf.Min(near, q);
            if ((edges & EdgeTop) != 0) near = Mathf.Min(near, 1f - q);
            // This counts pixels from the nearest flagged edge: 0 to 2 are the rim, and 3 is the
            // darker line.
            int px = Mathf.FloorToInt(near * 64f);
            if (seenThrough) return px < 3 ? WithAlpha(Danger, 0.4f) : Clear;
            if (px < 3) return WithAlpha(Danger, 0.95f);
            if (px == 3) return WithAlpha(Shade(Danger, 0.55f), 0.6f);
            // the warning stripes run diagonally, eight pixels to a stripe
            if ((Mathf.FloorToInt((p + q) * 64f / 8f) & 1) != 0)
                return WithAlpha(new Color32(255, 230, 217, 255), 0.1f);
            return WithAlpha(Danger, 0.55f);
        }

        /// <summary>
        /// An alpha of 0.95 gives 242, 0.55 gives 140 and 0.4 gives 102.
        /// </summary>
        static Color32 WithAlpha(Color32 c, float alpha) => new Color32(c.r, c.g, c.b, (byte)Mathf.RoundToInt(alpha * 255));

        static Color32 PolePixel(int across, int v, int seed)
        {
            // Across 0 or 6 keeps about 0.77 of the colour.
            float round = 1f - Mathf.Pow(Mathf.Abs(across - (PoleWidth - 1) / 2f) / (PoleWidth / 2f), 2) * 0.32f;
            float grain = 0.94f + 0.08f * Grain(across * 0.6f, v * 0.18f, seed);
            // A knot appears every 23 pixels up, offset per pole by seed and kept off the outer
            // two pixels.
            bool knot = (v + seed * 13) % 23 == 0 && across > 1 && across < PoleWidth - 2;
            return Shade(Pole, round * grain * (knot ? 0.7f : 1f));
        }

        static Color32 LedgerPixel(int u, int across, int row)
        {
            if (across == 0) return Shade(Ledger, 1.10f);                      // the lit edge
            if (across == LedgerHeight - 1) return Shade(Ledger, 0.68f);       // the shaded edge
            if (u == Inset || u == 63 - Inset)
            {
                if (across == LedgerHeight / 2) return Nail;                   // where the ledger is nailed
            }
            return Shade(Ledger, 0.93f + 0.09f * Grain(u * 0.2f, across + row, 7));
        }

        static Color32 Twist(int u, int v)
        {
            bool strand = (u + v * 2) % 4 == 0;
            return Shade(Rope, strand ? 0.74f : 0.96f + 0.06f * Grain(u, v, 3));
        }

        /// <summary>
        /// Clamping stops factors above 1, such as the lit edge's 1.10, from wrapping a byte. Alpha
        /// is kept.
        /// </summary>
        static Color32 Shade(Color32 c, float k) =>
            new Color32((byte)Mathf.Clamp(c.r * k, 0, 255), (byte)Mathf.Clamp(c.g * k, 0, 255), (byte)Mathf.Clamp(c.b * k, 0, 255), c.a);

        static float Grain(float x, float y, int seed)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            // The multiplications are left to wrap. The result depends only on the floored cell,
            // so scaled inputs stretch one value over several pixels.
            int h = xi * 374761393 + yi * 668265263 + seed * 1442695041;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // Only the low 16 bits are kept, so the result lies between 0 and 1.
            return ((uint)(h ^ (int)((uint)h >> 16)) & 0xFFFF) / 65535f;
        }
    }
}
