/*
 * Names six picker categories; All is first, so it is the enum's default.
 */
namespace VoxelGame.UI
{
    public enum PickerCategory
    {
        All,
        Nature,
        Building,
        Machines,
        Materials,
        Tools
    }
}
