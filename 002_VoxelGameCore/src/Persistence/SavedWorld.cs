using System;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Persistence;

/// <summary>The world-level save record.</summary>
public sealed class SavedWorld
{
    /// <summary>
    /// Terrain is required. Tick defaults to 0, the mode to Survival, and the spawn to none yet chosen.
    /// </summary>
    public SavedWorld(TerrainSettings terrain, long tick = 0L, GameMode defaultMode = GameMode.Survival,
        (int X, int Z)? spawn = null)
    {
        Terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
        Tick = tick;
        DefaultMode = defaultMode;
        Spawn = spawn;
    }

    public TerrainSettings Terrain { get; }

    /// <summary>Server tick at save time.</summary>
    public long Tick { get; }

    public GameMode DefaultMode { get; }

    /// <summary>The world's spawn column, once one has been chosen.</summary>
    public (int X, int Z)? Spawn { get; }
}
