using VoxelGame.Core.World;

namespace VoxelGame.Looks
{
    /// <summary>
    /// How a cube block's texture is drawn.
    /// </summary>
    public enum BlockPattern { Noise, Soil, Stone, Sand, Bedrock, Wood, Leaves, Glass, Planks, Bricks, Chest, Kiln, Ore, Gravel, Slag, Crusher, Washer, Well, ShaftFurnace, RefiningFurnace, Limestone, BlastFurnace, FineryForge, CokeOven, DryingRack, Torch, BurntTorch, Clay, Sapling, CementationFurnace, DressedStone, MasonryBench, Chippings, Water, CoalSeam, MalachiteVein, HematiteVein, Pebbles, Snow, Granite, Sandstone, Shale, Gossan, MalachiteBloom, Peat, Spring, SpruceWood, SpruceNeedles, SpruceSapling, Smithy, JoinerBench, TarTorch, Shaft, AngleGear, StampMill, Sawmill, WaterWheel, SteamEngine, CopperPipe, Pump, Tap, Scaffolding }

    /// <summary>
    /// How an item is posed in a hand or laid as a pickup.
    /// </summary>
    public enum ItemHold { Lying, Tool }
}
