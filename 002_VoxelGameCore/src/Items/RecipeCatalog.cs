/*
 * Builds a read-only recipe table from a sequence of recipes, checking the input as it goes, and
 * offers a shared Default instance filled with the game's built-in recipes. The constructor walks
 * the input once and fills three structures in step: a list in input order, a dictionary from
 * recipe id to recipe, and a dictionary from each maker to the recipes that name it. Nothing
 * writes to these after the constructor returns, so Recipes, TryGet and MadeBy are plain reads of
 * what it built. In the Default table, durations are given in seconds and converted by Seconds,
 * and the extra amount some recipes take comes from the named Liters constants.
 */
using System;
using System.Collections.Generic;

namespace VoxelGame.Core.Items {
    /// <summary>
    /// An immutable, validated collection of recipes with a maker index so a
    /// machine can find its own work without scanning everything it knows.
    /// </summary>
    public sealed class RecipeCatalog
    {
        /// <summary>
        /// Id index used by TryGet and by the constructor's duplicate check. Duplicates are
        /// rejected before Add runs, so each key maps to exactly one recipe and the Add below never
        /// throws. Keys are matched by RecipeId's default equality.
        /// </summary>
        private readonly Dictionary<RecipeId, Recipe> _lookup = new Dictionary<RecipeId, Recipe>();
        /// <summary>
        /// Holds the recipes in the order the constructor enumerated them, so Recipes gives the
        /// same order on every call. For Default that is the order of the entries in its
        /// initializer, and the list has one element per distinct id.
        /// </summary>
        private readonly List<Recipe> _recipes = new List<Recipe>();
        /// <summary>
        /// Maker index with one list for each maker that at least one recipe names in its Makers. A
        /// maker that no recipe names has no key at all, which is why MadeBy falls back to
        /// NoRecipes rather than returning null. Each list keeps catalog order, because a recipe is
        /// appended when the outer loop reaches it.
        /// </summary>
        private readonly Dictionary<MakerId, List<Recipe>> _byMaker = new Dictionary<MakerId, List<Recipe>>();

        /// <summary>
        /// Checks and indexes in a single pass, so a lazily produced sequence is enumerated only
        /// once. If any entry fails a check, the exception leaves the constructor and no catalog is
        /// returned; entries accepted before the bad one are discarded along with the half-built
        /// object. An empty sequence is accepted and gives a catalog in which TryGet always returns
        /// false, Recipes is empty and MadeBy always returns the shared empty list.
        /// </summary>
        public RecipeCatalog(IEnumerable<Recipe> recipes) {
            // Checked before the foreach, so a null argument raises ArgumentNullException naming
            // the parameter instead of a NullReferenceException from the enumeration.
            if (recipes == null) {
                throw new ArgumentNullException(nameof(recipes));
            }

            foreach (Recipe recipe in recipes) {
                // Must run before recipe.Id is read below; without it a null entry would show up
                // as a NullReferenceException that names neither the argument nor the problem.
                if (recipe == null) {
                    throw new ArgumentException("The catalog contains a null entry.", nameof(recipes));
                }

                // Duplicates are detected by id only. The first entry with a given id stays in the
                // indexes and the later one throws, with the id in the message: two entries that
                // both use RecipeId.Glass fail on the second. Two recipes with different ids but
                // identical inputs, outputs and maker are both accepted, which is how one item can
                // have several routes.
                if (_lookup.ContainsKey(recipe.Id)) {
                    throw new ArgumentException($"Recipe {recipe.Id} is described more than once.", nameof(recipes));
                }

                // Both stores are updated for the same recipe in the same step, so Recipes and
                // TryGet always agree on which recipes exist, and Recipes.Count equals the number
                // of keys in _lookup.
                _lookup.Add(recipe.Id, recipe);
                _recipes.Add(recipe);

                // A recipe appears under every maker its Makers names. One whose Makers is empty
                // is still listed in Recipes and reachable through TryGet, but never appears in
                // any MadeBy result.
                foreach (MakerId maker in recipe.Makers) {
                    // Creates a maker's list the first time that maker is seen. The assignment
                    // inside the Add call also sets list, so the Contains and Add below work on
                    // the stored list whichever branch is taken.
                    if (!_byMaker.TryGetValue(maker, out List<Recipe> list)) {
                        _byMaker.Add(maker, list = new List<Recipe>());
                    }

                    // Keeps a recipe from being listed twice under one maker, for instance when
                    // its Makers names the same maker more than once. Contains compares by
                    // Recipe's own equality and scans the whole list, so its cost grows with the
                    // number of recipes that maker already has.
                    if (!list.Contains(recipe)) {
                        list.Add(recipe);
                    }
                }
            }
        }

