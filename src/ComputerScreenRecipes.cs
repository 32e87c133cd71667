/*
 * Lets the seat's sitter pick which recipe the linked microwave prints from an eight-row scrolling
 * list, and shows the selected item's description and ingredient costs. The controller fills
 * recipeIds once, and clients receive it through the synced list. RenderAndGoTo moves and scrolls
 * the selection and highlights the row matching the microwave's printItemId. It sends a server RPC
 * on right input and redraws the cost panel only when the selection or the ingredients' version
 * number changes. Disabling the screen hides its panel and clears printItemId while nothing is
 * printing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Component.Observing;
using System.Linq;

/// Choose microwave recipe
public class ComputerScreenRecipes : ComputerScreenBehavior {
    public RawImage bg1;
    public RawImage bg2;
    public TMP_Text desc;
    public List<TMP_Text> costLabel;
    public List<TMP_Text> costAmt1;
    public List<TMP_Text> costAmt2;
    public List<TMP_Text> costSlash;
    /// <summary>
    /// The item last drawn in the cost panel. ScreenEnabled resets it to null so the panel is
    /// redrawn.
    /// </summary>
    private ItemDefinition lastItemDef;

    public readonly SyncVar<int> selectedRow = new SyncVar<int>();
    // when sitter, each client can select a different one
    private int sitterSelectedRow;
    private int firstShownRow;

    public readonly SyncList<int> recipeIds = new SyncList<int>();

    private int SelectedRow => cptr.seat.sitterConnId.Value != LocalConnection.ClientId ? selectedRow.Value : sitterSelectedRow;
    [ServerRpc(RequireOwnership = false)] private void SetSelectedRow(int v) => selectedRow.Value = v;

    public override void ScreenEnabled() {
        // Filled only while empty, so later enables reuse the list. Items whose costs are missing
        // or empty are left out, because the null-conditional comparison with 0 is then false.
        if (IsController && recipeIds.Count == 0) {
            var usableRecipeIds = ItemDefinition.definitions.Where(k => k.Value.Get<ItemDataPrintCost>()?.costs?.Count > 0).Select(k => k.Key);
            foreach (int id in usableRecipeIds) {
                recipeIds.Add(id);
            }
            Debug.Log($"Init recipeIds.Count={recipeIds.Count}");
        }
        firstShownRow = 0;
        sitterSelectedRow = 0;
        lastItemDef = null;
        if (IsController) { selectedRow.Value = 0; }
        cptr.txtTitle.enabled = true;
        cptr.txtTitle.text = "Recipes";
        for (int i=0; i<8; ++i) {
            cptr.txt8RowLabels[i].enabled = true;
            cptr.txt8RowPips[i].text = ">";
        }
    }
    public override void ScreenDisabled() {
        cptr.HideStandardTexts();
        for (int i=0; i<costLabel.Count; ++i) {
            costLabel[i].enabled = false;
            costAmt1[i].enabled = false;
            costAmt2[i].enabled = false;
            costSlash[i].enabled = false;
        }
        bg1.enabled = false;
        bg2.enabled = false;
        desc.enabled = false;
        // Only the controller clears printItemId, and only while isPrinting is false, so a print
        // already running keeps its item.
        if (NetworkObject != null && IsController && cptr?.microwaveBehavior?.isPrinting?.Value == false) {
            cptr.microwaveBehavior.printItemId.Value = 0;
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void SetRecipe(int id) {
        // Runs on the server. The request is ignored while a print is in progress, or when the
        // microwave or its flag is missing.
        if (cptr?.microwaveBehavior?.isPrinting?.Value == false) {
            cptr.microwaveBehavior.printItemId.Value = id;
        }
    }

    /// <summary>
    /// The ingredients behavior's version number seen at the last panel redraw. A change forces a
    /// redraw of the present amounts even when the selection is unchanged.
    /// </summary>
    int lastReqPresV = -1;
    public override int RenderAndGoTo(Vector2Int movement) {
        // With no recipes nothing is drawn, and even left input keeps this screen.
        if (recipeIds.Count == 0) { return id; }
        int newRow = (SelectedRow - movement.y + recipeIds.Count) % recipeIds.Count;
        if (newRow != SelectedRow) { SetSelectedRow(newRow); sitterSelectedRow = newRow; }
        if (!cptr.IsSitter) { sitterSelectedRow = selectedRow.Value; }
        if (SelectedRow < firstShownRow) { firstShownRow = SelectedRow; }
        // Keeps the selection in the eight visible rows: selecting row 10 while firstShownRow is 0
        // moves it to 3, showing rows 3–10.
        if (SelectedRow > firstShownRow + 7) { firstShownRow = SelectedRow-7; }
        cptr.pipMoreUp.enabled = firstShownRow > 0;
        cptr.pipMoreDown.enabled = firstShownRow < recipeIds.Count - 8;

        ItemDefinition selectedItemDef = null;
        for (int i=0; i<8; ++i) {
            int recipeIdx = i + firstShownRow;
            ItemDefinition recipeItemDef = null;
            if (recipeIdx < recipeIds.Count) {
                ItemDefinition.TryGet(recipeIds[recipeIdx], out recipeItemDef);
            }
            if (recipeIdx == SelectedRow) { selectedItemDef = recipeItemDef; }
            cptr.txt8RowLabels[i].text = recipeItemDef?.displayName ?? "";
            cptr.txt8RowPips[i].enabled = recipeIdx == SelectedRow;
            // The background marks the recipe the microwave is currently set to print. It is sized
            // to the label's rendered width plus 10 and offset from the label's x position.
            cptr.txt8Bgs[i].enabled = recipeItemDef != null && cptr?.microwaveBehavior?.printItemId?.Value == recipeItemDef.id;
            if (cptr.txt8Bgs[i].enabled) {
                var rt = cptr.txt8RowLabels[i].rectTransform;
                cptr.txt8Bgs[i].rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, -rt.localPosition.x-40, cptr.txt8RowLabels[i].renderedWidth+10);
            }
            // Only the sitter's right press sends a recipe, and only for the selected row.
            if (cptr.IsSitter && movement.x == 1 && recipeItemDef != null && recipeIdx == SelectedRow) {
                SetRecipe(recipeItemDef.id);
            }
        }

        // Skips the panel rebuild on frames where neither the selection nor the ingredient version
        // has changed.
        if (selectedItemDef != lastItemDef || lastReqPresV != cptr.microwaveBehavior.ingredientsBehavior.lastReqPresV) {
            lastReqPresV = cptr.microwaveBehavior.ingredientsBehavior.lastReqPresV;
            lastItemDef = selectedItemDef;
            desc.enabled = selectedItemDef != null;
            desc.text = selectedItemDef?.description ?? "";
            bg1.enabled = selectedItemDef != null;
            bg2.enabled = selectedItemDef != null;
            var ipc = selectedItemDef?.Get<ItemDataPrintCost>();
            int costCount = ipc?.costs?.Count ?? 0;
            for (int i=0; i<costCount; ++i) {
                var c = ipc.costs[i];
                // When the ingredient id is not in the map, crp keeps its default value, so the
                // present amount shows that default.
                cptr.microwaveBehavior.ingredientsBehavior.idToReqAndPresent.TryGetValue(c.id, out var crp);
                ItemDefinition.TryGet(c.id, out var itemDef);
                costLabel[i].enabled = true;
                costLabel[i].text = itemDef?.DisplayName ?? "";
                costAmt1[i].enabled = true;
                // costAmt1 shows the amount present and costAmt2 the amount required, with the
                // slash between them.
                costAmt1[i].text = $"{crp.Item2}";
                costAmt2[i].enabled = true;
                costAmt2[i].text = $"{c.count}";
                costSlash[i].enabled = true;
            }
            // Hides the cost slots after the last cost, up to the fourth slot.
            for (int i=costCount; i<4; ++i) {
                costLabel[i].enabled = false;
                costAmt1[i].enabled = false;
                costAmt2[i].enabled = false;
                costSlash[i].enabled = false;
            }
        }

        return movement.x == -1 ? -1 : id;
    }
}
