using System;
using System.Collections.Generic;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// The census of far water: the tiles asleep and awake, inside and outside the zones the water stays
/// awake in, and the counters of thaws and frozen flow. The model keeps no zones of its own, so every
/// tile counts as inside and nothing is frozen by distance.
/// </summary>
internal sealed partial class ColumnWater
{
    readonly List<(int X, int Z, int Area)> _zones = new List<(int, int, int)>();
    bool _frozen;

    /// <summary>Thaws counted by their cause.</summary>
    public readonly long[] Thaws = new long[6];

    /// <summary>Tiles frozen while their water was still moving.</summary>
    public long FrozenInMotion;

    /// <summary>Water the frozen links took, in units.</summary>
    public long FrozenTook;

    /// <summary>True while the zones cover everywhere, which they do while there are none.</summary>
    bool EverywhereZone => _zones.Count == 0;

    /// <summary>True once the tiles outside the zones have been frozen.</summary>
    public bool HasFrozen { get { return _frozen; } }

    public int ZoneCount { get { return _zones.Count; } }

    /// <summary>True when the tile lies in none of the zones, which it never does while the zones cover everywhere.</summary>
    public bool Outside(Tile tile)
    {
        if (EverywhereZone) return false;
        // The key packs tile x in its high 32 bits and z in its low 32. A zone is the square
        // within Area of its centre on both axes.
        int tx = (int)(tile.Key >> 32), tz = (int)(uint)tile.Key;
        foreach (var z in _zones)
            if (Math.Abs(tx - z.X) <= z.Area && Math.Abs(tz - z.Z) <= z.Area) return false;
        return true;
    }

    /// <summary>Counts the tiles asleep, awake inside the zones and awake outside them, and how far out the farthest awake one lies.</summary>
    public (int, int, int, int) FrozenCensus()
    {
        // farthest stays -1 when no awake tile is outside or there are no zones.
        int asleep = 0, inside = 0, outside = 0, farthest = -1;
        foreach (var tile in _tiles.Values)
        {
            if (!tile.Awake)
            {
                if (tile.SleptAt >= 0) asleep++;
            }
            else if (Outside(tile))
            {
                outside++;
                if (_zones.Count > 0) farthest = Math.Max(farthest, Beyond(tile));
            }
            else
            {
                inside++;
            }
        }
        return (asleep, inside, outside, farthest);
    }

    private int Beyond(Tile tile)
    {
        if (EverywhereZone) return 0;
        int tx = (int)(tile.Key >> 32), tz = (int)(uint)tile.Key;
        int least = int.MaxValue;
        foreach (var (zx, zz, zr) in _zones)
            least = Math.Min(least, Math.Max(0, Math.Max(Math.Abs(tx - zx), Math.Abs(tz - zz)) - zr));
        return least;
    }
}
