namespace VoxelGame.Core.World;

// What generation says about the water at one surface column.
public struct RiverColumn
{
    // The height of the ground, then the height the water reaches.
    public int Surface;
    /// <summary>
    /// Water is a whole-voxel height beside Surface. TopUnits gives a finer level in eighths, e.g.
    /// 12 is one and a half voxels.
    /// </summary>
    public int Water;

    // The level the column fills to.
    public int FullTo;

    // What kind of water the column holds.
    public WaterFeature Feature;

    // Half the river's width at this column, in voxels, fractional.
    public float HalfWidth;

    // Whether the column lies on the plain the channel cuts.
    public bool Plain;

    // Whether the column is on the shore.
    public bool Shore;

    // Whether the column's water is raised above the bed line.
    public bool Raised;

    // The upper water level of the column in eighths of a voxel; 0 where
    // there is none.
    public byte TopUnits;

    // The flow in eighths of a voxel; 0 where no water runs.
    public int Flow;

    // The way the water runs at this column.
    public float WayX;
    /// <summary>
    /// WayX and WayZ together give a direction on the horizontal plane. The struct does not keep
    /// them normalized.
    /// </summary>
    public float WayZ;
}
