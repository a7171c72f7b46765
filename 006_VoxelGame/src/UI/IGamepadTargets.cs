using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace VoxelGame.UI
{
    /// <summary>
    /// A windowed surface the gamepad can walk.
    /// </summary>
    public interface IGamepadTargets
    {
        /// <summary>Appends the current targets in reading order.</summary>
        void ListTargets(List<(int id, RectTransform target)> into);

        /// <summary>The target a list id currently names. Null once gone.</summary>
        RectTransform TargetAt(int target);

        /// <summary>A d-pad step: the next target in that direction.</summary>
        bool TryStep(int target, int dx, int dy, out int next);

        /// <summary>Hover feedback for the target under the gamepad.</summary>
        void PointTarget(int target);

        /// <summary>Presses a target with the given button.</summary>
        void PressTarget(int target, PointerEventData.InputButton button, bool shift);
    }
}
