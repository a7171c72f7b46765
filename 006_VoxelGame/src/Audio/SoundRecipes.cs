/*
 * Builds the parameter sets for short synthesized sounds, chosen by sound kind and material and,
 * for hits, by the tool used. Hit asks NaturalTool whether the tool matches the material. If it
 * does, Hit returns the plain Of recipe. Otherwise it starts from Of (or a separate rock recipe
 * for stone) and adjusts gains, timing, filters and resonant modes for that tool. Of returns fixed
 * recipes for kinds that ignore material and otherwise hands off to one builder per material,
 * whose switch picks by kind. Each call builds a new recipe object and new mode arrays, so Hit's
 * edits never carry into later calls.
 */
using System;

namespace VoxelGame.Audio
{
    /// <summary>
    /// One resonant component of a recipe: a frequency in hertz, a decay value and a gain. As a
    /// struct it is copied into and out of mode arrays, so each array built by this class owns its
    /// own elements.
    /// </summary>
    public struct SoundMode
    {
        public float Hz;
        public float Decay;
        /// <summary>
        /// Relative level of the mode. Every base recipe here gives one of its modes a gain of 1.
        /// The extra modes Hit appends for tools all stay below 1.
        /// </summary>
        public float Gain;

        public SoundMode(float hz, float decay, float gain)
        {
            Hz = hz;
            Decay = decay;
            Gain = gain;
        }
    }

    /// <summary>
    /// Holds no state. Only Hit changes a recipe after building it; Of and the per-material
    /// builders return their recipe literals unchanged.
    /// </summary>
    public static class SoundRecipes
    {
        /// <summary>
        /// Maps a material to the tool Hit treats as matching: wood and leaves to the axe, dirt and
        /// sand to the shovel, and every other material, including stone and glass, to the pickaxe.
        /// Hand is never returned, so a bare-handed hit always goes through Hit's adjustments.
        /// </summary>
        public static SoundTool NaturalTool(SoundMaterial material)
        {
            switch (material)
            {
                case SoundMaterial.Wood:
                case SoundMaterial.Leaves: return SoundTool.Axe;
                case SoundMaterial.Dirt:
                case SoundMaterial.Sand: return SoundTool.Shovel;
                default: return SoundTool.Pickaxe;
            }
        }

