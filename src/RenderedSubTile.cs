/*
 * A networked piece of a sub. The server keeps the piece's placement, type, per-tile override data
 * and mechanical-failure flags in synced fields, and each peer applies them in Update. Update
 * waits until the owning sub can be found by subId, then registers the piece with that sub's tiler
 * once and seeds the failure flags once on the controller. After that it toggles the failure
 * objects whenever a flag changes and repositions the transform after a placement change. Get<T>
 * lays per-instance JSON overrides over the type definition's data, and clients clear failures
 * through RepairFailure.
 */
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;


public class RenderedSubTile : NetworkBehaviour
{
    public readonly SyncVar<SubIndex> ix = new();
    public readonly SyncVar<int> subId = new();
    public readonly SyncVar<int> effectiveRot = new();
    public readonly SyncVar<int> typeId = new();
    public readonly SyncVar<Vector3> localEulers = new();
    public readonly SyncVar<Vector3Int> localPos = new();
    public readonly SyncList<bool> activeMechFailures = new();
    private List<bool> lastActiveMechFailures = new();
    public List<GameObject> mechFailures; // mirrored on client, must match
    /// <summary>
    /// Parallel lists: overrideDatas[i] is the JSON for the type whose full name is
    /// overrideDataTypes[i].
    /// </summary>
    public readonly SyncList<string> overrideDatas = new();
    public readonly SyncList<string> overrideDataTypes = new();
    public List<string> debugOverrideDataTypes = new();
    /// <summary>
    /// A lazily filled cache, indexed like overrideDataTypes; a null entry means that entry has not
    /// been deserialized yet.
    /// </summary>
    public List<SubTileData> overrideDatasCachedDeserialized = new();

    public bool isStatic;

    [Serializable]
    public class SubIndex
    {
        public int i;
        public int j;
        public int k;
    }

    private bool serverInitialized = false;

    public UnityAction OnInit;
    public bool Initialized => initialized;
    private bool initialized;
    public SubBehaviour Sub {
        get {
            // Once the sub is found it is cached; until then each read retries the registry and
            // returns null while subId has no registered sub.
            if (_sub) return _sub;
            SubBehaviour.idToSub.TryGetValue(subId.Value, out _sub);
            return _sub;
        }
    }
    private SubBehaviour _sub;

    public SubTileDefinition Def {
        get {
            SubTileDefinition.TryGet(typeId.Value, out var def);
            return def;
        }
    }

    /// <summary>
    /// An override entry counts only when its type name equals typeof(T).FullName exactly, so an
    /// override of a subclass does not satisfy a request for its base type. The first such entry
    /// wins. Otherwise this falls back to the definition's data, which does match subclasses, or
    /// returns null.
    /// </summary>
    public T Get<T>() where T : SubTileData
    {
        for (int i = 0; i < overrideDataTypes.Count; i++)
        {
            // Grows the cache in step with the loop so that index i can be addressed.
            if (overrideDatasCachedDeserialized.Count <= i) overrideDatasCachedDeserialized.Add(null);
            if (typeof(T).FullName == overrideDataTypes[i])
            {
                var cached = (T)overrideDatasCachedDeserialized[i];
                if (cached is not null) return cached;
                cached = (T)JsonUtility.FromJson(overrideDatas[i], typeof(T));
                overrideDatasCachedDeserialized[i] = cached;
                return cached;
            }
        }
        return Def?.Get<T>();
    }
    private List<GameObject> colliderGos = new ();

    private void OnEnable()
    {
        // Forces a first transform update; the handlers below repeat it whenever the synced
        // placement changes.
        updateLPs = true;
        localEulers.OnChange += OnPlacementChange;
        localPos.OnChange += OnPlacementChange;
    }
    private void OnDisable()
    {
        localEulers.OnChange -= OnPlacementChange;
        localPos.OnChange -= OnPlacementChange;
    }
    private void OnPlacementChange<T>(T prev, T next, bool asServer)
    {
        updateLPs = true;
    }
    private bool updateLPs = true;

    public Vector3Int debug_pos;

    private void Update()
    {
        // Nothing runs until subId has synced and that sub is registered.
        if (Sub == null) return;

        if (!initialized)
        {
            initialized = true;
            {
                Sub.tiler.allTiles.Add(this);
                transform.parent = Sub.tiler.pieceRoot.transform;

                if (Sub.isPlayerSub.Value)
                {
                    // Puts the whole hierarchy of pieces that belong to the player's sub on layer
                    // 15.
                    gameObject.RecursivelySetLayer(15, onlyIfDefault: false);
                }

                OnInit?.Invoke();
            }
        }


        // Runs once on the controlling side. It adds one false flag per failure object, then
        // overwrites the first entries from MechFailureTileData. For example, three failure
        // objects and initialFailures [true] give [true, false, false]; any extra initialFailures
        // entries are ignored.
        if (!serverInitialized && IsController)
        {
            serverInitialized = true;
            for (int i = 0; i < mechFailures.Count; i++)
            {
                activeMechFailures.Add(false);
            }
            var mechData = Get<MechFailureTileData>();
            if (mechData is not null)
            {
                for (int i = 0; i < mechData.initialFailures.Count && i < activeMechFailures.Count; i++)
                {
                    activeMechFailures[i] = mechData.initialFailures[i];
                }
            }
        }

        if (debugOverrideDataTypes.Count != overrideDataTypes.Count)
        {
            debugOverrideDataTypes.Clear();
            foreach (var dataT in overrideDataTypes)
            {
                debugOverrideDataTypes.Add(dataT);
            }
        }

        // Seeds the last-seen copy once the synced list first has entries, so the objects start in
        // the synced state; mechFailures needs at least as many entries as the list.
        if (lastActiveMechFailures.Count == 0 && activeMechFailures.Count > 0)
        {
            for (int i = 0; i < activeMechFailures.Count; i++)
            {
                lastActiveMechFailures.Add(activeMechFailures[i]);
                mechFailures[i].SetActive(activeMechFailures[i]);
            }
        }

        // Only flags that changed since the last frame toggle their objects.
        for (int i = 0; i < activeMechFailures.Count; i++)
        {
            if (activeMechFailures[i] != lastActiveMechFailures[i])
            {
                lastActiveMechFailures[i] = activeMechFailures[i];
                mechFailures[i].SetActive(activeMechFailures[i]);
            }
        }

        if (updateLPs)
        {
            updateLPs = false;
            transform.localEulerAngles = localEulers.Value;
            var offsetTileData = Get<OffsetTileData>();
            var offset = offsetTileData is null ? Vector3.zero : offsetTileData.offset;
            // Offset x, y and z run along local right, up and forward, so the piece sits at
            // localPos shifted by the offset. For example, localPos (2,0,1) with offset (0,0.5,0)
            // gives (2,0.5,1).
            transform.localPosition =
                localPos.Value +
                offset.x * Vector3.right +
                offset.z * Vector3.forward +
                offset.y * Vector3.up;
            foreach (var collider in colliderGos)
            {
                collider.transform.localEulerAngles = localEulers.Value;
                collider.transform.localPosition = transform.localPosition;
            }
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void RepairFailure(int ix)
    {
        // Any client may call this; indices out of range are ignored.
        if (ix < 0 || ix >= activeMechFailures.Count) return;

        activeMechFailures[ix] = false;
    }

    public int FailureCount {
        get {
            var sum = 0;
            for (int i = 0; i < activeMechFailures.Count; i++)
            {
                if (activeMechFailures[i]) sum++;
            }
            return sum;
        }
    }
}
