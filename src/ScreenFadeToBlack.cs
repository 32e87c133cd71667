/*
 * Fades a full-screen image to black or back over 0.5 s, controlled by the static SetBlack.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScreenFadeToBlack : MonoBehaviour
{
	public static ScreenFadeToBlack instance;
	/// <summary>
	/// SetBlack only works after an instance has been enabled, because it writes to instance.
	/// </summary>
	public static void SetBlack(bool b) { 
		instance.isBlack = b;
	}

	void OnEnable() {
		instance = this;
		img = GetComponent<RawImage>();
	}
	public float t;
	public bool isBlack;
	RawImage img;

	void Update() {
		// The fade runs at 2 per second, so it takes 0.5 s.
		t = Mathf.Clamp01(t + Time.deltaTime * 2f * (isBlack ? 1 : -1));
		img.color = new Color(0,0,0, t);
	}
}
