using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using GameKit.Dependencies.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Serialization;

/// <summary>
/// Debug panel that steps through registered containers by id and lists each slot, showing the raw
/// synced item in brackets when a local override differs from it.
/// </summary>
public class ContainerManagerDebugMenu : CustomDebugSection {
    public int cId;

    public override void OnSection() {
        var cm = ContainerManager.instance;
        GUILayout.BeginHorizontal();
        var prev = 0;
        // Defaults to the first id so that stepping forward from an unknown or last id wraps to
        // the start; prev stays 0 when cId is first or not found.
        int next = cm.idToContainer.Keys.ElementAtOrDefault(0);
        var wasCid = false;
        foreach (var i in cm.idToContainer.Keys)
        {
            if (wasCid) {
                next = i;
                break;
            }
            if (i == cId) wasCid = true;
            else prev = i;
        }
        if (GUILayout.Button("<", GUILayout.Width(30))) {
            cId = prev;
        }
        ItemContainer cont;
        if (cm.idToContainer.TryGetValue(cId, out cont)) {
            GUILayout.Label($"cId={cId} {cont.debugName.Value}", GUILayout.Width(200));
        } else {
            GUILayout.Label($"cId={cId}", GUILayout.Width(200));
        }
        
        if (GUILayout.Button(">", GUILayout.Width(30))) {
            cId = next;
        }
        GUILayout.EndHorizontal();

        // cont stays null when cId is not registered, so nothing below is drawn.
        if (cont != null) {
            GUILayout.Label($"cont.Count={cont.Count}");
            
            for (var i = 0; i < cont.Count; i++) {
                var itemNormalized = cont[i];
                var itemRaw = cont.MGR_ONLY_RawItem(i);
                if (itemNormalized != itemRaw)
                    GUILayout.Label($"{i}: {itemNormalized?.NameWCount()} ({itemRaw?.NameWCount()})");
                else 
                    GUILayout.Label($"{i}: {itemNormalized?.NameWCount()}");
            }

            var overrides = cont.MGR_ONLY_overrides;
            GUILayout.Label($"overrides: {overrides.Count}");
            for (var i = 0; i < overrides.Count; i++) {
                GUILayout.Label($"{i}: {overrides[i]}");
            }
        }

        
    }
}


/// <summary>
/// Server-side source of one container; clients find it through the synced containerId.
/// </summary>
public class ContainerSpawner : NetworkBehaviour, Container_Provider
{
    public readonly SyncVar<int> containerId = new();

    public ContainerData data;
    public string debugName;
    public int stackMultiplier = 1;
    [HideInInspector]
    public List<Item> initialItems = new();
    public bool itemFromRST;

    private ItemContainer _container;
    public ItemContainer container {
        get {
            // Lookup is retried on every read until the container has registered, since the id can
            // sync before the ItemContainer starts on this client; 0 means not yet created.
            if (_container == null && containerId.Value > 0)
            {
                ContainerManager.instance.idToContainer.TryGetValue(containerId.Value, out _container);
            }
            return _container;
        }
    }

    private bool initialized = false;
    public override void OnSpawnServer(NetworkConnection connection) {
        // OnSpawnServer runs per connection, so without this guard each joining client would
        // create another container.
        if (initialized) return;
        initialized = true;

        var initialItems = this.initialItems;
        if (itemFromRST) {
            var rst = GetComponent<RenderedSubTile>();
            if (rst == null)
                rst = GetComponentInParent<RenderedSubTile>();

            var invData = rst?.Get<SubTileInventoryData>();
            // With itemFromRST and no RenderedSubTile or inventory data, initialItems becomes null
            // rather than the inspector list.
            initialItems = invData?.items;
        }

        containerId.Value = ContainerManager.instance.SERVER_CreateContainer(0, data, initialItems,
            stackMultiplier, debugName == "" ? gameObject.name : debugName);
    }

    public Item this[int ix] => container?[ix];
    public int Count => container?.Count ?? 0;
}

