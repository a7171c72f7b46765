using System;
using System.Collections.Generic;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// Ordered crafting for the player: the queue works through its
    /// orders over ticks.
    ///
    /// Bounded in how many orders there are, and how many of anything
    /// one order holds.
    /// </summary>
    public sealed class CraftQueue
    {
        public const int MaxOrders = 10;
        public const int MaxCount = 999;

        private readonly List<CraftOrder> _orders = new List<CraftOrder>();

        public event Action Changed;

        /// <summary>
        /// A live view that changes as the queue does.
        /// </summary>
        public IReadOnlyList<CraftOrder> Orders => _orders;

        /// <summary>
        /// How far through the first order the work in it is.
        /// </summary>
        public int ProgressTicks { get; internal set; }

        public bool IsEmpty => _orders.Count == 0;

        /// <summary>
        /// Whether the queue would take `plan` now: a first order that
        /// tops up the last queued one takes no new place.
        /// </summary>
        public bool Fits(IReadOnlyList<CraftOrder> plan)
        {
            if (plan == null)
                throw new ArgumentNullException(nameof(plan));

            int orders = plan.Count;
            // Only the plan's first order can merge, and only while the sum stays within MaxCount:
            // 9 orders queued plus a 2-order plan whose first order tops up makes 10, and fits.
            if (plan.Count > 0 && TopsUpLast(plan[0]) &&
                _orders[_orders.Count - 1].Count + plan[0].Count <= MaxCount)
            {
                orders--;
            }
            return _orders.Count + orders <= MaxOrders;
        }

        /// <summary>
        /// A copy for anything reading it from outside the queue.
        /// </summary>
        public CraftOrder[] GetSnapshot() => _orders.ToArray();

        /// <summary>
        /// Queues as many of the order's crafts as fit, and returns how
        /// many that was.
        /// </summary>
        internal int Add(CraftOrder order)
        {
            // Partial: with 995 in a matching last order, adding 10 places 4, and the other 6 are
            // not queued as a new order.
            int placed = Math.Min(order.Count, Room(order));
            if (placed <= 0)
                return 0;

            if (TopsUpLast(order))
                _orders[_orders.Count - 1] = _orders[_orders.Count - 1]
                    .WithCount(_orders[_orders.Count - 1].Count + placed);
            else
                _orders.Add(order.WithCount(placed));

            // Raised after the change, once per call.
            Changed?.Invoke();
            return placed;
        }

        /// <summary>
        /// Returns whether the order itself could be kept.
        /// </summary>
        internal bool AddWhole(CraftOrder order)
        {
            if (order.Count < 1 || order.Count > MaxCount)
                return false;

            // An order that would push the last one past MaxCount is queued as a new order
            // instead, if there is a free place.
            if (TopsUpLast(order) &&
                _orders[_orders.Count - 1].Count + order.Count <= MaxCount)
            {
                _orders[_orders.Count - 1] = _orders[_orders.Count - 1]
                    .WithCount(_orders[_orders.Count - 1].Count + order.Count);
            }
            else if (_orders.Count >= MaxOrders)
            {
                return false;
            }
            else
            {
                _orders.Add(order);
            }

            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// How many were taken off the queue.
        /// </summary>
        internal int Remove(int orderIndex, int count)
        {
            if (orderIndex < 0 || orderIndex >= _orders.Count || count <= 0)
                return 0;

            var order = _orders[orderIndex];
            int removed = Math.Min(count, order.Count);

            if (removed == order.Count)
            {
                _orders.RemoveAt(orderIndex);

                // Progress belongs to the head order, so it resets only when the head goes; a
                // partial removal keeps it.
                if (orderIndex == 0)
                    ProgressTicks = 0;
            }
            else
            {
                _orders[orderIndex] = order.WithCount(order.Count - removed);
            }

            Changed?.Invoke();
            return removed;
        }

        /// <summary>
        /// Called as one craft of the head order finishes.
        /// </summary>
        internal void CompleteOne()
        {
            if (_orders.Count == 0)
                return;

            Remove(0, 1);
            // Progress restarts for the next craft even when the head order still has more to
            // make.
            ProgressTicks = 0;
        }

        internal void Clear()
        {
            bool hadOrders = _orders.Count > 0;

            _orders.Clear();
            ProgressTicks = 0;

            // Changed fires only when something was removed.
            if (hadOrders)
                Changed?.Invoke();
        }

        private int Room(CraftOrder order)
        {
            // When the order can merge, room is only what the last order has left, even if a new
            // place is free.
            if (TopsUpLast(order))
                return MaxCount - _orders[_orders.Count - 1].Count;

            return _orders.Count < MaxOrders ? MaxCount : 0;
        }

        /// <summary>
        /// Only into a matching order given the same stacks.
        /// </summary>
        private bool TopsUpLast(CraftOrder order)
        {
            return _orders.Count > 0 &&
                   _orders[_orders.Count - 1].Recipe == order.Recipe &&
                   _orders[_orders.Count - 1].TakesTheSameAs(order);
        }
    }
}
