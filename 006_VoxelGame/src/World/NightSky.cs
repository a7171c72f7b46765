using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelGame.World
{
    /// <summary>
    /// The night sky: a seeded star catalogue with a galactic band, the sun's and moon's paths,
    /// the moon's phase, texture and lighting, and how much of each star is shown.
    /// Pure math, no scene state.
    /// </summary>
    public static class NightSky
    {
        /// <summary>Tilt of the sun's path in degrees; the pole leans by the same angle.</summary>
public const float PathTilt = 30f;

        /// <summary>Stars scattered over the whole sphere.</summary>
public const int FieldStars = 1800;
        /// <summary>Dim stars gathered along the galactic band.</summary>
public const int MilkyWayStars = 3200;
        /// <summary>Default catalogue seed, so the same sky comes out every time.</summary>
public const int Seed = 2026;

public const float GlowHalfWidthDegrees = 30f;

        /// <summary>Galactic latitude from which the band's glow fades out over ten degrees.</summary>
private const float GlowWindowFromDegrees = 20f;

/// <summary>
/// SizeDegrees draws stars below this brightness at the smallest size.
/// </summary>
public const float StarsGoneAtDaylight = 0.35f;

        /// <summary>Length of one lunar cycle in days.</summary>
public const int DaysPerMonth = 8;

        /// <summary>How far, in degrees, the moon wanders off the sun's path over a cycle.</summary>
public const float MoonDegrees = 5f;

        /// <summary>Side of the moon texture in pixels.</summary>
public const int MoonSize = 32;

        /// <summary>Radius of the moon disc in the texture.</summary>
public const float MoonRadiusPixels = 15.5f;

        /// <summary>Least light on the moon's dark side; also the faintest field star.</summary>
public const float Earthshine = 0.05f;

        /// <summary>The axis the sky turns about.</summary>
public static Vector3 Pole =>
            new Vector3(0f, Mathf.Sin(PathTilt * Mathf.Deg2Rad), Mathf.Cos(PathTilt * Mathf.Deg2Rad));

        /// <summary>Point on the tilted path at the given angle, so the sun, the moon and anything
        /// else on the path can never disagree.</summary>
public static Vector3 OnPath(float angle)
        {
            const float a = PathTilt * Mathf.Deg2Rad;
            // The path is unit length and perpendicular to Pole. Angle 0 gives (1, 0, 0), and π/2
            // gives the highest point at y ≈ 0.87.
            return new Vector3(Mathf.Cos(angle), Mathf.Sin(angle) * Mathf.Cos(a), -Mathf.Sin(angle) * Mathf.Sin(a));
        }

        /// <summary>Direction of the sun for a time of day in [0, 1).</summary>
public static Vector3 SunDirection(double timeOfDay) =>
            OnPath((float)((timeOfDay - 0.25) * 2 * Math.PI));

        /// <summary>Rotation of the star field about the pole for a time of day.</summary>
        public static Quaternion StarRotation(double timeOfDay) =>
            AxisAngle(Pole, (float)((timeOfDay - 0.25) * 360.0));

        /// <summary>The star catalogue: field stars over the whole sphere, then the galactic band.</summary>
public static List<Star> Catalogue(int seed = Seed)
        {
            // The capacity matches the exact final count.
            var stars = new List<Star>(FieldStars + MilkyWayStars);
            var rng = new System.Random(seed);
            float R() => (float)rng.NextDouble();

            for (var i = 0; i < FieldStars; i++)
            {
                // The fifth power skews the field toward dim stars within [0.05, 1.0). A draw of
                // 0.5 gives about 0.08, and only about a fifth of field stars reach 0.35.
                var brightness = Earthshine + Mathf.Pow(R(), 5f) * 0.95f;
                var tint = R();
                // The tint shares are 18% B, 44% A, 24% G, 11% K and 3% M.
                Color32 color = tint < 0.18f ? new Color32(200, 216, 255, 255)        // B: white-blue
                    : tint < 0.62f ? new Color32(246, 246, 255, 255)                  // A: white
                    : tint < 0.86f ? new Color32(255, 242, 214, 255)                  // G: yellow-white
                    : tint < 0.97f ? new Color32(255, 206, 156, 255)                  // K: orange
                                   : new Color32(255, 170, 138, 255);                 // M: ruddy

                // Initializer members and OnSphere's arguments are evaluated left to right.
                // Reordering them changes which random draw feeds which field, and so changes the
                // whole sky for a seed.
                stars.Add(new Star
                {
                    Direction = OnSphere(R(), R()),   // full sphere
                    Brightness = brightness,
                    Color = color,
                    Phase = R(), Speed = 1.5f + R() * 2.5f,
                });
            }

            // The band: Gaussian in galactic latitude, thinned where the rift cuts through it.
            BandAxes(out var a, out var b);
            // i advances only when a star is added, so rift rejections redraw and the band always
            // holds exactly MilkyWayStars. The number of random draws therefore varies, and any
            // change to the draws here or above reshuffles every later star.
            for (var i = 0; i < MilkyWayStars;)
            {
                var lon = R() * Mathf.PI * 2f;
                // Latitude has a standard deviation of 7°, narrower than the 9° of the glow.
                var lat = Gaussian(R(), R()) * 7f * Mathf.Deg2Rad;
                // Where the rift value is below 0.42, three in four candidates are dropped.
                if (Rift(lon, lat) < 0.42f && R() < 0.75f) continue;          // the rift knocks stars out
                var direction = (a * Mathf.Cos(lon) + b * Mathf.Sin(lon)) * Mathf.Cos(lat)
                              + GalacticPole * Mathf.Sin(lat);
                stars.Add(new Star
                {
                    Direction = direction.normalized,
                    Brightness = 0.04f + R() * 0.18f,
                    Color = R() < 0.3f ? new Color32(214, 224, 255, 255) : new Color32(240, 240, 250, 255),
                    Phase = R(), Speed = 1.5f + R() * 2.5f,
                });
                i++;
            }
            return stars;
        }

        /// <summary>Point on the galactic band at a galactic longitude and latitude, in radians.</summary>
public static Vector3 OnBand(float longitude, float latitude)
        {
            BandAxes(out var a, out var b);
            return ((a * Mathf.Cos(longitude) + b * Mathf.Sin(longitude)) * Mathf.Cos(latitude)
                  + GalacticPole * Mathf.Sin(latitude)).normalized;
        }

        /// <summary>Glow of the galactic band in a catalogue direction: nearness to the plane, cut by
        /// the rift, varied in richness along the band and faded out away from it.</summary>
public static float MilkyWayGlow(Vector3 catalogueDirection)
        {
            // A dot of unit vectors can round past ±1, and clamping keeps Asin from returning NaN.
            var latitude = Mathf.Asin(Mathf.Clamp(Vector3.Dot(catalogueDirection, GalacticPole), -1f, 1f));
            BandAxes(out var a, out var b);
            var longitude = Mathf.Atan2(Vector3.Dot(catalogueDirection, b),
                                        Vector3.Dot(catalogueDirection, a));
            if (longitude < 0f) longitude += Mathf.PI * 2f;

            const float width = 9f * Mathf.Deg2Rad;
            // At 9° off the plane this is e^-0.5 ≈ 0.61.
            var plane = Mathf.Exp(-(latitude * latitude) / (2f * Mathf.Pow(width, 2f)));
            var rift = Rift(longitude, latitude);
            // Richness ranges from 0.1 to 1.0 along the band.
            var richness = 0.55f + 0.45f * Mathf.Sin(longitude + 0.8f);

            // Unity's SmoothStep clamps, so the glow is unfaded up to 20° latitude and zero beyond
            // 30°.
            var fade = Mathf.SmoothStep(1f, 0f, (Mathf.Abs(latitude * Mathf.Rad2Deg) - GlowWindowFromDegrees) / 10f);
            // A rift value at or below 0.3 gives no glow, and the glow is full from about 0.755.
            return plane * Mathf.Clamp01((rift - 0.3f) * 2.2f) * richness * fade;
        }

        /// <summary>How much of a star is shown right now, given its height above the horizon,
        /// the daylight and the time for its twinkle.</summary>
public static float Shown(Star star, float height, float daylight, float seconds)
        {
            if (height <= 0f) return 0f;                 // below the horizon
            // A brightness-1.0 star stays at full strength up to daylight 0.278 and is gone at
            // 0.347. The faintest field star (0.05) reaches only 0.25 even at full night.
            var night = Mathf.Clamp01(
                (star.Brightness * 1.25f - daylight * 3.6f) / 0.25f);
            // Stars reach full strength from height 0.22 up.
            var rise = Mathf.SmoothStep(0f, 1f, height / 0.22f);
            // Twinkle dims a star by up to 30% at the horizon and 8% at height 1 (Lerp clamps), so
            // steady stays in [0.7, 1].
            var steady = 1f - Mathf.Lerp(0.3f, 0.08f, height)
                              * (0.5f + 0.5f * Mathf.Sin((seconds * star.Speed + star.Phase) * 2f * Mathf.PI));
            return star.Brightness * night * rise * steady;
        }

        /// <summary>
        /// The star's quad size in degrees: bright stars are drawn larger.
        /// </summary>
public static float SizeDegrees(float brightness) =>
            brightness < StarsGoneAtDaylight ? 0.08f
          : brightness < 0.75f               ? 0.14f
        :                          0.20f;

        /// <summary>
        /// Moon phase in [0, 1) for a day count, 0 being the new moon.
        /// </summary>
public static float Phase(double days)
        {
            // Day 0 gives phase 0.25 because of the two-day offset. Day 6 gives 0, the new moon.
            // For example, day 3 gives 5/8 = 0.625.
            var p = ((days + 2.0) / DaysPerMonth) % 1.0;
            // The C# remainder keeps the dividend's sign, so negative days give p in (-1, 0);
            // adding one maps it back. For example, day -3 gives -0.125, which becomes 0.875.
            return (float)(p < 0 ? p + 1.0 : p);
        }

        /// <summary>Direction of the moon: on the sun's path, behind the sun by its phase, wandering a
        /// little off the path.</summary>
public static Vector3 MoonDirection(double timeOfDay, float phase) =>
            (OnPath((float)((timeOfDay - 0.25) * 2 * Math.PI) - phase * 2f * Mathf.PI)
           + Pole * Mathf.Sin(MoonDegrees * Mathf.Sin(phase * 2f * Mathf.PI * 3f) * Mathf.Deg2Rad)).normalized;

        /// <summary>Lit fraction of the moon's disc for a phase.</summary>
public static float Illumination(float phase) =>
            0.5f * (1f - Mathf.Cos(phase * 2f * Mathf.PI));

        /// <summary>Albedo of one texel of the moon texture: seas, a rayed crater and small craters;
        /// transparent outside the disc.</summary>
public static Color32 MoonAlbedo(int x, int y)
        {
            // The +0.5 samples texel centres, and 16 is half of MoonSize. With radius 15.5 the
            // disc reaches the centres of the edge texels.
            float u = x + 0.5f - 16f, v = y + 0.5f - 16f;
            float r = Mathf.Sqrt(u * u + v * v) / MoonRadiusPixels;
            if (r > 1f) return new Color32(0, 0, 0, 0);

            // the dark seas
            var f = 0.86f;
            f -= Sea(u, v, -5.5f, 5f, 7.5f, 0.24f);
            f -= Sea(u, v, -8f, -1f, 6f, 0.2f);
            f -= Sea(u, v, 2f, 6f, 4.2f, 0.22f);
            f -= Sea(u, v, 5f, 1.5f, 4.5f, 0.2f);
            f -= Sea(u, v, 6.5f, -3.5f, 3.6f, 0.18f);
            f -= Sea(u, v, 11f, 4f, 2.6f, 0.24f);

            // the bright crater and its rays
            float cu = u - 0.5f, cv = v + 9.5f;
            var cr = Mathf.Sqrt(cu * cu + cv * cv);
            // atan2·7/π spans 14 units, giving 14 rays, each 0.16 of their spacing wide and fading
            // to nothing at 11 texels.
            if (cr < 1.6f) f = 1.02f;
            else if (cr < 11f && Mathf.Repeat(Mathf.Atan2(cv, cu) * 7f / Mathf.PI, 1f) < 0.16f)
                f += 0.06f * (1f - cr / 11f);

            // small craters: dark floor, rim lit on one side
            foreach (var crater in Craters)
            {
                float du = u - crater.x, dv = v - crater.y;
                var d = Mathf.Sqrt(du * du + dv * dv);
                // Inside the radius the crater floor darkens. In the 0.9-texel rim, the quadrant
                // with du < 0 and dv > 0 brightens and the rest darkens.
                if (d < crater.z) f -= 0.1f;
                else if (d < crater.z + 0.9f) f += du < 0f && dv > 0f ? 0.1f : -0.06f;
            }

            // darker towards the limb
            f *= 1f - r * r * 0.18f;
            // The crater centre (1.02) and its rays can push f past 1, and overlapping seas can
            // pull it down, so the value is clamped to a byte.
            var grey = (byte)Mathf.Clamp(f * 236f, 0f, 255f);
            // Blue sits slightly above red and green, giving a faint cool tint.
            return new Color32(grey, grey, (byte)Mathf.Clamp(grey * 1.02f + 2f, 0f, 255f), 255);
        }

        /// <summary>How much a round sea darkens a point.</summary>
private static float Sea(float x, float y, float sx, float sy, float radius, float dark)
        {
            var t = Mathf.Sqrt((x - sx) * (x - sx) + (y - sy) * (y - sy)) / radius;
            return t >= 1f ? 0f : dark * Mathf.SmoothStep(1f, 0.55f, t);
        }

        /// <summary>
        /// Light on a point of the moon's disc for a phase, never darker than <see cref="Earthshine"/>.
        /// </summary>
public static float MoonLight(float dx, float dy, float phase)
        {
            // Max keeps Sqrt from getting a negative value for points just outside the unit disc,
            // which would give NaN.
            var dz = Mathf.Sqrt(Mathf.Max(0f, 1f - dx * dx - dy * dy));
            var angle = phase * 2f * Mathf.PI;
            // Abs keeps the sun on the +x side for every phase, so phases p and 1 - p light the
            // disc the same. At phase 0 the sun is at -z and only Earthshine remains; at 0.5 it is
            // at +z and the disc is full.
            var sunFromMoon = new Vector3(Mathf.Abs(Mathf.Sin(angle)), 0f, -Mathf.Cos(angle));
            var facing = Vector3.Dot(new Vector3(dx, dy, dz), sunFromMoon);
            // The terminator spans facing from -0.025 to about 0.14, and beyond that the light is
            // 0.95.
            return Mathf.Max(Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(facing * 6f + 0.15f)) * 0.95f, Earthshine);
        }

        /// <summary>Two axes spanning the galactic plane.</summary>
        private static void BandAxes(out Vector3 a, out Vector3 b)
        {
            // GalacticPole is not parallel to up, so this cross product is nonzero. b is unit
            // length as the cross of two perpendicular unit vectors. The catalogue, OnBand and
            // MilkyWayGlow all share these axes.
            a = Vector3.Cross(GalacticPole, Vector3.up).normalized;
            b = Vector3.Cross(GalacticPole, a);
        }

        /// <summary>Smooth value noise in [0, 1).</summary>
        private static float Noise(float x, float y)
        {
            var ix = Mathf.FloorToInt(x);
            var iy = Mathf.FloorToInt(y);
            var fx = x - ix;
            var fy = y - iy;
            // The smoothstep fade gives the noise a level slope at lattice points, which hides the
            // grid.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            return Mathf.Lerp(Mathf.Lerp(Hash(ix, iy), Hash(ix + 1, iy), fx),
                              Mathf.Lerp(Hash(ix, iy + 1), Hash(ix + 1, iy + 1), fx), fy);
        }

        /// <summary>Lattice hash in [0, 1).</summary>
        private static float Hash(int x, int y)
        {
            // Multiplications wrap on overflow. Shifts bind tighter than ^, so this is h ^ (h >>
            // 13).
            var h = x * 73856093 ^ y * 19349663 ^ 1652670022;
            var m = (h ^ h >> 13) * 1540483477;
            // Masking off the sign bit keeps % 1000 non-negative, so the result lies in [0,
            // 0.999].
            return ((m ^ m >> 15) & int.MaxValue) % 1000 / 1000f;
        }

        /// <summary>Density of the band along its length; low values are the rift.</summary>
        private static float Rift(float lon, float lat) =>
            Noise(Mathf.Cos(lon) * 1.6f + 3f, Mathf.Sin(lon) * 1.6f + 3.1f) * 0.7f
          + Noise(Mathf.Cos(lon) * 5f + 11f, Mathf.Sin(lon) * 5f + lat * 12f + 9f) * 0.5f;

        /// <summary>Uniform point on the unit sphere from two uniform numbers.</summary>
        private static Vector3 OnSphere(float u, float v)
        {
            // A uniform z gives equal area per height band, so points are uniform over the sphere.
            var z = 2f * u - 1f;
            var angle = 2f * Mathf.PI * v;
            var ring = Mathf.Sqrt(1f - z * z);
            return new Vector3(ring * Mathf.Cos(angle), z, ring * Mathf.Sin(angle));
        }

        /// <summary>Standard normal number from two uniform numbers (Box–Muller).</summary>
        private static float Gaussian(float u1, float u2) =>
            Mathf.Sqrt(-2f * Mathf.Log(Mathf.Max(u1, 1e-6f))) * Mathf.Cos(2f * Mathf.PI * u2);

        private static Quaternion AxisAngle(Vector3 axis, float degrees)
        {
            // The quaternion is built directly, so the axis must be unit length, and Pole is.
            var half = degrees * Mathf.Deg2Rad * 0.5f;
            var s = Mathf.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
        }

        /// <summary>Pole of the galactic plane in catalogue space.</summary>
        public static readonly Vector3 GalacticPole = new Vector3(0.62f, 0.47f, -0.63f).normalized;

        /// <summary>Small moon craters: x, y in texels, z the radius.</summary>
        private static readonly Vector3[] Craters =
        {
            new Vector3(-2f, -6f, 1.8f),
            new Vector3(8f, -8f, 1.5f),
            new Vector3(-10f, 7f, 1.4f),
            new Vector3(3f, -2f, 1.2f),
            new Vector3(-4f, 11f, 1.6f),
        };

        public struct Star
        {
            public Vector3 Direction;
            /// <summary>
            /// Field stars fall in [0.05, 1.0) and band stars in [0.04, 0.22).
            /// </summary>
            public float Brightness;
            public Color32 Color;
            /// <summary>
            /// Twinkle offset in cycles, in [0, 1).
            /// </summary>
            public float Phase;
            /// <summary>
            /// Twinkle rate in cycles per second, in [1.5, 4.0).
            /// </summary>
            public float Speed;
        }
    }

    [Serializable]
    public sealed class SerializedTerrainSettings
    {
        [SerializeField][Tooltip("Same seed + same settings = same world.")]
        int _seed = 12345;

        /// <summary>
        /// Range only limits the inspector slider; Validate writes back the clamped value.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        [Tooltip("How many trees grow, times each biome's own chance. 0 = no trees.")]
        float _treeDensity = 1f;

        public VoxelGame.Core.World.TerrainSettings ToSettings() => new VoxelGame.Core.World.TerrainSettings
        {
            Seed = _seed,
            TreeDensity = _treeDensity,
        };

        /// <summary>What the inspector shows — clamped.</summary>
        public void Validate()
        {
            var settings = ToSettings();            // runs the settings' clamping
            // Only tree density is written back, and the seed stays as entered.
            _treeDensity = settings.TreeDensity;    // and puts the clamped value back on screen
        }
    }
}
