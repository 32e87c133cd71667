/*
 * Drives the main menu's host, join and exit buttons and a join page listing friends. Hosting
 * starts a server and then a client over the Steam transport; joining starts a client at the
 * address a friend publishes in the "connect" rich presence key. Once the client reaches Started,
 * the handler loads the Game scene. The join list is built once per visit to the join page and
 * torn down by Back.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Object;
using FishNet.Transporting;
using FishySteamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using FishNet.Transporting.Multipass;
using TMPro;

public class MainMenu : MonoBehaviour {
	public TMP_Text steamWarningTxt;
	public Image steamWarningBg;
	
	public Clickable2 buttonHost;
	public Clickable2 buttonJoin;
	public Clickable2 buttonExit;
	
	public GameObject contentMain;
	
	public GameObject contentJoin;
	public Clickable2 buttonBack;
	
	void OnEnable() {
		buttonHost.onSelect = HostSelected;
		buttonJoin.onSelect = JoinSelected;
		buttonExit.onSelect = ExitSelected;
		
		buttonBack.onSelect = BackSelected;
		
		// Reset so the next Update subscribes to the client state event again after a re-enable;
		// OnDisable unsubscribes.
		inited = false;
	}
	
	void OnDisable() {
		if (InstanceFinder.NetworkManager?.ClientManager != null) {
			InstanceFinder.NetworkManager.ClientManager.OnClientConnectionState -= OnClientConnectionState;
		}
	}

	void OnClientConnectionState(ClientConnectionStateArgs args) {
		if (args.ConnectionState == LocalConnectionState.Started) {
			SceneManager.LoadScene("Game");
		}
	}
	
	public List<Clickable2> joinButtons = new List<Clickable2>();
	
	bool joinBtnsInitialized = false;
	
	// Update is called once per frame
	void Update() {
		// SteamWarningTxt
		bool isSteamAvailable = false;
		try {
			// Throws when the Steam client is unavailable; the catch leaves the flag false, which
			// disables hosting and joining and shows the warning.
			Steamworks.InteropHelp.TestIfAvailableClient();
			isSteamAvailable = true;
		} catch (Exception) {}
		
		buttonHost.enabled = isSteamAvailable;
		buttonJoin.enabled = isSteamAvailable;
		steamWarningBg.enabled = !isSteamAvailable;
		steamWarningTxt.enabled = !isSteamAvailable;

		if (!inited) {
			inited = true;
			InstanceFinder.NetworkManager.ClientManager.OnClientConnectionState += OnClientConnectionState;
		}
		
		Cursor.lockState = CursorLockMode.None;
		
		// menuState 0 shows the main page and 1 the join page.
		contentMain.SetActive(menuState == 0);
		contentJoin.SetActive(menuState == 1);
		
		// Runs once per visit to the join page; BackSelected resets joinBtnsInitialized.
		if (menuState == 1 && !joinBtnsInitialized) {
			joinBtnsInitialized = true;

			int numFriends = Steamworks.SteamFriends.GetFriendCount(Steamworks.EFriendFlags.k_EFriendFlagImmediate);
	
			for (int i = 0; i < numFriends; ++i) {
				Steamworks.CSteamID steamID = Steamworks.SteamFriends.GetFriendByIndex(i, Steamworks.EFriendFlags.k_EFriendFlagImmediate);
				
				// Friends not in a game are skipped; only those whose game ID is 480 get a row,
				// carrying their "connect" presence as row data.
				if (!Steamworks.SteamFriends.GetFriendGamePlayed(steamID, out var gameInfo)) continue;
				
				var connectStr = Steamworks.SteamFriends.GetFriendRichPresence(steamID, "connect");
				
				if (gameInfo.m_gameID.m_GameID == 480UL) {
					var friendName = Steamworks.SteamFriends.GetFriendPersonaName(steamID);
					CreateJoinClickable(friendName, connectStr);
				}
			}
		}
	}
	
	void CreateJoinClickable(string name, object data) {
		var obj = Instantiate(buttonBack, buttonBack.transform.parent);
		
		var rt = (RectTransform)obj.transform;
		var prt = (RectTransform)rt.parent;
		
		// Each row is a copy of the Back button; the top inset is 75 times (rows so far + 1), so
		// the first row sits at 75 and the second at 150.
		rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left,  0,  prt.sizeDelta.x);
		rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top,  75 * (joinButtons.Count + 1),  rt.sizeDelta.y);
		
		var c = obj.GetComponent<Clickable2>();
		
		c.data = data;
		c.onSelect = JoinRowSelected;
		
		c.GetComponentInChildren<TMP_Text>().text = name;
		
		joinButtons.Add(c);
	}
	
	void JoinRowSelected(object data) {
		if (InstanceFinder.NetworkManager.TransportManager.Transport is Multipass m) {
			// The row data is the friend's "connect" string, cast back to string as the client
			// address.
			m.SetClientTransport<FishySteamworks.FishySteamworks>().SetClientAddress((string)data);
		}
		InstanceFinder.NetworkManager.ClientManager.StartConnection();
	}
	
	public void HostSelected(object data) {
		// The server starts before the client so the local client has a server to connect to.
		InstanceFinder.NetworkManager.ServerManager.StartConnection();
		
		if (InstanceFinder.NetworkManager.TransportManager.Transport is Multipass m) {
			m.SetClientTransport<FishySteamworks.FishySteamworks>();
		}
		InstanceFinder.NetworkManager.ClientManager.StartConnection();
	}
	
	public void JoinSelected(object data) {
		menuState = 1;
	}
	
	public void BackSelected(object data) {
		menuState = 0;
		
		ClearJoinButtons();
	}
	
	void ClearJoinButtons() {
		foreach (var b in joinButtons) {
			Destroy(b.gameObject);
		}
		joinButtons.Clear();
		joinBtnsInitialized = false;
	}
	
	public void ExitSelected(object data) {
		Application.Quit();
	}
	
	public int menuState = 0;
	
	bool inited = false;
}