        /// <summary>
        /// Order matters here. The matching-tool check runs first, so a pickaxe on stone yields
        /// Stone's own hit recipe, while any other tool on stone starts from RockKnock. For
        /// example, a hand on stone takes RockKnock, raises ContactTime from 0.00015 to 0.007,
        /// gives Peak 0.55 times 0.55, about 0.30, sets HighCut to 2500, and grows the five modes
        /// to seven.
        /// </summary>
        public static SoundRecipe Hit(SoundMaterial material, SoundTool tool)
        {
            if (tool == NaturalTool(material)) return Of(SoundKind.Hit, material);
            // Reached only with a non-matching tool. Stone then swaps to RockKnock, a shorter
            // recipe whose lowest mode is 240 Hz; every other material keeps its Of hit recipe as
            // the base.
            SoundRecipe r = material == SoundMaterial.Stone ? RockKnock() : Of(SoundKind.Hit, material);
            // Leaves never reach the tool switch. A pickaxe or shovel on leaves returns the plain
            // leaf hit, and the axe has already returned above as the matching tool.
            if (material == SoundMaterial.Leaves)
            {
                // Only the hand softens a leaf hit. Peak 0.4 becomes 0.3, NoiseGain 0.4 becomes
                // 0.32 and DebrisGain 0.25 becomes 0.15. HighCut, which the leaf recipe does not
                // set, is fixed at 6000.
                if (tool == SoundTool.Hand)
                {
                    r.NoiseGain *= 0.8f;
                    r.DebrisGain *= 0.6f;
                    r.HighCut = 6000f;
                    r.Peak *= 0.75f;
                }
                return r;
            }
            // Each case below runs only for materials where that tool is not the matching one. A
            // tool with no case here leaves the base recipe unchanged.
            switch (tool)
            {
                // Turns the strike into a dull thud and applies to every material except leaves.
                // Contact lasts at least 0.007, ImpactGain is zeroed, debris, noise and peak
                // shrink, and two low modes are added. On wood, Peak goes from 0.6 to 0.33 and
                // ContactTime from 0.0004 to 0.007.
                case SoundTool.Hand:
                    r.ContactTime = Math.Max(r.ContactTime, 0.007f);
                    r.ImpactGain = 0f;
                    r.ContactNoise *= 0.4f;
                    r.Debris /= 4;
                    r.DebrisGain *= 0.5f;
                    r.NoiseGain *= 0.4f;
                    r.NoiseDecay *= 0.7f;
                    r.HighCut = 2500f;
                    r.Peak *= 0.55f;
                    // WithModes returns a new array, so its result must be assigned back. The
                    // modes already in r stay first, and the new ones follow.
                    r.Modes = WithModes(r.Modes,
                        M(140f, 0.012f, 0.6f), M(320f, 0.006f, 0.25f));
                    break;
                // Reached only for wood, dirt and sand, because stone, glass and unlisted
                // materials match the pickaxe and leaves returned earlier. Min and Max clamp
                // rather than overwrite. Dirt's ContactTime of 0.004 is cut to 0.0012, while
                // wood's 0.0004 stays. ImpactGain is raised to at least 0.12.
                case SoundTool.Pickaxe:
                    r.ContactTime = Math.Min(r.ContactTime, 0.0012f);
                    r.ImpactGain = Math.Max(r.ImpactGain, 0.12f);
                    r.Modes = WithModes(r.Modes,
                        M(1900f, 0.020f, 0.18f), M(3300f, 0.012f, 0.10f));
                    r.Debris = r.Debris * 2 / 3;
                    break;
                // Never reached for wood or leaves. Stone (built from RockKnock) and glass get a
                // hard contact and three high modes, so glass's six hit modes become nine.
                case SoundTool.Axe:
                    if (material == SoundMaterial.Stone || material == SoundMaterial.Glass)
                    {
                        // Assigned rather than clamped, so RockKnock's 0.00015 and glass's 0.00025
                        // both become 0.0002.
                        r.ContactTime = 0.0002f;
                        r.ImpactGain = 0.25f;
                        r.Modes = WithModes(r.Modes,
                            M(2850f, 0.045f, 0.30f), M(4600f, 0.030f, 0.18f), M(6900f, 0.020f, 0.10f));
                        r.Debris /= 2;
                        r.Peak *= 0.9f;
                    }
                    else
                    {
                        // Covers dirt, sand and unlisted materials, whose base is Stone's hit
                        // through Of's default. Contact is shortened, for dirt from 0.004 to
                        // 0.0024, and one faint 2400 Hz mode is added.
                        r.ContactTime *= 0.6f;
                        r.Debris = r.Debris * 2 / 3;
                        r.Modes = WithModes(r.Modes, M(2400f, 0.015f, 0.08f));
                    }
                    break;
                // Reached for stone, wood, glass and unlisted materials. Contact and ImpactGain
                // are set outright, and four modes from 540 to 3900 Hz are appended. The noise
                // fields use Max, so a base that sets no noise, such as glass hit, still ends up
                // with at least these values. The noise band is then forced to 1500 to 6500 Hz.
                case SoundTool.Shovel:
                    r.ContactTime = 0.0009f;
                    r.ImpactGain = 0.10f;
                    r.Modes = WithModes(r.Modes,
                        M(540f, 0.06f, 0.45f), M(1320f, 0.05f, 0.35f),
                        M(2550f, 0.035f, 0.25f), M(3900f, 0.025f, 0.12f));
                    r.NoiseGain = Math.Max(r.NoiseGain, 0.15f);
                    r.NoiseAttack = Math.Max(r.NoiseAttack, 0.004f);
                    r.NoiseDecay = Math.Max(r.NoiseDecay, 0.06f);
                    r.NoiseLowHz = 1500f;
                    r.NoiseHighHz = 6500f;
                    r.Debris /= 2;
                    break;
            }
            return r;
        }