/// <summary>
/// Networked item list plus client-side predicted overrides; the indexer shows an override in place
/// of the synced item.
/// </summary>
public class ItemContainer : NetworkBehaviour {
    public readonly SyncList<Item> MGR_ONLY_items = new();
    public readonly SyncVar<int> id = new();
    public readonly SyncVar<ContainerData> overrideContainerData = new();
    public readonly SyncVar<int> sourceItemId = new();
    public readonly SyncVar<string> debugName = new();
    public readonly SyncVar<int> stackMultiplier = new();

    private ContainerData _containerData;
    public ContainerData ContainerData {
        get {
            if (_containerData != null)
                return _containerData;

            // A container backed by an item takes its data from that item's definition and ignores
            // overrideContainerData; the result is cached on first read.
            if (sourceItemId.Value > 0) {
                ItemDefinition.TryGet(sourceItemId.Value, out ItemDefinition def);
                _containerData = def.Get<ContainerData>();
                return _containerData;
            }

            _containerData = overrideContainerData.Value;
            return _containerData;
        }
    }

    public bool DisallowItem(int ix, Item item) {
        return ContainerData.DisallowItem(ix, item);
    }

    /// <summary>
    /// Bumped on every synced change and every override update so readers can tell when slot
    /// contents may have changed.
    /// </summary>
    public int localVersion = 1;
    public float localVersionTime;

    private List<ContainerManager.InvActionPerformInfo> localOverridesByIndex = new();
    public List<ContainerManager.InvActionPerformInfo> MGR_ONLY_overrides => localOverridesByIndex;

    public int Count => MGR_ONLY_items.Count;

    /// <summary>
    /// Overrides are indexed by slot, so each info.ix must be below the slot count recorded at
    /// OnStartNetwork or the assignment throws.
    /// </summary>
    public void UpdateOverrides(List<ContainerManager.InvActionPerformInfo> overrides) {
        for (var i = 0; i < localOverridesByIndex.Count; i++)
            localOverridesByIndex[i] = null;
        
        foreach (var info in overrides)
            localOverridesByIndex[info.ix] = info;

        localVersion++;
        localVersionTime = Time.time;
    }

    public override void OnStartNetwork() {
        if (id.Value == 0) {
            Debug.LogError("Container ID not set!");
        }

        MGR_ONLY_items.OnChange += (op, _, item, newItem, _) => {
            localVersion++;
            localVersionTime = Time.time;
        };

        transform.parent = ContainerManager.instance.transform;
        gameObject.name = id.Value.ToString();
        // One null override per slot existing at start; the override list does not grow if items
        // are added later.
        for (var i = 0; i < MGR_ONLY_items.Count; i++) {
            localOverridesByIndex.Add(null);
        }
        // Registration by id lets ContainerSpawner.container and the debug menu resolve this
        // container.
        ContainerManager.instance.idToContainer[id.Value] = this;
    }

    public Item MGR_ONLY_RawItem(int i) {
        return MGR_ONLY_items[i];
    }

    public Item this[int i] {
        get {
            // Out-of-range indexes read as an empty slot instead of throwing.
            if (i < 0 || i >= MGR_ONLY_items.Count)
                return null;

            if (localOverridesByIndex[i] != null)
                return localOverridesByIndex[i].item;
            return MGR_ONLY_items[i];
        }
    }

    public int? FirstOpenSlot() {
        for (var i = 0; i < Count; i++) {
            if (this[i] == null)
                return i;
        }
        return null;
    }
}

/// <summary>
/// Authoritative inventory: owns every ItemContainer by id and performs InvActions (move, merge, split, swap,
/// spawn, drop to the world, destroy). A client validates an action against what it shows, shows the predicted
/// result as overrides and sends the action to the server, which validates it again against the synced items and
/// applies it; the answer completes the Task and clears the overrides.
/// </summary>
public class ContainerManager : NetworkBehaviour
{
    public static ContainerManager instance;
    public static bool debugLog;

    // The sentinels are negative: container ids start at 1, 0 is the world, and ContainerData lets negative item
    // ids past its restrictions.
    /// <summary>Source container id: sourceItem is created from nothing.</summary>
    public const int SPECIALSOURCEID_SPAWN = -1;
    /// <summary>Destination container id: the moved items are deleted.</summary>
    public const int SPECIALDEST_DESTROY = -2;
    /// <summary>Item id for destExpectedItem: any slot of the destination container that takes the item.</summary>
    public const int SPECIALDESTID_ANYOPEN = -3;
    public static readonly Item SPECIALITEM_ANYOPEN = new Item { id = SPECIALDESTID_ANYOPEN };

