/*
 * Turns point-sampled shape functions into voxel meshes and the palette texture those meshes are
 * coloured from. Each shape function maps a point in block units to a Paint. BuildVoxels samples
 * it at every voxel centre between min and max, encodes each filled voxel as a texel that combines
 * its paint with one of the four Shades columns, and greedily merges exposed faces into quads
 * whose UVs point at that palette cell. The palette from CreatePalette has one row per paint value
 * from 1 up, so a mesh and its palette must use the same paint count. The shapes are built from
 * shared helpers: Broken for faceted lumps, Heap for grain piles, hashed value noise, and the
 * Octagon and Rounded cross-sections. The static constructor lays out the leaves and needles once,
 * and DryLeavesHeap reads them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VoxelGame.Looks
{
    public static class ToolModels
    {
        /// <summary>
        /// Default number of voxels per block unit; BuildVoxels multiplies every coordinate by it,
        /// so one voxel is 1/64 of a block.
        /// </summary>
        public const int Resolution = 64;

        /// <summary>
        /// A speckle cell is resolution / 32 voxels wide, so at 64 voxels a block every 2×2×2
        /// voxels share one shade.
        /// </summary>
        private const float SpeckleCells = 32f;

        /// <summary>
        /// Height of the tool handle's axis. The pickaxe, axe, shovel, eye, band and handle shapes
        /// all measure y from here. At 64 voxels a block it is 6 voxels.
        /// </summary>
        public const float AxisY = 0.09375f;

        /// <summary>
        /// Each head gives a body, edge and fittings paint. The stone head uses copper for its
        /// fittings.
        /// </summary>
        public static readonly Head StoneHead = new Head(Paint.Stone, Paint.StoneEdge, Paint.Copper);
        public static readonly Head CopperHead = new Head(Paint.Copper, Paint.CopperEdge, Paint.CopperDark);
        public static readonly Head IronHead = new Head(Paint.Iron, Paint.IronEdge, Paint.IronDark);
        public static readonly Head SteelHead = new Head(Paint.Steel, Paint.SteelEdge, Paint.SteelDark);

        /// <summary>
        /// Base colours. ColorOf returns them directly and also scales them to make the darker
        /// paint variants.
        /// </summary>
        public static readonly Color32 Wood = new Color32(194, 150, 94, 255);
        public static readonly Color32 StoneGrey = new Color32(138, 143, 150, 255);
        public static readonly Color32 Copper = new Color32(217, 128, 52, 255);

        /// <summary>
        /// One palette column per factor, so the palette is four texels wide and each voxel texel
        /// carries a shade index from 0 to 3.
        /// </summary>
        private static readonly float[] Shades = { 0.9f, 0.96f, 1.02f, 1.08f };
        /// <summary>
        /// Equals the number of Paint members after None: Ember, the last member, has value 37.
        /// This is the palette's row count, and the upper bound Build passes for paint values.
        /// </summary>
        private const int PaintCount = 37;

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

        /// <summary>
        /// HeadX is the x of the tool head centre (31/64). EyeHalf is the eye's half-extent along
        /// z, where the pick and axe arms begin. The handle runs from HandleEnd up to the head.
        /// </summary>
        private const float HeadX = 0.484375f;
        private const float EyeHalf = 0.1f;
        private const float HandleEnd = -0.625f;
        private const float HandleHalf = 0.0625f;
        /// <summary>
        /// Corner cut of the handle octagon: a point also has to satisfy |y| + |z| &lt;= HandleHalf
        /// × 1.45.
        /// </summary>
        private const float Chamfer = 1.45f;
        /// <summary>
        /// Length of a wood streak in block units, which is 12 voxels at the default resolution.
        /// </summary>
        private const float StreakLength = 0.1875f;
        private const int FlatShade = 2;

        /// <summary>
        /// Written as the vertex colour of every vertex that BuildVoxels produces.
        /// </summary>
        public static readonly Color32 UnderOpenSky = new Color32(255, 0, 255, 255);

        /// <summary>
        /// IronPlatesHeight is the top of IronPlate's upper plate, which starts at 0.026 and is
        /// 0.025 thick. BarrelHeadRadius is what BarrelOuterRadius gives at y = 0 and at y =
        /// BarrelHeight.
        /// </summary>
        public const float IronPlatesHeight = 0.051f;
        public const float TarPotHeight = 0.3f;
        public const float TarPotBelly = 0.17f;
        public const float TarPotMouth = 0.125f;
        public const float TarStickTop = 0.43f;
        public const float BarrelHeight = 0.74f;
        public const float BarrelHeadRadius = 0.235f;
        public const float BarrelBilgeRadius = 0.285f;
        /// <summary>
        /// Barrel dimensions in block units. The head (the barrel floor) sits from BarrelCroze up
        /// to BarrelCroze + BarrelHeadThickness. There are 16 staves of 22.5° each. Hoops stand
        /// BarrelHoopProud outside the wall and are 2 × BarrelHoopHalf tall, centred at the heights
        /// in BarrelHoopsAt.
        /// </summary>
        private const float BarrelWall = 0.031f;
        private const float BarrelCroze = 0.031f;
        private const float BarrelHeadThickness = 0.031f;
        private const int BarrelStaves = 16;
        private const float BarrelHoopProud = 0.016f;
        private const float BarrelHoopHalf = 0.024f;
        private static readonly float[] BarrelHoopsAt = { 0.055f, 0.2f, 0.54f, 0.685f };
        /// <summary>
        /// BarrelHeight minus this is 0.69, the water top that BarrelOf uses.
        /// </summary>
        private const float BarrelWaterBelowRim = 0.05f;
        private const float BarrelBungRadius = 0.034f;

        /// <summary>
        /// Sentinels returned by Broken. Cut indices are 0 or more, so these negative values never
        /// collide with a facet.
        /// </summary>
        private const int OutsideLump = -2;
        private const int RoundedSurface = -1;

        /// <summary>
        /// Per-leaf frame filled by the static constructor. Each leaf has a centre, a unit normal,
        /// an in-plane long axis and a side axis at right angles to both, plus a half-length.
        /// </summary>
        private const int Leaves = 30;
        private static readonly Vector3[] LeafCentre = new Vector3[Leaves];
        private static readonly Vector3[] LeafAxis = new Vector3[Leaves];
        private static readonly Vector3[] LeafSide = new Vector3[Leaves];
        private static readonly Vector3[] LeafNormal = new Vector3[Leaves];
        private static readonly float[] LeafHalf = new float[Leaves];

        /// <summary>
        /// Per-needle centre, unit axis and half-length, also filled once by the static
        /// constructor. NeedleRadius is the thickness all needles share.
        /// </summary>
        private const int Needles = 12;
        private const float NeedleRadius = 0.0115f;
        private static readonly Vector3[] NeedleCentre = new Vector3[Needles];
        private static readonly Vector3[] NeedleAxis = new Vector3[Needles];
        private static readonly float[] NeedleHalf = new float[Needles];

        /// <summary>
        /// Places needles and leaves over a dome of radius 0.22 and height 0.08. Hash01 is
        /// deterministic, so the layout is the same on every run.
        /// </summary>
        static ToolModels()
        {
            for (int i = 0; i < Needles; i++)
            {
                float angle = Hash01(i, 503, 1) * 2f * Mathf.PI;
                // Taking the square root of the uniform value spreads needles evenly over the disc
                // area out to 0.16. For example, distance 0.11 gives r = 0.5 and height 0.08 ×
                // 0.75 + 0.012 = 0.072.
                float distance = Mathf.Sqrt(Hash01(i, 503, 2)) * 0.16f;
                float r = distance / 0.22f;
                float height = 0.08f * (1f - r * r) + 0.012f;
                NeedleCentre[i] = new Vector3(Mathf.Cos(angle) * distance, height, Mathf.Sin(angle) * distance);
                float heading = Hash01(i, 503, 3) * 2f * Mathf.PI;
                // Axes stay nearly horizontal, with a vertical component of at most ±0.15 before
                // normalising. Half-lengths range from 0.035 to 0.05.
                float tilt = (Hash01(i, 503, 4) - 0.5f) * 0.3f;
                NeedleAxis[i] = new Vector3(Mathf.Cos(heading), tilt, Mathf.Sin(heading)).normalized;
                NeedleHalf[i] = 0.035f + 0.015f * Hash01(i, 503, 5);
            }

            for (int i = 0; i < Leaves; i++)
            {
                float angle = Hash01(i, 501, 1) * 2f * Mathf.PI;
                float distance = Mathf.Sqrt(Hash01(i, 501, 2)) * 0.17f;
                float r = distance / 0.22f;
                // Each leaf sits at 55–100% of the dome height for its distance, plus 0.006, so
                // leaves lie scattered under the dome's surface rather than on it.
                float height = 0.08f * (1f - r * r) * (0.55f + 0.45f * Hash01(i, 501, 3)) + 0.006f;
                LeafCentre[i] = new Vector3(Mathf.Cos(angle) * distance, height, Mathf.Sin(angle) * distance);
                float tilt = Hash01(i, 501, 4) * 0.6f;
                float heading = Hash01(i, 501, 5) * 2f * Mathf.PI;
                // The normal tilts up to 0.6 rad away from straight up.
                var normal = new Vector3(Mathf.Sin(tilt) * Mathf.Cos(heading), Mathf.Cos(tilt),
                    Mathf.Sin(tilt) * Mathf.Sin(heading));
                float spin = Hash01(i, 501, 6) * 2f * Mathf.PI;
                // Projecting a random horizontal direction onto the leaf plane and normalising
                // gives a long axis at right angles to the normal. The cross product then
                // completes an orthonormal frame.
                var axis = Vector3.ProjectOnPlane(new Vector3(Mathf.Cos(spin), 0f, Mathf.Sin(spin)), normal).normalized;
                LeafNormal[i] = normal;
                LeafAxis[i] = axis;
                LeafSide[i] = Vector3.Cross(normal, axis);
                LeafHalf[i] = 0.06f + 0.03f * Hash01(i, 501, 7);
            }
        }

        /// <summary>
        /// Byte-sized paint ids. None (0) means empty space. Values 1 to 37 are palette rows 0 to
        /// 36 (row = value − 1), so reordering or inserting members shifts every row.
        /// </summary>
        public enum Paint : byte
        {
            None = 0,
            Wood, WoodDark,
            Stone, StoneEdge,
            Copper, CopperEdge, CopperDark,
            Coal, CoalShine,
            Iron, IronEdge, IronDark, Rust,
            Malachite, MalachiteDark,
            Charcoal, Coke,
            DryLeaf, DryLeafGreen,
            Steel, SteelEdge, SteelDark,
            Brick, BrickDark,
            Water,
            Peat, PeatDark,
            DryNeedle,
            Tar, TarShine,
            Earthenware, EarthenwareDark,
            Timber, TimberDark,
            Brass, BrassDark,
            Ember,
        }

        /// <summary>
        /// How BuildVoxels picks a shade column. Flat always uses column 2. Speckled hashes coarse
        /// 3D cells. Streaked hashes runs stretched along the chosen StreakAxis.
        /// </summary>
        public enum Shading : byte { Streaked, Speckled, Flat }
        public enum StreakAxis : byte { X, Y }

        /// <summary>
        /// Paint triple for a tool head: Body fills the head, Edge marks cutting edges and tips,
        /// and Fittings colours the band, socket and end cap.
        /// </summary>
        public readonly struct Head
        {
            public Head(Paint body, Paint edge, Paint fittings)
            {
                Body = body;
                Edge = edge;
                Fittings = fittings;
            }

            public Paint Body { get; }
            public Paint Edge { get; }
            public Paint Fittings { get; }
        }

        /// <summary>
        /// Maps a paint to its colour. Some dark variants are base colours scaled by Scale, which
        /// truncates: WoodDark is (194, 150, 94) × 0.68 = (131, 102, 63). None and any unlisted
        /// value give transparent black.
        /// </summary>
        public static Color32 ColorOf(Paint paint)
        {
            switch (paint)
            {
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
                default: return new Color32(0, 0, 0, 0);
            }
        }

        public static Texture2D CreatePalette()
        {
            // The generic overload passes paint values 1 to 37 to the lambda, so its parameter is
            // already the Paint value despite its name.
            return CreatePalette("Tool Palette", PaintCount, row => ColorOf((Paint)(byte)row));
        }

        /// <summary>
        /// Builds a palette that is four texels wide (one per Shades entry) and paints texels tall.
        /// colorOf receives the 1-based paint value for each row.
        /// </summary>
        public static Texture2D CreatePalette(string name, int paints, Func<int, Color32> colorOf)
        {
            if (colorOf == null) throw new ArgumentNullException(nameof(colorOf));

            // Point filtering and clamping make a UV at a texel centre return exactly that texel's
            // colour, with no blending into neighbouring shades or paints.
            var texture = new Texture2D(Shades.Length, paints, TextureFormat.RGBA32, false, false) { name = name };
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            // With DontSave, Unity neither saves this texture nor unloads it as unused, so whoever
            // holds it has to destroy it.
            texture.hideFlags = HideFlags.DontSave;

            // Stored row by row, row × 4 + shade. SetPixels32 fills from the bottom row up, so
            // paint 1 is the bottom row, which matches the v coordinate BuildVoxels computes.
            var colors = new Color32[Shades.Length * paints];
            for (int row = 0; row < paints; row++)
            {
                var color = colorOf(row + 1);
                for (int i = 0; i < Shades.Length; i++)
                    colors[row * Shades.Length + i] = Scale(color, Shades[i]);
            }
            texture.SetPixels32(colors);
            // Builds no mipmaps and drops the CPU-side copy, so the texture can't be read or
            // written from script afterwards.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Enum-based front end to BuildVoxels. It uses the fixed 37-paint palette, and the shading
        /// lambda returns only Speckled (for paints IsSpeckled lists) or Streaked, never Flat.
        /// </summary>
        public static Mesh Build(string name, Func<Vector3, Paint> shape, Vector3 min, Vector3 max,
            int resolution = Resolution, StreakAxis streaks = StreakAxis.X)
        {
            if (shape == null) throw new ArgumentNullException(nameof(shape));
            return BuildVoxels(name, p => (byte)shape(p), PaintCount, paint =>
                IsSpeckled((Paint)(byte)paint) ? Shading.Speckled : Shading.Streaked, min, max, resolution,
                streaks);
        }

        /// <summary>
        /// Samples shape at voxel centres over the box min–max, then greedy-meshes the exposed
        /// faces for each axis and direction into quads. Positive shape values are paint numbers
        /// from 1 to paints. Zero or negative means empty. Vertices come out in block units.
        /// </summary>
        public static Mesh BuildVoxels(string name, Func<Vector3, int> shape, int paints,
            Func<int, Shading> shadingOf, Vector3 min, Vector3 max, int resolution = Resolution,
            StreakAxis streaks = StreakAxis.X)
        {
            if (shape == null) throw new ArgumentNullException(nameof(shape));
            if (shadingOf == null) throw new ArgumentNullException(nameof(shadingOf));
            if (resolution < 1) throw new ArgumentOutOfRangeException(nameof(resolution),
                resolution, "At least one voxel a block.");

            // The grid spans floor(min × resolution) to ceil(max × resolution). For example, min.x
            // −0.625 and max.x 0.5 at 64 give x0 = −40 and nx = 72.
            int x0 = Mathf.FloorToInt(min.x * resolution);
            int y0 = Mathf.FloorToInt(min.y * resolution);
            int z0 = Mathf.FloorToInt(min.z * resolution);
            int nx = Mathf.CeilToInt(max.x * resolution) - x0;
            int ny = Mathf.CeilToInt(max.y * resolution) - y0;
            int nz = Mathf.CeilToInt(max.z * resolution) - z0;
            var extent = new[] { nx, ny, nz };

            // Both are measured in voxels: at 64 voxels a block a streak is 12 voxels long and a
            // speckle cell is 2 wide.
            float streakLength = StreakLength * resolution;
            float cellSize = resolution / SpeckleCells;
            var texels = new int[nx * ny * nz];
            // Cells outside the grid count as empty (0), so faces on the grid's border are always
            // emitted.
            int TexelAt(int[] cell)
            {
                if (cell[0] < 0 || cell[0] >= nx || cell[1] < 0 || cell[1] >= ny
                    || cell[2] < 0 || cell[2] >= nz) return 0;
                return texels[(cell[0] * ny + cell[1]) * nz + cell[2]];
            }

            for (int x = 0; x < nx; x++)
                for (int y = 0; y < ny; y++)
                    for (int z = 0; z < nz; z++)
                    {
                        // Sample point at the voxel centre, in block units. For example, x0 = −40
                        // and x = 0 give −39.5 / 64.
                        var p = new Vector3(x0 + x + 0.5f, y0 + y + 0.5f, z0 + z + 0.5f) / resolution;
                        int paint = shape(p);
                        if (paint <= 0) continue;

                        // A paint number past the palette would point at a row that doesn't exist,
                        // so it throws and names the mesh.
                        if (paint > paints) throw new ArgumentOutOfRangeException(nameof(shape), paint,
                            $"{name}: a paint beyond the palette's {paints}.");
                        var shading = shadingOf(paint);
                        // Hash is never negative, so the column is safe to reduce with %. Streaks
                        // divide only the streak axis by streakLength. A run of 12 voxels along
                        // that axis then shares a shade, while each neighbouring row hashes on its
                        // own. The 7919 offset on y keeps streak hashes apart from speckle hashes.
                        int column = shading == Shading.Flat
                            ? 2
                            : shading == Shading.Speckled
                                ? Hash(Mathf.FloorToInt((x0 + x) / cellSize),
                                    Mathf.FloorToInt((y0 + y) / cellSize), Mathf.FloorToInt((z0 + z) / cellSize))
                                : (streaks == StreakAxis.Y
                                    ? Hash(x0 + x, Mathf.FloorToInt((y0 + y) / streakLength) + 7919, z0 + z)
                                    : Hash(Mathf.FloorToInt((x0 + x) / streakLength), y0 + y + 7919, z0 + z));
                        // Texel 0 is kept for empty, so filled texels are (paint − 1) × 4 + shade
                        // + 1. For example, paint 3 with column 2 gives 11. A texel carries both
                        // paint and shade, so the merge step below never joins faces that differ
                        // in either.
                        texels[(x * ny + y) * nz + z] = (paint - 1) * Shades.Length + column % Shades.Length + 1;
                    }

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var origin = new Vector3(x0, y0, z0);
            var probe = new int[3];

            // a1 and a2 are the two axes across each slice. The same slice buffer is reused for
            // every sign and depth along the axis.
            for (int axis = 0; axis < 3; axis++)
            {
                int a1 = (axis + 1) % 3, a2 = (axis + 2) % 3;
                var slice = new int[extent[a1] * extent[a2]];
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    // Indexer initialisers set one component by axis number, giving ±1 along the
                    // current axis.
                    var normal = new Vector3 { [axis] = sign };
                    for (int s = 0; s < extent[axis]; s++)
                    {
                        // A face is exposed when its voxel is filled and the neighbour one step
                        // along sign is empty or outside the grid. Only those cells keep their
                        // texel in the mask.
                        for (int u = 0; u < extent[a2]; u++)
                            for (int v = 0; v < extent[a1]; v++)
                            {
                                probe[axis] = s;
                                probe[a1] = v;
                                probe[a2] = u;
                                int here = TexelAt(probe);
                                probe[axis] = s + sign;
                                slice[u * extent[a1] + v] = here != 0 && TexelAt(probe) == 0 ? here : 0;
                            }
                        // Greedy merge: grow width along v while the texel matches, then add rows
                        // along u while the whole width still matches. Merged cells are cleared,
                        // so no face is emitted twice. v then skips past the rectangle.
                        for (int u = 0; u < extent[a2]; u++)
                            for (int v = 0; v < extent[a1];)
                            {
                                int texel = slice[u * extent[a1] + v];
                                if (texel == 0) { v++; continue; }

                                int width = 1;
                                while (v + width < extent[a1] && slice[u * extent[a1] + v + width] == texel) width++;
                                int height = 1;
                                while (u + height < extent[a2] && RowMatches(slice, extent[a1], v, u + height, width, texel))
                                    height++;

                                for (int row = 0; row < height; row++)
                                    System.Array.Clear(slice, (u + row) * extent[a1] + v, width);

                                // A positive-facing quad lies on the far side of its voxel layer
                                // (s + 1) and a negative-facing one on the near side (s).
                                var corner = new Vector3 { [axis] = s + (sign == 1 ? 1 : 0), [a1] = v, [a2] = u };
                                var du = new Vector3 { [a1] = width };
                                var dv = new Vector3 { [a2] = height };
                                // Undoes the encoding at texel creation: texel 11 gives paint row
                                // 10 / 4 = 2 and shade 10 % 4 = 2.
                                int paintIndex = (texel - 1) / Shades.Length;
                                int shade = (texel - 1) % Shades.Length;
                                // The UV hits the centre of the palette cell, so point sampling
                                // returns exactly that colour for the whole quad.
                                var uv = new Vector2((shade + 0.5f) / Shades.Length, (paintIndex + 0.5f) / paints);
                                AddQuad((origin + corner) / resolution, du / resolution, dv / resolution, normal, uv,
                                    vertices, normals, uvs, triangles);
                                v += width;
                            }
                    }
                }
            }

            var mesh = new Mesh { name = name };
            // 16-bit indices can only address up to 65,535 vertices, so larger meshes switch to
            // 32-bit indices.
            if (vertices.Count > ushort.MaxValue) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            LightAsUnderOpenSky(mesh);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Gives every vertex the same UnderOpenSky colour, one entry per vertex.
        /// </summary>
        private static void LightAsUnderOpenSky(Mesh mesh)
        {
            var colors = new Color32[mesh.vertexCount];
            for (int i = 0; i < colors.Length; i++) colors[i] = UnderOpenSky;
            mesh.colors32 = colors;
        }

        /// <summary>
        /// Each tool is one of three head shapes combined with a Head material set.
        /// </summary>
        public static Paint Pickaxe(Vector3 p) => PickaxeOf(p, StoneHead);
        public static Paint CopperPickaxe(Vector3 p) => PickaxeOf(p, CopperHead);

        public static Paint Axe(Vector3 p) => AxeOf(p, StoneHead);
        public static Paint CopperAxe(Vector3 p) => AxeOf(p, CopperHead);

        public static Paint Shovel(Vector3 p) => ShovelOf(p, StoneHead);
        public static Paint CopperShovel(Vector3 p) => ShovelOf(p, CopperHead);

        public static Paint IronPickaxe(Vector3 p) => PickaxeOf(p, IronHead);
        public static Paint IronAxe(Vector3 p) => AxeOf(p, IronHead);
        public static Paint IronShovel(Vector3 p) => ShovelOf(p, IronHead);

        public static Paint SteelPickaxe(Vector3 p) => PickaxeOf(p, SteelHead);
        public static Paint SteelAxe(Vector3 p) => AxeOf(p, SteelHead);
        public static Paint SteelShovel(Vector3 p) => ShovelOf(p, SteelHead);

        /// <summary>
        /// Rounded parts of the lump are plain coal. A facet turns CoalShine when its hash falls
        /// under 45 out of 100, except inside horizontal stripes where Frac(q.y × 4.5 + 0.3) &lt;
        /// 0.18. Those stripes stay coal on every facet.
        /// </summary>
        public static Paint CoalLump(Vector3 p)
        {
            int cut = Broken(p, new Vector3(0.17f, 0.11f, 0.15f), 71, 11, out var q);
            if (cut == OutsideLump) return Paint.None;
            if (cut == RoundedSurface) return Paint.Coal;
            if (Frac(q.y * 4.5f + 0.3f) < 0.18f || Hash(cut, 71, 5) % 100 >= 45) return Paint.Coal;
            return Paint.CoalShine;
        }

        /// <summary>
        /// Stone unless the point in lump space lies within about 0.78 (shifted by noise) of one of
        /// two vein centres. The veins are banded by distance: the first 40% of each 1/4.5-wide
        /// band is dark.
        /// </summary>
        public static Paint MalachiteLump(Vector3 p)
        {
            if (Broken(p, new Vector3(0.18f, 0.12f, 0.16f), 113, 9, out var q) == OutsideLump) return Paint.None;
            var veinA = new Vector3(0.35f, 0.25f, -0.2f);
            var veinB = new Vector3(-0.4f, 0.1f, 0.3f);
            float distance = Mathf.Min((q - veinA).magnitude, (q - veinB).magnitude);
            if (distance > 0.78f + 0.08f * Noise(p, 0.05f, 113)) return Paint.Stone;
            return Frac(distance * 4.5f) < 0.4f ? Paint.MalachiteDark : Paint.Malachite;
        }

        /// <summary>
        /// Two octaves of noise choose stone where they blend below 0.42. The rest is rust, with
        /// about 5% of 1/32-unit cells in IronDark.
        /// </summary>
        public static Paint HematiteLump(Vector3 p)
        {
            if (Broken(p, new Vector3(0.18f, 0.12f, 0.16f), 157, 10, out _) == OutsideLump) return Paint.None;
            if (0.7f * Noise(p, 0.1f, 157) + 0.3f * Noise(p, 0.05f, 158) < 0.42f) return Paint.Stone;
            return Cell(p, 0.03125f, 159) % 100 < 5 ? Paint.IronDark : Paint.Rust;
        }

        /// <summary>
        /// About 35% of flat facets show bright copper. Everything else, the rounded surface
        /// included, is dark copper with coal where noise goes above 0.62.
        /// </summary>
        public static Paint RawCopperLump(Vector3 p)
        {
            int cut = Broken(p, new Vector3(0.17f, 0.11f, 0.15f), 211, 8, out _);
            if (cut == OutsideLump) return Paint.None;
            if (cut != RoundedSurface && Hash(cut, 211, 3) % 100 < 35) return Paint.Copper;
            return Noise(p, 0.04f, 212) > 0.62f ? Paint.Coal : Paint.CopperDark;
        }

        /// <summary>
        /// Pores count only within 0.05 of the surface (depth is 0 or less inside the lump). Inside
        /// a pore is empty, which leaves holes. A shell up to 0.01 around each pore is coal.
        /// </summary>
        public static Paint CokeLump(Vector3 p)
        {
            if (Broken(p, new Vector3(0.18f, 0.12f, 0.16f), 263, 13, out _, out float depth) == OutsideLump)
                return Paint.None;
            if (depth > -0.05f && Pore(p, 1f / 14f, 263, out float toEdge))
                return toEdge < 0f ? Paint.None : Paint.Coal;
            return Paint.Coke;
        }

        /// <summary>
        /// Heap returns a grain value from 0 to 99, or −1 for empty, and the thresholds set the
        /// mix. Crushed malachite is 42% malachite, 14% dark and 44% stone, in coarse angular
        /// grains.
        /// </summary>
        public static Paint CrushedMalachite(Vector3 p)
        {
            int grain = Heap(p, 0.21f, 0.12f, 0.05f, true, 191);
            if (grain < 0) return Paint.None;
            if (grain < 42) return Paint.Malachite;
            return grain < 56 ? Paint.MalachiteDark : Paint.Stone;
        }

        public static Paint MalachiteConcentrate(Vector3 p)
        {
            // Finer, rounded grains with much less stone: 68% malachite, 24% dark, 8% stone.
            int grain = Heap(p, 0.21f, 0.12f, 0.03f, false, 223);
            if (grain < 0) return Paint.None;
            if (grain < 68) return Paint.Malachite;
            return grain < 92 ? Paint.MalachiteDark : Paint.Stone;
        }

        public static Paint CrushedHematite(Vector3 p)
        {
            // 44% rust, 10% dark iron, 46% stone, in coarse angular grains like CrushedMalachite.
            int grain = Heap(p, 0.21f, 0.12f, 0.05f, true, 263);
            if (grain < 0) return Paint.None;
            if (grain < 44) return Paint.Rust;
            return grain < 54 ? Paint.IronDark : Paint.Stone;
        }

        public static Paint HematiteConcentrate(Vector3 p)
        {
            // 72% rust, 20% dark iron, 8% stone, in fine rounded grains.
            int grain = Heap(p, 0.21f, 0.12f, 0.03f, false, 277);
            if (grain < 0) return Paint.None;
            if (grain < 72) return Paint.Rust;
            return grain < 92 ? Paint.IronDark : Paint.Stone;
        }

        /// <summary>
        /// A thin base mat first, then needles, then leaves. The first hit wins, so needles cover
        /// leaves wherever they overlap.
        /// </summary>
        public static Paint DryLeavesHeap(Vector3 p)
        {
            if (p.y < 0f) return Paint.None;
            float r = Mathf.Sqrt(p.x * p.x + p.z * p.z) / 0.22f;
            // The mat reaches r = 0.8 of 0.22, a radius of 0.176, and is at most 0.036 high at the
            // centre.
            if (r <= 0.8f && p.y <= 0.036f * (1f - r * r)) return Paint.DryLeaf;

            for (int i = 0; i < Needles; i++)
            {
                var d = p - NeedleCentre[i];
                float along = Vector3.Dot(d, NeedleAxis[i]);
                // A point is in a needle when its projection on the axis is within the half-length
                // and its distance from the axis is within NeedleRadius, which gives a
                // capsule-like cylinder.
                if (Mathf.Abs(along) <= NeedleHalf[i]
                    && (d - along * NeedleAxis[i]).sqrMagnitude <= NeedleRadius * NeedleRadius)
                    return Paint.DryNeedle;
            }

            for (int i = 0; i < Leaves; i++)
            {
                var d = p - LeafCentre[i];
                float along = Vector3.Dot(d, LeafAxis[i]);
                float across = Vector3.Dot(d, LeafSide[i]);
                float half = LeafHalf[i];
                float width = half * 0.55f;
                // The leaf outline is an ellipse with half-length half and half-width 0.55 × half,
                // in the leaf's own axes.
                if (along / half * (along / half) + across / width * (across / width) > 1f) continue;
                // The leaf is a sheet ±0.0085 thick, curved along its width by 0.35 × across² /
                // width, so it cups around its long axis.
                if (Mathf.Abs(Vector3.Dot(d, LeafNormal[i]) - 0.35f * (across * across) / width) > 0.0085f) continue;
                // Each leaf gets one colour from its index, about 30% green.
                return Hash(i, 277, 1) % 100 < 30 ? Paint.DryLeafGreen : Paint.DryLeaf;
            }
            return Paint.None;
        }

        /// <summary>
        /// A slab shaped like a rounded box (power 4) with half-sizes 0.19 × 0.075 × 0.12, centred
        /// at y 0.075.
        /// </summary>
        public static Paint DryPeatSod(Vector3 p)
        {
            if (p.y < 0f || p.y > 0.15f) return Paint.None;
            float x = Mathf.Abs(p.x) / 0.19f;
            float z = Mathf.Abs(p.z) / 0.12f;
            float y = Mathf.Abs(p.y - 0.075f) / 0.075f;
            if (x * x * x * x + z * z * z * z + y * y * y * y > 1f) return Paint.None;

            // Two cracks cross the slab at x ≈ −0.07 and 0.065. They wander in x with noise along
            // z, widen toward the top, and cut only above y 0.0525 (70% of the height).
            for (int i = 0; i < 2; i++)
            {
                float crackX = i == 0 ? -0.07f : 0.065f;
                float wander = 0.012f * (Noise(new Vector3(0f, 0f, p.z), 0.04f, 337 + i) - 0.5f);
                if (Mathf.Abs(p.x - crackX - wander) < 0.004f + 0.01f * (p.y / 0.15f) && p.y > 0.052500002f)
                    return Paint.None;
            }

            // The noise varies only with y and z, so dark layers run through the whole length in
            // x. About 6% of 1/64-unit cells are dark flecks as well.
            float layers = Noise(new Vector3(0f, p.y, p.z), 0.02f, 331);
            bool fleck = Hash((int)(p.x * 64f), (int)(p.y * 64f), (int)(p.z * 64f) + 341000) % 100 < 6;
            return layers > 0.62f || fleck ? Paint.PeatDark : Paint.Peat;
        }

        /// <summary>
        /// A log of charcoal lying along x. Its cross-section is a power-3 rounded shape with radii
        /// 0.062 (y) and 0.078 (z), wobbled by noise along x. The two ends are bitten back by noise
        /// up to 0.025 from 0.205.
        /// </summary>
        public static Paint CharcoalPiece(Vector3 p)
        {
            float y = p.y - 0.062f;
            float z = p.z;
            if (p.y < 0f) return Paint.None;
            float wobble = 0.006f * (Noise(new Vector3(p.x, 0f, 0f), 0.05f, 251) - 0.5f);
            float ry = Mathf.Abs(y) / (0.062f + wobble);
            float rz = Mathf.Abs(z) / (0.078f + wobble);
            if (Mathf.Pow(ry, 3f) + Mathf.Pow(rz, 3f) > 1f) return Paint.None;

            float bite = 0.025f * Noise(new Vector3(0f, p.y, p.z), 0.03f, p.x > 0f ? 252 : 253);
            float halfLength = 0.205f - bite;
            if (Mathf.Abs(p.x) > halfLength) return Paint.None;

            // inset is 0 at the cross-section surface and 1 on the axis, so cracks with inset <
            // 0.22 only cut the outer part of the log.
            float inset = 1f - Mathf.Max(ry, rz);
            int crack = Mathf.FloorToInt((p.x + 0.4f) / 0.052f);
            // Cracks fall one per 0.052 cell along x, placed 30–70% of the way across their cell.
            // They stay at least 0.02 from each end.
            float crackX = -0.4f + (crack + 0.3f + 0.4f * (Hash(crack, 251, 7) % 100) / 100f) * 0.052f;
            if (inset < 0.22f && Mathf.Abs(p.x - crackX) < 0.0075f && Mathf.Abs(p.x) < halfLength - 0.02f)
                return Paint.None;
            // A narrow groove along the upper side, just off centre at z 0.01.
            if (y > 0.0341f && Mathf.Abs(z - 0.01f) < 0.007f) return Paint.None;

            // Within 0.012 of either end, the end grain shows growth rings centred off axis at (y
            // −0.02, z 0.015).
            if (Mathf.Abs(p.x) > halfLength - 0.012f)
            {
                float ring = Mathf.Sqrt((y + 0.02f) * (y + 0.02f) + (z - 0.015f) * (z - 0.015f));
                return Frac(ring * 38f) < 0.28f ? Paint.CoalShine : Paint.Charcoal;
            }
            return Cell(p, 0.03125f, 254) % 100 < 7 ? Paint.CoalShine : Paint.Charcoal;
        }

        public static Paint CopperIngot(Vector3 p) => Cast(p, Paint.Copper, Paint.CopperEdge);

        /// <summary>
        /// Each 1/64 (y, z) row is one fibre. Fibres break into 0.18-long runs along x, with a
        /// per-fibre shift, and about 9% of runs are dark.
        /// </summary>
        public static Paint WroughtIronBar(Vector3 p)
        {
            if (!ForgedBar(p, 401, out bool edge)) return Paint.None;
            if (edge) return Paint.IronEdge;
            int fibre = Mathf.FloorToInt(p.y * 64f) * 131 + Mathf.FloorToInt(p.z * 64f);
            return Hash(Mathf.FloorToInt(p.x / 0.18f + Hash(fibre, 402, 1) % 100 / 100f), fibre, 403) % 100 < 9
                ? Paint.IronDark
                : Paint.Iron;
        }

        public static Paint SteelBar(Vector3 p)
        {
            if (ForgedBar(p, 411, out bool edge)) return edge ? Paint.SteelEdge : Paint.Steel;
            // Blisters stand on the bar's top. The upper part (height above 0.55) uses the edge
            // colour.
            if (Blister(p, out float height)) return height > 0.55f ? Paint.SteelEdge : Paint.Steel;
            return Paint.None;
        }

        /// <summary>
        /// A pig lying along x. Past |x| 0.21 its width and height taper to nothing over 0.05 along
        /// an elliptic curve. The top arches across z, and a small sprue stub sticks out at +x.
        /// </summary>
        public static Paint PigIronPig(Vector3 p)
        {
            if (p.y < 0f) return Paint.None;
            float rough = 0.006f * Noise(p, 0.025f, 293);
            float along = Mathf.Abs(p.x);
            float end = Mathf.Max(0f, along - 0.21f) / 0.05f;
            float taper = Mathf.Sqrt(Mathf.Max(0f, 1f - end * end));
            float halfWidth = 0.1f * taper - rough;
            float top = 0.12f * taper - rough;
            bool body = halfWidth > 0f && Mathf.Abs(p.z) <= halfWidth
                && p.y <= top * Mathf.Sqrt(Mathf.Max(0f, 1f - p.z / halfWidth * (p.z / halfWidth) * 0.75f));
            bool sprue = p.x > 0.22999999f && p.x < 0.278f && Mathf.Abs(p.z) < 0.03f && p.y < 0.045f;
            if (!body && !sprue) return Paint.None;
            // Coal inclusions where noise goes above 0.7. A lit ridge runs along the top centre,
            // and the rest is dark iron.
            if (Noise(p, 0.035f, 294) > 0.7f) return Paint.Coal;
            return p.y > top - 0.015f && Mathf.Abs(p.z) < 0.04f ? Paint.Iron : Paint.IronDark;
        }

        /// <summary>
        /// Several parts in one mesh: a strap, a ring, an L-bracket and three nails, tested in that
        /// order. The first hit decides the paint.
        /// </summary>
        public static Paint IronFittings(Vector3 p)
        {
            if (p.y < 0f) return Paint.None;

            // The strap is centred on z −0.07. Its half-width narrows from 0.05 at x −0.24 to
            // 0.022 at 0.22 (InverseLerp clamps outside that range). The end past x 0.2 is
            // rounded.
            float strapHalf = Mathf.Lerp(0.05f, 0.022f, Mathf.InverseLerp(-0.24f, 0.22f, p.x));
            float strapZ = Mathf.Abs(p.z + 0.07f);
            if (p.x > -0.24f && p.x < 0.24f && strapZ < strapHalf && p.y < 0.022f)
            {
                if (p.x > 0.2f && (p.x - 0.2f) * (p.x - 0.2f) + strapZ * strapZ > strapHalf * strapHalf)
                    return Paint.None;
                // Three holes at x −0.12, 0 and 0.12, radius 0.009, each with a dark ring out to
                // 0.016.
                for (int i = -1; i <= 1; i++)
                {
                    float dx = p.x - i * 0.12f;
                    float hole = Mathf.Sqrt(dx * dx + strapZ * strapZ);
                    if (hole < 0.009f) return Paint.None;
                    if (hole < 0.016f) return Paint.IronDark;
                }
                if (p.y <= 0.013f) return Paint.IronDark;
                return strapZ > strapHalf - 0.007f ? Paint.IronEdge : Paint.Iron;
            }

            // The ring lies in the x–y plane around (−0.25, 0.03), between radius 0.012 and 0.03.
            // Its thickness is the band strapZ < 0.05.
            float ringX = p.x + 0.25f;
            float ringY = p.y - 0.03f;
            float ring = Mathf.Sqrt(ringX * ringX + ringY * ringY);
            if (strapZ < 0.05f && ring < 0.03f && ring > 0.012f)
                return ringY > 0.015f ? Paint.IronEdge : Paint.IronDark;

            // The bracket sits at z ≈ 0.11: a foot along x at floor level and an upright at x
            // −0.22 to −0.2 up to y 0.2. Each has a 0.011-radius hole.
            float bracketZ = Mathf.Abs(p.z - 0.11f);
            if (bracketZ < 0.032f)
            {
                bool foot = p.x > -0.22f && p.x < 0f && p.y < 0.02f;
                bool upright = p.x > -0.22f && p.x < -0.2f && p.y < 0.2f;
                if (foot || upright)
                {
                    if (foot && !upright
                        && Mathf.Sqrt((p.x + 0.08f) * (p.x + 0.08f) + bracketZ * bracketZ) < 0.011f)
                        return Paint.None;
                    if (upright && !foot
                        && Mathf.Sqrt((p.y - 0.12f) * (p.y - 0.12f) + bracketZ * bracketZ) < 0.011f)
                        return Paint.None;
                    // Foot voxels are dark below y 0.012. Voxels that are only upright are dark
                    // where x ≥ −0.21. Everything else is iron, with edge colour near the
                    // bracket's sides in z.
                    if (!(upright && !foot ? p.x < -0.21f : p.y > 0.012f)) return Paint.IronDark;
                    return bracketZ > 0.025f ? Paint.IronEdge : Paint.Iron;
                }
            }

            // Nails lie along −x with heads at x 0.2, 0.206 and 0.212, spaced 0.05 apart in z.
            // Each head is a 0.036 square, 0.016 deep.
            for (int i = 0; i < 3; i++)
            {
                float headX = 0.2f + i * 0.006f;
                float nailZ = 0.17f - i * 0.05f;
                float depth = headX - p.x;
                float dy = p.y - 0.017f;
                float dz = p.z - nailZ;
                if (depth > -0.016f && depth < 0f && Mathf.Abs(dy) < 0.018f && Mathf.Abs(dz) < 0.018f)
                    return dy > 0.008f ? Paint.IronEdge : Paint.Iron;
                // The shank is full width (0.0105) down to depth 0.09, then tapers to a quarter of
                // that at the 0.12 tip. At depth 0.11, for example, it is 0.0105 × 0.5.
                float shank = 0.0105f * Mathf.Min(1f, (0.12f - depth) / 0.04f + 0.25f);
                if (depth >= 0f && depth < 0.12f && Mathf.Abs(dy) < shank && Mathf.Abs(dz) < shank)
                    return dy > 0f ? Paint.Iron : Paint.IronDark;
            }
            return Paint.None;
        }

        /// <summary>
        /// Two plates. The upper one is shifted and turned 8°, and the lower plate wins wherever
        /// the two overlap.
        /// </summary>
        public static Paint IronPlate(Vector3 p)
        {
            var paint = BoilerPlate(p, Vector3.zero, 0f);
            return paint == Paint.None ? BoilerPlate(p, new Vector3(0.025f, 0.026f, -0.02f), 8f) : paint;
        }

        /// <summary>
        /// A plate 0.025 thick and 0.42 × 0.30, rotated by yaw about its own origin into local u
        /// and v. The corners are rounded by 0.012.
        /// </summary>
        private static Paint BoilerPlate(Vector3 p, Vector3 at, float yawDegrees)
        {
            if (p.y < at.y || p.y >= at.y + 0.025f) return Paint.None;
            float yaw = yawDegrees * Mathf.Deg2Rad;
            float dx = p.x - at.x;
            float dz = p.z - at.z;
            float u = dx * Mathf.Cos(yaw) + dz * Mathf.Sin(yaw);
            float v = -dx * Mathf.Sin(yaw) + dz * Mathf.Cos(yaw);
            float inX = 0.21f - Mathf.Abs(u);
            float inZ = 0.15f - Mathf.Abs(v);
            if (inX < 0f || inZ < 0f || Corner(inX, inZ, 0.012f)) return Paint.None;

            // A row of rivets along each long edge, 0.026 in from the edge and 0.06 apart in u.
            // Each is a 0.0085 hole with a dark ring to 0.014.
            if (inZ < 0.04f && inZ > 0.012f)
            {
                float s = Mathf.Repeat(u + 0.03f, 0.06f) - 0.03f;
                float rivet = Mathf.Sqrt(s * s + (inZ - 0.026f) * (inZ - 0.026f));
                if (rivet < 0.0085f) return Paint.None;
                if (rivet < 0.014f) return Paint.IronDark;
            }
            // The lower 0.016 of the thickness is dark and only the top 0.009 is lit, so the sides
            // read as shadowed.
            if (p.y <= at.y + 0.025f - 0.009f) return Paint.IronDark;
            if (inX < 0.012f || inZ < 0.012f) return Paint.IronEdge;
            // The top is mottled in 0.045 cells, and about one cell in four hashes to plain Iron.
            // The +1 shift keeps the floor arguments positive for coordinates above −1.
            return ((Mathf.FloorToInt((u + 1f) / 0.045f) * 31 + Mathf.FloorToInt((v + 1f) / 0.045f) * 17) & 3) != 0
                ? Paint.IronDark
                : Paint.Iron;
        }

        /// <summary>
        /// A stepped shaft along x, centred at y 0.075. A loose key lies beside it on the floor at
        /// z 0.13.
        /// </summary>
        public static Paint IronShaft(Vector3 p)
        {
            float x = p.x;
            if (p.y < 0.02f && Mathf.Abs(p.z - 0.13f) < 0.012f && x > -0.08f && x < 0.06f)
                return p.y > 0.012f ? Paint.IronEdge : Paint.Iron;

            // Radius steps along x: journals of 0.038 at both ends, a body of 0.052, and a collar
            // of 0.075 from 0.15 to 0.2. Outside ±0.27 the radius is 0.
            float radius = x < -0.27f || x > 0.27f ? 0f
                : x < -0.17f ? 0.038f
                : x < 0.15f ? 0.052f
                : x < 0.2f ? 0.075f
                : 0.038f;
            float toEnd = Mathf.Min(x + 0.27f, 0.27f - x);
            // The last 0.01 at each end is chamfered: x = 0.265 gives toEnd 0.005 and radius 0.038
            // − 0.005 = 0.033.
            if (toEnd < 0.01f) radius -= 0.01f - toEnd;

            float y = p.y - 0.075f;
            float z = p.z;
            float r = Mathf.Sqrt(y * y + z * z);
            if (radius <= 0f || r > radius) return Paint.None;
            // A keyway on top from x −0.12 to 0.1, 0.017 wide and 0.014 deep.
            if (x > -0.12f && x < 0.1f && Mathf.Abs(z) < 0.0085f && y > radius - 0.014f) return Paint.None;

            bool journal = x < -0.17f || x > 0.2f;
            // Both journals and the outer 0.008 lips of the collar are bright above −0.3 of the
            // radius. The body is lit only on its top.
            bool collar = x > 0.15f && x < 0.2f && (x < 0.158f || x > 0.192f);
            if (journal || collar) return y > -radius * 0.3f ? Paint.IronEdge : Paint.Iron;
            return y > radius * 0.6f ? Paint.Iron : Paint.IronDark;
        }

        /// <summary>
        /// A gear lying flat. The hub is 0.075 tall, and the rim, teeth and spokes are 0.05. In
        /// each part the upper levels use a lighter paint.
        /// </summary>
        public static Paint IronGear(Vector3 p)
        {
            if (p.y < 0f || p.y > 0.075f) return Paint.None;
            float r = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            // A bore of radius 0.022 with a keyway reaching out to r 0.032 along +x.
            if (r < 0.022f) return Paint.None;
            if (Mathf.Abs(p.z) < 0.008f && p.x > 0f && r < 0.031999998f) return Paint.None;
            if (r < 0.055f)
            {
                if (p.y <= 0.063f) return Paint.IronDark;
                return r < 0.030000001f ? Paint.IronEdge : Paint.Iron;
            }
            if (p.y > 0.05f) return Paint.None;

            bool top = p.y > 0.038000003f;
            if (r > 0.17f)
            {
                if (r > 0.22f) return Paint.None;
                // Ten teeth around the rim. tooth is the phase within one tooth pitch, and a tooth
                // covers phase 0.5 ± halfWidth. That width narrows from 0.3 at the root (r 0.17)
                // to 0.17 at the tip (r 0.22).
                float tooth = Frac(Mathf.Atan2(p.z, p.x) / (2f * Mathf.PI) * 10f);
                float halfWidth = Mathf.Lerp(0.3f, 0.17f, (r - 0.17f) / 0.049999997f);
                float off = Mathf.Abs(tooth - 0.5f);
                if (off > halfWidth) return Paint.None;
                if (r > 0.208f || off > halfWidth - 0.05f) return top ? Paint.IronEdge : Paint.Iron;
                return top ? Paint.Iron : Paint.IronDark;
            }
            if (r > 0.135f) return top ? Paint.Iron : Paint.IronDark;

            // Four spokes at 45°, 135°, 225° and 315°, tapering in half-width from 0.034 at the
            // hub to 0.024 at the rim.
            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
                float along = p.x * Mathf.Cos(angle) + p.z * Mathf.Sin(angle);
                float across = -p.x * Mathf.Sin(angle) + p.z * Mathf.Cos(angle);
                float half = Mathf.Lerp(0.034f, 0.024f, (r - 0.055f) / 0.080000006f);
                if (along > 0f && Mathf.Abs(across) < half)
                    return top && Mathf.Abs(across) < half * 0.5f ? Paint.Iron : Paint.IronDark;
            }
            return Paint.None;
        }

        /// <summary>
        /// A beam 1.5 long in x with a 0.42 square section resting on y 0, its long edges chamfered
        /// where |y| + |z| &gt; 0.39.
        /// </summary>
        public static Paint Beam(Vector3 p)
        {
            float y = p.y - 0.21f;
            float z = p.z;
            if (Mathf.Abs(p.x) > 0.75f || Mathf.Abs(y) > 0.21f || Mathf.Abs(z) > 0.21f) return Paint.None;
            if (Mathf.Abs(y) + Mathf.Abs(z) > 0.39f) return Paint.None;
            // The last 0.012 at each end shows rings around an off-centre pith.
            if (Mathf.Abs(p.x) > 0.738f)
            {
                float ring = Mathf.Sqrt((y + 0.06f) * (y + 0.06f) + (z - 0.09f) * (z - 0.09f));
                return Frac(ring * 30f) < 0.3f ? Paint.WoodDark : Paint.Wood;
            }
            int row = Mathf.FloorToInt(p.y * 64f);
            int column = Mathf.FloorToInt(p.z * 64f);
            // The same fibre streaks as Grain, but in runs 0.3 long, with 16% dark. Thin dark
            // lines run slantwise across the faces as well.
            if (Hash(Mathf.FloorToInt(p.x / 0.3f + Hash(row, column, 431) % 100 / 100f), row * 3 + 7, column * 5 + 3)
                % 100 < 16)
                return Paint.WoodDark;
            return Frac((p.x + 0.12f * (y + z)) * 22f) < 0.07f ? Paint.WoodDark : Paint.Wood;
        }

        /// <summary>
        /// A brick 0.94 × 0.44 × 0.49 with noise-roughened sides. Its top and vertical edges are
        /// rounded by 0.03 and its bottom edges by 0.015.
        /// </summary>
        public static Paint BrickShape(Vector3 p)
        {
            if (p.y < 0f) return Paint.None;
            float inX = 0.47f - Mathf.Abs(p.x);
            float inZ = 0.245f - Mathf.Abs(p.z);
            float inTop = 0.44f - p.y;
            float rough = 0.006f * Noise(p, 0.06f, 441);
            inX -= rough;
            inZ -= rough;
            if (inX < 0f || inZ < 0f || inTop < 0f) return Paint.None;
            if (Corner(inX, inZ, 0.03f) || Corner(inX, inTop, 0.03f) || Corner(inZ, inTop, 0.03f)
                || Corner(inX, p.y, 0.015f) || Corner(inZ, p.y, 0.015f))
                return Paint.None;
            // A frog (recess) 0.03 deep in the top, keeping a rim at least 0.1 wide in x and 0.07
            // wide in z.
            if (inTop < 0.03f && inX > 0.1f && inZ > 0.07f) return Paint.None;
            if (Noise(p, 0.12f, 442) > 0.7f || Cell(p, 0.03125f, 443) % 100 < 3) return Paint.BrickDark;
            return Paint.Brick;
        }

        /// <summary>
        /// Parts are tested in order: the stirring stick, the bail handle, the lugs, then the pot.
        /// The stick is tar-coated below the pot's rim height.
        /// </summary>
        public static Paint TarPot(Vector3 p)
        {
            if (Segment(p, new Vector3(0f, 0.12f, 0.01f), new Vector3(0.14f, 0.42f, 0.09f)) < 0.014f)
                return p.y < TarPotHeight ? Paint.Tar : Paint.Wood;

            // The bail is 24 spheres along a half-ellipse over the pot, from one lug (angle 0) to
            // the other (angle π).
            for (int i = 0; i < 24; i++)
            {
                float angle = Mathf.PI * i / 23f;
                var link = new Vector3(Mathf.Cos(angle) * 0.15f, 0.27f + Mathf.Sin(angle) * 0.05f,
                    -Mathf.Sin(angle) * 0.14f);
                if (Vector3.Distance(p, link) < 0.011f) return Paint.IronDark;
            }
            for (int side = -1; side <= 1; side += 2)
                if (Vector3.Distance(p, new Vector3(side * 0.142f, 0.26500002f, 0f)) < 0.02f)
                    return Paint.EarthenwareDark;

            if (p.y < 0f || p.y > TarPotHeight) return Paint.None;
            float h = p.y / TarPotHeight;
            float r = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            // The wall bulges up to 0.045 beyond the mouth radius. Because h × 1.15 is clamped at
            // 1, the sine is back to 0 from h ≈ 0.87 up, so the top 13% stays at the mouth radius.
            float outer = TarPotMouth + 0.045f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, h * 1.15f));
            if (r > outer)
            {
                // A drip of tar running down the outside on +x, above y 0.17.
                return p.x > 0f && r <= outer + 0.016f && Mathf.Abs(p.z) < 0.02f && p.y > 0.17000002f
                    ? Paint.Tar
                    : Paint.None;
            }

            // The wall is 0.025 thick and the floor 0.025 thick. Tar fills the pot up to 0.265,
            // and its top 0.016 has a shiny spot about 0.035 across near (−0.04, 0.03).
            float inner = outer - 0.025f;
            if (r < inner)
            {
                if (p.y < 0.025f) return Paint.Earthenware;
                if (p.y >= 0.26500002f) return Paint.None;
                bool surface = p.y >= 0.24900001f;
                float dx = p.x + 0.04f;
                float dz = p.z - 0.03f;
                return surface && dx * dx + dz * dz < 0.0012f ? Paint.TarShine : Paint.Tar;
            }
            // The lip above y 0.284 and a band around 62% of the height are dark.
            if (p.y > 0.284f || Mathf.Abs(h - 0.62f) < 0.03f) return Paint.EarthenwareDark;
            return Paint.Earthenware;
        }

        /// <summary>
        /// Distance from p to the segment ab: the projection is clamped to the ends, so points
        /// beyond either end measure to that endpoint.
        /// </summary>
        private static float Segment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Vector3.Dot(ab, ab));
            return Vector3.Distance(p, a + ab * t);
        }

        public static Paint Barrel(Vector3 p) => BarrelOf(p, false);
        public static Paint WaterBarrel(Vector3 p) => BarrelOf(p, true);

        /// <summary>
        /// Parabolic bulge: 0.285 at mid-height (y 0.37), down to 0.235 at y 0 and at 0.74. At y
        /// 0.185, for example, t = −0.5 gives 0.2725.
        /// </summary>
        public static float BarrelOuterRadius(float y)
        {
            float t = (y - 0.37f) / 0.37f;
            return BarrelBilgeRadius - 0.049999997f * t * t;
        }

        /// <summary>
        /// Hoops and the bung are checked before the wall test because they stand outside the wall.
        /// degrees runs from 0 to 360, so stave runs from 0 to 16.
        /// </summary>
        private static Paint BarrelOf(Vector3 p, bool full)
        {
            if (p.y < 0f || p.y > BarrelHeight) return Paint.None;
            float r = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            float outer = BarrelOuterRadius(p.y);
            float degrees = Mathf.Atan2(p.z, p.x) * Mathf.Rad2Deg + 180f;
            float stave = degrees / (360f / BarrelStaves);

            foreach (float hoop in BarrelHoopsAt)
            {
                if (Mathf.Abs(p.y - hoop) < BarrelHoopHalf && r > outer && r <= outer + BarrelHoopProud)
                {
                    // One rivet per hoop, where degrees is 90 (the −z side). It covers 0.012 of
                    // arc and ±0.009 in height.
                    bool rivet = Mathf.Abs(Mathf.DeltaAngle(degrees, 90f)) * Mathf.Deg2Rad * r < 0.012f
                        && Mathf.Abs(p.y - hoop) < 0.009f;
                    bool upper = p.y - hoop > 0.015999999f;
                    if (rivet) return Paint.IronEdge;
                    return upper ? Paint.Iron : Paint.IronDark;
                }
            }

            float dy = p.y - 0.37f;
            float bung = Mathf.Sqrt(dy * dy + p.z * p.z);
            // The bung sits on +x at mid-height: a plug standing proud of the wall, with a dark
            // ring in the wall around it.
            if (p.x > 0f && bung < 0.046000004f)
            {
                if (bung < BarrelBungRadius && r > outer && r <= outer + BarrelHoopProud) return Paint.Wood;
                if (r <= outer && r > outer - BarrelWall)
                    return bung < BarrelBungRadius ? Paint.Wood : Paint.WoodDark;
            }
            if (r > outer) return Paint.None;

            float inner = outer - BarrelWall;
            if (r < inner)
            {
                // The head's boards are separated by dark seams every 0.157 in z. Below the head
                // is empty, and a full barrel holds water from the top of the head up to 0.69.
                if (p.y >= BarrelCroze && p.y < BarrelCroze + BarrelHeadThickness)
                    return Mathf.Abs(Frac((p.z + 0.5f) / 0.157f) - 0.5f) > 0.45f ? Paint.WoodDark : Paint.Wood;
                if (p.y < BarrelCroze) return Paint.None;
                if (full && p.y >= BarrelCroze + BarrelHeadThickness && p.y < 0.69f) return Paint.Water;
                return Paint.None;
            }
            // The top and bottom 0.016 of the staves are dark, as are a 0.016 arc strip at the
            // start of each stave and the inner 0.0155 of the wall.
            if (p.y > 0.72400004f || p.y < 0.016f) return Paint.WoodDark;
            if (Frac(stave) * 2f * Mathf.PI * r / BarrelStaves < 0.016f) return Paint.WoodDark;
            if (r < inner + 0.0155f) return Paint.WoodDark;
            return Paint.Wood;
        }

        /// <summary>
        /// Overload for callers that don't need the depth.
        /// </summary>
        private static int Broken(Vector3 p, Vector3 radii, int seed, int cuts, out Vector3 q)
            => Broken(p, radii, seed, cuts, out q, out _);

        /// <summary>
        /// A faceted lump resting on y 0, in the space of an ellipsoid scaled to radii. Its signed
        /// distance is the largest of a rounded ellipsoid term (|q| − 1.12) and up to cuts plane
        /// terms. Planes whose normals point steeply down are skipped, so the underside stays
        /// rounded.
        /// </summary>
        private static int Broken(Vector3 p, Vector3 radii, int seed, int cuts, out Vector3 q, out float depth)
        {
            q = new Vector3(p.x / radii.x, (p.y - radii.y) / radii.y, p.z / radii.z);
            depth = float.MinValue;
            if (p.y < 0f) return OutsideLump;

            float rough = 0.035f * Noise(p, 0.025f, seed + 1);
            // The lump is the intersection of these half-spaces, so the maximum term is its signed
            // distance. The term that wins is the surface the point belongs to.
            float deepest = q.magnitude - 1.12f + rough;
            int cut = RoundedSurface;
            for (int i = 0; i < cuts; i++)
            {
                var normal = Direction(seed, i);
                if (normal.y < -0.5f) continue;
                // Each plane sits 0.72 to 0.96 out from the centre in q, and shares noise with the
                // rounded term so the faces look rough.
                float offset = 0.72f + 0.24f * Hash01(seed, i, 3);
                float distance = Vector3.Dot(normal, q) - offset + rough * 0.6f;
                if (distance > deepest)
                {
                    deepest = distance;
                    cut = i;
                }
            }
            depth = deepest;
            // depth is negative inside. Callers compare it to tell how close a point is to the
            // surface.
            return deepest > 0f ? OutsideLump : cut;
        }

        /// <summary>
        /// A dome-shaped pile with height × (1 − r²). Deep inside it returns a hash of the grain
        /// cell. Near the surface it tests jittered grains seated on the profile. Returns 0–99 or
        /// −1 for empty.
        /// </summary>
        private static int Heap(Vector3 p, float radius, float height, float grain, bool angular, int seed)
        {
            if (p.y < 0f) return -1;
            float r = Mathf.Sqrt(p.x * p.x + p.z * p.z) / radius;
            // Points up to 1.1 × radius are kept so grains centred near the rim can hang over it.
            if (r > 1.1f) return -1;

            int gx = Mathf.FloorToInt(p.x / grain);
            int gz = Mathf.FloorToInt(p.z / grain);
            // The solid core stops 0.45 grain below the surface, leaving room for the individual
            // surface grains to show.
            if (r <= 1f && p.y <= Profile(r, height) - grain * 0.45f)
                return Hash(gx, Mathf.FloorToInt(p.y / grain), gz + seed) % 100;

            // Scans the 3×3 columns around the point so grains centred in a neighbouring column
            // can still cover it.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    int cx = gx + dx;
                    int cz = gz + dz;
                    float jitterX = Hash01(cx, cz, seed);
                    float jitterZ = Hash01(cz, cx, seed + 1);
                    var centre = new Vector3((cx + 0.2f + 0.6f * jitterX) * grain, 0f,
                        (cz + 0.2f + 0.6f * jitterZ) * grain);
                    float centreR = Mathf.Sqrt(centre.x * centre.x + centre.z * centre.z) / radius;
                    if (centreR > 1f) continue;
                    // Grain size is 0.42 to 0.64 of the grain spacing, with the centre sunk 35% of
                    // its size below the profile.
                    float size = grain * (0.42f + 0.22f * Hash01(cx, cz, seed + 2));
                    centre.y = Profile(centreR, height) - size * 0.35f;
                    var d = p - centre;
                    // Angular grains use a scaled L1 distance with y stretched by 1.3, giving
                    // flattened octahedra. Round grains use the plain distance.
                    float distance = angular
                        ? (Mathf.Abs(d.x) + Mathf.Abs(d.y) * 1.3f + Mathf.Abs(d.z)) * 0.62f
                        : d.magnitude;
                    if (distance <= size) return Hash(cx, 9, cz + seed) % 100;
                }
            return -1;
        }

        private static float Profile(float r, float height) => r >= 1f ? 0f : height * (1f - r * r);

        /// <summary>
        /// Box of half-sizes 0.26 × 0.105 and height 0.1. Each 0.07 span along x is shrunk by a
        /// hashed dent of 0 to 0.005, which makes hammer steps. Edges are rounded by 0.018.
        /// </summary>
        private static bool ForgedBar(Vector3 p, int seed, out bool edge)
        {
            edge = false;
            if (p.y < 0f) return false;
            int segment = Mathf.FloorToInt((p.x + 1f) / 0.07f);
            float dent = 0.005f * Hash01(segment, seed, 1);
            float inX = 0.26f - Mathf.Abs(p.x);
            float inZ = 0.105f - dent - Mathf.Abs(p.z);
            float inTop = 0.1f - dent - p.y;
            if (inX < 0f || inZ < 0f || inTop < 0f) return false;
            if (Corner(inZ, inTop, 0.018f) || Corner(inX, inZ, 0.018f) || Corner(inX, inTop, 0.018f)) return false;
            // The edge flag marks the two long top edges, within 0.022 of both the top and a side.
            edge = inZ < 0.022f && inTop < 0.022f;
            return true;
        }

        /// <summary>
        /// Blisters are spheres centred just under the bar top at y 0.096. Each 0.045 grid cell
        /// gets one with about 51% chance (hash 0–50 kept), with radius 0.011 to 0.022.
        /// </summary>
        private static bool Blister(Vector3 p, out float height)
        {
            height = 0f;
            if (p.y < 0.09f) return false;
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    int cx = Mathf.FloorToInt(p.x / 0.045f) + dx;
                    int cz = Mathf.FloorToInt(p.z / 0.045f) + dz;
                    if (Hash(cx, cz, 413) % 100 > 50) continue;
                    float radius = 0.011f + 0.011f * Hash01(cx, cz, 414);
                    var centre = new Vector3((cx + 0.2f + 0.6f * Hash01(cx, cz, 415)) * 0.045f, 0.096f,
                        (cz + 0.2f + 0.6f * Hash01(cz, cx, 416)) * 0.045f);
                    // Blisters are kept inside the top face, away from the bar's ends and sides.
                    if (Mathf.Abs(centre.x) > 0.23f || Mathf.Abs(centre.z) > 0.08f) continue;
                    float distance = (p - centre).magnitude;
                    if (distance <= radius)
                    {
                        // height is 1 at a blister's centre and falls to 0 at its radius.
                        height = 1f - distance / radius;
                        return true;
                    }
                }
            return false;
        }

        /// <summary>
        /// A cast ingot 0.14 tall whose sides slope inward by 0.045 over that height (draft).
        /// Vertical corners are rounded by 0.022. The top sinks by up to 0.014 in the middle, and a
        /// rim band runs along its top edges.
        /// </summary>
        private static Paint Cast(Vector3 p, Paint body, Paint rim)
        {
            if (p.y < 0f) return Paint.None;
            float draft = 0.045f * p.y / 0.14f;
            float inX = 0.27f - draft - Mathf.Abs(p.x);
            float inZ = 0.13f - draft - Mathf.Abs(p.z);
            if (inX < 0f || inZ < 0f || Corner(inX, inZ, 0.022f)) return Paint.None;
            float u = Mathf.Abs(p.x) / 0.22500001f;
            float v = Mathf.Abs(p.z) / 0.08499999f;
            float sink = 0.014f * Mathf.Clamp01(1f - Mathf.Max(u * u, v * v));
            float top = 0.14f - sink;
            if (p.y > top || Corner(Mathf.Min(inX, inZ), top - p.y, 0.012f)) return Paint.None;
            return p.y > top - 0.03f && Mathf.Min(inX, inZ) < 0.028f ? rim : body;
        }

        /// <summary>
        /// Rounds the edge where two faces meet. a and b are inward distances from the faces, and a
        /// point within round of both is kept only inside the circle of radius round centred at
        /// (round, round). For example, round 0.03 with a = b = 0.005 gives 0.025² + 0.025² &gt;
        /// 0.03², so the point is cut.
        /// </summary>
        private static bool Corner(float a, float b, float round)
        {
            if (a >= round || b >= round) return false;
            float da = round - a;
            float db = round - b;
            return da * da + db * db > round * round;
        }

        /// <summary>
        /// Spherical pores on a 3D grid, with about 71% of cells holding one (hash 0–70). toEdge is
        /// the smallest signed distance to any pore surface in the 27 neighbouring cells, negative
        /// inside a pore. Returns true within 0.01 of a pore.
        /// </summary>
        private static bool Pore(Vector3 p, float cell, int seed, out float toEdge)
        {
            toEdge = 1f;
            int cx = Mathf.FloorToInt(p.x / cell);
            int cy = Mathf.FloorToInt(p.y / cell);
            int cz = Mathf.FloorToInt(p.z / cell);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        int x = cx + dx;
                        int y = cy + dy;
                        int z = cz + dz;
                        if (Hash(x, y, z + seed) % 100 > 70) continue;
                        var centre = new Vector3((x + Hash01(x, y, z + seed + 1)) * cell,
                            (y + Hash01(y, z, x + seed + 2)) * cell, (z + Hash01(z, x, y + seed + 3)) * cell);
                        float radius = 0.015f + 0.016f * Hash01(x, y, z + seed + 4);
                        float distance = (p - centre).magnitude - radius;
                        if (distance < toEdge) toEdge = distance;
                    }
            return toEdge < 0.01f;
        }

        /// <summary>
        /// Trilinear value noise in the range 0 to 1, with smoothstep blending between lattice
        /// corners. The seed shifts the z lattice coordinate, so different seeds read different
        /// parts of the same lattice.
        /// </summary>
        private static float Noise(Vector3 p, float cell, int seed)
        {
            float x = p.x / cell;
            float y = p.y / cell;
            float z = p.z / cell;
            int ix = Mathf.FloorToInt(x);
            int iy = Mathf.FloorToInt(y);
            int iz = Mathf.FloorToInt(z);
            float fx = Smooth(x - ix);
            float fy = Smooth(y - iy);
            float fz = Smooth(z - iz);
            float c000 = Hash01(ix, iy, iz + seed);
            float c100 = Hash01(ix + 1, iy, iz + seed);
            float c010 = Hash01(ix, iy + 1, iz + seed);
            float c110 = Hash01(ix + 1, iy + 1, iz + seed);
            float c001 = Hash01(ix, iy, iz + 1 + seed);
            float c101 = Hash01(ix + 1, iy, iz + 1 + seed);
            float c011 = Hash01(ix, iy + 1, iz + 1 + seed);
            float c111 = Hash01(ix + 1, iy + 1, iz + 1 + seed);
            float near = Mathf.Lerp(Mathf.Lerp(c000, c100, fx), Mathf.Lerp(c010, c110, fx), fy);
            float far = Mathf.Lerp(Mathf.Lerp(c001, c101, fx), Mathf.Lerp(c011, c111, fx), fy);
            return Mathf.Lerp(near, far, fz);
        }

        private static float Smooth(float t) => t * t * (3f - 2f * t);

        /// <summary>
        /// Hash of the grid cell that holds p. The seed shifts x and z in opposite directions.
        /// </summary>
        private static int Cell(Vector3 p, float cell, int seed)
        {
            return Hash(Mathf.FloorToInt(p.x / cell) + seed, Mathf.FloorToInt(p.y / cell),
                Mathf.FloorToInt(p.z / cell) - seed);
        }

        /// <summary>
        /// A point uniform on the unit sphere: uniform height y in [−1, 1] and uniform angle.
        /// </summary>
        private static Vector3 Direction(int seed, int i)
        {
            float y = Hash01(seed, i, 1) * 2f - 1f;
            float angle = Hash01(seed, i, 2) * 2f * Mathf.PI;
            float ring = Mathf.Sqrt(1f - y * y);
            return new Vector3(ring * Mathf.Cos(angle), y, ring * Mathf.Sin(angle));
        }

        private static float Frac(float v) => v - Mathf.Floor(v);

        /// <summary>
        /// The low 16 bits of Hash scaled to [0, 1], both ends included.
        /// </summary>
        private static float Hash01(int x, int y, int z) => (Hash(x, y, z) & 65535) / 65535f;

        /// <summary>
        /// Pick arms run along ±z from the eye to 0.48. Their rounded (power 2.6) cross-section
        /// shrinks toward the tip and curves back toward −x by 0.12 t². At the tip, t = 1 gives
        /// half-sizes of 0.016 centred at HeadX − 0.12. The last 14% of each arm uses the edge
        /// paint.
        /// </summary>
        private static Paint PickaxeOf(Vector3 p, Head head)
        {
            float y = p.y - AxisY;
            float side = Mathf.Abs(p.z);
            if (Eye(p)) return head.Body;
            if (side > 0.09f && side <= 0.48f)
            {
                float t = Mathf.Clamp01((side - EyeHalf) / 0.38f);
                float halfX = 0.062f * (1f - t) + 0.016f;
                float halfY = 0.072f * (1f - t) + 0.016f;
                if (Rounded((p.x - (HeadX - 0.12f * t * t)) / halfX, y / halfY, 2.6f))
                    return t > 0.86f ? head.Edge : head.Body;
            }
            // Head parts are tested first, then the band, then the handle, so the head covers the
            // top of the handle.
            return Band(p) ? head.Fittings : Handle(p, HeadX, head);
        }

        /// <summary>
        /// An axe with a short poll on −z from the eye to 0.2 and a blade on +z to 0.44. The blade
        /// widens in x by 0.13 t^1.5 while it thins.
        /// </summary>
        private static Paint AxeOf(Vector3 p, Head head)
        {
            float y = p.y - AxisY;
            float z = p.z;
            if (Eye(p)) return head.Body;
            if (z < -0.09f && z >= -0.2f)
            {
                float x = p.x - HeadX;
                if (Mathf.Abs(x) <= 0.065f && Mathf.Abs(y) <= 0.08f
                    && Mathf.Abs(x) / 0.065f + Mathf.Abs(y) / 0.08f <= 1.6f)
                    return head.Body;
            }
            if (z > 0.09f && z <= 0.44f)
            {
                float t = Mathf.Clamp01((z - EyeHalf) / 0.32f);
                float x = p.x - (HeadX - 0.025f * t);
                float halfWidth = 0.07f + 0.13f * t * Mathf.Sqrt(t);
                float halfThickness = 0.07f * Mathf.Pow(1f - t, 1.3f) + 0.013f;
                // The cutting edge curves back from z 0.44 as x moves off centre: at x 0.1 it lies
                // at 0.415. Within 0.035 of it the blade thins to as little as 55% and takes the
                // edge paint. Thickness never drops below 0.009.
                float edgeZ = 0.44f - 2.5f * x * x;
                float toEdge = edgeZ - z;
                if (toEdge < 0.035f) halfThickness *= Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(toEdge / 0.035f));
                halfThickness = Mathf.Max(halfThickness, 0.009f);
                if (Mathf.Abs(x) <= halfWidth && Mathf.Abs(y) <= halfThickness && z <= edgeZ)
                    return toEdge < 0.035f ? head.Edge : head.Body;
            }
            return Band(p) ? head.Fittings : Handle(p, HeadX, head);
        }

        /// <summary>
        /// A socket around the handle from x 0.02 to 0.14. Then a dished blade below the handle
        /// axis from x 0.12 to 0.64, and a neck that rises from the blade to the handle height. The
        /// handle stops at the socket.
        /// </summary>
        private static Paint ShovelOf(Vector3 p, Head head)
        {
            float y = p.y - AxisY;
            float z = p.z;
            if (p.x >= 0.02f && p.x <= 0.14f)
            {
                float half = Mathf.Lerp(0.066f, 0.078f, (p.x - 0.02f) / 0.120000005f);
                if (Octagon(y, z, half, 1.5f)) return head.Fittings;
            }
            if (p.x >= 0.12f && p.x <= 0.64f)
            {
                float halfWidth;
                // Blade half-width grows from 0.075 to 0.17 between x 0.12 and 0.2, stays 0.17 to
                // x 0.5, then closes along an ellipse to zero at 0.64.
                if (p.x < 0.2f)
                {
                    halfWidth = Mathf.Lerp(0.075f, 0.17f, (p.x - 0.12f) / 0.080000006f);
                }
                else if (p.x <= 0.5f)
                {
                    halfWidth = 0.17f;
                }
                else
                {
                    float t = (p.x - 0.5f) / 0.13999999f;
                    halfWidth = 0.17f * Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
                }

                if (Mathf.Abs(z) <= halfWidth)
                {
                    float across = z / 0.17f;
                    // The blade curves up toward its sides by 0.05 × (z / 0.17)². The shoulders (x
                    // < 0.23, |z| > 0.09) are thicker. The side strips within 0.03 and the tip
                    // past x 0.61 take the edge paint.
                    float dish = 0.015749998f + 0.05f * across * across;
                    float thickness = p.x < 0.23f && Mathf.Abs(z) > 0.09f ? 0.026f : 0.017f;
                    if (Mathf.Abs(p.y - dish) <= thickness)
                        return p.x >= 0.2f && (halfWidth - Mathf.Abs(z) < 0.03f || p.x > 0.61f)
                            ? head.Edge
                            : head.Body;
                    if (p.x < 0.36f && p.y >= dish && p.y <= 0.12375f)
                    {
                        // The neck narrows from 0.04 to 0.018 half-width. Its top falls from
                        // 0.12375 (AxisY + 0.03) to just above the blade surface between x 0.2 and
                        // 0.36.
                        float neckHalf = Mathf.Lerp(0.04f, 0.018f, Mathf.Clamp01((p.x - 0.12f) / 0.24000001f));
                        float neckTop = Mathf.Lerp(0.12375f, dish + 0.02f, Mathf.Clamp01((p.x - 0.2f) / 0.16f));
                        if (Mathf.Abs(z) <= neckHalf && p.y <= neckTop) return head.Body;
                    }
                }
            }
            return Handle(p, 0.02f, head);
        }

        /// <summary>
        /// The eye block around the head centre: a box 0.085 × 0.098 × EyeHalf with its x–y corners
        /// cut where x/0.085 + y/0.098 &gt; 1.6.
        /// </summary>
        private static bool Eye(Vector3 p)
        {
            float x = Mathf.Abs(p.x - HeadX);
            float y = Mathf.Abs(p.y - AxisY);
            float z = Mathf.Abs(p.z);
            return x <= 0.085f && z <= EyeHalf && y <= 0.098f && x / 0.085f + y / 0.098f <= 1.6f;
        }

        /// <summary>
        /// A ring just below the head, slightly wider (0.074) than the handle's 0.0625.
        /// </summary>
        private static bool Band(Vector3 p)
        {
            return p.x >= 0.334375f && p.x <= 0.399375f && Octagon(p.y - AxisY, p.z, 0.074f, 1.5f);
        }

        /// <summary>
        /// The handle runs from HandleEnd to top. Its last 0.037 before HandleEnd is an end cap in
        /// the fittings paint, slightly wider than the wood.
        /// </summary>
        private static Paint Handle(Vector3 p, float top, Head head)
        {
            if (p.x < HandleEnd || p.x > top) return Paint.None;
            float y = p.y - AxisY;
            float z = p.z;
            if (p.x < -0.588f) return Octagon(y, z, 0.068f, 1.5f) ? head.Fittings : Paint.None;
            return Octagon(y, z, HandleHalf, Chamfer) ? Grain(p) : Paint.None;
        }

        /// <summary>
        /// Each 1/64 (y, z) row is one wood fibre. Fibres break into runs 0.25 long in x with a
        /// per-fibre shift, and about 18% of runs are dark.
        /// </summary>
        private static Paint Grain(Vector3 p)
        {
            int row = Mathf.FloorToInt(p.y * 64f);
            int column = Mathf.FloorToInt(p.z * 64f);
            return Hash(Mathf.FloorToInt(p.x / 0.25f + Hash(row, column, 11) % 100 / 100f), row * 3 + 101,
                column * 5 + 37) % 100 < 18
                ? Paint.WoodDark
                : Paint.Wood;
        }

        /// <summary>
        /// A square of half-size half with its corners cut where |a| + |b| &gt; half × chamfer. A
        /// chamfer of 2 or more leaves the full square, and 1 gives a diamond.
        /// </summary>
        private static bool Octagon(float a, float b, float half, float chamfer)
        {
            return Mathf.Abs(a) <= half && Mathf.Abs(b) <= half && Mathf.Abs(a) + Mathf.Abs(b) <= half * chamfer;
        }

        /// <summary>
        /// A superellipse of the given power. Power 2 is a circle, and higher powers move toward a
        /// square.
        /// </summary>
        private static bool Rounded(float a, float b, float power)
        {
            return Mathf.Pow(Mathf.Abs(a), power) + Mathf.Pow(Mathf.Abs(b), power) <= 1f;
        }

        /// <summary>
        /// Paints that Build shades in speckles. Every other paint is streaked.
        /// </summary>
        private static bool IsSpeckled(Paint paint)
        {
            return paint == Paint.Stone || paint == Paint.StoneEdge || paint == Paint.Coal
                || paint == Paint.CoalShine || paint == Paint.Rust || paint == Paint.Malachite
                || paint == Paint.MalachiteDark || paint == Paint.Coke || paint == Paint.DryLeaf
                || paint == Paint.DryLeafGreen || paint == Paint.Brick || paint == Paint.BrickDark
                || paint == Paint.Peat || paint == Paint.PeatDark || paint == Paint.DryNeedle
                || paint == Paint.Earthenware || paint == Paint.EarthenwareDark;
        }

        /// <summary>
        /// True when width cells of row j, starting at column i, all hold texel.
        /// </summary>
        private static bool RowMatches(int[] mask, int rowLength, int i, int j, int width, int texel)
        {
            for (int k = 0; k < width; k++)
                if (mask[j * rowLength + i + k] != texel) return false;
            return true;
        }

        /// <summary>
        /// Appends one quad as four vertices and two triangles. The middle vertices swap order when
        /// needed so the cross product of the first two edges points along normal, keeping winding
        /// consistent with the face direction.
        /// </summary>
        private static void AddQuad(Vector3 corner, Vector3 du, Vector3 dv, Vector3 normal, Vector2 uv,
            List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs, List<int> triangles)
        {
            int start = vertices.Count;
            bool facing = Vector3.Dot(Vector3.Cross(du, du + dv), normal) > 0f;
            var second = facing ? corner + du : corner + dv;
            var fourth = facing ? corner + dv : corner + du;
            foreach (var vertex in new[] { corner, second, corner + du + dv, fourth })
            {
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
        /// Integer mixing hash. unchecked lets the multiplications wrap, and the final mask clears
        /// the sign bit, so results are never negative and % on them stays non-negative.
        /// </summary>
        private static int Hash(int x, int y, int z)
        {
            unchecked
            {
                int h = x * -1918454973 ^ y * -669632447 ^ z * -887442657;
                h = (h ^ (int)((uint)h >> 13)) * 1540483477;
                return (h ^ (int)((uint)h >> 15)) & int.MaxValue;
            }
        }

        /// <summary>
        /// Scales each channel, clamps it to 0–255 and truncates. Alpha is forced to 255. For
        /// example, 240 × 1.08 = 259.2 becomes 255.
        /// </summary>
        private static Color32 Scale(Color32 color, float factor)
        {
            return new Color32((byte)Mathf.Clamp(color.r * factor, 0f, 255f),
                (byte)Mathf.Clamp(color.g * factor, 0f, 255f),
                (byte)Mathf.Clamp(color.b * factor, 0f, 255f), 255);
        }
    }
}