        /// <summary>
        /// Land, HardLand, Pickup and ToolBreak ignore material and return the same recipe for any
        /// material. Every other kind goes to the material builders, and a material without its own
        /// builder gets Stone's recipes.
        /// </summary>
        public static SoundRecipe Of(SoundKind kind, SoundMaterial material)
        {
            switch (kind)
            {
                // HardLand is a larger version of this: longer (0.45 against 0.3), louder (Peak
                // 0.85 against 0.5), with a fourth mode and debris raised from 5 to 12.
                case SoundKind.Land:
                    return new SoundRecipe
                    {
                        Duration = 0.3f, Peak = 0.5f,
                        ContactTime = 0.01f, ContactNoise = 0.2f,
                        Modes = Modes(M(65f, 0.05f, 1f), M(130f, 0.03f, 0.5f), M(240f, 0.015f, 0.2f)),
                        ModeGain = 1f, ModeSpread = 0.05f,
                        NoiseGain = 0.12f, NoiseAttack = 0.004f, NoiseDecay = 0.04f,
                        NoiseLowHz = 150f, NoiseHighHz = 1200f, NoiseFlutter = 0.5f,
                        Debris = 5, DebrisStart = 0.01f, DebrisSpread = 0.03f,
                        DebrisLowHz = 2200f, DebrisHighHz = 4800f, DebrisDecay = 0.004f,
                        DebrisNoise = 0.3f, DebrisGain = 0.05f,
                    };
                case SoundKind.HardLand:
                    return new SoundRecipe
                    {
                        Duration = 0.45f, Peak = 0.85f,
                        ContactTime = 0.014f, ContactNoise = 0.25f,
                        Modes = Modes(M(50f, 0.08f, 1f), M(95f, 0.05f, 0.6f), M(180f, 0.03f, 0.3f), M(330f, 0.015f, 0.12f)),
                        ModeGain = 1f, ModeSpread = 0.05f,
                        NoiseGain = 0.15f, NoiseAttack = 0.004f, NoiseDecay = 0.07f,
                        NoiseLowHz = 100f, NoiseHighHz = 1400f, NoiseFlutter = 0.6f,
                        Debris = 12, DebrisStart = 0.01f, DebrisSpread = 0.05f,
                        DebrisLowHz = 1800f, DebrisHighHz = 5000f, DebrisDecay = 0.005f,
                        DebrisNoise = 0.3f, DebrisGain = 0.07f,
                    };
                // Pickup sets no debris fields and no ImpactGain. It is the only recipe in the
                // class that sets Attack.
                case SoundKind.Pickup:
                    return new SoundRecipe
                    {
                        Duration = 0.18f, Peak = 0.3f, Attack = 0.002f,
                        ContactTime = 0.0015f, ContactNoise = 0.3f,
                        Modes = Modes(M(480f, 0.012f, 1f), M(1150f, 0.007f, 0.5f)),
                        ModeGain = 0.5f, ModeSpread = 0.08f,
                        NoiseGain = 0.5f, NoiseAttack = 0.015f, NoiseDecay = 0.05f,
                        NoiseLowHz = 1200f, NoiseHighHz = 6000f, NoiseFlutter = 0.7f,
                    };
                // The only material-independent kind with two impacts. Its 0.0002 contact is among
                // the shortest in the class, and its 25 debris grains are the most among these
                // four kinds.
                case SoundKind.ToolBreak:
                    return new SoundRecipe
                    {
                        Duration = 0.45f, Peak = 0.7f,
                        Impacts = 2, ImpactSpacing = 0.02f, ImpactFalloff = 0.5f,
                        ContactTime = 0.0002f, ContactNoise = 0.5f, ImpactGain = 0.4f,
                        Modes = Modes(M(620f, 0.02f, 1f), M(1130f, 0.015f, 0.7f), M(1900f, 0.01f, 0.5f), M(3200f, 0.007f, 0.3f)),
                        ModeGain = 1f, ModeSpread = 0.05f,
                        NoiseGain = 0.25f, NoiseAttack = 0.002f, NoiseDecay = 0.06f,
                        NoiseLowHz = 1000f, NoiseHighHz = 6000f, NoiseFlutter = 0.9f,
                        Debris = 25, DebrisSpread = 0.05f,
                        DebrisLowHz = 1500f, DebrisHighHz = 7000f, DebrisDecay = 0.002f,
                        DebrisNoise = 0.6f, DebrisGain = 0.35f,
                    };
            }

            // Kinds not handled above, such as Hit, Break and Place, reach this switch.
            switch (material)
            {
                case SoundMaterial.Wood: return Wood(kind);
                case SoundMaterial.Dirt: return Dirt(kind);
                case SoundMaterial.Sand: return Sand(kind);
                case SoundMaterial.Leaves: return Leaves(kind);
                case SoundMaterial.Glass: return Glass(kind);
                default: return Stone(kind);
            }
        }

