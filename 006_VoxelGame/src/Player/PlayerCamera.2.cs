/*
 * Places the camera each frame around a target. LateUpdate takes a pending view toggle, adds the
 * look delta to yaw and pitch while the cursor is locked, then UpdateTransform puts the camera at
 * eye height above the target: either at the eye, or pushed back along the view. When a World is
 * set and initialized, five voxel raycasts shorten that push-back. Switching view swaps the near
 * clip plane and sets the character model's renderers to cast shadows only. The chosen view is
 * stored in PlayerPrefs and restored in Start.
 */
using UnityEngine;
using VoxelGame.Core.Client;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;
using VoxelGame.World;

namespace VoxelGame.Player
{
    /// <summary>
    /// The player's camera: at the eyes in first person, or orbiting them as a chase camera in
    /// third person, with pitch and yaw driven by the local input. In third person it pulls in
    /// toward the player so it does not sit inside a block.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerCamera : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key holding the view as an int. On restore, any stored value other than
        /// FirstPerson's gives third person.
        /// </summary>
        private const string ViewModePreference = "VoxelGame.ViewMode";

        /// <summary>How far up or down the camera may look, in degrees.</summary>
        public const float PitchLimit = 89f;

        /// <summary>
        /// The explicit values are what gets stored under ViewModePreference, so renumbering them
        /// changes what saved preferences mean.
        /// </summary>
        public enum ViewMode
        {
            ThirdPerson = 0,
            FirstPerson = 1,
        }

        [Header("References")]
        [SerializeField] private Transform _target;
        [SerializeField] private PlayerInputReader _input;
        [SerializeField, Tooltip("Root of the character model, hidden in first person (it keeps casting its shadow).")]
        private Transform _model;

        [Header("View")]
        [SerializeField] private ViewMode _viewMode;
        [SerializeField, Tooltip("Restore the last chosen view on start.")] private bool _rememberViewMode = true;

        [Header("Third Person")]
        [SerializeField, Min(0.5f), Tooltip("How far behind the eyes the camera sits.")]
        private float _distance = 5f;

        [Header("First Person")]
        [SerializeField, Min(0.01f), Tooltip("Near clip plane in first person. The eyes are 0.3 blocks from a wall the player touches.")]
        private float _firstPersonNearClip = 0.05f;

        [Header("Collision")]
        [SerializeField, Min(0f), Tooltip("How far the camera keeps from the blocks it backs into, sideways and up and down.")]
        private float _collisionRadius = 0.2f;

        /// <summary>
        /// Lower bound on the third-person distance after collision; the camera never comes closer
        /// to the eye than this, even when a block is nearer.
        /// </summary>
        [SerializeField, Min(0f)] private float _minDistance = 0.5f;

        private Camera _camera;
        /// <summary>
        /// Captured in Awake from the camera's own setting, and restored whenever the view leaves
        /// first person.
        /// </summary>
        private float _thirdPersonNearClip;
        private PlayerMotor _motor;
        /// <summary>
        /// Starts empty so SetModelVisible can loop before any model has been cached.
        /// </summary>
        private Renderer[] _modelRenderers = new Renderer[0];
        private float _yaw;
        /// <summary>
        /// Positive pitch in Quaternion.Euler tilts the view downward, so the camera starts looking
        /// 20 degrees down.
        /// </summary>
        private float _pitch = 20f;

        public Transform Target
        {
            get => _target;
            set
            {
                _target = value;
                CacheTarget();
            }
        }

        public ViewMode View
        {
            get => _viewMode;
            set
            {
                _viewMode = value;
                ApplyView();

                // ToggleView goes through this setter, so each toggle is saved too.
                if (_rememberViewMode)
                {
                    PlayerPrefs.SetInt(ViewModePreference, (int)value);
                }
            }
        }

        public float Pitch
        {
            get => _pitch;
            // Clamped here for outside callers; LateUpdate writes _pitch directly, so
            // UpdateTransform clamps again.
            set => _pitch = Mathf.Clamp(value, -PitchLimit, PitchLimit);
        }

        /// <summary>For the collision raycasts; without it the camera does not check for blocks.</summary>
        public VoxelWorld World { get; set; }

        public bool RememberViewMode
        {
            get => _rememberViewMode;
            set => _rememberViewMode = value;
        }

        /// <summary>
        /// Input and model are set before Target, because the Target setter's CacheTarget collects
        /// the renderers of the new model.
        /// </summary>
        public void Configure(Transform target, PlayerInputReader input, Transform model)
        {
            _input = input;
            _model = model;
            Target = target;
            ApplyView();
        }

        public void ToggleView() => View = _viewMode == ViewMode.FirstPerson ? ViewMode.ThirdPerson : ViewMode.FirstPerson;

        /// <summary>Snaps the camera directly behind the player's current yaw immediately.</summary>
        public void SnapBehindTarget()
        {
            if (_target == null)
            {
                return;
            }

            // Only the yaw follows the target's world Y rotation; the pitch is kept.
            _yaw = _target.eulerAngles.y;
            UpdateTransform();
        }

