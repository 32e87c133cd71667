/*
 * Plays a random blast clip, smoke and shrinking visuals when enabled, and on the controlling
 * instance punches one hole into nearby holeable surfaces. ControllerStart runs once, from the
 * first Update on the controller. It gathers holeables in a small sphere and gives up if an
 * existing hole lies close enough. Otherwise it spawns a hole prefab tied to a sub and registers
 * it with every gathered holeable. The server despawns and destroys the object two seconds after
 * it was enabled.
 */
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

public class BulletExplosionBehavior : NetworkBehaviour
{
    public List<Transform> sparks;
    public List<AudioClip> clips;

    /// <summary>
    /// Static buffers shared by all instances. At most 100 colliders are read per query, and
    /// holeables is cleared before each use.
    /// </summary>
    private static Collider[] hitColliders = new Collider[100];
    private static HashSet<Holeable> holeables = new HashSet<Holeable>();


    private float timeCreated;
    public GameObject visuals;
    
    private bool smoked;
    private bool controllerStarted;
    private void OnEnable()
    {
        
        gameObject.AddComponent<AudioEffectsManager>();
        var audioSource = GetComponent<AudioSource>();
        audioSource.clip = clips[Random.Range(0, clips.Count)];
        audioSource.Play();
        timeCreated = Time.time;
        foreach (var t in sparks)
        {
            t.localRotation = Random.rotationUniform;
        }
    }

    private void Update()
    {
        ControllerStart();
        if (!smoked) 
        {
            smoked = true;
            for (var i = 0; i < 30; i++)
            {
                SmokeParticleManager.Create(transform.position, transform.up);
            }
        }
        // Visuals shrink from full size to zero over 0.1 s; e.g. 0.05 s in gives scale 0.5.
        var ft = Mathf.Clamp01((Time.time - timeCreated) / 0.1f);
        visuals.transform.localScale = Vector3.one * (1 - ft);
        
        if (IsServerStarted && Time.time - timeCreated > 2)
        {
            Despawn(gameObject);
            Destroy(gameObject);
        }
    }

    private void ControllerStart()
    {
        if (controllerStarted || !IsController) return;
        controllerStarted = true;
        
        var hitCount = Physics.OverlapSphereNonAlloc(transform.position, 0.33749998f, hitColliders,
            -1, QueryTriggerInteraction.Collide);

        holeables.Clear();
        SubBehaviour closestSub = null;
        bool alreadyExists = false;
        Holeable closestHoleable = null;
        float closestHoleableDist = 0;
        var toleranceSize = new Vector3(0.75f, 0.35f, 0.75f);
        
        for (var i = 0; i < hitCount; i++)
        {
            var potentialCol = hitColliders[i];
            // Holeables already holding MAX_HOLES holes are not gathered.
            if (potentialCol.TryGetOrParent(out Holeable holeable) && holeable.holes.Count < Holeable.MAX_HOLES)
            {
                holeables.Add(holeable);
                // Set on every match, so it ends as the sub of the last holeable gathered.
                closestSub = holeable.GetComponentInParent<SubBehaviour>();

                var dist = (potentialCol.ClosestPoint(transform.position) - transform.position).magnitude;
                if (closestHoleable == null || dist < closestHoleableDist)
                {
                    closestHoleableDist = dist;
                    closestHoleable = holeable;
                }

            }

            if (potentialCol.TryGetComponent<HoleBehavior>(out var existingHole))
            {
                var dif = existingHole.transform.position - transform.position;

                // Counts as the same hole when each axis offset is within 15% of the hole size
                // plus tolerance. e.g. a hole x size of 1 allows |dx| < (1 + 0.75) * 0.15 =
                // 0.2625.
                if (Mathf.Abs(dif.x) < (existingHole.size.Value.x + toleranceSize.x) * 0.15f &&
                    Mathf.Abs(dif.y) < (existingHole.size.Value.y + toleranceSize.y) * 0.15f &&
                    Mathf.Abs(dif.z) < (existingHole.size.Value.z + toleranceSize.z) * 0.15f)
                {
                    alreadyExists = true;
                    break;
                }
            }
        }

        // No hole is made when nothing holeable was hit, no sub was found, or a hole already sits
        // here.
        if (holeables.Count == 0 || closestSub == null || alreadyExists || closestHoleable == null) return;
        //Valid holeable, create hole.
        var newHoleGo = Instantiate(Stuff.HolePrefab);
        var holeBehavior = newHoleGo.GetComponent<HoleBehavior>();

        // Position, sub and holeable are set before Spawn puts the object on the network; the
        // second init runs once it is spawned.
        holeBehavior.InitHoleServerPreSpawn(transform.position, closestSub, closestHoleable);
        Spawn(newHoleGo);
        holeBehavior.InitHoleServer();

        // Every gathered holeable, not only the closest, gets the hole and is recorded on it.
        foreach (var newHoleable in holeables)
        {
            newHoleable.AddHole(holeBehavior);
            holeBehavior.serverHoleables.Add(newHoleable);
        }
    }
}
