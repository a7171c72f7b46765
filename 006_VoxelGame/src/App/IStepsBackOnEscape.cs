namespace VoxelGame.App
{
    /// <summary>
    /// An open window that answers Escape for the step it was showing.
    /// </summary>
    public interface IStepsBackOnEscape
    {
        /// <summary>Goes back one step and returns true; false when at the root and there is nothing open.</summary>
        bool StepBack();
    }
}
