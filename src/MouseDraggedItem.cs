/*
 * Draws the dragged item under the cursor. In LateUpdate it clears the icon when dragging ends;
 * otherwise it shows the item at combined slot index 0 with its count, refreshing sprite and text
 * only when the id or count changes. It then centres itself on the cursor.
 */
using UnityEngine;
using UnityEngine.UI;

public class MouseDraggedItem : MonoBehaviour
{
    public Image img;
    public TMPro.TMP_Text countText;

    int displayedId;
    int displayedCount;
    private void LateUpdate()
    {
        var pController = PController_Alt.me;
        if (pController == null)
            return;
        if (!pController.IsDragging && displayedId != 0)
        {
            displayedId = 0;
            displayedCount = 0;
            img.enabled = false;
            countText.enabled = false;
        }

        if (pController.IsDragging)
        {
            var (_, ix, cont) = P_PlayerInvController.me.CombinedIxToContainerIdAndIndex(0);
            var item = cont[ix];
            // Shown only while the cursor is within 180 pixels of the bottom, over the hotbar;
            // above it the hand holds the dragged item in the world.
            if (MouseFix.pos.y >= 180)
                item = null;
            if ((item?.id ?? 0) != displayedId)
            {
                displayedId = item?.id ?? 0;
                img.sprite = item?.def?.sprite;
                img.enabled = img.sprite != null;
            }

            if ((item?.count ?? 0) != displayedCount)
            {
                displayedCount = item?.count ?? 0;
                countText.text = displayedCount.ToString();
                // The count shows only for items whose stack size can exceed one.
                countText.enabled = item?.def?.maxStackSize > 1;
            }
        }

        RectTransform rt = (RectTransform)transform;
        // Centring runs every frame, even while the icon is hidden.
        rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, MouseFix.pos.x - rt.sizeDelta.x / 2, rt.sizeDelta.x);
        rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, MouseFix.pos.y - rt.sizeDelta.y / 2, rt.sizeDelta.y);


    }
}
