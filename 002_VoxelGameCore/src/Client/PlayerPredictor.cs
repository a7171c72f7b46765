using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Core.Client;

/// <summary>
/// Inputs the local player has sent that the server has not yet acknowledged. Every step of the
/// movement is recorded until a serial number at or above its own comes back in a snapshot.
/// </summary>
public sealed class PlayerPredictor
{
    /// <summary>
    /// What keeps the list from growing without bound while the server says nothing: five seconds
    /// of inputs. Beyond it the oldest pending input is dropped.
    /// </summary>
    public const int MaxPendingInputs = 250;

    private PlayerMovementSettings _settings;
    private readonly List<MoveCommand> _pending = [];

    public PlayerPredictor(PlayerMovementSettings? settings = null)
    {
        // Without settings the defaults are used.
        _settings = settings ?? PlayerMovementSettings.Default;
    }

    /// <summary>What <see cref="Predict"/> and <see cref="Reconcile"/> step with.</summary>
    public PlayerMovementSettings Settings
    {
        get => _settings;
        // Assigning null brings back the defaults rather than leaving the predictor without
        // settings.
        set => _settings = value ?? PlayerMovementSettings.Default;
    }

    /// <summary>
    /// The state as the player's machine currently sees it: the last authoritative state with
    /// every still-pending input applied on top.
    /// </summary>
    public PlayerState Predicted { get; private set; }

    /// <summary>Whether any authoritative state has been given yet.</summary>
    public bool HasState { get; private set; }

    public int PendingInputCount => _pending.Count;

    /// <summary>The sequence number the last <see cref="Predict"/> call used.</summary>
    public int LastSequence { get; private set; }

    /// <summary>
    /// Whether the player is flying. Every predicted and replayed step uses it, so prediction
    /// moves the same way the server does.
    /// </summary>
    public bool CanFly { get; set; }

    /// <summary>Puts the predictor at an authoritative state.</summary>
    public void Reset(PlayerState state)
    {
        // Pending inputs are kept. Reset moves only the predicted state, and the next Reconcile
        // replays those inputs on top of the server's state.
        Predicted = state;
        HasState = true;
    }

    /// <summary>
    /// Predicts one step of movement from an input: steps the local state, remembers the input
    /// as pending, and returns it with its serial number so it can be sent to the server.
    /// </summary>
    public MoveCommand Predict(PlayerInput input, IShapeGrid collision)
    {
        // Stepping needs a starting state. Without one, Predicted would still be the default
        // state.
        if (!HasState)
        {
            throw new InvalidOperationException("Call Reset or Reconcile with a server state first.");
        }

        // Sequences start at 1 and rise by one per call. Reset and Reconcile leave the count
        // alone, so sequences keep rising across them.
        int sequence = LastSequence + 1;
        LastSequence = sequence;

        var command = new MoveCommand(sequence, input);
        _pending.Add(command);
        // The new input is added before the cap is checked, so the list reaches 251 and goes back
        // to 250. The dropped input is not replayed by any later Reconcile.
        if (_pending.Count > MaxPendingInputs)
        {
            // Over the cap: the oldest pending input is dropped.
            _pending.RemoveAt(0);
        }

        // 0.02 s is one server tick at fifty ticks a second. Reconcile replays with the same step,
        // so a replay repeats the original prediction.
        Predicted = PlayerMovement.Step(Predicted, input, 0.02f, collision, _settings, CanFly);
        return command;
    }

    /// <summary>
    /// Reconciles against a snapshot the server just made: every pending input up to and
    /// including <paramref name="lastInputSequence"/> is dropped, then every input still
    /// pending is applied on top of the server's state in order — so whatever the server had
    /// already simulated is not repeated but nothing still unacknowledged is lost. Returns how
    /// much the displayed position has jumped: the corrected position minus the prediction it
    /// replaces.
    /// </summary>
    public Vector3 Reconcile(PlayerState serverState, int lastInputSequence, IShapeGrid collision)
    {
        int acknowledged = 0;
        // Pending inputs are in rising sequence order, so the acknowledged ones form a prefix. A
        // lastInputSequence below all of them drops nothing.
        while (acknowledged < _pending.Count && _pending[acknowledged].Sequence <= lastInputSequence)
        {
            acknowledged++;
        }

        _pending.RemoveRange(0, acknowledged);

        // Replaying starts from the server's state, not from Predicted, so the server's correction
        // is what the pending inputs build on.
        PlayerState corrected = serverState;
        foreach (MoveCommand command in _pending)
        {
            corrected = PlayerMovement.Step(
                corrected, command.Input, 0.02f, collision, _settings, CanFly);
        }

        // Before any state the jump is zero, not measured from a default position. Example: a
        // prediction at x 10.0 corrected to x 10.3 returns +0.3.
        Vector3 correction = HasState ? corrected.Position - Predicted.Position : Vector3.Zero;
        Predicted = corrected;
        HasState = true;

        return correction;
    }
}
