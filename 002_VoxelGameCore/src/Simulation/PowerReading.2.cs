using System;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// The electrical state at a block: what its network supplies and asks for, and how fast it runs,
/// from 0 to 1000. The default is a block in no network.
/// </summary>
public readonly struct PowerReading : IEquatable<PowerReading>
{
    public PowerReading(int supplyWatts, int demandWatts, int speed)
    {
        // Only this constructor sets InNetwork. The default value has it false and every number at
        // zero.
        InNetwork = true;
        SupplyWatts = Math.Max(0, supplyWatts);
        DemandWatts = Math.Max(0, demandWatts);
        // Clamped into 0 to 1000, e.g. 1500 gives 1000 and -5 gives 0. Negative watts become 0.
        Speed = Math.Max(0, Math.Min(1000, speed));
    }

    public bool InNetwork { get; }
    public int SupplyWatts { get; }
    public int DemandWatts { get; }
    public int Speed { get; }

    /// <summary>
    /// InNetwork is compared too, so the default differs from a network reading of (0, 0, 0).
    /// </summary>
    public bool Equals(PowerReading other) =>
        InNetwork == other.InNetwork && SupplyWatts == other.SupplyWatts
        && DemandWatts == other.DemandWatts && Speed == other.Speed;

    public override bool Equals(object? obj) => obj is PowerReading other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(InNetwork, SupplyWatts, DemandWatts, Speed);
}
