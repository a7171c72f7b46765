namespace VoxelGame.Core.Items;

// What picking at a slot does.
public enum PickAction
{
    /// <summary>
    /// None is first, so a default PickAction does nothing.
    /// </summary>
    None,
    Select,
    Move,
    Take
}
