using UnityEngine;

namespace VoxelGame.Looks
{
    /// <summary>
    /// The mechanical furnishings' shapes as paint functions over a block's local coordinates: the
    /// shaft, the gear cage, the crown wheel, the pinion and the tap with its stream.
    /// </summary>
    public static class MechanicalModels
    {
        /// <summary>
        /// The shaft tube's radius.
        /// </summary>
        public const float ShaftRadius = 0.07f;

        /// <summary>
        /// The side bits.
        /// </summary>
        public const int PlusX = 0b000001;
        /// <summary>
        /// One bit per block face, so any set of sides fits in one int mask. GearFrame and CageBar
        /// test them with &amp;, while PinionFacing matches single bits only.
        /// </summary>
        public const int MinusX = 0b000010;
        public const int PlusY = 0b000100;
        public const int MinusY = 0b001000;
        public const int PlusZ = 0b010000;
        public const int MinusZ = 0b100000;

        /// <summary>
        /// All four horizontal sides.
        /// </summary>
        public const int HorizontalSides =
            PlusX | MinusX | PlusZ | MinusZ;

        /// <summary>
        /// The crown wheel's gearing against the shaft.
        /// </summary>
        public const float CrownGearing = 0.5f;

        /// <summary>
        /// An axle's radius - a hair under the shaft's.
        /// </summary>
        public const float GearAxleRadius = 0.0595f;

        /// <summary>
        /// Where a cage post begins along its axis.
        /// </summary>
        private const float CagePost = 0.4f;

        /// <summary>
        /// Seconds the tap's lever takes to turn.
        /// </summary>
        public const float TapLeverSeconds = 0.15f;

        /// <summary>
        /// The cellar tap's mouth height.
        /// </summary>
        public const float TapDownMouthY = -0.26f;

        /// <summary>
        /// A pipe sleeve's low and high ends and its length.
        /// </summary>
        public const float PipeSleeveLow = 0.34375f;
        /// <summary>
        /// The sleeve is centred in the block: 0.5 ∓ 0.15625 gives these ends, and 0.0625 is 0.5 -
        /// 0.4375. These match the half-width and depth of the flange TapInlet paints.
        /// </summary>
        public const float PipeSleeveHigh = 0.65625f;
        public const float PipeSleeveLength = 0.0625f;

        /// <summary>
        /// One shaft tube: along X, the two ends capped where asked, with an optional coupling and
        /// its four bolts.
        /// </summary>
        public static ToolModels.Paint Shaft(Vector3 p, bool coupling, bool endMinus, bool endPlus)
        {
            // Distance from the X axis, since the tube runs along X.
            var radius = Mathf.Sqrt(p.y * p.y + p.z * p.z);

            // The collar spans x 0.36 to 0.48, with a dark groove at its centre (0.42 ± 0.008).
            if (coupling && p.x > 0.36f && p.x < 0.48f)
            {
                if (radius <= TapLeverSeconds)
                    return Mathf.Abs(p.x - 0.42f) < 0.008f
                        ? ToolModels.Paint.IronDark
                        : radius > 0.135f
                            ? ToolModels.Paint.IronDark
                            : ToolModels.Paint.Iron;

                for (var i = 0; i < 4; i++)
                {
                    var angle = i * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
                    var dy = p.y - Mathf.Cos(angle) * 0.105f;
                    var dz = p.z - Mathf.Sin(angle) * 0.105f;

                    if (dy * dy + dz * dz < 0.022f * 0.022f && p.x < 0.5f)
                        return ToolModels.Paint.IronEdge;
                }
            }

            // The collar and the caps are tested before the ShaftRadius cut-off below because both
            // stand out past it. A cap reaches radius 0.095 and is dark from 0.08 outward.
            if ((endMinus && p.x < -0.42f) || (endPlus && p.x > 0.42f))
            {
                if (radius <= 0.095f)
                    return radius > 0.08f
                        ? ToolModels.Paint.IronDark
                        : ToolModels.Paint.Iron;
            }

            if (radius > ShaftRadius)
                return ToolModels.Paint.None;

            // A thin ridge runs along the top (|z| < 0.016, y > 0.05). It is lighter over the
            // middle stretch from -0.30 to 0.30 and dark toward the ends.
            if (Mathf.Abs(p.z) < 0.016f && p.y > 0.05f)
                return p.x > -0.30f && p.x < 0.30f
                    ? ToolModels.Paint.IronEdge
                    : ToolModels.Paint.IronDark;

            // The lower half's outer skin, from radius 0.058 to 0.07, is shaded dark.
            return radius > 0.058f && p.y < 0f
                ? ToolModels.Paint.IronDark
                : ToolModels.Paint.Iron;
        }

