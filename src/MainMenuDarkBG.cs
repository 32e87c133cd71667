/*
 * Fades a black backdrop to 90% opacity while the escape menu is shown, using its own material
 * copy.
 */
using UnityEngine;

public class MainMenuDarkBG : MonoBehaviour
{
	Material mat;
	void OnEnable() {
		var renderer = GetComponent<Renderer>();
		renderer.material = mat = Instantiate(renderer.sharedMaterial);
	}

	float t;
    void Update() {
		// The fade runs at 15 per second, so it takes about 0.07 s.
		t = Mathf.Clamp01(t + Time.deltaTime * 15 * (DiegeticEscapeMenu.showing ? 1 : -1));
		mat.color = new Color(0, 0, 0, t * 0.9f);
	}
}
