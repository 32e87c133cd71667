/*
 * Seat keeps which client sits in it as a synchronized connection id, where -1 means empty.
 * Clients claim or release it through server RPCs that need no ownership; the server accepts a
 * claim only when the seat is empty and a release only from the current sitter. Each frame, the
 * IsController instance clears the seat once the sitter's client is gone, the local sitter can
 * leave with the "Tab" action, and the camera point is switched on only for the local sitter. A
 * static list of enabled seats lets MySeat find the seat whose camera point holds the camera.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;
using UnityEngine.Rendering.Universal;
using UnityEngine.VFX;
using FishNet.Object.Synchronizing;

public class Seat : NetworkBehaviour
{
    /// <summary>
    /// -1 means empty; any other value is the ClientId of the sitter.
    /// </summary>
    public readonly SyncVar<int> sitterConnId = new(-1);

    public CameraPoint cameraPoint;

    private InputAction cancelAction;

    /// <summary>
    /// Written by whichever seat last changed its active state, so with several seats the latest
    /// change wins.
    /// </summary>
    public static bool anyActiveSeats;

    private static List<Seat> allSeats = new();

    public static Seat MySeat()
    {
        CameraPoint seatCamPoint = null;
        Seat seat = null;
        foreach (var s in allSeats)
        {
            if (s.cameraPoint?.IsCameraHere == true)
            {
                // Higher priority wins, and on equal priority the higher tieBreaker wins; e.g. two
                // seats of priority 2 with tieBreakers 1 and 3 give the second. On a full tie the
                // earlier seat in the list is kept.
                if (seatCamPoint == null || s.cameraPoint.priority > seatCamPoint.priority ||
                    (s.cameraPoint.priority == seatCamPoint.priority &&
                     s.cameraPoint.tieBreaker > seatCamPoint.tieBreaker))
                {
                    seatCamPoint = s.cameraPoint;
                    seat = s;
                }
            }
        }

        return seat;
    }

    public Transform spot;

    protected bool wasActive;

    public Transform rightHandSpot;

    public Transform leftHandSpot;

    public UnityAction onSeatTakenServer;

    [ServerRpc(RequireOwnership = false)]
    public void TakeSeat(NetworkConnection sender = null)
    {
        // Only the first claim on an empty seat takes effect; later claims are ignored until the
        // seat is cleared.
        if (sitterConnId.Value == -1)
        {
            sitterConnId.Value = sender.ClientId;
            onSeatTakenServer?.Invoke();
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void LeaveSeat(NetworkConnection sender = null)
    {
        // Only the current sitter can clear the seat; a request from anyone else does nothing.
        if (sitterConnId.Value == sender.ClientId)
        {
            sitterConnId.Value = -1;
        }
    }

    private void OnEnable()
    {
        // Update depends on this lookup, so subclasses add setup through SeatEnable instead of
        // replacing OnEnable.
        cancelAction = InputSystem.actions.FindAction("Tab");
        wasActive = cameraPoint?.isActive ?? false;
        allSeats.Add(this);
        
        SeatEnable();
    }

    protected virtual void SeatEnable()
    {
    }

    private void OnDisable()
    {
        wasActive = false;
        allSeats.Remove(this);
    }

    private void Update()
    {
        if (NetworkObject == null) return;
        if (cancelAction == null)
        {
            Debug.LogError("Seat OnEnable was overridden?");
            return;
        }

        if (IsController && sitterConnId.Value != -1)
        {
            // check if player left
            if (!FishNet.InstanceFinder.ClientManager.Clients.TryGetValue(
                    sitterConnId.Value, out var conn) || conn.IsActive == false)
            {
                sitterConnId.Value = -1;
            }
        }

        if (sitterConnId.Value == LocalConnection.ClientId)
        {
            // local player cancel
            if (cancelAction.WasPressedThisFrame())
            {
                LeaveSeat();
            }
        }

        if (cameraPoint != null)
        {
            var seatedHere = LocalConnection.IsValid && sitterConnId.Value == LocalConnection.ClientId;
            // Camera state is written only on a change, so isActive is not forced every frame.
            if (wasActive != seatedHere)
            {
                cameraPoint.isActive = seatedHere;
                wasActive = seatedHere;
                anyActiveSeats = seatedHere;
            }
        }

        SeatUpdate();
    }

    protected virtual void SeatUpdate()
    {
        
    }
}
