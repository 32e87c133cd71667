/*
 * Carries a networked object's pose both in world space and relative to a SubBehaviour,
 * replicating each through its own spawned dummy NetworkTransform. The server creates the proxy
 * and its dummies with the caller's owner and assigns an id that peers map back to the proxy. The
 * owner calls Set to write both poses and report its current sub. Readers use StableSub to choose
 * which dummy to read, with a short delay after a sub change.
 */
using System.Collections.Generic;
using UnityEngine;
using FishNet;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Serializing.Helping;
using FishNet.Component.Transforming;

public class NetTransformProxy : NetworkBehaviour {
	/// <summary>
	/// Server-side counter; each Init takes the next id, starting at 1.
	/// </summary>
	static int nextID = 1;
	/// <summary>
	/// Filled from the id OnChange handler, so TryGet resolves ids on clients as well as the
	/// server.
	/// </summary>
	static Dictionary<int, NetTransformProxy> idToProxy = new Dictionary<int, NetTransformProxy>();
	
	public GameObject dummyPrefab;
	
	SubBehaviour ownerLastSub;
	/// <summary>
	/// Owner-local copies of the sub, read by StableSub on the owner instead of the synced values.
	/// </summary>
	SubBehaviour ownerSub;
	
	public readonly SyncVar<int> id = new SyncVar<int>();
	public readonly SyncVar<NetworkTransform> wpDummy = new SyncVar<NetworkTransform>();
	public readonly SyncVar<NetworkTransform> lpDummy = new SyncVar<NetworkTransform>();
	
	public readonly SyncVar<SubBehaviour> sub = new SyncVar<SubBehaviour>();
	public readonly SyncVar<SubBehaviour> lastSub = new SyncVar<SubBehaviour>();
	
	void OnEnable() {
		id.OnChange += (prevId, newId, asServer) => {
			idToProxy[newId] = this;
			
			wpDummy.Value.gameObject.name = $"WPDummy {newId}";
			lpDummy.Value.gameObject.name = $"LPDummy {newId}";
			gameObject.name = $"Net Transform Proxy {newId}";
		};
		
		sub.OnChange += (prevSub, newSub, asServer) => {
			// A sub change restarts a three-tick window during which StableSub reports the earlier
			// state.
			ticksUntilStable = 3;
		};
	}
	
	void OnDestroy() {
		// A destroyed proxy leaves the map, unless its id already names another one.
		if (idToProxy.TryGetValue(id.Value, out var proxy) && proxy == this) idToProxy.Remove(id.Value);
	}
	
	public static bool TryGet(int id, out NetTransformProxy proxy) {
		return idToProxy.TryGetValue(id, out proxy);
	}
	
	public override void OnOwnershipServer(NetworkConnection prevOwner) {
		if (wpDummy.Value != null) wpDummy.Value.GiveOwnership(Owner);
		if (lpDummy.Value != null) lpDummy.Value.GiveOwnership(Owner);
	}
	
	public void ServerDestroy() {
		if (wpDummy.Value != null) {
			Despawn(wpDummy.Value, DespawnType.Destroy);
			wpDummy.Value = null;
		}
		
		if (lpDummy.Value != null) {
			Despawn(lpDummy.Value, DespawnType.Destroy);
			lpDummy.Value = null;
		}

		Despawn(this, DespawnType.Destroy);
	}
	
	void Init(NetworkBehaviour caller) {
		wpDummy.Value = Instantiate(dummyPrefab).GetComponent<NetworkTransform>();
		// Dummies are spawned with the caller's owner so that owner can move them; the id is set
		// last because its change handler renames both dummies.
		caller.Spawn(wpDummy.Value.gameObject, caller.Owner);
		
		lpDummy.Value = Instantiate(dummyPrefab).GetComponent<NetworkTransform>();
		caller.Spawn(lpDummy.Value.gameObject, caller.Owner);
		
		id.Value = nextID++;
	}
	
