using System;
using System.Collections.Generic;
using System.Linq;
using VoxelGame.Core.Mathematics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// Growth of saplings into trees.
/// </summary>
/// <remarks>
/// How long a sapling needs depends only on its position, the world seed and the game rules.
/// </remarks>
internal sealed class SaplingGrowth : WorldSubsystem
{
    /// <summary>Ticks between two growth checks.</summary>
    private const int CheckIntervalTicks = 50;

    /// <summary>Salt for the per-sapling bits.</summary>
    private const ulong Salt = 0x05A9_11A6_0000_0007;

    private readonly GameSimulation _simulation;
    private readonly List<IGameEvent> _events;
    private readonly Func<BlockPos, BlockId> _getBlock;

    private long _ticks;
    private readonly Dictionary<BlockPos, int> _grown = new();
    private readonly List<BlockPos> _due = new();

    public SaplingGrowth(GameSimulation simulation, List<IGameEvent> events)
    {
        _simulation = simulation;
        _events = events;
        // Reads _simulation.World on each call, so it always sees the current world.
        _getBlock = position => _simulation.World.GetBlock(position);
    }

    private GameWorld World => _simulation.World;
    private GameRules Rules => _simulation.Rules;

    /// <summary>Accumulated growth ticks per sapling.</summary>
    public IEnumerable<KeyValuePair<BlockPos, int>> All => _grown;

    public bool TryGetGrown(BlockPos position, out int ticks) => _grown.TryGetValue(position, out ticks);

    /// <summary>How many ticks this sapling needs to grow.</summary>
    public int TicksNeeded(BlockPos position)
    {
        // The upper bound is raised to at least min, so the range is never empty. If max is below
        // min, every sapling needs exactly min ticks.
        var (min, max) = (Rules.SaplingGrowMinTicks, Math.Max(Rules.SaplingGrowMinTicks, Rules.SaplingGrowMaxTicks));
        // Example: with min 1000 and max 1999 the modulus is 1000, giving 1000 to 1999 depending
        // on the position.
        return min + (int)(Bits(position) % (ulong)(max - min + 1));
    }

    public override void OnBlockChanged(BlockPos position, BlockId block, byte state)
    {
        // A new sapling starts at 0 ticks. A sapling that is already tracked keeps its progress
        // when its state changes.
        if (!Trees.IsSapling(block)) _grown.Remove(position);
        else if (!_grown.ContainsKey(position)) _grown[position] = 0;

        // A planted tree whose base no longer holds its wood is no longer a planted tree.
        if (World.PlantedTrees.TryGetByBase(position, out var tree) && block != tree.Wood)
        {
            World.PlantedTrees.Remove(position);
            _events.Add(new PlantedTreeEvent(tree, false));
        }
    }

    private IEnumerable<KeyValuePair<BlockPos, int>> _savedSaplings = Array.Empty<KeyValuePair<BlockPos, int>>();
    private IEnumerable<TreeShape> _savedTrees = Array.Empty<TreeShape>();

    /// <summary>Keeps the state saved with the world for the coming <see cref="Restore"/>.</summary>
    public void TakeSaved(IEnumerable<KeyValuePair<BlockPos, int>> saplings, IEnumerable<TreeShape> trees)
    {
        _savedSaplings = saplings ?? throw new ArgumentNullException(nameof(saplings));
        _savedTrees = trees ?? throw new ArgumentNullException(nameof(trees));
    }

    public override void AddSought(BlockCatalog blocks, ICollection<BlockId> sought)
    {
        // Both sapling kinds.
        sought.Add(BlockId.Sapling);
        sought.Add(BlockId.SpruceSapling);
    }

    public override void Restore(FoundBlocks found)
    {
        foreach (var tree in _savedTrees)
            World.PlantedTrees.Add(tree);
        // Cleared after use, so a later Restore does not add the same trees again.
        _savedTrees = Array.Empty<TreeShape>();

        // Every sapling found in the world is tracked; saved progress carries over.
        var stored = new Dictionary<BlockPos, int>();
        foreach (var (position, ticks) in _savedSaplings) stored[position] = ticks;
        _savedSaplings = Array.Empty<KeyValuePair<BlockPos, int>>();

        // Only saplings present in the world are tracked. Saved progress for positions that no
        // longer hold a sapling is dropped, and negative saved ticks become 0.
        foreach (var position in found.Of(BlockId.Sapling).Concat(found.Of(BlockId.SpruceSapling)))
            _grown[position] = stored.TryGetValue(position, out var ticks) ? Math.Max(0, ticks) : 0;
    }

    public override bool TryGetStatus(BlockPos position, out BlockStatus status)
    {
        if (!TryGetGrown(position, out var ticks))
        {
            status = BlockStatus.Nothing;
            return false;
        }

        status = BlockStatus.OfSapling(ticks, TicksNeeded(position), WaitOf(position));
        return true;
    }

