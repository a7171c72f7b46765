/*
 * Tool kinds stored in a byte; the ToolType constructor rejects None, so every tool uses 1 to 3.
 */
namespace VoxelGame.Core.Items;

public enum ToolKind : byte
{
    None = 0,
    Pickaxe = 1,
    Axe = 2,
    Shovel = 3,
}
