// Networking replacement for FishNet's TimeManager, spawned-object registries and components, GameKit's Arrays
// utilities, and the namespaces the game names without using anything from them.
using System;
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Managing.Timing
{
    /// <summary>Ticks at 30 a second of game time, driven by the engine's frame loop.</summary>
    public class TimeManager : MonoBehaviour
    {
        public ushort TickRate => 30;
        public double TickDelta => 1.0 / TickRate;
        [field: NonSerialized] public uint Tick { get; private set; }
        [field: NonSerialized] public uint LocalTick { get; private set; }
        [field: NonSerialized] public double ServerUptime { get; private set; }
        [NonSerialized] double accumulated;

        public double TicksToTime(uint ticks) => ticks * TickDelta;

        internal void Advance(float deltaTime)
        {
            bool server = InstanceFinder.IsServerStarted;
            if (server) ServerUptime += deltaTime;
            for (accumulated += deltaTime; accumulated >= TickDelta - 1e-9; accumulated -= TickDelta)
            {
                LocalTick++;
                if (server || InstanceFinder.IsClientStarted) Tick++;
            }
        }
    }
}

namespace FishNet.Managing.Object
{
    /// <summary>The spawned objects by ObjectId, as the server or the local client sees them.</summary>
    public abstract class ManagedObjects
    {
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();
    }
}

namespace FishNet.Managing.Server { public class ServerObjects : FishNet.Managing.Object.ManagedObjects { } }
namespace FishNet.Managing.Client { public class ClientObjects : FishNet.Managing.Object.ManagedObjects { } }

namespace FishNet.Component.Transforming
{
    /// <summary>Synchronizes a transform; in one process there is nothing to send, so it only marks the object.</summary>
    public class NetworkTransform : NetworkBehaviour { public void Teleport() { } }
}

namespace GameKit.Dependencies.Utilities
{
    public static class Arrays
    {
        /// <summary>Shuffles in place with the engine's seedable random.</summary>
        public static void Shuffle<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }
}

// Namespaces the game names in `using` lines without using anything from them.
namespace FishNet.Object.Prediction { static class Placeholder { } }
namespace FishNet.Object.Delegating { static class Placeholder { } }
namespace FishNet.Component.Transforming.Beta { static class Placeholder { } }
namespace FishNet.Component.Prediction { static class Placeholder { } }
namespace FishNet.Component.Observing { static class Placeholder { } }
namespace FishNet.Component.Spawning { static class Placeholder { } }
namespace FishNet.Component.Scenes { static class Placeholder { } }
namespace FishNet.Component.ColliderRollback { static class Placeholder { } }
namespace FishNet.Component.Animating { static class Placeholder { } }
namespace FishNet.Utility.Performance { static class Placeholder { } }
namespace FishNet.CodeGenerating { static class Placeholder { } }
namespace FishNet.Serializing { static class Placeholder { } }
namespace FishNet.Serializing.Helping { static class Placeholder { } }
namespace FishNet.Managing.Logging { static class Placeholder { } }
namespace FishNet.Managing.Scened { static class Placeholder { } }
namespace FishNet.Managing.Statistic { static class Placeholder { } }
