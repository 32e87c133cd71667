/*
 * Shows a 0–1 progress value by stretching and shifting a mask child over a background child.
 * Start takes these as children 0 and 1, so they must exist before UpdateProgress is called.
 */
using UnityEngine;

public class MeshProgressBar : MonoBehaviour
{
    [SerializeField] private float progress;

    [SerializeField] private GameObject background;
    [SerializeField] private GameObject mask;

    private void Start()
    {
        background = transform.GetChild(0).gameObject;
        mask = transform.GetChild(1).gameObject;
    }

    public void UpdateProgress(float f)
    {
        progress = Mathf.Clamp01(f);
        var albedoWidth = background.transform.localScale.x;
        mask.transform.localScale = new Vector3((1 - progress) * albedoWidth, background.transform.localScale.y,
            1);
        // Keeps the mask's right edge at half the width, covering the unfilled part. Width 2 and
        // progress 0.25 give a mask 1.5 wide centered at 0.25, leaving -1 to -0.5 visible.
        mask.transform.localPosition = new Vector3(albedoWidth - mask.transform.localScale.x / 2 - 0.5f*albedoWidth, 0,
            mask.transform.localPosition.z);
    }
}
