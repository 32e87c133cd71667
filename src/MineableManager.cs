using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Places Stuff.MineablePrefab at each of its local spots, numbered by list order so every peer
/// gives a spot the same id. Mined ids are kept in a synced set, so a mined rock goes on every
/// peer and never appears for a peer that joins later.
/// </summary>
public class MineableManager : NetworkBehaviour
{
    public List<Vector3> spots = new List<Vector3>();
    public readonly SyncHashSet<int> removed = new SyncHashSet<int>();
    readonly Dictionary<int, Mineable> mineables = new Dictionary<int, Mineable>();

    void OnEnable()
    {
        removed.OnChange += RemovedChanged;
        for (int i = 0; i < spots.Count; i++)
        {
            if (removed.Contains(i)) continue;
            var mineable = Instantiate(Stuff.MineablePrefab, transform).GetComponent<Mineable>();
            mineable.transform.localPosition = spots[i];
            mineable.id = i;
            mineable.mineableManager = this;
            mineables[i] = mineable;
        }
    }

    void OnDisable()
    {
        removed.OnChange -= RemovedChanged;
        foreach (var mineable in mineables.Values) if (mineable != null) Destroy(mineable.gameObject);
        mineables.Clear();
    }

    void RemovedChanged(SyncHashSetOperation op, int id, bool asServer)
    {
        if (op == SyncHashSetOperation.Add && mineables.Remove(id, out var mineable) && mineable != null) Destroy(mineable.gameObject);
    }

    /// <summary>
    /// Called by the drill on the peer that strikes; an id already mined changes nothing.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void RemoveMineable(int id)
    {
        removed.Add(id);
    }
}
