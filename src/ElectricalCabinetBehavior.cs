/*
 * Drives an electrical cabinet tile. Each physics step it shows the room name once and lights each
 * status bulb green or red depending on whether the matching plug is in a socket. On the
 * controller, every ten seconds, each filled socket has a 3% chance of having all its plugs pulled
 * out through their synced socket values. Working requires at least one of the first three plugs
 * to be socketed and the sub's reactor to report power.
 */
using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using Random = UnityEngine.Random;

public class ElectricalCabinetBehavior : NetworkBehaviour {
	[Serializable]
	public class ElectricalRoomAssignmentTileData : SubTileData {
		[Header("ElectricalRoomAssignmentTileData")]
		public int roomId;
	}
	[Serializable]
	public class ElectricalRoomPowerUsageData : SubTileData {
		[Header("ElectricalRoomPowerUsageData")]
		public int maxPower;
		public int initialPower = -1;
	}
	[Serializable]
	public class ElectricalCabinetTileData : SubTileData {
		[Header("ElectricalCabinetTileData")]
		public string roomName;
		public int roomId;
	}

	public List<PlugBehavior> plugs;
	public List<SocketBehavior> sockets;
	public List<Renderer> statusBulbs;
	public Material matStatusGreen;
	public Material matStatusRed;
	public TMP_Text roomLabel;

	RenderedSubTile rst;
	ElectricalCabinetTileData cabData;

	ReactorSimple reactor;
	float lastWearTime;

	public bool Working => (plugs[0].Socket != -1 || plugs[1].Socket != -1 || plugs[2].Socket != -1) && reactor?.powered?.Value == true;

	bool nameInitialized;

	void OnEnable() {
		rst = GetComponent<RenderedSubTile>();
	}
	public bool SocketFilled(int socket) {
		foreach (var plug in plugs) if (plug.Socket == socket) return true;
		return false;
	}
	void FixedUpdate() {
		// Finds the reactor lazily, once the sub's tiler exists.
		if (reactor == null) if (rst?.Sub?.tiler != null) reactor = rst.Sub.tiler.pieceRoot.GetComponentInChildren<ReactorSimple>();
		if (cabData == null) cabData = rst.Get<ElectricalCabinetTileData>();
		if (cabData == null) return;
		if (!nameInitialized) {
			nameInitialized = true;
			roomLabel.text = cabData.roomName;
		}
		// Bulb i shows plug i, so there must be at least as many plugs as bulbs.
		for (int i = 0; i < statusBulbs.Count; i++) statusBulbs[i].sharedMaterial = plugs[i].Socket != -1 ? matStatusGreen : matStatusRed;

		if (!IsController) return;
		if ((rst.Sub?.tiler?.allTiles?.Count ?? 0) == 0) return;
		// The wear roll happens once per ten-second pass, so WearChanceEachSecond is applied per
		// pass, not per second.
		if (Time.time - lastWearTime < 10) return;
		lastWearTime = Time.time;

		for (int i = 0; i < sockets.Count; i++) {
			const float WearChanceEachSecond = 0.03f;
			// Setting the synced socket to -1 unplugs every plug in that socket.
			if (SocketFilled(i) && Random.Range(0f, 1f) < WearChanceEachSecond) foreach (var plug in plugs) if (plug.Socket == i) plug.socket.Value = -1;
		}
	}
}
