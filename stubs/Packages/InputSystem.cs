// Stand-in for Unity's Input System package: actions with bindings such as "<Keyboard>/escape", maps and assets,
// and the keyboard and mouse devices. The console stand-in presses keys; bound, enabled actions then fire.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding
    {
        public InputBinding(string path) { this.path = path; effectivePath = path; groups = null; name = null; isComposite = false; isPartOfComposite = false; }
        public string path { get; set; }
        public string effectivePath { get; set; }
        public string groups { get; set; }
        public string name { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
    }

    public sealed class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();
        private object _value;
        private int _pressedFrame = -1, _releasedFrame = -1;

        /// <summary>
        /// The interactions, processors and expectedControlType arguments are ignored here, while
        /// the Input System applies them; only the binding path is kept.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) _bindings.Add(new InputBinding(binding));
            All.Add(new WeakReference<InputAction>(this));
        }

        internal static readonly List<WeakReference<InputAction>> All = new List<WeakReference<InputAction>>();

        public string name { get; }
        public InputActionType type { get; }
        public Guid id { get; } = Guid.NewGuid();
        public InputActionMap actionMap { get; internal set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public bool triggered => _pressedFrame == Time.frameCount;
        public InputControl activeControl { get; private set; }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable() { enabled = true; if (phase == InputActionPhase.Disabled) phase = InputActionPhase.Waiting; }
        public void Disable() { enabled = false; phase = InputActionPhase.Disabled; }
        /// <summary>
        /// Does nothing here, unlike the Input System, where Dispose releases the action's state.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Interactions and processors are dropped here, unlike the Input System; only the path and
        /// groups are stored.
        /// </summary>
        public InputAction AddBinding(string path, string interactions = null, string processors = null, string groups = null)
        {
            _bindings.Add(new InputBinding(path) { groups = groups });
            return this;
        }

        /// <summary>
        /// Matches only a control path equal to the binding text, ignoring case. Wildcards and
        /// usages never match here, unlike the Input System's path resolution.
        /// </summary>
        public bool Binds(string controlPath) => _bindings.Any(b => string.Equals(b.effectivePath ?? b.path, controlPath, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A value of another type gives default here, where the Input System throws.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct => _value is TValue v ? v : default;
        public object ReadValueAsObject() => _value;
        public bool IsPressed() => phase == InputActionPhase.Started || phase == InputActionPhase.Performed && _releasedFrame < _pressedFrame;
        public bool WasPressedThisFrame() => _pressedFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => _releasedFrame == Time.frameCount;
        public bool WasPerformedThisFrame() => _pressedFrame == Time.frameCount;

        /// <summary>A control bound to this action changed: the engine's started/performed/canceled sequence.</summary>
        internal void Drive(InputControl control, object value, bool press)
        {
            if (!enabled || (actionMap != null && !actionMap.enabled)) return;
            activeControl = control;
            _value = value;
            var ctx = new CallbackContext(this, control, value);
            if (press)
            {
                _pressedFrame = Time.frameCount;
                phase = InputActionPhase.Started; Raise(started, ctx.With(InputActionPhase.Started));
                phase = InputActionPhase.Performed; Raise(performed, ctx.With(InputActionPhase.Performed));
            }
            else
            {
                _releasedFrame = Time.frameCount;
                _value = null;
                phase = InputActionPhase.Canceled; Raise(canceled, ctx.With(InputActionPhase.Canceled));
                phase = InputActionPhase.Waiting;
            }
        }

        private static void Raise(Action<CallbackContext> handler, CallbackContext ctx)
        {
            if (handler == null) return;
            foreach (Action<CallbackContext> h in handler.GetInvocationList())
            {
                try { h(ctx); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;

        public struct CallbackContext
        {
            private readonly object _value;
            internal CallbackContext(InputAction action, InputControl control, object value) { this.action = action; this.control = control; _value = value; phase = InputActionPhase.Waiting; }
            internal CallbackContext With(InputActionPhase p) { var c = this; c.phase = p; return c; }
            public InputAction action { get; }
            public InputControl control { get; }
            public InputActionPhase phase { get; private set; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
            public double time => Time.realtimeSinceStartupAsDouble;
            public TValue ReadValue<TValue>() where TValue : struct => _value is TValue v ? v : default;
            public object ReadValueAsObject() => _value;
            public bool ReadValueAsButton() => _value is float f ? f > 0.5f : _value is bool b && b;
        }
    }

    public sealed class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();
        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputAction> actions => _actions;
        public InputAction this[string actionName] => FindAction(actionName) ?? throw new KeyNotFoundException(actionName);
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var a = new InputAction(name, type, binding) { actionMap = this };
            _actions.Add(a);
            if (enabled) a.Enable();
            return a;
        }
        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        {
            var a = _actions.FirstOrDefault(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase) || x.id.ToString() == nameOrId);
            if (a == null && throwIfNotFound) throw new ArgumentException(nameOrId);
            return a;
        }
        public void Enable() { enabled = true; foreach (var a in _actions) a.Enable(); }
        public void Disable() { enabled = false; foreach (var a in _actions) a.Disable(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> _maps = new List<InputActionMap>();
        public IReadOnlyList<InputActionMap> actionMaps => _maps;
        public bool enabled => _maps.Count > 0 && _maps.All(m => m.enabled);
        public InputActionMap AddActionMap(string name)
        {
            var m = new InputActionMap(name) { asset = this };
            _maps.Add(m);
            return m;
        }
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var m = _maps.FirstOrDefault(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (m == null && throwIfNotFound) throw new ArgumentException(nameOrId);
            return m;
        }
        /// <summary>"Map/Action" or a bare action name.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var slash = actionNameOrId.IndexOf('/');
            var a = slash > 0
                ? FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1))
                : _maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(x => x != null);
            if (a == null && throwIfNotFound) throw new ArgumentException(actionNameOrId);
            return a;
        }
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);
        public void Enable() { foreach (var m in _maps) m.Enable(); }
        public void Disable() { foreach (var m in _maps) m.Disable(); }
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }
        public static InputActionReference Create(InputAction action) { var r = CreateInstance<InputActionReference>(); r.action = action; r.name = action?.name; return r; }
        public static implicit operator InputAction(InputActionReference r) => r?.action;
    }

    [Serializable]
    public class InputActionProperty
    {
        public InputActionProperty() { }
        public InputActionProperty(InputAction action) { this.action = action; }
        public InputAction action { get; set; }
        public InputActionReference reference { get; set; }
    }

    public abstract class InputDevice : InputControl
    {
        protected InputDevice(string layout) : base(layout, "<" + layout + ">") { }
        /// <summary>
        /// Stays true even after RemoveDevice, unlike the Input System, where a removed device
        /// reports false.
        /// </summary>
        public bool added => true;
        public int deviceId => GetHashCode();
        public double lastUpdateTime { get; internal set; } = -1;
    }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0, LeftShift, RightShift, LeftAlt,
        RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1,
        Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10,
        F11, F12
    }

    public sealed class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; } = new Keyboard();
        private Keyboard() : base("Keyboard")
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) _keys[k] = new KeyControl(this, k);
        }
        public KeyControl this[Key key] => _keys[key];
        public IEnumerable<KeyControl> allKeys => _keys.Values;
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl leftCommandKey => this[Key.LeftMeta];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl wKey => this[Key.W];
        public KeyControl aKey => this[Key.A];
        public KeyControl sKey => this[Key.S];
        public KeyControl dKey => this[Key.D];
        public KeyControl cKey => this[Key.C];
        public KeyControl vKey => this[Key.V];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl backquoteKey => this[Key.Backquote];
        /// <summary>
        /// Gives the first pressed key, or the space key when none is pressed, unlike the Input
        /// System's own any-key control.
        /// </summary>
        public ButtonControl anyKey => _keys.Values.FirstOrDefault(k => k.isPressed || k.wasPressedThisFrame) ?? spaceKey;
        public bool ctrlKey => leftCtrlKey.isPressed || rightCtrlKey.isPressed;
        public bool shiftKey => leftShiftKey.isPressed || rightShiftKey.isPressed;

        /// <summary>Finds a key by its control name ("escape", "enter", "a", "f1", "upArrow").</summary>
        public KeyControl FindKey(string keyName)
            => _keys.Values.FirstOrDefault(k => string.Equals(k.name, keyName, StringComparison.OrdinalIgnoreCase) || string.Equals(k.keyCode.ToString(), keyName, StringComparison.OrdinalIgnoreCase));
    }

    public class Pointer : InputDevice
    {
        protected Pointer(string layout) : base(layout)
        {
            position = new Vector2Control(this, "position");
            delta = new Vector2Control(this, "delta");
            press = new ButtonControl(this, "press");
        }
        public static Pointer current => Mouse.current;
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }
    }

    public sealed class Mouse : Pointer
    {
        public static new Mouse current { get; } = new Mouse();
        private Mouse() : base("Mouse")
        {
            leftButton = new ButtonControl(this, "leftButton");
            rightButton = new ButtonControl(this, "rightButton");
            middleButton = new ButtonControl(this, "middleButton");
            scroll = new Vector2Control(this, "scroll");
        }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public Vector2Control scroll { get; }
        public void WarpCursorPosition(Vector2 p) => position.Set(p);
    }

    public class Gamepad : InputDevice
    {
        private Gamepad() : base("Gamepad") { buttonSouth = new ButtonControl(this, "buttonSouth"); }
        /// <summary>None until InputSystem.AddDevice&lt;Gamepad&gt;() plugs one in.</summary>
        public static Gamepad current { get; internal set; }
        public ButtonControl buttonSouth { get; }
        internal static Gamepad Create() => new Gamepad();
    }

    public static class InputSystem
    {
        /// <summary>
        /// Lists the keyboard and mouse only, so a gamepad plugged in with AddDevice is left out,
        /// unlike the Input System's list of added devices.
        /// </summary>
        public static IEnumerable<InputDevice> devices => new InputDevice[] { Keyboard.current, Mouse.current };
        /// <summary>
        /// Does nothing here, unlike the Input System, which processes queued input. Here presses
        /// reach actions at once through Dispatch instead.
        /// </summary>
        public static void Update() { }

        /// <summary>Every key and button up again and the wheel still, as when the engine starts.</summary>
        internal static void ResetDevices()
        {
            foreach (var key in Keyboard.current.allKeys) key.Clear();
            foreach (var button in new[] { Mouse.current.leftButton, Mouse.current.rightButton, Mouse.current.middleButton, Mouse.current.press }) button.Clear();
            Mouse.current.scroll.ChangedFrame = -1;
        }

        /// <summary>Plugs in a device (the stand-in knows gamepads), which becomes the current one.</summary>
        public static TDevice AddDevice<TDevice>() where TDevice : InputDevice
        {
            // Only Gamepad can be added here; any other device type throws, while the Input System
            // adds any registered layout.
            if (typeof(TDevice) != typeof(Gamepad)) throw new NotSupportedException(typeof(TDevice).Name);
            return (TDevice)(InputDevice)(Gamepad.current = Gamepad.Create());
        }

        public static void RemoveDevice(InputDevice device) { if (device == Gamepad.current) Gamepad.current = null; }

        /// <summary>Every live action bound to that control path receives the change.</summary>
        internal static void Dispatch(InputControl control, object value, bool press)
        {
            if (control.device != null) control.device.lastUpdateTime = Time.realtimeSinceStartupAsDouble;
            lock (InputAction.All)
            {
                InputAction.All.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var w in InputAction.All.ToList())
                    if (w.TryGetTarget(out var a) && a.Binds(control.path)) a.Drive(control, value, press);
            }
        }
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        protected InputControl(string name, string path) { this.name = name; this.path = path; }
        public string name { get; }
        public string path { get; }
        public string displayName => name;
        public InputDevice device => this as InputDevice ?? Parent;
        internal InputDevice Parent;
        public override string ToString() => path;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        private int _pressFrame = -1, _releaseFrame = -1;
        public ButtonControl(InputDevice device, string name) : base(name, device.path + "/" + name) { Parent = device; }
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => _pressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => _releaseFrame == Time.frameCount;
        public float ReadValue() => isPressed ? 1f : 0f;

        /// <summary>Up, with no press or release on record (a new run of the engine).</summary>
        internal void Clear() { isPressed = false; _pressFrame = _releaseFrame = -1; }

        /// <summary>The console stand-in's press: pressed this frame, bound actions started and performed.</summary>
        public void Press()
        {
            // Bound actions fire inside this call, before it returns, unlike the Input System,
            // which queues the change and raises callbacks during its next update.
            isPressed = true;
            _pressFrame = Time.frameCount;
            InputSystem.Dispatch(this, 1f, true);
        }

        public void Release()
        {
            if (!isPressed) return;
            isPressed = false;
            _releaseFrame = Time.frameCount;
            InputSystem.Dispatch(this, 0f, false);
        }
    }

    public sealed class KeyControl : ButtonControl
    {
        public KeyControl(Keyboard keyboard, Key key) : base(keyboard, ControlName(key)) { keyCode = key; }
        public Key keyCode { get; }
        private static string ControlName(Key k) { var s = k.ToString(); return char.ToLowerInvariant(s[0]) + s.Substring(1); }
    }

    public sealed class Vector2Control : InputControl
    {
        private Vector2 _value;
        public Vector2Control(InputDevice device, string name) : base(name, device.path + "/" + name) { Parent = device; }
        public Vector2 ReadValue() => _value;
        public Vector2 value => _value;
        internal int ChangedFrame = -1;
        public void Set(Vector2 v) { _value = v; ChangedFrame = Time.frameCount; InputSystem.Dispatch(this, v, true); }
        /// <summary>
        /// Both give the whole Vector2 control here, unlike the Input System, whose x and y are
        /// separate axis controls.
        /// </summary>
        public InputControl x => this;
        public InputControl y => this;
    }
}
