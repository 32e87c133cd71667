// Networking replacement for FishNet's NetworkObject and NetworkBehaviour. In this one process the server and the
// local client both hold every object: Spawn gives it an id and owner and runs the start callbacks for the server
// side, then for the client side; Despawn runs the stop callbacks and destroys it. RPC attributes are markers, so a
// call runs the method here; stubs/Weaver gives a [ServerRpc] its caller and keeps a [TargetRpc] for another client out.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet.Object
{
    public enum DespawnType : byte { Destroy = 0, Pool = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }
    [AttributeUsage(AttributeTargets.Method)]
    public class ObserversRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute { }

    public class NetworkObject : MonoBehaviour
    {
        [NonSerialized] internal int objectId = -1;
        [NonSerialized] internal NetworkConnection owner;
        [NonSerialized] internal bool serverInit, clientInit, sceneObject, stopping;
        [NonSerialized] internal List<NetworkBehaviour> behaviours;
        [NonSerialized] internal List<NetworkObject> nested;
        [SerializeField] bool isNetworked = true;

        public int ObjectId => objectId;
        public NetworkConnection Owner => owner ?? NetworkConnection.Empty;
        public int OwnerId => Owner.ClientId;
        public bool IsSpawned => serverInit || clientInit;
        public bool IsOwner => clientInit && Owner.IsLocalClient && Owner.IsActive;
        public bool GetIsNetworked() => isNetworked;

        public void GiveOwnership(NetworkConnection newOwner) => Net.SetOwner(this, newOwner);
        public void RemoveOwnership() => Net.SetOwner(this, NetworkConnection.Empty);

        void OnDestroy() { if (IsSpawned) Net.Stop(this); }

        /// <summary>The NetworkBehaviours this object runs (its own and its children's, up to a nested NetworkObject) and the nested NetworkObjects.</summary>
        internal void Collect()
        {
            behaviours = new List<NetworkBehaviour>();
            nested = new List<NetworkObject>();
            void Walk(Transform t)
            {
                var nob = t.GetComponent<NetworkObject>();
                if (nob != null && nob != this) { nested.Add(nob); return; }
                behaviours.AddRange(t.GetComponents<NetworkBehaviour>());
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
            }
            Walk(transform);
        }
    }

    /// <summary>A networked script. It has no Awake, OnEnable or Update of its own, so a subclass's private ones run.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] NetworkObject networkObject;

        public NetworkObject NetworkObject
        {
            get
            {
                if (networkObject is null || networkObject.gameObject == null) networkObject = GetComponentInParent<NetworkObject>(true);
                return networkObject;
            }
        }
        public NetworkManager NetworkManager => InstanceFinder.NetworkManager;
        public ServerManager ServerManager => NetworkManager?.ServerManager;
        public NetworkConnection LocalConnection => NetworkManager?.ClientManager.Connection ?? NetworkConnection.Empty;
        public NetworkConnection Owner => NetworkObject?.Owner ?? NetworkConnection.Empty;
        public int OwnerId => Owner.ClientId;
        public int ObjectId => NetworkObject?.ObjectId ?? -1;
        public bool IsServerInitialized => NetworkObject?.serverInit ?? false;
        public bool IsClientInitialized => NetworkObject?.clientInit ?? false;
        public bool IsSpawned => NetworkObject?.IsSpawned ?? false;
        public bool IsServerStarted => InstanceFinder.IsServerStarted;
        public bool IsClientStarted => InstanceFinder.IsClientStarted;
        public bool IsOffline => !IsServerStarted && !IsClientStarted;
        public bool IsOwner => NetworkObject?.IsOwner ?? false;
        public bool IsController => IsOwner || IsServerInitialized && !Owner.IsValid;

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null, Scene scene = default) => ServerManager?.Spawn(go, ownerConnection, scene);
        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null, Scene scene = default) => ServerManager?.Spawn(nob, ownerConnection, scene);
        public void Despawn(GameObject go, DespawnType? despawnType = null) => Net.Despawn(go?.GetComponent<NetworkObject>());
        public void Despawn(NetworkObject nob, DespawnType? despawnType = null) => Net.Despawn(nob);
        public void Despawn(NetworkBehaviour nb, DespawnType? despawnType = null) => Net.Despawn(nb?.NetworkObject);
        public void GiveOwnership(NetworkConnection newOwner) => NetworkObject?.GiveOwnership(newOwner);
        public void RemoveOwnership() => NetworkObject?.RemoveOwnership();

        public virtual void OnStartNetwork() { }
        public virtual void OnStopNetwork() { }
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnOwnershipServer(NetworkConnection prevOwner) { }
        public virtual void OnOwnershipClient(NetworkConnection prevOwner) { }
        public virtual void OnSpawnServer(NetworkConnection connection) { }
        public virtual void OnDespawnServer(NetworkConnection connection) { }
    }

    /// <summary>The spawn state machine of this process: server side first, then the local client's side.</summary>
    static class Net
    {
        static int nextObjectId;

        static Net()
        {
            Engine.OnReset += () => nextObjectId = 0;
            Engine.OnUpdated += () => InstanceFinder.NetworkManager?.TimeManager.Advance(Time.deltaTime);
            SceneManager.sceneLoaded += (scene, mode) => { if (InstanceFinder.IsServerStarted) SpawnSceneObjects(); };
        }

        internal static void Touch() { }

        static ServerManager Server => InstanceFinder.ServerManager;
        static ClientManager Client => InstanceFinder.ClientManager;

        static void Each(NetworkObject nob, Action<NetworkBehaviour> call)
        {
            foreach (var b in nob.behaviours.ToArray())
            {
                if (b == null) continue;
                try { call(b); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static List<NetworkConnection> Clients() => Server == null ? new List<NetworkConnection>() : new List<NetworkConnection>(Server.Clients.Values);

        /// <summary>Active scene objects holding a NetworkObject, not yet spawned, spawn as the server's own; a prefab
        /// (a root registered as an asset under its own name) is not a scene object.</summary>
        internal static void SpawnSceneObjects()
        {
            foreach (var nob in Engine.FindAll<NetworkObject>(false))
            {
                var parent = nob.transform.parent;
                var root = nob.transform.root.gameObject;
                if (nob.IsSpawned || parent != null && parent.GetComponentInParent<NetworkObject>(true) != null || Assets.Find<GameObject>(root.name) == root) continue;
                Spawn(nob, null, true);
            }
        }

        internal static void Spawn(NetworkObject nob, NetworkConnection owner, bool sceneObject = false)
        {
            if (nob == null) { Debug.LogWarning("Cannot spawn a null object."); return; }
            if (Server == null || !Server.Started) { Debug.LogWarning($"Cannot spawn {nob.name} because the server is not active."); return; }
            if (nob.IsSpawned) return;
            nob.objectId = nextObjectId++;
            nob.owner = owner != null && owner.IsValid ? owner : NetworkConnection.Empty;
            nob.sceneObject = sceneObject;
            nob.stopping = false;
            nob.Collect();
            nob.serverInit = true;
            Server.Objects.Spawned[nob.objectId] = nob;
            Each(nob, b => b.OnStartNetwork());
            Each(nob, b => b.OnStartServer());
            Each(nob, b => b.OnOwnershipServer(NetworkConnection.Empty));
            foreach (var conn in Clients()) Each(nob, b => b.OnSpawnServer(conn));
            if (Client != null && Client.Started) StartClient(nob);
            foreach (var child in nob.nested)
                if (child != null && child.gameObject.activeInHierarchy) Spawn(child, nob.owner, sceneObject);
        }

        internal static void StartClient(NetworkObject nob)
        {
            if (nob.clientInit || !nob.serverInit) return;
            nob.clientInit = true;
            Client.Objects.Spawned[nob.objectId] = nob;
            Each(nob, b => b.OnStartClient());
            Each(nob, b => b.OnOwnershipClient(NetworkConnection.Empty));
        }

        internal static void StopClient(NetworkObject nob)
        {
            if (!nob.clientInit) return;
            Each(nob, b => b.OnStopClient());
            nob.clientInit = false;
            Client?.Objects.Spawned.Remove(nob.objectId);
        }

        /// <summary>A connection that joined: the server's per-connection callback for each object already spawned.</summary>
        internal static void ConnectionAdded(NetworkConnection conn)
        {
            foreach (var nob in Spawned()) Each(nob, b => b.OnSpawnServer(conn));
        }

        /// <summary>A connection that left: the objects it owned despawn (but those that an earlier one's stop code despawned).</summary>
        internal static void ConnectionRemoved(NetworkConnection conn)
        {
            foreach (var nob in Spawned()) if (nob.owner == conn && nob.IsSpawned) Despawn(nob);
        }

        internal static List<NetworkObject> Spawned()
        {
            var list = new List<NetworkObject>(Server?.Objects.Spawned.Values ?? (IEnumerable<NetworkObject>)Array.Empty<NetworkObject>());
            list.Sort((a, b) => a.objectId.CompareTo(b.objectId));
            return list;
        }

        internal static void Despawn(NetworkObject nob)
        {
            if (nob == null) return;
            if (!nob.IsSpawned) { Debug.LogWarning($"Cannot despawn {nob.name} because it is not spawned."); return; }
            Stop(nob);
            UnityEngine.Object.Destroy(nob.gameObject);
        }

        /// <summary>The stop callbacks, nested objects first; the object itself stays.</summary>
        internal static void Stop(NetworkObject nob)
        {
            if (nob.stopping || !nob.IsSpawned) return;
            nob.stopping = true;
            foreach (var child in nob.nested) if (child != null && child.IsSpawned) Stop(child);
            if (nob.serverInit) foreach (var conn in Clients()) Each(nob, b => b.OnDespawnServer(conn));
            StopClient(nob);
            if (nob.serverInit)
            {
                Each(nob, b => b.OnStopServer());
                nob.serverInit = false;
                Server?.Objects.Spawned.Remove(nob.objectId);
            }
            Each(nob, b => b.OnStopNetwork());
        }

        /// <summary>The server stops: every object stops in spawn order, so an object's stop code still finds spawned what
        /// it spawned; then those not from the scene are destroyed, the latest first, so what an object spawned is gone
        /// when its own OnDisable runs.</summary>
        internal static void StopAll()
        {
            var all = Spawned();
            foreach (var nob in all) if (nob != null && nob.IsSpawned) Stop(nob);
            all.Reverse();
            foreach (var nob in all) if (nob != null && !nob.sceneObject) UnityEngine.Object.Destroy(nob.gameObject);
            Server.Objects.Spawned.Clear();
        }

        internal static void SetOwner(NetworkObject nob, NetworkConnection newOwner)
        {
            if (!nob.serverInit) { Debug.LogWarning($"Cannot change the owner of {nob.name} because it is not spawned on the server."); return; }
            var prev = nob.Owner;
            nob.owner = newOwner != null && newOwner.IsValid ? newOwner : NetworkConnection.Empty;
            if (prev == nob.owner) return;
            Each(nob, b => b.OnOwnershipServer(prev));
            if (nob.clientInit) Each(nob, b => b.OnOwnershipClient(prev));
        }
    }
}
