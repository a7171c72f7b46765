/*
 * Two tree kinds stored in a byte; Broadleaf is zero and so is the default.
 */
namespace VoxelGame.Core.World;

public enum TreeKind : byte
{
    Broadleaf = 0,
    Spruce = 1,
}
