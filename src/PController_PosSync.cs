/*
 * Carries a player along with the sub it stands in. Trigger contacts record the current sub,
 * EarlyPerform rebuilds the world pose from a stored sub-local pose, and LatePerform recaptures
 * that pose after movement. The controller pushes the world pose to a server-created
 * NetTransformProxy, which non-controllers copy from.
 */
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class PController_PosSync : PController
{
    public int ownerParentSubId;
    public int dbg_parentSubId;
    private int lastSubId;
    private float lastSubTime;
    [HideInInspector]
    public Vector3 ownerLocalPos;
    [HideInInspector]
    public Vector3 ownerLocalRot;

    public readonly SyncVar<int> parentSubId = new SyncVar<int>();
    public readonly SyncVar<NetTransformProxy> proxy = new SyncVar<NetTransformProxy>();

    /// <summary>
    /// Use this to know the PSub host, even when that sub is not active/enabled.
    /// </summary>
    public int ParentSubId => mgr.NotNetOrIsController ? ownerParentSubId : parentSubId.Value;


    /// <summary>
    /// Proxy ownership follows the player's ownership.
    /// </summary>
    public override void OnOwnershipServer(FishNet.Connection.NetworkConnection prevOwner)
    {
        proxy.Value?.GiveOwnership(Owner);
    }

    public override void ServerInit()
    {
        proxy.Value = NetTransformProxy.ServerCreate(this);
    }

    public override void ServerDestroy()
    {
        if (proxy.Value != null)
        {
            proxy.Value.ServerDestroy();
            proxy.Value = null;
        }
    }

    [ServerRpc]
    void SetParentSubId(int parentSubId) => this.parentSubId.Value = parentSubId;

    public override bool ShouldRun() => true;

    public override void EarlyPerform()
    {
        dbg_parentSubId = parentSubId.Value;
        if (!mgr.NotNetOrIsController)
            return;

        // Sub membership expires 0.2s after the last trigger contact, which resets lastSubId to 0.
        if (lastSubId > 0 && lastSubTime < Time.time - 0.2f)
        {
            lastSubId = 0;
            lastSubTime = 0f;
        }

        SubBehaviour sub;
        // When the sub changes, the server is told, and the local pose is recomputed against the
        // new sub, or kept as world pose if the id is not found, so the player does not jump.
        if (lastSubId != ownerParentSubId)
        {
            SetParentSubId(lastSubId);
            ownerParentSubId = lastSubId;
            if (SubBehaviour.idToSub.TryGetValue(ParentSubId, out sub))
            {
                ownerLocalPos = sub.transform.worldToLocalMatrix.MultiplyPoint(transform.position);
                ownerLocalRot = (Quaternion.Inverse(sub.transform.rotation) * transform.rotation).eulerAngles;
            }
            else
            {
                ownerLocalPos = transform.position;
                ownerLocalRot = transform.eulerAngles;
            }
        }

        // Rebuilding the world pose from the sub-local pose moves the player with the sub's motion
        // since last frame. The physics proxy is disabled while it is snapped to match.
        if (SubBehaviour.idToSub.TryGetValue(ParentSubId, out sub))
        {
            transform.position = sub.transform.localToWorldMatrix.MultiplyPoint(ownerLocalPos);
            transform.rotation = sub.transform.rotation * Quaternion.Euler(ownerLocalRot);
            if (mgr.physicsProxy != null)
            {
                mgr.physicsProxy.enabled = false;
                mgr.physicsProxy.transform.position = transform.position;
                mgr.physicsProxy.enabled = true;
            }
        }
    }

    public override void LatePerform()
    {
        // After movement, the pose relative to the sub is recaptured and sent to the proxy. sub is
        // null here when the lookup fails.
        if (mgr.NotNetOrIsController)
        {
            SubBehaviour sub;
            if (SubBehaviour.idToSub.TryGetValue(ParentSubId, out sub))
            {
                ownerLocalPos = sub.transform.worldToLocalMatrix.MultiplyPoint(transform.position);
                ownerLocalRot = (Quaternion.Inverse(sub.transform.rotation) * transform.rotation).eulerAngles;
            }
            else
            {
                ownerLocalPos = transform.position;
                ownerLocalRot = transform.eulerAngles;
            }
            proxy.Value?.Set(sub, transform.position, transform.rotation);
        }

        // Non-controllers take their transform from the proxy.
        if (!mgr.NotNetOrIsController && proxy.Value != null)
        {
            transform.position = proxy.Value.WorldPos;
            transform.rotation = proxy.Value.WorldRot;
        }
    }

    private void OnTriggerStay(Collider other)
    {
        if (!mgr.NotNetOrIsController)
            return;

        SubBehaviour sub;
        // A collider counts only if its grandparent has a SubBehaviour. Each stay event refreshes
        // the timestamp.
        if (other.transform.parent == null
            || other.transform.parent.parent == null
            || !other.transform.parent.parent.TryGetComponent<SubBehaviour>(out sub))
            return;

        lastSubId = sub.id.Value;
        lastSubTime = Time.time;
    }

    /// <summary>
    /// Clears sub membership at once, so the next EarlyPerform detaches the player.
    /// </summary>
    public void OnTeleport()
    {
        lastSubId = 0;
        lastSubTime = 0f;
    }
}
