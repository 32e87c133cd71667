/*
 * Animates a UI button's hover and click states and reports a click through onSelect once the
 * click animation ends. Every instance registers its parent canvas's sortingOrder each Update into
 * shared static fields, and LateUpdate rolls the frame's highest value over, so only buttons on
 * the canvas that was highest last frame react. Hover eases hoverT toward 1 or 0, which slides the
 * content right and blends the colors. A press starts a timed click animation that overshoots
 * before onSelect fires.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class Clickable : MonoBehaviour
{
    /// <summary>
    /// Highest sortingOrder registered during the current frame. It is -1 after LateUpdate resets
    /// it, meaning nothing has registered yet.
    /// </summary>
    static int highestKnownCanvasLayer;
    /// <summary>
    /// Highest order from the last frame that had any registration; each button compares its own
    /// canvas against this.
    /// </summary>
    static int lastHighestKnownCanvasLayer;

    public Image bgOuter;
    public Image bgMid;
    public Image bgInner;
    public Image bgShadow;
    public TMPro.TMP_Text text;

    public GameObject content;
    public OnSelect onSelect;

    public Color primaryColorClicked;
    public Color primaryColorHovered;
    public Color primaryColorDefault;
    public Color secondaryColorClicked;
    public Color secondaryColorHovered;
    public Color secondaryColorDefault;
    public float animationSpeed = 5f;

    public object data;
    float hoverT = 0f;
    float? clickTime = null;
    public InputAction selectAction;
    public bool debugLog;

    private void OnEnable()
    {
        selectAction = InputSystem.actions.FindAction("Select");
    }

    private void LateUpdate()
    {
        // Only the first LateUpdate each frame sees a value of 0 or more, so it copies and resets
        // and the rest skip. A frame with no registrations leaves the previous winner in place.
        if (highestKnownCanvasLayer >= 0)
        {
            lastHighestKnownCanvasLayer = highestKnownCanvasLayer;
            highestKnownCanvasLayer = -1;
        }
    }

    public static bool RegisterInteractableCanvas(Canvas c)
    {
        // A missing canvas counts as order 0. For example, if canvases at orders 0 and 5
        // registered last frame, only buttons under the order-5 canvas return true.
        int layer = c?.sortingOrder ?? 0;
        highestKnownCanvasLayer = Mathf.Max(highestKnownCanvasLayer, layer);
        return layer == lastHighestKnownCanvasLayer;
    }

    void Update()
    {
        // Registration happens before the lock check, so buttons still count toward the top layer
        // while the cursor is locked.
        bool isTop = RegisterInteractableCanvas(GetComponentInParent<Canvas>());

        if (Cursor.lockState != CursorLockMode.None || !isTop)
        {
            hoverT = 0;
            return;
        }
        RectTransform t = (RectTransform)transform;
        Vector2 pos = MouseFix.pos;
        Vector2 size = Vector2.Scale(t.rect.size, transform.lossyScale);
        Rect r = new Rect((Vector2)t.position - size * t.pivot, size);

        // The hit rect is built from world position, lossy-scaled size and pivot, then shrunk by
        // 10 units on each side so the edges don't count as hover.
        bool contained = pos.x >= r.xMin + 10f &&
                         pos.x <= r.xMax - 10f &&
                         pos.y >= r.yMin + 10f &&
                         pos.y <= r.yMax - 10f;

        // At animationSpeed 5, hoverT crosses from 0 to 1 in 0.2 seconds.
        hoverT = Mathf.Clamp01(
            hoverT + Time.deltaTime * (contained ? 1 : -1) * animationSpeed
        );
        float overshoot = 1.2f;

        RectTransform contentTransform = (RectTransform)content.transform;

        if (clickTime != null)
        {
            float t2 = Mathf.Clamp01((Time.time - clickTime.Value) * animationSpeed);
            if (t2 == 1 && onSelect != null)
            {
                // onSelect fires only after the click has fully run, and hover then restarts from
                // 0.
                onSelect(data);
                clickTime = null;
                hoverT = 0;
            }
            // Overshoot curve: it is 0 at t2=0, peaks at 1.2 where the sine argument reaches pi/2,
            // and ends at exactly 1 because sin(pi - asin(1/1.2)) * 1.2 = 1.
            t2 = Mathf.Sin((Mathf.PI - Mathf.Asin(1 / overshoot)) * t2) * overshoot;
            contentTransform.SetInsetAndSizeFromParentEdge(
                RectTransform.Edge.Left,
                30 + 15 * t2,
                t.sizeDelta.x
            );

            bgInner.color = Color.LerpUnclamped(primaryColorHovered, primaryColorClicked, t2);

            bgMid.color = Color.LerpUnclamped(secondaryColorHovered, secondaryColorClicked, t2);
        }
        else
        {
            float t2 = hoverT;
            contentTransform.SetInsetAndSizeFromParentEdge(
                RectTransform.Edge.Left,
                t2 * 30,
                t.sizeDelta.x
            );
            bgInner.color = Color.LerpUnclamped(primaryColorDefault, primaryColorHovered, t2);

            bgMid.color = Color.LerpUnclamped(secondaryColorDefault, secondaryColorHovered, t2);

            // A press only starts the animation; onSelect waits until it completes.
            if (contained && selectAction.triggered)
            {
                clickTime = Time.time;
            }
        }
    }

    public delegate void OnSelect(object data);
}
