/*
 * Drives a laser-pointer ping for each player. While the owner holds the ping input, and no seat
 * or higher-priority look controller is active, a raycast along the look ray picks a point that is
 * written into a synced transform proxy, and the pinging state goes to the server. In the late
 * step every instance draws the pointer, beam and dot from that proxy and the hand sync. Other
 * players' dots are tested against the local player's eye area to drive a red blind overlay and a
 * hand-shield pose.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using FishNet.Object.Prediction;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet;
using FishNet.Object;

public class PController_Ping : PController {
	public static PController_Ping me;
	public readonly SyncVar<bool> isPinging = new SyncVar<bool>();
	/// <summary>
	/// The owner reads its local flag so its laser reacts in the same frame instead of waiting for
	/// isPinging to come back from the server.
	/// </summary>
	private bool IsPinging
		=> mgr.NotNetOrIsOwner ? ownerIsPinging : isPinging.Value;
	public readonly SyncVar<NetTransformProxy> proxy = new SyncVar<NetTransformProxy>();
	/// <summary>
	/// RaycastNonAlloc fills at most these 100 slots and drops any further hits.
	/// </summary>
	RaycastHit[] raycastHits = new RaycastHit[100];
	/// <summary>
	/// Stays in 0..1, falling 0.2 per second while lasered and rising otherwise; half a second of
	/// laser takes it from 1 to 0.9.
	/// </summary>
	float blindDecay = 1;
	bool eyesLaseredThisFrame;
	public GameObject laserPointer;
	bool isLaserPointerActive;
	public GameObject laserDot;
	Renderer laserDotRenderer;
	public GameObject laserBody;
	Renderer laserBodyRenderer;
	Renderer glareRenderer;
	TwoLayerParticleSystem laserDotParticles;
	bool isLaserDotActive;
	public Transform eyeArea;
	InputAction pingAction;

	[ServerRpc]
	void SetIsPinging(bool p) => isPinging.Value = p;

	public override void ServerInit() {
		proxy.Value = NetTransformProxy.ServerCreate(this);
	}

	public override void OnOwnershipServer(NetworkConnection prevOwner) {
		proxy.Value?.GiveOwnership(Owner);
	}

	public override void OnOwnershipClient(NetworkConnection prevOwner) {
		if (IsOwner) me = this;
		else if (me == this) me = null;
	}

	public override void ServerDestroy() {
		if (proxy.Value != null) {
			proxy.Value.ServerDestroy();
			proxy.Value = null;
		}
	}

	void OnEnable() {
		pingAction = InputSystem.actions.FindAction("Ping");
		glareRenderer = laserPointer.transform.GetChild(0).GetComponent<Renderer>();
		laserDotRenderer = laserDot.GetComponent<Renderer>();
		laserDotParticles = laserDot.GetComponent<TwoLayerParticleSystem>();
		laserBodyRenderer = laserBody.GetComponent<Renderer>();

		glareRenderer.enabled = false;
		laserDotRenderer.enabled = false;
		laserDotParticles.emitting = false;
		laserBodyRenderer.enabled = false;
		laserPointer.SetActive(false);
	}
	public override bool ShouldRun() => true;

	/// <summary>
	/// Cached by the owner in Perform; CheckEyeLaser, called on the instance held in me, uses it to
	/// map other players' dots into eye-local space.
	/// </summary>
	Matrix4x4 eyeAreaMatrix;
	bool ownerIsPinging;
	public override void Perform() {
		if (!mgr.NotNetOrIsOwner) return;

		eyeAreaMatrix = eyeArea.transform.worldToLocalMatrix;

		bool canPing = false;
		// Pinging needs the active look controller's priority to be below this controller's
		// priority.
		if (mgr.activeLookInputController != null && mgr.activeLookInputController.priority < priority && !Seat.anyActiveSeats && pingAction.IsPressed()) {
			canPing = true;
			var ray = mgr.LookRay();
			int hitCount = Physics.RaycastNonAlloc(ray, raycastHits, 50f, Stuff.HandInteractLayerMask, QueryTriggerInteraction.Ignore);
			// Starts at the 50-unit cast length, so if no hit is accepted the point lands 50 units
			// along the ray.
			float hitDist = 50;
			for (int i = 0; i < hitCount; i++) {
				var hit = raycastHits[i];
				if (hit.distance < hitDist &&
						hit.collider.gameObject != mgr.physicsProxy.gameObject &&
						hit.collider != mgr.headTriggerCollider)
				{
					// Triggers are ignored unless they belong to a player, so other players'
					// triggers can still stop the ray; TransparentToPing objects let it pass.
					if (hit.collider.isTrigger && hit.collider.GetComponentInParent<PControllerManager>() == null) continue;
					var tp = hit.collider.gameObject.GetComponent<TransparentToPing>();
					if (tp != null) continue;
					hitDist = hit.distance;
				}
			}
			Vector3 hitPoint = ray.origin + ray.direction * hitDist;
			var subId = SubBehaviour.SubAt(hitPoint);
			// If the point is not inside a sub, sub stays null and the point is set without a sub.
			SubBehaviour.idToSub.TryGetValue(subId, out var sub);
			proxy.Value.Set(sub, hitPoint);
		}
		// The RPC is sent only when the state changes, not every frame.
		if (canPing != ownerIsPinging) {
			ownerIsPinging = canPing;
			SetIsPinging(ownerIsPinging);
		}

	}

	bool CheckEyeLaser(Vector3 wp) {
		Vector3 lp = eyeAreaMatrix.MultiplyPoint(wp);
		// The eye area is a box: a point hits when every local coordinate is within ±1, so (0.5,
		// -0.9, 0.2) hits and (1.2, 0, 0) misses.
		if (Mathf.Max(Mathf.Abs(lp.x), Mathf.Max(Mathf.Abs(lp.y), Mathf.Abs(lp.z))) < 1.0f) {
			eyesLaseredThisFrame = true;
			return true;
		}
		return false;
	}

	public override void LatePerform() {
		// laser blind stuff

		if (!LaserBlinder.instance) return;

		if (mgr.NotNetOrIsController) {// local player only
			blindDecay = Mathf.Clamp01(blindDecay + 0.2f * Time.deltaTime * (eyesLaseredThisFrame ? -1 : 1));
			if (eyesLaseredThisFrame)
				LaserBlinder.instance.img.color = new Color(1, 0, 0, Mathf.Clamp(blindDecay, 0.05f, 0.5f));
			LaserBlinder.instance.img.enabled = eyesLaseredThisFrame;

			glareRenderer.enabled = false;
		}

		// Each cached flag lets the renderers and SetActive be toggled only on a change.
		if (isLaserDotActive != IsPinging) {
			isLaserDotActive = IsPinging;
			
			laserDotRenderer.enabled = IsPinging;
			laserDotParticles.emitting = IsPinging;
			laserBodyRenderer.enabled = IsPinging;
		}

		if (IsPinging != isLaserPointerActive) {
			isLaserPointerActive = IsPinging;
			laserPointer.SetActive(IsPinging);
		}

		if (IsPinging) {
			if (mgr.NotNetOrIsController) {
				// If the right hand has no destination, the controlling player moves it to a point
				// 1 up, 0.45 right and 0.3 forward and puts the pointer there.
				if (!mgr.handSync.rhDestWP.HasValue) {
					var wp = transform.position + Vector3.up + transform.right * .45f + transform.forward * .3f;
					mgr.handSync.MoveRightHandTo(wp);
					laserPointer.transform.position = wp;
				} else {
					laserPointer.transform.position = mgr.handSync.rhDestWP.Value;
				}
			} else {
				laserPointer.transform.position = mgr.handSync.rhProxy.Value.WorldPos;
			}
			laserDot.transform.position = proxy.Value.WorldPos;
			laserPointer.transform.LookAt(laserDot.transform);
			// The beam sits at the midpoint and is stretched along its local z by the
			// pointer-to-dot distance, with a 0.01 cross-section.
			laserBody.transform.position = laserPointer.transform.position * .5f + laserDot.transform.position * .5f;
			laserBody.transform.LookAt(laserDot.transform);
			float dist = (laserDot.transform.position - laserPointer.transform.position).magnitude;
			laserBody.transform.localScale = new Vector3(.01f, .01f, dist);

			if (!mgr.NotNetOrIsOwner) {
				// another player's laser: check it against the local player's eyes
				glareRenderer.enabled = me?.CheckEyeLaser(laserDot.transform.position) ?? false;
			} else {
				glareRenderer.enabled = false;
			}
		}

		// The shield pose is used only while blindDecay is above 0.05 and the right hand has no
		// other destination.
		if (mgr.NotNetOrIsController && eyesLaseredThisFrame && blindDecay > 0.05f && !mgr.handSync.rhDestWP.HasValue) {
			// shield the eyes with the right hand
			var shieldWp = transform.position + Vector3.up + transform.forward * .45f;
			mgr.handSync.MoveRightHandTo(shieldWp);
		}
		// Other players set this flag on me from their LatePerform; if one of them runs after me,
		// its hit is read in the next frame.
		eyesLaseredThisFrame = false;
	}
}
