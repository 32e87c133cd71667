// Steam client stand-in (Steam is a sign-in service, not rebuilt): the availability check, the local user, an
// empty friend list that the host or a test fills, rich presence, and FishySteamworks' transport that reaches
// only the server in this process.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Steamworks
{
    public enum EFriendFlags { k_EFriendFlagNone = 0, k_EFriendFlagImmediate = 4, k_EFriendFlagAll = 65535 }

    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool Equals(CSteamID other) => other.m_SteamID == m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID c && Equals(c);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public static bool operator ==(CSteamID a, CSteamID b) => a.Equals(b);
        public static bool operator !=(CSteamID a, CSteamID b) => !a.Equals(b);
        public override string ToString() => m_SteamID.ToString();
    }

    public struct CGameID
    {
        public ulong m_GameID;
        public CGameID(ulong id) { m_GameID = id; }
    }

    public struct FriendGameInfo_t
    {
        public CGameID m_gameID;
    }

    public struct GameRichPresenceJoinRequested_t
    {
        public string m_rgchConnect;
    }

    public struct SteamNetConnectionStatusChangedCallback_t { }

    /// <summary>A handler for the callbacks of type T that the stand-in is told to raise (SteamStandIn.Raise).</summary>
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);
        DispatchDelegate func;
        public static Callback<T> Create(DispatchDelegate func)
        {
            var c = new Callback<T>();
            c.Register(func);
            return c;
        }
        public void Register(DispatchDelegate f)
        {
            Unregister();
            func = f;
            SteamStandIn.handlers.Add(this);
        }
        public void Unregister() => SteamStandIn.handlers.Remove(this);
        public void Dispose() => Unregister();
        internal void Dispatch(object param) => func?.Invoke((T)param);
    }

    /// <summary>What the stand-in is told: whether the client runs, and who the friends are.</summary>
    public static class SteamStandIn
    {
        public static bool available = true;
        public static readonly CSteamID localUser = new CSteamID(76561190000000001UL);
        public static string localName = "Player";
        internal static readonly List<(CSteamID id, string name, ulong gameId, Dictionary<string, string> presence)> friends = new();
        internal static readonly Dictionary<string, string> richPresence = new Dictionary<string, string>();

        internal static readonly List<object> handlers = new List<object>();
        static SteamStandIn() => Engine.OnReset += () => { available = true; friends.Clear(); richPresence.Clear(); handlers.Clear(); };

        /// <summary>Runs the handlers registered for this callback type, as the client's callback dispatch does.</summary>
        public static void Raise<T>(T callback)
        {
            foreach (var h in handlers.ToArray())
                if (h is Callback<T> c)
                    try { c.Dispatch(callback); }
                    catch (Exception e) { Debug.LogException(e); }
        }

        public static CSteamID AddFriend(string name, ulong gameId, string connect)
        {
            var id = new CSteamID(localUser.m_SteamID + 1 + (ulong)friends.Count);
            friends.Add((id, name, gameId, new Dictionary<string, string> { ["connect"] = connect }));
            return id;
        }
    }

    public static class InteropHelp
    {
        public static void TestIfAvailableClient()
        {
            if (!SteamStandIn.available) throw new InvalidOperationException("Steamworks is not initialized.");
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() { InteropHelp.TestIfAvailableClient(); return SteamStandIn.localUser; }
    }

    public static class SteamFriends
    {
        /// <summary>
        /// flags is ignored here and every friend is counted, whereas Steam counts only the friends
        /// that match the flags.
        /// </summary>
        public static int GetFriendCount(EFriendFlags flags) { InteropHelp.TestIfAvailableClient(); return SteamStandIn.friends.Count; }
        /// <summary>
        /// Unlike Steamworks.NET, this call and the ones below skip TestIfAvailableClient, so they
        /// still answer when available is false.
        /// </summary>
        public static CSteamID GetFriendByIndex(int i, EFriendFlags flags) => SteamStandIn.friends[i].id;
        static int Index(CSteamID id) => SteamStandIn.friends.FindIndex(f => f.id == id);
        public static bool GetFriendGamePlayed(CSteamID id, out FriendGameInfo_t info)
        {
            int i = Index(id);
            info = new FriendGameInfo_t { m_gameID = new CGameID(i < 0 ? 0 : SteamStandIn.friends[i].gameId) };
            return i >= 0 && SteamStandIn.friends[i].gameId != 0;
        }
        public static string GetFriendRichPresence(CSteamID id, string key)
        {
            int i = Index(id);
            return i >= 0 && SteamStandIn.friends[i].presence.TryGetValue(key, out var v) ? v : "";
        }
        public static string GetFriendPersonaName(CSteamID id)
        {
            int i = Index(id);
            return id == SteamStandIn.localUser ? SteamStandIn.localName : i >= 0 ? SteamStandIn.friends[i].name : "[unknown]";
        }
        public static string GetPersonaName() => SteamStandIn.localName;
        /// <summary>
        /// Always returns true and stores any key and value. Steam rejects keys and values beyond
        /// its length limits and then returns false.
        /// </summary>
        public static bool SetRichPresence(string key, string value) { SteamStandIn.richPresence[key] = value; return true; }
        public static string GetRichPresence(string key) => SteamStandIn.richPresence.TryGetValue(key, out var v) ? v : "";
    }
}

namespace FishySteamworks
{
    using Steamworks;

    /// <summary>The Steam transport: it keeps the client address and reaches only the server in this process.</summary>
    public class FishySteamworks : FishNet.Transporting.Transport
    {
        string clientAddress = "";
        public override string GetClientAddress() => clientAddress;
        public override void SetClientAddress(string address) => clientAddress = address ?? "";
    }
}
