using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelGame.Core.Items;
using VoxelGame.Core.World;
using VoxelGame.Looks;

namespace VoxelGame.World
{
    /// <summary>
    /// Renders block and item icons for the UI: each one is the block or item itself, drawn once by a
    /// camera of its own into its own target and shown like any other picture - not a hand-drawn shape.
    ///
    /// The block is rendered where it cannot be seen: in the studio, far below the world, on its own
    /// camera that clears to transparency. Each icon is rendered once, lazily (the first time it is asked
    /// for) and stored as a <see cref="RenderTexture"/>. The world's directional lights and its ambient are
    /// switched off for the render and a plain studio light and three-colour ambient stand in, so the icons
    /// read the same at midday and at midnight. The camera looks down on the block from a fixed angle
    /// (<see cref="_pitch"/>, <see cref="_yaw"/>); it is orthographic and fitted to the block, so every icon
    /// is seen the same way, with the same light and the same padding. When the render pipeline takes no
    /// render request for the camera, the camera renders the target itself.
    ///
    /// The studio's position is far from 0,0,0 on purpose, so the studio cannot be mistaken for part of
    /// the world.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BlockIcons : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("The world whose block looks (meshes, material) the icons show.")]
        VoxelWorld _world;

        [SerializeField]
        [Range(16, 512)]
        [Tooltip("Width and height of every icon, in pixels.")]
        int _resolution = 128;

        [SerializeField]
        [Range(0f, 89f)]
        [Tooltip("How far the view looks down on the block, in degrees.")]
        float _pitch = 30f;

        [SerializeField]
        [Range(-180f, 180f)]
        [Tooltip("Which way the view faces around the block, in degrees (45 shows two sides equally).")]
        float _yaw = 45f;

        [SerializeField]
        [Range(0f, 90f)]
        [Tooltip("How far the view looks down on an item that is not a block (a tool, a material), in degrees.")]
        float _itemPitch = 60f;

        [SerializeField]
        [Range(-180f, 180f)]
        [Tooltip("Which way the view faces around such an item, in degrees (45 lays its length from the lower left to the upper right).")]
        float _itemYaw = 45f;

        [SerializeField]
        [Range(0f, 0.5f)]
        [Tooltip("Empty border around the item, as a share of the icon.")]
        float _padding = 0.04f;

        [Header("Studio light (the same at any time of day)")]
        [SerializeField]
        [Tooltip("Direction of the icons' light (Euler angles): from above and from the left of the view, so the three faces seen differ.")]
        Vector3 _lightAngles = new Vector3(50f, 70f, 0f);

        [SerializeField]
        [Range(0f, 3f)]
        [Tooltip("Intensity of the icons' light.")]
        float _lightIntensity = 1f;

        [SerializeField]
        [Tooltip("Ambient from above while an icon is taken (the day sky of DayNightCycle).")]
        Color _ambientSky = new Color(0.62f, 0.68f, 0.76f);

        [SerializeField]
        [Tooltip("Ambient from the sides while an icon is taken.")]
        Color _ambientEquator = new Color(0.50f, 0.52f, 0.54f);

        [SerializeField]
        [Tooltip("Ambient from below while an icon is taken.")]
        Color _ambientGround = new Color(0.32f, 0.30f, 0.28f);

        static readonly Vector3 StudioPosition = new Vector3(0f, -5000f, 0f);

        readonly Dictionary<ItemId, RenderTexture> _icons = new Dictionary<ItemId, RenderTexture>();
        readonly List<ItemId> _pending = new List<ItemId>();
        readonly List<Light> _switchedOff = new List<Light>();
        Camera _camera;
        Light _light;
        MeshFilter _modelFilter;
        MeshRenderer _modelRenderer;

        /// <summary>Icons rendered by the studio so far; nothing is rendered before one is first asked for.</summary>
        public int IconCount => _icons.Count;

        public void Configure(VoxelWorld world)
        {
            // Icons drawn from the previous world's looks are dropped together with the studio.
            ReleaseAll();
            _world = world;
        }

        /// <summary>
        /// The icon of <paramref name="item"/> - a block or an item - or null while it has none: no world,
        /// no mesh, or a block that has no visual in the appearance yet. The icon is rendered once, the
        /// first time it is asked for. An icon requested while a render pipeline is assigned but not yet
        /// running stays empty and is rendered later, in <see cref="LateUpdate"/>.
        /// </summary>
        public Texture GetIcon(ItemId item)
        {
            // A cached texture that is no longer created on the GPU has lost its contents, so it
            // is drawn again before being returned; the check against null also covers a texture
            // already destroyed.
            if (_icons.TryGetValue(item, out RenderTexture icon) && icon != null)
            {
                if (!icon.IsCreated())
                    RenderOrQueue(item, icon);
                return icon;
            }

            BlockLooks looks = _world != null ? _world.Looks : null;
            if (looks == null || looks.GetItemMesh(item) == null)
                return null;

            // A block item needs the block's visual in the appearance before it can be shown.
            BlockId block = looks.Content.Items.PlacedBlock(item);
            // Nothing is cached on this path, so a later request tries again once the block has
            // its visual.
            if (block != BlockId.Air && !looks.Appearance.TryGetVisual(block, out _))
                return null;

            EnsureStudio();
            icon = new RenderTexture(_resolution, _resolution, 24, RenderTextureFormat.ARGB32)
            {
                name = $"{item} Icon",
                antiAliasing = 4,
                filterMode = FilterMode.Trilinear,
                useMipMap = true,
                autoGenerateMips = true,
                wrapMode = TextureWrapMode.Clamp
            };
            // The texture is created here so that it exists on the GPU before the first render or
            // before it is queued.
            icon.Create();
            // The texture is stored before rendering, so repeated requests while it waits in the
            // queue reuse it rather than create another.
            _icons[item] = icon;
            RenderOrQueue(item, icon);
            return icon;
        }

