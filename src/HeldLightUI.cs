/*
 * Shows a light icon for the camera's last active point: icon and text are toggled only when light
 * presence changes, while the texture follows whether the light is on every frame.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class HeldLightUI : MonoBehaviour {
	public RawImage lightImg;
	public TMP_Text txt;
	public Texture texUnlit;
	public Texture texLit;
	
	bool lastLightEquipped = true;
	
	// Update is called once per frame
	void Update() {
		var point = CameraMgr.instance?.lastActivePoint;
		
		bool lightEquipped = point?.hasAttachedLight ?? false;
		
		if (lightEquipped != lastLightEquipped) {
			lastLightEquipped = lightEquipped;
			txt.enabled = lightEquipped;
			lightImg.enabled = lightEquipped;
		}
		
		var lightOn = point?.attachedLightIsOn ?? false;
		
		lightImg.texture = lightOn ? texLit : texUnlit;
	}
}
