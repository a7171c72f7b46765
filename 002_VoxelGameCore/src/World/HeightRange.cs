using System;

namespace VoxelGame.Core.World
{
    /// <summary>
    /// The vertical span of a world's columns: <see cref="MinY"/> inclusive to <see cref="MaxY"/> exclusive.
    /// Both ends are whole sections, so chunk sections always tile a column exactly.
    /// </summary>
    public readonly struct HeightRange : IEquatable<HeightRange>
    {
        /// <summary>The most sections a column may have.</summary>
        public const int MaxSections = 256;

        public HeightRange(int minY, int maxY)
        {
            // default(HeightRange) skips this check and holds 0 to 0, with no sections.
            if (!IsValid(minY, maxY))
                throw new ArgumentException(
                    $"Heights {minY} to {maxY} are not whole sections of {Section.Size}, at least one and at most {MaxSections}.");
            MinY = minY;
            MaxY = maxY;
        }

        /// <summary>The lowest height, inclusive.</summary>
        public int MinY { get; }

        /// <summary>One past the highest height, exclusive.</summary>
        public int MaxY { get; }

        /// <summary>How many blocks each column rises by, from <see cref="MinY"/> to <see cref="MaxY"/>.</summary>
        public int Height => MaxY - MinY;

        /// <summary>How many sections a column of this height has.</summary>
        public int SectionCount => (MaxY - MinY) / Section.Size;

        /// <summary>The lowest section's world <c>y</c>.</summary>
        public int MinSectionY => MinY >> 4;

        public bool Contains(int y) => y >= MinY && y < MaxY;

        /// <summary>This height's section within a column, counted from the bottom.</summary>
        public int SectionOf(int y) => (y - MinY) >> 4;

        /// <summary>The lowest height of section <paramref name="section"/>.</summary>
        public int BottomOf(int section) => MinY + section * Section.Size;

        /// <summary>
        /// The long cast keeps the difference from overflowing for far-apart ints. Since -64 % 16
        /// is 0, negative ends pass.
        /// </summary>
        public static bool IsValid(int minY, int maxY)
            => minY % Section.Size == 0 && maxY % Section.Size == 0 && maxY > minY && (long)maxY - minY <= (long)MaxSections * Section.Size;

        public bool Equals(HeightRange other) => MinY == other.MinY && MaxY == other.MaxY;
        public override bool Equals(object obj) => obj is HeightRange other && Equals(other);
        /// <summary>
        /// Multiplication binds first: (MinY * 397) ^ MaxY.
        /// </summary>
        public override int GetHashCode() => MinY * 397 ^ MaxY;
        public static bool operator ==(HeightRange a, HeightRange b) => a.Equals(b);
        public static bool operator !=(HeightRange a, HeightRange b) => !a.Equals(b);
        public override string ToString() => $"{MinY}..{MaxY}";
    }
}
