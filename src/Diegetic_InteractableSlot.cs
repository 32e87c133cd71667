/*
 * Lets the player click a slot of a container in the world to put, swap or take items between it
 * and the player's selected or dragged slot. GetAction turns that slot, this slot's item and the
 * modifier key into one InvAction and a label, for both ActionDisplayText and Interact.
 * PerformAsync awaits the server, then selects a hand or hotbar slot the action filled. Update
 * turns that selection into a drag if the mouse or camera moves while Select is held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public class Diegetic_InteractableSlot : Interactable
{
    public int index;
    public MonoBehaviour containerProvider;
    public Container_Provider container;
    
    /// <summary>
    /// When set, an occupied slot offers no action at all, so nothing is taken from it or swapped
    /// into it.
    /// </summary>
    public bool lockWhenOccupied;

    public bool debugLog;
    public string debugStr;

    public Item item => container.container == null ? null : container.container[index];

    public override bool CanTakeItems()
    {
        return true;
    }

    
    private InputAction actionSelect;
    public bool mouseNeverReleased;

    /// <summary>
    /// Resolves container: containerProvider when it implements Container_Provider, otherwise, if
    /// still unset, the nearest ContainerSpawner on this object or a parent.
    /// </summary>
    void OnEnable()
    {
        if (containerProvider is Container_Provider provider) {
            container = provider;
        }

        if (container == null) {
            container = GetComponentInParent<ContainerSpawner>();
        }

        actionSelect = InputSystem.actions.FindAction("Select");
    }

    public override string ActionDisplayText(PController_Interactor.Mod mod) {
        var (action, actionString) = GetAction(mod);

        return actionString;
    }

    (ContainerManager.InvAction, string) GetAction(PController_Interactor.Mod mod) {
        var pinv = P_PlayerInvController.me;
        if (pinv == null || container?.container == null)
            return (null, "");

        if (lockWhenOccupied && item != null)
            return (null, "");

        var (pContId, pIx, pCont) = PController_Alt.me.SelectedOrDraggedSourceInfo;

        // The player's source is this very slot, so any action would move the item onto itself.
        if (pContId == container.container.id.Value && pIx == index) {
            if (debugLog) debugStr = $"Matching contIds";
            return (null, "");
        }

        var pItem = pCont?[pIx];

        // This slot to the player's slot, expecting pItem there; with neverCombineStacks it only
        // fills an empty slot or swaps whole stacks.
        var action = new ContainerManager.InvAction {
            sourceContainerId = container.container.id.Value,
            sourceIndex = index,
            sourceItem = item,
            destContainerId = pContId,
            destIndex = pIx,
            destExpectedItem = pItem,
            neverCombineStacks = true,
        };
        // The player's slot to this slot, the whole stack unless sourceAmt is set below, and
        // allowed to top up the same item.
        var swapped = action.SwapSrcDst();
        swapped.neverCombineStacks = false;
        
        // This slot to any slot of the player's container, trying pIx first, then the backup
        // containers AddBackupDestinations sets.
        var takeAction = action.Clone();
        takeAction.destExpectedItem = ContainerManager.SPECIALITEM_ANYOPEN;
        pinv.AddBackupDestinations(takeAction);

        var sameItem = item?.id == pItem?.id;
        var draggingItemFromHand = pItem != null && PController_Alt.me.IsDragging;

        // Room left in this slot's stack, 0 when empty: max stack 20 with multiplier 2 and 33 here
        // gives 40 - 33 = 7.
        var spaceInStackHeld = (item == null ? 0 : ContainerManager.StackSizeInCont(item, container.container)) - (item?.count ?? 0);

        // Stack into hovered
        if (draggingItemFromHand && sameItem && spaceInStackHeld > 0) {
            if (container.container.DisallowItem(index, pItem)) return (null, "");

            // Only what fits moves: 7 free and 10 held sends 7 and leaves 3 with the player.
            var transferAmt = Mathf.Min(spaceInStackHeld, pItem?.count ?? 0);
            swapped.sourceAmt = transferAmt;
            if (debugLog) debugStr = "Put";
            return (swapped, $"Put {item.NameWCount(transferAmt)}");
        }

        // Swap held item (dropping goes through this too)
        if (draggingItemFromHand) {
            if (container.container.DisallowItem(index, pItem)) {
                if (debugLog) debugStr = "disallow a dd";
                return (null, "");
            }

            if (pCont?.DisallowItem(pIx, item) ?? true) {
                if (debugLog) debugStr = "disallow b dd";
                return (null, "");
            }
            
            if (debugLog) debugStr = "Put/swap";

            // An empty slot takes the whole held stack through the combining action; a different
            // item, or a full stack of the same one, is swapped through the non-combining action.
            if (item == null)
                return (swapped, $"Put {pItem.NameWCount()}");

            return (action, $"Swap for {item.NameWCount()}");
        }

        // Ctrl-click from cont
        // SHIFT-ctrl click from cont
        if ((mod == PController_Interactor.Mod.Ctl 
             || mod == PController_Interactor.Mod.ShiftCtl
             || (item == null))
        ) {
            // Empty
            if (debugLog) debugStr = "ctl";
            // Reached with Ctrl or Shift+Ctrl, or by any click on an empty slot while nothing is
            // dragged; it puts from the player's slot here, so an empty player slot offers
            // nothing.
            if (pItem == null)
                return (null, "");

            var amt = pItem.count;
            if (mod == PController_Interactor.Mod.ShiftCtl) {
                amt = Mathf.Min(1, amt);
            }
            swapped.sourceAmt = amt;
            (var outInfoSrc, var outInfoDest) = ContainerManager.instance.ValidateAction(swapped, true);

            // How many would leave the player's slot in the predicted result: holding 8 and
            // putting 1 leaves 7, so 1; nothing above 0 means no action.
            var deltaPout = pItem.count - (outInfoSrc?.item?.count ?? 0);

            if (outInfoSrc != null && outInfoDest != null && deltaPout > 0)
                return (swapped, $"Put {pItem.NameWCount(amt)}");

            return (null, "");
        }

        // Ctrl-click to cont
        // SHIFT-ctrl click to cont
        if (item != null) {
            var amt = item?.count ?? 0;
            // Here mod is neither Ctrl variant, so a plain click takes the whole stack and Shift
            // takes one item.
            if (mod == PController_Interactor.Mod.Shift) {
                amt = Mathf.Min(1, amt);
            }
            takeAction.sourceAmt = amt;
            (var outInfoSrc, var outInfoDest) = ContainerManager.instance.ValidateAction(takeAction, true);

            // What would leave this slot: 12 here with room for 5 in the chosen player slot leaves
            // 7, so 5.
            var deltaOut = (item?.count ?? 0) - (outInfoSrc?.item?.count ?? 0);

            if (debugLog) debugStr = $"take srcInfo={outInfoSrc} dstInfo={outInfoDest}";

            if (outInfoSrc != null && outInfoDest != null && deltaOut > 0)
                return (takeAction, $"Take {item.NameWCount(amt)}");
        }
        
        return (null, "");
    }

    public override void Interact(PController_Interactor.Mod mod) {
        (var pContId, var pIx, var pCont) = PController_Alt.me.SelectedOrDraggedSourceInfo;

        var pItem = pCont?[pIx];
        var (action, actionText) = GetAction(mod);

        if (action == null)
            return;

        var str = "";
        str += $"pContId = {pContId}\n";
        str += $"pIx = {pIx}\n";
        str += $"pItem?.id = {pItem?.id}\n";
        str += $"mod = {mod}\n";
        str += $"action = {action}\n";
        Debug.Log(str);

        _ = PerformAsync(action);
    }

    private HashSet<int> emptySlots = new();
    /// <summary>
    /// Notes which of the hand slot (0) and hotbar slots (hotbar index plus one) are empty
    /// beforehand, to select one the action filled.
    /// </summary>
    private async Task PerformAsync(ContainerManager.InvAction action) {
        emptySlots.Clear();
        var _pinv = P_PlayerInvController.me;
        if (_pinv.hands[0] == null) emptySlots.Add(0);
        for (var i = 0; i < _pinv.hotbar.Count; i++) {
            if (_pinv.hotbar[i] == null) emptySlots.Add(i+1);
        }
        
        // Stays true only if Update sees no Select release before the server answers; clickMp and
        // clickForward are where drag distance is measured from.
        mouseNeverReleased = true;
        ixSetDragOnMove = null;
        clickMp = MouseFix.pos;
        clickForward = Camera.main.transform.forward;

        aboutToPerform?.Invoke(index, action);

        // Cleared on failure too; a failed action skips afterPerform.
        P_PlayerInvController.me.pickupInProgress = true;
        var result = await ContainerManager.instance.TryPerformAction(action);
        P_PlayerInvController.me.pickupInProgress = false;
        if (!result) {
            Debug.LogWarning($"Inv action failed\naction={action}");
            return;
        }

        var pinv = P_PlayerInvController.me;
        // HashSet order decides which slot wins when several were filled; the loop stops at the
        // first filled one.
        foreach (var ix in emptySlots)
        {
            bool nowFilled = false;
            if (ix == 0 && pinv.hands[0] != null) nowFilled = true;
            if (ix > 0 && pinv.hotbar[ix-1] != null) nowFilled = true;
            if (nowFilled) {
                pinv.SetSelectedHotbarSlot(ix);

                if (pinv.HeldDraggable != null && ix == 0)
                    pinv.SetHeldDraggable(null);

                // Select is still held, so Update may start dragging the newly filled slot.
                if (mouseNeverReleased)
                    ixSetDragOnMove = ix;

                mouseNeverReleased = false;
                break;
            }
        }

        afterPerform?.Invoke(index, action);
    }

    public UnityAction<int, ContainerManager.InvAction> aboutToPerform, afterPerform;
    private Vector2 clickMp;
    private Vector3 clickForward;
    private int? ixSetDragOnMove;

    void Update()
    {
        if (actionSelect.WasReleasedThisFrame()) {
            ixSetDragOnMove = null;
            mouseNeverReleased = false;
        }
        if (ixSetDragOnMove != null) {
            var movedDist = MouseFix.pos - clickMp;
            var camSim = Vector3.Dot(Camera.main.transform.forward, clickForward);
            // Starts the drag after moving more than 30 MouseFix.pos units, or turning the camera
            // more than about 6.8 degrees (dot below 0.993).
            if (movedDist.magnitude > 30f || camSim < 0.993f) {
                PController_Alt.me.SetDragSourceSlot(ixSetDragOnMove.Value);
                ixSetDragOnMove = null;
            }
        }
    }
}