        /// <summary>
        /// Also used by Of for any material without its own builder. Like the other material
        /// builders, it has cases for Hit, Break and Place, and its default covers every other kind
        /// that reaches it.
        /// </summary>
        private static SoundRecipe Stone(SoundKind kind)
        {
            switch (kind)
            {
                // The two short low modes at 300 and 1150 Hz come after four longer, higher ones,
                // so mode order in the array does not follow frequency.
                case SoundKind.Hit:
                    return new SoundRecipe
                    {
                        Duration = 0.30f, Peak = 0.6f,
                        ContactTime = 0.00008f, ContactNoise = 0.5f, ImpactGain = 0.45f,
                        Modes = Modes(M(760f, 0.05f, 0.5f), M(2100f, 0.07f, 1f), M(4100f, 0.05f, 0.8f), M(6800f, 0.035f, 0.45f), M(300f, 0.012f, 0.5f), M(1150f, 0.008f, 0.4f)),
                        ModeGain = 1f, ModeSpread = 0.03f,
                        NoiseGain = 0.12f, NoiseAttack = 0.0005f, NoiseDecay = 0.02f,
                        NoiseLowHz = 2000f, NoiseHighHz = 9000f, NoiseFlutter = 0.4f,
                        Debris = 10, DebrisStart = 0.003f, DebrisSpread = 0.04f,
                        DebrisLowHz = 2500f, DebrisHighHz = 8000f, DebrisDecay = 0.003f,
                        DebrisNoise = 0.5f, DebrisGain = 0.25f,
                    };
                // The longest stone recipe, at 0.65, with 45 debris grains spread over 0.12.
                case SoundKind.Break:
                    return new SoundRecipe
                    {
                        Duration = 0.65f, Peak = 0.8f,
                        ContactTime = 0.0003f, ContactNoise = 0.6f, ImpactGain = 0.2f,
                        Modes = Modes(M(120f, 0.06f, 1f), M(270f, 0.04f, 0.8f), M(520f, 0.025f, 0.6f), M(1100f, 0.012f, 0.4f)),
                        ModeGain = 1f, ModeSpread = 0.06f,
                        NoiseGain = 0.2f, NoiseAttack = 0.01f, NoiseDecay = 0.13f,
                        NoiseLowHz = 300f, NoiseHighHz = 4500f, NoiseFlutter = 0.7f,
                        Debris = 45, DebrisStart = 0.01f, DebrisSpread = 0.12f,
                        DebrisLowHz = 400f, DebrisHighHz = 5000f, DebrisDecay = 0.004f,
                        DebrisNoise = 0.5f, DebrisGain = 0.45f,
                    };
                case SoundKind.Place:
                    return new SoundRecipe
                    {
                        Duration = 0.32f, Peak = 0.6f,
                        Impacts = 2, ImpactSpacing = 0.035f, ImpactFalloff = 0.25f,
                        ContactTime = 0.0012f, ContactNoise = 0.3f, ImpactGain = 0.05f,
                        Modes = Modes(M(110f, 0.04f, 1f), M(260f, 0.025f, 0.7f), M(520f, 0.015f, 0.5f), M(1100f, 0.008f, 0.3f)),
                        ModeGain = 1f, ModeSpread = 0.05f,
                        NoiseGain = 0.06f, NoiseAttack = 0.002f, NoiseDecay = 0.03f,
                        NoiseLowHz = 1000f, NoiseHighHz = 5000f, NoiseFlutter = 0.5f,
                    };
                // Two light impacts 0.07 apart with Peak 0.3, used for any kind other than Hit,
                // Break and Place.
                default:
                    return new SoundRecipe
                    {
                        Duration = 0.24f, Peak = 0.3f,
                        Impacts = 2, ImpactSpacing = 0.07f, ImpactFalloff = 0.6f,
                        ContactTime = 0.0015f, ContactNoise = 0.4f, ImpactGain = 0.08f,
                        Modes = Modes(M(150f, 0.012f, 1f), M(420f, 0.008f, 0.6f), M(1200f, 0.004f, 0.4f)),
                        ModeGain = 1f, ModeSpread = 0.08f,
                        NoiseGain = 0.15f, NoiseAttack = 0.003f, NoiseDecay = 0.03f,
                        NoiseLowHz = 2000f, NoiseHighHz = 7000f, NoiseFlutter = 0.7f,
                        Debris = 6, DebrisSpread = 0.05f,
                        DebrisLowHz = 2500f, DebrisHighHz = 7000f, DebrisDecay = 0.001f,
                        DebrisNoise = 0.8f, DebrisGain = 0.12f,
                    };
            }
        }

        /// <summary>
        /// Used only by Hit, for stone struck with a non-matching tool. Its duration of 0.20 is
        /// shorter than Stone's 0.30 hit, and Hit's tool case then appends modes after its five.
        /// </summary>
        private static SoundRecipe RockKnock()
        {
            return new SoundRecipe
            {
                Duration = 0.20f,
                Peak = 0.55f,
                ContactTime = 0.00015f, ContactNoise = 0.6f, ImpactGain = 0.3f,
                Modes = Modes(
                    M(240f, 0.015f, 1f),
                    M(610f, 0.009f, 0.8f), M(1350f, 0.006f, 0.6f),
                    M(2700f, 0.025f, 0.25f), M(4150f, 0.018f, 0.15f)),
                ModeGain = 1f, ModeSpread = 0.06f,
                NoiseGain = 0.12f, NoiseAttack = 0.001f, NoiseDecay = 0.03f,
                NoiseLowHz = 1500f, NoiseHighHz = 7000f, NoiseFlutter = 0.5f,
                Debris = 7, DebrisStart = 0.004f, DebrisSpread = 0.03f,
                DebrisLowHz = 1800f, DebrisHighHz = 6500f, DebrisDecay = 0.003f,
                DebrisNoise = 0.5f, DebrisGain = 0.3f,
            };
        }

