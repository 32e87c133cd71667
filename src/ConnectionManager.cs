/*
 * Keeps one persistent overlay that reports the client's connection state and keeps Steam rich
 * presence pointing at the current session. A Steam join request stops the running client and any
 * local server, then restarts the client toward the requested address. Each client state change
 * sets the overlay message and may switch scenes, judged against the state saved from the previous
 * event. Update fades the overlay and republishes the presence keys every frame.
 */
using FishNet;
using FishNet.Transporting;
using FishySteamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Steamworks;
using FishNet.Transporting.Multipass;
using FishNet.Connection;

public class ConnectionManager : MonoBehaviour {
	/// <summary>
	/// The first enabled instance claims this and persists across scenes; later copies destroy
	/// themselves.
	/// </summary>
	public static ConnectionManager instance;
	public LocalConnectionState lastConnectionState = LocalConnectionState.Stopped;
	/// <summary>
	/// Reset in OnEnable so the first Update subscribes to the client state event once; OnDisable
	/// unsubscribes.
	/// </summary>
	bool initialized = false;
	
	public string message = "";
	public RawImage bg;
	public Image bgVignette;
	
	public Canvas canvas;
	public TMP_Text text;
	public Clickable buttonOk;
	
	float t = 0;
	
	public bool confirmToClear = false;
	/// <summary>
	/// Time.time when a disconnect is expected; a stop within 3 seconds after it shows no error.
	/// </summary>
	public float? timeDisconnectExpected;
	
	public Callback<GameRichPresenceJoinRequested_t> callbackRequestJoinPlayer;
	public Callback<SteamNetConnectionStatusChangedCallback_t> steamNetConnectionStatusChangedCB;
	
	void OnEnable() {
		if (instance == null) {
			instance = this;
			initialized = false;
			
			DontDestroyOnLoad(gameObject);
			
			buttonOk.onSelect = OKSelected;
			
			callbackRequestJoinPlayer = Callback<GameRichPresenceJoinRequested_t>.Create(GameRichPresenceJoinRequestedCB);
		} else {
			Destroy(gameObject);
		}
	}
	
	void GameRichPresenceJoinRequestedCB(GameRichPresenceJoinRequested_t req) {
		HUDLog.Log($"[Callback] GameRichPresenceJoinRequestedCB {req.m_rgchConnect} {req}");
		
		var transport = InstanceFinder.TransportManager.Transport;
		var conn = InstanceFinder.ClientManager.Connection;
		
		// The request carries a "connect" presence string, which Update publishes as a SteamID or
		// client address; if it matches the active connection, nothing happens.
		if (transport.GetClientAddress() == req.m_rgchConnect && conn.IsActive) {
			HUDLog.Log("Ignoring join, already in session.");
			return;
		}
		
		// Client and any local server stop before retargeting, so a host joining elsewhere drops
		// its own session.
		InstanceFinder.ClientManager.StopConnection();
		
		if (InstanceFinder.ServerManager.IsAnyServerStarted()) {
			InstanceFinder.ServerManager.StopConnection(true);
		}
		
		transport.SetClientAddress(req.m_rgchConnect);

		if (transport is Multipass m) {
			m.SetClientTransport<FishySteamworks.FishySteamworks>();
		}
		
		InstanceFinder.ClientManager.StartConnection();
	}
	
	void OKSelected(object data) {
		if (confirmToClear) {
			message = "";
		}
	}
	
	void OnDisable() {
		if (instance == this && InstanceFinder.ClientManager != null) {
			InstanceFinder.ClientManager.OnClientConnectionState -= OnClientConnectionState;
		}
	}
	
	public static string GetServerSteamID() {
		if (InstanceFinder.ServerManager.IsAnyServerStarted()) {
			return SteamUser.GetSteamID().m_SteamID.ToString();
		} else if (InstanceFinder.ClientManager.Connection.IsActive) {
			return InstanceFinder.TransportManager.Transport.GetClientAddress();
		} else {
			return "";
		}
	}
	
	void Update() {
		if (!initialized) {
			initialized = true;
			InstanceFinder.ClientManager.OnClientConnectionState += OnClientConnectionState;
		}
		
		if (message != "") {
			// Overlay visibility moves 10 per second toward 1 while a message is set and toward 0
			// otherwise, so a full fade takes about 0.1 seconds.
			t = Mathf.Clamp01(t + Time.deltaTime * 10);
		} else {
			t = Mathf.Clamp01(t - Time.deltaTime * 10);
		}
		
		bg.color = new Color(0, 0, 0, t * 0.69f);
		bgVignette.color = new Color(0, 0, 0, t);
		
		text.text = message;
		
		buttonOk.gameObject.SetActive(confirmToClear && message != "");
		
		if (t > 0) {
			Clickable.RegisterInteractableCanvas(canvas);
		}
		
		var serverSteamID = GetServerSteamID();
		
		if (serverSteamID != "") {
			SteamFriends.SetRichPresence("connect", serverSteamID);
			
			SteamFriends.SetRichPresence("steam_player_group", serverSteamID);
			SteamFriends.SetRichPresence("steam_player_group_size", (SessionInfo.instance?.playerInfos?.Count ?? 0).ToString());
		} else {
			SteamFriends.SetRichPresence("connect", "");
			SteamFriends.SetRichPresence("steam_player_group", "");
		}
	}
	
	/// <summary>
	/// Branches compare against lastConnectionState, the state from the previous event, to tell a
	/// dropped session (was Started) from a failed attempt (was Starting).
	/// </summary>
	void OnClientConnectionState(ClientConnectionStateArgs args) {
		if (args.ConnectionState == LocalConnectionState.Started) {
			message = "";
			
			TryGoToScene("Game");
		}
		
		if (args.ConnectionState == LocalConnectionState.Stopping || args.ConnectionState == LocalConnectionState.Stopped) {
			// Example: expected at 100 and a stop at 102.5 gives 2.5 < 3, so Stopping shows
			// "Disconnecting..." and Stopped clears it; at 103.5 the error branches run instead.
			if (timeDisconnectExpected is {} expectedTime && Time.time - expectedTime < 3f) {
				if (args.ConnectionState == LocalConnectionState.Stopping) {
					message = "Disconnecting...";
				} else {
					message = "";
				}
				
				confirmToClear = false;
			} else if (lastConnectionState == LocalConnectionState.Started) {
				message = "Disconnected from lobby.";
				confirmToClear = true;
				
				TryGoToScene("MainMenu");
			} else if (lastConnectionState == LocalConnectionState.Starting) {
				message = "Failed to connect.";
				confirmToClear = true;
				
				InstanceFinder.ClientManager.StopConnection();
				InstanceFinder.ServerManager.StopConnection(true);
			} else if (lastConnectionState == LocalConnectionState.Stopping && args.ConnectionState == LocalConnectionState.Stopped && message == "Disconnecting...") {
				message = "";
				confirmToClear = false;
			}
			
			// Every stop ends in MainMenu; TryGoToScene loads nothing if that scene is already
			// active.
			TryGoToScene("MainMenu");
		}
		
		if (args.ConnectionState == LocalConnectionState.Starting) {
			message = "Connecting...";
		}
		
		lastConnectionState = args.ConnectionState;
	}
	
	void TryGoToScene(string name) {
		if (SceneManager.GetActiveScene().name != name) {
			SceneManager.LoadScene(name);
		}
	}
}
