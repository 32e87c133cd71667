/*
 * Networked door that opens and closes by phasing out its renderers and turning its collider into
 * a trigger. It also opens water-flow holes between the cells on either side. Interact sets a
 * local prediction and asks the server to set the synced isOpen. The change callback restarts the
 * animation only when the synced value differs from the prediction, then clears the prediction.
 * Update drives the phase-out shader, hides renderers when fully open, and, on the controller,
 * adjusts the water grid holes once the animation crosses halfway.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Delegating;
using FishNet.Object.Synchronizing;
using FishNet.Object.Synchronizing.Internal;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

public class DoorInteractable : NetInteractable
{
	public readonly SyncVar<bool> isOpen = new SyncVar<bool>();

	private AudioSource source;

	/// <summary>
	/// Locally predicted state, used by IsOpen until the synced value arrives; null means follow
	/// isOpen.
	/// </summary>
	private bool? openLocal;

	public float animationDuration = 4f;

	private float changeTime;

	private List<Renderer> childRenderers = new List<Renderer>();

	private RenderedSubTile renderedSubTile;

	private bool wasWalledOff;

	private Vector3 originalLocalPos;

	private Vector2Int? segmentsBottom;

	private Vector2Int? segmentsTop;

	private int lastFlow;

	public readonly int GRID_SIZE = 24;

	private Vector3Int pos;

	private Vector3Int otherPos;

	private bool lastRenderersEnabled;

	private BoxCollider boxCollider;

	private bool lastIsOpen = false;

	public bool IsOpen => openLocal ?? isOpen.Value;

	[ServerRpc(RequireOwnership = false)]
	private void SetIsOpen(bool newIsOpen)
	{
		isOpen.Value = newIsOpen;
	}

	private SyncVar<bool>.OnChanged isOpenChanged;

	private void OnEnable()
	{
		renderedSubTile = GetComponentInParent<RenderedSubTile>();
		boxCollider = GetComponent<BoxCollider>();
		source = GetComponent<AudioSource>();
		originalLocalPos = transform.localPosition;
		// -100 puts the last change far in the past, so the door starts fully settled and
		// interactable.
		changeTime = -100f;
		gameObject.GetComponentsInChildren(childRenderers);
		isOpen.OnChange += isOpenChanged = delegate(bool pval, bool nval, bool asServer)
		{
			// If the synced value matches the local prediction, the animation and sound already
			// ran in Interact and are not repeated.
			if (!openLocal.HasValue || openLocal != nval)
			{
				changeTime = Time.time;
				openLocal = null;
				source.PlayOneShot(source.clip);
			}
		};
	}

	private void OnDisable()
	{
		transform.localPosition = originalLocalPos;
		isOpen.OnChange -= isOpenChanged;
		openLocal = null;
	}

	public override string ActionDisplayText(PController_Interactor.Mod modifier)
	{
		// Returns empty while the animation runs, which CanInteract treats as not interactable.
		if (Time.time - changeTime < animationDuration)
		{
			return "";
		}
		if (!IsOpen)
		{
			return "Open Door";
		}
		return "Close Door";
	}

	public override void Interact(PController_Interactor.Mod modifier)
	{
		openLocal = !IsOpen;
		changeTime = Time.time;
		source.PlayOneShot(source.clip);
		SetIsOpen(openLocal.Value);
	}

	public override bool CanInteract()
	{
		return ActionDisplayText(PController_Interactor.Mod.None) != "";
	}

	private void Update()
	{
		// progress runs from 0 to 1 over animationDuration and is inverted when closed, so it is 1
		// when fully open and 0 when fully closed.
		float progress = Mathf.Clamp01((Time.time - changeTime) / animationDuration);
		if (!IsOpen)
		{
			progress = 1f - progress;
		}
		if (IsOpen != lastIsOpen)
		{
			lastIsOpen = IsOpen;
			boxCollider.isTrigger = IsOpen;
			foreach (Material material in gameObject.GetClonedChildMaterials())
			{
				material.SetFloat("_PhaseOutAnimDuration", animationDuration);
				material.SetFloat("_PhaseOutAnimStart", changeTime);
				material.SetFloat("_PhaseOutAnimInverted", IsOpen ? 0 : 1);
			}
		}
		bool renderersEnabled = progress < 1f;
		if (renderersEnabled != lastRenderersEnabled)
		{
			lastRenderersEnabled = renderersEnabled;
			foreach (Renderer childRenderer in childRenderers)
			{
				childRenderer.enabled = renderersEnabled;
			}
		}
		bool shouldWallOff = progress < 0.5f;
		if (!IsController || shouldWallOff == wasWalledOff)
		{
			return;
		}
		wasWalledOff = shouldWallOff;
		Holeable.EnsureSegments(ref segmentsBottom, ref pos, ref otherPos, renderedSubTile);
		Holeable.EnsureSegments(ref segmentsTop, ref pos, ref otherPos, renderedSubTile, Vector3Int.up);
		Debug.Log($"segmentsBottom.HasValue={segmentsBottom.HasValue} shouldWallOff={shouldWallOff}");
		if (!segmentsBottom.HasValue)
		{
			return;
		}
		// Open adds 2 * MAX_PER_CELL of flow to both hole segments and closed removes it. Only the
		// difference from lastFlow is applied, so repeated calls do not stack.
		int newAmount = (shouldWallOff ? 0 : 1) * WaterGrid.MAX_PER_CELL * 2;
		int delta = newAmount - lastFlow;
		Debug.Log(string.Format("delta={0} segmentsBottom.Value={1} segmentsTop.Value={2}", delta, segmentsBottom.Value, segmentsTop.Value));
		renderedSubTile.Sub.waterGrid.AdjustHole(segmentsBottom.Value.x, segmentsBottom.Value.y, delta);
		renderedSubTile.Sub.waterGrid.AdjustHole(segmentsTop.Value.x, segmentsTop.Value.y, delta);
		lastFlow = newAmount;
	}
}
