using UnityEngine;
using UnityEngine.Rendering;
using VoxelGame.Core.Simulation;
using VoxelGame.Networking;

namespace VoxelGame.World
{
    /// <summary>
    /// Drives the scene lighting from the world's day cycle: the sun's direction and warmth, the night's moonlight, and
    /// the night tint of the ambient light and fog. By day the directional light keeps its inspector colour, strength
    /// and shadows, dimmed as the sun nears the horizon; at night the moon takes over as the scene's light — blue-white,
    /// scaled by its lit part, with shadows only when it is bright enough.
    ///
    /// The time is the server's tick count from the last <see cref="PlayerStateEvent"/>, advanced locally between
    /// messages.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DayNightCycle : GameConnectionListener
    {
        [SerializeField]
        [Tooltip("The sun: the scene's directional light.")]
        private Light _sun;

        [Header("Ambient light")]
        [SerializeField] private Color _daySky = new Color(0.62f, 0.68f, 0.76f);
        [SerializeField] private Color _dayEquator = new Color(0.50f, 0.52f, 0.54f);
        [SerializeField] private Color _dayGround = new Color(0.32f, 0.30f, 0.28f);

        [SerializeField]
        [Tooltip("The ambient light at night, all directions: dark, with a cool blue tint (the art direction's \"night blue\"). " +
            "Enough to make out the ground near by, not to see far. Brighter since the night stopped reflecting the day sky, " +
            "which had lit everything grey.")]
        private Color _night = new Color(0.13f, 0.16f, 0.28f);

        [Header("Sunlight")]
        [SerializeField]
        [Tooltip("The sunlight's colour when the sun stands low (\"sunrise warm\"); the day colour is the light's own.")]
        private Color _lowSun = new Color(1.0f, 0.62f, 0.4f);

        [SerializeField]
        [Range(0.05f, 1f)]
        [Tooltip("Up to which height of the sun (sine of its elevation) the light is warm, fading to the day colour.")]
        private float _warmUpTo = 0.35f;

        [SerializeField]
        [Range(0, 30)]
        [Tooltip("Sun height in degrees above which the sunlight is at full strength. " +
            "Below it the direct light fades, as the air dims a real low sun (see the class remarks).")]
        private float _fullSunAbove = 12f;

        [SerializeField]
        [Range(0, 30)]
        [Tooltip("Sun height in degrees below which only Horizon Sun is left: the heights at which a sun leaks " +
            "thin lines into caves and pits (up to about 6°, see the class remarks).")]
        private float _dimSunBelow = 6f;

        [SerializeField, Range(0f, 1f)]
        [Tooltip("Share of the sunlight left with the sun below Dim Sun Below: a low sun still lights the land a little.")]
        private float _horizonSun = 0.3f;

        [Header("Reflections")]
        [SerializeField, Range(0f, 1f)]
        [Tooltip("How strongly surfaces reflect the sky at night, of the scene's day strength. The reflected sky is the " +
            "day's, so anything above 0 lights the night grey.")]
        private float _nightReflections;

        [Header("Fog")]
        [SerializeField]
        [Tooltip("The fog at night, close to the night sky, a little blue. The day fog is the scene's.")]
        private Color _nightFog = new Color(0.015f, 0.02f, 0.05f);

        [SerializeField, Range(0f, 1f)]
        [Tooltip("The moonlight at a full moon, of the sunlight's full strength.")]
        private float _moonStrength = 0.12f;

        [SerializeField]
        [Tooltip("The moonlight's colour: cool blue-white (the art direction's night blue).")]
        private Color _moonColor = new Color(0.72f, 0.8f, 1f);

        [SerializeField, Range(0, 60)]
        [Tooltip("Sun depth in degrees under the horizon from which the light may turn to the moon: the sun's sky must " +
            "be black there (see the class remarks).")]
        private float _moonFromSunBelow = 28f;

        [SerializeField, Range(0, 60)]
        [Tooltip("Sun depth in degrees under the horizon from which the moon gives its full light.")]
        private float _moonFullBelow = 34f;

        [Header("Moon")]
        [UnityEngine.Serialization.FormerlySerializedAs("_nightSkyShader")]
        [SerializeField]
        [Tooltip("The sun's, the stars', the Milky Way's and the moon's shader (Talrivan/Sky), which SkyView draws with. " +
            "Referenced here so a built game has it.")]
        private Shader _skyShader;

        /// <summary>The moon's height (sine of its elevation) where its light starts: it comes over the horizon.</summary>
        private const float MoonLightRise = 0.0175f;

        /// <summary>The moon's height (sine of its elevation) where the procedural sky turns fully moonlit.</summary>
        private const float MoonSkyRise = 0.20f;

        /// <summary>The moon's height (sine of its elevation) where the night's ambient light reaches its full level.</summary>
        private const float MoonAmbientRise = 0.10f;

        [SerializeField, Range(0f, 1f)]
        [Tooltip("The procedural sky's exposure under a full moon high up: a dim moonlit sky.")]
        private float _moonSkyExposure = 0.03f;

        [SerializeField, Range(0f, 1f)]
        [Tooltip("The lit part of the moon from which its light casts shadows.")]
        private float _moonShadowsFrom = 0.25f;

        [SerializeField, Range(0f, 1f)]
        [Tooltip("The lit part of the moon under which it gives no light.")]
        private float _moonOffBelow = 0.02f;

        [SerializeField, Min(0f)]
        [Tooltip("The night's ambient light, of Night, at a new moon.")]
        private float _newMoonNight = 0.8f;

        [SerializeField, Min(0f)]
        [Tooltip("The night's ambient light, of Night, under a full moon high up.")]
        private float _fullMoonNight = 1.25f;

        private static readonly int SkyExposure = Shader.PropertyToID("_Exposure");
        private static readonly int SkySunSize = Shader.PropertyToID("_SunSize");

        /// <summary>The skybox's own sun disc size: practically none, the sun is drawn by the sky shader.</summary>
        public const float NoSunDisc = 0.0005f;

        /// <summary>The shader the sun, the stars, the Milky Way and the moon are drawn with — <see cref="SkyView"/>'s.</summary>
        public Shader SkyShader => _skyShader;
        private Material _skySource;
        private Material _sky;

        private Color _daySunColor = Color.white;
        private float _dayExposure;
        private Color _dayFog;
        private float _dayReflections;
        private float _daySunIntensity;
        private LightShadows _dayShadows;

        /// <summary>The server's tick count: world age at the last message, plus what has passed since on this client.</summary>
        private double _tick;
        private bool _hasTick;

        /// <summary>The time the day cycle is driven at — the server's tick count, advanced on this client.</summary>
        public double Tick => _tick;

        /// <summary>Whether a message has set the cycle yet.</summary>
        public bool HasServerTime => _hasTick;

        /// <summary>The time of day, as the core day cycle reads the tick count.</summary>
        public double TimeOfDay => DayCycle.TimeOfDay(_tick);

        /// <summary>How strongly the sun lights the day at the current time of day.</summary>
        public float Daylight => (float)DayCycle.Daylight(TimeOfDay);

        /// <summary>The world's age in days (offset by half a day), as the moon's phase reads it.</summary>
        public double Days => 0.5 + _tick / 180000d;

        /// <summary>The direction towards the sun — the sky's rotation input.</summary>
        public Vector3 TowardsSun { get; private set; }

        /// <summary>The direction towards the moon — the sky's rotation input.</summary>
        public Vector3 TowardsMoon { get; private set; }

        /// <summary>The moon's currently showing phase (see <see cref="NightSky.Phase"/>).</summary>
        public float MoonPhase { get; private set; }

        /// <summary>The moon's lit part: 0 at a new moon, 1 at a full moon.</summary>
        public float MoonIllumination { get; private set; }

        /// <summary>Whether the sunlight is the moon's (night): shared by the sun and the procedural sky.</summary>
        public bool LightFollowsMoon { get; private set; }

        /// <summary>Hands over the directional light to drive (the scene's; not this object's).</summary>
        public void Configure(Light sun)
        {
            // Start captures the day intensity, colour and shadows from the light assigned here. A
            // light handed over after Start is driven from the earlier light's values, or from
            // zeros.
            _sun = sun;
        }

        private void Start()
        {
            // The day values must be read before the first Apply, which overwrites fog,
            // reflections and the light with cycle values.
            _dayFog = RenderSettings.fogColor;
            _dayReflections = RenderSettings.reflectionIntensity;
            if (_sun != null)
            {
                _daySunIntensity = _sun.intensity;
                _daySunColor = _sun.color;
                _dayShadows = _sun.shadows;
            }

            // A local copy of the skybox material with no sun disc, so the exposure can follow the night without
            // touching the project asset.
            Material source = RenderSettings.skybox;
            // Only a skybox with both an exposure and a sun size property is copied. Otherwise
            // _sky stays null and Apply leaves the sky alone.
            if (source != null && source.HasProperty(SkyExposure) && source.HasProperty(SkySunSize))
            {
                _skySource = source;
                _sky = new Material(source)
                {
                    name = source.name + " (Talrivan)",
                    hideFlags = HideFlags.DontSave,
                };
                // This is read from the source, so the copy's later exposure changes never alter
                // the day value.
                _dayExposure = source.GetFloat(SkyExposure);
                _sky.SetFloat(SkySunSize, NoSunDisc);
                RenderSettings.skybox = _sky;
            }

            // Trilight ambient: sky, equator and ground colours.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            Apply();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (_sky != null)
            {
                // The original is restored only if the skybox is still the copy. A skybox set by
                // something else is left in place.
                if (RenderSettings.skybox == _sky)
                {
                    RenderSettings.skybox = _skySource;
                }

                // The copy is DontSave, so it is destroyed here explicitly.
                Destroy(_sky);
                _sky = null;
            }
        }

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            if (gameEvent is PlayerStateEvent state)
            {
                // The server value replaces the locally advanced tick without smoothing, so the
                // light can jump slightly.
                _tick = state.Tick;
                _hasTick = true;
            }
        }

