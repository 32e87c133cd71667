/*
 * Mirrors a player's equipment slots onto the character model. Perform compares each slot's item
 * id with the id last rendered there; on a change, or on the first frame after enable, it drops
 * the old item's clothing name, adds the new one, replaces the spawned equipped prefab, and then
 * shows or hides the togglable character meshes by name. LatePerform passes the manager to each
 * spawned RenderedItem and runs its afterBodyUpdate callback.
 */
using System.Collections.Generic;
using UnityEngine;

public class PController_EquipmentRenderer : PController
{
    public GameObject character;
    private P_PlayerInvController playerInv;

    /// <summary>
    /// Renderer objects under character that equipment may show or hide, chosen in OnEnable.
    /// </summary>
    public List<GameObject> charRenderers = new List<GameObject>();
    /// <summary>
    /// Id last rendered per slot; 0 matches an empty slot, since a null item is treated as id 0.
    /// </summary>
    private List<int> renderedIds = new List<int>();
    /// <summary>
    /// A set, so a name contributed by two slots is one entry and unequipping either one removes
    /// it.
    /// </summary>
    private HashSet<string> namesToShow = new HashSet<string>();
    /// <summary>
    /// Spawned prefab per slot, kept at the same index as renderedIds.
    /// </summary>
    private List<GameObject> wornObjects = new List<GameObject>();
    private bool firstRender;

    void OnEnable()
    {
        playerInv = GetComponent<P_PlayerInvController>();
        var renderers = new List<Renderer>();
        // Passing true also collects inactive renderers, which the toggling needs because hidden
        // meshes start inactive.
        character.GetComponentsInChildren(true, renderers);
        charRenderers.Clear();
        foreach (var r in renderers)
            charRenderers.Add(r.gameObject);
        // Meshes active in the prefab are always-on body parts; only the ones inactive at enable,
        // or shown by equipment worn then, are toggled by equipment.
        for (int i = charRenderers.Count - 1; i >= 0; i--)
            if (charRenderers[i].gameObject.activeSelf && !namesToShow.Contains(charRenderers[i].name))
                charRenderers.RemoveAt(i);
        firstRender = true;
    }

    void OnDisable()
    {
        for (int i = 0; i < wornObjects.Count; i++)
            if (wornObjects[i])
            {
                // Spawned items are destroyed on disable; the first Perform after enable spawns
                // them again.
                Destroy(wornObjects[i]);
                wornObjects[i] = null;
            }
    }

    public override bool ShouldRun()
    {
        return true;
    }

    public override void Perform()
    {
        // The slot lists only ever grow to the container size; if the inventory chain is null the
        // comparison is false and nothing is added.
        while (renderedIds.Count < playerInv?.equipment?.container?.Count)
        {
            renderedIds.Add(0);
            wornObjects.Add(null);
        }

        var namesChanged = false;
        for (int i = 0; i < renderedIds.Count; i++)
        {
            var item = playerInv.equipment[i];
            var newId = item?.id ?? 0;
            // For an unchanged id the spawned object is kept and only pointed at the slot's
            // current item instance.
            if (renderedIds[i] == newId && !firstRender)
            {
                if (wornObjects[i] && wornObjects[i].TryGetComponent(out RenderedItem ri))
                    ri.item = item;
                continue;
            }

            if (ItemDefinition.TryGet(renderedIds[i], out var oldDef))
            {
                var oldClothingNameToDisable = oldDef?.Get<EquipData>()?.characterClothingObjectName;
                if (oldClothingNameToDisable != "")
                {
                    namesChanged = true;
                    namesToShow.Remove(oldClothingNameToDisable);
                }
            }

            var equipData = item?.def?.Get<EquipData>();
            // Only a non-empty clothing name is added; an empty or missing one leaves the set
            // unchanged.
            if ((equipData?.characterClothingObjectName ?? "") != "")
            {
                namesChanged = true;
                namesToShow.Add(equipData?.characterClothingObjectName ?? "");
            }
            if (wornObjects[i])
            {
                Destroy(wornObjects[i]);
                wornObjects[i] = null;
            }
            // The prefab is parented here at zero local offset and rotation, so it moves with the
            // body.
            if (equipData?.equippedPrefab)
            {
                var wornObject = Instantiate(equipData.equippedPrefab);
                wornObject.transform.parent = transform;
                wornObject.transform.localPosition = Vector3.zero;
                wornObject.transform.localRotation = Quaternion.identity;
                if (wornObject.TryGetComponent(out RenderedItem newItem))
                    newItem.item = item;
                wornObjects[i] = wornObject;
            }

            renderedIds[i] = newId;
        }

        // Meshes are toggled only when the set changed, or on the first pass so they match
        // namesToShow after enable.
        if (namesChanged || firstRender)
            foreach (var r in charRenderers)
                r.gameObject.SetActive(namesToShow.Contains(r.name));
        firstRender = false;
    }

    public override void LatePerform()
    {
        mgr.headCameraPoint.blurryUnderWater = true;
        // Runs in slot order, only for spawned objects whose RenderedItem has afterBodyUpdate set,
        // with the manager assigned just before each call.
        foreach (var item in wornObjects)
            if (item && item.TryGetComponent(out RenderedItem ri) && ri.afterBodyUpdate != null)
            {
                ri.pControllerManager = mgr;
                ri.afterBodyUpdate();
            }
    }
}