        /// <summary>
        /// Wood's Place recipe sets no noise or debris fields, and its default case sets no debris
        /// fields.
        /// </summary>
        private static SoundRecipe Wood(SoundKind kind)
        {
            switch (kind)
            {
                case SoundKind.Hit:
                    return new SoundRecipe
                    {
                        Duration = 0.24f, Peak = 0.6f,
                        ContactTime = 0.0004f, ContactNoise = 0.4f, ImpactGain = 0.15f,
                        Modes = Modes(M(220f, 0.05f, 1f), M(410f, 0.04f, 0.8f), M(690f, 0.03f, 0.6f), M(1050f, 0.02f, 0.4f), M(1600f, 0.012f, 0.25f)),
                        ModeGain = 1f, ModeSpread = 0.05f,
                        NoiseGain = 0.12f, NoiseAttack = 0.001f, NoiseDecay = 0.02f,
                        NoiseLowHz = 800f, NoiseHighHz = 4000f, NoiseFlutter = 0.6f,
                        Debris = 8, DebrisStart = 0.002f, DebrisSpread = 0.02f,
                        DebrisLowHz = 1500f, DebrisHighHz = 5000f, DebrisDecay = 0.002f,
                        DebrisNoise = 0.7f, DebrisGain = 0.2f,
                    };
                case SoundKind.Break:
                    return new SoundRecipe
                    {
                        Duration = 0.6f, Peak = 0.8f,
                        ContactTime = 0.0003f, ContactNoise = 0.5f, ImpactGain = 0.2f,
                        Modes = Modes(M(140f, 0.08f, 1f), M(260f, 0.06f, 0.8f), M(470f, 0.045f, 0.6f), M(800f, 0.03f, 0.4f)),
                        ModeGain = 1f, ModeSpread = 0.05f,
                        NoiseGain = 0.2f, NoiseAttack = 0.005f, NoiseDecay = 0.1f,
                        NoiseLowHz = 600f, NoiseHighHz = 5000f, NoiseFlutter = 0.85f,
                        Debris = 30, DebrisStart = 0.005f, DebrisSpread = 0.08f,
                        DebrisLowHz = 800f, DebrisHighHz = 6000f, DebrisDecay = 0.003f,
                        DebrisNoise = 0.6f, DebrisGain = 0.35f,
                    };
                case SoundKind.Place:
                    return new SoundRecipe
                    {
                        Duration = 0.32f, Peak = 0.6f,
                        Impacts = 2, ImpactSpacing = 0.03f, ImpactFalloff = 0.2f,
                        ContactTime = 0.001f, ContactNoise = 0.2f, ImpactGain = 0.05f,
                        Modes = Modes(M(180f, 0.06f, 1f), M(350f, 0.045f, 0.8f), M(620f, 0.03f, 0.55f), M(980f, 0.02f, 0.35f)),
                        ModeGain = 1f, ModeSpread = 0.05f,
                    };
                default:
                    return new SoundRecipe
                    {
                        Duration = 0.26f, Peak = 0.3f,
                        Impacts = 2, ImpactSpacing = 0.065f, ImpactFalloff = 0.55f,
                        ContactTime = 0.002f, ContactNoise = 0.25f, ImpactGain = 0.04f,
                        Modes = Modes(M(120f, 0.05f, 1f), M(240f, 0.035f, 0.7f), M(430f, 0.025f, 0.5f), M(760f, 0.015f, 0.3f)),
                        ModeGain = 1f, ModeSpread = 0.06f,
                        NoiseGain = 0.05f, NoiseAttack = 0.003f, NoiseDecay = 0.025f,
                        NoiseLowHz = 1000f, NoiseHighHz = 4000f, NoiseFlutter = 0.6f,
                    };
            }
        }

