/*
 * Shows the sprite and name of the item a blueprint stands for, using the whole part of its item's
 * durability as the ItemDefinition id. Within 11 units of the main camera the label fades in and
 * is mirrored when seen from behind; beyond that it is cleared. Sprite and name are reassigned
 * only when the id or the near/far state changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BlueprintBehavior : MonoBehaviour
{
    public Image itemSprite;
    public TMP_Text itemName;
    public Transform canvas;
    public float alignment;
    private RenderedItem ri;
    private int lastId;
    private bool lastFar;
    private Camera cam;
    public bool lastWrongDir;

    private void OnEnable()
    {
        ri = GetComponent<RenderedItem>();
        cam = Camera.main;
    }

    private void Update()
    {
        var dir = cam.transform.position - transform.position;
        var far = dir.sqrMagnitude > 11 * 11;

        // e.g. durability 16.0 gives id 16; no item gives 0.
        var w = ri.item?.durability ?? 0;
        var wId = Mathf.FloorToInt(w);

        if (!far)
        {
            // Fully opaque up to 8 units, half at 9 (1 - 1 * 0.5 = 0.5), gone from 10 on.
            var fadeT = Mathf.Clamp01(1 - (dir.magnitude - 8) * 0.5f);
            alignment = Vector3.Dot(transform.forward, cam.transform.forward);
            // Positive when the canvas faces the same way as the camera, so the camera sees its
            // back.
            var wrongDir = alignment > 0;
            if (wrongDir != lastWrongDir)
            {
                lastWrongDir = wrongDir;
                var neg = wrongDir ? -1 : 1;
                // Flips the z offset and the x and z scale signs so the text reads the right way
                // from the other side. Abs keeps repeated flips from compounding.
                canvas.transform.localPosition = canvas.transform.localPosition.WithZ(
                    Mathf.Abs(canvas.transform.localPosition.z) * neg);
                canvas.transform.localScale = canvas.transform.localScale.WithZ(Mathf.Abs(canvas.transform.localScale.z) * neg).WithX(Mathf.Abs(canvas.transform.localScale.x) * neg);
            }

            itemSprite.color = itemName.color = new Color(1, 1, 1, fadeT);
        }

        if (wId == lastId && lastFar == far) return;
        lastFar = far;
        lastId = wId;

        ItemDefinition def = null;
        if (!far)
            ItemDefinition.TryGet(wId, out def);

        itemSprite.sprite = def?.sprite;
        itemName.text = def?.displayName ?? "";
    }
}
