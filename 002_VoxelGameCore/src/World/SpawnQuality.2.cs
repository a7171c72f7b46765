/*
 * Spawn qualities are bytes in declaration order, from DryLand at 0.
 */
namespace VoxelGame.Core.World
{
    public enum SpawnQuality : byte
    {
        DryLand,
        CoalAndIron,
        Full
    }
}
