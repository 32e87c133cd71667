using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Server-side breathing: air near the head or a charged suit tank keeps isDrowning false,
/// otherwise health drops by 10 per tick.
/// </summary>
public class PController_Oxygen : PController {
	public static PController_Oxygen me;

	public readonly SyncVar<bool> isDrowning = new();
	public float timeBetweenDamageTicks = 2;
	public AudioClip clipDrown;
	P_PlayerInvController inv;
	Health health;
	public float drowningStartTime;
	public Item lastTank;
	public AudioSource audioSource;
	void OnEnable() {
		inv = GetComponent<P_PlayerInvController>();
		health = GetComponent<Health>();
		// Runs on every peer that sees the change, so drowningStartTime marks the first true and
		// is cleared on false.
		isDrowning.OnChange += (pval, nval, asServer) => {
			if (nval && drowningStartTime == 0)
				drowningStartTime = Time.time;
			if (!nval)
				drowningStartTime = 0;
		};
	}

	/// <summary>
	/// Drowning state and damage are decided only on the server or when offline.
	/// </summary>
	public override bool ShouldRun() => mgr.NotNetOrIsServerStarted;

	public override void OnOwnershipClient(NetworkConnection prevOwner) {
		if (IsOwner) me = this;
		else if (me == this) me = null;
	}

	public override void FixedPerform() {
		if (NetworkObject == null) return;// deinitialized.
		lastTank = null;// reset, to be set in try tank

		// A dead player never counts as drowning, which also resets drowningStartTime through
		// OnChange.
		if (mgr.health.hp.Value <= 0) {
			isDrowning.Value = false;
			return;
		}

		if (SubBehaviour.AnyAirAt(mgr.headTransform.position, server: true)) {
			// sub replaces water & oxygen
			isDrowning.Value = false;
			return;
		}

		if (TryGetOxygenFromSlot(ItemDefinition.TAG_EQUIP_SUIT)) {
			isDrowning.Value = false;
			return;
		}

		isDrowning.Value = true;

		// we're inside a water volume.
		// take a damage tick every timeBetweenDamageTicks seconds, dmg is 10.
		// drowning starttime is set at onchange above

		if (drowningStartTime == 0) drowningStartTime = Time.time;

		// With timeBetweenDamageTicks = 2 the first hit lands 12 s after drowning starts and then
		// every 2 s, because the start time is moved to now minus 10.
		if (Time.time - drowningStartTime - 10 >= timeBetweenDamageTicks) {
			// damage. we start being hurt 10 seconds after starting drowning
			foreach (var info in SessionInfo.instance.playerInfos) PlayDrownSound_Client(info.conn);
			drowningStartTime = Time.time - 10;
			health.TakeHit(10);
		}
	}

	public bool TryGetOxygenFromSlot(string requiredTag) {
		var eqIx = inv.EquipSlotIx(requiredTag);
		if (eqIx == -1) return false;
		var container = inv.equipment?[eqIx]?.container;
		var item = container?[0];
		if ((item?.durability ?? 0) <= 0) return false;

		// Drains 1/60 of full durability per second of fixed time, so a full tank (1.0) lasts 60
		// s.
		item.durability = Mathf.Clamp01(item.durability - Time.fixedDeltaTime / 60);// 1 minute of oxygen.
		lastTank = item;// save which tank we used
		// Only slot 0 of the suit container holds the tank, so only that slot is marked dirty.
		ContainerManager.SERVER_MarkDirty(inv.equipment[eqIx].containerId, 0);
		return true;
	}
	[TargetRpc]
	void PlayDrownSound_Client(NetworkConnection conn) {
		audioSource.pitch = UnityEngine.Random.Range(.8f, 1.1f);
		audioSource.PlayOneShot(clipDrown);
	}
}
