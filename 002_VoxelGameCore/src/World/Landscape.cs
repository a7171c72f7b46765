using System;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World
{
    /// <summary>
    /// The shape of the world: how far a place sits from the sea, how hilly it is, and where the mountains stand.
    /// </summary>
    internal sealed class Landscape
    {
        // How much land there is where.
        const double ContinentScale = 1.0 / 3600;

        // The coast winds: the continent is sampled through a warp.
        const double WarpScale = 1.0 / 900;
        /// <summary>
        /// The coast is pushed up to 420 blocks either way.
        /// </summary>
        const double WarpReach = 420;

        // Where the shore is.
        const double CoastLevel = -0.16;

        // The ground is flat to gently undulating in places and hilly in others.
        const double HillinessScale = 1.0 / 950;
        const double HillScale = 1.0 / 170;
        const double LowlandRelief = 3;
        const double HillRelief = 26;

        // The mountains stand in a warped belt, with ridges across it.
        const double BeltScale = 0.0002;
        const double BeltWarpScale = 1.0 / 1100;
        const double BeltWarpReach = 500;
        const double BeltWidth = 0.3;
        const double RidgeScale = 1.0 / 320;

        // The most a mountain adds to a column.
        const double MountainHeight = 265;

        readonly PerlinNoise _continent;
        readonly PerlinNoise _warpX;
        readonly PerlinNoise _warpZ;
        readonly PerlinNoise _hilliness;
        readonly PerlinNoise _hills;
        readonly PerlinNoise _belt, _beltWarp, _ridges, _strength;

        // Around the origin the ground is raised to land, and no mountains stand there.
        const double OriginLowland = 0.2;
        const double OriginLand = 700;
        const double OriginFade = 1500;

        // How much wider than the mountain belt the uplift reaches.
        const double UpliftWidth = 2.2;

        public Landscape(int seed)
        {
            _continent = new PerlinNoise(Salted(seed, 1));
            _warpX = new PerlinNoise(Salted(seed, 2));
            _warpZ = new PerlinNoise(Salted(seed, 3));
            _hilliness = new PerlinNoise(Salted(seed, 4));
            _hills = new PerlinNoise(Salted(seed, 5));
            _belt = new PerlinNoise(Salted(seed, 6));
            _beltWarp = new PerlinNoise(Salted(seed, 7));
            _ridges = new PerlinNoise(Salted(seed, 8));
            _strength = new PerlinNoise(Salted(seed, 9));
        }

        /// <summary>
        /// Each noise field gets its own salt, 1 to 9 here and 41 to 44 in Geology; a shared salt
        /// would give two fields the same noise. Seed 1 with salt 1 gives 1000003 + 7919 + 24301 =
        /// 1032223. Large seeds wrap.
        /// </summary>
        public static int Salted(int seed, int salt) => seed * 1000003 + salt * 7919 + 24301;

        /// <summary>
        /// How far a place sits from the sea: negative under water, positive on land, growing inland.
        /// </summary>
        public double Continentalness(double x, double z)
        {
            double wx = x + WarpReach * Signed(_warpX, x * WarpScale, z * WarpScale);
            double wz = z + WarpReach * Signed(_warpZ, x * WarpScale + 31.7, z * WarpScale + 11.3);
            // Subtracting the negative CoastLevel adds 0.16. The shore, where c is 0, therefore
            // lies where the scaled noise is -0.16.
            double c = Fbm(_continent, wx * ContinentScale, wz * ContinentScale, 4) * 1.9 - CoastLevel;

            // Near the origin the ground is raised to at least the lowland level, fading out with distance.
            if (c < OriginLowland)
            {
                // With the bounds reversed, near is 1 within 700 blocks of the origin and 0 beyond
                // 1500.
                double near = SmoothStep(OriginFade, OriginLand, Math.Sqrt(x * x + z * z));
                // Moves c toward 0.2 and never lowers it.
                c += (OriginLowland - c) * near;
            }
            return c;
        }

        /// <summary>How much of a column's relief applies: none under the sea, all of it a little way inland.</summary>
        public static double LandShare(double continentalness) => SmoothStep(0, 0.12, continentalness);

        /// <summary>
        /// Sea floor follows the profile alone. Land adds hills and mountains, both scaled by the
        /// land share so they fade in at the shore.
        /// </summary>
        public double Height(double x, double z)
        {
            double c = Continentalness(x, z);
            double h = Profile(c);

            double share = LandShare(c);
            if (share <= 0) return h;

            // All lowland below a noise of 0.35 and all hills above 0.75, giving relief from 3 to
            // 26.
            double hilliness = SmoothStep(0.35, 0.75, Unsigned(_hilliness, x * HillinessScale + 7.1, z * HillinessScale + 3.9));
            double relief = LowlandRelief + (HillRelief - LowlandRelief) * hilliness;
            h += share * relief * Fbm(_hills, x * HillScale, z * HillScale, 4);
            return h + share * Mountains(x, z);
        }

        /// <summary>
        /// How much the mountains add to a column: the belt's strength times its ridges.
        /// </summary>
        public double Mountains(double x, double z)
        {
            double b = Belt(x, z);
            if (b <= 0) return 0;

            double ridges = 0, norm = 0, amplitude = 1, reach = RidgeScale;
            for (int i = 0; i < 4; i++)
            {
                // Ridged noise: 1 - |n| peaks where the noise crosses zero, and squaring sharpens
                // the crests. Frequency rises 2.1 times per octave.
                double r = 1 - Math.Abs(Signed(_ridges, x * reach + i * 17.3, z * reach + i * 9.1));
                ridges += r * r * amplitude;
                norm += amplitude;
                amplitude *= 0.5;
                reach *= 2.1;
            }
            // The weights sum to 1.875, so ridges ends in 0 to 1.
            ridges /= norm;

            // Even the lowest ridges keep 15 percent. The most is 265, where belt and ridges are
            // both 1.
            return b * (0.15 + 0.85 * ridges) * MountainHeight;
        }

        double Belt(double x, double z, double width)
        {
            // Both warp axes use the same noise, at different offsets.
            double bx = x + BeltWarpReach * Signed(_beltWarp, x * BeltWarpScale, z * BeltWarpScale);
            double bz = z + BeltWarpReach * Signed(_beltWarp, x * BeltWarpScale + 57.3, z * BeltWarpScale + 21.9);
            // Reversed bounds give 1 on the belt's centre line, where the noise is zero, and 0
            // once |noise| * 1.6 reaches width. With width 0.3 that is at 0.1875; the uplift's
            // 0.66 reaches to 0.4125.
            double b = SmoothStep(width, 0, Math.Abs(Fbm(_belt, bx * BeltScale, bz * BeltScale, 2)) * 1.6);
            if (b <= 0) return 0;

            double strength = SmoothStep(0.42, 0.62, Unsigned(_strength, x / 1800 + 3.3, z / 1800 + 8.8));
            // No mountains near the origin.
            strength *= SmoothStep(OriginLand, OriginFade, Math.Sqrt(x * x + z * z));
            // Squaring b makes the belt fall off faster away from its centre line.
            return b * b * strength;
        }

        /// <summary>The swell of the ground under a mountain belt, below its ridges.</summary>
        public double MountainSwell(double x, double z) => Belt(x, z, BeltWidth) * MountainHeight * 0.55;

        double Belt(double x, double z) => Belt(x, z, BeltWidth);

        /// <summary>The uplift around a mountain belt, reaching wider than the belt itself.</summary>
        public double Uplift(double x, double z) => Belt(x, z, BeltWidth * UpliftWidth);

        /// <summary>Altitude as a function of distance from the sea, piecewise linear.</summary>
        public static double Profile(double continentalness)
        {
            // Values below -1 give -140 and values above 1 give 40. For example, c = 0.1 lies
            // between 0.05 and 0.2, so t is 1/3 and the height is 5 + 7/3, about 7.3.
            if (continentalness <= ProfileAt[0]) return ProfileHeight[0];
            for (int i = 1; i < ProfileAt.Length; i++)
            {
                if (continentalness <= ProfileAt[i])
                {
                    double t = (continentalness - ProfileAt[i - 1]) / (ProfileAt[i] - ProfileAt[i - 1]);
                    return ProfileHeight[i - 1] + t * (ProfileHeight[i] - ProfileHeight[i - 1]);
                }
            }
            return ProfileHeight[ProfileHeight.Length - 1];
        }

        /// <summary>Fractal noise in -1 to 1: each octave twice the frequency and half the weight of the last.</summary>
        public static double Fbm(PerlinNoise noise, double x, double z, int octaves)
        {
            // Each octave is offset so that octaves do not line up at the origin. Dividing by the
            // weights keeps the result in -1 to 1.
            double sum = 0, amplitude = 1, norm = 0;
            for (int i = 0; i < octaves; i++)
            {
                sum += Signed(noise, x + i * 19.7, z + i * 7.3) * amplitude;
                norm += amplitude;
                amplitude *= 0.5;
                x *= 2;
                z *= 2;
            }
            return sum / norm;
        }

        /// <summary>A noise sample stretched to -1 to 1.</summary>
        public static double Signed(PerlinNoise noise, double x, double z) => noise.Sample(x, z) * 2 - 1;

        /// <summary>A noise sample as it is, 0 to 1.</summary>
        public static double Unsigned(PerlinNoise noise, double x, double z) => noise.Sample(x, z);

        /// <summary>
        /// This also works with from above to, where the curve falls from 1 to 0. from and to must
        /// differ.
        /// </summary>
        public static double SmoothStep(double from, double to, double value)
        {
            double t = Math.Clamp((value - from) / (to - from), 0, 1);
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// ProfileAt must rise strictly and match ProfileHeight in length, because equal neighbours
        /// would divide by zero.
        /// </summary>
        static readonly double[] ProfileAt = { -1, -0.3, -0.16, -0.08, -0.03, 0, 0.05, 0.2, 0.45, 1 };
        static readonly double[] ProfileHeight = { -140, -115, -70, -26, -9, -1, 5, 12, 24, 40 };
    }
}
