/*
 * Builds seeded two-dimensional Perlin noise. The constructor shuffles 0..255 and stores the
 * result twice in a 512-entry table. Sample hashes the four corners of a point's cell through that
 * table, gives each corner a gradient, and blends the four with faded weights. Values repeat every
 * 256 units on each axis.
 */
using System;

namespace VoxelGame.Core.Mathematics;

/// <summary>
/// Two-dimensional Perlin noise with a permutation table shuffled from a seed.
/// </summary>
public sealed class PerlinNoise
{
    /// <summary>
    /// The table is twice 256 long so that p[cellX] + cellY + 1, which can reach 511, needs no
    /// extra wrap.
    /// </summary>
    readonly int[] _permutation = new int[512];

    /// <summary>
    /// Noise shaped by this seed's permutation table. The same seed gives the same values.
    /// </summary>
    public PerlinNoise(int seed)
    {
        int[] shuffled = new int[256];
        for (int i = 0; i < shuffled.Length; i++)
        {
            shuffled[i] = i;
        }

        var random = new DeterministicRandom(seed);
        // Fisher–Yates shuffle from the top down, with each swap index in 0..i.
        for (int i = shuffled.Length - 1; i > 0; i--)
        {
            int swap = random.NextInt(i + 1);
            int value = shuffled[i];
            shuffled[i] = shuffled[swap];
            shuffled[swap] = value;
        }

        for (int i = 0; i < _permutation.Length; i++)
        {
            _permutation[i] = shuffled[i & 255];
        }
    }

    /// <summary>
    /// Smooth noise between 0 and 1 at a point in the plane.
    /// </summary>
    public double Sample(double x, double y)
    {
        double flooredX = Math.Floor(x);
        double flooredY = Math.Floor(y);
        // Masking also wraps negatives: x = -0.25 floors to -1, giving cellX 255 and localX 0.75.
        int cellX = (int)flooredX & 255;
        int cellY = (int)flooredY & 255;
        double localX = x - flooredX;
        double localY = y - flooredY;

        double weightX = Fade(localX);
        double weightY = Fade(localY);

        int[] p = _permutation;
        int aHash = p[cellX] + cellY;
        int bHash = p[cellX + 1] + cellY;

        double low = Lerp(
            Gradient(p[aHash], localX, localY),
            Gradient(p[bHash], localX - 1, localY),
            weightX);
        double high = Lerp(
            Gradient(p[aHash + 1], localX, localY - 1),
            Gradient(p[bHash + 1], localX - 1, localY - 1),
            weightX);

        // Shifted by half into 0..1, and the clamp cuts off any blend beyond ±1.
        return Math.Clamp(Lerp(low, high, weightY) * 0.5 + 0.5, 0.0, 1.0);
    }

    static double Fade(double t)
    {
        // 6t^5 - 15t^4 + 10t^3 gives 0 at t=0, 0.5 at t=0.5 and 1 at t=1, with zero slope at both
        // ends so neighbouring cells join smoothly.
        return t * t * t * (t * (t * 6 - 15) + 10);
    }

    static double Lerp(double from, double to, double t)
    {
        return from + t * (to - from);
    }

    static double Gradient(int hash, double x, double y)
    {
        // The low three hash bits pick one of eight gradients: four diagonal and four along an
        // axis.
        switch (hash & 7)
        {
            case 0:
                return x + y;
            case 1:
                return -x + y;
            case 2:
                return x - y;
            case 3:
                return -x - y;
            case 4:
                return x;
            case 5:
                return -x;
            case 6:
                return y;
            default:
                return -y;
        }
    }
}
