/*
 * Holds the visual parts of one slot and animates them from fields that HotbarUI sets each frame
 * before calling UpdateHovered.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InvSlotUI : MonoBehaviour
{
    public bool showCell = true;
    public float alpha = 1;

    public int displayedId;
    public int displayedCount;

    public TMP_Text hotkeyTxt;
    public RectTransform content;
    public Image bg;
    [HideInInspector] public float startingNestedInvAlpha;
    /// <summary>
    /// Starting alphas, kept in the same order as outlines; they are captured in OnEnable, so the
    /// outline list must keep its order and count afterwards.
    /// </summary>
    List<float> outlineStartingAlpha;
    public Image itemSprite;
    public Image restrictionSprite;
    public Image nestedIndicator;
    public Image nestedIndicatorInternal;
    public Image handOverlay;
    public Image handUnderlay;
    public RawImage durability;
    public RawImage durabilityBG;
    public List<Image> outlines;

    public TMP_Text countText;

    public bool selected;

    float selectedT;

    public int hotbarIx;
    public float hoveredT;
    private void OnEnable()
    {
        startingNestedInvAlpha = nestedIndicator.color.a;
        outlineStartingAlpha = new List<float>();
        foreach (var outline in outlines)
        {
            outlineStartingAlpha.Add(outline.color.a);
        }
    }
    public void UpdateHovered(bool hovered)
    {
        // Selection lifts the content up to 16 pixels over 0.1 s. Hover brightens the outlines
        // over 0.2 s by adding hoveredT to their starting alpha, then scaling by alpha.
        selectedT = Mathf.Clamp01(selectedT + Time.deltaTime * 10 * (selected ? 1 : -1));
        content.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, selectedT * 16, content.sizeDelta.y);

        float speed = 5;
        hoveredT = Mathf.Clamp01(hoveredT + Time.deltaTime * (hovered ? 1 : -1) * speed);

        // When showCell is false, as for the hand slot, the background and outlines are hidden.
        bg.enabled = showCell;
        bg.color = bg.color.WithA(alpha);
        for (int i = 0; i < outlines.Count; i++)
        {
            Image img = outlines[i];
            img.enabled = showCell;
            img.color = new Color(img.color.r, img.color.g, img.color.b, Mathf.Clamp01(outlineStartingAlpha[i] + hoveredT) * alpha);
        }
    }
}
