using System;
using UnityEngine;

namespace VoxelGame.Player
{
    /// <summary>
    /// The arm the player sees in first person: the character's arm model,
    /// scaled down, holding the held item and swinging with its use.
    /// <para>
    /// Visible only while the local player's camera is in first person;
    /// placed in LateUpdate.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerCamera))]
    public sealed class FirstPersonArm : MonoBehaviour
    {
        /// <summary>
        /// The arm's size in first person, against the model's own one.
        /// </summary>
        public const float NearScale = 0.4f;

        /// <summary>The arm model's scale under the arm's root.</summary>
        public const float ArmScale = 1f;

        /// <summary>The held item's scale under the arm's root.</summary>
        public const float ItemScale = 0.55f;

        /// <summary>How far the wrist bends, in degrees, with a tool in the fingers.</summary>
        public const float WristWithTool = 5f;

        /// <summary>How far in front of the root the fist sits, and how
        /// much the swing turns the arm inwards.</summary>
        private const float FistReach = 0.25f;

        /// <summary>How much the arm mesh's bounds are grown.</summary>
        private const float BoundsMargin = 0.1f;

        /// <summary>
        /// Both poses are multiplied by NearScale in LateUpdate, so (0.32, -0.30, 0.36) ends up at
        /// (0.128, -0.12, 0.144) under the camera.
        /// </summary>
        [Header("Pose")][Tooltip(
            "Where the forearm's middle sits in front of the eye, at full " +
            "size (it is placed at Near Scale of it)." )]
        [SerializeField] private Vector3 _restPosition =
            new Vector3( 0.32f, -0.30f, 0.36f );

        [Tooltip(
            "The forearm's rest rotation: pointing forward, a little up " +
            "and in." )]
        [SerializeField] private Vector3 _restEuler = new Vector3( -8f, -12f, 0f );

        [Tooltip(
            "Where the forearm's middle sits with a tool in the fingers, at " +
            "full size: a little higher, so the fist stays in view." )]
        [SerializeField] private Vector3 _toolPosition =
            new Vector3( 0.32f, -0.25f, 0.36f );

        [Tooltip(
            "The forearm's rotation with a tool in the fingers: some 10° " +
            "down, so the handle stands about 75° and the head points into " +
            "the scene." )]
        [SerializeField] private Vector3 _toolEuler = new Vector3( 10f, -12f, 0f );

        [Range( 0f, 0.05f )][Tooltip(
            "How far the arm bobs while walking, at full size." )]
        [SerializeField] private float _bob = 0.015f;

        /// <summary>The player's arm and what it holds.</summary>
        /// <remarks>Also set by <see cref="Configure"/>.</remarks>
        [SerializeField][Tooltip(
            "The local player's hands: the arm to copy, the held item and " +
            "when the arm works." )]
        private LocalPlayerHands _hands;

        /// <summary>The player's camera.</summary>
        private PlayerCamera _camera;

        /// <summary>What hangs off the camera.</summary>
        private Transform _root;

        /// <summary>The arm model, moved at <see cref="NearScale"/>.</summary>
        private Transform _model;

        /// <summary>The held item, where it shows.</summary>
        private HeldItemView _item;

        /// <summary>The fingers' grip when empty-handed: a loose fist.</summary>
        public static readonly BonePose.Fingers Closed =
            new BonePose.Fingers( 75f, 75f, 45f );

        /// <summary>The item in the fingers, held by its handle.</summary>
        private HeldItemView _tool;


        /// <summary>The arm model's bones.</summary>
        private Transform[] _bones;

        /// <summary>Whether the hand holds a tool by its handle; set by
        /// <see cref="Grip"/>.</summary>
        private bool _gripping;

        /// <summary>Where along a walking cycle the arm is.</summary>
        private float _walkPhase;

        /// <summary>
        /// The bones' turns, filled by <see cref="BonePose.Turn"/>.
        /// </summary>
        private readonly Quaternion[] _turns = new Quaternion[29];

        /// <summary>The arm's swing with the item use.</summary>
        private readonly ArmSwing _swing = new ArmSwing();


        /// <summary>Whether the arm is being shown.</summary>
        public bool IsShown => _root != null && _root.gameObject.activeSelf;

        /// <summary>The held item's view.</summary>
        public HeldItemView Item => _item;

        /// <summary>The item in the fingers.</summary>
        public HeldItemView Tool => _tool;

        /// <summary>The arm model.</summary>
        public Transform Model => _model;

        /// <summary>The arm's current use angle.</summary>
        public float SwingAngle => _swing.Angle;

        /// <summary>The player's hands, or none.</summary>
        private CharacterHands Hands => _hands != null ? _hands.Hands : null;



        /// <summary>
        /// Awake runs before OnEnable, so the arm is built before Subscribe looks for the hands. If
        /// the hands are not serialized, Build makes only the item holder, and Configure rebuilds
        /// the arm later.
        /// </summary>
        private void Awake()
        {
            _camera = GetComponent<PlayerCamera>();
            Build();
        }

