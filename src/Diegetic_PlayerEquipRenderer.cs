/*
 * Shows on the character only the skinned mesh named by the equipped item's EquipData, hiding all
 * others.
 */
using System.Collections.Generic;
using UnityEngine;

public class Diegetic_PlayerEquipRenderer : MonoBehaviour
{
    public int index;
    public ContainerSpawner container;
    public GameObject character;
    /// <summary>
    /// -1 makes the first Update run even for an empty slot (id 0), hiding every mesh.
    /// </summary>
    int renderedId = -1;

    private List<SkinnedMeshRenderer> charRenderers = new();
    void Update()
    {
        if (container?.container == null)
            return;

        var item = container.container[index];

        var id = item?.id ?? 0;
        if (id == renderedId)
            return;
        renderedId = id;

        var charModelName = item?.def?.Get<EquipData>()?.characterClothingObjectName ?? "";
        character.GetComponentsInChildren<SkinnedMeshRenderer>(true, charRenderers);
        foreach (var charRenderer in charRenderers) {
            charRenderer.gameObject.SetActive(charModelName != "" && charRenderer.name == charModelName);
        }
    }
}
