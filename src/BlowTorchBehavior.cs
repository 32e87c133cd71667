/*
 * Drives a torch's sound and particles each frame from a PController_Sprayers found among its
 * parents. Having that controller counts as the torch being on, and its IsFiring flag chooses
 * between the firing and idle effects. FixedUpdate keeps searching the parents until the
 * controller is found, so Update treats every frame before then as off. While firing, the base
 * sound loops between two clip times; once firing stops, it plays on from the loop start.
 */
using UnityEngine;

public class BlowTorchBehavior : MonoBehaviour
{
    public TwoLayerParticleSystem particlesFiring;
    public TwoLayerParticleSystem particlesIdle;
    public Transform tipPos;
    public bool isHeld;
    public bool isFiring;
    
    public AudioSource audioTorchBase;
    public float torchBaseTimeLoopStart;
    public float torchBaseTimeLoopEnd;
    
    public AudioSource audioFireClicks;

    /// <summary>
    /// Null until FixedUpdate finds it. Update reads null as off and not firing.
    /// </summary>
    private PController_Sprayers pController_Sprayers;
    private void OnEnable()
    {
        gameObject.AddComponent<AudioEffectsManager>();
    }

    private void FixedUpdate()
    {
        if (pController_Sprayers == null)
        {
            pController_Sprayers = GetComponentInParent<PController_Sprayers>();
        }
    }

    private void Update()
    {
        var toggled = pController_Sprayers != null;
        var firing = pController_Sprayers?.IsFiring ?? false;

        if (toggled && !audioFireClicks.isPlaying)
        {
            audioFireClicks.Play();
        }

        if (!toggled && audioFireClicks.isPlaying)
        {
            audioFireClicks.Stop();
        }
        
        if (toggled && firing)
        {
            // Restarts from zero when the clip is silent or has run more than 0.2 s past the loop
            // end (e.g. end 2.0, time 2.3). Otherwise it jumps back to the loop start.
            if (!audioTorchBase.isPlaying || audioTorchBase.time >= torchBaseTimeLoopEnd + 0.2f)
            {
                audioTorchBase.time = 0;
                audioTorchBase.Play();
            }
            else if (audioTorchBase.time >= torchBaseTimeLoopEnd)
            {
                audioTorchBase.time = torchBaseTimeLoopStart;
            }
        }
        else if (audioTorchBase.isPlaying && audioTorchBase.time < torchBaseTimeLoopStart)
        {
            audioTorchBase.time = torchBaseTimeLoopStart;
        }

        particlesFiring.sub = particlesIdle.sub = pController_Sprayers?.mgr?.sub;
        particlesFiring.emitting = toggled && firing;
        particlesIdle.emitting = toggled && !firing;
        // Reset every frame so the idle particles keep a world-aligned rotation however the torch
        // is held.
        particlesIdle.transform.rotation = Quaternion.identity;
    }
}
