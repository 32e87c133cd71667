// Engine stand-in: named assets, Resources.LoadAll over JSON files, JsonUtility with the engine serializer's field
// rules, and Awaitable (continuations run on the frame loop after the Update pass).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace UnityEngine
{
    /// <summary>The named assets the start registers (prefabs, sprites, clips, materials ...). A field that refers to
    /// an engine object holds such a name in JSON; a missing piece of art becomes a blank placeholder of that name.</summary>
    public static class Assets
    {
        static readonly Dictionary<string, List<Object>> named = new Dictionary<string, List<Object>>();

        public static void Register(string name, Object obj)
        {
            if (!named.TryGetValue(name, out var list)) named[name] = list = new List<Object>();
            list.RemoveAll(o => o == null || o.GetType() == obj.GetType());
            list.Add(obj);
            if (obj.name == "") obj.name = name;
        }

        /// <summary>The object registered under that name that is (or, for a component type, whose GameObject holds) a T.</summary>
        public static Object Find(string name, Type type)
        {
            if (name == null || !named.TryGetValue(name, out var list)) return null;
            foreach (var o in list)
            {
                if (o == null) continue;
                if (type.IsInstanceOfType(o)) return o;
                if (o is GameObject go && typeof(Component).IsAssignableFrom(type) && go.GetComponent(type) is Component c) return c;
            }
            return null;
        }
        public static T Find<T>(string name) where T : Object => (T)Find(name, typeof(T));

        /// <summary>What a reference by name resolves to: the registered object, else blank art of that name.</summary>
        internal static Object Resolve(string name, Type type)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var found = Find(name, type);
            if (found != null) return found;
            if (typeof(GameObject) == type || typeof(Component).IsAssignableFrom(type) || type.IsAbstract && type != typeof(Texture))
            {
                Debug.LogWarning($"No {type.Name} named '{name}' is registered");
                return null;
            }
            var blank = type == typeof(Material) ? new Material((Shader)null)
                : type == typeof(Texture) || type == typeof(Texture2D) ? new Texture2D(4, 4)
                : (Object)Activator.CreateInstance(type, true);
            Register(name, blank);
            blank.name = name;
            return blank;
        }
    }

    public static class Resources
    {
        /// <summary>The folder Resources.LoadAll reads; by default Resources/ beside the program.</summary>
        public static string root = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type type)
        {
            var dir = Path.Combine(root, path);
            if (!Directory.Exists(dir)) return Array.Empty<Object>();
            var list = new List<Object>();
            foreach (var file in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var root = doc.RootElement;
                var t = root.TryGetProperty("$type", out var tn) ? Json.TypeByName(tn.GetString()) ?? type : type;
                if (!type.IsAssignableFrom(t) || !typeof(ScriptableObject).IsAssignableFrom(t)) continue;
                var obj = (ScriptableObject)Activator.CreateInstance(t, true);
                Json.Fill(obj, root, true);
                obj.name = Path.GetFileNameWithoutExtension(file);
                Engine.Send(obj, "Awake");
                Engine.Send(obj, "OnEnable");
                list.Add(obj);
            }
            return list.ToArray();
        }
    }

    public static class JsonUtility
    {
        public static object FromJson(string json, Type type)
        {
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            if (string.IsNullOrEmpty(json)) return null;
            using var doc = JsonDocument.Parse(json);
            object obj = Activator.CreateInstance(type, true);
            Json.Fill(obj, doc.RootElement, false);
            return obj;
        }
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var json = Json.Write(obj, false);
            return prettyPrint ? JsonSerializer.Serialize(JsonDocument.Parse(json).RootElement, new JsonSerializerOptions { WriteIndented = true }) : json;
        }
    }

    /// <summary>The engine serializer's rules: public or [SerializeField] instance fields that are not [NonSerialized]
    /// or readonly, of a serializable type; [SerializeReference] entries name their class in "$type".</summary>
    static class Json
    {
        static readonly Assembly engine = typeof(Object).Assembly;

        internal static Type TypeByName(string name)
        {
            if (name == null) return null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                if (asm.GetType(name) is Type t) return t;
            return null;
        }

        /// <summary>
        /// Auto-property backing fields are always skipped here, because their names contain
        /// '&lt;', even when marked [field: SerializeField], which Unity would serialize.
        /// </summary>
        internal static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField)) || f.IsDefined(typeof(SerializeReference)))
                        && !f.Name.Contains('<') && (Serializable(f.FieldType) || f.IsDefined(typeof(SerializeReference))))
                        yield return f;
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
            if (t.Assembly == engine) return t.IsValueType;
            return !t.IsAbstract && !t.IsInterface && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t);
        }

        /// <summary>Sets the fields the JSON names; an asset also gets empty lists and objects where the JSON has none, as the engine gives them.</summary>
        internal static void Fill(object obj, JsonElement e, bool asset)
        {
            bool has = e.ValueKind == JsonValueKind.Object;
            foreach (var f in Fields(obj.GetType()))
            {
                bool byRef = f.IsDefined(typeof(SerializeReference));
                if (has && e.TryGetProperty(f.Name, out var v)) f.SetValue(obj, Read(v, f.FieldType, f.GetValue(obj), asset, byRef));
                else if (asset && f.GetValue(obj) == null && (!byRef || IsList(f.FieldType))) f.SetValue(obj, Empty(f.FieldType));
            }
        }

        static int depth;

        static bool IsList(Type t) => t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static object Empty(Type t)
        {
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (t == typeof(string)) return "";
            if (typeof(Object).IsAssignableFrom(t) || t.IsValueType || t.IsAbstract) return null;
            if (depth > 10) return null;
            var o = Activator.CreateInstance(t, true);
            depth++;
            try { if (!IsList(t)) Fill(o, default, true); }
            finally { depth--; }
            return o;
        }

        static object Read(JsonElement v, Type t, object current, bool asset, bool byRef)
        {
            if (v.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : byRef || !asset ? null : Empty(t);
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0;
            if (t.IsEnum) return v.ValueKind == JsonValueKind.String ? Enum.Parse(t, v.GetString()) : Enum.ToObject(t, v.GetInt64());
            if (t.IsPrimitive) return Convert.ChangeType(v.ValueKind == JsonValueKind.String ? double.Parse(v.GetString(), System.Globalization.CultureInfo.InvariantCulture) : v.GetDouble(), t);
            if (t == typeof(LayerMask)) return (LayerMask)(v.ValueKind == JsonValueKind.Number ? v.GetInt32() : v.EnumerateObject().First().Value.GetInt32());
            // An engine-object field is read from a string name resolved through Assets, unlike
            // Unity's JsonUtility, which stores such references as an instance ID; anything other
            // than a string gives null.
            if (typeof(Object).IsAssignableFrom(t)) return v.ValueKind == JsonValueKind.String ? Assets.Resolve(v.GetString(), t) : null;
            if (IsList(t))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => Read(x, et, null, asset, byRef)).ToList() : new List<object>();
                if (t.IsArray) { var a = Array.CreateInstance(et, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (t.Assembly == engine && t.IsValueType)
            {
                object s = Activator.CreateInstance(t);
                foreach (var p in v.EnumerateObject())
                {
                    var name = p.Name.StartsWith("m_") ? char.ToLowerInvariant(p.Name[2]) + p.Name.Substring(3) : p.Name;
                    var fi = t.GetField(name, BindingFlags.Instance | BindingFlags.Public) ?? t.GetField("m_" + char.ToUpperInvariant(name[0]) + name.Substring(1), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (fi != null) fi.SetValue(s, Read(p.Value, fi.FieldType, null, asset, false));
                    else if (t.GetProperty(name) is PropertyInfo pi && pi.CanWrite) pi.SetValue(s, Read(p.Value, pi.PropertyType, null, asset, false));
                }
                return s;
            }
            var type = byRef && v.TryGetProperty("$type", out var tn) ? TypeByName(tn.GetString()) ?? t : t;
            if (!t.IsAssignableFrom(type) || type.IsAbstract) return null;
            var obj = current != null && current.GetType() == type && !byRef ? current : Activator.CreateInstance(type, true);
            Fill(obj, v, asset);
            return obj;
        }

        internal static string Write(object obj, bool byRef)
        {
            var sb = new StringBuilder("{");
            if (byRef) sb.Append("\"$type\":").Append(JsonSerializer.Serialize(obj.GetType().FullName));
            foreach (var f in Fields(obj.GetType()))
            {
                if (sb.Length > 1) sb.Append(',');
                sb.Append(JsonSerializer.Serialize(f.Name)).Append(':');
                WriteValue(sb, f.GetValue(obj), f.FieldType, f.IsDefined(typeof(SerializeReference)));
            }
            return sb.Append('}').ToString();
        }

        static void WriteValue(StringBuilder sb, object v, Type t, bool byRef)
        {
            switch (v)
            {
                case null: sb.Append(typeof(Object).IsAssignableFrom(t) || byRef ? "null" : t == typeof(string) ? "\"\"" : IsList(t) ? "[]" : "{}"); return;
                case string s: sb.Append(JsonSerializer.Serialize(s)); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case Enum en: sb.Append(Convert.ToInt64(en)); return;
                case float f: sb.Append(f.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); return;
                case double d: sb.Append(d.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); return;
                case LayerMask m: sb.Append(m.value); return;
                // Engine objects are written as their name, or null, unlike Unity's JsonUtility,
                // which writes an object holding the instance ID; Read and Assets.Resolve turn the
                // name back into an object.
                case Object o: sb.Append(o == null ? "null" : JsonSerializer.Serialize(o.name)); return;
                case IList list:
                    var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                    sb.Append('[');
                    for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); WriteValue(sb, list[i], et, byRef); }
                    sb.Append(']');
                    return;
            }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)); return; }
            if (v.GetType().Assembly == engine && v.GetType().IsValueType)
            {
                sb.Append('{');
                bool first = true;
                foreach (var f in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(JsonSerializer.Serialize(f.Name.StartsWith("m_") ? char.ToLowerInvariant(f.Name[2]) + f.Name.Substring(3) : f.Name)).Append(':');
                    WriteValue(sb, f.GetValue(v), f.FieldType, false);
                }
                sb.Append('}');
                return;
            }
            sb.Append(Write(v, byRef));
        }
    }

    /// <summary>An awaitable whose continuation runs on the frame loop, after the Update pass of the frame it completes on.</summary>
    public class Awaitable
    {
        static readonly List<Awaitable> waiting = new List<Awaitable>();
        static Awaitable()
        {
            Engine.OnUpdated += Tick;
            Engine.OnReset += () => waiting.Clear();
        }

        float until;
        int afterFrame;
        CancellationToken token;
        Action continuation;
        bool done;

        static Awaitable Wait(float seconds, int frames, CancellationToken token)
        {
            var a = new Awaitable { until = Time.time + seconds, afterFrame = Time.frameCount + frames, token = token };
            waiting.Add(a);
            return a;
        }
        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default) => Wait(0, 1, cancellationToken);
        public static Awaitable WaitForSecondsAsync(float seconds, CancellationToken cancellationToken = default) => Wait(seconds, 0, cancellationToken);

        static void Tick()
        {
            foreach (var a in waiting.ToArray())
                if (a.token.IsCancellationRequested || Time.time >= a.until - 1e-6f && Time.frameCount >= a.afterFrame)
                {
                    waiting.Remove(a);
                    a.done = true;
                    var c = a.continuation;
                    a.continuation = null;
                    try { c?.Invoke(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly Awaitable a;
            public Awaiter(Awaitable a) { this.a = a; }
            public bool IsCompleted => a.done;
            public void OnCompleted(Action continuation) => a.continuation += continuation;
            public void GetResult() { if (a.token.IsCancellationRequested) throw new OperationCanceledException(a.token); }
        }
    }
}
