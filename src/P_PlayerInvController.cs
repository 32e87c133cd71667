/*
 * Keeps a player's selected inventory slot and held draggable in FishNet SyncVars written through
 * server RPCs, while the owning client reads its own local copies. Slots are addressed by one
 * combined index, which CombinedIxToContainerIdAndIndex resolves into hands, hotbar, equipment, or
 * storage inside an item held in one of those. Each frame the owner moves any item in the hands
 * into an open hotbar slot when a hotbar slot is selected or a draggable is held. It also clears
 * the draggable whenever a hotbar slot is selected. The static me and all track the locally owned
 * instance and every enabled one.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class P_PlayerInvController : NetworkBehaviour
{
    public static P_PlayerInvController me;
    public static System.Collections.Generic.List<P_PlayerInvController> all = new();
    [HideInInspector] public PControllerManager mgr;
    public ContainerSpawner hands;
    public ContainerSpawner hotbar;
    public ContainerSpawner equipment;

    [field: System.NonSerialized] public readonly SyncVar<int> _selectedHotbarSlot = new SyncVar<int>(new SyncTypeSettings());
    [field: System.NonSerialized] public readonly SyncVar<DragInteractable> _heldDraggable = new SyncVar<DragInteractable>(new SyncTypeSettings());

    private int localSelectedHotbarSlot = 0;
    private DragInteractable localHeldDraggable;

    /// <summary>
    /// The owner, or an unnetworked game, reads the value it set itself, so its selection takes
    /// effect without waiting for the server to update the SyncVar.
    /// </summary>
    public int SelectedHotbarSlot => mgr.NotNetOrIsOwner ? localSelectedHotbarSlot : _selectedHotbarSlot.Value;
    public DragInteractable HeldDraggable => mgr.NotNetOrIsOwner ? localHeldDraggable : _heldDraggable.Value;

    [ServerRpc]
    private void SetSelectedHotbarSlotRPC(int slot)
    {
        // Slot 0, the hands, is always accepted; any other slot must resolve to an existing
        // container position.
        if (slot != 0 && !IsAddressableSlot(slot))
        {
            return;
        }
        _selectedHotbarSlot.Value = slot;
    }

    private bool IsAddressableSlot(int ix)
    {
        var (_, index, container) = CombinedIxToContainerIdAndIndex(ix);
        // Unlike the resolver, this also checks the index against the container size, which
        // matters for storage slots whose inner index is not range-checked there.
        return container != null && index >= 0 && index < container.Count;
    }

    public void SetSelectedHotbarSlot(int slot)
    {
        SetSelectedHotbarSlotRPC(slot);
        localSelectedHotbarSlot = slot;
    }

    [ServerRpc]
    private void SetHeldDraggableRPC(DragInteractable draggable)
    {
        _heldDraggable.Value = draggable;
    }



    public void SetHeldDraggable(DragInteractable draggable)
    {
        SetHeldDraggableRPC(draggable);
        localHeldDraggable = draggable;

        // Holding a draggable forces the hands slot, and Update clears the draggable when another
        // slot is chosen, so the two never stay active together.
        if (draggable != null)
        {
            SetSelectedHotbarSlot(0);
        }
    }
    private void OnEnable()
    {
        Application.targetFrameRate = 250;
        // mgr is read by SelectedHotbarSlot and HeldDraggable, so those properties need this
        // component to have been enabled.
        mgr = GetComponent<PControllerManager>();

        all.Add(this);
    }
    private void OnDisable()
    {
        all.Remove(this);
        if (me == this)
        {
            me = null;
        }
    }
    string lastPlayerName;
    public bool pickupInProgress;
    private void Update()
    {
        if (SessionInfo.TryGetName(Owner.ClientId, out var playerName))
        {
            // Renaming only on change avoids rebuilding the name string every frame.
            if (playerName != lastPlayerName)
            {
                lastPlayerName = playerName;
                gameObject.name = $"Player {playerName}";
            }
        }

        // Only the owning side, or an unnetworked game, runs the pickup and draggable logic below.
        if (!mgr.NotNetOrIsOwner)
        {
            return;
        }

        var autoPickupEnabled = false;
        // No move is requested while pickupInProgress is set or while the hands slot is empty.
        if (hands?[0] != null && !pickupInProgress)
        {
            autoPickupEnabled = SelectedHotbarSlot != 0 || HeldDraggable != null;
        }

        if (autoPickupEnabled)
        {
            // Requests moving the whole hand stack into any open hotbar slot, dropping it at the
            // player's position if no slot can take it.
            ContainerManager.instance.TryPerformAction(new ContainerManager.InvAction()
            {
                //  source
                sourceContainerId = hands.containerId.Value,
                sourceIndex = 0,
                sourceItem = hands[0],
                sourceAmt = hands[0]?.count ?? 0,
                //  destination
                destContainerId = hotbar.containerId.Value,
                destIndex = 0,
                destExpectedItem = new() { id = ContainerManager.SPECIALDESTID_ANYOPEN },
                dropWp = transform.position,
                dropIfNoValidDest = true
            });
        }

        if (SelectedHotbarSlot != 0 && HeldDraggable != null)
        {
            SetHeldDraggable(null);
        }

    }

    public override void OnOwnershipClient(FishNet.Connection.NetworkConnection prevOwner)
    {
        if (IsOwner)
        {
            // me follows ownership, so it points at the instance this client owns, or is null.
            me = this;
        }
        else if (me == this)
        {
            me = null;
        }
    }

    /// <summary>
    /// Returns the currently usable item or null.
    /// </summary>
    public Item UsableSelectedItem
    {
        get
        {
            // Slot 0 is the hands, which never counts as a usable selection.
            if (SelectedHotbarSlot == 0)
            {
                return null;
            }
            return SelectedItem;
        }
    }


    public (int containerId, int index, ItemContainer container) SelectedItemSlotInfo
    {
        get
        {
            return CombinedIxToContainerIdAndIndex(SelectedHotbarSlot);
        }
    }

    public Item SelectedItem
    {
        get
        {
            var (_, index, container) = SelectedItemSlotInfo;
            return container?[index];
        }
    }

    /// <summary>
    /// Finds an equip slot index with matching tag.
    /// </summary>
    public int EquipSlotIx(string requiredTag)
    {
        // Returns the first slot whose allowedTags contain the tag, or -1 when none matches or
        // equipment has no restrictions data.
        for (int slotIx = 0; slotIx < (equipment?.data?.slotRestrictions?.Length ?? 0); slotIx++)
        {
          foreach(string tag in equipment.data.slotRestrictions[slotIx].allowedTags)
          {
            if(tag == requiredTag)
            {
                return slotIx;
            }
          }
        }
        return -1;
    }

    /// <summary>
    /// Handles Hands, hotbar and equipment slots.
    /// </summary>
    /// <param name="ix">Index into hands, hotbar and equipment slots. Indices of 1000+ address slots inside "held storage".</param>
    /// <returns>Returns containerId and index within the container</returns>
    public (int containerId, int index, ItemContainer container) CombinedIxToContainerIdAndIndex(int ix)
    {
        // (0, 0, null) is the not-found result used throughout; containerId 0 names no container.
        if(NetworkObject == null || ix < 0)
        {
            return (0,0,null);
        }
        if (ix >= 1000)
        {
            // A nested index packs a combined slot and an inner index. For example, 1203 gives
            // slotIx 2 and actualIx 3, meaning index 3 inside the container carried by the item at
            // combined slot 2.
            var slotIx = (ix - 1000) / 100; // slotIx names the backpack or pouch container (has to be one slot of main player inv)
            var actualIx = ix - 1000 - (slotIx * 100);
            // Keeping slotIx below 1000 makes the recursive call always take the direct branch, so
            // storage resolves at most one level deep.
            if (slotIx >= 1000)
            {
                return (0, 0, null);
            }
            var (_, slotIndex, slotContainer) = CombinedIxToContainerIdAndIndex(slotIx);
            if (slotContainer == null || slotIndex < 0 || slotIndex >= slotContainer.Count)
            {
                return (0, 0, null);
            }
            var slotItem = slotContainer[slotIndex];
            // Only an item with a nonzero containerId carries storage, and that container is then
            // looked up in ContainerManager's registry.
            if (slotItem == null || slotItem.containerId == 0)
            {
                return (0, 0, null);
            }
            if (!ContainerManager.instance.idToContainer.TryGetValue(slotItem.containerId, out var resultContainer))
            {
                return (0, 0, null);
            }

            return (slotItem.containerId, actualIx, resultContainer);
        }
        else
        {
            if (hotbar?.container == null)
            {
                return (0, 0, null);
            }
            // With a 5-slot hotbar, 0 is hands index 0, 1 to 5 are hotbar 0 to 4, and 6 onward are
            // equipment from 0 upward; the equipment index is not bounded here.
            if (ix >= hotbar.container.Count + 1)
            {
                return (equipment.containerId.Value, ix - hotbar.container.Count - 1, equipment.container);
            }
            else if (ix == 0)
            {
                return (hands.containerId.Value, 0, hands.container);
            }
            else
            {
                return (hotbar.containerId.Value, ix - 1, hotbar.container);
            }
        }
    }

    private ref int BackupDest(ContainerManager.InvAction action, int i)
    {
        if (i == 0) return ref action.backDestContainerA;
        if (i == 1) return ref action.backDestContainerB;
        if (i == 2) return ref action.backDestContainerC;
        if (i == 3) return ref action.backDestContainerD;
        if (i == 4) return ref action.backDestContainerE;
        if (i == 5) return ref action.backDestContainerF;
        if (i == 6) return ref action.backDestContainerG;
        if (i == 7) return ref action.backDestContainerH;
        if (i == 8) return ref action.backDestContainerI;
        return ref action.backDestContainerJ;
    }
    public void AddBackupDestinations(ContainerManager.InvAction action)
    {
        // The fixed order is hotbar, equipment and hands, then the storage containers carried by
        // equipment items, followed by those carried by hotbar items.
        BackupDest(action, 0) = hotbar?.containerId?.Value ?? 0;
        BackupDest(action, 1) = equipment?.containerId?.Value ?? 0;
        BackupDest(action, 2) = hands?.containerId?.Value ?? 0;

        var nextBackup = 3;
        for (int i = 0; i < (equipment?.Count ?? 0); i++)
        {
            var item = equipment[i];
            if (item != null && item.containerId > 0)
            {
                // Past the tenth entry every write goes to J, so the last storage container found
                // is the one kept there.
                BackupDest(action, nextBackup++) = item.containerId;
            }
        }
        for (int i = 0; i < (hotbar?.Count ?? 0); i++)
        {
            var item = hotbar[i];
            if (item != null && item.containerId > 0)
            {
                BackupDest(action, nextBackup++) = item.containerId;
            }
        }
    }
}