        /// <summary>
        /// A gear's cage: corner posts and, for each side bit set, a bar with an iron ring around
        /// the axle.
        /// </summary>
        public static ToolModels.Paint GearFrame(Vector3 p, int sides)
        {
            // Folding into one octant makes the cage mirror-symmetric on all three axes.
            var ax = Mathf.Abs(p.x);
            var ay = Mathf.Abs(p.y);
            var az = Mathf.Abs(p.z);

            // Edges and corners of the cage.
            var long_ = (ax > CagePost ? 1 : 0) + (ay > CagePost ? 1 : 0) + (az > CagePost ? 1 : 0);

            // A point past the post line on two or three axes lies on an edge post or a corner.
            // This branch returns for every such point, so the bars below never meet one.
            if (long_ >= 2)
            {
                // Corner pin - three posts meet.
                if (long_ == 3 && (ax > 0.47f || ay > 0.47f || az > 0.47f))
                    return ToolModels.Paint.IronDark;

                return (ax > 0.48f || ay > 0.48f || az > 0.48f)
                    && ((ax > CagePost) ^ (ay > CagePost) ^ (az > CagePost))
                    ? ToolModels.Paint.TimberDark
                    : ToolModels.Paint.Timber;
            }

            // Bars - the vertical sides always drawn.
            var missing = sides | PlusY | MinusY;

            // Because of the edge branch, at most one axis can be past 0.4 here. So at most one
            // call passes its side test, and the order of the || never chooses between bars. Each
            // call rotates the axes: the X face's bar runs along Y, the Y face's along Z, and the
            // Z face's along X. With sides = 0 the top and bottom bars are still drawn.
            return CageBar(p.x, p.y, p.z, PlusX, MinusX, missing, out var paint)
                || CageBar(p.y, p.z, p.x, PlusY, MinusY, missing, out paint)
                || CageBar(p.z, p.x, p.y, PlusZ, MinusZ, missing, out paint)
                ? paint
                : ToolModels.Paint.None;
        }

        /// <summary>
        /// One axis of <see cref="GearFrame"/>: the ring around the axle and the bar.
        /// </summary>
        private static bool CageBar(
            float along,
            float run,
            float across,
            int plus,
            int minus,
            int bits,
            out ToolModels.Paint paint
        )
        {
            paint = ToolModels.Paint.None;

            // The sign of along picks which face's bit applies. Only the outer slab, |along| from
            // 0.4 to 0.5, can hold a bar.
            if ((bits & (along > 0 ? plus : minus)) == 0 || Mathf.Abs(along) < CagePost)
                return false;

            var radius = Mathf.Sqrt(run * run + across * across);

            // The iron ring around the axle's hole.
            if (radius < 0.11f)
            {
                // The hole inside radius 0.075 stays open. The ring runs from there to 0.11, with
                // its outer 0.01 dark.
                if (radius <= 0.075f)
                    return false;

                paint = radius > 0.10f ? ToolModels.Paint.IronDark : ToolModels.Paint.Iron;

                return true;
            }

            // The ring is tested first so the bar never fills the hole. The bar is 0.09 wide and
            // runs the full face the other way; its outermost 0.02 is dark.
            if (Mathf.Abs(across) < 0.045f)
            {
                paint = Mathf.Abs(along) > 0.48f ? ToolModels.Paint.TimberDark : ToolModels.Paint.Timber;

                return true;
            }

            return false;
        }

