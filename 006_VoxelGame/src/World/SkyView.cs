using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VoxelGame.World
{
    /// <summary>
    /// Paints the sky's three bodies - the sun, the moon and the stars - onto a camera, every
    /// frame in which that camera is drawn, from the day cycle's current state.
    ///
    /// The bodies hang at a fraction of the far plane around the eye, so they sit behind
    /// everything else the camera draws and move with it. They are hidden while the camera
    /// is underwater.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SkyView : MonoBehaviour
    {
        /// <summary>The sky's bodies' shader by name.</summary>
        public const string ShaderName = "Talrivan/Sky";

        /// <summary>The halo around the moon, in degrees across.</summary>
        public const float HaloDegrees = 30f;

        /// <summary>The glow around the sun, in degrees across.</summary>
        public const float GlowDegrees = 90f;

        // The bodies' depths, as fractions of the far plane's depth.
        private const float SunDistance = 0.88f;
        private const float MoonDistance = 0.9f;
        private const float HaloDistance = 0.92f;
        private const float StarDistance = 0.95f;

        // The bodies' render queues.
        private const int SunQueue = 2598;
        /// <summary>
        /// The order is sun, moon, then glow and halo, then stars. The two discs write depth before
        /// anything deeper is drawn, so the stars at 0.95 of the far plane can be held back behind
        /// them. The glow and halo share a queue because both add, and addition gives the same
        /// result in either order.
        /// </summary>
        private const int MoonQueue = 2600;
        private const int GlowQueue = 2601;
        private const int HaloQueue = 2601;
        private const int StarQueue = 2602;

        // The Milky Way band's grid.
        private const int BandSegments = 360;
        private const int BandRows = 12;

        // The strength of the Milky Way's shine over a clear moonless night.
        private const float BandStrength = 0.07f;

        // Under a full moon the band keeps this fraction of that strength.
        private const float BandUnderFullMoon = 0.25f;

        // The moon's brightness by day, and the halo's strength at a clear full moon.
        private const float MoonByDay = 0.45f;
        private const float HaloStrength = 0.06f;
        private static readonly Color BandTint = new Color(0.55f, 0.62f, 0.85f);
        private static readonly Color HaloTint = new Color(0.55f, 0.62f, 0.8f);

        // The shader's properties, looked up once.
        private static readonly int DaylightId = Shader.PropertyToID("_Daylight");
        private static readonly int MilkyWayId = Shader.PropertyToID("_MilkyWay");
        private static readonly int MoonPhaseId = Shader.PropertyToID("_MoonPhase");
        private static readonly int MoonSunSideId = Shader.PropertyToID("_MoonSunSide");
        private static readonly int MoonBrightnessId = Shader.PropertyToID("_MoonBrightness");
        private static readonly int HaloColorId = Shader.PropertyToID("_HaloColor");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int SunMiddleId = Shader.PropertyToID("_SunMiddle");
        private static readonly int SunEdgeId = Shader.PropertyToID("_SunEdge");
        private static readonly int SunShownId = Shader.PropertyToID("_SunShown");
        private static readonly int GlowTintId = Shader.PropertyToID("_GlowTint");
        private static readonly int GlowShapeId = Shader.PropertyToID("_GlowShape");

        private Camera _camera;
        private UnderwaterView _underwater;
        private GameObject _root;
        private MeshRenderer _stars;
        private MeshRenderer _moon;
        private MeshRenderer _halo;
        private MeshRenderer _sun;
        private MeshRenderer _glow;
        private Material _starMaterial;
        private Material _moonMaterial;
        private Material _haloMaterial;
        private Material _sunMaterial;
        private Material _glowMaterial;
        private Mesh _starMesh;
        private Mesh _quadMesh;
        private Mesh _capMesh;
        private Texture2D _moonTexture;
        private Texture2D _sunTexture;

        /// <summary>The day cycle being painted (set by Attach).</summary>
        public DayNightCycle DayNight { get; set; }

        /// <summary>Whether the bodies are currently drawn.</summary>
        public bool IsDrawn => _root != null && _root.activeSelf;

        /// <summary>Whether the sun's disc is drawn (the sun is up, at all).</summary>
        public bool SunShown => _sun != null && _sun.enabled;

        /// <summary>The sun's transform, once the bodies are built.</summary>
        public Transform Sun => _sun != null ? _sun.transform : null;

        /// <summary>Whether the stars' cloud is drawn (the sky is dark enough for them).</summary>
        public bool StarsShown => _stars != null && _stars.enabled;

        /// <summary>Whether the moon's disc is drawn (the moon is up, at all).</summary>
        public bool MoonShown => _moon != null && _moon.enabled;

        /// <summary>The moon's transform, once the bodies are built.</summary>
        public Transform Moon => _moon != null ? _moon.transform : null;

        /// <summary>The stars' transform, once the bodies are built.</summary>
        public Transform Stars => _stars != null ? _stars.transform : null;

        /// <summary>The camera's sky view if it has one, else a new one, watching the given
        /// day cycle.</summary>
        public static SkyView Attach(GameObject camera, DayNightCycle dayNight)
        {
            var view = camera.GetComponent<SkyView>();
            if (view == null)
            {
                view = camera.AddComponent<SkyView>();
            }
            // On an existing view this replaces the day cycle it watches.
            view.DayNight = dayNight;
            return view;
        }

        private void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            // The root has no parent, so disabling this component does not hide it. It is hidden
            // here and shown again by the first render after re-enabling.
            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            // Everything here was created with DontSave, which keeps it from being destroyed with
            // a scene, so it is destroyed by hand. Destroying the root takes the body objects with
            // it.
            foreach (Object o in new Object[]
            {
                _root, _starMaterial, _moonMaterial, _haloMaterial, _sunMaterial, _glowMaterial,
                _starMesh, _quadMesh, _capMesh, _moonTexture, _sunTexture,
            })
            {
                if (o != null)
                {
                    Destroy(o);
                }
            }
        }

        private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (_camera == null)
            {
                // Looked up again each frame while missing.
                _camera = GetComponent<Camera>();
            }
            // Only the camera on this object is drawn onto; other cameras' renders are ignored.
            // Nothing happens until a day cycle has been attached.
            if (camera != _camera || _camera == null || DayNight == null)
            {
                return;
            }
            // Built lazily on the first eligible render. A failed build disables this component,
            // so it is not retried every frame.
            if (_root == null && !Build())
            {
                return;
            }
            if (_underwater == null)
            {
                // UnderwaterView is optional; while it is absent the sky is always shown, and the
                // lookup repeats.
                _underwater = GetComponent<UnderwaterView>();
            }

            // No sky under the water; the bodies wait out a dive.
            bool submerged = _underwater != null && _underwater.IsUnderwater;
            // Hiding the root hides every body at once; it is shown again on the first frame out
            // of the water.
            _root.SetActive(!submerged);
            if (!submerged)
            {
                Place(camera);
            }
        }

        private void Place(Camera camera)
        {
            Vector3 eye = camera.transform.position;
            float far = camera.farClipPlane;
            float daylight = DayNight.Daylight;
            float night = 1f - daylight;

            Vector3 towardsMoon = DayNight.TowardsMoon;
            float phase = DayNight.MoonIllumination;

            // The stars: centred on the eye, turned by the hour, shown only once the sky is
            // dark enough.
            float overNorth = OverHorizon(towardsMoon.y);
            // The stars are shown only below 0.35 daylight, and the band only starts to appear
            // below 0.15.
            _stars.enabled = daylight < 0.35f;
            if (_stars.enabled)
            {
                var starTransform = _stars.transform;
                starTransform.SetPositionAndRotation(eye, NightSky.StarRotation(DayNight.TimeOfDay));
                // The star mesh lies on the unit sphere, so this scale puts the stars at 0.95 of
                // the far plane.
                starTransform.localScale = Vector3.one * (far * StarDistance);
                _starMaterial.SetFloat(DaylightId, daylight);

                // The band's strength: fading in as the daylight goes, and dimmed toward a
                // fraction of itself by a full moon high in the sky.
                float toBand = Mathf.Clamp01(1f - daylight / 0.15f);
                float toFull = phase * Mathf.SmoothStep(0f, 1f, towardsMoon.y / 0.1f);
                _starMaterial.SetFloat(
                    MilkyWayId, BandStrength * toBand * Mathf.Lerp(1f, BandUnderFullMoon, toFull));
            }

            // The moon: a disc just inside the far plane, turned full-face to the eye.
            Quaternion moonFacing = Quaternion.LookRotation(towardsMoon, NightSky.Pole);
            float moonFar = far * MoonDistance;
            // The disc spans 5 degrees, twice the 2.5-degree half angle, with the same 32/31
            // widening the sun uses. At a far plane of 1000: 900 × 2 × tan 2.5° ≈ 78.6, widened to
            // about 81.1.
            float side = 2f * moonFar * Mathf.Tan(2.5f * Mathf.Deg2Rad) * 32f / 31f;
            var moonTransform = _moon.transform;
            moonTransform.SetPositionAndRotation(eye + towardsMoon * moonFar, moonFacing);
            moonTransform.localScale = new Vector3(side, side, 1f);
            // The moon's disc is drawn by day too, at 0.45 brightness when daylight is 1.
            _moon.enabled = overNorth > 0f;
            _moonMaterial.SetFloat(MoonPhaseId, DayNight.MoonPhase);

            // Which side of the disc is lit: the direction toward the sun in the disc's plane.
            _moonMaterial.SetVector(
                MoonSunSideId, SunSide(towardsMoon, DayNight.TowardsSun, moonFacing));

            // Its brightness: dimmer by day, faded out below the horizon.
            _moonMaterial.SetFloat(
                MoonBrightnessId, Mathf.Lerp(MoonByDay, 1f, night) * overNorth);
            PlaceSun(eye, far);

            // The halo, keyed to the moon's light; hidden when there is nothing to paint.
            float wash = HaloStrength * phase * night * overNorth;
            // wash peaks at 0.06 with a full moon, full night and the moon well up. Below 0.001
            // the halo renderer is switched off.
            _halo.enabled = wash > 0.001f;
            if (_halo.enabled)
            {
                float haloFar = far * HaloDistance;
                float haloSide = 2f * haloFar * Mathf.Tan(HaloDegrees * 0.5f * Mathf.Deg2Rad);
                var haloTransform = _halo.transform;
                haloTransform.SetPositionAndRotation(eye + towardsMoon * haloFar, moonFacing);
                haloTransform.localScale = new Vector3(haloSide, haloSide, 1f);
                _haloMaterial.SetColor(HaloColorId, HaloTint * wash);
            }
        }

        private void PlaceSun(Vector3 eye, float far)
        {
            Vector3 towardsSun = DayNight.TowardsSun;
            float overNorth = OverHorizon(towardsSun.y);
            _sun.enabled = overNorth > 0f;

            // The glow is shown along with the sun's disc.
            _glow.enabled = overNorth > 0f;
            if (!_sun.enabled)
            {
                return;
            }
            // Clamped because a unit vector's y can drift a little past ±1 in floating point, and
            // Asin of that would be NaN.
            float elevation = Mathf.Asin(Mathf.Clamp(towardsSun.y, -1f, 1f)) * Mathf.Rad2Deg;
            Quaternion sunFacing = Quaternion.LookRotation(towardsSun, Vector3.up);

            // The disc: the painted rings, turned full-face to the eye, coloured by the hour.
            float farPlane = far * SunDistance;
            // The painted disc has a 15.5-pixel radius, so it covers 31 of the square's 32 pixels.
            // Widening the quad by 32/31 makes the disc, not the square, span SunDegrees. At a far
            // plane of 1000: 880 × 2 × tan 2.5° ≈ 76.8, widened to about 79.3.
            float side = 2f * farPlane * Mathf.Tan(SunLooks.SunDegrees * 0.5f * Mathf.Deg2Rad)
                * 32f / 31f;
            var sunTransform = _sun.transform;
            sunTransform.SetPositionAndRotation(eye + towardsSun * farPlane, sunFacing);
            sunTransform.localScale = new Vector3(side, side, 1f);
            // SetVector passes values through with no colour-space conversion, so the colours are
            // turned to linear here.
            _sunMaterial.SetVector(SunMiddleId, SunLooks.Color(0, elevation).linear);
            _sunMaterial.SetVector(SunEdgeId, SunLooks.Color(3, elevation).linear);
            _sunMaterial.SetFloat(SunShownId, overNorth);

            // The glow: the cap around the eye, facing the sun, its tint and terms keyed to
            // the sun's elevation.
            _glow.transform.SetPositionAndRotation(eye, sunFacing);
            // The cap has unit radius, so this puts the glow at the halo's depth, 0.92 of the far
            // plane, behind the sun's disc at 0.88.
            _glow.transform.localScale = Vector3.one * (far * HaloDistance);
            _glowMaterial.SetVector(
                GlowTintId, SunLooks.GlowTint(elevation).linear * overNorth);
            Vector3 terms = SunLooks.GlowTerms(elevation);
            _glowMaterial.SetVector(
                GlowShapeId, new Vector4(terms.x, terms.y, terms.z, GlowDegrees * 0.5f));
        }

        /// <summary>
        /// One well above the horizon, zero well below it, smoothly in between.
        /// </summary>
        private static float OverHorizon(float height)
        {
            // The ramp runs from a height of -0.0175 to +0.0175, about a degree below to a degree
            // above the horizon (sin 1° ≈ 0.0175). At height 0 it gives 0.5.
            return Mathf.SmoothStep(0f, 1f, (height + 0.0175f) / 0.035f);
        }

        /// <summary>
        /// The direction, in the moon disc's own plane (the facing's right and up), toward
        /// which the sun lies; right when the sun is exactly in line with the moon.
        /// </summary>
        public static Vector2 SunSide(Vector3 towardsMoon, Vector3 towardsSun, Quaternion facing)
        {
            // Removes the sun's component along the moon's direction, leaving the part that lies
            // across the sky from the moon. With sun and moon in line or exactly opposite this is
            // near zero, and the fixed right direction keeps normalisation from dividing by zero.
            Vector3 fromMoon = towardsSun - towardsMoon
                * Vector3.Dot(towardsSun, towardsMoon);
            Vector2 side = new Vector2(
                Vector3.Dot(fromMoon, facing * Vector3.right),
                Vector3.Dot(fromMoon, facing * Vector3.up));
            return side.sqrMagnitude > 1e-8f ? side.normalized : Vector2.right;
        }

        /// <summary>Builds the stars, the moon's disc, its halo and the sun's disc with its
        /// glow, over their own materials.</summary>
        private bool Build()
        {
            Shader skyShader = DayNight.SkyShader != null
                ? DayNight.SkyShader
                : Shader.Find(ShaderName);
            if (skyShader == null)
            {
                Debug.LogError(
                    $"SkyView found no shader {ShaderName}; the sky's bodies stay unseen.", this);
                enabled = false;
                return false;
            }

            // _root must exist before NewRenderer, which parents each body under it. A non-null
            // root is also what marks the bodies as built.
            _root = new GameObject("Sky")
            {
                hideFlags = HideFlags.DontSave,
            };
            _starMesh = BuildStarMesh(NightSky.Catalogue(NightSky.Seed));
            _quadMesh = BuildQuad();
            _moonTexture = PaintMoon();
            _sunTexture = PaintSun();

            // The stars: no depth written, no keyword.
            _starMaterial = NewMaterial(skyShader, "Sky (Stars)", StarQueue, false, null);

            // The moon: depth written at the disc's depth.
            _moonMaterial = NewMaterial(skyShader, "Sky (Moon)", MoonQueue, true, "_MOON");
            _moonMaterial.mainTexture = _moonTexture;

            // The halo: additive, written to no depth.
            _haloMaterial = NewMaterial(skyShader, "Sky (Halo)", HaloQueue, false, "_HALO");

            // The sun: depth written, covering what is behind it; its glow: additive, written
            // to no depth.
            _sunMaterial = NewMaterial(skyShader, "Sky (Sun)", SunQueue, true, "_SUN", true);
            _sunMaterial.mainTexture = _sunTexture;
            _glowMaterial = NewMaterial(skyShader, "Sky (Sun Glow)", GlowQueue, false, "_GLOW");

            _stars = NewRenderer("Stars", _starMesh, _starMaterial);
            _moon = NewRenderer("Moon", _quadMesh, _moonMaterial);
            // The moon, halo and sun share one quad mesh; only their transforms differ.
            _halo = NewRenderer("Halo", _quadMesh, _haloMaterial);
            _sun = NewRenderer("Sun", _quadMesh, _sunMaterial);
            // Built with the same 45-degree half angle the glow's shape passes to the shader.
            _capMesh = BuildCap(GlowDegrees * 0.5f);
            _glow = NewRenderer("Sun Glow", _capMesh, _glowMaterial);
            return true;
        }

        /// <summary>A body's material: the shader, its queue, its depth behaviour, and
        /// whether it covers what is behind it or adds to it.</summary>
        private static Material NewMaterial(
            Shader shader, string name, int queue, bool zWrite, string keyword,
            bool covers = false)
        {
            var material = new Material(shader)
            {
                name = name,
                renderQueue = queue,
                hideFlags = HideFlags.DontSave,
            };
            material.SetFloat(ZWriteId, zWrite ? 1f : 0f);
            material.SetFloat(SrcBlendId, 1f);
            // In Unity's BlendMode numbering 1 is One and 10 is OneMinusSrcAlpha. A covering body
            // therefore blends as premultiplied alpha (One, OneMinusSrcAlpha), and every other
            // body adds (One, One).
            material.SetFloat(DstBlendId, covers ? 10f : 1f);
            if (keyword != null)
            {
                material.EnableKeyword(keyword);
            }
            return material;
        }

        private MeshRenderer NewRenderer(string name, Mesh mesh, Material material)
        {
            var body = new GameObject(name) { hideFlags = HideFlags.DontSave };
            body.transform.SetParent(_root.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = body.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.allowOcclusionWhenDynamic = false;
            return renderer;
        }

        /// <summary>
        /// The night's stars as one mesh: each star one little quad around its unit direction,
        /// its brightness and phase in the first UV set, its speed in the second, its colour
        /// its own. After them comes the Milky Way band as a grid of unit directions, its glow
        /// in the vertex alpha and a first UV set of zero.
        /// </summary>
        public static Mesh BuildStarMesh(List<NightSky.Star> stars)
        {
            const int cornersPerStar = 4;
            const int bandVertices = (BandSegments + 1) * (BandRows + 1);

            var vertices = new List<Vector3>(stars.Count * cornersPerStar + bandVertices);
            var colors = new List<Color32>(vertices.Capacity);
            var uv0 = new List<Vector2>(vertices.Capacity);
            var uv1 = new List<Vector2>(vertices.Capacity);
            var triangles = new List<int>(
                stars.Count * 6 + BandSegments * BandRows * 6);

            foreach (NightSky.Star star in stars)
            {
                Vector3 direction = star.Direction;
                // The helper axis switches to right near the poles, where up would be almost
                // parallel to the direction and the cross product almost zero.
                Vector3 across = Vector3.Cross(
                    direction, Mathf.Abs(direction.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 up = Vector3.Cross(direction, across);
                // Half the star's size in radians. For small angles this offset from the direction
                // makes the quad about SizeDegrees across.
                float slant = NightSky.SizeDegrees(star.Brightness) * 0.5f * Mathf.Deg2Rad;

                int first = vertices.Count;
                vertices.Add(direction + (-across - up) * slant);
                vertices.Add(direction + (across - up) * slant);
                vertices.Add(direction + (across + up) * slant);
                vertices.Add(direction + (-across + up) * slant);
                for (int i = 0; i < cornersPerStar; i++)
                {
                    colors.Add(star.Color);
                    uv0.Add(new Vector2(star.Brightness, star.Phase));
                    uv1.Add(new Vector2(star.Speed, 0f));
                }
                AddQuad(triangles, first, first + 1, first + 2, first + 3);
            }

            // The band's grid: BandSegments + 1 columns round its circle, each BandRows + 1
            // vertices across it, its glow in the alpha.
            int bandFirst = vertices.Count;
            Color32 bandTint = BandTint;
            // Segment BandSegments repeats segment 0, since 2π equals 0 round the circle. The last
            // quads therefore close the ring without wrapping indices.
            for (int segment = 0; segment <= BandSegments; segment++)
            {
                float round = segment / (float)BandSegments * 2f * Mathf.PI;
                for (int row = 0; row <= BandRows; row++)
                {
                    // Rows run from -30 to +30 degrees across the band's centre line, borrowing
                    // HaloDegrees for the width.
                    float azimuth = ((float)row / BandRows * 2f - 1f) * HaloDegrees * Mathf.Deg2Rad;
                    Vector3 direction = NightSky.OnBand(round, azimuth);
                    vertices.Add(direction);
                    // The glow is taken as 0 to 1 and scaled into the alpha byte.
                    bandTint.a = (byte)Mathf.RoundToInt(
                        NightSky.MilkyWayGlow(direction) * 255f);
                    colors.Add(bandTint);
                    uv0.Add(Vector2.zero);
                    // A second UV of (0, 1) marks band vertices; stars carry (speed, 0) there, and
                    // the band's first UV is zero.
                    uv1.Add(new Vector2(0f, 1f));
                }
            }
            const int Row = BandRows + 1;
            for (int segment = 0; segment < BandSegments; segment++)
            {
                for (int row = 0; row < BandRows; row++)
                {
                    int corner = bandFirst + segment * Row + row;
                    int next = corner + Row; // the same row in the next segment
                    AddQuad(triangles, corner, next, next + 1, corner + 1);
                }
            }

            // Sixteen-bit indices reach only vertex 65535. The band alone takes 361 × 13 = 4693
            // vertices and each star four, so up to 15,210 stars stay in 16-bit indices.
            var mesh = new Mesh
            {
                name = "Sky Stars",
                hideFlags = HideFlags.DontSave,
                indexFormat = vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uv0);
            mesh.SetUVs(1, uv1);
            mesh.SetTriangles(triangles, 0);
            // The stars' corners stand slightly off the unit sphere and the band lies on it, so a
            // box reaching 1.1 each way holds all of them. The object's scale carries it out to
            // the star distance.
            mesh.bounds = new Bounds(
                Vector3.zero, Vector3.one * 2.2f);
            // false keeps the CPU copy, so the mesh stays readable after upload.
            mesh.UploadMeshData(false);
            return mesh;
        }

        private static void AddQuad(List<int> triangles, int a, int b, int c, int d)
        {
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
            triangles.Add(a);
            triangles.Add(c);
            triangles.Add(d);
        }

        /// <summary>The unit quad the discs and the halo are painted onto.</summary>
        private static Mesh BuildQuad()
        {
            var mesh = new Mesh
            {
                name = "Sky Quad",
                hideFlags = HideFlags.DontSave,
            };
            mesh.SetVertices(new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
            });
            mesh.SetUVs(0, new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f),
            });
            mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The glow's cap: a spherical cap of the given half angle around +z, its UVs running
        /// from the middle of the texture at its pole out to the texture's edge at its rim.
        /// </summary>
        public static Mesh BuildCap(float halfDegrees)
        {
            const int rings = 16;
            const int columns = 48;
            const float Spread = 0.5f; // the UVs' reach from the middle at the rim

            var vertices = new List<Vector3>((rings + 1) * columns);
            var uv0 = new List<Vector2>(vertices.Capacity);
            var triangles = new List<int>(rings * columns * 6);
            for (int ring = 0; ring <= rings; ring++)
            {
                // Ring 0 sits at the pole, so its 48 vertices coincide and the first ring of quads
                // collapses to triangles meeting there.
                float t = (float)ring / rings;
                float polar = t * halfDegrees * Mathf.Deg2Rad;
                for (int column = 0; column < columns; column++)
                {
                    float round = column * 2f * Mathf.PI / columns;
                    var on = new Vector2(Mathf.Cos(round), Mathf.Sin(round));
                    vertices.Add(new Vector3(
                        on.x * Mathf.Sin(polar), on.y * Mathf.Sin(polar), Mathf.Cos(polar)));
                    // A reach of 0.5 at t = 1 puts the rim on the circle touching the texture's
                    // edges.
                    uv0.Add(new Vector2(0.5f, 0.5f) + on * (Spread * t));
                }
            }
            for (int ring = 0; ring < rings; ring++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // The modulo joins the last column back to the first, closing each ring
                    // without a duplicate column.
                    int next = (column + 1) % columns;
                    AddQuad(
                        triangles,
                        ring * columns + column, ring * columns + next,
                        (ring + 1) * columns + next, (ring + 1) * columns + column);
                }
            }
            var mesh = new Mesh
            {
                name = "Sky Cap",
                hideFlags = HideFlags.DontSave,
            };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv0);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>The moon's albedo map, 32×32, one pixel per NightSky.MoonAlbedo square,
        /// point-filtered.</summary>
        public static Texture2D PaintMoon()
        {
            const int size = 32;
            var moon = new Texture2D(
                size, size, TextureFormat.RGBA32, false, false)
            {
                name = "Moon",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            var colors = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    colors[y * size + x] = NightSky.MoonAlbedo(x, y);
                }
            }
            moon.SetPixels32(colors);
            moon.Apply(false, false);
            return moon;
        }

        /// <summary>The sun's ring map: each pixel's red channel the ring it lies in
        /// (SunLooks.Ring, scaled to 0-255), transparent outside the disc, point-filtered.
        /// </summary>
        public static Texture2D PaintSun()
        {
            // The last argument marks the data linear. The red channel holds a ring index, not a
            // colour, so it must reach the shader unchanged by sRGB decoding. The moon's albedo
            // map is created as sRGB.
            var sun = new Texture2D(
                SunLooks.SunSize, SunLooks.SunSize, TextureFormat.RGBA32, false, true)
            {
                name = "Sun",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            var colors = new Color32[SunLooks.SunSize * SunLooks.SunSize];
            for (int y = 0; y < SunLooks.SunSize; y++)
            {
                for (int x = 0; x < SunLooks.SunSize; x++)
                {
                    int ring = SunLooks.Ring(x, y);
                    // Rings 0 to 3 become red values 0, 85, 170 and 255; alpha 0 marks pixels
                    // outside the disc.
                    colors[y * SunLooks.SunSize + x] = ring < 0
                        ? new Color32(0, 0, 0, 0)
                        : new Color32((byte)Mathf.RoundToInt(ring * 255f / (SunLooks.Rings - 1)), 0, 0, 255);
                }
            }
            sun.SetPixels32(colors);
            sun.Apply(false, false);
            return sun;
        }
    }

    /// <summary>
    /// The sun's looks: its apparent size, its painted rings, their colours by the sun's
    /// elevation, and the shape and tint of its glow.
    /// </summary>
    public static class SunLooks
    {
        /// <summary>The apparent size of the sun, in degrees.</summary>
        public const float SunDegrees = 5f;

        /// <summary>The painted square's side in pixels.</summary>
        public const int SunSize = 32;

        /// <summary>The painted disc's radius in pixels.</summary>
        public const float SunRadiusPixels = 15.5f;

        /// <summary>The ring count: the disc's rings drawn, nearest its centre first.</summary>
        public const int Rings = 4;

        /// <summary>
        /// The ring painted at pixel (x, y) of the painted square, or -1 outside the disc.
        /// </summary>
        public static int Ring(int x, int y)
        {
            // Measured from pixel centres, so the square's middle is at 16.0. Pixel (0, 15) lies
            // about 15.51 away, just past the 15.5-pixel radius, and is left outside.
            float dx = x + 0.5f - SunSize * 0.5f;
            float dy = y + 0.5f - SunSize * 0.5f;
            float r = Mathf.Sqrt(dx * dx + dy * dy) / SunRadiusPixels;
            if (r > 1f)
            {
                return -1;
            }
            if (r < 0.55f)
            {
                return 0;
            }
            if (r < 0.78f)
            {
                return 1;
            }
            if (r < 0.92f)
            {
                return 2;
            }
            return 3;
        }

        /// <summary>The ring's colour at an elevation: blended from the middle's colour toward
        /// the edge's as the ring moves outward.</summary>
        public static Color Color(int ring, float elevationDegrees)
        {
            Color middle = ByHeight(Middles, elevationDegrees);
            Color edge = ByHeight(Edges, elevationDegrees);
            float t = ring / (float)(Rings - 1);
            // The weight grows faster toward the rim. Rings 0 to 3 take 0, 0.2, about 0.53 and 1
            // of the way from the middle's colour to the edge's.
            return UnityEngine.Color.Lerp(middle, edge, t * t * 0.6f + t * 0.4f);
        }

        // The elevations, in degrees, at which the colours below apply.
        private static readonly float[] Heights = new[] { 25f, 8f, 2f, 0f };
        private static readonly Color[] Middles = new[]
        {
            new Color(1f, 1f, 0.97f), new Color(1f, 0.97f, 0.84f),
            new Color(1f, 0.88f, 0.6f), new Color(1f, 0.76f, 0.44f),
        };
        private static readonly Color[] Edges = new[]
        {
            new Color(1f, 0.93f, 0.76f), new Color(1f, 0.83f, 0.55f),
            new Color(1f, 0.62f, 0.3f), new Color(0.98f, 0.46f, 0.2f),
        };

        /// <summary>The glow's tint at an elevation: the edge's colour.</summary>
        public static Color GlowTint(float elevationDegrees)
        {
            return ByHeight(Edges, elevationDegrees);
        }

        /// <summary>The glow's strength at an angle off the sun's centre, in degrees, and the
        /// sun's elevation: a candle term falling off past the disc's edge plus a wider gleam.
        /// </summary>
        public static float Glow(float angleDegrees, float elevationDegrees)
        {
            Vector3 terms = GlowTerms(elevationDegrees);
            // The candle term stays at full strength across the disc, up to 2.5 degrees off
            // centre. Beyond that it falls by a factor of e for each further 2.5 degrees.
            float candle = terms.x * Mathf.Exp(-Mathf.Max(0f, angleDegrees - SunDegrees * 0.5f) / (SunDegrees * 0.5f));
            float gleam = terms.y * Mathf.Exp(-angleDegrees / terms.z);
            return candle + gleam;
        }

        /// <summary>The glow's terms at an elevation: the candle's strength, the gleam's
        /// strength and the gleam's width in degrees, moving from their high-sun values to
        /// their low-sun values below fifteen degrees.</summary>
        public static Vector3 GlowTerms(float elevationDegrees)
        {
            // low is 0 at 15 degrees and above, and 1 at or below the horizon. The terms go from
            // (0.3, 0.16, 14) for a high sun to (0.12, 0.3, 26) for a sun at the horizon.
            float low = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elevationDegrees / 15f));
            return new Vector3(
                Mathf.Lerp(0.3f, 0.12f, low),
                Mathf.Lerp(0.16f, 0.3f, low),
                Mathf.Lerp(14f, 26f, low));
        }

        private static Color ByHeight(Color[] colours, float e)
        {
            // Heights run from high to low: above 25 degrees the first colour holds, below 0 the
            // last. At 5 degrees the colour lies halfway between the 8- and 2-degree entries,
            // since (5 - 2) / (8 - 2) = 0.5.
            if (e >= Heights[0])
            {
                return colours[0];
            }
            for (int i = 1; i < Heights.Length; i++)
            {
                if (e >= Heights[i])
                {
                    return UnityEngine.Color.Lerp(colours[i], colours[i - 1],
                        (e - Heights[i]) / (Heights[i - 1] - Heights[i]));
                }
            }
            return colours[Heights.Length - 1];
        }
    }
}
