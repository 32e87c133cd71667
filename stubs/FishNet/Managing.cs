// Networking replacement for FishNet: one process is server and client at once (host mode). The server and the
// local client start and stop here and report the clients' connection states through FishNet's events; a client reaches
// only the server of this process: without it, the address it is pointed at cannot be reached and it reports Stopped.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet
{
    public static class InstanceFinder
    {
        static NetworkManager networkManager;
        static InstanceFinder() => Engine.OnReset += () => networkManager = null;
        public static NetworkManager NetworkManager { get => networkManager != null ? networkManager : null; internal set => networkManager = value; }
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
        public static TransportManager TransportManager => NetworkManager?.TransportManager;
        public static bool IsServerStarted => NetworkManager?.IsServerStarted ?? false;
        public static bool IsClientStarted => NetworkManager?.IsClientStarted ?? false;
        public static bool IsClientOnlyStarted => !IsServerStarted && IsClientStarted;
    }
}

namespace FishNet.Transporting
{
    public enum LocalConnectionState : byte { Stopped = 0, Starting = 1, Started = 2, Stopping = 3 }
    public enum RemoteConnectionState : byte { Stopped = 0, Started = 2 }
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;
        public ClientConnectionStateArgs(LocalConnectionState state, int transportIndex) { ConnectionState = state; TransportIndex = transportIndex; }
    }
    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;
        public int TransportIndex;
        public RemoteConnectionStateArgs(RemoteConnectionState state, int connectionId, int transportIndex) { ConnectionState = state; ConnectionId = connectionId; TransportIndex = transportIndex; }
    }

    /// <summary>A transport here only keeps its client address: while this process's server runs, the local client
    /// reaches it whatever the address (as the Steam transport's host client does); without it, nothing answers.</summary>
    public abstract class Transport : MonoBehaviour
    {
        public virtual string GetClientAddress() => "localhost";
        public virtual void SetClientAddress(string address) { }
    }
}

namespace FishNet.Transporting.Multipass
{
    public class Multipass : Transport
    {
        public List<Transport> Transports = new List<Transport>();
        Transport clientTransport;
        /// <summary>An address set while no client transport is chosen, for the one chosen next.</summary>
        string pendingAddress;
        public T SetClientTransport<T>() where T : Transport
        {
            var t = GetComponent<T>() ?? Transports.Find(x => x is T) as T;
            clientTransport = t;
            if (t != null && pendingAddress != null) t.SetClientAddress(pendingAddress);
            pendingAddress = null;
            return t;
        }
        public override string GetClientAddress() => clientTransport?.GetClientAddress() ?? base.GetClientAddress();
        public override void SetClientAddress(string address)
        {
            if (clientTransport != null) clientTransport.SetClientAddress(address);
            else pendingAddress = address;
        }
    }
}

namespace FishNet.Managing.Transporting
{
    public class TransportManager : MonoBehaviour
    {
        public Transport Transport;
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager : MonoBehaviour
    {
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;
        public bool Started { get; private set; }
        public NetworkManager NetworkManager => GetComponent<NetworkManager>();
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public ServerObjects Objects { get; } = new ServerObjects();
        int nextClientId;

        public bool IsAnyServerStarted() => Started;
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null, Scene scene = default) => Spawn(go?.GetComponent<NetworkObject>(), ownerConnection, scene);
        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null, Scene scene = default) => Net.Spawn(nob, ownerConnection);

        public bool StartConnection()
        {
            if (Started) return false;
            Started = true;
            Debug.Log("Server started");
            if (Started) Net.SpawnSceneObjects();
            return true;
        }

        public bool StopConnection(bool sendDisconnectMessage)
        {
            if (!Started) return false;
            NetworkManager.ClientManager.StopConnection();
            foreach (var c in new List<NetworkConnection>(Clients.Values)) RemoveConnection(c);
            Net.StopAll();
            Started = false;
            return true;
        }

        /// <summary>A client connects to this server: the local client, or a remote one that a test or the host's `peer` command adds.</summary>
        public NetworkConnection AddConnection(bool isLocalClient, string address = "localhost")
        {
            var conn = new NetworkConnection(NetworkManager, nextClientId++, isLocalClient) { address = address };
            Clients[conn.ClientId] = conn;
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(RemoteConnectionState.Started, conn.ClientId, 0));
            Net.ConnectionAdded(conn);
            return conn;
        }

        public void RemoveConnection(NetworkConnection conn)
        {
            if (!Clients.Remove(conn.ClientId)) return;
            conn.active = false;
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, conn.ClientId, 0));
            Net.ConnectionRemoved(conn);
        }
    }
}

