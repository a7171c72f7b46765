/*
 * Keeps the items lying in the world. DroppedItems stores each DroppedItem under an id counted up
 * from 1 and caps how many exist when a new one spawns. Each Step ages every item, moves it with
 * ItemPhysics, then despawns it or hands it to a nearby player, and now and then merges resting
 * stacks. Every change is reported by adding events to the list it shares with the simulation.
 * Items found gone during a step are gathered in a reused list and only taken out of the
 * dictionary at the end.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// An item on the ground. The simulation owns and moves it.
    /// </summary>
    public sealed class DroppedItem
    {
        internal DroppedItem(
            int id,
            ItemStack stack,
            Vector3 position,
            Vector3 velocity,
            int pickupDelayTicks,
            int ageTicks)
        {
            Id = id;
            Stack = stack;
            Position = position;
            Velocity = velocity;
            PickupDelayTicks = pickupDelayTicks;
            AgeTicks = ageTicks;
        }

        public int Id { get; }
        public ItemStack Stack { get; internal set; }
        public Vector3 Position { get; internal set; }
        public Vector3 Velocity { get; internal set; }
        public int PickupDelayTicks { get; internal set; }
        public int AgeTicks { get; internal set; }
    }

    internal sealed class DroppedItems
    {
        readonly GameSimulation _simulation;
        readonly List<IGameEvent> _events;
        readonly Dictionary<int, DroppedItem> _items = new();
        /// <summary>
        /// Items that leave during the current Step; cleared at its start and emptied into removals
        /// at its end.
        /// </summary>
        readonly List<DroppedItem> _removed = new();
        /// <summary>
        /// Scratch list for MergeLying, reused so merging allocates nothing per tick.
        /// </summary>
        readonly List<DroppedItem> _lying = new();
        /// <summary>
        /// Ids start at 1, so 0 is free to mean no player or no target in the events.
        /// </summary>
        int _nextId = 1;

        public DroppedItems(GameSimulation simulation, List<IGameEvent> events)
        {
            _simulation = simulation;
            _events = events;
        }

        GameRules Rules => _simulation.Rules;

        public IReadOnlyCollection<DroppedItem> All => _items.Values;

        public bool TryGet(int itemId, out DroppedItem item) => _items.TryGetValue(itemId, out item);

        /// <summary>
        /// Pops a stack out of a block's cell: from just below its centre, thrown up at the mined
        /// item speed, as a mined block drops.
        /// </summary>
        public static void PopFrom(GameSimulation simulation, BlockPos position, ItemStack stack)
        {
            // The centre of the cell, lowered by an eighth of a block: cell (2, 10, -3) gives
            // (2.5, 10.375, -2.5).
            var from = new Vector3(position.X + 0.5f, position.Y + 0.5f - (1f / 8f), position.Z + 0.5f);
            simulation.SpawnItem(stack, from, new Vector3(0f, simulation.Rules.MinedItemPopSpeed, 0f),
                simulation.Rules.MinedItemPickupDelayTicks);
        }

        public DroppedItem Spawn(ItemStack stack, Vector3 position, Vector3 velocity, int pickupDelayTicks, int ageTicks, int thrower = 0)
        {
            if (stack.IsEmpty)
            {
                // An empty stack spawns nothing, so callers must allow for null.
                return null;
            }

            if (!GameSimulation.IsFinite(position))
            {
                throw new ArgumentOutOfRangeException(nameof(position), "The position must be finite.");
            }

            // The cap is enforced on arrival: one more item removes the oldest
            // one.
            while (_items.Count >= Math.Max(1, Rules.MaxDroppedItems))
            {
                // Max(1, ...) keeps the cap at least one, so this only runs while an item exists
                // and each pass removes one. With a cap of 3 and 3 items, the oldest goes before
                // the new one is added.
                DespawnOldest();
            }

            // A stack above the item's largest stack is cut down: 80 of an item that stacks to 64
            // spawns as 64.
            stack = stack.WithCount(Math.Min(stack.Count, _simulation.MaxStackOf(stack.Item)));
            var item = new DroppedItem(
                _nextId++,
                stack,
                position,
                velocity,
                Math.Max(0, pickupDelayTicks),
                Math.Max(0, ageTicks));
            _items.Add(item.Id, item);
            _events.Add(new ItemSpawnedEvent(item.Id, item.Stack, item.Position, thrower));
            return item;
        }

        public void Step()
        {
            _removed.Clear();

            foreach (var item in _items.Values)
            {
                item.AgeTicks++;
                if (item.PickupDelayTicks > 0)
                {
                    item.PickupDelayTicks--;
                }

                Vector3 position = item.Position;
                Vector3 velocity = item.Velocity;
                ItemPhysics.Step(ref position, ref velocity, 0.02f, _simulation.World.Queries.Collision);
                // Compared before the new position is stored, so only real movement sends an
                // update.
                bool moved = position != item.Position;
                item.Position = position;
                item.Velocity = velocity;

                // The stack is emptied and the event names no collector. The continue skips pickup
                // for an item that is already gone.
                if (item.AgeTicks >= Rules.ItemDespawnTicks || position.Y < _simulation.RespawnY)
                {
                    item.Stack = ItemStack.Empty;
                    _removed.Add(item);
                    _events.Add(new ItemRemovedEvent(item.Id, 0));
                    continue;
                }

                // Pickup is tried only once the delay has counted down to 0.
                int collector = item.PickupDelayTicks == 0 ? TryPickUp(item) : 0;
                if (item.Stack.IsEmpty)
                {
                    // A fully taken stack has had its removal event sent by TryPickUp, so only its
                    // removal is queued here.
                    _removed.Add(item);
                }
                else if (moved || collector != 0)
                {
                    _events.Add(new ItemUpdatedEvent(item.Id, item.Stack, item.Position, collector));
                }
            }

            // An interval of 1 or less merges every tick. An interval of 20 merges on ticks 0, 20,
            // 40 and so on.
            if (Rules.ItemMergeIntervalTicks <= 1
                || _simulation.CurrentTick % Rules.ItemMergeIntervalTicks == 0)
            {
                MergeLying();
            }

            // Removal waits until here because changing the dictionary while enumerating it
            // throws.
            foreach (var item in _removed)
            {
                _items.Remove(item.Id);
            }
        }

        void MergeLying()
        {
            // Moving stacks are left alone: only stacks at rest are merged.
            _lying.Clear();
            foreach (var item in _items.Values)
            {
                if (!item.Stack.IsEmpty && item.Velocity == Vector3.Zero)
                {
                    _lying.Add(item);
                }
            }

            // Squared, to compare with DistanceSquared without a square root: a range of 1.5
            // compares against 2.25.
            float range = Rules.ItemMergeRange * Rules.ItemMergeRange;
            for (int i = 0; i < _lying.Count; i++)
            {
                DroppedItem target = _lying[i];
                // The loop stops once target has been emptied into a later stack.
                for (int j = i + 1; j < _lying.Count && !target.Stack.IsEmpty; j++)
                {
                    DroppedItem source = _lying[j];
                    if (!source.Stack.StacksWith(target.Stack)
                        || target.Stack.Count + source.Stack.Count > _simulation.MaxStackOf(target.Stack.Item)
                        || Vector3.DistanceSquared(target.Position, source.Position) > range)
                    {
                        continue;
                    }

                    // The larger stack absorbs the smaller, and on equal counts the lower id wins.
                    // Target id 5 with 3 and source id 7 with 10 sends 5 into 7. Two stacks of 4
                    // with ids 5 and 7 keep 5.
                    bool inflate = source.Stack.Count > target.Stack.Count
                        || (source.Stack.Count == target.Stack.Count && source.Id < target.Id);
                    Merge(inflate ? source : target, inflate ? target : source);
                }
            }
        }

        void Merge(DroppedItem target, DroppedItem source)
        {
            // The merged stack keeps the younger age and the longer pickup
            // delay of the two.
            target.Stack = target.Stack.WithCount(target.Stack.Count + source.Stack.Count);
            target.AgeTicks = Math.Min(target.AgeTicks, source.AgeTicks);
            target.PickupDelayTicks = Math.Max(target.PickupDelayTicks, source.PickupDelayTicks);
            source.Stack = ItemStack.Empty;
            _removed.Add(source);
            // Removal names the stack it went into, then the target reports its new count.
            _events.Add(new ItemRemovedEvent(source.Id, 0, target.Id));
            _events.Add(new ItemUpdatedEvent(target.Id, target.Stack, target.Position));
        }

        void DespawnOldest()
        {
            DroppedItem oldest = null;
            foreach (var item in _items.Values)
            {
                // Strict > keeps the first item met on equal ages.
                if (oldest == null || item.AgeTicks > oldest.AgeTicks)
                {
                    oldest = item;
                }
            }

            // Removed at once, not through the removed list, so the count drops for Spawn's loop.
            _items.Remove(oldest.Id);
            _events.Add(new ItemRemovedEvent(oldest.Id, 0));
        }

        /// <summary>Moves the stack into a player's inventory and returns the
        /// collector's id, or 0 when no one took any of it.</summary>
        int TryPickUp(DroppedItem item)
        {
            Aabb box = ItemPhysics.GetBounds(item.Position);
            var reach = new Vector3(Rules.ItemPickupRange);
            foreach (var player in _simulation.Players)
            {
                Aabb body = PlayerMovement.GetBounds(player.State.Position, _simulation.Movement);
                // The player's box grows by ItemPickupRange on every side. A range of 1 makes it 2
                // wider on each axis.
                Aabb expanded = new(body.Min - reach, body.Max + reach);
                if (!expanded.Intersects(box))
                {
                    continue;
                }

                // Inventory.Add returns how many it took, which may be part of the stack.
                int moved = player.Inventory.Add(item.Stack);
                if (moved == 0)
                {
                    continue;
                }

                item.Stack = item.Stack.WithCount(item.Stack.Count - moved);
                if (item.Stack.IsEmpty)
                {
                    _events.Add(new ItemRemovedEvent(item.Id, player.Id));
                }

                // The first player in order that takes any of the stack is the collector, even on
                // a partial take. Later players get nothing this tick.
                return player.Id;
            }

            return 0;
        }
    }
}
