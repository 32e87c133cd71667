/*
 * Hands out smoke particles, reusing the most recently pooled one before instantiating the prefab,
 * then parents each under the manager. Create depends on instance, which is set once the manager
 * is enabled.
 */
using System.Collections.Generic;
using UnityEngine;
public class SmokeParticleManager : MonoBehaviour
{
    public static SmokeParticleManager instance;
    public GameObject smokePrefab;

    public static List<SmokeParticle> pool = new List<SmokeParticle>();
    public static SmokeParticle Create(Vector3 at, Vector3 normal)
    {
        SmokeParticle particle;
        if(pool.Count > 0)
        {
            particle = pool[pool.Count - 1];
            pool.RemoveAt(pool.Count-1);
            particle.gameObject.SetActive(true);
        }
        else
        particle = Instantiate(instance.smokePrefab).GetComponent<SmokeParticle>();

        particle.transform.parent = instance.transform;
        particle.transform.position = at;
        // normal is set after reactivation has run OnEnable, and before the first Update reads it.
        particle.normal = normal;

        return particle;
    }

    private void OnEnable()
    {
        instance = this;
    }
}
