/*
 * Three spawn quality levels stored in a byte, from DryLand at zero to Full at two.
 */
namespace VoxelGame.Core.World;

public enum SpawnQuality : byte
{
    DryLand = 0,
    CoalAndIron = 1,
    Full = 2,
}
