using VoxelGame.Core.Items;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// The content a server runs: its block, item and recipe catalogues,
    /// each the built-in one unless another is given.
    /// </summary>
    public sealed class GameContent
    {
        public GameContent(BlockCatalog blocks = null, ItemCatalog items = null, RecipeCatalog recipes = null)
        {
            // Each null falls back on its own, so a server can replace only the recipes and keep
            // the built-in blocks and items.
            Blocks = blocks ?? BlockCatalog.Default;
            Items = items ?? ItemCatalog.Default;
            Recipes = recipes ?? RecipeCatalog.Default;
        }

        public BlockCatalog Blocks { get; }
        public ItemCatalog Items { get; }
        public RecipeCatalog Recipes { get; }

        public static GameContent Default { get; } = new(null, null, null);
    }
}
