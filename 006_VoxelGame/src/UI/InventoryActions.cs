using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The decisions the inventory screen makes, free of anything Unity draws: how much of a
    /// stack a drag takes, where a shift-click sends a stack, and how a held stack finds its slot
    /// in the machine being used. They are plain rules on stacks and slots, so the same stacks
    /// and the same content always give the same answer.
    /// </summary>
    public static class InventoryActions
    {
        /// <summary>How many of a stack a drag takes up off a slot.</summary>
        public static int DragCount(ItemStack stack, bool half) =>
            half ? (stack.Count + 1) / 2 : stack.Count;

        /// <summary>
        /// One step of keyboard or gamepad navigation across the screen's slots: the picker's
        /// entries in rows at the top, the main inventory below them and the hotbar as the bottom
        /// row. <paramref name="dy"/> counts up the screen so the keys and the stick read the way
        /// they are held. Horizontal keeps you on your row, vertical moves between rows keeping
        /// the column; moving off an edge stops there rather than jumping to the end of the list.
        /// </summary>
        public static int NavigateSlot(int slot, int dx, int dy,
            int hotbarSize, int slotCount, int pickerCount = 0)
        {
            // With no hotbar or no inventory slots there is no grid, and slot 0 is returned
            // whatever the picker holds.
            if (hotbarSize <= 0 || slotCount <= 0)
            {
                return 0;
            }
            pickerCount = Math.Max(0, pickerCount);
            // Indices 0 to slotCount-1 are inventory slots, and picker entries follow from
            // slotCount. An out-of-range slot is clamped onto slot 0 or the last entry.
            slot = Math.Clamp(slot, 0, slotCount + pickerCount - 1);

            int columns = hotbarSize;
            // Row numbers run down the screen: picker rows first, then main rows, with the hotbar
            // at row index rows. For example, a hotbar of 9, 36 slots and 12 picker entries give 2
            // picker rows and 3 main rows. That makes rows 5, with the hotbar at row 5.
            int pickerRows = (pickerCount + columns - 1) / columns;
            int slotRows = (slotCount - hotbarSize + columns - 1) / columns;
            int rows = pickerRows + slotRows;
            int row, column;
            if (slot >= slotCount)
            {
                row = (slot - slotCount) / columns;
                column = (slot - slotCount) % columns;
            }
            else if (slot < hotbarSize)
            {
                row = rows;
                column = slot;
            }
            else
            {
                row = pickerRows + (slot - hotbarSize) / columns;
                column = (slot - hotbarSize) % columns;
            }

            // Only the sign counts, so any stick deflection moves exactly one step. A positive dy
            // lowers the row number. Clamping stops the move at the edges.
            row = Math.Clamp(row - Math.Sign(dy), 0, rows);
            column = Math.Clamp(column + Math.Sign(dx), 0, columns - 1);

            if (row == rows)
            {
                return column;
            }
            if (row >= pickerRows)
            {
                // A step into a short last row is cut to that row's last slot. With 40 slots and a
                // hotbar of 9, the main rows hold 31 and the last holds 4. Stepping down in column
                // 6 therefore lands on slot 39.
                return Math.Min(hotbarSize + (row - pickerRows) * columns + column, slotCount - 1);
            }
            // The same cut applies to a short last picker row. This line is reached only when
            // pickerRows is above zero, so pickerCount - 1 is never negative.
            return slotCount + Math.Min(row * columns + column, pickerCount - 1);
        }

        /// <summary>
        /// The same step for slots laid out freely on screen: the nearest slot lying ahead of the
        /// current one along the direction held, scored by the distance ahead plus twice the
        /// distance across, the lower slot number breaking ties. Stepping straight up or down
        /// skips slots that lie further across than ahead. Returns <paramref name="slot"/> itself
        /// when nothing lies that way or the slot is not in the list, so the selection stays put.
        /// </summary>
        public static int NavigateByPosition(int slot, int dx, int dy,
            IReadOnlyList<(int Slot, float X, float Y, float Width, float Height)> slots)
        {
            if (slots == null || dx == 0 && dy == 0)
            {
                return slot;
            }

            float cx = 0f, cy = 0f, cw = 0f, ch = 0f;
            bool found = false;
            foreach ((int candidate, float x, float y, float width, float height) in slots)
            {
                if (candidate == slot)
                {
                    cx = x; cy = y; cw = width; ch = height;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return slot;
            }

            // The direction is normalised, so a diagonal (1, 1) becomes about (0.707, 0.707) and
            // scores stay in screen units.
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            float unitX = dx / length, unitY = dy / length;
            int best = slot;
            float bestScore = float.MaxValue;
            foreach ((int candidate, float x, float y, float width, float height) in slots)
            {
                float along = (x - cx) * unitX + (y - cy) * unitY;
                // A candidate must lie at least one unit ahead. Slots level with the current one
                // or behind it are never picked.
                if (candidate == slot || along < 1f)
                {
                    continue;
                }

                // For a straight vertical step, the sideways distance is the horizontal offset
                // less both widths, and it is zero when they overlap that much. A straight
                // horizontal step does the same with heights. A diagonal uses the perpendicular
                // distance from the line. For example, a vertical step to a slot 100 across, with
                // both widths 40, gives 20.
                float across = dx == 0
                    ? Math.Max(0f, Math.Abs(x - cx) - cw - width)
                    : dy == 0
                        ? Math.Max(0f, Math.Abs(y - cy) - ch - height)
                        : Math.Abs((x - cx) * unitY - (y - cy) * unitX);
                // Only straight up or down steps drop slots that lie more across than ahead.
                if (dx == 0 && across > along)
                {
                    continue;
                }

                // Sideways distance costs double. A slot 50 ahead and 20 across scores 90, so it
                // beats one 100 straight ahead.
                float score = along + 2f * across;
                if (score < bestScore || (score == bestScore && candidate < best))
                {
                    bestScore = score;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// The slot a shift-click sends the stack in <paramref name="slot"/> to: between the
        /// hotbar and the rest of the inventory, stacking onto what is already there before
        /// taking an empty slot. -1 when nowhere takes it.
        /// </summary>
        public static int QuickMoveTarget(Inventory inventory, int slot)
        {
            // A hotbar that is the whole inventory leaves no other section to move to.
            if (inventory == null || slot < 0 || slot >= inventory.SlotCount
                || inventory.HotbarSize == inventory.SlotCount)
            {
                return -1;
            }
            ItemStack stack = inventory.GetSlot(slot);
            if (stack.IsEmpty)
            {
                return -1;
            }
            // A hotbar stack goes to the main inventory and a main stack goes to the hotbar, never
            // within its own section.
            bool fromHotbar = slot < inventory.HotbarSize;
            int first = fromHotbar ? inventory.HotbarSize : 0;
            int end = fromHotbar ? inventory.SlotCount : inventory.HotbarSize;
            return FirstFit(inventory, stack, first, end);
        }

        /// <summary>
        /// Where a picked-up stack of <paramref name="item"/> goes: stacking onto what is already
        /// there before taking an empty slot. -1 when the whole inventory is full of other things.
        /// </summary>
        public static int TakeTarget(Inventory inventory, ItemId item) =>
            FirstFit(inventory, new ItemStack(item, 1), 0, inventory.SlotCount);

        /// <summary>
        /// Where <paramref name="stack"/>, taken from another inventory or put down on another
        /// screen, goes in this one: the first slot it stacks onto, else the first free one —
        /// -1 when the whole inventory is full of other things.
        /// </summary>
        public static int TransferTarget(Inventory target, ItemStack stack) =>
            target == null || stack.IsEmpty ? -1 : FirstFit(target, stack, 0, target.SlotCount);

        /// <summary>
        /// The machine slot a stack goes to: the slot the machine type picks for its item, if the
        /// stack fits there. -1 otherwise.
        /// </summary>
        public static int MachineTarget(
            Inventory machine, MachineType type, GameContent content, ItemStack stack)
        {
            if (machine == null || type == null || content == null || stack.IsEmpty)
            {
                return -1;
            }
            int target = type.SlotFor(content.Recipes, content.Items, machine, stack.Item);
            // FirstFit over the single slot returns it only if the stack merges there with room
            // left, or the slot is empty.
            return target < machine.SlotCount && FirstFit(machine, stack, target, target + 1) == target
                ? target
                : -1;
        }

        /// <summary>The recipes a machine of this type makes, in catalogue order.</summary>
        public static List<Recipe> MachineRecipes(RecipeCatalog recipes, MachineType type)
        {
            var result = new List<Recipe>();
            if (recipes == null || type == null)
            {
                return result;
            }
            foreach (Recipe recipe in recipes.Recipes)
            {
                if (recipe.IsMadeBy(type.Maker))
                {
                    result.Add(recipe);
                }
            }
            return result;
        }

        /// <summary>Whether the player holds all of a recipe's inputs — groups resolved.</summary>
        public static bool HoldsInputsFor(Inventory player, Recipe recipe)
        {
            if (player == null || recipe == null)
            {
                return false;
            }
            foreach (ItemStack input in recipe.Inputs)
            {
                // CountIn resolves a group ingredient against the player's stacks, so any member
                // of the group counts.
                if (ItemGroups.CountIn(player, input.Item) < input.Count)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One stack of the player's taken into a machine's input, for loading a recipe from
        /// its picker: which slot it comes from, which input slot it goes to, and how many.
        /// </summary>
        public readonly struct LoadMove
        {
            public LoadMove(int fromSlot, int toSlot, int count)
            {
                FromSlot = fromSlot;
                ToSlot = toSlot;
                Count = count;
            }

            public int FromSlot { get; }
            public int ToSlot { get; }
            public int Count { get; }
        }

        /// <summary>
        /// The moves a recipe pick costs: for each input of the recipe, the concrete item loaded
        /// — the machine's own if that input is a group it already holds, else the group member
        /// the player holds most of — and stacks of the player's taken into the input slot
        /// already holding that item, else an empty input slot no earlier input has claimed.
        /// Returns how many moves were added: zero when nothing can be loaded.
        /// <para>
        /// With <paramref name="asManyAsHeld"/> the number of crafts is the most that both the
        /// held amounts and the room in each target slot allow; otherwise <paramref
        /// name="crafts"/> crafts are loaded, cut down to what is held and what fits.
        /// </para>
        /// </summary>
        public static int RecipeLoad(
            Inventory player, Inventory machine, MachineType type, Recipe recipe,
            int crafts, bool asManyAsHeld, List<LoadMove> moves)
        {
            // The list is cleared first, so every early return leaves it empty for the caller to
            // reuse.
            moves.Clear();
            if (player == null || machine == null || type == null || recipe == null
                || !asManyAsHeld && crafts < 1)
            {
                return 0;
            }

            int inputs = recipe.Inputs.Count;
            var targetSlot = new int[inputs];
            var room = new int[inputs];
            var item = new ItemId[inputs];
            for (int input = 0; input < inputs; input++)
            {
                item[input] = LoadedItem(player, machine, type, recipe.Inputs[input].Item);
                // Only the first input entries of targetSlot are searched. Otherwise the zeros not
                // yet filled in would look like claims on slot 0.
                targetSlot[input] = InputSlotFor(machine, type, item[input], targetSlot, input);
                // No target slot means no room. With asManyAsHeld this holds crafts at zero;
                // otherwise that input simply gets no moves.
                room[input] = targetSlot[input] < 0
                    ? 0
                    : machine.MaxStackOf(item[input]) - machine.GetSlot(targetSlot[input]).Count;
            }

            if (asManyAsHeld)
            {
                crafts = int.MaxValue;
                for (int input = 0; input < inputs; input++)
                {
                    // Each input allows the lesser of held and room, divided by its count. Needing
                    // 2 with 7 held and 64 room allows 3. Needing 1 with 10 held and room 5 allows
                    // 5. Crafts becomes 3.
                    crafts = Math.Min(
                        crafts, Math.Min(Held(player, item[input]), room[input])
                            / recipe.Inputs[input].Count);
                }
                if (crafts < 1)
                {
                    return 0;
                }
            }

            for (int input = 0; input < inputs; input++)
            {
                var ingredient = new ItemStack(item[input], recipe.Inputs[input].Count);
                // The product is taken as a long so a large crafts cannot overflow before it is
                // clamped to held amount and room. For example, 3 crafts of 2 with 7 held and 64
                // room loads 6.
                int remaining = (int)Math.Min(
                    ingredient.Count * (long)crafts,
                    Math.Min(Held(player, ingredient.Item), room[input]));
                // Two passes: the main inventory first, then the hotbar.
                for (int pass = 0; pass < 2 && remaining > 0; pass++)
                {
                    int first = pass == 0 ? player.HotbarSize : 0;
                    int end = pass == 0 ? player.SlotCount : player.HotbarSize;

                    // Earlier slots are used up first, and a stack only partly needed keeps its
                    // rest.
                    for (int slot = first; slot < end && remaining > 0; slot++)
                    {
                        ItemStack stack = player.GetSlot(slot);
                        if (!IsLoadable(stack, ingredient.Item))
                        {
                            continue;
                        }
                        int taken = Math.Min(remaining, stack.Count);
                        moves.Add(new LoadMove(slot, targetSlot[input], taken));
                        remaining -= taken;
                    }
                }
            }
            // The count covers all inputs together. An input with nothing held adds no moves, but
            // it does not stop the others.
            return moves.Count;
        }

        /// <summary>
        /// The concrete item a recipe ingredient stands for when loading: itself if concrete;
        /// else the machine's own item in one of its input slots if that item is in the group;
        /// else the group member the player holds most of, the first in the group's order
        /// breaking ties.
        /// </summary>
        private static ItemId LoadedItem(
            Inventory player, Inventory machine, MachineType type, ItemId ingredient)
        {
            if (!ItemGroups.IsGroup(ingredient))
            {
                return ingredient;
            }
            // Only the machine's input slots are looked at.
            for (int i = 0; i < type.Inputs; i++)
            {
                // The first input slot holding any member of the group decides the item, whatever
                // the player holds.
                ItemStack stack = machine.GetSlot(type.InputSlot(i));
                if (!stack.IsEmpty && ItemGroups.Matches(ingredient, stack.Item))
                {
                    return stack.Item;
                }
            }

            IReadOnlyList<ItemId> members = ItemGroups.MembersOf(ingredient);
            // bestHeld starts at -1, so the first member wins when none is held. The strict
            // comparison keeps the earlier member on a tie.
            ItemId best = members[0];
            int bestHeld = -1;
            foreach (ItemId member in members)
            {
                int held = Held(player, member);
                if (held > bestHeld)
                {
                    best = member;
                    bestHeld = held;
                }
            }
            return best;
        }

        /// <summary>
        /// The input slot a load targets for <paramref name="item"/>: the first input slot
        /// already holding it, else the first empty input slot no earlier ingredient has
        /// claimed; -1 when there is none.
        /// </summary>
        private static int InputSlotFor(
            Inventory machine, MachineType type, ItemId item, int[] taken, int before)
        {
            for (int input = 0; input < type.Inputs; input++)
            {
                int slot = type.InputSlot(input);
                // A slot already holding the same unworn item is preferred over an empty one. A
                // worn stack of the item is neither merged into nor counted as empty.
                if (IsLoadable(machine.GetSlot(slot), item))
                {
                    return slot;
                }
            }
            for (int input = 0; input < type.Inputs; input++)
            {
                int slot = type.InputSlot(input);
                // This is the same bounded search as in RecipeLoad: only earlier ingredients'
                // claims count.
                if (machine.GetSlot(slot).IsEmpty && Array.IndexOf(taken, slot, 0, before) < 0)
                {
                    return slot;
                }
            }
            return -1;
        }

        /// <summary>
        /// Whether a stack holds <paramref name="item"/> and is unworn: worn stacks are never
        /// loaded automatically.
        /// </summary>
        private static bool IsLoadable(ItemStack stack, ItemId item) =>
            !stack.IsEmpty && stack.Item == item && stack.Wear == 0;

        private static int Held(Inventory player, ItemId item)
        {
            int held = 0;
            // Counts the whole inventory, hotbar included, but only unworn stacks. That matches
            // what the load passes can take.
            for (int slot = 0; slot < player.SlotCount; slot++)
            {
                ItemStack stack = player.GetSlot(slot);
                if (IsLoadable(stack, item))
                {
                    held += stack.Count;
                }
            }
            return held;
        }

        /// <summary>The first slot in [<paramref name="first"/>, <paramref name="end"/>) the stack fits: merge first, empty after.</summary>
        private static int FirstFit(Inventory inventory, ItemStack moving, int first, int end)
        {
            int max = inventory.MaxStackOf(moving.Item);
            for (int index = first; index < end; index++)
            {
                ItemStack stack = inventory.GetSlot(index);
                // A full stack is skipped, so a merge target always has room for at least one
                // more.
                if (stack.StacksWith(moving) && stack.Count < max)
                {
                    return index;
                }
            }
            // An empty slot is used only when no partial stack in the range takes the stack, even
            // if the empty slot comes earlier.
            for (int index = first; index < end; index++)
            {
                if (inventory.GetSlot(index).IsEmpty)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// A panel's vertical centre on screen, moved so a panel of <paramref name="height"/>
        /// stays between <paramref name="topMargin"/> below the top of the screen and <paramref
        /// name="bottomClearance"/> above its bottom; when it cannot fit, the top wins. A
        /// non-positive screen height leaves the centre alone.
        /// </summary>
        public static float FitPanelCentre(
            float centreY, float height, float screenHeight, float topMargin, float bottomClearance)
        {
            // For example, a screen of 1080 with height 400, top margin 40 and bottom clearance
            // 100 gives a top limit of 300 and a bottom limit of -240. A centre of 350 then moves
            // to 300. The minimum is applied last, so when the limits cross, the top one wins.
            if (screenHeight <= 0f)
            {
                return centreY;
            }
            float half = screenHeight * 0.5f;
            float top = half - topMargin - height * 0.5f;
            float bottom = -half + bottomClearance + height * 0.5f;
            return Math.Min(Math.Max(centreY, bottom), top);
        }
    }
}
