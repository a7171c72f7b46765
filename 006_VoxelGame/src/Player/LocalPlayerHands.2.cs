using UnityEngine;
using VoxelGame.Core.Items;

namespace VoxelGame.Player
{
    /// <summary>
    /// Ties the local player's body together: keeps its hands on what is in them and on whether
    /// they are working, and swings them when the player breaks or places a block.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerInventory), typeof(BlockInteractor), typeof(CharacterHands))]
    public sealed class LocalPlayerHands : MonoBehaviour
    {
        private PlayerInventory _inventory;
        private BlockInteractor _interactor;
        private PlayerMotor _motor;
        private CharacterHands _hands;

        /// <summary>
        /// Looked up on demand, so this works even when it is asked for before Awake.
        /// </summary>
        public CharacterHands Hands =>
            _hands != null ? _hands : _hands = GetComponent<CharacterHands>();

        /// <summary>The motor, found once: the first-person arm's step bob.</summary>
        public PlayerMotor Motor => _motor;

        private void Awake()
        {
            _inventory = GetComponent<PlayerInventory>();
            _interactor = GetComponent<BlockInteractor>();
            // No motor is required; without one the first-person arm does not bob.
            _motor = GetComponent<PlayerMotor>();
            _hands = GetComponent<CharacterHands>();
        }

        private void OnEnable()
        {
            if (_interactor != null)
            {
                _interactor.Swung += OnSwung;
            }
        }

        private void OnDisable()
        {
            if (_interactor != null)
            {
                _interactor.Swung -= OnSwung;
            }
        }

        private void Update()
        {
            if (_hands == null)
            {
                return;
            }

            // Runs every frame: the selected stack's item, or nothing without an inventory.
            _hands.Hold(_inventory != null && _inventory.Inventory != null
                ? _inventory.Inventory.SelectedStack.Item
                : ItemId.None);

            // The hands count as working only while mining.
            _hands.IsUsing = _interactor != null && _interactor.IsMining;
        }

        private void OnSwung()
        {
            if (_hands != null)
            {
                _hands.Swing();
            }
        }
    }
}
