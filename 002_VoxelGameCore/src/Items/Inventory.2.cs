using System;
using System.Collections.Generic;

namespace VoxelGame.Core.Items
{
    /// <summary>
    /// A slot container: player inventory and container blocks alike.
    ///
    /// The first HotbarSize slots are the hotbar; SelectedSlot picks one of them for use.
    /// Stacks hold ItemStacks (count + wear): identical stacks merge up to their stack size,
    /// single items of tools stay at 1 and accumulate wear. The catalog stack-size
    /// overrides decide how many items one slot can hold — never above MaxStackSize.
    /// </summary>
    public sealed class Inventory
    {
        /// <summary>
        /// This is separate from ItemType.DefaultMaxStack; a slot holds the smaller of the two
        /// limits.
        /// </summary>
        public const int DefaultMaxStackSize = 100;

        private readonly ItemStack[] _slots;
        private readonly ItemCatalog _items;

        /// <summary>
        /// A null catalog means ItemCatalog.Default.
        /// </summary>
        public Inventory(int slotCount, int maxStackSize = DefaultMaxStackSize, int hotbarSize = 0, ItemCatalog items = null)
        {
            if (slotCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(slotCount), "An inventory needs at least one slot.");
            }

            if (maxStackSize < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxStackSize), "Stack size must be at least 1.");
            }

            if (hotbarSize < 0 || hotbarSize > slotCount)
            {
                throw new ArgumentOutOfRangeException(nameof(hotbarSize), "The hotbar must fit into the inventory.");
            }

            _slots = new ItemStack[slotCount];
            _items = items ?? ItemCatalog.Default;
            MaxStackSize = maxStackSize;
            // A hotbarSize of 0 makes every slot a hotbar slot. HotbarSize is therefore at least
            // 1, so the modulo in StepSelection never divides by zero.
            HotbarSize = hotbarSize == 0 ? slotCount : hotbarSize;
        }

        /// <summary>Raised after every change to the slots or the selection.</summary>
        public event Action Changed;

        public int SlotCount => _slots.Length;

        /// <summary>The default stack size: a fresh slot holds this many items (before per-item overrides).</summary>
        public int MaxStackSize { get; }

        /// <summary>How many items one slot holds of this kind: the smaller of the inventory's size and the item's own.</summary>
        public int MaxStackOf(ItemId item) => Math.Min(MaxStackSize, _items.MaxStackOf(item));

        /// <summary>The hotbar slots: slots 0 .. HotbarSize-1, always selectable.</summary>
        public int HotbarSize { get; }

        /// <summary>The hotbar slot the first person currently uses.</summary>
        public int SelectedSlot { get; private set; }

        public ItemStack SelectedStack => _slots[SelectedSlot];

        public ItemStack GetSlot(int index) => _slots[index];

        public void SelectSlot(int index)
        {
            // Slots outside the hotbar are ignored. Reselecting the current slot raises no event.
            if (index < 0 || index >= HotbarSize || index == SelectedSlot) return;
            SelectedSlot = index;
            Changed?.Invoke();
        }

        /// <summary>Selects the next (positive) or previous (negative) hotbar slot, wrapping around.</summary>
        public void StepSelection(int step)
        {
            if (step == 0) return;
            // C# % keeps the sign of the dividend, hence the second modulo. With 9 slots, going
            // from 0 by -1 gives -1 % 9 = -1, then 8. A step of -20 gives -2, then 7.
            var slot = ((SelectedSlot + step) % HotbarSize + HotbarSize) % HotbarSize;
            SelectSlot(slot);
        }

        /// <summary>Moves a stack between slots: merge into a like stack (up to its stack size), else swap.</summary>
        /// <remarks>
        /// Move everything (count >= the stack's size) = pick the stack up and put it down;
        /// less splits, and dragging the last item back merges the stack together again.
        /// Unlike stacks only trade places when the whole stack is moved.
        /// </remarks>
        public bool MoveStack(int from, int to, int count)
        {
            // A slot moved onto itself, or a move of nothing, changes nothing and reports false.
            if (!IsSlot(from) || !IsSlot(to) || from == to || count <= 0)
            {
                return false;
            }

            var source = _slots[from];
            var target = _slots[to];
            if (source.IsEmpty)
            {
                return false;
            }

            count = Math.Min(count, source.Count);

            if (target.IsEmpty || target.StacksWith(source))
            {
                // Only the room left in the target moves. With a limit of 100, a target of 95 and
                // a count of 10, 5 move and 5 stay behind. A full target refuses.
                var moved = Math.Min(count, MaxStackOf(source.Item) - target.Count);
                if (moved <= 0)
                {
                    return false;
                }

                // The target is empty or has the same item and wear, so the source's item and wear
                // can be used for both.
                _slots[to] = source.WithCount(target.Count + moved);
                // Moving everything leaves WithCount(0), which empties the source slot.
                _slots[from] = source.WithCount(source.Count - moved);
            }
            else
            {
                // An unlike stack only trades places when the whole stack moves.
                if (count != source.Count)
                {
                    return false;
                }

                // Both stacks already sit under this inventory's limits, so unlike MoveStackTo no
                // size check is needed.
                _slots[to] = source;
                _slots[from] = target;
            }

            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Moves a stack from one slot of this inventory into a slot of another: what a
        /// container window (chest, furnace) does with a drag that crosses the boundary
        /// between the two inventories.
        ///
        /// Merge into a like stack (up to the target's stack size), else swap —
        /// refused when either stack would end up above its new slot's size.
        /// </summary>
        public bool MoveStackTo(Inventory target, int from, int to, int count)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            // The same inventory goes through MoveStack, which skips the size checks a
            // cross-inventory swap makes.
            if (ReferenceEquals(target, this)) return MoveStack(from, to, count);
            if (!IsSlot(from) || !target.IsSlot(to) || count <= 0) return false;

            var source = _slots[from];
            var targetSlot = target._slots[to];
            if (source.IsEmpty) return false;

            count = Math.Min(count, source.Count);
            if (targetSlot.IsEmpty || targetSlot.StacksWith(source))
            {
                // The receiving inventory's limit decides how many fit.
                var moved = Math.Min(count, target.MaxStackOf(source.Item) - targetSlot.Count);
                if (moved <= 0) return false;

                target._slots[to] = source.WithCount(targetSlot.Count + moved);
                _slots[from] = source.WithCount(source.Count - moved);
            }
            else
            {
                // A swap is all-or-nothing: a stack too big for the target slot, or one
                // that would not fit back where it came from, cannot trade places.
                if (count != source.Count || source.Count > target.MaxStackOf(source.Item) || targetSlot.Count > MaxStackOf(targetSlot.Item))
                    return false;

                target._slots[to] = source;
                _slots[from] = targetSlot;
            }

            // Both slots are written before either event, with the source inventory notified
            // first.
            Changed?.Invoke();
            target.Changed?.Invoke();
            return true;
        }

        /// <summary>Total count over all slots of one item.</summary>
        public int CountOf(ItemId item)
        {
            var total = 0;
            foreach (var stack in _slots)
            {
                // Stacks of any wear are counted together.
                if (stack.Item == item) total += stack.Count;
            }

            return total;
        }

        /// <summary>True when the stack would go in entirely: into like stacks, then empty slots.</summary>
        public bool CanAdd(ItemId item, int count = 1) => CanAdd(new ItemStack(item, count));

        /// <summary>
        /// An empty stack cannot be added.
        /// </summary>
        public bool CanAdd(ItemStack stack) => !stack.IsEmpty && FreeSpaceFor(stack) >= stack.Count;

        /// <summary>Adds items: merge into like stacks, then into empty slots. Returns the amount added.</summary>
        public int Add(ItemId item, int count = 1) => Add(new ItemStack(item, count));

        public int Add(ItemStack stack)
        {
            if (stack.IsEmpty)
            {
                return 0;
            }

            var stackMax = MaxStackOf(stack.Item);
            var remaining = stack.Count;
            // Pass 0 tops up like stacks and pass 1 fills empty slots. With a limit of 100, slots
            // [Stone 90, empty, Stone 95] and 20 added, slot 0 gets 10, slot 2 gets 5 and slot 1
            // gets 5.
            for (var pass = 0; pass < 2 && remaining > 0; pass++)
            {
                for (var i = 0; i < _slots.Length && remaining > 0; i++)
                {
                    // StacksWith compares wear, so a stack with different wear goes into an empty
                    // slot. Tools are capped at 1 and never merge.
                    var sameKind = pass == 0 ? _slots[i].StacksWith(stack) : _slots[i].IsEmpty;
                    if (!sameKind)
                    {
                        continue;
                    }

                    var moved = Math.Min(remaining, stackMax - _slots[i].Count);
                    if (moved > 0)
                    {
                        _slots[i] = stack.WithCount(_slots[i].Count + moved);
                        remaining -= moved;
                    }
                }
            }

            // The add can be partial. The part that does not fit stays with the caller, who sees
            // it from the return value.
            var added = stack.Count - remaining;
            if (added > 0)
            {
                Changed?.Invoke();
            }

            return added;
        }

        /// <summary>Puts items into a specific slot: merge into its like stack (up to its stack size), else only into an empty slot.</summary>
        public int PutIntoSlot(int index, ItemId item, int count)
        {
            if (!IsSlot(index) || item == ItemId.None || count <= 0) return 0;

            // The new stack has wear 0, so it merges only with unworn stacks.
            var add = new ItemStack(item, count);
            var current = _slots[index];
            if (!current.IsEmpty && !current.StacksWith(add)) return 0;

            var moved = Math.Min(count, MaxStackOf(item) - current.Count);
            if (moved <= 0) return 0;

            _slots[index] = add.WithCount(current.Count + moved);
            Changed?.Invoke();
            return moved;
        }

        /// <summary>Sets a slot's content, clamped to the item's stack size: for seeding containers from a save.</summary>
        public void SetSlot(int index, ItemStack stack)
        {
            if (!IsSlot(index)) return;
            // Any excess over the item's limit is dropped. An empty stack clears the slot, and the
            // event fires either way.
            _slots[index] = stack.WithCount(Math.Min(stack.Count, MaxStackOf(stack.Item)));
            Changed?.Invoke();
        }

        /// <summary>Takes items out of a slot: what a container does when smelting consumes its input.</summary>
        public bool RemoveFromSlot(int index, int count = 1)
        {
            if (!IsSlot(index) || count <= 0) return false;

            var stack = _slots[index];
            // All or nothing: an empty or short slot removes nothing.
            if (stack.Count < count) return false;

            _slots[index] = stack.WithCount(stack.Count - count);
            Changed?.Invoke();
            return true;
        }

        /// <summary>Removes the given amount of an item over several slots (crafting). False when not enough is there.</summary>
        /// <remarks>Last slots first.</remarks>
        public bool RemoveItems(ItemId item, int count)
        {
            // The total is checked first, so a failing call never removes part of the amount.
            if (item == ItemId.None || count <= 0 || CountOf(item) < count) return false;

            var remaining = count;
            // Going from the end drains the hotbar slots at the start last. Stacks of any wear are
            // taken.
            for (var i = _slots.Length - 1; i >= 0 && remaining > 0; i--)
            {
                var stack = _slots[i];
                if (stack.Item != item || stack.IsEmpty) continue;

                var taken = Math.Min(remaining, stack.Count);
                _slots[i] = stack.WithCount(stack.Count - taken);
                remaining -= taken;
            }

            Changed?.Invoke();
            return true;
        }

        /// <summary>A copy of the slot contents: for save files and for seeding another inventory.</summary>
        public ItemStack[] GetSnapshot() => (ItemStack[])_slots.Clone();

        /// <summary>Restores slot contents and the selected hotbar slot (loaded saves, preselected test runs).</summary>
        public void SetContents(IReadOnlyList<ItemStack> slots, int selectedSlot)
        {
            if (slots == null) throw new ArgumentNullException(nameof(slots));

            for (var i = 0; i < _slots.Length; i++)
            {
                // Entries beyond the slot count are ignored. Missing entries clear their slots,
                // and each stack is clamped to its item's limit.
                _slots[i] = i < slots.Count ? slots[i].WithCount(Math.Min(slots[i].Count, MaxStackOf(slots[i].Item))) : ItemStack.Empty;
            }

            // The selection is clamped into the hotbar.
            SelectedSlot = Math.Clamp(selectedSlot, 0, HotbarSize - 1);
            Changed?.Invoke();
        }

        public void Clear()
        {
            // Clearing writes the default stack, which is Empty. The selection is kept.
            Array.Clear(_slots, 0, _slots.Length);
            Changed?.Invoke();
        }

        private bool IsSlot(int index) => index >= 0 && index < _slots.Length;

        /// <summary>How many items still fit: the free space of like stacks plus empty slots.</summary>
        private int FreeSpaceFor(ItemStack stack)
        {
            var stackMax = MaxStackOf(stack.Item);
            var free = 0;
            foreach (var existing in _slots)
            {
                // An empty slot counts as room for a full stack.
                if (existing.IsEmpty) free += stackMax;
                else if (existing.StacksWith(stack)) free += Math.Max(0, stackMax - existing.Count);
            }

            return free;
        }
    }
}
