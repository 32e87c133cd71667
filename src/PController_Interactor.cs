/*
 * Casts a ray from the camera each LatePerform, or along an override ray that other code can set
 * for one run. It finds the nearest Interactable or NetInteractable, records it as hovered, and
 * calls Interact with the current Ctrl/Shift modifier. That happens on a click, or on release
 * while dragging if the target can take items. It also remembers the nearest DiegeticContainer it
 * hit and where the player stood and faced at that moment. That container stays reachable while
 * the player stays close and faces about the same way. The override fields are cleared on every
 * run, including the early exit.
 */
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.InputSystem;

public class PController_Interactor : PController
{
    /// <summary>
    /// Set when ownership is gained, and cleared only if it still points at this instance, so
    /// another instance's claim is not erased.
    /// </summary>
    public static PController_Interactor me;
    public Interactable hoveredInteractable;
    public NetInteractable hoveredNetInteractable;
    public LayerMask interactableLayerMask;

    public float range = 3;
    public string nearestName = "";
    public float lastHoverTime = -1;

    InputAction actionShift = null, actionCtl = null, actionClick = null;
    /// <summary>
    /// A fixed buffer of 100 hits. RaycastNonAlloc leaves out any hits beyond that.
    /// </summary>
    RaycastHit[] results = new RaycastHit[100];
    PController_HeldItemRenderer heldItemRenderer;

    // set these to use this raycast to set hovering and interactions with the different modifiers (instead of the raycast Interactor itself uses)
    public Ray? overrideRay = null;
    public float? overrideRange = null;
    public bool overrideDisabled = false;

    public enum Mod
    {
        None,
        Ctl,
        Shift,
        ShiftCtl
    }

    Transform cam;
    DiegeticContainer lastDiegeticContainer;
    Vector3 lastDiegeticContainerPos;
    Vector3 lastDiegeticContainerForward;

    /// <summary>
    /// Returns null once the player moves more than 0.5 units or turns until the dot of the forward
    /// vectors drops below 0.7, about 45.6 degrees. For example, stepping 0.6 away gives null.
    /// </summary>
    public DiegeticContainer HoveredDiegeticContainer => (transform.position - lastDiegeticContainerPos).magnitude > 0.5f ? null :
        Vector3.Dot(transform.forward, lastDiegeticContainerForward) < 0.7f ? null :
        lastDiegeticContainer;

    void OnEnable()
    {
        actionCtl = InputSystem.actions.FindAction("SelectCtl", false);
        actionShift = InputSystem.actions.FindAction("SelectShift", false);
        actionClick = InputSystem.actions.FindAction("Select", false);
        heldItemRenderer = GetComponent<PController_HeldItemRenderer>();
        cam = Camera.main.transform;
    }

    public override void OnOwnershipClient(NetworkConnection prevOwner)
    {
        if (IsOwner)
        {
            me = this;
        }
        else if (me == this)
        {
            me = null;
        }
    }

    public Mod Modifier
    {
        get
        {
            // ShiftCtl is checked first so that holding both keys is not read as Ctl.
            if (actionCtl.IsPressed() && actionShift.IsPressed()) return Mod.ShiftCtl;
            if (actionCtl.IsPressed()) return Mod.Ctl;
            if (actionShift.IsPressed()) return Mod.Shift;
            return Mod.None;
        }
    }

    public override bool ShouldRun() => mgr.NotNetOrIsOwner;

