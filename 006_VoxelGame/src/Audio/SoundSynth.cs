using System;

namespace VoxelGame.Audio;

/// <summary>
/// A sound as data. A recipe renders, at runtime, into a mono clip with no audio asset behind
/// it. The game's sounds are therefore the brief itself — change a number and the sound changes —
/// and nothing has to be bought, fetched, or licensed.
///
/// A recipe combines up to three parts. Contact pulses drive damped modal resonators, as when a
/// block falls. Band-limited noise with an attack and a decay makes a blast. Scattered, decaying
/// debris tones make a large explosion that keeps breaking up.
///
/// The mix is high-passed and optionally low-passed. It is then faded at both ends and
/// normalized to the recipe's peak, which is held at or below 1.
///
/// Everything is deterministic: the same seed gives the same samples on every run.
/// </summary>
public static class SoundSynth
{
    public const int SampleRate = 44100;

    /// <summary>Default low cut. Under 40 Hz the clip is felt more than heard on a laptop.</summary>
    public const float DefaultLowCut = 35f;

    /// <summary>
    /// Renders a recipe. Pure: the same recipe and seed give the same samples, and nothing is
    /// read except what is passed in.
    /// </summary>
    public static float[] Render(SoundRecipe recipe, int seed, float pitch = 1f)
    {
        // A pitch at or below 0.1 makes no sense; fall back to the recipe unchanged.
        pitch = pitch > 0.1f ? pitch : 1f;
        // Duration is divided by pitch, so a higher pitch gives a shorter clip. Duration 0.5 s at
        // pitch 2 gives 0.25 s, which is 11025 samples. The 0.01 s floor keeps at least 441
        // samples.
        var samples = new float[(int)(Math.Max(0.01f, recipe.Duration / pitch) * SampleRate)];
        var random = new Noise(seed);

        // All three parts draw from one generator in this order. Reordering them, or adding a
        // draw, changes every sound for a given seed.
        AddImpacts(samples, recipe, pitch, ref random);
        AddTexture(samples, recipe, pitch, ref random);
        AddDebris(samples, recipe, pitch, ref random);

        // Filters run on the full mix before the fades. Normalize comes last, so the faded clip
        // still hits the peak exactly.
        new Biquad(Biquad.Kind.HighPass, recipe.LowCut > 0 ? recipe.LowCut : DefaultLowCut).Run(samples);
        if (recipe.HighCut > 0)
        {
            new Biquad(Biquad.Kind.LowPass, recipe.HighCut).Run(samples);
        }

        Shape(samples, recipe.Attack);
        Normalize(samples, recipe.Peak);
        return samples;
    }

    /// <summary>
    /// Contact strikes. Each impact is a half-sine pulse lasting the recipe's contact time and
    /// roughened by noise. Later strikes are spaced and weakened at random. The pulses can be
    /// heard directly as a click, and they drive one resonator per mode.
    /// </summary>
    private static void AddImpacts(float[] samples, SoundRecipe recipe, float pitch, ref Noise random)
    {
        var useResonances = recipe.Modes is { Length: > 0 } && recipe.ModeGain > 0;
        if (!useResonances && recipe.ImpactGain <= 0)
        {
            return;
        }

        var count = samples.Length;
        var drive = new float[count];
        var instantaneous = new float[count];

        var contactSamples =
            Math.Max(2, (int)(Math.Max(0.0001f, recipe.ContactTime) / pitch * SampleRate));
        // A half-sine over N samples sums to about 2N/π, which is 28 for N = 44. Dividing by it
        // gives each drive pulse the same area whatever the contact time, so resonator loudness
        // does not follow ContactTime.
        var contactEnergy = 2.0 * contactSamples / Math.PI;
        var impacts = Math.Max(1, recipe.Impacts);

        var position = 0.0;
        var amplitude = 1.0f;
        for (var i = 0; i < impacts; i++)
        {
            if (i > 0)
            {
                var spacing = recipe.ImpactSpacing / pitch;
                position += spacing * (0.8 + 0.4 * random.Unit()) * SampleRate;
                amplitude *= recipe.ImpactFalloff * (0.85f + 0.3f * random.Unit());
            }

            // A strike that starts at or past the clip's end is cut short or dropped.
            for (int start = (int)position, k = 0; k < contactSamples && start + k < count; k++)
            {
                var shape = Math.Sin(Math.PI * (k + 0.5) / contactSamples);
                // Next lies in [-1, 1). With ContactNoise 0 the driver is exactly 1, but a draw is
                // still taken for each sample.
                var driver = 1.0 - recipe.ContactNoise + recipe.ContactNoise * random.Next() * 1.7;
                drive[start + k] += (float)(amplitude * shape * driver / contactEnergy);
                instantaneous[start + k] += (float)(amplitude * shape * driver);
            }
        }

        // A positive gain adds the contact pulses themselves to the clip as an audible click.
        if (recipe.ImpactGain > 0)
        {
            for (var i = 0; i < count; i++)
            {
                samples[i] += instantaneous[i] * recipe.ImpactGain;
            }
        }

        if (!useResonances)
        {
            return;
        }

        // This is the last sample that carries drive. A resonator may stop early only after it. An
        // all-zero drive leaves it at 0.
        var lastDrive = count - 1;
        while (lastDrive > 0 && drive[lastDrive] == 0)
        {
            lastDrive--;
        }

        foreach (var mode in recipe.Modes!)
        {
            // The spread draw happens before the skip test, so a skipped mode still uses up its
            // random value.
            var frequency = mode.Hz * pitch * (1.0 + recipe.ModeSpread * random.Next());
            // 0.45 × 44100 = 19845 Hz, which keeps the mode below Nyquist.
            if (frequency <= 0 || frequency >= SampleRate * 0.45 || mode.Gain <= 0)
            {
                continue;
            }

            Resonate(
                drive, lastDrive, samples, frequency,
                Math.Max(0.0005, mode.Decay / pitch), mode.Gain * recipe.ModeGain);
        }
    }

