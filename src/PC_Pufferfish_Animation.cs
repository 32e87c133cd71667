/*
 * Drives the pufferfish shader's wiggle phase and wiggle strength from the controller manager's
 * last local movement speed, smoothing both.
 */
using FishNet.Object;
using UnityEngine;

public class PC_Pufferfish_Animation : PC_Animation
{
    private Material mat;
    private float wiggle;
    private float smoothedStr;
    private float smoothedWiggle;

    private void OnEnable()
    {
        var rend = GetComponentInChildren<Renderer>();
        mat = rend.sharedMaterial = Instantiate(rend.sharedMaterial);
    }

    public override void UpdateAnimator()
    {
        // For example, speed 0.25 gives (0.5 - 0.2) * 2 = 0.6. Speeds below 0.1 give a negative
        // value, so smoothedWiggle falls.
        var t = (Mathf.Clamp01(mgr.lastUpdateLocalMovementSpeed * 2) - 0.2f) * 2;
        smoothedWiggle = Mathf.Clamp01(smoothedWiggle + Time.deltaTime * t);
        wiggle += ((smoothedWiggle * 0.9f) + 0.1f) * Time.deltaTime * 0.6f;
        mat.SetFloat("_WiggleT", wiggle);

        // At speed 0.6 or more the strength rises at 5 per second, and at 0.5 or less it falls at
        // 5 per second. The value sent to the shader ranges from 0.2 to 1.
        smoothedStr = Mathf.Clamp01(smoothedStr +
                                    (Mathf.Clamp01((mgr.lastUpdateLocalMovementSpeed - 0.5f) * 10) - 0.5f) *
                                    Time.deltaTime * 10);
        mat.SetFloat("_WiggleStr", (smoothedStr * 0.8f) + 0.2f);
    }
}
