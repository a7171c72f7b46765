/*
 * Six deposit shapes stored in a byte: three plain ones first, then three named Small.
 */
namespace VoxelGame.Core.World;

public enum DepositShape : byte
{
    CoalBasin = 0,
    IronBed = 1,
    CopperDistrict = 2,
    SmallCoal = 3,
    SmallIron = 4,
    SmallCopper = 5,
}
