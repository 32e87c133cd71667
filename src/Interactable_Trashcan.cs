/*
 * Lets the player destroy the selected or dragged item, the whole stack or, with Ctl, just one.
 * The display text and the inventory action both get the amount from GetTrashAmount, so they
 * always agree. The action names the source container and slot and uses the special destroy
 * destination.
 */
using FishNet;
using FishNet.Object;
using UnityEngine;

public class Interactable_Trashcan : Interactable
{
    public override bool CanInteract()
    {
        return PController_Alt.me.SelectedOrDraggedItem != null;
    }
    public override string ActionDisplayText(PController_Interactor.Mod mod)
    {
        var item = PController_Alt.me.SelectedOrDraggedItem;
        if (item?.def == null) return "";
        return "Trash " + item.NameWCount(GetTrashAmount(item, mod));
    }

    /// <summary>
    /// Count 5 without Ctl gives 5; with Ctl, Min(1, 5) gives 1.
    /// </summary>
    int GetTrashAmount(Item item, PController_Interactor.Mod mod)
    {
        var amt = item.count;
        if (mod == PController_Interactor.Mod.Ctl)
        {
            amt = Mathf.Min(1, amt);
        }
        return amt;
    }

    public override void Interact(PController_Interactor.Mod mod)
    {
        var (invId, invIx, inv) = PController_Alt.me.SelectedOrDraggedSourceInfo;
        // The item is read from the source container itself, so a missing container or an empty
        // slot ends the call.
        var item = inv?[invIx];
        if (item?.def == null)
        {
            return;
        }
        ContainerManager.instance.TryPerformAction(new ContainerManager.InvAction()
        {
            sourceContainerId = invId,
            sourceIndex = invIx,
            sourceItem = item,
            sourceAmt = GetTrashAmount(item, mod),
            destContainerId = ContainerManager.SPECIALDEST_DESTROY,
        });
    }
}