        /// <summary>
        /// The crown wheel: a vertical axle, an iron lip around it, a timber hub and sixteen teeth
        /// around the rim.
        /// </summary>
        public static ToolModels.Paint CrownWheel(Vector3 p)
        {
            // Radius about the vertical Y axis.
            var radius = Mathf.Sqrt(p.x * p.x + p.z * p.z);

            // The axle is tested first, so it passes unbroken from y -0.46 to 0.46 through the lip
            // and the body.
            if (radius <= GearAxleRadius && Mathf.Abs(p.y) < 0.46f)
                return ToolModels.Paint.Iron;

            // The hole's lip.
            if (radius <= 0.09f && p.y >= -0.30f && p.y <= -0.15f)
                return p.y <= -0.165f && p.y >= -0.285f
                    ? ToolModels.Paint.IronDark
                    : ToolModels.Paint.IronEdge;

            // The wheel's body: a timber disc with an iron rim.
            if (p.y >= TapDownMouthY && p.y < -0.18f && radius <= 0.32f)
            {
                // The outer 0.02 of the disc is the iron rim, with its top 0.01 lighter. Two dark
                // lines through the centre, along X and Z, cross the timber face.
                if (radius > 0.30f)
                    return p.y > -0.19f ? ToolModels.Paint.Iron : ToolModels.Paint.IronDark;

                return (Mathf.Abs(p.x) < 0.008f || Mathf.Abs(p.z) < 0.008f)
                    ? ToolModels.Paint.TimberDark
                    : p.y > -0.19f
                        ? ToolModels.Paint.Timber
                        : ToolModels.Paint.TimberDark;
            }

            // The teeth.
            if (p.y >= -0.18f && p.y <= -0.10f && radius >= 0.22f && radius <= 0.31f)
            {
                // Atan2 over 2π gives the turn fraction in -0.5..0.5. Times 16 and passed through
                // Frac, it becomes the position within one tooth pitch (0..1), also for negative
                // angles. For example, 45° gives 0.125 × 16 = 2 and u = 0, which is a gap.
                var angle = Mathf.Atan2(p.z, p.x) / (2f * Mathf.PI);
                var u = Frac(angle * 16);

                // Teeth fill the middle 0.44 of each pitch, so the first is centred 1/32 turn past
                // +X. They stand on the body's top at -0.18 with no overlap, and below -0.115
                // their flanks (|u - 0.5| > 0.17) are dark.
                if (Mathf.Abs(u - 0.5f) < 0.22f)
                    return p.y > -0.115f
                        ? ToolModels.Paint.Wood
                        : Mathf.Abs(u - 0.5f) > 0.17f ? ToolModels.Paint.WoodDark : ToolModels.Paint.Wood;
            }

            return ToolModels.Paint.None;
        }

        /// <summary>
        /// A pinion: along X, an axle, two discs and eight staves between them.
        /// </summary>
        public static ToolModels.Paint Pinion(Vector3 p)
        {
            var radius = Mathf.Sqrt(p.y * p.y + p.z * p.z);

            // The axle runs only on the +X side, from x 0.15 to the block face at 0.5.
            if (p.x >= 0.15f && p.x <= 0.5f && radius <= GearAxleRadius)
                return ToolModels.Paint.Iron;

            // Two discs, each 0.032 thick, are centred at x 0.17 and 0.33, with a dark rim from
            // radius 0.11. They are tested before the staves, so a disc covers any stave end
            // reaching into it.
            if (Mathf.Abs(p.x - 0.17f) < 0.016f || Mathf.Abs(p.x - 0.33f) < 0.016f)
            {
                if (radius <= 0.125f)
                    return radius > 0.11f
                        ? ToolModels.Paint.IronDark
                        : ToolModels.Paint.TimberDark;
            }

            if (p.x > 0.17f && p.x < 0.33f)
                for (var i = 0; i < 8; i++)
                {
                    // Staves sit at 22.5° plus multiples of 45°, on radius 0.10. With their own
                    // radius of 0.017 they reach 0.117, inside the discs' 0.125.
                    var angle = i * Mathf.PI * 0.25f + Mathf.PI * 0.125f;
                    var dy = p.y - Mathf.Cos(angle) * 0.10f;
                    var dz = p.z - Mathf.Sin(angle) * 0.10f;

                    if (dy * dy + dz * dz < 0.017f * 0.017f)
                        return ToolModels.Paint.Wood;
                }

            return ToolModels.Paint.None;
        }

