/*
 * Spawns a player controller for each session player who has customization info but no controller,
 * one at a time, and presents each spawn as a print. On the controlling side, FixedUpdate picks a
 * connection. TrySpawnPlayerAsync then instantiates and network-spawns the prefab, syncs the print
 * start time and printed object, waits until PrintT reaches 1, and gives ownership to the player.
 * On every peer, LateUpdate pins the printed object to printSpot and sets its materials' Y cutoff
 * from the arm's lastPrintY. The shouldBeActive flag also switches the camera point's priority.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class PlayerSpawner : NetworkBehaviour
{
    public static PlayerSpawner instance;
    
    public readonly SyncVar<float> printStartTimeServer = new SyncVar<float>(-1000);
    public readonly SyncVar<bool> shouldBeActive = new SyncVar<bool>(true);
    public readonly SyncVar<bool> printRunning = new SyncVar<bool>();
    public readonly SyncVar<NetworkObject> printObject = new SyncVar<NetworkObject>();
    public GameObject playerPrefab;
    public GameObject dronePrefab;
    public Transform printSpot;
    public PlayerSpawnerArmAnimation playerSpawnerArmAnimation;
    public int camPriorityAfterLevelStart;
    public float enableTime;

    private CameraPoint cameraPoint;
    private int camPriorityInitial;
    
    /// <summary>
    /// This holds the time of the last spawn attempt per client id, so a client is retried only
    /// after 15 seconds.
    /// </summary>
    private Dictionary<int, float> lastClientSpawnTime = new Dictionary<int, float>();

    /// <summary>
    /// While this is non-null a spawn is in progress, and FixedUpdate starts no other.
    /// </summary>
    private NetworkConnection playerBeingSpawned;

    private int spawnCount = 0;
    
    private void OnEnable()
    {
        instance = this;
        enableTime = Time.time;
        
        cameraPoint = GetComponent<CameraPoint>();
        camPriorityInitial = cameraPoint.priority;

        printRunning.OnChange += (pval, nval, _) =>
        {
        };
        // When the printed object is replaced or cleared, the old object's cutoff is turned off
        // and pushed far up, so the old object is shown whole.
        printObject.OnChange += (pval, nval, _) =>
        {
            if (pval != null)
            {
                foreach (var holoFxMat in pval.gameObject.GetClonedChildMaterials())
                {
                    holoFxMat.SetInt("_PrintYCutoffSet", 0);
                    holoFxMat.SetFloat("_PrintYCutoff", 1000000000);
                }
            }
        };
        // The camera point uses its initial priority while the spawner is active, and
        // camPriorityAfterLevelStart otherwise.
        shouldBeActive.OnChange += (pval, nval, _) => { cameraPoint.priority = nval ? camPriorityInitial : camPriorityAfterLevelStart; };
    }

    private void FixedUpdate()
    {
        if (!IsClientInitialized) return;
        if (!IsController) return;

        if (playerBeingSpawned != null) return;
        if (!shouldBeActive.Value) return;
        // Spawning waits at least one second after enable.
        if (Time.time - enableTime < 1) return;
        
        // check if anyone lacks a controller and spawn one if needed
        NetworkConnection connToSpawn = null;
        foreach (var pInfo in SessionInfo.instance.playerInfos)
        {
            if (pInfo.customizationInfo == null) continue;
            
            if (PControllerManager.TryGet(pInfo.clientId, out var _)) continue;
            
            if (lastClientSpawnTime.TryGetValue(pInfo.clientId, out float time))
            {
                // For example, an attempt at 100 s blocks that client until after 115 s.
                if (time >= Time.time - 15)
                {
                    continue;
                }
            }
            
            // The attempt is recorded before spawning, so a spawn that never yields a controller
            // still waits out the 15 seconds.
            lastClientSpawnTime[pInfo.clientId] = Time.time;
            connToSpawn = pInfo.conn;
            break;
        }

        if (connToSpawn == null) return;
        Debug.Log($"Starting spawn for connToSpawn={connToSpawn}");
        TrySpawnPlayerAsync(connToSpawn);
    }


    /// <summary>
    /// This method runs across frames. playerBeingSpawned stays set until the print completes,
    /// which keeps spawns serialized.
    /// </summary>
    async void TrySpawnPlayerAsync(NetworkConnection conn)
    {
        playerBeingSpawned = conn;
        printRunning.Value = true;
        var thing = Instantiate(playerPrefab, printSpot.position, printSpot.rotation);

        var pController = thing.GetComponent<PControllerManager>();
        if (SessionInfo.TryGetPlayerInfo(conn, out var playerInfo))
        {
            // If the connection has no player info, the prefab's default customization stays.
            pController.playerCustomization.Value = playerInfo.customizationInfo;
        }

        var nob = thing.GetComponent<NetworkObject>();
        
        Spawn(nob);
        // PrintT is measured from this timestamp, so the loop below waits one animation duration.
        printStartTimeServer.Value = Time.time;
        printObject.Value = nob;
        
        while (PrintT < 1)
        {
            await Awaitable.NextFrameAsync();
        }

        // Ownership passes to the player only after the print is done. Clearing printObject then
        // fires its change handler, which reveals the whole body.
        nob.GiveOwnership(conn);
        playerBeingSpawned = null;
        printObject.Value = null;
        printRunning.Value = false;
    }

    /// <summary>
    /// By default this is 240 / 24 = 10 seconds, or 0.25 s with the debug_fastspawn setting.
    /// </summary>
    public float AnimationDuration =>
        SettingsManager.Get<string>("debug_fastspawn", "false") == "true"
            ? 0.25f
            : PlayerSpawnerArmAnimation.MAX_FRAMES / 24f;
    
    public float PrintT
    {
        get
        {
            // The server timestamp is converted to the local clock so each peer computes its own
            // progress; 5 s into a 10 s print gives 0.5.
            return Mathf.Clamp01((Time.time - ServerTimeManager.ToLocalTime(printStartTimeServer.Value)) / AnimationDuration);
        }
    }
    
    private void LateUpdate()
    {
        var printT = PrintT;
        if (printObject.Value != null)
        {
            printObject.Value.transform.position = printSpot.transform.position;
            
            foreach (var holoFxMat in printObject.Value.gameObject.GetClonedChildMaterials())
            {
                // The exact comparison works because Clamp01 returns exactly 1 at the end.
                if (printT == 1)
                {
                    holoFxMat.SetInt("_PrintYCutoffSet", 0);
                    holoFxMat.SetFloat("_PrintYCutoff", 1000000000);
                }
                else
                {
                    holoFxMat.SetInt("_PrintYCutoffSet", 1);
                    // The cutoff trails the hand by 0.3 units as the hand rises.
                    holoFxMat.SetFloat("_PrintYCutoff", playerSpawnerArmAnimation.lastPrintY - 0.3f);
                }
            }
        }
    }
}
