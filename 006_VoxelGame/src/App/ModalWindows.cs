using System;
using UnityEngine;
using VoxelGame.Player;

namespace VoxelGame.App
{
    /// <summary>
    /// The one open window of the game: the pause menu, the settings window and
    /// the report dialog all take it, and while one is open the player input is
    /// disabled and the cursor may not be captured.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ModalWindows : MonoBehaviour
    {
        [SerializeField] [Tooltip("Disabled while a window is open.")]
        private PlayerInputReader _playerInput;

        [SerializeField] [Tooltip("Frees the cursor while a window is open.")]
        private CursorLockController _cursor;

        /// <summary>
        /// The window open now; null when none is.
        /// </summary>
        public IModalWindow Current { get; private set; }

        /// <summary>
        /// Whether a window is open.
        /// </summary>
        public bool IsAnyOpen => Current != null;

        /// <summary>
        /// Supplies the references a scene's setup built, and applies the
        /// current open state to them.
        /// </summary>
        public void Configure(PlayerInputReader playerInput,
            CursorLockController cursor)
        {
            _playerInput = playerInput;
            _cursor = cursor;
            Apply();
        }

        /// <summary>
        /// Opens <paramref name="window"/> (again, if it is already the open
        /// one), or refuses while another one takes the game.
        /// </summary>
        public bool TryOpen(IModalWindow window)
        {
            // Null is refused, so a null Current always means no window is open.
            if (window == null)
            {
                throw new ArgumentNullException(nameof(window));
            }

            // Opening the window that is already open succeeds and re-applies the state; any other
            // window is refused until the open one closes.
            if (Current != null && !ReferenceEquals(Current, window))
            {
                return false;
            }

            Current = window;
            Apply();
            return true;
        }

        /// <summary>
        /// Gives the player's input back when the open window closes. A window
        /// that is not the open one is ignored.
        /// </summary>
        public void NotifyClosed(IModalWindow window)
        {
            // A window closing without the hold must not release another window's hold.
            if (!ReferenceEquals(Current, window))
            {
                return;
            }

            Current = null;
            Apply();
        }

        /// <summary>
        /// What Escape does to the open window: a window that can step back
        /// (<see cref="IStepsBackOnEscape"/>) does so first, otherwise it
        /// closes. True when a window was open.
        /// </summary>
        public bool CloseCurrent()
        {
            if (Current == null)
            {
                return false;
            }

            IModalWindow window = Current;

            // A window that steps back stays open and keeps the hold.
            if (window is IStepsBackOnEscape steppable && steppable.StepBack())
            {
                return true;
            }

            // Close may already release the hold through NotifyClosed, as PauseMenu does. The
            // second call is then ignored, because Current no longer matches.
            window.Close();
            NotifyClosed(window);
            return true;
        }

        private void Start()
        {
            // Sets input and cursor for the starting state, so input is enabled when no window is
            // open.
            Apply();
        }

        private void Apply()
        {
            bool open = Current != null;

            if (_playerInput != null) _playerInput.enabled = !open;
            if (_cursor != null) _cursor.CaptureAllowed = !open;
        }
    }
}
