using UnityEngine;
using UnityEngine.EventSystems;

namespace VoxelGame.UI
{
    /// <summary>
    /// A slot in the inventory screen. A left-button drag takes the whole stack, a right-button
    /// drag half of it; a shift-click quick-moves the stack. Everything is handed to the
    /// <see cref="InventoryWindow"/> the slot is bound to.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class InventorySlotView : SlotView,
        IBeginDragHandler, IDragHandler, IDropHandler, IEndDragHandler,
        IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>The inventory slot this view is bound to, -1 before Bind.</summary>
        public int SlotIndex { get; private set; } = -1;

        /// <summary>
        /// Every handler does nothing while the view is unbound.
        /// </summary>
        private InventoryWindow _window;

        public void Bind(InventoryWindow window, int slotIndex)
        {
            _window = window;
            SlotIndex = slotIndex;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (_window != null)
            {
                // A right-button drag tells the window to take half the stack.
                _window.BeginDrag(SlotIndex, half: eventData.button == PointerEventData.InputButton.Right);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_window != null)
            {
                _window.MoveDragIcon(eventData.position);
            }
        }

        public void OnDrop(PointerEventData eventData)
        {
            if (_window != null)
            {
                // The drop reaches the slot under the pointer before the slot that started the
                // drag gets its end-drag call.
                _window.DropOnSlot(SlotIndex);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (_window != null)
            {
                // The end position and camera let the window handle a release that landed on no
                // slot.
                _window.EndDrag(eventData.position, eventData.pressEventCamera);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_window != null)
            {
                _window.SetHovered(SlotIndex, true);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_window != null)
            {
                _window.SetHovered(SlotIndex, false);
            }
        }

        /// <summary>A left click with shift held quick-moves the slot; a click that moved is a drag instead.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // Right clicks and clicks without shift do nothing here.
            if (_window != null && !eventData.dragging
                && eventData.button == PointerEventData.InputButton.Left
                && InventoryWindow.IsShiftHeld())
            {
                _window.QuickMove(SlotIndex);
            }
        }
    }
}
