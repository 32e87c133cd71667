/*
 * Runs the local player's free-cursor mode while the alternate cursor input is held, and each
 * Perform call chooses hotbar, drop-zone or world-pointing handling from where the mouse is.
 * Dragging moves the dragged item into combined slot 0, which serves as the cursor's held slot,
 * records the slot it came from and syncs the dragging flag to the server. Clicks and releases
 * become ContainerManager actions for merging, swapping, dropping one, dropping into the world or
 * shift-storing into a hovered container. Outside the hotbar it raycasts from the head camera spot
 * to place the right hand.
 */
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;
using static PController_Interactor;

public class PController_Alt : PController
{
    /// <summary>
    /// Set to the instance this client owns in OnOwnershipClient and cleared when that instance
    /// loses ownership, so other code can reach the local player's controller.
    /// </summary>
    public static PController_Alt me;

    InputAction altAction;
    InputAction selectAction;
    InputAction selectOneAction;
    PController_HandSync handSync;
    PController_Interactor interactor;
    P_PlayerInvController inv;
    PController_Melee meleeController;

    /// <summary>
    /// World-pointing rays start here instead of at the camera, while their direction still comes
    /// from the mouse position on screen.
    /// </summary>
    [SerializeField] public Transform headCamSpot;
    public float range = 4f;
    /// <summary>
    /// Server-written copy of the dragging state, read by IsDragging on clients that do not own
    /// this player.
    /// </summary>
    public readonly SyncVar<bool> isDragging = new SyncVar<bool>();
    /// <summary>
    /// Reused hit buffer for RaycastNonAlloc; hits past its 100 entries are not reported.
    /// </summary>
    RaycastHit[] raycastHits = new RaycastHit[100];
    
    /// <summary>
    /// The owner's own dragging state, set at once in SetDragSourceSlot so input handling does not
    /// wait for the SyncVar round trip.
    /// </summary>
    bool ownerIsDragging = false;
    /// <summary>
    /// Combined slot index the drag started from, or -1 when no drag is active; 0 means the drag
    /// began on the held slot itself.
    /// </summary>
    int dragOriginSlot;
    /// <summary>
    /// Set when select is released during a drag and consumed at the start of the next Perform
    /// call, so the handlers still see IsDragging as true on the release frame.
    /// </summary>
    bool clearDragSourceNextFrame = false;
    public bool IsDragging => mgr.NotNetOrIsOwner ? ownerIsDragging : isDragging.Value;

    /// <summary>
    /// Issues a container action that exchanges slot ix with combined slot 0, the drag slot;
    /// dropIfNoValidDest lets ContainerManager drop the item when it cannot be placed.
    /// </summary>
    void SwapWithDragSlot(int ix)
    {
        var (dragContId, dragContIx, dragCont) = P_PlayerInvController.me.CombinedIxToContainerIdAndIndex(0);
        var (contId, contIx, cont) = P_PlayerInvController.me.CombinedIxToContainerIdAndIndex(ix);
        ContainerManager.instance.TryPerformAction(new(){sourceContainerId=contId, sourceItem=cont[contIx], sourceIndex=contIx, destContainerId=dragContId, destExpectedItem=dragCont[dragContIx], destIndex=dragContIx,dropIfNoValidDest=true});
    }

    [ServerRpc]
    void SetIsDragging(bool val) { isDragging.Value = val; }

    /// <summary>
    /// Starts a drag from slot val, or ends the drag when val is null. Starting from a non-zero
    /// slot pulls its item into slot 0 and selects slot 0; ending does not move any item, so
    /// whatever sits in slot 0 stays there.
    /// </summary>
    public void SetDragSourceSlot(int? val)
    {
        if (val.HasValue && val.Value != 0)
            SwapWithDragSlot(val.Value);
        if (val.HasValue && P_PlayerInvController.me.SelectedHotbarSlot != 0)
            P_PlayerInvController.me.SetSelectedHotbarSlot(0);
        ownerIsDragging = val.HasValue;
        dragOriginSlot = val.HasValue ? val.Value : -1;
        // Sent to the server after the local fields change, so the owner's state is already
        // updated while the SyncVar catches up.
        SetIsDragging(val.HasValue);
    }

