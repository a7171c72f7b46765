/*
 * Each Paint function takes a point in a part's own space and returns the material drawn there, or
 * Paint.None for empty space. A part is built from simple volumes (boxes, cylinders, rings,
 * capsules, hexagons) tested in a fixed order, and the first volume that holds the point decides
 * the paint, so an earlier test covers any later volume it overlaps. The float functions turn a
 * shaft's turn count into stamp lifts, hammer lift, pump stroke and governor angles, which the
 * paint functions partly read back through shared constants. The quaternion functions turn a side
 * bit or a facing vector into the rotation for a part. Frac, Segment, Hex and NearSpoke are the
 * shared distance and repeat helpers.
 */
using UnityEngine;


namespace VoxelGame.Looks
{
    using Paint = ToolModels.Paint;

    /// <summary>
    /// Paint lookups for the mechanical blocks: the shaft, its gears and cage,
    /// the stamp, the hammer, the pump and chimney, the governor, the tap and
    /// the water wheel, with the lifts, angles and facings that animate them.
    /// </summary>
    public static class MechanicalModels
    {
        /// <summary>
        /// Radius of the shaft about the x axis. GearAxleRadius derives from it, and PumpBarrel and
        /// SawBlade reuse it as a plain length.
        /// </summary>
        public const float ShaftRadius = 0.07f;

        /// <summary>
        /// Read as a plain length by Shaft (x bound of the ridge strip), StampStem (stem bottom)
        /// and CrownWheel (tyre inner radius).
        /// </summary>
        public const float SawBladeHeight = 0.3f;

        /// <summary>
        /// Peak height StampLift returns. CageBar, Pinion, Chimney and TapInlet also use the value
        /// 0.1 as a radius or height.
        /// </summary>
        public const float StampStroke = 0.1f;

        // Which faces of a gear's own box have something cut into them, as bits.
        public const int PlusX = 1;
        public const int MinusX = 2;
        public const int PlusY = 4;
        public const int MinusY = 8;
        public const int PlusZ = 16;
        public const int MinusZ = 32;
        /// <summary>
        /// 1|2|16|32 = 51: every side bit except the two Y bits.
        /// </summary>
        public const int HorizontalSides = PlusX | MinusX | PlusZ | MinusZ;

        public const float CrownGearing = 0.5f;

        /// <summary>
        /// 0.07 - 0.0105 = 0.0595, so gear axles are a little thinner than the shaft.
        /// </summary>
        public const float GearAxleRadius = ShaftRadius - 0.0105f;

        /// <summary>
        /// Distance from the centre past which the gear cage's faces, posts and corners begin.
        /// SawBlade and WaterWheel reuse it as a radius and an x bound.
        /// </summary>
        const float CagePost = 0.4f;

        /// <summary>
        /// Also used by CrownWheel as the y level where the disc ends and the teeth begin.
        /// </summary>
        public const float TappetX = -0.18f;
        /// <summary>
        /// Peak value of HammerLift. TappetTop reads its input as degrees.
        /// </summary>
        public const float HammerMostLift = 13f;

        /// <summary>
        /// Half width of the pump barrel, and the radius below which a shaft end cap turns from
        /// dark to plain iron.
        /// </summary>
        public const float PumpStrokeHeight = 0.08f;
        /// <summary>
        /// Guide posts stand at x = ±0.305, mirrored about the origin.
        /// </summary>
        public const float PumpPostX = 0.305f;
        public const float GovernorGearing = 2f;

        /// <summary>
        /// The governor arms swing from 12° at rest to 42° at full spread.
        /// </summary>
        public const float GovernorRestAngle = 12f;
        public const float GovernorFullAngle = GovernorRestAngle + 30f;
        /// <summary>
        /// Hinge height, arm length and ball radius of the governor. Shaft and Pinion also use the
        /// hinge and arm values as x positions.
        /// </summary>
        const float GovernorHinge = 0.42f;
        const float GovernorArm = 0.17f;
        const float GovernorBall = 0.036f;

        /// <summary>
        /// Shaft uses this 0.15 as the coupling's outer radius.
        /// </summary>
        public const float TapLeverSeconds = 0.15f;

        /// <summary>
        /// Bottom of the downward spout and top of the downward stream.
        /// </summary>
        public const float TapDownMouthY = -0.26f;

        public const float PipeSleeveLow = 0.34375f;
        public const float PipeSleeveHigh = 0.65625f;
        public const float PipeSleeveLength = 0.0625f;

        /// <summary>
        /// Three offsets; StampLift's index / 3 phase steps a third of a stroke per index.
        /// </summary>
        public static readonly float[] StampStems = { -0.25f, 0f, 0.25f };

        public static readonly Vector3 Strike = new(0.02f, 0.5f, -0.21f);
        /// <summary>
        /// Pivot works out to (-0.4, 0.675, -0.21): left of the strike point, 0.175 above it, in
        /// the same z plane.
        /// </summary>
        public static readonly Vector3 Pivot = new(-0.4f, Strike.y + 0.175f, Strike.z);

        public static readonly Vector3 PumpAt = new(0.35f, 0.5f, 0.35f);
        public static readonly Vector3 ChimneyAt = new(-0.25f, 0.5f, -0.25f);
        public static readonly Vector3 GovernorAt = new(0.22f, 0.5f, 0.19f);
        public static readonly Vector3 TapMouth = new(0.47f, -0.06f, 0f);

