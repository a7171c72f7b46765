using UnityEngine;
using VoxelGame.Core.Items;
using VoxelGame.World;

namespace VoxelGame.Player
{
    /// <summary>
    /// The hands of a character: what is in them, and whether they are working. The same component
    /// serves the third-person bodies of remote players and the local player's own body.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CharacterHands : MonoBehaviour
    {
        [SerializeField, Tooltip("The character's animator (walk cycle and the right arm's work).")]
        private BlockyCharacterAnimator _animator;

        [SerializeField, Tooltip("The item in the character's right hand (a child of the right arm's pivot).")]
        private HeldItemView _heldItem;

        [SerializeField, Tooltip("The character's right arm pivot (Arm R Pivot): the first-person arm is built as a copy of its parts.")]
        private Transform _armPivot;

        /// <summary>What the hands hold. Network-driven for remote players.</summary>
        public ItemId HeldItem { get; private set; }

        /// <summary>
        /// Whether the body works with the held item: set by code while a use motion runs (digging while the
        /// mining button is held) and cleared when it ends.
        /// </summary>
        private bool _isUsing;
        public bool IsUsing
        {
            get => _isUsing;
            set
            {
                // Stored even with no animator, so Configure can apply it later.
                _isUsing = value;
                if (_animator != null)
                {
                    _animator.IsUsing = value;
                }
            }
        }

        /// <summary>Raised on every swing: presentation hook for sound and effects.</summary>
        public event System.Action Swung;

        /// <summary>What the items are drawn as: both hands, for every body.</summary>
        private BlockLooks _looks;
        public BlockLooks Looks
        {
            get => _looks;
            set
            {
                // The same looks instance causes no redraw and raises no event.
                if (ReferenceEquals(_looks, value))
                {
                    return;
                }
                _looks = value;
                // Show skips an equal id with a new looks, so the redraw is explicit on top of the handoff.
                ShowHeldItem();
                LooksChanged?.Invoke();
            }
        }

        /// <summary>The held-item view of this body, for an owner that drives its animation from one place.</summary>
        public HeldItemView HeldItemView => _heldItem;

        /// <summary>The animator of this body, for the drivers outside it.</summary>
        public BlockyCharacterAnimator Animator => _animator;

        /// <summary>
        /// Raised when the looks change, so a view built outside the items' own meshing can redraw itself: the
        /// first-person arm, whose fingers the looks dress.
        /// </summary>
        public event System.Action LooksChanged;

        /// <summary>The body's right arm pivot, for a viewmodel to build itself from. Null before the model is assembled.</summary>
        public Transform ArmPivot => _armPivot;

        /// <summary>
        /// Points the hands at their own body's parts: for a body made outside this prefab at runtime.
        /// What the hands hold and whether they are working are applied again to the new parts.
        /// </summary>
        public void Configure(BlockyCharacterAnimator animator, HeldItemView heldItem, Transform armPivot = null)
        {
            _animator = animator;
            _heldItem = heldItem;
            _armPivot = armPivot;
            // Re-applies the held item and the working state to the new animator and view.
            Hold(HeldItem);
            IsUsing = _isUsing;
        }

        /// <summary>Puts an item in the hands (network-driven for remote players). Air is empty hands.</summary>
        public void Hold(ItemId item)
        {
            HeldItem = item;
            if (_animator != null)
            {
                // Air means empty hands, so the arm drops its forward hold.
                _animator.HoldsItem = !item.IsAir;
            }
            ShowHeldItem();
        }

        /// <summary>
        /// Throws the right arm: the mining/place motion, local and remote alike.
        /// </summary>
        public void Swing()
        {
            if (_animator != null)
            {
                _animator.Swing();
            }
            Swung?.Invoke();
        }

        private void ShowHeldItem()
        {
            if (_heldItem == null)
            {
                return;
            }
            // The looks are read at this join, so a resync is a re-show.
            _heldItem.Looks = _looks;
            _heldItem.Show(HeldItem);
        }

    }
}