    /// <summary>
    /// While dragging, the relevant item is the one in slot 0; otherwise it is the item in the
    /// selected hotbar slot.
    /// </summary>
    public (int, int, ItemContainer) SelectedOrDraggedSourceInfo => IsDragging ? inv.CombinedIxToContainerIdAndIndex(0) : inv.SelectedItemSlotInfo;
    public Item SelectedOrDraggedItem { get { var (_, ix, cont) = SelectedOrDraggedSourceInfo; return cont?[ix]; } }
    private void OnEnable()
    {
        altAction = InputSystem.actions.FindAction("AltCursor");
        selectAction = InputSystem.actions.FindAction("Select");
        selectOneAction = InputSystem.actions.FindAction("SelectCtl");
        handSync = GetComponent<PController_HandSync>();
        interactor = GetComponent<PController_Interactor>();
        inv = GetComponent<P_PlayerInvController>();
        meleeController = GetComponent<PController_Melee>();
    }

    /// <summary>
    /// Cursor look stays off while any seat is active, even if the alt input is held.
    /// </summary>
    public override bool ShouldLookInputBeActive() => altAction?.IsPressed() == true && Seat.anyActiveSeats == false;

    public override void OnOwnershipClient(NetworkConnection prevOwner)
    {
        if (IsOwner)
        {
            me = this;
            return;
        }
        if (me == this)
            me = null;
    }

    /// <summary>
    /// Per-frame entry: nothing runs while the melee controller holds the cursor, including the
    /// pending drag clear and the cursor request.
    /// </summary>
    public override void Perform()
    {
        if (meleeController?.HoldingCursor == true)
            return;

        // Ends the drag whose release was seen last call, whichever handler ran then, including a
        // hotbar release over no slot.
        if (clearDragSourceNextFrame) { SetDragSourceSlot(null); clearDragSourceNextFrame = false; }
        bool active = mgr.activeLookInputController == this;
        CursorManager.SetCursorRequested(this, active, false);

        if (active)
        {
            mgr.MouseBoundaryCameraRotation();

            // Checked in priority order: the drop zone wins over the hotbar, and the hotbar
            // applies while the mouse is within 20 units of it.
            if (HotbarUI.instance.dropHovered)
            {
                interactor.overrideDisabled = true;
                HotbarUI.instance.selectedItemIsInHand = true;
                PerformDropZone();
            }
            else if (HotbarUI.instance.mouseDistance < 20f)
            {
                interactor.overrideDisabled = true;
                PerformHotbar();
            }
            else
            {
                PerformNormal();
            }
        }

        // Set after the handlers ran, so the release still counts as a drag release this frame.
        if (IsDragging && selectAction.WasReleasedThisFrame())
            clearDragSourceNextFrame = true;
    }

