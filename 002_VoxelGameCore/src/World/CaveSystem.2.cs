using System;
using System.Collections.Generic;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World;

/// <summary>
/// A <em>cave system</em> in a limestone bed: passages (round cross-section, about 3 to 5 blocks
/// wide) branching from a central dome, further domes at some passage ends, sinkholes (funnels
/// down through the overburden from the surface) and at times a shaft above a dome.
/// A system needs a bed at least five blocks thick and open dry land; a cell has one with chance 1/2.
///
/// Determinism: one cell decides at most one system, from the seed and the integer cell
/// coordinates alone. Passage ends stay within 170 blocks of the centre, and a site's 186-block
/// margin keeps neighbouring systems apart.
/// </summary>
public sealed class CaveSystem
{
    /// <summary>Farthest a passage end strays from the system's centre.</summary>
    public const int MaxReach = 170;

    private readonly int _bedBottom, _bedTop, _passageTop;
    private readonly int _minX, _maxX, _minZ, _maxZ;
    private readonly List<Segment> _segments = new();
    private readonly List<Round> _domes = new();
    private readonly List<Round> _sinkholes = new();
    private readonly List<Round> _shafts = new();
    private readonly List<(int X, int Z)> _entrances = new();

    internal CaveSystem(int x, int z, int bedBottom, int bedTop, ulong bits, Func<int, int, bool> dryLand)
    {
        X = x;
        Z = z;
        _bedBottom = bedBottom;
        _bedTop = bedTop;
        // Passages reach 2 to 4 layers above the bed bottom and never go past the bed top.
        _passageTop = Math.Min(bedTop, bedBottom + 2 + (int)(Unit(bits, 1) * 3));

        // This holds the centre and every segment end. Sinkholes and the bounds are taken from
        // these points.
        var route = new List<(double X, double Z)> { (x, z) };
        // There are 3 to 5 passages, spread evenly round the centre with up to 0.4 rad of jitter
        // each.
        int passages = 3 + (int)(Unit(bits, 2) * 3);
        double baseAngle = Unit(bits, 3) * Math.PI * 2;
        var splitEnds = new List<(double X, double Z)>();
        for (int p = 0; p < passages; p++)
        {
            double angle = baseAngle + p * Math.PI * 2 / passages + (Unit(bits, 10 + p) - 0.5) * 0.8;
            // One radius, 1.3 to 2.4, serves the whole passage.
            double radius = 1.3 + Unit(bits, 20 + p) * 1.1;
            double ax = x, az = z;
            // Each passage has 3 to 6 segments of 14 to 34 blocks, each turning up to 0.9 rad.
            int segments = 3 + (int)(Unit(bits, 30 + p) * 4);
            for (int s = 0; s < segments; s++)
            {
                int seedIndex = 100 + p * 16 + s;
                double length = 14 + Unit(bits, seedIndex) * 20;
                angle += (Unit(bits, seedIndex + 400) - 0.5) * 1.8;
                double bx = ax + Math.Cos(angle) * length, bz = az + Math.Sin(angle) * length;
                // 28900 is 170 squared. A passage ends before its first segment that would end
                // beyond MaxReach. If that is the first segment, the passage ends at the centre.
                if ((bx - x) * (bx - x) + (bz - z) * (bz - z) > 28900) break;
                _segments.Add(new Segment(ax, az, bx, bz, radius));
                ax = bx;
                az = bz;
                route.Add((ax, az));
            }

            splitEnds.Add((ax, az));
        }

        // The central dome has radius 5 to 8. One or two further domes of radius 4 to 7 sit at the
        // first passage ends.
        _domes.Add(new Round(x, z, 5 + Unit(bits, 50) * 3, 0));
        int extraDomes = 1 + (int)(Unit(bits, 51) * 2);
        for (int d = 0; d < extraDomes && d < splitEnds.Count; d++)
            _domes.Add(new Round(splitEnds[d].X, splitEnds[d].Z, 4 + Unit(bits, 52 + d) * 3, 0));

        int sinkGoal = 1 + (int)(Unit(bits, 60) * 3);
        // Route points are visited 7 apart (1 apart when the count is a multiple of 7) from a
        // random start, wrapping, until 1 to 3 sinkholes are placed.
        int offset = (int)(Unit(bits, 61) * route.Count);
        int stride = route.Count % 7 == 0 ? 1 : 7;
        for (int i = 0; i < route.Count && _sinkholes.Count < sinkGoal; i++)
        {
            (double pointX, double pointZ) = route[(offset + i * stride) % route.Count];
            int columnX = (int)Math.Floor(pointX), columnZ = (int)Math.Floor(pointZ);
            if (!dryLand(columnX, columnZ)) continue;
            // Sinkholes stay at least 12 apart, measured as |dx| + |dz|.
            if (_sinkholes.Exists(s => Math.Abs(s.X - pointX) + Math.Abs(s.Z - pointZ) < 12)) continue;
            // A sinkhole has radius 1.6 at the bed floor and widens to 3 to 5 at the surface.
            _sinkholes.Add(new Round(pointX, pointZ, 1.6, 3 + Unit(bits, 70 + i) * 2));
            _entrances.Add((columnX, columnZ));
        }

        // Half of the systems with a second dome get a shaft above it, provided its column passes
        // dryLand.
        if (_domes.Count > 1 && Unit(bits, 80) < 0.5)
        {
            Round dome = _domes[1];
            int columnX = (int)Math.Floor(dome.X), columnZ = (int)Math.Floor(dome.Z);
            if (dryLand(columnX, columnZ))
            {
                _shafts.Add(new Round(dome.X, dome.Z, 1.2 + Unit(bits, 81) * 0.7, 0));
                _entrances.Add((columnX, columnZ));
            }
        }

        double minX = x, maxX = x, minZ = z, maxZ = z;
        foreach ((double pointX, double pointZ) in route)
        {
            minX = Math.Min(minX, pointX);
            maxX = Math.Max(maxX, pointX);
            minZ = Math.Min(minZ, pointZ);
            maxZ = Math.Max(maxZ, pointZ);
        }

        // The 12-block pad exceeds every radius that reaches beyond a route point (domes at most
        // 8, connectors up to 6), so the bounds tests never clip a cut.
        _minX = (int)Math.Floor(minX) - 12;
        _maxX = (int)Math.Ceiling(maxX) + 12;
        _minZ = (int)Math.Floor(minZ) - 12;
        _maxZ = (int)Math.Ceiling(maxZ) + 12;
    }

