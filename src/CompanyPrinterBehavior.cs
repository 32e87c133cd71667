/*
 * Drives a networked printer that reveals a spawned object over a timed print and reacts to nearby
 * players. The controlling peer decides who counts as nearby, which player the head watches, when
 * to wave and when to play idle animations, and it publishes these choices through sync vars.
 * Every peer reads those sync vars in LateUpdate to play the print phases, pin and reveal the
 * printed object and turn the head. A print starts with StartPrintServer and SetPrintObjectServer
 * and then runs on elapsed time until phase 2, when the controller clears printRunning and
 * printObject.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

public class CompanyPrinterBehavior : NetworkBehaviour
{
	public readonly SyncVar<bool> playerNearby = new SyncVar<bool>();

	public Transform detectionArea;

	private Animator animator;

	public AudioSource audioSourcePrint;

	public AudioSource audioSourceClips;

	public AudioSource audioSourceBuzzing;

	public Transform headTransform;

	private float lastIdleAnimTime;

	/// <summary>
	/// Starts at 2, a value Random.Range(0, 2) never returns, so the first idle pick is never
	/// bumped.
	/// </summary>
	private int lastIdleAnim = 2;

	public Transform printSpot;

	public CarbonBlobEmitter emitterL;

	public CarbonBlobEmitter emitterR;

	private bool lastLookPosOverriden;

	public readonly SyncVar<int> lookAtPlayerId = new SyncVar<int>();

	/// <summary>
	/// Filled by the UpdatePlayerInTank server call. Duplicates are kept, Remove drops one entry
	/// per call, and the controller prunes inactive connections each FixedUpdate.
	/// </summary>
	public List<NetworkConnection> playersInTheTank = new List<NetworkConnection>();

	public readonly SyncVar<NetworkObject> printObject = new SyncVar<NetworkObject>();

	/// <summary>
	/// Starts far in the past so the five-second gap never holds back the first wave.
	/// </summary>
	private float lastWaveTime = -9999f;

	private int localLookAtPlayerId;

	private float lastLookChange;

	public readonly SyncVar<bool> printRunning = new SyncVar<bool>();

	/// <summary>
	/// Set by StartPrintServer on the server and by the printRunning change handler elsewhere; the
	/// large negative start keeps printTime large before any print.
	/// </summary>
	private float localPrintStartTime = -1000f;

	/// <summary>
	/// The last print phase this peer acted on, where -1 means idle; LateUpdate fires the triggers
	/// for every phase between it and the new phase.
	/// </summary>
	private int localPrintState = -1;

	private Vector3 lastLookAtDir;

	public Renderer readyLightRenderer;

	public Light readyLight;

	private SyncVar<bool>.OnChanged playerNearbyChanged, printRunningChanged;

	private SyncVar<NetworkObject>.OnChanged printObjectChanged;

	private SyncVar<int>.OnChanged lookAtPlayerIdChanged;

	private void OnEnable()
	{
		animator = GetComponentInChildren<Animator>();
		playerNearby.OnChange += playerNearbyChanged = delegate(bool pval, bool nval, bool asServer)
		{
			if (!asServer)
			{
				animator.SetBool("_PlayerNearby", nval);
			}
		};
		// Gives this renderer its own copy of the material, so later changes to it leave other
		// renderers that share the original untouched.
		readyLightRenderer.material = Object.Instantiate(readyLightRenderer.material);
		lastIdleAnimTime = Time.time;
		printRunning.OnChange += printRunningChanged = delegate(bool pval, bool nval, bool asServer)
		{
			if (!IsController)
			{
				// The controller sets its own start time in StartPrintServer. Other peers use the
				// moment the change arrives, or push the start far into the past when the print
				// stops, which makes reveal 1.
				localPrintStartTime = nval ? Time.time : -9999f;
			}
		};
		printObject.OnChange += printObjectChanged = delegate(NetworkObject pval, NetworkObject nval, bool asServer)
		{
			// Once the printed object is replaced or cleared, LateUpdate stops updating it, so its
			// cutoff is switched off here to leave it fully visible.
			if (pval)
			{
				foreach (Material material in pval.gameObject.GetClonedChildMaterials())
				{
					material.SetInt("_PrintYCutoffSet", 0);
					material.SetFloat("_PrintYCutoff", 1000000000f);
				}
			}
		};
		lookAtPlayerId.OnChange += lookAtPlayerIdChanged = delegate(int pval, int nval, bool asServer)
		{
			if (!asServer && nval == -1)
			{
				animator.ResetTrigger("Wave");
			}
		};
	}

	private void OnDisable()
	{
		playerNearby.OnChange -= playerNearbyChanged;
		printRunning.OnChange -= printRunningChanged;
		printObject.OnChange -= printObjectChanged;
		lookAtPlayerId.OnChange -= lookAtPlayerIdChanged;
	}

	/// <summary>
	/// Uses the same Idle test as NoAnimPlaying; PrinterStagingCamera uses it to decide whether to
	/// offer the Spawn prompt.
	/// </summary>
	public bool Ready => animator.GetCurrentAnimatorStateInfo(0).IsName("Idle");

	private void FixedUpdate()
	{
		// Fades the buzz in at 0.25 per second when a player is nearby and out at twice that rate,
		// between silence and half volume; it runs on every peer, not just the controller.
		audioSourceBuzzing.volume = Mathf.Clamp(audioSourceBuzzing.volume + Time.deltaTime * 0.25f * (playerNearby.Value ? 1 : -2), 0f, 0.5f);
		if (!IsController)
		{
			return;
		}
		// Walks backwards so that RemoveAt does not shift entries that are still to be checked.
		for (int i = playersInTheTank.Count - 1; i >= 0; i--)
		{
			if (!playersInTheTank[i].IsActive)
			{
				playersInTheTank.RemoveAt(i);
			}
		}
		// A reported tank occupant counts as nearby even when no body is inside the detection box.
		bool anyPlayerNearby = playersInTheTank.Count > 0;
		bool watchedPlayerLooking = false;
		// A body more than 100 units away is never chosen as closest, even when it is inside the
		// box.
		float closestDistance = 100f;
		int closestPlayerId = -1;
		foreach (PControllerManager body in PControllerManager.ALL_PLAYER_BODIES)
		{
			if (body.Owner == null)
			{
				continue;
			}
			Vector3 localPos = detectionArea.worldToLocalMatrix.MultiplyPoint(body.transform.position);
			// A body is inside when its position in detectionArea's local space lies within ±0.5
			// on all three axes, that is, inside the transform's unit cube.
			if (!(Mathf.Abs(localPos.x) > 0.5f) && !(Mathf.Abs(localPos.y) > 0.5f) && !(Mathf.Abs(localPos.z) > 0.5f))
			{
				anyPlayerNearby = true;
				float distance = (body.transform.position - transform.position).magnitude;
				if (distance < closestDistance)
				{
					closestDistance = distance;
					closestPlayerId = body.OwnerId;
				}
				// The watched player counts as looking back when their view direction is within
				// about 11 degrees of the line from their head to the printer head (dot above
				// 0.98).
				if (body.OwnerId == localLookAtPlayerId && body.TryGetComponent<PController_PlayerHeadTiltSync>(out var headTilt) && Vector3.Dot((headTransform.position - headTilt.HeadPosWorld).normalized, headTilt.LookDirectionWorld) > 0.98)
				{
					watchedPlayerLooking = true;
				}
			}
		}
		// The checks run in order. First, wave when the target looked back within 3 s of being
		// picked, at most every 5 s and only from Idle. Otherwise, drop the target after 5 s.
		// Otherwise, after 15 s with no target, pick the closest body. For example, a target
		// picked at t=10 is dropped at t=15, and a new one can be picked after t=30.
		if (localLookAtPlayerId >= 0 && Time.time - lastLookChange < 3f && watchedPlayerLooking && Time.time - lastWaveTime > 5f && NoAnimPlaying)
		{
			lastWaveTime = Time.time;
			TriggerAnim("Wave");
		}
		else if (localLookAtPlayerId >= 0 && Time.time - lastLookChange > 5f)
		{
			lookAtPlayerId.Value = localLookAtPlayerId = -1;
			lastLookChange = Time.time;
		}
		else if (localLookAtPlayerId == -1 && closestPlayerId >= 0 && Time.time - lastLookChange > 15f)
		{
			lookAtPlayerId.Value = localLookAtPlayerId = closestPlayerId;
			lastLookChange = Time.time;
		}
		if (anyPlayerNearby != playerNearby.Value)
		{
			playerNearby.Value = anyPlayerNearby;
		}
		if (!printRunning.Value && Time.time - lastIdleAnimTime > 30f)
		{
			lastIdleAnimTime = Time.time;
			// The int overload returns 0 or 1, and a repeat of the last pick is bumped by one.
			// Picks therefore span 0 to 2 and never repeat back to back; for example, last 1 and
			// roll 1 gives 2, which triggers Idle_3.
			int idleAnim = Random.Range(0, 2);
			if (idleAnim == lastIdleAnim)
			{
				idleAnim++;
			}
			lastIdleAnim = idleAnim;
			TriggerAnim($"Idle_{idleAnim + 1}");
		}
	}

	private void LateUpdate()
	{
		// Elapsed print time on this peer; the debug setting speeds up both this clock and the
		// animator by ten.
		float printTime = Time.time - localPrintStartTime;
		if (SettingsManager.Get("debug_fastspawn", "false") == "true")
		{
			printTime *= 10f;
			animator.speed = 10f;
		}
		// The phase is -1 with no print, 0 for the first 3 s, 1 until 5 s and 2 after that; for
		// example, printTime 4 gives phase 1.
		int printPhase = !printRunning.Value ? -1 : printTime < 3f ? 0 : printTime < 5f ? 1 : 2;
		// Reveal reaches 1 at 3.5 s. At printTime 1.75 it is 0.5, which puts the cutoff 0.875
		// above printSpot.
		float reveal = Mathf.Clamp01(printTime / 3.5f);
		if (printObject.Value != null)
		{
			printObject.Value.transform.position = printSpot.transform.position;
			foreach (Material material in printObject.Value.gameObject.GetClonedChildMaterials())
			{
				// Once the object is fully revealed, the cutoff is switched off and set very high
				// so the whole object draws.
				if (reveal == 1f)
				{
					material.SetInt("_PrintYCutoffSet", 0);
					material.SetFloat("_PrintYCutoff", 1000000000f);
				}
				else
				{
					material.SetInt("_PrintYCutoffSet", 1);
					material.SetFloat("_PrintYCutoff", printSpot.transform.position.y + 1.75f * reveal);
				}
			}
		}
		emitterL.emitting = printPhase == 0;
		emitterR.emitting = printPhase == 0;
		if (printPhase != localPrintState)
		{
			// Steps through each skipped phase, so a frame that jumps from -1 straight to 2 still
			// fires PrintPerform and PrintEnd first.
			for (int phase = localPrintState + 1; phase <= printPhase; phase++)
			{
				if (phase == 0)
				{
					animator.SetTrigger("PrintPerform");
					audioSourcePrint.Play();
				}
				if (phase == 1)
				{
					animator.SetTrigger("PrintEnd");
					// Jumps the print sound to its last second for the ending.
					audioSourcePrint.time = audioSourcePrint.clip.length - 1f;
				}
				// Only the controller ends the print; other peers fall back to -1 once
				// printRunning turns false.
				if (phase == 2 && IsController)
				{
					PrintFinished();
					localPrintState = -1;
				}
			}
			localPrintState = printPhase;
		}
		animator.SetBool("_PlayerNearby", playerNearby.Value);
		if (localLookAtPlayerId != lookAtPlayerId.Value)
		{
			localLookAtPlayerId = lookAtPlayerId.Value;
			lastLookChange = Time.time;
		}
		// The head counts as turned away when its forward is more than about 4 degrees off the
		// body's forward. Each switch restarts the blend timer and stores the current head
		// direction.
		bool headTurnedAway = Vector3.Dot(headTransform.forward, transform.forward) < 0.9975f;
		if (headTurnedAway != lastLookPosOverriden)
		{
			lastLookPosOverriden = headTurnedAway;
			lastLookChange = Time.time;
			lastLookAtDir = headTransform.forward;
		}
		// Rises from 0 to 1 over half a second after the last look change.
		float lookBlend = Mathf.Clamp01(2f * (Time.time - lastLookChange));
		if (!headTurnedAway && !printRunning.Value && lookAtPlayerId.Value >= 0 && PControllerManager.TryGet(lookAtPlayerId.Value, out var mgr))
		{
			// Aims one unit above the target body's origin.
			lastLookAtDir = (Vector3.up + mgr.transform.position - headTransform.position).normalized;
			headTransform.rotation = Quaternion.Lerp(headTransform.rotation, Quaternion.LookRotation(lastLookAtDir), lookBlend);
		}
		else if (lookBlend < 1f && lastLookAtDir != Vector3.zero)
		{
			// Otherwise eases from the stored direction back to the animated rotation over the
			// same half second.
			headTransform.rotation = Quaternion.Lerp(Quaternion.LookRotation(lastLookAtDir), headTransform.rotation, lookBlend);
		}
	}

	public bool NoAnimPlaying => animator.GetCurrentAnimatorStateInfo(0).IsName("Idle");

	/// <summary>
	/// Called from the controller's FixedUpdate and run on observers, so clients play the trigger.
	/// </summary>
	[ObserversRpc]
	private void TriggerAnim(string trigger)
	{
		animator.SetTrigger(trigger);
	}

	/// <summary>
	/// Refuses while a print runs or while the animator is not in Idle. On success the print clock
	/// starts now, and LateUpdate drives the phases from there.
	/// </summary>
	public bool StartPrintServer()
	{
		if (printRunning.Value)
		{
			return false;
		}
		if (!NoAnimPlaying)
		{
			return false;
		}
		printRunning.Value = true;
		localPrintStartTime = Time.time;
		return true;
	}

	/// <summary>
	/// Any client may call this; FishNet fills conn with the calling connection.
	/// </summary>
	[ServerRpc(RequireOwnership = false)]
	public void UpdatePlayerInTank(bool inTank, NetworkConnection conn = null)
	{
		if (inTank)
		{
			playersInTheTank.Add(conn);
		}
		else
		{
			playersInTheTank.Remove(conn);
		}
	}

	public void SetPrintObjectServer(NetworkObject nob)
	{
		printObject.Value = nob;
	}

	/// <summary>
	/// Clearing printObject runs its change handler, which leaves the old object fully visible.
	/// </summary>
	private void PrintFinished()
	{
		printRunning.Value = false;
		printObject.Value = null;
	}
}