        /// <summary>
        /// Dirt keeps its modes at or below 200 Hz and sets no ImpactGain. Its Hit, Break and Place
        /// debris bands stay at or below 2000 Hz, while the default case moves noise and debris
        /// higher.
        /// </summary>
        private static SoundRecipe Dirt(SoundKind kind)
        {
            switch (kind)
            {
                case SoundKind.Hit:
                    return new SoundRecipe
                    {
                        Duration = 0.22f, Peak = 0.5f,
                        ContactTime = 0.004f, ContactNoise = 0.5f,
                        Modes = Modes(M(90f, 0.02f, 1f), M(200f, 0.012f, 0.5f)),
                        ModeGain = 1f, ModeSpread = 0.08f,
                        NoiseGain = 0.3f, NoiseAttack = 0.003f, NoiseDecay = 0.04f,
                        NoiseLowHz = 200f, NoiseHighHz = 2500f, NoiseFlutter = 0.7f,
                        Debris = 15, DebrisStart = 0.003f, DebrisSpread = 0.04f,
                        DebrisLowHz = 300f, DebrisHighHz = 2000f, DebrisDecay = 0.0015f,
                        DebrisNoise = 0.9f, DebrisGain = 0.3f,
                    };
                case SoundKind.Break:
                    return new SoundRecipe
                    {
                        Duration = 0.5f, Peak = 0.7f,
                        ContactTime = 0.005f, ContactNoise = 0.5f,
                        Modes = Modes(M(80f, 0.03f, 1f), M(170f, 0.015f, 0.5f)),
                        ModeGain = 1f, ModeSpread = 0.08f,
                        NoiseGain = 0.3f, NoiseAttack = 0.01f, NoiseDecay = 0.12f,
                        NoiseLowHz = 150f, NoiseHighHz = 1800f, NoiseFlutter = 0.8f,
                        Debris = 30, DebrisStart = 0.01f, DebrisSpread = 0.12f,
                        DebrisLowHz = 200f, DebrisHighHz = 1800f, DebrisDecay = 0.002f,
                        DebrisNoise = 0.9f, DebrisGain = 0.4f,
                    };
                case SoundKind.Place:
                    return new SoundRecipe
                    {
                        Duration = 0.25f, Peak = 0.55f,
                        ContactTime = 0.006f, ContactNoise = 0.4f,
                        Modes = Modes(M(80f, 0.03f, 1f), M(170f, 0.015f, 0.4f)),
                        ModeGain = 1f, ModeSpread = 0.08f,
                        NoiseGain = 0.2f, NoiseAttack = 0.004f, NoiseDecay = 0.04f,
                        NoiseLowHz = 150f, NoiseHighHz = 1500f, NoiseFlutter = 0.6f,
                        Debris = 6, DebrisStart = 0.005f, DebrisSpread = 0.03f,
                        DebrisLowHz = 250f, DebrisHighHz = 1500f, DebrisDecay = 0.0015f,
                        DebrisNoise = 0.9f, DebrisGain = 0.2f,
                    };
                default:
                    return new SoundRecipe
                    {
                        Duration = 0.26f, Peak = 0.32f,
                        Impacts = 2, ImpactSpacing = 0.06f, ImpactFalloff = 0.6f,
                        ContactTime = 0.005f, ContactNoise = 0.3f,
                        Modes = Modes(M(90f, 0.02f, 1f), M(190f, 0.01f, 0.4f)),
                        ModeGain = 1f, ModeSpread = 0.08f,
                        NoiseGain = 0.25f, NoiseAttack = 0.008f, NoiseDecay = 0.05f,
                        NoiseLowHz = 600f, NoiseHighHz = 5000f, NoiseFlutter = 0.7f,
                        Debris = 12, DebrisSpread = 0.05f,
                        DebrisLowHz = 1500f, DebrisHighHz = 6000f, DebrisDecay = 0.0008f,
                        DebrisNoise = 0.9f, DebrisGain = 0.2f,
                    };
            }
        }

