/*
 * Orbits the transform around target at orbitSpeed degrees per second and drives the camera
 * point's isActive from shouldBeActive.
 */
using UnityEngine;

public class CinematicOrbitCamera : MonoBehaviour
{
	public static CinematicOrbitCamera instance;
	public CameraPoint cp;
	public bool shouldBeActive;
	public Transform target;
	public float orbitSpeed = 45;
	public float orbitAngle = -30;
	public float orbitDist = 10;
	public float orbitOffset;
	public float orbitA;
	public float orbitOffsetY;

    void OnEnable() {
		instance = this;
    }
	void LateUpdate()
	{
		orbitA += Time.deltaTime * orbitSpeed;
		if (target != null) {
			transform.position = target.position;
			// The offset is a yaw of orbitA around up after a pitch of orbitAngle, applied to
			// forward and scaled by orbitDist.
			transform.position += Quaternion.AngleAxis(orbitA, Vector3.up) * Quaternion.AngleAxis(orbitAngle, Vector3.right) * Vector3.forward * orbitDist;
			transform.LookAt(target);
			// This shift comes after LookAt, so the target sits off-centre in the view.
			transform.position += transform.right * orbitOffset + transform.up * orbitOffsetY;
		}
		// This runs even without a target, so the point can be active while its pose is not
		// updated.
		cp.isActive = shouldBeActive;
	}
}
