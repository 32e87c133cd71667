// Engine stand-in: Canvas, the UI graphics (Graphic, Image, RawImage, VertexHelper), TextMeshPro's text
// components holding their text, and GUI/GUILayout writing what the debug sections draw into lines the host prints.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class CanvasRenderer : Component { }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
        public Canvas rootCanvas => GetComponentsInParent<Canvas>(true).LastOrDefault() ?? this;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1;
        public bool interactable = true, blocksRaycasts = true;
    }

    /// <summary>The debug GUI: what OnGUI draws becomes lines of text from the screen's top left, 22 pixels apart; a
    /// GUILayout.Button returns true on the frame the left mouse button is pressed over it.</summary>
    public static class GUI
    {
        static readonly List<string> frameLines = new List<string>();
        static readonly List<(string label, Rect rect)> frameButtons = new List<(string, Rect)>();
        /// <summary>What the debug GUI drew on the last frame.</summary>
        public static IReadOnlyList<string> lines { get; private set; } = new List<string>();
        /// <summary>The buttons drawn on the last frame with their screen rectangles (origin bottom left).</summary>
        public static IReadOnlyList<(string label, Rect rect)> buttons { get; private set; } = new List<(string, Rect)>();
        static int horizontal;
        static float x;

        internal static void RunOnGUI(MonoBehaviour[] active)
        {
            frameLines.Clear();
            frameButtons.Clear();
            horizontal = 0;
            foreach (var mb in active) Engine.Send(mb, "OnGUI");
            lines = frameLines.ToList();
            buttons = frameButtons.ToList();
        }
        internal static Rect Add(string line)
        {
            if (horizontal == 0 || frameLines.Count == 0 || x == 0) { frameLines.Add(line); x = 10; }
            else frameLines[^1] += "  " + line;
            var rect = new Rect(x, Screen.height - 10 - 22 * frameLines.Count, 8 * line.Length + 10, 20);
            x = horizontal > 0 ? rect.xMax + 6 : 0;
            return rect;
        }
        internal static void Horizontal(int delta) { horizontal += delta; x = 0; }
        internal static bool Clicked(string label, Rect rect)
        {
            frameButtons.Add((label, rect));
            var mouse = InputSystem.Mouse.current;
            // This stub counts a click on the frame the left button goes down over the rectangle,
            // unlike Unity's GUI.Button, which reports it when the button is released over the
            // control.
            return mouse.leftButton.wasPressedThisFrame && rect.Contains(mouse.position.ReadValue());
        }
    }

    public class GUILayoutOption { }

    public class GUIContent
    {
        public string text, tooltip;
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Add(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Add(content?.text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(text, GUI.Add("[" + text + "]"));
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
            => GUI.Clicked(text, GUI.Add((value ? "[x] " : "[ ] ") + text)) ? !value : value;
        /// <summary>A click on the bar puts the thumb under the pointer.</summary>
        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] options)
        {
            var rect = GUI.Add($"<{value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),-10}>");
            return GUI.Clicked("slider", rect) ? Mathf.Lerp(min, max, (InputSystem.Mouse.current.position.ReadValue().x - rect.x) / rect.width) : value;
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.Horizontal(1);
        public static void EndHorizontal() => GUI.Horizontal(-1);
        /// <summary>
        /// Empty here, unlike Unity, which opens a vertical layout group; in this stub, any control
        /// outside a horizontal group already takes its own line.
        /// </summary>
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The option carries no width, so every control keeps its text-based size in this stub,
        /// unlike Unity, where this fixes the control's width.
        /// </summary>
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
    }
}

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }

    /// <summary>The mesh a Graphic fills in OnPopulateMesh: vertices and triangles, kept for reading.</summary>
    public class VertexHelper
    {
        public readonly List<UIVertex> vertices = new List<UIVertex>();
        public readonly List<int> indices = new List<int>();
        public int currentVertCount => vertices.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color m_Color = Color.white;
        public Material m_Material;
        [NonSerialized] public readonly VertexHelper mesh = new VertexHelper();
        static readonly HashSet<Graphic> dirty = new HashSet<Graphic>();
        static Graphic() => Engine.OnReset += () => dirty.Clear();
        public Graphic() => dirty.Add(this);
        /// <summary>The canvas update at the end of the frame: each dirty active graphic fills its mesh again.</summary>
        internal static void RebuildDirty()
        {
            foreach (var g in dirty.ToArray())
                if (g.destroyed) dirty.Remove(g);
                else if (g.isActiveAndEnabled)
                {
                    dirty.Remove(g);
                    try { g.Rebuild(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }
        public virtual Color color { get => m_Color; set { if (m_Color != value) SetVerticesDirty(); m_Color = value; } }
        /// <summary>
        /// When no material is set, this stub gives each graphic its own new material with no
        /// shader, unlike Unity, which returns the shared default UI material.
        /// </summary>
        public virtual Material material { get => m_Material ??= new Material((Shader)null) { name = "Default UI Material" }; set => m_Material = value; }
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        public virtual void SetVerticesDirty() => dirty.Add(this);
        /// <summary>Fills the mesh as the canvas would when it redraws.</summary>
        public void Rebuild() { mesh.Clear(); OnPopulateMesh(mesh); }
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform.rect;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector4.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector4(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector4(1, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector4(1, 0));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
    }

    public class MaskableGraphic : Graphic { }

    /// <summary>
    /// With no OnPopulateMesh of its own, sprite, type and fillAmount leave the mesh a plain quad
    /// over the rect in this stub, unlike Unity's Image, which builds sliced, tiled and filled
    /// meshes from them.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod;
        public float fillAmount = 1;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }
}

namespace TMPro
{
    using UnityEngine;
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514, Left = 513, Right = 516 }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string m_text = "";
        /// <summary>
        /// Setting text does not mark the graphic dirty in this stub, so its mesh is not refilled,
        /// unlike TextMeshPro, which rebuilds after a text change.
        /// </summary>
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize = 36;
        public TextAlignmentOptions alignment;
        public TMP_FontAsset font;
        /// <summary>The width the text takes: the longest line at half the font size per character (no font metrics here).</summary>
        public float renderedWidth => text.Split('\n').Max(l => l.Length) * fontSize * 0.5f;
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
    public class TMP_FontAsset : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
