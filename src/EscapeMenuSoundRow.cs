/*
 * Connects one volume slider and mute button to an AudioMixer parameter named by volumeKey.
 * volumeKey doubles as the SettingsManager key, and the mute flag is stored under volumeKey plus
 * "_mute". Moving the slider clears mute. UpdateVol converts the state to decibels and refreshes
 * the icons and percentage label.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class EscapeMenuSoundRow : MonoBehaviour
{
    int lastPct = -1;
    public TMPro.TMP_Text txtPct;
    public SliderBar sliderBar;
    public Clickable2 btnMute;
    public Image iconMute;
    public Image iconNoMute;

    public AudioMixerGroup volumeMixerGroup;
    public string volumeKey;
    string volumeMuteKey;

    bool initializing;

    void OnEnable()
    {
        initializing = true;

        volumeMuteKey = volumeKey + "_mute";


        btnMute.onSelect = MuteClicked;
        // Handlers are attached before the stored values are set, and initializing stops them from
        // saving during that.
        sliderBar.OnChange = SliderChanged;
        sliderBar.t = SettingsManager.Get(volumeKey, 0.5f);
        btnMute.SetClicked(SettingsManager.Get(volumeMuteKey, "false") == "true");

        iconMute.enabled = btnMute.IsClicked;
        iconNoMute.enabled = !btnMute.IsClicked;

        UpdateVol();
        initializing = false;
    }

    void SliderChanged()
    {
        if (initializing) { return; }
        if (btnMute.IsClicked)
        {
            btnMute.SetClicked(false);
        }
        SettingsManager.Set(volumeKey, sliderBar.t);
        SettingsManager.Set(volumeMuteKey, "false");

        UpdateVol();
    }

    void MuteClicked(object data)
    {
        if (initializing) { return; }
        SettingsManager.Set(volumeMuteKey, btnMute.IsClicked ? "true" : "false");
        UpdateVol();
    }

    void UpdateVol()
    {
        iconMute.enabled = btnMute.IsClicked;
        iconNoMute.enabled = !btnMute.IsClicked;

        if (btnMute.IsClicked)
        {
            volumeMixerGroup.audioMixer.SetFloat(volumeKey, -80);
        }
        else
        {
            // Converts linear volume to decibels as 20*log10(t): 1 gives 0 dB and 0.5 about -6 dB.
            // Below 0.0001 it is -80 dB, the same value log10 reaches at 0.0001, so the curve has
            // no jump.
            float vol = sliderBar.t < 0.0001f ? -80 : Mathf.Log10(Mathf.Clamp01(sliderBar.t)) * 20;
            volumeMixerGroup.audioMixer.SetFloat(volumeKey, vol);
        }

        // For example, t 0.456 shows 46%.
        int pct = Mathf.RoundToInt(sliderBar.t * 100);
        if (pct != lastPct)
        {
            txtPct.text = $"{pct}%";
        }
    }
}
