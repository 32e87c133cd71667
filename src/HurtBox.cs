/*
 * Damages any Health that touches this trigger, apart from its owner's, at most once every three
 * seconds per target. Detection runs locally, and the controlling side requests the hit through a
 * server RPC, which applies the damage and fires serverOnHit.
 */
using FishNet.Object;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class HurtBox : NetworkBehaviour
{
    public int damage = 0;
    public float serverLastDamageTime = 0;

    public UnityAction serverOnHit;

    PControllerManager mgr;
    
    private void OnEnable()
    {
        mgr = GetComponentInParent<PControllerManager>();
    }

    Dictionary<Health, float> lastDamageTimes = new Dictionary<Health, float>();

    private void OnTriggerStay(Collider other)
    {
        if (mgr == null || mgr.health.hp.Value <= 0) return;
        var hp = other.GetComponentInParent<Health>();
        if (hp == null || hp == mgr.health) return;
        if (hp.Owner.IsActive && !hp.IsOwner) return; // only call on the client!
        // -99 lets the first contact always pass the 3-second check. The timestamp is stored
        // before the controller check, so the cooldown starts either way.
        var lastDamage = lastDamageTimes.TryGetValue(hp, out var ldt) ? ldt : -99;
        if(Time.time - lastDamage < 3)
        {
            return;
        }
        lastDamageTimes[hp] = Time.time;
        if(hp.IsController)
            Hit(hp);
    }

    [ServerRpc(RequireOwnership = false)]
    void Hit(Health hp)
    {
        // Rechecked on the server because the owner's health can drop to zero between the local
        // check and the RPC.
        if (mgr == null || mgr.health.hp.Value <= 0) return;
        serverLastDamageTime = Time.time;
        hp.TakeHit(damage);
        serverOnHit?.Invoke();
    }
}
