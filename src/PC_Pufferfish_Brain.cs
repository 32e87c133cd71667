/*
 * AI for a pufferfish that runs while its owner connection is inactive. When health reaches zero
 * on the controller, it drops an item stack at its position and despawns. State 0 swims forward.
 * After eight seconds in state 0, and once the fish is more than eight units from its spawn point,
 * it switches to state 1, which turns it until it faces home and then returns to state 0.
 * stateTime stamps each switch.
 */
using FishNet.Object;
using UnityEngine;

public class PC_Pufferfish_Brain : PBrain
{
    public int state;
    private Vector3 home;
    private float stateTime;

    public override void OnStartServer()
    {
        base.OnStartServer();
        // Home is where the fish is spawned.
        home = transform.position;
    }

    public override bool ShouldControlBehavior()
    {
        return !Owner.IsActive;
    }

    public override void Do()
    {
        // The spawn-source action creates the item stack at the fish's position, then the fish is
        // despawned.
        if (mgr.health.hp.Value <= 0 && IsController)
        {
            ContainerManager.instance.TryPerformAction(new ContainerManager.InvAction()
            {
                sourceContainerId = ContainerManager.SPECIALSOURCEID_SPAWN,
                sourceItem = new Item()
                {
                    id = 16,
                    count = 5,
                    durability = 1
                },
                dropWp = transform.position
            });
            Despawn(gameObject);
        }
        
        // Height is zeroed out, so only horizontal distance and heading count.
        var dirHome = (home - transform.position).WithY(0);
        
        if (state == 0)
        {
            // No move command is issued during the first three seconds of the state.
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

        if (state == 1)
        {
            // A dot product below 0.9 means more than about 26 degrees off the heading toward
            // home. The fish keeps a fixed sideways look input and moves forward until it lines
            // up.
            if (Vector3.Dot(transform.forward, dirHome.normalized) < 0.9f)
            {
                brain.SetLook(Vector2.right * 3);
                brain.SetMove(Vector2.up, 0);
            }
            else
            {
                state = 0;
                stateTime = Time.time;
            }
        }
    }
}
