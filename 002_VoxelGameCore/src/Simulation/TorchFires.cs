using System;
using System.Collections.Generic;
using System.Linq;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

using Blocks = World.BlockId;

/// <summary>
/// Burns lit torches out. Each lit torch has the clock tick it burns out at. Every
/// <see cref="CheckIntervalTicks"/> ticks the torches that are due become burnt torches.
/// </summary>
internal sealed class TorchFires : WorldSubsystem
{
    private const int CheckIntervalTicks = 50;

    private readonly GameSimulation _simulation;
    private long _clock;
    /// <summary>
    /// Values are absolute clock ticks, not ticks left; only TicksLeft turns them back, relative to
    /// _clock.
    /// </summary>
    private readonly Dictionary<BlockPos, long> _burnOutAt = new();
    private readonly List<BlockPos> _burntOut = new();
    private IEnumerable<KeyValuePair<BlockPos, int>> _saved = Array.Empty<KeyValuePair<BlockPos, int>>();

    public TorchFires(GameSimulation simulation) => _simulation = simulation;

    private GameWorld World => _simulation.World;

    /// <summary>The fires and their ticks left, which the save carries.</summary>
    public IEnumerable<KeyValuePair<BlockPos, int>> All
    {
        get
        {
            foreach (var pair in _burnOutAt)
            {
                yield return new KeyValuePair<BlockPos, int>(pair.Key, TicksLeft(pair.Value));
            }
        }
    }

    /// <summary>The ticks a lit torch has left.</summary>
    public bool TryGetTicksLeft(BlockPos position, out int ticksLeft)
    {
        var lighted = _burnOutAt.TryGetValue(position, out var burnOutAt);
        ticksLeft = lighted ? TicksLeft(burnOutAt) : 0;
        return lighted;
    }

    /// <summary>The ticks a torch has left from the clock it burns out at, at least one.</summary>
    private int TicksLeft(long burnOutAt) => (int)Math.Max(1L, burnOutAt - _clock);

    /// <summary>Sets a lit torch as having already burnt for the given ticks.</summary>
    public void SetBurnt(BlockPos position, int burntTicks)
    {
        if (_burnOutAt.ContainsKey(position))
        {
            // Only an already-lit torch is changed, and negative burnt ticks count as none. E.g. a
            // full burn of 600 with 200 burnt gives clock + 400; with 700 burnt it gives clock +
            // 1.
            _burnOutAt[position] = _clock + Math.Max(1, WholeBurnAt(position) - Math.Max(0, burntTicks));
        }
    }

    public override void OnBlockChanged(BlockPos position, World.BlockId block, byte state)
    {
        // Any other block here, a burnt torch included, ends the fire.
        if (!InteractionRules.IsBurningTorch(block))
        {
            _burnOutAt.Remove(position);
            return;
        }

        // A lit torch whose state changes keeps its burn-out tick rather than starting again.
        if (!_burnOutAt.ContainsKey(position))
        {
            _burnOutAt.Add(position, _clock + InteractionRules.BurnTicksOf(block, _simulation.Rules));
        }
    }

    /// <summary>The full burn time, by the rules, of the torch at a place.</summary>
    private int WholeBurnAt(BlockPos position) => InteractionRules.BurnTicksOf(World.GetBlock(position), _simulation.Rules);

    public void TakeSaved(IEnumerable<KeyValuePair<BlockPos, int>> saved) =>
        _saved = saved ?? throw new ArgumentNullException(nameof(saved));

    public override void AddSought(BlockCatalog blocks, ICollection<World.BlockId> sought)
    {
        sought.Add(Blocks.Torch);
        sought.Add(Blocks.TarTorch);
    }

    /// <summary>
    /// Sets when every found torch burns out: from its saved ticks left where there are any,
    /// capped at its full burn time, else from its full burn time.
    /// </summary>
    public override void Restore(FoundBlocks found)
    {
        var saved = new Dictionary<BlockPos, int>();
        foreach (var pair in _saved)
        {
            saved[pair.Key] = pair.Value;
        }

        // Cleared, so a later Restore starts every torch from its full time.
        _saved = Array.Empty<KeyValuePair<BlockPos, int>>();
        foreach (var position in found.Of(Blocks.Torch).Concat(found.Of(Blocks.TarTorch)))
        {
            var wholeBurn = WholeBurnAt(position);
            // E.g. with a full burn of 600, saved 900 gives 600, saved 0 gives 1, and a torch not
            // in the save gives 600.
            var left = saved.TryGetValue(position, out var ticksLeft)
                ? Math.Max(1, Math.Min(ticksLeft, wholeBurn)) : wholeBurn;
            _burnOutAt[position] = _clock + left;
        }
    }

    /// <summary>The status of a lit torch: its ticks left.</summary>
    public override bool TryGetStatus(BlockPos position, out BlockStatus status)
    {
        var lighted = TryGetTicksLeft(position, out var ticksLeft);
        status = lighted ? BlockStatus.OfTorch(ticksLeft) : BlockStatus.Nothing;
        return lighted;
    }

    public override void Tick()
    {
        _clock++;
        // Due torches are looked at only on multiples of 50, so one can burn out up to 49 ticks
        // after its tick.
        if (_clock % CheckIntervalTicks != 0 || _burnOutAt.Count == 0)
        {
            return;
        }

        // Due torches are gathered first and set in a second pass, so the dictionary is not
        // changed while it is enumerated.
        foreach (var pair in _burnOutAt)
        {
            if (pair.Value <= _clock)
            {
                _burntOut.Add(pair.Key);
            }
        }

        foreach (var position in _burntOut)
        {
            // A burnt-out torch becomes a burnt torch, keeping its state.
            World.SetBlock(position, Blocks.BurntTorch, World.GetState(position));
        }

        _burntOut.Clear();
    }
}
