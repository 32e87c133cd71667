// Engine stand-in: rendering, lights, audio and the inspector attributes. They hold what is set on them and draw
// or play nothing; Camera does the projection maths, AudioSource keeps play time.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class SpaceAttribute : Attribute { public SpaceAttribute(float height = 8) { } }
    [AttributeUsage(AttributeTargets.Field)] public class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TextAreaAttribute : Attribute { public TextAreaAttribute() { } }
    [AttributeUsage(AttributeTargets.Class)] public class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class CreateAssetMenuAttribute : Attribute { public string fileName, menuName; }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
        /// <summary>
        /// Always returns a new shader with the given name, unlike Unity, which returns null when
        /// no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static void SetGlobalFloat(string n, float v) => globals[n] = v;
        public static void SetGlobalVector(string n, Vector4 v) => globals[n] = v;
        public static void SetGlobalTexture(string n, Texture v) => globals[n] = v;
    }

    public class Material : Object
    {
        [NonSerialized] readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; props = new Dictionary<string, object>(source.props); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        T Get<T>(string n) => props.TryGetValue(n, out var v) && v is T t ? t : default;
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetInt(string n, int v) => props[n] = (float)v;
        public int GetInt(string n) => (int)Get<float>(n);
        public void SetColor(string n, Color v) => props[n] = v;
        public Color GetColor(string n) => Get<Color>(n);
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetTexture(string n, Texture v) => props[n] = v;
        public Texture GetTexture(string n) => Get<Texture>(n);
        public void SetMatrix(string n, Matrix4x4 v) => props[n] = v;
        public void SetBuffer(string n, GraphicsBuffer v) => props[n] = v;
        public int renderQueue { get; set; } = 2000;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RFloat = 18, RGBAFloat = 20, R8 = 63 }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, RFloat = 14 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture3D : Texture
    {
        Array data;
        public int depth { get; }
        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain) { this.width = width; this.height = height; this.depth = depth; }
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) => this.data = data.Skip(sourceDataStartIndex).ToArray();
        public T[] GetPixelData<T>(int mipLevel) => data as T[] ?? new T[width * height * depth];
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    /// <summary>Holds the data set on it; nothing reads it on a GPU.</summary>
    public class GraphicsBuffer : IDisposable
    {
        public enum Target { Vertex = 1, Index = 2, Structured = 16, Raw = 32 }
        internal readonly List<object> data = new List<object>();
        public GraphicsBuffer(Target target, int count, int stride) { }
        public void SetData<T>(List<T> items) => SetData(items, 0, 0, items.Count);
        public void SetData<T>(List<T> items, int managedBufferStartIndex, int graphicsBufferStartIndex, int n)
        {
            while (data.Count < graphicsBufferStartIndex + n) data.Add(null);
            for (int i = 0; i < n; i++) data[graphicsBufferStartIndex + i] = items[managedBufferStartIndex + i];
        }
        public void Release() => data.Clear();
        public void Dispose() => Release();
    }

    public struct RenderParams
    {
        public RenderParams(Material mat) : this() { material = mat; }
        public Material material { get; set; }
        public int layer { get; set; }
        public Bounds worldBounds { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
    }

    /// <summary>Draws nothing; drawing and gizmo calls are accepted and dropped.</summary>
    public static class Graphics
    {
        public static void RenderMeshPrimitives(ref RenderParams rparams, Mesh mesh, int submeshIndex, int instanceCount = 1) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    /// <summary>Blank art: a mesh holds only its bounds.</summary>
    public class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Sprite : Object { }

    public class AudioListener : Behaviour { }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency = 5000; }

    public class Renderer : Component
    {
        bool isEnabled = true;
        internal List<Material> mats = new List<Material> { new Material((Shader)null) { name = "Blank" } };
        public bool enabled { get => isEnabled; set => isEnabled = value; }
        Bounds? boundsOverride;
        /// <summary>The world bounds: those set on it, else the mesh's bounds placed by the transform.</summary>
        public Bounds bounds
        {
            get
            {
                if (boundsOverride is Bounds b) return b;
                var mesh = (this as SkinnedMeshRenderer)?.sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh;
                var local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                var m = transform.localToWorldMatrix;
                var r = new Bounds(m.MultiplyPoint(local.center), Vector3.zero);
                var e = local.extents;
                for (int i = 0; i < 8; i++)
                    r.Encapsulate(m.MultiplyPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return r;
            }
            set => boundsOverride = value;
        }

        public Material sharedMaterial { get => mats.FirstOrDefault(); set { if (mats.Count == 0) mats.Add(value); else mats[0] = value; } }
        /// <summary>
        /// Hands back the shared material itself, so changing it changes every renderer that shares
        /// it. In Unity, material and materials make a copy for this renderer on first use.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => mats.ToArray(); set => mats = value.ToList(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(mats); }
        public void SetSharedMaterials(List<Material> m) => mats = m.ToList();
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }

    public enum LightType { Spot, Directional, Point, Area }
    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1;
        public float range = 10;
        public float spotAngle = 30, innerSpotAngle = 21.8f;
        public LightType type = LightType.Point;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000;
        public bool orthographic;
        public float orthographicSize = 5;
        public RenderTexture targetTexture;

        public static Camera main => Engine.FindAll<Camera>(false).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public int pixelWidth => targetTexture?.width ?? Screen.width;
        public int pixelHeight => targetTexture?.height ?? Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;

        public Matrix4x4 projectionMatrix => orthographic
            ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
            : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = transform.InverseTransformPoint(p);
            var clip = projectionMatrix * new Vector4(local.x, local.y, -local.z, 1);
            float w = orthographic ? 1 : clip.w;
            return new Vector3((clip.x / w * 0.5f + 0.5f) * pixelWidth, (clip.y / w * 0.5f + 0.5f) * pixelHeight, local.z);
        }
        public Ray ScreenPointToRay(Vector3 screen)
        {
            float nx = screen.x / pixelWidth * 2 - 1, ny = screen.y / pixelHeight * 2 - 1;
            if (orthographic)
                return new Ray(transform.TransformPoint(new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane)), transform.forward);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = transform.TransformDirection(new Vector3(nx * tan * aspect, ny * tan, 1));
            // The ray starts at the camera's position, unlike Unity, whose ScreenPointToRay starts
            // it on the near clip plane.
            return new Ray(transform.position, dir);
        }
        /// <summary>Renders nothing into the cubemap; reports success as the engine does.</summary>
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask = 63) => cubemap != null;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) : this(width, height, depth) { this.format = format; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public Rendering.TextureDimension dimension { get; set; } = Rendering.TextureDimension.Tex2D;
        public void Release() { }
    }

    public class AudioClip : Object, Audio.IAudioGenerator
    {
        public float length = 1;
    }

    /// <summary>Plays nothing: it keeps its play time against game time, so isPlaying holds until the clip's length has passed.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1, pitch = 1, spatialBlend;
        public bool loop, playOnAwake = true;
        [NonSerialized] float? playStart;
        [NonSerialized] float pausedAt = -1;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        /// <summary>What plays in place of the clip when set; a clip is one.</summary>
        public Audio.IAudioGenerator generator;
        float Length => (generator as AudioClip ?? clip)?.length ?? 0;

        float Elapsed => playStart == null ? 0 : (Time.time - playStart.Value) * Mathf.Abs(pitch);
        public bool isPlaying => playStart != null && (loop || Elapsed < Length);
        public float time
        {
            get
            {
                if (playStart == null) return pausedAt > 0 ? pausedAt : 0;
                float len = Length;
                return len <= 0 ? 0 : loop ? Elapsed % len : Mathf.Min(Elapsed, len);
            }
            // Setting the time on a stopped source starts it playing here, so isPlaying turns
            // true. In Unity, setting time alone does not start playback.
            set => playStart = Time.time - value;
        }
        internal override void OnEngineActivate() { if (playOnAwake && playStart == null && clip != null) Play(); }
        public void Play() { playStart = Time.time - Mathf.Max(pausedAt, 0); pausedAt = -1; }
        public void Stop() { playStart = null; pausedAt = -1; }
        public void PlayOneShot(AudioClip c, float volumeScale = 1) { }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A sound source an AudioSource can play (an AudioClip is one).</summary>
    public interface IAudioGenerator { }

    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        /// <summary>The parameters the mixer asset exposes to scripts: SetFloat changes only these.</summary>
        public readonly HashSet<string> exposedParameters = new HashSet<string>();
        public bool SetFloat(string n, float v) { if (!exposedParameters.Contains(n)) return false; values[n] = v; return true; }
        /// <summary>
        /// Reports false for a parameter until SetFloat has stored a value, unlike Unity, which
        /// reads an exposed parameter's current value from the mixer.
        /// </summary>
        public bool GetFloat(string n, out float v) => values.TryGetValue(n, out v);
        /// <summary>
        /// Always returns one new group named by the path, whatever the path. Unity returns only
        /// the mixer's matching groups and can return none.
        /// </summary>
        public AudioMixerGroup[] FindMatchingGroups(string path) => new[] { new AudioMixerGroup { name = path, audioMixer = this } };
    }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer; }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderShadows = true;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added on first use as the pipeline does.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
