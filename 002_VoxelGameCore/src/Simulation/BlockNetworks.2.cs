using System;
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// Which blocks are of one kind and joined to each other.
///
/// The networks are rebuilt when asked for after a block of the kind has changed.
/// </summary>
internal sealed class BlockNetworks<TNetwork>
    where TNetwork : class
{
    private readonly Func<BlockId, bool> _isPart;
    /// <summary>
    /// Decides which parts may begin a network. The rest are only reached from one.
    /// </summary>
    private readonly Func<BlockPos, bool> _starts;
    /// <summary>
    /// Given the start and the set of blocks already found, so what it adds there is not started
    /// again.
    /// </summary>
    private readonly Func<BlockPos, HashSet<BlockPos>, TNetwork> _build;

    /// <summary>Every block of this kind, as of the last rebuild.</summary>
    private readonly HashSet<BlockPos> _parts = new();
    private readonly List<TNetwork> _networks = new();
    /// <summary>
    /// Filled only through Claim, and emptied at each rebuild.
    /// </summary>
    private readonly Dictionary<BlockPos, TNetwork> _networkOf = new();
    private bool _dirty;

    public BlockNetworks(Func<BlockId, bool> isPart, Func<BlockPos, bool> starts,
        Func<BlockPos, HashSet<BlockPos>, TNetwork> build)
    {
        _isPart = isPart ?? throw new ArgumentNullException(nameof(isPart));
        _starts = starts ?? throw new ArgumentNullException(nameof(starts));
        _build = build ?? throw new ArgumentNullException(nameof(build));
    }

    /// <summary>Every network, as of the last rebuild. One a block edit has broken is dropped then.</summary>
    public IReadOnlyList<TNetwork> All => _networks;

    public int Count
    {
        get
        {
            Refresh();
            return _networks.Count;
        }
    }

    public bool OnBlockChanged(BlockPos position, BlockId block)
    {
        var isPart = _isPart(block);
        var changed = isPart ? _parts.Add(position) : _parts.Remove(position);
        // Placing a part always marks the networks for rebuild, even on one already in the set.
        // Removing marks them only if the spot was a part.
        if (isPart || changed)
            _dirty = true;
        return isPart;
    }

    /// <summary>
    /// Put back the blocks that were there, so the next rebuild finds the networks the save had.
    /// </summary>
    public void Restore(IEnumerable<BlockPos> parts)
    {
        foreach (var position in parts)
            _parts.Add(position);
        _dirty = true;
    }

    /// <summary>Joins the blocks by whether they touch, and notes which of them start one.</summary>
    public bool Refresh()
    {
        // Only Count rebuilds by itself. All and TryGet give what the last rebuild left.
        if (!_dirty)
            return false;
        _dirty = false;
        _networks.Clear();
        _networkOf.Clear();

        // From the bottom up, so a network is built from its lowest block no matter which order its
        // blocks came to be in the set.
        var ordered = new List<BlockPos>(_parts);
        ordered.Sort(Compare);
        var found = new HashSet<BlockPos>();
        foreach (var position in ordered)
        {
            // A block already taken by an earlier network, or one that cannot start one, is
            // skipped.
            if (found.Contains(position) || !_starts(position))
                continue;
            _networks.Add(_build(position, found));
        }
        return true;
    }

    /// <summary>Names which network a block of this kind is in, for one the network did not find to add itself with.</summary>
    public void Claim(BlockPos position, TNetwork network)
    {
        // The first network to claim a block keeps it.
        if (!_networkOf.ContainsKey(position))
            _networkOf[position] = network;
    }

    /// <summary>The network this one is in.</summary>
    public bool TryGet(BlockPos position, out TNetwork? network) =>
        _networkOf.TryGetValue(position, out network);

    /// <summary>
    /// By height, then Z, then X, the same order as BlockUpdates.BottomUp. Machines in a save are
    /// kept in this order too.
    /// </summary>
    public static int Compare(BlockPos a, BlockPos b)
    {
        if (a.Y != b.Y)
            return a.Y.CompareTo(b.Y);
        if (a.Z != b.Z)
            return a.Z.CompareTo(b.Z);
        return a.X.CompareTo(b.X);
    }
}
