using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.Looks
{
    /// <summary>Which face a tile is being drawn onto.</summary>
    public enum BlockFace { Top, Bottom, North, South, East, West }

    /// <summary>The five textures a block's faces are cut from.</summary>
    public enum BlockTile { Top, Side, Bottom, SurfaceTop, SurfaceSide }

    /// <summary>Which pattern each block face is drawn from.</summary>
    public enum BlockPattern
    {
        /// <summary>
        /// Values follow declaration order, so inserting a name shifts every later one. Append new
        /// names if the numbers are kept or used as indices.
        /// </summary>
        Noise, Soil, Stone, Sand, Bedrock, Wood, Leaves, Glass, Planks, Bricks,
        Chest, Kiln, Ore, Gravel, Slag, Crusher, Washer, Well, ShaftFurnace, RefiningFurnace,
        Limestone, BlastFurnace, FineryForge, CokeOven, DryingRack, Torch, BurntTorch, Clay,
        Sapling, CementationFurnace, DressedStone, MasonryBench, Chippings, Water,
        CoalSeam, MalachiteVein, HematiteVein, Pebbles, Snow,
        Granite, Sandstone, Shale, Gossan, MalachiteBloom, Peat, Spring,
        SpruceWood, SpruceNeedles, SpruceSapling, Smithy, JoinerBench,
        TarTorch,
        Shaft, AngleGear, StampMill, Sawmill, WaterWheel, SteamEngine,
        CopperPipe, Pump, Tap, Scaffolding, PostTube, DispatchStation,
        IronGirder, PuddlingFurnace, RollingMill, MixingTrough,
        LimeKiln, Concrete
    }

    /// <summary>Gives the texture rectangle for a face of a block.</summary>
    public interface IBlockUvProvider
    {
        Rect GetUvRect(BlockId block, BlockFace face, bool openTop, int joins, BlockPos position);
    }

    /// <summary>
    /// None = 0 is also what a default or zero-filled field holds.
    /// </summary>
    public enum GroupLevel : byte { None = 0, Speed = 1, Lacking = 2 }

    /// <summary>
    /// Which of a machine's states its group is drawn in: always, while
    /// the machine is on, or while it is off.
    /// </summary>
    public enum GroupShown : byte { Always = 0, WhileOn = 1, WhileOff = 2 }

    /// <summary>
    /// This one is int-backed, unlike its neighbours. Lying = 0 is the default.
    /// </summary>
    public enum ItemHold : int { Lying = 0, Tool = 1 }

    /// <summary>
    /// Values run from Swing = 0 to Turn = 6, in declaration order.
    /// </summary>
    public enum PartMotion : byte
    {
        Swing, Slide, Flow, Rock, Stretch, Glow, Turn
    }

    public enum StrokeCurve : byte
    {
        /// <summary>
        /// Lift = 0 is the default, and Crank = 1.
        /// </summary>
        Lift,

        Crank
    }

    /// <summary>
    /// Byte-backed, so it can hold at most 256 names. Values follow order, from Oak = 0 to Depth =
    /// 57.
    /// </summary>
    public enum PartMaterial : byte
    {
        Oak, OakDark, Granite, Iron, Ore, Crushings, Copper, Water,
        Tailings, Concentrate, Firebrick, Clay, Leather, Glow, Brick,
        CopperIngot, RawCopper, Masonry, Sand, PigIron, Slag,
        Coal, FirebrickLightSoot, Coke, BrickLightSoot,
        Sandstone, Bar, Bloom, Steel, Plate, Limestone, Cement, CastIron,
        Brass, BoilerPlate, RoughStone, DressedStone, Chippings, Beam, Panel,
        Shavings, RawBrick, FiredBrick, Glass, Mortar, Lime,
        Log, Bark, Sawdust, FreshLeaves, WiltingLeaves, DryLitter, Wicker,
        Strainer, CurbStone, Shingle,
        Rope,
        Depth
    }
}
