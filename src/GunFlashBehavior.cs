/*
 * Muzzle flash effect. On its first Update it emits ten smoke puffs along its forward axis. Its
 * visuals shrink to nothing over 0.1 s, and the server despawns and destroys it after two seconds.
 */
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

public class GunFlashBehavior : NetworkBehaviour
{
    public GameObject visuals;
    private float timeCreated;
    private bool smoked;
    
    private void OnEnable()
    {
        timeCreated = Time.time;
        // Reset here so a reused object emits its smoke again.
        smoked = false;
    }

    private void Update()
    {
        if (!smoked)
        {
            smoked = true;
            for (var i = 0; i < 10; i++)
            {
                SmokeParticleManager.Create(transform.position, transform.forward);
            }
        }
        var ft = Mathf.Clamp01((Time.time - timeCreated) / 0.1f);
        visuals.transform.localScale = Vector3.one * (1 - ft);
        
        if (IsServerStarted && Time.time - timeCreated > 2)
        {
            Despawn(gameObject);
            Destroy(gameObject);
        }
    }
}
