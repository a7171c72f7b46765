using System;

namespace VoxelGame.Audio
{
    /// <summary>A sound: what is happening, and out of what.</summary>
    public readonly struct SoundKey : IEquatable<SoundKey>
    {
        /// <summary>The sound: a step, a break, a hit.</summary>
        public SoundKind Kind { get; }

        /// <summary>The material involved: what was stepped on, broken, hit.</summary>
        public SoundMaterial Material { get; }

        /// <summary>Whether the player is hitting with their hand rather than a tool (only a hit, and only used then).</summary>
        public bool ByHand { get; }

        /// <summary>
        /// Private, so keys come only from Of and Hit. Of folds kinds without a material to Stone
        /// and never sets ByHand, so two keys for the same sound are equal whatever material was
        /// passed.
        /// </summary>
        private SoundKey(SoundKind kind, SoundMaterial material, bool byHand)
        {
            Kind = kind;
            Material = material;
            // ByHand takes part in equality and in the hash's lowest bit, so hand and tool hits
            // are separate keys with separate recordings.
            ByHand = byHand;
        }

        /// <summary>The sound of a kind that has no material (a sound that is not of blocks gets <see cref="SoundMaterial.Stone"/>, which is how it is looked up).</summary>
        public static SoundKey Of(SoundKind kind, SoundMaterial material = SoundMaterial.Stone) => new(kind, DependsOnMaterial(kind) ? material : SoundMaterial.Stone, false);

        /// <summary>A hit of the material by the hand or a tool.</summary>
        public static SoundKey Hit(SoundMaterial material, bool byHand) => new(SoundKind.Hit, material, byHand);

        /// <summary>Whether the sound of this kind has a sound per material rather than one of its own.</summary>
        public static bool DependsOnMaterial(SoundKind kind) => kind == SoundKind.Break || kind == SoundKind.Place || kind == SoundKind.Step || kind == SoundKind.Hit;

        /// <inheritdoc />
        public bool Equals(SoundKey other) => Kind == other.Kind && Material == other.Material && ByHand == other.ByHand;

        /// <inheritdoc />
        public override bool Equals(object? obj) => obj is SoundKey other && Equals(other);

        /// <inheritdoc />
        public override int GetHashCode() => ((int)Kind * 31 + (int)Material) * 2 + (ByHand ? 1 : 0);

        /// <inheritdoc />
        public override string ToString() => ByHand ? $"{Kind} {Material} by hand" : $"{Kind} {Material}";
    }
}