namespace FishNet.Managing.Client
{
    public class ClientManager : MonoBehaviour
    {
        public event Action<ClientConnectionStateArgs> OnClientConnectionState;
        public bool Started { get; private set; }
        public NetworkConnection Connection { get; private set; } = NetworkConnection.Empty;
        public NetworkManager NetworkManager => GetComponent<NetworkManager>();
        public ClientObjects Objects { get; } = new ClientObjects();
        /// <summary>The connections this client knows: all of the server's, as it is in this process.</summary>
        public Dictionary<int, NetworkConnection> Clients => Started ? NetworkManager.ServerManager.Clients : new Dictionary<int, NetworkConnection>();

        /// <summary>What the RPC methods ask at entry, as stubs/Weaver rewrites them like FishNet's generated code: a
        /// [ServerRpc]'s caller (this process's client; only a test that stands in for a peer names another), and whether
        /// a [TargetRpc] for that connection runs here.</summary>
        public static NetworkConnection RpcCaller(NetworkConnection named) => named ?? InstanceFinder.ClientManager?.Connection ?? NetworkConnection.Empty;
        public static bool RpcReachesHere(NetworkConnection target) => target is not null && target.IsValid && target == InstanceFinder.ClientManager?.Connection;

        bool connecting;
        /// <summary>Game time a connection attempt to an address outside this process takes before it fails.</summary>
        public const float ConnectTimeout = 1f;

        /// <summary>Starts connecting: the state is Starting now and Started (or Stopped, when this process's server
        /// is not running to answer) on a later frame, as a transport answers.</summary>
        public bool StartConnection()
        {
            if (Started || connecting) return false;
            connecting = true;
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Starting, 0));
            FinishConnecting();
            return true;
        }

        bool Reachable => NetworkManager.ServerManager.Started;

        async void FinishConnecting()
        {
            await Awaitable.WaitForSecondsAsync(Reachable ? 0 : ConnectTimeout);
            if (!connecting || this == null) return;
            connecting = false;
            if (!Reachable)
            {
                Debug.Log($"Client could not reach {NetworkManager.TransportManager.Transport?.GetClientAddress()}");
                OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Stopped, 0));
                return;
            }
            Connection = NetworkManager.ServerManager.AddConnection(true);
            Started = true;
            Debug.Log("Client started");
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Started, 0));
            if (Started) foreach (var nob in Net.Spawned()) Net.StartClient(nob);
        }

        public bool StopConnection()
        {
            if (connecting)
            {
                connecting = false;
                OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Stopped, 0));
                return true;
            }
            if (!Started) return false;
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Stopping, 0));
            foreach (var nob in Net.Spawned()) Net.StopClient(nob);
            Started = false;
            NetworkManager.ServerManager.RemoveConnection(Connection);
            Connection = NetworkConnection.Empty;
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Stopped, 0));
            return true;
        }
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        T Part<T>() where T : UnityEngine.Component => GetComponent<T>() ?? gameObject.AddComponent<T>();
        public ServerManager ServerManager => Part<ServerManager>();
        public ClientManager ClientManager => Part<ClientManager>();
        public TransportManager TransportManager => Part<TransportManager>();
        public TimeManager TimeManager => Part<TimeManager>();
        public bool IsServerStarted => ServerManager.Started;
        public bool IsClientStarted => ClientManager.Started;

        void Awake()
        {
            if (InstanceFinder.NetworkManager != null && InstanceFinder.NetworkManager != this) { Destroy(gameObject); return; }
            InstanceFinder.NetworkManager = this;
            DontDestroyOnLoad(gameObject);
            Net.Touch();
        }
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection : IEquatable<NetworkConnection>
    {
        public static readonly NetworkConnection Empty = new NetworkConnection(null, -1, false) { active = false };
        internal readonly int id;
        internal bool active = true;
        public bool IsValid => id >= 0 && active;
        public int ClientId => id;
        public bool IsActive => active;
        public bool IsLocalClient { get; }
        public NetworkManager NetworkManager { get; }
        internal string address = "";
        /// <summary>The transport's address of this client: a Steam id for a remote player.</summary>
        public string GetAddress() => address;
        public NetworkConnection(NetworkManager manager, int clientId, bool isLocalClient) { NetworkManager = manager; id = clientId; IsLocalClient = isLocalClient; }
        public void Disconnect(bool immediately) => NetworkManager?.ServerManager.RemoveConnection(this);
        public bool Equals(NetworkConnection other) => other is not null && other.id == id;
        public override bool Equals(object obj) => obj is NetworkConnection c && Equals(c);
        public override int GetHashCode() => id;
        public static bool operator ==(NetworkConnection a, NetworkConnection b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NetworkConnection a, NetworkConnection b) => !(a == b);
        public override string ToString() => $"Id [{id}]";
    }
}
