namespace VoxelGame.Reports {
    /// <summary>What a report is about.</summary>
    public enum ReportKind {
        /// <summary>Something broke.</summary>
        Bug,
        /// <summary>Something that is not broken could be better.</summary>
        Enhancement
    }
}