        private void Update()
        {
            // Until the first message the tick stays 0, and the cycle shows the time of tick 0.
            if (_hasTick)
            {
                // The tick advances 50 per second of scaled game time. The next PlayerStateEvent
                // replaces it outright, so any drift snaps back. At this rate the 180000 ticks of
                // a Days unit take 3600 seconds.
                _tick += Time.deltaTime * 50f;
            }

            Apply();
        }

        /// <summary>The moon's share of the light (0..1): none while the moon is nearly dark or below the horizon,
        /// otherwise the takeover as the sun sinks (<see cref="MoonTakeOver"/>) times the moon's rise over the horizon.</summary>
        public float MoonlightShare(float sunHeight, float moonHeight, float illumination)
        {
            // A moon below the horizon, or lit less than _moonOffBelow, gives no light at all.
            if (illumination < _moonOffBelow || moonHeight <= 0f)
            {
                return 0f;
            }

            // SmoothStep clamps its input, so the rise is complete at moon height 0.0175 (about
            // 1°).
            return MoonTakeOver(sunHeight) * Mathf.SmoothStep(0f, 1f, moonHeight / MoonLightRise);
        }

        /// <summary>The share of the night's light the moon gets as the sun passes: 0 above -<see cref="_moonFromSunBelow"/>
        /// degrees, 1 from -<see cref="_moonFullBelow"/> — the sine thresholds.</summary>
        private float MoonTakeOver(float sunHeight)
        {
            float from = Mathf.Sin(_moonFromSunBelow * Mathf.Deg2Rad);
            float to = Mathf.Sin(_moonFullBelow * Mathf.Deg2Rad);
            // With the defaults (28° and 34°) the thresholds are sines of about 0.469 and 0.559.
            // The share is 0 above sun height -0.469 and 1 below -0.559. The Max keeps the
            // division finite when the depths are equal or reversed, which turns the fade into a
            // step.
            return Mathf.SmoothStep(0f, 1f, (-sunHeight - from) / Mathf.Max(to - from, 1e-4f));
        }

