/*
 * Shows a floating, spinning item in the world and lets the local player pick it up into an
 * inventory container. The server fills three synced values: the item, the id of the sub it rests
 * in and its position. If that sub exists, the position is stored in the sub's local space so that
 * the item moves with the sub. Each client builds a non-physical visual under a holder object and
 * places it again every frame from those values. Picking up sends a spawn-sourced inventory
 * action, then destroys this object only if the action succeeds.
 */
using FishNet;
using FishNet.Component.Transforming;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Threading.Tasks;
using UnityEngine;

public class DroppedItemBehavior : NetInteractable
{
    public readonly SyncVar<Item> item = new();

    public readonly SyncVar<int> subId = new(); //inclusive, subId<=0 means level space.
    public readonly SyncVar<Vector3> pos = new();

    /// <summary>
    /// The visual's parent object; it is created lazily in Update once the item's definition can be
    /// found.
    /// </summary>
    GameObject holderObj = null;
    bool taken = false;
    public Vector3 debugProxyPos;
    /// <summary>
    /// Zero means not yet set; Update records the first frame that has an item, and the bob and
    /// spin animation is timed from it.
    /// </summary>
    float initTime;
    string lastDisplayText;
    string lastNameWCount;

    public void InitializeServer(int subId, Vector3 wp, Item item)
    {
        this.item.Value = item;
        this.subId.Value = subId;
        // The lookup does not check subId > 0 here, so an id that maps to a sub is stored in that
        // sub's local space.
        if (SubBehaviour.idToSub.TryGetValue(subId, out var sub))
        {
            pos.Value = sub.transform.worldToLocalMatrix.MultiplyPoint(wp);
        } else
        {
            pos.Value = wp;
        }
    }

    void Update()
    {
        // Nothing is built until the synced item has arrived.
        if (item.Value == null) return;
        if (initTime == 0) initTime = Time.time;

        // Builds the visual once, using the definition's render offset and rotation when it has
        // them and zero otherwise.
        if (holderObj == null && ItemDefinition.TryGet(item.Value.id, out var def))
        {
            var objRendered = def.SpawnLocalNonPhysical();
            holderObj = new GameObject("Dropped Item");
            objRendered.transform.parent = holderObj.transform;
            var rendererInfo = def.Get<ItemDataUIRenderInfo>();
            objRendered.transform.localPosition = rendererInfo != null ? rendererInfo.offset : Vector3.zero;
            objRendered.transform.localEulerAngles = rendererInfo != null ? rendererInfo.localRot : Vector3.zero;
            holderObj.transform.parent = transform;
            if (objRendered.TryGetComponent<RenderedItem>(out var renderDisplay))
            {
                renderDisplay.item = item.Value;
            }
        }

        // A null holder at this point means the item's id has no definition.
        if (holderObj == null)
        {
            if (IsController)
            {
                Debug.LogError("Dropped item without a valid item??");
                Destroy(this);
            }
            return;
        }

        var dt = Time.time - initTime;
        // Bobs between 0.3 and 0.7 above the pivot, with a period of about 2.1 s, and turns 30
        // degrees per second; at dt=0 the height is exactly 0.5.
        holderObj.transform.localPosition = Vector3.up * (0.5f + 0.2f * Mathf.Sin(dt * 3));
        holderObj.transform.localEulerAngles = Vector3.up * dt * 30;

        debugProxyPos = pos.Value;

        // Converted back to world space every frame, so an item on a moving sub keeps its place on
        // it.
        if (subId.Value > 0 && SubBehaviour.idToSub.TryGetValue(subId.Value, out var wsub))
        {
            transform.position = wsub.transform.localToWorldMatrix.MultiplyPoint(pos.Value);
        } else
        {
            transform.position = pos.Value;
        }
    }

    public override string ActionDisplayText(PController_Interactor.Mod modifier)
    {
        // The "Get" string is rebuilt only when the name-with-count text changes, so polling every
        // frame allocates nothing.
        var newName = item.Value?.NameWCount() ?? "";
        if (lastNameWCount != newName)
        {
            lastNameWCount = newName;
            lastDisplayText = "Get " + newName;
        }
        return lastDisplayText;
    }

    public override void Interact(PController_Interactor.Mod modifier)
    {
        var player = P_PlayerInvController.me;
        var (destContId, destIx, _) = PController_Alt.me.SelectedOrDraggedSourceInfo;
        // If the selected or dragged source is the hands container, the destination is moved to
        // combined index 1.
        if (destContId == player.hands.containerId.Value)
        {
            (destContId, destIx, _) = player.CombinedIxToContainerIdAndIndex(1);
        }
        var action = new ContainerManager.InvAction()
        {
            sourceItem = item.Value,
            sourceContainerId = ContainerManager.SPECIALSOURCEID_SPAWN,
            destContainerId = destContId,
            destIndex = destIx,
            destExpectedItem = new Item() { id = ContainerManager.SPECIALDESTID_ANYOPEN },
        };
        // Backup destinations are added to the action before it runs.
        player.AddBackupDestinations(action);
        // Called without an await, so Interact returns before the pickup is done.
        Take(action);
    }

    /// <summary>
    /// Sets taken only after a successful action, so calls made after that point do nothing.
    /// pickupInProgress is true only while the action is awaited.
    /// </summary>
    private async Task Take(ContainerManager.InvAction action)
    {
        if (taken) return;
        var me = P_PlayerInvController.me;
        var handsWereEmpty = me.hands[0] == null;
        me.pickupInProgress = true;
        var success = await ContainerManager.instance.TryPerformAction(action);
        me.pickupInProgress = false;
        if (!success)
        {
            Debug.LogWarning($"Inv action failed\naction={action}");
            return;
        }
        // If the pickup filled empty hands, hotbar slot 0 is selected.
        if (handsWereEmpty && me.hands[0] != null)
        {
            me.SetSelectedHotbarSlot(0);
        }
        if (me.HeldDraggable != null) me.SetHeldDraggable(null);
        taken = true;
        Destroy(gameObject);
    }
}
