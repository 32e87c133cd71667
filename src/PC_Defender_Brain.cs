/*
 * Drives the defender's look direction and attack input while its owning connection is inactive.
 * Each Do call builds an idle sweep from a synced start time, so every peer computes the same
 * wander: a tilted direction circling the original up once every 8 seconds, plus a small circular
 * wobble. On the controller it scans living human bodies to set the animation's awake flag, the
 * synced target and the attack input. When a target is synced, the look direction blends toward
 * it. Once the blend is complete, the aim point is written into the animation's lookSpot and the
 * attack's attackSpot, and the sound pitch rises while a target is held.
 */
using UnityEngine.InputSystem;
using Steamworks;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using System;
using System.Diagnostics;
using UnityEngine;
using FishNet.Utility.Performance;
using FishNet.Managing.Timing;
using UnityEngine.SceneManagement;

public class PC_Defender_Brain : PBrain
{
    public int state = 0;
    public float wakeRange = 15.0f;
    public float detectRange = 10.0f;
    public float attackRange = 5.0f;
    private float pitchMult = 1.0f;
    /// <summary>
    /// Zero means unset; the controller stamps it on its first Do and never changes it afterwards.
    /// </summary>
    public readonly SyncVar<float> serverStartTime = new SyncVar<float>();
    /// <summary>
    /// Synced so that non-controlling peers aim at the same body.
    /// </summary>
    public readonly SyncVar<NetworkObject> targetObj = new SyncVar<NetworkObject>();
    public float dbgNearest;

    private AudioSource audioSource;
    private Vector3 originalUp;
    private Vector3 originalFwd;
    private RaycastHit[] hits = new RaycastHit[100];

    private PC_Defender_Animation defenderAnimation;
    private PC_Defender_Attack defenderAttack;
    void OnEnable()
    {
        originalUp = transform.up;
        originalFwd = transform.forward;
        defenderAttack = GetComponent<PC_Defender_Attack>();
        defenderAnimation = GetComponent<PC_Defender_Animation>();
        audioSource = GetComponent<AudioSource>();
        startingPitch = audioSource.pitch = UnityEngine.Random.Range(0.9f, 1.2f);
    }
    public override bool ShouldControlBehavior()
    {
        return !Owner.IsActive;
    }

    /// <summary>
    /// Casts from 2 units along bone 0's up to half a unit above the target. Hits on this defender,
    /// the target or its physics proxy, or on any of their children, are ignored, and any other hit
    /// blocks the line of sight.
    /// </summary>
    bool CanSee(PControllerManager mgr)
    {
        Vector3 eyes = transform.position + defenderAnimation.bones[0].up * 2f;
        Vector3 target = mgr.transform.position + (Vector3.up * 0.5f);

        Vector3 diff = target - eyes;
        bool blocked = false;
        var hitCount = Physics.RaycastNonAlloc(eyes, diff.normalized, hits, diff.magnitude, Stuff.EnemySightMaskNoTerrain, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hitCount; i++)
        {
            Transform hitT = hits[i].collider.transform;
            bool isSelfOrTarget = false;
            // Walks up the parents so that colliders on child objects count as self or target.
            for (; hitT != null; hitT = hitT.parent)
            {
                if (hitT == transform || hitT == mgr.transform || hitT == mgr.physicsProxy.transform)
                {
                    isSelfOrTarget = true;
                    break;
                }
            }

            if (!isSelfOrTarget)
            {
                UnityEngine.Debug.DrawLine(hits[i].point, hits[i].point + Vector3.up * 0.5f, Color.black);
                blocked = true;
                break;
            }
        }
        UnityEngine.Debug.DrawLine(eyes, target, blocked ? Color.red : Color.green);
        return !blocked;
    }

