using System;
using System.Collections.Generic;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World
{
    /// <summary>
    /// One cell's worth of corroded passages, chambers and the sinkholes and shafts they
    /// open through.
    /// </summary>
    /// <remarks>
    /// Formed from nothing but the world seed and the cell's own coordinates, so a chunk
    /// rebuilt on its own hollows out exactly what it hollowed out when it was first
    /// generated.
    /// </remarks>
    public sealed class CaveSystem
    {
        /// <summary>
        /// The farthest from the system's centre a passage runs.
        /// </summary>
        public const int MaxReach = 170;

        private readonly int _bedBottom;
        private readonly int _bedTop;
        private readonly int _passageTop;
        private readonly int _minX;
        private readonly int _maxX;
        private readonly int _minZ;
        private readonly int _maxZ;
        private readonly List<Segment> _segments = new List<Segment>();
        private readonly List<Round> _domes = new List<Round>();
        private readonly List<Round> _sinkholes = new List<Round>();
        private readonly List<Round> _shafts = new List<Round>();
        private readonly List<(int X, int Z)> _entrances = new List<(int X, int Z)>();

        internal CaveSystem(int x, int z, int bedBottom, int bedTop, ulong bits, Func<int, int, bool> dryLand)
        {
            X = x;
            Z = z;
            _bedBottom = bedBottom;
            _bedTop = bedTop;

            // Passages are kept to the lower part of the bed.
            _passageTop = Math.Min(bedTop, bedBottom + 2 + (int)(Unit(bits, 1) * 3));

            // The passages run out from the centre, spread evenly around a random heading,
            // each bending lobe by lobe until it would leave the system's reach.
            List<(double X, double Z)> points = new List<(double X, double Z)>();
            points.Add((x, z));
            int passages = 3 + (int)(Unit(bits, 2) * 3);
            double heading = Unit(bits, 3) * Math.PI * 2;
            List<(double X, double Z)> ends = new List<(double X, double Z)>();
            for (int p = 0; p < passages; p++)
            {
                // Passages start 2π / passages apart from heading, each shifted by up to 0.4
                // radians either way.
                double start = heading + p * Math.PI * 2 / passages + (Unit(bits, 10 + p) - 0.5) * 0.8;
                // The width is 1.3 to 2.4 and stays the same for every lobe of the passage.
                double radius = 1.3 + Unit(bits, 20 + p) * 1.1;
                double px = x, pz = z;
                int lobes = 3 + (int)(Unit(bits, 30 + p) * 4);
                for (int l = 0; l < lobes; l++)
                {
                    // Each passage and lobe draws from its own indices, so one lobe's draw does
                    // not move another's.
                    int salt = 100 + p * 16 + l;
                    // A lobe bends by up to 0.9 radians either way and runs 14 to 34 cells.
                    double turn = (Unit(bits, salt + 400) - 0.5) * 1.8;
                    double length = 14 + Unit(bits, salt) * 20;
                    start += turn;
                    double nx = px + DeterministicMath.Cos(start) * length;
                    double nz = pz + DeterministicMath.Sin(start) * length;

                    double dx = nx - x, dz = nz - z;
                    // A passage stops at the first lobe that would end past MaxReach, so every
                    // point stays within 170 of the centre; the generator's inset relies on this.
                    if (dx * dx + dz * dz > CaveSystem.MaxReach * (double)CaveSystem.MaxReach)
                        break;

                    _segments.Add(new Segment(px, pz, nx, nz, radius));
                    px = nx;
                    pz = nz;
                    points.Add((px, pz));
                }
                // A passage with no lobe ends at the centre.
                ends.Add((px, pz));
            }

            // One chamber at the centre, and one or two more at passage ends.
            _domes.Add(new Round(x, z, 5 + Unit(bits, 50) * 3, 0));
            // There are one or two extra chambers, never more than there are passages.
            int extra = 1 + (int)(Unit(bits, 51) * 2);
            for (int d = 0; d < extra && d < ends.Count; d++)
                _domes.Add(new Round(ends[d].X, ends[d].Z, 4 + Unit(bits, 52 + d) * 3, 0));

            // Sinkholes open over passage points on open dry land, kept apart from one
            // another.
            int wanted = 1 + (int)(Unit(bits, 60) * 3);
            int start2 = (int)(Unit(bits, 61) * points.Count);
            // Points are visited from a random start in steps of 7 until 1 to 3 sinkholes are
            // placed or the points run out.
            for (int i = 0; i < points.Count && _sinkholes.Count < wanted; i++)
            {
                (double X, double Z) point = points[(start2 + i * 7) % points.Count];
                int cellX = (int)Math.Floor(point.X), cellZ = (int)Math.Floor(point.Z);
                if (!dryLand(cellX, cellZ)) continue;
                bool clear = true;
                foreach (Round done in _sinkholes)
                    if (Math.Abs(done.X - point.X) + Math.Abs(done.Z - point.Z) < 12)
                        clear = false;
                if (!clear) continue;
                // The radius is 1.6 at the bed floor and widens to 3 to 5 at the surface.
                _sinkholes.Add(new Round(point.X, point.Z, 1.6, 3 + Unit(bits, 70 + i) * 2));
                _entrances.Add((cellX, cellZ));
            }

            // Sometimes a straight shaft rises from the second chamber to the surface.
            if (_domes.Count > 1 && Unit(bits, 80) < 0.5)
            {
                Round dome = _domes[1];
                int cellX = (int)Math.Floor(dome.X), cellZ = (int)Math.Floor(dome.Z);
                if (dryLand(cellX, cellZ))
                {
                    _shafts.Add(new Round(dome.X, dome.Z, 1.2 + Unit(bits, 81) * 0.7, 0));
                    _entrances.Add((cellX, cellZ));
                }
            }

            // The bounds the system is searched in: the course's extremes with a margin for
            // the width of its passages and chambers.
            double minX = x, maxX = x, minZ = z, maxZ = z;
            foreach ((double px, double pz) in points)
            {
                if (px < minX) minX = px;
                if (px > maxX) maxX = px;
                if (pz < minZ) minZ = pz;
                if (pz > maxZ) maxZ = pz;
            }
            // A margin of 12 around the course points covers the widest chamber (8) and a
            // connector's reach of a sinkhole top plus one (6).
            _minX = (int)Math.Floor(minX) - 12;
            _maxX = (int)Math.Ceiling(maxX) + 12;
            _minZ = (int)Math.Floor(minZ) - 12;
            _maxZ = (int)Math.Ceiling(maxZ) + 12;
        }

        /// <summary>
        /// The column the system is centred on, east to west.
        /// </summary>
        public int X { get; }

        /// <summary>
        /// The column the system is centred on, north to south.
        /// </summary>
        public int Z { get; }

        /// <summary>
        /// Where the spring of this system rises, as its cell and how strong the flow is.
        /// </summary>
        /// <remarks>
        /// Set once by the generator, after the system is placed.
        /// </remarks>
        public (int X, int BedTop, int Z, int Strength)? Spring { get; internal set; }

        /// <summary>
        /// Points along every passage, no farther apart than <paramref name="step"/>.
        /// </summary>
        internal IEnumerable<(double X, double Z)> PassagePoints(double step)
        {
            foreach (Segment passage in _segments)
            {
                double dx = passage.Bx - passage.Ax, dz = passage.Bz - passage.Az;
                // There is always at least one step, and both ends of each segment are yielded, so
                // a point where segments meet appears twice.
                int count = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(dx * dx + dz * dz) / step));
                for (int t = 0; t <= count; t++)
                    yield return (passage.Ax + dx * t / count, passage.Az + dz * t / count);
            }
        }

        /// <summary>
        /// Where a connection to the surface opens: the sinkholes and the shaft, each with
        /// its column in the world.
        /// </summary>
        public IReadOnlyList<(int X, int Z)> Entrances => _entrances;

        /// <summary>
        /// Whether any sinkhole opens this system to the surface.
        /// </summary>
        internal bool IsOpen => _sinkholes.Count > 0;

        /// <summary>
        /// The bed's floor, in units above the basement.
        /// </summary>
        internal int BedBottom => _bedBottom;

        /// <summary>
        /// Whether a column lies in one of this system's passages or chambers.
        /// </summary>
        public bool Covers(int x, int z)
        {
            if (!InBounds(x, z)) return false;
            double px = x + 0.5, pz = z + 0.5;
            // An up of 0 leaves chambers at their full radius.
            return InPassage(px, pz) || InDome(px, pz, 0);
        }

        /// <summary>
        /// Whether a column is the top of one of this system's connections: a sinkhole
        /// opening above a column of air, or a shaft running up it to the surface.
        /// </summary>
        public bool IsConnector(int x, int z)
        {
            if (!InBounds(x, z)) return false;
            double px = x + 0.5, pz = z + 0.5;
            foreach (Round round in _sinkholes)
                if (Distance(px, pz, round.X, round.Z) <= round.Top + 1) return true;
            foreach (Round round in _shafts)
                if (Distance(px, pz, round.X, round.Z) <= round.Radius + 1) return true;
            return false;
        }

        /// <summary>
        /// Whether a column falls within this system's searched box.
        /// </summary>
        internal bool InBounds(int x, int z)
        {
            return x >= _minX && x <= _maxX && z >= _minZ && z <= _maxZ;
        }

        /// <summary>
        /// Whether the chunk whose origin is at a column overlaps this system's searched box.
        /// </summary>
        public bool MeetsChunk(int x, int z)
        {
            // The chunk covers x to x + 15, so this tests whether that span overlaps the box.
            return x + 16 > _minX && x <= _maxX && z + 16 > _minZ && z <= _maxZ;
        }

        /// <summary>
        /// Whether a cell is cut away by this system.
        /// </summary>
        /// <remarks>
        /// Within the bed, limestone and loose ground above the stone are cut where a passage
        /// or chamber lies. From the bed's floor to the surface, every cell within a sinkhole
        /// or shaft is cut.
        /// </remarks>
        internal bool Cuts(int x, int y, int z, TerrainColumn column, BlockId generated)
        {
            if (!InBounds(x, z) || column.BasementTop == int.MinValue) return false;
            double px = x + 0.5, pz = z + 0.5;

            int up = y - column.BasementTop - 1;
            int bedBase = column.BasementTop + 1 + _bedBottom;
            // && binds before ||: this means limestone at any height, or loose ground above the
            // stone top, and in either case only within the bed's units.
            if ((generated == BlockId.Limestone || y > column.StoneTop && IsWeatheringMaterial(generated)) &&
                up >= _bedBottom && up <= _bedTop)
            {
                // Passages reach only up to _passageTop, while chambers may fill the whole bed.
                if (up <= _passageTop && InPassage(px, pz)) return true;
                if (InDome(px, pz, up - _bedBottom)) return true;
            }

            // Sinkholes and shafts cut any material from the bed floor up to the surface.
            if (y < bedBase || y > column.Surface) return false;

            foreach (Round round in _sinkholes)
            {
                // A sinkhole widens from its radius at the bed's floor to its top radius at
                // the surface.
                double span = column.Surface > bedBase ? (double)(y - bedBase) / (column.Surface - bedBase) : 1;
                if (Distance(px, pz, round.X, round.Z) <= round.Radius + (round.Top - round.Radius) * span * span)
                    return true;
            }
            foreach (Round round in _shafts)
                if (Distance(px, pz, round.X, round.Z) <= round.Radius)
                    return true;
            return false;
        }

        /// <summary>
        /// The lowest and highest cells of a column this system can cut, so the scan that
        /// hollows it out is not swept across ground that can only be left as found.
        /// </summary>
        internal void Range(int x, int z, TerrainColumn column, out int low, out int high)
        {
            low = int.MaxValue;
            high = int.MinValue;
            if (!InBounds(x, z) || column.BasementTop == int.MinValue) return;
            int base0 = column.BasementTop + 1 + _bedBottom;
            // A covered column can be cut across the whole bed, from floor to top.
            if (Covers(x, z))
            {
                low = Math.Min(low, base0);
                high = Math.Max(high, column.BasementTop + 1 + _bedTop);
            }
            // A connector can be cut from the bed floor up to the surface.
            if (IsConnector(x, z))
            {
                low = Math.Min(low, base0);
                high = Math.Max(high, column.Surface);
            }
            high = Math.Min(high, column.Surface);
        }

        private bool InPassage(double px, double pz)
        {
            foreach (Segment passage in _segments)
            {
                double dx = passage.Bx - passage.Ax, dz = passage.Bz - passage.Az;
                double lengthSq = dx * dx + dz * dz;
                // A zero-length segment is measured from its start point.
                double t = lengthSq > 0
                    ? Math.Max(0, Math.Min(1, ((px - passage.Ax) * dx + (pz - passage.Az) * dz) / lengthSq))
                    : 0;
                double ox = passage.Ax + dx * t - px, oz = passage.Az + dz * t - pz;
                if (ox * ox + oz * oz <= passage.Radius * passage.Radius) return true;
            }
            return false;
        }

        private bool InDome(double px, double pz, int up)
        {
            int bedHeight = _bedTop - _bedBottom + 1;
            foreach (Round round in _domes)
            {
                // A chamber narrows above the middle of the bed, so its roof is rounded.
                double tighten = Math.Max(0, up - bedHeight * 0.5) * 0.9;
                if (Distance(px, pz, round.X, round.Z) <= round.Radius - tighten) return true;
            }
            return false;
        }

        private static double Distance(double ax, double az, double bx, double bz)
        {
            return Math.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));
        }

        private static bool IsWeatheringMaterial(BlockId block)
        {
            return block == BlockId.Dirt || block == BlockId.Gravel || block == BlockId.Sand || block == BlockId.Clay;
        }

        private static double Unit(ulong bits, int index)
        {
            // Each index yields its own value from the same bits, and the same bits and index
            // always give the same value.
            return DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(bits + (ulong)index * 0x9E3779B97F4A7C15UL));
        }

        private readonly struct Segment
        {
            public Segment(double ax, double az, double bx, double bz, double radius)
            {
                Ax = ax;
                Az = az;
                Bx = bx;
                Bz = bz;
                Radius = radius;
            }

            public double Ax { get; }
            public double Az { get; }
            public double Bx { get; }
            public double Bz { get; }
            public double Radius { get; }
        }

        private readonly struct Round
        {
            public Round(double x, double z, double radius, double top)
            {
                X = x;
                Z = z;
                Radius = radius;
                Top = top;
            }

            public double X { get; }
            public double Z { get; }
            public double Radius { get; }

            /// <summary>
            /// The radius a sinkhole widens to at the surface, or zero for a chamber or shaft.
            /// </summary>
            public double Top { get; }
        }
    }
}
