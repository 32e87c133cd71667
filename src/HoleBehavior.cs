/*
 * Places and tracks one networked hole in a sub's hull. The server fills the sync vars through
 * InitHoleServerPreSpawn and then InitHoleServer, which opens a water flow between the two grid
 * segments on either side of the holed tile. Each client's Update registers the hole in
 * SubHoleableTextureUpdater's per-sub list and keeps it placed on the moving sub. Repair progress
 * builds up through TickRepair, which undoes the flow and destroys the hole when it reaches 1.
 */
using FishNet;
using FishNet.Component.Spawning;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Managing.Statistic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using UnityEngine;

public class HoleBehavior : NetworkBehaviour
{
	public readonly SyncVar<int> subId = new SyncVar<int>();
	
	public readonly SyncVar<Vector3> subLocalPos = new SyncVar<Vector3>();
	public readonly SyncVar<Vector3> size = new SyncVar<Vector3>();
	public readonly SyncList<RenderedSubTile.SubIndex> affectedIndices = new SyncList<RenderedSubTile.SubIndex>();
	public readonly SyncVar<float> repairProgress = new SyncVar<float>();
	
	/// <summary>
	/// The tile piece this hole was made in; Update uses it for rotation and InitHoleServer uses it
	/// for the segments.
	/// </summary>
	public readonly SyncVar<Holeable> nearestHoleable = new SyncVar<Holeable>();
	public readonly SyncVar<Vector3Int> bbl = new SyncVar<Vector3Int>();

	public List<Holeable> serverHoleables = new();
    public static readonly int FLOW_RATE = 8;

    public bool isRound;

	private bool initialized;
	/// <summary>
	/// Copied from subId every frame so OnDisable can still find this hole's list.
	/// </summary>
	public int lastSubId;

	public Vector3Int debug_Bbl;

	private void OnEnable()
	{
		// Cleared so a re-enabled hole registers itself again on its next Update.
		initialized = false;
		
		// Instanced so each hole's _RepairProgress doesn't change other holes that share the
		// material.
		weldHint.material = Instantiate(weldHint.material);
	}
	
	private void OnDisable()
	{
		// GetHoles also flags the sub as changed, so the hole texture is rebuilt without this
		// hole.
		var holes = SubHoleableTextureUpdater.GetHoles(lastSubId);
		holes?.Remove(this);
		initialized = false;
	}

	private void Update()
	{
		lastSubId = subId.Value;
		// Nothing happens until the sub with this id is known locally.
		if (!SubBehaviour.idToSub.TryGetValue(subId.Value, out var sub)) return;

		if (!initialized)
		{
			initialized = true;

			// Runs once per enable; the GetHoles call also makes the texture updater redraw this
			// sub.
			var holes = SubHoleableTextureUpdater.GetHoles(subId.Value);
			holes.Add(this);
		}

		// Converted from sub space each frame so the hole follows the sub as it moves.
		transform.position = sub.transform.localToWorldMatrix.MultiplyPoint(subLocalPos.Value);
		var hole = nearestHoleable.Value;
		// Floor holes get an extra 90 degree turn about X so they lie flat.
		transform.rotation = hole.transform.rotation * (hole.isFloor ? Quaternion.Euler(90, 0, 0) : Quaternion.identity);

		// Hidden when there is no local sprayer controller.
		weldHint.enabled = PController_Sprayers.me?.ShowWeldingHints ?? false;

		weldHint.material.SetFloat("_RepairProgress", repairProgress.Value);
		debug_Bbl = bbl.Value;
	}

	public Renderer weldHint;

	public void InitHoleServerPreSpawn(Vector3 worldPos, SubBehaviour sub, Holeable holeable) {
		subId.Value = sub.id.Value;
		subLocalPos.Value = sub.transform.worldToLocalMatrix.MultiplyPoint(worldPos);
		var com = subLocalPos.Value + sub.centerOfMass.Value; // local pos -> com pos

		var bll = sub.waterGrid.GetMinMax().Item1; // com pos -> bll pos
		var p = com - bll;

		// Eighth-cell index from the grid minimum, matching the texture's FLOW_RATE texels per
		// cell; for example, p.x = 1.3 gives floor(10.4) = 10.
		bbl.Value = new(
			Mathf.FloorToInt(p.x * 8),
			Mathf.FloorToInt(p.y * 8),
			Mathf.FloorToInt(p.z * 8));

		size.Value = new Vector3(0.75f, 0.35f, 0.75f);
		nearestHoleable.Value = holeable;
	}

	/// <summary>
	/// The segment pair passed to AdjustHole, kept so TickRepair can reverse the same flow; null
	/// means no flow is open.
	/// </summary>
	private Vector2Int? holeSegs;
	public void InitHoleServer() {
        // Returns without changing the grid if the sub, the holeable or its segments can't be
        // resolved.
        if (!SubBehaviour.idToSub.TryGetValue(subId.Value, out var sub)) return;
		if (this.nearestHoleable.Value == null) return;
		this.nearestHoleable.Value.EnsureSegments();
		if (this.nearestHoleable.Value.holeSegments == null) return;
		this.holeSegs = this.nearestHoleable.Value.holeSegments.Value;
		sub.waterGrid.AdjustHole(this.holeSegs.Value.x, this.holeSegs.Value.y, FLOW_RATE);
	}

	/// <summary>
	/// Any client may call this; the clamp keeps progress in 0..1, so 0.9 plus 0.2 lands on 1 and
	/// finishes the repair.
	/// </summary>
	[ServerRpc(RequireOwnership = false)]
	public void TickRepair(float progress)
	{
		repairProgress.Value = Mathf.Clamp01(repairProgress.Value + progress);

		if (repairProgress.Value >= 1)
		{
			foreach(var serverHoleable in this.serverHoleables)
			{
				serverHoleable.holes.Remove(this);
			}

            if (this.holeSegs != null && SubBehaviour.idToSub.TryGetValue(subId.Value, out var sub))
            {
                // Clearing holeSegs keeps the negative adjustment from being applied twice.
                sub.waterGrid.AdjustHole(this.holeSegs.Value.x, this.holeSegs.Value.y, -FLOW_RATE);
				this.holeSegs = null;
            }

            Destroy(gameObject);
		}
	}
}
