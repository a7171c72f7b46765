/*
 * Works out the rock under each column in two layers. BasementTop sums sea level, the landscape's
 * seabed depth, noisy sediment cover, lift under mountain uplift, folds and a small wobble to get
 * the highest stone. Above that height, the rock comes from a sedimentary bed sequence that the
 * constructor builds once from the salted seed. That sequence repeats every SequenceHeight blocks,
 * and RockAt and BedAt both find a bed by binary search over its cumulative tops.
 */
using System;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World
{
    /// <summary>
    /// The rock below the ground: a stone basement, lifted under the mountains and folded, with a repeating
    /// sequence of sedimentary beds over it.
    /// </summary>
    internal sealed class Geology
    {
        public const double FoldHeight = 30;
        /// <summary>
        /// The period of the bed sequence: heights above the basement are taken modulo this value.
        /// </summary>
        public const int SequenceHeight = 640;

        const double CoverMin = 55;
        const double CoverRange = 50;
        const double CoverScale = 1.0 / 2600;
        const double Uplift = 250;
        const double LowLift = 50;
        const double FoldScale = 1.0 / 160;
        const double WobbleHeight = 2.5;
        const double WobbleScale = 1.0 / 90;

        readonly Landscape _landscape;
        readonly int _seaLevel;
        readonly PerlinNoise _cover;
        readonly PerlinNoise _fold;
        readonly PerlinNoise _wobble;
        /// <summary>
        /// The exclusive top of each bed above the basement, in ascending order; the last entry
        /// always equals SequenceHeight.
        /// </summary>
        readonly int[] _bedTop;
        readonly BlockId[] _bedRock;

        public Geology(Landscape landscape, int seed, int seaLevel)
        {
            _landscape = landscape;
            _seaLevel = seaLevel;
            _cover = new PerlinNoise(Landscape.Salted(seed, 41));
            _fold = new PerlinNoise(Landscape.Salted(seed, 42));
            _wobble = new PerlinNoise(Landscape.Salted(seed, 43));

            // The bed sequence: no two neighbouring beds are of the same rock.
            var random = new DeterministicRandom(Landscape.Salted(seed, 44));
            int count = 0;
            int top = 0;
            var tops = new int[SequenceHeight];
            var rocks = new BlockId[SequenceHeight];
            // Air matches none of the three rocks, so the first bed can be any of them.
            BlockId previous = BlockId.Air;
            while (top < SequenceHeight)
            {
                BlockId rock;
                do
                {
                    double roll = random.NextDouble();
                    // Sandstone when the roll is below 0.37, shale up to 0.71, limestone
                    // otherwise.
                    rock = roll < 0.37 ? BlockId.Sandstone : roll < 0.71 ? BlockId.Shale : BlockId.Limestone;
                }
                while (rock == previous);

                previous = rock;
                // Each bed is 3 plus NextInt(10) thick, clamped so the last bed ends exactly at
                // SequenceHeight, which also ends the loop.
                top = Math.Min(SequenceHeight, top + 3 + random.NextInt(10));
                tops[count] = top;
                rocks[count] = rock;
                count++;
            }
            _bedTop = new int[count];
            _bedRock = new BlockId[count];
            Array.Copy(tops, _bedTop, count);
            Array.Copy(rocks, _bedRock, count);
        }

        public static bool IsRock(BlockId block)
            => block == BlockId.Stone || block == BlockId.Sandstone || block == BlockId.Shale || block == BlockId.Limestone;

        /// <summary>The highest height of the stone basement in this column.</summary>
        public int BasementTop(double x, double z)
        {
            double continentalness = _landscape.Continentalness(x, z);
            double share = Landscape.LandShare(continentalness);
            // Only the below-sea part of the profile counts, so land columns add no seabed depth.
            double seabed = Math.Min(0, Landscape.Profile(continentalness));
            double cover = CoverMin + CoverRange * Landscape.Unsigned(_cover, x * CoverScale + 5.3, z * CoverScale + 2.9);
            double uplift = share <= 0 ? 0 : share * _landscape.Uplift(x, z);
            double swell = uplift <= 0 ? 0 : share * _landscape.MountainSwell(x, z);
            // Lift is the smaller of the full uplift and a low lift plus swell; for example,
            // uplift 0.5 with swell 0 gives min(125, 25) = 25.
            double lift = Math.Min(uplift * Uplift, swell * 1.5 + uplift * LowLift);
            // Folding only appears where there is uplift, reaching full strength at an uplift of
            // 0.3.
            double fold = Landscape.SmoothStep(0, 0.3, uplift) * FoldHeight
                * Landscape.Fbm(_fold, x * FoldScale + 1.7, z * FoldScale + 8.1, 2) * 1.6;
            double wobble = WobbleHeight * Landscape.Signed(_wobble, x * WobbleScale + 3.1, z * WobbleScale + 6.7);
            // With seabed 0, cover 80 and the other terms 0, a sea level of 64 gives a basement
            // top of -16.
            return _seaLevel + (int)Math.Floor(seabed - cover + lift + fold + wobble);
        }

        /// <summary>The rock at height <paramref name="y"/> in a column whose basement ends at <paramref name="basementTop"/>.</summary>
        public BlockId RockAt(int y, int basementTop)
        {
            if (y <= basementTop) return BlockId.Stone;
            // The first block above the basement is height 0 in the sequence.
            return _bedRock[BedIndex((y - basementTop - 1) % SequenceHeight)];
        }

        /// <summary>The bed at height <paramref name="h"/> above the basement, with its lowest and highest heights.</summary>
        public BlockId BedAt(int h, out int bottom, out int top)
        {
            int above = h % SequenceHeight;
            int index = BedIndex(above);
            int bedBottom = index == 0 ? 0 : _bedTop[index - 1];
            // With bed tops 5 and 12 and h = 647, above is 7, the index is 1, bottom is 645 and
            // top is 651.
            bottom = h - (above - bedBottom);
            top = h + (_bedTop[index] - 1 - above);
            return _bedRock[index];
        }

        /// <summary>
        /// Returns the first bed whose top is greater than above; a match exists for any above from
        /// 0 to 639, because the last top is 640.
        /// </summary>
        int BedIndex(int above)
        {
            int low = 0;
            int high = _bedTop.Length - 1;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (_bedTop[middle] > above) high = middle;
                else low = middle + 1;
            }
            return low;
        }
    }
}
