/*
 * Nineteen biomes stored in one byte, with Ocean at zero; the values run without gaps up to Lake
 * at 18.
 */
namespace VoxelGame.Core.World;

public enum Biome : byte
{
    Ocean = 0,
    Beach = 1,
    Cliff = 2,
    Meadow = 3,
    MixedForest = 4,
    DeciduousForest = 5,
    ConiferousForest = 6,
    AlpineMeadow = 7,
    Rock = 8,
    Snow = 9,
    Floodplain = 10,
    Wetland = 11,
    Desert = 12,
    Steppe = 13,
    Savanna = 14,
    Tundra = 15,
    TropicalForest = 16,
    River = 17,
    Lake = 18,
}