        /// <summary>
        /// from is the distance from the x axis. Shapes are tested from the outside in: coupling
        /// flange, end caps, then the bare shaft.
        /// </summary>
        public static Paint Shaft(Vector3 p, bool coupling, bool endMinus, bool endPlus)
        {
            float from = Mathf.Sqrt(p.y * p.y + p.z * p.z);

            // Flange spans x 0.36 to 0.48. Inside radius 0.15 it is iron, with a dark rim past
            // 0.135 and a dark groove 0.016 wide at x = 0.42.
            if (coupling && p.x > 0.36f && p.x < 0.48f)
            {
                if (from <= TapLeverSeconds)
                    return Mathf.Abs(p.x - GovernorHinge) < 0.008f ? Paint.IronDark
                        : from > 0.135f ? Paint.IronDark : Paint.Iron;
                // Four circles of radius 0.022 (0.022² = 0.000484), centred 0.105 from the axis at
                // 45°, 135°, 225° and 315°.
                for (int i = 0; i < 4; i++)
                {
                    float side = i * Mathf.PI * 0.5f + Mathf.PI / 4f;
                    float dy = p.y - Mathf.Cos(side) * 0.105f;
                    float dz = p.z - Mathf.Sin(side) * 0.105f;
                    if (dy * dy + dz * dz < 0.000484f && p.x < 0.5f)
                        return Paint.IronEdge;
                }
            }

            // && binds tighter than ||, so this reads (endMinus && x < -0.42) || (endPlus && x >
            // 0.42). Each cap has radius 0.095 and a dark ring beyond 0.08.
            if (endMinus && p.x < -0.42f || endPlus && p.x > GovernorHinge)
                if (from <= 0.095f)
                    return from > PumpStrokeHeight ? Paint.IronDark : Paint.Iron;

            if (from > ShaftRadius) return Paint.None;

            // Ridge strip 0.032 wide along the upper side: bright between x -0.3 and 0.3, dark
            // toward the ends.
            if (Mathf.Abs(p.z) < 0.016f && p.y > 0.05f)
                return p.x > -0.3f && p.x < SawBladeHeight
                    ? Paint.IronEdge : Paint.IronDark;

            // The outer 0.012 of the lower half is dark, so the shaft reads as shaded underneath.
            return from > 0.058f && p.y < 0f ? Paint.IronDark : Paint.Iron;
        }

        /// <summary>
        /// Square stem measured by its half widths. The cap (0.71 to 0.76) is tested first, then
        /// the collar (0.55 to 0.59), then the timber stem from 0.3 to 0.71, whose outer 0.01 is
        /// dark.
        /// </summary>
        public static Paint StampStem(Vector3 p)
        {
            float along = Mathf.Abs(p.x), across = Mathf.Abs(p.z);

            if (p.y >= 0.71f && p.y <= 0.76f
                && along < 0.05f && across < 0.05f) return p.y > 0.745f ? Paint.IronEdge : Paint.Iron;

            if (p.y >= 0.55f && p.y <= 0.59f && along < 0.047f && across < 0.047f)
                return Paint.IronDark;

            return p.y >= SawBladeHeight && p.y < 0.71f && along < 0.04f
                && across < 0.04f
                ? along > 0.03f || across > 0.03f ? Paint.TimberDark : Paint.Timber
                : Paint.None;
        }

        /// <summary>
        /// Two strokes per shaft turn; index shifts the phase by a third of a stroke. The stamp
        /// rises smoothly over 45% of a cycle, drops linearly in 5%, and rests for the other half.
        /// Example: turn 0.05, index 0 gives s = 0.1, t = 0.222, smoothstep = 0.126, lift 0.0126.
        /// </summary>
        public static float StampLift(float shaftTurn, int index)
        {
            float s = Frac(shaftTurn * 2f + index / 3f);
            return s < 0.45f ? StampStroke * Mathf.SmoothStep(0f, 1f, s / 0.45f)
                : s < 0.5f ? StampStroke * (1f - (s - 0.45f) / 0.05f) : 0f;
        }

        /// <summary>
        /// Disc 0.032 thick across x, radius 0.4. Steel dark hub inside 0.07, faint rings every
        /// 1/18 of radius, and 32 teeth past 0.36.
        /// </summary>
        public static Paint SawBlade(Vector3 q)
        {
            float from = Mathf.Sqrt(q.y * q.y + q.z * q.z);
            if (Mathf.Abs(q.x) >= 0.016f || from > CagePost) return Paint.None;
            if (from < ShaftRadius) return Paint.SteelDark;

            if (from > 0.36f)
            {
                // s is the position within one of 32 angular slots. The first quarter is the
                // bright edge, and past 0.7 is the gap between teeth.
                float s = Frac(Mathf.Atan2(q.z, q.y) / (2f * Mathf.PI) * 32f);
                return s > 0.7f ? Paint.None : s < 0.25f ? Paint.SteelEdge : Paint.Steel;
            }
            return Frac(from * 18f) < 0.08f ? Paint.SteelDark : Paint.Steel;
        }

        /// <summary>
        /// corner counts how many axes lie past CagePost. Two or more means a post or corner of the
        /// cage frame; corners past 0.47 are iron.
        /// </summary>
        public static Paint GearFrame(Vector3 p, int sides)
        {
            float u = Mathf.Abs(p.x), v = Mathf.Abs(p.y), w = Mathf.Abs(p.z);
            int corner = (u > CagePost ? 1 : 0) + (v > CagePost ? 1 : 0) + (w > CagePost ? 1 : 0);

            if (corner >= 2)
            {
                if (corner == 3 && (u > 0.47f || v > 0.47f || w > 0.47f)) return Paint.IronDark;
                return (u > 0.48f || v > 0.48f || w > 0.48f) && (u > CagePost ^ v > CagePost ^ w > CagePost)
                    ? Paint.TimberDark : Paint.Timber;
            }

            // Top and bottom faces always get bars whatever sides says. The three CageBar calls
            // rotate the axes so along is each face's normal, and the first hit wins.
            int bits = sides | PlusY | MinusY;
            return CageBar(p.x, p.y, p.z, PlusX, MinusX, bits, out Paint a) ? a
                : CageBar(p.y, p.z, p.x, PlusY, MinusY, bits, out Paint b) ? b
                : CageBar(p.z, p.x, p.y, PlusZ, MinusZ, bits, out Paint c) ? c
                : Paint.None;
        }