    /// <summary>The column of the system's central dome.</summary>
    public int X { get; }
    public int Z { get; }

    /// <summary>Surface columns where a sinkhole or shaft opens.</summary>
    public IReadOnlyList<(int X, int Z)> Entrances => _entrances;

    /// <summary>Whether the system has at least one sinkhole.</summary>
    internal bool IsOpen => _sinkholes.Count > 0;

    internal int BedBottom => _bedBottom;

    /// <summary>The spring's position and strength, if the system has one.</summary>
    public (int X, int Y, int Z, int Strength)? Spring { get; internal set; }

    /// <summary>A point roughly every <paramref name="step"/> blocks along the passages (segment ends repeated).</summary>
    internal IEnumerable<(double X, double Z)> PassagePoints(double step)
    {
        // Both ends of each segment are yielded, so a shared end appears twice.
        foreach (Segment setpoint in _segments)
        {
            double dx = setpoint.Bx - setpoint.Ax, dz = setpoint.Bz - setpoint.Az;
            int count = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(dx * dx + dz * dz) / step));
            for (int i = 0; i <= count; i++)
                yield return (setpoint.Ax + dx * i / count, setpoint.Az + dz * i / count);
        }
    }

    /// <summary>Whether a column holds this system's own passages or dome rather than merely its footprint.</summary>
    public bool Covers(int x, int z)
    {
        if (!InBounds(x, z)) return false;
        double px = x + 0.5, pz = z + 0.5;
        // up 0 gives a dome its full radius, its widest footprint.
        return InPassage(px, pz) || InDome(px, pz, 0);
    }

    /// <summary>Whether a column is part of a sinkhole or shaft rather than the system's interior.</summary>
    public bool IsConnector(int x, int z)
    {
        if (!InBounds(x, z)) return false;
        double px = x + 0.5, pz = z + 0.5;
        // Sinkholes are tested at their surface radius and shafts at their radius, each widened by
        // one block.
        foreach (Round sinkhole in _sinkholes)
            if (Distance(px, pz, sinkhole.X, sinkhole.Z) <= sinkhole.Top + 1)
                return true;

        foreach (Round shaft in _shafts)
            if (Distance(px, pz, shaft.X, shaft.Z) <= shaft.Radius + 1)
                return true;

        return false;
    }

    internal bool InBounds(int x, int z) => x >= _minX && x <= _maxX && z >= _minZ && z <= _maxZ;

    /// <summary>Whether the system's bounds overlap the chunk with this origin.</summary>
    public bool MeetsChunk(int x, int z) => x + 16 > _minX && x <= _maxX && z + 16 > _minZ && z <= _maxZ;

    /// <summary>Whether a positioned block belongs to this system's cut.</summary>
    internal bool Cuts(int x, int y, int z, TerrainColumn column, BlockId generated)
    {
        if (!InBounds(x, z) || column.BasementTop == int.MinValue) return false;
        double px = x + 0.5, pz = z + 0.5;
        // up is the layer index of y, counted from one above the basement top like the bed layers.
        int up = y - column.BasementTop - 1;
        int floor = column.BasementTop + 1 + _bedBottom;

        // Passages and domes open within the bed's layers, in limestone or in loose ground above the stone.
        if ((generated == BlockId.Limestone || y > column.StoneTop && IsLoose(generated)) && up >= _bedBottom && up <= _bedTop)
        {
            if (up <= _passageTop && InPassage(px, pz)) return true;
            if (InDome(px, pz, up - _bedBottom)) return true;
        }

        // Sinkholes and shafts cut any block from the floor to the surface, not only limestone.
        if (y < floor || y > column.Surface) return false;
        foreach (Round sinkhole in _sinkholes)
        {
            // span runs from 0 at the floor to 1 at the surface, and the radius grows with its
            // square. For example, with floor 60, surface 70, y 65, radius 1.6 and top 4: span is
            // 0.5, so the radius is 1.6 + 2.4 × 0.25 = 2.2.
            double span = column.Surface > floor ? (double)(y - floor) / (column.Surface - floor) : 1;
            if (Distance(px, pz, sinkhole.X, sinkhole.Z) <= sinkhole.Radius + (sinkhole.Top - sinkhole.Radius) * span * span)
                return true;
        }

        foreach (Round shaft in _shafts)
            if (Distance(px, pz, shaft.X, shaft.Z) <= shaft.Radius)
                return true;

        return false;
    }

    /// <summary>The full range of block y cut at a column by any part of this system (empty when none).</summary>
    internal void Range(int x, int z, TerrainColumn column, out int low, out int high)
    {
        low = int.MaxValue;
        high = int.MinValue;
        if (!InBounds(x, z) || column.BasementTop == int.MinValue) return;
        int floor = column.BasementTop + 1 + _bedBottom;
        // Fill visits only this range, so it must contain every y that Cuts can accept.
        if (Covers(x, z))
        {
            low = floor;
            high = column.BasementTop + 1 + _bedTop;
        }

        if (IsConnector(x, z))
        {
            low = Math.Min(low, floor);
            high = Math.Max(high, column.Surface);
        }

        // Nothing above the surface is cut.
        high = Math.Min(high, column.Surface);
    }

    private bool InPassage(double px, double pz)
    {
        foreach (Segment segment in _segments)
        {
            double dx = segment.Bx - segment.Ax, dz = segment.Bz - segment.Az;
            double lengthSquared = dx * dx + dz * dz;
            // A zero-length segment is tested against its start point.
            double t = lengthSquared > 0
                ? Math.Max(0, Math.Min(1, ((px - segment.Ax) * dx + (pz - segment.Az) * dz) / lengthSquared))
                : 0;
            double cx = segment.Ax + dx * t - px, cz = segment.Az + dz * t - pz;
            if (cx * cx + cz * cz <= segment.Radius * segment.Radius) return true;
        }

        return false;
    }

    private bool InDome(double px, double pz, int up)
    {
        int layers = _bedTop - _bedBottom + 1;
        foreach (Round dome in _domes)
        {
            // Every dome narrows by 0.9 per layer above half the bed's thickness. For example,
            // with 6 layers and up 5, squeeze is 1.8, so a radius 7 dome cuts to 5.2.
            double squeeze = Math.Max(0, up - layers * 0.5) * 0.9;
            if (Distance(px, pz, dome.X, dome.Z) <= dome.Radius - squeeze) return true;
        }

        return false;
    }

    private static double Distance(double ax, double az, double bx, double bz)
        => Math.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));

    private static bool IsLoose(BlockId block) => block is BlockId.Dirt or BlockId.Gravel or BlockId.Sand or BlockId.Clay;

    /// <summary>
    /// This is draw number index from bits. The ranges given in this class assume values from 0 up
    /// to, but not including, 1.
    /// </summary>
    private static double Unit(ulong bits, int index) => DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(bits + unchecked((ulong)index) * 0x9E3779B97F4A7C15UL));

    private readonly struct Segment(double ax, double az, double bx, double bz, double radius)
    {
        public double Ax { get; } = ax;
        public double Az { get; } = az;
        public double Bx { get; } = bx;
        public double Bz { get; } = bz;
        public double Radius { get; } = radius;
    }

    private readonly struct Round(double x, double z, double radius, double top)
    {
        public double X { get; } = x;
        public double Z { get; } = z;
        public double Radius { get; } = radius;
        /// <summary>
        /// Top is a sinkhole's surface radius, and 0 for domes and shafts.
        /// </summary>
        public double Top { get; } = top;
    }
}
