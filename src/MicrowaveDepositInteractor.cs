using UnityEngine;

public class MicrowaveDepositInteractor : Interactable
{
    MicrowaveIngredientsBehavior microwaveIngredientsBehavior;

    void OnEnable()
    {
        microwaveIngredientsBehavior = transform.parent.GetComponentInChildren<MicrowaveIngredientsBehavior>();
    }

    /// <summary>
    /// Builds the transfer of the held or dragged item into the ingredients, capped at what is
    /// still missing, or null when nothing fits.
    /// </summary>
    ContainerManager.InvAction GetAction()
    {
        if (PController_Alt.me == null)
            return null;
        var (cid, i, container) = PController_Alt.me.SelectedOrDraggedSourceInfo;
        var item = container?[i];
        if ((item?.count ?? 0) <= 0)
            return null;
        // Items not in the current recipe are refused, so nothing unrelated can be deposited.
        if (!microwaveIngredientsBehavior.idToReqAndPresent.TryGetValue(item.id, out var a))
            return null;
        var (req, pres) = a;
        // Example: recipe needs 5, 2 already present, player holds 10, so 3 move across.
        var residual = req - pres;
        if(residual <= 0)
            return null;
        int transferAmount = Mathf.Min(residual, item.count);
        return new ContainerManager.InvAction
        {
            sourceAmt = transferAmount,
            sourceContainerId = cid,
            sourceIndex = i,
            sourceItem = item,
            destContainerId = microwaveIngredientsBehavior.ingredients.containerId.Value,
            destExpectedItem = new Item 
            {
                // workaround to allow injecting into SU.containers
                // SU containers expect a specific Item to be present, but Microwave ingredients is a generic container.
                // this special ID is recognised as a mode to place in ANY open slot
                id=ContainerManager.SPECIALDESTID_ANYOPEN
            }
        };
    }

    public override string ActionDisplayText(PController_Interactor.Mod modifier)
    {
        var action = GetAction();
        if (action == null) return null;
        return $"Grind {action.sourceItem.NameWCount(action.sourceAmt)}";
    }

    /// <summary>
    /// A null action from GetAction is passed through unchanged when nothing applies.
    /// </summary>
    public override void Interact(PController_Interactor.Mod modifier)
    {
        ContainerManager.instance.TryPerformAction(GetAction());
    }
}
