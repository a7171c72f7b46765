namespace VoxelGame.Core.World;

/// <summary>
/// Where a world's original machines stand, how suitable the ground around it is, and where the
/// coal, iron, copper and clay found for it are; those not found are left at their default.
/// </summary>
public readonly struct SpawnSite
{
    /// <summary>
    /// A resource not found is left at (0, 0), the same as one found at the origin; Quality says
    /// which are set: Poor sets none, Mediocre only Coal and Iron.
    /// </summary>
    internal SpawnSite(int x, int z, SpawnQuality quality, (int X, int Z) coal, (int X, int Z) iron,
        (int X, int Z) copper, (int X, int Z) clay)
    {
        X = x;
        Z = z;
        Quality = quality;
        Coal = coal;
        Iron = iron;
        Copper = copper;
        Clay = clay;
    }

    public int X { get; }
    public int Z { get; }
    public SpawnQuality Quality { get; }
    public (int X, int Z) Coal { get; }
    public (int X, int Z) Iron { get; }
    public (int X, int Z) Copper { get; }
    public (int X, int Z) Clay { get; }
}
