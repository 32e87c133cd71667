/*
 * Lets a player at this camera point queue a drone spawn, and the controlling instance serves that
 * shared queue one drone at a time. Each spawn starts a timed print that swings two domes open and
 * shut, then hands the drone to the requester.
 */
using UnityEngine;
using System;
using FishNet.Managing;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Managing.Logging;
using UnityEngine.SceneManagement;

public class DroneBayDroneSpawner : NetworkBehaviour
{

    public GameObject dronePrefab;
    CameraPoint cameraPoint;
    UnityEngine.InputSystem.InputAction actionClick;
    /// <summary>
    /// Server Time.time when the current print began; PrintT converts it to local time so every
    /// peer animates the same window.
    /// </summary>
    public readonly SyncVar<float> printStartTimeServer = new ();

    public static int MAX_FRAMES = 24;
    public Transform dome1;
    public Transform dome2;

    void OnEnable(){
        cameraPoint = GetComponent<CameraPoint>();
        actionClick = UnityEngine.InputSystem.InputSystem.actions.FindAction("Select");
    }

    [ServerRpc (RequireOwnership = false)]
    void RequestSpawn(NetworkConnection conn = null){
        // The RPC fills conn with the caller, and a player already queued is not added twice.
        if(!spawnRequests.Contains(conn))
            spawnRequests.Add(conn);
    }

    public readonly SyncList<NetworkConnection> spawnRequests = new();

    void Update(){
        if(!cameraPoint.IsCameraHere) return;

        InteractionDisplay.overrideActionText = "Control Drone";
        if(actionClick.WasPressedThisFrame()){
            RequestSpawn();
        }

        // playerBeingSpawned stays set for the whole print, so only the queue head is served and
        // the next request waits until the previous drone is handed over.
        if(IsController && playerBeingSpawned == null && spawnRequests.Count > 0){
            TrySpawnPlayerAsync(spawnRequests[0]);
            spawnRequests.RemoveAt(0);
        }

        if(0 < PrintT && PrintT < 1){

            // Triangle wave: PrintT 0.25 gives 0.5 and 40 degrees, 0.5 gives the full 80, and 0.75
            // falls back to 40.
            var angle = PrintT > .5f ? (1 - ((PrintT-.5f) * 2)) : (PrintT * 2); 

            dome1.localEulerAngles = Vector3.right * angle * 80;
            dome2.localEulerAngles = Vector3.right * angle * -80;
        }else{
            dome1.localEulerAngles = Vector3.zero;
            dome2.localEulerAngles = Vector3.zero;   
        }

    }

    NetworkConnection playerBeingSpawned = null;

    async void TrySpawnPlayerAsync(NetworkConnection conn){
        playerBeingSpawned = conn;

        var instance = Instantiate(dronePrefab, transform.position, transform.rotation);
        var pcm = instance.GetComponent<PControllerManager>();
        
        if(SessionInfo.TryGetPlayerInfo(conn, out var info))
            pcm.playerCustomization.Value = info.customizationInfo;
        var nob = instance.GetComponent<NetworkObject>();
        Spawn(instance.GetComponent<NetworkObject>());
        printStartTimeServer.Value = Time.time;

        // Ownership passes only after the print animation reaches 1.
        while(PrintT < 1){
            await Awaitable.NextFrameAsync();
        }
        
        nob.GiveOwnership(conn);

        playerBeingSpawned = null;
    }

    /// <summary>
    /// With MAX_FRAMES at 24 the print lasts one second, or 0.25 seconds when debug_fastspawn is
    /// "true".
    /// </summary>
    public float AnimationDuration => SettingsManager.Get<string>("debug_fastspawn", "false") == "true" ? 0.25f : MAX_FRAMES / 24f;

    public float PrintT => Mathf.Clamp01((Time.time - ServerTimeManager.ToLocalTime(printStartTimeServer.Value)) / AnimationDuration); 
}
