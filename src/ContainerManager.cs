using System;
using System.Collections.Generic;
using System.Linq;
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
