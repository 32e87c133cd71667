/*
 * Fills the lobby page with one row per other player from SessionInfo and wires up two exit
 * buttons. Update grows or trims the row list to match the player count, stacks new rows down the
 * players area, then binds each row to a remote connection in list order; the rows render
 * themselves from that binding. Both buttons leave the session, and only one also quits.
 */
using System.Collections.Generic;
using FishNet;
using TMPro;
using UnityEngine;

public class EscapeMenuLobbyPage : MonoBehaviour
{
    public GameObject playerRowPrefab;
    public RectTransform playersArea;
    public TMP_Text txtYoureAlone;
    public Clickable2 btnExit;
    public Clickable2 btnExitToMenu;

    List<EscapeMenuPlayerRowBehavior> playerRows = new List<EscapeMenuPlayerRowBehavior>();

    void OnEnable()
    {
        btnExit.data = true;
        btnExit.onSelect = ExitClicked;
        btnExitToMenu.data = false;
        btnExitToMenu.onSelect = ExitClicked;
    }

    void ExitClicked(object data)
    {
        // data is true for quitting the application and false for exiting to the menu.
        bool quit = (bool)data;
        // The disconnect time is recorded before stopping: the client first, then any running
        // server.
        ConnectionManager.instance.timeDisconnectExpected = Time.time;
        InstanceFinder.ClientManager.StopConnection();
        if (InstanceFinder.ServerManager.IsAnyServerStarted())
        {
            InstanceFinder.ServerManager.StopConnection(true);
        }
        if (quit)
        {
            Application.Quit();
        }
    }

    void Update()
    {
        var playerInfos = SessionInfo.instance?.playerInfos;
        if (playerInfos == null) { return; }
        // One row per player but the local one, who gets no row once its own entry is listed; the
        // Count > 0 guard stops removal when playerInfos is empty.
        int others = playerInfos.Count - (SessionInfo.Me != null ? 1 : 0);
        while (playerRows.Count > 0 && playerRows.Count > others)
        {
            Destroy(playerRows[playerRows.Count - 1].gameObject);
            playerRows.RemoveAt(playerRows.Count - 1);
        }
        while (playerRows.Count < others)
        {
            var row = Instantiate(playerRowPrefab).GetComponent<EscapeMenuPlayerRowBehavior>();
            int index = playerRows.Count;

            RectTransform t = (RectTransform)row.transform;
            t.SetParent(playersArea);

            // Rows stack downward from 150 with 20 units of spacing, so 60-high rows land at 150,
            // 230 and 310.
            t.SetInsetAndSizeFromParentEdge(
                RectTransform.Edge.Top,
                150 + (t.sizeDelta.y + 20) * index,
                t.sizeDelta.y
            );
            // Centers the row horizontally inside the players area.
            t.SetInsetAndSizeFromParentEdge(
                RectTransform.Edge.Left,
                (playersArea.sizeDelta.x - t.sizeDelta.x) * 0.5f,
                t.sizeDelta.x
            );

            playerRows.Add(row);
        }

        // Rows take the other players in playerInfos order, so the row-to-player mapping shifts
        // when that list reorders.
        int newRowIndex = 0;
        for (int i = 0; i < playerInfos.Count; i++)
        {
            // skip self
            if (playerInfos[i].conn == SessionInfo.Me?.conn) { continue; }

            var row = playerRows[newRowIndex];
            row.boundConnection = playerInfos[i].conn;

            newRowIndex += 1;
        }
        // The alone message shows when no other player was bound.
        txtYoureAlone.enabled = newRowIndex == 0;
    }
}