        void LateUpdate()
        {
            if (_pending.Count == 0 || !PipelineReady())
                return;

            foreach (ItemId item in _pending)
            {
                // Only icons that are still cached and alive are drawn.
                if (_icons.TryGetValue(item, out RenderTexture icon) && icon != null)
                    Render(item, icon);
            }
            // Render never touches the queue, so the list is cleared after the loop rather than
            // during it.
            _pending.Clear();
        }

        void OnDestroy() => ReleaseAll();

        void RenderOrQueue(ItemId item, RenderTexture icon)
        {
            if (PipelineReady())
                Render(item, icon);
            else if (!_pending.Contains(item))
                _pending.Add(item);
        }

        /// <summary>
        /// False while a render pipeline is assigned in the graphics settings but not yet created; an icon
        /// is rendered only once there is no pipeline asset or the pipeline is running.
        /// </summary>
        static bool PipelineReady()
        {
            return GraphicsSettings.currentRenderPipeline == null
                || RenderPipelineManager.currentPipeline != null;
        }

        /// <summary>
        /// The studio as it stands off camera: the model on an inactive child carrying its own MeshFilter
        /// and MeshRenderer, the disabled orthographic camera on its own GameObject, and a disabled studio
        /// light on its own object, all below a holder that is not saved.
        /// </summary>
        void EnsureStudio()
        {
            // The camera stands for the whole studio: if it exists, the studio has been built.
            if (_camera != null)
                return;

            // DontSave keeps the studio out of the scene; ReleaseAll destroys it through the
            // camera's parent.
            var holder = new GameObject("Block Icon Studio") { hideFlags = HideFlags.DontSave };
            holder.transform.SetParent(transform, false);
            holder.transform.position = StudioPosition;

            var model = new GameObject("Model");
            model.transform.SetParent(holder.transform, false);
            _modelFilter = model.AddComponent<MeshFilter>();
            _modelRenderer = model.AddComponent<MeshRenderer>();
            _modelRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _modelRenderer.receiveShadows = false;
            // The model stays inactive between renders so that no other camera draws it.
            model.SetActive(false);

            var cameraObject = new GameObject("Camera");
            cameraObject.transform.SetParent(holder.transform, false);
            _camera = cameraObject.AddComponent<Camera>();
            // The camera is disabled so it renders only when called from Render.
            _camera.enabled = false;
            _camera.orthographic = true;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = Color.clear;
            _camera.nearClipPlane = 0.1f;
            _camera.farClipPlane = 10f;
            _camera.allowHDR = false;
            _camera.useOcclusionCulling = false;

            var lightObject = new GameObject("Light");
            lightObject.transform.SetParent(holder.transform, false);
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Directional;
            _light.color = Color.white;
            _light.shadows = LightShadows.None;
            _light.enabled = false;
        }

