namespace VoxelGame.Core.Simulation;

using System;
using System.Collections.Generic;
using System.Linq;
using VoxelGame.Core.World;

/// <summary>
/// The burning torches, and when each one turns into a charred, useless torch on its own -
/// a start a torch brings with it, so one that is already burning is not forgotten.
/// </summary>
internal sealed class TorchFires : WorldSubsystem
{
    private const int CheckIntervalTicks = 50;
    private readonly GameSimulation _simulation;
    private long _clock;
    private readonly Dictionary<BlockPos, long> _burnOutAt = [];
    private readonly List<BlockPos> _burntOut = [];
    private IEnumerable<KeyValuePair<BlockPos, int>> _saved =
        Array.Empty<KeyValuePair<BlockPos, int>>();

    public TorchFires(GameSimulation simulation)
    {
        _simulation = simulation;
    }

    private GameWorld World => _simulation.World;

    public IEnumerable<KeyValuePair<BlockPos, int>> All
    {
        get
        {
            foreach (var (position, burnOutAt) in _burnOutAt)
            {
                yield return new KeyValuePair<BlockPos, int>(position, TicksLeft(burnOutAt));
            }
        }
    }

    public bool TryGetTicksLeft(BlockPos position, out int ticksLeft)
    {
        var found = _burnOutAt.TryGetValue(position, out var burnOutAt);
        ticksLeft = found ? TicksLeft(burnOutAt) : 0;

        return found;
    }
    /// <summary>
    /// Never below 1, since a torch past its time stays lit until the next check puts it out.
    /// </summary>
    private int TicksLeft(long burnOutAt) => (int)Math.Max(1, burnOutAt - _clock);

    /// <summary>
    /// Counts a known torch as having already burnt for the given number of ticks.
    /// </summary>
    public void SetBurnt(BlockPos position, int burntTicks)
    {
        if (_burnOutAt.ContainsKey(position))
        {
            // Positions with no known torch are ignored. A negative count is taken as 0, and at
            // least one tick always remains: with a whole burn of 1000, 300 burnt leaves 700, and
            // 5000 burnt leaves 1.
            _burnOutAt[position] = _clock + Math.Max(1, WholeBurnAt(position) - Math.Max(0, burntTicks));
        }
    }

    public override void OnBlockChanged(
        BlockPos position, BlockId block, byte state)
    {
        if (!InteractionRules.IsBurningTorch(block))
        {
            // Any other block here, a charred torch included, drops the entry.
            _burnOutAt.Remove(position);
            return;
        }

        // A torch that was already burning keeps when it would have gone out.
        // One that was not gets a whole burn.
        if (!_burnOutAt.ContainsKey(position))
        {
            _burnOutAt.Add(
                position, _clock + InteractionRules.BurnTicksOf(block, _simulation.Rules));
        }
    }

    /// <summary>
    /// How long the torch here burns before it goes out, worked out from
    /// whatever block is there.
    /// </summary>
    private int WholeBurnAt(BlockPos position) =>
        InteractionRules.BurnTicksOf(World.GetBlock(position), _simulation.Rules);

    public void TakeSaved(IEnumerable<KeyValuePair<BlockPos, int>> saved)
    {
        _saved = saved ?? throw new ArgumentNullException(nameof(saved));
    }

    public override void AddSought(BlockCatalog blocks, ICollection<BlockId> sought)
    {
        sought.Add(BlockId.Torch);
        sought.Add(BlockId.TarTorch);
    }

    public override void Restore(FoundBlocks found)
    {
        var remaining = new Dictionary<BlockPos, int>();
        foreach (var (position, ticksLeft) in _saved)
        {
            remaining[position] = ticksLeft;
        }
        // Saved times serve one restore only; a later restore gives every found torch a whole
        // burn.
        _saved = Array.Empty<KeyValuePair<BlockPos, int>>();

        foreach (var position in found.Of(BlockId.Torch).Concat(found.Of(BlockId.TarTorch)))
        {
            var wholeBurn = WholeBurnAt(position);
            // A saved time is kept between 1 and a whole burn, so 5000 saved with a whole burn of
            // 1000 becomes 1000. A torch found but not saved gets a whole burn.
            var left = remaining.TryGetValue(position, out var savedLeft)
                ? Math.Max(1, Math.Min(savedLeft, wholeBurn))
                : wholeBurn;

            // Overwrites any time this torch already had.
            _burnOutAt[position] = _clock + left;
        }
    }

    public override bool TryGetStatus(BlockPos position, out BlockStatus status)
    {
        var found = TryGetTicksLeft(position, out var ticksLeft);
        status = found ? BlockStatus.OfTorch(ticksLeft) : BlockStatus.Nothing;

        return found;
    }

    public override void Tick()
    {
        _clock++;
        // Burn-outs are only checked every 50 ticks, so a torch goes out up to 49 ticks after its
        // time.
        if (_clock % CheckIntervalTicks != 0 || _burnOutAt.Count == 0)
        {
            return;
        }

        // Setting the block fires OnBlockChanged, which mutates _burnOutAt -
        // so the torches that have burnt out are gathered first and put out after.
        foreach (var (position, burnOutAt) in _burnOutAt)
        {
            if (burnOutAt <= _clock)
            {
                _burntOut.Add(position);
            }
        }

        foreach (var position in _burntOut)
        {
            // The torch keeps its state; only the block changes.
            World.SetBlock(position, BlockId.BurntTorch, World.GetState(position));
        }
        // The list is kept for reuse and must be empty before the next check.
        _burntOut.Clear();
    }
}
