/*
 * Makes random sparks: every 0.5 to 3 seconds it plays the audio and starts a timer of sparkDur
 * seconds, during which particles emit and the light brightens, then fades.
 */
using UnityEngine;

public class Sparker : MonoBehaviour
{
    AudioSource audioSource;
    TwoLayerParticleSystem twoLayerParticleSystem;
    Light l;

    float nextSpark;
    float sparkTimer;

    public float sparkDur = 0.4f;

    private void OnEnable()
    {
        audioSource = GetComponent<AudioSource>();
        twoLayerParticleSystem = GetComponent<TwoLayerParticleSystem>();
        l = GetComponent<Light>();

        nextSpark = Time.time + Random.Range(0.5f, 3f);
        sparkTimer = 0;
    }

    void Update()
    {
        // Reads the timer before the decrement, so emission stops one frame later.
        twoLayerParticleSystem.emitting = sparkTimer > 0f;
        sparkTimer = Mathf.Max(0f, sparkTimer - Time.deltaTime);
        // Moves 50 units per second within 0 to 10, so a 0.4 s spark reaches 10 after 0.2 s.
        l.intensity = Mathf.Clamp(l.intensity + Time.deltaTime * 50f * (sparkTimer > 0f ? 1 : -1), 0f, 10);


        if (Time.time > nextSpark)
        {
            sparkTimer = sparkDur;
            nextSpark = Time.time + Random.Range(0.5f, 3f);
            audioSource.Play();
        }

    }
}
