/*
 * Loads the microphone mute and push-to-talk toggles from SettingsManager on enable. On each click
 * it stores the new state as a "true" or "false" string and pushes it to the local VOIPFollower.
 * Mute also swaps between two icons.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class EscapeMenuSoundPage : MonoBehaviour
{
    public EscapeMenuSoundRow rowMaster;
    public EscapeMenuSoundRow rowMusic;
    public EscapeMenuSoundRow rowSoundFx;
    public EscapeMenuSoundRow rowVoice;
    public Clickable2 btnMicMute;
    public Clickable2 btnMicPTT;
    public Image imgMute;
    public Image imgNoMute;

    bool initializing;

    void OnEnable()
    {
        // The handlers ignore calls while the saved values are loaded.
        initializing = true;

        btnMicMute.SetClicked(SettingsManager.Get("vc_mic_muted", "false") == "true");
        btnMicMute.onSelect = OnMuteChange;

        imgMute.enabled = btnMicMute.IsClicked;
        imgNoMute.enabled = !btnMicMute.IsClicked;

        btnMicPTT.SetClicked(SettingsManager.Get("vc_ptt", "false") == "true");
        btnMicPTT.onSelect = OnPTTChange;

        initializing = false;
    }

    void OnMuteChange(object data)
    {
        if (initializing) { return; }

        imgMute.enabled = btnMicMute.IsClicked;
        imgNoMute.enabled = !btnMicMute.IsClicked;

        SettingsManager.Set("vc_mic_muted", btnMicMute.IsClicked ? "true" : "false");
        // Reads IsClicked, which Clickable2 has already flipped before calling this handler.
        VOIPFollower.me.muteInput = btnMicMute.IsClicked;
    }

    void OnPTTChange(object data)
    {
        if (initializing) { return; }
        SettingsManager.Set("vc_ptt", btnMicPTT.IsClicked ? "true" : "false");
        VOIPFollower.me.ptt = btnMicPTT.IsClicked;
    }
}
