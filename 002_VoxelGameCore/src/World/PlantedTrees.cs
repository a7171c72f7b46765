using System.Collections.Generic;

namespace VoxelGame.Core.World;

/// <summary>
/// Every tree a sapling has planted, keyed by where its trunk's ground block is, so asking which tree
/// a block belonged to is a lookup rather than a search.
/// </summary>
public sealed class PlantedTrees
{
    /// <summary>
    /// TryFind looks down at most this far, so from a trunk block six or more above its base the
    /// tree is not found.
    /// </summary>
    private const int MaxTrunkHeight = 6;

    /// <summary>
    /// Keyed by the trunk's lowest block; adding a tree on the same base replaces the tree recorded
    /// there.
    /// </summary>
    private readonly Dictionary<BlockPos, TreeShape> _byBase = new();

    /// <summary>Every planted tree.</summary>
    public IEnumerable<TreeShape> All => _byBase.Values;

    /// <summary>How many trees there are.</summary>
    public int Count => _byBase.Count;

    /// <summary>Records a planted tree.</summary>
    public void Add(TreeShape tree) => _byBase[tree.TrunkBlock(0)] = tree;

    /// <summary>Forgets the tree whose ground block is this — for one whose trunk is gone.</summary>
    public bool Remove(BlockPos trunkBase) => _byBase.Remove(trunkBase);

    /// <summary>The tree whose ground block is this, if there is one.</summary>
    public bool TryGetByBase(BlockPos trunkBase, out TreeShape tree) => _byBase.TryGetValue(trunkBase, out tree);

    /// <summary>
    /// The tree whose trunk a block is part of: looks straight down <see cref="MaxTrunkHeight"/> blocks
    /// for a trunk base whose tree holds this block in its trunk.
    /// </summary>
    public bool TryFind(BlockPos block, out TreeShape tree)
    {
        for (var dy = 0; dy < MaxTrunkHeight; dy++)
        {
            // The trunk check keeps a block that stands over another tree's base, but isn't in
            // that tree's trunk, from matching it.
            if (_byBase.TryGetValue(new BlockPos(block.X, block.Y - dy, block.Z), out tree)
                && tree.IsTrunk(block))
                return true;
        }
        tree = default;
        return false;
    }

    /// <summary>Forgets every tree.</summary>
    public void Clear() => _byBase.Clear();
}