        /// <summary>
        /// Paints one cage face only when its side bit is set and the point lies in the face's slab
        /// past CagePost.
        /// </summary>
        static bool CageBar(float along, float run, float across,
            int plus, int minus, int bits, out Paint paint)
        {
            paint = Paint.None;
            if ((bits & (along > 0 ? plus : minus)) == 0 || Mathf.Abs(along) < CagePost) return false;

            // off is the distance from the face centre within the face. Within 0.11 the face has a
            // ring from 0.075 to 0.11 around an empty hole, dark past 0.1.
            float off = Mathf.Sqrt(run * run + across * across);
            if (off < 0.11f)
            {
                if (off <= StampStroke - 0.025f) return false;
                paint = off > StampStroke ? Paint.IronDark : Paint.Iron;
                return true;
            }

            // Otherwise the face carries one bar 0.09 wide running along run; its outermost 0.02
            // past 0.48 is dark.
            if (Mathf.Abs(across) >= 0.045f) return false;
            paint = Mathf.Abs(along) > 0.48f ? Paint.TimberDark : Paint.Timber;
            return true;
        }

        /// <summary>
        /// Gear on a vertical axle, measured by off, the distance from the y axis. The axle is
        /// tested first, then the hub, the disc and the teeth.
        /// </summary>
        public static Paint CrownWheel(Vector3 p)
        {
            const float axle = GearAxleRadius;
            float off = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            if (off <= axle && Mathf.Abs(p.y) < 0.46f) return Paint.Iron;

            // Hub of radius 0.09 from y -0.3 to -0.15; the top and bottom 0.015 are edge paint.
            if (off <= 0.09f && p.y >= -0.3f && p.y <= -0.15f)
                return p.y > -0.165f || p.y < -0.285f
                    ? Paint.IronEdge : Paint.IronDark;

            // Disc from y -0.26 to -0.18, radius 0.32. Past 0.3 is an iron tyre; inside is timber,
            // with dark grooves along the x and z axes.
            if (p.y >= TapDownMouthY && p.y < TappetX && off <= 0.32f)
            {
                if (off > SawBladeHeight)
                    return p.y > -0.19f ? Paint.Iron : Paint.IronDark;
                if (Mathf.Abs(p.x) < 0.008f || Mathf.Abs(p.z) < 0.008f) return Paint.TimberDark;
                return p.y > -0.19f ? Paint.Timber : Paint.TimberDark;
            }

            // Sixteen teeth on the ring 0.22 to 0.31 above the disc. Where |s - 0.5| < 0.22, the
            // tooth fills 44% of each slot. The top 0.015 is plain wood and the outer slot
            // fraction is dark.
            if (p.y >= TappetX && p.y <= -0.1f && off >= 0.22f && off <= 0.31f)
            {
                float s = Frac(Mathf.Atan2(p.z, p.x) / (2f * Mathf.PI) * 16f);
                if (Mathf.Abs(s - 0.5f) < 0.22f)
                    if (p.y > -0.115f)
                        return Paint.Wood;
                    else
                        return Mathf.Abs(s - 0.5f) > 0.17f
                            ? Paint.WoodDark : Paint.Wood;
            }

            return Paint.None;
        }

        /// <summary>
        /// Gear on the x axis: axle from x 0.15 to 0.5, plates at x 0.17 and 0.33, and bars between
        /// the plates.
        /// </summary>
        public static Paint Pinion(Vector3 p)
        {
            float from = Mathf.Sqrt(p.y * p.y + p.z * p.z);

            if (p.x >= 0.15f && p.x <= 0.5f && from <= GearAxleRadius)
                return Paint.Iron;

            // Plates are 0.032 thick with radius 0.125; the rim past 0.11 is iron dark.
            if ((Mathf.Abs(p.x - GovernorArm) < 0.016f
                || Mathf.Abs(p.x - 0.33f) < 0.016f)
                && from <= 0.125f)
                return from > 0.11f ? Paint.IronDark : Paint.TimberDark;

            if (p.x > GovernorArm && p.x < 0.33f)
                for (int i = 0; i < 8; i++)
                {
                    // Eight round bars of radius 0.017 (0.017² ≈ 0.000289), centred 0.1 from the
                    // axis, starting at 22.5° and spaced 45°.
                    float edge = i * Mathf.PI * 0.25f + Mathf.PI / 8f;
                    float dy = p.y - Mathf.Cos(edge) * StampStroke;
                    float dz = p.z - Mathf.Sin(edge) * StampStroke;
                    if (dy * dy + dz * dz < 0.00028900002f) return Paint.Wood;
                }

            return Paint.None;
        }

        /// <summary>
        /// spread is clamped to 0..1: 0 gives 12°, 0.5 gives 27°, 1 gives 42°.
        /// </summary>
        public static float GovernorAngle(float spread) =>
            GovernorRestAngle + (GovernorFullAngle - GovernorRestAngle) * Mathf.Clamp01(spread);

        /// <summary>
        /// The ball hangs from the hinge at (0, 0.42, 0) on an arm of 0.17, mirrored by side ±1. At
        /// spread 0 (12°) it sits at x = ±0.035, y = 0.254; at spread 1 (42°) at x = ±0.114, y =
        /// 0.294.
        /// </summary>
        public static Vector3 GovernorBallAt(float spread, int side)
        {
            float tilt = GovernorAngle(spread) * Mathf.Deg2Rad;
            return new Vector3(side * GovernorArm * Mathf.Sin(tilt),
                GovernorHinge - GovernorArm * Mathf.Cos(tilt), 0f);
        }

