/*
 * Shows a fixed four-row menu whose right input returns the id of the screen to switch to. As on
 * the other screens, the selection is a synced row changed through a server RPC, plus a local copy
 * for the sitter. Left input returns -1, and otherwise the menu stays on its own id.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Component.Observing;

/// Lists Computer services with the thing to screen Ids
public class ComputerScreenMainMenu : ComputerScreenBehavior {
    public readonly SyncVar<int> selectedRow = new SyncVar<int>();
    // when sitter, each client can select a different one
    private int sitterSelectedRow;

    private int SelectedRow => cptr.seat.sitterConnId.Value != LocalConnection.ClientId ? selectedRow.Value : sitterSelectedRow;
    [ServerRpc(RequireOwnership = false)] private void SetSelectedRow(int v) => selectedRow.Value = v;

    public override void ScreenDisabled() { cptr.HideStandardTexts(); }
    public override void ScreenEnabled() {
        sitterSelectedRow = 0;
        if (IsController) { selectedRow.Value = 0; }
        cptr.txtTitle.enabled = true;
        cptr.txtTitle.text = "Functions";
        for (int i=0; i<4; ++i) {
            cptr.txt4RowLabels[i].enabled = true;
            cptr.txt4RowPips[i].text = ">";
        }
        cptr.txt4RowLabels[0].text = "Power";
        cptr.txt4RowLabels[1].text = "Microwave";
        cptr.txt4RowLabels[2].text = "Snake";
        cptr.txt4RowLabels[3].text = "B";
    }

    public override int RenderAndGoTo(Vector2Int movement) {
        // Wraps within 0–3: moving up (y=1) from row 0 gives (0-1+4)%4 = 3.
        int newRow = (SelectedRow - movement.y + 4) % 4;
        if (newRow != SelectedRow) { SetSelectedRow(newRow); sitterSelectedRow = newRow; }
        if (!cptr.IsSitter) { sitterSelectedRow = selectedRow.Value; }
        for (int i=0; i<cptr.txt4RowPips.Count; ++i) {
            cptr.txt4RowPips[i].enabled = SelectedRow == i;
        }
        // Rows 0, 1 and 2 return ids 1, 4 and 3. Row 3 has no target, so it falls through to the
        // normal return.
        if (movement.x == 1) {
            if (SelectedRow == 0) { return 1; }
            if (SelectedRow == 1) { return 4; }
            if (SelectedRow == 2) { return 3; }
        }
        return movement.x == -1 ? -1 : id;
    }
}
