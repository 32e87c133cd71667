using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A catfish's music. t runs from 0 at farDistance from the listener to 1 at nearDistance; of n
/// music layers, layer i plays while t is over i/n, so the first starts as the catfish comes in
/// range and the last only close by. debugT is the latest t, for the catfish debug section.
/// </summary>
public class CatfishBehavior : MonoBehaviour
{
    public static float debugT;
    public float nearDistance = 10f;
    public float farDistance = 60f;
    public List<AudioSource> musicLayers = new List<AudioSource>();

    static AudioListener listener;

    void Update()
    {
        if (listener == null) listener = FindObjectOfType<AudioListener>();
        if (listener == null) return;
        float dist = (listener.transform.position - transform.position).magnitude;
        float t = debugT = Mathf.Clamp01((farDistance - dist) / (farDistance - nearDistance));
        for (int i = 0; i < musicLayers.Count; i++)
        {
            var layer = musicLayers[i];
            bool on = t > (float)i / musicLayers.Count;
            if (on && !layer.isPlaying) layer.Play();
            else if (!on && layer.isPlaying) layer.Stop();
        }
    }

    void OnDisable()
    {
        foreach (var layer in musicLayers) if (layer != null) layer.Stop();
    }
}
