namespace VoxelGame.Audio {
    /// <summary>
    /// Every number a clip is rendered from, in SI units.
    /// </summary>
    public struct SoundRecipe {
        /// <summary>Length of the clip in seconds.</summary>
        public float Duration;
        /// <summary>Amplitude that nothing may exceed, 0 .. 1.</summary>
        public float Peak;
        /// <summary>Opening attack time in seconds.</summary>
        public float Attack;

        /// <summary>Number of staggered impacts.</summary>
        public int Impacts;
        /// <summary>Seconds between staggered impacts.</summary>
        public float ImpactSpacing;
        /// <summary>Seconds of gain fall across one clip's staggered run.</summary>
        public float ImpactFalloff;
        /// <summary>Seconds of the strike noise's fast opening.</summary>
        public float ContactTime;
        /// <summary>Loudness of the strike noise's fast opening.</summary>
        public float ContactNoise;
        /// <summary>Loudness of the struck block's own body.</summary>
        public float ImpactGain;

        /// <summary>Ringing body modes.</summary>
        public SoundMode[] Modes;
        /// <summary>Overall gain of the body modes.</summary>
        public float ModeGain;
        /// <summary>How far the body modes are spread across the staggered impacts.</summary>
        public float ModeSpread;
        /// <summary>Overall gain of the noise.</summary>
        public float NoiseGain;
        /// <summary>Seconds from silence to the noise's peak.</summary>
        public float NoiseAttack;
        /// <summary>Exponential decay of the noise in 1/s.</summary>
        public float NoiseDecay;
        /// <summary>Lowest frequency of the noise in Hz.</summary>
        public float NoiseLowHz;
        /// <summary>Highest frequency of the noise in Hz.</summary>
        public float NoiseHighHz;
        /// <summary>Random amplitude flutter depth, 0 .. 1.</summary>
        public float NoiseFlutter;

        /// <summary>Number of enveloped sine fragments spread over the clip.</summary>
        public int Debris;
        /// <summary>Seconds before the first fragment.</summary>
        public float DebrisStart;
        /// <summary>Seconds across which the fragments are spread.</summary>
        public float DebrisSpread;
        /// <summary>Highest fragment frequency in Hz.</summary>
        public float DebrisHighHz;
        /// <summary>Lowest fragment frequency in Hz.</summary>
        public float DebrisLowHz;
        /// <summary>Exponential decay of every fragment in 1/s.</summary>
        public float DebrisDecay;
        /// <summary>How noisy the fragments are, 0 sines to 1 noise.</summary>
        public float DebrisNoise;
        /// <summary>Overall gain of the fragments.</summary>
        public float DebrisGain;
        /// <summary>High-pass cut in Hz; 0 disables the filter.</summary>
        public float LowCut;
        /// <summary>Low-pass cut in Hz; 0 disables the filter.</summary>
        public float HighCut;
    }
}
