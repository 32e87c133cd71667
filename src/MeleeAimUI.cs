/*
 * Drives an on-screen melee aim gadget. Mouse deltas passed to UpdateAimPosition move a dot inside
 * a circle of circleRadius, and the line and arrow head are redrawn from the dot through the
 * centre to the opposite rim. Awake registers the static instance and starts hidden. Show and Hide
 * toggle visibility through a CanvasGroup, and GetCurrentAngle reports the dot's direction in
 * degrees.
 */
using UnityEngine;
using UnityEngine.UI;

public class MeleeAimUI : MonoBehaviour
{
    [Header("UI Elements")]
    [Tooltip("The circular boundary graphic.")]
    public UICircle circleBounds;

    [Tooltip("The dot that moves with mouse input (filled circle).")]
    public UICircle aimDot;

    [Tooltip("Arrow line showing slash direction from dot to opposite edge.")]
    public UILine arrowLine;

    [Tooltip("Optional arrow head at the end of the line.")]
    public UIArrowHead arrowHead;

    [Header("Config")]
    [Tooltip("Radius of the circular bounds in pixels.")]
    public float circleRadius = 100f;

    [Tooltip("Mouse sensitivity for moving the aim dot.")]
    public float mouseSensitivity = 2f;

    private Vector2 dotOffset;
    private CanvasGroup canvasGroup;
    private Canvas canvas;

    private void Awake()
    {

        instance = this;
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
        canvas = GetComponentInParent<Canvas>();
        // Hide needs canvasGroup, so it can only run after the component has been found or added.
        Hide();
    }


    public void Show()
    {
        dotOffset = Vector2.zero;
        canvasGroup.alpha = 1f;
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;

        UpdateVisuals();
    }

    public void Hide()
    {
        canvasGroup.alpha = 0f;
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
    }

    public void UpdateAimPosition(Vector2 mouseDelta)
    {
        // Deltas accumulate and the offset is clamped back onto the rim; with radius 100, an
        // offset of (150, 0) becomes (100, 0).
        dotOffset += mouseDelta * mouseSensitivity;

        if (dotOffset.magnitude > circleRadius)
        {
            dotOffset = dotOffset.normalized * circleRadius;
        }

        UpdateVisuals();
    }

    public float GetCurrentAngle()
    {
        // Near the centre the direction is undefined, so 0 degrees is reported.
        if (dotOffset.magnitude < 0.01f)
        {
            return 0f;
        }

        return Mathf.Atan2(dotOffset.y, dotOffset.x) * Mathf.Rad2Deg;
    }

    private void UpdateVisuals()
    {
        if (aimDot != null)
        {
            aimDot.rectTransform.anchoredPosition = dotOffset;
        }

        if (arrowLine != null)
        {
            // At a zero offset, normalized gives zero, so start and end coincide and UILine draws
            // nothing.
            Vector2 endPos = -dotOffset.normalized * circleRadius;
            arrowLine.SetPoints(dotOffset, endPos);
        }

        if (arrowHead != null)
        {
            Vector2 endPos = -dotOffset.normalized * circleRadius;
            arrowHead.rectTransform.anchoredPosition = endPos;

            // The head points along the negated offset; a dot at (100, 0) puts the head at (-100,
            // 0), rotated 180 degrees.
            float angle = Mathf.Atan2(-dotOffset.y, -dotOffset.x) * Mathf.Rad2Deg;
            arrowHead.rectTransform.rotation = Quaternion.Euler(0, 0, angle);
        }
    }

    public void ResetDot()
    {
        dotOffset = Vector2.zero;
        UpdateVisuals();
    }

    public static MeleeAimUI instance;
}
