namespace VoxelGame.UI {
    /// <summary>The tab of the inventory block picker, chosen by the row of buttons in the chrome.</summary>
    public enum PickerCategory {
        /// <summary>
        /// All comes first, so it is the default value of PickerCategory.
        /// </summary>
        All,
        Nature,
        Building,
        Machines,
        Materials,
        Tools,
    }
}
