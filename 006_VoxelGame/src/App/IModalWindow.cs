namespace VoxelGame.App
{
    /// <summary>
    /// A page showing on top of the scene it was opened over: the inventory and
    /// technology windows, the pause menu.
    /// </summary>
    public interface IModalWindow
    {
        /// <summary>True while the window is showing.</summary>
        bool IsOpen { get; }

        /// <summary>Closes it.</summary>
        void Close();
    }
}
