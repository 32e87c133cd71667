/*
 * Runs only on the controller and makes a leech bite a hole once it has stayed attached to a sub
 * for 15 seconds. Attaching stamps the synced latchTime, which the leech animation also reads.
 * Each frame while attached, it scans around the mouth for the nearest holeable surface of that
 * sub and checks for an existing hole close by. On the first frame past 15 seconds it makes one
 * bite attempt. A successful bite spawns a hole, links it with every holeable found, and sends the
 * hole sound to each session player. Death or leaving the sub clears the latch.
 */
using UnityEngine.InputSystem;
using Steamworks;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using System;
using System.Collections.Generic;
using UnityEngine;
using FishNet.Utility.Performance;
using FishNet.Managing.Timing;
using System.Linq;
using UnityEngine.SceneManagement;

public class PC_Leech_Attack : PController
{
    public readonly SyncVar<float> latchTime = new SyncVar<float>();
    /// <summary>
    /// Allows one bite attempt per latch; it is cleared at the attempt, whether or not a hole is
    /// made.
    /// </summary>
    public bool readyToBite = false;
    public Transform mouth;

    private Collider[] colliders = new Collider[100];
    private List<Holeable> holeables = new List<Holeable>();
    private PC_Leech_Brain leechBrain;
    public AudioClip holeSound;
    private AudioSource audioSource;

    void OnEnable()
    {
        leechBrain = GetComponent<PC_Leech_Brain>();
        audioSource = GetComponentInChildren<AudioSource>();
    }
    public override bool ShouldRun()
    {
        return true;
    }
    private bool otherHoleNearby;
    private void TryLatchHoleable()
    {
        // Once a holeable is latched, the scan is skipped, so holeables and otherHoleNearby keep
        // the values from the last scan.
        if (leechBrain.latchedHoleable != null) return;

        // Radius 0.75 with layer mask -1 covers every layer, and triggers are included.
        int hitCount = Physics.OverlapSphereNonAlloc(mouth.position,0.75f, colliders, -1,QueryTriggerInteraction.Collide);
        holeables.Clear();
        Holeable nearestHoleable = null;
        otherHoleNearby = false;
        // The null check makes the first candidate win.
        float minDist = 0.0f;
        for (int i = 0; i < hitCount; i++)
        {
            Collider c = colliders[i];
            if (c.TryGetOrParent(out Holeable holeable))
            {
                if (holeable.holes.Count < Holeable.MAX_HOLES)
                {
                    // Only surfaces that belong to the same sub as the leech are collected.
                    if (holeable.GetComponentInParent<SubBehaviour>() == mgr.sub)
                    {
                        holeables.Add(holeable);

                        // Distance is measured from the leech's transform to the closest point on
                        // the collider, not from the mouth.
                        float dist = (c.ClosestPoint(transform.position) - transform.position).magnitude;
                        if (nearestHoleable == null || dist < minDist)
                        {
                            minDist = dist;
                            nearestHoleable = holeable;
                        }
                    }
                }
            }

            // An existing hole of the same sub within 0.2 units ends the scan and blocks the bite.
            if (c.TryGetComponent(out HoleBehavior holeBeh) && holeBeh.subId.Value == mgr.sub.id.Value)
            {
                if ((holeBeh.transform.position - transform.position).magnitude < 0.2f)
                {
                    otherHoleNearby = true;
                    break;
                }
            }
        }
        leechBrain.latchedHoleable = nearestHoleable;
    }

    public override void Perform()
    {
        if (!IsController)
        {
            return;
        }

        if (mgr.health.hp.Value <= 0) // dead!
        {
            if (IsController)
            {
                // Clearing latchTime also stops the teeth grinding on every peer.
                latchTime.Value = 0.0f;
                readyToBite = false;
            }

            return;
        }

        // A latchTime of zero means not latched, so the stamp is taken once per attachment.
        if (mgr.sub != null && latchTime.Value == 0.0f)
        {
            latchTime.Value = Time.time;
            readyToBite = true;
        }

        if (mgr.sub == null)
        {
            if (latchTime.Value != 0)
            {
                latchTime.Value = 0.0f;
                readyToBite = false;
                leechBrain.latchedHoleable = null;
            }
        }


        if (mgr.sub != null)
        {
            TryLatchHoleable();
        }

        // For example, latching at time 100 leads to the attempt on the first frame after 115.
        if (Time.time - latchTime.Value > 15.0f && readyToBite) //Spawn a hole
        {
            readyToBite = false;
            if (!otherHoleNearby && holeables.Count > 0 && leechBrain.latchedHoleable != null)
            {
                // The hole is set up before it is spawned on the network and given its server init
                // afterwards.
                GameObject holeGo = GameObject.Instantiate(Stuff.RoundHolePrefab);
                HoleBehavior holeBeh = holeGo.GetComponent<HoleBehavior>();
                holeBeh.InitHoleServerPreSpawn(mouth.position,mgr.sub,leechBrain.latchedHoleable);
                Spawn(holeGo);
                holeBeh.InitHoleServer();
                // Every holeable in range gets the hole, not just the latched one, and the hole
                // keeps the reverse list.
                foreach (var holeable in holeables)
                {
                    holeable.AddHole(holeBeh);
                    holeBeh.serverHoleables.Add(holeable);
                }

                // One targeted call per connection in the session, so every player hears the
                // sound.
                foreach (var info in SessionInfo.instance.playerInfos)
                {
                    PlayHoleSound(info.conn);
                }
            }
        }
    }
    [TargetRpc]
    private void PlayHoleSound(NetworkConnection conn)
    {
        audioSource.PlayOneShot(holeSound);
    }
}
