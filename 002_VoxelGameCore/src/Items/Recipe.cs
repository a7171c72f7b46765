using System;
using System.Collections.Generic;

namespace VoxelGame.Core.Items
{
    /// <summary>
    /// What goes in one of these, what comes out, where it has to be made and
    /// how long it takes.
    /// </summary>
    public sealed class Recipe
    {
        /// <summary>
        /// The most inputs a recipe may list, and the most kinds of item it
        /// may take with its groups counted.
        /// </summary>
        public const int MaxInputs = 8;

        /// <summary>
        /// The most of one item a recipe may take.
        /// </summary>
        public const int MaxInputCount = 1000;

        /// <summary>
        /// One maker, one output and no water. It passes everything to the full constructor, which
        /// does all the checks.
        /// </summary>
        public Recipe(RecipeId id, RecipeCategory category, MakerId maker,
            IReadOnlyList<ItemStack> inputs, ItemStack output, int ticks)
            : this(id, category, new[] { maker }, inputs, new[] { output }, ticks, 0)
        {
        }

        /// <summary>
        /// A recipe a machine makes with water, in multiples of five litres.
        /// </summary>
        public Recipe(RecipeId id, RecipeCategory category, MakerId maker,
            IReadOnlyList<ItemStack> inputs, IReadOnlyList<ItemStack> outputs, int ticks, int waterLiters)
            : this(id, category, new[] { maker }, inputs, outputs, ticks, waterLiters)
        {
        }

        public Recipe(RecipeId id, RecipeCategory category, MakerId maker,
            IReadOnlyList<ItemStack> inputs, IReadOnlyList<ItemStack> outputs, int ticks)
            : this(id, category, new[] { maker }, inputs, outputs, ticks, 0)
        {
        }

        /// <summary>
        /// Checks every rule and throws ArgumentException on the first one broken, so any Recipe
        /// that exists has passed them all.
        /// </summary>
        public Recipe(RecipeId id, RecipeCategory category, IReadOnlyList<MakerId> makers,
            IReadOnlyList<ItemStack> inputs, IReadOnlyList<ItemStack> outputs, int ticks, int waterLiters)
        {
            if (id == RecipeId.None) throw new ArgumentException("None is not a recipe.", nameof(id));

            if (makers == null || makers.Count == 0)
                throw new ArgumentException($"Nothing makes recipe {id}.", nameof(makers));

            // seen catches duplicate makers and also answers, below, whether Hand is among them.
            var seen = new HashSet<MakerId>();
            foreach (var maker in makers)
            {
                if (maker == MakerId.None || !seen.Add(maker))
                    throw new ArgumentException($"Recipe {id} lists no maker or {maker} twice.", nameof(makers));
            }

            // Whether the recipe can be made by hand.
            var by_hand = seen.Contains(MakerId.Hand);

            // Zero means no water. Example: 15 is accepted, but 12 and -5 are not.
            if (waterLiters < 0 || waterLiters % 5 != 0)
                throw new ArgumentException(
                    $"Recipe {id} takes {waterLiters} l, not a multiple of 5 l.",
                    nameof(waterLiters));

            if (waterLiters > 0 && by_hand)
                throw new ArgumentException($"Recipe {id} takes water and is made by hand; only machines hold water.", nameof(waterLiters));

            if (inputs == null || inputs.Count == 0) throw new ArgumentException($"Recipe {id} takes nothing.", nameof(inputs));
            if (inputs.Count > MaxInputs) throw new ArgumentException($"Recipe {id} takes more than {MaxInputs} items.", nameof(inputs));

            // Tracks every member across all inputs, so Stone beside AnyStone, or AnyStone listed
            // twice, throws.
            var taken = new HashSet<ItemId>();
            var kinds = 0;
            foreach (var input in inputs)
            {
                if (input.IsEmpty) throw new ArgumentException($"Recipe {id} has an empty input.", nameof(inputs));
                if (input.Count > MaxInputCount) throw new ArgumentException($"Recipe {id} takes more than {MaxInputCount} {input.Item}.", nameof(inputs));

                // Every item an input stands for, group members included, may
                // be listed only once.
                foreach (var member in ItemGroups.MembersOf(input.Item))
                {
                    if (!taken.Add(member))
                        throw new ArgumentException($"Recipe {id} lists {member} twice (by itself or in a group).", nameof(inputs));
                }

                // A group of n members asked for c times can draw on at most min(c, n) kinds.
                // Example: AnyStone x2 counts 2, AnyStone x10 counts 4, and Stone x10 counts 1.
                kinds += Math.Min(input.Count, ItemGroups.MembersOf(input.Item).Count);
            }

            // A group adds up to as many kinds as it has members, with one slot
            // filled: the limit is on what the recipe asks for, not its length.
            if (kinds > MaxInputs)
                throw new ArgumentException($"Recipe {id} may take more than {MaxInputs} kinds of item with its groups.", nameof(inputs));

            if (outputs == null || outputs.Count == 0) throw new ArgumentException($"Recipe {id} makes nothing.", nameof(outputs));

            // A hand recipe makes a single stack.
            if (outputs.Count > 1 && by_hand)
                throw new ArgumentException($"Recipe {id} is made by hand and makes more than one stack.", nameof(outputs));

            var made = new HashSet<ItemId>();
            foreach (var output in outputs)
            {
                if (output.IsEmpty) throw new ArgumentException($"Recipe {id} makes an empty stack.", nameof(outputs));
                // A group id is never a held stack, so a recipe cannot make one.
                if (ItemGroups.IsGroup(output.Item)) throw new ArgumentException($"Recipe {id} makes a group, which nobody can hold.", nameof(outputs));
                if (!made.Add(output.Item)) throw new ArgumentException($"Recipe {id} makes {output.Item} twice.", nameof(outputs));
            }

            if (ticks < 1) throw new ArgumentException($"Recipe {id} must take at least one tick.", nameof(ticks));

            Id = id;
            Category = category;
            // Copies, so a caller changing its lists afterwards does not change the recipe.
            Makers = new List<MakerId>(makers).AsReadOnly();
            Inputs = new List<ItemStack>(inputs).AsReadOnly();
            Outputs = new List<ItemStack>(outputs).AsReadOnly();
            Ticks = ticks;
            WaterLiters = waterLiters;
        }