        /// <summary>
        /// Only exact single bits turn the pinion. PlusX, combined bits and any other value give
        /// identity.
        /// </summary>
        public static Quaternion PinionFacing(int side) => side switch
        {
            MinusZ => Quaternion.Euler(0f, 90f, 0f),
            PlusZ => Quaternion.Euler(0f, -90f, 0f),
            MinusX => Quaternion.Euler(0f, 180f, 0f),
            _ => Quaternion.identity
        };

        /// <summary>
        /// Two uprights at x = Pivot.x, z = Pivot.z ± 0.075. arched is the distance to the nearer
        /// one. Base plates, caps and timber posts are tested first, so the pivot pin shows only
        /// between and beyond the posts.
        /// </summary>
        public static Paint HammerFrame(Vector3 p)
        {
            float across = Mathf.Abs(p.x - Pivot.x);
            float arched = Mathf.Min(Mathf.Abs(p.z - (Pivot.z - 0.075f)),
                Mathf.Abs(p.z - (Pivot.z + 0.075f)));

            if (p.y >= 0.5f && p.y < 0.52f && across < 0.045f && arched < 0.04f)
                return Paint.IronDark;

            if (p.y >= 0.74f && p.y <= 0.765f && across < 0.032f && arched < 0.032f)
                return Paint.Iron;

            if (p.y >= 0.52f && p.y < 0.74f && across < 0.025f && arched < 0.025f)
                return across > 0.017f || arched > 0.017f
                    ? Paint.TimberDark : Paint.Timber;

            // Pin of radius 0.014 along z through Pivot, reaching 0.105 either side.
            float axis = Mathf.Sqrt((p.x - Pivot.x) * (p.x - Pivot.x) + (p.y - Pivot.y) * (p.y - Pivot.y));
            return axis < 0.014f && Mathf.Abs(p.z - Pivot.z) < 0.105f
                ? Paint.IronEdge : Paint.None;
        }

        public static Paint Helve(Vector3 p)
        {
            float arched = Mathf.Abs(p.z - Pivot.z);

            // Head block around Strike.x, from y 0.51 to 0.645, with a bright striking face in its
            // lowest 0.015. It is tested before the beam, so it wins where they overlap between
            // 0.64 and 0.645.
            if (Mathf.Abs(p.x - Strike.x) < 0.05f && arched < 0.05f && p.y >= 0.51f && p.y < 0.645f)
                return p.y < 0.525f
                    ? Paint.IronEdge : Mathf.Abs(p.x - Strike.x) > 0.04f || arched > 0.04f
                        ? Paint.IronDark : Paint.Iron;

            // Iron bands at x = TappetX and x = Strike.x - 0.065 = -0.045. Inside the beam they
            // are painted dark, and the last test lets them stand slightly proud of the beam (half
            // width 0.042, y 0.633 to 0.717).
            bool cams = Mathf.Abs(p.x - TappetX) < 0.015f || Mathf.Abs(p.x - Strike.x + 0.065f) < 0.012f;
            if (p.x >= -0.44f && p.x <= 0.08f && arched < 0.035f && p.y >= 0.64f && p.y <= 0.71f)
            {
                if (cams) return Paint.IronDark;
                return arched > 0.026f || p.y > 0.7f
                    ? Paint.TimberDark : Paint.Timber;
            }

            return cams && arched < 0.042f && p.y >= 0.633f && p.y <= 0.717f
                ? Paint.IronDark : Paint.None;
        }

        public static Paint Tappet(Vector3 p)
        {
            // TappetTop(0) = 0.675 + (0.64 - 0.675) = 0.64, so the tappet post rises from 0.44 to
            // the beam's underside.
            float top = TappetTop(0f);
            return Mathf.Abs(p.x - TappetX) < 0.02f && Mathf.Abs(p.z - Pivot.z) < 0.02f
                && p.y >= 0.44f && p.y < top
                ? p.y > top - 0.012f ? Paint.IronEdge : Paint.Iron
                : Paint.None;
        }

        /// <summary>
        /// Four blows per shaft turn: a smooth rise to 13 over 60% of a cycle, a linear drop over
        /// 6%, then rest. Example: turn 0.16 gives s = 0.64 and lift 13 × (1 - 0.04 / 0.06) ≈ 4.33.
        /// </summary>
        public static float HammerLift(float shaftTurn)
        {
            float s = Frac(shaftTurn * 4f);
            return s < 0.6f ? HammerMostLift * Mathf.SmoothStep(0f, 1f, s / 0.6f)
                : s < 0.66f ? HammerMostLift * (1f - (s - 0.6f) / 0.06f) : 0f;
        }

        // Where the tappet's top edge stands with the helve lifted: its centre
        // turned about the pivot by the helve's own lift.
        public static float TappetTop(float liftDegrees)
        {
            float lift = liftDegrees * Mathf.Deg2Rad;
            float dx = TappetX - Pivot.x, dy = 0.64f - Pivot.y;
            // Rotates the offset (dx, dy) = (0.22, -0.035) by the lift. At 13° this gives 0.675 +
            // 0.22 × 0.225 - 0.035 × 0.974 ≈ 0.690.
            return Pivot.y + dx * Mathf.Sin(lift) + dy * Mathf.Cos(lift);
        }

