/*
 * Holds a fixed set of recipes and lets callers walk them in the order they were supplied or look
 * one up by its identifier. The constructor reads the given sequence once and rejects a null
 * sequence, null entries and repeated identifiers. It fills a dictionary and a list side by side,
 * so both always hold the same recipes, and nothing in the class changes either collection
 * afterwards. Recipes and TryGet therefore see the same contents for the whole life of a catalog.
 * The static Default catalog goes through the same constructor: each duration is converted with
 * Seconds, and WashingLiters is passed to the two washing recipes. Because Default is built in the
 * static initializer, a null entry or repeated identifier in its table would surface as a
 * TypeInitializationException when the class is first initialized.
 */
using System;
using System.Collections.Generic;

namespace VoxelGame.Core.Items
{
    /// <summary>
    /// The collection of recipes, indexed by identifier. The order is stable and
    /// corresponds to the order in which the recipes were supplied.
    /// </summary>
    public sealed class RecipeCatalog
    {
        /// <summary>
        /// The quantity of water, in litres, required to wash one batch of crushed ore.
        /// </summary>
        public const int WashingLiters = 25;

        /// <summary>
        /// Maps each identifier to its recipe and answers TryGet. A Dictionary's enumeration order
        /// is not something to rely on, so the supply order is kept separately in _recipes and this
        /// field is used only for lookups. Keys are compared with the default equality comparer for
        /// RecipeId, so two identifiers count as duplicates exactly when that comparer calls them
        /// equal. When an identifier is absent, TryGet returns false and its out parameter receives
        /// the default value for Recipe. Only the constructor adds entries, and none are ever
        /// removed.
        /// </summary>
        private readonly Dictionary<RecipeId, Recipe> _lookup = new Dictionary<RecipeId, Recipe>();
        /// <summary>
        /// Keeps the recipes in the order the constructor received them and backs the Recipes
        /// property. It holds the same recipes as the values of _lookup, one entry per identifier,
        /// because the constructor adds to both only after an entry passes every check. Any code
        /// that adds or removes recipes must change both fields together, or the ordered list and
        /// the lookup will disagree about what the catalog contains.
        /// </summary>
        private readonly List<Recipe> _recipes = new List<Recipe>();

        /// <summary>
        /// Initializes the catalog with the list of recipes.
        /// </summary>
        public RecipeCatalog(IEnumerable<Recipe> recipes)
        {
            // Fails before anything is read when the sequence itself is null. An empty sequence is
            // accepted and gives a catalog with no recipes: Recipes has a count of zero and TryGet
            // returns false for every identifier.
            if (recipes == null) throw new ArgumentNullException(nameof(recipes));
            // The sequence is enumerated exactly once, so a lazily produced sequence is evaluated
            // a single time and its items are checked in the order it yields them. An exception
            // thrown inside the loop leaves the constructor without returning. A catalog that
            // failed validation is therefore never handed to the caller, even though earlier items
            // were already added to its fields.
            foreach (var recipe in recipes)
            {
                // This check has to come before recipe.Id is read, because reading the identifier
                // of a null entry would throw a NullReferenceException instead of this argument
                // error. The exception names the parameter but not the index, so the position of
                // the null entry is not reported.
                if (recipe == null) throw new ArgumentException("The catalog contains a null entry.", nameof(recipes));
                // Dictionary.Add would also throw on a repeated key, but checking first lets the
                // message name the identifier that repeats. The first occurrence is kept and the
                // second one causes the failure. For example, two recipes that both use
                // RecipeId.Beam make the constructor throw when it reaches the second one, after
                // the first has already been stored.
                if (_lookup.ContainsKey(recipe.Id)) throw new ArgumentException($"Recipe {recipe.Id} is described more than once.", nameof(recipes));
                // This runs only after both checks have passed, so the Add cannot meet a duplicate
                // key. The dictionary is filled before the list, but because nothing between the
                // two calls can fail, the two fields end every loop pass in step.
                _lookup.Add(recipe.Id, recipe);
                // Appending in loop order is what makes Recipes report supply order. After each
                // pass the list and the dictionary have the same count, and a recipe's index in
                // the list equals its index in the input sequence, since any rejected entry ends
                // construction rather than being skipped.
                _recipes.Add(recipe);
            }
        }