        /// <summary>
        /// Sand uses a single mode with ModeGain between 0.3 and 0.5. Its texture comes from many
        /// short debris grains, up to 120 on Break, each with DebrisDecay 0.0004.
        /// </summary>
        private static SoundRecipe Sand(SoundKind kind)
        {
            switch (kind)
            {
                case SoundKind.Hit:
                    return new SoundRecipe
                    {
                        Duration = 0.22f, Peak = 0.45f,
                        ContactTime = 0.006f, ContactNoise = 0.5f,
                        Modes = Modes(M(120f, 0.015f, 1f)), ModeGain = 0.4f, ModeSpread = 0.08f,
                        NoiseGain = 0.3f, NoiseAttack = 0.003f, NoiseDecay = 0.05f,
                        NoiseLowHz = 1000f, NoiseHighHz = 7000f, NoiseFlutter = 0.6f,
                        Debris = 60, DebrisStart = 0.002f, DebrisSpread = 0.05f,
                        DebrisLowHz = 2000f, DebrisHighHz = 9000f, DebrisDecay = 0.0004f,
                        DebrisNoise = 0.8f, DebrisGain = 0.25f,
                    };
                case SoundKind.Break:
                    return new SoundRecipe
                    {
                        Duration = 0.55f, Peak = 0.65f,
                        ContactTime = 0.008f, ContactNoise = 0.5f,
                        Modes = Modes(M(110f, 0.02f, 1f)), ModeGain = 0.3f, ModeSpread = 0.08f,
                        NoiseGain = 0.35f, NoiseAttack = 0.01f, NoiseDecay = 0.15f,
                        NoiseLowHz = 500f, NoiseHighHz = 6000f, NoiseFlutter = 0.5f,
                        Debris = 120, DebrisStart = 0.005f, DebrisSpread = 0.12f,
                        DebrisLowHz = 1500f, DebrisHighHz = 9000f, DebrisDecay = 0.0004f,
                        DebrisNoise = 0.8f, DebrisGain = 0.25f,
                    };
                case SoundKind.Place:
                    return new SoundRecipe
                    {
                        Duration = 0.25f, Peak = 0.5f,
                        ContactTime = 0.007f, ContactNoise = 0.5f,
                        Modes = Modes(M(100f, 0.02f, 1f)), ModeGain = 0.5f, ModeSpread = 0.08f,
                        NoiseGain = 0.3f, NoiseAttack = 0.005f, NoiseDecay = 0.06f,
                        NoiseLowHz = 600f, NoiseHighHz = 5000f, NoiseFlutter = 0.5f,
                        Debris = 40, DebrisStart = 0.003f, DebrisSpread = 0.04f,
                        DebrisLowHz = 1500f, DebrisHighHz = 8000f, DebrisDecay = 0.0004f,
                        DebrisNoise = 0.8f, DebrisGain = 0.2f,
                    };
                default:
                    return new SoundRecipe
                    {
                        Duration = 0.26f, Peak = 0.28f,
                        Impacts = 2, ImpactSpacing = 0.07f, ImpactFalloff = 0.7f,
                        ContactTime = 0.008f, ContactNoise = 0.5f,
                        Modes = Modes(M(100f, 0.015f, 1f)), ModeGain = 0.3f, ModeSpread = 0.08f,
                        NoiseGain = 0.25f, NoiseAttack = 0.006f, NoiseDecay = 0.05f,
                        NoiseLowHz = 800f, NoiseHighHz = 6000f, NoiseFlutter = 0.6f,
                        Debris = 50, DebrisSpread = 0.06f,
                        DebrisLowHz = 2000f, DebrisHighHz = 8000f, DebrisDecay = 0.0004f,
                        DebrisNoise = 0.8f, DebrisGain = 0.22f,
                    };
            }
        }

        /// <summary>
        /// Only Leaves' Break sets modes and contact. The Hit, Place and default recipes are made
        /// of noise and debris alone.
        /// </summary>
        private static SoundRecipe Leaves(SoundKind kind)
        {
            switch (kind)
            {
                case SoundKind.Hit:
                    return new SoundRecipe
                    {
                        Duration = 0.24f, Peak = 0.4f,
                        NoiseGain = 0.4f, NoiseAttack = 0.008f, NoiseDecay = 0.08f,
                        NoiseLowHz = 1500f, NoiseHighHz = 9000f, NoiseFlutter = 0.9f,
                        Debris = 25, DebrisSpread = 0.06f,
                        DebrisLowHz = 2000f, DebrisHighHz = 8000f, DebrisDecay = 0.0006f,
                        DebrisNoise = 0.7f, DebrisGain = 0.25f,
                    };
                case SoundKind.Break:
                    return new SoundRecipe
                    {
                        Duration = 0.6f, Peak = 0.55f,
                        ContactTime = 0.0003f, ContactNoise = 0.6f, ImpactGain = 0.1f,
                        Modes = Modes(M(1800f, 0.006f, 1f), M(3100f, 0.004f, 0.6f)),
                        ModeGain = 0.4f, ModeSpread = 0.1f,
                        NoiseGain = 0.4f, NoiseAttack = 0.015f, NoiseDecay = 0.2f,
                        NoiseLowHz = 1000f, NoiseHighHz = 9000f, NoiseFlutter = 0.9f,
                        Debris = 50, DebrisSpread = 0.15f,
                        DebrisLowHz = 2000f, DebrisHighHz = 8000f, DebrisDecay = 0.0006f,
                        DebrisNoise = 0.7f, DebrisGain = 0.25f,
                    };
                case SoundKind.Place:
                    return new SoundRecipe
                    {
                        Duration = 0.25f, Peak = 0.4f,
                        NoiseGain = 0.4f, NoiseAttack = 0.01f, NoiseDecay = 0.07f,
                        NoiseLowHz = 1200f, NoiseHighHz = 8000f, NoiseFlutter = 0.85f,
                        Debris = 15, DebrisSpread = 0.05f,
                        DebrisLowHz = 2000f, DebrisHighHz = 7000f, DebrisDecay = 0.0006f,
                        DebrisNoise = 0.7f, DebrisGain = 0.2f,
                    };
                default:
                    return new SoundRecipe
                    {
                        Duration = 0.24f, Peak = 0.25f,
                        NoiseGain = 0.4f, NoiseAttack = 0.01f, NoiseDecay = 0.07f,
                        NoiseLowHz = 1500f, NoiseHighHz = 8500f, NoiseFlutter = 0.9f,
                        Debris = 30, DebrisSpread = 0.06f,
                        DebrisLowHz = 2000f, DebrisHighHz = 8000f, DebrisDecay = 0.0006f,
                        DebrisNoise = 0.7f, DebrisGain = 0.25f,
                    };
            }
        }

