using System;
using UnityEngine;

namespace VoxelGame.App
{
    /// <summary>
    /// Opens the game as a borderless window filling the monitor it starts on.
    ///
    /// It leaves the display alone when the game is run from the editor or
    /// in batch mode, when it is already in exclusive full screen, or when
    /// the command line asks for a screen size or mode itself.
    /// </summary>
    public static class FullScreenAtStart
    {
        /// <summary>The command-line options that choose the screen size or mode.</summary>
        static readonly string[] ScreenOptions =
        {
            "-screen-width",
            "-screen-height",
            "-screen-fullscreen",
            "-popupwindow",
            "-window-mode",
        };

        /// <summary>Whether the window should become a borderless window the size of the display.</summary>
        public static bool ShouldFill(
            FullScreenMode mode, int width, int height,
            int displayWidth, int displayHeight)
        {
            // Exclusive full screen is left as it is, and a display that reports no size gives
            // nothing to fill.
            if (mode == FullScreenMode.ExclusiveFullScreen || displayWidth <= 0 || displayHeight <= 0)
                return false;
            // Only a borderless window already the exact size of the display is left alone; a
            // window the display's size but in windowed mode still fills.
            return mode != FullScreenMode.FullScreenWindow
                || width != displayWidth || height != displayHeight;
        }

        /// <summary>
        /// Whether the arguments set the screen size or mode themselves.
        /// Width and height alone also count.
        /// </summary>
        public static bool AskedForAScreen(string[] arguments)
        {
            // A null argument list counts as none. Each argument must equal an option whole,
            // though case is ignored, so "-Screen-Width" counts.
            foreach (string argument in arguments ?? Array.Empty<string>())
                foreach (string option in ScreenOptions)
                    if (string.Equals(argument, option, StringComparison.OrdinalIgnoreCase))
                        return true;
            return false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void FillAtStart()
        {
            // The editor keeps its own display mode in its preferences,
            // and a headless title runs no window at all.
            if (Application.isEditor || Application.isBatchMode) return;

            DisplayInfo display = Screen.mainWindowDisplayInfo;
            // A display that reports a zero size falls back to the current resolution.
            int displayWidth = display.width > 0 ? display.width : Screen.currentResolution.width;
            int displayHeight = display.height > 0 ? display.height : Screen.currentResolution.height;
            // Logged before either check can return, so every launch records how it started.
            Debug.Log(
                $"[Display] Started at {Screen.width} x {Screen.height}, "
                + $"{Screen.fullScreenMode}, on a display of {displayWidth} x {displayHeight}.");

            if (AskedForAScreen(Environment.GetCommandLineArgs())) return;
            if (!ShouldFill(Screen.fullScreenMode, Screen.width, Screen.height,
                    displayWidth, displayHeight)) return;

            Debug.Log($"[Display] Filling the display: {displayWidth} x {displayHeight}, borderless.");
            Screen.SetResolution(displayWidth, displayHeight, FullScreenMode.FullScreenWindow);
        }
    }
}
