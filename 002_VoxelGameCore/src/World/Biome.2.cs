/*
 * Biomes are bytes numbered 0 to 18 in declaration order. Inserting a member shifts every later
 * value.
 */
namespace VoxelGame.Core.World
{
    public enum Biome : byte
    {
        Ocean,
        Beach,
        Cliff,
        Meadow,
        MixedForest,
        DeciduousForest,
        ConiferousForest,
        AlpineMeadow,
        Rock,
        Snow,
        Floodplain,
        Wetland,
        Desert,
        Steppe,
        Savanna,
        Tundra,
        TropicalForest,
        River,
        Lake
    }
}
