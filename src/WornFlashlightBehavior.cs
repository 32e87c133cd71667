/*
 * Places a worn flashlight model near the wearer's head and aims it at the synced look position.
 * It lights when the toggle is on and the item in the container's first slot has charge. This runs
 * after each body update. The head, look sync and toggle are looked up lazily, and the method
 * returns early until each is found. Material slot 1 swaps between lit and unlit, and a click
 * plays on each change.
 */
using System.Collections.Generic;
using UnityEngine;

public class WornFlashlightBehavior : MonoBehaviour
{
    public GameObject flashlightModel;
    public Light flashlightLight;
    public AudioSource clickSource;
    public Renderer flashlightRenderer;
    public Material litMaterial;
    public Material unlitMaterial;

    private RenderedItem ri;
    private Transform head;
    private PController_LookDirectionSync lookDirSync;
    private PController_ToggleLight toggleLight;
    private bool lastLit;

    /// <summary>
    /// Reused list for reading and writing the shared materials. The renderer must have a material
    /// slot 1.
    /// </summary>
    private List<Material> mats = new List<Material>();

    private void OnEnable()
    {
        ri = GetComponent<RenderedItem>();
        ri.afterBodyUpdate += AfterBodyUpdate;

        flashlightLight.enabled = false;
        flashlightRenderer.GetSharedMaterials(mats);
        mats[1] = unlitMaterial;
        flashlightRenderer.SetSharedMaterials(mats);
    }

    private void OnDisable()
    {
        ri.afterBodyUpdate -= AfterBodyUpdate;
    }

    private void AfterBodyUpdate()
    {
        if (head == null)
        {
            // Fixed bone path under the parent; nothing happens until it resolves.
            head = transform.parent.Find("character/Mini Simple Armature/Hips/Spine/Spine1/Spine2/Neck/Head");
        }

        if (head == null) return;

        if (lookDirSync == null)
        {
            lookDirSync = GetComponentInParent<PController_LookDirectionSync>();
        }
        
        if (lookDirSync == null) return;
        
        var item = ri.container?[0];

        if (toggleLight == null)
        {
            toggleLight = GetComponentInParent<PController_ToggleLight>();
            // Sets the starting lit state and material without a click when the toggle is first
            // found.
            lastLit = toggleLight != null && toggleLight.LightsLit && item?.durability > 0;

            flashlightRenderer.GetSharedMaterials(mats);
            mats[1] = lastLit ? litMaterial : unlitMaterial;
            flashlightRenderer.SetSharedMaterials(mats);
        }
        
        if (toggleLight == null) return;

        flashlightModel.transform.position = head.transform.position + head.transform.up * 0.5f + head.transform.right * 0.5f;
        flashlightModel.transform.LookAt(lookDirSync.LookPosWorld);

        // A null item makes the lifted comparison false, so without an item the light stays off.
        var lit = toggleLight.LightsLit && item?.durability > 0;
        flashlightLight.enabled = lit;

        if (lit != lastLit)
        {
            lastLit = lit;
            clickSource.Play();
            
            flashlightRenderer.GetSharedMaterials(mats);
            mats[1] = lastLit ? litMaterial : unlitMaterial;
            flashlightRenderer.SetSharedMaterials(mats);
        }

        // Only the container's controller drains charge. At 60 fps each frame removes (1/60) /
        // 1800 ≈ 0.0000093. The clamp stops it at 0, which turns the light off on the next call.
        if (item != null && ContainerManager.instance.IsController && lit)
        {
            // Drains a full charge over 30 minutes of being lit.
            item.durability = Mathf.Clamp01(item.durability - Time.deltaTime / (30 * 60));
            // Marks the worn item's container dirty after each drain step.
            ContainerManager.SERVER_MarkDirty(ri.item.containerId);
        }
    }
}
