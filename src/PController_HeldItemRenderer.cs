/*
 * Draws a client-side copy of the player's selected or dragged item at the hand and keeps it
 * turned the right way. Perform rebuilds the copy whenever the held item's id differs from the id
 * of the definition now shown, and shows nothing while the player is seated. LatePerform then
 * moves the copy to the hand and rotates it, either toward the override directions or along the
 * line from shoulder to hand. The owner writes the override directions locally and sends them to
 * the server only when they change, and other clients read them back from SyncVars. The seated
 * flag travels the same way, from the controlling side.
 */
using System.Linq;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;

public class PController_HeldItemRenderer : PController
{
    public float heldItemScale = 0.5f;

    public Transform handTransform,
        shoulderTransform;

    public GameObject renderedGo;

    [HideInInspector]
    public GameObject renderedGoParent;

    [HideInInspector]
    public GameObject renderedGoRotater;

    ItemDefinition renderedDef;
    P_PlayerInvController playerInv;
    PController_Alt altController;
    public Vector3 handHoldRot;

    Vector3 handOffset;

    public Vector3 overrideFwd;
    public Vector3 overrideUp;

    public readonly SyncVar<Vector3> netOverrideFwd = new SyncVar<Vector3>();
    public readonly SyncVar<Vector3> netOverrideUp = new SyncVar<Vector3>();
    public readonly SyncVar<bool> inSeat = new SyncVar<bool>();

    /// <summary>
    /// The owner reads its own local field and every other client reads the replicated value, so a
    /// remote player's item turns the way its owner set it.
    /// </summary>
    public Vector3 OverrideFwd => IsOwner ? overrideFwd : netOverrideFwd.Value;
    public Vector3 OverrideUp => IsOwner ? overrideUp : netOverrideUp.Value;

    /// <summary>
    /// These hold the last values sent to the server, so an RPC goes out only when a value changes,
    /// not every frame.
    /// </summary>
    Vector3 lastSyncedOverrideFwd;
    Vector3 lastSyncedOverrideUp;
    bool lastInSeat;

    public int DEBUG;

    [ServerRpc]
    void SetInSeat(bool val) => inSeat.Value = val;

    [ServerRpc]
    void SetOverrideFwdServer(Vector3 fwd) => netOverrideFwd.Value = fwd;

    [ServerRpc]
    void SetOverrideUpServer(Vector3 up) => netOverrideUp.Value = up;

    void OnEnable()
    {
        playerInv = GetComponent<P_PlayerInvController>();
        altController = GetComponent<PController_Alt>();

        // Builds a two-level hierarchy under the player. The marker-tagged "Hand Parent" is placed
        // and rotated at the hand, and "Hand Rotater" under it carries any per-item hand rotation,
        // with the spawned item under that.
        renderedGoParent = new GameObject();
        renderedGoParent.transform.parent = transform;
        renderedGoParent.name = "Hand Parent";
        renderedGoParent.AddComponent<HeldItemMarker>();

        renderedGoRotater = new GameObject();
        renderedGoRotater.transform.parent = renderedGoParent.transform;
        renderedGoRotater.name = "Hand Rotater";
    }

    public override bool ShouldRun() => true;

    public override void EarlyPerform()
    {
        // A zero vector means no override in LatePerform, so an override set before this reset
        // does not carry over.
        overrideFwd = Vector3.zero;
        overrideUp = Vector3.zero;
    }

    // Align hand with held item

