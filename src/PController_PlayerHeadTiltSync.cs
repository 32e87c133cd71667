/*
 * Syncs a player's head and body orientation through two spawned network proxy objects. The server
 * spawns both for the owner and hands them over when ownership changes. In each late step the
 * controlling player works out the head pitch from the camera and writes the body and head
 * transforms into the proxies, while every other instance copies the body yaw and head rotation
 * back from them. The final head position and forward vector are cached for HeadPosWorld and
 * LookDirectionWorld.
 */
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

public class PController_PlayerHeadTiltSync : PController {
	public Transform headTransform;
	public Transform cameraHeadTransform;
	public bool invertXRot;

	public readonly SyncVar<NetworkObject> headProxy = new SyncVar<NetworkObject>();
	public readonly SyncVar<NetworkObject> bodyProxy = new SyncVar<NetworkObject>();

	Vector3 lastHeadPosWorld, lastHeadForwardWorld;

	public override void ServerInit() {
		headProxy.Value = Instantiate(Stuff.NetworkTransformProxyPrefab).GetComponent<NetworkObject>();
		Spawn(headProxy.Value.gameObject, Owner);
		bodyProxy.Value = Instantiate(Stuff.NetworkTransformProxyPrefab).GetComponent<NetworkObject>();
		Spawn(bodyProxy.Value.gameObject, Owner);
	}

	public override void ServerDestroy() {
		Despawn(headProxy.Value);
		headProxy.Value = null;
		Despawn(bodyProxy.Value);
		bodyProxy.Value = null;
	}

	public override bool ShouldRun() => true;

	public override void OnOwnershipServer(NetworkConnection prevOwner) {
		headProxy.Value?.GiveOwnership(Owner);
		bodyProxy.Value?.GiveOwnership(Owner);
	}

	public override void LatePerform() {
		// the controlling player computes the head tilt from the camera and writes head & body
		// transforms onto the proxies; everyone else copies them back from the proxies.

		if (!mgr.NotNetOrIsController) {
			if (headProxy.Value && bodyProxy.Value) {
				// Only the body's yaw is copied; the animator keeps its own x and z angles.
				mgr.animator.transform.eulerAngles = mgr.animator.transform.eulerAngles.WithY
					(bodyProxy.Value.transform.rotation.eulerAngles.y);
				headTransform.rotation = headProxy.Value.transform.rotation;
			}
		} else {
			// Euler x is read as 0..360, so values above 180 become negative; 350 becomes -10,
			// which gives a signed pitch before any inversion.
			float xRot = cameraHeadTransform.eulerAngles.x - ((cameraHeadTransform.eulerAngles.x > 180) ? 360 : 0);
			// In water the head gets an extra -45 pitch. The y angle cancels the animator's local
			// yaw.
			float xMod = mgr.waterPhysics?.inWater ?? false ? -45 : 0;
			headTransform.localEulerAngles = new Vector3(
				xRot * (invertXRot ? -1 : 1) + xMod,
				-mgr.animator.transform.localEulerAngles.y,
				0
			);

			// send to others
			if (bodyProxy.Value) {
				bodyProxy.Value.transform.position = mgr.animator.transform.position;
				bodyProxy.Value.transform.rotation = mgr.animator.transform.rotation;
			}
			if (headProxy.Value) {
				headProxy.Value.transform.position = headTransform.position;
				headProxy.Value.transform.rotation = headTransform.rotation;
			}
		}

		// Cached after either branch, so both the controller and remote copies report the head as
		// it was last placed.
		lastHeadPosWorld = headTransform.position;
		lastHeadForwardWorld = headTransform.forward;
	}

	public Vector3 HeadPosWorld => lastHeadPosWorld;
	public Vector3 LookDirectionWorld => lastHeadForwardWorld;

}
