namespace VoxelGame.App {
    /// <summary>An in-game panel with a stack of submenus.</summary>
    public interface IStepsBackOnEscape {
        /// <summary>Closes the current submenu and returns <see langword="true"/>. Otherwise does nothing and returns <see langword="false"/>.</summary>
        bool StepBack();
    }
}
