using System;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// What a block reads off the power network it stands on: the network's supply and
    /// its demand, and the work speed those lead to, from 0‰ up to 1000‰. A block no
    /// network reaches reads none (<see cref="InNetwork"/> false).
    /// </summary>
    public readonly struct PowerReading : IEquatable<PowerReading>
    {
        public PowerReading(int supplyWatts, int demandWatts, int speed)
        {
            // Only default(PowerReading) reads outside a network, with all values zero.
            InNetwork = true;
            SupplyWatts = Math.Max(0, supplyWatts);
            DemandWatts = Math.Max(0, demandWatts);
            // A speed of 1200 is stored as 1000, and -5 as 0.
            Speed = Math.Max(0, Math.Min(1000, speed));
        }

        /// Whether the block stands in a network at all - a read without one is none.
        public bool InNetwork { get; }

        /// What the network supplies (W), never negative.
        public int SupplyWatts { get; }

        /// What its consumers draw together (W), never negative.
        public int DemandWatts { get; }

        /// The work speed in per mille, capped to 0‰ to 1000‰.
        public int Speed { get; }

        /// <summary>
        /// All four fields take part, so a reading outside a network never equals one inside, even
        /// with the same numbers.
        /// </summary>
        public bool Equals(PowerReading other) =>
            InNetwork == other.InNetwork && SupplyWatts == other.SupplyWatts &&
            DemandWatts == other.DemandWatts && Speed == other.Speed;

        public override bool Equals(object obj) => obj is PowerReading other && Equals(other);

        public override int GetHashCode() =>
            HashCode.Combine(InNetwork, SupplyWatts, DemandWatts, Speed);
    }
}
