using UnityEngine;
using VoxelGame.Looks;

namespace VoxelGame.Player
{
    /// <summary>
    /// The local player's arm in first person: the character's own forearm (the same model as on every
    /// body) with whatever the hand holds, swung when a block is hit or placed.
    ///
    /// It is a child of the camera and is scaled down by <see cref="NearScale"/>, so the pose written
    /// into it is at full size while what is drawn sits close to the eye.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerCamera))]
    public sealed class FirstPersonArm : MonoBehaviour
    {
        /// <summary>The scale of the whole arm (pose, model, swing and bob) under the camera.</summary>
        public const float NearScale = 0.4f;

        /// <summary>The copied arm model's own scale inside the arm's root.</summary>
        public const float ArmScale = 1f;

        /// <summary>The arm stands this much below the eye and ahead of it, at full size.</summary>
        [Header("Pose")]
        [SerializeField, Tooltip("Where the forearm's middle sits in front of the eye, at full size (it is placed at Near Scale of it).")]
        private Vector3 _restPosition = new Vector3(0.32f, -0.30f, 0.36f);

        [SerializeField, Tooltip("The forearm's rest rotation: pointing forward, a little up and in.")]
        private Vector3 _restEuler = new Vector3(-8f, -12f, 0f);

        [SerializeField, Range(0f, 0.05f), Tooltip("How far the arm bobs while walking, at full size.")]
        private float _bob = 0.015f;

        private readonly ArmSwing _swing = new ArmSwing();
        private PlayerCamera _camera;

        private Transform _root;
        private Transform _model;
        private HeldItemView _item;
        private float _walkPhase;

        private CharacterHands Hands =>
            _hands != null ? _hands.Hands : null;

        /// <summary>
        /// How far ahead of the arm's root the hand ends; also how much the swing turns the arm sideways.
        /// </summary>
        private const float FistReach = 0.25f;

        /// <summary>The held item's scale in the first-person hand.</summary>
        public const float ItemScale = 0.55f;

        /// <summary>Whether the arm is shown at all (first person).</summary>
        public bool IsShown =>
            _root != null && _root.gameObject.activeSelf;

        /// <summary>What is in the hand, and so on the screen.</summary>
        public HeldItemView Item => _item;

        /// <summary>The copied arm model.</summary>
        public Transform Model => _model;

        /// <summary>The forearm's swing, in degrees: the swing, not where the arm stands.</summary>
        public float SwingAngle => _swing.Angle;

        [SerializeField, Tooltip("The local player's hands: the arm to copy, the held item and when the arm works.")]
        private LocalPlayerHands _hands;

        /// <summary>
        /// Configures the arm for the local player and rebuilds it from these hands.
        /// </summary>
        public void Configure(LocalPlayerHands hands)
        {
            // Unsubscribe while _hands still holds the old hands, so the events come off them;
            // after the assignment Hands returns the new ones.
            Unsubscribe();
            _hands = hands;

            if (_root != null)
            {
                // An arm built before these hands were known is thrown away and built again.
                Destroy(_root.gameObject);
                // Build returns early while _root is set, so it has to be cleared for the rebuild
                // to copy the new hands' arm.
                _root = null;
            }

            Build();
            Subscribe();
        }

        private void Awake()
        {
            _camera = GetComponent<PlayerCamera>();
            // Built here from whatever hands are serialized; without any, the root has no arm
            // model until Configure rebuilds it.
            Build();
        }

        private void OnEnable() => Subscribe();
        private void OnDisable() => Unsubscribe();

        private void LateUpdate()
        {
            var hands = Hands;
            bool show = hands != null
                        && _camera != null
                        && _camera.View == PlayerCamera.ViewMode.FirstPerson;

            // SetActive is called only when the state changes.
            if (_root.gameObject.activeSelf != show)
            {
                _root.gameObject.SetActive(show);
            }

            if (!show)
            {
                return;
            }

            _swing.IsUsing = hands.IsUsing;
            float amount = _swing.Advance(Time.deltaTime);

            _item.Show(hands.HeldItem);

            // Bobbing while walking on the ground.
            var motor = _hands.Motor;
            // Only speed on the ground drives the bob; in the air the phase stops where it is.
            float ground = motor != null && motor.IsGrounded ? motor.HorizontalSpeed : 0f;
            // The phase stays in [0, 1) and advances 0.9 cycles per second per unit of speed: at
            // speed 4 that is 3.6 bobs a second.
            _walkPhase = Mathf.Repeat(_walkPhase + ground * 0.9f * Time.deltaTime, 1f);
            // The height grows with speed up to 4 and is full above it: at speed 2 it is half of
            // _bob, 0.0075 at full size and 0.003 once scaled by NearScale.
            float bob = Mathf.Sin(_walkPhase * 2f * Mathf.PI) * _bob * Mathf.Clamp01(ground / 4f);

            // The swing is normalised so that 60 gives 1: at 60 the root moves by (-0.06, -0.05,
            // 0.04) at full size, or (-0.024, -0.02, 0.016) on screen.
            float swing = amount / 60f;
            // The rest pose and the bob are written at full size and scaled down here.
            Vector3 restPosition =
                (_restPosition + new Vector3(-0.06f * swing, bob - 0.05f * swing, 0.04f * swing))
                * NearScale;
            // FistReach doubles as the sideways factor: at 60 the arm pitches 54 degrees and turns
            // 15 degrees inward.
            Vector3 restEuler = _restEuler + new Vector3(amount * 0.9f, -amount * FistReach, 0f);

            _root.localPosition = restPosition;
            _root.localRotation = Quaternion.Euler(restEuler);
        }

