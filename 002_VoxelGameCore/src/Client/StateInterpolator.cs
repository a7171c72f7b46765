using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Physics;

namespace VoxelGame.Core.Client;

/// <summary>
/// Smoothly places another player between their recent authoritative snapshots: what the
/// player's own screen shows for everyone else, delayed by a little so there are usually two
/// snapshots to blend between. The position is blended; the rest of the state is taken from
/// the nearer snapshot.
/// </summary>
public sealed class StateInterpolator
{
    /// <summary>How far behind the newest snapshot playback sits, in ticks (60 ms).</summary>
    public const float DefaultDelayTicks = 3f;

    /// <summary>A gap between two snapshots longer than this is a teleport: shown as-is, not
    /// walked through.</summary>
    public const float TeleportDistance = 4f;

    /// <summary>
    /// Only the newest 64 snapshots are held. Older ones fall off the front.
    /// </summary>
    private const int MaxSnapshots = 64;
    /// <summary>
    /// This is the floor of the resync tolerance. With a small or zero delay, small drift alone
    /// does not force a resync.
    /// </summary>
    private const float MinResyncTicks = 4f;

    private readonly float _delayTicks;
    private double _playbackTick;
    private readonly List<(long Tick, PlayerState State)> _snapshots = new();

    public StateInterpolator(float delayTicks = DefaultDelayTicks)
    {
        // A negative delay is taken as zero.
        _delayTicks = Math.Max(0f, delayTicks);
    }

    /// <summary>Whether any snapshot has been given yet.</summary>
    public bool HasState => _snapshots.Count > 0;

    /// <summary>The newest state given, or the default before any.</summary>
    public PlayerState Latest =>
        _snapshots.Count > 0 ? _snapshots[^1].State : default;

    /// <summary>Where playback sits on the server's tick scale — for measuring how far behind it is.</summary>
    public double PlaybackTick => _playbackTick;

    /// <summary>
    /// Adds one snapshot. Snapshots at or before the newest one already held are dropped:
    /// ticks only move forward.
    /// </summary>
    public void Add(long tick, PlayerState state)
    {
        // Repeated or out-of-order ticks are ignored. This keeps the list strictly rising by tick,
        // which the search and division in TrySample rely on.
        if (_snapshots.Count > 0 && tick <= _snapshots[^1].Tick)
        {
            return;
        }

        bool first = _snapshots.Count == 0;
        _snapshots.Add((tick, state));
        if (_snapshots.Count > MaxSnapshots)
        {
            _snapshots.RemoveAt(0);
        }

        if (first)
        {
            // Playback starts one delay behind the first snapshot. Example: tick 100 with delay 3
            // starts at 97, and that snapshot is held until later ones arrive.
            _playbackTick = tick - _delayTicks;
        }
    }

    /// <summary>
    /// Moves playback along at the server's rate, by <paramref name="deltaTime"/> seconds of
    /// display time. If it has drifted too far from the newest snapshot minus the delay — more
    /// than twice the delay, and at least <see cref="MinResyncTicks"/> — it is put back there.
    /// </summary>
    public void Advance(float deltaTime)
    {
        if (_snapshots.Count == 0)
        {
            return;
        }

        // At fifty ticks a second, 0.016 s of display time moves playback 0.8 ticks.
        _playbackTick += deltaTime * 50f;

        double newest = _snapshots[^1].Tick - _delayTicks;
        // A delay of 3 gives a tolerance of 6 ticks. Delays of 1 and 0 both give the floor of 4.
        double tolerance = Math.Max(2f * _delayTicks, MinResyncTicks);
        if (Math.Abs(_playbackTick - newest) > tolerance)
        {
            // Playback jumps straight to the target and is not eased back.
            _playbackTick = newest;
        }
    }

    /// <summary>
    /// The position and state to show now. Before the first snapshot there is nothing to show;
    /// at or before the oldest it holds that one, at or after the newest it holds that one;
    /// between two it blends, unless they are further apart than <see cref="TeleportDistance"/>,
    /// when the earlier one is held until playback passes the later one. The state comes from
    /// the earlier snapshot before the midpoint and from the later one from then on.
    /// </summary>
    public bool TrySample(out Vector3 position, out PlayerState state)
    {
        position = default;
        state = default;

        if (_snapshots.Count == 0)
        {
            return false;
        }

        // At both ends a snapshot is held rather than extrapolated past.
        if (_playbackTick <= _snapshots[0].Tick)
        {
            return Hold(_snapshots[0].State, out position, out state);
        }

        if (_playbackTick >= _snapshots[^1].Tick)
        {
            return Hold(_snapshots[^1].State, out position, out state);
        }

        // The first snapshot at or after playback, and the one before it.
        int b = 1;
        // This loop cannot run off the end. Playback is above the first tick and below the last,
        // so the list holds at least two snapshots and one of them is at or above playback.
        while (_snapshots[b].Tick < _playbackTick)
        {
            b++;
        }

        (long tickA, PlayerState a) = _snapshots[b - 1];
        (long tickB, PlayerState next) = _snapshots[b];

        // Only the two positions are compared. When playback sits exactly on the later tick, the
        // earlier snapshot is still held.
        if (Vector3.Distance(a.Position, next.Position) > TeleportDistance)
        {
            return Hold(a, out position, out state);
        }

        // tickB is always above tickA, so the divisor is never zero. Example: tickA 100, tickB 104
        // and playback 101 give 0.25.
        float fraction = (float)((_playbackTick - tickA) / (tickB - tickA));
        position = Vector3.Lerp(a.Position, next.Position, fraction);
        // The state is not blended. Exactly halfway goes to the later snapshot.
        state = fraction < 0.5f ? a : next;
        return true;
    }

    private static bool Hold(PlayerState snapshot, out Vector3 position, out PlayerState state)
    {
        position = snapshot.Position;
        state = snapshot;
        return true;
    }
}