        /// <summary>
        /// Hands out the backing list itself, in constructor order, without copying. For Default,
        /// inserting an entry in the middle of the initializer shifts the position of every entry
        /// after it.
        /// </summary>
        public IReadOnlyList<Recipe> Recipes => _recipes;

        /// <summary>
        /// Returns false and sets recipe to null when the id is unknown, so callers check the
        /// result before using recipe. The lookup is a single dictionary read, with no scan of
        /// Recipes.
        /// </summary>
        public bool TryGet(RecipeId id, out Recipe recipe) => _lookup.TryGetValue(id, out recipe);

        /// <summary>
        /// A single empty list that MadeBy returns for any maker without recipes, so those lookups
        /// allocate nothing. It is static, so every catalog returns the same object for such
        /// makers. Nothing in this class adds to it, which keeps it empty for all of them.
        /// </summary>
        private static readonly List<Recipe> NoRecipes = new List<Recipe>();

        /// <summary>
        /// Never returns null. For a maker with recipes it returns the index list itself, in
        /// catalog order. If each Kiln entry in Default names the Kiln in its Makers,
        /// MadeBy(MakerId.Kiln) gives Brick, Glass, Charcoal and Quicklime in that order. A maker
        /// that no recipe names, or that names none in Makers, gets NoRecipes with Count 0.
        /// </summary>
        public IReadOnlyList<Recipe> MadeBy(MakerId maker) =>
            _byMaker.TryGetValue(maker, out List<Recipe> list) ? list : NoRecipes;

        /// <summary>
        /// Public consts are compile-time constants: the Default initializer and any other code
        /// that uses them embed the number itself. So they do not depend on the order of static
        /// initialization, and code in other assemblies keeps the old value until it is recompiled.
        /// This value is the last Recipe argument of both concentrate recipes run by the Washer.
        /// </summary>
        public const int WashingLiters = 25;
        /// <summary>
        /// Last argument of the Mortar recipe. It equals WashingLiters at 25, but as a separate
        /// constant it can be changed without affecting the washing recipes.
        /// </summary>
        public const int MortarLiters = 25;
        /// <summary>
        /// Last argument of the Concrete recipe and twice the mortar amount. Mortar and Concrete
        /// are the only MixingTrough recipes in Default, and both pass an amount.
        /// </summary>
        public const int ConcreteLiters = 50;

        /// <summary>
        /// Converts a duration in seconds into a whole count at 50 per second, rounded to the
        /// nearest integer: Seconds(1.5) is 75, Seconds(2.0) is 100 and Seconds(30.0) is 1500.
        /// Math.Round with no mode rounds exact halves to the even neighbour, so a product of 2.5
        /// becomes 2 and 3.5 becomes 4. Every Default entry uses a multiple of half a second, so
        /// each result there is an exact multiple of 25. Inputs above about 42.9 million seconds
        /// exceed the int range.
        /// </summary>
        private static int Seconds(double seconds) => (int)Math.Round(seconds * 50.0);

