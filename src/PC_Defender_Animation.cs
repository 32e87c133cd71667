/*
 * Poses a four-bone defender body from network-synchronised state. On the server, ServerInit
 * spawns two proxy network objects under this object's owner, OnOwnershipServer passes both to a
 * new owner, and ServerDestroy despawns them. In each UpdateAnimator call, the controlling peer
 * writes its transform, base up direction and optional look target into the proxies and sync vars,
 * and every other peer copies them back, so all peers pose the bones from the same data. The pose
 * blends between a folded sleeping shape and an upright one as a wake factor ramps toward the
 * synced awake flag. A look target, when one is set, aims and stretches the top bone.
 */
using UnityEngine.InputSystem;
using Steamworks;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using System.Collections.Generic;
using UnityEngine;
using FishNet.Utility.Performance;
using FishNet.Managing.Timing;
using System.Linq;
using UnityEngine.SceneManagement;

public class PC_Defender_Animation : PC_Animation
{
    /// <summary>
    /// Ordered from base to head; UpdateAnimator indexes entries 0 to 3, so the list needs at least
    /// four.
    /// </summary>
    public List<Transform> bones;
    /// <summary>
    /// World-space offset from this object's position where the manager's head camera point is
    /// placed each frame.
    /// </summary>
    public Vector3 headOffsetWP;

    public readonly SyncVar<bool> awake = new SyncVar<bool>();
    public float overRot = 0.3f; // how much forward the head is tilted (eg. out past vertical axis of body)

    /// <summary>
    /// Aim point that is used for one fully awake frame and then cleared, so the caller must set it
    /// again every frame.
    /// </summary>
    public Vector3? lookSpot = null;
    /// <summary>
    /// Scales how far bones 2 and 3 stretch toward lookSpot; the attack component moves it between
    /// 0 and 1.
    /// </summary>
    public float extension = 0.0f;

    /// <summary>
    /// Its transform carries this body's position and rotation from the controller to the other
    /// peers.
    /// </summary>
    public readonly SyncVar<NetworkObject> proxy = new SyncVar<NetworkObject>();
    public readonly SyncVar<NetworkObject> lookspotProxy = new SyncVar<NetworkObject>();
    /// <summary>
    /// Tells other peers whether lookSpot has a value, because the proxy's position alone cannot
    /// express null.
    /// </summary>
    public readonly SyncVar<bool> lookspotProxySet = new SyncVar<bool>();
    public readonly SyncVar<Vector3> upDir = new SyncVar<Vector3>();

    /// <summary>
    /// On the controller this is captured from bone 0 in OnEnable; on other peers it is replaced
    /// from upDir every frame.
    /// </summary>
    private Vector3 originalUp;

    /// <summary>
    /// The proxies are spawned under the body's owner, so they follow ownership changes; the
    /// null-conditional skips any proxy that is not set.
    /// </summary>
    public override void OnOwnershipServer(NetworkConnection prevOwner)
    {
        proxy.Value?.GiveOwnership(Owner);
        lookspotProxy.Value?.GiveOwnership(Owner);
    }


    public override void ServerInit()
    {
        proxy.Value = GameObject.Instantiate(Stuff.NetworkTransformProxyPrefab).GetComponent<NetworkObject>();
        Spawn(proxy.Value.gameObject, Owner);

        lookspotProxy.Value = GameObject.Instantiate(Stuff.NetworkTransformProxyPrefab).GetComponent<NetworkObject>();
        Spawn(lookspotProxy.Value.gameObject, Owner);
    }

    /// <summary>
    /// Setting each field to null after despawning makes a repeated call do nothing.
    /// </summary>
    public override void ServerDestroy()
    {
        if (proxy.Value != null)
        {
            Despawn(proxy.Value, DespawnType.Destroy);
            proxy.Value = null;
        }
        if (lookspotProxy.Value != null)
        {
            Despawn(lookspotProxy.Value, DespawnType.Destroy);
            lookspotProxy.Value = null;
        }
    }

    /// <summary>
    /// Runs from 0 (asleep) to 1 (awake).
    /// </summary>
    private float awakeT = 0.0f;
    private void OnEnable()
    {
        originalUp = bones[0].up;
    }

