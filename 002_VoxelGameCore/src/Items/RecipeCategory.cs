/*
 * Three recipe categories stored in a byte, with Materials at zero as the default.
 */
namespace VoxelGame.Core.Items;

public enum RecipeCategory : byte
{
    Materials = 0,
    Building = 1,
    Tools = 2,
}
