/*
 * Four pick actions backed by int, with None at zero as the default.
 */
namespace VoxelGame.Core.Items;

public enum PickAction
{
    None = 0,
    Select = 1,
    Move = 2,
    Take = 3,
}
