/*
 * Builds a scrolling four-row menu of the cabinets found on the sub's tiles. Moving right passes
 * the chosen room id to the cabinet-devices screen. ScreenEnabled rebuilds the list and resets
 * scrolling, so it must run before RenderAndGoTo. The seated user keeps a local selection and
 * sends each change to the server, which stores it in a synced value that other viewers read.
 */
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class ComputerScreenSelectPowerCabinet : ComputerScreenBehavior {
	ComputerScreenCabDevices screenCabDevices;
	public readonly SyncVar<int> selectedRow = new SyncVar<int>();
	/// <summary>
	/// The seated user reads its own copy, so its input shows at once instead of after the server
	/// round trip.
	/// </summary>
	int SelectedRow => cptr.seat.sitterConnId.Value == LocalConnection.ClientId ? sitterSelectedRow : selectedRow.Value;
	List<(ElectricalCabinetBehavior, ElectricalCabinetBehavior.ElectricalCabinetTileData)> cabs = new();
	int sitterSelectedRow;
	int firstShownRow;

	[ServerRpc(RequireOwnership = false)]
	void SetSelectedRow(int v) => selectedRow.Value = v;
	public override void ScreenDisabled() {
		cptr.HideStandardTexts();
	}
	public override void ScreenEnabled() {
		screenCabDevices = transform.parent.GetComponentInChildren<ComputerScreenCabDevices>();
		firstShownRow = 0;
		sitterSelectedRow = 0;
		if (IsController) selectedRow.Value = 0;
		cptr.txtTitle.enabled = true;
		cptr.txtTitle.text = "Select Room";

		for (int i = 0; i < 4; i++) {
			cptr.txt4RowLabels[i].enabled = true;
			cptr.txt4RowPips[i].text = ">";
		}

		cabs.Clear();
		foreach (var t in cptr.rst.Sub.tiler.allTiles) {
			ElectricalCabinetBehavior electricalCabinetBehavior = t.GetComponent<ElectricalCabinetBehavior>();
			ElectricalCabinetBehavior.ElectricalCabinetTileData etd = t.Get<ElectricalCabinetBehavior.ElectricalCabinetTileData>();
			if (electricalCabinetBehavior != null && etd != null) cabs.Add((electricalCabinetBehavior, etd));
		}
	}

	public override int RenderAndGoTo(Vector2Int movement) {
		if (cabs.Count == 0) return -1;

		const int RowsShown = 4;

		// Adding the count before the modulo wraps the selection. For example, row 0 with y = 1
		// and 5 cabinets gives (0 - 1 + 5) % 5 = 4.
		int newSelectedRow = ((SelectedRow - movement.y) + cabs.Count) % cabs.Count;
		if (newSelectedRow != SelectedRow) {
			SetSelectedRow(newSelectedRow);
			sitterSelectedRow = newSelectedRow;
		}
		if (!cptr.IsSitter) sitterSelectedRow = selectedRow.Value;

		// Moves the window only as far as needed to keep the selection visible. Selecting row 6
		// with the window at 0 sets firstShownRow to 3.
		if (SelectedRow < firstShownRow) firstShownRow = SelectedRow;
		if (SelectedRow > (firstShownRow + (RowsShown - 1))) firstShownRow = SelectedRow - (RowsShown - 1);

		cptr.pipMoreUp.enabled = firstShownRow > 0;
		cptr.pipMoreDown.enabled = firstShownRow < (cabs.Count - RowsShown);

		for (int i = 0; i < RowsShown; i++) {
			int rowIndex = i + firstShownRow;
			cptr.txt4RowLabels[i].text = rowIndex >= cabs.Count ? "" : cabs[rowIndex].Item2.roomName;
			cptr.txt4RowPips[i].enabled = rowIndex == SelectedRow;
		}

		// Returns 2 after handing the room id to the devices screen, -1 on left, or this screen's
		// id to stay.
		if (movement.x == 1) {
			screenCabDevices.SetCabId(cabs[SelectedRow].Item2.roomId);
			return 2;
		} else if (movement.x == -1) {
			return -1;
		}

		return id;
	}
}
