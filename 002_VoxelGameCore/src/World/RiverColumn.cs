/*
 * A mutable struct holding one column's river data; every field is public, and default leaves each
 * number zero, each flag false and Feature at None.
 */
namespace VoxelGame.Core.World;

public struct RiverColumn
{
    public int Surface;
    public int Water;
    public int FullTo;
    public WaterFeature Feature;
    public float HalfWidth;
    public bool Plain;
    public bool Shore;
    public bool Raised;
    public byte TopUnits;
    public int Flow;
    public float WayX;
    public float WayZ;
    public bool Sea;
}
