/*
 * Block identifiers are stored in a byte, each with an explicit value, so reordering the members
 * keeps every number. Air is 0, which is also the type's default value.
 */
namespace VoxelGame.Core.World
{
    public enum BlockId : byte
    {
        Air = 0,
        /// <summary>
        /// No member holds 1, so casting the byte 1 gives a BlockId without a name.
        /// </summary>
        Dirt = 2,
        Stone = 3,
        Sand = 4,
        Bedrock = 5,
        Wood = 6,
        Leaves = 7,
        Glass = 8,
        TimberPanel = 9,
        BrickWall = 10,
        Chest = 11,
        Kiln = 12,
        CoalSeam = 13,
        MalachiteVein = 14,
        HematiteVein = 15,
        Tailings = 16,
        Slag = 17,
        Crusher = 18,
        Washer = 19,
        Well = 20,
        ShaftFurnace = 21,
        RefiningFurnace = 22,
        Limestone = 23,
        BlastFurnace = 24,
        FineryForge = 25,
        StoneStairs = 26,
        CokeOven = 27,
        DryingRack = 28,
        Torch = 29,
        BurntTorch = 30,
        Clay = 31,
        Sapling = 32,
        CementationFurnace = 33,
        MasonryBench = 34,
        StoneBlock = 35,
        LimestoneBlock = 36,
        LimestoneStairs = 37,
        StoneChippings = 38,
        Water = 39,
        Gravel = 40,
        Snow = 41,
        SnowLayer = 42,
        SpruceWood = 43,
        SpruceNeedles = 44,
        SpruceSapling = 45,
        /// <summary>
        /// No member holds 46 either; the values jump from 45 to 47 here.
        /// </summary>
        Sandstone = 47,
        Shale = 48,
        SandstoneBlock = 49,
        SandstoneStairs = 50,
        ShaleBlock = 51,
        ShaleStairs = 52,
        Gossan = 53,
        MalachiteBloom = 54,
        Peat = 55,
        Spring = 56,
        Smithy = 57,
        JoinerBench = 58,
        TarTorch = 59,
        Shaft = 60,
        AngleGear = 61,
        StampMill = 62,
        Sawmill = 63,
        WaterWheel = 64,
        SteamEngine = 65,
        CopperPipe = 66,
        Pump = 67,
        Tap = 68,
        /// <summary>
        /// At 69 this is the highest value, and a byte leaves room for values up to 255.
        /// </summary>
        ConstructionSite = 69
    }
}
