/*
 * Gives a tile a synced power level that only counts while its room's electrical cabinet is
 * working. On the first Update it seeds the level from the tile's power-usage data. Until a
 * cabinet is found, it rescans the tiler's tiles at most once a second for a cabinet whose data
 * shares this tile's room id.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class PoweredTileBehavior : NetworkBehaviour
{
    [HideInInspector]
    public RenderedSubTile rst;

    public readonly SyncVar<int> configuredPower = new();
    bool initialized;

    [ServerRpc(RequireOwnership = false)]
    public void SetConfiguredPower(int p)
    {
        configuredPower.Value = p;
    }

    [HideInInspector]
    public ElectricalCabinetBehavior cab;
    float lastCabCheck = 0;

    public int Power
    {
        get
        {
            // No cabinet, or a cabinet that is not working, yields 0 regardless of the configured
            // level.
            if (!(cab?.Working ?? false))
                return 0;
            
            return configuredPower.Value;
        }
    }
  
    private void OnEnable()
    {
        rst = GetComponent<RenderedSubTile>();
    }

    private void Update()
    {
        if (!initialized)
        {
            initialized = true;
            var epud = rst.Get<ElectricalCabinetBehavior.ElectricalRoomPowerUsageData>();
            if (epud != null)
            {
                // An initialPower of -1 means start at maxPower.
                configuredPower.Value = epud.initialPower == -1 ? epud.maxPower : epud.initialPower;
            }
        }
        
        if (cab == null)
        {
            if (rst?.Sub?.tiler?.allTiles?.Count > 0 && Time.time - lastCabCheck > 1f)
            {
                lastCabCheck = Time.time;
                // Tiles without room assignment data count as room 0; if several cabinets match,
                // the last one scanned is kept.
                var roomId = rst.Get<ElectricalCabinetBehavior.ElectricalRoomAssignmentTileData>()?.roomId ?? 0;
                foreach (var t in rst.Sub.tiler.allTiles)
                {
                    if (t.TryGetComponent(out ElectricalCabinetBehavior cb) && cb != null)
                    {
                        if (t.Get<ElectricalCabinetBehavior.ElectricalCabinetTileData>()?.roomId == roomId)
                        {
                            cab = cb;
                        }
                    }
                }
            }
        }
    }
}