    /// <summary>Network prefab with a NetworkObject and an ItemContainer.</summary>
    public GameObject containerPrefab;
    public Dictionary<int, ItemContainer> idToContainer = new();

    private int nextContainerId = 1;
    private int nextRequestId = 1;
    private readonly List<Pending> pending = new();

    private class Pending
    {
        public int requestId;
        public TaskCompletionSource<bool> done;
        public InvActionPerformInfo src, dest;
    }

    [Serializable]
    public class InvAction
    {
        /// <summary>A container id or SPECIALSOURCEID_SPAWN.</summary>
        public int sourceContainerId;
        public int sourceIndex;
        /// <summary>The item expected in the source slot, or the item to spawn.</summary>
        public Item sourceItem;
        /// <summary>0 moves the whole stack.</summary>
        public int sourceAmt;
        /// <summary>A container id, SPECIALDEST_DESTROY, or 0 for the world at dropWp.</summary>
        public int destContainerId;
        public int destIndex;
        /// <summary>The item expected in the destination slot (null: empty), or id SPECIALDESTID_ANYOPEN.</summary>
        public Item destExpectedItem;
        /// <summary>A stack of the same item is swapped instead of topped up.</summary>
        public bool neverCombineStacks;
        public Vector3? dropWp;
        public bool dropIfNoValidDest;
        /// <summary>Containers tried in order (any slot) when the destination takes nothing; 0 is none.</summary>
        public int backDestContainerA, backDestContainerB, backDestContainerC, backDestContainerD, backDestContainerE,
            backDestContainerF, backDestContainerG, backDestContainerH, backDestContainerI, backDestContainerJ;

        public InvAction Clone() => (InvAction)MemberwiseClone();

        /// <summary>The same move the other way; the amount belonged to the old source, so the whole stack moves.</summary>
        public InvAction SwapSrcDst()
        {
            var a = Clone();
            (a.sourceContainerId, a.destContainerId) = (destContainerId, sourceContainerId);
            (a.sourceIndex, a.destIndex) = (destIndex, sourceIndex);
            (a.sourceItem, a.destExpectedItem) = (destExpectedItem, sourceItem);
            a.sourceAmt = 0;
            return a;
        }

        public override string ToString() =>
            $"InvAction{{src={sourceContainerId}[{sourceIndex}] {sourceItem} amt={sourceAmt}, dest={destContainerId}[{destIndex}] " +
            $"expected={destExpectedItem}, neverCombine={neverCombineStacks}, dropWp={dropWp}, dropIfNoValidDest={dropIfNoValidDest}, " +
            $"backups=[{string.Join(",", Backups(this).Where(b => b != 0))}]}}";
    }

    /// <summary>
    /// What one slot holds after an action. For the destination, containerId 0 (world) or SPECIALDEST_DESTROY holds
    /// the items that went there; a spawned source has containerId SPECIALSOURCEID_SPAWN. ix is -1 where there is no
    /// slot.
    /// </summary>
    public class InvActionPerformInfo
    {
        public int containerId;
        public int ix;
        public Item item;

        public override string ToString() => $"{containerId}[{ix}]={item?.ToString() ?? "empty"}";
    }

    private static int[] Backups(InvAction a) => new[] {
        a.backDestContainerA, a.backDestContainerB, a.backDestContainerC, a.backDestContainerD, a.backDestContainerE,
        a.backDestContainerF, a.backDestContainerG, a.backDestContainerH, a.backDestContainerI, a.backDestContainerJ };

    private static InvActionPerformInfo Info(int containerId, int ix, Item item) => new() { containerId = containerId, ix = ix, item = item };

    private void OnEnable()
    {
        instance = this;
    }

    /// <summary>The largest stack of this item in that container (null: outside any container); 0 for an unknown item.</summary>
    public static int StackSizeInCont(Item item, ItemContainer cont)
    {
        if (item == null || !ItemDefinition.TryGet(item.id, out var def)) return 0;
        return def.maxStackSize * Mathf.Max(1, cont != null ? cont.stackMultiplier.Value : 1);
    }