        /// <summary>How much of the sunlight is left at this sun height (sine), 1..<see cref="_horizonSun"/>: full once the
        /// sun is <see cref="_fullSunAbove"/>° up, only <see cref="_horizonSun"/> below <see cref="_dimSunBelow"/>°, a
        /// smooth line between.</summary>
        public float LowSunDimming(float sunHeight)
        {
            // The clamp keeps Asin from returning NaN when the height rounds slightly past ±1.
            float degrees = Mathf.Asin(Mathf.Clamp(sunHeight, -1f, 1f)) * Mathf.Rad2Deg;
            // Both early returns come first, so the division below runs only when _fullSunAbove
            // exceeds _dimSunBelow.
            if (degrees >= _fullSunAbove)
            {
                return 1f;
            }

            if (degrees <= _dimSunBelow)
            {
                return _horizonSun;
            }

            // With the defaults (6°, 12°, 0.3), a sun at 9° gives t = 0.5 and 0.65 of the light.
            float t = Mathf.SmoothStep(0f, 1f, (degrees - _dimSunBelow) / (_fullSunAbove - _dimSunBelow));
            return Mathf.Lerp(_horizonSun, 1f, t);
        }

        private void Apply()
        {
            double timeOfDay = TimeOfDay;
            float daylight = Daylight;
            Vector3 towardsSun = NightSky.SunDirection(timeOfDay);

            MoonPhase = NightSky.Phase(Days);
            Vector3 towardsMoon = NightSky.MoonDirection(timeOfDay, MoonPhase);
            TowardsSun = towardsSun;
            TowardsMoon = towardsMoon;
            MoonIllumination = NightSky.Illumination(MoonPhase);

            // The sunlight turns to the moon's at night (MoonlightShare).
            float moonlightShare = MoonlightShare(towardsSun.y, towardsMoon.y, MoonIllumination);
            // Any share above 0 hands the whole light to the moon. The intensity then starts near
            // 0 because the share still multiplies it.
            LightFollowsMoon = moonlightShare > 0f;

            if (_sun != null)
            {
                if (LightFollowsMoon)
                {
                    // The light's forward points away from the moon, towards the scene.
                    _sun.transform.rotation = Quaternion.LookRotation(-towardsMoon, Vector3.up);
                    // Example: day intensity 1 under a full moon high up gives 1 × 0.12 × 1 × 1 ×
                    // 1 = 0.12. A low moon is dimmed by the same curve as a low sun.
                    _sun.intensity = _daySunIntensity * _moonStrength * MoonIllumination * LowSunDimming(towardsMoon.y) * moonlightShare;
                    _sun.color = _moonColor;
                    _sun.shadows = MoonIllumination >= _moonShadowsFrom ? _dayShadows : LightShadows.None;
                }
                else
                {
                    _sun.transform.rotation = Quaternion.LookRotation(-towardsSun, Vector3.up);
                    _sun.intensity = _daySunIntensity * daylight * LowSunDimming(towardsSun.y);
                    // Negative heights clamp to the full warm colour. With _warmUpTo 0.35, height
                    // 0.175 is halfway to the day colour.
                    _sun.color = Color.Lerp(_lowSun, _daySunColor, Mathf.Clamp01(towardsSun.y / _warmUpTo));
                    // Shadows switch off once daylight is practically 0.
                    _sun.shadows = daylight > 0.001f ? _dayShadows : LightShadows.None;
                }
            }

            if (_sky != null)
            {
                // At night the procedural sky is lit by the moon, as it takes over and rises; by day it keeps the
                // scene's exposure.
                float moonSky = _moonSkyExposure * MoonIllumination * MoonTakeOver(towardsSun.y)
                    * Mathf.SmoothStep(0f, 1f, towardsMoon.y / MoonSkyRise);
                // The day exposure applies whenever the light is not the moon's, including
                // twilight before the takeover.
                _sky.SetFloat(SkyExposure, LightFollowsMoon ? moonSky : _dayExposure);
            }

            // Night: dark and blue, a little brighter under a risen, well-lit moon; day: the inspector's values.
            float moonAmbient = Mathf.SmoothStep(0f, 1f, towardsMoon.y / MoonAmbientRise);
            // The multiplier runs from 0.8 at a new moon to 1.25 under a full moon at height 0.10
            // or more. A half-lit moon well up gives 1.025.
            Color night = _night * Mathf.Lerp(_newMoonNight, _fullMoonNight, MoonIllumination * moonAmbient);
            // At daylight 1 the night colour has no effect. At 0 it alone remains.
            RenderSettings.ambientSkyColor = Color.Lerp(night, _daySky, daylight);
            RenderSettings.ambientEquatorColor = Color.Lerp(night, _dayEquator, daylight);
            // At night the ground gets 0.6 of the night colour, darker than sky and equator.
            RenderSettings.ambientGroundColor = Color.Lerp(night * 0.6f, _dayGround, daylight);
            RenderSettings.fogColor = Color.Lerp(_nightFog, _dayFog, daylight);
            // At night the reflections are _dayReflections × _nightReflections, which is none with
            // the default 0.
            RenderSettings.reflectionIntensity = _dayReflections * Mathf.Lerp(_nightReflections, 1f, daylight);
        }
    }
}
