using System;
using System.Collections.Generic;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Core.Protocol;

/// <summary>Server -> clients: the gameplay events of one committed tick, in deterministic order.</summary>
public sealed class EventBatchMessage
{
    public EventBatchMessage(IReadOnlyList<IGameEvent> events)
    {
        // The list is kept by reference, not copied. Null throws, but an empty batch is allowed.
        Events = events ?? throw new ArgumentNullException(nameof(events));
    }

    public IReadOnlyList<IGameEvent> Events { get; }
}
