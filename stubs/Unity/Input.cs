// Engine stand-in: UnityEngine.InputSystem. Actions are found by the names the code uses; the host's device
// (or a test) holds an action at a value, presses keys and the mouse button, and moves the pointer. States change
// between frames, so WasPressedThisFrame is true on the first frame a press is seen.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        public static InputActionAsset actions { get; set; } = new InputActionAsset();

        static InputSystem() => Engine.OnReset += () =>
        {
            actions = new InputActionAsset();
            Mouse.current = new Mouse();
            Keyboard.current = new Keyboard();
        };

        internal static void BeginFrame()
        {
            foreach (var b in Mouse.current.buttons.Concat(Keyboard.current.keys.Values)) b.BeginFrame();
            Mouse.current.BeginFrame();
            foreach (var a in actions.all.Values) a.BeginFrame();
        }
    }

    public class InputActionAsset
    {
        internal readonly Dictionary<string, InputAction> all = new Dictionary<string, InputAction>(StringComparer.OrdinalIgnoreCase);
        public InputAction FindAction(string name, bool throwIfNotFound = false)
        {
            if (!all.TryGetValue(name, out var a)) all[name] = a = new InputAction(name);
            return a;
        }
        public InputAction this[string name] => FindAction(name);
        public void Enable() { }
        public void Disable() { }
    }

    public class InputAction
    {
        // The keys and buttons an action answers to besides the device's own hold of it.
        static readonly Dictionary<string, Func<ButtonControl>> bindings = new Dictionary<string, Func<ButtonControl>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Select"] = () => Mouse.current.leftButton,
            ["Escape"] = () => Keyboard.current.escapeKey,
            ["Tab"] = () => Keyboard.current.tabKey,
            ["Interact"] = () => Keyboard.current.eKey,
            ["Sprint"] = () => Keyboard.current.leftShiftKey,
        };
        // Two-dimensional actions built from four keys each (up, down, left, right), as the project's Move action binds them.
        static readonly Dictionary<string, Key[][]> composites = new Dictionary<string, Key[][]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Move"] = new[] { new[] { Key.W, Key.S, Key.A, Key.D }, new[] { Key.UpArrow, Key.DownArrow, Key.LeftArrow, Key.RightArrow } },
        };
        // The number keys select hotbar slots (Hotbar1..Hotbar9); the scroll wheel drives Zoom.
        static InputAction() { for (var k = Key.Digit1; k <= Key.Digit9; k++) { var key = k; bindings["Hotbar" + (k - Key.Digit1 + 1)] = () => Keyboard.current[key]; } }

        public string name { get; }
        public bool enabled { get; private set; } = true;
        Vector2? held;
        Vector2 value;
        bool pressed, wasPressed;
        public InputAction(string name) { this.name = name; }

        /// <summary>The device holds the action at a value until Release.</summary>
        public void Hold(Vector2 v) => held = v;
        public void Release() => held = null;

        internal void BeginFrame()
        {
            wasPressed = pressed;
            var button = bindings.TryGetValue(name, out var b) ? b() : null;
            var keys = Composite();
            value = held ?? (button != null && button.isPressed ? Vector2.right : keys != Vector2.zero ? keys : name.Equals("Zoom", StringComparison.OrdinalIgnoreCase) ? Mouse.current.scroll.value : Vector2.zero);
            pressed = held != null && held.Value != Vector2.zero || button != null && button.isPressed || keys != Vector2.zero;
        }

        /// <summary>The four keys' direction, normalized as the engine's digital composite does; zero for other actions.</summary>
        Vector2 Composite()
        {
            var v = Vector2.zero;
            if (!composites.TryGetValue(name, out var sets)) return v;
            foreach (var k in sets)
                v += new Vector2((Keyboard.current[k[3]].isPressed ? 1 : 0) - (Keyboard.current[k[2]].isPressed ? 1 : 0), (Keyboard.current[k[0]].isPressed ? 1 : 0) - (Keyboard.current[k[1]].isPressed ? 1 : 0));
            v = new Vector2(Mathf.Clamp(v.x, -1, 1), Mathf.Clamp(v.y, -1, 1));
            return v == Vector2.zero ? v : v.normalized;
        }

        public T ReadValue<T>() where T : struct
        {
            object v = typeof(T) == typeof(Vector2) ? value : typeof(T) == typeof(float) ? value.x : typeof(T) == typeof(bool) ? pressed
                : typeof(T) == typeof(Vector3) ? (Vector3)value : typeof(T) == typeof(int) ? (int)value.x : (object)default(T);
            return (T)v;
        }
        public object ReadValueAsObject() => value;
        public bool IsPressed() => enabled && pressed;
        public bool WasPressedThisFrame() => enabled && pressed && !wasPressed;
        public bool WasReleasedThisFrame() => enabled && !pressed && wasPressed;
        public bool WasPerformedThisFrame() => WasPressedThisFrame();
        public bool triggered => WasPressedThisFrame();
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public abstract class InputControl<T> where T : struct
    {
        public abstract T ReadValue();
    }

    public class ButtonControl : InputControl<float>
    {
        internal bool raw;
        bool now, before;
        public bool isPressed => now;
        public bool wasPressedThisFrame => now && !before;
        public bool wasReleasedThisFrame => !now && before;
        public override float ReadValue() => now ? 1 : 0;
        internal void BeginFrame() { before = now; now = raw; }
        /// <summary>The device presses or lets go; the frame loop sees it at the next frame.</summary>
        public void SetPressed(bool down) => raw = down;
    }
    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public override Vector2 ReadValue() => value;
        public void Set(Vector2 v) => value = v;
        public ButtonControl x => null;
    }

    public class Mouse
    {
        public static Mouse current { get; internal set; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        internal IEnumerable<ButtonControl> buttons => new[] { leftButton, rightButton, middleButton };
        Vector2 lastPosition;
        internal Vector2 pendingScroll;
        internal void BeginFrame()
        {
            delta.value = position.value - lastPosition;
            lastPosition = position.value;
            scroll.value = pendingScroll;
            pendingScroll = Vector2.zero;
        }
        /// <summary>Scrolls by this much on the next frame.</summary>
        public void Scroll(Vector2 amount) => pendingScroll += amount;
        public void WarpCursorPosition(Vector2 p) { position.value = p; lastPosition = p; }
    }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        public static Keyboard current { get; internal set; } = new Keyboard();
        internal readonly Dictionary<Key, KeyControl> keys = Enum.GetValues<Key>().ToDictionary(k => k, k => new KeyControl());
        public KeyControl this[Key key] => keys[key];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl tabKey => keys[Key.Tab];
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl eKey => keys[Key.E];
        public KeyControl leftShiftKey => keys[Key.LeftShift];
        public KeyControl leftCtrlKey => keys[Key.LeftCtrl];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl backquoteKey => keys[Key.Backquote];
        public KeyControl f1Key => keys[Key.F1];
    }
}
