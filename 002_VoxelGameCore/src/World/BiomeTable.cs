namespace VoxelGame.Core.World;

/// <summary>
/// The biome rules: which biome a climate produces, which biomes exist in the game, which biome
/// stands nearest to another, and how densely trees grow in each.
/// </summary>
public static class BiomeTable
{
    /// <summary>Below this temperature the land is snow.</summary>
    public const double SnowLine = -2d;

    /// <summary>Below this temperature, and above the snow line, the land is treeless highland.</summary>
    public const double TreeLine = 2d;

    /// <summary>Below this temperature, and above the tree line, the land is coniferous forest.</summary>
    public const double ConiferLine = 6d;

    /// <summary>
    /// Chooses the biome for a climate from its temperature and humidity.
    /// </summary>
    public static Biome Predict(double temperature, double humidity)
    {
        // Temperature bands are tested coldest first, so each later test may assume every colder
        // one failed. Every bound is exclusive, so a temperature of exactly -2 falls into the
        // tundra band, not snow.
        if (temperature < SnowLine)
            return Biome.Snow;

        if (temperature < TreeLine)
            return humidity < 0.3 ? Biome.Tundra : Biome.AlpineMeadow;

        if (temperature < ConiferLine)
            return Biome.ConiferousForest;

        // Temperatures from 6 up to but not including 18 skip this block and take the temperate
        // humidity split below.
        if (temperature >= 18d)
        {
            if (humidity < 0.25)
                return Biome.Desert;
            if (humidity < 0.6)
                return Biome.Savanna;
            return Biome.TropicalForest;
        }

        // At temperature 10, humidity 0.2 gives meadow, and humidity of exactly 0.32 gives mixed
        // forest.
        if (humidity < 0.15)
            return Biome.Steppe;
        if (humidity < 0.32)
            return Biome.Meadow;
        if (humidity < 0.6)
            return Biome.MixedForest;
        return Biome.DeciduousForest;
    }

    /// <summary>
    /// Whether a biome appears in the game: the land biomes, rivers and lakes.
    /// </summary>
    public static bool IsInGame(Biome biome)
        => (byte)biome <= 11 || biome == Biome.River || biome == Biome.Lake;

    /// <summary>
    /// The biome that stands in for another: arid and savanna land becomes meadow, tropical forest
    /// becomes deciduous forest, tundra becomes alpine meadow, and every other biome stands for itself.
    /// </summary>
    public static Biome Nearest(Biome biome)
    {
        // Every target of this mapping maps to itself, so applying it twice gives the same biome
        // as applying it once.
        switch (biome)
        {
            case Biome.Desert:
            case Biome.Steppe:
            case Biome.Savanna:
                return Biome.Meadow;
            case Biome.TropicalForest:
                return Biome.DeciduousForest;
            case Biome.Tundra:
                return Biome.AlpineMeadow;
            default:
                return biome;
        }
    }

    /// <summary>
    /// The chance, from 0 to 1, that a tree grows in this biome; zero where no trees grow.
    /// </summary>
    public static double TreeChance(Biome biome)
    {
        // Any biome not listed here, including snow, tundra and every hot biome, grows no trees.
        switch (biome)
        {
            case Biome.DeciduousForest:
                return 0.8;
            case Biome.MixedForest:
                return 0.65;
            case Biome.ConiferousForest:
                return 0.7;
            case Biome.Meadow:
                return 0.08;
            case Biome.Floodplain:
                return 0.15;
            case Biome.Wetland:
                return 0.05;
            default:
                return 0d;
        }
    }

    /// <summary>Whether the biome is the coniferous forest.</summary>
    public static bool IsConiferous(Biome biome) => biome == Biome.ConiferousForest;
}
