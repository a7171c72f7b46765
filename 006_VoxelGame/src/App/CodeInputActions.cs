using System;
using UnityEngine.InputSystem;

namespace VoxelGame.App;

/// <summary>
/// Builds <see cref="InputAction"/>s in code.
///
/// Enabling is never automatic. A constructed action is inert until its owner calls Enable.
/// </summary>
public static class CodeInputActions
{
    /// <summary>
    /// One button action with the given bindings and callback. The action is not enabled; its
    /// owner decides when the button becomes live.
    /// </summary>
    public static InputAction Button(
        string name, Action<InputAction.CallbackContext> onPress, params string[] bindings)
    {
        // Throwing before construction means no half-built action is returned.
        if (onPress == null)
        {
            throw new ArgumentNullException(nameof(onPress));
        }

        var action = new InputAction(name, InputActionType.Button);
        // With no bindings the action is still returned, but nothing can trigger it.
        foreach (var path in bindings)
        {
            action.AddBinding(path);
        }
        // Only the performed phase calls back. For a button, that is the press.
        action.performed += onPress;
        return action;
    }
}
