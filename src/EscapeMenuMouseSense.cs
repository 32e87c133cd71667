/*
 * Wires the plus and minus buttons to scale the mouse sensitivity setting by 1.1 up or down and
 * show it as a percentage.
 */
using TMPro;
using UnityEngine;

public class EscapeMenuMouseSense : MonoBehaviour
{
	public static EscapeMenuMouseSense instance;
	public EscapeMenuButtonBehavior btnMinus;
	public EscapeMenuButtonBehavior btnPlus;
	public TMP_Text senseText;

	/// <summary>
	/// The value -1 marks the sensitivity as not yet loaded, and it is shared by all instances.
	/// </summary>
	static float sense = -1;
	bool initialized;

	void OnEnable() {
		if (!initialized) {
			initialized = true;

			btnPlus.onClick = () => Multiply( 1.1f);
			btnMinus.onClick = () => Multiply( 1/1.1f);
		}
	}

	void Multiply(float factor) {
		if (sense < 0) sense = SettingsManager.Get<float>("mouse_sensitivity");
		// Sensitivity is clamped to the range 0.0001 to 1.
		sense = Mathf.Clamp(sense * factor, 0.0001f, 1f);
		SettingsManager.Set("mouse_sensitivity", sense);
		// The value is shown as a percent with one decimal; 0.2468 is shown as 24.7.
		senseText.text = (Mathf.RoundToInt(sense * 1000) / 10f).ToString();
	}
}
