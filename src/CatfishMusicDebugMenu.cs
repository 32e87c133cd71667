/*
 * Debug panel for tuning the audio sources under the listed objects. After enabling, it collects
 * every AudioSource in their children and loads each one's volume and spatial blend from stored
 * settings. OnSection then draws sliders that write changes back both to the source and to
 * settings. allSources and settingsKeys are parallel lists that share an index and are rebuilt
 * together on each enable.
 */
using System.Collections.Generic;
using UnityEngine;

public class CatfishMusicDebugMenu : CustomDebugSection
{
    public List<GameObject> allAudioObjs = new List<GameObject>();
    private List<AudioSource> allSources = new List<AudioSource>();
    private List<(string volume, string spatialblend)> settingsKeys = new List<(string volume, string spatialblend)>();

    public override void DebugOnEnable()
    {
        AsyncDebugOnEnable();
    }

    async void AsyncDebugOnEnable()
    {
        //Wait required or else the allAudioObjs will just be empty at the time of execution
        await Awaitable.WaitForSecondsAsync(1f);
        // Reused buffer: GetComponentsInChildren fills it, so it is cleared before each object.
        List<AudioSource> audioSources = new List<AudioSource>() { };
        // Clearing first stops a repeated enable from duplicating entries; until the wait ends,
        // the panel lists no sources.
        allSources.Clear();
        settingsKeys.Clear();
        foreach (GameObject audioObj in allAudioObjs)
        {
            if (audioObj == null) continue;
            audioSources.Clear();
            audioObj.GetComponentsInChildren<AudioSource>(audioSources);
            foreach (AudioSource src in audioSources)
            {
                allSources.Add(src);
                // Keys come from the clip name. For a source with no clip the name adds empty
                // text, so all such sources share one pair of keys.
                var keys = ("debug_catfish_" + src.clip?.name + "_volume", "debug_catfish_" + src.clip?.name + "_spatialblend");
                settingsKeys.Add(keys);
                src.volume = SettingsManager.Get(keys.Item1, src.volume);
                src.spatialBlend = SettingsManager.Get(keys.Item2, src.spatialBlend);
            }
        }
    }

    public override void OnSection()
    {
        GUILayout.Label($"t={CatfishBehavior.debugT}");
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        // First column: clip names, marked with P while the source is playing.
        foreach (AudioSource src in allSources)
        {
            GUILayout.Label((src.isPlaying ? "P " : "  ") + src.clip?.name);
        }
        GUILayout.EndVertical();
        GUILayout.BeginVertical();
        for (int i = 0; i < allSources.Count; i++)
        {
            AudioSource src = allSources[i];
            GUILayout.BeginHorizontal();
            if(GUILayout.Button("P"))
            {
                src.Play();
            }
            GUILayout.Label("vol:", GUILayout.Width(30));
            // The setting is written only when the slider actually moved, not on every redraw;
            // index i picks the matching keys from the parallel list.
            float newVal = GUILayout.HorizontalSlider(src.volume, 0, 1);
            if(newVal != src.volume)
            {
                src.volume = newVal;
                SettingsManager.Set(settingsKeys[i].volume, src.volume);
            }
            GUILayout.EndHorizontal();
        }
        GUILayout.EndVertical();
        GUILayout.BeginVertical();
        // The third column repeats the same pattern for spatial blend.
        for (int i = 0; i < allSources.Count; i++)
        {
            AudioSource src = allSources[i];
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("sp:", "spatial blend"), GUILayout.Width(30));
            float newVal = GUILayout.HorizontalSlider(src.spatialBlend, 0, 1);
            if (newVal != src.spatialBlend)
            {
                src.spatialBlend = newVal;
                SettingsManager.Set(settingsKeys[i].spatialblend, src.spatialBlend);
            }
            GUILayout.EndHorizontal();
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
    }
}
