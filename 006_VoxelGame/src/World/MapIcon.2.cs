namespace VoxelGame.World {
    /// <summary>The small symbol a marker is drawn with.</summary>
    public enum MapIcon {
        /// <summary>A round dot: somewhere you were.</summary>
        Pin,
        /// <summary>Coal.</summary>
        Coal,
        /// <summary>Iron.</summary>
        Iron,
        /// <summary>Copper.</summary>
        Copper,
        /// <summary>Clay.</summary>
        Clay,
        /// <summary>A mine.</summary>
        Mine,
        /// <summary>A house.</summary>
        House,
        /// <summary>Water.</summary>
        Water,
    }
}