        private void Build()
        {
            if (_root != null)
            {
                return;
            }

            _root = new GameObject("First Person Arm").transform;
            _root.SetParent(transform, false);
            _root.gameObject.layer = gameObject.layer;
            // Everything under the root, the item included, is drawn at this scale; the pose
            // values are written at full size.
            _root.localScale = Vector3.one * NearScale;

            CopyArm();

            var pedestal = new GameObject("Held Item").transform;
            pedestal.SetParent(_root, false);
            // Just past the fist, which ends at FistReach (0.25), in the root's full-size space.
            pedestal.localPosition = new Vector3(0f, 0.02f, 0.26f);
            // Undo the arm's inward turn so the item faces forward.
            pedestal.localRotation = Quaternion.Euler(0f, -_restEuler.y, 0f);
            // This multiplies with NearScale: on screen the item is 0.55 × 0.4 = 0.22 of its size.
            pedestal.localScale = Vector3.one * ItemScale;

            _item = pedestal.gameObject.AddComponent<HeldItemView>();
            // There is no shadow source here, so this setting alone keeps the near item from
            // casting shadows.
            _item.CastShadows = false;

            // Hidden until LateUpdate finds hands and a first-person camera.
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// The character's own forearm, copied under the root: the same meshes and materials as on
        /// every body (<see cref="VoxelGame.Looks.CharacterModels"/>), without shadows.
        /// </summary>
        private void CopyArm()
        {
            // Without hands or an arm pivot no model is built and _model stays null.
            var forearm = Hands != null ? Hands.ArmPivot : null;

            if (forearm == null)
            {
                return;
            }

            CharacterModels.Apply(CharacterModels.ModelOf(forearm));

            _model = new GameObject("Arm Model").transform;
            _model.SetParent(_root, false);
            _model.gameObject.layer = gameObject.layer;

            // World space into the arm's: each piece keeps its place along the forearm.
            Matrix4x4 toArm = forearm.worldToLocalMatrix;
            // Stays 0 when no piece sits below the forearm's pivot.
            float fingers = 0f;

            foreach (var source in forearm.GetComponentsInChildren<MeshRenderer>(true))
            {
                // A renderer without a MeshFilter has no mesh to copy.
                if (source.GetComponentInParent<HeldItemView>(true) != null
                    || !source.TryGetComponent<MeshFilter>(out var sourceFilter))
                {
                    continue; // the held item is shown by its own HeldItemView
                }

                Matrix4x4 onTheArm = toArm * source.transform.localToWorldMatrix;

                var piece = new GameObject(source.name);
                piece.layer = gameObject.layer;
                piece.transform.SetParent(_model, false);
                piece.transform.localPosition = onTheArm.GetColumn(3);
                piece.transform.localRotation = onTheArm.rotation;
                piece.transform.localScale = onTheArm.lossyScale;

                piece.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
                var copy = piece.AddComponent<MeshRenderer>();
                copy.sharedMaterials = source.sharedMaterials;
                copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The copy casts no shadow of its own but is still shaded by the world.
                copy.receiveShadows = true;

                // How far the hand sticks out the arm's far end, wherever the model put it.
                fingers = Mathf.Max(fingers, -piece.transform.localPosition.y);
            }

            // The arm points forward, its hand ending at the fist's reach.
            _model.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            _model.localScale = Vector3.one * ArmScale;
            // The turn above maps the forearm's -y onto +z, so the furthest piece ends at
            // FistReach: with fingers 0.6 the model sits at z -0.35.
            _model.localPosition = new Vector3(0f, 0f, FistReach - fingers * ArmScale);
        }

        private void Subscribe()
        {
            var hands = Hands;

            if (hands == null)
            {
                return;
            }

            // Unsubscribing first means OnEnable after Configure never adds the handlers twice.
            Unsubscribe();
            hands.Swung += OnSwung;
            hands.LooksChanged += OnLooksChanged;
            // Run once now so the item gets the current look without waiting for the event.
            OnLooksChanged();
        }

        private void Unsubscribe()
        {
            var hands = Hands;

            if (hands == null)
            {
                return;
            }

            hands.Swung -= OnSwung;
            hands.LooksChanged -= OnLooksChanged;
        }

        private void OnSwung() => _swing.Swing();

        private void OnLooksChanged()
        {
            if (_item != null && Hands != null)
            {
                _item.Looks = Hands.Looks;
            }
        }
    }
}
