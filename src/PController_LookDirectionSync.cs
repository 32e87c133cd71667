/*
 * Moves a networked proxy object to a point 3 units ahead of the head camera on each late update,
 * so the owner's look target reaches other clients through the proxy's synced transform. The
 * server spawns the proxy owned by this object's owner, hands it to each new owner and despawns it
 * on teardown. LookPosWorld reads the proxy's position back and falls back to this object's own
 * position while no proxy is set.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.CodeGenerating;
using FishNet.Component.Prediction;
using Unity.Collections;
using FishNet.Object.Synchronizing;
public class PController_LookDirectionSync : PController
{
    public CameraPoint headCameraPoint;
    public readonly SyncVar<NetworkObject> lookProxy = new ();
    public Vector3 LookPosWorld => mgr.SubWorldPos(lookProxy.Value?.transform.position ?? transform.position);
    public override void ServerInit() {
        lookProxy.Value = Instantiate(Stuff.NetworkTransformProxyPrefab).GetComponent<NetworkObject>();
        Spawn(lookProxy.Value.gameObject, Owner);
    }
    public override void ServerDestroy() {
        Despawn(lookProxy.Value);
        lookProxy.Value = null;
    }
    public override void OnOwnershipServer(NetworkConnection prevOwner) {
        lookProxy.Value?.GiveOwnership(Owner);
    }
    public override void LatePerform() {
        // Runs only for the owner (or offline), as ShouldRun allows; observers read the proxy's
        // synced position.
        if (NetworkObject == null) return;
        if (lookProxy.Value == null) return;
        Vector3 targetPos;
        // With the camera elsewhere or the cursor locked, the target lies straight along the
        // head's forward. Otherwise the mouse ray from the main camera is used, with its origin
        // moved to the head, so the 3-unit point is measured from the head along the mouse
        // direction.
        if (headCameraPoint.IsCameraHere == false || Cursor.lockState == CursorLockMode.Locked) {
            targetPos = mgr.SubLocal(headCameraPoint.transform.position + headCameraPoint.transform.forward * 3);
        } else {
            var ray = Camera.main.ScreenPointToRay(MouseFix.pos);
            ray.origin = headCameraPoint.transform.position;
            targetPos = mgr.SubLocal(ray.origin + ray.direction * 3);
        }
        lookProxy.Value.transform.position = targetPos;
    }
}
