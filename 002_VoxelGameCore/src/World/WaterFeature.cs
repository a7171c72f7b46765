/*
 * Six water features stored in a byte; None is zero and so is the default.
 */
namespace VoxelGame.Core.World;

public enum WaterFeature : byte
{
    None = 0,
    Valley = 1,
    Bank = 2,
    River = 3,
    Lake = 4,
    Sill = 5,
}
