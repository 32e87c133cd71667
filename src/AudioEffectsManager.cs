using UnityEngine;

/// <summary>
/// Added at runtime to an object that makes sound: a low-pass filter muffles its sources while the
/// source or the listener is under water, more when only one of them is. One per object; a repeat
/// AddComponent removes itself.
/// </summary>
public class AudioEffectsManager : MonoBehaviour
{
    public const float CUTOFF_CLEAR = 22000f, CUTOFF_UNDERWATER = 2000f, CUTOFF_THROUGH_SURFACE = 700f;
    static AudioListener listener;
    AudioLowPassFilter filter;

    void Awake()
    {
        if (GetComponents<AudioEffectsManager>().Length > 1) Destroy(this);
    }

    void OnEnable()
    {
        filter = GetComponent<AudioLowPassFilter>();
        if (filter == null) filter = gameObject.AddComponent<AudioLowPassFilter>();
        filter.cutoffFrequency = TargetCutoff();
    }

    float TargetCutoff()
    {
        if (listener == null) listener = FindObjectOfType<AudioListener>();
        bool sourceAir = SubBehaviour.AnyAirAt(transform.position);
        bool listenerAir = listener == null ? sourceAir : SubBehaviour.AnyAirAt(listener.transform.position);
        return sourceAir && listenerAir ? CUTOFF_CLEAR : sourceAir == listenerAir ? CUTOFF_UNDERWATER : CUTOFF_THROUGH_SURFACE;
    }

    void Update()
    {
        // Eases toward the target, about two thirds of the way in 0.1 s.
        filter.cutoffFrequency = Mathf.Lerp(filter.cutoffFrequency, TargetCutoff(), 1f - Mathf.Exp(-10f * Time.deltaTime));
    }
}