	public static NetTransformProxy ServerCreate(NetworkBehaviour caller) {
		var proxyObject = Instantiate(Stuff.NetworkTransformProxyPrefabForReal);
		
		var proxy = proxyObject.GetComponent<NetTransformProxy>();
		proxy.Init(caller);
		
		caller.Spawn(proxyObject, caller.Owner);
		return proxy;
	}
	
	[ServerRpc]
	void SetSubRPC(SubBehaviour sub) {
		SetSubServer(sub);
	}
	
	void SetSubServer(SubBehaviour sub) {
		this.sub.Value = sub;
		
		if (sub != null) {
			lastSub.Value = sub;
		}
	}
	
	public void Set(SubBehaviour sub, Vector3 wp) {
		Set(sub, wp, Quaternion.identity);
	}
	
	public void Set(SubBehaviour sub, Vector3 wp, Quaternion rot) {
		// The server writes the synced sub directly; other callers send it through the server RPC.
		if (IsServerInitialized) {
			SetSubServer(sub);
		} else {
			SetSubRPC(sub);
		}
		
		ownerSub = sub;
		if (sub != null) {
			ownerLastSub = sub;
		}
		
		var pos = wpDummy.Value.transform.position;
		wpDummy.Value.transform.position = wp;
		wpDummy.Value.transform.rotation = rot;
		
		// Jumps over 6 units teleport the NetworkTransform instead of interpolating: moving from
		// (0,0,0) to (10,0,0) is 10, so it teleports.
		if ((wp - pos).magnitude > 6) {
			wpDummy.Value.Teleport();
		}
		
		// Outside a sub, the local pose stays relative to the last sub, so it remains usable
		// during the stable-delay window.
		var frameSub = sub != null ? sub : ownerLastSub;
		if (frameSub != null) {
			pos = lpDummy.Value.transform.position;
			// lpDummy's transform holds the sub-local position and rotation, not a world pose;
			// WorldPos and WorldRot undo this conversion.
			lpDummy.Value.transform.position = frameSub.transform.worldToLocalMatrix.MultiplyPoint(wp);
			lpDummy.Value.transform.rotation = Quaternion.Inverse(frameSub.transform.rotation) * rot;
			
			if ((lpDummy.Value.transform.position - pos).magnitude > 6) {
				lpDummy.Value.Teleport();
			}
		}
	}
	
	int ticksUntilStable;
	
	void FixedUpdate() {
		ticksUntilStable = Mathf.Max(0, ticksUntilStable - 1);
	}
	
	public SubBehaviour StableSub {
		get {
			var stableSub = IsOwner ? ownerSub : sub.Value;
			
			if (ticksUntilStable > 0) {
				// Within the window the earlier state is reported: entering a sub still reads as
				// none, leaving still reads as the last sub, and switching between two subs reads
				// as none.
				stableSub = stableSub == null ? (IsOwner ? ownerLastSub : lastSub.Value) : null;
			}
			
			return stableSub;
		}
	}
	
	public bool StableInSub {
		get {
			return StableSub != null;
		}
	}
	
	public Vector3 WorldPos
	{
		get {
			var sub = StableSub;
			if (sub != null) {
				return sub.transform.localToWorldMatrix.MultiplyPoint(lpDummy.Value.transform.position);
			} else {
				return wpDummy.Value.transform.position;
			}
		}
	}
	
	public Quaternion WorldRot
	{
		get {
			var sub = StableSub;
			if (sub != null) {
				return sub.transform.rotation * lpDummy.Value.transform.rotation;
			} else {
				return wpDummy.Value.transform.rotation;
			}
		}
	}
	
	public Vector3 LocalOrWorldPos
	{
		get {
			if (StableInSub) {
				// Returns the raw sub-local values while in a sub, otherwise the world values.
				return lpDummy.Value.transform.position;
			} else {
				return wpDummy.Value.transform.position;
			}
		}
	}
	
	public Quaternion LocalOrWorldRot
	{
		get {
			if (StableInSub) {
				return lpDummy.Value.transform.rotation;
			} else {
				return wpDummy.Value.transform.rotation;
			}
		}
	}
}
