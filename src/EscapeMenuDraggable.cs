/*
 * Works as a volume slider in the escape menu. On the first enable it loads its value from
 * settings and places the handle. A drag maps the hit point to t, moves the handle, and writes
 * decibels to the mixer and t to settings.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UIElements;

public class EscapeMenuDraggable : MonoBehaviour {
	public float defaultVolume;
	public float t;
	public GameObject handle;
	public bool hovered;

	public AudioMixerGroup volumeMixerGroup;
	public string volumeKey;

	Material mat;
	float hoverT;
	public Color hoverColor = Color.green;
	Color idleColor;

	bool initialized;
	Vector3 initialPos;

	void OnEnable() {
		var ren = GetComponent<Renderer>();
		if (!initialized) {
			initialPos = handle.transform.localPosition;
			initialized = true;
			ren.sharedMaterial = mat = Instantiate(ren.sharedMaterial);
			idleColor = mat.color;
			t = SettingsManager.Get<float>(volumeKey);
			// The handle travels ±0.66 local units: t 0 gives -0.66, t 0.5 gives the centre, and t
			// 1 gives +0.66.
			handle.transform.localPosition = initialPos + Vector3.right * 0.66f * 2 * (t - 0.5f);
		}
	}

	public void Click(Vector3 wp) {
		// Local x from -0.5 to 0.5 across the slider maps to t from 0 to 1.
		t = transform.worldToLocalMatrix.MultiplyPoint(wp).x + 0.5f;
		handle.transform.localPosition = initialPos + Vector3.right * 0.66f * 2 * (t - 0.5f);
		if (volumeMixerGroup != null) {
			// The decibel value is 20·log10(t); for example, t 0.5 gives about -6 dB and t 1 gives
			// 0 dB.
			float decibels = t < 0.0001f ? 0 : Mathf.Log10(Mathf.Clamp01(t)) * 20;
			volumeMixerGroup.audioMixer.SetFloat(volumeKey, decibels);
			// t is saved only when a mixer group is set.
			SettingsManager.Set(volumeKey, t);
		}
	}

	void Update() {
		hoverT = Mathf.Clamp01(hoverT + Time.deltaTime * 15 * (hovered ? 1 : -1));
		mat.color = Color.Lerp(idleColor, hoverColor, hoverT);
		hovered = false;
	}
}
