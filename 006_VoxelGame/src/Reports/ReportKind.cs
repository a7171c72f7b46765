namespace VoxelGame.Reports
{
    /// <summary>Which inbox a report belongs in.</summary>
    public enum ReportKind
    {
        /// <summary>
        /// Each report goes to exactly one inbox.
        /// </summary>
        Bug,
        Enhancement
    }
}
