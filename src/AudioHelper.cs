using UnityEngine;

public static class AudioHelper
{
    /// <summary>
    /// Plays clip from a new object of its own that follows target while target exists and is
    /// destroyed when the clip ends, so it can be called from the OnDisable of the object it follows.
    /// </summary>
    public static async void PlayFollowing(AudioClip clip, float volume, Transform target)
    {
        if (clip == null || target == null || !Application.isPlaying) return;
        var source = new GameObject("PlayFollowing " + clip.name).AddComponent<AudioSource>();
        source.transform.position = target.position;
        source.clip = clip;
        source.volume = volume;
        source.spatialBlend = 1f;
        var groups = AudioSystem.instance?.mixer?.FindMatchingGroups("SoundFX");
        if (groups?.Length > 0) source.outputAudioMixerGroup = groups[0];
        source.Play();
        while (source != null && source.isPlaying)
        {
            if (target != null) source.transform.position = target.position;
            await Awaitable.NextFrameAsync();
        }
        if (source != null) Object.Destroy(source.gameObject);
    }
}