    public static int StackSizeInCont(Item item, int containerId)
    {
        ItemContainer cont = null;
        instance?.idToContainer.TryGetValue(containerId, out cont);
        return StackSizeInCont(item, cont);
    }

    /// <summary>Server only: resends slot ix after its item was changed in place (durability).</summary>
    public static void SERVER_MarkDirty(int containerId, int ix)
    {
        if (instance == null || !instance.IsServerInitialized || !instance.idToContainer.TryGetValue(containerId, out var cont)) return;
        if (ix >= 0 && ix < cont.Count && cont.MGR_ONLY_items[ix] != null) cont.MGR_ONLY_items.Dirty(ix);
    }

    public static void SERVER_MarkDirty(int containerId)
    {
        if (instance == null || !instance.idToContainer.TryGetValue(containerId, out var cont)) return;
        for (var i = 0; i < cont.Count; i++) SERVER_MarkDirty(containerId, i);
    }

    /// <summary>
    /// Spawns a container with data (or, for sourceItemId > 0, the ContainerData of that item's definition) and
    /// returns its new id. Slots past initialItems start empty; items that own containers get theirs.
    /// </summary>
    public int SERVER_CreateContainer(int sourceItemId, ContainerData data, List<Item> initialItems, int stackMultiplier, string debugName)
    {
        var cont = Instantiate(containerPrefab).GetComponent<ItemContainer>();
        var id = nextContainerId++;
        cont.id.Value = id;
        cont.overrideContainerData.Value = data;
        cont.sourceItemId.Value = sourceItemId;
        cont.stackMultiplier.Value = stackMultiplier;
        cont.debugName.Value = debugName;
        // ItemContainer makes one override slot per item present when it starts, so every slot is filled (empty
        // ones with null) before the spawn.
        var slotCount = cont.ContainerData?.slotCount ?? 0;
        for (var i = 0; i < slotCount; i++)
        {
            var item = initialItems != null && i < initialItems.Count ? initialItems[i] : null;
            if (item != null && item.id > 0)
            {
                // A copy, with no container yet: the list is shared design data.
                item = item.CloneWithCount(item.count);
                item.containerId = 0;
                EnsureOwnContainer(item);
            }
            else item = null;
            cont.MGR_ONLY_items.Add(item);
        }
        Spawn(cont.GetComponent<NetworkObject>());
        return id;
    }

    /// <summary>An item whose definition has ContainerData (a suit, a flashlight) gets its own container.</summary>
    private void EnsureOwnContainer(Item item)
    {
        if (item == null || item.containerId != 0 || !ItemDefinition.TryGet(item.id, out var def) || def.Get<ContainerData>() == null) return;
        item.containerId = SERVER_CreateContainer(item.id, null, null, 1, def.displayName);
    }

    /// <summary>
    /// Performs the action; the Task tells whether the server did. A client shows the predicted result until the
    /// server answers; a server without a client applies it at once. A null action fails.
    /// </summary>
    public Task<bool> TryPerformAction(InvAction action)
    {
        if (action == null) return Task.FromResult(false);
        if (!IsClientInitialized) return Task.FromResult(IsServerInitialized && SERVER_Perform(action));

        var (src, dest) = ValidateAction(action, true);
        if (src == null || dest == null)
        {
            if (debugLog) Debug.Log($"Inv action refused locally: {action}");
            return Task.FromResult(false);
        }
        var request = new Pending { requestId = nextRequestId++, done = new TaskCompletionSource<bool>(), src = src, dest = dest };
        pending.Add(request);
        RefreshOverrides(request);
        PerformActionServer(action, request.requestId);
        return request.done.Task;
    }

    [ServerRpc(RequireOwnership = false)]
    private void PerformActionServer(InvAction action, int requestId, NetworkConnection caller = null)
    {
        PerformActionResult(caller, requestId, SERVER_Perform(action));
    }

    [TargetRpc]
    private void PerformActionResult(NetworkConnection conn, int requestId, bool ok)
    {
        var request = pending.Find(p => p.requestId == requestId);
        if (request == null) return;
        pending.Remove(request);
        RefreshOverrides(request);
        request.done.SetResult(ok);
    }

