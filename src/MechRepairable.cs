/*
 * Fades two repair hint renderers in while the pneumatic drill's show-mineables started within the
 * last 0.1 s, and out otherwise. Alpha rises at 3 per second (about 0.33 s to full) and falls at 1
 * per second. Renderers are turned off at zero alpha. The repair clip plays when the object is
 * disabled.
 */
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class MechRepairable : MonoBehaviour
{
    public Renderer rendererA;
    public Renderer rendererB;
    public int ix;

	public AudioClip clipRepair;

    [HideInInspector]
    public RenderedSubTile rst;

	public float lastShowAlpha;
	private void OnEnable()
	{
        this.rst = GetComponentInParent<RenderedSubTile>();
        // Instanced so alpha changes don't reach other objects that use the material.
        this.rendererA.sharedMaterial = Instantiate(this.rendererA.sharedMaterial);
        this.rendererB.sharedMaterial = Instantiate(this.rendererB.sharedMaterial);
        // An impossible alpha, so the first Update always applies the clamped state.
        this.lastShowAlpha = -1;
	}

	private void OnDisable()
	{
		AudioHelper.PlayFollowing(clipRepair, 1f, transform);
	}

    private void Update()
    {
        this.UpdateHintAlpha();
    }

    private void UpdateHintAlpha()
    {
	    var delta = -1f;
        // A missing drill controller makes the comparison false, so the hints fade out.
        if(PController_PneumaticDrill.me?.showMineablesStartTime > Time.time - 0.1f)
	    {
			delta = 3f;
	    }
        var showState = Mathf.Clamp01(this.lastShowAlpha + delta * Time.deltaTime);
        if (this.lastShowAlpha != showState)
	    {
		    this.lastShowAlpha = showState;
			rendererA.enabled = this.lastShowAlpha > 0;
            this.rendererA.sharedMaterial.color = this.rendererA.sharedMaterial.color.WithA(this.lastShowAlpha);
            rendererB.enabled = this.lastShowAlpha > 0;
            this.rendererB.sharedMaterial.color = this.rendererB.sharedMaterial.color.WithA(this.lastShowAlpha);
        }
    }
}
