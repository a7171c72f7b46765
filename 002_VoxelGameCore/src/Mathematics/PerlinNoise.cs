/*
 * Builds a 512-entry permutation from a seeded shuffle of 0..255. Sample hashes the four corners
 * of the unit cell around a point, takes each corner's gradient dot its offset, blends them with a
 * smoothed weight and maps the result to [0, 1].
 */
namespace VoxelGame.Core.Mathematics;

/// <summary>
/// 2D Perlin noise in [0, 1]; the permutation is drawn from the deterministic generator, so a
/// terrain depends only on its seed.
/// </summary>
public sealed class PerlinNoise
{
    /// <summary>
    /// The 256 values are stored twice, so p[left] + top + 1 (at most 511) needs no wrap.
    /// </summary>
    private readonly int[] _permutation = new int[512];

    public PerlinNoise(int seed)
    {
        var indices = new int[256];
        for (var i = 0; i < indices.Length; i++) indices[i] = i;
        var generator = new DeterministicRandom(seed);
        // Fisher–Yates shuffle: each slot swaps with one of the slots up to and including itself.
        for (var i = indices.Length - 1; i > 0; i--)
        {
            var other = generator.NextInt(i + 1);
            (indices[i], indices[other]) = (indices[other], indices[i]);
        }

        for (var i = 0; i < _permutation.Length; i++) _permutation[i] = indices[i & 0xff];
    }

    public double Sample(double x, double y)
    {
        var floorX = Math.Floor(x);
        var floorY = Math.Floor(y);
        // Masking repeats the noise every 256 units; for x = -0.5 the floor is -1, which masks to
        // 255.
        var left = (int)floorX & 0xff;
        var top = (int)floorY & 0xff;
        var u = x - floorX;
        var v = y - floorY;
        var fadeX = Fade(u);
        var fadeY = Fade(v);
        var p = _permutation;
        var a = p[left] + top;
        var b = p[left + 1] + top;
        var topValue = Lerp(Gradient(p[a], u, v), Gradient(p[b], u - 1.0, v), fadeX);
        var bottomValue = Lerp(Gradient(p[a + 1], u, v - 1.0), Gradient(p[b + 1], u - 1.0, v - 1.0), fadeX);
        // At a lattice point u = v = 0, so every weight and corner term is 0 and the result is
        // 0.5.
        return Math.Clamp(Lerp(topValue, bottomValue, fadeY) * 0.5 + 0.5, 0.0, 1.0);
    }

    /// <summary>
    /// 6t^5 - 15t^4 + 10t^3 has zero slope and curvature at 0 and 1.
    /// </summary>
    private static double Fade(double t) => t * t * t * (t * (t * 6.0 - 15.0) + 10.0);

    private static double Lerp(double from, double to, double t) => from + t * (to - from);

    /// <summary>
    /// The low three bits of the hash pick one of eight gradient directions.
    /// </summary>
    private static double Gradient(int hash, double x, double y) =>
        (hash & 7) switch
        {
            0 => x + y,
            1 => -x + y,
            2 => x - y,
            3 => -x - y,
            4 => x,
            5 => -x,
            6 => y,
            _ => -y
        };
}
