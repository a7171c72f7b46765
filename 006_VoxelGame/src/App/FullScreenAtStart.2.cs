using System;
using UnityEngine;

namespace VoxelGame.App
{
    /// <summary>
    /// Opens the game as a borderless window over the whole display, unless the command line
    /// asks for a screen or the game runs exclusive full screen.
    /// </summary>
    public static class FullScreenAtStart
    {
        // The launcher's own screen options; any of them leaves the screen as asked.
        private static readonly string[] ScreenOptions =
        {
            "-screen-width", "-screen-height", "-screen-fullscreen", "-popupwindow", "-window-mode"
        };

        /// <summary>Whether a window opened at this size fills the display it is on, as the setting has it done.</summary>
        public static bool ShouldFill(FullScreenMode mode, int width, int height,
            int displayWidth, int displayHeight)
        {
            // Exclusive full screen is left alone. A display size of zero or less is treated as
            // unknown and nothing is changed. Any other window smaller than the display fills it:
            // 1280 x 720 windowed on 1920 x 1080 does; a 1920 x 1080 borderless window there does
            // not.
            if (mode == FullScreenMode.ExclusiveFullScreen || displayWidth <= 0 || displayHeight <= 0)
                return false;

            // A borderless window already at the display's size needs nothing.
            return mode != FullScreenMode.FullScreenWindow
                || width != displayWidth || height != displayHeight;
        }

        /// <summary>Whether the command line explicitly asks for a screen, which the game's own setting then defers to.</summary>
        public static bool AskedForAScreen(string[] arguments)
        {
            // A null array counts as no arguments. Only a whole argument matches, in any case, so
            // "-screen-width=1280" would not count.
            foreach (string argument in (arguments ?? Array.Empty<string>()))
            {
                foreach (string option in ScreenOptions)
                    if (string.Equals(argument, option, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            return false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void FillAtStart()
        {
            // The editor and batch runs keep their own window.
            if (Application.isEditor || Application.isBatchMode)
                return;

            DisplayInfo display = Screen.mainWindowDisplayInfo;
            // A display size of zero falls back to the current resolution.
            int displayWidth = display.width > 0 ? display.width : Screen.currentResolution.width;
            int displayHeight = display.height > 0 ? display.height : Screen.currentResolution.height;
            Debug.Log($"[Display] Started at {Screen.width} x {Screen.height}, {Screen.fullScreenMode}, " +
                      $"on a display of {displayWidth} x {displayHeight}.");

            if (AskedForAScreen(Environment.GetCommandLineArgs()) || !ShouldFill(
                    Screen.fullScreenMode, Screen.width, Screen.height, displayWidth, displayHeight))
                return;

            Debug.Log($"[Display] Filling the display: {displayWidth} x {displayHeight}, borderless.");
            // Borderless at the display's size, not exclusive, so the next start sees
            // FullScreenWindow at full size and changes nothing.
            Screen.SetResolution(displayWidth, displayHeight, FullScreenMode.FullScreenWindow);
        }
    }
}
