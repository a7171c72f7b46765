using UnityEngine;
using UnityEngine.Rendering;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// The view from under water, made with the scene's own fog. While the eye is below the water's
    /// surface the fog turns into a short blue-green fog, darkened with the scene fog's brightness,
    /// and the camera clears to that colour; across a thin band round the surface the two fogs blend.
    /// On leaving the water the scene's fog and the camera's clear settings are put back.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UnderwaterView : MonoBehaviour
    {
        /// <summary>
        /// Looked up once, so each later global set uses the cached ID instead of the name.
        /// </summary>
        private static readonly int EyeUnderwaterProperty = Shader.PropertyToID("_VoxineerEyeUnderwater");

        [SerializeField, Tooltip("The fog's colour under water by day (night darkens it with the day's fog).")]
        private Color _tint = new Color(0.09f, 0.30f, 0.34f);
        [SerializeField, Min(1), Tooltip("How far one sees under water, in blocks: where the fog is whole.")]
        private float _sight = 10f;
        [SerializeField, Range(0.05f, 1f), Tooltip("The band round the surface, in blocks, over which the scene's fog turns into the water's.")]
        private float _blendDepth = 0.25f;

        /// <summary>The world the eye's depth below the water is read from.</summary>
        public VoxelWorld World { get; set; }

        public bool IsUnderwater { get; private set; }
        public float Sight => _sight;

        /// <summary>
        /// Reuses a view already on the camera rather than adding a second one, and points it at
        /// the given world either way.
        /// </summary>
        public static UnderwaterView Attach(GameObject camera, VoxelWorld world)
        {
            UnderwaterView view = camera.GetComponent<UnderwaterView>();
            if (view == null) view = camera.AddComponent<UnderwaterView>();
            view.World = world;
            return view;
        }

        /// <summary>True when the point lies below the water's surface.</summary>
        public static bool IsInWater(VoxelWorld world, Vector3 point) => DepthBelowSurface(world, point) > 0f;

        /// <summary>The depth of the point below the water's surface: positive below it, more than 1 with water above the point's cell; negative just above the surface; negative infinity with no water in or under the point's cell.</summary>
        public static float DepthBelowSurface(VoxelWorld world, Vector3 point)
        {
            Vector3Int cell = Vector3Int.FloorToInt(point);
            Vector3Int under = cell;
            if (world.GetBlock(cell) != BlockId.Water)
            {
                // With the eye in air, the water's surface may lie in the cell below, so the depth
                // is measured from there and comes out negative.
                under = cell + Vector3Int.down;
                if (world.GetBlock(under) != BlockId.Water) return float.NegativeInfinity;
            }
            else if (world.GetBlock(cell + Vector3Int.up) == BlockId.Water)
            {
                // Water above the cell: the depth counts from the cell's top plus one block.
                return 1f + (cell.y + 1 - point.y);
            }
            // This is the water surface height above the cell's base, less the eye's height.
            return under.y + ChunkMeshBuilder.WaterSurface(world.GetState(under.ToBlockPos())) - point.y;
        }

        private bool _savedFog;
        private UnityEngine.FogMode _savedMode;
        private float _savedStart, _savedEnd;
        private CameraClearFlags _savedClear;
        private Color _savedBackground;
        private Camera _camera;

        /// <summary>0 above the surface, 1 below it; eased across the BlendDepth band round the surface.</summary>
        public float Blend { get; private set; }
        public float BlendDepth => _blendDepth;

        private void LateUpdate()
        {
            float depth = World != null ? DepthBelowSurface(World, transform.position) : float.NegativeInfinity;
            // The band is centred on the surface. At depth 0 the blend is 0.5, and with a 0.25
            // band it reaches 0 at 0.125 above and 1 at 0.125 below. Negative infinity clamps to
            // 0.
            float target = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(depth / _blendDepth + 0.5f));
            if (target > 0f)
            {
                // The scene's settings are saved only on the first frame out of the clear, before
                // anything below overwrites them. Saving on a later frame would store the water's
                // own fog.
                if (Blend <= 0f)
                {
                    _savedFog = RenderSettings.fog;
                    _savedMode = RenderSettings.fogMode;
                    _savedStart = RenderSettings.fogStartDistance;
                    _savedEnd = RenderSettings.fogEndDistance;
                    _camera = GetComponent<Camera>();
                    if (_camera != null)
                    {
                        _savedClear = _camera.clearFlags;
                        _savedBackground = _camera.backgroundColor;
                    }
                }
                var fogColour = RenderSettings.fogColor;
                // The tint is darkened with the scene fog's brightness, with a floor so the
                // water's fog never settles at black.
                float nightFactor = Mathf.Clamp01(Mathf.Max(fogColour.r, Mathf.Max(fogColour.g, fogColour.b)) / 0.92f);
                // For example, a fog whose brightest channel is 0.46 gives a factor of 0.5, while
                // a night fog at 0.05 gives 0.054 and is raised to the 0.12 floor.
                var deep = _tint * Mathf.Max(0.12f, nightFactor);
                RenderSettings.fog = true;
                RenderSettings.fogMode = FogMode.Linear;
                // With no scene fog before, the blend starts from a range of 0 to twenty sights
                // (200 blocks with a sight of 10) instead of the saved range.
                RenderSettings.fogStartDistance = Mathf.Lerp(_savedFog ? _savedStart : 0f, 0f, target);
                RenderSettings.fogEndDistance = Mathf.Lerp(_savedFog ? _savedEnd : _sight * 20f, _sight, target);
                RenderSettings.fogColor = Color.Lerp(fogColour, deep, target);
                // Unlike the fog, the clear settings switch outright at the surface rather than
                // easing across the band.
                if (_camera != null)
                {
                    // Below the surface the background takes the water's colour.
                    _camera.clearFlags = depth > 0f ? CameraClearFlags.SolidColor : _savedClear;
                    _camera.backgroundColor = depth > 0f ? deep : _savedBackground;
                }
            }
            else if (Blend > 0f)
            {
                // This runs once, when the blend falls back to 0 after a stay in or near the
                // water.
                Restore();
            }
            Blend = target;
            // Tells the shaders whether the eye is under water.
            SetUnderwater(depth > 0f);
        }

        private void SetUnderwater(bool underwater)
        {
            // The global is pushed only on a change, not every frame.
            if (underwater != IsUnderwater)
                Shader.SetGlobalFloat(EyeUnderwaterProperty, underwater ? 1f : 0f);
            IsUnderwater = underwater;
        }

        private void OnEnable() => ViewDistanceSetting.Changed += OnViewDistanceChanged;

        /// <summary>
        /// Keeps the saved range in step with the view distance, so leaving the water puts back the
        /// current distance's fog. Mid-blend, the eased range follows it too.
        /// </summary>
        private void OnViewDistanceChanged(int chunks)
        {
            _savedStart = ViewDistanceSetting.FogStart(chunks);
            _savedEnd = ViewDistanceSetting.FogEnd(chunks);
        }

        private void OnDisable()
        {
            // The event is static, so without this the disabled behaviour would stay referenced
            // and keep being called.
            ViewDistanceSetting.Changed -= OnViewDistanceChanged;
            if (Blend > 0f) Restore();
            // Zeroing the blend makes the next entry into water save the scene's settings afresh.
            Blend = 0f;
            SetUnderwater(false);
        }

        /// <summary>Puts the scene's fog and clear colour back, if this behaviour changed them.</summary>
        private void Restore()
        {
            RenderSettings.fog = _savedFog;
            RenderSettings.fogMode = _savedMode;
            RenderSettings.fogStartDistance = _savedStart;
            RenderSettings.fogEndDistance = _savedEnd;
            if (_camera != null)
            {
                _camera.clearFlags = _savedClear;
                _camera.backgroundColor = _savedBackground;
            }
        }
    }
}
