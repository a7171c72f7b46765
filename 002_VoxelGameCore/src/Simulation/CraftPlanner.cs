using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// Works out what finishing N of a recipe costs in raw materials, and
    /// in what order to make what it lacks on the way.
    /// </summary>
    public static class CraftPlanner
    {
        /// <summary>
        /// Makers deep the plan may chain.
        /// </summary>
        public const int MaxDepth = 4;

        /// <summary>
        /// What finishing `count` of the recipe costs, after what the
        /// player already has. <c>null</c> when it can't be planned.
        /// </summary>
        public static List<CraftOrder> Plan(RecipeCatalog recipes,
            MakerId maker, Inventory inventory, Recipe recipe, int count)
        {
            if (recipes == null)
                throw new ArgumentNullException(nameof(recipes));
            if (inventory == null)
                throw new ArgumentNullException(nameof(inventory));
            if (recipe == null || !recipe.IsMadeBy(maker))
                return null;

            // Every non-empty stack of an item counts toward one total, whatever its wear.
            var held = new Dictionary<ItemId, int>();
            for (int slot = 0; slot < inventory.SlotCount; slot++)
            {
                var stack = inventory.GetSlot(slot);
                if (stack.IsEmpty)
                    continue;
                held[stack.Item] = held.TryGetValue(stack.Item, out var had)
                    ? had + stack.Count : stack.Count;
            }

            var orders = new List<CraftOrder>();
            var onTheWay = new HashSet<RecipeId>();

            // have, orders and onTheWay are fresh for each call, so a failed plan leaves nothing
            // behind once null is returned.
            return TryPlan(recipes, maker, held, recipe, count, orders,
                onTheWay, depth: 0) ? orders : null;
        }

        /// <summary>
        /// The largest count up to `limit` that can be planned and that
        /// `fits`, when given, accepts.
        /// </summary>
        public static int MostCrafts(RecipeCatalog recipes, MakerId maker,
            Inventory inventory, Recipe recipe, int limit,
            Func<IReadOnlyList<CraftOrder>, bool> fits = null)
        {
            // The count is capped by what one queued order may hold.
            int low = 0, high = Math.Min(limit, CraftQueue.MaxCount);
            while (low < high)
            {
                // Rounds up so the loop always shrinks: with low 4 and high 5, middle is 5, not 4.
                // The search takes for granted that when n crafts plan and fit, every smaller
                // count does too. The result is 0 when not even one does, or when limit is below
                // 1.
                int middle = (low + high + 1) / 2;
                var plan = Plan(recipes, maker, inventory, recipe, middle);
                if (plan != null && (fits == null || fits(plan)))
                    low = middle;
                else
                    high = middle - 1;
            }
            return low;
        }

        /// <param name="have">
        /// What is on hand for the plan so far: the player's stock, less
        /// what this plan has already decided to use. Mutated as it goes.
        /// </param>
        private static bool TryPlan(RecipeCatalog recipes, MakerId maker,
            Dictionary<ItemId, int> have, Recipe recipe, int count,
            List<CraftOrder> orders, HashSet<RecipeId> onTheWay, int depth)
        {
            // depth is 0 at the requested recipe, so at most four levels of sub-recipes sit below
            // it.
            if (count < 1 || count > CraftQueue.MaxCount || depth > MaxDepth)
                return false;

            // A recipe's own materials can't come from making the recipe
            // again, nor from a recipe of its own chain.
            if (!onTheWay.Add(recipe.Id))
                return false;

            var fromStock = new List<ItemStack>();
            var short_ = new List<ItemStack>();
            var shortfall = new List<ItemStack>();

            bool hasGroupInput = false;

            foreach (var input in recipe.Inputs)
            {
                // needed covers all the crafts at once: 2 each for 3 crafts is 6.
                int needed = input.Count * count;

                if (ItemGroups.IsGroup(input.Item))
                {
                    // A group is never made on the way: its members must
                    // already be on hand.
                    if (HeldOf(have, input.Item) < needed)
                        return false;

                    // Group members are only checked here; they are taken out of have later, in
                    // TakeGroups.
                    hasGroupInput = true;
                    continue;
                }

                int spare = have.TryGetValue(input.Item, out var far) ? far : 0;

                if (spare >= needed)
                {
                    have[input.Item] = spare - needed;
                    fromStock.Add(input);
                }
                else
                {
                    // What is on hand goes toward the need and the rest is made: needing 8 with 3
                    // on hand leaves 0 and a shortfall of 5.
                    have[input.Item] = 0;
                    short_.Add(input);
                    shortfall.Add(new ItemStack(
                        input.Item, needed - spare, wear: 0));
                }
            }

            // Each instance draws its group members separately.
            var amongstThem = hasGroupInput
                ? TakeGroups(have, recipe, count, fromStock)
                : null;

            // Group draws are taken from have before any sub-recipe is planned, so sub-recipes
            // only see what the groups left behind.
            foreach (var missing in shortfall)
            {
                var maker_ = MakerOf(recipes, maker, missing.Item, onTheWay);
                if (maker_ == null)
                    return false;   // Mined, or not made here at all.

                // Whole crafts, rounded up.
                int crafts = (missing.Count + maker_.Output.Count - 1) /
                             maker_.Output.Count;

                // A shortfall of 5 from a recipe making 4 takes 2 crafts, and the 3 spare are not
                // counted back into have. Sub-recipe orders are added before this recipe's own, so
                // orders come out in making order.
                if (!TryPlan(recipes, maker, have, maker_, crafts, orders,
                        onTheWay, depth + 1))
                {
                    return false;
                }
            }

            if (amongstThem == null)
            {
                orders.Add(new CraftOrder(recipe.Id, count, fromStock, short_));
            }
            else
            {
                foreach (var use in amongstThem)
                {
                    orders.Add(new CraftOrder(
                        recipe.Id, use.Key, use.Value, short_));
                }
            }

            // Taken off the chain only on success, so a sibling branch may use the recipe again. A
            // false return leaves have, orders and onTheWay part-changed.
            onTheWay.Remove(recipe.Id);
            return true;
        }

        /// <summary>
        /// What is on hand of everything a group takes, all counted
        /// together.
        /// </summary>
        private static int HeldOf(Dictionary<ItemId, int> have, ItemId group)
        {
            int had = 0;
            foreach (var member in ItemGroups.MembersOf(group))
                had += have.TryGetValue(member, out var far) ? far : 0;

            return had;
        }

        /// <summary>
        /// Splits the group's draws over the instances of the recipe:
        /// each instance takes its group inputs member by member, and
        /// consecutive instances that took the same stacks are merged.
        ///
        /// Mutates `have` to match, one pass per instance.
        /// </summary>
        private static List<KeyValuePair<int, List<ItemStack>>> TakeGroups(
            Dictionary<ItemId, int> have, Recipe recipe, int count,
            List<ItemStack> now)
        {
            // Example: 3 instances needing 2 of a group, with member A at 5 and member B at 4,
            // draw A2, A2, then A1 B1, giving uses (2, [A2]) and (1, [A1, B1]).
            var uses = new List<KeyValuePair<int, List<ItemStack>>>();

            for (int pass = 0; pass < count; pass++)
            {
                var drew = new List<ItemStack>();

                foreach (var input in recipe.Inputs)
                {
                    if (!ItemGroups.IsGroup(input.Item))
                    {
                        // A plain input is listed only when it came from stock; short inputs go
                        // into the order's TakesLater instead.
                        if (now.Contains(input))
                            drew.Add(input);
                        continue;
                    }

                    int left = input.Count;

                    // Members are drawn in the group's listed order, each until it runs out.
                    foreach (var member in ItemGroups.MembersOf(input.Item))
                    {
                        int spare = have.TryGetValue(member, out var far)
                            ? far : 0;
                        int grabbed = Math.Min(left, spare);
                        if (grabbed <= 0)
                            continue;

                        have[member] = spare - grabbed;
                        drew.Add(new ItemStack(member, grabbed, wear: 0));

                        if ((left -= grabbed) <= 0)
                            break;
                    }
                }

                // Instances that took the same stacks are one use between
                // them.
                int last = uses.Count - 1;
                if (last >= 0 && SameStacks(uses[last].Value, drew))
                {
                    uses[last] = new KeyValuePair<int, List<ItemStack>>(
                        uses[last].Key + 1, uses[last].Value);
                }
                else
                {
                    uses.Add(new KeyValuePair<int, List<ItemStack>>(1, drew));
                }
            }

            return uses;
        }

        /// <summary>
        /// Order matters: the same stacks in another order count as different.
        /// </summary>
        private static bool SameStacks(List<ItemStack> left, List<ItemStack> right)
        {
            if (left.Count != right.Count)
                return false;

            for (int slot = 0; slot < left.Count; slot++)
            {
                if (!left[slot].Equals(right[slot]))
                    return false;
            }

            return true;
        }

        private static Recipe MakerOf(RecipeCatalog recipes, MakerId maker,
            ItemId item, HashSet<RecipeId> onTheWay)
        {
            // The first recipe in catalog order that makes the item wins; recipes already on the
            // chain are passed over.
            foreach (var candidate in recipes.Recipes)
            {
                if (candidate.Output.Item == item &&
                    candidate.IsMadeBy(maker) &&
                    !onTheWay.Contains(candidate.Id))
                {
                    return candidate;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// One queued instruction: this recipe, this many times.
    ///
    /// Immutable, and the queue holds them exactly as they were queued.
    /// </summary>
    public readonly struct CraftOrder : IEquatable<CraftOrder>
    {
        /// <summary>
        /// Null in default(CraftOrder); the properties fall back to None then.
        /// </summary>
        private readonly ItemStack[] _ingredients;
        private readonly ItemStack[] _takesLater;

        public CraftOrder(RecipeId recipe, int count,
            IReadOnlyList<ItemStack> ingredients,
            IReadOnlyList<ItemStack> takesLater = null)
        {
            Recipe = recipe;
            Count = count;
            // Copied so later changes to the caller's lists don't reach the order; null or empty
            // lists share None.
            _ingredients = Copy(ingredients);
            _takesLater = Copy(takesLater);
        }

        private static ItemStack[] Copy(IReadOnlyList<ItemStack> stacks)
        {
            if (stacks == null || stacks.Count == 0)
            {
                return None;
            }

            var copy = new ItemStack[stacks.Count];
            for (int slot = 0; slot < copy.Length; slot++)
            {
                copy[slot] = stacks[slot];
            }

            return copy;
        }

        /// <summary>
        /// A recipe's inputs as an order, each group named by its first
        /// member.
        /// </summary>
        public static CraftOrder Of(Recipe recipe, int count)
        {
            if (recipe == null)
                throw new ArgumentNullException(nameof(recipe));

            // TakesLater is left empty.
            var inputs = new ItemStack[recipe.Inputs.Count];
            for (int slot = 0; slot < inputs.Length; slot++)
            {
                var input = recipe.Inputs[slot];
                inputs[slot] = new ItemStack(
                    ItemGroups.MembersOf(input.Item)[0], input.Count, 0);
            }

            return new CraftOrder(recipe.Id, count, inputs, takesLater: null);
        }

        public RecipeId Recipe { get; }

        public int Count { get; }

        /// <summary>
        /// What each craft takes at the moment of crafting.
        /// </summary>
        public IReadOnlyList<ItemStack> Ingredients => _ingredients ?? None;

        /// <summary>
        /// The inputs this order was short of when planned, to be made
        /// further up the queue.
        /// </summary>
        public IReadOnlyList<ItemStack> TakesLater => _takesLater ?? None;

        public CraftOrder WithCount(int count)
        {
            return new CraftOrder(
                Recipe, count, Ingredients, TakesLater);
        }

        /// <summary>
        /// Whether this takes the same stacks, count aside.
        /// </summary>
        public bool TakesTheSameAs(CraftOrder other)
        {
            // Count is left out, so orders that differ only in count can be merged.
            return SameStacks(Ingredients, other.Ingredients)
                && SameStacks(TakesLater, other.TakesLater);
        }

        private static bool SameStacks(
            IReadOnlyList<ItemStack> left, IReadOnlyList<ItemStack> right)
        {
            if (left.Count != right.Count)
                return false;

            for (int slot = 0; slot < left.Count; slot++)
            {
                if (!left[slot].Equals(right[slot]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Equal orders share Recipe and Count, which is all GetHashCode uses.
        /// </summary>
        public bool Equals(CraftOrder other) => Recipe == other.Recipe
            && Count == other.Count
            && TakesTheSameAs(other);

        public override bool Equals(object obj) =>
            obj is CraftOrder other && Equals(other);

        public override int GetHashCode() => (int)Recipe * 397 ^ Count;

        public override string ToString() =>
            $"{Recipe} x{Count} ({string.Join(", ", Ingredients)} each" +
            (TakesLater.Count > 0 ? ", later " + string.Join(", ", TakesLater) : "") + ")";

        private static readonly ItemStack[] None = new ItemStack[0];
    }
}