        /// <summary>
        /// Built once by the static initializer. A null entry or a repeated id here makes the
        /// constructor throw, which surfaces as a TypeInitializationException on the first use of
        /// any static member of RecipeCatalog, and on every use after that, because .NET does not
        /// retry a failed type initializer. Several items have more than one route to them: Beam
        /// comes from Beam and SawnBeams, and CrushedMalachite from the Crusher and the StampMill.
        /// So each new entry needs its own RecipeId even when its output matches an existing one.
        /// </summary>
        public static RecipeCatalog Default { get; } = new RecipeCatalog(new[] {
            new Recipe(RecipeId.Beam, RecipeCategory.Materials, MakerId.Hand,
                new[] { new ItemStack(ItemId.AnyWood, 1) }, new ItemStack(ItemId.Beam, 2), Seconds(1.0)),
            new Recipe(RecipeId.Brick, RecipeCategory.Materials, MakerId.Kiln,
                new[] { new ItemStack(ItemId.Clay, 1) }, new ItemStack(ItemId.Brick, 2), Seconds(2.0)),
            new Recipe(RecipeId.Glass, RecipeCategory.Building, MakerId.Kiln,
                new[] { new ItemStack(ItemId.Sand, 2) }, new ItemStack(ItemId.Glass, 1), Seconds(1.5)),
            new Recipe(RecipeId.TimberPanel, RecipeCategory.Building, MakerId.JoinerBench,
                new[] { new ItemStack(ItemId.Beam, 3) }, new ItemStack(ItemId.TimberPanel, 2), Seconds(1.0)),
            new Recipe(RecipeId.BrickWall, RecipeCategory.Building, MakerId.Hand,
                new[] { new ItemStack(ItemId.Brick, 3), new ItemStack(ItemId.Mortar, 1) },
                new ItemStack(ItemId.BrickWall, 2), Seconds(2.0)),

            new Recipe(RecipeId.Chest, RecipeCategory.Building, MakerId.JoinerBench,
                new[] { new ItemStack(ItemId.Beam, 6) }, new ItemStack(ItemId.Chest, 1), Seconds(2.0)),
            new Recipe(RecipeId.Kiln, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.AnyStone, 8) }, new ItemStack(ItemId.Kiln, 1), Seconds(10.0)),