        /// <summary>
        /// The read-only list of recipes in the order they were supplied.
        /// </summary>
        public IReadOnlyList<Recipe> Recipes => _recipes;

        /// <summary>
        /// Returns whether the recipe is described and its definition.
        /// </summary>
        public bool TryGet(RecipeId id, out Recipe recipe) => _lookup.TryGetValue(id, out recipe);

        /// <summary>
        /// Converts a duration given in seconds into the integer that the Recipe constructor takes,
        /// by multiplying by 50 and rounding to the nearest whole number. Worked values from the
        /// Default table: Seconds(1) gives 50, Seconds(1.5) gives 75, Seconds(0.5) gives 25 and
        /// Seconds(30) gives 1500. Math.Round without a rounding mode sends an exact midpoint to
        /// the even neighbour, so a product of exactly 2.5 would become 2, not 3. The method is
        /// static because the static Default initializer calls it while building the table, before
        /// any catalog instance exists.
        /// </summary>
        private static int Seconds(double seconds) => (int)Math.Round(seconds * 50);

        /// <summary>
        /// The catalog containing all of the original game recipes.
        /// </summary>
        public static RecipeCatalog Default { get; } = new RecipeCatalog(new[]
        {
            // Basic materials.
            new Recipe(RecipeId.Beam,           RecipeCategory.Crafting, MakerId.ManualCutting, new[] { new ItemStack(ItemId.AnyWood, 1) }, new ItemStack(ItemId.Beam, 2), Seconds(1)),
            new Recipe(RecipeId.Brick,          RecipeCategory.Crafting, MakerId.Kiln, new[] { new ItemStack(ItemId.Clay, 1) }, new ItemStack(ItemId.Brick, 2), Seconds(2)),
            new Recipe(RecipeId.Glass,          RecipeCategory.Decor,    MakerId.Kiln, new[] { new ItemStack(ItemId.Sand, 2) }, new ItemStack(ItemId.Glass, 1), Seconds(1.5)),
            new Recipe(RecipeId.TimberPanel,    RecipeCategory.Decor,    MakerId.JoinerBench, new[] { new ItemStack(ItemId.Beam, 3) }, new ItemStack(ItemId.TimberPanel, 2), Seconds(1)),
            new Recipe(RecipeId.BrickWall,      RecipeCategory.Decor,    MakerId.ManualCutting, new[] { new ItemStack(ItemId.Brick, 3), new ItemStack(ItemId.Beam, 1) }, new ItemStack(ItemId.BrickWall, 2), Seconds(2)),
            new Recipe(RecipeId.Chest,          RecipeCategory.Decor,    MakerId.JoinerBench, new[] { new ItemStack(ItemId.Beam, 6) }, new ItemStack(ItemId.Chest, 1), Seconds(2)),
            new Recipe(RecipeId.Kiln,           RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.AnyStone, 8) }, new ItemStack(ItemId.Kiln, 1), Seconds(10)),