    /// <summary>
    /// Hotbar input handling. While dragging, the last hovered slot stands in when the mouse is
    /// between slots, so a release just off a slot still lands.
    /// </summary>
    void PerformHotbar()
    {
        int? hoveredIx = HotbarUI.instance.hoveredIx;
        if (hoveredIx == null)
        {
            if (IsDragging)
                hoveredIx = HotbarUI.instance.lastHoveredIx;
            if (hoveredIx == null)
                return;
        }
        var (_, slotIx, slotCont) = inv.CombinedIxToContainerIdAndIndex(hoveredIx.Value);

        if (selectAction.WasPressedThisFrame())
        {
            if (slotCont[slotIx] != null)
            {
                // Pressing on an occupied slot either shift-stores it into the hovered container
                // or starts dragging it; pressing on an empty non-zero slot while not dragging
                // swaps it with slot 0.
                if (PController_Interactor.me.Modifier == Mod.Shift) ShiftClickedSlot(hoveredIx.Value);
                else SetDragSourceSlot(hoveredIx.Value);
            }
            else if (!IsDragging && hoveredIx.Value != 0) SwapWithDragSlot(hoveredIx.Value);
        }

        if(IsDragging && selectAction.WasReleasedThisFrame())
            HandleDragReleased(hoveredIx);
        if (IsDragging && selectOneAction.WasPressedThisFrame())
            HandleDragDropOne(hoveredIx);
    }
    /// <summary>
    /// Drops the dragged stack into the world at the player's position; destContainerId 0 together
    /// with dropWp marks the world as destination.
    /// </summary>
    void PerformDropZone()
    {
        if (!IsDragging || !selectAction.WasReleasedThisFrame()) return;

        var (dragContId, dragIx, dragSourceCont) = inv.CombinedIxToContainerIdAndIndex(0);
        if (dragSourceCont[dragIx] != null)
        {
            var args = new ContainerManager.InvAction() { sourceContainerId = dragContId, sourceIndex = dragIx, sourceItem = dragSourceCont[dragIx], destContainerId = 0, destExpectedItem = null, destIndex = 0, dropWp=transform.position };
            if(args.sourceItem != null && args.sourceItem.id == args.destExpectedItem?.id)
            {
                int amt = Mathf.Min(args.sourceItem.count, args.destExpectedItem.RemainingCapacity(args.destContainerId));
                if (amt != args.sourceItem.count) args.sourceAmt = amt;
            }
            ContainerManager.instance.TryPerformAction(args);
        }
    }
    /// <summary>
    /// Ctrl-select while dragging moves one item from slot 0 into the hovered slot. The hovered
    /// slot must be empty, or hold the same id with room left; slot 0 is skipped because it is the
    /// source.
    /// </summary>
    void HandleDragDropOne(int? hoveredIx)
    {
        if (hoveredIx == null || !IsDragging || hoveredIx == 0) { return; }
        var (dragContId, dragIx, dragSourceCont) = inv.CombinedIxToContainerIdAndIndex(0);
        var sourceItem = dragSourceCont[dragIx];
        if (sourceItem == null) return;
        var (destContId, destIx, destSlotCont) = inv.CombinedIxToContainerIdAndIndex(hoveredIx.Value);
        var destItem = destSlotCont[destIx];
        // && binds before ||, so this returns for a different item or for a full stack; an empty
        // slot gives a null capacity, and null <= 0 is false, so it passes.
        if (destItem != null && destItem.id != sourceItem.id || destItem?.RemainingCapacity(destSlotCont) <= 0) { return; }
        ContainerManager.instance.TryPerformAction(new()
        {
            sourceContainerId = dragContId,
            sourceIndex = dragIx,
            sourceItem = sourceItem,
            destContainerId = destContId,
            destExpectedItem = destItem,
            destIndex = destIx,
            sourceAmt = 1
        });
    }
    /// <summary>
    /// Resolves a drag release over a hotbar slot. Releasing over slot 0 selects it; releasing over
    /// the origin fills it back if it is empty; releasing over another slot merges, or swaps
    /// through the origin slot. The drag always ends at the bottom, except when there was no
    /// hovered slot.
    /// </summary>
    void HandleDragReleased(int? hoveredIx)
    {
        if (hoveredIx == null) { /*No hovered slot, keep drag source*/ return; }
        var (dragContId, dragIx, dragSourceCont) = inv.CombinedIxToContainerIdAndIndex(0);

        if (hoveredIx.Value == 0)
        {
            /*Dropped in same slot, don't move, just select.*/
            inv.SetSelectedHotbarSlot(hoveredIx.Value);
        }
        else if (hoveredIx.Value == dragOriginSlot)
        {
            /*Moved from a slot but not holding object, put object in slot, leave cursor empty.*/
            var (_, destIx, destCont) = inv.CombinedIxToContainerIdAndIndex(hoveredIx.Value);
            if (destCont[destIx] == null) 
            {
                SwapWithDragSlot(hoveredIx.Value);
                inv.SetSelectedHotbarSlot(hoveredIx.Value);
            }
        }
        else if (hoveredIx.Value != 0)
        {
            // Stays true unless a merge happened; the swap at the end then moves the dragged item
            // into the destination slot.
            bool shouldSwapBack = true;

            // Dropped in a different slot
            var (destContId, destIx, destSlotCont) = inv.CombinedIxToContainerIdAndIndex(hoveredIx.Value);
            // Prioritize combining with dest slot if compatible.
            if(dragSourceCont != null && dragSourceCont[dragIx]?.id != null && dragSourceCont[dragIx].id > 0 && destSlotCont[destIx]?.id == dragSourceCont[dragIx].id && destSlotCont[destIx].RemainingCapacity(destSlotCont) > 0)
            {
                // Merging needs a positive item id and a destination stack of the same id with
                // room; no sourceAmt is given, so the whole stack is offered.
                shouldSwapBack = false;
                ContainerManager.instance.TryPerformAction(new()
                {
                    sourceContainerId = dragContId,
                    sourceIndex = dragIx,
                    sourceItem = dragSourceCont[dragIx],
                    destContainerId = destContId,
                    destExpectedItem = destSlotCont[destIx],
                    destIndex = destIx
                });

                // after combining, move what is left in the drag slot back to the empty origin slot
                if (dragOriginSlot > 0)
                {
                    // Whatever could not merge is sent back from slot 0 to the origin slot, but
                    // only if that slot is still empty.
                    var (origContId, origIx, origSourceCont) = inv.CombinedIxToContainerIdAndIndex(dragOriginSlot);
                    if (origSourceCont[origIx] == null)
                    ContainerManager.instance.TryPerformAction(new()
                    {
                        sourceContainerId = origContId,
                        sourceIndex = origIx,
                        sourceItem = origSourceCont[origIx],
                        destContainerId = dragContId,
                        destExpectedItem = dragSourceCont[dragIx],
                        destIndex = dragIx
                    });
                }
            }
            // Otherwise if origin slot is a valid source, just send it back to source.
            else if (dragOriginSlot > 0)
            {
                // Example: dragging A from slot 3 and releasing on slot 5 holding B first moves B
                // into the empty slot 3, then the swap below moves A from slot 0 into slot 5, so A
                // and B trade places.
                var (origContId, origIx, origSourceCont) = inv.CombinedIxToContainerIdAndIndex(dragOriginSlot);
                if(origSourceCont[origIx] == null)
                    ContainerManager.instance.TryPerformAction(new()
                    {
                        sourceContainerId = origContId,
                        sourceIndex = origIx,
                        sourceItem = origSourceCont[origIx],
                        destContainerId = destContId,
                        destExpectedItem = destSlotCont[destIx],
                        destIndex = destIx
                    });
            }

            // shouldswapback being true = original order of ops did not do item swapping, so do it now
            if (shouldSwapBack && dragSourceCont[dragIx] != null)
            {
                var args = new ContainerManager.InvAction() { sourceContainerId = dragContId, sourceIndex = dragIx, sourceItem = dragSourceCont[dragIx], destContainerId = destContId, destExpectedItem = destSlotCont[destIx], destIndex = destIx };
                // For a matching stack, the move is capped at the destination's remaining room,
                // e.g. a count of 10 with 4 room left sets sourceAmt to 4; a full fit leaves
                // sourceAmt unset.
                if (args.sourceItem != null && args.sourceItem.id == args.destExpectedItem?.id)
                {
                    int amt = Mathf.Min(args.sourceItem.count, args.destExpectedItem.RemainingCapacity(args.destContainerId));
                    if (amt != args.sourceItem.count) args.sourceAmt = amt;
                }
                ContainerManager.instance.TryPerformAction(args);

                // Select the new item
                if(hoveredIx.Value == 0)
                    inv.SetSelectedHotbarSlot(0);
            }
        }

        // Clears the drag even when the release did not move anything.
        SetDragSourceSlot(null);
    }

