namespace VoxelGame.Core.Mathematics;

/// <summary>
/// Trigonometric and root maths whose results are the same on every runtime and architecture:
/// only +, -, *, / and Math.Round touch the values, and arguments are reduced to within a
/// quarter turn around zero first.
/// </summary>
public static class DeterministicMath
{
    private const double TwoPi = 6.283185307179586;
    private const double HalfPi = 1.5707963267948966;

    public static double Sin(double angle)
    {
        // Quadrant q means q quarter turns were taken away, so the result comes from sine or
        // cosine of the small remainder. For example, 2.0 gives q = 1 and a ≈ 0.429, and sin 2.0 =
        // cos 0.429 ≈ 0.909.
        var a = Reduce(angle, out var quadrant);
        return quadrant switch { 0 => SinNear(a), 1 => CosNear(a), 2 => -SinNear(a), _ => -CosNear(a) };
    }

    public static double Cos(double angle)
    {
        var a = Reduce(angle, out var quadrant);
        return quadrant switch { 0 => CosNear(a), 1 => -SinNear(a), 2 => -CosNear(a), _ => SinNear(a) };
    }

    /// <summary>Cube root by bit estimate and six Newton passes: only + - * / computed.</summary>
    public static double Cbrt(double value)
    {
        // Zero, NaN and the infinities come back as they are, so a negative zero keeps its sign.
        if (value == 0.0 || double.IsNaN(value) || double.IsInfinity(value)) return value;
        // The bit estimate works on a positive pattern, so the sign is taken off here and put back
        // at the end.
        var magitude = Math.Abs(value);
        var guess = BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(magitude) / 3 + 0x2a9f7893782da1ceL);
        // Each pass computes g = (2g + m / g²) / 3. A fixed count keeps the sequence of operations
        // the same on every machine.
        for (var i = 0; i < 6; i++) guess = (2.0 * guess + magitude / (guess * guess)) / 3.0;
        return value < 0.0 ? -guess : guess;
    }

    /// <summary>
    /// Takes away whole turns, then the nearest whole quarter turns; the quadrant tells how many
    /// quarter turns were taken away.
    /// </summary>
    private static double Reduce(double angle, out int quadrant)
    {
        // Whole turns go first, so the quarter-turn rounding sees a remainder within half a turn.
        // Math.Round rounds halves to even on every runtime.
        var turns = Math.Round(angle / TwoPi);
        var remainder = angle - turns * TwoPi;
        var quarters = Math.Round(remainder / HalfPi);
        var r = remainder - quarters * HalfPi;
        // The double modulo keeps the quadrant in 0..3 for negative counts, so -1 gives 3.
        quadrant = ((int)quarters % 4 + 4) % 4;
        return r;
    }

    /// <summary>The Taylor polynomial of sine up to the fifteenth order.</summary>
    private static double SinNear(double x)
    {
        // Reduce leaves |x| at most an eighth of a turn (about 0.785), and the polynomial is only
        // used there.
        var z = x * x;
        var r = -7.647163731819816E-13;
        r = r * z + 1.6059043836821613E-10;
        r = r * z - 2.505210838544172E-8;
        r = r * z + 2.7557319223985893E-6;
        r = r * z - 1.984126984126984E-4;
        r = r * z + 0.008333333333333333;
        r = r * z - 0.16666666666666666;
        // Horner form: x + x·z·r expands to x − x³/6 + x⁵/120 − …
        return x + x * z * r;
    }

    private static double CosNear(double x)
    {
        var z = x * x;
        var r = 4.779477332387385E-14;
        r = r * z - 1.1470745597729725E-11;
        r = r * z + 2.08767569878681E-9;
        r = r * z - 2.755731922398589E-7;
        r = r * z + 2.48015873015873E-5;
        r = r * z - 0.001388888888888889;
        r = r * z + 0.041666666666666664;
        r = r * z - 0.5;
        return 1.0 + z * r;
    }
}
