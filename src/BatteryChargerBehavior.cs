/*
 * On the controlling instance, while its tile has nonzero power, adds chargeSpeed per second to
 * each container item below full durability, clamped at 1, and marks that slot dirty so the change
 * is synced.
 */
using UnityEngine;
using FishNet.Object;

public class BatteryChargerBehavior : NetworkBehaviour {
	public float chargeSpeed = 0.1f;
	ContainerSpawner cont;
	PoweredTileBehavior poweredTileBehavior;
	private void OnEnable() {
		cont = GetComponent<ContainerSpawner>();
		poweredTileBehavior = GetComponent<PoweredTileBehavior>();
	}
	void Update() {
		if (!IsController) return;
		if (cont.container == null) return;
		if (poweredTileBehavior.Power == 0) return;
		for (int i = 0; i < cont.Count; i++) if (cont[i] != null && cont[i].durability < 1) {
				cont[i].durability = Mathf.Clamp01(cont[i].durability + (Time.deltaTime * chargeSpeed));
				ContainerManager.SERVER_MarkDirty(cont.containerId.Value, i);
			}
	}
}
