/*
 * Acts as the single camera rig that CameraPoints register with while they want the view. In each
 * LateUpdate it picks the registered point with the highest priority, breaking ties with the
 * higher tieBreaker. It copies that point's pose, scales the field of view and the fog range, and
 * adds shake. It also sets the global noise texture and runs the water check. The chosen point is
 * stored in lastActivePoint, so IsLastActive and ReadInputIfActive report the choice from the
 * previous LateUpdate.
 */
using UnityEngine.InputSystem;
using UnityEngine;
using System.Collections.Generic;

public class CameraMgr : MonoBehaviour {
	HashSet<CameraPoint> activePoints = new HashSet<CameraPoint>();
	public List<CameraPoint> debugActivePoints = new List<CameraPoint>();
	public static CameraMgr instance;
	public CameraPoint lastActivePoint;
	public static bool IsLastActive(CameraPoint p) {
		if (!instance) return false;
		return p != null && p.isActive && p == instance.lastActivePoint;
	}
	public static void RemoveActive(CameraPoint p) { 
		if (!instance) return;
		instance.activePoints.Remove(p); 
	}
	public static void AddActive(CameraPoint p) { 
		if (!instance) return;
		instance.activePoints.Add(p); 
	}
	/// <summary>
	/// Input is read whenever p is null; otherwise it is read only if p is active and is the point
	/// the camera chose last, and default(T) is returned in every other case.
	/// </summary>
	public static T ReadInputIfActive<T>(InputAction a, CameraPoint p) where T : struct { 
		return (p == null || (p.isActive && instance != null && instance.lastActivePoint == p)) ? a.ReadValue<T>() : default(T); 
	}
	BoxLightReciever boxLightReciever;
	CameraWaterDetector cameraWaterDetector;

	void OnEnable() {
		// A second manager only logs an error here and then takes over the static instance.
		if (instance != null) Debug.LogError("TWO CAMEREA MANAGERS");
		instance = this;
		cam = GetComponentInChildren<Camera>();
		fov = cam.fieldOfView;
		boxLightReciever = GetComponent<BoxLightReciever>();
		cameraWaterDetector = GetComponent<CameraWaterDetector>();

		originalFogRange = boxLightReciever.fogRange;
	}
	/// <summary>
	/// The set is emptied here, but points that stay active do not register again, because
	/// CameraPoint only calls AddActive when its wanted state changes.
	/// </summary>
	void OnDisable() {
		activePoints.Clear();
		instance = null;
	}
	public Vector2 renderedShake;
	Vector2 shakeOffset;
	Vector2 lastShakeOffset;
	float lastShakeTime;
	float originalFogRange;
	void LateUpdate() {
		debugActivePoints.Clear();
		CameraPoint highestPriority = null;
		foreach (var point in activePoints) {
			debugActivePoints.Add(point);
			if (highestPriority == null || point.priority > highestPriority.priority || (point.priority == highestPriority.priority && point.tieBreaker > highestPriority.tieBreaker))
				highestPriority = point;
		}
		if (highestPriority != null) {
			transform.position = highestPriority.transform.position;
			transform.rotation = highestPriority.transform.rotation;
			cam.fieldOfView = fov * highestPriority.fovMult;
			// The fog range is divided by the point's fovMult: with fovMult 0.5 the fog reaches
			// twice as far, times fogRangeMult.
			boxLightReciever.fogRange = fogRangeMult * originalFogRange / highestPriority.fovMult;

			if (highestPriority.shakeTime > 0) {
				// A new shake target is drawn every 0.05 s. Up to 3 redraws try to land within 0.3
				// of the current offset; otherwise the last draw is kept.
				if (Time.time - lastShakeTime > 0.05f) {
					lastShakeTime = Time.time;
					Vector2 randomOffset = Random.insideUnitCircle;
					for (int i = 0; i < 3; i++) {
						if ((randomOffset - shakeOffset).magnitude <= 0.3f) break;
						randomOffset = Random.insideUnitCircle;
					}
					lastShakeOffset = shakeOffset;
					shakeOffset = randomOffset * highestPriority.shakeIntensity;
				}
				// The blend spans 0.2 s, but the target changes every 0.05 s, so lerpT only
				// reaches about 0.25 before the next target and the motion stays smooth.
				float lerpT = Mathf.Clamp01((Time.time - lastShakeTime) / 0.2f);
				// The shake eases out during the last 0.2 s of shakeTime; for example, shakeTime
				// 0.1 gives half strength.
				float lerpIn = Mathf.Clamp01(highestPriority.shakeTime * 5);
				renderedShake = Vector2.Lerp(lastShakeOffset, shakeOffset, lerpT) * lerpIn * 0.1f;
				transform.position += transform.up * renderedShake.y + transform.right * renderedShake.x;
			}
		}

		Shader.SetGlobalTexture("_SimplexNoiseTexture", simplexNoiseTexture);

		// With no point chosen, the water view defaults to blurry.
		cameraWaterDetector.Check(highestPriority?.blurryUnderWater ?? true);

		lastActivePoint = highestPriority;
	}
	public float fogRangeMult;
	public Texture simplexNoiseTexture;
	float fov;
	Camera cam;
}
