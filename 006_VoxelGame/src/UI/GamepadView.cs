/*
 * Wraps a Gamepad's two sticks, two triggers and up to four face buttons in input actions built in
 * code and named after the view, for a caller that polls Read. SetEnabled switches every action
 * together and calls DeviceInUse.Hold or Let only when the enabled state actually changes, so each
 * hold is matched by one let. Dispose frees the actions and lets go of the device if the view was
 * still enabled. Face buttons given a null callback get no action at all. The static reticle
 * builder needs no instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelGame.App;

namespace VoxelGame.UI
{
    /// <summary>
    ///     Reads a Gamepad's sticks, triggers and face buttons for a view panel, and builds the reticle drawn on it. The device is only held
    ///     while enabled.
    /// </summary>
    public sealed class GamepadView : IDisposable
    {
        /// <summary>
        /// Limit on a stick's whole magnitude and on each trigger's value; readings at or below it
        /// count as zero.
        /// </summary>
        public const float DeadZone = 0.2f;

        private readonly InputAction _move;
        private readonly InputAction _scroll;
        private readonly InputAction _zoomIn;
        private readonly InputAction _zoomOut;
        private readonly List<InputAction> _buttons = new();
        /// <summary>
        /// True while this view holds the device; it guards the Hold and Let calls so each happens
        /// once per change of state.
        /// </summary>
        private bool _enabled;

        public GamepadView(string name, Action south, Action east, Action west, Action north)
        {
            _move = Value($"{name} Move", "<Gamepad>/leftStick", "Vector2");
            _scroll = Value($"{name} Scroll", "<Gamepad>/rightStick", "Vector2");
            _zoomIn = Value($"{name} Zoom In", "<Gamepad>/rightTrigger", "Axis");
            _zoomOut = Value($"{name} Zoom Out", "<Gamepad>/leftTrigger", "Axis");

            AddButton($"{name} South", "<Gamepad>/buttonSouth", south);
            AddButton($"{name} East", "<Gamepad>/buttonEast", east);
            AddButton($"{name} West", "<Gamepad>/buttonWest", west);
            AddButton($"{name} North", "<Gamepad>/buttonNorth", north);
        }

        /// <summary>
        ///     Whether the view is enabled and the Gamepad is the device in use.
        /// </summary>
        public bool InUse => _enabled && DeviceInUse.Gamepad;

        /// <summary>
        ///     Enables or disables the actions, holding the Gamepad while enabled.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            // The actions are switched on every call, even when the state is unchanged; only the
            // hold below depends on a real change.
            foreach (InputAction action in All())
            {
                if (enabled)
                {
                    action.Enable();
                }
                else
                {
                    action.Disable();
                }
            }

            // A repeated call, such as SetEnabled(true) twice, stops here, so the device is held
            // once, not twice.
            if (enabled == _enabled)
            {
                return;
            }

            _enabled = enabled;

            if (enabled)
            {
                DeviceInUse.Hold();
            }
            else
            {
                DeviceInUse.Let();
            }
        }

        /// <summary>
        ///     The left stick, the trigger pull (positive zooms in), and the right stick - zero inside the dead zone.
        /// </summary>
        public void Read(out Vector2 move, out float zoom, out Vector2 scroll)
        {
            move = Dead(_move.ReadValue<Vector2>());
            scroll = Dead(_scroll.ReadValue<Vector2>());

            float pull = _zoomIn.ReadValue<float>();
            float retreat = _zoomOut.ReadValue<float>();
            // The triggers pull in opposite directions: right 0.8 with left 0.1 gives 0.8 - 0 =
            // 0.8; left 0.5 alone gives -0.5; both fully pulled cancel to 0. Values are not
            // rescaled, so zoom jumps from 0 to just over 0.2 at the threshold.
            zoom = (pull > DeadZone ? pull : 0f) - (retreat > DeadZone ? retreat : 0f);
        }

        /// <summary>
        ///     The reticle - a cross of four cyan strokes and a centre dot, each on a dark rim, hidden until shown.
        /// </summary>
        public static RectTransform CreateReticle(RectTransform parent)
        {
            RectTransform reticle = new GameObject("Gamepad Reticle", typeof(RectTransform)).GetComponent<RectTransform>();
            reticle.SetParent(parent, false);
            // a reticle sits dead centre of the panel
            reticle.anchorMin = reticle.anchorMax = new Vector2(0.5f, 0.5f);
            reticle.sizeDelta = new Vector2(40f, 40f);

            const float thick = 2f;
            const float arm = 12f;
            // Each arm centres 13 units out, so with its rim (14 long) it spans 6 to 20, just
            // reaching the edge of the 40 by 40 reticle.
            const float gap = arm + thick / 2f;

            (Vector2 offset, Vector2 size)[] strokes =
            {
                (new Vector2(-gap, 0f), new Vector2(arm, thick)),
                (new Vector2(gap, 0f), new Vector2(arm, thick)),
                (new Vector2(0f, -gap), new Vector2(thick, arm)),
                (new Vector2(0f, gap), new Vector2(thick, arm)),
                (Vector2.zero, new Vector2(4f, 4f)),
            };

            foreach ((Vector2 offset, Vector2 size) in strokes)
            {
                // The rim is added before its line, so the cyan stroke draws over a dark box one
                // unit wider on each side.
                Image rim = WindowStyle.Box("Rim", reticle, new Color(0f, 0f, 0f, 0.7f));
                RectTransform rimRect = rim.rectTransform;
                rimRect.anchoredPosition = offset;
                rimRect.sizeDelta = size + new Vector2(thick, thick);

                Image line = WindowStyle.Box("Line", reticle, UiPalette.ElectricCyan);
                RectTransform lineRect = line.rectTransform;
                lineRect.anchoredPosition = offset;
                lineRect.sizeDelta = size;
            }

            // The caller shows the reticle when it is needed.
            reticle.gameObject.SetActive(false);

            return reticle;
        }

        public void Dispose()
        {
            foreach (InputAction action in All())
            {
                action.Dispose();
            }

            // Matches SetEnabled: a view disposed while enabled still lets go of the device once.
            if (_enabled)
            {
                _enabled = false;
                DeviceInUse.Let();
            }
        }

        private void AddButton(string name, string binding, Action onPress)
        {
            if (onPress == null)
            {
                return;
            }

            // The callback context is discarded; the callback takes no arguments.
            _buttons.Add(CodeInputActions.Button(name, _ => onPress(), binding));
        }

        private IEnumerable<InputAction> All()
        {
            yield return _move;
            yield return _scroll;
            yield return _zoomIn;
            yield return _zoomOut;

            foreach (InputAction button in _buttons)
            {
                yield return button;
            }
        }

        private static InputAction Value(string name, string binding, string controlType)
        {
            InputAction action = new(name, expectedControlType: controlType);
            action.AddBinding(binding);

            return action;
        }

        private static Vector2 Dead(Vector2 value)
        {
            // The whole vector is tested, so (0.15, 0.15), about 0.21 long, passes unchanged even
            // though each axis is under 0.2.
            return value.magnitude > DeadZone ? value : Vector2.zero;
        }
    }
}
