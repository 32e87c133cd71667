using FishNet.Object;
using UnityEngine;
using System.Collections.Generic;

public class MicrowaveIngredientsBehavior : NetworkBehaviour
{
    // each key is an item ID, and corresponding tuple is a required count and present count, respectively.
    // both are allowed to be 0
    public Dictionary<int, (int, int)> idToReqAndPresent = new Dictionary<int, (int, int)>();
    public Transform dropLocation;
    public bool requirementsMet = false;
    [HideInInspector]
    public ContainerSpawner ingredients;
    MicrowaveBehavior microwaveBehavior; 

    string printItemName;
    private int lastPct = 0;
    private ItemDefinition lastBPDef;

    Dictionary<int, (int, int)> lastReqAndPresent = new Dictionary<int, (int, int)>();

    // dumb way to have this update for listeners, but whatever
    // this isnt even networked bc no reason for it to be
    public int lastReqPresV = 0;

    Dictionary<int, string> idToDisplayName = new Dictionary<int, string>();


    void OnEnable(){
        ingredients = GetComponent<ContainerSpawner>();
        microwaveBehavior = GetComponentInParent<MicrowaveBehavior>();
    }

    /// <summary>
    /// Rebuilds the required and present counts from scratch every frame, so stale ids from an
    /// earlier recipe never survive.
    /// </summary>
    void Update(){
        idToReqAndPresent.Clear();
        idToDisplayName.Clear();

        // rebuild requirements from the print item's cost
        if(ItemDefinition.TryGet(microwaveBehavior.printItemId.Value, out var printItemDef)){
            var cost = printItemDef.Get<ItemDataPrintCost>();
            if(cost != null){
                foreach (var cost_row in cost.costs)
                {
                    idToReqAndPresent[cost_row.id] = (cost_row.count,0);
                }
            }
        }

        // take out all the parts when the print item has changed
        if(lastBPDef != printItemDef || printItemDef == null){
            // Only the controller moves items; other peers just recompute the counts.
            if(IsController){
                for (int i = 0; i < ingredients.Count; i++)
                {
                    if(ingredients[i] != null)
                        ContainerManager.instance.TryPerformAction(new ContainerManager.InvAction{
                            sourceContainerId = ingredients.containerId.Value,
                            sourceAmt = ingredients[i].count,
                            sourceIndex = i,
                            sourceItem = ingredients[i],
                            dropWp = dropLocation.position
                        });
                }
            }
        }

        for (int i = 0; i < ingredients.Count; i++)
        {
            if(ingredients[i] != null){
                // Ids not in the recipe start at zero required, so their whole count counts as
                // excess and is dropped.
                if (!idToReqAndPresent.TryGetValue(ingredients[i].id, out var a))
                {
                    a = (0,0);
                }
                a.Item2 += ingredients[i].count;
                idToReqAndPresent[ingredients[i].id] = a;
                // Residual is the count over the requirement. Example: need 4, slot holds 6, so 2
                // are dropped at dropLocation.
                int residual = a.Item2 - a.Item1;
                bool dropExcess = residual > 0;
                
                // edge case for PODs... this is ugly i know
                if(ingredients[i].id == 33 && PControllerManager.TryGet(Mathf.RoundToInt(ingredients[i].durability), out var pm) && pm.bodyType == "human"){
                    dropExcess = true;
                    // The whole pod drops, however many the recipe asks for.
                    residual = ingredients[i].count;
                    a.Item2 = 0;
                    idToReqAndPresent[ingredients[i].id] = a;
                }

                idToDisplayName[ingredients[i].id] = ingredients[i].DisplayName; 

                if(IsController && dropExcess){
                    ContainerManager.instance.TryPerformAction(new ContainerManager.InvAction{
                        sourceContainerId = ingredients.containerId.Value,
                        sourceAmt = residual,
                        sourceIndex = i,
                        sourceItem = ingredients[i],
                        dropWp = dropLocation.position
                    });
                }
            }
        }

        // A size change or a new print item forces a refresh even if every entry happens to match.
        bool reqChanged = idToReqAndPresent.Count != lastReqAndPresent.Count || lastBPDef != printItemDef;

        foreach (var (id, req_pres) in idToReqAndPresent)
        {
            if(!lastReqAndPresent.TryGetValue(id, out var o) || req_pres.Item1 != o.Item1 || req_pres.Item2 != o.Item2){
                reqChanged = true;
                break;
            }
        }

        if(!reqChanged) return;

        // requirment changes occured. now refresh the internals
        lastReqPresV ++;
        lastReqAndPresent.Clear();
        foreach (var (k, v) in idToReqAndPresent) lastReqAndPresent[k] = v;
        lastBPDef = printItemDef;

        // With no print item name there is nothing to cook, so the requirements are not met.
        requirementsMet = false;
        if((printItemDef?.displayName ?? "") == "") // <-- clear ingredient case 
            return; // <-- skip processing this time around


        printItemName = printItemDef.displayName;
        requirementsMet = printItemDef != null;
        // check minimums met for print. if any underhave -> not okay
        foreach (var id in idToReqAndPresent.Keys)
        {
            var (req, present) = idToReqAndPresent[id];
            if(req > present){
                requirementsMet = false;
            }
        }
    }

    /// <summary>
    /// Destroys the whole contents instead of dropping them.
    /// </summary>
    public void ClearIngredients(){
        for (int i = 0; i < ingredients.Count; i++)
        {
            if(ingredients[i] != null)
                ContainerManager.instance.TryPerformAction(new ContainerManager.InvAction{
                    sourceContainerId = ingredients.containerId.Value,
                    sourceAmt = ingredients[i].count,
                    sourceIndex = i,
                    sourceItem = ingredients[i],
                    destContainerId = ContainerManager.SPECIALDEST_DESTROY
                });
        }
    }
}
