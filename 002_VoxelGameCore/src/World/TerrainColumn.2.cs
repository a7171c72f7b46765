namespace VoxelGame.Core.World;
/// <summary>
/// What grows in a column of the world, decided once from its height and climate: what the land is made of at the top,
/// how deep the soil runs, what the air holds above it, and, for the ground under it, how steep and how warm it lies.
/// </summary>
public readonly struct TerrainColumn
{
    /// <summary>The <see cref="WaterLevel"/> of a column that has no water.</summary>
    public const int NoWater = int.MinValue;

    /// <summary>The <see cref="BasementTop"/> of a column that has no rock basement under it.</summary>
    public const int NoBasement = int.MinValue;

    // Stands for a full water top the caller left out: the water is then full right up to its level.
    private const int FullToTheTop = int.MaxValue;

    /// <summary>
    /// The thickness above FullWaterTop that a column gets when the caller names none. With
    /// fullWaterTop also left out, FullWaterTop equals WaterLevel, and only water above
    /// FullWaterTop is thin, so a column built with both defaults never shows these units.
    /// </summary>
    private const int ThinUnits = 2;

    /// <summary>A column with the given ground, climate and water.</summary>
    public TerrainColumn(int surface, int soilDepth, BlockId soil, int snowCap, bool snowLayer, Biome biome, int slope, double temperature,
        int waterLevel = NoWater, int subsoilDepth = 0, BlockId subsoil = BlockId.Air, int basementTop = NoBasement,
        int peatDepth = 0, int fullWaterTop = FullToTheTop, int topUnits = ThinUnits)
    {
        // Left out, the water is full all the way up to its level.
        FullWaterTop = fullWaterTop == FullToTheTop ? waterLevel : fullWaterTop;
        TopUnits = topUnits;
        PeatDepth = peatDepth;
        BasementTop = basementTop;
        Surface = surface;
        SoilDepth = soilDepth;
        Soil = soil;
        SnowCap = snowCap;
        SnowLayer = snowLayer;
        Biome = biome;
        Slope = slope;
        Temperature = temperature;
        // NoWater and the int.MinValue the generator passes as the sea level of a world without a
        // sea are the same value, so IsUnderWater is false for every surface there.
        WaterLevel = waterLevel;
        SubsoilDepth = subsoilDepth;
        Subsoil = subsoil;
    }

    /// <summary>How many blocks of peat lie between the topsoil and the subsoil.</summary>
    public int PeatDepth { get; }

    /// <summary>How many blocks of subsoil lie between the topsoil or the peat and the rock.</summary>
    public int SubsoilDepth { get; }

    /// <summary>What the subsoil is made of: clay under a wetland or a flood plain.</summary>
    public BlockId Subsoil { get; }

    /// <summary>The top of the rock basement under this column, or <see cref="NoBasement"/> where it has none.</summary>
    public int BasementTop { get; }

    /// <summary>This column with its basement top set to <paramref name="basementTop"/>.</summary>
    public TerrainColumn WithBasement(int basementTop)
    {
        // Every field has to be passed on in the constructor's order. One left out falls back to
        // its default, so a dropped fullWaterTop would make thin-topped water full to its level,
        // and a dropped topUnits would reset it to ThinUnits.
        return new TerrainColumn(Surface, SoilDepth, Soil, SnowCap, SnowLayer, Biome, Slope, Temperature, WaterLevel,
            SubsoilDepth, Subsoil, basementTop, PeatDepth, FullWaterTop, TopUnits);
    }

    /// <summary>How high the water stands above this column, or <see cref="NoWater"/> if it has none.</summary>
    public int WaterLevel { get; }

    /// <summary>How high the water is full; above it, up to <see cref="WaterLevel"/>, it stands only <see cref="TopUnits"/> high.</summary>
    public int FullWaterTop { get; }

    /// <summary>How high the water above <see cref="FullWaterTop"/> stands, in the units a block shape reads.</summary>
    public int TopUnits { get; }

    /// <summary>Whether the water stands above this column's surface.</summary>
    public bool IsUnderWater => WaterLevel > Surface;

    /// <summary>The height, in blocks, of the ground at this column.</summary>
    public int Surface { get; }

    /// <summary>How many blocks, the surface included, are the topsoil rather than what lies under it.</summary>
    public int SoilDepth { get; }

    /// <summary>What the top of the column is made of, below any snow.</summary>
    public BlockId Soil { get; }

    /// <summary>How many blocks of snow lie at the top of the column, zero where there is none.</summary>
    public int SnowCap { get; }

    /// <summary>Whether a thin layer of snow lies on the ground above the column.</summary>
    public bool SnowLayer { get; }

    /// <summary>The biome of this column.</summary>
    public Biome Biome { get; }

    /// <summary>The most, in blocks, that the ground of a neighbouring column stands above or below this one.</summary>
    public int Slope { get; }

    /// <summary>How warm it is at this column, in degrees.</summary>
    public double Temperature { get; }

    /// <summary>The height, in blocks, of the highest block of rock under the snow, soil, peat and subsoil.</summary>
    public int StoneTop => Surface - (SoilDepth + PeatDepth + SubsoilDepth > SnowCap ? SoilDepth + PeatDepth + SubsoilDepth : SnowCap); // SubsoilDepth is zero everywhere a subsoil is not laid, so adding it is never a wrong stone top.
}
