namespace VoxelGame.World
{
    /// <summary>
    /// Symbol on a map pin.
    /// </summary>
    public enum MapIcon
    {
        /// <summary>Default symbol.</summary>
        Pin,
        /// <summary>
        /// Pin comes first as the default symbol. If these values are ever stored as numbers, add
        /// new ones at the end.
        /// </summary>
        Coal,
        Iron,
        Copper,
        Clay,
        Mine,
        House,
        Water
    }
}
