/*
 * Shows the item in one container slot as a local, non-physical model at this transform, with a
 * floating count label. The model is rebuilt only when the item id changes, but its RenderedItem
 * gets the current item every frame. The label faces the camera and fades with distance.
 */
using TMPro;
using UnityEngine;

public class Diegetic_ItemRenderer : MonoBehaviour
{
    public int index;
    public MonoBehaviour containerProvider;
    public Container_Provider container;
    public bool neverShowCount;
    public Vector3 itemScale = Vector3.one;

    
    private int renderedId = 0;
    private GameObject renderedGo;
    private TextMeshPro countText;
    private Transform cam;
    void OnEnable()
    {
        if (containerProvider is Container_Provider provider) {
            container = provider;
        }

        if (container == null) {
            container = GetComponentInParent<ContainerSpawner>();
        }

        // Created once and kept across enables, so re-enabling adds no second label.
        if (countText == null) {
            var go = new GameObject("count text");
            go.transform.parent = transform;
            countText = go.AddComponent<TextMeshPro>();
            countText.font = Stuff.LitTMProFont;
            countText.enabled = !neverShowCount;
        }

        cam = Camera.main.transform;
    }

    public Item item => container.container == null ? null : container.container[index];

    void Update() {
        if (container.container == null)
            return;

        var slotItem = container.container[index];

        // Compares ids only, so a count change keeps the model; an empty slot is id 0.
        if (slotItem?.id != renderedId) {
            renderedId = slotItem?.id ?? 0;

            if (renderedGo)
                Destroy(renderedGo);

            if (slotItem?.def != null) {
                renderedGo = slotItem.def.SpawnLocalNonPhysical();
                renderedGo.transform.parent = transform;
                renderedGo.transform.localPosition = Vector3.zero;
                renderedGo.transform.localEulerAngles = Vector3.zero;
                renderedGo.transform.localScale = itemScale;
            }
        }
        
        if (renderedGo && renderedGo.TryGetComponent(out RenderedItem renderedItem))
            renderedItem.item = slotItem;
        
        // Full opacity within 2 units of the camera, falling linearly to 0 at 3; at 2.5 units it
        // is 0.5.
        var opac = 1f - Mathf.Clamp01(((cam.position - transform.position).magnitude - 2f));

        // count text
        if (renderedGo && opac > 0f && slotItem != null && slotItem.count > 0 && slotItem.def.maxStackSize > 1) {
            countText.transform.position = transform.position + Vector3.up * 0.3f;
            countText.transform.localScale = Vector3.one * 0.015f;
            var camToThis = Camera.main.transform.position - transform.position;
            countText.transform.LookAt(transform.position - camToThis);
            var flatForward = new Vector3(countText.transform.forward.x, 0f, countText.transform.forward.z).normalized;
            // Pulls the label toward the camera by 0.1 units up close, growing to 0.3 from 1.5
            // units away.
            countText.transform.position -= flatForward * (0.1f + Mathf.Clamp01(camToThis.magnitude - 0.5f) * 0.2f);
            countText.text = $"x{slotItem?.count ?? 0}";
            countText.alignment =
                TextAlignmentOptions.Center;
            countText.color = new Color(1, 1, 1, opac);
            countText.gameObject.SetActive(true);
        } else {
            countText.gameObject.SetActive(false);
        }
    }
}
