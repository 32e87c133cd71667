/*
 * Shows what sits in slot 0 of the crate's container (count out of stack size, sprite and display
 * name) and turns an interaction into one inventory action. GetAction decides the action: a "put"
 * when the player has a selected or dragged item that can go into slot 0, otherwise a "take" when
 * the crate holds something, otherwise nothing. ActionDisplayText and Interact both call
 * GetAction, so the prompt text describes the same action that Interact performs. Update redraws
 * the UI only when the slot's count or item id changes.
 */
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CrateBehavior : NetInteractable {
    public ContainerSpawner containerSpawner;
    public TMP_Text textCount;
    public TMP_Text textName;
    public Image itemImg;

    /// <summary>
    /// -2 differs from the 0 and -1 that an empty slot yields in Update, so the first Update always
    /// writes the count text, image and name.
    /// </summary>
    private int lastCount = -2;
    private int lastItemId = -2;

    void OnEnable() {
        
    }
    
    void Update()
    {
        Item item = containerSpawner.container?[0];
        int count = item?.count ?? 0;
        if (lastCount != count) {
            lastCount = count;
            
            // The count shows only for a positive count of a defined item; for example, 3 items
            // with a stack size of 10 in this container show "3 / 10".
            if (count > 0 && ItemDefinition.TryGet(item?.id ?? 0, out _)) {
                textCount.text = $"{count} / {ContainerManager.StackSizeInCont(item, containerSpawner.container)}";
            } else {
                textCount.text = "";
            }
        }

        int itemId = item?.id ?? -1;
        if (lastItemId != itemId) {
            lastItemId = itemId;
            // An unknown id, including the -1 for an empty slot, leaves iDef null, which hides the
            // image and clears the name.
            ItemDefinition.TryGet(itemId, out var iDef);
            itemImg.sprite = iDef != null ? iDef.sprite : null;
            itemImg.enabled = itemImg.sprite != null;
            textName.text = iDef != null ? iDef.displayName : "";
        }
    }

    private ContainerManager.InvAction GetAction() {
        var (srcContainerId, srcIndex, srcContainer) = PController_Alt.me.SelectedOrDraggedSourceInfo;
        var playerItem = srcContainer?[srcIndex];
        var item = containerSpawner.container?[0];

        // if user has selected an item and there is room in cont 0
        // then we will store their item in the crate
        if (playerItem != null) {
            // and if we can store that player item in the crate
            if (item == null || playerItem.id == item.id) {
                // With an item already in the crate, room is what its stack has left; with an
                // empty slot, room is a full stack of the player's item in this container.
                int remaining = item?.RemainingCapacity(containerSpawner.container) 
                    ?? ContainerManager.StackSizeInCont(playerItem, containerSpawner.container);
                if (remaining > 0 && playerItem.count > 0) {
                    // Moves as much as fits; for example, a player holding 7 with 4 spaces left
                    // moves 4.
                    int transferAmount = Mathf.Min(playerItem.count, remaining);
                    return new ContainerManager.InvAction {
                        sourceItem = playerItem,
                        sourceAmt = transferAmount,
                        sourceIndex = srcIndex,
                        sourceContainerId = srcContainerId,
                        destContainerId = containerSpawner.containerId.Value,
                        destIndex = 0,
                        destExpectedItem = containerSpawner[0],
                    };
                }
            }
        }

        // if there's an item in the crate
        if (item != null) {
            // Takes at most one stack's worth for the player's source container; for example, 30
            // in the crate with a stack size of 20 there takes 20.
            int maxTransfer = Mathf.Min(item.count, ContainerManager.StackSizeInCont(item, srcContainer));
            
            var invAction = new ContainerManager.InvAction {
                sourceAmt = maxTransfer,
                sourceItem = item,
                sourceContainerId = containerSpawner.containerId.Value,
                sourceIndex = 0,
                destContainerId = srcContainerId,
                destExpectedItem = new Item { id = ContainerManager.SPECIALDESTID_ANYOPEN }
            };
            // The action is handed to the player inventory controller before it is returned, so
            // the one object goes both to the prompt and to TryPerformAction.
            P_PlayerInvController.me.AddBackupDestinations(invAction);
            
            return invAction;
        }

        // Null means no selected item fits and the crate is empty; both callers then show no
        // prompt and do nothing.
        return null;
    }
    
    public override string ActionDisplayText(PController_Interactor.Mod modifier) {
        var invAction = GetAction();
        if (invAction == null)
            return null;

        // An action whose source is the crate's own container is a take; any other source is a
        // put.
        if (invAction.sourceContainerId == containerSpawner?.containerId?.Value)
            return $"Take {invAction.sourceItem.def.displayName}";
        else
            return $"Put {invAction.sourceItem.NameWCount()}";
    }
    
    public override void Interact(PController_Interactor.Mod modifier) {
        var invAction = GetAction();
        if (invAction == null)
            return;

        ContainerManager.debugLog = true;
        ContainerManager.instance.TryPerformAction(invAction);
    }
}
