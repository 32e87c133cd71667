/*
 * An endless item source: at each spot it shows static copies of one item, and when used it spawns
 * a full stack into the player's hotbar. The visuals are plain local copies of the item prefab.
 * Their network components are removed before they are activated, so they never join the network.
 * Interact chooses a hotbar slot and sends a spawn-sourced inventory action, and the display text
 * gives the amount that would be spawned.
 */
using FishNet.Object;
using System.Collections.Generic;
using UnityEngine;

public class Interactable_InfiniteItemBox : Interactable
{
    public int itemId;
    public List<Transform> spots;

    ItemDefinition def;

    void Start()
    {
        // The result is stored in the def field, which Start and ActionDisplayText both read.
        ItemDefinition.TryGet(itemId, out def);

        foreach (var spot in spots)
        {
            var go = Instantiate(def.prefab);
            go.transform.parent = spot;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one * 0.75f;
            // DestroyImmediate removes the network components at once, while the copy is still
            // inactive, so they never run.
            DestroyImmediate(go.GetComponent<NetworkObject>());
            DestroyImmediate(go.GetComponent<FishNet.Component.Transforming.NetworkTransform>());
            go.SetActive(true);
        }
    }

    public override void Interact(PController_Interactor.Mod mod)
    {
        var player = P_PlayerInvController.me;
        if (!ItemDefinition.TryGet(itemId, out var def)) return;

        if (player.hotbar?.container == null)
        {
            Debug.LogWarning("Container null");
            return;
        }
        // The selected slot is used when it is a hotbar slot (combined index n is hotbar slot n-1)
        // and empty; otherwise the first open slot; null means the hotbar is full.
        var hotbarSlot = (player.SelectedHotbarSlot > 0 && player.SelectedHotbarSlot <= player.hotbar.container.Count && player.SelectedItem == null) ? player.SelectedHotbarSlot - 1 : (int?)null;
        // Falls back to the first open slot when the selected slot is out of range or already
        // holds an item.
        hotbarSlot ??= player.hotbar.container.FirstOpenSlot();
        if (hotbarSlot == null)
        {
            Debug.LogWarning("Not valid slot");
            return;
        }
        var amt = def.maxStackSize;
        if (mod == PController_Interactor.Mod.Ctl)
        {
            // With Ctl, one item is spawned; maxStackSize is at least 1, so Min gives 1.
            amt = Mathf.Min(1, amt);
        }
        var action = new ContainerManager.InvAction()
        {
            sourceItem = new Item() { count = amt, id = itemId, durability = 1 },
            sourceContainerId = ContainerManager.SPECIALSOURCEID_SPAWN,
            destContainerId = player.hotbar.container.id.Value,
            destIndex = hotbarSlot.Value,
            destExpectedItem = new Item() { id = ContainerManager.SPECIALDESTID_ANYOPEN },
        };
        ContainerManager.instance.TryPerformAction(action);
    }

    public override string ActionDisplayText(PController_Interactor.Mod mod)
    {
        // The text checks only the first open slot, not the selected slot that Interact prefers.
        var hotbarSlot = P_PlayerInvController.me.hotbar.container.FirstOpenSlot();
        if (hotbarSlot == null) return "Hotbar Full";
        if (def.maxStackSize <= 1) return "Pickup " + def.displayName;
        var amt = def.maxStackSize;
        if (mod == PController_Interactor.Mod.Ctl)
        {
            amt = Mathf.Min(1, amt);
        }
        return $"Pickup {amt}x {def.displayName}";
    }
}
