/*
 * Lists the powered tiles assigned to one cabinet room in a scrolling four-row window and lets the
 * selected tile's power level be cycled. ScreenEnabled rebuilds the tile cache for the current
 * cabinet id and sets the title. RenderAndGoTo then moves the selection, scrolls the window,
 * redraws the rows and applies power changes. The selection and the cabinet id each exist twice: a
 * synced value changed through server RPCs, and a local copy read by the client whose connection
 * is the seat's sitter. RenderAndGoTo returns -1 on left input or when there are no tiles, and
 * otherwise this screen's id.
 */
using System.Collections.Generic;
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Component.Observing;
using System.Linq;

/// Shows all powered tiles in a cabinet, allows status to be changed.
public class ComputerScreenCabDevices : ComputerScreenBehavior {

    public readonly SyncVar<int> selectedRow = new SyncVar<int>();
    // when sitter, each client can select a different one
    private int sitterSelectedRow;
    private int firstShownRow;
    // cache of tiles in my cabinet.
    private List<(PoweredTileBehavior, ElectricalCabinetBehavior.ElectricalRoomPowerUsageData)> tiles = new();

    /// <summary>
    /// The seat's sitter reads its local copy; every other client reads the synced value.
    /// </summary>
    private int SelectedRow => cptr.seat.sitterConnId.Value != LocalConnection.ClientId ? selectedRow.Value : sitterSelectedRow;
    [ServerRpc(RequireOwnership = false)] private void SetSelectedRow(int v) => selectedRow.Value = v;

    private int sitterCabId = -1;
    public readonly SyncVar<int> cabId = new SyncVar<int>(-1);
    private int CabId => cptr.seat.sitterConnId.Value != LocalConnection.ClientId ? cabId.Value : sitterCabId;
    [ServerRpc(RequireOwnership = false)] private void SetCabIdRpc(int v) => cabId.Value = v;
    /// <summary>
    /// Stores the id locally for the sitter and sends it to the server. ScreenEnabled filters by
    /// CabId, so a change only affects the list on the next enable.
    /// </summary>
    public void SetCabId(int v) { sitterCabId = v; SetCabIdRpc(v); }

    public override void ScreenDisabled() { cptr.HideStandardTexts(); }
    public override void ScreenEnabled() {
        firstShownRow = 0;
        sitterSelectedRow = 0;
        if (IsController) { selectedRow.Value = 0; }
        cptr.txtTitle.enabled = true;
        cptr.txtTitle.text = "Devices";
        for (int i=0; i<4; ++i) {
            cptr.txt4RowLabels[i].enabled = true;
            cptr.txt4RowPips[i].enabled = true;
            cptr.txt4RowPips[i].text = ">";
            cptr.txt4RowRs[i].enabled = true;
        }
        // The cache is rebuilt on every enable. The title stays "Devices" unless a cabinet tile
        // for this room supplies its name.
        tiles.Clear();
        foreach (var tile in cptr.rst.Sub.tiler.allTiles) {
            var ptb = tile.GetComponent<PoweredTileBehavior>();
            var ptd = tile.Get<ElectricalCabinetBehavior.ElectricalRoomPowerUsageData>();
            var ertd = tile.Get<ElectricalCabinetBehavior.ElectricalRoomAssignmentTileData>();
            // ertd?.roomId is null when the tile has no assignment data, and null never equals an
            // int, so such tiles are skipped.
            if (ptb != null && ptd != null && ertd?.roomId == CabId) {
                tiles.Add((ptb, ptd));
            }
            var ecd = tile.Get<ElectricalCabinetBehavior.ElectricalCabinetTileData>();
            if (ecd != null && ecd.roomId == CabId) {
                cptr.txtTitle.text = ecd.roomName;
            }
        }
    }

    public override int RenderAndGoTo(Vector2Int movement) {
        if (tiles.Count == 0) { return -1; }
        // Subtracting movement.y makes up (y=1) select the previous row, and adding Count keeps
        // the modulo non-negative so it wraps: with 5 tiles, row 0 and y=1 gives (0-1+5)%5 = 4.
        int newRow = (SelectedRow - movement.y + tiles.Count) % tiles.Count;
        if (newRow != SelectedRow) { SetSelectedRow(newRow); sitterSelectedRow = newRow; }
        // Non-sitters mirror the synced selection into the local copy.
        if (!cptr.IsSitter) { sitterSelectedRow = selectedRow.Value; }
        // Keeps the selected row inside the four visible rows: selecting row 6 while firstShownRow
        // is 0 moves it to 3, showing rows 3–6.
        if (SelectedRow < firstShownRow) { firstShownRow = SelectedRow; }
        if (SelectedRow > firstShownRow + 3) { firstShownRow = SelectedRow-3; }
        cptr.pipMoreUp.enabled = firstShownRow > 0;
        cptr.pipMoreDown.enabled = firstShownRow < tiles.Count - 4;

        for (int i=0; i<4; ++i) {
            int tileIdx = i + firstShownRow;
            cptr.txt4RowLabels[i].text = tileIdx >= tiles.Count ? "" : tiles[tileIdx].Item1.rst.Def.displayName;
            cptr.txt4RowPips[i].enabled = tileIdx == SelectedRow;
            if (tileIdx >= tiles.Count) {
                cptr.txt4RowRs[i].text = "";
            } else {
                int maxPower = tiles[tileIdx].Item2.maxPower;
                int power = tiles[tileIdx].Item1.configuredPower.Value;
                // Power 0 shows "off", maxPower shows "on", and anything between shows "low".
                cptr.txt4RowRs[i].text = power == 0 ? "off" : (power == maxPower ? "on" : "low");
                if (tileIdx == SelectedRow && movement.x == 1) {
                    // Right input cycles power from 0 up to maxPower and back to 0, e.g. with
                    // maxPower 2: 0→1→2→0. The text set above still shows the value from before
                    // the change.
                    power = (power + 1) % (maxPower + 1);
                    tiles[tileIdx].Item1.SetConfiguredPower(power);
                }
            }
        }
        return movement.x == -1 ? -1 : id;
    }
}