        /// <summary>
        /// A pinion's yaw toward the given side.
        /// </summary>
        public static Quaternion PinionFacing(int side) => side switch
        {
            MinusZ => Quaternion.Euler(0, 90f, 0),
            PlusZ => Quaternion.Euler(0, -90f, 0),
            MinusX => Quaternion.Euler(0, 180f, 0),
            _ => Quaternion.identity,
        };

        /// <summary>
        /// The blast furnace's fire slits: two rows in a band of columns.
        /// </summary>
        public static bool IsFireSlit(int u, int v) =>
            u >= 26 && u <= 37 && (v == 7 || v == 10);

        /// <summary>
        /// The tap: the bonnet, a brass body along +X and the spout down to its mouth.
        /// </summary>
        public static ToolModels.Paint TapBody(Vector3 p)
        {
            // The shared bonnet is painted first and wins where it overlaps the body tube (radius
            // 0.036, x 0.05 to 0.4) and the spout (radius 0.034, from x 0.4 down to TapMouth).
            var paint = TapBodyAndBonnet(p);

            if (paint != ToolModels.Paint.None)
                return paint;

            // The body past its bonnet.
            if (Segment(p, new Vector3(0.05f, 0f, 0f), new Vector3(CagePost, 0f, 0f)) < 0.036f)
                return p.y > 0.024f ? ToolModels.Paint.Brass : ToolModels.Paint.BrassDark;

            // The spout to its mouth, with a dark opening at the tip.
            if (Segment(p, new Vector3(CagePost, 0f, 0f), TapMouth) < 0.034f)
                return Vector3.Distance(p, TapMouth) < 0.03f && p.x > 0.455f
                    && p.y < -0.05f
                        ? ToolModels.Paint.IronDark
                        : ToolModels.Paint.Brass;

            return ToolModels.Paint.None;
        }

        /// <summary>
        /// The tap with its mouth pointing down.
        /// </summary>
        public static ToolModels.Paint TapBodyDown(Vector3 p)
        {
            var paint = TapBodyAndBonnet(p);

            if (paint != ToolModels.Paint.None)
                return paint;

            // The pipe down from the bonnet, flanged at its mouth.
            var r = Mathf.Sqrt(p.x * p.x + p.z * p.z);

            // The pipe runs from y -0.04, inside the bonnet, down to the mouth at -0.26. Its last
            // 0.03 widens from radius 0.032 to a 0.04 flange. The bottom 0.01 inside radius 0.02
            // is the dark opening.
            if (p.y < -0.04f && p.y > TapDownMouthY && r < (p.y < TapDownMouthY + 0.03f ? 0.04f : 0.032f))
                return p.y < TapDownMouthY + 0.01f && r < 0.02f
                    ? ToolModels.Paint.IronDark
                    : p.x > 0.012f ? ToolModels.Paint.Brass : ToolModels.Paint.BrassDark;

            return ToolModels.Paint.None;
        }

