using System;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World
{
    /// <summary>
    /// How warm and how wet a place is: broad bands of warmth that cool with height, and a rainfall
    /// that falls away inland and in the lee of the mountain belts.
    /// </summary>
    internal sealed class Climate
    {
        // Warmth varies over a few thousand blocks, from MeanTemperature - Spread to + Spread.
        const double TemperatureScale = 1.0 / 2400;
        const double MeanTemperature = 12;
        const double TemperatureSpread = 14;

        /// <summary>Degrees lost per block above the sea.</summary>
        const double LapseRate = 0.1;

        const double HumidityScale = 1.0 / 1300;

        /// <summary>How much drier the land is far inland, and under a mountain belt's uplift.</summary>
        const double InlandDrying = 0.35;
        const double UpliftDrying = 0.25;

        readonly Landscape _landscape;
        readonly PerlinNoise _warmth;
        readonly PerlinNoise _rain;

        public Climate(Landscape landscape, int seed)
        {
            _landscape = landscape;
            _warmth = new PerlinNoise(Landscape.Salted(seed, 21));
            _rain = new PerlinNoise(Landscape.Salted(seed, 22));
        }

        /// <summary>The temperature in degrees at a column whose ground stands at <paramref name="surface"/>.</summary>
        public double Temperature(int x, int z, int surface)
        {
            double band = Landscape.Fbm(_warmth, x * TemperatureScale, z * TemperatureScale, 3);
            return MeanTemperature + TemperatureSpread * band - LapseRate * Math.Max(0, surface);
        }

        /// <summary>The humidity, 0 to 1, of a column at the given distance from the sea.</summary>
        public double Humidity(int x, int z, double continentalness)
        {
            double rain = Landscape.Unsigned(_rain, x * HumidityScale + 5.3, z * HumidityScale + 2.7);
            double inland = Landscape.SmoothStep(0, 0.6, continentalness);
            double humidity = rain - InlandDrying * inland - UpliftDrying * _landscape.Uplift(x, z) + 0.2;
            return Math.Clamp(humidity, 0, 1);
        }
    }
}
