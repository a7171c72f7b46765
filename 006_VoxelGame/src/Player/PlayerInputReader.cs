using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Player
{
    /// <summary>
    /// Turns physical controls into the character's per-frame intent.
    ///
    /// Held buttons and axes are read when asked for; presses, hotbar picks and drops are
    /// recorded as the input system reports them and handed out once.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerInputReader : MonoBehaviour
    {
        [Header("Movement Actions")]
        [SerializeField] private InputActionReference _move;
        [SerializeField] private InputActionReference _look;
        [SerializeField] private InputActionReference _jump;
        [SerializeField] private InputActionReference _sprint;
        [SerializeField, Tooltip("Sinks while flying (map action \"Crouch\": C, gamepad east).")]
        private InputActionReference _descend;

        [Header("Look Sensitivity")]
        [SerializeField, Min(0f), Tooltip("Degrees of rotation per pixel of mouse movement.")]
        private float _mouseSensitivity = 0.12f;
        [SerializeField, Min(0f), Tooltip("Degrees of rotation per second at full gamepad stick deflection.")]
        private float _gamepadSensitivity = 180f;

        [Header("Block Actions")]
        [SerializeField, Tooltip("Removes the targeted block (map action \"Attack\").")]
        private InputActionReference _breakBlock;
        [SerializeField, Tooltip("Places the selected block (map action \"Place\").")]
        private InputActionReference _placeBlock;
        [SerializeField, Tooltip("Selects the previous hotbar slot (mouse wheel up, d-pad left).")]
        private InputActionReference _previousBlock;
        [SerializeField, Tooltip("Selects the next hotbar slot (mouse wheel down, d-pad right).")]
        private InputActionReference _nextBlock;
        [SerializeField,
         Tooltip("Selects a hotbar slot directly. Bind keys 1–9 and 0; the key's digit picks the slot (0 is the tenth).")]
        private InputActionReference _hotbarSlot;
        [SerializeField,
         Tooltip("Throws one block of the selected slot, with Ctrl the whole stack (map action \"DropItem\": Q, d-pad down).")]
        private InputActionReference _dropItem;
        [SerializeField,
         Tooltip("Takes the item of the block under the crosshair into the hand (map action \"PickBlock\": middle mouse button, d-pad up).")]
        private InputActionReference _pickBlock;
        [Header("View Actions")]
        [SerializeField,
         Tooltip("Switches between first- and third-person view (map action \"ToggleView\": F5, right stick press).")]
        private InputActionReference _toggleView;

        private readonly ButtonPressBuffer _jumpPresses = new();
        private readonly ButtonPressBuffer _breakPresses = new();
        private readonly ButtonPressBuffer _placePresses = new();
        private readonly ButtonPressBuffer _previousPresses = new();
        private readonly ButtonPressBuffer _nextPresses = new();
        private readonly ButtonPressBuffer _toggleViewPresses = new();
        private readonly ButtonPressBuffer _pickPresses = new();
        private float _lastJumpTime = float.NegativeInfinity;
        private bool _toggleFlyPressed;
        private InputAction _boundJump;
        private DropRequest _requestedDrop;
        private InputAction _serveModifier;
        private int _requestedSlot = NoSlot;
        /// <summary>
        /// Diagonal keys read as (1, 1), a length of about 1.41; clamping to 1 keeps diagonal
        /// movement from being faster. Reads zero while unbound or disabled.
        /// </summary>
        public Vector2 Move => _move != null && isActiveAndEnabled
            ? Vector2.ClampMagnitude(_move.action.ReadValue<Vector2>(), 1f)
            : Vector2.zero;

        /// <summary>
        /// Per-frame look rotation in degrees.
        /// Pointer deltas are already per-frame; a stick reading is an angular
        /// velocity and must be integrated over the frame.
        /// </summary>
        public Vector2 LookDelta
        {
            get
            {
                if (_look == null || !isActiveAndEnabled)
                {
                    return Vector2.zero;
                }

                Vector2 value = _look.action.ReadValue<Vector2>();
                // Mouse: 10 px × 0.12 = 1.2°. Stick at full deflection, 60 fps: 180 × 0.0167 ≈ 3°
                // per frame. With no active control the stick branch is taken.
                return _look.action.activeControl?.device is Pointer
                    ? value * _mouseSensitivity
                    : value * (_gamepadSensitivity * Time.deltaTime);
            }
        }

        public bool IsSprinting => _sprint != null && isActiveAndEnabled && _sprint.action.IsPressed();
        public bool IsJumpHeld => _jump != null && isActiveAndEnabled && _jump.action.IsPressed();
        public bool IsDescending => _descend != null && isActiveAndEnabled && _descend.action.IsPressed();
        public bool IsBreakHeld => _breakBlock != null && isActiveAndEnabled && _breakBlock.action.IsPressed();
        public bool IsPlaceHeld => _placeBlock != null && isActiveAndEnabled && _placeBlock.action.IsPressed();

        /// <summary>"Throw the whole stack" modifier (Ctrl, left shoulder), polled each frame.</summary>
        public bool IsServeHeld => _serveModifier != null && isActiveAndEnabled && _serveModifier.IsPressed();

        /// <summary>True once if a jump was requested; clears itself after being read.</summary>
        public bool ConsumeJumpRequest() => _jumpPresses.Consume();

        public bool ConsumeBreakRequest() => _breakPresses.Consume();

        public bool ConsumePlaceRequest() => _placePresses.Consume();

        /// <summary>Once if the view should switch; clears itself after being read.</summary>
        public bool ConsumeToggleViewRequest() => _toggleViewPresses.Consume();

        /// <summary>Once if the block under the crosshair should be taken into the hand.</summary>
        public bool ConsumePickRequest() => _pickPresses.Consume();

        /// <summary>
        /// Once if a throw was requested; clears itself after being read. The flag names
        /// the amount: <c>false</c> is one block, <c>true</c> the whole slot.
        /// </summary>
        public bool ConsumeDropRequest(out bool wholeStack)
        {
            DropRequest request = _requestedDrop;
            _requestedDrop = DropRequest.None;
            wholeStack = request == DropRequest.WholeStack;
            return request != DropRequest.None;
        }

        /// <summary>
        /// Once when two jump presses have come quickly enough for flight to toggle;
        /// clears itself after being read.
        /// </summary>
        public bool ConsumeToggleFlyRequest()
        {
            bool requested = _toggleFlyPressed;
            _toggleFlyPressed = false;
            return requested;
        }

        /// <summary>Greatest gap between two presses that still toggles flight.</summary>
        public const float DoubleTapSeconds = 0.3f;

        /// <summary>
        /// A gap of exactly 0.3 s still counts. With previous at negative infinity the gap is
        /// infinite, so a first press never toggles.
        /// </summary>
        public static bool IsDoubleTap(float previous, float now)
        {
            return now - previous <= DoubleTapSeconds;
        }

        /// <summary>
        /// The hotbar digit a keyboard key selects: 1–9 are slots 0–8, <see cref="Key.Digit0"/> the tenth slot.
        /// Any other key selects no slot.
        /// </summary>
        public static int HotbarSlotOfKey(Key key)
        {
            // Digit0 is handled apart because the arithmetic below only covers Digit1–Digit9.
            if (key == Key.Digit0)
            {
                return 9;
            }

            // Relies on Digit1–Digit9 being consecutive in the Key enum: Digit3 gives 2. Anything
            // outside that run falls out of 0–8 and gives NoSlot.
            int slot = (int)key - (int)Key.Digit1;
            return slot < 0 || slot > 8 ? NoSlot : slot;
        }

        /// <summary>Binds the flight actions.</summary>
        public void ConfigureFlyActions(InputActionReference descend)
        {
            // Rebind runs OnDisable, so any press still waiting on any action is dropped, not just
            // the flight ones.
            Rebind(() => _descend = descend);
        }

        /// <summary>
        /// Binds the movement actions. Normally set in the inspector; this exists for
        /// the case where the rig that owns the actions is created later.
        /// </summary>
        public void Configure(
            InputActionReference move,
            InputActionReference look,
            InputActionReference jump,
            InputActionReference sprint)
        {
            Rebind(() =>
            {
                _move = move;
                _look = look;
                _jump = jump;
                _sprint = sprint;
            });
        }

        /// <summary>
        /// Binds the block-editing actions: attack/place plus the scroll, d-pad and key
        /// slot picks.
        /// </summary>
        public void ConfigureBlockActions(
            InputActionReference breakBlock,
            InputActionReference placeBlock,
            InputActionReference previousBlock,
            InputActionReference nextBlock,
            InputActionReference hotbarSlot = null)
        {
            Rebind(() =>
            {
                _breakBlock = breakBlock;
                _placeBlock = placeBlock;
                _previousBlock = previousBlock;
                _nextBlock = nextBlock;
                _hotbarSlot = hotbarSlot;
            });
        }

        /// <summary>Binds the view-mode action.</summary>
        public void ConfigureViewActions(InputActionReference toggleView)
        {
            Rebind(() => _toggleView = toggleView);
        }

        /// <summary>Binds the drop and pick actions. The drop amount is read later, from its own device, not from the action.</summary>
        public void ConfigureItemActions(InputActionReference dropItem, InputActionReference pickBlock = null)
        {
            Rebind(() =>
            {
                _dropItem = dropItem;
                _pickBlock = pickBlock;
            });
        }

        /// <summary>
        /// Normalised hotbar scroll direction since the last call: +1 toward the next slot (wheel
        /// down), -1 toward the previous (wheel up). Gestures opposing in the same frame cancel.
        /// </summary>
        public int ConsumeSelectionStep()
        {
            // Reading both ports unconditionally: `a || b` short-circuits, leaving one request queued.
            return (_nextPresses.Consume() ? 1 : 0) - (_previousPresses.Consume() ? 1 : 0);
        }

        /// <summary>The hotbar slot picked directly, or -1 for none; clears itself after being read.</summary>
        public int ConsumeSlotSelection()
        {
            // Several key presses before one read keep only the last slot.
            int slot = _requestedSlot;
            _requestedSlot = NoSlot;
            return slot;
        }

        private void Awake()
        {
            // Built in code rather than taken from an asset reference. It exists before the first
            // OnEnable because Awake runs first, and OnDestroy disposes it.
            _serveModifier = new InputAction("Serve Modifier", InputActionType.Button);
            _serveModifier.AddBinding("<Keyboard>/ctrl");
            _serveModifier.AddBinding("<Gamepad>/leftShoulder");
        }

        private void OnDestroy()
        {
            _serveModifier?.Dispose();
            _serveModifier = null;
        }

        private void OnEnable()
        {
            // Null after OnDestroy, and when OnEnable comes through Rebind before Awake has run.
            if (_serveModifier != null)
            {
                _serveModifier.Enable();
            }

            // Held actions are only enabled here, with no callbacks; they are polled through the
            // properties.
            if (_move != null)
            {
                _move.action.Enable();
            }

            if (_look != null)
            {
                _look.action.Enable();
            }

            if (_sprint != null)
            {
                _sprint.action.Enable();
            }

            if (_descend != null)
            {
                _descend.action.Enable();
            }

            // Jump gets two subscriptions: the buffer for ConsumeJumpRequest and OnJumpPerformed
            // for double-tap flight.
            _jumpPresses.Bind(_jump);
            if (_jump != null)
            {
                // Remembers the action that was subscribed, so OnDisable releases that one even if
                // _jump has changed since.
                _boundJump = _jump.action;
                _boundJump.performed += OnJumpPerformed;
            }

            _breakPresses.Bind(_breakBlock);
            _placePresses.Bind(_placeBlock);
            _previousPresses.Bind(_previousBlock);
            _nextPresses.Bind(_nextBlock);
            _toggleViewPresses.Bind(_toggleView);
            _pickPresses.Bind(_pickBlock);
            // Slot picks and drops need the pressed key or device, so they have their own handlers
            // instead of a ButtonPressBuffer.
            if (_hotbarSlot != null)
            {
                _hotbarSlot.action.performed += OnHotbarSlotPerformed;
                _hotbarSlot.action.Enable();
            }

            if (_dropItem != null)
            {
                _dropItem.action.performed += OnDropItemPerformed;
                _dropItem.action.Enable();
            }
        }

        /// <summary>
        /// Clears every pending request so a press made before disabling is never served after
        /// re-enabling.
        /// </summary>
        private void OnDisable()
        {
            if (_serveModifier != null)
            {
                _serveModifier.Disable();
            }

            if (_boundJump != null)
            {
                _boundJump.performed -= OnJumpPerformed;
            }

            // Resetting the tap time stops one press before disabling and one after from toggling
            // flight.
            _boundJump = null;
            _toggleFlyPressed = false;
            _lastJumpTime = float.NegativeInfinity;
            _jumpPresses.Unbind();
            _breakPresses.Unbind();
            _placePresses.Unbind();
            _previousPresses.Unbind();
            _nextPresses.Unbind();
            _toggleViewPresses.Unbind();
            _pickPresses.Unbind();
            // Unsubscribes through the current fields. This must run before they are reassigned,
            // as Rebind does.
            if (_hotbarSlot != null)
            {
                _hotbarSlot.action.performed -= OnHotbarSlotPerformed;
            }

            if (_dropItem != null)
            {
                _dropItem.action.performed -= OnDropItemPerformed;
            }

            _requestedSlot = NoSlot;
            _requestedDrop = DropRequest.None;
        }

        private void OnJumpPerformed(InputAction.CallbackContext context)
        {
            // Unscaled time keeps the double-tap window the same length whatever Time.timeScale
            // is.
            float now = Time.unscaledTime;
            if (IsDoubleTap(_lastJumpTime, now))
            {
                _toggleFlyPressed = true;
                // Needs two fresh presses for the next toggle. Presses at 0.0, 0.2 and 0.4 s
                // toggle once, at 0.2; the 0.4 press starts a new pair.
                _lastJumpTime = float.NegativeInfinity;
                return;
            }

            _lastJumpTime = now;
        }

        private void OnDropItemPerformed(InputAction.CallbackContext context)
        {
            // A press with Ctrl held on the keyboard throws the stack; any other press
            // throws one block, without overriding a stack already asked for.
            bool wholeStack = context.control?.device is Keyboard keyboard && keyboard.ctrlKey.isPressed;
            // Several single throws before one read collapse into one throw.
            if (wholeStack || _requestedDrop == DropRequest.None)
            {
                _requestedDrop = wholeStack ? DropRequest.WholeStack : DropRequest.One;
            }
        }

        private void OnHotbarSlotPerformed(InputAction.CallbackContext context)
        {
            // Only keyboard keys carry a key code. A non-key control bound here selects nothing.
            if (context.control is KeyControl key)
            {
                int slot = HotbarSlotOfKey(key.keyCode);
                if (slot >= 0)
                {
                    _requestedSlot = slot;
                }
            }
        }

        /// <summary>
        /// Swaps dependencies after the run is already receiving input. The old bindings must
        /// be released first or the action system keeps observing them.
        /// </summary>
        private void Rebind(System.Action assign)
        {
            // Old subscriptions are released before the fields change. OnEnable runs only if
            // active; otherwise Unity calls it with the new fields when the component is enabled.
            OnDisable();
            assign();
            if (isActiveAndEnabled)
            {
                OnEnable();
            }
        }

        /// <summary>
        /// Records presses for one action as they happen, so a press is
        /// not lost to whichever component happens to read the polled value.
        /// </summary>
        private sealed class ButtonPressBuffer
        {
            private InputAction _action;
            private bool _pressed;

            /// <summary>
            /// Unbinding first means binding twice never subscribes twice.
            /// </summary>
            public void Bind(InputActionReference reference)
            {
                Unbind();
                if (reference == null)
                {
                    return;
                }

                _action = reference.action;
                _action.performed += OnPerformed;
                // Enabling is this buffer's job; the action is not disabled again on Unbind.
                _action.Enable();
            }

            public void Unbind()
            {
                if (_action != null)
                {
                    _action.performed -= OnPerformed;
                }

                _action = null;
                // A press recorded for the old action is never reported for the new one.
                _pressed = false;
            }

            /// <summary>True once per recorded press; clears itself after being read.</summary>
            public bool Consume()
            {
                // A bool, not a count: three presses before one read are consumed once.
                bool pressed = _pressed;
                _pressed = false;
                return pressed;
            }

            private void OnPerformed(InputAction.CallbackContext context)
            {
                _pressed = true;
            }
        }

        /// <summary>What a drop press asked for.</summary>
        private enum DropRequest
        {
            /// <summary>
            /// WholeStack outranks One; a single-block press never replaces a pending WholeStack.
            /// </summary>
            None,
            One,
            WholeStack
        }

        /// <summary>The value a hotbar pick carries while no slot is requested; never a valid slot.</summary>
        private const int NoSlot = -1;
    }
}