        private void OnEnable() => Subscribe();
        private void OnDisable() => Unsubscribe();

        private void LateUpdate()
        {
            CharacterHands hands = Hands;
            bool show = hands != null && _camera != null &&
                _camera.View == PlayerCamera.ViewMode.FirstPerson;

            // SetActive is called only when the state changes, not every frame.
            if ( _root.gameObject.activeSelf != show )
                _root.gameObject.SetActive( show );

            if ( !show ) return;

            // The swing: the item's use, linger included.
            _swing.IsUsing = hands.IsUsing;
            float angle = _swing.Advance( Time.deltaTime );

            Core.Items.ItemId held = hands.HeldItem;
            // The handle grip needs the tool view, which exists only when the arm model was built.
            // Without it, a tool shows in the plain holder instead.
            bool byHandle = _tool != null && HeldItemView.IsHeldByHandle( held );

            // The held item goes to exactly one of the two views; the other is given None, which
            // hides it.
            _item.Show( byHandle ? Core.Items.ItemId.None : held );

            if ( _tool != null )
                _tool.Show( byHandle ? held : Core.Items.ItemId.None );

            // Grip rewrites every bone's rotation, so it runs only when the grip changes.
            if ( byHandle != _gripping )
                Grip( byHandle );

            // Hands is non-null here, so _hands is too. The motor is optional, and the walk stops
            // counting while airborne.
            PlayerMotor motor = _hands.Motor;
            float speed = motor != null && motor.IsGrounded ? motor.HorizontalSpeed : 0f;

            // The phase advances 0.9 cycles per second for each unit of speed: at speed 4 that is
            // 3.6 cycles a second. Repeat keeps it in [0, 1).
            _walkPhase = Mathf.Repeat(
                _walkPhase + speed * 0.9f * Time.deltaTime, 1f );

            // The bob reaches full height at speed 4 or more; at speed 2 it is half of _bob,
            // 0.0075, before NearScale.
            float bob = Mathf.Sin( _walkPhase * 2f * Mathf.PI ) * _bob *
                Mathf.Clamp01( speed / 4f );

            // Pitches up with the swing; the bob, the spring and the swing
            // all scale with the arm.
            float size = angle / 60f;

            // A 60° swing gives size 1, adding (-0.06, -0.05, 0.04) to the pose; after NearScale
            // that is (-0.024, -0.02, 0.016).
            _root.localPosition = ( ( byHandle ? _toolPosition : _restPosition ) +
                new Vector3( -0.06f * size, bob - 0.05f * size, 0.04f * size ) ) * NearScale;
            // A 60° swing adds 54° of pitch and -15° of yaw on top of the pose's own angles.
            _root.localRotation = Quaternion.Euler(
                ( byHandle ? _toolEuler : _restEuler ) +
                new Vector3( angle * 0.9f, -angle * 0.25f, 0f ) );
        }

        /// <summary>Builds the arm, idle.</summary>
        private void Build()
        {
            // Build runs only once per root. Configure clears _root to force a rebuild.
            if ( _root != null ) return;

            _root = new GameObject( "First Person Arm" ).transform;
            // With worldPositionStays false, the root's pose is taken relative to the camera.
            _root.SetParent( transform, false );
            _root.gameObject.layer = gameObject.layer;
            // This scale shrinks everything under the root. The offsets in LateUpdate are scaled
            // separately, because the root's own position is not affected by its scale.
            _root.localScale = Vector3.one * NearScale;

            BuildArm();

            Transform holder = new GameObject( "Held Item" ).transform;
            holder.SetParent( _root, false );
            holder.localPosition = new Vector3( 0f, 0.02f, 0.26f );
            // This cancels the rest pose's yaw so the held item faces forward.
            holder.localRotation = Quaternion.Euler( 0f, -_restEuler.y, 0f );
            holder.localScale = Vector3.one * ItemScale;
            _item = holder.gameObject.AddComponent<HeldItemView>();
            _item.CastShadows = false;

            // The arm starts hidden; LateUpdate shows it only in first person.
            _root.gameObject.SetActive( false );
        }

