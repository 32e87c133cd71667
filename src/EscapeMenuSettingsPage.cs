/*
 * Loads, shows and saves the mouse sensitivity slider, and exposes the result as the static sense
 * value.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class EscapeMenuSettingsPage : MonoBehaviour
{
    public static EscapeMenuSettingsPage instance;
    /// <summary>
    /// The slider value is clamped to 0.0001..1 and halved, giving 0.00005..0.5. With no instance,
    /// the 0.1 default gives 0.05.
    /// </summary>
    public static float sense => Mathf.Clamp(instance?.senseSlider.t ?? 0.1f, 0.0001f, 1) * 0.5f;

    public SliderBar senseSlider;
    public TMPro.TMP_Text txtPct;

    bool initializing;

    int lastPct = -1;

    void OnEnable()
    {
        instance = this;
        // The flag skips saving while the stored value is loaded into the slider and its label.
        initializing = true;

        senseSlider.t = Mathf.Clamp(SettingsManager.Get("mouse_sensitivity", 0.1f), 0.0001f, 1);
        senseSlider.OnChange = SenseChanged;
        // OnChange is attached after loading, so this explicit call is what fills the label.
        SenseChanged();

        initializing = false;
    }

    void SenseChanged()
    {
        // The label shows t as a percent to one decimal: t 0.1234 rounds to 123, shown as 12.3%.
        int pct = Mathf.RoundToInt(senseSlider.t * 1000);
        if (pct != lastPct)
        {
            lastPct = pct;
            txtPct.text = $"{pct * 0.1f}%";
        }
        if (initializing) { return; }
        SettingsManager.Set("mouse_sensitivity", senseSlider.t);
    }
}