    /// <summary>
    /// Needs a hovered diegetic container; slots whose container disallows the item are skipped.
    /// </summary>
    void ShiftClickedSlot(int ix)
    {
        // Store the item in the hovered container: prefer a matching stack with room for all, then a matching stack with some room, then an empty slot
        var diegeticCont = PController_Interactor.me.HoveredDiegeticContainer;
        if (diegeticCont == null) { return; }
        var (srcContId, srcIx, srcContainer) = inv.CombinedIxToContainerIdAndIndex(ix);
        var args = new ContainerManager.InvAction()
        {
            sourceContainerId = srcContId,
            sourceIndex = srcIx,
            sourceItem = srcContainer[srcIx],
        };
        if (args.sourceItem == null) return;

        int? emptyIx = null;
        int? idealIx = null; // from same ctnr id and enough room to fully contain
        int? secondaryIx = null;
        for(int i = 0; i < diegeticCont.slots.Count; i++)
        {
            var match = diegeticCont.slots[i].item;
            if(diegeticCont.slots[i].container.container.DisallowItem(diegeticCont.slots[i].index, args.sourceItem)) continue;
            // Only the first empty slot is kept, so empty slots fill in order.
            if (match == null) { emptyIx = emptyIx == null ? i : emptyIx; }
            else
            {
                if (match?.id == args.sourceItem.id)
                {
                    var remainingContCapacity = match.RemainingCapacity(diegeticCont.slots[i].container.container);
                    // Full matching stacks are skipped; ideal takes the first stack that fits the
                    // whole count, secondary the first one that fits only part.
                    if (remainingContCapacity == 0) continue;
                    if (remainingContCapacity >= args.sourceItem.count && idealIx == null) idealIx = i;
                    if (remainingContCapacity < args.sourceItem.count && secondaryIx == null) secondaryIx = i;
                }
            }
        }

        int? destIx = null;
        if (idealIx != null) destIx = idealIx;
        else if (secondaryIx != null) destIx = secondaryIx;
        else if (emptyIx != null) destIx = emptyIx;
        if (destIx == null) return;

        var destItem = diegeticCont.slots[destIx.Value].item;
        int destCtnrId = diegeticCont.slots[destIx.Value].container.container.id.Value;
        // Room is the stack size allowed in that container minus what the slot holds, e.g. 20 - 15
        // = 5, so a stack of 8 moves only 5.
        int room = ContainerManager.StackSizeInCont(args.sourceItem, destCtnrId) - (destItem?.count ?? 0);
        args.sourceAmt = Mathf.Min(args.sourceItem.count, room);
        args.destContainerId = destCtnrId;
        args.destIndex = diegeticCont.slots[destIx.Value].index;
        // An empty destination is described with a placeholder item carrying SPECIALDESTID_ANYOPEN
        // instead of null.
        args.destExpectedItem = diegeticCont.slots[destIx.Value].item ?? new() { id = ContainerManager.SPECIALDESTID_ANYOPEN};

        ContainerManager.instance.TryPerformAction(args);
    }

