/*
 * Plays a timed bird-strike sequence that restarts on every enable. The storm starts at once while
 * a white overlay fades out. At 1 s the strike sound plays and the text appears, and the overlay
 * fades out again. A caw plays at 3 s. From 4 s to 6 s the overlay fades to black while the storm
 * fades out, and after 6 s every source that is still playing is stopped.
 */
using UnityEngine;
using UnityEngine.UI;

public class BirdStrikeAudio : MonoBehaviour
{
	public AudioSource storm;
	public AudioSource strike;
	public AudioSource caw;
	public RawImage strikeColor;
	public GameObject text;
	float start;
	int state;
	void OnEnable() {
		start = Time.time;
		state = 0;
		text.SetActive(false);
	}

	void Update() {
		var timeSinceStart = Time.time - start;

		// State 0 lasts one frame only and starts the storm at volume 0.8.
		if (state == 0) {
			state = 1;
			storm.volume = 0.8f;
			storm.Play();
		}

		if (state == 1 && timeSinceStart < 1) {
			var t = Mathf.Clamp01(timeSinceStart);
			strikeColor.color = new Color(1, 1, 1, 1 - t);
		}
		if (state == 1 && timeSinceStart >= 1) {
			state = 2;
			strike.Play();
			text.SetActive(true);
		}
		if (state == 2) {
			var t = Mathf.Clamp01(timeSinceStart - 1);
			strikeColor.color = new Color(1,1,1, 1 - t);
		}

		if (state == 2 && timeSinceStart >= 3) {
			caw.Play();
			state = 3;
		}

		if (state == 3 && timeSinceStart >= 4) {
			// The alpha reaches 1 over 2 seconds, for example 0.5 at 5 s, and the storm volume
			// drops from 0.8 to 0 along with it.
			var t = Mathf.Clamp01((timeSinceStart - 4) * 0.5f);
			strikeColor.color = new Color(0,0,0, t);

			storm.volume = (1 - t) * 0.8f;
			// This check repeats every frame after 6 s, but it only stops sources that are still
			// playing.
			if (timeSinceStart >= 6) {
				if (caw.isPlaying)		caw.Stop();
				if (storm.isPlaying)	storm.Stop();
				if (strike.isPlaying)	strike.Stop();
			}
		}
	}
}
