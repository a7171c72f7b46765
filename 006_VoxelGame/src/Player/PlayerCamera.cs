using UnityEngine;

namespace VoxelGame.Player
{
    /// <summary>
    /// The player's camera rig: third person (a boom behind the head,
    /// pulling in when the world cuts it off) or first person (at the
    /// eyes). The view mode is a preference, remembered across runs;
    /// in first person the character's model only casts its shadow
    /// (<see cref="FirstPersonArm"/> shows its own arm).
    /// The pitch is clamped just under the vertical.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerCamera : MonoBehaviour
    {
        /// <summary>The preference holding the view mode.</summary>
        private const string ViewModePreference = "VoxelGame.ViewMode";

        /// <summary>
        /// How far up or down the view may tilt: just under the vertical
        /// (past it the camera's up swings through its own forward).
        /// </summary>
        public const float PitchLimit = 89f;

        /// <summary>The head the camera follows.</summary>
        [Header( "References" )]
        [SerializeField]
        private Transform _target;

        /// <summary>The look the pitch and yaw come from.</summary>
        [SerializeField]
        private PlayerInputReader _input;

        /// <summary>Root of the character model, hidden in first person (it keeps casting its shadow).</summary>
        [SerializeField]
        [Tooltip( "Root of the character model, hidden in first person (it keeps casting its shadow)." )]
        private Transform _model;

        /// <summary>Remember the last chosen view across runs.</summary>
        [SerializeField]
        [Tooltip( "Restore the last chosen view on start." )]
        private bool _rememberViewMode = true;

        /// <summary>How far behind the eyes the third-person camera sits.</summary>
        [Header( "Third Person" )]
        [SerializeField]
        [Min( 0.5f )]
        [Tooltip( "How far behind the eyes the camera sits." )]
        private float _distance = 5f;

        /// <summary>The view the camera takes.</summary>
        [SerializeField]
        [Header( "View" )]
        private ViewMode _viewMode;

        /// <summary>The camera the near clip plane belongs to.</summary>
        private Camera _camera;

        /// <summary>The camera's near clip plane in third person.</summary>
        private float _thirdPersonNearClip;

        /// <summary>The near clip plane in first person.</summary>
        [Header( "First Person" )]
        [SerializeField]
        [Min( 0.01f )]
        [Tooltip( "Near clip plane in first person. The eyes are 0.3 blocks from a wall the player touches." )]
        private float _firstPersonNearClip = 0.05f;

        /// <summary>How far the collision rays are set off the eye
        /// sideways and up and down, in blocks.</summary>
        [Header( "Collision" )]
        [SerializeField]
        [Min( 0f )]
        [Tooltip( "How far the camera keeps from the blocks it backs into, sideways and up and down." )]
        private float _collisionRadius = 0.2f;

        /// <summary>How close the camera may come when the world backs
        /// it right up.</summary>
        [SerializeField]
        [Min( 0f )]
        private float _minDistance = 0.5f;

        /// <summary>The cached character model renderers hidden in first person; reacquired when the Model changes.</summary>
        private Renderer[] _modelRenderers = System.Array.Empty<Renderer>();

        /// <summary>The player's kinematic body: the camera reads the
        /// eye height off it.</summary>
        private PlayerMotor _motor;

        /// <summary>The accumulated yaw.</summary>
        private float _yaw;

        /// <summary>The accumulated pitch in degrees: how far up or down the view looks (clamped just under the vertical).</summary>
        private float _pitch = 20f;

        /// <summary>The character the camera follows.</summary>
        public Transform Target
        {
            get => _target;
            // Setting the target recaches the motor and the model's renderers.
            set { _target = value; CacheTarget(); }
        }

        /// <summary>The view the camera takes.</summary>
        public ViewMode View
        {
            get => _viewMode;
            set
            {
                _viewMode = value;
                ApplyView();

                // The enum is stored as an int, and only when the view is being remembered.
                if ( _rememberViewMode )
                    PlayerPrefs.SetInt( ViewModePreference, (int) value );
            }
        }

        /// <summary>How high (positive) or low (negative) the view looks, in degrees: clamped to <see cref="PitchLimit"/>.</summary>
        public float Pitch
        {
            get => _pitch;
            // The setter clamps to ±89°, just under the vertical.
            set => _pitch = Mathf.Clamp( value, -PitchLimit, PitchLimit );
        }

        /// <summary>
        /// The world the collision check queries; set by the manager
        /// (without one the boom stays at full distance).
        /// </summary>
        public VoxelGame.World.VoxelWorld World { get; set; }

        /// <summary>
        /// Persist the chosen view mode in preferences (default on);
        /// turn off for predictable tests that would otherwise be
        /// polluted by a saved first-person preference.
        /// </summary>
        public bool RememberViewMode { get => _rememberViewMode; set => _rememberViewMode = value; }

        /// <summary>
        /// Points the camera at a character: its head, its look and the
        /// body to hide in first person.
        /// </summary>
        public void Configure( Transform target, PlayerInputReader input, Transform model )
        {
            _input = input;
            _model = model;
            // _model is set before Target, so CacheTarget collects the new model's renderers.
            Target = target;
            ApplyView();
        }

        /// <summary>Flips between the two views.</summary>
        public void ToggleView() => View = _viewMode == ViewMode.FirstPerson
            ? ViewMode.ThirdPerson
            : ViewMode.FirstPerson;

        /// <summary>Lines the camera back up behind the head.</summary>
        public void SnapBehindTarget()
        {
            if ( _target == null ) return;

            // Only the yaw is reset; the pitch is kept.
            _yaw = _target.eulerAngles.y;
            UpdateTransform();
        }

        private void Awake()
        {
            _camera = GetComponent<Camera>();
            // The camera's own near clip is kept here and restored whenever the view leaves first
            // person.
            if ( _camera != null ) _thirdPersonNearClip = _camera.nearClipPlane;
            CacheTarget();
        }

        private void Start()
        {
            // Any stored value other than FirstPerson's reads as third person.
            if ( _rememberViewMode && PlayerPrefs.HasKey( ViewModePreference ) )
                _viewMode = PlayerPrefs.GetInt( ViewModePreference ) == (int) ViewMode.FirstPerson
                    ? ViewMode.FirstPerson
                    : ViewMode.ThirdPerson;

            // This runs even with nothing restored, so the model's shadows and the near clip match
            // the serialized mode.
            ApplyView();
            SnapBehindTarget();
        }

        private void LateUpdate()
        {
            if ( _target == null ) return;

            // The toggle is handled before placing the camera, so the new view takes effect in the
            // same frame.
            if ( _input != null && _input.ConsumeToggleViewRequest() )
                ToggleView();

            // The look only turns with the cursor locked.
            if ( _input != null && Cursor.lockState == CursorLockMode.Locked )
            {
                Vector2 look = _input.LookDelta;
                _yaw += look.x;
                // The pitch is left unclamped here; UpdateTransform clamps it.
                _pitch -= look.y;
            }

            UpdateTransform();
        }

        /// <summary>
        /// Turning the model's full rendering back on keeps it visible while this camera is off.
        /// </summary>
        private void OnDisable() => SetModelVisible( true );

        /// <summary>Hides the model again when the camera comes back on in first person.</summary>
        private void OnEnable() => SetModelVisible( _viewMode != ViewMode.FirstPerson );

        /// <summary>
        /// Where the character's eyes are: the motor's eye height, or the
        /// game's default one without a motor.
        /// </summary>
        private float EyeHeight => _motor != null
            ? _motor.Settings.EyeHeight
            : VoxelGame.Core.Physics.PlayerMovementSettings.Default.EyeHeight;

        /// <summary>Caches the target's motor and the model's renderers.</summary>
        private void CacheTarget()
        {
            _motor = _target != null ? _target.GetComponent<PlayerMotor>() : null;

            // Inactive children are included, so renderers enabled later are still covered.
            _modelRenderers = _model != null
                ? _model.GetComponentsInChildren<Renderer>( true )
                : System.Array.Empty<Renderer>();
        }

        /// <summary>Hides the model in first person, and the other way about,
        /// and sets the view's near clip plane.</summary>
        private void ApplyView()
        {
            bool first = _viewMode == ViewMode.FirstPerson;
            SetModelVisible( !first );

            if ( _camera != null )
                _camera.nearClipPlane = first ? _firstPersonNearClip : _thirdPersonNearClip;
        }

        /// <summary>Toggles the model renderers' shadow-casting.</summary>
        private void SetModelVisible( bool visible )
        {
            // The model may have arrived (or changed) since the cache ran;
            // reacquire its renderers.
            if ( _model != null ) _modelRenderers = _model.GetComponentsInChildren<Renderer>( true );

            // ShadowsOnly hides the model but keeps its shadow.
            foreach ( Renderer r in _modelRenderers )
                if ( r != null )
                    r.shadowCastingMode = visible
                        ? UnityEngine.Rendering.ShadowCastingMode.On
                        : UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
        }

        /// <summary>Places the camera at this frame's pitch/yaw.</summary>
        private void UpdateTransform()
        {
            bool first = _viewMode == ViewMode.FirstPerson;
            // The look adds unclamped deltas each frame, so the pitch is clamped again here.
            _pitch = Mathf.Clamp( _pitch, -PitchLimit, PitchLimit );

            var orientation = Quaternion.Euler( _pitch, _yaw, 0f );

            Vector3 eye = _target.position + Vector3.up * EyeHeight;

            if ( first )
            {
                transform.SetPositionAndRotation( eye, orientation );
                return;
            }

            // The world cuts the boom off at the blocks it backs into, down
            // to the minimum distance. The boom never stretches past full
            // distance; without a world it stays there.
            Vector3 back = orientation * Vector3.back;
            // Without a world, the boom stays at full distance.
            float clear = _distance;

            if ( World != null && World.IsInitialized )
                clear = Mathf.Max( _minDistance, ClearDistance( eye, back, orientation ) );

            transform.SetPositionAndRotation( eye + back * clear, orientation );
        }

        /// <summary>
        /// How far the view boom is clear: the nearest hit of five rays
        /// around the eye along the boom, against the collision grid.
        /// </summary>
        private float ClearDistance( Vector3 eye, Vector3 back, Quaternion rotation )
        {
            Core.World.VoxelRaycastHit hit = default;
            var clear = _distance;

            // The offsets follow the camera's turn, so the rectangle is always square to the boom.
            Vector3 right = rotation * Vector3.right * _collisionRadius;
            Vector3 up = rotation * Vector3.up * _collisionRadius;

            // The centre and four corners of the collision
            // rectangle (sideways and over the shoulder; along
            // the boom is clearance itself).
            var offsets = new[]
            {
                Vector3.zero, right, -right, up, -up,
            };

            Core.Physics.IShapeGrid grid = World.Queries.Collision;

            for ( var i = 0; i < offsets.Length; i++ )
            {
                // Each ray reaches the full distance; a ray that misses leaves the clearance as it
                // is.
                if ( !Core.World.VoxelRaycast.Raycast(
                    VoxelGame.World.CoreConversions.ToNumerics( eye + offsets[i] ),
                    VoxelGame.World.CoreConversions.ToNumerics( back ),
                    _distance, grid, out hit ) )
                    continue;

                clear = Mathf.Min( clear, hit.Distance );
            }

            // If no ray hits anything, this returns _distance.
            return clear;
        }

        /// <summary>A first-person eye and a third-person boom.</summary>
        public enum ViewMode
        {
            /// <summary>
            /// The saved preference is this int (ThirdPerson 0, FirstPerson 1), so reordering these
            /// values changes what a saved choice means.
            /// </summary>
            ThirdPerson,
            FirstPerson,
        }
    }
}
