/*
 * Runs a leech creature's AI through PBrain's Do as a state machine held in the state field. State
 * 0 circles, 1 turns back toward home, 2 swims to a player sub, 3 closes in on an interior point,
 * 4 holds on to a latched holeable, 5 backs off, and 6 chases a player outside a sub. The idle
 * states search on every call for the nearest qualifying sub or visible player within detectRange.
 * Each state steers through brain.SetMove and SetLookDir and resets stateTime on a change, which
 * drives its timers. At zero health it sinks, drops items and disables its tongue colliders until
 * health returns.
 */
using System;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Quaternion = UnityEngine.Quaternion;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class PC_Leech_Brain : PBrain
{
    /// <summary>
    /// Raycast buffer for line-of-sight checks; only the first 100 hits are read.
    /// </summary>
    private RaycastHit[] hits = new RaycastHit[100];
    public int state;
    public Transform target;
    public Holeable latchedHoleable;
    public BoxCollider tongue1;
    public SphereCollider tongue2;
    private PC_SwimSimple swim;
    private float defaultSpeed;
    private PC_Leech_Attack leechAttack;
    private Vector3 home;
    private float stateTime;
    /// <summary>
    /// Target point in the target's local right/up/forward axes, reused by states 2 and 3.
    /// </summary>
    private Vector3 cOffset;
    /// <summary>
    /// Direction faced while latched or chasing; state 5 backs away along its opposite.
    /// </summary>
    private Vector3 latchDir;
    public float detectRange = 50;
    private bool droppedItem;
    private int lastHealth;

    private float timeOfDeath;
    private bool initialized;
    public AudioSource audioSource;
    public AudioClip clipChaseStart;
    private bool tongueStatus = true;
    public HurtBox hurtBox;
    public readonly SyncVar<bool> chasingPlayer = new SyncVar<bool>();
    private void OnEnable()
    {
        swim = GetComponent<PC_SwimSimple>();
        defaultSpeed = swim.swimSpeed;
        leechAttack = GetComponent<PC_Leech_Attack>();
    }

    /// <summary>
    /// Controls the behavior only when the owner connection is not active.
    /// </summary>
    public override bool ShouldControlBehavior() => !Owner.IsActive;

    public override void Do()
    {
        if (IsController && !initialized)
        {
            initialized = true;
            // On the controller's first call, randomizes the first circling timer by up to 8 s and
            // the heading, and fixes home at the current position.
            stateTime = Time.time + UnityEngine.Random.Range(0, 8);
            transform.localEulerAngles = Vector3.up * UnityEngine.Random.Range(0, 360);
            home = transform.position;
        }

        // Synced on every call; true only in the chase state.
        chasingPlayer.Value = state == 6;

        if (mgr.health.hp.Value <= 0)
        {
            if (timeOfDeath == 0)
                timeOfDeath = Time.time;

            // For the first second after death it moves down at a tenth of normal speed.
            if (IsController && Time.time - timeOfDeath < 1)
            {
                brain.SetMove(Vector2.down, 0);
                swim.swimSpeed = defaultSpeed * 0.1f;
            }

            // Guarded by droppedItem so the drop request is made only once.
            if (IsController && !droppedItem)
            {
                droppedItem = true;
                ContainerManager.instance.TryPerformAction(new ContainerManager.InvAction
                {
                    sourceContainerId = ContainerManager.SPECIALSOURCEID_SPAWN,
                    sourceItem = new Item { id = 16, count = 5, durability = 1 },
                    dropWp = transform.position
                });
            }

            // tongueStatus mirrors the colliders' state, so they are toggled only on a change.
            if (tongueStatus)
            {
                tongueStatus = false;
                tongue1.enabled = false;
                tongue2.enabled = false;
            }
            

            return;
        }

        swim.swimSpeed = defaultSpeed;
        timeOfDeath = 0;
        if (!tongueStatus)
        {
            tongueStatus = true;
            tongue1.enabled = true;
            tongue2.enabled = true;
        }


        var dirHome = (home - transform.position).WithY(0);

        // Any change in hp since the last call counts as damage, including an increase.
        var damaged = lastHealth != mgr.health.hp.Value;
        lastHealth = mgr.health.hp.Value;

        //Idle. Look for subs to go find.
        if (state is 0 or 1)
        {
            //Find closest player sub with a non-zero amount of interiors, within detect range.

            SubBehaviour closestSub = null;
            PControllerManager closestPlayer = null;
            var closestDistance = detectRange;

            foreach (var sub in SubBehaviour.idToSub.Values)
            {
                // Only player subs with at least one floor position qualify. closestDistance
                // starts at detectRange, so anything farther is ignored.
                if (!sub.isPlayerSub.Value) continue;
                var dir = sub.transform.position - transform.position;
                var distance = dir.magnitude;
                if (distance < closestDistance)
                {
                    if (sub.waterGrid.floorPositions.Count > 0)
                    {
                        closestDistance = distance;
                        closestSub = sub;
                    }
                }
            }

            if (PControllerManager.bodyTypeToBodies.TryGetValue("human", out var humanBodies))
            {
                foreach (var body in humanBodies)
                {
                    // Humans inside a sub are skipped here.
                    if (body.sub != null) continue;
                    var dir = body.transform.position - transform.position;
                    var distance = dir.magnitude;

                    if (distance < closestDistance)
                    {
                        var hitCount = Physics.RaycastNonAlloc(new Ray(transform.position, dir.normalized),
                            hits, distance, Stuff.EnemySightMask);

                        var blocked = false;
                        for (var i = 0; i < hitCount; i++)
                        {
                            // Hits on the leech itself or its physics proxy don't block the view;
                            // any other hit does.
                            if (hits[i].collider.gameObject == mgr.gameObject) continue;
                            if (mgr.physicsProxy != null && hits[i].collider.gameObject == mgr.physicsProxy.gameObject)
                                continue;
                            var hitMgr = hits[i].collider.gameObject.GetComponentInParent<PControllerManager>();
                            if (hitMgr != null && hitMgr == mgr) continue;
                            blocked = true;
                        }

                        if (blocked) continue;

                        closestDistance = distance;
                        // A visible human nearer than the best sub replaces it as the target.
                        closestSub = null;
                        closestPlayer = body;
                    }
                }
            }

            target = null;
            if (closestSub != null)
            {
                target = closestSub.transform;
                state = 2;
                stateTime = Time.time;
                cOffset = UnityEngine.Random.insideUnitSphere * 5;

                // Picks a random floor cell, then walks down and up through interior cells to find
                // the real floor and ceiling of that column.
                var sourceIndex = UnityEngine.Random.Range(0, closestSub.waterGrid.floorPositions.Count);
                var falseFloor = closestSub.waterGrid.floorPositions[sourceIndex];

                var realFloor = falseFloor;
                while (closestSub.waterGrid.interior.Contains(realFloor + Vector3Int.down))
                {
                    realFloor += Vector3Int.down;
                }

                var realCeil = falseFloor;

                while (closestSub.waterGrid.interior.Contains(realCeil + Vector3Int.up))
                {
                    realCeil += Vector3Int.up;
                }

                // Aims at the column's mid-height relative to the center of mass; e.g. floor y=1
                // and ceiling y=4 give y 2.5.
                cOffset = new Vector3(realCeil.x, realCeil.y * 0.5f + realFloor.y * 0.5f, realCeil.z) -
                          closestSub.centerOfMass.Value;
            }
            else if (closestPlayer != null)
            {
                target = closestPlayer.transform;
                state = 6;
                stateTime = Time.time;
                
                // Each player's connection gets its own chase-sound RPC.
                foreach (var plr in SessionInfo.instance.playerInfos)
                {
                    PlayChaseSound(plr.conn);
                }

            }
        }

        //Circling. Go back towards the home position
        if (state == 0)
        {
            // After 3 s of circling it swims forward. After 8 s, once it is over 8 units from home
            // horizontally, it turns for home.
            if (Time.time - stateTime > 3)
            {
                brain.SetMove(Vector2.up, 0);
            }

            if (Time.time - stateTime > 8 && dirHome.magnitude > 8)
            {
                state = 1;
                stateTime = Time.time;
            }
        }

        //Returning home. 
        if (state == 1)
        {
            // Turns until its facing has a dot product of at least 0.9 with the direction home,
            // then circles again.
            if (Vector3.Dot(transform.forward, dirHome.normalized) < 0.9f)
            {
                brain.SetLook(Vector2.right * 3f);
                brain.SetMove(Vector2.up, 0);
            }
            else
            {
                state = 0;
                stateTime = Time.time;
            }
        }

        //Swim to target.
        if (state == 2)
        {
            var t = target;
            // The offset is applied in the target's current orientation, so the point follows the
            // sub as it turns.
            var offsetRotated = cOffset.x * t.right + cOffset.y * t.up + cOffset.z * t.forward;
            
            var wp = target.transform.position + offsetRotated;

            var posDir = wp - transform.position;
            var posDirNorm = posDir.normalized;
            // Picks whichever of the target's ±right and ±up axes is most aligned with the line
            // from the leech to the point; forward and back are never considered.
            var bestDot = Vector3.Dot(posDirNorm, t.right);
            var bestAxis = t.right;

            var dot = Vector3.Dot(posDirNorm, -t.right);
            if (dot > bestDot)
            {
                bestDot = dot;
                bestAxis = -t.right;
            }

            dot = Vector3.Dot(posDirNorm, t.up);
            if (dot > bestDot)
            {
                bestDot = dot;
                bestAxis = t.up;
            }   

            dot = Vector3.Dot(posDirNorm, -t.up);
            if (dot > bestDot)
            {
                bestDot = dot;
                bestAxis = -t.up;
            }
            
            // Moving the waypoint 20 units back along that axis makes the leech approach from the
            // side it is already on.
            wp += bestAxis * -20;
            
            brain.SetLookDir(wp - transform.position);
            Debug.DrawLine(transform.position, wp);

            // Moves to state 3 once SetMove returns true for this waypoint.
            if (brain.SetMove(wp, 5f))
            {
                state = 3;
                stateTime = Time.time;
            }
        }

        //Come closer
        if (state == 3)
        {
            var t = target;
            var offsetRotated = cOffset.x * t.right + cOffset.y * t.up + cOffset.z * t.forward;
            var wp = t.position + offsetRotated;
            brain.SetMove(wp, 0.15f);
            brain.SetLookDir(wp - transform.position);
            Debug.DrawLine(transform.position, wp);

            // latchedHoleable is not set in this file; the state advances once it becomes
            // non-null, and damage sends the leech to back off instead.
            if (latchedHoleable != null)
            {
                state = 4;
                stateTime = Time.time;
            }

            if (damaged)
            {
                state = 5;
                stateTime = Time.time;
            }
        }

        //Latched.
        if (state == 4)
        {
            // The latch ends after 30 s, on any hp change, or when the holeable is gone.
            if (latchedHoleable == null || Time.time - stateTime > 30 || damaged)
            {
                state = 5;
                stateTime = Time.time;
                return;
            }

            var centerPos = latchedHoleable.transform.position;
            if (!latchedHoleable.isFloor)
                centerPos += latchedHoleable.transform.forward * 0.3f + latchedHoleable.transform.up * 0.5f;
            var wp = centerPos;
            // Offsets the move target so the mouth, not the pivot, reaches the point.
            var mouthOff = transform.position - leechAttack.mouth.position;

            brain.SetMove(wp + mouthOff, 0.15f);

            var dir = -latchedHoleable.transform.forward;
            // Walls are faced along -forward. On a floor it faces along whichever of ±up its
            // forward already points toward.
            if (latchedHoleable.isFloor)
            {
                if (Vector3.Dot(transform.forward, latchedHoleable.transform.up) < 0)
                {
                    dir = -latchedHoleable.transform.up;
                }
                else
                {
                    dir = latchedHoleable.transform.up;
                }
            }

            latchDir = dir;
            brain.SetLookDir(dir);
            Debug.DrawLine(transform.position, wp + mouthOff, Color.red);
        }

        if (state == 5)
        {
            // Backs away for 5 s, then goes to state 1 and turns for home.
            if (Time.time - stateTime > 5)
            {
                state = 1;
                stateTime = Time.time;
                return;
            }

            brain.SetLookDir(-latchDir);
            brain.SetMove(transform.position - latchDir, 0.15f);
        }

        //Attack
        if (state == 6)
        {
            // Breaks off when hit through the hurt box in the last 0.5 s or when hp changed.
            if (Time.time - hurtBox.serverLastDamageTime < 0.5f || damaged)
            {
                state = 5;
                stateTime = Time.time;
                return;
            }

            var rawDir = target.transform.position - transform.position;
            var dir = rawDir.normalized;
            // Aims so the mouth lands one unit above the target's position.
            var aimOffset = (transform.position - leechAttack.mouth.position) + Vector3.up;
            
            latchDir = dir;
            brain.SetLookDir(dir);
            brain.SetMove(target.transform.position + aimOffset, 0.15f);
        }
    }

    /// <summary>
    /// Runs only on the client behind conn and plays the chase clip there.
    /// </summary>
    [TargetRpc]
    void PlayChaseSound(NetworkConnection conn)
    {
        audioSource.PlayOneShot(clipChaseStart);
    }
}
