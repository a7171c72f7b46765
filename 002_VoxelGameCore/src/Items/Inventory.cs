namespace VoxelGame.Core.Items;

/// <summary>
/// Fixed-size item storage whose first slots form the hotbar. The stack limit of each item type
/// comes from <see cref="ItemCatalog.MaxStackOf"/>, capped by <see cref="MaxStackSize"/>.
/// </summary>
public sealed class Inventory
{
    public const int DefaultMaxStackSize = 100;

    /// <summary>
    /// New slots start as ItemStack.Empty.
    /// </summary>
    private readonly ItemStack[] _slots;
    private readonly ItemCatalog _items;

    public Inventory(int slotCount, int maxStackSize = DefaultMaxStackSize, int hotbarSize = 0, ItemCatalog? items = null)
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
        // A hotbar size of 0 makes the whole inventory the hotbar.
        HotbarSize = hotbarSize == 0 ? slotCount : hotbarSize;
    }

    /// <summary>
    /// Raised once per call that changed something, and never for a refused or no-op call.
    /// </summary>
    public event Action? Changed;

    public int SlotCount => _slots.Length;

    /// <summary>
    /// The first slots that are selectable by the hotbar; the rest serve as storage. Equal to the
    /// full inventory when no hotbar size is given.
    /// </summary>
    public int HotbarSize { get; }

    /// <summary>
    /// The cap every item type's own stack limit is held to.
    /// </summary>
    public int MaxStackSize { get; }

    /// <summary>
    /// How many of one item type fit into one slot.
    /// </summary>
    public int MaxStackOf(ItemId item) => Math.Min(MaxStackSize, _items.MaxStackOf(item));

    public int SelectedSlot { get; private set; }

    public ItemStack SelectedStack => _slots[SelectedSlot];

    /// <summary>
    /// Unlike the other slot methods, the index is not checked here, so an out-of-range index
    /// throws.
    /// </summary>
    public ItemStack GetSlot(int index) => _slots[index];

    public void SelectSlot(int index)
    {
        // Indices outside the hotbar are ignored silently, and reselecting the current slot raises
        // no event.
        if (index < 0 || index >= HotbarSize || index == SelectedSlot)
        {
            return;
        }

        SelectedSlot = index;
        Changed?.Invoke();
    }

    /// <summary>Moves the selection along the hotbar, wrapping around its ends.</summary>
    public void StepSelection(int step)
    {
        if (step == 0)
        {
            return;
        }

        var current = SelectedSlot;
        var size = HotbarSize;
        // The double modulo handles negative steps: with a hotbar of 9, slot 0 and step -1 give
        // slot 8.
        var next = ((current + step) % size + size) % size;
        SelectSlot(next);
    }

    /// <summary>
    /// Moves or splits a stack between two slots: merges as far as the target's limit allows,
    /// otherwise swaps the whole stacks; a split onto a different stack is refused.
    /// </summary>
    /// <returns>True if anything was moved or swapped.</returns>
    public bool MoveStack(int from, int to, int count)
    {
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

        // Asking for more than the source holds moves only what it holds.
        count = Math.Min(count, source.Count);
        if (target.IsEmpty || target.StacksWith(source))
        {
            // With a limit of 100, a target holding 90 and 30 asked for, 10 move and 20 stay
            // behind.
            var transferred = Math.Min(count, MaxStackOf(source.Item) - target.Count);
            if (transferred <= 0)
            {
                return false;
            }

            _slots[to] = source.WithCount(target.Count + transferred);
            // The source slot becomes Empty when everything moved.
            _slots[from] = source.WithCount(source.Count - transferred);
        }
        else
        {
            // Only whole stacks are swapped.
            if (count != source.Count)
            {
                return false;
            }

            // A swap within one inventory needs no limit check, because both stacks already lie
            // within this inventory's limits.
            _slots[to] = source;
            _slots[from] = target;
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Moves or splits a stack into a slot of another inventory, by the same rules as
    /// <see cref="MoveStack"/>; a swap is refused where either stack would exceed the limit of the
    /// inventory it lands in.
    /// </summary>
    /// <returns>True if anything was moved or swapped.</returns>
    public bool MoveStackTo(Inventory target, int from, int to, int count)
    {
        if (target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        // The same inventory falls back to MoveStack, which also refuses from == to.
        if (ReferenceEquals(target, this))
        {
            return MoveStack(from, to, count);
        }

        if (!IsSlot(from) || !target.IsSlot(to) || count <= 0)
        {
            return false;
        }

        var source = _slots[from];
        var destination = target._slots[to];
        if (source.IsEmpty)
        {
            return false;
        }

        count = Math.Min(count, source.Count);
        if (destination.IsEmpty || destination.StacksWith(source))
        {
            // The receiving inventory's limit decides how many fit.
            var transferred = Math.Min(count, target.MaxStackOf(source.Item) - destination.Count);
            if (transferred <= 0)
            {
                return false;
            }

            target._slots[to] = source.WithCount(destination.Count + transferred);
            _slots[from] = source.WithCount(source.Count - transferred);
        }
        else
        {
            // Each stack is checked against the limit of the inventory it lands in; for example,
            // 80 items swapped into an inventory capped at 50 is refused.
            if (count != source.Count || source.Count > target.MaxStackOf(source.Item) || destination.Count > MaxStackOf(destination.Item))
            {
                return false;
            }

            target._slots[to] = source;
            _slots[from] = destination;
        }

        Changed?.Invoke();
        // Both inventories are notified, the source first.
        target.Changed?.Invoke();
        return true;
    }

    public int CountOf(ItemId item)
    {
        var total = 0;
        foreach (var stack in _slots)
        {
            if (stack.Item == item)
            {
                total += stack.Count;
            }
        }

        return total;
    }

    public bool CanAdd(ItemId item, int count = 1) => CanAdd(new ItemStack(item, count));

    /// <summary>
    /// All or nothing: true only if the whole stack fits, whereas Add adds as many as fit.
    /// </summary>
    public bool CanAdd(ItemStack stack) => !stack.IsEmpty && FreeSpaceFor(stack) >= stack.Count;

    /// <summary>Adds items, filling matching stacks first; returns how many were added.</summary>
    public int Add(ItemId item, int count = 1) => Add(new ItemStack(item, count));

    public int Add(ItemStack stack)
    {
        if (stack.IsEmpty)
        {
            return 0;
        }

        var cap = MaxStackOf(stack.Item);
        var remaining = stack.Count;
        // The first pass tops up matching stacks and the second opens empty slots. With a limit of
        // 100, a slot holding 90 and 30 added, that slot reaches 100 and the first empty slot gets
        // 20.
        for (var pass = 0; pass < 2 && remaining > 0; pass++)
        {
            for (var i = 0; i < _slots.Length && remaining > 0; i++)
            {
                var slot = _slots[i];
                var canJoin = pass == 0 ? slot.StacksWith(stack) : slot.IsEmpty;
                if (!canJoin)
                {
                    continue;
                }

                // A slot already at its limit gives zero or less and is skipped.
                var transferred = Math.Min(remaining, cap - slot.Count);
                if (transferred <= 0)
                {
                    continue;
                }

                // The incoming stack's wear is kept; in the first pass it matches the slot's wear
                // anyway.
                _slots[i] = stack.WithCount(slot.Count + transferred);
                remaining -= transferred;
            }
        }

        var added = stack.Count - remaining;
        // A full inventory returns 0 without raising Changed.
        if (added > 0)
        {
            Changed?.Invoke();
        }

        return added;
    }

    /// <summary>
    /// Puts items into one slot, which must be empty or hold a stack they join.
    /// </summary>
    /// <returns>How many were put in.</returns>
    public int PutIntoSlot(int index, ItemId item, int count)
    {
        if (!IsSlot(index) || item == ItemId.None || count <= 0)
        {
            return 0;
        }

        // New items carry no wear, so they join only unworn stacks.
        ItemStack put = new(item, count);
        var current = _slots[index];
        if (!current.IsEmpty && !current.StacksWith(put))
        {
            return 0;
        }

        var transferred = Math.Min(count, MaxStackOf(item) - current.Count);
        if (transferred <= 0)
        {
            return 0;
        }

        _slots[index] = put.WithCount(current.Count + transferred);
        Changed?.Invoke();
        return transferred;
    }

    /// <summary>
    /// Sets one slot, cutting the stack down to the item's limit.
    /// </summary>
    public void SetSlot(int index, ItemStack stack)
    {
        if (!IsSlot(index))
        {
            return;
        }

        // Anything over the limit is dropped rather than refused, and an empty stack clears the
        // slot.
        _slots[index] = stack.WithCount(Math.Min(stack.Count, MaxStackOf(stack.Item)));
        Changed?.Invoke();
    }

    /// <summary>Removes items from one slot; nothing if it holds fewer.</summary>
    /// <param name="index">The slot.</param>
    /// <param name="count">How many to remove.</param>
    public bool RemoveFromSlot(int index, int count = 1)
    {
        if (!IsSlot(index) || count <= 0)
        {
            return false;
        }

        var stack = _slots[index];
        // All or nothing: a slot holding fewer than count is left untouched.
        if (stack.Count < count)
        {
            return false;
        }

        _slots[index] = stack.WithCount(stack.Count - count);
        Changed?.Invoke();
        return true;
    }

    /// <summary>Removes items of one type, from the last slots first; nothing if there are fewer in all.</summary>
    public bool RemoveItems(ItemId item, int count)
    {
        // The total is checked first, so a removal never happens only partly.
        if (item == ItemId.None || count <= 0 || CountOf(item) < count)
        {
            return false;
        }

        var needed = count;
        // Working from the last slot backwards empties the hotbar at the front last.
        for (var i = _slots.Length - 1; i >= 0 && needed > 0; i--)
        {
            var stack = _slots[i];
            // Stacks of any wear count towards the removal.
            if (stack.Item != item || stack.IsEmpty)
            {
                continue;
            }

            var taken = Math.Min(needed, stack.Count);
            _slots[i] = stack.WithCount(stack.Count - taken);
            needed -= taken;
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// ItemStack is an immutable struct, so the cloned array is independent of later changes.
    /// </summary>
    public ItemStack[] GetSnapshot() => (ItemStack[])_slots.Clone();

    /// <summary>Replaces all slots and the selection; stacks are cut down to their limits.</summary>
    public void SetContents(IReadOnlyList<ItemStack> slots, int selectedSlot)
    {
        if (slots is null)
        {
            throw new ArgumentNullException(nameof(slots));
        }

        for (var i = 0; i < _slots.Length; i++)
        {
            // Extra input stacks are ignored, missing ones leave slots empty, and oversized stacks
            // are cut down.
            _slots[i] = i < slots.Count ? slots[i].WithCount(Math.Min(slots[i].Count, MaxStackOf(slots[i].Item))) : ItemStack.Empty;
        }

        // A stored selection outside the hotbar is clamped, so 12 with a hotbar of 9 gives 8.
        SelectedSlot = Math.Clamp(selectedSlot, 0, HotbarSize - 1);
        Changed?.Invoke();
    }

    /// <summary>Empties every slot.</summary>
    public void Clear()
    {
        // Clearing sets every slot to the default, ItemStack.Empty; the selection is kept.
        Array.Clear(_slots, 0, _slots.Length);
        Changed?.Invoke();
    }

    private bool IsSlot(int index) => index >= 0 && index < _slots.Length;

    private int FreeSpaceFor(ItemStack stack)
    {
        var cap = MaxStackOf(stack.Item);
        var free = 0;
        foreach (var slot in _slots)
        {
            if (slot.IsEmpty)
            {
                // An empty slot offers the item's full limit.
                free += cap;
            }
            else if (slot.StacksWith(stack))
            {
                free += Math.Max(0, cap - slot.Count);
            }
        }

        return free;
    }
}