    /// <summary>
    /// Blend weight toward the target, moving 10 per second, so a full lock or release takes 0.1 s.
    /// </summary>
    private float targetStr = 0.0f;
    private float startingPitch;
    public override void Do()
    {
        if (IsController)
        {
            if (serverStartTime.Value == 0)
            {
                serverStartTime.Value = ServerTimeManager.ToServerTime(Time.time);
            }
        }
        float wanderStart = ServerTimeManager.ToLocalTime(serverStartTime.Value);
        float elapsed = Time.time - wanderStart;

        // rotVelocity completes a cycle every 8 s and mainVelocity every 1.25 s; both wrap from 1
        // back to 0.
        float rotVelocity = (elapsed * 0.125f) % (1.0f);
        float mainVelocity = (elapsed * 0.8f) % (1.0f);

        // The sum of the up and the swept forward, so for perpendicular unit vectors the direction
        // tilts 45 degrees from up.
        Vector3 mainDir = (originalUp + Quaternion.AngleAxis(360f * rotVelocity, originalUp) * originalFwd).normalized;

        Vector2 ofs = new Vector2(Mathf.Cos(mainVelocity * Mathf.PI*2), Mathf.Sin(mainVelocity * Mathf.PI*2)) * 0.4f;

        // If mainDir is parallel to world up, the cross product is zero, and normalizing it yields
        // a zero vector, so the wobble has no effect.
        Vector3 right = Vector3.Cross(mainDir, Vector3.up).normalized;
        Vector3 forward = Vector3.Cross(mainDir, right).normalized;

        if (IsController)
        {
            // Starting just past wakeRange means nobody farther can count.
            float minDist = wakeRange + 1.0f;
            // The same sentinel as minDist, so a target farther than wakeRange is never chosen.
            float minTargetDist = wakeRange + 1.0f;
            PControllerManager attackTarget = null;
            // A dead defender keeps both sentinels, so it falls asleep, drops its attack input and
            // clears its target.
            if (mgr.health.hp.Value > 0)
            {
                foreach (var other in PControllerManager.ALL_PLAYER_BODIES)
                {
                    // Cached so that the raycast runs at most once per body, even when both range
                    // checks need it.
                    bool? canSee = null;
                    if (other.bodyType == "human" && other.health.hp.Value > 0)
                    {
                        Vector3 diff = other.transform.position - transform.position;
                        float dist = diff.magnitude;
                        // A dot product above 0.45 limits targets to about 63 degrees either side
                        // of the defender's forward.
                        if (Vector3.Dot(transform.forward, diff.normalized) > 0.45f)
                        {
                            if (dist < minTargetDist)
                            {
                                canSee = CanSee(other);
                                if (canSee.Value)
                                {
                                    minTargetDist = dist;
                                    attackTarget = other;
                                }
                            }
                        }
                        if (dist < minDist)
                        {
                            if (canSee == null)
                            {
                                canSee = CanSee(other);
                            }
                            if (canSee.Value)
                            {
                                minDist = dist;
                            }
                        }
                    }
                }
            }

            // With the defaults, a visible human 4 units ahead sets the attack input, the awake
            // flag and the target. At 7 units it sets the target and the awake flag only, and at
            // 12 units only the awake flag.
            brain.attackInput = minTargetDist < attackRange;
            defenderAnimation.awake.Value = minDist < wakeRange;
            targetObj.Value = minTargetDist < detectRange ? attackTarget?.NetworkObject : null;
            dbgNearest = minDist;
        }

        audioSource.enabled = mgr.health.hp.Value > 0;

        Vector3 targetDir = Vector3.zero;
        float strVel = -1.0f;
        if (targetObj.Value != null)
        {
            Vector3 targetAimPos = targetObj.Value.transform.position + (Vector3.up * 0.8f);
            Vector3 headPos = defenderAnimation.bones[1].position;
            targetDir = (targetAimPos - headPos).normalized;

            // The wobble is halved while targeting and removed during a strike, so the aim holds
            // steady.
            ofs *= 0.5f;
            if (defenderAttack.attackInProgress)
            {
                ofs *= 0.0f;
            }

            strVel = 1.0f;
            // The aim point is published only once the blend is complete, so the head does not
            // snap to the target mid-turn.
            if (targetStr == 1.0f)
            {
                Vector3 attackTargetFromCamRight = Vector3.Cross(Vector3.up, targetDir).normalized;
                defenderAnimation.lookSpot = targetAimPos + ofs.x * attackTargetFromCamRight + ofs.y * Vector3.up;
                defenderAttack.attackSpot = defenderAnimation.lookSpot.Value;
            }
        }

        // strVel is -1 without a target, so the pitch multiplier falls back toward 1 at 5 per
        // second and rises to at most 1.5 with a target.
        pitchMult = Mathf.Clamp(pitchMult + Time.deltaTime * strVel * 5.0f, 1.0f, 1.5f);
        audioSource.pitch = startingPitch * pitchMult;
        targetStr = Mathf.Clamp01(targetStr + Time.deltaTime * strVel * 10.0f);
        Vector3 lookDir = (Vector3.Lerp(mainDir, targetDir, targetStr) + ofs.x * right + ofs.y * forward).normalized;

        brain.SetLookDir(lookDir);
    }
}