    void PerformNormal()
    {
        // The interactor is given this ray and range so that it uses the cursor ray rather than
        // its own.
        Ray ray = mgr.ScreenPointToRay(MouseFix.pos);
        ray.origin = headCamSpot.position;
        interactor.overrideRay = ray;
        interactor.overrideRange = range;


        // RaycastNonAlloc does not sort hits, so the loop keeps the nearest hit that counts by
        // comparing against dist, which starts at the 4-unit cap.
        int numHits = Physics.RaycastNonAlloc(ray, raycastHits, range, Stuff.HandInteractLayerMask, QueryTriggerInteraction.Collide);
        float dist = 4f;
        float minTriggerDist = 4f;
        AltHoverPlane hoverPlaneHit = null;
        Vector3? hitpoint = null, normal = null;
        for (int i = 0; i < numHits; i++)
        {
            RaycastHit hit = raycastHits[i];
            // minTriggerDist takes the best distance accepted so far whenever a solid collider is
            // seen, and it later caps the free-hand distance.
            if (!hit.collider.isTrigger && dist < minTriggerDist)
                minTriggerDist = dist;
            if (hit.collider.gameObject == mgr.physicsProxy.gameObject)
                continue;
            if (hit.distance > dist)
                continue;
            // Skips this player's own colliders and its physics proxy so the hand does not hover
            // on the player's body.
            if (hit.collider.GetComponentInParent<PController_Alt>() == this)
                continue;
            if (hit.collider.GetComponentInParent<AltHoverPlane>() is AltHoverPlane plane)
            {
                dist = hit.distance;
                hoverPlaneHit = plane;
                hitpoint = hit.point;
                normal = hit.normal;
            }
            else if (hit.collider.GetComponentInParent<InteractionBlocker>() != null || !hit.collider.isTrigger)
            {
                dist = hit.distance;
                hoverPlaneHit = null;
                hitpoint = null;
                normal = null;
            }
        }
        Vector3? dest = null;
        if(hoverPlaneHit != null)
        {
            // Over a hover plane the hand floats 0.15 above the hit along the plane's up axis
            // rather than along the surface normal.
            dest = hitpoint + hoverPlaneHit.transform.up * 0.15f;
        }
        else if (hitpoint != null)
        {
            dest = hitpoint + normal * 0.15f;
        }
        else
        {
            // Free placement takes the smallest of the hit caps, 1, a limit that shrinks to 0.5
            // when looking up, and 0.65 divided by how aligned the ray is with the body's forward.
            // Looking level and straight ahead gives min(4, 4, 1, 1, 0.65) = 0.65.
            float raydirLookCorrect = Mathf.Max(0.2f, Vector3.Dot(ray.direction, mgr.animator.transform.forward));
            dest = ray.origin + Mathf.Min(dist, minTriggerDist, 1f, 1- 0.5f * Mathf.Clamp01(ray.direction.y), 0.65f/ raydirLookCorrect) * ray.direction;
        }

        if (dest != null)
        {
            // The hand target is lowered by 0.2 from the computed point.
            handSync.MoveRightHandTo(dest.Value - Vector3.up * 0.2f);
        }

    }

}