        void Render(ItemId item, RenderTexture target)
        {
            BlockLooks looks = _world != null ? _world.Looks : null;
            Mesh mesh = looks != null ? looks.GetItemMesh(item) : null;
            // If the mesh is gone, nothing is drawn and the texture keeps whatever it held.
            if (mesh == null)
                return;

            // The world's ambient at this time of day would colour the icons from the sky of that world
            // (blue at night), and the world's directional lights - the sun and the moon - would light
            // them. Both are switched off for the render and restored afterwards, so the icons carry a
            // studio light of their own, fixed and identical everywhere.
            AmbientMode ambientMode = RenderSettings.ambientMode;
            Color ambientSky = RenderSettings.ambientSkyColor;
            Color ambientEquator = RenderSettings.ambientEquatorColor;
            Color ambientGround = RenderSettings.ambientGroundColor;
            float ambientIntensity = RenderSettings.ambientIntensity;

            try
            {
                SwitchOnStudioLight();
                _modelFilter.sharedMesh = mesh;
                _modelRenderer.sharedMaterials = looks.MaterialsOf(item);

                // A block without an item look is seen at the block angles, anything else at the item
                // angles.
                Bounds bounds = mesh.bounds;
                Quaternion rotation;
                // A block without its own item look uses the block angles; everything else uses
                // the item angles.
                if (looks.Content.Items.PlacedBlock(item) != BlockId.Air && !ItemLooks.TryGet(item, out _))
                {
                    rotation = Quaternion.Euler(_pitch, _yaw, 0f);
                }
                else
                {
                    rotation = Quaternion.Euler(_itemPitch, _itemYaw, 0f);
                }

                // The model sits at the holder's origin, so the mesh's own bounds are offset by
                // the studio position to find its centre in the world.
                Vector3 center = StudioPosition + bounds.center;
                // The camera stands 5 units back along its view direction. With the near plane at
                // 0.1 and the far plane at 10, parts of the model up to about 4.9 units before or
                // behind the centre are drawn.
                _camera.transform.SetPositionAndRotation(center - rotation * Vector3.forward * 5f, rotation);
                // The orthographic size is half the view height, grown by the padding on both
                // sides: a half extent of 0.5 with padding 0.04 gives 0.5 × 1.08 = 0.54.
                _camera.orthographicSize = HalfExtentOnScreen(bounds, rotation) * (1f + 2f * _padding);
                // The aspect is fixed at 1 to match the square target.
                _camera.aspect = 1f;

                _modelRenderer.gameObject.SetActive(true);
                var request = new RenderPipeline.StandardRequest { destination = target };
                // A render request goes through the active pipeline. If it is not supported, the
                // camera draws into the target directly, and the target is detached afterwards so
                // the camera is left without a target.
                if (RenderPipeline.SupportsRenderRequest(_camera, request))
                {
                    RenderPipeline.SubmitRenderRequest(_camera, request);
                }
                else
                {
                    _camera.targetTexture = target;
                    _camera.Render();
                    _camera.targetTexture = null;
                }
            }
            finally
            {
                _modelRenderer.gameObject.SetActive(false);
                _modelFilter.sharedMesh = null;
                _light.enabled = false;
                // Only the lights this render switched off come back on, so lights that were
                // already off stay off; a light destroyed in the meantime is skipped.
                foreach (Light lit in _switchedOff)
                    if (lit != null) lit.enabled = true;
                _switchedOff.Clear();
                RenderSettings.ambientMode = ambientMode;
                RenderSettings.ambientSkyColor = ambientSky;
                RenderSettings.ambientEquatorColor = ambientEquator;
                RenderSettings.ambientGroundColor = ambientGround;
                RenderSettings.ambientIntensity = ambientIntensity;
            }
        }

        /// <summary>
        /// Every enabled directional light but the studio's goes out for the render (the sun and the moon)
        /// and the studio light takes over: fixed direction, fixed intensity, and a three-colour ambient,
        /// so the icons do not follow the time of day.
        /// </summary>
        void SwitchOnStudioLight()
        {
            foreach (Light other in Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude))
            {
                // The studio light is excluded, and lights that are already disabled are left out
                // of the list of lights to restore.
                if (other != _light && other.enabled && other.type == LightType.Directional)
                {
                    other.enabled = false;
                    _switchedOff.Add(other);
                }
            }

            _light.transform.rotation = Quaternion.Euler(_lightAngles);
            _light.intensity = _lightIntensity;
            _light.enabled = true;

            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = _ambientSky;
            RenderSettings.ambientEquatorColor = _ambientEquator;
            RenderSettings.ambientGroundColor = _ambientGround;
            // The intensity is set to 1 only for the render; the finally block restores the
            // world's own value.
            RenderSettings.ambientIntensity = 1f;
        }

        /// <summary>
        /// Half the size of <paramref name="bounds"/> along the larger of the horizontal and vertical axes
        /// of the camera looking at it with <paramref name="view"/> - the orthographic size that fits the
        /// block edge to edge.
        /// </summary>
        static float HalfExtentOnScreen(Bounds bounds, Quaternion view)
        {
            Quaternion inverse = Quaternion.Inverse(view);
            var extent = 0f;
            for (var i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose min or max on x, y and z. For example, i = 5 (binary
                // 101) gives max.x, min.y and max.z.
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (i & 4) == 0 ? bounds.min.z : bounds.max.z) - bounds.center;
                // Turning the corner by the inverse view puts it in camera space, where x and y
                // are the screen axes.
                Vector3 viewed = inverse * corner;
                extent = Mathf.Max(extent, Mathf.Abs(viewed.x), Mathf.Abs(viewed.y));
            }
            // The floor keeps the orthographic size above zero for a flat or empty mesh.
            return Mathf.Max(extent, 0.01f);
        }

        void ReleaseAll()
        {
            foreach (RenderTexture icon in _icons.Values)
            {
                if (icon == null)
                    continue;
                icon.Release();
                // Release frees the GPU memory, and Destroy removes the texture object itself.
                Destroy(icon);
            }
            _icons.Clear();
            _pending.Clear();
            if (_camera != null)
                Destroy(_camera.transform.parent.gameObject);
            _camera = null;
            _light = null;
        }
    }
}
