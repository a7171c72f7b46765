namespace VoxelGame.UI
{
    /// <summary>A tabbed surface the gamepad can move through.</summary>
    public interface IGamepadTabs
    {
        /// <summary>Moves by the given number of tabs.</summary>
        void StepTab(int step);
    }
}
