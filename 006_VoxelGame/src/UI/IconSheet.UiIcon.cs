namespace VoxelGame.UI {
    /// <summary>The symbol a UI button shows.</summary>
    public enum UiIcon {
        /// <summary>No symbol.</summary>
        None,
        /// <summary>A play triangle.</summary>
        Play,
        /// <summary>Two linked nodes.</summary>
        Network,
        /// <summary>The power symbol.</summary>
        Power,
        /// <summary>A plus sign.</summary>
        Plus,
        /// <summary>A back arrow.</summary>
        Back,
        /// <summary>A waste bin.</summary>
        Trash,
        /// <summary>A house.</summary>
        Home,
        /// <summary>A pickaxe.</summary>
        Pickaxe,
        /// <summary>The blocks item.</summary>
        Blocks,
        /// <summary>A heart.</summary>
        Heart,
        /// <summary>A bug.</summary>
        Bug,
        /// <summary>A light bulb.</summary>
        Idea,
        /// <summary>A paper plane.</summary>
        Send,
        /// <summary>A flame.</summary>
        Flame,
        /// <summary>A gear.</summary>
        Settings,
        /// <summary>A tag.</summary>
        Rename,
        /// <summary>A gear, for a panel of options.</summary>
        Gear
    }
}
