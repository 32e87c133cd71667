/*
 * Runs the defender's timed strike every frame on all peers from one synced charge start time, so
 * each peer plays the same motion and hit sound. The elapsed charge, clamped over
 * attackChargeDuration, is passed to an AnimMgr. Its IsInFrame spans add up to 36, the count given
 * to FrameBegin, and they set the animation component's overRot and extension and the
 * attackInProgress flag read by the brain. Only the controller applies damage in a sphere around
 * attackSpot, which the brain fills in. Only the controller restarts the charge, once the brain
 * requests an attack and attackDelay has passed.
 */
using UnityEngine.InputSystem;
using Steamworks;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using System.Collections.Generic;
using UnityEngine;
using FishNet.Utility.Performance;
using FishNet.Managing.Timing;
using UnityEngine.SceneManagement;

public class PC_Defender_Attack : PController
{
    /// <summary>
    /// Stored in server time so that each peer converts it to its own clock before measuring
    /// elapsed charge.
    /// </summary>
    public readonly SyncVar<float> attackChargeStartTimeServer = new SyncVar<float>();
    public float attackChargeDuration = 1.5f;
    /// <summary>
    /// Minimum number of seconds since the last charge start before the brain's attack input can
    /// start a new one.
    /// </summary>
    public float attackDelay = 3.0f;
    public int damage = 10;
    public bool attackInProgress = false;
    public Vector3 attackSpot;
    public float debutAttackStartTime = 0.0f;
    public float debugChargeTime = 0.0f;
    public AudioSource hitSfxSource;

    private PC_Defender_Animation defenderAnimation;
    private AnimMgr strikeAnim = new AnimMgr();

    void OnEnable()
    {
        defenderAnimation = GetComponent<PC_Defender_Animation>();
    }
    public override bool ShouldRun()
    {
        return true;
    }

    /// <summary>
    /// OverlapSphereNonAlloc fills at most this many entries, so any colliders beyond 100 are not
    /// counted.
    /// </summary>
    private Collider[] attackResults = new Collider[100];

    /// <summary>
    /// Stops a body with several colliders from taking damage more than once per strike.
    /// </summary>
    private HashSet<Health> hitHealths = new HashSet<Health>();

    public override void Perform()
    {
        float chargeTime = Time.time - ServerTimeManager.ToLocalTime(attackChargeStartTimeServer.Value);
        debugChargeTime = chargeTime;

        bool attack = false;

        // For example, 0.75 s into a 1.5 s charge gives 0.5, which places the timeline partway
        // through.
        float charge = Mathf.Clamp01(chargeTime / attackChargeDuration);
        strikeAnim.FrameBegin(charge, 36);
        if (strikeAnim.IsInFrame(14))
        {
            defenderAnimation.overRot = 0.3f + 1.2f * strikeAnim.subT;
        }
        if (strikeAnim.IsInFrame(8))
        {
            defenderAnimation.overRot = 1.5f;
        }
        if (strikeAnim.IsInFrame(4))
        {
            defenderAnimation.overRot = 1.5f - 2.5f * strikeAnim.subT;
            attackInProgress = true;
        }
        // The extra out value from this span decides whether the hit lands this frame.
        if (strikeAnim.IsInFrame(4, out var n, out var ext))
        {
            defenderAnimation.extension = strikeAnim.subT;
            attack = ext;
        }
        if (strikeAnim.IsInFrame(2))
        {
            defenderAnimation.overRot = -1.0f;
            defenderAnimation.extension = 1.0f;
        }
        if (strikeAnim.IsInFrame(2))
        {
            defenderAnimation.extension = 1.0f - strikeAnim.subT;
        }
        if (strikeAnim.IsInFrame(2))
        {
            defenderAnimation.overRot = -1f + 1.3f * strikeAnim.subT;
            attackInProgress = false;
        }

        if (attack)
        {
            // Damage is applied only on the controlling peer so that it happens once; the other
            // peers only play the sound.
            if (IsController)
            {
                hitHealths.Clear();
                var hitCount = Physics.OverlapSphereNonAlloc(attackSpot, 0.4f, attackResults);
                for (int i = 0; i < hitCount; i++)
                {
                    Health health = attackResults[i].GetComponentInParent<Health>();
                    if (health != null)
                    {
                        // Skips the defender's own health, and the set's Add result filters out
                        // bodies that have already been hit.
                        if (health != mgr.health && hitHealths.Add(health))
                        {
                            health.TakeHit(damage);
                        }
                    }
                }
            }

            hitSfxSource.PlayOneShot(Stuff.ClipHit, 0.2f);
        }

        if (!IsController)
        {
            return;
        }

        // With the defaults, a new strike can start only 3 s after the last one, so the 1.5 s
        // animation finishes and then rests at full charge.
        if (mgr.brain.attackInput && chargeTime > attackDelay)
        {
            //We're going to try spending our charge, in the hopes that we have enough charge on the server and all
            attackChargeStartTimeServer.Value = ServerTimeManager.ToServerTime(Time.time);
            debutAttackStartTime = Time.time;
        }

    }
}