        /// <summary>
        /// Square barrel measured from PumpAt: a cap at 0.8 to 0.83 with a bright centre square,
        /// two dark hoops, and a timber body 0.16 wide whose outer 0.01 is dark.
        /// </summary>
        public static Paint PumpBarrel(Vector3 p)
        {
            float du = Mathf.Abs(p.x - PumpAt.x), dv = Mathf.Abs(p.z - PumpAt.z);
            if (p.y >= 0.8f && p.y < 0.83f && du < ShaftRadius && dv < ShaftRadius)
                return du < 0.025f && dv < 0.025f
                    && p.y > 0.815f ? Paint.IronEdge : Paint.IronDark;

            if (p.y >= 0.5f && p.y < 0.8f)
            {
                if ((p.y >= 0.56f && p.y < 0.585f || p.y >= 0.735f && p.y < 0.76f) && du < 0.088f && dv < 0.088f)
                    return Paint.IronDark;
                if (du < PumpStrokeHeight && dv < PumpStrokeHeight)
                    return du > ShaftRadius || dv > ShaftRadius
                        ? Paint.TimberDark : Paint.Timber;
            }

            // Spout trough from x 0.13 to 0.28 at y 0.69 to 0.74. Above 0.705 only the side walls
            // past 0.022 remain, leaving an open channel. PumpStream falls just under its end.
            if (p.x >= 0.13f && p.x < PumpAt.x - ShaftRadius && dv < 0.035f && p.y >= 0.69f && p.y < 0.74f
                && (p.y < 0.705f || dv > 0.022f))
                return dv > 0.022f ? Paint.TimberDark : Paint.Timber;

            return Paint.None;
        }

        /// <summary>
        /// Crosshead at 0.93 to 0.965, wide in z and narrow in x, above a square rod from 0.7 to
        /// 0.93; the rod's corners are dark.
        /// </summary>
        public static Paint PumpRod(Vector3 p)
        {
            float du = Mathf.Abs(p.x - PumpAt.x), dv = Mathf.Abs(p.z - PumpAt.z);
            if (p.y >= 0.93f && p.y < 0.965f && du < 0.02f && dv < 0.065f)
                return p.y > 0.952f ? Paint.IronEdge : Paint.Iron;

            return p.y >= 0.7f && p.y < 0.93f && du < 0.015f && dv < 0.015f
                ? du > 0.009f && dv > 0.009f ? Paint.IronDark : Paint.Iron
                : Paint.None;
        }

        /// <summary>
        /// One stroke per turn, from 0 at turn 0 through 0.04 at a quarter turn to 0.08 at a half
        /// turn.
        /// </summary>
        public static float PumpStroke(float shaftTurn) =>
            0.04f * (1f - Mathf.Cos(shaftTurn * 2f * Mathf.PI));

        /// <summary>
        /// Centred on the local origin, not on PumpAt. Two posts 0.044 wide at x = ±0.305 up to
        /// 0.85, and a crossbar from 0.845 to 0.88 with a brass bush ring from 0.024 to 0.034
        /// around an open centre.
        /// </summary>
        public static Paint PumpGuide(Vector3 p)
        {
            if (p.y < 0.5f || p.y > 0.88f) return Paint.None;

            if ((Mathf.Abs(p.x - PumpPostX) < 0.022f || Mathf.Abs(p.x + PumpPostX) < 0.022f)
                && Mathf.Abs(p.z) < 0.022f
                && p.y < 0.85f)
                return p.y < 0.52f
                    ? Paint.Iron : Paint.IronDark;

            if (p.y >= 0.845f && Mathf.Abs(p.x) < 0.33f && Mathf.Abs(p.z) < 0.03f)
            {
                float from = Mathf.Sqrt(p.x * p.x + p.z * p.z);
                return from < 0.034f
                    ? from < 0.024f
                        ? Paint.None : Paint.Brass
                    : p.y > 0.868f
                        ? Paint.IronEdge : Paint.Iron;
            }

            return Paint.None;
        }

        /// <summary>
        /// Round rod of radius 0.02 up to a knob at 0.93. The rod is tested first, so it passes
        /// through the crossbar.
        /// </summary>
        public static Paint PumpPlunger(Vector3 p)
        {
            float from = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            if (p.y >= 0.42f && p.y < 0.93f && from < 0.02f)
                return from > 0.013f && p.x > 0f ? Paint.IronEdge : Paint.Iron;
            if (p.y >= 0.93f && p.y < 0.955f && from < 0.03f)
                return Paint.IronDark;
            if (p.y >= 0.6f && p.y < 0.64f)
            {
                // Eye rings at x = ±PumpPostX. The hole radius of 0.024 clears the guide posts'
                // 0.022 half width, and the eyes are tested before the bar so the holes stay
                // empty.
                for (int side = -1; side <= 1; side += 2)
                {
                    float du = p.x - side * PumpPostX, dv = Mathf.Sqrt(du * du + p.z * p.z);
                    if (dv < 0.042f) return dv < 0.024f ? Paint.None : Paint.IronDark;
                }
                if (Mathf.Abs(p.x) < 0.29f && Mathf.Abs(p.z) < 0.024f)
                    return p.y > 0.63f ? Paint.IronEdge : Paint.Iron;
            }
            return Paint.None;
        }

        /// <summary>
        /// Hollow round pipe around ChimneyAt: base flange, top rim, two bands at 0.74 and 0.96,
        /// and a wall from 0.055 to 0.075. Points inside 0.055 are empty.
        /// </summary>
        public static Paint Chimney(Vector3 p)
        {
            float u = p.x - ChimneyAt.x, v = p.z - ChimneyAt.z;
            float off = Mathf.Sqrt(u * u + v * v), height = p.y;

            if (height < 0.5f || height > 1.13f)
                return Paint.None;
            if (height < 0.525f)
                return off < StampStroke
                    ? off > 0.088f
                        ? Paint.IronDark : Paint.Iron
                    : Paint.None;
            if (height > 1.09f)
                return off < 0.092f && off > 0.05f
                    ? height > 1.115f
                        ? Paint.IronEdge : Paint.IronDark
                    : Paint.None;
            if ((Mathf.Abs(height - 0.74f) < 0.012f
                || Mathf.Abs(height - 0.96f) < 0.012f)
                && off < 0.083f && off > 0.05f)
                return Paint.IronDark;
            if (off > 0.075f || off < 0.055f)
                return Paint.None;
            // Above 0.98 the wall is tar. Below it, a strip about 1 radian wide (angles 1.6 to
            // 2.6) is lighter iron.
            if (height > 0.98f)
                return Paint.Tar;
            float angle = Mathf.Atan2(v, u);
            return angle > 1.6f && angle < 2.6f
                ? Paint.Iron : Paint.IronDark;
        }

