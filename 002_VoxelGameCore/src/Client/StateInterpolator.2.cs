using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Physics;

namespace VoxelGame.Core.Client;

// Players and mobs as the server saw them: a timeline of timestamped states,
// played back a few ticks in the past. What it shows is always between two
// states the server actually reported, so a moving player moves instead of
// appearing in steps; the cost is that a watched player is one delay behind.
//
// The playback runs in the server's ticks, at fifty per second, and is
// resynced when it drifts too far from where it should be.
public sealed class StateInterpolator
{
    // How far behind the newest snapshot the playback runs, in ticks.
    public const float DefaultDelayTicks = 3f;

    // A gap between two snapshots wider than this is a teleport and is shown
    // in a step instead of flown through.
    public const float TeleportDistance = 4f;

    // How many snapshots are kept, and the least drift from the target tick
    // that makes the playback resync.
    private const int MaxSnapshots = 64;
    private const float MinResyncTicks = 4f;

    private readonly float _delayTicks;
    private double _playbackTick;
    private readonly List<(long Tick, PlayerState State)> _snapshots = new();

    public StateInterpolator(float delayTicks = DefaultDelayTicks)
    {
        // A negative delay is clamped to 0, which plays back right on the newest snapshot.
        _delayTicks = Math.Max(0f, delayTicks);
    }

    public bool HasState => _snapshots.Count > 0;

    // The newest state, uninterpolated.
    public PlayerState Latest => _snapshots.Count > 0 ? _snapshots[^1].State : default;

    public double PlaybackTick => _playbackTick;

    public void Add(long tick, PlayerState state)
    {
        // Messages can arrive reordered or a tick late; only a timeline
        // that moves forward is played back.
        if (_snapshots.Count > 0 && tick <= _snapshots[^1].Tick)
        {
            return;
        }

        var first = _snapshots.Count == 0;
        _snapshots.Add((tick, state));
        // At most 64 snapshots are kept. With one per tick that is 1.28 seconds of history.
        if (_snapshots.Count > MaxSnapshots)
        {
            _snapshots.RemoveAt(0);
        }

        // Start the playback one delay behind the first state.
        if (first)
        {
            // With the default delay, a first snapshot at tick 100 starts playback at 97.
            // TrySample holds that snapshot until playback reaches it.
            _playbackTick = tick - _delayTicks;
        }
    }

    // Moves the playback one frame's worth on, and resyncs it if it has
    // drifted too far from one delay behind the newest snapshot.
    public void Advance(float deltaTime)
    {
        if (_snapshots.Count == 0)
        {
            return;
        }

        // deltaTime is in seconds. At fifty ticks per second, a 0.016 s frame moves playback 0.8
        // ticks.
        _playbackTick += deltaTime * 50f;

        var resyncTo = _snapshots[^1].Tick - _delayTicks;
        // The default delay of 3 gives a tolerance of 6 ticks. A delay of 1 still gets 4, so a
        // small delay is not resynced at every small drift.
        var tolerance = Math.Max(2f * _delayTicks, MinResyncTicks);
        if (Math.Abs(_playbackTick - resyncTo) > tolerance)
        {
            _playbackTick = resyncTo;
        }
    }

    // Where the player is drawn: between the two states straddling the
    // playback tick, or held on the nearest when there is nothing to blend.
    public bool TrySample(out Vector3 position, out PlayerState state)
    {
        position = default;
        state = default;

        if (_snapshots.Count == 0)
        {
            return false;
        }

        if (_playbackTick <= _snapshots[0].Tick)
        {
            return Hold(_snapshots[0].State, out position, out state);
        }

        if (_playbackTick >= _snapshots[^1].Tick)
        {
            return Hold(_snapshots[^1].State, out position, out state);
        }

        // Both end cases returned above, so a later snapshot at or past the playback tick exists
        // and the scan stays inside the list.
        var next = 1;
        while (_snapshots[next].Tick < _playbackTick)
        {
            next++;
        }

        (var before, var beforeState) = _snapshots[next - 1];
        (var after, var afterState) = _snapshots[next];

        // A teleport is shown in a step, not flown through.
        const float Teleport = TeleportDistance;
        if (Vector3.Distance(beforeState.Position, afterState.Position) > Teleport)
        {
            return Hold(beforeState, out position, out state);
        }

        // Ticks strictly rise, so after - before is at least 1 and never zero. For example,
        // playback 10.5 between ticks 10 and 12 gives 0.25.
        var amount = (float)((_playbackTick - before) / (after - before));
        position = Vector3.Lerp(beforeState.Position, afterState.Position, amount);

        // The rest of the state is not blended: it switches over halfway
        // through the stretch.
        state = amount < 0.5f ? beforeState : afterState;
        return true;
    }

    // Shows a single state unblended.
    private static bool Hold(PlayerState snapshot, out Vector3 position, out PlayerState state)
    {
        position = snapshot.Position;
        state = snapshot;
        return true;
    }
}
