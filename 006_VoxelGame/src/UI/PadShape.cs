/*
 * Lists gamepad control shapes: face, shoulder, trigger, stick, d-pad, view and menu.
 */
namespace VoxelGame.UI
{
    public enum PadShape
    {
        Face,
        Shoulder,
        Trigger,
        Stick,
        Dpad,
        View,
        Menu
    }
}
