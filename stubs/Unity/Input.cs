// Engine stand-in: UnityEngine.InputSystem. The actions and their bindings come from the actions asset the start
// sets (InputSystem.actions); the host's device (or a test) holds an action at a value, presses keys and the mouse
// button, and moves the pointer. States change between frames, so WasPressedThisFrame is true on the first frame a
// press is seen.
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

    /// <summary>An input actions asset: its actions by name and the controls each is bound to, as the project's asset
    /// (the start's .inputactions JSON) lists them.</summary>
    public class InputActionAsset : ScriptableObject
    {
        internal readonly Dictionary<string, InputAction> all = new Dictionary<string, InputAction>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads an asset's JSON: its maps' actions, and their bindings to a control path ("&lt;Keyboard&gt;/e",
        /// "&lt;Mouse&gt;/leftButton") or to a 2DVector composite of up, down, left and right parts.</summary>
        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            string Text(System.Text.Json.JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() : "";
            foreach (var map in doc.RootElement.GetProperty("maps").EnumerateArray())
            {
                foreach (var a in map.GetProperty("actions").EnumerateArray()) asset.all[Text(a, "name")] = new InputAction();
                string[] composite = null;
                foreach (var b in map.GetProperty("bindings").EnumerateArray())
                {
                    var action = asset.all[Text(b, "action")];
                    if (b.TryGetProperty("isComposite", out var c) && c.GetBoolean()) action.bindings.Add(composite = new string[4]);
                    else if (b.TryGetProperty("isPartOfComposite", out var part) && part.GetBoolean()) composite[Array.IndexOf(InputAction.parts, Text(b, "name"))] = Text(b, "path");
                    else action.bindings.Add(new[] { Text(b, "path") });
                }
            }
            return asset;
        }

        public InputAction FindAction(string name, bool throwIfNotFound = false)
            => all.TryGetValue(name, out var a) ? a : throwIfNotFound ? throw new ArgumentException($"no action '{name}' in the input actions") : null;
    }

    public class InputAction
    {
        // Each binding is one control path, or a composite's four (up, down, left, right).
        internal readonly List<string[]> bindings = new List<string[]>();
        internal static readonly string[] parts = { "up", "down", "left", "right" };

        public bool enabled { get; private set; } = true;
        Vector2? held;
        Vector2 value;
        bool pressed, wasPressed;

        /// <summary>The device holds the action at a value until Release.</summary>
        public void Hold(Vector2 v) => held = v;
        public void Release() => held = null;

        /// <summary>The value is the held one, else the strongest of the bound controls'; the action is pressed while it is not zero.</summary>
        internal void BeginFrame()
        {
            wasPressed = pressed;
            value = held ?? bindings.Select(Read).OrderByDescending(v => v.sqrMagnitude).FirstOrDefault();
            pressed = value != Vector2.zero;
        }

        /// <summary>A binding's value: a pressed button is 1 on x, a composite its four buttons' direction, normalized as the engine's digital composite does.</summary>
        static Vector2 Read(string[] b) => b.Length == 1 ? Control(b[0]) : new Vector2(Control(b[3]).x - Control(b[2]).x, Control(b[0]).x - Control(b[1]).x).normalized;

        static Vector2 Control(string path)
        {
            var (device, control) = (path.Substring(0, path.IndexOf('/')), path.Substring(path.IndexOf('/') + 1));
            object c = device == "<Mouse>" ? typeof(Mouse).GetProperty(control)?.GetValue(Mouse.current)
                : device == "<Keyboard>" && Enum.TryParse<Key>(char.IsDigit(control[0]) ? "Digit" + control : control, true, out var key) ? Keyboard.current[key] : null;
            return c switch
            {
                ButtonControl button => button.isPressed ? Vector2.right : Vector2.zero,
                Vector2Control v => v.value,
                _ => throw new ArgumentException($"no control at '{path}'"),
            };
        }

        public T ReadValue<T>() where T : struct
        {
            object v = typeof(T) == typeof(Vector2) ? value : typeof(T) == typeof(float) ? value.x : typeof(T) == typeof(bool) ? pressed
                : typeof(T) == typeof(Vector3) ? (Vector3)value : typeof(T) == typeof(int) ? (int)value.x : (object)default(T);
            return (T)v;
        }
        public bool IsPressed() => enabled && pressed;
        public bool WasPressedThisFrame() => enabled && pressed && !wasPressed;
        public bool WasReleasedThisFrame() => enabled && !pressed && wasPressed;
        public bool triggered => WasPressedThisFrame();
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
            Cursor.HoldIfLocked();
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
        public KeyControl f1Key => keys[Key.F1];
    }
}