        private void Awake()
        {
            _camera = GetComponent<Camera>();

            // The Camera component is optional; without one, the near clip plane is never touched.
            if (_camera != null)
            {
                _thirdPersonNearClip = _camera.nearClipPlane;
            }

            CacheTarget();
        }

        private void Start()
        {
            // A stored preference overrides the serialized _viewMode before the view is applied.
            if (_rememberViewMode && PlayerPrefs.HasKey(ViewModePreference))
            {
                _viewMode = PlayerPrefs.GetInt(ViewModePreference) == (int)ViewMode.FirstPerson
                    ? ViewMode.FirstPerson
                    : ViewMode.ThirdPerson;
            }

            ApplyView();
            SnapBehindTarget();
        }

        private void LateUpdate()
        {
            if (_target == null)
            {
                return;
            }

            if (_input != null && _input.ConsumeToggleViewRequest())
            {
                ToggleView();
            }

            if (_input != null && Cursor.lockState == CursorLockMode.Locked)
            {
                // The look input turns the camera's own yaw and pitch.
                var delta = _input.LookDelta;
                // Subtracting delta.y means moving the mouse up lowers the pitch, which looks up.
                _yaw += delta.x;
                _pitch -= delta.y;
            }

            UpdateTransform();
        }

        private void OnEnable()
        {
            SetModelVisible(_viewMode != ViewMode.FirstPerson);
        }

        private void OnDisable()
        {
            // Do not leave the model invisible if the camera is disabled while in first person.
            SetModelVisible(true);
        }

        /// <summary>
        /// Without a motor on the target, the default movement settings give the eye height.
        /// </summary>
        private float EyeHeight => _motor != null ? _motor.Settings.EyeHeight : PlayerMovementSettings.Default.EyeHeight;

        private void CacheTarget()
        {
            _motor = _target != null ? _target.GetComponent<PlayerMotor>() : null;
            _modelRenderers = _model != null ? _model.GetComponentsInChildren<Renderer>(true) : System.Array.Empty<Renderer>();
        }

        private void ApplyView()
        {
            bool firstPerson = _viewMode == ViewMode.FirstPerson;

            SetModelVisible(!firstPerson);

            if (_camera != null)
            {
                _camera.nearClipPlane = firstPerson ? _firstPersonNearClip : _thirdPersonNearClip;
            }
        }

        private void SetModelVisible(bool visible)
        {
            if (_model != null)
            {
                // Renderers are collected again on every call, so parts added under the model
                // later are covered as well.
                _modelRenderers = _model.GetComponentsInChildren<Renderer>(true);
            }

            foreach (var renderer in _modelRenderers)
            {
                if (renderer != null)
                {
                    // ShadowsOnly hides the body in first person while it still casts its shadow.
                    renderer.shadowCastingMode = visible
                        ? UnityEngine.Rendering.ShadowCastingMode.On
                        : UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
                }
            }
        }

        private void UpdateTransform()
        {
            bool firstPerson = _viewMode == ViewMode.FirstPerson;

            _pitch = Mathf.Clamp(_pitch, -PitchLimit, PitchLimit);

            var rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            var eye = _target.position + Vector3.up * EyeHeight;

            if (firstPerson)
            {
                transform.SetPositionAndRotation(eye, rotation);
                return;
            }

            // The camera's back direction; for example, with pitch 0 and yaw 0 it is (0,0,-1), so
            // at distance 5 the camera sits 5 units behind the eye.
            var back = rotation * Vector3.back;
            float distance = _distance;

            if (World != null && World.IsInitialized)
            {
                // For example, with _distance 5, a hit at 2.3 gives 2.3; a hit at 0.2 is raised to
                // _minDistance, 0.5.
                distance = Mathf.Max(_minDistance, ClearDistance(eye, back, rotation));
            }

            transform.SetPositionAndRotation(eye + back * distance, rotation);
        }

        /// <summary>
        /// How far back the camera can go before the blocks behind it stop it: five rays, through
        /// the centre and offset to the sides, up and down, against this world's collision grid
        /// (so world edits count).
        /// </summary>
        private float ClearDistance(Vector3 eye, Vector3 back, Quaternion rotation)
        {
            // Starting at _distance means that when no ray hits anything, the full distance is
            // kept.
            float clear = _distance;
            // Side and up offsets are taken in the camera's own frame and scaled by the collision
            // radius, so the rays trace the edges of a small box around the lens.
            var r = rotation * Vector3.right * _collisionRadius;
            var u = rotation * Vector3.up * _collisionRadius;

            for (int i = 0; i < 5; i++)
            {
                var offset = i switch
                {
                    1 => r,
                    2 => -r,
                    3 => u,
                    4 => -u,
                    _ => Vector3.zero,
                };

                if (VoxelRaycast.Raycast(
                        (eye + offset).ToNumerics(), back.ToNumerics(), _distance, World.Queries.Collision,
                        out var hit))
                {
                    // The nearest hit over all five rays wins, so a block caught by any one edge
                    // ray pulls the camera in.
                    clear = Mathf.Min(clear, hit.Distance);
                }
            }

            return clear;
        }
    }
}
