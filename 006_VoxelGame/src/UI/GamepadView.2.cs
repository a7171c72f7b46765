using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelGame.App;

namespace VoxelGame.UI
{
    /// <summary>
    /// What a gamepad does inside a screen: four face buttons, two sticks and two triggers, read
    /// as actions while the screen is open. It does not decide what the buttons do; every screen
    /// supplies its own handlers.
    /// </summary>
    public sealed class GamepadView : IDisposable
    {
        /// <summary>Below this travel a stick or trigger counts as at rest.</summary>
        public const float DeadZone = 0.2f;

        private readonly InputAction _move;
        private readonly InputAction _scroll;
        private readonly InputAction _zoomIn;
        private readonly InputAction _zoomOut;
        private readonly List<InputAction> _buttons = new();

        /// <summary>
        /// Set when a button is pressed or a stick or trigger is moved, cleared when the mouse
        /// moves; sticks at rest change nothing, so an open screen does not jump between the two
        /// while it sits still.
        /// </summary>
        public bool InUse { get; private set; }

        /// <summary>
        /// Each action name starts with the screen's name, so the actions of several screens stay
        /// apart. A null handler leaves that button with no action at all. The actions start
        /// disabled, so nothing is read until SetEnabled(true).
        /// </summary>
        public GamepadView(string name, Action south, Action east, Action west, Action north)
        {
            _move = Value(name + " Move", "<Gamepad>/leftStick", nameof(Vector2));
            _scroll = Value(name + " Scroll", "<Gamepad>/rightStick", nameof(Vector2));
            _zoomIn = Value(name + " Zoom In", "<Gamepad>/rightTrigger", "Axis");
            _zoomOut = Value(name + " Zoom Out", "<Gamepad>/leftTrigger", "Axis");

            AddButton(name + " South", "<Gamepad>/buttonSouth", south);
            AddButton(name + " East", "<Gamepad>/buttonEast", east);
            AddButton(name + " West", "<Gamepad>/buttonWest", west);
            AddButton(name + " North", "<Gamepad>/buttonNorth", north);
        }

        public void SetEnabled(bool enabled)
        {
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

            // Clearing InUse on close means a reopened screen starts in mouse mode until the pad
            // is touched again.
            if (!enabled)
            {
                InUse = false;
            }
        }

        /// <summary>
        /// The parent's frame: the view decides nothing, it only says what the hands asked for,
        /// so the parent's own keys and wheel and another device's input still drive the same
        /// screen.
        /// </summary>
        public void Read(out Vector2 move, out float zoom, out Vector2 scroll)
        {
            move = Dead(_move.ReadValue<Vector2>());
            scroll = Dead(_scroll.ReadValue<Vector2>());

            float zoomIn = _zoomIn.ReadValue<float>();
            float zoomOut = _zoomOut.ReadValue<float>();
            // Each trigger is zeroed below the dead zone, then left is subtracted from right.
            // Right 0.6 and left 0.1 give 0.6, and both at 0.5 give 0. The result lies between -1
            // and 1.
            zoom = (zoomIn > DeadZone ? zoomIn : 0f) - (zoomOut > DeadZone ? zoomOut : 0f);

            // When everything is at rest and the mouse holds still, neither branch fires and InUse
            // keeps its last value. The mouse test uses the squared delta, so 0.5 is about 0.7
            // pixels of movement.
            if (move != Vector2.zero || scroll != Vector2.zero || zoom != 0f)
            {
                InUse = true;
            }
            else if (Mouse.current != null && Mouse.current.delta.ReadValue().sqrMagnitude > 0.5f)
            {
                InUse = false;
            }
        }

        /// <summary>
        /// The cursor a screen shows while it is driven by a device with no cursor of its own:
        /// a cross with a centre dot, each stroke on a dark rim, so it stays readable over both a
        /// block and plain sky.
        /// </summary>
        public static RectTransform CreateReticle(RectTransform parent)
        {
            RectTransform reticle = new GameObject("Gamepad Reticle",
                typeof(RectTransform)).GetComponent<RectTransform>();
            reticle.SetParent(parent, worldPositionStays: false);
            reticle.anchorMin = reticle.anchorMax = new Vector2(0.5f, 0.5f);
            // The arms are centred 13 out and are 12 long, so they run from 7 to 19. That keeps
            // them inside the 20-unit half-size and clear of the 4-unit dot in the middle.
            reticle.sizeDelta = new Vector2(40f, 40f);

            // Left and right arms, lower and upper arms and the centre dot, outlined dark so the
            // mark holds against both pale blocks and the sea.
            (Vector2 Position, Vector2 Size)[] strokes =
            {
                (new Vector2(-13f, 0f), new Vector2(12f, 2f)),
                (new Vector2(13f, 0f), new Vector2(12f, 2f)),
                (new Vector2(0f, -13f), new Vector2(2f, 12f)),
                (new Vector2(0f, 13f), new Vector2(2f, 12f)),
                (Vector2.zero, new Vector2(4f, 4f)),
            };
            foreach ((Vector2 position, Vector2 size) in strokes)
            {
                Image rim = WindowStyle.Box("Rim", reticle, new Color(0f, 0f, 0f, 0.7f));
                rim.rectTransform.anchoredPosition = position;
                // The rim is made first and is one unit larger on every side. The line made after
                // it draws on top, leaving a one-unit border showing.
                rim.rectTransform.sizeDelta = size + new Vector2(2f, 2f);

                Image line = WindowStyle.Box("Line", reticle, UiPalette.ElectricCyan);
                line.rectTransform.anchoredPosition = position;
                line.rectTransform.sizeDelta = size;
            }
            // It starts hidden, and the screen shows it when the pad takes over.
            reticle.gameObject.SetActive(false);
            return reticle;
        }

        /// <summary>
        /// Every action is disposed, buttons included, so the view cannot be enabled again
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            foreach (InputAction action in All())
            {
                action.Dispose();
            }
        }

        private void AddButton(string name, string binding, Action onPress)
        {
            if (onPress == null)
            {
                return;
            }
            // InUse is set before the handler runs, so the handler already sees the screen in
            // gamepad mode.
            _buttons.Add(
                CodeInputActions.Button(name, _ => { InUse = true; onPress(); }, binding));
        }

        private IEnumerable<InputAction> All()
        {
            yield return _move;
            yield return _scroll;
            yield return _zoomIn;
            yield return _zoomOut;
            foreach (InputAction action in _buttons)
            {
                yield return action;
            }
        }

        private static InputAction Value(string name, string binding, string controlType)
        {
            InputAction action = new(name, InputActionType.Value, expectedControlType: controlType);
            action.AddBinding(binding);
            return action;
        }

        /// <summary>
        /// The stick rests near zero, not at zero; without this the reticle would drift the
        /// instant a screen opens.
        /// </summary>
        private static Vector2 Dead(Vector2 value) =>
            value.magnitude > DeadZone ? value : Vector2.zero;
    }
}
