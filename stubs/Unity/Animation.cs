// Engine stand-in: Animator with its parameters and a plain state machine (the states and transitions the start
// gives its controller), the VFX graph component (it plays nothing), and namespaces the engine's packages
// supply that the game names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A controller's states and transitions. A transition goes from a state (null: any state) to another when
    /// its trigger is set (and is then consumed), its condition holds, and, with exitTime, its state has played once.</summary>
    public class RuntimeAnimatorController : Object
    {
        public string defaultState;
        public readonly Dictionary<string, (float length, bool loop)> states = new Dictionary<string, (float, bool)>();
        public readonly List<(string from, string to, string trigger, Func<Animator, bool> when, bool exitTime)> transitions = new();

        public RuntimeAnimatorController State(string name, float length = 1, bool loop = true)
        {
            states[name] = (length, loop);
            defaultState ??= name;
            return this;
        }
        public RuntimeAnimatorController Transition(string from, string to, string trigger = null, Func<Animator, bool> when = null, bool exitTime = false)
        {
            transitions.Add((from, to, trigger, when, exitTime));
            return this;
        }
    }

    public struct AnimatorStateInfo
    {
        internal string name;
        public int shortNameHash => Animator.StringToHash(name ?? "");
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
        public bool loop { get; internal set; }
        public bool IsName(string n) => name != null && (n == name || n == "Base Layer." + name);
    }

    public class Animator : Behaviour
    {
        static readonly List<Animator> all = new List<Animator>();
        static Animator()
        {
            Engine.OnUpdated += () => { all.RemoveAll(a => a.destroyed); foreach (var a in all.ToArray()) if (a.isActiveAndEnabled) a.Tick(Time.deltaTime); };
            Engine.OnReset += () => all.Clear();
        }
        public Animator() => all.Add(this);

        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed { get; set; } = 1;
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        readonly HashSet<string> triggers = new HashSet<string>();
        string state;
        float stateTime;

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return (int)h;
            }
        }

        /// <summary>
        /// Parameters need no declaration, and floats and bools share one store, so GetBool reads a
        /// value set by SetFloat. Unity warns when a parameter of that name and type does not exist
        /// in the controller.
        /// </summary>
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) ? v : 0;
        public void SetBool(string name, bool value) => values[name] = value ? 1 : 0;
        public bool GetBool(string name) => GetFloat(name) != 0;
        public void SetTrigger(string name) => triggers.Add(name);
        public void ResetTrigger(string name) => triggers.Remove(name);

        float Length => state != null && runtimeAnimatorController != null && runtimeAnimatorController.states.TryGetValue(state, out var s) ? Mathf.Max(s.length, 1e-4f) : 1;

        /// <summary>
        /// layerIndex is ignored: there is one layer, so every index reports the same state.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var c = runtimeAnimatorController;
            state ??= c?.defaultState;
            bool loop = state == null || c == null || !c.states.TryGetValue(state, out var s) || s.loop;
            float n = stateTime / Length;
            return new AnimatorStateInfo { name = state, length = Length, speed = speed, loop = loop, normalizedTime = n };
        }

        void Tick(float dt)
        {
            var c = runtimeAnimatorController;
            if (c == null) return;
            state ??= c.defaultState;
            stateTime += dt * speed;
            foreach (var t in c.transitions)
            {
                if (t.from != null && t.from != state || t.from == null && t.to == state) continue;
                if (t.trigger != null && !triggers.Contains(t.trigger) || t.when != null && !t.when(this) || t.exitTime && stateTime < Length) continue;
                if (t.trigger != null) triggers.Remove(t.trigger);
                state = t.to;
                stateTime = 0;
                break;
            }
        }
    }
}

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        public void Play() { }
    }
}

// Namespaces of the engine's packages that the game's files name.
namespace UnityEngine.Serialization { public class FormerlySerializedAsAttribute : Attribute { } }
namespace UnityEngine.EventSystems { public interface IEventSystemHandler { } }
namespace UnityEngine.UIElements { public class VisualElement { } }
namespace UnityEngine.InputSystem.XR { public class XRController { } }
namespace Unity.Collections { public enum Allocator { Invalid, None, Temp, TempJob, Persistent } }
namespace Unity.Collections.LowLevel.Unsafe { public static class UnsafeUtility { } }
namespace Unity.Jobs { public struct JobHandle { } }
namespace JetBrains.Annotations { [AttributeUsage(AttributeTargets.All)] public sealed class UsedImplicitlyAttribute : Attribute { } }
