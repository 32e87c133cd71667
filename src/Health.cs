/*
 * Keeps a synced hit-point pool that the server seeds from initialMaxHp on its first initialized
 * Update, and lowers it when the controlling side stays inside a HitBox trigger. Damage and direct
 * sets go through server RPCs that any client may call, and both clamp hp into 0..maxHp.
 */
using System.Collections.Generic;
using UnityEngine;
using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;

public class Health : NetworkBehaviour
{
    public int debugHp;
    public float iframeTime = 1;
    public int initialMaxHp = 10;
    public readonly SyncVar<int> maxHp = new SyncVar<int>();
    public readonly SyncVar<int> hp = new SyncVar<int>();

    bool initialized = false;

    /// <summary>
    /// Holds the time of the last accepted hit from each HitBox, so one HitBox can deal damage at
    /// most once per iframeTime seconds.
    /// </summary>
    Dictionary<HitBox, float> hitboxToLastHitTime = new Dictionary<HitBox, float>();

    private void Update()
    {
        debugHp = hp.Value;
        if (NetworkObject == null || !IsServerInitialized) return;

        if (!initialized)
        {
            initialized = true;
            maxHp.Value = initialMaxHp;
            hp.Value = initialMaxHp;
            return;
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void TakeHit(int dmg)
    {
        // While maxHp is still 0 before the server seeds it, this clamp forces hp to 0.
        hp.Value = Mathf.Clamp(hp.Value - dmg, 0, maxHp.Value);
    }
    [ServerRpc(RequireOwnership = false)]
    public void SetHP(int newHp)
    {
        hp.Value = Mathf.Clamp(newHp, 0, maxHp.Value);
    }

    private void OnTriggerStay(Collider other)
    {
        if (NetworkObject == null || !IsController) return;

        var hb = other.GetComponentInParent<HitBox>();
        if (!hb) return;
        if (hitboxToLastHitTime.TryGetValue(hb, out var lasthit) && lasthit > Time.time - iframeTime)
            return;

        hitboxToLastHitTime[hb] = Time.time;
        TakeHit(hb.damage);

    }
}
