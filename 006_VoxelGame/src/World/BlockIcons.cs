using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

using UnityEngine;
using UnityEngine.Rendering;

using VoxelGame.Core.Items;
using VoxelGame.Core.World;
using VoxelGame.Looks;

namespace VoxelGame.World
{
    /// <summary>
    /// Renders each item's mesh to a small image, so the legend and the inventory show the blocks and items
    /// themselves.
    /// </summary>
    /// <remarks>
    /// Every icon is filmed in the same studio, parked far away below the world (<see cref="StudioPosition"/>), with
    /// the studio's own light and ambient; the world's other directional lights are switched off for the moment of a
    /// filming and switched back on afterwards. Filming is rationed per frame (<see cref="BackgroundBudgetMs"/>), or
    /// done at once by a loading screen through <see cref="Prepare"/>. While the active render pipeline has not run
    /// yet, an icon is queued and filmed once it has (in batch mode it is filmed at once).
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class BlockIcons : MonoBehaviour
    {
        private static readonly Vector3 StudioPosition = new Vector3(0f, -5000f, 0f);

        [SerializeField]
        [Tooltip("The world whose block looks (meshes, material) the icons show.")]
        private VoxelWorld _world;

        [SerializeField]
        [Range(16, 512)]
        [Tooltip("Width and height of every icon, in pixels.")]
        private int _resolution = 128;

        [SerializeField]
        [Range(0f, 89f)]
        [Tooltip("How far the view looks down on the block, in degrees.")]
        private float _pitch = 30f;

        [SerializeField]
        [Range(-180f, 180f)]
        [Tooltip("Which way the view faces around the block, in degrees (45 shows two sides equally).")]
        private float _yaw = 45f;

        [SerializeField]
        [Range(0f, 90f)]
        [Tooltip("How far the view looks down on an item that is not a block (a tool, a material), in degrees.")]
        private float _itemPitch = 60f;

        [SerializeField]
        [Range(-180f, 180f)]
        [Tooltip("Which way the view faces around such an item, in degrees (45 lays its length from the lower left to the upper right).")]
        private float _itemYaw = 45f;

        [SerializeField]
        [Range(0f, 0.5f)]
        [Tooltip("Empty border around the item, as a share of the icon.")]
        private float _padding = 0.04f;

        [Header("Studio light (the same at any time of day)")]

        [SerializeField]
        [Tooltip("Direction of the icons' light (Euler angles): from above and from the left of the view, so the three faces seen differ.")]
        private Vector3 _lightAngles = new Vector3(50f, 70f, 0f);

        [SerializeField]
        [Range(0f, 3f)]
        [Tooltip("Intensity of the icons' light.")]
        private float _lightIntensity = 1f;

        [SerializeField]
        [Tooltip("Ambient from above while an icon is taken (the day sky of DayNightCycle).")]
        private Color _ambientSky = new Color(0.62f, 0.68f, 0.76f);

        [SerializeField]
        [Tooltip("Ambient from the sides while an icon is taken.")]
        private Color _ambientEquator = new Color(0.50f, 0.52f, 0.54f);

        [SerializeField]
        [Tooltip("Ambient from below while an icon is taken.")]
        private Color _ambientGround = new Color(0.32f, 0.30f, 0.28f);

        private readonly Dictionary<ItemId, RenderTexture> _icons = new Dictionary<ItemId, RenderTexture>();

        // Icons asked for while no render pipeline has run yet; they are taken once one has.
        private readonly List<ItemId> _pending = new List<ItemId>();

        private Camera _camera;
        private Light _light;
        private MeshFilter _modelFilter;
        private MeshRenderer _modelRenderer;

        // The lights it switched off for the moment of a taking, so the world lights come back untouched.
        private readonly List<Light> _switchedOff = new List<Light>();

        /// <summary>
        /// -1 matches no frame, so background preparation runs from the first LateUpdate.
        /// </summary>
        private int _hurriedFrame = -1;

        // Background preparation: filming's budget per frame, in milliseconds.
        private const double BackgroundBudgetMs = 2.0;

        private static readonly Stopwatch s_prepareWatch = new Stopwatch();

        private BlockLooks _preparedLooks;
        private int _prepareNext;
        private int _prepareFrames;
        private int _preparedIcons;
        private double _prepareMs;

        /// <summary>How many icons have been taken so far.</summary>
        public int IconCount => _icons.Count;

        /// <summary>Whether the icon of an item has been taken.</summary>
        public bool IsDrawn(ItemId item) => _icons.ContainsKey(item) && !_pending.Contains(item);

        /// <summary>Whether every icon of the loaded looks has been filmed.</summary>
        public bool IsPrepared
        {
            get
            {
                BlockLooks looks = PreparedLooks();
                // Queued icons still have to be filmed, so a finished walk alone is not enough.
                return looks != null && looks == _preparedLooks && _prepareNext >= looks.Content.Items.Types.Count && _pending.Count == 0;
            }
        }

        /// <summary>The share of icons filmed, 0 to 1 – 1 when there are no items.</summary>
        public float PreparedShare
        {
            get
            {
                BlockLooks looks = PreparedLooks();
                if (looks == null || looks != _preparedLooks) return 0f;
                int total = looks.Content.Items.Types.Count;
                // For example, 30 of 120 types walked gives 0.25.
                return total <= 0 ? 1f : Mathf.Clamp01(_prepareNext / (float)total);
            }
        }

        /// <summary>
        /// Spends up to <paramref name="budgetMs"/> on filming the upcoming icons – a loading screen's way of doing
        /// more of it at once.
        /// </summary>
        /// <returns><see cref="IsPrepared"/> after this run.</returns>
        public bool Prepare(float budgetMs)
        {
            _hurriedFrame = Time.frameCount;
            PrepareFor(budgetMs);
            return IsPrepared;
        }

        /// <summary>
        /// Drops the icons and the studio taken so far and points at another world.
        /// </summary>
        public void Configure(VoxelWorld world)
        {
            ReleaseAll();
            _world = world;
        }

        /// <summary>The icon of an item, or null when it has no mesh or its block has no visual.</summary>
        public Texture GetIcon(ItemId item)
        {
            if (_icons.TryGetValue(item, out RenderTexture icon) && icon != null)
            {
                // A texture whose contents were lost is filmed again into the same object, so
                // callers keep the reference they hold.
                if (!icon.IsCreated()) RenderOrQueue(item, icon);
                return icon;
            }

            BlockLooks looks = _world != null ? _world.Looks : null;
            if (looks == null || looks.GetItemMesh(item) == null) return null;
            BlockId block = looks.Content.Items.PlacedBlock(item);
            // A block id of 0 stands for an item that places no block; such an item needs only its
            // mesh.
            if (block != 0 && !looks.Appearance.TryGetVisual(block, out _)) return null;

            EnsureStudio();
            // A 24-bit depth buffer lets the model hide its own back faces. Mips with trilinear
            // filtering keep the icon smooth when the UI shows it smaller.
            icon = new RenderTexture(_resolution, _resolution, 24, RenderTextureFormat.ARGB32)
            {
                name = $"{item} Icon",
                antiAliasing = 4,
                useMipMap = true,
                autoGenerateMips = true
            };
            icon.filterMode = FilterMode.Trilinear;
            icon.wrapMode = TextureWrapMode.Clamp;
            icon.Create();
            _icons[item] = icon;
            RenderOrQueue(item, icon);
            return icon;
        }

        private void LateUpdate()
        {
            // On a frame where Prepare already spent a loading screen's budget, the background
            // budget is skipped so the frame is not charged twice.
            if (_hurriedFrame != Time.frameCount) PrepareFor(BackgroundBudgetMs);

            if (_pending.Count == 0 || !PipelineReady()) return;
            // Render does not touch _pending, so the list is safe to walk here. Items released
            // since they were queued are skipped.
            foreach (ItemId item in _pending)
                if (_icons.TryGetValue(item, out RenderTexture icon) && icon != null) Render(item, icon);
            _pending.Clear();
        }

        // RenderTextures must be released by hand.
        private void OnDestroy() => ReleaseAll();

        // The world's looks, while one is loaded (its meshes, materials and appearance are all set then).
        private BlockLooks PreparedLooks() => _world != null && _world.IsInitialized ? _world.Looks : null;

        // Filming one icon after another until the frame's budget is spent or they run out, restarting the
        // count when the loaded looks changed (a world swap that skipped Configure's reset).
        private void PrepareFor(double budgetMs)
        {
            BlockLooks looks = PreparedLooks();
            if (looks == null) return;
            if (looks != _preparedLooks)
            {
                _preparedLooks = looks;
                _prepareNext = _preparedIcons = _prepareFrames = 0;
                _prepareMs = 0d;
            }

            IReadOnlyList<ItemType> types = looks.Content.Items.Types;
            // After the last type, every call returns here, so the log below is written once per
            // loaded looks.
            if (_prepareNext >= types.Count) return;

            s_prepareWatch.Restart();
            TimeSpan elapsed;
            // A do-while films at least one icon per call, even with a zero budget. The clock is
            // read only after an icon, so a call can overrun its budget by one icon's time.
            do
            {
                // GetIcon also returns icons already made, so those count too. Only items without
                // a mesh or visual are left out of the count.
                if (GetIcon(types[_prepareNext++].Id) != null) _preparedIcons++;
                if (_prepareNext >= types.Count) break;
                elapsed = s_prepareWatch.Elapsed;
            } while (elapsed.TotalMilliseconds < budgetMs);
            _prepareMs += s_prepareWatch.Elapsed.TotalMilliseconds;
            _prepareFrames++;

            if (_prepareNext < types.Count) return;

            // The machines are the item types whose placed block has a part model; they are counted for the log.
            int machines = 0;
            // This second pass runs only once per looks, after all icons are walked.
            foreach (ItemType type in types)
            {
                if (looks.TryGetPartModel(looks.Content.Items.PlacedBlock(type.Id), out _)) machines++;
            }

            UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Icons] Prepared {0} icons and {1} machines' looks in {2:0} ms over {3} frames.",
                _preparedIcons, machines, _prepareMs, _prepareFrames), this);
        }

        // Films at once while a pipeline has run (or in batch mode); otherwise queues the icon for LateUpdate.
        private void RenderOrQueue(ItemId item, RenderTexture icon)
        {
            if (PipelineReady() || Application.isBatchMode)
                Render(item, icon);
            else if (!_pending.Contains(item))
                _pending.Add(item);
        }

        /// <summary>
        /// True under the built-in renderer (no pipeline asset), or once the active render pipeline
        /// object exists; before its first render the pipeline cannot film into a texture.
        /// </summary>
        private static bool PipelineReady() => GraphicsSettings.currentRenderPipeline == null || RenderPipelineManager.currentPipeline != null;

        private void EnsureStudio()
        {
            if (_camera != null) return;

            // HideFlags keeps the whole studio out of the save files and the builds.
            GameObject studio = new GameObject("Block Icon Studio") { hideFlags = HideFlags.DontSave };
            // The studio is parented with worldPositionStays false, then moved, so it sits at
            // StudioPosition whatever this object's transform is.
            studio.transform.SetParent(transform, false);
            studio.transform.position = StudioPosition;

            GameObject model = new GameObject("Model");
            model.transform.SetParent(studio.transform, false);
            _modelFilter = model.AddComponent<MeshFilter>();
            _modelRenderer = model.AddComponent<MeshRenderer>();
            _modelRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _modelRenderer.receiveShadows = false;
            model.SetActive(false);               // shown only while an icon is filmed

            GameObject cameraObject = new GameObject("Camera");
            cameraObject.transform.SetParent(studio.transform, false);
            _camera = cameraObject.AddComponent<Camera>();
            _camera.enabled = false;              // rendered on demand, not every frame
            _camera.orthographic = true;
            _camera.clearFlags = CameraClearFlags.SolidColor; // a transparent background
            _camera.backgroundColor = Color.clear;
            _camera.nearClipPlane = 0.1f;
            _camera.farClipPlane = 10f;
            _camera.allowHDR = false;
            _camera.useOcclusionCulling = false;

            GameObject lightObject = new GameObject("Light");
            lightObject.transform.SetParent(studio.transform, false);
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Directional;
            _light.color = Color.white;
            _light.shadows = LightShadows.None;
            _light.enabled = false;               // switched on only while an icon is filmed
        }

        private void Render(ItemId item, RenderTexture target)
        {
            BlockLooks looks = _world != null ? _world.Looks : null;
            Mesh mesh = looks != null ? looks.GetItemMesh(item) : null;
            if (mesh == null) return;

            // The scene's ambient is kept and restored after the filming, which uses the studio's own.
            AmbientMode sceneAmbient = RenderSettings.ambientMode;
            Color sceneSky = RenderSettings.ambientSkyColor, sceneEquator = RenderSettings.ambientEquatorColor,
                sceneGround = RenderSettings.ambientGroundColor;
            float sceneIntensity = RenderSettings.ambientIntensity;
            try
            {
                SwitchOnStudioLight();
                _modelFilter.sharedMesh = mesh;
                _modelRenderer.sharedMaterials = looks.MaterialsOf(item);
                Bounds bounds = mesh.bounds;

                // A block's mesh orientation; an item that is not a block (a tool, a material) takes its own (a lying tool rather than a cube on end).
                bool block = looks.Content.Items.PlacedBlock(item) != 0 && !ItemLooks.TryGet(item, out _);
                Quaternion view = block ? Quaternion.Euler(_pitch, _yaw, 0f) : Quaternion.Euler(_itemPitch, _itemYaw, 0f);
                // The model sits at the studio's origin, so its bounds' center in the world is
                // offset by StudioPosition.
                Vector3 center = StudioPosition + bounds.center;
                // The camera is 5 units back along the view. With near 0.1 and far 10, the mesh
                // must lie within 4.9 units before its center and 5 behind it along the view axis,
                // or it is clipped.
                _camera.transform.SetPositionAndRotation(center - view * Vector3.forward * 5f, view);

                float halfExtent = HalfExtentOnScreen(bounds, view);
                // orthographicSize is half the view's height. With halfExtent 0.5 and padding 0.04
                // it is 0.54, leaving 0.04 on each side of the silhouette.
                _camera.orthographicSize = halfExtent * (1f + 2f * _padding);
                // The icon is square, so one half extent fits both axes.
                _camera.aspect = 1f;

                _modelRenderer.gameObject.SetActive(true);

                // The icons are filmed through the pipeline's render request; Camera.Render is the fallback where
                // the pipeline cannot take one.
                var request = new RenderPipeline.StandardRequest { destination = target };
                if (PipelineReady() && RenderPipeline.SupportsRenderRequest(_camera, request))
                {
                    RenderPipeline.SubmitRenderRequest(_camera, request);
                }
                else
                {
                    _camera.targetTexture = target;
                    _camera.Render();
                    // The camera is unbound again so it holds no reference to the icon.
                    _camera.targetTexture = null;
                }
            }
            finally
            {
                // The finally runs even when filming throws, so the world's lights and ambient are
                // always restored.
                _modelRenderer.gameObject.SetActive(false);
                _modelFilter.sharedMesh = null;
                _light.enabled = false;
                foreach (Light off in _switchedOff)
                    if (off != null) off.enabled = true;
                _switchedOff.Clear();
                RenderSettings.ambientMode = sceneAmbient;
                RenderSettings.ambientSkyColor = sceneSky;
                RenderSettings.ambientEquatorColor = sceneEquator;
                RenderSettings.ambientGroundColor = sceneGround;
                RenderSettings.ambientIntensity = sceneIntensity;
            }
        }

        // Switches off every other enabled directional light (they are switched back on after the filming) and
        // switches on the studio's own light and ambient.
        private void SwitchOnStudioLight()
        {
            // Only lights on active objects are found. Enabled directional ones are switched off,
            // and the studio light is excluded by the check below.
            foreach (Light light in FindObjectsByType<Light>(FindObjectsInactive.Exclude))
            {
                if (light == _light || !light.enabled || light.type != LightType.Directional) continue;
                light.enabled = false;
                _switchedOff.Add(light);
            }

            _light.transform.rotation = Quaternion.Euler(_lightAngles);
            _light.intensity = _lightIntensity;
            _light.enabled = true;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = _ambientSky;
            RenderSettings.ambientEquatorColor = _ambientEquator;
            RenderSettings.ambientGroundColor = _ambientGround;
            RenderSettings.ambientIntensity = 1f;
        }

        // Half of the silhouette's width and height in view space: the extent of the bounds' eight corners along
        // the camera's right and up axes relative to their center (the bounds' center is filmed at the target's).
        private static float HalfExtentOnScreen(Bounds bounds, Quaternion view)
        {
            Quaternion inverse = Quaternion.Inverse(view);
            float extent = 0f;
            for (int corner = 0; corner < 8; corner++)
            {
                // The corner index's bits 1, 2 and 4 pick min or max on x, y and z, giving all
                // eight corners.
                var offset = new Vector3((corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                                         (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                                         (corner & 4) == 0 ? bounds.min.z : bounds.max.z) - bounds.center;
                Vector3 inView = inverse * offset;
                // The larger of the right and up extents is taken so the square view fits both.
                extent = Mathf.Max(extent, Mathf.Abs(inView.x), Mathf.Abs(inView.y));
            }
            // The floor keeps orthographicSize above zero for a flat or point-sized mesh.
            return Mathf.Max(extent, 0.01f);
        }

        private void ReleaseAll()
        {
            foreach (RenderTexture icon in _icons.Values)
                if (icon != null) { icon.Release(); Destroy(icon); }
            _icons.Clear();
            _pending.Clear();
            // Clearing this restarts the walk and its counts on the next PrepareFor.
            _preparedLooks = null;
            // The studio is the camera's parent, so destroying it takes the model, camera and
            // light along.
            if (_camera != null) Destroy(_camera.transform.parent.gameObject); // the studio holds the camera and its light
            _camera = null;
            _light = null;
        }
    }
}
