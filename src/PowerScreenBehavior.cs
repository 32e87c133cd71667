/*
 * Every 5 seconds, rebuilds a list of cabinet tiles sorted by room id, steps to the next cabinet
 * in turn and writes a report for its room into body. The report has the room id and name, one O
 * or X per cabinet socket (filled or empty), then one line per group of tiles assigned to that
 * room sharing a display name, configured power and max power. Nothing draws until the
 * RenderedSubTile has a sub.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using FishNet.Connection;
using FishNet.Object;

public class PowerScreenBehavior : NetworkBehaviour {
    public TMP_Text body;
    List<RenderedSubTile> tiles = new List<RenderedSubTile>();
    List<RenderedSubTile> cabinets = new List<RenderedSubTile>();
    Dictionary<(string, int, int), int> namePowerMaxToCount = new Dictionary<(string, int, int), int>();
    
    float lastScreenUpdate;
    private RenderedSubTile rst;
    int roomIndex = 0;
    
    void OnEnable() {
        rst = GetComponent<RenderedSubTile>();
        // A time far in the past makes the first Update with a sub redraw at once.
        lastScreenUpdate = -9999;
    }

    void Update() {
        if (rst.Sub == null)
            return;

        if (Time.time - lastScreenUpdate > 5) {
            lastScreenUpdate = Time.time;
            RedrawScreen();
        }
    }

    void RedrawScreen() {
        cabinets.Clear();
        foreach (var tile in rst.Sub.tiler.allTiles) {
            // Tiles with typeId 48 are treated as cabinets; cabinets without data or with roomId
            // -1 are skipped.
            if (tile.typeId.Value == 48) {
                bool placed = false;
                var data = tile.Get<ElectricalCabinetBehavior.ElectricalCabinetTileData>();
                int id = data?.roomId ?? -1;
                if (id != -1) {
                    // Insertion sort: a cabinet goes before the first with a larger roomId, so ids
                    // found as 3, 1, 2 end up 1, 2, 3, and equal ids keep their found order.
                    for (int i = 0; i < cabinets.Count; i++) {
                        if (id < cabinets[i].Get<ElectricalCabinetBehavior.ElectricalCabinetTileData>().roomId) {
                            cabinets.Insert(i, tile);
                            placed = true;
                            break;
                        }
                    }
                    if (!placed) {
                        cabinets.Add(tile);
                    }
                }
            }
        }
        // With no cabinets the screen keeps its last text.
        if (cabinets.Count == 0)
            return;
        // Advances before use, so the first redraw shows index 1; with 3 cabinets the order runs
        // 1, 2, 0, 1. The modulo also keeps the index in range if cabinets were removed.
        roomIndex = (roomIndex + 1) % cabinets.Count;
        
        tiles.Clear();
        namePowerMaxToCount.Clear();
        var theCabinet = cabinets[roomIndex];
        var cabData = theCabinet.Get<ElectricalCabinetBehavior.ElectricalCabinetTileData>();
        foreach (var tile in rst.Sub.tiler.allTiles) {
            if ((tile.Get<ElectricalCabinetBehavior.ElectricalRoomAssignmentTileData>()?.roomId ?? -1) == cabData.roomId) {
                var name = tile.Def?.displayName ?? "unknown";
                var max = tile.Get<ElectricalCabinetBehavior.ElectricalRoomPowerUsageData>()?.maxPower ?? 0;
                var pb = tile.GetComponent<PoweredTileBehavior>();
                // Tiles without a PoweredTileBehavior count with power 0, so identical tiles share
                // a key and are counted together.
                var key = (name, pb == null ? 0 : pb.configuredPower.Value, max);
                // A missing key leaves count at 0, so the first tile of a group stores 1.
                namePowerMaxToCount.TryGetValue(key, out var count);
                namePowerMaxToCount[key] = count + 1;

                tiles.Add(tile);
            }
        }
        
        string hud = "";
        var cabBehaviour = theCabinet.GetComponent<ElectricalCabinetBehavior>();
        for (int i = 0; i < cabBehaviour.sockets.Count; i++) {
            if (cabBehaviour.SocketFilled(i))
                hud += "O";
            else
                hud += "X";
        }
        
        string result = $"{cabData.roomId} {cabData.roomName} {hud}\n";
        foreach (var kvp in namePowerMaxToCount) {
            var (name, power, max) = kvp.Key;
            result += $"{kvp.Value}x {name} {power}/{max}\n";
        }

        body.text = result;
    }
}
