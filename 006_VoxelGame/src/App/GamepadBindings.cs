using UnityEngine.InputSystem;

namespace VoxelGame.App
{
    /// <summary>
    /// The controller's buttons, in one place, because bindings must not be
    /// scattered as string literals across the codebase.
    ///
    /// Alternative controls are listed one path each rather than combined
    /// into a single path.
    /// </summary>
    public static class GamepadBindings
    {
        public static class Anywhere
        {
            /// <summary>
            /// Anywhere bindings pass Holds even while LB is held or a window is open.
            /// </summary>
            public const string Pause = "<Gamepad>/start";                       // Menu
            public const string Inventory = "<Gamepad>/buttonNorth";             // Y
            public const string Map = "<Gamepad>/rightShoulder";                 // RB

            /// <summary>Anything on a controller, each spelled out.</summary>
            public static readonly string[] Any =
            {
                "<Gamepad>/<Button>", "<Gamepad>/dpad",
                "<Gamepad>/leftStick", "<Gamepad>/rightStick",
            };
        }

        /// <summary>
        /// While a modal window is open, Holds drops game presses, so these can share buttons with
        /// the game's.
        /// </summary>
        public static class Window
        {
            public const string InventoryTake = "<Gamepad>/buttonSouth";         // A
            public const string InventoryTakeHalf = "<Gamepad>/buttonWest";      // X
            public const string InventoryBack = "<Gamepad>/buttonEast";          // B
            public const string InventoryQuickMove = "<Gamepad>/rightShoulder";  // RB
            public const string InventoryThrow = "<Gamepad>/leftShoulder";       // LB
            public const string InventoryPreviousTab = "<Gamepad>/leftTrigger";  // LT
            public const string InventoryNextTab = "<Gamepad>/rightTrigger";     // RT
            public const string InventoryRecipeTree = "<Gamepad>/select";        // View

            /// <summary>The D-pad, and LS, which serve the same controls.</summary>
            public static readonly string[] InventoryNavigate =
                { "<Gamepad>/dpad", "<Gamepad>/leftStick" };

            public const string ViewMove = "<Gamepad>/leftStick";
            public const string ViewScroll = "<Gamepad>/rightStick";
            public const string ViewZoomIn = "<Gamepad>/rightTrigger";           // RT
            public const string ViewZoomOut = "<Gamepad>/leftTrigger";          // LT
            public const string ViewSouth = "<Gamepad>/buttonSouth";            // A
            public const string ViewEast = "<Gamepad>/buttonEast";              // B
            public const string ViewWest = "<Gamepad>/buttonWest";              // X
            public const string ViewNorth = "<Gamepad>/buttonNorth";            // Y
        }

        public static class Menu
        {
            public const string Back = "<Gamepad>/buttonEast";                  // B

            /// <summary>
            /// The directions that move the focus, and A to pick.
            /// </summary>
            public static readonly string[] Focus =
            {
                "<Gamepad>/dpad/up", "<Gamepad>/dpad/down",
                "<Gamepad>/dpad/left", "<Gamepad>/dpad/right",
                "<Gamepad>/leftStick/up", "<Gamepad>/leftStick/down",
                "<Gamepad>/leftStick/left", "<Gamepad>/leftStick/right",
                "<Gamepad>/buttonSouth",                                        // A, like Enter
            };
        }

        public static class Game
        {
            /// <summary>
            /// While LB is held, Holds drops every controller press in the game, so LB with another
            /// button is not also read as that button alone.
            /// </summary>
            public const string Modifier = "<Gamepad>/leftShoulder";             // LB
            public const string ResourceHelp = "<Gamepad>/select";              // View
            public const string DebugOverlay = "<Gamepad>/select";              // View

            /// <summary>
            /// Place on LT is also held back while LB is down.
            /// </summary>
            public const string Place = "<Gamepad>/leftTrigger";                 // LT
            public const string Break = "<Gamepad>/buttonWest";                  // X
        }

        /// <summary>
        /// Game input passes through Holds' filter; Anywhere input never does.
        /// </summary>
        public enum Where { Game, Anywhere }

        /// <summary>
        /// Whether an action may act on a control's input.
        ///
        /// Anywhere, and for any device but a controller, it always may. In
        /// the game, a controller's press counts only while the left shoulder
        /// is not held and no modal window is open.
        /// </summary>
        public static bool Holds(InputAction.CallbackContext context, Where where,
            ModalWindows windows)
        {
            // Input with no control behind it always passes.
            if (where == Where.Anywhere || context.control == null)
                return true;
            // Keyboard, mouse and every other device but a controller are never filtered.
            if (!(context.control.device is UnityEngine.InputSystem.Gamepad gamepad))
                return true;

            // A null set of windows counts as none open.
            return !gamepad.leftShoulder.isPressed
                && (windows == null || !windows.IsAnyOpen);
        }
    }
}