    /// <summary>What a sapling is waiting for. None if it is ready to grow.</summary>
    public SaplingWait WaitOf(BlockPos position) => WaitOf(position, out _);

    public override void Tick()
    {
        _ticks++;
        // Progress goes up in steps of 50. Example: a sapling that needs 1234 ticks is due at
        // 1250, after 25 checks in which it could grow.
        if (_ticks % CheckIntervalTicks != 0 || _grown.Count == 0) return;

        // Iterate over a copy of the keys, since the loop writes into _grown.
        _due.Clear();
        foreach (var position in new List<BlockPos>(_grown.Keys))
        {
            // A sapling that is waiting keeps its ticks but gains none.
            if (!CanGrow(position, out _)) continue;
            var next = _grown[position] + CheckIntervalTicks;
            _grown[position] = next;
            if (next >= TicksNeeded(position)) _due.Add(position);
        }

        // Growing happens after the loop because placing the trunk removes entries from _grown.
        foreach (var position in _due) Grow(position);
    }

    /// <summary>Whether the bush at its current location has a sky above it and a place for the tree.</summary>
    public bool CanGrow(BlockPos position, out TreeShape tree) => WaitOf(position, out tree) is SaplingWait.None;

    /// <summary>
    /// The sky light that falls straight down to <paramref name="position"/>: 15 at the top of the
    /// world, less each block's filter on the way, and none once a filter of 15 stops it.
    /// </summary>
    private static int SkyFromAbove(Func<BlockPos, BlockId> getBlock, BlockCatalog blocks, BlockPos position, int maxY)
    {
        int carried = 15;
        for (int y = maxY - 1; y > position.Y && carried > 0; y--)
        {
            int filter = blocks.LightFilterOf(getBlock(new BlockPos(position.X, y, position.Z)));
            carried = filter >= 15 ? 0 : Math.Max(0, carried - filter);
        }
        return carried;
    }

    private SaplingWait WaitOf(BlockPos position, out TreeShape tree)
    {
        // The tree shape is computed even when the method returns a wait reason, so callers always
        // get a tree.
        tree = TreeShape.Planted(position, Bits(position), Trees.KindOf(World.GetBlock(position)));

        // A sapling needs nearly full sky light.
        if (SkyFromAbove(
                _getBlock, World.Blocks, position, World.Heights.MaxY) < 14)
            return SaplingWait.NoSky;

        // The trunk needs free air up to its top, below the world's ceiling.
        if (tree.Top + 1 >= World.Heights.MaxY) return SaplingWait.NoRoom;
        // The sapling's own block is not checked because the trunk replaces it.
        for (var y = position.Y + 1; y <= tree.Top; y++)
            if (World.GetBlock(new BlockPos(position.X, y, position.Z)) != BlockId.Air)
                return SaplingWait.NoRoom;

        return SaplingWait.None;
    }

    private void Grow(BlockPos position)
    {
        // Checked again because a tree grown earlier in the same pass may have filled this one's
        // space.
        if (!CanGrow(position, out var tree)) return;

        for (var i = 0; i < tree.TrunkHeight; i++)
            World.SetBlock(tree.TrunkBlock(i), tree.Wood, 0);

        for (var y = tree.CrownBottom; y <= tree.CrownTop; y++)
            for (var dz = -2; dz <= 2; dz++)
                for (var dx = -2; dx <= 2; dx++)
                {
                    var at = new BlockPos(tree.X + dx, y, tree.Z + dz);
                    // Only air becomes foliage, so existing blocks inside the crown are kept.
                    if (tree.BlockAtOffset(dx, y, dz) == tree.Foliage && World.GetBlock(at) == BlockId.Air)
                        World.SetBlock(at, tree.Foliage, 0);
                }

        // The sapling's growth entry is dropped in <see cref="OnBlockChanged"/> once the trunk replaces it.
        World.PlantedTrees.Add(tree);
        _events.Add(new PlantedTreeEvent(tree, true));
    }

    /// <summary>
    /// The uint casts keep only the 32-bit pattern of each value, so negative coordinates mix
    /// without sign extension. unchecked lets the multiplications wrap.
    /// </summary>
    private ulong Bits(BlockPos position) =>
        DeterministicRandom.Mix(unchecked(
            (ulong)(uint)World.Terrain.Seed * 0x9E3779B97F4A7C15UL ^
            (ulong)(uint)position.X * 0xC2B2AE3D27D4EB4FUL ^
            (ulong)(uint)position.Y * 0x27D4EB2F165667C5UL ^
            (ulong)(uint)position.Z * 0x165667B19E3779F9UL ^ Salt));
}
