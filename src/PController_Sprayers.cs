/*
 * Drives a hand-held sprayer for the local player. While the aim action is held with a
 * "sprayer_gun" item, it becomes the active look controller and tracks the click button as the
 * firing state. It ticks repairs on hole triggers inside a short sphere cast, throttled by a
 * repair timer, and turns the rendered item toward the nearest solid non-player surface under the
 * mouse. The owner reads firing from a local flag, and other clients read the server-synced copy
 * through IsFiring. Disabling destroys and clears any tracked bubbles.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Component.ColliderRollback;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;

public class PController_Sprayers : PController
{
    /// <summary>
    /// Set to the instance the local client owns by OnOwnershipClient, and cleared when that
    /// instance loses ownership.
    /// </summary>
    public static PController_Sprayers me;

    InputAction useAction;
    InputAction actionClick;
    P_PlayerInvController inv;
    public GameObject firePrefab;
    float lastFireTime;
    public float fireDelay = 0.15f;
    public float bubbleDuration = 1.5f;
    public float bubbleSpeed = 1.5f;
    public float lastRepair;
    public float repairDelay = 0.3f;
    /// <summary>
    /// Reused buffer for SphereCastNonAlloc, so any hits beyond 100 in one cast are dropped.
    /// </summary>
    RaycastHit[] raycastHits = new RaycastHit[100];
    public LayerMask handCollisionMask;

    PController_HeldItemRenderer heldItemRenderer;

    public Color startColor;
    public Color endColor;
    public List<(float time, GameObject go, Material mat, Vector3 speed)> bubbles = new List<(float time, GameObject go, Material mat, Vector3 speed)>();

    public readonly SyncVar<bool> isFiring = new SyncVar<bool>();
    /// <summary>
    /// The owner, or a non-networked game, sees its own flag at once; everyone else sees the server
    /// value.
    /// </summary>
    public bool IsFiring => mgr.NotNetOrIsOwner ? ownerIsFiring : isFiring.Value;

    [ServerRpc]
    void SetIsFiring(bool val) => isFiring.Value = val;
    bool ownerIsFiring;

    void OnEnable()
    {
        useAction = InputSystem.actions.FindAction("ADS");
        actionClick = InputSystem.actions.FindAction("Select");
        inv = GetComponent<P_PlayerInvController>();
        heldItemRenderer = GetComponent<PController_HeldItemRenderer>();
    }

    void OnDisable()
    {
        foreach (var b in bubbles) Destroy(b.go);
        bubbles.Clear();
    }
    public override void OnOwnershipClient(FishNet.Connection.NetworkConnection prevOwner)
    {
        if (IsOwner) me = this; else if (me == this) me = null;
    }
    public bool ShowWeldingHints => inv.UsableSelectedItem?.def?.Get<UseData>()?.useType == "sprayer_gun";
    public override bool ShouldLookInputBeActive() => (useAction?.IsPressed() ?? false) && inv.UsableSelectedItem?.def?.Get<UseData>()?.useType == "sprayer_gun" && !Seat.anyActiveSeats && !HotbarUI.instance.isControllingMouse;
    public override bool ShouldRun() => true;
    public override void Perform()
    {
        bool active = mgr.activeLookInputController == this;
        CursorManager.SetCursorRequested(this, active, true);

        bool isFiring = active && actionClick.IsPressed();
        // The server RPC is sent only on a change, not every frame. Because this runs before the
        // early return below, dropping aim also sends false.
        if (isFiring != ownerIsFiring)
        {
            ownerIsFiring = isFiring;
            SetIsFiring(isFiring);
        }

        if (!active) return;

        mgr.MouseBoundaryCameraRotation();
        Vector3 handPos = mgr.PositionRightHandForToolUse(0f);

        // lastRepair of 0 means idle. The first firing frame stamps it, so repair only starts
        // after repairDelay. For example, pressing at t=10 first repairs at t=10.31, and each
        // repair restamps it. Once firing stops for longer than repairDelay, it is reset to 0.
        var doesFire = isFiring && Time.time - lastFireTime > fireDelay;
        if (doesFire && lastRepair == 0) lastRepair = Time.time;
        if (!doesFire && Time.time - lastRepair > repairDelay) lastRepair = 0;
        bool doesRepair = isFiring && Time.time - lastRepair > repairDelay;

        Ray ray = mgr.ScreenPointToRay(MouseFix.pos);
        // The direction comes from the mouse, but the origin is moved to the head so hit distances
        // are measured from the head.
        ray.origin = mgr.headTransform.position;
        // Starts at the 5-unit cast length, so with no solid hit the aim falls back to that
        // distance.
        float closestDist = 5f;
        int hitCount = Physics.SphereCastNonAlloc(ray, 0.5f, raycastHits, 5f, handCollisionMask, QueryTriggerInteraction.Collide);

        for (int j = 0; j < hitCount; j++)
        {
            var hit = raycastHits[j];

            // Every repairing hole in the same cast ticks, and each hit restamps lastRepair.
            if (doesRepair && hit.collider.isTrigger && hit.collider.TryGetComponent<HoleBehavior>(out HoleBehavior holeBehavior))
            {
                holeBehavior.TickRepair(0.075f);
                lastRepair = Time.time;
            }

            if (!hit.collider.isTrigger && hit.distance < closestDist)
            {
                // Skips colliders on any player controller hierarchy and this player's physics
                // proxy, so the aim never locks onto a body.
                if (hit.collider.gameObject.GetComponentInParent<PControllerManager>() == null &&
                !hit.collider.gameObject.TryGetComponent<PControllerManager>(out _) &&
                hit.collider.gameObject != mgr.physicsProxy.gameObject)
                {
                    closestDist = hit.distance;
                }
            }
        }

        Transform tip = heldItemRenderer.renderedGo == null ? null : heldItemRenderer.renderedGo.transform.Find("TipPoint");
        Vector3 fireOrigin = tip == null ? handPos : tip.position;
        // The aim point stays at least 2 units out along the ray. A surface 1.2 units away still
        // aims at 2, which keeps the nozzle from swinging sharply at close walls.
        Vector3 fwd = (ray.origin + ray.direction * Mathf.Max(2f, closestDist) - fireOrigin).normalized;
        heldItemRenderer.overrideFwd = mgr.SubLocalDir(fwd);
    }
}