    /// <summary>
    /// A damped two-pole resonator, one for each modal partial: the ringing that small wood and
    /// metal objects make on contact. Once the drive is over and the tail has died away below
    /// audibility, the loop stops early.
    /// </summary>
    private static void Resonate(
        float[] input, int lastDrive, float[] output, double hz, double decay, double gain)
    {
        var angle = 2.0 * Math.PI * hz / SampleRate;
        // The pole radius makes the ring fall by a factor of e every decay seconds. For decay 0.1
        // s it is about 0.99977.
        var radius = Math.Exp(-1.0 / (decay * SampleRate));
        var twoR = 2.0 * radius * Math.Cos(angle);
        var r2 = radius * radius;
        // The raw impulse response of this resonator is rⁿ·sin((n+1)ω)/sin ω. Scaling by sin ω
        // gives a unit-amplitude ring times gain.
        var norm = Math.Sin(angle) * gain;
        double y1 = 0, y2 = 0;
        for (var i = 0; i < input.Length; i++)
        {
            var y = input[i] * norm + twoR * y1 - r2 * y2;
            y2 = y1;
            y1 = y;
            output[i] += (float)y;

            // y2 now holds the previous output, so this needs two successive outputs below 1e-6.
            if (i > lastDrive && Math.Abs(y) < 1e-6 && Math.Abs(y2) < 1e-6)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Filtered noise, the texture of a contact or a blast, shaped by an attack ramp and an
    /// exponential decay. With flutter on, its loudness moves between random levels, each held
    /// for a few milliseconds, so the noise reads as crackle rather than as a smooth hiss. The
    /// noise is band-limited before it is mixed in.
    /// </summary>
    private static void AddTexture(float[] samples, SoundRecipe recipe, float pitch, ref Noise random)
    {
        if (recipe.NoiseGain <= 0)
        {
            return;
        }

        var count = samples.Length;
        var noise = new float[count];
        var attack = Math.Max(1.0, recipe.NoiseAttack / pitch * SampleRate);
        var decay = Math.Max(1.0, Math.Max(0.001f, recipe.NoiseDecay) / pitch * SampleRate);
        // The loudness follows its target through a one-pole with a 2 ms time constant.
        const double WalkRate = 500.0;
        // About 0.0113 per sample at 44100 Hz.
        var ampAlpha = 1.0 - Math.Exp(-WalkRate / SampleRate);
        var ampLevel = 1.0;
        var ampTarget = 1.0;

        var spectralOn = recipe.NoiseFlutter > 0;

        var holdLeft = 0;
        for (var i = 0; i < count; i++)
        {
            // Each grain holds its own random target for 4 to 14 ms before the next is drawn.
            // Drawing only while flutter is on leaves the random sequence unchanged without it.
            if (spectralOn && --holdLeft <= 0)
            {
                // 0.004–0.014 s is 176 to 617 samples.
                holdLeft = (int)((0.004 + 0.010 * random.Unit()) * SampleRate);
                double draw = random.Unit();
                // The target spans 1 − f to 1 + 1.2f. Squaring the draw biases it toward the low
                // end. With f = 0.5 the range is 0.5 to 1.1.
                ampTarget =
                    1.0 - recipe.NoiseFlutter + recipe.NoiseFlutter * 2.2 * draw * draw;
            }
            ampLevel += ampAlpha * (ampTarget - ampLevel);

            // A linear ramp over the attack samples, times an exponential fall with a time
            // constant of decay samples.
            var envelope = Math.Min(1.0, i / attack) * Math.Exp(-i / decay);
            noise[i] = (float)(random.Next() * envelope * ampLevel);
        }
        Band(noise, recipe.NoiseLowHz * pitch, recipe.NoiseHighHz * pitch);

        for (var i = 0; i < count; i++)
        {
            samples[i] += noise[i] * recipe.NoiseGain;
        }
    }

    /// <summary>
    /// Debris after a breakup: many short, decaying tones at random times and frequencies. Each
    /// tone is blended with filtered noise, so a large explosion keeps rattling after its main
    /// blast.
    /// </summary>
    private static void AddDebris(float[] samples, SoundRecipe recipe, float pitch, ref Noise random)
    {
        if (recipe.Debris <= 0 || recipe.DebrisGain <= 0)
        {
            // Debris off changes nothing for any other recipe.
            return;
        }

        var count = samples.Length;
        var low = Math.Max(20.0, recipe.DebrisLowHz) * pitch;
        // span is at least 1. A high edge at or below the low edge collapses every fragment onto
        // the low frequency.
        var span = Math.Max(low, recipe.DebrisHighHz * pitch) / low;
        // Ramp of each fragment's onset, in samples.
        const int DebrisAttack = 17;

        for (var i = 0; i < recipe.Debris; i++)
        {
            // Start times spread exponentially after the debris start.
            var start = (int)((recipe.DebrisStart / pitch
                - recipe.DebrisSpread / pitch * Math.Log(1 - 0.98 * random.Unit()))
                * SampleRate);
            double position = random.Unit();
            // Frequencies spread log-uniformly over the debris band; the lower a fragment,
            // the louder and longer it rings.
            var frequency = Math.Min(
                SampleRate * 0.45,
                low * Math.Pow(span, 1 - position));
            var excitation = recipe.DebrisGain * (0.25 + 0.75 * position * position) * (0.6 + 0.4 * random.Unit());
            var decay = Math.Max(0.0002, recipe.DebrisDecay / pitch * (0.6 + 0.8 * position));
            var phase = random.Unit() * 2.0 * Math.PI;
            var angle = 2.0 * Math.PI * frequency / SampleRate;
            var attack = Math.Max(2, DebrisAttack);
            // The fragment runs for six decay constants plus the attack. If it starts past the
            // clip's end, length is zero or negative and nothing is written.
            var length = Math.Min(count - start, (int)(decay * 6 * SampleRate) + attack);
            // Low-passed noise, with a cutoff tied to the fragment's frequency, gives each
            // fragment its rattle.
            var noise = recipe.DebrisNoise;
            double friction = 0;
            const double FrictionAttackCutoff = 1.5;
            // Each fragment's noise is low-passed at 1.5 times its own frequency, capped at alpha
            // 1.
            var frictionAlpha = Math.Min(1.0, 2.0 * Math.PI * frequency * FrictionAttackCutoff / SampleRate);

            for (var k = 0; k < length; k++)
            {
                var envelope = Math.Min(1.0, (double)k / attack) * Math.Exp(-k / (decay * SampleRate));
                friction += frictionAlpha * (random.Next() - friction);
                var tone = Math.Sin(phase + angle * k);
                var chatter = friction * 2;
                samples[start + k] += (float)(excitation * envelope * ((1 - noise) * tone + noise * chatter));
            }
        }
    }

    private static void Band(float[] samples, float lowHz, float highHz)
    {
        // Two identical stages in series give 24 dB/octave. A zero or negative edge skips that
        // side.
        if (lowHz > 0)
        {
            new Biquad(Biquad.Kind.HighPass, lowHz).Run(samples);
            new Biquad(Biquad.Kind.HighPass, lowHz).Run(samples);
        }
        if (highHz > 0)
        {
            new Biquad(Biquad.Kind.LowPass, highHz).Run(samples);
            new Biquad(Biquad.Kind.LowPass, highHz).Run(samples);
        }
    }

    private static void Shape(float[] samples, float attack)
    {
        // The rise lasts at least 16 samples, and neither fade exceeds half the clip, so the two
        // never overlap. The first and last samples always end at 0.
        var rise = Math.Min(samples.Length / 2, Math.Max(16, (int)(attack * SampleRate)));
        for (var i = 0; i < rise; i++)
        {
            samples[i] *= (float)i / rise;
        }

        // 12 ms fade-out, so the clip ends at zero without a click.
        var fade = Math.Min(samples.Length / 2, (int)(0.012 * SampleRate));
        for (var i = 0; i < fade; i++)
        {
            samples[samples.Length - 1 - i] *= (float)i / fade;
        }
    }

    /// <summary>
    /// Scales the finished clip so its highest sample sits exactly at the peak. Nothing the
    /// synthesis does bounds its level, so this is the one place the ceiling is enforced.
    /// </summary>
    private static void Normalize(float[] samples, float peak)
    {
        var highest = 0f;
        foreach (var sample in samples)
        {
            highest = Math.Max(highest, Math.Abs(sample));
        }
        if (highest <= 1e-6f)
        {
            // Silence, or a recipe that asked for none: leave the clip exactly as it is.
            return;
        }

        // The peak is clamped to [0, 1]. A quiet clip is scaled up as well as a loud one down, and
        // a peak of 0 silences the clip.
        var scale = Math.Max(0, Math.Min(1, peak)) / highest;
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] *= scale;
        }
    }

