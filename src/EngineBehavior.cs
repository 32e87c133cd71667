/*
 * Animates four engine cylinders along their up axis with sine offsets that start a quarter turn
 * apart. The speed grows with the magnitude of the position held in the sub's velSync. A cylinder
 * flagged in rst.activeMechFailures stops advancing. On the controller, a wear roll every five
 * seconds may flag a random cylinder as failed.
 */
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;
using Random = UnityEngine.Random;

public class EngineBehavior : NetworkBehaviour {
	public List<Transform> cylinders;
	List<Vector3> startLPs = new();
	List<float> cylinderTs = new();
	RenderedSubTile rst;
	float lastWearTime;

	[HideInInspector]
	public PoweredTileBehavior poweredTileBehavior;
	void OnEnable() {
		lastWearTime = Time.time;
		poweredTileBehavior = GetComponent<PoweredTileBehavior>();
		rst = GetComponent<RenderedSubTile>();
		startLPs.Clear();
		foreach (var t in cylinders) startLPs.Add(t.localPosition);
		cylinderTs.Clear();
		cylinderTs.Add(Mathf.PI / 2);
		cylinderTs.Add(Mathf.PI);
		cylinderTs.Add(Mathf.PI * 1.5f);
		cylinderTs.Add(Mathf.PI * 2);
	}
	void Update() {
		// Speed ranges from 1 to 21. A magnitude of 10 gives 1 + 0.5 × 20 = 11.
		float speed = 1 + (Mathf.Clamp01(rst.Sub.velSync.Value.transform.position.magnitude / 20) * 20);
		for (int i = 0; i < 4; i++) {
			if (!rst.activeMechFailures[i]) cylinderTs[i] += speed * Time.deltaTime;
			// Resetting to the start position first stops offsets from adding up across frames.
			cylinders[i].localPosition = startLPs[i];
			cylinders[i].position += cylinders[i].up * 0.2f * Mathf.Sin(cylinderTs[i]);
		}
	}
	void FixedUpdate() {
		if (!IsController) return;
		if (Time.time - lastWearTime > 5) {
			lastWearTime = Time.time;
			// The chance is 2% at magnitude 5 or below and rises to 20% at magnitude 20 or above.
			float wearChance = (Mathf.Pow(Mathf.Clamp01((rst.Sub.velSync.Value.transform.position.magnitude - 5) / 15), 1.5f) * 0.18f) + 0.02f;
			if (Random.Range(0f, 1f) < wearChance) {
				int mech = Random.Range(0, 4);
				rst.activeMechFailures[mech] = true;
			}
		}
	}
}
