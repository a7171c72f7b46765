/*
 * Recipe categories are bytes numbered in declaration order, from Materials at 0.
 */
namespace VoxelGame.Core.Items
{
    public enum RecipeCategory : byte
    {
        Materials,
        Building,
        Tools
    }
}
