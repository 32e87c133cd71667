/*
 * Marks a pose the camera can take. Each frame it registers with CameraMgr or leaves it, based on
 * isActive and, optionally, network ownership. It also counts down its shake timer.
 */
using UnityEngine;

public class CameraPoint : MonoBehaviour {
	static int instanceCount = 0;
	public int priority = 1;
	public bool isActive;
	public bool allowsActions;
	public bool onlyIfOwner;
	public bool hideHotbar;
	public int tieBreaker;
	public float shakeTime;
	public float shakeIntensity;
	public bool blurryUnderWater;
	public float fovMult = 1;

	public bool hasAttachedLight;
	public bool attachedLightIsOn;

	bool prevShouldBeActivated;
	private void OnDisable() {
		CameraMgr.RemoveActive(this);
		prevShouldBeActivated = false;
	}
	private void OnEnable() {
		// The static counter gives later-enabled points a larger tieBreaker, so they win ties in
		// priority.
		tieBreaker = instanceCount++;
		prevShouldBeActivated = false;
	}
	public bool IsCameraHere => CameraMgr.IsLastActive(this);

	void Update() {
		var shouldBeActive = isActive;
		// Activation is suppressed only when a parent NetworkObject exists and is not owned here.
		// With no NetworkObject, the point stays active.
		if (onlyIfOwner && GetComponentInParent<FishNet.Object.NetworkObject>()?.IsOwner == false) shouldBeActive = false;
		// Registration changes only when the wanted state flips, so there is no per-frame call
		// when nothing changed.
		if (shouldBeActive != prevShouldBeActivated) {
			if (shouldBeActive) CameraMgr.AddActive(this);
			if (!shouldBeActive) CameraMgr.RemoveActive(this);
			prevShouldBeActivated = shouldBeActive;
		}

		shakeTime = Mathf.Max(0, shakeTime - Time.deltaTime);
	}
}
