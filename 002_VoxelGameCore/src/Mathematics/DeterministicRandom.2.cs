namespace VoxelGame.Core.Mathematics;

/// <summary>
/// SplitMix64 drawn as a stream and as a function of position.
/// </summary>
public sealed class DeterministicRandom
{
    ulong _state;

    /// <summary>
    /// A stream of numbers from one seed. The same seed gives the same sequence.
    /// </summary>
    public DeterministicRandom(ulong seed)
    {
        _state = seed;
    }

    /// <summary>
    /// Negative seeds sign-extend: -1 becomes 0xFFFFFFFFFFFFFFFF, giving the same stream as a seed
    /// of ulong.MaxValue.
    /// </summary>
    public DeterministicRandom(int seed) : this((ulong)seed)
    {
    }

    /// <summary>
    /// The next 64 random bits in the stream.
    /// </summary>
    public ulong NextULong()
    {
        // The state advances by a fixed odd step and wraps modulo 2^64, so it visits every value
        // before repeating. The first number is Mix(seed + step), not Mix(seed).
        _state += 0x9E3779B97F4A7C15;
        return Mix(_state);
    }

    /// <summary>
    /// SplitMix64's output mixing as a function of one number. The same number
    /// always gives the same bits, so nothing has to remember them between calls.
    /// </summary>
    public static ulong Mix(ulong value)
    {
        ulong z = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// A number between 0 and 1 from 64 random bits, inclusive of 0 and exclusive to 1.
    /// </summary>
    public static double ToUnitDouble(ulong bits)
    {
        // Keeps the top 53 bits and divides by 2^53. Even ulong.MaxValue gives (2^53 − 1) / 2^53,
        // which is below 1.
        return (bits >> 11) * (1.0 / 9007199254740992.0);
    }

    /// <summary>
    /// The next number from the stream, between 0 and 1.
    /// </summary>
    public double NextDouble()
    {
        return ToUnitDouble(NextULong());
    }

    /// <summary>
    /// A number from the stream between 0 and maxExclusive. 0 when maxExclusive
    /// is 0 or less.
    /// </summary>
    public int NextInt(int maxExclusive)
    {
        // Returns without advancing the stream. A maxExclusive of 1 gives 0 but still advances it.
        if (maxExclusive <= 0)
        {
            return 0;
        }

        return (int)(NextULong() % (ulong)maxExclusive);
    }
}
