// Stands in for Unity's Input System (UnityEngine.InputSystem): devices whose controls hold a
// state the host sets (SetValue, SetPressed, SendText), and actions that read their bound
// controls once a frame and raise started, performed and canceled.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Devices build their controls when constructed and index them by path, and InputSystem keeps
    /// the device list and the enabled actions. Its Update first snapshots every control's value.
    /// Then each enabled action resolves its "&lt;Layout&gt;/path" bindings against the current
    /// devices, keeps the strongest magnitude and compares it with the previous frame to raise its
    /// callbacks. Actions read the controls directly each frame instead of reading queued state
    /// events, so a value the host sets between two Update calls is seen by the next one.
    /// </summary>
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputDevice : InputControl
    {
        internal readonly Dictionary<string, InputControl> Controls = new(StringComparer.OrdinalIgnoreCase);
        internal InputDevice(string layout) : base(layout, null) { Device = this; }
        public int deviceId { get; internal set; }
        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;
        public IReadOnlyList<InputControl> allControls => Controls.Values.ToList();
        internal T Add<T>(T control) where T : InputControl
        {
            control.Device = this;
            Controls[control.path] = control;
            foreach (var c in control.Children) { c.Device = this; Controls[c.path] = c; }
            return control;
        }
        public InputControl TryGetChildControl(string path) => Controls.TryGetValue(path.Trim('/'), out var c) ? c : null;
        public virtual void MakeCurrent() { }
        internal override void FrameStart() { foreach (var c in Controls.Values) c.FrameStart(); }
        public override object ReadValueAsObject() => null;
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }
        readonly Dictionary<Key, KeyControl> _keys = new();
        public event Action<char> onTextInput;
        public Keyboard() : base("Keyboard")
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) _keys[k] = Add(new KeyControl(NameOf(k), k));
            shiftKey = Add(new AnyKeyControl("shift", leftShiftKey, rightShiftKey));
            ctrlKey = Add(new AnyKeyControl("ctrl", leftCtrlKey, rightCtrlKey));
            altKey = Add(new AnyKeyControl("alt", leftAltKey, rightAltKey));
            anyKey = Add(new AnyKeyControl("anyKey", _keys.Values.ToArray()));
        }
        static string NameOf(Key k)
        {
            var n = k.ToString();
            if (n.StartsWith("Digit")) return n.Substring(5);
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }
        public override void MakeCurrent() => current = this;
        internal void Forget() { if (current == this) current = null; }
        public KeyControl this[Key key] => _keys[key];
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public ButtonControl anyKey { get; }
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl qKey => this[Key.Q];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f3Key => this[Key.F3];
        /// <summary>The host types text: each character goes to the onTextInput listeners.</summary>
        public void SendText(string text) { foreach (var ch in text) onTextInput?.Invoke(ch); }
    }

    public class Pointer : InputDevice
    {
        public static Pointer current { get; private set; }
        internal Pointer(string layout) : base(layout)
        {
            position = Add(new Vector2Control("position"));
            delta = Add(new Vector2Control("delta"));
            press = Add(new ButtonControl("press"));
        }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }
        public override void MakeCurrent() => current = this;
        internal virtual void Forget() { if (current == this) current = null; }
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; private set; }
        public Mouse() : base("Mouse")
        {
            // The wheel's turns, with up and down as buttons (<Mouse>/scroll/up), as Unity's delta control has.
            scroll = Add(new StickControl("scroll"));
            leftButton = Add(new ButtonControl("leftButton"));
            rightButton = Add(new ButtonControl("rightButton"));
            middleButton = Add(new ButtonControl("middleButton"));
        }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public override void MakeCurrent() { base.MakeCurrent(); current = this; }
        internal override void Forget() { base.Forget(); if (current == this) current = null; }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }
        static readonly List<Gamepad> Pads = new();
        public static IReadOnlyList<Gamepad> all => Pads;
        public Gamepad() : base("Gamepad")
        {
            buttonSouth = Add(new ButtonControl("buttonSouth"));
            buttonNorth = Add(new ButtonControl("buttonNorth"));
            buttonEast = Add(new ButtonControl("buttonEast"));
            buttonWest = Add(new ButtonControl("buttonWest"));
            leftShoulder = Add(new ButtonControl("leftShoulder"));
            rightShoulder = Add(new ButtonControl("rightShoulder"));
            leftTrigger = Add(new ButtonControl("leftTrigger"));
            rightTrigger = Add(new ButtonControl("rightTrigger"));
            startButton = Add(new ButtonControl("start"));
            selectButton = Add(new ButtonControl("select"));
            leftStickButton = Add(new ButtonControl("leftStickPress"));
            rightStickButton = Add(new ButtonControl("rightStickPress"));
            leftStick = Add(new StickControl("leftStick"));
            rightStick = Add(new StickControl("rightStick"));
            dpad = Add(new StickControl("dpad"));
        }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public StickControl dpad { get; }
        public override void MakeCurrent() => current = this;
        internal void Forget() { if (current == this) current = Pads.LastOrDefault(p => p != this); }
        internal static void Track(Gamepad p, bool add) { if (add) Pads.Add(p); else Pads.Remove(p); }
    }

    /// <summary>The device list; the host adds and removes devices, and runs Update at each frame's start.</summary>
    public static class InputSystem
    {
        static readonly List<InputDevice> Devices = new();
        static int _ids;
        internal static readonly List<InputAction> Enabled = new();
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static IReadOnlyList<InputDevice> devices => Devices;

        public static T AddDevice<T>() where T : InputDevice, new()
        {
            var d = new T { deviceId = ++_ids, added = true };
            Devices.Add(d);
            d.MakeCurrent();
            if (d is Gamepad g) Gamepad.Track(g, true);
            onDeviceChange?.Invoke(d, InputDeviceChange.Added);
            return d;
        }
        public static void RemoveDevice(InputDevice d)
        {
            if (!Devices.Remove(d)) return;
            d.added = false;
            switch (d) { case Keyboard k: k.Forget(); break; case Pointer p: p.Forget(); break; case Gamepad g: Gamepad.Track(g, false); g.Forget(); break; }
            onDeviceChange?.Invoke(d, InputDeviceChange.Removed);
        }
        internal static IEnumerable<InputDevice> OfLayout(string layout) => Devices.Where(d =>
            string.Equals(d.layout, layout, StringComparison.OrdinalIgnoreCase) || layout.Equals("Pointer", StringComparison.OrdinalIgnoreCase) && d is Pointer);

        /// <summary>Starts a frame's input: controls note last frame's state and enabled actions raise their callbacks.</summary>
        public static void Update()
        {
            foreach (var d in Devices) d.FrameStart();
            foreach (var a in Enabled.ToArray()) a.Evaluate();
        }
    }

    public sealed class InputAction : IDisposable
    {
        readonly List<List<(string Part, string Path)>> _bindings = new();
        float _lastMagnitude;
        object _lastValue;
        int _pressedFrame = -1, _releasedFrame = -1, _performedFrame = -1;

        /// <summary>
        /// The interactions and processors arguments are ignored in this stub, so every action
        /// behaves as if it had none. Unity applies them to the binding.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name; this.type = type; this.expectedControlType = expectedControlType;
            if (binding != null) AddBinding(binding);
        }
        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; set; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public InputControl activeControl { get; private set; }
        public event Action<CallbackContext> started, performed, canceled;
        public bool triggered => _performedFrame == Time.frameCount;
        public IReadOnlyList<string> bindingPaths => _bindings.SelectMany(b => b.Select(p => p.Path)).ToList();

        public BindingSyntax AddBinding(string path)
        {
            _bindings.Add(new() { (null, path) });
            return new BindingSyntax(this);
        }
        public CompositeSyntax AddCompositeBinding(string composite)
        {
            var parts = new List<(string, string)> { ("#" + composite, null) };
            _bindings.Add(parts);
            return new CompositeSyntax(parts);
        }

        public void Enable() { if (enabled) return; enabled = true; phase = InputActionPhase.Waiting; InputSystem.Enabled.Add(this); }
        public void Disable()
        {
            if (!enabled) return;
            enabled = false; InputSystem.Enabled.Remove(this);
            if (phase is InputActionPhase.Started or InputActionPhase.Performed) canceled?.Invoke(new CallbackContext(this, activeControl, InputActionPhase.Canceled));
            phase = InputActionPhase.Disabled; _lastMagnitude = 0f; _lastValue = null; activeControl = null;
        }
        public void Dispose() => Disable();

        static IEnumerable<InputControl> Resolve(string path)
        {
            // Only paths that begin with a layout in angle brackets bind anything here. Unity also
            // accepts device names, as in "/Keyboard/space", and wildcards, which match nothing in
            // this stub.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<")) yield break;
            int close = path.IndexOf('>');
            var layout = path.Substring(1, close - 1);
            var rest = path.Substring(close + 1).Trim('/');
            foreach (var d in InputSystem.OfLayout(layout))
            {
                // "<Button>" stands for every button of the device.
                if (d.enabled && rest == "<Button>") foreach (var b in d.Controls.Values.OfType<ButtonControl>()) yield return b;
                else if (d.enabled && d.TryGetChildControl(rest) is { } c) yield return c;
            }
        }

        /// <summary>The strongest bound control's value, and the control it came from.</summary>
        (object Value, float Magnitude, InputControl Control) Read()
        {
            object best = null; float most = 0f; InputControl from = null;
            foreach (var binding in _bindings)
            {
                object v; float m; InputControl c;
                if (binding[0].Part is { } head && head.StartsWith("#")) (v, m, c) = ReadComposite(head.Substring(1), binding.Skip(1).ToList());
                else
                {
                    (v, m, c) = (null, 0f, null);
                    foreach (var ctl in Resolve(binding[0].Path))
                    {
                        float mag = ctl.EvaluateMagnitude();
                        if (mag > m || c is null) { v = ctl.ReadValueAsObject(); m = mag; c = ctl; }
                    }
                }
                if (c is not null && (from is null || m > most)) { best = v; most = m; from = c; }
            }
            return (best, most, from);
        }

        static (object, float, InputControl) ReadComposite(string kind, List<(string Part, string Path)> parts)
        {
            InputControl Control(string part) => parts.Where(p => string.Equals(p.Part, part, StringComparison.OrdinalIgnoreCase)).SelectMany(p => Resolve(p.Path)).OrderByDescending(c => c.EvaluateMagnitude()).FirstOrDefault();
            float Amount(string part) => Control(part)?.EvaluateMagnitude() ?? 0f;
            switch (kind.ToLowerInvariant())
            {
                case "2dvector":
                case "dpad":
                {
                    var v = new Vector2(Amount("Right") - Amount("Left"), Amount("Up") - Amount("Down"));
                    return (v, v.magnitude, Control("Up") ?? Control("Down") ?? Control("Left") ?? Control("Right"));
                }
                case "1daxis":
                case "axis":
                {
                    float v = Amount("Positive") - Amount("Negative");
                    return (v, Mathf.Abs(v), Control("Positive") ?? Control("Negative"));
                }
                default:
                {
                    // OneModifier / ButtonWithOneModifier: the binding counts only while the modifier is held.
                    var modifier = Control("Modifier") ?? Control("Modifier1");
                    var binding = Control("Binding") ?? Control("Button");
                    if (binding is null) return (null, 0f, null);
                    bool held = modifier is not null && modifier.EvaluateMagnitude() >= ButtonControl.PressPoint;
                    return held ? (binding.ReadValueAsObject(), binding.EvaluateMagnitude(), binding) : (null, 0f, binding);
                }
            }
        }

        internal void Evaluate()
        {
            var (value, magnitude, control) = Read();
            activeControl = magnitude > 0f ? control : activeControl;
            bool wasActuated = _lastMagnitude > 0f, isActuated = magnitude > 0f;
            bool wasPressed = _lastMagnitude >= ButtonControl.PressPoint, isPressed = magnitude >= ButtonControl.PressPoint;
            bool changed = !Equals(value, _lastValue);
            _lastMagnitude = magnitude; _lastValue = value;
            switch (type)
            {
                case InputActionType.Button:
                    if (isPressed && !wasPressed)
                    {
                        _pressedFrame = Time.frameCount; _performedFrame = Time.frameCount;
                        Raise(started, InputActionPhase.Started, control);
                        Raise(performed, InputActionPhase.Performed, control);
                    }
                    else if (!isPressed && wasPressed)
                    {
                        _releasedFrame = Time.frameCount;
                        Raise(canceled, InputActionPhase.Canceled, control);
                        phase = InputActionPhase.Waiting;
                    }
                    break;
                case InputActionType.PassThrough:
                    if (changed) { _performedFrame = Time.frameCount; Raise(performed, InputActionPhase.Performed, control); }
                    break;
                default:
                    if (isActuated && !wasActuated) { _pressedFrame = Time.frameCount; Raise(started, InputActionPhase.Started, control); }
                    if (isActuated && changed) { _performedFrame = Time.frameCount; Raise(performed, InputActionPhase.Performed, control); }
                    if (!isActuated && wasActuated)
                    {
                        _releasedFrame = Time.frameCount;
                        Raise(canceled, InputActionPhase.Canceled, control);
                        phase = InputActionPhase.Waiting;
                    }
                    break;
            }
        }

        void Raise(Action<CallbackContext> e, InputActionPhase p, InputControl control)
        {
            phase = p;
            e?.Invoke(new CallbackContext(this, control, p));
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            var (value, _, _) = Read();
            return Convert<TValue>(value);
        }
        /// <summary>
        /// A value of another type is converted by these cases or gives default in this stub. Unity
        /// throws InvalidOperationException when the bound control's value type does not match
        /// TValue.
        /// </summary>
        internal static TValue Convert<TValue>(object value) where TValue : struct => value switch
        {
            TValue t => t,
            float f when typeof(TValue) == typeof(Vector2) => (TValue)(object)new Vector2(f, 0f),
            Vector2 v when typeof(TValue) == typeof(float) => (TValue)(object)v.magnitude,
            float f when typeof(TValue) == typeof(bool) => (TValue)(object)(f >= ButtonControl.PressPoint),
            _ => default
        };
        public object ReadValueAsObject() => enabled ? Read().Value : null;
        public bool IsPressed() => enabled && Read().Magnitude >= ButtonControl.PressPoint;
        public bool WasPressedThisFrame() => _pressedFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => _releasedFrame == Time.frameCount;
        public bool WasPerformedThisFrame() => _performedFrame == Time.frameCount;
        public override string ToString() => name ?? "<Unnamed>";

        public readonly struct BindingSyntax
        {
            readonly InputAction _action;
            internal BindingSyntax(InputAction action) => _action = action;
            /// <summary>
            /// The interaction is dropped and the binding is left unchanged, unlike Unity, which
            /// stores it on the binding. WithProcessor drops its processor the same way.
            /// </summary>
            public BindingSyntax WithInteraction(string interaction) => this;
            public BindingSyntax WithProcessor(string processor) => this;
        }

        public readonly struct CompositeSyntax
        {
            readonly List<(string, string)> _parts;
            internal CompositeSyntax(List<(string, string)> parts) => _parts = parts;
            /// <summary>
            /// The groups and processors arguments are ignored in this stub, while Unity records
            /// them on the part binding.
            /// </summary>
            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                _parts.Add((name, binding));
                return this;
            }
        }

        public readonly struct CallbackContext
        {
            readonly InputAction _action;
            readonly InputControl _control;
            readonly InputActionPhase _phase;
            internal CallbackContext(InputAction action, InputControl control, InputActionPhase phase) { _action = action; _control = control; _phase = phase; }
            public InputAction action => _action;
            public InputControl control => _control;
            public InputActionPhase phase => _phase;
            public bool started => _phase == InputActionPhase.Started;
            public bool performed => _phase == InputActionPhase.Performed;
            public bool canceled => _phase == InputActionPhase.Canceled;
            /// <summary>
            /// This stub gives the current time since startup, not the timestamp of the input event
            /// that Unity gives.
            /// </summary>
            public double time => Time.realtimeSinceStartupAsDouble;
            /// <summary>
            /// This reads the whole action's current value again, keeping the strongest binding.
            /// Unity reads the value of the binding and control that raised the callback.
            /// </summary>
            public TValue ReadValue<TValue>() where TValue : struct => _action is null ? default : _action.ReadValue<TValue>();
            public object ReadValueAsObject() => _action?.ReadValueAsObject();
            public bool ReadValueAsButton() => _action is not null && _action.IsPressed();
        }
    }

    /// <summary>An asset wrapping one action; Create makes one around an action built in code.</summary>
    public class InputActionReference : ScriptableObject
    {
        InputAction _action;
        public InputAction action => _action;
        public static InputActionReference Create(InputAction action)
        {
            var r = CreateInstance<InputActionReference>();
            r._action = action;
            r.name = action?.name ?? "";
            return r;
        }
        public void Set(InputAction action) => _action = action;
        public static implicit operator InputAction(InputActionReference r) => r?._action;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public abstract class InputControl
    {
        internal readonly List<InputControl> Children = new();
        internal InputDevice Device;
        protected InputControl(string name, InputControl parent)
        {
            this.name = name;
            this.parent = parent;
            // Unity's control path starts with the device, as "/Keyboard/space". Here it is only
            // the chain of names under the device, as "space" or "scroll/up", so ToString prints
            // "KeyControl:/space".
            path = parent is null ? name : parent.path + "/" + name;
            parent?.Children.Add(this);
        }
        public string name { get; }
        public string path { get; }
        /// <summary>
        /// Unity gives readable names such as "Space" or "Left Button", while this stub repeats the
        /// internal name.
        /// </summary>
        public string displayName => name;
        /// <summary>
        /// For a control, Unity gives its layout name, as "Key" or "Button". This stub gives the C#
        /// class name, as "KeyControl".
        /// </summary>
        public string layout => Device == this ? name : GetType().Name;
        public InputControl parent { get; }
        public InputDevice device => Device;
        public virtual float EvaluateMagnitude() => 0f;
        public abstract object ReadValueAsObject();
        internal virtual void FrameStart() { }
        public override string ToString() => $"{GetType().Name}:/{path}";
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected TValue Value, AtFrameStart, AtLastFrameStart;
        protected InputControl(string name, InputControl parent) : base(name, parent) { }
        public virtual TValue ReadValue() => Value;
        public TValue value => ReadValue();
        public TValue ReadValueFromPreviousFrame() => AtLastFrameStart;
        public override object ReadValueAsObject() => ReadValue();
        /// <summary>The host sets the control's state.</summary>
        public virtual void SetValue(TValue v) => Value = v;
        internal override void FrameStart() { AtLastFrameStart = AtFrameStart; AtFrameStart = ReadValue(); }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    using UnityEngine.InputSystem;

    public class AxisControl : InputControl<float>
    {
        public AxisControl(string name, InputControl parent = null) : base(name, parent) { }
        public override float EvaluateMagnitude() => Mathf.Abs(ReadValue());
    }

    public class ButtonControl : AxisControl
    {
        public const float PressPoint = 0.5f;
        public ButtonControl(string name, InputControl parent = null) : base(name, parent) { }
        public bool isPressed => ReadValue() >= PressPoint;
        public bool wasPressedThisFrame => AtFrameStart >= PressPoint && AtLastFrameStart < PressPoint;
        public bool wasReleasedThisFrame => AtFrameStart < PressPoint && AtLastFrameStart >= PressPoint;
        /// <summary>The host presses or lets go of the button.</summary>
        public void SetPressed(bool pressed) => SetValue(pressed ? 1f : 0f);
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(string name, Key key) : base(name) => keyCode = key;
        public Key keyCode { get; }
    }

    /// <summary>Pressed while any of its keys is (shift, ctrl, alt, anyKey).</summary>
    sealed class AnyKeyControl : ButtonControl
    {
        readonly ButtonControl[] _keys;
        public AnyKeyControl(string name, params ButtonControl[] keys) : base(name) => _keys = keys;
        public override float ReadValue() => _keys.Any(k => k.isPressed) ? 1f : 0f;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string name, InputControl parent = null) : base(name, parent)
        {
            x = new PartAxis("x", this, v => v.x);
            y = new PartAxis("y", this, v => v.y);
        }
        public AxisControl x { get; }
        public AxisControl y { get; }
        public override float EvaluateMagnitude() => ReadValue().magnitude;

        internal sealed class PartAxis : AxisControl
        {
            readonly Vector2Control _of; readonly Func<Vector2, float> _pick;
            public PartAxis(string name, Vector2Control of, Func<Vector2, float> pick) : base(name, of) { _of = of; _pick = pick; }
            public override float ReadValue() => _pick(_of.ReadValue());
        }
        internal sealed class PartButton : ButtonControl
        {
            readonly Vector2Control _of; readonly Func<Vector2, float> _pick;
            public PartButton(string name, Vector2Control of, Func<Vector2, float> pick) : base(name, of) { _of = of; _pick = pick; }
            public override float ReadValue() => Mathf.Max(0f, _pick(_of.ReadValue()));
        }
    }

    /// <summary>A stick or d-pad: a Vector2 with up, down, left and right as buttons.</summary>
    public class StickControl : Vector2Control
    {
        public StickControl(string name, InputControl parent = null) : base(name, parent)
        {
            up = new PartButton("up", this, v => v.y);
            down = new PartButton("down", this, v => -v.y);
            left = new PartButton("left", this, v => -v.x);
            right = new PartButton("right", this, v => v.x);
        }
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule
    {
        public float scrollDeltaPerTick { get; set; } = 6f;
        /// <summary>
        /// moveRepeatDelay and moveRepeatRate are stored but never read in this stub, so holding a
        /// direction moves the selection once. Unity repeats the move after the delay, at the
        /// repeat rate.
        /// </summary>
        public float moveRepeatDelay { get; set; } = 0.5f;
        public float moveRepeatRate { get; set; } = 0.1f;

        /// <summary>A graphic the pointer's ray would hit: shown, a raycast target, holding the point, on an enabled
        /// canvas and in no group that lets rays through.</summary>
        static bool Hit(UnityEngine.UI.Graphic graphic, Vector2 at)
            => graphic.enabled && graphic.raycastTarget && RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, at)
                && graphic.GetComponentsInParent<CanvasGroup>().All(g => g.blocksRaycasts) && graphic.GetComponentsInParent<Canvas>().All(c => c.enabled);

        /// <summary>The mouse's scroll moves 120 a wheel notch; the UI gets scrollDeltaPerTick a notch.</summary>
        const float WheelPerNotch = 120f;

        /// <summary>The wheel goes to the scroll handler under the pointer: nothing is laid out or drawn, so the deepest
        /// handler holding a graphic the pointer hits stands in for the raycast. The module's gamepad part: the d-pad or
        /// the left stick moves the selection along its navigation, South presses the selected control.</summary>
        void Update()
        {
            var events = GetComponent<UnityEngine.EventSystems.EventSystem>();
            if (Mouse.current is { } mouse && mouse.scroll.ReadValue() is var wheel && wheel != Vector2.zero
                && mouse.position.ReadValue() is var at
                && FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                    .Where(b => b is UnityEngine.EventSystems.IScrollHandler && b.isActiveAndEnabled
                        && b.GetComponentsInChildren<UnityEngine.UI.Graphic>().Any(g => Hit(g, at)))
                    .MaxBy(b => b.GetComponentsInParent<Transform>().Length) is UnityEngine.EventSystems.IScrollHandler scrolled)
                scrolled.OnScroll(new UnityEngine.EventSystems.PointerEventData(events)
                    { position = at, scrollDelta = wheel / WheelPerNotch * scrollDeltaPerTick });
            var selected = events == null ? null : events.currentSelectedGameObject;
            if (Gamepad.current is not { } pad || selected == null || !selected.activeInHierarchy) return;
            bool Pushed(System.Func<StickControl, ButtonControl> side) => side(pad.dpad).wasPressedThisFrame || side(pad.leftStick).wasPressedThisFrame;
            if (selected.TryGetComponent(out UnityEngine.UI.Selectable control)
                && (Pushed(c => c.up) ? control.FindSelectableOnUp() : Pushed(c => c.down) ? control.FindSelectableOnDown()
                    : Pushed(c => c.left) ? control.FindSelectableOnLeft() : Pushed(c => c.right) ? control.FindSelectableOnRight() : null) is { } next)
                next.Select();
            else if (pad.buttonSouth.wasPressedThisFrame)
                foreach (var handler in selected.GetComponents<UnityEngine.EventSystems.ISubmitHandler>())
                    handler.OnSubmit(new UnityEngine.EventSystems.BaseEventData(events));
        }
    }
}
