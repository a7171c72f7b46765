/*
 * Runs the player's hand crafting. TryCraft plans orders and takes their ingredients at once.
 * Advance, called once per tick, counts progress and delivers each finished craft. TryCancel,
 * CancelAll and Restore put items back through Refund. Items that do not fit the inventory are
 * dropped at the player as piles no larger than a stack. Recipes come from the simulation's
 * current content, so an order whose recipe has disappeared is refunded when it reaches the front
 * of the queue.
 */
using System;
using VoxelGame.Core.Items;

namespace VoxelGame.Core.Simulation
{
    internal sealed class HandCrafting
    {
        private readonly GameSimulation _simulation;

        public HandCrafting(GameSimulation simulation) => _simulation = simulation;

        private RecipeCatalog Recipes => _simulation.Content.Recipes;

        public bool TryCraft(PlayerEntity player, CraftCommand command)
        {
            if (!Recipes.TryGet(command.Recipe, out Recipe recipe) || !recipe.IsMadeBy(MakerId.Hand))
            {
                return false;
            }

            CraftQueue queue = player.CraftQueue;
            // The requested count is cut down to what the inventory can pay for and what the queue
            // can hold. Planning is skipped when nothing fits.
            int count = CraftPlanner.MostCrafts(Recipes, MakerId.Hand, player.Inventory, recipe, command.Count, queue.Fits);
            System.Collections.Generic.List<CraftOrder>? orders = count > 0 ? CraftPlanner.Plan(Recipes, MakerId.Hand, player.Inventory, recipe, count) : null;
            if (orders == null)
            {
                return false;
            }

            foreach (CraftOrder order in orders)
            {
                foreach (ItemStack ingredient in order.Ingredients)
                {
                    // Ingredients are paid up front for the whole order count. Only the TakesLater
                    // items wait until a craft completes.
                    player.Inventory.RemoveItems(ingredient.Item, ingredient.Count * order.Count);
                }
                queue.AddWhole(order);
            }
            return true;
        }

        public bool TryCancel(PlayerEntity player, CancelCraftCommand command)
        {
            System.Collections.Generic.IReadOnlyList<CraftOrder> orders = player.CraftQueue.Orders;
            if (command.Order >= orders.Count)
            {
                return false;
            }

            // The order is read before Remove, because removal may take it out of the list.
            CraftOrder order = orders[command.Order];
            int cancelled = player.CraftQueue.Remove(command.Order, command.Count);
            if (cancelled <= 0)
            {
                return false;
            }

            Refund(player, order, cancelled);
            return true;
        }

        public void Advance(PlayerEntity player)
        {
            CraftQueue queue = player.CraftQueue;
            bool instant = player.Abilities.InstantCraft;
            while (!queue.IsEmpty)
            {
                if (!Recipes.TryGet(queue.Orders[0].Recipe, out Recipe recipe))
                {
                    CraftOrder lost = queue.Orders[0];
                    queue.Remove(0, lost.Count);
                    Refund(player, lost, lost.Count);
                    continue;
                }

                // Each call advances the first order by one tick. With Ticks = 3, the first two
                // calls only count and the third completes one craft. Instant crafting skips the
                // counting and drains the whole queue in a single call.
                if (!instant && ++queue.ProgressTicks < recipe.Ticks)
                {
                    return;
                }

                CraftOrder order = queue.Orders[0];
                // If the items taken at completion are missing, the whole order is cancelled and
                // refunded rather than retried.
                if (!TakeLater(player, order))
                {
                    queue.Remove(0, order.Count);
                    Refund(player, order, order.Count);
                    if (instant)
                    {
                        continue;
                    }
                    return;
                }

                Give(player, recipe.Output);
                queue.CompleteOne();
                if (!instant)
                {
                    return;
                }
            }
        }

        public void CancelAll(PlayerEntity player, bool refund)
        {
            CraftQueue queue = player.CraftQueue;
            if (queue.IsEmpty)
            {
                return;
            }
            if (refund)
            {
                // Refunds from a snapshot, because the queue is cleared right after.
                foreach (CraftOrder order in queue.GetSnapshot())
                {
                    Refund(player, order, order.Count);
                }
            }
            queue.Clear();
        }

        /// <summary>For after a save load: orders that can't be queued get their ingredients back.</summary>
        public void Restore(PlayerEntity player, System.Collections.Generic.IReadOnlyList<CraftOrder> orders, int progressTicks)
        {
            CraftQueue queue = player.CraftQueue;
            queue.Clear();
            foreach (CraftOrder order in orders)
            {
                if (order.Count <= 0)
                {
                    continue;
                }
                // The queue may accept only part of an order. The rest, and whole orders whose
                // recipe is unknown or not made by hand, are refunded.
                int accepted = Recipes.TryGet(order.Recipe, out Recipe recipe) && recipe.IsMadeBy(MakerId.Hand) ? queue.Add(order) : 0;
                if (accepted < order.Count)
                {
                    Refund(player, order, order.Count - accepted);
                }
            }
            if (!queue.IsEmpty && Recipes.TryGet(queue.Orders[0].Recipe, out Recipe first))
            {
                // Saved progress is clamped to 0 through Ticks − 1. For example, Ticks = 10 and a
                // saved 15 give 9, so the next tick completes the craft.
                queue.ProgressTicks = Math.Max(0, Math.Min(progressTicks, first.Ticks - 1));
            }
        }

        private static bool TakeLater(PlayerEntity player, CraftOrder order)
        {
            // Every stack is checked before anything is removed, so a failed check takes nothing.
            foreach (ItemStack stack in order.TakesLater)
            {
                if (player.Inventory.CountOf(stack.Item) < stack.Count)
                {
                    return false;
                }
            }
            foreach (ItemStack stack in order.TakesLater)
            {
                player.Inventory.RemoveItems(stack.Item, stack.Count);
            }
            return true;
        }

        /// <summary>Back to the inventory, else dropped where the player stands.</summary>
        private void Refund(PlayerEntity player, CraftOrder order, int times)
        {
            foreach (ItemStack ingredient in order.Ingredients)
            {
                Give(player, new ItemStack(ingredient.Item, ingredient.Count * times));
            }
        }

        private void Give(PlayerEntity player, ItemStack stack)
        {
            // Inventory.Add returns how many it accepted. The overflow is split into piles; for
            // example, 150 left with a stack size of 64 becomes 64, 64 and 22.
            int left = stack.Count - player.Inventory.Add(stack);
            GameRules rules = _simulation.Rules;
            // The piles start a quarter block above the player's position and pop straight up.
            System.Numerics.Vector3 origin = player.State.Position + new System.Numerics.Vector3(0f, 0.25f, 0f);
            int maxStack = _simulation.MaxStackOf(stack.Item);
            while (left > 0)
            {
                int pile = Math.Min(left, maxStack);
                _simulation.SpawnItem(stack.WithCount(pile), origin, new System.Numerics.Vector3(0f, rules.MinedItemPopSpeed, 0f), rules.ThrownItemPickupDelayTicks, 0, 0);
                left -= pile;
            }
        }
    }
}
