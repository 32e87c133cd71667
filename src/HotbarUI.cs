/*
 * Draws the player's hotbar along the bottom of the screen and turns input into slot selection and
 * item moves. Each frame Update fades the drop zone shown while dragging, rebuilds slot objects
 * only when the hotbar container changes, and reads scroll and number keys into a combined slot
 * index. It then lays out the hand slot, hotbar slots and equipment slots from left to right.
 * UpdateNestedSlots stacks extra cells above any slot whose item is itself a container, and every
 * slot goes through UpdateOneSlot, which places it, refreshes its visuals and records mouse hover.
 * The hover and mouse distance gathered during layout are read by the input and fade logic on the
 * next frame.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class HotbarUI : MonoBehaviour
{
    public bool enableInputs = true;
    /// <summary>
    /// One list of stacked cells per combined slot index; lists are added on demand, and unneeded
    /// cells are hidden rather than destroyed.
    /// </summary>
    List<List<InvSlotUI>> nestedSlots = new List<List<InvSlotUI>>();
    List<InvSlotUI> hotbarSlots = new List<InvSlotUI>();
    List<InvSlotUI> equipSlots = new List<InvSlotUI>();

    /// <summary>
    /// Caches number-to-string conversions for key labels and stack counts, so each number is
    /// formatted only once.
    /// </summary>
    Dictionary<int, string> nToStr = new Dictionary<int, string>();

    public static HotbarUI instance;

    public Transform content;

    public GameObject slotPrefab;

    public Sprite defaultItemSprite;


    public bool selectedItemIsInHand;

    public bool dropHovered;

    public TMP_Text selectionNameText;

    public bool isControllingMouse;
    public TMP_Text usableInHandWarningText;

    float usableWarningT;

    /// <summary>
    /// Nested-cell expansion from 0 (collapsed) to 1 (expanded), moving at 10 per second so a full
    /// change takes 0.1 s.
    /// </summary>
    float nestedSlotT;

    InputAction clickAction;

    ContainerSpawner hands;
    ContainerSpawner hotbar;
    ContainerSpawner equipment;
    InvSlotUI handSlot;

    InputAction[] selectSlotActions;

    InputAction changeSlotAction;

    /// <summary>
    /// Set during layout to the slot within 4 pixels of the mouse; the next frame's key handling
    /// reads it before it is reset.
    /// </summary>
    public int? hoveredIx;
    public int? lastHoveredIx;


    bool dropZoneShowing = true;

    float slotChangeTime = -1;

    private float dropHoverT;
    public Image dropZone;
    public Image dropZoneBorder;
    float dzAlpha;
    /// <summary>
    /// Smallest mouse distance to any slot whose alpha is at least 0.5, rebuilt in each layout
    /// pass; Update reads last frame's value before resetting it to 1000.
    /// </summary>
    public float mouseDistance = 1000;

private void OnEnable()
    {
        instance = this;
        dzAlpha = dropZone.color.a;
        clickAction = InputSystem.actions.FindAction("Select");
    }

    bool lastWasHidden;
    int lastHotbarId;

    private void TryInitializeSlots()
    {
        hotbar = P_PlayerInvController.me?.hotbar;
        
        // Runs every frame but returns until the hotbar container id changes; with no hotbar the
        // id is 0, which matches the initial value, so nothing is built.
        int hotbarId = hotbar?.containerId?.Value ?? 0;
        if(lastHotbarId == hotbarId)
            return;
        lastHotbarId = hotbarId;

        if(handSlot != null)
            Destroy(handSlot.gameObject);
        handSlot = null;
        foreach (var slot in hotbarSlots)
        {
            Destroy(slot.gameObject);
        }
        hotbarSlots .Clear();
        foreach (var slot in equipSlots)
        {
            Destroy(slot.gameObject);
        }
        equipSlots.Clear();

        foreach (var nest in nestedSlots)
        {
            foreach (var slot in nest)
            {
                Destroy(slot.gameObject);
            }
            nest.Clear();
        }
        nestedSlots.Clear();

        hands = P_PlayerInvController.me?.hands;

        if(hands != null)
        {
            InvSlotUI slotObj = Instantiate(slotPrefab).GetComponent<InvSlotUI>();
            slotObj.gameObject.transform.SetParent(content);
            handSlot = slotObj;
        }

        for (int i = 0; i < hotbar?.Count; i++)
        {
            InvSlotUI slotObj = Instantiate(slotPrefab).GetComponent<InvSlotUI>();
            slotObj.gameObject.transform.SetParent(content);
            hotbarSlots.Add(slotObj);
        }
        equipment = P_PlayerInvController.me?.equipment;

        for (int i = 0; i < equipment?.Count; i++)
        {
            InvSlotUI slotObj = Instantiate(slotPrefab).GetComponent<InvSlotUI>();
            slotObj.gameObject.transform.SetParent(content);
            equipSlots.Add(slotObj);
        }
        // One action per hand and hotbar slot: Hotbar1 selects index 0 (the hand), and HotbarN
        // selects index N-1.
        selectSlotActions = new InputAction[(hotbar?.Count ?? 0) + 1];
        for (int i = 0; i < (hotbar?.Count ?? 0) + 1; i++)
        {
            selectSlotActions[i] = InputSystem.actions.FindAction("Hotbar" + (i + 1));
        }
        changeSlotAction = InputSystem.actions.FindAction("Zoom");
    }

    private void Update()
    {
        
        Vector2 inMousePos = MouseFix.pos;
        bool wantsDrop = (PController_Alt.me?.IsDragging ?? false) && CursorManager.MouseAvailable;
        if(dropZoneShowing != wantsDrop)
        {
            dropZoneShowing = wantsDrop;
            dropZone.gameObject.SetActive(wantsDrop);
        }

        if(dropZoneShowing)
        {
            
            // Distance outside the drop zone rectangle in screen pixels, taken as the largest
            // overshoot on any side and 0 anywhere inside. Example: a mouse 8 pixels left of xMin
            // and inside vertically gives 8, so the zone is not hovered.
            float closestDist = 0;
            var rt = dropZone.rectTransform;
            var size = Vector2.Scale(rt.rect.size, rt.lossyScale);
            var rect = new Rect((Vector2)rt.position - size * rt.pivot, size);
            closestDist = Mathf.Max(closestDist, rect.xMin - inMousePos.x);
            closestDist = Mathf.Max(closestDist, rect.yMin - inMousePos.y);
            closestDist = Mathf.Max(closestDist, inMousePos.x - rect.xMax);
            closestDist = Mathf.Max(closestDist, inMousePos.y - rect.yMax);

            dropHovered = (closestDist <= 5);

        }
        else dropHovered = false;
        
        // The zone's alpha runs from 0.5 to 2.5 times its starting alpha as the hover fade moves,
        // and the border's alpha is twice the zone's.
        dropHoverT = Mathf.Clamp01(dropHoverT + Time.deltaTime * 10 * (dropHovered ? 1 : -1));
        dropZone.color = new Color(1, 1, 1, dzAlpha * (dropHoverT * 2f + 0.5f));
        dropZoneBorder.color = new Color(1, 1, 1, dzAlpha * 2 *  (dropHoverT * 2f + 0.5f));

        TryInitializeSlots();
        float nsDir = -1;
        // Counts as under the mouse when the cursor is 5 to 300 pixels above the bottom and within
        // 500 pixels of the screen centre, or when last frame's layout found a slot within 20
        // pixels.
        isControllingMouse = (inMousePos.y < 300 && inMousePos.y > 5 && Mathf.Abs(inMousePos.x - Screen.width * 0.5f) < 500) || mouseDistance < 20;
        if(isControllingMouse || (PController_Alt.me?.IsDragging ?? false))
        {
            nsDir = 1;
        }
        nestedSlotT = Mathf.Clamp01(nestedSlotT + nsDir* Time.deltaTime * 10);

        string usableType = hands?[0]?.def?.Get<UseData>()?.useType ?? "";
        // The in-hand warning fades in while select is held, nothing is being dragged, and the
        // hand item has a non-empty use type.
        nsDir = clickAction.IsPressed() && (PController_Alt.me?.IsDragging != true) && usableType != "" ? 1 : -1;
        usableWarningT = Mathf.Clamp01(usableWarningT + nsDir* Time.deltaTime * 10);
        usableInHandWarningText.color = usableInHandWarningText.color.WithA(usableWarningT);

        mouseDistance = 1000;
        // With no active camera point the hotbar stays hidden; a hidden frame returns here and
        // skips input, layout and the hover reset.
        bool shouldHide = CameraMgr.instance.lastActivePoint?.hideHotbar ?? true;
        if(shouldHide != lastWasHidden)
        {
            lastWasHidden = shouldHide;
            content.gameObject.SetActive(!shouldHide);
        }
        if(shouldHide)
            return;

        if(enableInputs && hotbar?.data?.slotCount > 0)
        {
            float hScroll = changeSlotAction.ReadValue<Vector2>().y;
            int scrollDel = hScroll > 0.5f ? 1 : (hScroll < -0.5 ? -1 : 0);
            P_PlayerInvController inventory = P_PlayerInvController.me;
            int hIx = inventory.SelectedHotbarSlot;
            // Equipment slots join the scroll cycle only once the selection is already past the
            // hand and hotbar. Adding count before the modulo keeps a backward step non-negative.
            // Example: with 8 hotbar slots and selection 0, scrolling down gives (0 + 9 - 1) % 9 =
            // 8.
            int count = 1 + hotbar.data.slotCount + (hIx < hotbar.Count + 1 ? 0 : (equipment?.data?.slotCount ?? 0));
            hIx = (hIx + count + scrollDel) % count;

            int? pressedIx = null;
            // Only hand and hotbar keys are polled; if several fire in one frame, the highest
            // index wins.
            for (int i = 0; i < hotbar.data.slotCount + 1; i++)
            {
                if(selectSlotActions[i].WasPressedThisFrame())
                pressedIx = i;
            }
            if(pressedIx != null)
            {
                // A number key pressed while another slot is hovered moves the pressed slot's item
                // onto the hovered slot, sending the items currently seen in both. The pressed
                // slot is then selected either way.
                if (hoveredIx != null && pressedIx != hoveredIx)
                {
                    {
                        var (srcContId, srcIx, srcCont) = inventory.CombinedIxToContainerIdAndIndex(pressedIx.Value);
                        var (hContId, hContIx, hCont) = inventory.CombinedIxToContainerIdAndIndex(hoveredIx.Value);
                        Debug.Log($"srcContId={srcContId}, srcIx={srcIx}, srcCont={srcCont}\n" +
                        $"hContId={hContId}, hContIx={hContIx}, hCont={hCont}");
                        var mgr = ContainerManager.instance;
                        mgr.TryPerformAction(new ContainerManager.InvAction
                        {
                            sourceContainerId = srcContId,
                            sourceIndex = srcIx,
                            sourceItem = srcCont?[srcIx],
                            destContainerId = hContId,
                            destIndex = hContIx,
                            destExpectedItem = hCont?[hContIx]
                        });
                    }
                
                }

                hIx = pressedIx.Value;
            }
            if (hIx != inventory.SelectedHotbarSlot)
            {
                inventory.SetSelectedHotbarSlot(hIx);
                slotChangeTime = Time.time;
            }
        }
        
        // The item name stays fully visible for 3 s after a selection change, then fades over a
        // third of a second. Example: 3.1 s after the change, 1 - 0.1 × 3 = 0.7. It stays hidden
        // until the first change.
        float showT = slotChangeTime < 0 ? 0 : Mathf.Clamp01(1 - (Time.time - (slotChangeTime + 3)) * 3);
        selectionNameText.color = Color.white.WithA(showT);
        var selectedItem = P_PlayerInvController.me?.SelectedItem;
        selectionNameText.text = selectedItem?.DisplayName ?? "";

        
        // lastHoveredIx keeps the latest hover until the mouse is 20 pixels away from that slot.
        lastHoveredIx = hoveredIx != null ? hoveredIx : lastHoveredIx;
        hoveredIx = null;

        
        int hotbarCount = hotbar?.Count ?? 0;
        int equipCount = equipment?.Count ?? 0;
        int totalCount = hotbarCount + equipCount -1;
        // Width used to centre the row. Example: 8 hotbar and 2 equipment slots give 9 × 64 + 6 ×
        // 8 + 100 = 724. startX is each slot's centre and advances by 72 per slot, with an extra
        // 100 before the equipment slots.
        int totalWidth = totalCount * 64 + (hotbarCount - 2) * 8 + 100;
        int startX = (Screen.width - totalWidth) / 2;

        if (handSlot != null && hands != null)
        {
            // The hand takes combined index 0, hotbar slots take 1 to N, and equipment follows;
            // selection and key presses use these indices.
            UpdateOneSlot(handSlot, 0, startX, 0, hands.container);
            startX += 72;
        }
        
        for (int i = 0; i < hotbarCount; i++)
        {
            var slot = hotbarSlots[i];
            UpdateOneSlot(slot, i + 1, startX, i, hotbar.container);
            UpdateNestedSlots(i + 1, hotbar[i], startX);
            startX += 72;
        }

        startX += 100;
        for (int i = 0; i < equipCount; i++)
        {
            var slot = equipSlots[i];
            UpdateOneSlot(slot, hotbarCount + i + 1, startX, i, equipment.container);
            UpdateNestedSlots(hotbarCount + i + 1, equipment[i], startX);
            
            startX += 72;
        }
        selectedItemIsInHand = false;
    }

    /// <summary>
    /// Shows the cells of a container item stacked above slot i, centred at offset. Cells beyond
    /// the item's slot count are hidden; the others are created lazily and reused.
    /// </summary>
    private void UpdateNestedSlots(int i, Item item, int offset)
    {
        while (nestedSlots.Count < (hotbar?.Count ?? 0) + (equipment?.Count ?? 0) + 1)
        {
            nestedSlots.Add(new List<InvSlotUI>());
        }
        int cellCount = item?.def?.Get<ContainerData>()?.slotCount ?? 0;
        var myNest = nestedSlots[i];
        for (int j = cellCount; j < nestedSlots[i].Count; j++)
        {
            myNest[j].gameObject.SetActive(false);

        }
        // An item with no cells or no container id shows no cells. If the id is missing from the
        // manager's map, otherCont stays null and the cells draw empty.
        if (cellCount == 0 || item.containerId <= 0)
            return;
        ContainerManager.instance.idToContainer.TryGetValue(item.containerId, out var otherCont);
        int y = 50 + 34;
        for (int j = 0; j < cellCount; j++)
        {
            InvSlotUI slotObj;
            if (myNest.Count <= j)
            {
                slotObj = Instantiate(slotPrefab).GetComponent<InvSlotUI>();
                slotObj.gameObject.transform.SetParent(content);
                myNest.Add(slotObj);
            }
            slotObj = myNest[j];
            slotObj.gameObject.SetActive(true);

            // Index 1000 + 100 × i + j keeps nested cells apart from the row's indices and hides
            // their key labels. The first cell sits 84 pixels up and each further cell 68 more.
            UpdateOneSlot(slotObj, 1000 + 100 * i + j, offset, j, otherCont, y, nestedSlotT);
            y += 68;
        }

    }

    

    /// <summary>
    /// Places and refreshes one slot. index is the combined index used for selection and hover,
    /// contIndex the cell within container, and offset the slot centre. The sprite and count text
    /// change only when the item id or count changes.
    /// </summary>
    private void UpdateOneSlot(InvSlotUI slot, int index, int offset, int contIndex, ItemContainer container, int yOffset = 0, float alpha = 1)
    {
        Item item = container?[contIndex];
        P_PlayerInvController inventory = P_PlayerInvController.me;
        slot.selected = inventory.SelectedHotbarSlot == index;
        
        slot.hotbarIx = index;

        RectTransform rt = (RectTransform)slot.transform;
        rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, offset - rt.sizeDelta.x / 2, rt.sizeDelta.x);
        // The bottom inset is 50 + yOffset × (0.5α + 0.5), so a cell at 84 sits at 92 when
        // collapsed and at 134 when shown.
        rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 50 + yOffset * ( 0.5f * alpha + 0.5f), rt.sizeDelta.y);

        slot.handUnderlay.enabled = index == 0;
        slot.handOverlay.enabled = index == 0;
        // Only hand and hotbar slots show a key label; it reads index + 1, so the hand shows 1.
        slot.hotkeyTxt.enabled = index <= hotbar.Count;
        if (!nToStr.TryGetValue(index+1, out var ixStr))
            ixStr = nToStr[index + 1] = $"{index + 1}";
        slot.hotkeyTxt.text = ixStr;
        slot.hotkeyTxt.color = slot.hotkeyTxt.color.WithA(alpha);


        slot.showCell = index != 0;
        slot.alpha = alpha;

        int id = item?.id ?? 0;
        if(slot.displayedId != id)
        {
            slot.displayedId = id;
            // An item without its own sprite falls back to the default sprite; id 0 is empty and
            // shows nothing.
            slot.itemSprite.sprite = item?.def?.sprite != null ? item?.def?.sprite : (id > 0 ? defaultItemSprite : null);
            slot.itemSprite.enabled = slot.itemSprite.sprite != null;
        }
        slot.itemSprite.color = slot.itemSprite.color.WithA(alpha);

        int count = item?.count ?? 0;
        if(slot.displayedCount != count)
        {
            slot.displayedCount = count;
            if (!nToStr.TryGetValue(count, out var cStr))
                cStr = nToStr[count] = $"{count}";
            
            slot.countText.text = count > 1 ? cStr : "";
        }
        slot.countText.color = slot.countText.color.WithA(alpha);
        
        Image nestInd = slot.nestedIndicator;
        // Shown on non-hand slots whose item holds cells, and fades as nested cells expand. The
        // inner mark shows when the first cell holds an item, at half strength unless that item's
        // durability is above 0.
        nestInd.enabled = index > 0 && item?.container?.Count > 0;
        nestInd.color = nestInd.color.WithA(slot.startingNestedInvAlpha * (1-nestedSlotT) );
        var nestIndIn = slot.nestedIndicatorInternal;
        nestIndIn.enabled = nestInd.enabled && item?.container?[0]?.id > 0;
        nestIndIn.color = nestInd.color.WithA(nestInd.color.a * (item?.container?[0]?.durability > 0 ? 1 : 0.5f));

        slot.durability.enabled = item?.def?.maxDurability > 0;
        slot.durability.color = slot.durability.color.WithA(alpha);
        slot.durabilityBG.enabled = item?.def?.maxDurability > 0;
        slot.durabilityBG.color = slot.durabilityBG.color.WithA(alpha);

        slot.durability.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 27, 48 * Mathf.Clamp01(item?.durability ?? 0));

        float dist = slot.transform.MouseDist();
        // Faded-out nested cells are left out of mouseDistance, so they can't keep the hotbar
        // under mouse control.
        if (alpha >= 0.5f)
        {
            mouseDistance = Mathf.Min(mouseDistance, dist);
        }
        slot.UpdateHovered(dist <= 4);
        if (dist <= 4)
            hoveredIx = index;

        if(dist >= 20 && lastHoveredIx != null && lastHoveredIx == index)
            lastHoveredIx = null;
        
        slot.restrictionSprite.enabled = false;
        // Restrictions with an empty sprite name are skipped. A restriction matching this cell, or
        // using index -1, shows its sprite, and the last match wins.
        for (int i = 0; i < container?.ContainerData?.slotRestrictions?.Length; i++)
        {
            var restriction = container.ContainerData.slotRestrictions[i];
            if (restriction.spriteName == "")
                continue;

            if (restriction.index == contIndex || restriction.index == -1)
            {
                slot.restrictionSprite.sprite = Stuff.NamedSprites[restriction.spriteName];
                slot.restrictionSprite.enabled = true;
            }

        }

    }
    

}
