using UnityEngine;
using UnityEngine.Rendering;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Player
{
    /// <summary>
    /// Holds an item in a hand: the item's mesh and materials from the
    /// looks, in a child placed at the item's grip. A placed block without
    /// a look of its own is a small cube; a tool is held by its handle;
    /// other items are shown small.
    /// <para>
    /// Meshes, materials and the hand are the owners'; this adds only its
    /// own child.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HeldItemView : MonoBehaviour
    {
        /// <summary>A placed block's size in the hand.</summary>
        public const float BlockScale = 0.28f;

        /// <summary>A tool's size in the hand.</summary>
        public const float ToolScale = 0.6f;

        /// <summary>
        /// The smallest size of other items in the hand.
        /// </summary>
        public const float MaterialScale = 0.35f;

        /// <summary>
        /// How far a tool held in the fist is tilted, in degrees (none
        /// when held in the fingers).
        /// </summary>
        public const float ToolTilt = 55f;

        /// <summary>
        /// A tool's scale in the fingers, against <see cref="ToolScale"/>.
        /// </summary>
        public const float FingersScale = 0.7f;


        /// <summary>A renderer whose shadow mode the item copies (the
        /// character's hand). Empty: <see cref="CastShadows"/> decides.</summary>
        [SerializeField][Tooltip(
            "A renderer whose shadow mode the item copies (the character's " +
            "hand). Empty: Cast Shadows decides." )]
        private Renderer _shadowSource;

        /// <summary>Whether the item casts shadows when there is no
        /// shadow source (the first-person arm: no).</summary>
        [SerializeField][Tooltip( "Whether the item casts shadows when " +
            "there is no shadow source (the first-person arm: no)." )]
        private bool _castShadows = true;

        /// <summary>The child's parts.</summary>
        private MeshFilter _filter;

        /// <summary>The child's parts.</summary>
        private MeshRenderer _renderer;

        /// <summary>What the child holds, for skipping resets.</summary>
        private ItemId _shown;

        /// <summary>What the resets skip against: the item's mesh the
        /// child was made of.</summary>
        private Mesh _shownMesh;

        /// <summary>The looks the meshes and materials come from, set by
        /// the host.</summary>
        public VoxelGame.World.BlockLooks Looks { get; set; }

        /// <summary>What the child holds now.</summary>
        public ItemId Item => _shown;

        /// <summary>Whether anything is shown.</summary>
        public bool IsShowing => _renderer != null && _renderer.enabled;

        /// <summary>The shadow pass to mirror, when set.</summary>
        public Renderer ShadowSource { get => _shadowSource; set => _shadowSource = value; }

        /// <summary>Whether the item is held in the fingers rather than
        /// the fist.</summary>
        public bool InFingers { get; set; }

        /// <summary>Whether the item casts shadows on its own (without a
        /// shadow source; the first-person arm: no).</summary>
        public bool CastShadows { get => _castShadows; set => _castShadows = value; }

        /// <summary>Shows an item's mesh in the hand, or hides the child
        /// when the item has none.</summary>
        public void Show( ItemId item )
        {
            // Looks first: the mesh it carries decides what is shown.
            Mesh mesh = Looks != null ? Looks.GetItemMesh( item ) : null;
            // Comparing the mesh too means a looks change rebuilds even for the same item. The
            // null renderer check makes the first call create the child, even for an empty item.
            if ( item == _shown && mesh == _shownMesh && _renderer != null )
            {
                // The grip may have changed (fingers or fist), so the pose is still applied.
                if ( mesh != null )
                    Place( _filter.transform, Looks.Content, item, InFingers );
                return;
            }

            EnsureChild();

            _shown = item;
            _shownMesh = mesh;
            _filter.sharedMesh = mesh;

            // Materials are set only with a mesh, since Looks may be null when there is none.
            if ( mesh != null )
                _renderer.sharedMaterials = Looks.MaterialsOf( item );

            // With no looks or no mesh, the child is hidden.
            _renderer.enabled = mesh != null;

            if ( mesh != null )
                Place( _filter.transform, Looks.Content, item, InFingers );
        }

        private void LateUpdate()
        {
            // Until Show first runs, there is no child to set a shadow mode on.
            if ( _renderer == null ) return;

            // The hand's shadow source wins; without one the Cast Shadows
            // setting decides.
            ShadowCastingMode mode = _shadowSource != null
                ? _shadowSource.shadowCastingMode
                : _castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;

            // The shadow mode is assigned only when it changes.
            if ( _renderer.shadowCastingMode != mode )
                _renderer.shadowCastingMode = mode;
        }

        /// <summary>Lazily creates the child.</summary>
        private void EnsureChild()
        {
            // The child is created once and reused for every item.
            if ( _renderer != null ) return;

            var child = new GameObject( "Item" );
            child.layer = gameObject.layer;
            child.transform.SetParent( transform, false );
            _filter = child.AddComponent<MeshFilter>();
            _renderer = child.AddComponent<MeshRenderer>();
            // The child stays hidden until Show finds a mesh.
            _renderer.enabled = false;
        }

        /// <summary>
        /// True for an item whose look holds it by its handle.
        /// </summary>
        public static bool IsHeldByHandle( ItemId item ) =>
            VoxelGame.Looks.ItemLooks.TryGet( item, out VoxelGame.Looks.ItemLook look ) &&
            look.Hold == VoxelGame.Looks.ItemHold.Tool;

        /// <summary>Places a held item's child at the hand's grip: scaled
        /// by the item's size and turned by how it is held.</summary>
        public static void PoseOf( GameContent content, ItemId item, bool inFingers,
                                   out Vector3 position, out Quaternion rotation,
                                   out float scale )
        {
            // A placed block without a look of its own.
            if ( content.Items.PlacedBlock( item ) != default &&
                 !VoxelGame.Looks.ItemLooks.TryGet( item, out _ ) )
            {
                // A small block, yawed off the camera.
                scale = BlockScale;
                // A 25° yaw keeps the cube from facing the camera square-on.
                rotation = Quaternion.Euler( 0f, 25f, 0f );
                position = new Vector3( 0f, -0.14f, 0.02f );
                return;
            }

            // An item with no look sits unturned at the palm.
            if ( !VoxelGame.Looks.ItemLooks.TryGet( item, out VoxelGame.Looks.ItemLook look ) )
            {
                // A material or other item, held in the palm.
                scale = MaterialScale;
                rotation = Quaternion.identity;
                position = Vector3.zero;
                return;
            }

            // The child's position cancels the turned, scaled grip. For example, a grip at (0,
            // 0.5, 0) with scale 0.6 and no turn puts the child at (0, -0.3, 0).
            bool byHandle = look.Hold == VoxelGame.Looks.ItemHold.Tool;

            // A tool in the fingers is scaled 0.6 × 0.7 = 0.42. Another item with a look and
            // DisplayScale 2 gets max(0.35, 0.56) = 0.56; with DisplayScale 1, the floor of 0.35
            // wins over 0.28.
            scale = byHandle
                ? ToolScale * ( inFingers ? FingersScale : 1f )
                : Mathf.Max( MaterialScale, BlockScale * look.DisplayScale );

            // By the handle: tilted in the fist, upright in the fingers, and
            // turned a quarter about the hand's axis; any other item is
            // yawed a quarter turn.
            rotation = byHandle
                ? Quaternion.Euler( inFingers ? 0f : ToolTilt, 0f, 0f ) *
                    Quaternion.LookRotation( Vector3.forward, Vector3.left )
                : Quaternion.Euler( 0f, 90f, 0f );

            // Centered on its grip: scaled and turned about the origin,
            // the grip's own point sits at it.
            position = -( rotation * ( look.Grip * scale ) );
        }

        /// <summary>The pose of an item not held in the fingers.</summary>
        public static void PoseOf( GameContent content, ItemId item,
                                   out Vector3 position, out Quaternion rotation,
                                   out float scale ) =>
            PoseOf( content, item, false, out position, out rotation, out scale );

        /// <summary>Applies a held item's pose to the child's transform.</summary>
        private static void Place( Transform model, GameContent content, ItemId item, bool inFingers )
        {
            PoseOf( content, item, inFingers, out Vector3 position, out Quaternion rotation, out float scale );
            model.localPosition = position;
            model.localRotation = rotation;
            model.localScale = Vector3.one * scale;
        }
    }
}