        /// <summary>
        /// Layers by height above GovernorAt: a square plate to 0.52, a brass column of radius
        /// 0.025 to 0.57, then a square head to 0.62 with a bright top 0.015.
        /// </summary>
        public static Paint GovernorStand(Vector3 p)
        {
            float du = p.x - GovernorAt.x, dv = p.z - GovernorAt.z;
            float height = p.y, off = Mathf.Sqrt(du * du + dv * dv);

            if (height < 0.5f)
                return Paint.None;
            if (height < 0.52f)
                return Mathf.Abs(du) < 0.05f && Mathf.Abs(dv) < 0.05f
                    ? Paint.IronDark : Paint.None;
            if (height < 0.57f)
                return off < 0.025f ? Paint.Brass : Paint.None;
            if (height < 0.62f)
                return Mathf.Abs(du) < 0.035f && Mathf.Abs(dv) < 0.035f
                    ? height > 0.605f ? Paint.IronEdge : Paint.Iron
                    : Paint.None;
            return Paint.None;
        }

        /// <summary>
        /// q is in the governor's own frame, with the spindle on the y axis. Spindle and knob are
        /// tested first, then the sliding collar, then for each side the ball, the arm and the
        /// link.
        /// </summary>
        public static Paint Governor(Vector3 q, float spread)
        {
            float across = Mathf.Sqrt(q.x * q.x + q.z * q.z);

            if (q.y > 0.12f && q.y < 0.42999998f && across < 0.012f) return Paint.Iron;
            if (Vector3.Distance(q, new Vector3(0f, 0.445f, 0f)) < 0.022f) return Paint.Brass;

            float angle = GovernorAngle(spread) * Mathf.Deg2Rad;
            // restY matches the balls' height from GovernorBallAt, so the collar rides from 0.254
            // at rest to 0.294 at full spread.
            float restY = GovernorHinge - GovernorArm * Mathf.Cos(angle);
            if (Mathf.Abs(q.y - restY) < 0.014f && across < 0.022f)
                return q.y > restY + 0.007f ? Paint.Brass : Paint.BrassDark;

            Vector3 hing = new Vector3(0f, GovernorHinge, 0f);
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 bally = GovernorBallAt(spread, side);
                Vector3 middle = (hing + bally) * 0.5f;
                if (Vector3.Distance(q, bally) < GovernorBall)
                    return q.y - bally.y > 0.018f && q.x * side < bally.x * side
                        ? Paint.IronEdge : Paint.IronDark;
                if (Segment(q, hing, bally) < 0.011f) return Paint.Iron;
                // Link from the middle of the arm to the collar, ending 0.012 out from the
                // spindle.
                if (Segment(q, middle, new Vector3(side * 0.012f, restY, 0f)) < 0.009f) return Paint.Iron;
            }

            return Paint.None;
        }

        /// <summary>
        /// u and v are texel cells on a 64-per-unit grid: columns 26 to 37 (12 cells) in rows 7 and
        /// 10.
        /// </summary>
        public static bool IsFireSlit(int u, int v)
            => u >= 26 && u <= 37 && (v == 7 || v == 10);

        public static Paint FireGlow(Vector3 p)
        {
            for (int side = 0; side < 4; side++)
            {
                // For each of four sides, across is the distance out through that face and along
                // runs across it. Only a layer 1/64 thick just outside the face at 0.5 can glow.
                float along = side switch { 0 => -p.z, 1 => p.z, 2 => p.x, _ => -p.x };
                float across = side switch { 0 => p.x, 1 => -p.x, 2 => p.z, _ => -p.z };
                if (across < 0.5f || across > 0.5f + 0.015625f) continue;
                // Example: on side 0, p = (0.505, -0.385, 0) gives u = floor(0.5 × 64) = 32 and v
                // = floor(0.115 × 64) = 7, which is a slit.
                int u = Mathf.FloorToInt((along + 0.5f) * 64f);
                int v = Mathf.FloorToInt((p.y + 0.5f) * 64f);
                if (IsFireSlit(u, v)) return Paint.Ember;
            }

            return Paint.None;
        }

        /// <summary>
        /// Horizontal tap: the shared body and bonnet win first, then a pipe along x from 0.05 to
        /// 0.4, then a spout bending down to TapMouth with a dark opening near it.
        /// </summary>
        public static Paint TapBody(Vector3 p)
        {
            Paint body = TapBodyAndBonnet(p);
            if (body != Paint.None) return body;

            if (Segment(p, new(0.05f, 0f, 0f), new(0.4f, 0f, 0f)) < 0.036f)
                return p.y > 0.024f ? Paint.Brass : Paint.BrassDark;

            if (Segment(p, new(0.4f, 0f, 0f), TapMouth) < 0.034f)
                return Vector3.Distance(p, TapMouth) < 0.03f && p.x > 0.455f && p.y < -0.05f
                    ? Paint.IronDark : Paint.Brass;

            return Paint.None;
        }