        /// <summary>Builds the arm model on its bones, and the grip the
        /// tool hangs in.</summary>
        private void BuildArm()
        {
            // Without hands there is no model, no bones and no tool view, so Grip and the handle
            // pose are skipped.
            if ( Hands == null ) return;

            Material material =
                VoxelGame.Looks.CharacterModels.MaterialOf( Hands.Material );

            _model = new GameObject( "Arm Model" ).transform;
            _model.SetParent( _root, false );
            _model.gameObject.layer = gameObject.layer;

            Transform[] bones = VoxelGame.Looks.CharacterModels.MakeBones(
                _model, VoxelGame.Looks.TechnicianLooks.BoneId.ClavicleR,
                7 );
            _bones = bones;
            // Grip(false) puts the fingers in a fist as soon as the bones exist.
            Grip( false );

            var renderer =
                new GameObject( "Arm R" ).AddComponent<SkinnedMeshRenderer>();
            renderer.gameObject.layer = gameObject.layer;
            renderer.transform.SetParent( _model, false );
            renderer.sharedMesh = VoxelGame.Looks.CharacterModels.FirstPersonArmMesh();
            renderer.bones = bones;

            // Bounds.Expand grows each axis by the full margin, 0.05 on each side. Posed bones can
            // move vertices past the mesh's own bounds, and the renderer is culled by these
            // bounds.
            Bounds bounds = renderer.sharedMesh.bounds;
            bounds.Expand( BoundsMargin );
            renderer.localBounds = bounds;

            // If there is no material, the renderer keeps its default one.
            if ( material != null ) renderer.sharedMaterial = material;

            renderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true;

            // The model turned to lie along the forearm, placed so its grip
            // sits in front of the root.
            _model.localRotation = Quaternion.Euler( -90f, 0f, 0f );
            _model.localScale = Vector3.one;
            // The model is turned so that its grip point, GripAt after the turn, lands 0.25 in
            // front of the root.
            _model.localPosition = new Vector3( 0f, 0f, 0.25f ) -
                _model.localRotation * VoxelGame.Looks.TechnicianLooks.GripAt;

            // The tool, in the fist at the grip point, pointing into the
            // scene.
            Transform grip = new GameObject( "Grip" ).transform;
            grip.gameObject.layer = gameObject.layer;
            // Parented to bone 3, the tool follows that bone, including the wrist bend that Grip
            // adds.
            grip.SetParent( bones[3], false );
            grip.localPosition = VoxelGame.Looks.TechnicianLooks.GripAt -
                VoxelGame.Looks.TechnicianLooks.WristAt;
            // The tool's forward runs down the bone's -y, and its up along the bone's z.
            grip.localRotation = Quaternion.LookRotation( Vector3.down, Vector3.forward );
            _tool = grip.gameObject.AddComponent<HeldItemView>();
            // Held in the fingers, the tool is scaled by FingersScale and not tilted.
            _tool.InFingers = true;
            _tool.CastShadows = false;
        }

        /// <summary>Bends the fingers around a held tool or to a fist.</summary>
        /// <param name="byHandle">Whether a tool is held by its handle.</param>
        private void Grip( bool byHandle )
        {
            // The flag is stored even without bones, so LateUpdate does not call Grip again every
            // frame.
            _gripping = byHandle;
            if ( _bones == null ) return;

            BonePose.Turn( default,
                byHandle ? BonePose.Fingers.Holding : Closed,
                BonePose.Fingers.Free, _turns );

            int fingers = 7;

            // Bone i takes turn i + 7, so at most 22 bones fit in the 29 turns.
            for ( int i = 0; i < _bones.Length; i++ )
                _bones[i].localRotation = _turns[fingers + i];

            // Each bone's rotation was reset just above, so the wrist bend never accumulates.
            if ( byHandle ) _bones[3].localRotation *=
                Quaternion.Euler( WristWithTool, 0f, 0f );
        }

        private void Subscribe()
        {
            CharacterHands hands = Hands;
            if ( hands == null ) return;

            // Both OnEnable and Configure subscribe, so detaching first keeps each handler
            // attached only once.
            Unsubscribe();
            hands.Swung += OnSwung;
            hands.LooksChanged += OnLooksChanged;
            // This pushes the current looks into the views straight away, without waiting for a
            // change.
            OnLooksChanged();
        }

        private void Unsubscribe()
        {
            CharacterHands hands = Hands;
            if ( hands == null ) return;

            hands.Swung -= OnSwung;
            hands.LooksChanged -= OnLooksChanged;
        }

        private void OnSwung() => _swing.Swing();

        private void OnLooksChanged()
        {
            if ( _item != null && Hands != null ) _item.Looks = Hands.Looks;
            if ( _tool != null && Hands != null ) _tool.Looks = Hands.Looks;
        }

        /// <summary>Switches the arm to other hands, rebuilding it.</summary>
        /// <param name="hands">The local player's hands.</param>
        public void Configure( LocalPlayerHands hands )
        {
            // The handlers are detached while _hands still points at the old hands.
            Unsubscribe();
            _hands = hands;

            // Destroy takes effect at the end of the frame. Clearing the fields lets Build pass
            // its guard and make a new root now.
            if ( _root != null )
            {
                // Rebuilt against the new hands.
                Destroy( _root.gameObject );
                _root = null;
                _model = null;
                _tool = null;
                _bones = null;
            }

            Build();
            // This hooks the new hands and gives the new views their looks.
            Subscribe();
        }
    }
}
