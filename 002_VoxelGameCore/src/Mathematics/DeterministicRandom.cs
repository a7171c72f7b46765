namespace VoxelGame.Core.Mathematics;

/// <summary>
/// SplitMix64, so that the same seed gives the same rolls on every platform.
/// </summary>
public sealed class DeterministicRandom
{
    private ulong _state;

    public DeterministicRandom(ulong seed) => _state = seed;

    /// <summary>
    /// A negative seed is cast bit for bit, so -1 starts from a state with every bit set.
    /// </summary>
    public DeterministicRandom(int seed) : this((ulong)seed)
    {
    }

    public ulong NextULong()
    {
        // The state only steps by a fixed amount and wraps on overflow; all scrambling is in Mix.
        // The n-th roll is therefore Mix(seed + n·step).
        _state += 0x9e3779b97f4a7c15UL;
        return Mix(_state);
    }

    /// <summary>
    /// The mixing step alone: a pure function of its input, so a roll can be made for any
    /// place by hashing the place instead of carrying generator state around.
    /// </summary>
    public static ulong Mix(ulong value)
    {
        var z = (value ^ value >> 30) * 0xbf58476d1ce4e5b9UL;
        z = (z ^ z >> 27) * 0x94d049bb133111ebUL;
        return z ^ z >> 31;
    }

    /// <summary>A value from the high bits of <paramref name="bits"/> in [0, 1).</summary>
    public static double ToUnitDouble(ulong bits) => (bits >> 11) * 1.1102230246251565E-16;

    public double NextDouble() => ToUnitDouble(NextULong());

    /// <summary>
    /// A bound of zero or less gives 0 without advancing the state.
    /// </summary>
    public int NextInt(int maxExclusive) => maxExclusive <= 0
        ? 0
        : (int)(NextULong() % (ulong)maxExclusive);
}
