// Engine stand-in: the frame loop as the engine runs it (Awake/OnEnable on activation, Start, FixedUpdate at a
// fixed step, Update, LateUpdate, then pending destroys and scene loads), with Time, Application, Debug,
// Cursor, Screen and SceneManager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float time)> pendingDestroys = new List<(Object, float)>();
        static readonly List<Component> pendingActivation = new List<Component>();
        static readonly Dictionary<(Type, string, Type), MethodInfo> methods = new Dictionary<(Type, string, Type), MethodInfo>();
        static int suspended;
        static float fixedAccumulator;

        /// <summary>Raised after each FixedUpdate pass (physics) and after each Update pass (network ticks).</summary>
        public static event Action OnFixedStep, OnUpdated;
        /// <summary>Raised by Reset so every stand-in clears its static state.</summary>
        public static event Action OnReset;

        public static IEnumerable<GameObject> Objects => objects.Where(o => !o.destroyed);

        /// <summary>Ends the running program as quitting would (every object is destroyed with its messages), then clears the engine for a new start.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToArray()) if (!go.destroyed && go.transform.parent == null) DestroyNow(go);
            objects.Clear(); behaviours.Clear(); pendingDestroys.Clear(); pendingActivation.Clear(); lock (context.posted) context.posted.Clear();
            suspended = 0; fixedAccumulator = 0;
            Time.Reset();
            Application.isPlaying = true; Application.quitRequested = false;
            Cursor.lockState = CursorLockMode.None;
            Debug.errors.Clear(); Debug.warnings.Clear();
            OnReset?.Invoke();
        }

        internal static void Register(GameObject go) => objects.Add(go);

        public static void Suspend() => suspended++;
        public static void Resume()
        {
            if (--suspended > 0) return;
            var pending = pendingActivation.ToArray();
            pendingActivation.Clear();
            foreach (var c in pending) Activate(c);
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            if (suspended > 0) pendingActivation.Add(c);
            else Activate(c);
        }

        static void Activate(Component c)
        {
            if (c.destroyed || !c.gameObject.activeInHierarchy) return;
            if (c is not MonoBehaviour mb) { if (c is Behaviour b && b.enabled) c.OnEngineActivate(); return; }
            if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
            if (mb.enabled && !mb.onEnableCalled && mb.gameObject.activeInHierarchy && !mb.destroyed)
            {
                mb.onEnableCalled = true;
                Send(mb, "OnEnable");
            }
        }

        static void Deactivate(Component c)
        {
            if (c is MonoBehaviour mb && mb.onEnableCalled)
            {
                mb.onEnableCalled = false;
                Send(mb, "OnDisable");
            }
        }

        static List<Component> Subtree(GameObject go)
        {
            var list = new List<Component>();
            void Walk(Transform t)
            {
                list.AddRange(t.gameObject.components);
                foreach (var child in t.children.ToArray()) Walk(child);
            }
            Walk(go.transform);
            return list;
        }

        internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var c in Subtree(go))
            {
                if (!nowActive) Deactivate(c);
                else if (suspended > 0) pendingActivation.Add(c);
                else Activate(c);
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.enabled) { if (suspended > 0) pendingActivation.Add(b); else Activate(b); }
            else Deactivate(b);
        }

        internal static void Destroy(Object obj, float delay) => pendingDestroys.Add((obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                var all = Subtree(go);
                foreach (var c in all) Deactivate(c);
                foreach (var c in all) if (c is MonoBehaviour mb && mb.awoken) Send(mb, "OnDestroy");
                foreach (var c in all) { c.destroyed = true; c.gameObject.destroyed = true; }
                go.transform.DetachFromParent();
            }
            else if (obj is Component c && !(c is Transform))
            {
                Deactivate(c);
                if (c is MonoBehaviour mb && mb.awoken) Send(mb, "OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else if (!(obj is Component)) { Send(obj, "OnDestroy"); obj.destroyed = true; }
        }

        public static T[] FindAll<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) list.Add(t);
            }
            return list.ToArray();
        }

        static MethodInfo Method(Type type, string name, Type arg = null)
        {
            if (methods.TryGetValue((type, name, arg), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, arg == null ? Type.EmptyTypes : new[] { arg }, null);
            return methods[(type, name, arg)] = m;
        }

        /// <summary>Calls the message method of that name, at any access level; an exception is logged as the engine does.</summary>
        public static void Send(Object target, string message)
        {
            var m = Method(target.GetType(), message);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>Calls a one-argument message method (OnTriggerEnter(Collider) ...), or the same method without the argument.</summary>
        public static void Send<T>(Object target, string message, T arg)
        {
            var m = Method(target.GetType(), message, typeof(T));
            if (m == null) { Send(target, message); return; }
            try { m.Invoke(target, new object[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static void Phase(string message, bool needsStart = true)
        {
            foreach (var mb in behaviours.ToArray())
                if (mb.isActiveAndEnabled && (mb.started || !needsStart)) Send(mb, message);
        }

        /// <summary>The frame loop's synchronization context, as the engine's: what is posted to it (an await's
        /// continuation, an async void method's exception) runs on the frame loop after the Update pass.</summary>
        sealed class FrameContext : System.Threading.SynchronizationContext
        {
            internal readonly List<(System.Threading.SendOrPostCallback, object)> posted = new List<(System.Threading.SendOrPostCallback, object)>();
            public override void Post(System.Threading.SendOrPostCallback d, object state) { lock (posted) posted.Add((d, state)); }
            public override void Send(System.Threading.SendOrPostCallback d, object state) => d(state);
            internal void Run()
            {
                (System.Threading.SendOrPostCallback, object)[] now;
                lock (posted) { now = posted.ToArray(); posted.Clear(); }
                foreach (var (d, state) in now)
                    try { d(state); }
                    catch (Exception e) { Debug.LogException(e); }
            }
        }
        static readonly FrameContext context = new FrameContext();

        /// <summary>Runs engine work with the frame loop's context current, as the engine's main thread has it.</summary>
        public static void OnMainThread(Action work)
        {
            var outer = System.Threading.SynchronizationContext.Current;
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            try { work(); }
            finally { System.Threading.SynchronizationContext.SetSynchronizationContext(outer); }
        }

        public static void RunFrame() => OnMainThread(Frame);

        static void Frame()
        {
            Time.BeginFrame(FrameTime);
            UnityEngine.InputSystem.InputSystem.BeginFrame();
            foreach (var mb in behaviours.ToArray())
                if (mb.isActiveAndEnabled && !mb.started) { mb.started = true; Send(mb, "Start"); }
            // Every frame advances time by exactly FrameTime, unlike Unity, where the step follows
            // real elapsed time. With the default 0.02 fixed step, FixedUpdate runs five times
            // every six frames. The accumulator goes 0.0167, with no step; then 0.0333, with one
            // step leaving 0.0133; then 0.03, 0.0267 and 0.0233, each giving one step; and on the
            // sixth frame it reaches 0.02, which also passes because of the 1e-6 tolerance.
            fixedAccumulator += FrameTime;
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.AdvanceFixed();
                Time.inFixedStep = true;
                Phase("FixedUpdate");
                OnFixedStep?.Invoke();
                Time.inFixedStep = false;
            }
            Phase("Update");
            context.Run();
            OnUpdated?.Invoke();
            Phase("LateUpdate");
            UnityEngine.UI.Graphic.RebuildDirty();
            GUI.RunOnGUI(behaviours.Where(b => b.isActiveAndEnabled).ToArray());
            foreach (var d in pendingDestroys.ToArray())
                if (d.time <= Time.time) { pendingDestroys.Remove(d); DestroyNow(d.obj); }
            behaviours.RemoveAll(b => b.destroyed);
            objects.RemoveAll(o => o.destroyed);
            SceneManager.FinishPendingLoad();
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n && !Application.quitRequested; i++) RunFrame();
        }
    }

    public static class Time
    {
        static float frameTime, fixedStepTime;
        internal static bool inFixedStep;
        public static float time => inFixedStep ? fixedStepTime : frameTime;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        static float frameDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }

        internal static void Reset() { frameTime = fixedStepTime = frameDelta = 0; frameCount = 0; fixedDeltaTime = 0.02f; }
        internal static void BeginFrame(float dt)
        {
            frameDelta = dt;
            frameTime += dt;
            frameCount++;
        }
        internal static void AdvanceFixed() => fixedStepTime += fixedDeltaTime;
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; } = true;
        internal static bool quitRequested;
        public static bool QuitRequested => quitRequested;
        /// <summary>
        /// Only stored: RunFrame always advances by FrameTime, so this value never changes the
        /// frame rate, unlike Unity.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>The user's local data folder (under the home), whether or not it exists yet.</summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "SubGame");
        /// <summary>
        /// Only sets quitRequested, which stops RunFrames, and logs a line; it ends nothing else,
        /// unlike a Unity player, where Quit shuts the application down.
        /// </summary>
        public static void Quit()
        {
            if (quitRequested) return;
            quitRequested = true;
            Debug.Log("Application.Quit");
        }
    }

    public static class Debug
    {
        internal static readonly List<string> errors = new List<string>(), warnings = new List<string>();
        /// <summary>The errors and exceptions logged since the last Engine.Reset.</summary>
        public static IReadOnlyList<string> Errors => errors;
        /// <summary>The warnings logged since the last Engine.Reset.</summary>
        public static IReadOnlyList<string> Warnings => warnings;
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) { warnings.Add(message?.ToString()); Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { errors.Add(message?.ToString()); Console.WriteLine("Error: " + message); }
        public static void LogException(Exception e) { errors.Add(e.ToString()); Console.WriteLine("Exception: " + e); }
        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b, Color color = default, float duration = 0, bool depthTest = true) { }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }

    public static class Cursor
    {
        static CursorLockMode locked;
        /// <summary>A locked cursor holds the pointer at the screen's centre: the mouse still moves (its delta), the position stays.</summary>
        public static CursorLockMode lockState { get => locked; set { locked = value; HoldIfLocked(); } }
        internal static void HoldIfLocked() { if (locked == CursorLockMode.Locked) InputSystem.Mouse.current.WarpCursorPosition(new Vector2(Screen.width / 2f, Screen.height / 2f)); }
        public static Texture2D texture { get; private set; }
        public static Vector2 hotspot { get; private set; }
        /// <summary>
        /// Only records the texture and hotspot, unlike Unity, which changes the cursor image; the
        /// mode is ignored.
        /// </summary>
        public static void SetCursor(Texture2D tex, Vector2 hotSpot, CursorMode mode) { texture = tex; hotspot = hotSpot; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable, with fixed defaults, unlike Unity, where width and height have no setter and
        /// follow the actual window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public GameObject[] GetRootGameObjects() => Engine.Objects.Where(o => o.transform.parent == null && !o.dontDestroyOnLoad).ToArray();
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static string active, pending;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager() => Engine.OnReset += () => { active = pending = null; };

        /// <summary>The start registers here what builds each scene's objects.</summary>
        public static void RegisterBuilder(string name, Action build) => builders[name] = build;

        public static Scene GetActiveScene() => new Scene { name = active };
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            if (!builders.ContainsKey(name)) { Debug.LogError($"Scene '{name}' couldn't be loaded"); return; }
            // The mode is ignored: Additive is handled like Single, so the current roots are
            // destroyed and sceneLoaded always reports Single. In Unity, an additive load keeps
            // the scenes already open.
            pending = name;
        }

        /// <summary>Loads a requested scene at the end of the frame: what is not DontDestroyOnLoad goes, then the scene's builder runs.</summary>
        internal static void FinishPendingLoad()
        {
            if (pending == null) return;
            var name = pending;
            pending = null;
            LoadNow(name);
        }

        public static void LoadNow(string name)
        {
            foreach (var root in GetActiveScene().GetRootGameObjects()) Engine.DestroyNow(root);
            active = name;
            Debug.Log($"Loaded scene {name}");
            Engine.OnMainThread(() =>
            {
                Engine.Suspend();
                try { builders[name](); }
                finally { Engine.Resume(); }
            });
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }
    }
}