    /// <summary>
    /// A two-pole low-pass or high-pass filter with a 12 dB/octave slope. It is enough to move
    /// the texture to the side of the contact where it belongs without robbing it of presence.
    /// </summary>
    private struct Biquad
    {
        public enum Kind
        {
            LowPass,
            HighPass,
        }

        private readonly double _b0;
        private readonly double _b1;
        private readonly double _b2;
        private readonly double _a1;
        private readonly double _a2;

        public Biquad(Kind kind, double hz)
        {
            // Dividing by √2 sets Q to 1/√2, the Butterworth value: a flat passband with no
            // resonant bump.
            const double Knee = 1.4142;
            // Capping at 0.45 × SampleRate keeps the angle below π, where the coefficients stay
            // stable.
            var angle = 2 * Math.PI * Math.Min(hz, SampleRate * 0.45) / SampleRate;
            var alpha = Math.Sin(angle) / Knee;
            var cos = Math.Cos(angle);
            var n = 1 + alpha;

            if (kind == Kind.LowPass)
            {
                _b0 = (1 - cos) / 2 / n;
                _b1 = (1 - cos) / n;
            }
            else
            {
                _b0 = (1 + cos) / 2 / n;
                _b1 = -(1 + cos) / n;
            }
            _b2 = _b0;
            _a1 = -2 * cos / n;
            _a2 = (1 - alpha) / n;
        }

