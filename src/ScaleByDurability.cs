/*
 * Scales this object on the chosen axes by the durability of the RenderedItem's item on itself or
 * a parent.
 */
using UnityEngine;

public class ScaleByDurability : MonoBehaviour
{
    private Vector3 initialScale;
    public RenderedItem ri;

    public bool scaleX, scaleY, scaleZ;
    
    void OnEnable()
    {
        initialScale = transform.localScale;
        ri = GetComponentInParent<RenderedItem>();
    }

    void Update()
    {
        // Defaults to 1 without an item; durability 0.4 with only scaleY gives 40% of the starting
        // height.
        var t = Mathf.Clamp01(ri?.item?.durability ?? 1f);
        
        transform.localScale = new Vector3(
            initialScale.x * (scaleX ? t : 1f),
            initialScale.y * (scaleY ? t : 1f),
            initialScale.z * (scaleZ ? t : 1f)
        );
    }
}
