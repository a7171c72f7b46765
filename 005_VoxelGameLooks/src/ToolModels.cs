/*
 * Describes props, ore lumps, heaps, workshop goods and tools as functions that map a point in
 * metres to a paint, and turns any such function into a Unity mesh. The shapes combine analytic
 * solids (ellipsoids, superellipses, octagons, parabolic heaps) with integer hashing and value
 * noise, so the same point always gives the same paint; their only shared state is the leaf and
 * needle tables that the static constructor fills once. Build and BuildVoxels call Fill to sample
 * a shape at every voxel centre and pack paint and shade into one texel, then merge exposed faces
 * greedily into quads whose UVs hit that texel's cell in a palette made by CreatePalette.
 * BuildSkinnedVoxels samples the same grid but emits one quad per exposed face, with bone weights
 * shared at each lattice corner. A mesh shows the right colours only with a palette of the same
 * paint count and the four shade columns in Shades.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelGame.Looks {
    /// <summary>
    /// Voxel shapes for tools, lumps, heaps and workshop goods. Each shape maps a point in metres to a palette
    /// paint. <see cref="Build"/> samples it on a grid of <see cref="Resolution"/> voxels a block and merges equal
    /// neighbouring faces into quads. It gives each paint a streaked, speckled or flat pick from the
    /// <see cref="Shades"/> ramp. Tools lie along X, with the handle towards -X.
    /// </summary>
    public static class ToolModels {
        /// <summary>
        /// The lime lump's break plane, in the lump's unit coordinates: LimeLump removes every
        /// point whose dot product with this normal, less LimeBreakDepth (0.5 in the same units)
        /// plus up to 0.04 of noise, comes out positive.
        /// </summary>
        private static readonly Vector3 LimeBreakNormal = new Vector3(-0.3f, 0.2f, -1f).normalized;
        private const float LimeBreakDepth = 0.5f;
        /// <summary>
        /// MortarDollop removes every point whose dot product with this unit direction exceeds
        /// MortarCutAt, 0.13 m, slicing a flat face off the side the direction points to, mostly
        /// towards -X and -Z.
        /// </summary>
        private static readonly Vector3 MortarCut = new Vector3(-0.6f, 0.1f, -0.8f).normalized;
        private const float MortarCutAt = 0.13f;
        /// <summary>
        /// Centre in metres of the sphere CementCone hollows out. It lies about 0.156 m from the
        /// axis and 0.035 m up, just above the cone's flank there (about 0.026 m), so the 0.055 m
        /// sphere bites into that flank near the foot.
        /// </summary>
        private static readonly Vector3 CementScoop = new Vector3(-0.12f, 0.035f, -0.1f);
        private const float CementScoopRadius = 0.055f;
        /// <summary>
        /// The top of IronPlate's upper plate, which starts at 0.026 and is 0.025 thick.
        /// </summary>
        public const float IronPlatesHeight = 0.051f;
        /// <summary>
        /// CoalLump also adds this value as the phase of its bands, so changing it moves the coal
        /// bands too.
        /// </summary>
        public const float TarPotHeight = 0.3f;
        /// <summary>
        /// The pot's widest radius, 0.125 + 0.045, reached by TarPot's profile. CoalLump and
        /// RawCopperLump also use this value as their lumps' X radius.
        /// </summary>
        public const float TarPotBelly = 0.17f;
        /// <summary>
        /// QuicklimePile also uses this value as the broken lump's Z radius.
        /// </summary>
        public const float TarPotMouth = 0.125f;
        /// <summary>
        /// The stick's segment ends at y 0.42 and has radius 0.014, so it reaches about 0.434.
        /// </summary>
        public const float TarStickTop = 0.43f;
        public const float BarrelHeight = 0.74f;
        /// <summary>
        /// Equals BarrelOuterRadius at y 0 and at BarrelHeight, where its parabola gives 0.285 -
        /// 0.05.
        /// </summary>
        public const float BarrelHeadRadius = 0.235f;
        public const float BarrelBilgeRadius = 0.285f;
        /// <summary>
        /// Wall, croze and head thickness are each 0.031 m, just under two voxels at Resolution 64
        /// (0.031 × 64 ≈ 1.98).
        /// </summary>
        private const float BarrelWall = 0.031f;
        private const float BarrelCroze = 0.031f;
        private const float BarrelHeadThickness = 0.031f;
        /// <summary>
        /// Each stave spans 360 / 16 = 22.5 degrees.
        /// </summary>
        private const int BarrelStaves = 16;
        /// <summary>
        /// BarrelOf also uses this width for the dark joints between staves, the dark bands at the
        /// stave ends and the bung stopper's reach beyond the wall.
        /// </summary>
        private const float BarrelHoopProud = 0.016f;
        /// <summary>
        /// Each hoop is twice this, 0.048 m, tall.
        /// </summary>
        private const float BarrelHoopHalf = 0.024f;
        /// <summary>
        /// Hoop centre heights, in pairs mirrored about mid height 0.37: 0.055 and 0.685, 0.2 and
        /// 0.54.
        /// </summary>
        private static readonly float[] BarrelHoopsAt = { 0.055f, 0.2f, 0.54f, 0.685f };
        /// <summary>
        /// With BarrelHeight 0.74 the water surface of a full barrel stands at 0.69.
        /// </summary>
        private const float BarrelWaterBelowRim = 0.05f;
        /// <summary>
        /// A dark ring 0.012 wide surrounds the stopper in the wall.
        /// </summary>
        private const float BarrelBungRadius = 0.034f;
        /// <summary>
        /// Both markers are negative, so they never clash with a cut index, which runs from 0 to
        /// cuts - 1.
        /// </summary>
        private const int OutsideLump = -2;
        private const int RoundedSurface = -1;
        /// <summary>
        /// DryLeavesHeap also compares a hash against this count, so changing it changes how many
        /// leaves are green as well as how many there are.
        /// </summary>
        private const int Leaves = 30;
        /// <summary>
        /// The leaf tables are filled by the static constructor before any shape can read them;
        /// each leaf has a centre, a frame of axis, side and normal, and a half length.
        /// </summary>
        private static readonly Vector3[] LeafCentre = new Vector3[Leaves];
        private static readonly Vector3[] LeafAxis = new Vector3[Leaves];
        private static readonly Vector3[] LeafSide = new Vector3[Leaves];
        private static readonly Vector3[] LeafNormal = new Vector3[Leaves];
        private static readonly float[] LeafHalf = new float[Leaves];
        private const int Needles = 12;
        private const float NeedleRadius = 0.0115f;
        /// <summary>
        /// Needle tables: a centre, a unit axis and a half length each, filled by the static
        /// constructor.
        /// </summary>
        private static readonly Vector3[] NeedleCentre = new Vector3[Needles];
        private static readonly Vector3[] NeedleAxis = new Vector3[Needles];
        private static readonly float[] NeedleHalf = new float[Needles];

        /// <summary>The voxels a block spans along a side.</summary>
        public const int Resolution = 64;

        /// <summary>Speckled paints pick one shade per cell, this many cells a block.</summary>
        private const float SpeckleCells = 32f;

        /// <summary>The height a tool's long axis runs at.</summary>
        public const float AxisY = 0.09375f;

        /// <summary>The four tool heads: stone, copper, iron and steel.</summary>
        public static readonly Head StoneHead = new Head(Paint.Stone, Paint.StoneEdge, Paint.Copper);
        /// <summary>
        /// Only StoneHead borrows another material, Copper, for its fittings; the metal heads use
        /// their own dark shade.
        /// </summary>
        public static readonly Head CopperHead = new Head(Paint.Copper, Paint.CopperEdge, Paint.CopperDark);
        public static readonly Head IronHead = new Head(Paint.Iron, Paint.IronEdge, Paint.IronDark);
        public static readonly Head SteelHead = new Head(Paint.Steel, Paint.SteelEdge, Paint.SteelDark);

        /// <summary>The base colours of wood, stone and copper.</summary>
        public static readonly Color32 Wood = new Color32(194, 150, 94, 255);
        public static readonly Color32 StoneGrey = new Color32(138, 143, 150, 255);
        public static readonly Color32 Copper = new Color32(217, 128, 52, 255);

        /// <summary>The brightness of the palette's four shade columns.</summary>
        private static readonly float[] Shades = {0.9f, 0.96f, 1.02f, 1.08f};

        /// <summary>
        /// A voxel's paint, that is its palette row. None is empty space and has no row. The rows follow the
        /// enum in order.
        /// </summary>
        public enum Paint : byte {
            /// <summary>
            /// None must stay 0: Fill and the mesh builders treat texel and paint 0 as empty space.
            /// Wood, paint 1, is palette row 0.
            /// </summary>
            None = 0,
            Wood, WoodDark,
            Stone, StoneEdge, Copper, CopperEdge, CopperDark,
            Coal, CoalShine,
            Iron, IronEdge, IronDark, Rust, Malachite, MalachiteDark,
            Charcoal, Coke,
            DryLeaf, DryLeafGreen,
            Steel, SteelEdge, SteelDark,
            Brick, BrickDark, Water, Peat, PeatDark, DryNeedle, Tar, TarShine, Earthenware, EarthenwareDark,
            Timber, TimberDark, Brass, BrassDark, Ember,
            /// <summary>
            /// Cement is last, and PaintCount reads its value, so a paint added after it needs
            /// PaintCount, a ColorOf case and an IsSpeckled decision.
            /// </summary>
            Lime, LimeDark, LimeCore, Mortar, Cement,
        }

        /// <summary>How a paint picks its shade: streaked along runs, speckled per cell or flat.</summary>
        public enum Shading : byte {
            /// <summary>
            /// Flat paints all use FlatShade, column 2, whose brightness is 1.02.
            /// </summary>
            Streaked = 0,
            Speckled = 1,
            Flat = 2,
        }

        /// <summary>The axis that streaks run along.</summary>
        public enum StreakAxis : byte {
            /// <summary>
            /// X gives shade runs along X within each Y-Z column of voxels, Y runs along Y; Fill
            /// picks between them.
            /// </summary>
            X = 0,
            Y = 1,
        }

        /// <summary>
        /// Equals 42, the count of non-empty paints, only while Cement stays the last enum member.
        /// </summary>
        private const int PaintCount = (int)Paint.Cement;

        /// <summary>The base colour of a paint, before the shade ramp.</summary>
        public static Color32 ColorOf(Paint paint) {
            // Dark variants come from Scale, e.g. WoodDark = Wood × 0.68 = (131, 102, 63), each
            // channel truncated by the byte cast.
            switch (paint) {
                case Paint.Wood: return Wood;
                case Paint.WoodDark: return Scale(Wood, 0.68f);
                case Paint.Stone: return StoneGrey;
                case Paint.StoneEdge: return new Color32(196, 201, 208, 255);
                case Paint.Copper: return Copper;
                case Paint.CopperEdge: return new Color32(240, 170, 104, 255);
                case Paint.CopperDark: return Scale(Copper, 0.66f);
                case Paint.Coal: return CoalBlack;
                case Paint.CoalShine: return new Color32(92, 94, 104, 255);
                case Paint.Iron: return IronGrey;
                case Paint.IronEdge: return new Color32(222, 228, 236, 255);
                case Paint.IronDark: return Scale(IronGrey, 0.58f);
                case Paint.Rust: return Rust;
                case Paint.Malachite: return MalachiteGreen;
                case Paint.MalachiteDark: return Scale(MalachiteGreen, 0.55f);
                case Paint.Charcoal: return CharcoalBlack;
                case Paint.Coke: return CokeGrey;
                case Paint.DryLeaf: return DryLeafOchre;
                case Paint.DryLeafGreen: return new Color32(118, 128, 58, 255);
                case Paint.Steel: return SteelBlue;
                case Paint.SteelEdge: return new Color32(226, 236, 248, 255);
                case Paint.SteelDark: return new Color32(52, 62, 82, 255);
                case Paint.Brick: return BrickRed;
                case Paint.BrickDark: return new Color32(120, 56, 38, 255);
                case Paint.Water: return WaterBlue;
                case Paint.Peat: return PeatBrown;
                case Paint.PeatDark: return new Color32(62, 44, 32, 255);
                case Paint.DryNeedle: return new Color32(150, 80, 38, 255);
                case Paint.Tar: return TarBlack;
                case Paint.TarShine: return new Color32(112, 84, 60, 255);
                case Paint.Earthenware: return Terracotta;
                case Paint.EarthenwareDark: return new Color32(118, 72, 46, 255);
                case Paint.Timber: return new Color32(122, 92, 62, 255);
                case Paint.TimberDark: return new Color32(78, 58, 40, 255);
                case Paint.Brass: return new Color32(206, 166, 76, 255);
                case Paint.BrassDark: return new Color32(140, 108, 46, 255);
                case Paint.Ember: return new Color32(255, 150, 50, 255);
                case Paint.Lime: return LimeWhite;
                case Paint.LimeDark: return new Color32(176, 174, 166, 255);
                case Paint.LimeCore: return new Color32(158, 152, 138, 255);
                case Paint.Mortar: return MortarGrey;
                case Paint.Cement: return CementGrey;
                // Paint.None and any value outside the enum give Color32's default, zero in every
                // channel including alpha.
                default: return new Color32();
            }
        }

        /// <summary>
        /// These base colours are read by ColorOf and by callers; static field initialisers run in
        /// textual order, before the static constructor body.
        /// </summary>
        public static readonly Color32 LimeWhite = new Color32(226, 224, 214, 255);
        public static readonly Color32 MortarGrey = new Color32(168, 164, 152, 255);
        public static readonly Color32 CementGrey = new Color32(150, 153, 146, 255);
        public static readonly Color32 CoalBlack = new Color32(40, 40, 44, 255);
        public static readonly Color32 IronGrey = new Color32(176, 183, 194, 255);
        public static readonly Color32 Rust = new Color32(146, 78, 52, 255);
        public static readonly Color32 MalachiteGreen = new Color32(46, 150, 96, 255);
        public static readonly Color32 CharcoalBlack = new Color32(52, 46, 42, 255);
        public static readonly Color32 CokeGrey = new Color32(124, 126, 132, 255);
        public static readonly Color32 DryLeafOchre = new Color32(176, 132, 58, 255);
        public static readonly Color32 SteelBlue = new Color32(108, 136, 176, 255);
        public static readonly Color32 RawCopperBrown = new Color32(143, 84, 40, 255);
        public static readonly Color32 BrickRed = new Color32(178, 86, 54, 255);
        public static readonly Color32 WaterBlue = new Color32(48, 112, 140, 255);
        public static readonly Color32 PeatBrown = new Color32(104, 74, 50, 255);
        public static readonly Color32 TarBlack = new Color32(40, 26, 18, 255);
        public static readonly Color32 Terracotta = new Color32(178, 112, 72, 255);

        /// <summary>The vertex colour carried by every mesh that <see cref="BuildVoxels"/> builds.</summary>
        public static readonly Color32 UnderOpenSky = new Color32(255, 0, 255, 255);

        /// <summary>
        /// Lays out the dry-leaf heap's needles and leaves with Hash01 under fixed seeds 503 and
        /// 501, so the layout is the same on every run.
        /// </summary>
        static ToolModels() {
            // Taking the square root of a uniform value spreads centres evenly over a disc of
            // radius 0.16. Height follows 0.08(1 - t²) + 0.012 with t = r / 0.22; e.g. r 0.11
            // gives t 0.5 and height 0.072.
            for (int i = 0; i < Needles; i++) {
                float angle = Hash01(i, 503, 1) * 2f * Mathf.PI;
                float radius = Mathf.Sqrt(Hash01(i, 503, 2)) * 0.16f;
                float t = radius / 0.22f;
                float height = 0.08f * (1f - t * t) + 0.012f;
                NeedleCentre[i] = new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
                float heading = Hash01(i, 503, 3) * 2f * Mathf.PI;
                // The vertical part of the heading is at most ±0.15 before normalising, so needles
                // lie nearly flat.
                float rise = (Hash01(i, 503, 4) - 0.5f) * 0.3f;
                NeedleAxis[i] = new Vector3(Mathf.Cos(heading), rise, Mathf.Sin(heading)).normalized;
                NeedleHalf[i] = 0.035f + 0.015f * Hash01(i, 503, 5);
            }
            // Leaves spread over a disc of radius 0.17; their dome height is scaled by a seeded
            // factor of 0.55 to 1 and lifted 0.006.
            for (int i = 0; i < Leaves; i++) {
                float angle = Hash01(i, 501, 1) * 2f * Mathf.PI;
                float radius = Mathf.Sqrt(Hash01(i, 501, 2)) * 0.17f;
                float t = radius / 0.22f;
                float height = 0.08f * (1f - t * t) * (0.55f + 0.45f * Hash01(i, 501, 3)) + 0.006f;
                LeafCentre[i] = new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
                // The leaf's normal leans up to 0.6 radians from vertical, towards a seeded
                // bearing.
                float tilt = Hash01(i, 501, 4) * 0.6f;
                float turn = Hash01(i, 501, 5) * 2f * Mathf.PI;
                var normal = new Vector3(Mathf.Sin(tilt) * Mathf.Cos(turn), Mathf.Cos(tilt), Mathf.Sin(tilt) * Mathf.Sin(turn));
                float heading = Hash01(i, 501, 6) * 2f * Mathf.PI;
                // Projecting the heading onto the leaf's plane keeps the axis perpendicular to the
                // normal, and the cross product completes the right-angled frame DryLeavesHeap
                // measures in.
                Vector3 axis = Vector3.ProjectOnPlane(new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)), normal).normalized;
                LeafNormal[i] = normal;
                LeafAxis[i] = axis;
                LeafSide[i] = Vector3.Cross(normal, axis);
                // Leaf half lengths run from 0.06 to 0.09 m.
                LeafHalf[i] = 0.06f + 0.03f * Hash01(i, 501, 7);
            }
        }

        /// <summary>A coal lump: a broken lump with bright bands on some of its fracture faces.</summary>
        public static Paint CoalLump(Vector3 p) {
            // Seed 71 with 11 cut planes; the returned index says which surface lies nearest and q
            // gives the point in unit coordinates.
            int jaw = Broken(p, new Vector3(TarPotBelly, 0.11f, 0.15f), 71, 11, out Vector3 q);
            if (jaw == OutsideLump) {
                return Paint.None;
            }
            if (jaw == RoundedSurface) {
                return Paint.Coal;
            }
            // Hashing the cut index makes each fracture face banded or plain as a whole. Bands
            // repeat every 1/4.5 ≈ 0.22 in q.y, about 0.024 m with radius 0.11; the part of each
            // period at or past 0.18 is shine, the rest coal.
            if (Frac(q.y * 4.5f + TarPotHeight) >= 0.18f && Hash(jaw, 71, 5) % 100 < 45) {
                return Paint.CoalShine;
            }
            return Paint.Coal;
        }

        /// <summary>A malachite lump: green banding around two vein centres in a stone matrix.</summary>
        public static Paint MalachiteLump(Vector3 p) {
            // Only the inside test matters here; which face lies nearest is not used.
            if (Broken(p, new Vector3(0.18f, 0.12f, 0.16f), 113, 9, out Vector3 q) == OutsideLump) {
                return Paint.None;
            }
            var veinA = new Vector3(0.35f, 0.25f, -0.2f);
            var veinB = new Vector3(-0.4f, 0.1f, 0.3f);
            // Distances are in the lump's unit coordinates, to whichever of the two fixed vein
            // centres is closer.
            float toVein = Mathf.Min((q - veinA).magnitude, (q - veinB).magnitude);
            // Beyond about 0.78 to 0.86 units, varied by noise, the matrix is stone.
            if (toVein > 0.78f + 0.08f * Noise(p, 0.05f, 113)) {
                return Paint.Stone;
            }
            // Rings around the veins repeat every 1/4.5 units, the first 40% of each dark.
            return Frac(toVein * 4.5f) < 0.4f ? Paint.MalachiteDark : Paint.Malachite;
        }

        /// <summary>A hematite lump: rust-red ore with dark flecks and patches of stone.</summary>
        public static Paint HematiteLump(Vector3 p) {
            if (Broken(p, new Vector3(0.18f, 0.12f, 0.16f), 157, 10, out _) == OutsideLump) {
                return Paint.None;
            }
            // Two noise scales mixed 0.7 to 0.3; the low parts, under 0.42, show stone.
            if (0.7f * Noise(p, 0.1f, 157) + 0.3f * Noise(p, 0.05f, 158) < 0.42f) {
                return Paint.Stone;
            }
            // Cells of 1/32 m, with hash values 0 to 4 of 100 giving dark flecks.
            return Cell(p, 0.03125f, 159) % 100 < 5 ? Paint.IronDark : Paint.Rust;
        }

        /// <summary>
        /// A raw copper lump: copper on some of its fracture faces, elsewhere dark copper with coal-dark patches.
        /// </summary>
        public static Paint RawCopperLump(Vector3 p) {
            // Seed 211 with 8 cuts; radii match CoalLump's.
            int jaw = Broken(p, new Vector3(TarPotBelly, 0.11f, 0.15f), 211, 8, out Vector3 q);
            if (jaw == OutsideLump) {
                return Paint.None;
            }
            // The rounded surface is never copper; a fracture face is bright copper as a whole
            // when its hash falls in 0 to 34.
            if (jaw != RoundedSurface && Hash(jaw, 211, 3) % 100 < 35) {
                return Paint.Copper;
            }
            // The remaining surface is dark copper, with coal where the noise tops 0.62.
            return Noise(p, 0.04f, 212) > 0.62f ? Paint.Coal : Paint.CopperDark;
        }

        /// <summary>A coke lump pitted with pores near its surface, each pore rimmed with coal.</summary>
        public static Paint CokeLump(Vector3 p) {
            // The overload with depth is used so pores can be kept near the surface.
            int jaw = Broken(p, new Vector3(0.18f, 0.12f, 0.16f), 263, 13, out Vector3 q, out float depth);
            if (jaw == OutsideLump) {
                return Paint.None;
            }
            // Pores are only cut within 0.05 unit of the surface. Inside a pore, toEdge is
            // negative and the voxel stays empty; within 0.01 of its wall it is a coal rim.
            if (depth > -0.05f && Pore(p, 1f / 14f, 263, out float toEdge)) {
                return toEdge < 0f ? Paint.None : Paint.Coal;
            }
            return Paint.Coke;
        }

        /// <summary>A pile of quicklime: one broken lump, two whole ones and a little scattered grit.</summary>
        public static Paint QuicklimePile(Vector3 p) {
            // The lumps are tried in order and the first hit wins where they overlap, so the
            // broken lump takes precedence over the whole ones and all three over the grit.
            Paint paint = LimeLump(p, new Vector3(0.04f, 0f, 0.045f), new Vector3(0.14f, 0.11f, TarPotMouth), 307, 9, broken: true);
            if (paint != Paint.None) {
                return paint;
            }
            paint = LimeLump(p, new Vector3(-0.115f, 0f, 0f), new Vector3(0.075f, 0.058f, 0.068f), 311, 8, broken: false);
            if (paint != Paint.None) {
                return paint;
            }
            paint = LimeLump(p, new Vector3(0.1f, 0f, -0.1f), new Vector3(0.062f, 0.046f, 0.056f), 317, 8, broken: false);
            if (paint != Paint.None) {
                return paint;
            }
            // The grit is a low heap centred at (-0.07, 0, -0.1): radius 0.075, height 0.03, round
            // grains 0.012 across.
            int kind = Heap(p - new Vector3(-0.07f, 0f, -0.1f), 0.075f, 0.03f, 0.012f, false, 319);
            if (kind < 0) {
                return Paint.None;
            }
            // Grit hash values 85 to 99 are dark, the rest plain lime.
            return kind >= 85 ? Paint.LimeDark : Paint.Lime;
        }

        /// <summary>
        /// A lime lump at the given place, with dark cracks over its surface. A broken lump also shows a fresh
        /// face with a darker core.
        /// </summary>
        private static Paint LimeLump(Vector3 p, Vector3 at, Vector3 radii, int seed, int cuts, bool broken) {
            // q is the point in metres relative to the lump; r, from Broken, is the same point in
            // the lump's unit coordinates.
            Vector3 q = p - at;
            int jaw = Broken(q, radii, seed, cuts, out Vector3 r, out float depth);
            if (jaw == OutsideLump) {
                return Paint.None;
            }
            if (broken) {
                // Points on the positive side of the noisy break plane are removed, exposing a
                // flat fresh face.
                float cut = Vector3.Dot(LimeBreakNormal, r) - LimeBreakDepth + 0.04f * Noise(p, 0.025f, seed + 3);
                if (cut > 0f) {
                    return Paint.None;
                }
                // Voxels within 0.14 unit behind the break form the fresh face; deeper ones fall
                // through to the crack pattern.
                if (cut > -0.14f) {
                    // across is r with its component along the break normal removed, i.e. its
                    // offset within the break plane; its length measures distance from the face's
                    // middle.
                    Vector3 across = r - LimeBreakNormal * (Vector3.Dot(LimeBreakNormal, r));
                    float freshness = across.magnitude + 0.12f * (Noise(p, 0.025f, seed + 5) - 0.5f);
                    // With noise of ±0.06, an offset under 0.45 shows the core, 0.45 to 0.53 a
                    // dark ring, and farther out plain lime.
                    return freshness < 0.45f ? Paint.LimeCore : freshness < 0.53f ? Paint.LimeDark : Paint.Lime;
                }
            }
            // Cracks come from a cell field of 0.07 m cells, 0.008 wide, measured in metres so
            // their size does not depend on the lump's radii.
            return Crack(q, 0.07f, 0.008f, seed + 7) ? Paint.LimeDark : Paint.Lime;
        }

        /// <summary>Whether p lies on a crack: close to the border between two cells of a seeded cell field.</summary>
        private static bool Crack(Vector3 p, float cell, float width, int seed) {
            // Finds the nearest and second-nearest seeded sites among the 27 cells around p.
            int cx = Mathf.FloorToInt(p.x / cell), cy = Mathf.FloorToInt(p.y / cell), cz = Mathf.FloorToInt(p.z / cell);
            // 9 starts well above any real distance for the small cells used here.
            float nearest = 9f, second = 9f;
            for (int dx = -1; dx <= 1; dx++) {
                for (int dy = -1; dy <= 1; dy++) {
                    for (int dz = -1; dz <= 1; dz++) {
                        int nx = cx + dx, ny = cy + dy, nz = cz + dz;
                        // Each cell holds one site, offset inside it by three hashes with permuted
                        // arguments so the three components differ.
                        var site = new Vector3((nx + Hash01(nx, ny, nz + seed)) * cell,
                            (ny + Hash01(ny, nz, nx + seed)) * cell,
                            (nz + Hash01(nz, nx, ny + seed)) * cell);
                        float d = (p - site).magnitude;
                        if (d < nearest) { second = nearest; nearest = d; } else if (d < second) { second = d; }
                    }
                }
            }
            // A small gap between the two nearest distances means p lies close to the boundary
            // between their cells; width sets how close.
            return second - nearest < width;
        }

        /// <summary>A heap of crushed malachite with dark grains and stone chips.</summary>
        public static Paint CrushedMalachite(Vector3 p) {
            // Angular grains of 0.05 m on a heap of radius 0.21 and height 0.12.
            int kind = Heap(p, 0.21f, 0.12f, 0.05f, angular: true, 191);
            if (kind < 0) {
                return Paint.None;
            }
            // Values 0 to 41 give malachite, 42 to 55 dark malachite, 56 to 99 stone; e.g. a grain
            // hashing to 50 is dark.
            return kind >= 42 ? kind >= 56 ? Paint.Stone : Paint.MalachiteDark : Paint.Malachite;
        }

        /// <summary>A heap of malachite concentrate, finer than the crushed ore.</summary>
        public static Paint MalachiteConcentrate(Vector3 p) {
            // Same heap as CrushedMalachite but with round grains of 0.03 m and its own seed.
            int kind = Heap(p, 0.21f, 0.12f, 0.03f, angular: false, 223);
            if (kind < 0) {
                return Paint.None;
            }
            // 0 to 67 malachite, 68 to 91 dark, 92 to 99 stone, so less stone than in the crushed
            // ore.
            return kind >= 68 ? kind >= 92 ? Paint.Stone : Paint.MalachiteDark : Paint.Malachite;
        }

        /// <summary>A heap of crushed hematite with dark grains and stone chips.</summary>
        public static Paint CrushedHematite(Vector3 p) {
            // Same heap as CrushedMalachite with seed 263.
            int kind = Heap(p, 0.21f, 0.12f, 0.05f, angular: true, 263);
            if (kind < 0) {
                return Paint.None;
            }
            // 0 to 43 rust, 44 to 53 dark iron, 54 to 99 stone.
            return kind >= 44 ? kind >= 54 ? Paint.Stone : Paint.IronDark : Paint.Rust;
        }

        /// <summary>
        /// A dollop of mortar: a lobed mound with a rippled top, cut off at a slant on one side and flecked with
        /// lime and stone.
        /// </summary>
        public static Paint MortarDollop(Vector3 p) {
            // Points below the ground plane are empty, as in most shapes here.
            if (p.y < 0f) {
                return Paint.None;
            }
            float r = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            float c = Mathf.Atan2(p.z, p.x);
            // The rim radius is 0.2 m, swelling and shrinking by up to 14% with three- and
            // five-fold lobes around the axis.
            float bearing = 0.2f * (1f + 0.09f * Mathf.Sin(3f * c + 0.7f) + 0.05f * Mathf.Sin(5f * c + 2.1f));
            float nr = r / bearing;
            if (nr > 1f) {
                return Paint.None;
            }
            // Height falls from 0.115 at the centre to 0 at the rim along (1 - nr²)^0.7; e.g. nr
            // 0.5 gives about 0.094.
            float surface = 0.115f * Mathf.Pow(Mathf.Max(0f, 1f - nr * nr), 0.7f);
            // The ripple, up to ±0.013 m, fades to nothing over the outer quarter of the
            // normalised radius, so the rim stays clean.
            surface += 0.013f * Mathf.Sin((p.x * 0.6f - p.z * 0.8f) * 52f + 3f * Noise(p, 0.06f, 531))
                * Mathf.Min(1f, (1f - nr) * 4f);
            if (p.y > surface) {
                return Paint.None;
            }
            // Slices a flat face off one side of the dollop (see MortarCut).
            if (Vector3.Dot(p, MortarCut) > MortarCutAt) {
                return Paint.None;
            }
            // Cells of 1/64 m: hash values 0 to 2 give lime specks, 3 to 7 stone, the rest mortar.
            int grain = Cell(p, 0.015625f, 521) % 100;
            return grain < 3 ? Paint.Lime : grain < 8 ? Paint.Stone : Paint.Mortar;
        }

        /// <summary>
        /// A cone of cement with a scoop dug out of it, a little spill around its foot and faint stone streaks
        /// down its sides.
        /// </summary>
        public static Paint CementCone(Vector3 p) {
            // The cone stands 0.165 m over a foot of radius 0.185, with spill grains out to 0.215.
            if (p.y < 0f) {
                return Paint.None;
            }
            float r = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            float c = Mathf.Atan2(p.z, p.x);
            // The straight cone's height at radius r.
            float dome = 0.165f * (1f - r / 0.185f);
            // A second, shallower slope caps the tip: the two meet near r 0.015, so the peak is
            // about 0.157 instead of 0.165. At r 0.1 the cone is lower (0.076 against 0.121) and
            // wins.
            dome = Mathf.Min(dome, 0.1518f + 0.4f * (0.0132f - 0.165f * r / 0.185f));
            if (r > 0.185f || p.y > dome) {
                // Spill lies only in the bottom 1/64 m, in 1/64 m cells; the hash threshold falls
                // from 70 at the cone's foot to 0 at r 0.215, e.g. 35 at r 0.2.
                if (r < 0.215f && p.y < 0.015625f
                    && Hash(Mathf.FloorToInt(p.x * 64), 5, Mathf.FloorToInt(p.z * 64) + 541) % 100
                    < 70f * (0.215f - r) / (0.215f - 0.185f)) {
                    return Paint.Cement;
                }
                return Paint.None;
            }
            // The scoop is cut after the spill test, so it only hollows the cone itself.
            if ((p - CementScoop).magnitude < CementScoopRadius) {
                return Paint.None;
            }
            // c × 7 / π spans 14 units around the axis, giving 14 noisy stripes each 7% of its
            // period wide; the axis itself, within 0.04, is left plain.
            if (Frac(c * 7f / Mathf.PI + 0.6f * Noise(p, 0.05f, 543)) < 0.07f && r > 0.04f) {
                return Paint.Stone;
            }
            return Paint.Cement;
        }

        /// <summary>A heap of hematite concentrate, finer than the crushed ore.</summary>
        public static Paint HematiteConcentrate(Vector3 p) {
            // Same heap as MalachiteConcentrate with seed 277.
            int kind = Heap(p, 0.21f, 0.12f, 0.03f, angular: false, 277);
            if (kind < 0) {
                return Paint.None;
            }
            // 0 to 71 rust, 72 to 91 dark iron, 92 to 99 stone.
            return kind >= 72 ? kind >= 92 ? Paint.Stone : Paint.IronDark : Paint.Rust;
        }

        /// <summary>A heap of dry leaves: a low mound under scattered curled leaves and needles.</summary>
        public static Paint DryLeavesHeap(Vector3 p) {
            // The low mound is tested first, then needles, then leaves, so where they overlap the
            // mound wins over needles and needles over leaves.
            if (p.y < 0f) {
                return Paint.None;
            }
            // r is normalised to 0.22 m, the same scale the static constructor uses for leaf and
            // needle heights.
            float r = Mathf.Sqrt(p.x * p.x + p.z * p.z) / 0.22f;
            // The mound covers r up to 0.8 (0.176 m) and rises 0.036 m at its centre.
            if (r <= 0.8f && p.y <= 0.036f * (1f - r * r)) {
                return Paint.DryLeaf;
            }
            // Each needle is a cylinder of radius NeedleRadius with flat ends, NeedleHalf long
            // each way from its centre.
            for (int i = 0; i < Needles; i++) {
                Vector3 run = p - NeedleCentre[i];
                float along = Vector3.Dot(run, NeedleAxis[i]);
                // along is the distance along the needle's axis; the rest of the offset is the
                // distance from that axis.
                if (Mathf.Abs(along) <= NeedleHalf[i]
                    && (run - along * NeedleAxis[i]).sqrMagnitude <= NeedleRadius * NeedleRadius) {
                    return Paint.DryNeedle;
                }
            }
            // Each leaf is a thin elliptical shell, curled upward across its width.
            for (int i = 0; i < Leaves; i++) {
                Vector3 run = p - LeafCentre[i];
                float along = Vector3.Dot(run, LeafAxis[i]);
                float across = Vector3.Dot(run, LeafSide[i]);
                float half = LeafHalf[i], width = half * 0.55f;
                // Ellipse test in the leaf's plane, the width being 0.55 of the half length.
                bool body = (along / half) * (along / half) + (across / width) * (across / width) <= 1f;
                // The leaf surface rises by 0.35 × across² / width off its plane, so a 0.06
                // half-length leaf (width 0.033) curls up by about 0.012 at its sides; sag is the
                // distance from that surface.
                float sag = Mathf.Abs(Vector3.Dot(run, LeafNormal[i]) - 0.35f * (across * across) / width);
                if (body && sag <= 0.0085f) {
                    // Hash values 0 to 29, using Leaves (30) as the threshold, give green leaves.
                    return Hash(i, 277, 1) % 100 >= Leaves ? Paint.DryLeaf : Paint.DryLeafGreen;
                }
            }
            return Paint.None;
        }

        /// <summary>
        /// A dried peat sod: a rounded slab with two wandering slots cut down into its top and dark fibrous
        /// streaks through it.
        /// </summary>
        public static Paint DryPeatSod(Vector3 p) {
            // The sod lies between y 0 and 0.15.
            if (p.y < 0f || p.y > 0.15f) {
                return Paint.None;
            }
            float u = Mathf.Abs(p.x) / 0.19f;
            float v = Mathf.Abs(p.z) / 0.12f;
            float w = Mathf.Abs(p.y - 0.075f) / 0.075f;
            // A superellipsoid of power four with half extents 0.19, 0.12 and 0.075 about y 0.075:
            // nearly flat faces with rounded edges.
            if (u * u * u * u + v * v * v * v + w * w * w * w > 1f) {
                return Paint.None;
            }
            // Two slots near x -0.07 and 0.065, each wandering by up to ±0.006 along Z.
            for (int bore = 0; bore < 2; bore++) {
                float center = bore == 0 ? -0.07f : 0.065f;
                float wander = 0.012f * (Noise(new Vector3(0f, 0f, p.z), 0.04f, 337 + bore) - 0.5f);
                // The slot's half width grows with height, from 0.004 to 0.014 at the top, so it
                // is V-shaped, and it is only cut above y 0.0525 (70% of the half height).
                if (Mathf.Abs(p.x - center - wander) < 0.004f + 0.01f * (p.y / 0.15f)
                    && p.y > 0.075f * 0.7f) {
                    return Paint.None;
                }
            }
            // Sampling noise at x 0 makes it constant along X, so the dark grain runs as streaks
            // along the sod.
            float grain = Noise(new Vector3(0f, p.y, p.z), 0.02f, 331);
            // About 6% of 1/64 m cells, by hash value, are dark fibres.
            bool fibre = Hash((int)(p.x * 64), (int)(p.y * 64), (int)(p.z * 64) + 341000) % 100 < 6;
            return grain > 0.62f || fibre ? Paint.PeatDark : Paint.Peat;
        }

        /// <summary>
        /// A charcoal log: a rounded bar with ragged ends, ring grain on its end faces, shrinkage cracks across
        /// its sides and a split along its top.
        /// </summary>
        public static Paint CharcoalPiece(Vector3 p) {
            // The bar's cross section centres at y 0.062 with half height 0.062 and half depth
            // 0.078.
            float dy = p.y - 0.062f, dz = p.z;
            if (p.y < 0f) {
                return Paint.None;
            }
            // Up to ±0.003 of noise along X makes the section swell and shrink along the log.
            float wobble = 0.006f * (Noise(new Vector3(p.x, 0f, 0f), 0.05f, 251) - 0.5f);
            float ny = Mathf.Abs(dy) / (0.062f + wobble);
            float nz = Mathf.Abs(dz) / (0.078f + wobble);
            // A power-three superellipse: squarer than an ellipse, rounded at the corners.
            if (Mathf.Pow(ny, 3f) + Mathf.Pow(nz, 3f) > 1f) {
                return Paint.None;
            }
            // Each end has its own seed, so the two ends are ragged differently, by up to 0.025
            // inward from 0.205.
            float ragged = 0.025f * Noise(new Vector3(0f, p.y, p.z), 0.03f, p.x > 0f ? 252 : 253);
            float end = 0.205f - ragged;
            if (Mathf.Abs(p.x) > end) {
                return Paint.None;
            }
            // inward is near 0 at the surface and 1 on the axis.
            float inward = 1f - Mathf.Max(ny, nz);
            // The log is split into 0.052 m segments counted from x -0.4; each holds one crossways
            // crack at a seeded 30% to 70% of its length.
            int segment = Mathf.FloorToInt((p.x + 0.4f) / 0.052f);
            float crack = -0.4f + (segment + 0.3f + 0.4f * (Hash(segment, 251, 7) % 100) / 100f) * 0.052f;
            // Cracks are 0.015 wide, reach only 22% in from the surface and stop 0.02 short of the
            // ends.
            if (inward < 0.22f && Mathf.Abs(p.x - crack) < 0.0075f && Mathf.Abs(p.x) < end - 0.02f) {
                return Paint.None;
            }
            // The split runs along the top, above 0.0341 from the centre, 0.014 wide and offset
            // 0.01 in Z.
            if (dy > 0.0341f && Mathf.Abs(dz - 0.01f) < 0.007f) {
                return Paint.None;
            }
            // The outer 0.012 of each end shows rings around an off-centre pith, with period 1/38
            // m, the first 28% shiny.
            if (Mathf.Abs(p.x) > end - 0.012f) {
                float ring = Mathf.Sqrt((dy + 0.02f) * (dy + 0.02f) + (dz - 0.015f) * (dz - 0.015f));
                return Frac(ring * 38f) < 0.28f ? Paint.CoalShine : Paint.Charcoal;
            }
            // Shiny flecks in about 7% of 1/32 m cells on the sides.
            return Cell(p, 0.03125f, 254) % 100 < 7 ? Paint.CoalShine : Paint.Charcoal;
        }

        /// <summary>A cast copper ingot.</summary>
        public static Paint CopperIngot(Vector3 p) {
            // Copper body with a bright copper rim along its top edges.
            return Cast(p, Paint.Copper, Paint.CopperEdge);
        }

        /// <summary>A wrought iron bar with bright top edges and dark streaks along its length.</summary>
        public static Paint WroughtIronBar(Vector3 p) {
            // edge marks the two top long edges, which are painted bright.
            if (!ForgedBar(p, 401, out bool edge)) {
                return Paint.None;
            }
            if (edge) {
                return Paint.IronEdge;
            }
            // Packs the voxel's 1/64 m Y and Z cells into one column number.
            int column = Mathf.FloorToInt(p.y * 64f) * 131 + Mathf.FloorToInt(p.z * 64f);
            // Each column is cut into 0.18 m runs along X, shifted by a per-column hash, so the
            // streaks do not line up across columns.
            int streak = Mathf.FloorToInt(p.x / 0.18f + Hash(column, 402, 1) % 100 / 100f);
            // Runs whose hash falls in 0 to 8 are dark.
            return Hash(streak, column, 403) % 100 < 9 ? Paint.IronDark : Paint.Iron;
        }

        /// <summary>A blister steel bar: a forged bar with blisters raised on its top.</summary>
        public static Paint SteelBar(Vector3 p) {
            // The bar is tested first, so blisters only add material above it.
            if (ForgedBar(p, 411, out bool edge)) {
                return edge ? Paint.SteelEdge : Paint.Steel;
            }
            // The upper 45% of each blister (height over 0.55) is bright.
            if (Blister(p, out float height)) {
                return height > 0.55f ? Paint.SteelEdge : Paint.Steel;
            }
            return Paint.None;
        }

        /// <summary>A pig of cast iron: a rounded bar with a sprue stub at one end and coal-dark patches.</summary>
        public static Paint PigIronPig(Vector3 p) {
            // Below y 0 nothing.
            if (p.y < 0f) {
                return Paint.None;
            }
            // Up to 0.006 m of noise roughens the whole surface.
            float rough = 0.006f * Noise(p, 0.025f, 293);
            float ax = Mathf.Abs(p.x);
            // Past |x| 0.21 the pig rounds off along a quarter circle, width and height reaching
            // zero at 0.26; e.g. at 0.235 the taper is 0.866.
            float beyond = Mathf.Max(0f, ax - 0.21f) / 0.05f;
            float taper = Mathf.Sqrt(Mathf.Max(0f, 1f - beyond * beyond));
            float halfWidth = 0.1f * taper - rough;
            float top = 0.12f * taper - rough;
            // The top falls across Z: at the sides the height is half of top, since √(1 - 0.75) =
            // 0.5.
            bool body = halfWidth > 0f && Mathf.Abs(p.z) <= halfWidth
                && p.y <= top * Mathf.Sqrt(Mathf.Max(0f, 1f - p.z / halfWidth * (p.z / halfWidth) * 0.75f));
            // The sprue is a low box on the +X end, from x 0.23 to 0.278, reaching past the body's
            // end at 0.26.
            bool sprue = p.x > 0.23f && p.x < 0.278f && Mathf.Abs(p.z) < 0.03f && p.y < 0.045f;
            if (!body && !sprue) {
                return Paint.None;
            }
            // Noise over 0.7 gives coal-dark patches, on body and sprue alike.
            if (Noise(p, 0.035f, 294) > 0.7f) {
                return Paint.Coal;
            }
            // A lighter strip 0.08 wide runs down the top; everything else is dark iron.
            return p.y > top - 0.015f && Mathf.Abs(p.z) < 0.04f ? Paint.Iron : Paint.IronDark;
        }

        /// <summary>A set of iron fittings: a drilled strap, a ring, an angle bracket and three nails.</summary>
        public static Paint IronFittings(Vector3 p) {
            // Parts are tested in order (strap, ring, bracket, nails), and the first one that
            // holds the point sets its paint.
            if (p.y < 0f) {
                return Paint.None;
            }
            // the strap: tapering, rounded at its narrow end, with three holes
            float halfWidth = Mathf.Lerp(0.05f, 0.022f, Mathf.InverseLerp(-0.24f, 0.22f, p.x));
            // The strap's centre line is at z -0.07; its half width narrows linearly from 0.05 at
            // x -0.24 to 0.022 at 0.22, e.g. about 0.035 at x 0.
            float az = Mathf.Abs(p.z + 0.07f);
            if (p.x > -0.24f && p.x < 0.24f && az < halfWidth && p.y < 0.022f) {
                // Past x 0.2 only a half disc of radius halfWidth around (0.2, -0.07) is kept,
                // rounding the narrow end.
                if (p.x > 0.2f && (p.x - 0.2f) * (p.x - 0.2f) + az * az > halfWidth * halfWidth) {
                    return Paint.None;
                }
                // Holes at x -0.12, 0 and 0.12 go through the strap (radius 0.009) and are ringed
                // in dark iron to 0.016.
                for (int hole = -1; hole <= 1; hole++) {
                    float dx = p.x - hole * 0.12f;
                    float d = Mathf.Sqrt(dx * dx + az * az);
                    if (d < 0.009f) {
                        return Paint.None;
                    }
                    if (d < 0.016f) {
                        return Paint.IronDark;
                    }
                }
                // The lower 0.013 of the strap's 0.022 thickness is dark, so the sides show a dark
                // band under a lit top.
                if (p.y <= 0.013f) {
                    return Paint.IronDark;
                }
                // The outer 0.007 along each side is bright.
                return az > halfWidth - 0.007f ? Paint.IronEdge : Paint.Iron;
            }
            // the ring at the strap's wide end
            float rx = p.x + 0.25f, ry = p.y - 0.03f;
            // The ring stands in the X-Y plane at x -0.25, inner radius 0.012 and outer 0.03, and
            // is 0.1 deep in Z; where it overlaps the strap, the strap wins.
            float ring = Mathf.Sqrt(rx * rx + ry * ry);
            if (az < 0.05f && ring < 0.03f && ring > 0.012f) {
                return ry > 0.015f ? Paint.IronEdge : Paint.IronDark;
            }
            // the angle bracket: a foot and an upright, each with a hole
            float bz = Mathf.Abs(p.z - 0.11f);
            // The bracket is 0.064 deep, centred at z 0.11.
            if (bz < 0.032f) {
                bool foot = p.x > -0.22f && p.x < 0f && p.y < 0.02f;
                bool upright = p.x > -0.22f && p.x < -0.2f && p.y < 0.2f;
                if (foot || upright) {
                    // Each leg of the bracket has one hole of radius 0.011: the foot at x -0.08,
                    // the upright at height 0.12; the corner shared by both legs has none.
                    if (foot && !upright && Mathf.Sqrt((p.x + 0.08f) * (p.x + 0.08f) + bz * bz) < 0.011f) {
                        return Paint.None;
                    }
                    if (upright && !foot && Mathf.Sqrt((p.y - 0.12f) * (p.y - 0.12f) + bz * bz) < 0.011f) {
                        return Paint.None;
                    }
                    // Dark faces: for the upright alone, its +X half (x ≥ -0.21); elsewhere, the
                    // lowest 0.012.
                    if (!(upright && !foot ? p.x < -0.21f : p.y > 0.012f)) {
                        return Paint.IronDark;
                    }
                    // The last 0.007 towards each Z side is bright.
                    return bz > 0.025f ? Paint.IronEdge : Paint.Iron;
                }
            }
            // three nails: a square head and a tapering shank
            for (int nail = 0; nail < 3; nail++) {
                // Three nails lie along X at height 0.017, heads at x 0.2, 0.206 and 0.212 and z
                // 0.17, 0.12 and 0.07; the shanks run back towards -X.
                float headX = 0.2f + nail * 0.006f;
                float nailZ = 0.17f - nail * 0.05f;
                float along = headX - p.x;
                float up = p.y - 0.017f;
                float across = p.z - nailZ;
                // A head 0.016 long and 0.036 square lies just past headX; its top 0.01 is bright.
                if (along > -0.016f && along < 0f && Mathf.Abs(up) < 0.018f && Mathf.Abs(across) < 0.018f) {
                    return up > 0.008f ? Paint.IronEdge : Paint.Iron;
                }
                // The shank keeps a half width of 0.0105 for its first 0.09, then tapers to 0.0026
                // at its point 0.12 from the head.
                float shank = 0.0105f * Mathf.Min(1f, (0.12f - along) / 0.04f + 0.25f);
                if (along >= 0f && along < 0.12f && Mathf.Abs(up) < shank && Mathf.Abs(across) < shank) {
                    return up > 0f ? Paint.Iron : Paint.IronDark;
                }
            }
            return Paint.None;
        }

        /// <summary>Two stacked riveted iron plates, the upper one turned a little.</summary>
        public static Paint IronPlate(Vector3 p) {
            // The lower plate is tried first; the upper sits from y 0.026, above the lower plate's
            // top at 0.025, so the two never overlap.
            Paint paint = BoilerPlate(p, Vector3.zero, 0f);
            if (paint == Paint.None) {
                return BoilerPlate(p, new Vector3(0.025f, 0.026f, -0.02f), 8f);
            }
            return paint;
        }

        /// <summary>One riveted plate at the given place and yaw, with rows of rivets along its long sides.</summary>
        private static Paint BoilerPlate(Vector3 p, Vector3 at, float yawDegrees) {
            // Each plate is 0.025 thick, sitting on at.y.
            if (p.y < at.y || p.y >= at.y + 0.025f) {
                return Paint.None;
            }
            float yaw = yawDegrees * Mathf.Deg2Rad;
            float dx = p.x - at.x, dz = p.z - at.z;
            // Rotates the offset into the plate's own axes: u along its 0.42 m length, v across
            // its 0.30 m width.
            float u = dx * Mathf.Cos(yaw) + dz * Mathf.Sin(yaw);
            float v = -dx * Mathf.Sin(yaw) + dz * Mathf.Cos(yaw);
            float endIn = 0.21f - Mathf.Abs(u);
            float sideIn = 0.15f - Mathf.Abs(v);
            // endIn and sideIn are distances in from the ends and sides; the corners are rounded
            // with radius 0.012.
            if (endIn < 0f || sideIn < 0f || Corner(endIn, sideIn, 0.012f)) {
                return Paint.None;
            }
            // Rivet rows run 0.026 in from each long side.
            if (sideIn < 0.04f && sideIn > 0.012f) {
                // Mathf.Repeat folds u into a 0.06 m pitch centred on rivets at u 0, ±0.06, ±0.12
                // and ±0.18.
                float pitch = Mathf.Repeat(u + 0.03f, 0.06f) - 0.03f;
                float rivet = Mathf.Sqrt(pitch * pitch + (sideIn - 0.026f) * (sideIn - 0.026f));
                // A rivet's centre (radius 0.0085) is left empty, with a dark ring out to 0.014.
                if (rivet < 0.0085f) {
                    return Paint.None;
                }
                if (rivet < 0.014f) {
                    return Paint.IronDark;
                }
            }
            // The lower 0.016 of the plate's thickness is dark, so only the top band shows other
            // shades.
            if (p.y <= at.y + 0.025f - 0.009f) {
                return Paint.IronDark;
            }
            // The outer 0.012 of the top is bright.
            if (endIn < 0.012f || sideIn < 0.012f) {
                return Paint.IronEdge;
            }
            // Patches on a 0.045 m grid take the low two bits of a linear mix of their indices;
            // one value in four gives plain iron, the rest dark.
            int patch = Mathf.FloorToInt((u + 1f) / 0.045f) * 31 + Mathf.FloorToInt((v + 1f) / 0.045f) * 17;
            return (patch & 3) != 0 ? Paint.IronDark : Paint.Iron;
        }

        /// <summary>
        /// An iron shaft: journals at its ends, a collar, a keyway along its middle, and the key lying beside it.
        /// </summary>
        public static Paint IronShaft(Vector3 p) {
            // The key is tested first, so it lies beside the shaft independent of it.
            float x = p.x;
            // The key: a bar 0.14 long, 0.024 wide and 0.02 high at z 0.13; its top 0.008 is
            // bright.
            if (p.y < 0.02f && Mathf.Abs(p.z - 0.13f) < 0.012f && x > -0.08f && x < 0.06f) {
                return p.y > 0.012f ? Paint.IronEdge : Paint.Iron;
            }
            // Radius by stretch of X: journals of 0.038 at both ends, a body of 0.052, a collar of
            // 0.075 from 0.15 to 0.2, nothing past ±0.27.
            float radius = x < -0.27f || x > 0.27f ? 0f
                : x < -0.17f ? 0.038f
                : x < 0.15f ? 0.052f
                : x < 0.2f ? 0.075f
                : 0.038f;
            float toEnd = Mathf.Min(x + 0.27f, 0.27f - x);
            // The last 0.01 of each end loses radius one-for-one with distance, a 45° chamfer.
            if (toEnd < 0.01f) {
                radius -= 0.01f - toEnd;
            }
            // The shaft's axis lies along X at y 0.075.
            float dy = p.y - 0.075f, dz = p.z;
            float d = Mathf.Sqrt(dy * dy + dz * dz);
            if (radius <= 0f || d > radius) {
                return Paint.None;
            }
            // The keyway runs along the top from x -0.12 to 0.1, 0.017 wide and 0.014 deep.
            if (x > -0.12f && x < 0.1f && Mathf.Abs(dz) < 0.0085f && dy > radius - 0.014f) {
                return Paint.None;
            }
            bool journal = x < -0.17f || x > 0.2f;
            // Only the collar's two outer 0.008 bands count as collar here; its middle falls
            // through to the body's shading.
            bool collar = x > 0.15f && x < 0.2f && (x < 0.158f || x > 0.192f);
            if (journal || collar) {
                // The upper 65% of journals and collar bands is bright.
                return dy > -radius * 0.3f ? Paint.IronEdge : Paint.Iron;
            }
            // On the body, the top 20% of the height is plain iron and the rest dark.
            return dy > radius * 0.6f ? Paint.Iron : Paint.IronDark;
        }

        /// <summary>An iron gear: a keyed hub, four spokes, a rim and ten teeth.</summary>
        public static Paint IronGear(Vector3 p) {
            // The hub is 0.075 tall; everything beyond the hub is only 0.05.
            if (p.y < 0f || p.y > 0.075f) {
                return Paint.None;
            }
            float r = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            // A bore of radius 0.022 runs through the hub.
            if (r < 0.022f) {
                return Paint.None;
            }
            // The keyway widens the bore on the +X side to 0.032, 0.016 wide.
            if (Mathf.Abs(p.z) < 0.008f && p.x > 0f && r < 0.032f) {
                return Paint.None;
            }
            // Hub sides, below 0.063, are dark; the top is bright within 0.03 of the axis.
            if (r < 0.055f) {
                if (p.y <= 0.063f) {
                    return Paint.IronDark;
                }
                return r < 0.03f ? Paint.IronEdge : Paint.Iron;
            }
            if (p.y > 0.05f) {
                return Paint.None;
            }
            bool top = p.y > 0.038f;
            if (r > 0.17f) {
                if (r > 0.22f) {
                    return Paint.None;
                }
                // Splits each turn into ten teeth; the fraction places the point within its tooth,
                // 0.5 at its middle.
                float tooth = Frac(Mathf.Atan2(p.z, p.x) / (2f * Mathf.PI) * 10f);
                // A tooth's half width falls from 0.3 of the pitch at the root, r 0.17, to 0.17 at
                // the tip, r 0.22, so each tooth tapers.
                float halfTooth = Mathf.Lerp(0.3f, 0.17f, (r - 0.17f) / (0.22f - 0.17f));
                float off = Mathf.Abs(tooth - 0.5f);
                if (off > halfTooth) {
                    return Paint.None;
                }
                // The outer 0.012 of the tip and a narrow band along each flank are lighter.
                if (r > 0.208f || off > halfTooth - 0.05f) {
                    return top ? Paint.IronEdge : Paint.Iron;
                }
                return top ? Paint.Iron : Paint.IronDark;
            }
            // The solid rim runs from r 0.135 to 0.17.
            if (r > 0.135f) {
                return top ? Paint.Iron : Paint.IronDark;
            }
            // Four spokes at 45°, 135°, 225° and 315°; along > 0 keeps each spoke on its own side
            // of the hub.
            for (int spoke = 0; spoke < 4; spoke++) {
                float angle = spoke * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
                float along = p.x * Mathf.Cos(angle) + p.z * Mathf.Sin(angle);
                float across = -p.x * Mathf.Sin(angle) + p.z * Mathf.Cos(angle);
                // A spoke's half width falls from 0.034 at the hub to 0.024 at the rim.
                float half = Mathf.Lerp(0.034f, 0.024f, (r - 0.055f) / (0.135f - 0.055f));
                if (along > 0f && Mathf.Abs(across) < half) {
                    // On a spoke's top, its middle half is lighter.
                    return top && Mathf.Abs(across) < half * 0.5f ? Paint.Iron : Paint.IronDark;
                }
            }
            return Paint.None;
        }

        /// <summary>
        /// A squared timber beam with chamfered edges, ring grain on its end faces and grain streaks along it.
        /// </summary>
        public static Paint Beam(Vector3 p) {
            // A beam 1.5 m long and 0.42 m square, lying along X with its section centred at y
            // 0.21.
            float dy = p.y - 0.21f, dz = p.z;
            if (Mathf.Abs(p.x) > 0.75f || Mathf.Abs(dy) > 0.21f || Mathf.Abs(dz) > 0.21f) {
                return Paint.None;
            }
            // The 45° chamfers cut 0.03 off each long edge, since a square corner sums to 0.42.
            if (Mathf.Abs(dy) + Mathf.Abs(dz) > 0.39f) {
                return Paint.None;
            }
            // The outer 0.012 of each end shows rings around an off-centre pith, with period 1/30
            // m, 30% dark.
            if (Mathf.Abs(p.x) > 0.738f) {
                float ring = Mathf.Sqrt((dy + 0.06f) * (dy + 0.06f) + (dz - 0.09f) * (dz - 0.09f));
                return Frac(ring * 30f) < 0.3f ? Paint.WoodDark : Paint.Wood;
            }
            // Runs of 0.3 m along each 1/64 m Y-Z column, shifted per column; hash values 0 to 15
            // darken a run.
            int i = Mathf.FloorToInt(p.y * 64f), j = Mathf.FloorToInt(p.z * 64f);
            if (Hash(Mathf.FloorToInt(p.x / 0.3f + Hash(i, j, 431) % 100 / 100f), i * 3 + 7, j * 5 + 3) % 100 < 16) {
                return Paint.WoodDark;
            }
            // Thin dark lines slant across the sides, 22 to the metre along X.
            return Frac((p.x + 0.12f * (dy + dz)) * 22f) < 0.07f ? Paint.WoodDark : Paint.Wood;
        }

        /// <summary>A brick with rounded edges, a frog in its top and dark flecks and patches.</summary>
        public static Paint BrickShape(Vector3 p) {
            // The brick is 0.94 long, 0.49 wide and 0.44 tall, standing on y 0.
            if (p.y < 0f) {
                return Paint.None;
            }
            float endIn = 0.47f - Mathf.Abs(p.x);
            float sideIn = 0.245f - Mathf.Abs(p.z);
            float topIn = 0.44f - p.y;
            // Up to 0.006 of noise roughens the ends and sides, not the top.
            float rough = 0.006f * Noise(p, 0.06f, 441);
            endIn -= rough;
            sideIn -= rough;
            if (endIn < 0f || sideIn < 0f || topIn < 0f) {
                return Paint.None;
            }
            // Top and upright edges are rounded with radius 0.03, bottom edges with 0.015.
            if (Corner(endIn, sideIn, 0.03f) || Corner(endIn, topIn, 0.03f) || Corner(sideIn, topIn, 0.03f)
                || Corner(endIn, p.y, 0.015f) || Corner(sideIn, p.y, 0.015f)) {
                return Paint.None;
            }
            // The frog is a recess 0.03 deep, inset 0.1 from the ends and 0.07 from the sides.
            if (topIn < 0.03f && endIn > 0.1f && sideIn > 0.07f) {
                return Paint.None;
            }
            // Dark patches where noise tops 0.7, plus dark flecks in 3% of 1/32 m cells.
            return Noise(p, 0.12f, 442) > 0.7f || Cell(p, 0.03125f, 443) % 100 < 3 ? Paint.BrickDark : Paint.Brick;
        }

        /// <summary>
        /// A clay tar pot full of tar: an iron bail over its mouth, two lugs, a side loop and a stick standing
        /// in the tar.
        /// </summary>
        public static Paint TarPot(Vector3 p) {
            // The stick runs from (0, 0.12, 0.01) to (0.14, 0.42, 0.09), radius 0.014; it is
            // tested before the pot, so its part inside shows as tar and its part above 0.3 as
            // wood.
            if (Segment(p, new Vector3(0f, 0.12f, 0.01f), new Vector3(0.14f, 0.42f, 0.09f)) < 0.014f) {
                return p.y < 0.3f ? Paint.Tar : Paint.Wood;
            }
            // The bail is 24 spheres of radius 0.011 along a half ellipse over the mouth, from x
            // 0.15 to -0.15 and arching up to y 0.32. Neighbours lie about 0.02 apart, less than a
            // diameter, so the spheres join into one bar.
            for (int i = 0; i < 24; i++) {
                float t = Mathf.PI * i / 23f;
                var bearing = new Vector3(Mathf.Cos(t) * 0.15f, 0.27f + Mathf.Sin(t) * 0.05f, -Mathf.Sin(t) * 0.14f);
                if (Vector3.Distance(p, bearing) < 0.011f) {
                    return Paint.IronDark;
                }
            }
            // Two lugs of radius 0.02 at x ±0.142, at the bail's ends.
            for (int side = -1; side <= 1; side += 2) {
                if (Vector3.Distance(p, new Vector3(side * 0.142f, 0.265f, 0f)) < 0.02f) {
                    return Paint.EarthenwareDark;
                }
            }
            if (p.y < 0f || p.y > 0.3f) {
                return Paint.None;
            }
            float height = p.y / 0.3f;
            // The profile radius starts at 0.125, swells to 0.17 near 43% of the height, and
            // returns to 0.125 at 87%; the clamp keeps it there up to the rim.
            float mouth = 0.125f + 0.045f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, height * 1.15f));
            float r = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            if (r > mouth) {
                // Past the wall, a strip 0.016 proud and 0.04 wide on the +X side above 0.17 is
                // painted tar; the rest is empty.
                bool loop = p.x > 0f && r <= mouth + 0.016f && Mathf.Abs(p.z) < 0.02f
                    && p.y > 0.17f;
                return loop ? Paint.Tar : Paint.None;
            }
            // The wall is 0.025 thick.
            float inner = mouth - 0.025f;
            if (r < inner) {
                // The bottom 0.025 inside the wall is clay.
                if (p.y < 0.025f) {
                    return Paint.Earthenware;
                }
                // The tar stands up to 0.265, 0.035 below the rim.
                if (p.y >= 0.265f) {
                    return Paint.None;
                }
                // The top 17% of the tar (from about 0.249) carries a shine disc of radius about
                // 0.035 centred at (-0.04, 0.03).
                bool glaze = p.y >= 0.3f * 0.83f;
                float dx = p.x + 0.04f, dz = p.z - 0.03f;
                return glaze && dx * dx + dz * dz < 0.0012f ? Paint.TarShine : Paint.Tar;
            }
            // A dark band at the rim's top 0.016 and another, 0.018 tall, at 62% of the height.
            return p.y > 0.284f || Mathf.Abs(height - 0.62f) < 0.03f
                ? Paint.EarthenwareDark : Paint.Earthenware;
        }

        /// <summary>A point's distance from the segment a–b.</summary>
        private static float Segment(Vector3 p, Vector3 a, Vector3 b) {
            // Projects p onto the line through a and b and clamps the projection to the segment
            // before taking the distance.
            Vector3 along = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, along) / Vector3.Dot(along, along));
            return Vector3.Distance(p, a + along * t);
        }

        /// <summary>The cooper's wooden water barrel: staves in a ring, four iron hoops, a bung in its side - empty.</summary>
        public static Paint Barrel(Vector3 p) {
            return BarrelOf(p, false);
        }

        /// <summary>The same barrel filled with water.</summary>
        public static Paint WaterBarrel(Vector3 p) {
            return BarrelOf(p, true);
        }

        /// <summary>The barrel's outer radius at height y: 0.285 at the bilge, 0.235 at its ends.</summary>
        public static float BarrelOuterRadius(float y) {
            // u runs from -1 at the bottom to 1 at the top; e.g. y 0.37 gives 0.285, and y 0 or
            // 0.74 gives 0.235.
            float u = (y - BarrelHeight / 2f) / (BarrelHeight / 2f);
            return 0.285f - 0.05f * u * u;
        }

        /// <summary>The barrel behind both shapes; full fills it with water to a little below the rim.</summary>
        private static Paint BarrelOf(Vector3 p, bool full) {
            // Outside the barrel's height there is nothing.
            if (p.y < 0f || p.y > BarrelHeight) {
                return Paint.None;
            }
            float r = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            float outer = BarrelOuterRadius(p.y);
            // Shifted into 0 to 360 degrees so the stave index below is never negative.
            float angle = Mathf.Atan2(p.z, p.x) * Mathf.Rad2Deg + 180f;
            float stave = angle / (360f / BarrelStaves);
            // Hoops sit just outside the wall, up to BarrelHoopProud beyond it, and are tested
            // before anything else so they show even where the wall would otherwise be.
            foreach (float level in BarrelHoopsAt) {
                if (Mathf.Abs(p.y - level) < BarrelHoopHalf && r > outer && r <= outer + BarrelHoopProud) {
                    // A bright strip across each hoop on one side; the hoop's upper edge lighter than the rest.
                    bool ridge = Mathf.Abs(Mathf.DeltaAngle(angle, 90f)) * Mathf.Deg2Rad * r < 0.012f
                        && Mathf.Abs(p.y - level) < 0.009f;
                    // The top 0.008 of each hoop is plain iron, the rest dark, except for the
                    // bright strip.
                    bool upper = p.y - level > BarrelHoopHalf - 0.008f;
                    return ridge ? Paint.IronEdge : upper ? Paint.Iron : Paint.IronDark;
                }
            }
            // The bung: a round stopper through a stave at mid height on the +X side.
            float rdx = p.y - BarrelHeight / 2f, dd = Mathf.Sqrt(rdx * rdx + p.z * p.z);
            // The bung's axis runs along X at mid height; dd is the distance from that axis, and
            // its dark ring reaches 0.012 past the stopper.
            if (p.x > 0f && dd < BarrelBungRadius + 0.012f) {
                // The stopper reaches out past the wall by up to BarrelHoopProud.
                if (dd < BarrelBungRadius && r > outer && r <= outer + BarrelHoopProud) {
                    return Paint.Wood;
                }
                // Within the wall, the stopper is wood and the ring around it dark.
                if (r <= outer && r > outer - BarrelWall) {
                    return dd < BarrelBungRadius ? Paint.Wood : Paint.WoodDark;
                }
            }
            // Outside the wall is empty.
            if (r > outer) {
                return Paint.None;
            }
            // r below inner lies inside the staves.
            float inner = outer - BarrelWall;
            if (r < inner) {
                // The bottom head sits from 0.031 to 0.062, its boards joined by dark seams 0.157
                // apart along Z, each about 0.0157 wide.
                if (p.y >= BarrelCroze && p.y < BarrelCroze + BarrelHeadThickness) {
                    return Mathf.Abs(Frac((p.z + 0.5f) / 0.157f) - 0.5f) > 0.45f ? Paint.WoodDark : Paint.Wood;
                }
                // Below the head, inside the staves, is left empty; the top has no head.
                if (p.y < BarrelCroze) {
                    return Paint.None;
                }
                // Full, the water stands from the bottom head to a little below the rim.
                return full && p.y >= BarrelCroze + BarrelHeadThickness && p.y < BarrelHeight - BarrelWaterBelowRim
                    ? Paint.Water : Paint.None;
            }
            // the staves: dark at their ends, along each joint and on the inner half of the wall
            if (p.y > BarrelHeight - BarrelHoopProud || p.y < BarrelHoopProud) {
                // The top and bottom 0.016 of every stave are dark.
                return Paint.WoodDark;
            }
            // Frac(stave) times one stave's arc, 2πr/16 (about 0.112 at r 0.285), is the distance
            // past a joint; the first 0.016 is dark.
            if (Frac(stave) * 2f * Mathf.PI * r / BarrelStaves < BarrelHoopProud) {
                return Paint.WoodDark;
            }
            // The inner half of the wall's thickness is dark, so a view into the barrel sees
            // darker wood.
            return r < inner + 0.5f * (outer - inner) ? Paint.WoodDark : Paint.Wood;
        }

        /// <summary>
        /// Breaks a lump: an ellipsoid of the given radii standing on y = 0, with a ragged surface, cut by seeded
        /// planes. q is p in the lump's unit coordinates and depth how far outside the lump p lies (negative
        /// inside). Returns <see cref="OutsideLump"/> for empty space, <see cref="RoundedSurface"/> where the
        /// rounded surface is nearest, else the index of the nearest cut.
        /// </summary>
        private static int Broken(Vector3 p, Vector3 radii, int seed, int cuts, out Vector3 q) {
            // For callers that only need the nearest surface and q.
            return Broken(p, radii, seed, cuts, out q, out float ignored);
        }

        /// <summary>
        /// The lump is the intersection of a ragged ellipsoid and the inner sides of seeded cut
        /// planes: the largest of all their signed distances decides both inside or outside and
        /// which surface is nearest.
        /// </summary>
        private static int Broken(Vector3 p, Vector3 radii, int seed, int cuts, out Vector3 q, out float depth) {
            // q is p scaled by the radii, centred at y = radii.y, so the lump rests on y 0.
            q = new Vector3(p.x / radii.x, (p.y - radii.y) / radii.y, p.z / radii.z);
            depth = float.MinValue;
            // Below the ground depth stays float.MinValue.
            if (p.y < 0f) {
                return OutsideLump;
            }
            // The raggedness, 0 to 0.035 units, shifts the rounded surface and, at 60%, each cut
            // too.
            float ragged = 0.035f * Noise(p, 0.025f, seed + 1);
            // The rounded surface lies at |q| = 1.12 - ragged, e.g. 1.085 at full raggedness.
            float worst = q.magnitude - 1.12f + ragged;
            int which = RoundedSurface;
            for (int i = 0; i < cuts; i++) {
                Vector3 normal = Direction(seed, i);
                // Cut planes whose outward normal points more than 30° below horizontal are
                // skipped, so only sides and top are cut.
                if (normal.y < -0.5f) {
                    continue;
                }
                // Each plane lies 0.72 to 0.96 units from the centre, inside the rounded surface,
                // so it shears a flat face off.
                float at = 0.72f + 0.24f * Hash01(seed, i, 3);
                float depth2 = Vector3.Dot(normal, q) - at + ragged * 0.6f;
                // Keeping the largest signed distance picks the surface nearest p; deep inside,
                // that is the cut with the smallest offset.
                if (depth2 > worst) {
                    worst = depth2;
                    which = i;
                }
            }
            depth = worst;
            // Positive means outside at least one surface.
            return worst > 0f ? OutsideLump : which;
        }

        /// <summary>
        /// A heap of grains: a solid core under a layer of seeded grains, round or angular, on a parabolic
        /// profile. Returns -1 for empty space, else a seeded value 0-99 per grain that the caller maps to paints.
        /// </summary>
        private static int Heap(Vector3 p, float radius, float height, float grain, bool angular, int seed) {
            // Below y 0 nothing; the heap rests on the ground.
            if (p.y < 0f) {
                return -1;
            }
            float dx = p.x, dz = p.z;
            // r is normalised to the heap's radius; grains may overhang up to 1.1.
            float r = Mathf.Sqrt(dx * dx + dz * dz) / radius;
            if (r > 1.1f) {
                return -1;
            }
            // Columns of grain size in X and Z; each holds at most one surface grain.
            int columnX = Mathf.FloorToInt(p.x / grain), columnZ = Mathf.FloorToInt(p.z / grain);
            // The core reaches 0.45 grain below the profile; e.g. with height 0.12 and grain 0.05
            // it is solid up to 0.0975 at the centre.
            if (r <= 1f && p.y <= Profile(r, height) - grain * 0.45f) {
                // Below the grain layer the core is solid, its value hashed per grain-sized cell.
                return Hash(columnX, Mathf.FloorToInt(p.y / grain), columnZ + seed) % 100;
            }
            // A grain may reach into a neighbouring column, so the 3 by 3 columns around p are
            // tested; the first grain hit wins.
            for (int i = -1; i <= 1; i++) {
                for (int j = -1; j <= 1; j++) {
                    int cx = columnX + i, cz = columnZ + j;
                    float ox = Hash01(cx, cz, seed), oz = Hash01(cz, cx, seed + 1);
                    // Each grain's centre is offset within the middle 60% of its column.
                    var centre = new Vector3((cx + 0.2f + 0.6f * ox) * grain, 0f, (cz + 0.2f + 0.6f * oz) * grain);
                    float cr = Mathf.Sqrt(centre.x * centre.x + centre.z * centre.z) / radius;
                    // Grains whose centre lies past the heap's radius are left out.
                    if (cr > 1f) {
                        continue;
                    }
                    // Half sizes run from 0.42 to 0.64 of the grain size.
                    float half = grain * (0.42f + 0.22f * Hash01(cx, cz, seed + 2));
                    // Grains sink 35% of their half size into the profile, so they rise 65% of it
                    // above.
                    centre.y = Profile(cr, height) - half * 0.35f;
                    Vector3 run = p - centre;
                    // Angular grains use a weighted L1 distance, an octahedron squashed in Y;
                    // round grains use a sphere.
                    float distance = angular
                        ? (Mathf.Abs(run.x) + Mathf.Abs(run.y) * 1.3f + Mathf.Abs(run.z)) * 0.62f
                        : run.magnitude;
                    if (distance <= half) {
                        // The value is per grain, so one grain is one paint.
                        return Hash(cx, 9, cz + seed) % 100;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// A paraboloid: height at the centre, zero at and beyond r 1; e.g. r 0.5 gives 0.75 ×
        /// height.
        /// </summary>
        private static float Profile(float r, float height) {
            return r >= 1f ? 0f : height * (1f - r * r);
        }

        /// <summary>
        /// A forged bar with rounded edges whose width and height vary slightly along its length; edge marks the
        /// voxels along its two top long edges.
        /// </summary>
        private static bool ForgedBar(Vector3 p, int seed, out bool edge) {
            // edge stays false wherever the point lies outside the bar.
            edge = false;
            if (p.y < 0f) {
                return false;
            }
            // The bar is split into 0.07 m stretches along X; the +1 keeps the index positive over
            // the bar.
            int column = Mathf.FloorToInt((p.x + 1f) / 0.07f);
            // Each stretch shrinks width and height by the same seeded 0 to 0.005, so the bar's
            // size steps slightly along its length.
            float skew = 0.005f * Hash01(column, seed, 1);
            float reach = 0.26f - Mathf.Abs(p.x);
            // The bar's height uses EyeHalf, 0.1, less the skew.
            float half = 0.105f - skew, height = EyeHalf - skew;
            float across = half - Mathf.Abs(p.z), down = height - p.y;
            if (reach < 0f || across < 0f || down < 0f) {
                return false;
            }
            // All edges and ends are rounded with radius 0.018.
            if (Corner(across, down, 0.018f) || Corner(reach, across, 0.018f) || Corner(reach, down, 0.018f)) {
                return false;
            }
            // Only voxels within 0.022 of both a side and the top count as edge.
            edge = across < 0.022f && down < 0.022f;
            return true;
        }

        /// <summary>A blister on a steel bar's top face; height is 1 at its centre and 0 at its edge.</summary>
        private static bool Blister(Vector3 p, out float height) {
            height = 0f;
            // The bar's top sits between 0.095 and 0.1, so lower points can't hold a blister.
            if (p.y < 0.09f) {
                return false;
            }
            // Blisters lie on a 0.045 m grid, one per cell at most; the 3 by 3 cells around p are
            // tested because a blister can reach past its own cell.
            for (int cx = -1; cx <= 1; cx++) {
                for (int cz = -1; cz <= 1; cz++) {
                    int i = Mathf.FloorToInt(p.x / 0.045f) + cx;
                    int j = Mathf.FloorToInt(p.z / 0.045f) + cz;
                    // Cells hashing above 50 have no blister.
                    if (Hash(i, j, 413) % 100 > 50) {
                        continue;
                    }
                    // Radii run from 0.011 to 0.022.
                    float radius = 0.011f + 0.011f * Hash01(i, j, 414);
                    // Centres are offset within the middle 60% of the cell and sit at y 0.096, so
                    // each blister bulges above the bar's top.
                    var tip = new Vector3((i + 0.2f + 0.6f * Hash01(i, j, 415)) * 0.045f,
                        0.096f, (j + 0.2f + 0.6f * Hash01(j, i, 416)) * 0.045f);
                    // Blisters whose centre lies off the bar's top face (|x| over 0.23, |z| over
                    // 0.08) are skipped.
                    if (Mathf.Abs(tip.x) > 0.23f || Mathf.Abs(tip.z) > 0.08f) {
                        continue;
                    }
                    float distance = (p - tip).magnitude;
                    if (distance <= radius) {
                        // E.g. halfway out from the centre, height is 0.5, just under the 0.55
                        // that SteelBar paints bright.
                        height = 1f - distance / radius;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A cast ingot: a block tapering towards its top, with rounded corners, a slightly domed top and a
        /// bright rim along its top edges.
        /// </summary>
        private static Paint Cast(Vector3 p, Paint body, Paint rim) {
            if (p.y < 0f) {
                return Paint.None;
            }
            // The sides move in by 0.045 over the 0.14 height.
            float taper = 0.045f * p.y / 0.14f;
            float right = 0.27f - taper - Mathf.Abs(p.x), near = 0.13f - taper - Mathf.Abs(p.z);
            // The base is 0.54 by 0.26, the top 0.45 by 0.17; the upright corners are rounded with
            // radius 0.022.
            if (right < 0f || near < 0f || Corner(right, near, 0.022f)) {
                return Paint.None;
            }
            // swell is 0.014 at the middle of the top, falling to 0 at the top's outline (0.225 by
            // 0.085).
            float swell = 0.014f * Mathf.Clamp01(1f - Mathf.Max(Mathf.Pow(Mathf.Abs(p.x) / 0.225f, 2f),
                Mathf.Pow(Mathf.Abs(p.z) / 0.085f, 2f)));
            float roof = 0.14f - swell;
            // The roof is 0.14 at the top's outline and 0.126 at its middle; its edges are rounded
            // with radius 0.012.
            if (p.y > roof || Corner(Mathf.Min(right, near), roof - p.y, 0.012f)) {
                return Paint.None;
            }
            // The rim is the top 0.03 within 0.028 of the sloped sides.
            return p.y > roof - 0.03f && Mathf.Min(right, near) < 0.4f * 0.07f ? rim : body;
        }

        /// <summary>Whether a point within round of two faces lies outside the rounded corner between them.</summary>
        private static bool Corner(float a, float b, float round) {
            // Points at least round away from either face are never cut.
            if (a >= round || b >= round) {
                return false;
            }
            // Measures the distance from the centre of the rounding circle, round in from both
            // faces; e.g. with round 0.03 and a = b = 0.005 the squared distance is 0.00125, above
            // 0.0009, so the point is cut.
            float dx = round - a, dy = round - b;
            return dx * dx + dy * dy > round * round;
        }

        /// <summary>
        /// Whether p lies in or within 0.01 of a seeded pore; toEdge is its distance from the nearest pore's
        /// surface, negative inside.
        /// </summary>
        private static bool Pore(Vector3 p, float cell, int seed, out float toEdge) {
            // toEdge starts at 1, above the 0.01 limit, so with no sites nearby the test fails.
            toEdge = 1f;
            int cx = Mathf.FloorToInt(p.x / cell), cy = Mathf.FloorToInt(p.y / cell), cz = Mathf.FloorToInt(p.z / cell);
            for (int i = -1; i <= 1; i++) {
                for (int j = -1; j <= 1; j++) {
                    for (int k = -1; k <= 1; k++) {
                        int x = cx + i, y = cy + j, z = cz + k;
                        // A cell whose hash lies above 70 has no pore.
                        if (Hash(x, y, z + seed) % 100 > 70) {
                            continue;
                        }
                        var site = new Vector3((x + Hash01(x, y, z + seed + 1)) * cell,
                            (y + Hash01(y, z, x + seed + 2)) * cell, (z + Hash01(z, x, y + seed + 3)) * cell);
                        // Radii run from 0.015 to 0.031.
                        float radius = 0.015f + 0.016f * Hash01(x, y, z + seed + 4);
                        float distance = (p - site).magnitude - radius;
                        if (distance < toEdge) {
                            toEdge = distance;
                        }
                    }
                }
            }
            // True both inside a pore (negative) and in the 0.01 shell round it.
            return toEdge < 0.01f;
        }

        /// <summary>Smooth value noise in 0..1 over a seeded lattice of the given cell size.</summary>
        private static float Noise(Vector3 p, float cell, int seed) {
            // The seed only offsets the Z index of the lattice.
            float x = p.x / cell, y = p.y / cell, z = p.z / cell;
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y), iz = Mathf.FloorToInt(z);
            // Smoothstep on the fractions removes the creases plain trilinear blending would show
            // at cell faces.
            float fx = Smooth(x - ix), fy = Smooth(y - iy), fz = Smooth(z - iz);
            float n000 = Hash01(ix, iy, iz + seed), n100 = Hash01(ix + 1, iy, iz + seed);
            float n010 = Hash01(ix, iy + 1, iz + seed), n110 = Hash01(ix + 1, iy + 1, iz + seed);
            float n001 = Hash01(ix, iy, iz + 1 + seed), n101 = Hash01(ix + 1, iy, iz + 1 + seed);
            float n011 = Hash01(ix, iy + 1, iz + 1 + seed), n111 = Hash01(ix + 1, iy + 1, iz + 1 + seed);
            float nearFront = Mathf.Lerp(Mathf.Lerp(n000, n100, fx), Mathf.Lerp(n010, n110, fx), fy);
            float farBack = Mathf.Lerp(Mathf.Lerp(n001, n101, fx), Mathf.Lerp(n011, n111, fx), fy);
            // Each corner value lies in 0 to 1 and every step is a blend, so the result stays in 0
            // to 1.
            return Mathf.Lerp(nearFront, farBack, fz);
        }

        /// <summary>
        /// 3t² - 2t³: 0 at 0, 1 at 1, with zero slope at both ends.
        /// </summary>
        private static float Smooth(float t) {
            return t * t * (3f - 2f * t);
        }

        /// <summary>A seeded hash of the cell of the given size that holds p.</summary>
        private static int Cell(Vector3 p, float cell, int seed) {
            // The seed moves the X cell index one way and the Z index the other.
            return Hash(Mathf.FloorToInt(p.x / cell) + seed, Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell) - seed);
        }

        /// <summary>A seeded unit vector, spread evenly over the sphere.</summary>
        private static Vector3 Direction(int seed, int i) {
            // A height uniform in -1 to 1 and a uniform angle give an even spread over the sphere,
            // since equal height bands cover equal area.
            float y = Hash01(seed, i, 1) * 2f - 1f;
            float angle = Hash01(seed, i, 2) * 2f * Mathf.PI;
            float ring = Mathf.Sqrt(1f - y * y);
            return new Vector3(ring * Mathf.Cos(angle), y, ring * Mathf.Sin(angle));
        }

        /// <summary>
        /// Always in 0 to 1, also for negatives: e.g. -0.25 gives 0.75.
        /// </summary>
        private static float Frac(float v) {
            return v - Mathf.Floor(v);
        }

        /// <summary>
        /// The low 16 bits scaled to 0 to 1, both ends included.
        /// </summary>
        private static float Hash01(int x, int y, int z) {
            return (Hash(x, y, z) & 65535) / 65535f;
        }

        /// <summary>
        /// The tool shapes, in the tool's own metres, with the handle along X and the head at its +X end.
        /// </summary>
        public static Paint Pickaxe(Vector3 p) {
            // Each tool variant only picks a head; the tool's geometry is shared.
            return PickaxeOf(p, StoneHead);
        }

        public static Paint CopperPickaxe(Vector3 p) {
            return PickaxeOf(p, CopperHead);
        }

        public static Paint Axe(Vector3 p) {
            return AxeOf(p, StoneHead);
        }

        public static Paint CopperAxe(Vector3 p) {
            return AxeOf(p, CopperHead);
        }

        public static Paint Shovel(Vector3 p) {
            return ShovelOf(p, StoneHead);
        }

        public static Paint CopperShovel(Vector3 p) {
            return ShovelOf(p, CopperHead);
        }

        public static Paint IronPickaxe(Vector3 p) {
            return PickaxeOf(p, IronHead);
        }

        public static Paint IronAxe(Vector3 p) {
            return AxeOf(p, IronHead);
        }

        public static Paint IronShovel(Vector3 p) {
            return ShovelOf(p, IronHead);
        }

        public static Paint SteelPickaxe(Vector3 p) {
            return PickaxeOf(p, SteelHead);
        }

        public static Paint SteelAxe(Vector3 p) {
            return AxeOf(p, SteelHead);
        }

        public static Paint SteelShovel(Vector3 p) {
            return ShovelOf(p, SteelHead);
        }

        /// <summary>The paints of a tool head: its body, its cutting edge and its fittings.</summary>
        public readonly struct Head {
            /// <summary>
            /// An immutable set of the three paints a tool shape uses for its head parts.
            /// </summary>
            public Head(Paint body, Paint edge, Paint fittings) {
                Body = body;
                Edge = edge;
                Fittings = fittings;
            }

            public Paint Body { get; }
            public Paint Edge { get; }
            public Paint Fittings { get; }
        }

        /// <summary>
        /// The eye's half depth in Z; ForgedBar also uses it as its bar height.
        /// </summary>
        private const float EyeHalf = 0.1f;
        /// <summary>
        /// 31 voxels at Resolution 64.
        /// </summary>
        private const float HeadX = 0.484375f;
        /// <summary>
        /// 40 voxels behind the origin.
        /// </summary>
        private const float HandleEnd = -0.625f;
        /// <summary>
        /// The handle's half width, four voxels.
        /// </summary>
        private const float HandleHalf = 0.0625f;
        /// <summary>How far the handle's octagon cuts into its square's corners.</summary>
        private const float Chamfer = 1.45f;
        /// <summary>
        /// Fill turns this into 12 voxels at Resolution 64, or the same 0.1875 m at any resolution.
        /// </summary>
        private const float StreakLength = 0.1875f;
        /// <summary>
        /// The column for Flat paints, brightness 1.02.
        /// </summary>
        private const int FlatShade = 2;

        /// <summary>
        /// Parts are tested eye, limbs, band, handle; the first hit wins, so the head covers the
        /// handle where they overlap.
        /// </summary>
        private static Paint PickaxeOf(Vector3 p, Head head) {
            float dy = p.y - AxisY, adz = Mathf.Abs(p.z);
            if (Eye(p)) {
                return head.Body;
            }
            // the pick's two pointed limbs taper out from the eye and curve back towards the handle
            if (adz > 0.09f && adz <= 0.48f) {
                // u runs from 0 at the eye to 1 at a limb's tip, 0.48 from the axis.
                float u = Mathf.Clamp01((adz - EyeHalf) / 0.38f);
                // Half sizes shrink from 0.078 by 0.088 at the eye to BarrelHoopProud, 0.016, at
                // the tip.
                float halfX = 0.4f * 0.155f * (1f - u) + BarrelHoopProud, halfY = 0.45f * 0.16f * (1f - u) + BarrelHoopProud;
                // The centre shifts back by 0.12u², curving the limbs towards the handle; the
                // cross section is a superellipse of power 2.6.
                if (Rounded((p.x - (HeadX - 0.4f * 0.3f * u * u)) / halfX, dy / halfY, 2.6f)) {
                    // The last 14% of each limb, beyond |z| of about 0.427, is the edge paint.
                    return u <= 0.86f ? head.Body : head.Edge;
                }
            }
            if (Band(p)) {
                return head.Fittings;
            }
            return Handle(p, HeadX, head);
        }

        /// <summary>
        /// Parts are tested eye, knock, blade, band, handle; the first hit wins.
        /// </summary>
        private static Paint AxeOf(Vector3 p, Head head) {
            float dy = p.y - AxisY, dz = p.z;
            if (Eye(p)) {
                return head.Body;
            }
            // the knock behind the eye: a block with chamfered corners
            if (dz < -0.09f && dz >= -0.2f) {
                // The knock behind the eye, on the -Z side, is 0.13 by 0.16, its corners cut where
                // the normalised sum passes 1.6.
                float dx = p.x - HeadX;
                if (Mathf.Abs(dx) <= 0.065f
                    && Mathf.Abs(dy) <= 0.08f
                    && Mathf.Abs(dx) / 0.065f + Mathf.Abs(dy) / 0.08f <= 1.6f) {
                    return head.Body;
                }
            }
            // the single blade flowing out in front of the eye, widening and thinning to a curved edge
            if (dz > 0.09f && dz <= 0.44f) {
                // u runs from 0 at the eye to 1 at 0.42 along +Z.
                float u = Mathf.Clamp01((dz - EyeHalf) / 0.32f);
                float dx = p.x - (HeadX - 0.025f * u);
                // The blade widens along X from 0.07 to 0.2 (u^1.5) and thins from 0.083 to 0.013
                // (1 - u)^1.3.
                float halfX = 0.07f + 0.13f * u * Mathf.Sqrt(u), halfY = 0.07f * Mathf.Pow(1f - u, 1.3f) + 0.013f;
                // The edge is a curve in X: 0.44 at the middle, 0.415 at dx 0.1, 0.34 at dx 0.2.
                float top = 0.44f - 2.5f * dx * dx, above = top - dz;
                // The last 0.035 before the edge tapers to 55% of the thickness.
                if (above < 0.035f) {
                    halfY *= Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(above / 0.035f));
                }
                // A floor of 0.009 keeps the edge at least one voxel thick at Resolution 64.
                halfY = Mathf.Max(halfY, 0.009f);
                if (Mathf.Abs(dx) <= halfX && Mathf.Abs(dy) <= halfY && dz <= top) {
                    return above < 0.035f ? head.Edge : head.Body;
                }
            }
            if (Band(p)) {
                return head.Fittings;
            }
            return Handle(p, HeadX, head);
        }

        /// <summary>
        /// Parts are tested socket, blade, rib, handle; the handle stops at x 0.02, where the
        /// socket begins.
        /// </summary>
        private static Paint ShovelOf(Vector3 p, Head head) {
            float dy = p.y - AxisY, dz = p.z;
            // the socket: an octagonal sleeve widening towards the blade
            if (p.x >= 0.02f && p.x <= 0.14f) {
                // The socket's half size grows from 0.066 to 0.078 along its 0.12 length.
                float edge = Mathf.Lerp(0.066f, 0.078f, (p.x - 0.02f) / (0.14f - 0.02f));
                if (Octagon(dy, dz, edge, 1.5f)) {
                    return head.Fittings;
                }
            }
            // the blade: widening from the socket, straight-sided, rounded at its tip
            if (p.x >= 0.12f && p.x <= 0.64f) {
                float depth;
                // The blade's half width in Z grows from 0.075 to 0.17 by x 0.2, holds to 0.5,
                // then rounds along a quarter ellipse to 0 at 0.64.
                if (p.x < 0.2f) {
                    depth = Mathf.Lerp(0.075f, 0.17f, (p.x - 0.12f) / (0.2f - 0.12f));
                } else if (p.x <= 0.5f) {
                    depth = 0.17f;
                } else {
                    float u = (p.x - 0.5f) / (0.64f - 0.5f);
                    depth = 0.17f * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u));
                }
                if (Mathf.Abs(dz) <= depth) {
                    // The floor's height, relative to the axis, curves as u², u being the Z offset
                    // over 0.17.
                    float u = dz / 0.17f;
                    // the blade's floor curves up towards its sides
                    float floor = AxisY - 0.078f + 0.05f * u * u;
                    // thicker along the sides next to the socket
                    float halfWidth = p.x < 0.23f && Mathf.Abs(dz) > 0.09f ? 0.026f : 0.017f;
                    // The floor lies at 0.01575 in the middle and 0.06575 at the sides; its half
                    // thickness is 0.017, or 0.026 near the socket's sides.
                    if (Mathf.Abs(p.y - floor) <= halfWidth) {
                        // the side edges and the tip are bright
                        return p.x >= 0.2f && (depth - Mathf.Abs(dz) < 0.03f || p.x > 0.61f)
                            ? head.Edge : head.Body;
                    }
                    // the rib running from the socket down the middle of the blade
                    if (p.x < 0.36f && p.y >= floor && p.y <= 0.12375f) {
                        // The rib narrows from 0.04 to 0.018 half width between x 0.12 and 0.36.
                        float lateral = Mathf.Lerp(0.04f, 0.018f, Mathf.Clamp01((p.x - 0.12f) / (0.36f - 0.12f)));
                        // The rib's top drops from 0.12375, 0.03 above the axis, to 0.02 above the
                        // floor between x 0.2 and 0.36.
                        float limit = Mathf.Lerp(0.12375f, floor + 0.02f, Mathf.Clamp01((p.x - 0.2f) / 0.16f));
                        if (Mathf.Abs(dz) <= lateral && p.y <= limit) {
                            return head.Body;
                        }
                    }
                }
            }
            // Only points outside all head parts reach the handle.
            return Handle(p, 0.02f, head);
        }

        /// <summary>
        /// A block 0.17 long in X, 0.2 deep in Z and 0.196 tall, its four X-Y corners cut where the
        /// normalised sum passes 1.6, i.e. 0.4 of each half size.
        /// </summary>
        private static bool Eye(Vector3 p) {
            float dx = Mathf.Abs(p.x - HeadX), dy = Mathf.Abs(p.y - AxisY), adz = Mathf.Abs(p.z);
            return dx <= 0.085f && adz <= EyeHalf && dy <= 0.4f * 0.245f
                && dx / 0.085f + dy / (0.4f * 0.245f) <= 1.6f;
        }

        /// <summary>
        /// A ferrule 0.065 long just below the head, slightly thicker than the handle.
        /// </summary>
        private static bool Band(Vector3 p) {
            return p.x >= 0.334375f && p.x <= 0.399375f
                && Octagon(p.y - AxisY, p.z, 0.074f, 1.5f);
        }

        /// <summary>The octagonal handle along X, with a cap over its butt end.</summary>
        private static Paint Handle(Vector3 p, float top, Head head) {
            // top is where the handle ends: HeadX for the pick and axe, 0.02 for the shovel.
            if (p.x < HandleEnd || p.x > top) {
                return Paint.None;
            }
            float dy = p.y - AxisY, adz = Mathf.Abs(p.z);
            // The butt cap covers the last 0.037 of the handle and is a little thicker (0.068).
            if (p.x < -0.588f) {
                return Octagon(dy, adz, 0.068f, 1.5f) ? head.Fittings : Paint.None;
            }
            // With chamfer 1.45, each corner of the 0.125 square loses a triangle with legs of
            // about 0.034, leaving an octagon.
            if (Octagon(dy, adz, HandleHalf, Chamfer)) {
                return Grain(p);
            }
            return Paint.None;
        }

        /// <summary>Wood grain: seeded dark streaks along runs of about 0.25 m.</summary>
        private static Paint Grain(Vector3 p) {
            // Runs of 0.25 m along each 1/64 m Y-Z column, shifted per column by a hash.
            int i = Mathf.FloorToInt(p.y * 64), j = Mathf.FloorToInt(p.z * 64);
            int grain = Mathf.FloorToInt(p.x / 0.25f + Hash(i, j, 11) % 100 / 100f);
            // Runs hashing below 18 are dark.
            return Hash(grain, i * 3 + 101, j * 5 + 37) % 100 < 18 ? Paint.WoodDark : Paint.Wood;
        }

        /// <summary>
        /// A square of half size half, its corners cut where |a| + |b| exceeds half × chamfer:
        /// chamfer 2 keeps the square, 1 leaves a diamond.
        /// </summary>
        private static bool Octagon(float a, float b, float half, float chamfer) {
            return Mathf.Abs(a) <= half && Mathf.Abs(b) <= half && Mathf.Abs(a) + Mathf.Abs(b) <= half * chamfer;
        }

        /// <summary>
        /// A superellipse: power 2 is an ellipse, higher powers squarer.
        /// </summary>
        private static bool Rounded(float a, float b, float power) {
            return Mathf.Pow(Mathf.Abs(a), power) + Mathf.Pow(Mathf.Abs(b), power) <= 1f;
        }

        /// <summary>Whether a paint is speckled per cell rather than streaked.</summary>
        private static bool IsSpeckled(Paint paint) {
            // Used by Build to give grainy materials cell speckles; any other paint is streaked.
            return paint == Paint.Stone || paint == Paint.StoneEdge || paint == Paint.Coal || paint == Paint.CoalShine
                || paint == Paint.Rust || paint == Paint.Malachite || paint == Paint.MalachiteDark
                || paint == Paint.Coke || paint == Paint.DryLeaf || paint == Paint.DryLeafGreen
                || paint == Paint.Brick || paint == Paint.BrickDark || paint == Paint.Peat || paint == Paint.PeatDark
                || paint == Paint.DryNeedle || paint == Paint.Earthenware || paint == Paint.EarthenwareDark
                || paint == Paint.Lime || paint == Paint.LimeDark || paint == Paint.LimeCore
                || paint == Paint.Mortar || paint == Paint.Cement;
        }

        /// <summary>Whether a run of mask texels all hold one value.</summary>
        private static bool RowMatches(int[] mask, int rowLength, int i, int j, int width, int texel) {
            // Compares width texels from column i in row j of the mask.
            for (int k = 0; k < width; k++) {
                if (mask[j * rowLength + i + k] != texel) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Adds one quad, wound to face along its normal.</summary>
        private static void AddQuad(Vector3 corner, Vector3 du, Vector3 dv, Vector3 normal, Vector2 uv,
            List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs, List<int> triangles) {
            // Appends four vertices with the same normal and UV and two triangles over them.
            int start = vertices.Count;
            // cross(du, du + dv) equals cross(du, dv); when it points against the normal the
            // second and fourth corners are swapped, reversing the winding.
            bool wound = Vector3.Dot(Vector3.Cross(du, du + dv), normal) > 0f;
            Vector3 second = wound ? corner + du : corner + dv, third = wound ? corner + dv : corner + du;
            Vector3[] ring = { corner, second, corner + du + dv, third };
            foreach (Vector3 vertex in ring) {
                vertices.Add(vertex);
                normals.Add(normal);
                uvs.Add(uv);
            }
            triangles.Add(start);
            triangles.Add(start + 1);
            triangles.Add(start + 2);
            triangles.Add(start);
            triangles.Add(start + 2);
            triangles.Add(start + 3);
        }

        /// <summary>
        /// Multiplies each coordinate by its own constant, mixes with shifts and multiplies, and
        /// masks off the sign bit, so % n always gives 0 to n - 1.
        /// </summary>
        private static int Hash(int x, int y, int z) {
            int bits = (x * -1918454973) ^ (y * -669632447) ^ (z * -887442657);
            bits = (bits ^ (int)((uint)bits >> 13)) * 1540483477;
            return (bits ^ (int)((uint)bits >> 15)) & int.MaxValue;
        }

        /// <summary>
        /// Each channel is clamped before the byte cast; e.g. Ember's red 255 × 1.08 = 275.4
        /// becomes 255 instead of wrapping round.
        /// </summary>
        private static Color32 Scale(Color32 color, float factor) {
            return new Color32((byte)Mathf.Clamp(color.r * factor, 0f, 255f), (byte)Mathf.Clamp(color.g * factor, 0f, 255f),
                (byte)Mathf.Clamp(color.b * factor, 0f, 255f), 255);
        }

        /// <summary>The tool palette: rows are the paints 1..42, columns the shades.</summary>
        public static Texture2D CreatePalette() {
            // The lambda receives the paint number 1 to 42, not the row index.
            return CreatePalette("Tool Palette", PaintCount, row => ColorOf((Paint)row));
        }

        /// <summary>
        /// A palette texture: one row per paint 1..paints, one column per shade, point filtered and clamped so
        /// each quad samples exactly its own texel.
        /// </summary>
        public static Texture2D CreatePalette(string name, int paints, Func<int, Color32> colorOf) {
            // The palette is four texels wide (one per shade) and paints texels tall.
            if (colorOf == null) {
                throw new ArgumentNullException(nameof(colorOf));
            }
            // No mipmaps and a linear-less, point filtered texture, so a quad's UV at a texel
            // centre samples only that texel.
            var palette = new Texture2D(Shades.Length, paints, TextureFormat.RGBA32, false, false) {
                name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            // Row-major colours: row r, paint r + 1, starts at r × 4; SetPixels32 fills from the
            // bottom row, matching BuildVoxels' V of (row + 0.5) / paints.
            var colors = new Color32[Shades.Length * paints];
            for (int row = 0; row < paints; row++) {
                Color32 color = colorOf(row + 1);
                for (int shade = 0; shade < Shades.Length; shade++) {
                    colors[row * Shades.Length + shade] = Scale(color, Shades[shade]);
                }
            }
            // Each colour is scaled by its column's brightness, 0.9 to 1.08.
            palette.SetPixels32(colors);
            // Uploads without updating mipmaps and frees the CPU copy, so the texture can't be
            // read or written from script after this.
            palette.Apply(false, true);
            return palette;
        }

        /// <summary>Voxelises a tool-palette shape into a mesh, speckling grainy paints and streaking the rest.</summary>
        public static Mesh Build(string name, Func<Vector3, Paint> shape, Vector3 min, Vector3 max,
            int resolution = Resolution, StreakAxis streaks = StreakAxis.X) {
            // Tool shapes only return Paint values, so PaintCount bounds them and the shading
            // choice is fixed by IsSpeckled; Flat is never chosen here.
            if (shape == null) {
                throw new ArgumentNullException(nameof(shape));
            }
            return BuildVoxels(name, p => (int)shape(p), PaintCount,
                paint => IsSpeckled((Paint)paint) ? Shading.Speckled : Shading.Streaked,
                min, max, resolution, streaks);
        }

        /// <summary>
        /// Voxelises a shape whose paints are rows 1..paints of a palette over the box min..max, then merges the
        /// exposed faces of equal texels into quads. Zero is empty space.
        /// </summary>
        public static Mesh BuildVoxels(string name, Func<Vector3, int> shape, int paints,
            Func<int, Shading> shadingOf, Vector3 min, Vector3 max, int resolution = Resolution,
            StreakAxis streaks = StreakAxis.X) {
            // Every face of every voxel next to empty space is kept, and adjacent faces with the
            // same texel, paint and shade, merge into one quad.
            if (shape == null) {
                throw new ArgumentNullException(nameof(shape));
            }
            if (shadingOf == null) {
                throw new ArgumentNullException(nameof(shadingOf));
            }
            if (resolution < 1) {
                throw new ArgumentOutOfRangeException(nameof(resolution), resolution,
                    "At least one voxel a block.");
            }
            // Fill throws if the shape returns a paint beyond paints.
            VoxelGrid grid = Fill(name, shape, paints, shadingOf, min, max, resolution, streaks);
            int x0 = grid.X0, y0 = grid.Y0, z0 = grid.Z0, nx = grid.Nx, ny = grid.Ny, nz = grid.Nz;
            int[] texels = grid.Texels;
            // Out-of-grid cells read as empty, so voxels on the grid's border still get their
            // outer faces.
            int TexelAt(int[] index) {
                return index[0] >= 0 && index[0] < nx && index[1] >= 0 && index[1] < ny && index[2] >= 0 && index[2] < nz
                    ? texels[(index[0] * ny + index[1]) * nz + index[2]] : 0;
            }

            // Greedy faces per axis plane, both senses: a slice's filled voxels whose neighbour on that sense is
            // clear form a mask of their texels, each run of equal neighbours one quad over its union box.
            int[] extent = { nx, ny, nz };
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var origin = new Vector3(x0, y0, z0);
            var cell = new int[3];
            for (int axis = 0; axis < 3; axis++) {
                // u and v follow axis cyclically, so the cross of their unit vectors points along
                // axis.
                int u = (axis + 1) % 3, v = (axis + 2) % 3;
                // One mask per axis, fully rewritten for every plane and side before it is read.
                var mask = new int[extent[u] * extent[v]];
                for (int side = -1; side <= 1; side += 2) {
                    var normal = new Vector3();
                    normal[axis] = side;
                    // Each plane is a slice of voxels, one voxel thick along axis.
                    for (int plane = 0; plane < extent[axis]; plane++) {
                        for (int b = 0; b < extent[v]; b++) {
                            for (int a = 0; a < extent[u]; a++) {
                                cell[axis] = plane;
                                cell[u] = a;
                                cell[v] = b;
                                int texel = TexelAt(cell);
                                cell[axis] = plane + side;
                                // A mask cell keeps its texel only if its voxel is filled and the
                                // neighbour on this side is empty.
                                mask[b * extent[u] + a] = texel != 0 && TexelAt(cell) == 0 ? texel : 0;
                            }
                        }
                        // Greedy merge: for each unclaimed cell, widen along u while texels match,
                        // then grow along v while the whole row matches.
                        for (int b = 0; b < extent[v]; b++) {
                            for (int a = 0; a < extent[u];) {
                                int texel = mask[b * extent[u] + a];
                                if (texel == 0) {
                                    a++;
                                    continue;
                                }
                                int width = 1;
                                while (a + width < extent[u] && mask[b * extent[u] + a + width] == texel) {
                                    width++;
                                }
                                int height = 1;
                                while (b + height < extent[v] && RowMatches(mask, extent[u], a, b + height, width, texel)) {
                                    height++;
                                }
                                // Clearing the merged rectangle means each mask cell ends up in
                                // exactly one quad.
                                for (int k = 0; k < height; k++) {
                                    Array.Clear(mask, (b + k) * extent[u] + a, width);
                                }
                                var corner = new Vector3();
                                // On the positive side the face lies on the voxel's far boundary,
                                // one step along axis.
                                corner[axis] = plane + (side > 0 ? 1 : 0);
                                corner[u] = a;
                                corner[v] = b;
                                var du = new Vector3();
                                // E.g. a 3 by 2 block of equal texels becomes one quad 3 wide and
                                // 2 tall: four vertices instead of 24.
                                du[u] = width;
                                var dv = new Vector3();
                                dv[v] = height;
                                // Undoes Fill's packing: texel - 1 gives the paint row and shade
                                // column.
                                int row = (texel - 1) / Shades.Length;
                                int shade = (texel - 1) % Shades.Length;
                                // The UV hits the centre of its texel; e.g. paint 1, shade 2 with
                                // 42 paints gives (0.625, 0.0119).
                                var uv = new Vector2((shade + 0.5f) / Shades.Length, (row + 0.5f) / paints);
                                // Dividing by resolution turns voxel coordinates into metres.
                                AddQuad((origin + corner) / resolution, du / resolution, dv / resolution, normal, uv,
                                    vertices, normals, uvs, triangles);
                                a += width;
                            }
                        }
                    }
                }
            }
            var mesh = new Mesh { name = name };
            // Large meshes switch to 32-bit indices.
            if (vertices.Count > 65535) {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Vertex colours need vertexCount, so they are set after the vertices.
            LightAsUnderOpenSky(mesh);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A sampled voxel grid: its origin and size in voxels and a texel per voxel, 0 for empty.</summary>
        private readonly struct VoxelGrid {
            /// <summary>
            /// An immutable grid whose texels are laid out with Z fastest, then Y, then X.
            /// </summary>
            public VoxelGrid(int x0, int y0, int z0, int nx, int ny, int nz, int[] texels) {
                X0 = x0; Y0 = y0; Z0 = z0; Nx = nx; Ny = ny; Nz = nz; Texels = texels;
            }
            public int X0 { get; }
            public int Y0 { get; }
            public int Z0 { get; }
            public int Nx { get; }
            public int Ny { get; }
            public int Nz { get; }
            public int[] Texels { get; }

            /// <summary>
            /// Cells outside the grid read as empty.
            /// </summary>
            public int TexelAt(int x, int y, int z) {
                return x >= 0 && x < Nx && y >= 0 && y < Ny && z >= 0 && z < Nz
                    ? Texels[(x * Ny + y) * Nz + z] : 0;
            }
        }

        /// <summary>
        /// Samples the shape at every voxel centre in min..max and stores its paint and shade as a texel:
        /// (paint - 1) * shades + shade + 1, or 0 for empty space.
        /// </summary>
        private static VoxelGrid Fill(string name, Func<Vector3, int> shape,
            int paints, Func<int, Shading> shadingOf, Vector3 min, Vector3 max,
            int resolution, StreakAxis streaks) {
            // Floor of the minimum and ceiling of the maximum cover the whole box; e.g. X from
            // -0.625 to 0.64 at 64 gives x0 -40 and nx 41 + 40 = 81.
            int x0 = Mathf.FloorToInt(min.x * resolution), y0 = Mathf.FloorToInt(min.y * resolution),
                z0 = Mathf.FloorToInt(min.z * resolution);
            int nx = Mathf.CeilToInt(max.x * resolution) - x0, ny = Mathf.CeilToInt(max.y * resolution) - y0,
                nz = Mathf.CeilToInt(max.z * resolution) - z0;
            // Run length and speckle cell size in voxels, so both stay fixed in metres when
            // resolution changes.
            float run = StreakLength * resolution;
            float cell = resolution / SpeckleCells;
            // An empty box gives zero texels and later an empty mesh.
            var texels = new int[nx * ny * nz];
            for (int x = 0; x < nx; x++) {
                for (int y = 0; y < ny; y++) {
                    for (int z = 0; z < nz; z++) {
                        // Each sample is taken at its voxel's centre, converted back to metres.
                        var point = new Vector3(x0 + x + 0.5f, y0 + y + 0.5f, z0 + z + 0.5f) / resolution;
                        int paint = shape(point);
                        // Zero and negative paints are empty; the texel stays 0.
                        if (paint <= 0) {
                            continue;
                        }
                        // The error names the mesh, so a bad shape can be found.
                        if (paint > paints) {
                            throw new ArgumentOutOfRangeException(nameof(shape), paint, name + ": a paint beyond the palette's " + paints + ".");
                        }
                        // Streak colouring: a seeded shade across fixed runs of the voxel's own column.
                        Shading shading = shadingOf(paint);
                        // Flat paints take column 2; speckled paints hash their 2-voxel cell;
                        // streaked paints hash their 12-voxel run along the chosen axis with the
                        // other two coordinates, so neighbouring columns differ.
                        int shade = shading == Shading.Flat ? FlatShade
                            : shading == Shading.Speckled
                                ? Hash(Mathf.FloorToInt((x0 + x) / cell), Mathf.FloorToInt((y0 + y) / cell),
                                    Mathf.FloorToInt((z0 + z) / cell)) % Shades.Length
                            : streaks == StreakAxis.Y
                                ? Hash(x0 + x, Mathf.FloorToInt((y0 + y) / run) + 7919, z0 + z) % Shades.Length
                                : Hash(Mathf.FloorToInt((x0 + x) / run), y0 + y + 7919, z0 + z) % Shades.Length;
                        // E.g. paint 1 (Wood) at shade 2 gives texel 3; paint 42 at shade 3 gives
                        // 168.
                        texels[(x * ny + y) * nz + z] = (paint - 1) * Shades.Length + shade + 1;
                    }
                }
            }
            return new VoxelGrid(x0, y0, z0, nx, ny, nz, texels);
        }

        /// <summary>
        /// Voxelises a shape into a skinned mesh, one quad per exposed voxel face. Each face corner takes its bone
        /// weights from weightsOf at that corner. mirrorX mirrors the mesh across X and keeps its winding outward.
        /// </summary>
        public static Mesh BuildSkinnedVoxels(string name, Func<Vector3, int> shape,
            int paints, Func<int, Shading> shadingOf, Vector3 min, Vector3 max, int resolution,
            Action<Vector3, List<BoneWeight1>> weightsOf, Matrix4x4[] bindposes, bool mirrorX = false) {
            // Faces are not merged here, so each vertex's weight comes from its own lattice
            // corner.
            if (shape == null) {
                throw new ArgumentNullException(nameof(shape));
            }
            if (shadingOf == null) {
                throw new ArgumentNullException(nameof(shadingOf));
            }
            if (weightsOf == null) {
                throw new ArgumentNullException(nameof(weightsOf));
            }
            if (bindposes == null) {
                throw new ArgumentNullException(nameof(bindposes));
            }
            if (resolution < 1) {
                throw new ArgumentOutOfRangeException(nameof(resolution), resolution,
                    "At least one voxel a block.");
            }
            // Streaks always run along X for skinned meshes.
            VoxelGrid grid = Fill(name, shape, paints, shadingOf, min, max, resolution, StreakAxis.X);
            int y0 = grid.Y0, z0 = grid.Z0, ny = grid.Ny, nz = grid.Nz;
            int[] texels = grid.Texels;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var shared = new List<BoneWeight>();
            var weights = new List<BoneWeight>();
            var triangles = new List<int>();
            // One weight per lattice corner, computed once and shared by every face that meets there.
            int y2 = ny + 1, z2 = nz + 1;
            // bound holds the index + 1 into shared for every lattice corner, 0 meaning not yet
            // asked, so weightsOf runs once per corner.
            var bound = new int[(grid.Nx + 1) * y2 * z2];
            // A single list reused for every corner, cleared in WeightOf before each call.
            var asked = new List<BoneWeight1>(8);
            var ring = new Vector3Int[4];
            for (int x = 0; x < grid.Nx; x++) {
                for (int y = 0; y < ny; y++) {
                    for (int z = 0; z < nz; z++) {
                        int texel = texels[(x * ny + y) * nz + z];
                        if (texel == 0) {
                            continue;
                        }
                        int row = (texel - 1) / Shades.Length, shade = (texel - 1) % Shades.Length;
                        var uv = new Vector2((shade + 0.5f) / Shades.Length, (row + 0.5f) / paints);
                        // The same six-face test as BuildVoxels, neighbour by neighbour, without
                        // merging.
                        for (int axis = 0; axis < 3; axis++) {
                            for (int side = -1; side <= 1; side += 2) {
                                var step = new Vector3Int();
                                step[axis] = side;
                                var neighbour = new Vector3Int(x + step.x, y + step.y, z + step.z);
                                // A face is kept only where its neighbour, counted as empty off
                                // the grid, is clear.
                                if (grid.TexelAt(neighbour.x, neighbour.y, neighbour.z) != 0) {
                                    continue;
                                }
                                // The face's two tangent steps, wound so that it faces outward.
                                int u = (axis + 1) % 3, v = (axis + 2) % 3;
                                // plane is the face's first corner, on the voxel's far boundary
                                // for the positive side.
                                var plane = new Vector3Int(x, y, z);
                                plane[axis] = plane[axis] + (side > 0 ? 1 : 0);
                                var du = new Vector3Int();
                                du[u] = 1;
                                var dv = new Vector3Int();
                                dv[v] = 1;
                                // The same winding rule as AddQuad, done on integer steps.
                                bool wound = Vector3.Dot(Vector3.Cross(du, du + dv), step) > 0f;
                                ring[0] = plane;
                                ring[1] = wound ? plane + du : plane + dv;
                                ring[2] = plane + du + dv;
                                ring[3] = wound ? plane + dv : plane + du;
                                int start = vertices.Count;
                                Vector3 facing = step;
                                foreach (Vector3Int at in ring) {
                                    // The corner's index into bound, over the (nx + 1) × (ny + 1)
                                    // × (nz + 1) lattice.
                                    int key = ((at.x * y2) + at.y) * z2 + at.z;
                                    // A corner's weight is computed the first time any face needs
                                    // it and shared by every later face there, so faces meeting at
                                    // a corner bend alike.
                                    if (bound[key] <= 0) {
                                        var place = new Vector3(grid.X0 + at.x, y0 + at.y, z0 + at.z) / resolution;
                                        shared.Add(WeightOf(name, place, weightsOf, asked));
                                        bound[key] = shared.Count;
                                    }
                                    var point = new Vector3(grid.X0 + at.x, y0 + at.y, z0 + at.z) / resolution;
                                    // Mirroring flips the X of both positions and normals.
                                    vertices.Add(mirrorX ? new Vector3(-point.x, point.y, point.z) : point);
                                    normals.Add(mirrorX ? new Vector3(-facing.x, facing.y, facing.z) : facing);
                                    uvs.Add(uv);
                                    weights.Add(shared[bound[key] - 1]);
                                }
                                // Mirroring reverses handedness, so with mirrorX each triangle's
                                // last two indices are swapped to keep faces facing outward.
                                triangles.Add(start);
                                triangles.Add(start + (mirrorX ? 2 : 1));
                                triangles.Add(start + (mirrorX ? 1 : 2));
                                triangles.Add(start);
                                triangles.Add(start + (mirrorX ? 3 : 2));
                                triangles.Add(start + (mirrorX ? 2 : 3));
                            }
                        }
                    }
                }
            }
            var mesh = new Mesh { name = name };
            if (vertices.Count > 65535) {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // One weight per vertex; no vertex colours are set here.
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = bindposes;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>One corner's bone weight: the one to four bones weightsOf gives, strongest first, summing to one.</summary>
        private static BoneWeight WeightOf(string name, Vector3 place, Action<Vector3, List<BoneWeight1>> weightsOf,
            List<BoneWeight1> asked) {
            // Cleared first, so each corner's bones are its own.
            asked.Clear();
            weightsOf(place, asked);
            // Zero bones or more than four throws, naming the mesh and the corner.
            if (asked.Count == 0 || asked.Count > 4) {
                throw new InvalidOperationException(name + ": " + asked.Count + " bones at "
                    + place.x.ToString("0.###") + ", " + place.y.ToString("0.###") + ", " + place.z.ToString("0.###") + "; one to four are drawn.");
            }
            // Strongest first, renormalised to sum to one.
            asked.Sort((a, b) => b.weight.CompareTo(a.weight));
            // Normalises so the weights sum to one; e.g. weights 3 and 1 become 0.75 and 0.25.
            float sum = 0f;
            foreach (BoneWeight1 bind in asked) {
                sum += bind.weight;
            }
            var weight = new BoneWeight();
            for (int i = 0; i < asked.Count; i++) {
                // Slots beyond the bones given keep BoneWeight's default of zero.
                float norm = asked[i].weight / sum;
                switch (i) {
                    case 0: weight.boneIndex0 = asked[i].boneIndex; weight.weight0 = norm; break;
                    case 1: weight.boneIndex1 = asked[i].boneIndex; weight.weight1 = norm; break;
                    case 2: weight.boneIndex2 = asked[i].boneIndex; weight.weight2 = norm; break;
                    default: weight.boneIndex3 = asked[i].boneIndex; weight.weight3 = norm; break;
                }
            }
            return weight;
        }

        /// <summary>Gives every vertex the <see cref="UnderOpenSky"/> colour.</summary>
        private static void LightAsUnderOpenSky(Mesh mesh) {
            // One colour per vertex, the same for all.
            var colors = new Color32[mesh.vertexCount];
            for (int i = 0; i < colors.Length; i++) {
                colors[i] = UnderOpenSky;
            }
            mesh.colors32 = colors;
        }
    }
}
