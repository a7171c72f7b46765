using System;

namespace VoxelGame.Core.World;

/// <summary>What shapes the land — saved with a world, separate from what it contains.</summary>
public sealed class TerrainSettings
{
    /// <summary>The current shape of generation; bumped when output changes for a seed.</summary>
    public const int CurrentGeneratorVersion = 1;

    /// <summary>Named so a sea level of zero is not mistaken for "none".</summary>
    public const int NoSea = int.MinValue;

    /// <summary>The generator version a world was made with.</summary>
    public int GeneratorVersion { get; set; } = CurrentGeneratorVersion;

    /// <summary>The levels a chunk column covers.</summary>
    public HeightRange Heights => new(MinY, MaxY);

    /// <summary>
    /// The same seed and settings always produce the same land.
    /// </summary>
    public int Seed { get; set; } = 12345;

    public int MinY { get; set; } = -256;

    public int MaxY { get; set; } = 256;

    /// <summary>
    /// Where the sea lies; <see cref="NoSea"/> or any level outside the world's
    /// heights means none.
    /// </summary>
    public int SeaLevel { get; set; }

    /// <summary>Whether the world has a sea at all.</summary>
    public bool HasSea => SeaLevel >= MinY && SeaLevel < MaxY;

    private float _treeDensity = 1.0f;

    /// <summary>How thick trees stand on land susceptible to them, 0 to 1.</summary>
    public float TreeDensity
    {
        get => _treeDensity;
        // Out-of-range values are clamped rather than rejected: 1.5 is stored as 1.
        set => _treeDensity = Math.Clamp(value, 0f, 1f);
    }

    private float _oreDensity = 1.0f;

    /// <summary>How thick the ore bodies sit, 0 to 1.</summary>
    public float OreDensity
    {
        get => _oreDensity;
        set => _oreDensity = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>The surface height of a flat world, or <see cref="NotFlat"/>.</summary>
    public int FlatSurface { get; set; } = NotFlat;

    /// <summary><see langword="true"/> when <see cref="FlatSurface"/> is overriding surface height.</summary>
    public bool IsFlat => FlatSurface > NotFlat;

    /// <summary>An unset <see cref="FlatSurface"/>.</summary>
    public const int NotFlat = int.MinValue;

    /// <summary>
    /// A shallow copy, which is independent here because every field is a value.
    /// </summary>
    public TerrainSettings Clone() => (TerrainSettings)MemberwiseClone();

    /// <summary>A flat world with no trees, no ores and no sea.</summary>
    public static TerrainSettings Flat(int surfaceY, int seed = 0, int minY = 0, int maxY = 64)
        => new()
        {
            Seed = seed,
            MinY = minY,
            MaxY = maxY,
            FlatSurface = surfaceY,
            TreeDensity = 0f,
            OreDensity = 0f,
            SeaLevel = NoSea,
        };
}
