using UnityEngine;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Looks;
using VoxelGame.World;

namespace VoxelGame.Player
{
    /// <summary>
    /// One player's held item, shown: on the body in the fist, or in front of the first-person
    /// arm (<see cref="FirstPersonArm"/>). Owns only what is on screen; what is in the hand and its
    /// look are the character's.
    ///
    /// Sizes. A tool is held at <see cref="ToolScale"/>, gripped at its handle; a block at
    /// <see cref="BlockScale"/>, hanging below the grip; a material at <see cref="MaterialScale"/>,
    /// sitting in the palm.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HeldItemView : MonoBehaviour
    {
        public const float BlockScale = 0.28f;
        public const float ToolScale = 0.6f;
        public const float MaterialScale = 0.35f;

        /// <summary>How far a held tool is tilted forward, in degrees.</summary>
        public const float ToolTilt = 55f;

        /// <summary>
        /// The other view's <see cref="Renderer"/>, whose shadow mode the item copies: the
        /// character's hand in third person. Empty in first person, where
        /// <see cref="CastShadows"/> decides instead.
        /// </summary>
        [SerializeField, Tooltip("A renderer whose shadow mode the item copies (the character's hand). Empty: Cast Shadows decides.")]
        private Renderer _shadowSource;

        [SerializeField, Tooltip("Whether the item casts shadows when there is no shadow source (the first-person arm: no).")]
        private bool _castShadows = true;

        /// <summary>The look everything in the hand uses.</summary>
        public BlockLooks Looks { get; set; }

        public ItemId Item => _shown;

        /// <summary>Whether there is anything in the hand to draw.</summary>
        public bool IsShowing => _renderer != null && _renderer.enabled;

        public Renderer ShadowSource
        {
            get => _shadowSource;
            set => _shadowSource = value;
        }

        public bool CastShadows
        {
            get => _castShadows;
            set => _castShadows = value;
        }

        private MeshFilter _filter;
        private MeshRenderer _renderer;
        private ItemId _shown;
        private Mesh _shownMesh;

        /// <summary>
        /// Puts an item in the hand, or empties it. Called with <see cref="ItemId.None"/> when
        /// nothing is held. Cheap when neither the item nor its mesh has changed.
        /// </summary>
        public void Show(ItemId item)
        {
            var mesh = Looks != null ? Looks.GetItemMesh(item) : null;

            // The renderer check makes the first call build the child even for an empty hand with
            // no mesh.
            if (item == _shown && mesh == _shownMesh && _renderer != null)
            {
                return;
            }

            EnsureChild();

            _shown = item;
            _shownMesh = mesh;
            _filter.sharedMesh = mesh;

            // An empty hand keeps its old materials; the disabled renderer hides them.
            if (mesh != null)
            {
                _renderer.sharedMaterials = Looks.MaterialsOf(item);
            }

            _renderer.enabled = mesh != null;

            if (mesh != null)
            {
                // The pose is recomputed only when the item or its mesh changed.
                Place(_filter.transform, Looks.Content, item);
            }
        }

        private void LateUpdate()
        {
            if (_renderer == null)
            {
                return;
            }

            // A shadow source wins over Cast Shadows; the mode is checked every frame, since the
            // hand's mode can change later (in first person the body is switched to shadows only).
            var mode = _shadowSource != null
                ? _shadowSource.shadowCastingMode
                : (_castShadows
                    ? UnityEngine.Rendering.ShadowCastingMode.On
                    : UnityEngine.Rendering.ShadowCastingMode.Off);

            // The item follows the hand's shadow mode.
            if (_renderer.shadowCastingMode != mode)
            {
                _renderer.shadowCastingMode = mode;
            }
        }

        private void EnsureChild()
        {
            if (_renderer != null)
            {
                return;
            }

            var child = new GameObject("Item");
            child.layer = gameObject.layer;
            // The mesh and its pose live on a child, so the transform this sits on keeps the
            // placement the hand gave it.
            child.transform.SetParent(transform, false);

            _filter = child.AddComponent<MeshFilter>();
            _renderer = child.AddComponent<MeshRenderer>();
            _renderer.enabled = false;
        }

        /// <summary>
        /// Where the item sits in the hand's space and how big it is: a tool gripped at its handle,
        /// a block hanging below it, a material lying in the palm.
        /// </summary>
        public static void PoseOf(GameContent content, ItemId item,
            out Vector3 position, out Quaternion rotation, out float scale)
        {
            // A placeable block without a look of its own hangs below the grip.
            if (content.Items.PlacedBlock(item) != BlockId.None && !ItemLooks.TryGet(item, out _))
            {
                scale = BlockScale;
                // Turned 25 degrees and hung 0.14 below the grip, in the hand's space.
                rotation = Quaternion.Euler(0f, 25f, 0f);
                position = new Vector3(0f, -0.14f, 0.02f);
                return;
            }

            if (!ItemLooks.TryGet(item, out var look))
            {
                // An item without a look is held like a material.
                scale = MaterialScale;
                rotation = Quaternion.identity;
                position = Vector3.zero;
                return;
            }

            bool tool = look.Hold == ItemHold.Tool;

            // Other held items are never smaller than a material: DisplayScale 2 gives 0.56,
            // DisplayScale 1 gives 0.35, not 0.28.
            scale = tool ? ToolScale : Mathf.Max(MaterialScale, BlockScale * look.DisplayScale);
            // A tool is rolled so its up points left, then tilted ToolTilt forward.
            rotation = tool
                ? Quaternion.Euler(ToolTilt, 0f, 0f) * Quaternion.LookRotation(Vector3.forward, Vector3.left)
                : Quaternion.Euler(0f, 90f, 0f);
            // The grip point, scaled and turned like the model, is moved onto the hand's origin:
            // yaw 90, Grip (0, 0.1, 0) and scale 0.35 give (0, -0.035, 0).
            position = -(rotation * (look.Grip * scale));
        }

        private static void Place(Transform model, GameContent content, ItemId item)
        {
            PoseOf(content, item, out var position, out var rotation, out float scale);

            model.localPosition = position;
            model.localRotation = rotation;
            model.localScale = Vector3.one * scale;
        }
    }
}