    public override void Perform()
    {
        if (playerInv?.hotbar?.container == null)
            return;

        var heldItem = altController.SelectedOrDraggedItem;

        // if we're sitting down, destroy the held item
        var inSeat = mgr.NotNetOrIsController ? Seat.anyActiveSeats : this.inSeat.Value;
        if (mgr.NotNetOrIsController && inSeat != lastInSeat)
        {
            lastInSeat = inSeat;
            SetInSeat(inSeat);
        }
        if (inSeat)
            heldItem = null;

        // if the held item has changed, make a new instance of the rendered version of the item
        if (heldItem?.id != renderedDef?.id)
        {
            if (renderedGo)
                Destroy(renderedGo);

            renderedDef = heldItem?.def;

            if (renderedDef != null)
            {
                renderedGoParent.transform.localScale = Vector3.one;
                renderedGo = renderedDef.SpawnLocalNonPhysical();

                // The optional "HandPoint" child marks the grip. For example, a HandPoint at (0,
                // 0.2, 0) puts the item at local (0, -0.2, 0), so the grip sits at the rotater's
                // origin.
                var handPoint = renderedGo.transform.Find("HandPoint");

                if (handPoint != null)
                    handOffset = handPoint.transform.localPosition;
                else
                    handOffset = Vector3.zero;

                HandSpot handSpot = renderedGo.GetComponentInChildren<HandSpot>();

                // parent the renderedGo to the rotater
                renderedGo.transform.parent = renderedGoRotater.transform;
                // A HandSpot's scale overrides the default scale of one.
                renderedGo.transform.localScale = handSpot?.transform.localScale ?? Vector3.one;
                renderedGo.transform.localPosition = -handOffset;

                renderedGoParent.transform.localPosition = handOffset;
                renderedGo.transform.localRotation = Quaternion.identity;

                renderedGoRotater.transform.localRotation = Quaternion.identity;
                // When the item has no HandSpot, or rotateWithHand is off, the rotater stays at
                // identity.
                if (handSpot != null && handSpot.rotateWithHand)
                    renderedGoRotater.transform.localRotation = handSpot.transform.localRotation;

                renderedGo.name = "Held object - " + renderedGo.name;
            }
        }

        // set the subitem

        if (renderedGo && renderedGo.TryGetComponent(out RenderedItem ri))
        {
            ri.item = heldItem;
        }

        if (IsOwner)
        {
            // if I'm holding a large object, assume it has a hand... move it

            if (altController.SelectedOrDraggedItem?.def?.tags?.Contains("large") == true && !mgr.handSync.rhDestWP.HasValue)
            {
                mgr.handSync.MoveRightHandTo(transform.position + transform.forward * 0.5f + transform.up * 0.3f);

                if (!mgr.handSync.lhDestWP.HasValue)
                    mgr.handSync.MoveLeftHandTo(transform.position + transform.forward * 0.5f + transform.up * 0.3f);
            }
        }

    }

    // Rotate to fwd

    public override void LatePerform()
    {
        // Returns before the sync step, so changes to the overrides are not sent while nothing is
        // shown.
        if (!renderedGo)
            return;

        if (IsOwner && overrideFwd != lastSyncedOverrideFwd)
        {
            lastSyncedOverrideFwd = overrideFwd;
            SetOverrideFwdServer(overrideFwd);
        }
        if (IsOwner && overrideUp != lastSyncedOverrideUp)
        {
            lastSyncedOverrideUp = overrideUp;
            SetOverrideUpServer(overrideUp);
        }

        // Move the held object to the hand
        // but ignore holding point since "pulling" animations make it not look right...
        renderedGoParent.transform.position = handTransform.position;

        // A set axis is normalized and passed through mgr.SubWorldDir. An unset axis falls back to
        // Vector3.forward or Vector3.up as it is, without that conversion.
        if (OverrideFwd != Vector3.zero || OverrideUp != Vector3.zero)
        {
            var fwd = (OverrideFwd != Vector3.zero ? mgr.SubWorldDir(OverrideFwd.normalized) : Vector3.forward);
            var up = (OverrideUp != Vector3.zero ? mgr.SubWorldDir(OverrideUp.normalized) : Vector3.up);

            renderedGoParent.transform.rotation = Quaternion.LookRotation(fwd, up);
        }
        else
        {
            // With no override, the item points along the shoulder-to-hand direction, as if it
            // extended the arm.
            renderedGoParent.transform.rotation = Quaternion.LookRotation((handTransform.position - shoulderTransform.position).normalized);
        }
    }

    /// <summary>
    /// An empty component whose only use is to tag the hand parent. The Interactor finds it with
    /// GetComponentInParent to skip raycast hits on the player's own held copy.
    /// </summary>
    public class HeldItemMarker : MonoBehaviour { }
}