        /// <summary>
        /// Tap whose spout points straight down. It widens from radius 0.032 to 0.04 below -0.23,
        /// with a dark bore of 0.02 in its lowest 0.01.
        /// </summary>
        public static Paint TapBodyDown(Vector3 p)
        {
            Paint body = TapBodyAndBonnet(p);
            if (body != Paint.None) return body;

            float poG = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            if (p.y < -0.04f && p.y > TapDownMouthY)
                if (poG < (p.y < -0.22999999f ? 0.04f : 0.032f))
                    return p.y < -0.24999999f && poG < 0.02f
                        ? Paint.IronDark
                        : p.x > 0.012f ? Paint.Brass : Paint.BrassDark;

            return Paint.None;
        }

        /// <summary>
        /// Body of radius 0.075 for |y| &lt; 0.065 that narrows past |y| 0.045: at y = 0.06 the
        /// radius is 0.06. The hex bonnet above uses Hex with half width 0.052.
        /// </summary>
        static Paint TapBodyAndBonnet(Vector3 p)
        {
            float across = Mathf.Sqrt(p.x * p.x + p.z * p.z);

            if (Mathf.Abs(p.y) < 0.065f
                && across < 0.075f - Mathf.Max(0f, Mathf.Abs(p.y) - 0.045f))
                return p.y > 0.03f ? Paint.Brass
                    : p.x < -0.03f ? Paint.BrassDark
                    : Paint.Brass;

            if (p.y >= 0.065f
                && p.y < 0.105f
                && Hex(p.x, p.z) < 0.052f)
                return p.y > 0.09f
                    ? Paint.Brass : Paint.BrassDark;

            return Paint.None;
        }

        public static Paint TapLever(Vector3 p)
        {
            float across = Mathf.Sqrt(p.x * p.x + p.z * p.z);

            // Stem up to 0.135, a flat handle from x -0.05 to 0.17, and a ball of radius 0.026 at
            // its end.
            if (p.y >= 0.105f && p.y < 0.135f && across < 0.016f)
                return Paint.Brass;

            if (p.y >= 0.13f && p.y < 0.155f && p.x > -0.05f && p.x < GovernorArm && Mathf.Abs(p.z) < 0.017f)
                return p.y > 0.145f ? Paint.Brass : Paint.BrassDark;

            return Vector3.Distance(p, new Vector3(0.18f, 0.142f, 0f))
                < 0.026f ? Paint.Brass : Paint.None;
        }

        /// <summary>
        /// Angles in degrees: open is 0, closed is a quarter turn back.
        /// </summary>
        public static float TapLeverTurn(bool open) => open ? 0f : -90f;

        /// <summary>
        /// Built along -x from -0.5 to -0.06: a hex nut from -0.13, a square pipe of half width
        /// 0.125, and a wider square flange past x -0.4375 with its last 0.01 dark.
        /// </summary>
        public static Paint TapInlet(Vector3 p)
        {
            if (p.x < -0.5f || p.x > -0.06f)
                return Paint.None;
            if (p.x > -0.13f)
                return Hex(p.y, p.z) < 0.062f ? p.x > -0.08f
                    ? Paint.BrassDark : Paint.Brass : Paint.None;

            // from is the larger of |y| and |z|, so equal values trace a square cross-section.
            float from = Mathf.Max(Mathf.Abs(p.y), Mathf.Abs(p.z));
            if (p.x < -0.4375f) return from < 0.15625f ? p.x < -0.49f
                ? Paint.CopperDark : Paint.Copper : Paint.None;
            return from < 0.125f ? p.y > StampStroke ? Paint.CopperEdge : Paint.Copper : Paint.None;
        }

        public static Paint TapStream(Vector3 p, float bottom)
        {
            if (p.y < bottom || p.y > -0.05f || Mathf.Abs(p.z) > 0.022f)
                return Paint.None;
            // The stream's x centre curves outward with the square root of the drop. At y -0.06 it
            // is 0.48, at -0.285 it is 0.59, and at -0.96 it is 0.70. Max(0, …) holds points just
            // below the mouth at 0.48.
            float slump = Mathf.Sqrt(Mathf.Max(0f, (-0.06f - p.y) / 0.9f));
            float fall = 0.48f + 0.22f * slump;
            return Mathf.Abs(p.x - fall) < 0.022f ? Paint.Water : Paint.None;
        }

        public static Paint TapStreamDown(Vector3 p, float bottom)
        {
            // Straight square column 0.04 wide from the downward mouth to bottom.
            if (p.y < bottom || p.y > TapDownMouthY || Mathf.Abs(p.x) > 0.02f
                || Mathf.Abs(p.z) > 0.02f)
                return Paint.None;
            return Paint.Water;
        }

        public static Quaternion TapFacing(Vector3Int facing)
        {
            // Any negative x gives a half turn. Otherwise only z is read: -z gives +90° yaw, +z
            // gives -90°, and anything else gives identity.
            return facing.x >= 0 ? facing.z < 0 ? Quaternion.Euler(0f, 90f, 0f) : facing.z > 0
                    ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity
                : Quaternion.Euler(0f, 180f, 0f);
        }

        public static Quaternion TapInletFacing(Vector3Int side)
        {
            // Any positive x gives a half turn. Otherwise the order is z, then y: y sides roll
            // about z by ±90°, and the zero vector gives identity, leaving the inlet toward -x.
            return side.x <= 0 ? side.z < 0 ? Quaternion.Euler(0f, -90f, 0f)
                    : side.z > 0 ? Quaternion.Euler(0f, 90f, 0f)
                    : side.y < 0 ? Quaternion.Euler(0f, 0f, 90f)
                    : side.y > 0 ? Quaternion.Euler(0f, 0f, -90f) : Quaternion.identity
                : Quaternion.Euler(0f, 180f, 0f);
        }

