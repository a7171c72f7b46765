using System;
using UnityEngine.InputSystem;

namespace VoxelGame.App;

/// <summary>
/// Which device the player last used: a controller, or the keyboard and mouse. It watches only
/// while something holds it (<see cref="Hold"/>, balanced by <see cref="Let"/>).
/// </summary>
public static class DeviceInUse
{
    private static int _holds;
    private static InputAction _pad;
    private static InputAction _keys;

    /// <summary>Whether the controller was used last.</summary>
    public static bool Gamepad { get; private set; }

    /// <summary>Raised when the device in use changes.</summary>
    public static event Action Changed;

    /// <summary>Starts watching the devices, if nothing held them yet.</summary>
    public static void Hold()
    {
        if (_holds++ > 0) return;
        _pad ??= CodeInputActions.Button("Gamepad In Use", _ => Use(true), GamepadBindings.Anywhere.Any);
        _keys ??= CodeInputActions.Button("Keyboard In Use", _ => Use(false),
            "<Keyboard>/anyKey", "<Mouse>/leftButton", "<Mouse>/rightButton", "<Mouse>/scroll");
        _pad.Enable();
        _keys.Enable();
    }

    /// <summary>Lets go of one hold; the last one stops the watching.</summary>
    public static void Let()
    {
        if (_holds == 0 || --_holds > 0) return;
        _pad.Disable();
        _keys.Disable();
    }

    /// <summary>Takes the keyboard and mouse as the device in use until the controller is used again.</summary>
    public static void ForgetTheGamepad() => Use(false);

    private static void Use(bool gamepad)
    {
        if (Gamepad == gamepad) return;
        Gamepad = gamepad;
        Changed?.Invoke();
    }
}
