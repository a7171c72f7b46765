using UnityEngine;

namespace VoxelGame.Player
{
    /// <summary>
    /// The local player's hands: turns the inventory's selected stack and
    /// the interactor's mining and swings into the character's hands.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent( typeof( PlayerInventory ), typeof( BlockInteractor ),
                       typeof( CharacterHands ) )]
    public sealed class LocalPlayerHands : MonoBehaviour
    {
        /// <summary>The inventory the hand reads.</summary>
        private PlayerInventory _inventory;

        /// <summary>The mining the hand reads and the swings come from.</summary>
        private BlockInteractor _interactor;

        /// <summary>The motion the arm walks with.</summary>
        private PlayerMotor _motor;
        /// <summary>
        /// Hands fetches this on first read, so the arm can reach it even before Awake runs.
        /// </summary>
        private CharacterHands _hands;

        /// <summary>The character's hands.</summary>
        public CharacterHands Hands => _hands != null ? _hands : _hands = GetComponent<CharacterHands>();

        /// <summary>The character's motor; the first-person arm's bob
        /// reads the walk's speed.</summary>
        public PlayerMotor Motor => _motor;

        private void Awake()
        {
            _inventory = GetComponent<PlayerInventory>();
            _interactor = GetComponent<BlockInteractor>();
            // The motor is not required, so this may be null; the arm then treats the speed as
            // zero.
            _motor = GetComponent<PlayerMotor>();
            _hands = GetComponent<CharacterHands>();
        }

        private void OnEnable()
        {
            // _interactor is set in Awake, which runs before OnEnable, so this subscription pairs
            // with the one removed in OnDisable.
            if ( _interactor != null ) _interactor.Swung += OnSwung;
        }

        private void OnDisable()
        {
            if ( _interactor != null ) _interactor.Swung -= OnSwung;
        }

        private void Update()
        {
            if ( _hands == null ) return;

            // The selected stack is re-held every frame; without an inventory, the hand holds
            // nothing.
            _hands.Hold( _inventory != null && _inventory.Inventory != null
                ? _inventory.Inventory.SelectedStack.Item : Core.Items.ItemId.None );
            _hands.IsUsing = _interactor != null && _interactor.IsMining;
        }

        private void OnSwung()
        {
            if ( _hands != null ) _hands.Swing();
        }
    }
}
