// Stand-in for the Unity engine (a host program that can't be had here): key codes, the Input System's
// keyboard and mouse fed by the console player's steps, and the sensors and touchscreen a PC lacks
// (their `current` is null, as on a device without them).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33,
        DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    /// <summary>Device state fed by the player's events, read by the Input System and legacy Input.</summary>
    internal static class InputState
    {
        internal static Vector2 MouseGui;
        internal static string TypedThisFrame = "";
        internal static bool AnyKey => Keyboard.current.AllKeys.Any(k => k.isPressed);
        internal static bool AnyKeyDown => Keyboard.current.AllKeys.Any(k => k.wasPressedThisFrame);
        internal static ButtonControl Button(int b) => b == 0 ? Mouse.current.leftButton : b == 1 ? Mouse.current.rightButton : Mouse.current.middleButton;
        internal static KeyControl Key(KeyCode k) => Keyboard.current.ByCode(k);

        internal static void BeginFrame(List<Event> events)
        {
            var m = Mouse.current;
            var kb = Keyboard.current;
            foreach (var b in new[] { m.leftButton, m.rightButton, m.middleButton }) b.NewFrame();
            foreach (var k in kb.AllKeys) k.NewFrame();
            m.delta.Set(Vector2.zero);
            m.scroll.Set(Vector2.zero);
            TypedThisFrame = "";
            foreach (var e in events)
            {
                var p = e.mousePositionScreen;
                if (e.isMouse || e.type == EventType.ScrollWheel)
                {
                    var screen = new Vector2(p.x, Screen.height - p.y);
                    m.delta.Set(m.delta.ReadValue() + (screen - m.position.ReadValue()));
                    m.position.Set(screen);
                    MouseGui = p;
                }
                switch (e.type)
                {
                    case EventType.MouseDown: Button(e.button).Press(true); break;
                    case EventType.MouseUp: Button(e.button).Press(false); break;
                    case EventType.ScrollWheel: m.scroll.Set(new Vector2(e.delta.x, -e.delta.y * 120f)); break;
                    case EventType.KeyDown:
                        kb.ByCode(e.keyCode)?.Press(true);
                        if (e.character != '\0') { TypedThisFrame += e.character; kb.RaiseText(e.character); }
                        break;
                    case EventType.KeyUp: kb.ByCode(e.keyCode)?.Press(false); break;
                }
            }
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputDevice
    {
        public bool enabled { get; internal set; } = true;
        public string name { get; internal set; } = "";
        public int deviceId { get; internal set; }
        public bool added => true;
        /// <summary>
        /// Always the current real time in this stub, unlike the Input System, where it is the time
        /// of the last state event that updated the device.
        /// </summary>
        public double lastUpdateTime => Time.realtimeSinceStartupAsDouble;
        /// <summary>
        /// Does nothing in this stub, since each device class has one fixed current; the Input
        /// System makes this device the current one of its type.
        /// </summary>
        public void MakeCurrent() { }
    }

    public static class InputSystem
    {
        public static IReadOnlyList<InputDevice> devices => new InputDevice[] { Keyboard.current, Mouse.current };
        public static void EnableDevice(InputDevice d) { if (d != null) d.enabled = true; }
        /// <summary>
        /// Only clears the flag in this stub, and onDeviceChange is not raised. BeginFrame keeps
        /// feeding the device. The Input System stops a disabled device's input and reports the
        /// change.
        /// </summary>
        public static void DisableDevice(InputDevice d) { if (d != null) d.enabled = false; }
        /// <summary>
        /// Does nothing in this stub, where input is applied once per frame by
        /// InputState.BeginFrame; the Input System processes its queued events here.
        /// </summary>
        public static void Update() { }
        /// <summary>
        /// Never raised in this stub, where the device list is fixed to the keyboard and mouse.
        /// </summary>
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
    }
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        Keyboard()
        {
            name = "Keyboard";
            foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None) _keys[k] = new KeyControl(k);
        }
        internal IEnumerable<KeyControl> AllKeys => _keys.Values;
        public event Action<char> onTextInput;
        internal void RaiseText(char c) => onTextInput?.Invoke(c);
        public KeyControl this[Key k] => _keys.TryGetValue(k, out var c) ? c : null;
        /// <summary>
        /// Built anew on each read in this stub. It reports a press whenever any single key goes
        /// down, even while another key is held. The Input System's anyKey is one button that stays
        /// pressed in that case.
        /// </summary>
        public ButtonControl anyKey => new AnyKeyControl(this);
        sealed class AnyKeyControl : ButtonControl
        {
            readonly Keyboard _k;
            public AnyKeyControl(Keyboard k) { _k = k; }
            public override bool isPressed => _k.AllKeys.Any(x => x.isPressed);
            public override bool wasPressedThisFrame => _k.AllKeys.Any(x => x.wasPressedThisFrame);
            public override bool wasReleasedThisFrame => _k.AllKeys.Any(x => x.wasReleasedThisFrame);
        }
        internal KeyControl ByCode(KeyCode c)
        {
            if (c >= KeyCode.A && c <= KeyCode.Z) return this[Key.A + (c - KeyCode.A)];
            if (c >= KeyCode.Alpha1 && c <= KeyCode.Alpha9) return this[Key.Digit1 + (c - KeyCode.Alpha1)];
            if (c == KeyCode.Alpha0) return this[Key.Digit0];
            if (c >= KeyCode.F1 && c <= KeyCode.F12) return this[Key.F1 + (c - KeyCode.F1)];
            if (c >= KeyCode.Keypad0 && c <= KeyCode.Keypad9) return this[Key.Numpad0 + (c - KeyCode.Keypad0)];
            switch (c)
            {
                case KeyCode.Space: return this[Key.Space];
                case KeyCode.Return: return this[Key.Enter];
                case KeyCode.KeypadEnter: return this[Key.NumpadEnter];
                case KeyCode.Tab: return this[Key.Tab];
                case KeyCode.Escape: return this[Key.Escape];
                case KeyCode.Backspace: return this[Key.Backspace];
                case KeyCode.Delete: return this[Key.Delete];
                case KeyCode.LeftArrow: return this[Key.LeftArrow];
                case KeyCode.RightArrow: return this[Key.RightArrow];
                case KeyCode.UpArrow: return this[Key.UpArrow];
                case KeyCode.DownArrow: return this[Key.DownArrow];
                case KeyCode.PageUp: return this[Key.PageUp];
                case KeyCode.PageDown: return this[Key.PageDown];
                case KeyCode.Home: return this[Key.Home];
                case KeyCode.End: return this[Key.End];
                case KeyCode.Insert: return this[Key.Insert];
                case KeyCode.LeftShift: return this[Key.LeftShift];
                case KeyCode.RightShift: return this[Key.RightShift];
                case KeyCode.LeftControl: return this[Key.LeftCtrl];
                case KeyCode.RightControl: return this[Key.RightCtrl];
                case KeyCode.LeftAlt: return this[Key.LeftAlt];
                case KeyCode.RightAlt: return this[Key.RightAlt];
                case KeyCode.Minus: return this[Key.Minus];
                case KeyCode.Equals: case KeyCode.Plus: return this[Key.Equals];
                case KeyCode.Comma: return this[Key.Comma];
                case KeyCode.Period: return this[Key.Period];
                case KeyCode.Slash: return this[Key.Slash];
                case KeyCode.KeypadPlus: return this[Key.NumpadPlus];
                case KeyCode.KeypadMinus: return this[Key.NumpadMinus];
                default: return null;
            }
        }
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl homeKey => this[Key.Home];
        public KeyControl endKey => this[Key.End];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl aKey => this[Key.A]; public KeyControl bKey => this[Key.B]; public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D]; public KeyControl eKey => this[Key.E]; public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G]; public KeyControl hKey => this[Key.H]; public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J]; public KeyControl kKey => this[Key.K]; public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M]; public KeyControl nKey => this[Key.N]; public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P]; public KeyControl qKey => this[Key.Q]; public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S]; public KeyControl tKey => this[Key.T]; public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V]; public KeyControl wKey => this[Key.W]; public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y]; public KeyControl zKey => this[Key.Z];
        public KeyControl digit0Key => this[Key.Digit0]; public KeyControl digit1Key => this[Key.Digit1]; public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3]; public KeyControl digit4Key => this[Key.Digit4]; public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6]; public KeyControl digit7Key => this[Key.Digit7]; public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl f1Key => this[Key.F1]; public KeyControl f2Key => this[Key.F2]; public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4]; public KeyControl f5Key => this[Key.F5]; public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7]; public KeyControl f8Key => this[Key.F8]; public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10]; public KeyControl f11Key => this[Key.F11]; public KeyControl f12Key => this[Key.F12];
        /// <summary>
        /// Like anyKey, these combine the two keys on each read. wasPressedThisFrame is therefore
        /// also true when the second key goes down while the first is held, unlike the Input
        /// System's combined control, which stays pressed then.
        /// </summary>
        public ButtonControl shiftKey => new Either(leftShiftKey, rightShiftKey);
        public ButtonControl ctrlKey => new Either(leftCtrlKey, rightCtrlKey);
        public ButtonControl altKey => new Either(leftAltKey, rightAltKey);
        sealed class Either : ButtonControl
        {
            readonly ButtonControl _a, _b;
            public Either(ButtonControl a, ButtonControl b) { _a = a; _b = b; }
            public override bool isPressed => _a.isPressed || _b.isPressed;
            public override bool wasPressedThisFrame => _a.wasPressedThisFrame || _b.wasPressedThisFrame;
            public override bool wasReleasedThisFrame => _a.wasReleasedThisFrame || _b.wasReleasedThisFrame;
        }
    }

    public class Pointer : InputDevice
    {
        public static Pointer current => Mouse.current;
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public ButtonControl press => ((Mouse)this).leftButton;
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; } = new Mouse();
        Mouse() { name = "Mouse"; }
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        /// <summary>
        /// Only sets the position control in this stub, and the operating-system cursor does not
        /// move, unlike in the Input System. The next mouse event in BeginFrame measures its delta
        /// from this point.
        /// </summary>
        public void WarpCursorPosition(Vector2 p) => position.Set(p);
    }

    /// <summary>A PC host has no touchscreen: current is null.</summary>
    public class Touchscreen : Pointer
    {
        public static new Touchscreen current => null;
        public TouchControl primaryTouch { get; } = new TouchControl();
        public ReadOnlyArray<TouchControl> touches { get; } = new ReadOnlyArray<TouchControl>(new TouchControl[0]);
    }
    public struct ReadOnlyArray<T> : IEnumerable<T>
    {
        readonly T[] _a;
        public ReadOnlyArray(T[] a) { _a = a; }
        public int Count => _a?.Length ?? 0;
        public T this[int i] => _a[i];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_a ?? new T[0])).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Sensors a PC host lacks: current is null.</summary>
    public class Sensor : InputDevice { public float samplingFrequency { get; set; } }
    public class Accelerometer : Sensor { public static Accelerometer current => null; public Vector3Control acceleration { get; } = new Vector3Control(); }
    public class Gyroscope : Sensor { public static Gyroscope current => null; public Vector3Control angularVelocity { get; } = new Vector3Control(); }
    public class GravitySensor : Sensor { public static GravitySensor current => null; public Vector3Control gravity { get; } = new Vector3Control(); }
    public class AttitudeSensor : Sensor { public static AttitudeSensor current => null; }
    public class LinearAccelerationSensor : Sensor { public static LinearAccelerationSensor current => null; public Vector3Control acceleration { get; } = new Vector3Control(); }
    public class LightSensor : Sensor { public static LightSensor current => null; public AxisControl lightLevel { get; } = new AxisControl(); }
    public class MagneticFieldSensor : Sensor { public static MagneticFieldSensor current => null; public Vector3Control magneticField { get; } = new Vector3Control(); }
    public class Gamepad : InputDevice { public static Gamepad current => null; }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// device is never assigned to the controls this stub's devices make, so it stays null; every
    /// Input System control belongs to a device.
    /// </summary>
    public class InputControl { public string name { get; internal set; } = ""; public InputDevice device { get; internal set; } }
    public class InputControl<T> : InputControl where T : struct
    {
        T _v;
        public T ReadValue() => _v;
        public T value => _v;
        internal void Set(T v) => _v = v;
    }
    public class AxisControl : InputControl<float> { }
    public class ButtonControl : AxisControl
    {
        bool _down, _pressedNow, _releasedNow;
        public virtual bool isPressed => _down;
        public virtual bool wasPressedThisFrame => _pressedNow;
        public virtual bool wasReleasedThisFrame => _releasedNow;
        internal void NewFrame() { _pressedNow = false; _releasedNow = false; }
        internal void Press(bool down)
        {
            if (down && !_down) _pressedNow = true;
            if (!down && _down) _releasedNow = true;
            _down = down;
            Set(down ? 1f : 0f);
        }
    }
    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        public KeyControl() { }
        internal KeyControl(Key k) { keyCode = k; name = k.ToString(); }
    }
    /// <summary>
    /// x and y are separate controls that Set never updates, so they always read 0 in this stub;
    /// the Input System's x and y follow the vector's components.
    /// </summary>
    public class Vector2Control : InputControl<Vector2> { public AxisControl x { get; } = new AxisControl(); public AxisControl y { get; } = new AxisControl(); }
    public class Vector3Control : InputControl<Vector3> { }
    public class TouchPressControl : ButtonControl { }
    public class TouchControl : InputControl
    {
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control startPosition { get; } = new Vector2Control();
        public TouchPressControl press { get; } = new TouchPressControl();
        public ButtonControl tap { get; } = new ButtonControl();
        public AxisControl pressure { get; } = new AxisControl();
        public InputControl<int> touchId { get; } = new InputControl<int>();
        public InputControl<UnityEngine.InputSystem.TouchPhase> phase { get; } = new InputControl<UnityEngine.InputSystem.TouchPhase>();
        public bool isInProgress => false;
    }
}

namespace UnityEngine.InputSystem
{
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }
}
