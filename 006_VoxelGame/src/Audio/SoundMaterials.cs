/*
 * Picks a block's sound material, with a few block ids mapped directly and the rest following the
 * catalog's tool kind for that block, falling back to Stone.
 */
using VoxelGame.Core.World;

namespace VoxelGame.Audio
{
    /// <summary>
    /// The sound material of a block: fixed for a few blocks, otherwise taken from the tool
    /// that mines it.
    /// </summary>
    public static class SoundMaterials
    {
        public static SoundMaterial Of(BlockCatalog blocks, BlockId block)
        {
            // The fixed ids are checked before the catalog, so these blocks ignore their tool, and
            // Sand, Gravel and Snow all share the Sand material.
            switch (block)
            {
                case BlockId.Leaves:
                    return SoundMaterial.Leaves;

                case BlockId.Glass:
                    return SoundMaterial.Glass;

                case BlockId.Sand:
                case BlockId.Gravel:
                case BlockId.Snow:
                    return SoundMaterial.Sand;

                default:
                    break;
            }

            // A null catalog or an unknown id skips the tool lookup and ends on Stone below, as
            // does any tool other than Axe or Shovel.
            if (blocks != null && blocks.TryGet(block, out BlockType type))
            {
                switch (type.Tool)
                {
                    case VoxelGame.Core.Items.ToolKind.Axe: return SoundMaterial.Wood;
                    case VoxelGame.Core.Items.ToolKind.Shovel: return SoundMaterial.Dirt;
                    default: return SoundMaterial.Stone;
                }
            }

            return SoundMaterial.Stone;
        }
    }
}