    public override void UpdateAnimator()
    {
        // Both branches below read or write the proxy, so nothing is posed until it has synced.
        if (proxy.Value == null) return;

        // Moves half a unit per second toward the synced flag: at 60 fps each frame adds about
        // 0.0083, so 0 to 1 takes two seconds.
        awakeT = Mathf.Clamp01(awakeT + ((awake.Value ? 1.0f : -1.0f) * Time.deltaTime * 0.5f));

        Transform head = mgr.headCameraPoint.transform;

        if (IsController)
        {
            proxy.Value.transform.position = transform.position;
            proxy.Value.transform.rotation = transform.rotation;
            upDir.Value = originalUp;
            lookspotProxySet.Value = lookSpot.HasValue;
            if (lookSpot.HasValue)
            {
                lookspotProxy.Value.transform.position = lookSpot.Value;
            }
        }
        else
        {
            transform.position = proxy.Value.transform.position;
            transform.rotation = proxy.Value.transform.rotation;
            originalUp = upDir.Value;
            // Without the flag, the last proxy position would be treated as a live target.
            lookSpot = lookspotProxySet.Value ? lookspotProxy.Value.transform.position : null;
        }

        head.position = transform.position + headOffsetWP;

        // Each rotation turns world up onto a direction, so a bone's up axis ends up pointing
        // along its blended direction between the base up and the head camera's forward.
        Quaternion p0rot = Quaternion.FromToRotation(Vector3.up, originalUp);
        Quaternion headRot = Quaternion.FromToRotation(Vector3.up, head.forward);

        // The exact comparison is reachable because Clamp01 pins the value at 1.
        if (awakeT == 1.0)
        {
            bones[0].rotation = p0rot;
            // A negative weight extrapolates past the base rotation, away from the head direction.
            // With overRot 0.3, bone 1 leans 30% the other way and bone 2 sits at weight 0.35.
            bones[1].rotation = Quaternion.LerpUnclamped(p0rot, headRot, -overRot);
            bones[2].rotation = Quaternion.LerpUnclamped(p0rot, headRot, 0.5f - overRot * 0.5f);
            bones[3].rotation = headRot;

            if (lookSpot.HasValue)
            {
                bones[3].rotation = Quaternion.FromToRotation(Vector3.up, (lookSpot.Value - bones[3].position).normalized);
                // Half of the distance from bone 1 to the target, minus 0.1, floored at zero. A
                // target 2.1 away gives len 1, and with extension 1 bones 2 and 3 sit 0.02 apart
                // instead of 0.01.
                float len = Mathf.Max(0.0f, (lookSpot.Value - bones[1].position).magnitude - 0.1f) / 2.0f;
                bones[1].localPosition = Vector3.up * 0.01f;
                bones[2].localPosition = Vector3.up * 0.01f * (1.0f + len * extension);
                bones[3].localPosition = Vector3.up * 0.01f * (1.0f + len * extension);

                lookSpot = null;
            }
            else
            {
                bones[1].localPosition = Vector3.up * 0.01f;
                bones[2].localPosition = Vector3.up * 0.01f;
                bones[3].localPosition = Vector3.up * 0.01f;
            }
        }
        else
        {
            // While waking or sleeping, the weights scale with awakeT, so at 0 every bone matches
            // the base rotation.
            bones[0].rotation = p0rot;
            bones[1].rotation = Quaternion.LerpUnclamped(p0rot, headRot, -overRot * awakeT);
            bones[2].rotation = Quaternion.LerpUnclamped(p0rot, headRot, (0.5f - overRot * 0.5f) * awakeT);
            bones[3].rotation = Quaternion.LerpUnclamped(p0rot, headRot, 1.0f * awakeT);
            // The spacing factor runs from 0.2 asleep to 1.0 awake, so the bone gaps shrink to
            // 0.002 instead of collapsing.
            bones[1].localPosition = Vector3.up * 0.01f * ((awakeT * 0.8f)+0.2f);
            bones[2].localPosition = Vector3.up * 0.01f * ((awakeT * 0.8f)+0.2f);
            bones[3].localPosition = Vector3.up * 0.01f * ((awakeT * 0.8f)+0.2f);
        }
    }
}
