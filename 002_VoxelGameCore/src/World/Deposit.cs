using System;
using System.Collections.Generic;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World
{
    /// <summary>
    /// One placed deposit. The first constructor builds a large field (basin, bed or district) from
    /// shape parameters. The second builds a small body stored as its exact set of cells. Every
    /// value comes from `bits`, so the same bits always rebuild the same deposit.
    /// </summary>
    public sealed class Deposit
    {
        /// <summary>
        /// Room left beyond a copper district's radius for the bloom around its veins.
        /// </summary>
        private const double BloomHalo = 2.0;

        private const int MaxSeams = 5;
        private const int MaxVeins = 8;

        private readonly double _cos, _sin;
        private readonly int _seams;
        private readonly int[] _thickness = new int[MaxSeams];
        private readonly int _firstDepth, _gap, _rim;
        private readonly int _bedDepth, _bedThickness;
        private readonly double _dip;
        private readonly double[] _veinX = new double[MaxVeins];
        private readonly double[] _veinZ = new double[MaxVeins];
        private readonly double[] _veinDx = new double[MaxVeins];
        private readonly double[] _veinDz = new double[MaxVeins];
        private readonly double[] _veinHalf = new double[MaxVeins];
        private readonly double[] _veinWidth = new double[MaxVeins];
        private readonly int _veins;
        private readonly int _oxidisedDepth;
        private readonly ulong _bits;

        internal Deposit(OreDeposit kind, int x, int z, int top, ulong bits)
        {
            Kind = kind; X = x; Z = z; Top = top;
            _bits = bits;
            // A strike is a line, so half a turn covers every orientation.
            double angle = Unit(bits, 1) * Math.PI;
            _cos = Math.Cos(angle); _sin = Math.Sin(angle);

            // For draws in [0, 1), coal (300 to 600) gives 150 + u * 150. For example, u = 0.5
            // gives a radius of 225.
            Radius = kind.MinSize / 2 + (int)(Unit(bits, 2) * (kind.MaxSize - kind.MinSize) / 2);
            switch (kind.Shape)
            {
                case DepositShape.CoalBasin:
                    MinorRadius = (int)(Radius * (0.6 + Unit(bits, 3) * 0.4));
                    // This gives 3 to 5 seams, within MaxSeams. Seam thicknesses use draw indices
                    // 10 to 14, clear of the indices 20 and up used for veins.
                    _seams = 3 + (int)(Unit(bits, 4) * 3);
                    _firstDepth = 14 + (int)(Unit(bits, 5) * 9);
                    _gap = 5 + (int)(Unit(bits, 6) * 6);
                    // The rim lies 18 to 28 blocks more than the first seam's depth. At the
                    // footprint edge (rho2 = 1) the top seam rises above Top, so seams cross the
                    // rock top before the rim.
                    _rim = _firstDepth + 18 + (int)(Unit(bits, 7) * 11);
                    for (int i = 0; i < _seams; i++) _thickness[i] = 1 + (int)(Unit(bits, 10 + i) * 2);
                    break;
                case DepositShape.IronBed:
                    MinorRadius = (int)(Radius * (0.5 + Unit(bits, 3) * 0.4));
                    // Bed top 6 to 12 below Top, 2 to 4 blocks thick, rising 0.15 to 0.30 blocks
                    // per column along the strike.
                    _bedDepth = 6 + (int)(Unit(bits, 4) * 7);
                    _bedThickness = 2 + (int)(Unit(bits, 5) * 3);
                    _dip = 0.15 + Unit(bits, 6) * 0.15;
                    break;
                default:
                    MinorRadius = Radius;
                    // This gives 4 to 8 veins, within MaxVeins. Each index range (20, 30, 40, 50,
                    // 60) is ten apart, so the ranges never overlap.
                    _veins = 4 + (int)(Unit(bits, 3) * 5);
                    // Malachite veins reach 40 to 60 blocks below the rock top.
                    _oxidisedDepth = 40 + (int)(Unit(bits, 4) * 21);
                    for (int i = 0; i < _veins; i++)
                    {
                        // Centres scattered over the footprint in the bed's own frame, so a
                        // vein belongs to the bed and turns with it.
                        double along = (Unit(bits, 20 + i) - 0.5) * Radius;
                        double across = (Unit(bits, 30 + i) - 0.5) * Radius * 0.8;
                        _veinX[i] = x + along * _cos - across * _sin;
                        _veinZ[i] = z + along * _sin + across * _cos;

                        // Every vein keeps its own strike, but stays within 25 degrees of
                        // the district's.
                        double heading = angle + (Unit(bits, 40 + i) - 0.5) * 0.87;
                        _veinDx[i] = Math.Cos(heading); _veinDz[i] = Math.Sin(heading);
                        // Half lengths of 20 to 60, never longer than the district's radius.
                        _veinHalf[i] = Math.Min(20.0 + Unit(bits, 50 + i) * 40.0, Radius);
                        _veinWidth[i] = 1 + (int)(Unit(bits, 60 + i) * 2);
                    }
                    break;
            }
        }

        public OreDeposit Kind { get; }
        public int X { get; }
        public int Z { get; }
        public int Radius { get; }
        public int MinorRadius { get; }
        public int Top { get; }

        /// <summary>
        /// How far from its site a small body may reach, in columns.
        /// </summary>
        public const int SmallReach = 16;

        /// <summary>How far below its rock's top a shallow body may sit.</summary>
        public const int ShallowDepth = 6;

        public int BodyTop { get; }
        public bool IsShallow { get; }
        public bool IsVein { get; }
        public int OreCount { get; }
        private readonly Dictionary<int, (int Low, int High)> _bodyColumns;
        private readonly HashSet<int> _cells;

        /// <summary>
        /// A small body occupies whole cells. Which ones is the whole of its
        /// shape, so this is stored as such.
        /// </summary>
        internal Deposit(OreDeposit kind, int x, int z, int top, ulong bits, int bodyTop, int lowest, bool shallow, bool vein)
        {
            Kind = kind; X = x; Z = z; Top = top;
            _bits = bits;
            BodyTop = bodyTop;
            IsShallow = shallow;
            IsVein = vein;
            double angle = Unit(bits, 1) * Math.PI;
            _cos = Math.Cos(angle); _sin = Math.Sin(angle);
            // The +1 lets MaxBlocks be drawn, and the Min caps it. For coal (20 to 60), u = 0.5
            // gives 40 blocks.
            int size = Math.Min(kind.MaxBlocks, kind.MinBlocks + (int)(Unit(bits, 2) * (kind.MaxBlocks - kind.MinBlocks + 1)));
            (_cells, _bodyColumns) = SmallBody(kind.Shape, size, Math.Min(0, lowest), vein, bits, _cos, _sin);
            OreCount = _cells.Count;

            // Reported from the columns that actually hold ore, not from a bounding
            // ellipse: a radius wider than the body would answer "near" for ground
            // the probe had no chance to reach.
            int span = 0;
            foreach (int key in _bodyColumns.Keys)
            {
                // This undoes the column part of CellKey: the low six bits hold dx + 32, the next
                // six hold dz + 32. For example, a farthest column at (3, 4) gives a span of 5 and
                // a radius of 6.
                int dx = (key & 63) - 32, dz = (key >> 6) - 32;
                span = Math.Max(span, (int)Math.Ceiling(Math.Sqrt(dx * dx + dz * dz)));
            }
            Radius = MinorRadius = span + 1;
        }

        private static (HashSet<int>, Dictionary<int, (int Low, int High)>) SmallBody(
            DepositShape shape, int count, int lowest, bool vein, ulong bits, double cos, double sin)
        {
            // Elongation along the strike, from 1.6 to 3.0.
            double aspect = 1.6 + Unit(bits, 3) * 1.4;
            int bottom;
            // Capped at 15 so dx and dz stay inside SmallReach and fit CellKey's six bits. For
            // example, 20 cells give 11 and 60 cells hit the cap.
            int span = Math.Min(15, (int)Math.Ceiling(1.6 * Math.Sqrt(count)) + 3);

            // Sideways lean per block of depth, within ±0.4.
            double radius, centreBelow, keep, dip = (Unit(bits, 6) - 0.5) * 0.8;
            if (shape == DepositShape.SmallCoal)
            {
                // A lens lying in the bed, one or two blocks thick.
                bottom = Math.Max(lowest, Unit(bits, 4) < 0.5 ? 0 : -1);
                keep = centreBelow = radius = 0;
            }
            else if (vein)
            {
                // A fault filling that leans along its dip.
                radius = 1.5 + Unit(bits, 4) * 1.5;
                // The ellipsoid's centre sits one radius down, so its top touches y = 0 and its
                // bottom reaches the -2r floor.
                centreBelow = -radius;
                bottom = Math.Max(lowest, -(int)Math.Ceiling(2 * radius));
                keep = count * 3.0 / (8.79645943005142 * radius);
            }
            else
            {
                radius = 1.0 + Unit(bits, 4) * 0.6;
                centreBelow = -radius;
                bottom = Math.Max(lowest, -(int)Math.Ceiling(2 * radius));

                // Scaled so the ellipsoid holds about `count` cells.
                keep = Math.Sqrt(count * 3.0 / (4 * Math.PI * radius));
            }

            var scored = new List<(double Score, int Cell)>();
            for (int y = bottom; y <= 0; y++)
            for (int dz = -span; dz <= span; dz++)
            for (int dx = -span; dx <= span; dx++)
            {
                // u runs along the strike, v across it.
                double u = dx * cos + dz * sin, v = -dx * sin + dz * cos;

                // The factor keys on the column rather than on the block, so it
                // roughens the outline without speckling it.
                double boundary = 1.0 + 0.45 * Unit(
                    bits ^ (uint)((dx + 32) | ((dz + 32) << 6)) * 0x9E3779B97F4A7C15UL, 7);

                // Only the minor axis is followed down the dip.
                double along = v + y * dip;
                // Coal has no vertical term, so both layers of a column score alike. The tie then
                // goes to the smaller key, which is the lower layer.
                double distance = shape == DepositShape.SmallCoal
                    ? (u * u / aspect + v * v * aspect) * boundary
                    : vein
                        ? (u * u / (keep * keep) + along * along / 0.49) * boundary
                            + (y - centreBelow) * (y - centreBelow) / (radius * radius)
                        : (u * u / aspect + v * v * aspect) / (keep * keep) * boundary
                            + (y - centreBelow) * (y - centreBelow) / (radius * radius);

                // Always keep the cell the body was sited on.
                if (dx == 0 && dz == 0 && y == 0) distance = -1;
                // Every other score is at least 0, so the sited cell always sorts first.
                scored.Add((distance, CellKey(dx, y, dz)));
            }

            // A body is its `count` closest cells rather than a distance threshold,
            // so its size is exact. Ties are broken by the cell key, which keeps the
            // pick deterministic.
            scored.Sort((a, b) => a.Score != b.Score
                ? a.Score.CompareTo(b.Score)
                : a.Cell.CompareTo(b.Cell));
            var result = new HashSet<int>();
            var heads = new Dictionary<int, (int Low, int High)>();
            // The bound on scored.Count stops a count larger than the grid from running past the
            // list.
            for (int i = 0; i < count && i < scored.Count; i++)
            {
                int cell = scored[i].Cell;
                result.Add(cell);
                int column = cell & 0xFFF, dy = (cell >> 12) - 32;
                // The per-column low and high offsets let Range and ReplaceSmall reject a height
                // without a set lookup.
                heads[column] = heads.TryGetValue(column, out var r)
                    ? (Math.Min(r.Low, dy), Math.Max(r.High, dy))
                    : (dy, dy);
            }
            return (result, heads);
        }

        /// <summary>
        /// Each offset must lie within -32 to 31. SmallBody keeps dx and dz within ±15 and dy no
        /// lower than -6.
        /// </summary>
        private static int CellKey(int dx, int dy, int dz)
            => (dx + 32) | ((dz + 32) << 6) | ((dy + 32) << 12);

        private bool BodyColumn(int x, int z, out (int Low, int High) range)
        {
            range = default;
            int dx = x - X, dz = z - Z;
            // Offsets beyond the key's six bits would alias another column, so they are rejected
            // first.
            if (dx < -SmallReach || dx > SmallReach || dz < -SmallReach || dz > SmallReach) return false;

            // Only columns that hold part of the body answer.
            return _bodyColumns.TryGetValue((dx + 32) | ((dz + 32) << 6), out range);
        }

        /// <summary>Whether a shallow body comes near enough to its rock's top to show at the surface.</summary>
        private bool Outcrops((int Low, int High) range, TerrainColumn column)
            => IsShallow && BodyTop + range.High >= column.StoneTop - ShallowDepth - 1;

        /// <summary>
        /// Large shapes accept any rock.
        /// </summary>
        internal static bool Hosts(DepositShape shape, BlockId rock) => shape switch
        {
            DepositShape.SmallCoal => rock == BlockId.Sandstone || rock == BlockId.Shale,
            DepositShape.SmallIron => rock == BlockId.Sandstone || rock == BlockId.Shale || rock == BlockId.Limestone,
            DepositShape.SmallCopper => rock == BlockId.Stone || rock == BlockId.Sandstone || rock == BlockId.Shale,
            _ => Geology.IsRock(rock),
        };

        /// <summary>Whether this deposit answers for a column, whatever its depth.</summary>
        public bool Covers(int x, int z)
            => Kind.IsSmall ? BodyColumn(x, z, out _) : Footprint(x, z, out _, out _, out _);

        /// <summary>The block to put here, or the one given if this deposit has nothing for it.</summary>
        public BlockId Replace(int x, int y, int z, TerrainColumn column, BlockId generated)
        {
            if (Kind.IsSmall) return ReplaceSmall(x, y, z, column, generated);

            if (y > column.Surface || !Footprint(x, z, out double along, out double across, out double rho2)) return generated;

            bool solid = Geology.IsRock(generated);
            bool exposed = !column.IsUnderWater;
            switch (Kind.Shape)
            {
                case DepositShape.CoalBasin:
                    // On an exposed slope a seam also runs through loose ground.
                    if (!solid && !(exposed && column.Slope >= 1 && IsLoose(generated))) return generated;
                    for (int seam = 0; seam < _seams; seam++)
                    {
                        int top = SeamTop(seam, rho2);
                        // A seam fills the blocks from top down to top - thickness + 1.
                        if (y <= top && y > top - _thickness[seam]) return BlockId.CoalSeam;
                    }
                    return generated;

                case DepositShape.IronBed:
                    int bedTop = BedTop(along), bed = bedTop - _bedThickness + 1;

                    // Where the bed's surface itself crosses the ground.
                    if (exposed && Outcrops(bedTop, bed, column) && y > column.Surface - GossanDepth(x, z) && (solid || IsLoose(generated) || generated == BlockId.Snow))
                    {
                        return BlockId.Gossan;
                    }

                    if (!solid || y < bed || y > bedTop) return generated;
                    return BlockId.HematiteVein;

                default:
                    double distance = VeinDistance(x, z, out double width);
                    // distance is measured from the axis of the vein with the nearest edge. Within
                    // two blocks past that edge only the surface bloom applies.
                    if (distance > width * 0.5 + 2) return generated;
                    if (y == column.Surface && exposed && (solid || IsLoose(generated) || generated == BlockId.Snow))
                        return BlockId.MalachiteBloom;
                    // The 0.35 slack fills cells whose centre falls just outside the half width.
                    if (distance <= width * 0.5 + 0.35 && solid && y >= column.StoneTop - _oxidisedDepth)
                        return BlockId.MalachiteVein;
                    return generated;
            }
        }

        /// <summary>
        /// The band of heights this deposit can change at a column, as tight a range
        /// as the body allows, so a column nothing reaches is never touched.
        /// </summary>
        public void Range(int x, int z, TerrainColumn column, out int low, out int high)
        {
            // The empty band (low above high) leaves Fill's min and max untouched and runs no
            // loop.
            low = int.MaxValue;
            high = int.MinValue;
            if (Kind.IsSmall)
            {
                if (!BodyColumn(x, z, out var range)) return;
                low = BodyTop + range.Low;
                high = BodyTop + range.High;

                // A shallow body also marks the surface above it, so the band
                // reaches up to the column's top.
                if (Outcrops(range, column))
                {
                    high = Math.Max(high, column.Surface);
                    // Gossan reaches at most 3 blocks down (y > Surface - 3), so Surface - 2
                    // covers its deepest block.
                    low = Math.Min(low, column.Surface - 2);
                }
                // Replace never changes anything above the surface.
                high = Math.Min(high, column.Surface);
                return;
            }
            if (!Footprint(x, z, out double along, out _, out double rho2)) return;

            switch (Kind.Shape)
            {
                case DepositShape.CoalBasin:
                    high = SeamTop(0, rho2);
                    // _gap (at least 5) exceeds any seam thickness (at most 2), so seam 0 is the
                    // highest and the last seam the lowest.
                    low = SeamTop(_seams - 1, rho2) - _thickness[_seams - 1] + 1;
                    break;
                case DepositShape.IronBed:
                    high = BedTop(along);
                    low = high - _bedThickness + 1;
                    if (Outcrops(high, low, column))
                    {
                        high = Math.Max(high, column.Surface);
                        low = Math.Min(low, column.Surface - 2);
                    }
                    break;
                default:
                    double width;
                    if (VeinDistance(x, z, out width) > width * 0.5 + 2) return;
                    low = column.StoneTop - _oxidisedDepth;
                    high = column.Surface;
                    break;
            }
            high = Math.Min(high, column.Surface);
        }

        private BlockId ReplaceSmall(int x, int y, int z, TerrainColumn column, BlockId generated)
        {
            if (y > column.Surface || !BodyColumn(x, z, out var range)) return generated;

            // Shallow and exposed: the surface above the body shows its sign block.
            if (Outcrops(range, column) && !column.IsUnderWater
                && (Geology.IsRock(generated) || IsLoose(generated) || generated == BlockId.Snow))
            {
                // Iron signs run 1 to 2 blocks down; coal and copper signs run only at the surface
                // block.
                int depth = Kind.Shape == DepositShape.SmallIron ? Math.Min(2, GossanDepth(x, z)) : 1;
                // This matches SmallSite, which places shallow coal only on slopes.
                if (y > column.Surface - depth && (Kind.Shape != DepositShape.SmallCoal || column.Slope >= 1))
                {
                    return Kind.Sign;
                }
            }

            int dy = y - BodyTop;
            if (dy < range.Low || dy > range.High || !_cells.Contains(CellKey(x - X, dy, z - Z))) return generated;
            // Cells of the shape holding air, soil or a non-host rock keep their block.
            if (!Hosts(Kind.Shape, generated)) return generated;
            return Kind.Block;
        }

        private bool Footprint(int x, int z, out double u, out double v, out double rho2)
        {
            double dx = x - X, dz = z - Z;
            u = dx * _cos + dz * _sin;
            v = -dx * _sin + dz * _cos;

            // The district is judged by distance from its centre rather than by an
            // ellipse, with room for the bloom around its veins.
            if (Kind.Shape == DepositShape.CopperDistrict)
            {
                // The extra 2 matches the two-block halo in Replace, on top of BloomHalo.
                rho2 = (dx * dx + dz * dz) / ((Radius + 2.0 + BloomHalo) * (Radius + 2.0 + BloomHalo));
                return rho2 <= 1.0;
            }
            rho2 = u * u / ((double)Radius * Radius) + v * v / ((double)MinorRadius * MinorRadius);
            return rho2 <= 1.0;
        }

        /// <summary>
        /// Seams lie deepest at the centre of the basin and rise toward its rim.
        /// </summary>
        private int SeamTop(int seam, double rho2) => (int)Math.Floor(Top - _firstDepth - seam * _gap + _rim * rho2);
        /// <summary>
        /// The bed deepens toward negative u. For example, with dip 0.2, u = -100 puts it 20 blocks
        /// deeper.
        /// </summary>
        private int BedTop(double u) => (int)Math.Floor(Top - _bedDepth + _dip * u);

        /// <summary>An outcrop shows where the rock's own top reaches the ground.</summary>
        private static bool Outcrops(int top, int bottom, TerrainColumn column)
            => top >= column.StoneTop && bottom <= column.StoneTop + 1;

        /// <summary>
        /// How deep below the surface gossan runs at a column: 1 to 3 blocks,
        /// varying from column to column.
        /// </summary>
        private int GossanDepth(int x, int z)
            => 1 + (int)(DeterministicRandom.Mix(_bits ^ (uint)x * 14029467366897019727UL ^ (uint)z * 1609587929392839161UL) % 3UL);

        private double VeinDistance(int x, int z, out double width)
        {
            double best = double.MaxValue;
            width = 1;
            // Measured from the column's centre.
            double cx = x + 0.5, cz = z + 0.5;
            for (int i = 0; i < _veins; i++)
            {
                double dx = cx - _veinX[i], dz = cz - _veinZ[i];

                // Distance along the vein is clamped to its half length, so each
                // vein is a segment.
                double along = Math.Max(-_veinHalf[i], Math.Min(_veinHalf[i], dx * _veinDx[i] + dz * _veinDz[i]));
                double perpX = dx - along * _veinDx[i], perpZ = dz - along * _veinDz[i];
                // This keeps the vein whose edge is nearest, so a wide vein can win over a closer
                // thin one. The return adds its half width back, giving the distance from that
                // vein's axis.
                double d = Math.Sqrt(perpX * perpX + perpZ * perpZ) - _veinWidth[i] * 0.5;
                if (d < best)
                {
                    best = d;
                    width = _veinWidth[i];
                }
            }
            return best + width * 0.5;
        }

        private static bool IsLoose(BlockId block) => block == BlockId.Dirt || block == BlockId.Gravel || block == BlockId.Sand;

        /// <summary>
        /// Each index is an independent draw from the same bits. Reusing an index for two
        /// quantities would couple them.
        /// </summary>
        private static double Unit(ulong bits, int index)
            => DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(bits + (ulong)index * 11400714819323198485UL));
    }
}
