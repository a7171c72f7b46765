using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelGame.App;
using Navigation = UnityEngine.UI.Navigation;
using Object = UnityEngine.Object;

namespace VoxelGame.UI
{
    /// <summary>
    ///     Gamepad navigation for a menu panel. The panel shown last is the front one: each frame it wires the stick to the nearest
    ///     control in each direction, selects its first control when a focus is wanted, keeps the selected control in view and draws a
    ///     frame around it while a Gamepad is in use. Back leaves a focused field first, then calls the page's back action.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GamepadMenu : MonoBehaviour
    {
        private const float FrameThickness = 4f;

        /// <summary>
        /// Pages in the order they were shown; the last entry is the front page that Focus and Back
        /// act on.
        /// </summary>
        private static readonly List<GamepadMenu> Shown = new();
        /// <summary>
        /// Scratch list shared by FirstControl, Link and Tint. Each one clears it when done, so
        /// none of them may call another while looping over it.
        /// </summary>
        private static readonly List<Selectable> Controls = new();
        /// <summary>
        /// Each control's own highlighted colour, taken the first time it is tinted. Switching back
        /// from the Gamepad restores this colour, since the control's ColorBlock may already hold
        /// the normal colour by then.
        /// </summary>
        private static readonly Dictionary<Selectable, Color> HoverTints = new();

        private static InputAction _press;       // the Focus binding
        private static InputAction _back;        // East - steps the front page back
        private static bool _focusWanted;        // the next LateUpdate selects a control if none is held
        private static bool _steppingBack;       // a back action is running - closing its page must not release the bindings
        private static RectTransform _frame;     // shared by every menu

        private readonly HashSet<Selectable> _led = new();  // controls whose navigation this component wires

        private readonly HashSet<Selectable> _own = new();  // controls the stick can lead to, rebuilt on every Link

        private Action _stepBack; // called when Back is pressed on this page

        /// <summary>
        ///     Makes a panel a Gamepad menu, adding the component when it has none.
        /// </summary>
        /// <param name="back">The page's back action, or null to keep the one it already has.</param>
        public static void Mark(GameObject panel, Action back = null)
        {
            if (panel == null)
            {
                return;
            }

            GamepadMenu menu;

            if (!panel.TryGetComponent(out menu))
            {
                menu = panel.AddComponent<GamepadMenu>();
            }

            if (back != null)
            {
                menu._stepBack = back;
            }
        }

        /// <summary>
        ///     Selects a field; only without a Gamepad is it activated for typing right away.
        /// </summary>
        public static void SelectField(InputField field)
        {
            if (field == null)
            {
                return;
            }

            field.shouldActivateOnSelect = !DeviceInUse.Gamepad;
            field.Select();

            // with a Gamepad the field stays selected but inactive
            if (!DeviceInUse.Gamepad)
            {
                field.ActivateInputField();
            }
        }

        /// <summary>
        ///     The page shown last - the one Focus and Back are for.
        /// </summary>
        public static GamepadMenu Front => Shown.Count > 0 ? Shown[Shown.Count - 1] : null;

        /// <summary>
        ///     The shared focus frame while it is shown, null otherwise.
        /// </summary>
        public static RectTransform ShownFrame => _frame != null && _frame.gameObject.activeSelf ? _frame : null;

        /// <summary>
        ///     The topmost control the stick can lead to, the leftmost one on that row; null when there is none.
        /// </summary>
        public static Selectable FirstControl(Transform panel)
        {
            if (panel == null)
            {
                return null;
            }

            Selectable first = null;
            Vector2 top = default;
            panel.GetComponentsInChildren(false, Controls);

            foreach (Selectable control in Controls)
            {
                if (!Leads(control))
                {
                    continue;
                }

                Vector2 centre = Centre(control);

                // Centres within half a unit of height count as one row, and the leftmost control
                // on it wins. For example, y = 100.3 and y = 100 are the same row.
                if (first == null || centre.y > top.y + 0.5f || Mathf.Abs(centre.y - top.y) <= 0.5f && centre.x < top.x)
                {
                    first = control;
                    top = centre;
                }
            }

            Controls.Clear();

            return first;
        }

        /// <summary>
        ///     Opening this page makes it the front one.
        /// </summary>
        private void OnEnable()
        {
            // Removing before adding moves a re-enabled page to the front without listing it
            // twice.
            Shown.Remove(this);
            Shown.Add(this);

            // The bindings and the device hold are made once for all menus, by the first page
            // shown. Release drops them when the last page closes.
            if (_press == null)
            {
                _press = CodeInputActions.Button("Menu Focus", OnFocusPressed, GamepadBindings.Menu.Focus);
                _press.Enable();
                _back = CodeInputActions.Button("Menu Back", OnBackPressed, "<Gamepad>/buttonEast");
                _back.Enable();
                DeviceInUse.Hold();
                DeviceInUse.Changed += Retint;
            }

            // With a Gamepad in use, a newly shown page gets a control selected on its next
            // LateUpdate.
            _focusWanted = _focusWanted || DeviceInUse.Gamepad;
            Tint(this);
        }

        private void OnDisable()
        {
            Shown.Remove(this);
            // The page now in front is asked to select a control, unless it already holds the
            // selection.
            _focusWanted = _focusWanted || DeviceInUse.Gamepad;

            if (_frame != null && Front == null)
            {
                _frame.gameObject.SetActive(false);
            }

            // A back action may close its own page before opening the next one. Releasing here
            // would dispose _back while its callback is still running, so OnBackPressed releases
            // afterwards instead.
            if (Shown.Count == 0 && !_steppingBack)
            {
                Release();
            }
        }

        private static void Release()
        {
            if (_press == null)
            {
                return;
            }

            _press.Dispose();
            _press = null;
            _back.Dispose();
            _back = null;
            DeviceInUse.Changed -= Retint;
            DeviceInUse.Let();
            // A pending focus must not carry over to the next first page.
            _focusWanted = false;
        }

        private static void OnFocusPressed(InputAction.CallbackContext context)
        {
            _focusWanted = true;

            // the Gamepad's South is the selected control's own press - any other Focus binding leaves a focused field
            if (context.control != null && context.control.device is Gamepad gamepad && context.control == gamepad.buttonSouth)
            {
                return;
            }

            LeaveTheField();
        }

        /// <summary>
        ///     Back leaves a focused field first; otherwise it calls the front page's back action.
        /// </summary>
        private static void OnBackPressed(InputAction.CallbackContext context)
        {
            if (LeaveTheField())
            {
                return;
            }

            GamepadMenu front = Front;

            if (front == null || front._stepBack == null)
            {
                return;
            }

            // While this is set, OnDisable leaves the bindings alone.
            _steppingBack = true;

            try
            {
                front._stepBack();
            }
            finally
            {
                _steppingBack = false;

                // This is the release that OnDisable skipped while the back action ran.
                if (Shown.Count == 0)
                {
                    Release();
                }
            }
        }

        /// <summary>
        ///     Deactivates the focused field on the front page, keeping its text; false when no such field is focused.
        /// </summary>
        private static bool LeaveTheField()
        {
            EventSystem events = EventSystem.current;
            GameObject selected = events != null ? events.currentSelectedGameObject : null;
            GamepadMenu front = Front;

            // Only a field on the front page that is being typed in counts. Any other selection
            // lets Back reach the page's back action.
            if (selected == null || front == null || !selected.transform.IsChildOf(front.transform) || !selected.TryGetComponent(out InputField field) || !field.isFocused)
            {
                return false;
            }

            field.DeactivateInputField();

            return true;
        }

        /// <summary>
        ///     Runs after layout, so the front page wires its navigation against the current positions.
        /// </summary>
        private void LateUpdate()
        {
            // Only the front page wires, selects and frames; pages behind it stay idle.
            if (Front != this)
            {
                return;
            }

            Link();

            // the Gamepad has to have something selected before arrows mean anything
            EventSystem events = EventSystem.current;

            if (_focusWanted)
            {
                // Cleared before checking, so each request is served once, even when the page has
                // nothing to select.
                _focusWanted = false;

                // A selection this page already holds is kept.
                if (events != null && !HoldsTheSelection(events.currentSelectedGameObject))
                {
                    Selectable first = FirstControl(transform);

                    if (first != null)
                    {
                        first.Select();
                    }
                }
            }

            GameObject selected = events != null ? events.currentSelectedGameObject : null;
            bool frame = DeviceInUse.Gamepad && HoldsTheSelection(selected);

            // a Gamepad keeps the control it points at in view
            if (frame)
            {
                KeepInSight((RectTransform)selected.transform);
            }

            Frame(frame ? (RectTransform)selected.transform : null);
        }

        private bool HoldsTheSelection(GameObject selected)
        {
            // A selected object with no Selectable still counts as held.
            return selected != null && selected.activeInHierarchy && selected.transform.IsChildOf(transform) && (!selected.TryGetComponent(out Selectable control) || control.IsInteractable());
        }

        private static bool Leads(Selectable control)
        {
            // Only interactable, active controls with some navigation can be reached by the stick.
            return control.IsInteractable() && control.navigation.mode != Navigation.Mode.None && control.isActiveAndEnabled;
        }

        /// <summary>
        ///     Wires the Gamepad's arrows: each led control points to the nearest control in each direction.
        /// </summary>
        private void Link()
        {
            transform.GetComponentsInChildren(false, Controls);
            _own.Clear();

            foreach (Selectable control in Controls)
            {
                // controls left on automatic navigation are taken over - once wired they stay led
                if (control.navigation.mode == Navigation.Mode.Automatic)
                {
                    // Only controls found on Automatic are taken over. Link sets them to Explicit,
                    // so the set has to remember them, because their mode no longer reads
                    // Automatic. Controls set to Explicit or None elsewhere are left alone.
                    _led.Add(control);
                }

                if (Leads(control))
                {
                    _own.Add(control);
                }
            }

            foreach (Selectable control in Controls)
            {
                if (!_led.Contains(control))
                {
                    continue;
                }

                Slider slider = control as Slider;
                // A slider gets no neighbours along its own axis, which leaves that stick
                // direction to change its value.
                bool horizontal = slider != null && (slider.direction == Slider.Direction.LeftToRight || slider.direction == Slider.Direction.RightToLeft);
                bool vertical = slider != null && !horizontal;

                Navigation wired = new()
                                   {
                                       mode = Navigation.Mode.Explicit,
                                       selectOnUp = vertical ? null : Nearest(control, Vector2.up),
                                       selectOnDown = vertical ? null : Nearest(control, Vector2.down),
                                       selectOnLeft = horizontal ? null : Nearest(control, Vector2.left),
                                       selectOnRight = horizontal ? null : Nearest(control, Vector2.right)
                                   };

                Navigation current = control.navigation;

                // The navigation is written only when a target changed, so an unchanged layout
                // costs no property write each frame.
                if (current.mode != wired.mode || current.selectOnUp != wired.selectOnUp || current.selectOnDown != wired.selectOnDown || current.selectOnLeft != wired.selectOnLeft || current.selectOnRight != wired.selectOnRight)
                {
                    control.navigation = wired;
                }
            }

            Controls.Clear();
        }

        /// <summary>
        ///     The control ahead of the given one's edge in that direction, favouring those close and straight ahead. Null when there is none.
        /// </summary>
        private Selectable Nearest(Selectable from, Vector2 direction)
        {
            RectTransform rect = (RectTransform)from.transform;
            // The middle of the side facing the direction, in world space. For example, a 100×40
            // rect centred at the origin gives (50, 0) to the right.
            Vector2 edge = rect.TransformPoint(rect.rect.center + Vector2.Scale(rect.rect.size * 0.5f, direction));
            Selectable nearest = null;
            float best = 0f;

            foreach (Selectable other in _own)
            {
                if (other == from)
                {
                    continue;
                }

                Vector2 offset = Centre(other) - edge;
                float ahead = Vector2.Dot(direction, offset);

                // controls behind the edge are not in this direction
                if (ahead <= 0f)
                {
                    continue;
                }

                // The score is ahead over distance squared, so close controls that lie straight
                // ahead win. For example, a control 100 ahead scores 0.01; one 100 ahead and 100
                // aside scores 0.005. Because best starts at 0, any control ahead beats none.
                float score = ahead / Mathf.Max(offset.sqrMagnitude, 0.0001f);

                if (score > best)
                {
                    best = score;
                    nearest = other;
                }
            }

            return nearest;
        }

        /// <summary>
        ///     Repaints every shown menu when the device in use changes.
        /// </summary>
        private static void Retint()
        {
            foreach (GamepadMenu menu in Shown)
            {
                Tint(menu);
            }
        }

        /// <summary>
        ///     Fits the controls to the device in use: fields activate on select only without a Gamepad, the selected tint is dropped, and the
        ///     hover tint is shown only without a Gamepad.
        /// </summary>
        private static void Tint(GamepadMenu menu)
        {
            menu.GetComponentsInChildren(true, Controls);

            foreach (Selectable control in Controls)
            {
                // with a Gamepad a field is not activated just by being selected
                if (control is InputField typing)
                {
                    typing.shouldActivateOnSelect = !DeviceInUse.Gamepad;
                }

                if (control.transition != Selectable.Transition.ColorTint)
                {
                    continue;
                }

                ColorBlock block = control.colors;

                if (!HoverTints.TryGetValue(control, out Color hover))
                {
                    hover = block.highlightedColor;

                    HoverTints[control] = hover;
                }

                // the selection is shown by the frame, not by a tint
                block.selectedColor = block.normalColor;
                // With a Gamepad, pointer hover shows no tint, so only the frame marks a control.
                block.highlightedColor = DeviceInUse.Gamepad ? block.normalColor : hover;
                control.colors = block;
            }

            Controls.Clear();
        }

        /// <summary>
        ///     Draws the shared frame around the given control, or hides it for null.
        /// </summary>
        private static void Frame(RectTransform control)
        {
            if (control == null)
            {
                if (_frame != null && _frame.gameObject.activeSelf)
                {
                    _frame.gameObject.SetActive(false);
                }

                return;
            }

            // the frame goes on the control's root canvas, on top of everything in it
            Canvas canvas = control.GetComponentInParent<Canvas>();

            if (canvas == null)
            {
                return;
            }

            // One frame serves every menu. It is rebuilt when the selection moves under a
            // different root canvas.
            RectTransform parent = (RectTransform)canvas.rootCanvas.transform;

            if (_frame == null || _frame.parent != parent)
            {
                if (_frame != null)
                {
                    Object.Destroy(_frame.gameObject);
                }

                _frame = GamepadSlotCursor.CreateFrame(parent);
                _frame.name = "Gamepad Focus";
            }

            if (!_frame.gameObject.activeSelf)
            {
                _frame.gameObject.SetActive(true);
            }

            // As the last sibling, the frame draws above everything else on the canvas.
            _frame.SetAsLastSibling();
            _frame.position = control.TransformPoint(control.rect.center);

            // the control's scale relative to the root canvas
            float lossyScale = control.lossyScale.x / Mathf.Max(parent.lossyScale.x, 0.0001f);
            // For example, a 100×30 control at twice the canvas scale gives a 208×68 frame: 200×60
            // plus 4 on each side.
            _frame.sizeDelta = control.rect.size * lossyScale + Vector2.one * (FrameThickness * 2);
        }

        /// <summary>
        ///     Scrolls the control's scroll rect vertically just far enough to bring the control into its viewport.
        /// </summary>
        private void KeepInSight(RectTransform control)
        {
            ScrollRect scroll = control.GetComponentInParent<ScrollRect>();

            if (scroll == null || scroll.content == null || !scroll.transform.IsChildOf(transform))
            {
                return;
            }

            RectTransform viewport = scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform;
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, control);
            Rect view = viewport.rect;

            // The amount the control sticks out past the viewport's top (positive) or bottom
            // (negative), in viewport units. For example, a control top at 130 with yMax at 100
            // gives 30, and the content moves down by 30.
            float shift = bounds.max.y > view.yMax ? bounds.max.y - view.yMax : bounds.min.y < view.yMin ? bounds.min.y - view.yMin : 0f;

            // Shifts under half a unit are left alone.
            if (Mathf.Abs(shift) < 0.5f)
            {
                return;
            }

            // Zeroing the scroll velocity stops inertia from carrying the content off again after
            // the shift.
            scroll.StopMovement();
            scroll.content.anchoredPosition -= new Vector2(0f, shift);
        }

        private static Vector2 Centre(Selectable control)
        {
            RectTransform rect = (RectTransform)control.transform;

            return rect.TransformPoint(rect.rect.center);
        }

        /// <summary>
        ///     Forgets the Gamepad as the device in use and drops a pending focus.
        /// </summary>
        internal static void ForgetTheGamepad()
        {
            DeviceInUse.ForgetTheGamepad();
            // A focus requested before this call must not select anything now.
            _focusWanted = false;
        }
    }
}