    public override void LatePerform()
    {
        // On any of these exits, the hover and override state is cleared at once so stale targets
        // and rays don't linger.
        if (mgr.activeLookInputController == null || mgr.activeLookInputController.priority > priority || CameraMgr.instance?.lastActivePoint?.allowsActions != true || overrideDisabled || EscapeMenu2.showing)
        {
            overrideRay = null;
            overrideRange = null;

            hoveredInteractable = null;
            hoveredNetInteractable = null;

            overrideDisabled = false;

            return;
        }

        // The hover survives up to 0.1 s after the ray last found a target, which smooths over a
        // frame or two of misses.
        if (Time.time - lastHoverTime > 0.1f)
        {
            hoveredInteractable = null;
            hoveredNetInteractable = null;
        }

        Interactable thisFrameTargInteractable = null;
        NetInteractable thisFrameTargNetInteractable = null;

        // The default ray starts 0.25 units in front of the camera.
        var ori = overrideRay.HasValue ? overrideRay.Value.origin : cam.position + cam.forward * 0.25f;
        var dir = overrideRay.HasValue ? overrideRay.Value.direction : cam.forward;
        var distMax = overrideRange.HasValue ? overrideRange.Value : range;

        float? best = null;

        DiegeticContainer nearestDiegeticContainer = null;
        float? nearestDiegeticContainerDist = null;

        // The overrides have been used up here, so they apply only to this cast unless set again.
        overrideRay = null;
        overrideRange = null;

        overrideDisabled = false;

        var hitCount = Physics.RaycastNonAlloc(ori, dir, results, distMax, interactableLayerMask, QueryTriggerInteraction.Collide);

        for (int i = 0; i < hitCount; ++i)
        {
            var go = results[i].collider.gameObject;

            // Skips the player's own physics proxy.
            if (go == mgr.physicsProxy?.gameObject)
                continue;

            var heldMarker = go.GetComponentInParent<PController_HeldItemRenderer.HeldItemMarker>();

            // Skips hits on this player's own held item copy.
            if (heldMarker != null && heldMarker.gameObject == heldItemRenderer.renderedGoParent)
            {
                continue;
            }

            // RaycastNonAlloc returns hits unordered, so the nearest is kept by distance. A
            // non-trigger collider becomes the nearest blocker and clears the target, so an
            // interactable behind a wall loses. A trigger with no component does not block.
            if (best == null || results[i].distance < best.Value)
            {
                // Only dont hit things behind the phys proxy??
                if (!results[i].collider.isTrigger)
                {
                    thisFrameTargInteractable = null;
                    thisFrameTargNetInteractable = null;
                    best = results[i].distance;
                    nearestName = results[i].collider.gameObject.name;
                }

                if (go.TryGetComponent(out Interactable interactable))
                {
                    thisFrameTargInteractable = interactable;
                    thisFrameTargNetInteractable = null;
                    best = results[i].distance;
                    nearestName = results[i].collider.gameObject.name;
                }

                // If an object has both components, the NetInteractable wins.
                if (go.TryGetComponent(out NetInteractable netInteractable))
                {
                    thisFrameTargInteractable = null;
                    thisFrameTargNetInteractable = netInteractable;
                    best = results[i].distance;
                    nearestName = results[i].collider.gameObject.name;
                }
            }

            // The nearest container is tracked separately and is not blocked by closer colliders.
            if (nearestDiegeticContainerDist == null || results[i].distance < nearestDiegeticContainerDist.Value)
            {
                var dc = results[i].transform.GetComponentInParent<DiegeticContainer>();

                if (dc != null)
                {
                    nearestDiegeticContainerDist = results[i].distance;
                    nearestDiegeticContainer = dc;
                }
            }
        }

        // Track the nearest diegetic container - for moving items into containers which are nearby but not exactly in view
        if (nearestDiegeticContainer)
        {
            // The player's position and facing are saved for the checks in
            // HoveredDiegeticContainer.
            lastDiegeticContainer = nearestDiegeticContainer;
            lastDiegeticContainerForward = transform.forward;
            lastDiegeticContainerPos = transform.position;
        }

        if (thisFrameTargInteractable != null || thisFrameTargNetInteractable != null)
        {
            hoveredInteractable = thisFrameTargInteractable;
            hoveredNetInteractable = thisFrameTargNetInteractable;
            lastHoverTime = Time.time;

            var doInteract = false;

            // Only one of the two is non-null here, so the query goes to that one.
            var canTakeItems = hoveredInteractable != null ? hoveredInteractable.CanTakeItems() : hoveredNetInteractable.CanTakeItems();

            // While dragging, releasing the click over a target that takes items interacts (a
            // drop). Otherwise a fresh press interacts.
            if (PController_Alt.me?.IsDragging == true)
            {
                if (canTakeItems && actionClick.WasReleasedThisFrame())
                    doInteract = true;
            }
            else if (actionClick.WasPressedThisFrame())
            {
                doInteract = true;
            }

            if (doInteract)
            {
                if (thisFrameTargInteractable != null && thisFrameTargInteractable.CanInteract())
                {
                    thisFrameTargInteractable.Interact(Modifier);
                }

                if (thisFrameTargNetInteractable != null && thisFrameTargNetInteractable.CanInteract())
                {
                    thisFrameTargNetInteractable.Interact(Modifier);
                }
            }
        }
    }
}
