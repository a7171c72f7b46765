using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace VoxelGame.UI {
    /// <summary>A window whose focusable parts are not Unity selectables, so the pad needs help finding and pressing them.</summary>
    public interface IGamepadTargets {
        /// <summary>Fills <paramref name="into"/> with every focusable part: its index and its transform, listed top to bottom.</summary>
        void ListTargets(List<(int, RectTransform)> into);

        /// <summary>The part with <paramref name="target"/>, which must come from <see cref="ListTargets"/>.</summary>
        RectTransform TargetAt(int target);

        /// <summary>Finds the part one step from <paramref name="target"/> in a direction on screen (+x right, -y down), or fails
        /// when there is none that way.</summary>
        bool TryStep(int target, int dx, int dy, out int next);

        /// <summary>Moves the mouse to the part, so the tooltip beside it appears under the cursor exactly as for a mouse.</summary>
        void PointTarget(int target);

        /// <summary>Presses the part with a click.</summary>
        void PressTarget(int target, PointerEventData.InputButton button, bool shift);
    }
}
