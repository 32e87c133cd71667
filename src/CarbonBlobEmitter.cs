/*
 * Spawns short-lived spark objects from the prefab and animates them every frame. While emitting
 * is set, Update emits a batch on a timer, then ages each particle in the shared list, growing,
 * moving and tinting it, and destroys it at the end of its life. Emit gives each spark its own
 * material copies, so the color changes in Update stay off the prefab's materials.
 */
using System.Collections.Generic;
using UnityEngine;

public class CarbonBlobEmitter : MonoBehaviour
{
    /// <summary>
    /// Each entry holds the spawn time used to compute its age, the private material copy tinted in
    /// Update, and a random unit direction of travel.
    /// </summary>
    public List<(float birthTime, GameObject obj, Material mat, Vector3 dir)> particles = new List<(float birthTime, GameObject obj, Material mat, Vector3 dir)>();
    public GameObject sparkPrefab;
    public Color startColor = Color.white;
    public Color endColor = Color.red;
    public float particleDuration;
    public float gravityStrength = 0.9f;
    public float particleSpeed;
    public Vector3 scale = new Vector3(0.6f, 0.2f, 1f);
    private int totalParticleCount = 0;
    public float carbonEmissionDelay = 0.1f;
    public int carbonEmitCount = 10;
    private float lastCarbonEmission;
    public bool emitting;

    private void Update()
    {
        if(emitting)
        {
            // At most one batch goes out per frame. With the default 0.1 s delay and count 10 that
            // is about 100 sparks per second, and fewer when frames take longer than the delay.
            if (Time.time - lastCarbonEmission > carbonEmissionDelay)
            {   
                lastCarbonEmission = Time.time;
                Emit(carbonEmitCount);
            }
        }
        // Iterates backwards so that RemoveAt below doesn't skip the entry after a removed one.
        for (int i=particles.Count-1; i>=0; i--)
        {
            // t is age as a fraction of particleDuration, clamped to 0..1, so it reaches exactly 1
            // and the removal check below fires.
            float t = Mathf.Clamp01((Time.time - particles[i].birthTime) / particleDuration);
            var obj = particles[i].obj;
            // Size ramps up over the first 10% of life, stays full until t = 1/3, then shrinks
            // linearly to zero at t = 1; t = 0.05 and t = 2/3 both give 0.5.
            obj.transform.localScale = scale * Mathf.Min(1, t * 10, 1.5f - t * 1.5f);
            // Gravity is scaled by t, so the downward drift is zero at birth and strongest at the
            // end of life.
            obj.transform.position += particles[i].dir * Time.deltaTime * particleSpeed + gravityStrength * Vector3.down * Time.deltaTime * t;
            particles[i].mat.SetColor("_Color", Color.Lerp(startColor, endColor, t));
            if (t == 1)
            {
                // The particle's two material copies go with it.
                Destroy(particles[i].mat);
                Destroy(obj.transform.GetChild(0).GetComponent<Renderer>().sharedMaterial);
                Destroy(obj);
                particles.RemoveAt(i);
                
            }
        }
    }

    public void Emit(int count)
    {
        for(int i=0; i<count; i++)
        {
            var obj = Instantiate(sparkPrefab);
            obj.transform.position = transform.position;
            obj.transform.localScale = Vector3.zero;
            var renderer = obj.GetComponent<Renderer>();
            var material = renderer.material = Instantiate(renderer.sharedMaterial);
            // totalParticleCount only increases, so every spark from this emitter gets a distinct
            // _MeshIx value.
            material.SetInt("_MeshIx", totalParticleCount);
            var lightRend = obj.transform.GetChild(0).GetComponent<Renderer>();
            lightRend.material = Instantiate(lightRend.sharedMaterial);
            lightRend.sharedMaterial.SetInt("_MeshIx", totalParticleCount);
            totalParticleCount++;
            particles.Add((Time.time, obj, material, Random.onUnitSphere));
        }
    }
}
