using UnityEngine;
namespace VoxelGame.Looks
{
    /// <summary>
    /// The pneumatic tube post: its part dimensions, in blocks, and its
    /// texture. The tile is a band of glass <see cref="GlassRows"/> rows
    /// high, a clear gap down to <see cref="IronFrom"/>, then a bordered
    /// iron plate with a row of rivets near its top and bottom edges.
    /// </summary>
    public static class TubePostLooks
    {
        /// <summary>Rows of glass at the top of the tile, in pixels.</summary>
        public const int GlassRows = 20;

        /// <summary>First row of iron, in pixels.</summary>
        public const int IronFrom = GlassRows + 4;

        /// <summary>
        /// Where a face's glint line sits in the glass: none, on row 2,
        /// or on row <see cref="GlassRows"/> - 3.
        /// </summary>
        public enum Glint
        {
            None,
            Low,
            High
        }

        /// <summary>
        /// Spans are centred on 0.5: the tube is 0.3125 wide and the sleeve 0.375, so the sleeve
        /// stands 0.03125 proud of the tube on each side.
        /// </summary>
        public const float TubeLow = 0.34375f, TubeHigh = 0.65625f;
        public const float SleeveLow = 0.3125f, SleeveHigh = 0.6875f;
        public const float SleeveLength = 0.0625f;
        /// <summary>
        /// The elbow is 0.34375 across, which falls between the tube and sleeve widths.
        /// </summary>
        public const float ElbowLow = 0.328125f, ElbowHigh = 0.671875f;
        /// <summary>
        /// The capsule (0.25) and felt ring (0.28125) are both narrower than the tube's 0.3125.
        /// </summary>
        public const float CapsuleAcross = 0.25f;
        public const float CapsuleLength = 0.4375f;
        public const float CapLength = 0.046875f;
        public const float FeltAcross = 0.28125f;
        public const float FeltWidth = 0.03125f;
        public const float FeltFromEnd = 0.09375f;

        public static readonly Color32 GlassEdgeOuter = new Color32(108, 115, 124, 255);
        public static readonly Color32 GlassEdgeInner = new Color32(150, 160, 172, 255);
        public static readonly Color32 GlassGlint = new Color32(178, 222, 234, 255);
        public static readonly Color32 Iron = new Color32(70, 72, 78, 255);
        public static readonly Color32 Brass = new Color32(196, 160, 82, 255);
        public static readonly Color32 CopperCap = new Color32(178, 102, 62, 255);
        public static readonly Color32 Felt = new Color32(150, 44, 40, 255);

        /// <param name="glint">This face's glint line, if it has one.</param>
        /// <param name="grain">Per-pixel variation, used on the iron only.</param>
        public static Color32 TilePixel(int x, int y, Glint glint, float grain)
        {
            // Rows 0 to 19 are glass, 20 to 23 are clear, and 24 to 63 are iron, making a 64-row
            // tile.
            if (y < GlassRows)
            {
                // The glass: its edges drawn, its middle left clear.
                if (y == 0 || y == GlassRows - 1) return GlassEdgeOuter;
                if (y == 1 || y == GlassRows - 2) return GlassEdgeInner;
                // Low puts the glint on row 2 and any other value on row 17, just inside the inner
                // edges. None is caught on the next line.
                int level = glint == Glint.Low ? 2 : GlassRows - 3;
                // x % 32 from 4 to 11 gives an 8-pixel streak in each 32-column half, e.g. x 4 to
                // 11 and 36 to 43.
                if (glint != Glint.None && y == level
                    && x % 32 >= 4
                    && x % 32 < 12) return GlassGlint;
                // Alpha is 0, but the pixel keeps the edge's RGB.
                return new Color32(GlassEdgeInner.r, GlassEdgeInner.g, GlassEdgeInner.b, 0);
            }
            if (y < IronFrom)
                return new Color32(Iron.r, Iron.g, Iron.b, 0);
            // The iron plate: a dark border, lighter rivets, grained fill.
            int ax = x, by = y - IronFrom, n = 40;
            // A factor of 0.62 darkens iron to (43, 44, 48).
            if (ax == 0 || ax == 63 || by == 0 || by == n - 1) return Shade(Iron, 0.62f);
            // Rivets sit at x 8, 24, 40 and 56, on y 28 and 59. A factor of 1.5 lifts iron to
            // (105, 108, 117).
            if (ax % 16 == 8)
                if (by == 4 || by == n - 5)
                    return Shade(Iron, 1.5f);
            // Grain 0 gives a factor of 0.95 and grain 1 gives 1.05.
            return Shade(Iron, 0.95f + grain * 0.1f);
        }

        /// <summary>
        /// Clamping before the cast keeps factors above 1 from wrapping past 255. Alpha passes
        /// through unchanged.
        /// </summary>
        private static Color32 Shade(Color32 c, float k) => new Color32(
            (byte)Mathf.Clamp(c.r * k, 0, 255), (byte)Mathf.Clamp(c.g * k, 0, 255),
            (byte)Mathf.Clamp(c.b * k, 0, 255), c.a);
    }
}