        /// <summary>
        /// Glass Hit and Place set no noise or debris fields, so only the ringing modes sound.
        /// Break adds 70 debris grains reaching 11000 Hz, with the longest DebrisDecay in the
        /// class, 0.03.
        /// </summary>
        private static SoundRecipe Glass(SoundKind kind)
        {
            switch (kind)
            {
                case SoundKind.Hit:
                    return new SoundRecipe
                    {
                        Duration = 0.45f, Peak = 0.45f,
                        ContactTime = 0.00025f, ContactNoise = 0.2f, ImpactGain = 0.1f,
                        Modes = Modes(M(1450f, 0.12f, 1f), M(2650f, 0.09f, 0.7f), M(3900f, 0.07f, 0.5f), M(5600f, 0.05f, 0.35f), M(7400f, 0.035f, 0.2f), M(300f, 0.02f, 0.3f)),
                        ModeGain = 1f, ModeSpread = 0.03f,
                    };
                case SoundKind.Break:
                    return new SoundRecipe
                    {
                        Duration = 0.9f, Peak = 0.8f,
                        ContactTime = 0.00015f, ContactNoise = 0.4f, ImpactGain = 0.3f,
                        Modes = Modes(M(1300f, 0.03f, 1f), M(2400f, 0.025f, 0.7f), M(3600f, 0.02f, 0.5f)),
                        ModeGain = 0.8f, ModeSpread = 0.05f,
                        NoiseGain = 0.2f, NoiseAttack = 0.002f, NoiseDecay = 0.08f,
                        NoiseLowHz = 2000f, NoiseHighHz = 10000f, NoiseFlutter = 0.6f,
                        Debris = 70, DebrisStart = 0.005f, DebrisSpread = 0.14f,
                        DebrisLowHz = 2500f, DebrisHighHz = 11000f, DebrisDecay = 0.03f,
                        DebrisNoise = 0.25f, DebrisGain = 0.3f,
                    };
                case SoundKind.Place:
                    return new SoundRecipe
                    {
                        Duration = 0.38f, Peak = 0.45f,
                        ContactTime = 0.0006f, ContactNoise = 0.2f, ImpactGain = 0.05f,
                        Modes = Modes(M(200f, 0.02f, 0.6f), M(900f, 0.08f, 1f), M(1650f, 0.06f, 0.7f), M(2450f, 0.045f, 0.5f), M(3500f, 0.03f, 0.3f)),
                        ModeGain = 1f, ModeSpread = 0.04f,
                    };
                default:
                    return new SoundRecipe
                    {
                        Duration = 0.24f, Peak = 0.3f,
                        Impacts = 2, ImpactSpacing = 0.07f, ImpactFalloff = 0.6f,
                        ContactTime = 0.0015f, ContactNoise = 0.3f, ImpactGain = 0.05f,
                        Modes = Modes(M(180f, 0.012f, 0.8f), M(800f, 0.03f, 1f), M(1500f, 0.025f, 0.7f), M(2300f, 0.02f, 0.5f)),
                        ModeGain = 1f, ModeSpread = 0.05f,
                        NoiseGain = 0.05f, NoiseAttack = 0.003f, NoiseDecay = 0.02f,
                        NoiseLowHz = 2000f, NoiseHighHz = 7000f, NoiseFlutter = 0.6f,
                    };
            }
        }

        /// <summary>
        /// Shorthand for the SoundMode constructor that keeps the recipe literals compact.
        /// </summary>
        private static SoundMode M(float hz, float decay, float gain)
        {
            return new SoundMode(hz, decay, gain);
        }

        /// <summary>
        /// Returns the array that the params call already built, so each recipe literal gets its
        /// own new array and nothing is copied here.
        /// </summary>
        private static SoundMode[] Modes(params SoundMode[] modes)
        {
            return modes;
        }

        /// <summary>
        /// Returns a new array with the base modes first and the extra ones after, leaving both
        /// inputs unchanged. A null base counts as empty. For example, RockKnock's five modes plus
        /// the hand's two give seven, with 140 and 320 Hz at indices 5 and 6.
        /// </summary>
        private static SoundMode[] WithModes(SoundMode[] modes, params SoundMode[] more)
        {
            int count = modes != null ? modes.Length : 0;
            var combined = new SoundMode[count + more.Length];
            for (int i = 0; i < count; i++) combined[i] = modes[i];
            for (int i = 0; i < more.Length; i++) combined[count + i] = more[i];
            return combined;
        }
    }
}