        /// <summary>
        /// The bonnet both forms share.
        /// </summary>
        private static ToolModels.Paint TapBodyAndBonnet(Vector3 p)
        {
            // The bonnet's cylinder tapering under the dome.
            var r = Mathf.Sqrt(p.x * p.x + p.z * p.z);

            // The radius stays 0.075 for |y| up to 0.045, then shrinks one for one with height to
            // 0.055 at 0.065. For example, |y| = 0.06 gives 0.06.
            if (Mathf.Abs(p.y) < 0.065f && r < 0.075f - Mathf.Max(0f, Mathf.Abs(p.y) - 0.045f))
                return p.y > 0.030f
                    ? ToolModels.Paint.Brass
                    : p.x < -0.03f ? ToolModels.Paint.BrassDark : ToolModels.Paint.Brass;

            // The dome.
            if (p.y >= 0.065f && p.y < 0.105f && Hex(p.x, p.z) < 0.052f)
                return p.y > 0.09f ? ToolModels.Paint.Brass : ToolModels.Paint.BrassDark;

            return ToolModels.Paint.None;
        }

        /// <summary>
        /// The lever: its spindle on the dome, the bar along +X and the knob at its end.
        /// </summary>
        public static ToolModels.Paint TapLever(Vector3 p)
        {
            var r = Mathf.Sqrt(p.x * p.x + p.z * p.z);

            // The spindle rises from the dome's top at 0.105 and overlaps the bar by 0.005 so the
            // two join.
            if (p.y >= 0.105f && p.y < 0.135f && r < 0.016f)
                return ToolModels.Paint.Brass;

            if (p.y >= 0.130f && p.y < 0.155f && p.x > -0.05f && p.x < 0.17f
                && Mathf.Abs(p.z) < 0.017f)
                return p.y > 0.145f ? ToolModels.Paint.Brass : ToolModels.Paint.BrassDark;

            // The knob is centred near the bar's mid-height (0.130 to 0.155), just past the bar's
            // end at x 0.17.
            return Vector3.Distance(p, new Vector3(0.18f, 0.142f, 0)) < 0.026f
                ? ToolModels.Paint.Brass
                : ToolModels.Paint.None;
        }

        /// <summary>
        /// The lever's yaw about its spindle: none when open, minus ninety degrees when closed.
        /// </summary>
        public static float TapLeverTurn(bool open) => open ? 0f : -90f;

        /// <summary>
        /// The tap's intake at its block's -X: a nut at the bonnet, a pipe and a flange by the
        /// block's side.
        /// </summary>
        public static ToolModels.Paint TapInlet(Vector3 p)
        {
            // The inlet stops at x -0.06, inside the bonnet's 0.075 radius, so the two meet
            // without a gap.
            if (p.x >= -0.5f && p.x <= -0.06f)
            {
                // The nut.
                if (p.x > -0.13f)
                    return Hex(p.y, p.z) < 0.062f
                        ? p.x > -0.08f ? ToolModels.Paint.BrassDark : ToolModels.Paint.Brass
                        : ToolModels.Paint.None;

                // The pipe and the flange standing at the block's side.
                var r = Mathf.Max(Mathf.Abs(p.y), Mathf.Abs(p.z));

                // The max of |y| and |z| gives a square section. The flange fills the last 0.0625
                // by the block's face, with half-width 0.15625 and a dark outermost 0.01. The pipe
                // before it has half-width 0.125, and its strip above y 0.1 is CopperEdge.
                return p.x < -0.4375f
                    ? r < 0.15625f ? p.x < -0.49f ? ToolModels.Paint.CopperDark : ToolModels.Paint.Copper : ToolModels.Paint.None
                    : r < 0.125f ? p.y > 0.1f ? ToolModels.Paint.CopperEdge : ToolModels.Paint.Copper : ToolModels.Paint.None;
            }

            return ToolModels.Paint.None;
        }