        /// <summary>
        /// Distance from p to segment ab. t is clamped to 0..1, so points past either end measure
        /// to that endpoint, giving rounded ends.
        /// </summary>
        static float Segment(Vector3 p, Vector3 a, Vector3 b)
        {
            var d = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, d) / Vector3.Dot(d, d));
            return Vector3.Distance(p, a + d * t);
        }

        /// <summary>
        /// Hexagon distance with flats facing ±a and corners toward ±b (0.866 ≈ sin 60°). Example:
        /// Hex(0.052, 0) = 0.052 and Hex(0, 0.06) ≈ 0.052.
        /// </summary>
        static float Hex(float a, float b)
        {
            a = Mathf.Abs(a);
            b = Mathf.Abs(b);
            return Mathf.Max(a, a * 0.5f + b * 0.866f);
        }

        public static Paint PumpStream(Vector3 p)
        {
            // Column of water 0.035 wide in x below the barrel spout's open end, down to 0.5.
            return p.x >= 0.125f && p.x < 0.16f && Mathf.Abs(p.z - PumpAt.z) < 0.02f
                && p.y >= 0.5f && p.y < 0.705f
                ? Paint.Water
                : Paint.None;
        }

        /// <summary>
        /// Wheel on the x axis, with the parts tested in order: an octagonal axle, two hubs at |x|
        /// 0.36, spokes, side rims from 0.4 to 0.46, then the sole ring and buckets between the
        /// rims.
        /// </summary>
        public static Paint WaterWheel(Vector3 p)
        {
            float du = Mathf.Abs(p.x), from = Mathf.Sqrt(p.y * p.y + p.z * p.z);
            float angle = Mathf.Atan2(p.z, p.y);
            // beyond is the larger of the square and diagonal distances, so beyond ≤ 0.18 is an
            // octagon. The dark lines fall every 45°, offset by half a step, on its corners.
            float beyond = Mathf.Max(Mathf.Max(Mathf.Abs(p.y), Mathf.Abs(p.z)), (Mathf.Abs(p.y) + Mathf.Abs(p.z)) * 0.7071f);
            if (beyond <= 0.18f && du <= 0.5f)
                return Mathf.Abs(du - 0.45f) < 0.025f
                    ? Paint.IronDark : Frac(angle / (Mathf.PI / 4f) + 0.5f) < 0.06f
                        ? Paint.TimberDark : Paint.Timber;
            if (Mathf.Abs(du - 0.36f) < 0.035f
                && from <= 0.32f)
            {
                if (from > 0.29f)
                    return Paint.IronDark;
                // Eight bolts of radius 0.022 on a circle of 0.245, placed between the eight
                // spokes.
                for (int i = 0; i < 8; i++)
                {
                    float edge = i * Mathf.PI * 0.25f + Mathf.PI / 8f;
                    float dy = p.y - Mathf.Cos(edge) * 0.245f;
                    float dz = p.z - Mathf.Sin(edge) * 0.245f;
                    if (dy * dy + dz * dz < 0.000484f)
                        return Paint.IronEdge;
                }
                return Paint.Iron;
            }
            if (Mathf.Abs(du - 0.36f) < 0.035f
                && from > 0.28f && from < 1.08f && NearSpoke(angle, from, 8, 0.05f))
                return Mathf.Abs(du - 0.36f) > 0.025f ? Paint.TimberDark : Paint.Timber;

            if (du >= CagePost && du <= 0.46f
                && from >= 1.05f
                && from <= 1.45f)
            {
                if (from > 1.42f
                    || from < 1.08f)
                    return Paint.TimberDark;
                // Radial dark lines every 45°. The width fraction 0.096 / from keeps their arc
                // length near 0.075 at any radius.
                return Frac(angle / (Mathf.PI / 4f)) < 0.096f / from ? Paint.TimberDark : Paint.Timber;
            }

            if (du >= CagePost)
                return Paint.None;

            // Sole ring from 1.05 to 1.1, split by 24 dark lines.
            if (from >= 1.05f && from <= 1.1f)
                return Frac(angle / (2f * Mathf.PI) * 24f) < 0.06f ? Paint.TimberDark : Paint.Wood;

            // Twenty-four blades spaced π/12. The twist grows with radius, reaching 0.3559 at 1.32
            // (0.647 × 0.55, so both branches meet) and 0.6059 at 1.44. The blade half width of
            // 0.022 is measured as arc length.
            if (from > 1.1f && from <= 1.44f)
            {
                const float spokeA = Mathf.PI / 12f;
                float rise = (from - 1.1f) / 0.34f;
                float twist = from < 1.32f ? rise * 0.55f : 0.3558824f + (from - 1.32f) / 0.12f * 0.25f;
                float across = angle + twist * spokeA;
                if (Mathf.Abs((across - Mathf.Round(across / spokeA) * spokeA) * from) <= 0.022f)
                    return from > 1.4f
                        ? Paint.TimberDark : Paint.Wood;
            }

            return Paint.None;
        }

        // Whether (angle, radius) falls inside one of a wheel's evenly spaced
        // spokes of the given half width.
        static bool NearSpoke(float angle, float radius, int count, float halfWidth)
        {
            float every = 2f * Mathf.PI / count;
            // near is the angle to the closest spoke centre. Sin(near) × radius is the
            // perpendicular distance from that spoke's centre line.
            float near = angle - Mathf.Round(angle / every) * every;
            return Mathf.Abs(Mathf.Sin(near) * radius) <= halfWidth && Mathf.Cos(near) > 0f;
        }

        /// <summary>
        /// Fractional part in [0, 1), also for negatives: Frac(-0.25) = 0.75. This matters because
        /// Atan2 returns negative angles.
        /// </summary>
        static float Frac(float v) => v - Mathf.Floor(v);
    }
}
