namespace VoxelGame.App {
    /// <summary>An in-game panel that closes again, by itself or with Escape.</summary>
    public interface IModalWindow {
        /// <summary>
        /// True while the panel shows. After Close it should read false.
        /// </summary>
        bool IsOpen { get; }
        void Close();
    }
}
