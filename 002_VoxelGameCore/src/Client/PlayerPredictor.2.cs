using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Core.Client;

// The client's guess at the local player. Every input is applied here at
// once and remembered together with its sequence number. When the server's
// state arrives, it is taken as it stands and the inputs it has not counted
// yet are replayed on top, so the player does not snap back.
public sealed class PlayerPredictor
{
    // Bound on the remembered inputs, so inputs the server never confirms
    // are not kept forever.
    public const int MaxPendingInputs = 250;

    private PlayerMovementSettings _settings;
    private readonly List<MoveCommand> _pending = new();

    public PlayerPredictor(PlayerMovementSettings? settings = null)
    {
        // A null argument falls back to the defaults, so Step never receives null settings.
        _settings = settings ?? PlayerMovementSettings.Default;
    }

    public PlayerMovementSettings Settings
    {
        get => _settings;
        set => _settings = value ?? PlayerMovementSettings.Default;
    }

    // Where the local player is predicted to be now.
    public PlayerState Predicted { get; private set; }

    public bool HasState { get; private set; }

    public int PendingInputCount => _pending.Count;

    // The sequence number of the last input generated, for the server's
    // echo. Numbering starts at 1.
    public int LastSequence { get; private set; }

    // Set from the server: whether the player may fly.
    public bool CanFly { get; set; }

    // Takes the server as the truth, with nothing to reconcile against. For
    // the start of a session.
    public void Reset(PlayerState state)
    {
        Predicted = state;
        HasState = true;
    }

    // Applies one input at once, as a command: numbering and the queue it is
    // set aside in happen together, in one place, so reconciliation can never
    // see a number used twice or a gap in the queue.
    public MoveCommand Predict(PlayerInput input, IShapeGrid? collision)
    {
        if (!HasState)
        {
            throw new InvalidOperationException("Call Reset or Reconcile with a server state first.");
        }

        // LastSequence starts at 0, so the first command is numbered 1 and each later one adds 1.
        var command = new MoveCommand(LastSequence + 1, input);
        LastSequence = command.Sequence;
        _pending.Add(command);
        // When the queue is full, the oldest input is dropped. After 251 unconfirmed inputs,
        // sequence 1 is lost and a replay starts from 2.
        if (_pending.Count > MaxPendingInputs)
        {
            _pending.RemoveAt(0);
        }

        // 0.02 seconds is one tick at fifty per second. Reconcile replays with the same step, so
        // both paths move the player alike.
        Predicted = PlayerMovement.Step(Predicted, input, 0.02f, collision, _settings, CanFly);
        return command;
    }

    // Takes the player's state from the server and replays every input it
    // has not counted. Returns how far the replay moved the player: the gap
    // between the reconciled position and the previous prediction.
    public Vector3 Reconcile(PlayerState serverState, int lastInputSequence, IShapeGrid? collision)
    {
        // Pending commands are in rising sequence order, so the ones the server counted form a
        // prefix. The scan stops at the first it has not counted.
        var processed = 0;
        while (processed < _pending.Count && _pending[processed].Sequence <= lastInputSequence)
        {
            processed++;
        }
        _pending.RemoveRange(0, processed);

        // The replay starts from the server's state, never from the old prediction.
        var state = serverState;
        foreach (var command in _pending)
        {
            state = PlayerMovement.Step(state, command.Input, 0.02f, collision, _settings, CanFly);
        }

        // With no earlier prediction there is nothing to compare against, so the first reconcile
        // reports no correction.
        var correction = HasState ? state.Position - Predicted.Position : Vector3.Zero;
        Predicted = state;
        HasState = true;
        return correction;
    }
}
