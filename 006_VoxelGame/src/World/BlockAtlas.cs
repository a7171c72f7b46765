/*
 * Defines the six cube faces, numbered tile slots and visual patterns, plus an interface that
 * returns a UV rectangle for a block face from its block, an open-top flag, a join count and a
 * world position.
 */
using System.Security.Cryptography;
using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    public enum BlockFace
    {
        Top,
        Bottom,
        North,
        South,
        East,
        West
    }

    public enum BlockTile
    {
        Top,
        /// <summary>
        /// Top takes the default value 0, so the five tile slots run from 0 to 4 with no gaps.
        /// </summary>
        Side = 1,
        Bottom = 2,
        SurfaceTop = 3,
        SurfaceSide = 4
    }

    public enum BlockPattern
    {
        /// <summary>
        /// Patterns get implicit values from 0 in declaration order, so inserting or reordering
        /// entries renumbers every later entry.
        /// </summary>
        Noise,
        Soil,
        Stone,
        Sand,
        Bedrock,
        Wood,
        Leaves,
        Glass,
        Planks,
        Bricks,
        Chest,
        Kiln,
        Ore,
        Gravel,
        Slag,
        Crusher,
        Washer,
        Well,
        ShaftFurnace,
        RefiningFurnace,
        Limestone,
        BlastFurnace,
        FineryForge,
        CokeOven,
        DryingRack,
        Torch,
        BurntTorch,
        Clay,
        Sapling,
        CementationFurnace,
        DressedStone,
        MasonryBench,
        Chippings,
        Water,
        CoalSeam,
        MalachiteVein,
        HematiteVein,
        Pebbles,
        Snow,
        Granite,
        Sandstone,
        Shale,
        Gossan,
        MalachiteBloom,
        Peat,
        Spring,
        SpruceWood,
        SpruceNeedles,
        SpruceSapling
    }

    public interface IBlockUvProvider
    {
        Rect GetUvRect(BlockId block, BlockFace face, bool openTop, int joins, BlockPos position);
    }
}
