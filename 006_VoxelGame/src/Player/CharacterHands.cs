using UnityEngine;
using VoxelGame.Core.Items;
using VoxelGame.Looks;
using VoxelGame.World;

namespace VoxelGame.Player
{
    /// <summary>
    ///   The character's hands: the right hand swings and works, and holds
    ///   the item shown by the held item's view.
    ///
    ///   <see cref="Swing" /> and <see cref="IsUsing" /> are passed on to
    ///   the animator, and holding an item sets
    ///   <see cref="BlockyCharacterAnimator.HoldsItem" />.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CharacterHands : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("The character's animator (walk cycle and the right arm's work).")]
        BlockyCharacterAnimator _animator;

        [SerializeField]
        [Tooltip("The item in the character's right hand (the figure puts it into the right fist).")]
        HeldItemView _heldItem;

        [SerializeField]
        [Tooltip("The figure's material (the entity shader): the character and the first-person arm wear a copy with the palette.")]
        Material _material;

        /// <summary>
        ///   Raised on every <see cref="Swing" />, with or without an
        ///   animator, so consumers can react without polling the animator.
        /// </summary>
        public event System.Action Swung;

        public ItemId HeldItem { get; private set; }

        /// <summary>
        ///   Whether the right hand's continuous work is under way.
        ///   Forwarded to the animator.
        /// </summary>
        bool _isUsing;

        public bool IsUsing
        {
            get => _isUsing;
            set
            {
                // Stored even without an animator, so Configure can pass it on later.
                _isUsing = value;
                if (_animator != null)
                    _animator.IsUsing = value;
            }
        }
        BlockLooks _looks;

        /// <summary>
        ///   The content's looks, passed on to the held item's view. Raises
        ///   <see cref="LooksChanged" /> when it changes; see
        ///   <see cref="HeldItemView.Looks" />.
        /// </summary>
        public BlockLooks Looks
        {
            get => _looks;
            set
            {
                // An unchanged value neither refreshes the view nor raises LooksChanged.
                if (_looks == value)
                    return;
                _looks = value;
                ShowHeldItem();
                LooksChanged?.Invoke();
            }
        }

        /// <summary>Raised when <see cref="Looks" /> changes.</summary>
        public event System.Action LooksChanged;

        /// <summary>The view of the item in the character's right hand.</summary>
        public HeldItemView HeldItemView => _heldItem;

        /// <summary>The character's animator.</summary>
        public BlockyCharacterAnimator Animator => _animator;

        /// <summary>The character's material.</summary>
        public Material Material => _material;

        /// <summary>
        ///   Supplies the character's pieces, once built, and passes the
        ///   held item and the hand's work on to them.
        /// </summary>
        public void Configure(BlockyCharacterAnimator animator, HeldItemView heldItem,
            Material material = null)
        {
            _animator = animator;
            _heldItem = heldItem;
            // Replaced even when no material is given.
            _material = material;
            // Passes the held item and the work state on to the animator and view just supplied.
            Hold(HeldItem);
            IsUsing = _isUsing;
        }

        /// <summary>
        ///   Builds the figure under the character's Model child (see
        ///   <see cref="CharacterModels.Apply" />) and gives the held item's
        ///   view the right arm's renderer as its shadow source. False when
        ///   the figure was not built.
        /// </summary>
        public bool BuildFigure()
        {
            var model = transform.Find("Model");
            // A figure that was not built leaves the shadow source unchanged.
            if (!CharacterModels.Apply(model, _material))
                return false;
            // Without the right arm piece the figure still counts as built; only the shadow source
            // is skipped.
            var hand = model.Find("Arm R Piece");
            if (_heldItem != null && hand != null
                && hand.TryGetComponent<SkinnedMeshRenderer>(out var renderer))
                _heldItem.ShadowSource = renderer;
            return true;
        }

        /// <summary>Holds the item: the view takes its look, the animator its pose.</summary>
        public void Hold(ItemId item)
        {
            HeldItem = item;
            if (_animator != null)
                _animator.HoldsItem = item != ItemId.None;
            ShowHeldItem();
        }

        /// <summary>
        ///   Swings the right arm and raises <see cref="Swung" />.
        /// </summary>
        public void Swing()
        {
            if (_animator != null)
                _animator.Swing();
            // Raised whether or not an animator is present.
            Swung?.Invoke();
        }

        void ShowHeldItem()
        {
            if (_heldItem == null)
                return;
            _heldItem.Looks = _looks;
            _heldItem.Show(HeldItem);
        }
    }
}