            new Recipe(RecipeId.Pickaxe, RecipeCategory.Tools, MakerId.Hand,
                new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.AnyStone, 3) },
                new ItemStack(ItemId.Pickaxe, 1), Seconds(2.0)),
            new Recipe(RecipeId.Axe, RecipeCategory.Tools, MakerId.Hand,
                new[] { new ItemStack(ItemId.Beam, 3), new ItemStack(ItemId.AnyStone, 2) },
                new ItemStack(ItemId.Axe, 1), Seconds(2.0)),
            new Recipe(RecipeId.Shovel, RecipeCategory.Tools, MakerId.Hand,
                new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.AnyStone, 1) },
                new ItemStack(ItemId.Shovel, 1), Seconds(2.0)),

            // Burn wood into charcoal, with tar as a by-product.
            new Recipe(RecipeId.Charcoal, RecipeCategory.Materials, MakerId.Kiln,
                new[] { new ItemStack(ItemId.AnyWood, 4) },
                new[] { new ItemStack(ItemId.Charcoal, 1), new ItemStack(ItemId.Tar, 1) },
                Seconds(6.0)),

            // Burn limestone into quicklime.
            new Recipe(RecipeId.Quicklime, RecipeCategory.Materials, MakerId.Kiln,
                new[] { new ItemStack(ItemId.Limestone, 2) },
                new ItemStack(ItemId.Quicklime, 1), Seconds(6.0)),

            new Recipe(RecipeId.CrushedMalachite, RecipeCategory.Materials, MakerId.Crusher,
                new[] { new ItemStack(ItemId.Malachite, 1) },
                new ItemStack(ItemId.CrushedMalachite, 1), Seconds(2.0)),
            new Recipe(RecipeId.CrushedSandstone, RecipeCategory.Materials, MakerId.Crusher,
                new[] { new ItemStack(ItemId.Sandstone, 1) },
                new ItemStack(ItemId.Sand, 1), Seconds(4.0)),

            new Recipe(RecipeId.MalachiteConcentrate, RecipeCategory.Materials, MakerId.Washer,
                new[] { new ItemStack(ItemId.CrushedMalachite, 4) },
                new[] { new ItemStack(ItemId.MalachiteConcentrate, 1), new ItemStack(ItemId.Tailings, 1) },
                Seconds(3.0), WashingLiters),

            new Recipe(RecipeId.RawCopper, RecipeCategory.Materials, MakerId.ShaftFurnace,
                new[] { new ItemStack(ItemId.MalachiteConcentrate, 2), new ItemStack(ItemId.Charcoal, 1), new ItemStack(ItemId.Sand, 1) },
                new[] { new ItemStack(ItemId.RawCopper, 1), new ItemStack(ItemId.Slag, 1) },
                Seconds(5.0)),
            new Recipe(RecipeId.CopperIngot, RecipeCategory.Materials, MakerId.RefiningFurnace,
                new[] { new ItemStack(ItemId.RawCopper, 2), new ItemStack(ItemId.AnyWood, 1) },
                new ItemStack(ItemId.CopperIngot, 2), Seconds(4.0)),

            new Recipe(RecipeId.Crusher, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.Beam, 4), new ItemStack(ItemId.Brick, 2) },
                new ItemStack(ItemId.Crusher, 1), Seconds(10.0)),
            new Recipe(RecipeId.Washer, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Beam, 6), new ItemStack(ItemId.AnyStone, 2) },
                new ItemStack(ItemId.Washer, 1), Seconds(10.0)),

            new Recipe(RecipeId.MixingTrough, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Beam, 6), new ItemStack(ItemId.AnyStone, 2) },
                new ItemStack(ItemId.MixingTrough, 1), Seconds(10.0)),
            new Recipe(RecipeId.Mortar, RecipeCategory.Materials, MakerId.MixingTrough,
                new[] { new ItemStack(ItemId.Quicklime, 1), new ItemStack(ItemId.Sand, 2) },
                new[] { new ItemStack(ItemId.Mortar, 4) }, Seconds(3.0), MortarLiters),
            new Recipe(RecipeId.Concrete, RecipeCategory.Building, MakerId.MixingTrough,
                new[] { new ItemStack(ItemId.Cement, 1), new ItemStack(ItemId.Sand, 2), new ItemStack(ItemId.AnyAggregate, 2) },
                new[] { new ItemStack(ItemId.ConcreteBlock, 4) }, Seconds(4.0), ConcreteLiters),

            new Recipe(RecipeId.Well, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.AnyStone, 6), new ItemStack(ItemId.Beam, 2) },
                new ItemStack(ItemId.Well, 1), Seconds(10.0)),
            new Recipe(RecipeId.ShaftFurnace, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Brick, 8), new ItemStack(ItemId.AnyStone, 4) },
                new ItemStack(ItemId.ShaftFurnace, 1), Seconds(20.0)),
            new Recipe(RecipeId.RefiningFurnace, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Brick, 6), new ItemStack(ItemId.AnyStone, 2) },
                new ItemStack(ItemId.RefiningFurnace, 1), Seconds(20.0)),

            new Recipe(RecipeId.CopperPickaxe, RecipeCategory.Tools, MakerId.RefiningFurnace,
                new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.CopperIngot, 3) },
                new ItemStack(ItemId.CopperPickaxe, 1), Seconds(2.0)),
            new Recipe(RecipeId.CopperAxe, RecipeCategory.Tools, MakerId.RefiningFurnace,
                new[] { new ItemStack(ItemId.Beam, 3), new ItemStack(ItemId.CopperIngot, 2) },
                new ItemStack(ItemId.CopperAxe, 1), Seconds(2.0)),
            new Recipe(RecipeId.CopperShovel, RecipeCategory.Tools, MakerId.RefiningFurnace,
                new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.CopperIngot, 1) },
                new ItemStack(ItemId.CopperShovel, 1), Seconds(2.0)),

            new Recipe(RecipeId.CrushedHematite, RecipeCategory.Materials, MakerId.Crusher,
                new[] { new ItemStack(ItemId.Hematite, 1) },
                new ItemStack(ItemId.CrushedHematite, 1), Seconds(2.0)),
            new Recipe(RecipeId.HematiteConcentrate, RecipeCategory.Materials, MakerId.Washer,
                new[] { new ItemStack(ItemId.CrushedHematite, 4) },
                new[] { new ItemStack(ItemId.HematiteConcentrate, 1), new ItemStack(ItemId.Tailings, 1) },
                Seconds(3.0), WashingLiters),
            new Recipe(RecipeId.PigIron, RecipeCategory.Materials, MakerId.BlastFurnace,
                new[] { new ItemStack(ItemId.HematiteConcentrate, 2), new ItemStack(ItemId.Charcoal, 2), new ItemStack(ItemId.Limestone, 1) },
                new[] { new ItemStack(ItemId.PigIron, 1), new ItemStack(ItemId.Slag, 1) },
                Seconds(6.0)),
            new Recipe(RecipeId.WroughtIron, RecipeCategory.Materials, MakerId.FineryForge,
                new[] { new ItemStack(ItemId.PigIron, 2), new ItemStack(ItemId.Charcoal, 1) },
                new ItemStack(ItemId.WroughtIron, 2), Seconds(4.0)),

            new Recipe(RecipeId.BlastFurnace, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Brick, 12), new ItemStack(ItemId.AnyStone, 6) },
                new ItemStack(ItemId.BlastFurnace, 1), Seconds(30.0)),
            new Recipe(RecipeId.FineryForge, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Brick, 6), new ItemStack(ItemId.AnyStone, 2), new ItemStack(ItemId.Beam, 2) },
                new ItemStack(ItemId.FineryForge, 1), Seconds(20.0)),

            new Recipe(RecipeId.Coke, RecipeCategory.Materials, MakerId.CokeOven,
                new[] { new ItemStack(ItemId.Coal, 3) }, new ItemStack(ItemId.Coke, 2), Seconds(8.0)),
            new Recipe(RecipeId.CokeOven, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Brick, 10), new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.IronPlate, 2), new ItemStack(ItemId.IronFittings, 4) },
                new ItemStack(ItemId.CokeOven, 1), Seconds(20.0)),
            new Recipe(RecipeId.RawCopperWithCoke, RecipeCategory.Materials, MakerId.ShaftFurnace,
                new[] { new ItemStack(ItemId.MalachiteConcentrate, 2), new ItemStack(ItemId.Coke, 1), new ItemStack(ItemId.Sand, 1) },
                new[] { new ItemStack(ItemId.RawCopper, 1), new ItemStack(ItemId.Slag, 1) },
                Seconds(5.0)),
            new Recipe(RecipeId.PigIronWithCoke, RecipeCategory.Materials, MakerId.BlastFurnace,
                new[] { new ItemStack(ItemId.HematiteConcentrate, 2), new ItemStack(ItemId.Coke, 1), new ItemStack(ItemId.Limestone, 1) },
                new[] { new ItemStack(ItemId.PigIron, 1), new ItemStack(ItemId.Slag, 1) },
                Seconds(6.0)),

            new Recipe(RecipeId.DryLeaves, RecipeCategory.Materials, MakerId.DryingRack,
                new[] { new ItemStack(ItemId.AnyFoliage, 2) },
                new ItemStack(ItemId.DryLeaves, 1), Seconds(16.0)),
            new Recipe(RecipeId.DryingRack, RecipeCategory.Building, MakerId.JoinerBench,
                new[] { new ItemStack(ItemId.Beam, 4) },
                new ItemStack(ItemId.DryingRack, 1), Seconds(2.0)),

            new Recipe(RecipeId.Torch, RecipeCategory.Building, MakerId.Hand,
                new[] { new ItemStack(ItemId.Beam, 1), new ItemStack(ItemId.AnyCoal, 1) },
                new ItemStack(ItemId.Torch, 4), Seconds(1.0)),
            new Recipe(RecipeId.RelitTorch, RecipeCategory.Building, MakerId.Hand,
                new[] { new ItemStack(ItemId.BurntTorch, 4), new ItemStack(ItemId.AnyCoal, 1) },
                new ItemStack(ItemId.Torch, 4), Seconds(1.0)),
            new Recipe(RecipeId.TarTorch, RecipeCategory.Building, MakerId.Hand,
                new[] { new ItemStack(ItemId.Beam, 1), new ItemStack(ItemId.Tar, 1) },
                new ItemStack(ItemId.TarTorch, 4), Seconds(1.0)),
            new Recipe(RecipeId.RelitTarTorch, RecipeCategory.Building, MakerId.Hand,
                new[] { new ItemStack(ItemId.BurntTorch, 4), new ItemStack(ItemId.Tar, 1) },
                new ItemStack(ItemId.TarTorch, 4), Seconds(1.0)),

            new Recipe(RecipeId.IronPickaxe, RecipeCategory.Tools, MakerId.Smithy,
                new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.WroughtIron, 3) },
                new ItemStack(ItemId.IronPickaxe, 1), Seconds(2.0)),
            new Recipe(RecipeId.IronAxe, RecipeCategory.Tools, MakerId.Smithy,
                new[] { new ItemStack(ItemId.Beam, 3), new ItemStack(ItemId.WroughtIron, 2) },
                new ItemStack(ItemId.IronAxe, 1), Seconds(2.0)),
            new Recipe(RecipeId.IronShovel, RecipeCategory.Tools, MakerId.Smithy,
                new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.WroughtIron, 1) },
                new ItemStack(ItemId.IronShovel, 1), Seconds(2.0)),

            new Recipe(RecipeId.Steel, RecipeCategory.Materials, MakerId.CementationFurnace,
                new[] { new ItemStack(ItemId.WroughtIron, 4), new ItemStack(ItemId.Charcoal, 2) },
                new ItemStack(ItemId.Steel, 4), Seconds(30.0)),
            new Recipe(RecipeId.CementationFurnace, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Brick, 12), new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.IronPlate, 4), new ItemStack(ItemId.IronFittings, 8) },
                new ItemStack(ItemId.CementationFurnace, 1), Seconds(20.0)),

            new Recipe(RecipeId.Puddling, RecipeCategory.Materials, MakerId.PuddlingFurnace,
                new[] { new ItemStack(ItemId.PigIron, 4), new ItemStack(ItemId.Coal, 1) },
                new[] { new ItemStack(ItemId.WroughtIron, 4), new ItemStack(ItemId.Slag, 1) },
                Seconds(8.0)),
            new Recipe(RecipeId.PuddlingWithCoke, RecipeCategory.Materials, MakerId.PuddlingFurnace,
                new[] { new ItemStack(ItemId.PigIron, 4), new ItemStack(ItemId.Coke, 1) },
                new[] { new ItemStack(ItemId.WroughtIron, 4), new ItemStack(ItemId.Slag, 1) },
                Seconds(8.0)),
            new Recipe(RecipeId.PuddlingFurnace, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Brick, 10), new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.IronPlate, 4), new ItemStack(ItemId.IronFittings, 4) },
                new ItemStack(ItemId.PuddlingFurnace, 1), Seconds(20.0)),
            new Recipe(RecipeId.RolledPlates, RecipeCategory.Materials, MakerId.RollingMill,
                new[] { new ItemStack(ItemId.WroughtIron, 3) }, new ItemStack(ItemId.IronPlate, 2), Seconds(3.0)),
            new Recipe(RecipeId.RolledShafts, RecipeCategory.Materials, MakerId.RollingMill,
                new[] { new ItemStack(ItemId.WroughtIron, 3) }, new ItemStack(ItemId.IronShaft, 2), Seconds(3.0)),
            new Recipe(RecipeId.IronGirder, RecipeCategory.Building, MakerId.RollingMill,
                new[] { new ItemStack(ItemId.WroughtIron, 2) }, new ItemStack(ItemId.IronGirder, 1), Seconds(2.0)),
            new Recipe(RecipeId.RollingMill, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Beam, 8), new ItemStack(ItemId.IronPlate, 9), new ItemStack(ItemId.IronGear, 9), new ItemStack(ItemId.IronShaft, 6), new ItemStack(ItemId.IronFittings, 12), new ItemStack(ItemId.Steel, 4) },
                new ItemStack(ItemId.RollingMill, 1), Seconds(30.0)),

            new Recipe(RecipeId.Cement, RecipeCategory.Materials, MakerId.LimeKiln,
                new[] { new ItemStack(ItemId.Limestone, 3), new ItemStack(ItemId.Clay, 1) }, new ItemStack(ItemId.Cement, 2), Seconds(10.0)),
            new Recipe(RecipeId.LimeKiln, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Brick, 16), new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.IronGirder, 12) },
                new ItemStack(ItemId.LimeKiln, 1), Seconds(30.0)),
            new Recipe(RecipeId.SteelPickaxe, RecipeCategory.Tools, MakerId.Smithy,
                new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.Steel, 3) },
                new ItemStack(ItemId.SteelPickaxe, 1), Seconds(2.0)),
            new Recipe(RecipeId.SteelAxe, RecipeCategory.Tools, MakerId.Smithy,
                new[] { new ItemStack(ItemId.Beam, 3), new ItemStack(ItemId.Steel, 2) },
                new ItemStack(ItemId.SteelAxe, 1), Seconds(2.0)),
            new Recipe(RecipeId.SteelShovel, RecipeCategory.Tools, MakerId.Smithy,
                new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.Steel, 1) },
                new ItemStack(ItemId.SteelShovel, 1), Seconds(2.0)),

            new Recipe(RecipeId.MasonryBench, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.Beam, 4) },
                new ItemStack(ItemId.MasonryBench, 1), Seconds(10.0)),
            new Recipe(RecipeId.StoneBlock, RecipeCategory.Building, MakerId.MasonryBench,
                new[] { new ItemStack(ItemId.Stone, 4) },
                new[] { new ItemStack(ItemId.StoneBlock, 3), new ItemStack(ItemId.StoneChippings, 1) },
                Seconds(3.0)),
            new Recipe(RecipeId.LimestoneBlock, RecipeCategory.Building, MakerId.MasonryBench,
                new[] { new ItemStack(ItemId.Limestone, 4) },
                new[] { new ItemStack(ItemId.LimestoneBlock, 3), new ItemStack(ItemId.StoneChippings, 1) },
                Seconds(3.0)),
            new Recipe(RecipeId.BenchStoneStairs, RecipeCategory.Building, MakerId.MasonryBench,
                new[] { new ItemStack(ItemId.StoneBlock, 4) },
                new[] { new ItemStack(ItemId.StoneStairs, 4), new ItemStack(ItemId.StoneChippings, 1) },
                Seconds(2.0)),
            new Recipe(RecipeId.LimestoneStairs, RecipeCategory.Building, MakerId.MasonryBench,
                new[] { new ItemStack(ItemId.LimestoneBlock, 4) },
                new[] { new ItemStack(ItemId.LimestoneStairs, 4), new ItemStack(ItemId.StoneChippings, 1) },
                Seconds(2.0)),
            new Recipe(RecipeId.Barrel, RecipeCategory.Tools, MakerId.JoinerBench,
                new[] { new ItemStack(ItemId.Beam, 3) },
                new ItemStack(ItemId.Barrel, 1), Seconds(2.0)),
            new Recipe(RecipeId.SandstoneBlock, RecipeCategory.Building, MakerId.MasonryBench,
                new[] { new ItemStack(ItemId.Sandstone, 4) },
                new[] { new ItemStack(ItemId.SandstoneBlock, 3), new ItemStack(ItemId.StoneChippings, 1) },
                Seconds(3.0)),
            new Recipe(RecipeId.SandstoneStairs, RecipeCategory.Building, MakerId.MasonryBench,
                new[] { new ItemStack(ItemId.SandstoneBlock, 4) },
                new[] { new ItemStack(ItemId.SandstoneStairs, 4), new ItemStack(ItemId.StoneChippings, 1) },
                Seconds(2.0)),
            new Recipe(RecipeId.ShaleBlock, RecipeCategory.Building, MakerId.MasonryBench,
                new[] { new ItemStack(ItemId.Shale, 4) },
                new[] { new ItemStack(ItemId.ShaleBlock, 3), new ItemStack(ItemId.StoneChippings, 1) },
                Seconds(3.0)),
            new Recipe(RecipeId.ShaleStairs, RecipeCategory.Building, MakerId.MasonryBench,
                new[] { new ItemStack(ItemId.ShaleBlock, 4) },
                new[] { new ItemStack(ItemId.ShaleStairs, 4), new ItemStack(ItemId.StoneChippings, 1) },
                Seconds(2.0)),

            new Recipe(RecipeId.DryPeat, RecipeCategory.Materials, MakerId.DryingRack,
                new[] { new ItemStack(ItemId.Peat, 2) }, new ItemStack(ItemId.DryPeat, 1), Seconds(16.0)),

            new Recipe(RecipeId.Smithy, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Brick, 8), new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.WroughtIron, 4) },
                new ItemStack(ItemId.Smithy, 1), Seconds(20.0)),
            new Recipe(RecipeId.IronFittings, RecipeCategory.Materials, MakerId.Smithy,
                new[] { new ItemStack(ItemId.WroughtIron, 1) }, new ItemStack(ItemId.IronFittings, 4), Seconds(3.0)),
            new Recipe(RecipeId.IronPlate, RecipeCategory.Materials, MakerId.Smithy,
                new[] { new ItemStack(ItemId.WroughtIron, 2) }, new ItemStack(ItemId.IronPlate, 1), Seconds(5.0)),
            new Recipe(RecipeId.IronShaft, RecipeCategory.Materials, MakerId.Smithy,
                new[] { new ItemStack(ItemId.WroughtIron, 2) }, new ItemStack(ItemId.IronShaft, 1), Seconds(5.0)),
            new Recipe(RecipeId.IronGear, RecipeCategory.Materials, MakerId.Smithy,
                new[] { new ItemStack(ItemId.WroughtIron, 3) }, new ItemStack(ItemId.IronGear, 1), Seconds(6.0)),
            new Recipe(RecipeId.JoinerBench, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Beam, 4), new ItemStack(ItemId.AnyStone, 2) }, new ItemStack(ItemId.JoinerBench, 1), Seconds(10.0)),
            new Recipe(RecipeId.AngleGear, RecipeCategory.Building, MakerId.Smithy,
                new[] { new ItemStack(ItemId.IronGear, 2), new ItemStack(ItemId.Beam, 2) }, new ItemStack(ItemId.AngleGear, 1), Seconds(3.0)),
            new Recipe(RecipeId.StampMill, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Beam, 6), new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.IronShaft, 1), new ItemStack(ItemId.IronFittings, 8), new ItemStack(ItemId.IronPlate, 1) }, new ItemStack(ItemId.StampMill, 1), Seconds(20.0)),
            new Recipe(RecipeId.Sawmill, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Beam, 4), new ItemStack(ItemId.IronPlate, 2), new ItemStack(ItemId.IronGear, 2), new ItemStack(ItemId.IronFittings, 4) }, new ItemStack(ItemId.Sawmill, 1), Seconds(20.0)),
            new Recipe(RecipeId.StampedMalachite, RecipeCategory.Materials, MakerId.StampMill,
                new[] { new ItemStack(ItemId.Malachite, 1) }, new ItemStack(ItemId.CrushedMalachite, 1), Seconds(1.0)),
            new Recipe(RecipeId.StampedHematite, RecipeCategory.Materials, MakerId.StampMill,
                new[] { new ItemStack(ItemId.Hematite, 1) }, new ItemStack(ItemId.CrushedHematite, 1), Seconds(1.0)),
            new Recipe(RecipeId.StampedSandstone, RecipeCategory.Materials, MakerId.StampMill,
                new[] { new ItemStack(ItemId.Sandstone, 1) }, new ItemStack(ItemId.Sand, 1), Seconds(2.0)),
            new Recipe(RecipeId.SawnBeams, RecipeCategory.Materials, MakerId.Sawmill,
                new[] { new ItemStack(ItemId.AnyWood, 1) }, new ItemStack(ItemId.Beam, 3), Seconds(1.0)),
            new Recipe(RecipeId.WaterWheel, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Beam, 12), new ItemStack(ItemId.IronShaft, 1), new ItemStack(ItemId.IronFittings, 8) }, new ItemStack(ItemId.WaterWheel, 1), Seconds(30.0)),
            new Recipe(RecipeId.SteamEngine, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.Brick, 8), new ItemStack(ItemId.IronPlate, 16), new ItemStack(ItemId.IronShaft, 3), new ItemStack(ItemId.IronGear, 3), new ItemStack(ItemId.IronFittings, 12), new ItemStack(ItemId.CopperIngot, 4) }, new ItemStack(ItemId.SteamEngine, 1), Seconds(30.0)),
            new Recipe(RecipeId.CopperPipes, RecipeCategory.Materials, MakerId.Smithy,
                new[] { new ItemStack(ItemId.CopperIngot, 1) }, new ItemStack(ItemId.CopperPipe, 4), Seconds(3.0)),
            new Recipe(RecipeId.Pump, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.IronPlate, 2), new ItemStack(ItemId.IronFittings, 4), new ItemStack(ItemId.CopperPipe, 4), new ItemStack(ItemId.Beam, 2) }, new ItemStack(ItemId.Pump, 1), Seconds(10.0)),
            new Recipe(RecipeId.Tap, RecipeCategory.Building, MakerId.Smithy,
                new[] { new ItemStack(ItemId.CopperPipe, 1), new ItemStack(ItemId.IronFittings, 1) }, new ItemStack(ItemId.Tap, 1), Seconds(2.0)),
            new Recipe(RecipeId.PostTubes, RecipeCategory.Materials, MakerId.Smithy,
                new[] { new ItemStack(ItemId.IronPlate, 1), new ItemStack(ItemId.Glass, 1) }, new ItemStack(ItemId.PostTube, 4), Seconds(3.0)),
            new Recipe(RecipeId.DispatchStation, RecipeCategory.Building, MakerId.ConstructionSite,
                new[] { new ItemStack(ItemId.IronPlate, 6), new ItemStack(ItemId.IronFittings, 6), new ItemStack(ItemId.IronGear, 3), new ItemStack(ItemId.PostTube, 2), new ItemStack(ItemId.Beam, 2) }, new ItemStack(ItemId.DispatchStation, 1), Seconds(10.0)),
            new Recipe(RecipeId.Scaffolding, RecipeCategory.Building, MakerId.Hand,
                new[] { new ItemStack(ItemId.Beam, 4) }, new ItemStack(ItemId.Scaffolding, 1), Seconds(1.0)),
        });
    }
}
