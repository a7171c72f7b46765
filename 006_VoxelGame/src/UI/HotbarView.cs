/*
 * Keeps the hotbar slot views in step with the player's inventory. Start subscribes Redraw to the
 * inventory's Changed event and draws once, and OnDestroy unsubscribes. Each redraw hands every
 * visible view its stack, its look and whether it is the selected slot, then updates the optional
 * name label from the selected stack.
 */
using UnityEngine;
using UnityEngine.UI;
using VoxelGame.Core.Items;
using VoxelGame.Looks;
using VoxelGame.Player;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The hotbar strip. Attach to a GameObject that fills the camera overlay; pair it with a
    /// <see cref="PlayerInventory"/>. Views past the inventory's hotbar size are hidden, so every
    /// slot drawn is one the player can select.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HotbarView : MonoBehaviour
    {
        [SerializeField] private PlayerInventory _playerInventory;

        [SerializeField]
        [Tooltip("Slot views in hotbar order. Extra views are hidden; missing ones leave slots undrawn.")]
        private HotbarSlotView[] _slots = new HotbarSlotView[0];

        [SerializeField]
        [Tooltip("Source of the swatch colours (top face colour of each block).")]
        private BlockAppearance _blockAppearance;

        [SerializeField]
        [Tooltip("Source of the 3D block icons. Without it the slots show colour swatches.")]
        private BlockIcons _blockIcons;

        [SerializeField]
        [Tooltip("Optional label with the selected block's name.")]
        private Text _selectedItemLabel;

        /// <summary>
        /// Cached in Start so OnDestroy unsubscribes from the same inventory it subscribed to; it
        /// stays null when Start bails out, which OnDestroy checks.
        /// </summary>
        private Inventory _inventory;

        private void Start()
        {
            if (_playerInventory == null)
            {
                Debug.LogError("HotbarView has no PlayerInventory assigned.", this);
                // Disabled before subscribing, so a misconfigured view never redraws.
                enabled = false;
                return;
            }

            _inventory = _playerInventory.Inventory;
            _inventory.Changed += Redraw;
            // Draws immediately rather than waiting for the first Changed event.
            Redraw();
        }

        private void OnDestroy()
        {
            if (_inventory != null)
            {
                _inventory.Changed -= Redraw;
            }
        }

        private void Redraw()
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                HotbarSlotView view = _slots[i];
                // A null entry in the serialized array is skipped, leaving that slot undrawn.
                if (view == null)
                {
                    continue;
                }

                // Only slots within the inventory's hotbar are shown; the rest are hidden.
                bool active = i < _inventory.HotbarSize;
                // With a hotbar size of 9 and 10 views, views 0 to 8 are drawn and view 9 is
                // hidden.
                view.gameObject.SetActive(active);
                if (active)
                {
                    ItemStack stack = _inventory.GetSlot(i);
                    view.Show(
                        stack,
                        SlotDisplay.LookOf(_playerInventory.Content, _blockAppearance, _blockIcons, stack, _playerInventory.Rules),
                        selected: i == _inventory.SelectedSlot);
                }
            }

            if (_selectedItemLabel != null)
            {
                ItemStack stack = _inventory.SelectedStack;
                // An empty selected stack clears the label instead of naming an item.
                _selectedItemLabel.text = stack.IsEmpty
                    ? string.Empty
                    : SlotDisplay.ItemName(_playerInventory.Content, stack.Item);
            }
        }
    }
}