    /// <summary>Rebuilds the overrides of the containers a request touches from every request still pending.</summary>
    private void RefreshOverrides(Pending changed)
    {
        foreach (var id in new[] { changed.src.containerId, changed.dest.containerId })
        {
            if (!idToContainer.TryGetValue(id, out var cont) || cont == null) continue;
            var overrides = new List<InvActionPerformInfo>();
            foreach (var p in pending)
            {
                if (p.src.containerId == id) overrides.Add(p.src);
                if (p.dest.containerId == id) overrides.Add(p.dest);
            }
            cont.UpdateOverrides(overrides);
        }
    }

    private bool SERVER_Perform(InvAction action)
    {
        var (src, dest) = ValidateAction(action, false);
        var ok = src != null && dest != null;
        if (debugLog) Debug.Log($"Inv action {(ok ? "done" : "refused")}: {action}\nsrc={src} dest={dest}");
        if (!ok) return false;

        foreach (var info in new[] { src, dest })
        {
            if (info.containerId <= 0) continue;
            EnsureOwnContainer(info.item);
            idToContainer[info.containerId].MGR_ONLY_items[info.ix] = info.item;
        }
        if (dest.containerId == 0)
        {
            var obj = Instantiate(Stuff.DroppedObjectPrefab, action.dropWp.Value, Quaternion.identity);
            obj.GetComponent<DroppedItemBehavior>().InitializeServer(SubBehaviour.SubAt(action.dropWp.Value), action.dropWp.Value, dest.item);
            Spawn(obj.GetComponent<NetworkObject>());
        }
        // A destroyed item takes its own container, and what is in it, along.
        else if (dest.containerId == SPECIALDEST_DESTROY && dest.item.containerId > 0 && src.item?.containerId != dest.item.containerId
                 && idToContainer.Remove(dest.item.containerId, out var inner) && inner != null)
            Despawn(inner.gameObject);
        return true;
    }

    private static bool Same(Item a, Item b) => a == null ? b == null : b != null && a.id == b.id && a.count == b.count;

    private bool TryGetSlot(int containerId, int ix, bool useOverrides, out ItemContainer cont, out Item item)
    {
        item = null;
        if (!idToContainer.TryGetValue(containerId, out cont) || cont == null || ix < 0 || ix >= cont.Count) return false;
        item = useOverrides ? cont[ix] : cont.MGR_ONLY_RawItem(ix);
        return true;
    }