        public RecipeId Id { get; }
        public RecipeCategory Category { get; }

        /// <summary>
        /// Every maker this recipe can be made at. More than one when the
        /// step can be had two ways. Never empty.
        /// </summary>
        public IReadOnlyList<MakerId> Makers { get; }

        /// <summary>
        /// The first maker, for the places where there is one.
        /// </summary>
        public MakerId Maker => Makers[0];

        /// <summary>Whether this step can be had at a maker of the given kind.</summary>
        public bool IsMadeBy(MakerId maker)
        {
            for (var i = 0; i < Makers.Count; i++)
                if (Makers[i] == maker) return true;

            return false;
        }
        public IReadOnlyList<ItemStack> Inputs { get; }
        public IReadOnlyList<ItemStack> Outputs { get; }

        /// <summary>
        /// The first output, for the places that take the step to make one
        /// stack.
        /// </summary>
        public ItemStack Output => Outputs[0];
        /// <summary>
        /// At least one, as the constructor enforces.
        /// </summary>
        public int Ticks { get; }

        /// <summary>
        /// A non-negative multiple of 5, and always 0 for a recipe made by hand.
        /// </summary>
        public int WaterLiters { get; }

        /// <summary>
        /// How many times an inventory holds everything this recipe takes. An
        /// input the recipe names a group for counts all of that group's
        /// members held (ItemGroups.CountIn), so carrying stone in
        /// two different kinds is still a step's worth - which is most of
        /// what a group is for.
        /// </summary>
        public int CraftableFrom(Inventory inventory)
        {
            if (inventory == null) throw new ArgumentNullException(nameof(inventory));

            // Starts at int.MaxValue for the Min below. Inputs is never empty, so that value is
            // never returned. The division rounds down: holding 7 of an input that takes 3 allows
            // 2.
            var craftable = int.MaxValue;
            foreach (var input in Inputs)
                craftable = Math.Min(craftable, ItemGroups.CountIn(inventory, input.Item) / input.Count);

            return craftable;
        }
    }
}
