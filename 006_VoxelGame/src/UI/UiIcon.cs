namespace VoxelGame.UI
{
    /// <summary>
    /// Icons for the menus' buttons and links.
    /// </summary>
    public enum UiIcon
    {
        /// <summary>
        /// None marks a button or link with no icon.
        /// </summary>
        None,
        Play,
        Network,
        Power,
        /// <summary>New entry, page header.</summary>
        Plus,
        /// <summary>Back crumb and back buttons.</summary>
        Back,
        /// <summary>World delete.</summary>
        Trash,
        /// <summary>World page: back to the title.</summary>
        Home,
        /// <summary>Buttons that lead into gameplay.</summary>
        Pickaxe,
        Blocks,
        Heart,
        Bug,
        Idea,
        Send,
        Flame,
        Settings,
        Rename,
        /// <summary>Technology palette button.</summary>
        Gear
    }
}
