namespace VoxelGame.Core.Simulation;

/// <summary>Distances between where the game shows a thing and where the simulation puts it.</summary>
internal static class RenderOffsets
{
    /// <summary>How far below the eyes a thrown item leaves the hand.</summary>
    public const float ThrownItemDrop = 0.425f;
}
