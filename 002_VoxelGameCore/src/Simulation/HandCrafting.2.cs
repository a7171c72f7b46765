using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;

namespace VoxelGame.Core.Simulation {
	// Crafting with the hands: queuing recipes, cancelling orders, advancing them tick
	// by tick. Held by the simulation.
	internal sealed class HandCrafting {

		private readonly GameSimulation _simulation;

		public HandCrafting(GameSimulation simulation) {
			_simulation = simulation;
		}

		private RecipeCatalog Recipes {
			get { return _simulation.Content.Recipes; }
		}

		public bool TryCraft(PlayerEntity player, CraftCommand command) {
			if (!Recipes.TryGet(command.Recipe, out Recipe recipe) || !recipe.IsMadeBy(MakerId.Hand)) {
				return false;
			}

			// Materials are taken when ordered. The count is cut to the most crafts the
			// inventory and the queue allow.
			CraftQueue queue = player.CraftQueue;
			int times = CraftPlanner.MostCrafts(
				Recipes, MakerId.Hand, player.Inventory, recipe, command.Count, queue.Fits);
			List<CraftOrder> order = times > 0
				? CraftPlanner.Plan(Recipes, MakerId.Hand, player.Inventory, recipe, times)
				: null;
			if (order == null) {
				return false;
			}

			foreach (CraftOrder slice in order) {
				foreach (ItemStack material in slice.Ingredients) {
					// Each slice takes its per-craft ingredients times its own count.
					player.Inventory.RemoveItems(material.Item, material.Count * slice.Count);
				}
				queue.AddWhole(slice);
			}
			return true;
		}

		// Cancels part of an order: the materials of what is removed go back.
		public bool TryCancel(PlayerEntity player, CancelCraftCommand command) {
			System.Collections.Generic.IReadOnlyList<CraftOrder> orders = player.CraftQueue.Orders;
			if (command.Order >= orders.Count) {
				return false;
			}

			// Taken before Remove, which may drop it from the list, because the refund needs its
			// ingredients.
			CraftOrder order = orders[command.Order];
			int removed = player.CraftQueue.Remove(command.Order, command.Count);
			if (removed <= 0) {
				return false;
			}
			Refund(player, order, removed);
			return true;
		}

		// Called by the simulation each tick.
		public void Advance(PlayerEntity player) {
			CraftQueue queue = player.CraftQueue;
			bool instant = player.Abilities.InstantCraft;
			while (!queue.IsEmpty) {
				if (!Recipes.TryGet(queue.Orders[0].Recipe, out Recipe recipe)) {
					// A recipe the content no longer knows is refunded.
					CraftOrder dropped = queue.Orders[0];
					queue.Remove(0, dropped.Count);
					Refund(player, dropped, dropped.Count);
					continue;
				}

				// Progress counts up before the test: with Ticks 20, calls 1 to 19 return and the
				// 20th completes. Instant crafting leaves ProgressTicks untouched.
				if (!instant && ++queue.ProgressTicks < recipe.Ticks) {
					return;
				}

				CraftOrder order = queue.Orders[0];
				if (!TakeLater(player, order)) {
					// The materials taken at completion are gone: the order is dropped
					// and its ingredients refunded.
					queue.Remove(0, order.Count);
					Refund(player, order, order.Count);
					if (!instant) {
						return;
					}
					continue;
				}

				Give(player, recipe.Output);

				// Without instant crafting, one call completes at most one item.
				queue.CompleteOne();
				if (!instant) {
					return;
				}
			}
		}

		public void CancelAll(PlayerEntity player, bool refund) {
			CraftQueue queue = player.CraftQueue;
			if (queue.IsEmpty) {
				return;
			}

			if (refund) {
				foreach (CraftOrder order in queue.GetSnapshot()) {
					Refund(player, order, order.Count);
				}
			}
			queue.Clear();
		}

		// Loading: orders for hand recipes this content still knows are queued as far as
		// they fit; the rest is refunded.
		public void Restore(PlayerEntity player, IReadOnlyList<CraftOrder> orders, int progressTicks) {
			CraftQueue queue = player.CraftQueue;
			queue.Clear();
			foreach (CraftOrder order in orders) {
				if (order.Count <= 0) {
					continue;
				}

				bool known = Recipes.TryGet(order.Recipe, out Recipe recipe);
				// An order saved without any materials is rebuilt from the recipe, so its refund
				// has ingredients.
				CraftOrder sanitized = order.Ingredients.Count == 0 && order.TakesLater.Count == 0 && known
					? CraftOrder.Of(recipe, order.Count)
					: order;
				// Add returns how many crafts it accepted. Unknown or non-hand recipes accept none
				// and are refunded whole.
				int added = known && recipe.IsMadeBy(MakerId.Hand) ? queue.Add(sanitized) : 0;

				if (added < sanitized.Count) {
					Refund(player, sanitized, sanitized.Count - added);
				}
			}
			if (!queue.IsEmpty && Recipes.TryGet(queue.Orders[0].Recipe, out Recipe first)) {
				// Clamped to 0..Ticks-1, so the next Advance may complete it: with Ticks 20, a
				// saved 35 becomes 19.
				queue.ProgressTicks = Math.Max(0, Math.Min(progressTicks, first.Ticks - 1));
			}
		}

		// The materials taken when the item is made: all of them, or none when any
		// is short.
		private static bool TakeLater(PlayerEntity player, CraftOrder order) {
			// Everything is checked before anything is removed, so on failure nothing was taken
			// and only the ingredients need refunding.
			foreach (ItemStack extra in order.TakesLater) {
				if (player.Inventory.CountOf(extra.Item) < extra.Count) {
					return false;
				}
			}

			foreach (ItemStack extra in order.TakesLater) {
				player.Inventory.RemoveItems(extra.Item, extra.Count);
			}
			return true;
		}

		private void Refund(PlayerEntity player, CraftOrder order, int times) {
			foreach (ItemStack material in order.Ingredients) {
				Give(player, new ItemStack(material.Item, material.Count * times, 0));
			}
		}

		// What the inventory refuses is spawned beside the player, a stack at a time.
		private void Give(PlayerEntity player, ItemStack stack) {
			// Add returns how many items it accepted.
			int refused = stack.Count - player.Inventory.Add(stack);

			GameRules rules = _simulation.Rules;
			Vector3 origin = player.State.Position + new Vector3(0f, 0.25f, 0f);
			int maximum = _simulation.MaxStackOf(stack.Item);
			while (refused > 0) {
				// No spawned stack exceeds the item's maximum: 70 refused with a maximum of 64
				// spawns a stack of 64 and one of 6.
				int part = Math.Min(refused, maximum);
				_simulation.SpawnItem(stack.WithCount(part), origin,
					new Vector3(0f, rules.MinedItemPopSpeed, 0f),
					rules.ThrownItemPickupDelayTicks, 0);
				refused -= part;
			}
		}
	}
}