            // Basic tools.
            new Recipe(RecipeId.Pickaxe,        RecipeCategory.Tools,    MakerId.ManualCutting, new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.AnyStone, 3) }, new ItemStack(ItemId.Pickaxe, 1), Seconds(2)),
            new Recipe(RecipeId.Axe,            RecipeCategory.Tools,    MakerId.ManualCutting, new[] { new ItemStack(ItemId.Beam, 3), new ItemStack(ItemId.AnyStone, 2) }, new ItemStack(ItemId.Axe, 1), Seconds(2)),
            new Recipe(RecipeId.Shovel,         RecipeCategory.Tools,    MakerId.ManualCutting, new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.AnyStone, 1) }, new ItemStack(ItemId.Shovel, 1), Seconds(2)),
            new Recipe(RecipeId.Charcoal,       RecipeCategory.Crafting, MakerId.Kiln, new[] { new ItemStack(ItemId.AnyWood, 4) }, new[] { new ItemStack(ItemId.Charcoal, 2), new ItemStack(ItemId.Tar, 1) }, Seconds(6)),

            // Mining chain.
            new Recipe(RecipeId.CrushedMalachite,  RecipeCategory.Crafting, MakerId.Press, new[] { new ItemStack(ItemId.Malachite, 1) }, new ItemStack(ItemId.CrushedMalachite, 1), Seconds(4)),
            new Recipe(RecipeId.MalachiteConcentrate, RecipeCategory.Crafting, MakerId.Washer,
                new[] { new ItemStack(ItemId.CrushedMalachite, 2) }, new[] { new ItemStack(ItemId.MalachiteConcentrate, 1), new ItemStack(ItemId.Tailings, 1) }, Seconds(3), WashingLiters),
            new Recipe(RecipeId.CharcoalSmelting, RecipeCategory.Crafting, MakerId.ShaftFurnace, new[] { new ItemStack(ItemId.MalachiteConcentrate, 2), new ItemStack(ItemId.Charcoal, 1), new ItemStack(ItemId.Sand, 1) }, new[] { new ItemStack(ItemId.RawCopper, 1), new ItemStack(ItemId.Slag, 1) }, Seconds(5)),
            new Recipe(RecipeId.CopperIngot,    RecipeCategory.Crafting, MakerId.RefiningFurnace, new[] { new ItemStack(ItemId.RawCopper, 2), new ItemStack(ItemId.AnyWood, 1) }, new ItemStack(ItemId.CopperIngot, 2), Seconds(4)),

            // Stations and equipment.
            new Recipe(RecipeId.Crusher,        RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.Beam, 4), new ItemStack(ItemId.Brick, 2) }, new ItemStack(ItemId.Crusher, 1), Seconds(10)),
            new Recipe(RecipeId.Washer,         RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.Beam, 6), new ItemStack(ItemId.AnyStone, 2) }, new ItemStack(ItemId.Washer, 1), Seconds(10)),
            new Recipe(RecipeId.Well,           RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.AnyStone, 6), new ItemStack(ItemId.Beam, 2) }, new ItemStack(ItemId.Well, 1), Seconds(10)),
            new Recipe(RecipeId.ShaftFurnace,   RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.Brick, 8), new ItemStack(ItemId.AnyStone, 4) }, new ItemStack(ItemId.ShaftFurnace, 1), Seconds(20)),
            new Recipe(RecipeId.RefiningFurnace,RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.Brick, 6), new ItemStack(ItemId.AnyStone, 2) }, new ItemStack(ItemId.RefiningFurnace, 1), Seconds(20)),

            // Copper tools.
            new Recipe(RecipeId.CopperPickaxe,  RecipeCategory.Tools,    MakerId.RefiningFurnace, new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.CopperIngot, 3) }, new ItemStack(ItemId.CopperPickaxe, 1), Seconds(2)),
            new Recipe(RecipeId.CopperAxe,      RecipeCategory.Tools,    MakerId.RefiningFurnace, new[] { new ItemStack(ItemId.Beam, 3), new ItemStack(ItemId.CopperIngot, 2) }, new ItemStack(ItemId.CopperAxe, 1), Seconds(2)),
            new Recipe(RecipeId.CopperShovel,   RecipeCategory.Tools,    MakerId.RefiningFurnace, new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.CopperIngot, 1) }, new ItemStack(ItemId.CopperShovel, 1), Seconds(2)),

            // Metallurgy.
            new Recipe(RecipeId.CrushedHematite,RecipeCategory.Crafting, MakerId.Press, new[] { new ItemStack(ItemId.Hematite, 1) }, new ItemStack(ItemId.CrushedHematite, 1), Seconds(4)),
            new Recipe(RecipeId.HematiteConcentrate, RecipeCategory.Crafting, MakerId.Washer,
                new[] { new ItemStack(ItemId.CrushedHematite, 2) }, new[] { new ItemStack(ItemId.HematiteConcentrate, 1), new ItemStack(ItemId.Tailings, 1) }, Seconds(3), WashingLiters),
            new Recipe(RecipeId.BlastfurnaceRecipe, RecipeCategory.Crafting, MakerId.BlastFurnace, new[] { new ItemStack(ItemId.HematiteConcentrate, 2), new ItemStack(ItemId.Charcoal, 2), new ItemStack(ItemId.Limestone, 1) }, new[] { new ItemStack(ItemId.PigIron, 1), new ItemStack(ItemId.Slag, 1) }, Seconds(6)),
            new Recipe(RecipeId.WroughtIron,    RecipeCategory.Crafting, MakerId.FineryForge, new[] { new ItemStack(ItemId.PigIron, 2), new ItemStack(ItemId.Charcoal, 1) }, new ItemStack(ItemId.WroughtIron, 2), Seconds(4)),
            new Recipe(RecipeId.Blastfurnace,   RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.Brick, 12), new ItemStack(ItemId.AnyStone, 6) }, new ItemStack(ItemId.BlastFurnace, 1), Seconds(30)),
            new Recipe(RecipeId.FineryForge,    RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.Brick, 6), new ItemStack(ItemId.AnyStone, 2), new ItemStack(ItemId.Beam, 2) }, new ItemStack(ItemId.FineryForge, 1), Seconds(20)),

            // Coal chain.
            new Recipe(RecipeId.Coke,           RecipeCategory.Crafting, MakerId.CokeOven, new[] { new ItemStack(ItemId.Coal, 3) }, new ItemStack(ItemId.Coke, 2), Seconds(8)),
            new Recipe(RecipeId.Cokeoven,       RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.Brick, 10), new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.IronPlate, 1), new ItemStack(ItemId.IronFittings, 2) }, new ItemStack(ItemId.CokeOven, 1), Seconds(20)),
            new Recipe(RecipeId.CokeSmelting,   RecipeCategory.Crafting, MakerId.ShaftFurnace, new[] { new ItemStack(ItemId.MalachiteConcentrate, 2), new ItemStack(ItemId.Coke, 1), new ItemStack(ItemId.Sand, 1) }, new[] { new ItemStack(ItemId.RawCopper, 1), new ItemStack(ItemId.Slag, 1) }, Seconds(5)),
            new Recipe(RecipeId.CokeBlastfurnace, RecipeCategory.Crafting, MakerId.BlastFurnace, new[] { new ItemStack(ItemId.HematiteConcentrate, 2), new ItemStack(ItemId.Coke, 1), new ItemStack(ItemId.Limestone, 1) }, new[] { new ItemStack(ItemId.PigIron, 1), new ItemStack(ItemId.Slag, 1) }, Seconds(6)),
            new Recipe(RecipeId.DryLeaves,      RecipeCategory.Crafting, MakerId.Harvest, new[] { new ItemStack(ItemId.AnyFoliage, 2) }, new ItemStack(ItemId.DryLeaves, 1), Seconds(16)),
            new Recipe(RecipeId.DryingRack,     RecipeCategory.Decor,    MakerId.JoinerBench, new[] { new ItemStack(ItemId.Beam, 4) }, new ItemStack(ItemId.DryingRack, 1), Seconds(2)),
            new Recipe(RecipeId.Torch,          RecipeCategory.Decor,    MakerId.ManualCutting, new[] { new ItemStack(ItemId.Beam, 1), new ItemStack(ItemId.AnyCoal, 1) }, new ItemStack(ItemId.Torch, 4), Seconds(1)),
            new Recipe(RecipeId.TorchReignite,  RecipeCategory.Decor,    MakerId.ManualCutting, new[] { new ItemStack(ItemId.BurntTorch, 1), new ItemStack(ItemId.AnyCoal, 1) }, new ItemStack(ItemId.Torch, 1), Seconds(0.5)),
            new Recipe(RecipeId.TarTorch,       RecipeCategory.Decor,    MakerId.ManualCutting, new[] { new ItemStack(ItemId.Beam, 1), new ItemStack(ItemId.Tar, 1) }, new ItemStack(ItemId.TarTorch, 4), Seconds(1)),
            new Recipe(RecipeId.TarTorchReignite, RecipeCategory.Decor,  MakerId.ManualCutting, new[] { new ItemStack(ItemId.BurntTorch, 1), new ItemStack(ItemId.Tar, 1) }, new ItemStack(ItemId.TarTorch, 1), Seconds(0.5)),

            // Iron tools.
            new Recipe(RecipeId.IronPickaxe,    RecipeCategory.Tools,    MakerId.Forge, new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.WroughtIron, 3) }, new ItemStack(ItemId.IronPickaxe, 1), Seconds(2)),
            new Recipe(RecipeId.IronAxe,        RecipeCategory.Tools,    MakerId.Forge, new[] { new ItemStack(ItemId.Beam, 3), new ItemStack(ItemId.WroughtIron, 2) }, new ItemStack(ItemId.IronAxe, 1), Seconds(2)),
            new Recipe(RecipeId.IronShovel,     RecipeCategory.Tools,    MakerId.Forge, new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.WroughtIron, 1) }, new ItemStack(ItemId.IronShovel, 1), Seconds(2)),

            // Steelmaking.
            new Recipe(RecipeId.Steel,          RecipeCategory.Crafting, MakerId.CementationFurnace, new[] { new ItemStack(ItemId.WroughtIron, 4), new ItemStack(ItemId.Charcoal, 2) }, new ItemStack(ItemId.Steel, 4), Seconds(30)),
            new Recipe(RecipeId.CementationFurnace,    RecipeCategory.Decor,   MakerId.Masonry, new[] { new ItemStack(ItemId.Brick, 12), new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.IronPlate, 2), new ItemStack(ItemId.IronFittings, 4) }, new ItemStack(ItemId.CementationFurnace, 1), Seconds(20)),

            // Steel tools.
            new Recipe(RecipeId.SteelPickaxe,   RecipeCategory.Tools,    MakerId.Forge, new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.Steel, 3) }, new ItemStack(ItemId.SteelPickaxe, 1), Seconds(2)),
            new Recipe(RecipeId.SteelAxe,       RecipeCategory.Tools,    MakerId.Forge, new[] { new ItemStack(ItemId.Beam, 3), new ItemStack(ItemId.Steel, 2) }, new ItemStack(ItemId.SteelAxe, 1), Seconds(2)),
            new Recipe(RecipeId.SteelShovel,    RecipeCategory.Tools,    MakerId.Forge, new[] { new ItemStack(ItemId.Beam, 2), new ItemStack(ItemId.Steel, 1) }, new ItemStack(ItemId.SteelShovel, 1), Seconds(2)),

            // Masonry.
            new Recipe(RecipeId.MasonryBench,   RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.Beam, 4) }, new ItemStack(ItemId.MasonryBench, 1), Seconds(10)),
            new Recipe(RecipeId.Cobblestone,    RecipeCategory.Decor,    MakerId.MasonryBench, new[] { new ItemStack(ItemId.Stone, 4) }, new[] { new ItemStack(ItemId.StoneBlock, 3), new ItemStack(ItemId.StoneChippings, 1) }, Seconds(3)),
            new Recipe(RecipeId.LimestoneCobblestone, RecipeCategory.Decor, MakerId.MasonryBench, new[] { new ItemStack(ItemId.Limestone, 4) }, new[] { new ItemStack(ItemId.LimestoneBlock, 3), new ItemStack(ItemId.StoneChippings, 1) }, Seconds(3)),
            new Recipe(RecipeId.StoneStairs,    RecipeCategory.Decor,    MakerId.MasonryBench, new[] { new ItemStack(ItemId.Stone, 3) }, new[] { new ItemStack(ItemId.StoneStairs, 3), new ItemStack(ItemId.StoneChippings, 1) }, Seconds(2)),
            new Recipe(RecipeId.LimestoneStairs,RecipeCategory.Decor,    MakerId.MasonryBench, new[] { new ItemStack(ItemId.Limestone, 3) }, new[] { new ItemStack(ItemId.LimestoneStairs, 3), new ItemStack(ItemId.StoneChippings, 1) }, Seconds(2)),

            // Storage.
            new Recipe(RecipeId.Barrel,         RecipeCategory.Tools,    MakerId.JoinerBench, new[] { new ItemStack(ItemId.Beam, 3) }, new ItemStack(ItemId.Barrel, 1), Seconds(2)),

            // Sandstone.
            new Recipe(RecipeId.Sandstone,      RecipeCategory.Decor,    MakerId.MasonryBench, new[] { new ItemStack(ItemId.Sandstone, 4) }, new[] { new ItemStack(ItemId.SandstoneBlock, 3), new ItemStack(ItemId.StoneChippings, 1) }, Seconds(3)),
            new Recipe(RecipeId.SandstoneStairs,RecipeCategory.Decor,    MakerId.MasonryBench, new[] { new ItemStack(ItemId.Sandstone, 3) }, new[] { new ItemStack(ItemId.SandstoneStairs, 3), new ItemStack(ItemId.StoneChippings, 1) }, Seconds(2)),
            new Recipe(RecipeId.Shale,          RecipeCategory.Decor,    MakerId.MasonryBench, new[] { new ItemStack(ItemId.Shale, 4) }, new[] { new ItemStack(ItemId.ShaleBlock, 3), new ItemStack(ItemId.StoneChippings, 1) }, Seconds(3)),
            new Recipe(RecipeId.ShaleStairs,    RecipeCategory.Decor,    MakerId.MasonryBench, new[] { new ItemStack(ItemId.Shale, 3) }, new[] { new ItemStack(ItemId.ShaleStairs, 3), new ItemStack(ItemId.StoneChippings, 1) }, Seconds(2)),
            new Recipe(RecipeId.DryPeat,        RecipeCategory.Crafting, MakerId.Harvest, new[] { new ItemStack(ItemId.Peat, 2) }, new ItemStack(ItemId.DryPeat, 1), Seconds(16)),

            // Smithy and iron parts.
            new Recipe(RecipeId.Smithy,         RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.Brick, 8), new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.WroughtIron, 4) }, new ItemStack(ItemId.Smithy, 1), Seconds(20)),
            new Recipe(RecipeId.IronFittings,   RecipeCategory.Crafting, MakerId.Forge, new[] { new ItemStack(ItemId.WroughtIron, 1) }, new ItemStack(ItemId.IronFittings, 4), Seconds(3)),
            new Recipe(RecipeId.IronSheet,      RecipeCategory.Crafting, MakerId.Forge, new[] { new ItemStack(ItemId.WroughtIron, 2) }, new ItemStack(ItemId.IronPlate, 1), Seconds(5)),
            new Recipe(RecipeId.IronShaft,      RecipeCategory.Crafting, MakerId.Forge, new[] { new ItemStack(ItemId.WroughtIron, 2) }, new ItemStack(ItemId.IronShaft, 1), Seconds(5)),
            new Recipe(RecipeId.IronGear,       RecipeCategory.Crafting, MakerId.Forge, new[] { new ItemStack(ItemId.WroughtIron, 3) }, new ItemStack(ItemId.IronGear, 1), Seconds(6)),
            new Recipe(RecipeId.JoinerBench,    RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.Beam, 4), new ItemStack(ItemId.AnyStone, 2) }, new ItemStack(ItemId.JoinerBench, 1), Seconds(10)),

            // Mechanisms and mechanized stations.
            new Recipe(RecipeId.AngleGear,      RecipeCategory.Decor,    MakerId.ManualCutting, new[] { new ItemStack(ItemId.IronGear, 2), new ItemStack(ItemId.Beam, 2) }, new ItemStack(ItemId.AngleGear, 1), Seconds(2)),
            new Recipe(RecipeId.StampMill,      RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.Beam, 6), new ItemStack(ItemId.AnyStone, 4), new ItemStack(ItemId.IronShaft, 1), new ItemStack(ItemId.IronFittings, 4) }, new ItemStack(ItemId.StampMill, 1), Seconds(20)),
            new Recipe(RecipeId.Sawmill,        RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.Beam, 4), new ItemStack(ItemId.IronPlate, 1), new ItemStack(ItemId.IronGear, 1), new ItemStack(ItemId.IronFittings, 2) }, new ItemStack(ItemId.Sawmill, 1), Seconds(20)),

            // Mechanized processing.
            new Recipe(RecipeId.CrushedMalachiteStampMill, RecipeCategory.Crafting, MakerId.StampMill, new[] { new ItemStack(ItemId.Malachite, 1) }, new ItemStack(ItemId.CrushedMalachite, 1), Seconds(2)),
            new Recipe(RecipeId.CrushedHematiteStampMill, RecipeCategory.Crafting, MakerId.StampMill, new[] { new ItemStack(ItemId.Hematite, 1) }, new ItemStack(ItemId.CrushedHematite, 1), Seconds(2)),
            new Recipe(RecipeId.SawmillBeam,    RecipeCategory.Crafting, MakerId.Sawmill, new[] { new ItemStack(ItemId.AnyWood, 1) }, new ItemStack(ItemId.Beam, 3), Seconds(1)),

            // Power and plumbing.
            new Recipe(RecipeId.WaterWheel,     RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.Beam, 12), new ItemStack(ItemId.IronShaft, 1), new ItemStack(ItemId.IronFittings, 4) }, new ItemStack(ItemId.WaterWheel, 1), Seconds(30)),
            new Recipe(RecipeId.Steamengine,    RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.Brick, 8), new ItemStack(ItemId.IronPlate, 4), new ItemStack(ItemId.IronShaft, 1), new ItemStack(ItemId.IronGear, 1), new ItemStack(ItemId.IronFittings, 4), new ItemStack(ItemId.CopperIngot, 2) }, new ItemStack(ItemId.SteamEngine, 1), Seconds(30)),
            new Recipe(RecipeId.CopperPipe,     RecipeCategory.Crafting, MakerId.Forge, new[] { new ItemStack(ItemId.CopperIngot, 1) }, new ItemStack(ItemId.CopperPipe, 4), Seconds(3)),
            new Recipe(RecipeId.Pump,           RecipeCategory.Decor,    MakerId.Masonry, new[] { new ItemStack(ItemId.IronPlate, 1), new ItemStack(ItemId.IronFittings, 2), new ItemStack(ItemId.CopperPipe, 2), new ItemStack(ItemId.Beam, 2) }, new ItemStack(ItemId.Pump, 1), Seconds(10)),
            new Recipe(RecipeId.Tap,            RecipeCategory.Decor,    MakerId.ManualCutting, new[] { new ItemStack(ItemId.CopperPipe, 1), new ItemStack(ItemId.IronFittings, 1) }, new ItemStack(ItemId.Tap, 1), Seconds(1)),

            // Scaffolding.
            new Recipe(RecipeId.Scaffolding,    RecipeCategory.Decor,    MakerId.ManualCutting, new[] { new ItemStack(ItemId.Beam, 4) }, new ItemStack(ItemId.Scaffolding, 1), Seconds(1)),
        });
    }
}
