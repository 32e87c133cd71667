using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Scene singleton holding the game's mixer. On enable it applies the saved volume of each exposed
/// mixer parameter in volumeKeys, the way EscapeMenuSoundRow stores them, so the sound page need
/// not be opened first.
/// </summary>
public class AudioSystem : MonoBehaviour
{
    public static AudioSystem instance;
    public AudioMixer mixer;
    public string[] volumeKeys = new string[0];

    void OnEnable()
    {
        instance = this;
        foreach (var key in volumeKeys)
        {
            float t = SettingsManager.Get(key, 0.5f);
            bool muted = SettingsManager.Get(key + "_mute", "false") == "true";
            mixer.SetFloat(key, muted || t < 0.0001f ? -80f : Mathf.Log10(Mathf.Clamp01(t)) * 20f);
        }
    }
}
