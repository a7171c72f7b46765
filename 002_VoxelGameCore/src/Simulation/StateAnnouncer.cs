using System;
using System.Collections.Generic;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// Announces one of a player's status values (health, play mode...) to them.
/// When the value changes, call <see cref="Mark"/>; the next announcement then adds the
/// <see cref="IGameEvent"/> that describes it.
/// </summary>
internal sealed class StateAnnouncer
{
    private readonly Func<IGameEvent?> _announce;

    public StateAnnouncer(Func<IGameEvent?> announce, bool atJoining)
    {
        _announce = announce ?? throw new ArgumentNullException(nameof(announce));
        AtJoining = atJoining;
    }

    /// <summary>Whether the status is announced to a joining player.</summary>
    public bool AtJoining { get; }

    /// <summary>Whether the value changed since it was last announced. See <see cref="Mark"/>.</summary>
    public bool IsMarked { get; private set; }

    /// <summary>Marks the value as changed.</summary>
    public void Mark() => IsMarked = true;

    /// <summary>Announces the value if it was marked.</summary> 
    public void AnnounceChanges(List<IGameEvent> events)
    {
        if (IsMarked)
            Announce(events);
    }

    /// <summary>Announces the value to a joining player if <see cref="AtJoining"/>; otherwise clears <see cref="IsMarked"/>.</summary>
    public void AnnounceAtJoining(List<IGameEvent> events)
    {
        // A status that is not announced on joining loses its pending mark, so it will not be
        // announced later either.
        if (AtJoining)
            Announce(events);
        else
            IsMarked = false;
    }

    private void Announce(List<IGameEvent> events)
    {
        // The mark is cleared before the callback runs, so a Mark made inside the callback
        // survives. A null event still clears the mark.
        IsMarked = false;
        if (_announce() is { } @event) events.Add(@event);
    }
}
