using VoxelGame.Core.Items;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

// What a block keeps behind its placement: contents, burn, progress, fuel.
// The tag says which sort of status a block holds.
public enum BlockStatusKind : byte
{
    /// <summary>
    /// None is 0, the default, so a block with no status reads as None.
    /// </summary>
    None,
    Torch,
    Sapling,
    Machine,
    Well,
    PowerPart,
    WaterWheel,
    Pipe,
    Site
}
