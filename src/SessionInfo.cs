using System;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using Steamworks;

/// <summary>
/// The players in the session: the server adds an entry as a client connects and removes it as the client
/// disconnects, and the list syncs to every client.
/// </summary>
public class SessionInfo : NetworkBehaviour
{
    public static SessionInfo instance;
    public readonly SyncList<PlayerInfo> playerInfos = new();
    /// <summary>Spawned for each player, owned by their connection: the object that carries their voice (VOIPFollower).</summary>
    public UnityEngine.GameObject connectionPrefab;

    [Serializable]
    public class PlayerInfo
    {
        public NetworkConnection conn;
        public int clientId;
        public string displayName;
        public bool isHost;
        /// <summary>Null until the player has chosen a look; PlayerSpawner prints no body for them before that.</summary>
        public PlayerCustomizationInfo customizationInfo;
    }

    /// <summary>This client's own entry, or null.</summary>
    public static PlayerInfo Me => instance != null && TryGetPlayerInfo(instance.LocalConnection, out var info) ? info : null;

    private void OnEnable()
    {
        instance = this;
    }

    private void OnDisable()
    {
        if (instance == this) instance = null;
    }

    public override void OnStartServer()
    {
        InstanceFinder.ServerManager.OnRemoteConnectionState += OnRemoteConnectionState;
        // Clients that connected before this object spawned, such as the host's own before the scene loaded.
        foreach (var conn in InstanceFinder.ServerManager.Clients.Values) AddPlayer(conn);
    }

    public override void OnStopServer()
    {
        if (InstanceFinder.ServerManager != null) InstanceFinder.ServerManager.OnRemoteConnectionState -= OnRemoteConnectionState;
    }

    private void OnRemoteConnectionState(NetworkConnection conn, RemoteConnectionStateArgs args)
    {
        if (args.ConnectionState == RemoteConnectionState.Started)
        {
            AddPlayer(conn);
            return;
        }
        for (var i = playerInfos.Count - 1; i >= 0; i--)
        {
            if (playerInfos[i].clientId == conn.ClientId) playerInfos.RemoveAt(i);
        }
    }

    private void AddPlayer(NetworkConnection conn)
    {
        foreach (var info in playerInfos)
        {
            if (info.clientId == conn.ClientId) return;
        }
        playerInfos.Add(new PlayerInfo
        {
            conn = conn,
            clientId = conn.ClientId,
            // The server knows the Steam name of its own local client only.
            displayName = conn.IsLocalClient ? LocalSteamName() : RemoteSteamName(conn),
            isHost = conn.IsLocalClient,
            // No customization screen exists, so every player starts with the default looks.
            customizationInfo = new PlayerCustomizationInfo(),
        });
        if (connectionPrefab != null) Spawn(Instantiate(connectionPrefab), conn);
    }

    // A remote connection's address is its Steam id.
    private static string RemoteSteamName(NetworkConnection conn)
    {
        return ulong.TryParse(conn.GetAddress(), out var id) ? SteamFriends.GetFriendPersonaName(new CSteamID(id)) : $"Player {conn.ClientId}";
    }

    private static string LocalSteamName()
    {
        try
        {
            InteropHelp.TestIfAvailableClient();
            return SteamFriends.GetPersonaName();
        }
        catch (InvalidOperationException)
        {
            return "Player";
        }
    }

    public static bool TryGetPlayerInfo(NetworkConnection conn, out PlayerInfo info)
    {
        info = null;
        return conn != null && TryGetPlayerInfo(conn.ClientId, out info);
    }

    public static bool TryGetPlayerInfo(int clientId, out PlayerInfo info)
    {
        info = null;
        if (instance == null) return false;
        foreach (var p in instance.playerInfos)
        {
            if (p.clientId != clientId) continue;
            info = p;
            return true;
        }
        return false;
    }

    public static bool TryGetName(int clientId, out string name)
    {
        name = TryGetPlayerInfo(clientId, out var info) ? info.displayName : null;
        return info != null;
    }

    /// <summary>Host only: disconnects another player's client.</summary>
    public void Kick(NetworkConnection conn)
    {
        if (!IsServerInitialized || conn == null || conn.IsLocalClient) return;
        conn.Disconnect(true);
    }
}
