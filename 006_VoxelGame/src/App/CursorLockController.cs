using UnityEngine;
using UnityEngine.InputSystem;

namespace VoxelGame.App;

/// <summary>
/// Enforces the game's cursor rule. While capture is allowed, a left click locks the cursor for
/// in-world play. Otherwise the cursor stays free.
/// </summary>
[DisallowMultipleComponent]
public sealed class CursorLockController : MonoBehaviour
{
    /// <summary>
    /// Whether the cursor may be locked. While this component is active, setting the value locks
    /// or releases the cursor at once. While it is true, a left click locks a released cursor
    /// again.
    /// </summary>
    public bool CaptureAllowed
    {
        get => _captureAllowed;
        set
        {
            // While the component is inactive the value is only stored, and Start or the next
            // Update applies it.
            _captureAllowed = value;
            if (isActiveAndEnabled)
            {
                SetLocked(value);
            }
        }
    }

    private bool _captureAllowed = true;

    // Start applies the initial state; Update locks again on a left click.
    private void Start()
    {
        SetLocked(_captureAllowed);
    }

    private void Update()
    {
        // Mouse.current is null when no mouse is present. The lock-state check avoids setting the
        // lock again on every click while already locked.
        if (_captureAllowed && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame
            && Cursor.lockState != CursorLockMode.Locked)
        {
            SetLocked(true);
        }
    }

    // Release the cursor if anything disables this behaviour, so the game never holds the
    // cursor while nothing is in charge of it.
    private void OnDisable()
    {
        SetLocked(false);
    }

    private static void SetLocked(bool locked)
    {
        // The cursor is hidden exactly while it is locked.
        Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !locked;
    }
}