        public void Run(float[] samples)
        {
            // Filter state starts at zero on every call, so each Run is an independent pass done
            // in place.
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            for (var i = 0; i < samples.Length; i++)
            {
                var x = samples[i];
                var y = _b0 * x + _b1 * x1 + _b2 * x2 - _a1 * y1 - _a2 * y2;
                x2 = x1;
                x1 = x;
                y2 = y1;
                y1 = y;
                samples[i] = (float)y;
            }
        }
    }

    /// <summary>
    /// The only randomness in synthesis, and deterministic on purpose: the same seed gives the
    /// same sound on every run.
    ///
    /// A multiplicative hash spreads the seed, so neighbouring seeds start far apart. The state
    /// never becomes zero, because the xorshift below can never leave zero.
    /// </summary>
    private struct Noise
    {
        private uint _state;

        public Noise(int seed)
        {
            // Multiplicative hash of the seed; zero is replaced by 1.
            _state = (uint)((seed * -1640531535) + -1640531527);
            // The xorshift can never leave zero, so a zero state is replaced.
            if (_state == 0)
            {
                _state = 1;
            }
        }

        public float Next()
        {
            return (float)(Unit() * 2 - 1);
        }

        public float Unit()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            // The top 24 bits scaled by 2⁻²⁴ give [0, 1), and Next maps that to [-1, 1).
            return (_state >> 8) * (1f / 16777216f);
        }
    }
}
