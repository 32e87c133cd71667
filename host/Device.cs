/*
 * Turns text commands into input and queries on the running game. Execute queues each line onto
 * the engine's main thread, and Run splits it into words and dispatches on the first word. Key and
 * button commands step frames themselves through Press. The screen command prints ScreenText,
 * which uses ScreenRect to place each visible UI element in pixels. Any bad command or argument
 * ends as an ArgumentException that names the offending word.
 */
using System;
using System.Globalization;
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Host
{
    /// <summary>The device: one command a line, as README lists them.</summary>
    public static class Device
    {
        static float F(string s) => N<float>(s);
        /// <summary>
        /// Works for any type with a static TryParse, read with the invariant culture so "0.5"
        /// means the same on every locale. A failed parse throws instead of yielding a default, so
        /// a typo never becomes a silent zero.
        /// </summary>
        static T N<T>(string s) where T : IParsable<T> => T.TryParse(s, CultureInfo.InvariantCulture, out var v) ? v : throw new ArgumentException($"'{s}' is not a number");

        /// <summary>Runs one command on the engine's main thread, so what it starts continues on the frame loop.</summary>
        public static void Execute(string line) => Engine.OnMainThread(() => Run(line));

        static void Run(string line)
        {
            // Runs of spaces collapse, so "frames   10" still gives two words. A blank or
            // all-space line gives none and is ignored.
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // Local so each command demands only as many arguments as it reads. For example,
            // "frames" alone throws "frames: argument 1 is missing".
            string Arg(int i) => words.Length > i ? words[i] : throw new ArgumentException($"{words[0]}: argument {i} is missing");
            switch (words[0])
            {
                case "frames": Engine.RunFrames(N<int>(Arg(1))); break;
                case "action":
                    // X and y default to 1 and 0, so "action Jump" holds (1, 0) and "action Move 0
                    // 1" holds (0, 1). Passing true makes an unknown action name throw rather than
                    // return null.
                    InputSystem.actions.FindAction(Arg(1), true).Hold(new Vector2(words.Length > 2 ? F(words[2]) : 1, words.Length > 3 ? F(words[3]) : 0));
                    break;
                case "release": InputSystem.actions.FindAction(Arg(1), true).Release(); break;
                case "key": Press(Keyboard.current[ParseKey(Arg(1))]); break;
                case "mouse": Mouse.current.position.Set(new Vector2(F(Arg(1)), F(Arg(2)))); break;
                case "click": Press(Mouse.current.leftButton); break;
                case "scroll": Mouse.current.Scroll(new Vector2(0, F(Arg(1)))); break;
                case "screen": Console.Write(ScreenText()); break;
                case "steam-friend": SteamStandIn.AddFriend(Arg(1), N<ulong>(Arg(2)), Arg(3)); break;
                case "steam-invite": SteamStandIn.Raise(new GameRichPresenceJoinRequested_t { m_rgchConnect = Arg(1) }); break;
                case "steam-unavailable": SteamStandIn.available = false; break;
                case "peer":
                    // Adding a peer requires that this process is serving a session.
                    if (!FishNet.InstanceFinder.IsServerStarted) throw new ArgumentException("peer: no session is hosted");
                    FishNet.InstanceFinder.ServerManager.AddConnection(false, SteamStandIn.AddFriend(Arg(1), 480, "").ToString());
                    break;
                case "quit": Application.Quit(); break;
                default: throw new ArgumentException($"unknown command '{words[0]}'");
            }
        }

        /// <summary>Presses a key or button for one frame, and lets go of it in the next.</summary>
        static void Press(ButtonControl button)
        {
            // Each state needs a whole frame before it changes. Pressing and releasing with no
            // frame between would leave the game nothing to detect.
            button.SetPressed(true);
            Engine.RunFrame();
            button.SetPressed(false);
            Engine.RunFrame();
        }

        static Key ParseKey(string name)
        {
            // A bare digit would otherwise parse as the enum's numeric value rather than the digit
            // key; the prefix turns "5" into Digit5. Matching ignores case.
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
            return Enum.TryParse<Key>(name, true, out var key) ? key : throw new ArgumentException($"unknown key '{name}'");
        }

        /// <summary>What a person would see: the camera, the visible texts and images (not fully transparent, not empty, on the
        /// screen) with their screen rectangles, and the debug GUI's lines.</summary>
        public static string ScreenText()
        {
            var sb = new System.Text.StringBuilder();
            var cam = Camera.main;
            sb.AppendLine(cam == null ? "camera: none" : $"camera: {cam.name} at {cam.transform.position} looking {cam.transform.forward}");
            foreach (var g in UnityEngine.Object.FindObjectsOfType<Graphic>())
            {
                // Skips what cannot be seen: disabled graphics, graphics without a canvas or fully
                // transparent, texts with nothing in them, and anything under a CanvasGroup faded
                // to zero.
                if (!g.enabled || g.canvas == null || g.color.a <= 0 || g is TMPro.TMP_Text { text: "" or null } || g.GetComponentsInParent<CanvasGroup>().Any(c => c.alpha <= 0)) continue;
                var r = ScreenRect(g.rectTransform, g.canvas, cam);
                if (r == null) continue;
                var rect = r.Value;
                // Only elements wholly off screen are dropped; a partly visible one is listed with
                // its unclipped rectangle.
                if (!rect.Overlaps(new Rect(0, 0, Screen.width, Screen.height))) continue;
                string what = g is TMPro.TMP_Text t ? $"text \"{t.text}\"" : $"{(g is RawImage ? "raw image" : "image")} {g.name}";
                // Invariant formatting rounds to whole pixels and keeps the output identical
                // across locales.
                sb.AppendLine(FormattableString.Invariant($"{what} at ({rect.x:0}, {rect.y:0}) size ({rect.width:0}, {rect.height:0})"));
            }
            foreach (var l in GUI.lines) sb.AppendLine("gui: " + l);
            foreach (var (label, r) in GUI.buttons) sb.AppendLine(FormattableString.Invariant($"gui button [{label}] at ({r.x:0}, {r.y:0}) size ({r.width:0}, {r.height:0})"));
            return sb.ToString();
        }

        /// <summary>The element's rectangle in screen pixels (origin bottom left); null when it is behind the camera.</summary>
        public static Rect? ScreenRect(RectTransform rt, Canvas canvas, Camera cam)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // Other render modes use the world corners as they are, as screen pixels.
            if (canvas.rootCanvas.renderMode == RenderMode.WorldSpace)
            {
                if (cam == null) return null;
                corners = corners.Select(cam.WorldToScreenPoint).ToArray();
                // A corner with z at or below zero lies behind the camera, so the whole element is
                // left out.
                if (corners.Any(c => c.z <= 0)) return null;
            }
            // Bounding box of the four corners. For example, (10, 20), (10, 60), (110, 60), (110,
            // 20) give x 10, y 20, width 100, height 40.
            float xMin = corners.Min(c => c.x), yMin = corners.Min(c => c.y);
            return new Rect(xMin, yMin, corners.Max(c => c.x) - xMin, corners.Max(c => c.y) - yMin);
        }
    }
}
