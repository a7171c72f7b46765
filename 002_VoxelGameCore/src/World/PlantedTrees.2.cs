using System.Collections.Generic;

namespace VoxelGame.Core.World;

///
/// <summary>
/// The trees the player has planted that are still alive — keyed by the base of the trunk, so a trunk block the
/// player digs finds the tree it belongs to, and a sapling's base does too.
/// </summary>
///
public sealed class PlantedTrees
{
    /// <summary>
    /// TryFind looks 0 to 5 blocks below a block. A trunk block six or more above its base is never
    /// found.
    /// </summary>
    private const int MaxTrunkHeight = 6;

    /// <summary>
    /// Keyed by TrunkBlock(0), the base. Adding a second tree on the same base replaces the first.
    /// </summary>
    private readonly Dictionary<BlockPos, TreeShape> _byBase = new Dictionary<BlockPos, TreeShape>();

    /// <summary>The planted trees that still stand, in an order that does not matter.</summary>
    public IEnumerable<TreeShape> All => _byBase.Values;

    /// <summary>How many of them still stand.</summary>
    public int Count => _byBase.Count;

    /// <summary>Plants a tree.</summary>
    public void Add(TreeShape tree) => _byBase[tree.TrunkBlock(0)] = tree;

    /// <summary>Stops tracking the tree whose trunk rises from <paramref name="trunkBase"/> — it fell or was taken up.</summary>
    public bool Remove(BlockPos trunkBase) => _byBase.Remove(trunkBase);

    /// <summary>
    /// Looks up the planted tree whose trunk rises from <paramref name="trunkBase"/> — which is where a sapling
    /// roots, and the tree's key.
    /// </summary>
    public bool TryGetByBase(BlockPos trunkBase, out TreeShape tree) => _byBase.TryGetValue(trunkBase, out tree);

    /// <summary>Looks up the planted tree a block belongs to as one of its trunk blocks.</summary>
    ///
    /// <remarks>
    /// Looks for a trunk base in the column below the block, up to the tallest trunk a tree can have.
    /// </remarks>
    public bool TryFind(BlockPos block, out TreeShape tree)
    {
        // For example, a block at y = 10 checks for bases at y = 10 down to y = 5.
        for (int height = 0; height < MaxTrunkHeight; height++)
        {
            // IsTrunk is needed because a base found in the column may belong to a tree this block
            // is not part of.
            if (_byBase.TryGetValue(new BlockPos(block.X, block.Y - height, block.Z), out tree) && tree.IsTrunk(block))
            {
                return true;
            }
        }
        tree = default;
        return false;
    }

    /// <summary>Forgets every tree.</summary>
    public void Clear() => _byBase.Clear();
}
