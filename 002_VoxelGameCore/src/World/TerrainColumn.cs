namespace VoxelGame.Core.World
{
    /// <summary>
    /// What the generator decides about one horizontal position of the terrain: its surface,
    /// its layers, its region, and its water.
    /// </summary>
    public readonly struct TerrainColumn
    {
        /// <summary>No water on this column.</summary>
        public const int NoWater = int.MinValue;

        /// <summary>No buried rock top beneath the column.</summary>
        public const int NoBasement = int.MinValue;

        /// <summary>
        /// Marks fullWaterTop as not given. It is never stored, because the constructor replaces
        /// it.
        /// </summary>
        private const int FullToTheTop = int.MaxValue;

        /// <summary>Default land part of the top block, in units.</summary>
        private const int ThinUnits = 2;

        /// <summary>
        /// Optional arguments default to no water, no subsoil, no peat, no rock top and a top block
        /// of two land units.
        /// </summary>
        public TerrainColumn(int surface, int soilDepth, BlockId soil, int snowCap, bool snowLayer,
            Biome biome, int slope, double temperature,
            int waterLevel = NoWater, int subsoilDepth = 0, BlockId subsoil = BlockId.Air,
            int basementTop = NoBasement, int peatDepth = 0,
            int fullWaterTop = FullToTheTop, int topUnits = ThinUnits)
        {
            // An omitted fullWaterTop (int.MaxValue) takes waterLevel, so a dry column also gets
            // NoWater here. Passing int.MaxValue on purpose cannot be told apart from omitting it.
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
            WaterLevel = waterLevel;
            SubsoilDepth = subsoilDepth;
            Subsoil = subsoil;
        }

        /// <summary>Depth of the peat layer.</summary>
        public int PeatDepth { get; }

        /// <summary>Depth of the band under the soil.</summary>
        public int SubsoilDepth { get; }

        /// <summary>What the band under the soil is made of.</summary>
        public BlockId Subsoil { get; }

        /// <summary>Rock top beneath the column. <c>NoBasement</c> where the column has none.</summary>
        public int BasementTop { get; }

        /// <summary>A copy of the record with the rock top set.</summary>
        public TerrainColumn WithBasement(int basementTop) => new TerrainColumn(Surface, SoilDepth, Soil, SnowCap, SnowLayer,
            Biome, Slope, Temperature, WaterLevel, SubsoilDepth, Subsoil, basementTop, PeatDepth,
            FullWaterTop, TopUnits);

        /// <summary>
        /// The water level of the column, <c>NoWater</c> where it holds none.
        /// </summary>
        public int WaterLevel { get; }

        /// <summary>
        /// Top of the full water; <c>WaterLevel</c> unless given otherwise.
        /// </summary>
        public int FullWaterTop { get; }

        /// <summary>
        /// The part of the top block that is land, in units from its bottom.
        /// </summary>
        public int TopUnits { get; }

        /// <summary>True where the water level lies above the surface.</summary>
        public bool IsUnderWater => WaterLevel > Surface;

        /// <summary>Top of the stone: the surface less the deeper of the layers and the snow cap.</summary>
        public int StoneTop => Surface - (SoilDepth + PeatDepth + SubsoilDepth > SnowCap
            ? SoilDepth + PeatDepth + SubsoilDepth
            : SnowCap);

        /// <summary>The topmost block.</summary>
        public int Surface { get; }

        public int SoilDepth { get; }

        public BlockId Soil { get; }

        /// <summary>
        /// StoneTop uses the snow cap only where it is deeper than soil, peat and subsoil together.
        /// For example, surface 70 with soil 3, peat 1 and subsoil 2 (total 6) and snow cap 4 gives
        /// a stone top of 64. With a snow cap of 8 it would be 62.
        /// </summary>
        public int SnowCap { get; }

        /// <summary>True when the snow is a single layer.</summary>
        public bool SnowLayer { get; }

        public Biome Biome { get; }

        /// <summary>Slope of the surface.</summary>
        public int Slope { get; }

        /// <summary>Temperature of the column.</summary>
        public double Temperature { get; }
    }
}