        /// <summary>
        /// The stream below a running tap's mouth, down to the given level: a curving jet of water.
        /// </summary>
        public static ToolModels.Paint TapStream(Vector3 p, float bottom)
        {
            // Nothing is drawn above -0.05 or below bottom, so a bottom above -0.05 leaves the
            // stream empty.
            if (p.y < bottom || p.y > -0.05f || Mathf.Abs(p.z) > 0.022f)
                return ToolModels.Paint.None;

            // The outward offset grows with the square root of the drop below the mouth's -0.06.
            // At y -0.06 the jet is at x 0.48; at y -0.96, s = 1 and x = 0.70. Between -0.06 and
            // -0.05 the Max keeps s at 0.
            var s = Mathf.Sqrt(Mathf.Max(0f, (-0.06f - p.y) / 0.9f));
            var x = 0.48f + 0.22f * s;

            // The jet is 0.044 thick in x and in z.
            return Mathf.Abs(p.x - x) < 0.022f
                ? ToolModels.Paint.Water
                : ToolModels.Paint.None;
        }

        /// <summary>
        /// A downward tap's stream - straight down from its mouth.
        /// </summary>
        public static ToolModels.Paint TapStreamDown(Vector3 p, float bottom)
        {
            // The column starts at the mouth height TapBodyDown paints and is 0.04 square.
            return p.y >= bottom && p.y <= TapDownMouthY
                && Mathf.Abs(p.x) <= 0.02f && Mathf.Abs(p.z) <= 0.02f
                    ? ToolModels.Paint.Water
                    : ToolModels.Paint.None;
        }

        /// <summary>
        /// The tap's body's yaw: the mouth's local +X toward the facing - whole quarter turns only.
        /// </summary>
        public static Quaternion TapFacing(Vector3Int facing)
        {
            // A positive yaw turns +X toward -Z, so facing +Z needs -90 and facing -Z needs 90. X
            // is tested first, so any facing with negative x takes the half turn. +X, vertical and
            // zero facings get no turn.
            if (facing.x < 0)
                return Quaternion.Euler(0, 180, 0);

            return facing.z > 0
                ? Quaternion.Euler(0, -90, 0)
                : facing.z < 0 ? Quaternion.Euler(0, 90, 0) : Quaternion.identity;
        }

        /// <summary>
        /// The tap's intake, rolled and yawed so its local -X faces the given side.
        /// </summary>
        public static Quaternion TapInletFacing(Vector3Int side)
        {
            // Each branch turns local -X onto the side: a half turn for +X, yaw 90 for +Z, -90 for
            // -Z, a roll of -90 for +Y and 90 for -Y. Mixed vectors take the first match in x, z,
            // y order. -X and zero get no turn.
            return side.x > 0
                ? Quaternion.Euler(0, 180, 0)
                : side.z > 0
                    ? Quaternion.Euler(0, 90, 0)
                    : side.z < 0
                        ? Quaternion.Euler(0, -90, 0)
                        : side.y > 0
                            ? Quaternion.Euler(0, 0, -90)
                            : side.y < 0 ? Quaternion.Euler(0, 0, 90) : Quaternion.identity;
        }

        /// <summary>
        /// A point's distance from a segment.
        /// </summary>
        private static float Segment(Vector3 p, Vector3 a, Vector3 b)
        {
            var d = b - a;
            // t is the projection onto ab clamped to 0..1, so past either end the distance is to
            // that endpoint. a and b must differ, or the division is by zero.
            var t = Mathf.Clamp01(Vector3.Dot(p - a, d) / Vector3.Dot(d, d));
            return Vector3.Distance(p, a + d * t);
        }

        /// <summary>
        /// A hexagonal distance measure in the given plane.
        /// </summary>
        private static float Hex(float a, float b)
        {
            a = Mathf.Abs(a);
            b = Mathf.Abs(b);
            // 0.866 is about sin 60°. For a limit R the shape has flats at a = ±R and corners on
            // the b axis at R / 0.866. For example, Hex < 0.052 reaches 0.052 along a and about
            // 0.060 along b.
            return Mathf.Max(a, a * 0.5f + b * 0.866f);
        }

        /// <summary>
        /// Floor keeps the result in 0..1 for negatives too: Frac(-0.25) = 0.75.
        /// </summary>
        private static float Frac(float v) =>
            v - Mathf.Floor(v);

        // The tap's mouth point.
        public static readonly Vector3 TapMouth = new Vector3(0.47f, -0.06f, 0);
    }
}
