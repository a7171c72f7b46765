using System;

namespace VoxelGame.Core.World;

/// <summary>
/// Recipe for terrain generation: the seed and the world's vertical extent.
/// Two generators built from equal settings produce identical worlds.
/// </summary>
public sealed class TerrainSettings
{
    /// <summary>A <see cref="SeaLevel"/> value meaning the world has no sea.</summary>
    public const int NoSea = int.MinValue;

    /// <summary>A <see cref="FlatSurface"/> value that selects noise terrain.</summary>
    public const int NotFlat = int.MinValue;

    /// <summary>
    /// Backing fields so the setters can clamp. Both start at 1, which is the usual forest and ore
    /// pockets.
    /// </summary>
    private float _treeDensity = 1f;
    private float _oreDensity = 1f;

    /// <summary>The heights the world occupies, as a range.</summary>
    public HeightRange Heights => new(MinY, MaxY);

    /// <summary>
    /// The height the water surface settles at; water fills every cavity below it.
    /// <see cref="NoSea"/> means the world has no sea at all. Defaults to 0.
    /// </summary>
    public int SeaLevel { get; set; } = 0;

    /// <summary>True when the world has a sea to settle into.</summary>
    public bool HasSea => SeaLevel >= MinY && SeaLevel < MaxY;

    /// <summary>The world's base seed.</summary>
    public int Seed { get; set; } = 12345;

    /// <summary>
    /// Vertical extent of generated columns.
    /// </summary>
    public int MinY { get; set; } = -256;
    /// <summary>
    /// MaxY is exclusive: HasSea needs SeaLevel &lt; MaxY, and trees must keep their crown below
    /// it. The defaults span 512 heights.
    /// </summary>
    public int MaxY { get; set; } = 256;

    /// <summary>
    /// The single surface height of a flat world, or <see cref="NotFlat"/> when the world
    /// is noise terrain.
    /// </summary>
    public int FlatSurface { get; set; } = NotFlat;

    /// <summary>
    /// How many surface cells roll to grow a tree: 0 is none, 1 the usual forest. Values
    /// outside that range are clamped into it.
    /// </summary>
    public float TreeDensity
    {
        get => _treeDensity;
        set => _treeDensity = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>How many stone cells roll to carry an ore vein: 0 is none, 1 the usual
    /// pockets. Values outside that range are clamped into it.</summary>
    public float OreDensity
    {
        get => _oreDensity;
        set => _oreDensity = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// NotFlat is int.MinValue, so that height can never be a flat surface.
    /// </summary>
    public bool IsFlat => FlatSurface != NotFlat;

    /// <summary>
    /// Every field is a value type, so the memberwise copy shares no state with this instance.
    /// </summary>
    public TerrainSettings Clone() => (TerrainSettings)MemberwiseClone();

    /// <summary>
    /// A featureless world with its surface at <paramref name="surfaceY"/>, reaching up to
    /// <paramref name="maxY"/>, without trees, ores or sea.
    /// </summary>
    public static TerrainSettings Flat(int surfaceY, int seed = 0, int minY = 0, int maxY = 64)
        => new() { Seed = seed, MinY = minY, MaxY = maxY, FlatSurface = surfaceY,
                   TreeDensity = 0f, OreDensity = 0f, SeaLevel = NoSea };
}
