/*
 * Tool kinds stored as bytes. None is 0, and ToolType's constructor rejects it.
 */
namespace VoxelGame.Core.Items
{
    public enum ToolKind : byte
    {
        None,
        Pickaxe,
        Axe,
        Shovel
    }
}
