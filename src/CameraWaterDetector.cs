/*
 * Turns the underwater filter on and off depending on whether the camera position is in air. It
 * sets the filter's shared material alpha for the blurry or clear look.
 */
using UnityEngine;

public class CameraWaterDetector : MonoBehaviour
{
	public GameObject waterFilter;
	public bool lastAir, lastBlurry;
	Material waterMat;
	private void OnEnable() {
		lastAir = waterFilter.activeSelf;
		waterMat = waterFilter.GetComponent<MeshRenderer>().sharedMaterial;
	}

	public void Check(bool blurryUnderWater) {
		var air = SubBehaviour.AnyAirAt(transform.position);
		// Work is done only on a change, and lastBlurry starts false, so the first call with true
		// applies the blurry alpha.
		if (air != lastAir || blurryUnderWater != lastBlurry) {
			lastAir = air;
			lastBlurry = blurryUnderWater;
			waterFilter.SetActive(!air);

			// The alpha is 0.1 when blurry and 0.02 when clear.
			waterMat.color = waterMat.color.WithA(blurryUnderWater ? 0.1f : 0.02f);
		}
	}
}
