/*
 * Deposit shapes are numbered in declaration order, from CoalBasin at 0.
 */
namespace VoxelGame.Core.World
{
    public enum DepositShape : byte
    {
        CoalBasin,
        IronBed,
        CopperDistrict,
        SmallCoal,
        SmallIron,
        SmallCopper
    }
}
