namespace VoxelGame.Core.World;

// What kind of water a surface column holds.
public enum WaterFeature : byte
{
    /// <summary>
    /// None is 0, the default: a column with no water feature.
    /// </summary>
    None,
    Valley,
    Bank,
    River,
    Lake,
    Sill
}