    /// <summary>
    /// What the source and destination slots would hold after the action, or (null, null) when it is not allowed;
    /// nothing changes. useOverrides reads the slots as this client shows them; the server reads the synced items.
    /// The rules: the source and an expected destination item must match the slots (id and count); the amount
    /// (sourceAmt, 0 for all) is 1 to the stack's count; a slot takes an item its ContainerData allows, never the
    /// item's own container, up to StackSizeInCont. Into an empty slot or onto the same item (unless
    /// neverCombineStacks) as much as fits moves and the rest stays; otherwise two whole stacks swap when each slot
    /// takes the other's (an empty source takes the destination's item). ANYOPEN tries the destination index, then
    /// stacks of the same item, then empty slots, preferring one that takes all. The backup containers come next,
    /// then, with dropIfNoValidDest, the world at dropWp. A spawn must fit whole and cannot swap or be destroyed.
    /// </summary>
    public (InvActionPerformInfo src, InvActionPerformInfo dest) ValidateAction(InvAction action, bool useOverrides)
    {
        (InvActionPerformInfo, InvActionPerformInfo) fail = (null, null);
        if (action == null) return fail;
        var spawn = action.sourceContainerId == SPECIALSOURCEID_SPAWN;
        ItemContainer srcCont = null;
        var s = spawn ? action.sourceItem : null;
        if (!spawn && (!TryGetSlot(action.sourceContainerId, action.sourceIndex, useOverrides, out srcCont, out s) || !Same(s, action.sourceItem)))
            return fail;
        var amt = action.sourceAmt == 0 ? s?.count ?? 0 : action.sourceAmt;
        if (spawn && s == null || s != null && (amt <= 0 || amt > s.count || !ItemDefinition.TryGet(s.id, out _))) return fail;

        Item Read(ItemContainer cont, int ix) => useOverrides ? cont[ix] : cont.MGR_ONLY_RawItem(ix);

        (InvActionPerformInfo, InvActionPerformInfo) Result(int moved, InvActionPerformInfo dest) => (spawn
            ? Info(SPECIALSOURCEID_SPAWN, -1, null)
            : Info(action.sourceContainerId, action.sourceIndex, moved == s.count ? null : s.CloneWithCount(s.count - moved)), dest);

        (InvActionPerformInfo, InvActionPerformInfo) Drop() => s == null ? fail : Result(amt, Info(0, -1, s.CloneWithCount(amt)));

        // Up to amt of s into slot ix, empty or holding the same item; null when fewer than need fit.
        InvActionPerformInfo Into(ItemContainer cont, int ix, int need, out int moved)
        {
            moved = 0;
            if (cont == srcCont && ix == action.sourceIndex) return null;
            if (cont.DisallowItem(ix, s) || s.containerId > 0 && s.containerId == cont.id.Value) return null;
            var d = Read(cont, ix);
            if (d != null && (d.id != s.id || action.neverCombineStacks)) return null;
            moved = Mathf.Min(amt, StackSizeInCont(s, cont) - (d?.count ?? 0));
            if (moved < need) return null;
            return Info(cont.id.Value, ix, d == null ? s.CloneWithCount(moved) : d.CloneWithCount(d.count + moved));
        }

        (InvActionPerformInfo, InvActionPerformInfo) Anywhere(int containerId, int preferred)
        {
            if (s == null || !idToContainer.TryGetValue(containerId, out var cont) || cont == null) return fail;
            var order = new List<int>();
            if (preferred >= 0 && preferred < cont.Count) order.Add(preferred);
            for (var i = 0; i < cont.Count; i++) if (Read(cont, i)?.id == s.id) order.Add(i);
            for (var i = 0; i < cont.Count; i++) if (Read(cont, i) == null) order.Add(i);
            foreach (var need in spawn ? new[] { amt } : new[] { amt, 1 })
                foreach (var i in order)
                    if (Into(cont, i, need, out var moved) is { } dest) return Result(moved, dest);
            return fail;
        }

        (InvActionPerformInfo, InvActionPerformInfo) InSlot()
        {
            if (!TryGetSlot(action.destContainerId, action.destIndex, useOverrides, out var cont, out var d) || !Same(d, action.destExpectedItem))
                return fail;
            if (s != null && Into(cont, action.destIndex, spawn ? amt : 1, out var moved) is { } dest) return Result(moved, dest);

            // Swap whole stacks.
            if (spawn || d == null || s != null && amt != s.count || cont == srcCont && action.destIndex == action.sourceIndex) return fail;
            if (srcCont.DisallowItem(action.sourceIndex, d) || d.count > StackSizeInCont(d, srcCont) || d.containerId > 0 && d.containerId == srcCont.id.Value)
                return fail;
            if (s != null && (cont.DisallowItem(action.destIndex, s) || s.count > StackSizeInCont(s, cont) || s.containerId > 0 && s.containerId == cont.id.Value))
                return fail;
            return (Info(action.sourceContainerId, action.sourceIndex, d.CloneWithCount(d.count)),
                Info(action.destContainerId, action.destIndex, s?.CloneWithCount(s.count)));
        }

        if (action.destContainerId == SPECIALDEST_DESTROY)
            return spawn || s == null ? fail : Result(amt, Info(SPECIALDEST_DESTROY, -1, s.CloneWithCount(amt)));
        if (action.destContainerId == 0 && action.dropWp != null) return Drop();

        var result = action.destExpectedItem?.id == SPECIALDESTID_ANYOPEN ? Anywhere(action.destContainerId, action.destIndex) : InSlot();
        foreach (var backup in Backups(action))
            if (result.Item1 == null && backup != 0) result = Anywhere(backup, -1);
        if (result.Item1 == null && action.dropIfNoValidDest && action.dropWp != null) result = Drop();
        return result;
    }
}
