/*
 * Pressing the aim action moves the selected item into the first equipment slot that accepts it,
 * as an InvAction sent through ContainerManager. It does nothing without an active look controller
 * of no greater priority.
 */
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;

public class PController_UseItems : PController
{
    P_PlayerInvController inv;
    InputAction useItemAction;

    void OnEnable()
    {
        inv = GetComponent<P_PlayerInvController>();
        useItemAction = InputSystem.actions.FindAction("ADS");
    }

    public override void Perform()
    {
        if (mgr.activeLookInputController == null || mgr.activeLookInputController.priority > priority) return;
        // Any cursor request, such as one from an aiming tool controller, blocks equipping. A
        // missing manager blocks it too.
        if (CursorManager.instance?.cursorRequestors == null || CursorManager.instance.cursorRequestors.Count > 0) return;

        var (givingContainerID, givingIndex, givingContainer) = inv.SelectedItemSlotInfo;
        Item sourceItem = givingContainer?[givingIndex];
        if (sourceItem == null) return;

        // -1 marks "no slot". For example, if slot 0 disallows the item and slot 1 allows it,
        // destIndex becomes 1.
        int destIndex = -1;
        for (int i = 0; i < inv.equipment.data.slotCount; i++)
        {
            if (!inv.equipment.data.DisallowItem(i, sourceItem))
            {
                destIndex = i; break;
            }
        }
        // The slot search runs every frame, even when the action was not pressed this frame.
        if (destIndex == -1) return;

        if (useItemAction.WasPressedThisFrame())
        {
            // The action also records the item now in the destination slot, which may be null,
            // next to the source slot and item.
            ContainerManager.instance.TryPerformAction(new ContainerManager.InvAction() 
            {
                sourceContainerId = givingContainerID,
                sourceIndex = givingIndex,
                sourceItem = givingContainer?[givingIndex],
                destContainerId = inv.equipment.containerId.Value,
                destIndex = destIndex,
                destExpectedItem = inv.equipment[destIndex]
            });
        }
    }
}
