/*
 * Drives a button that tints its background Image toward colorClicked on hover and click, and
 * invokes onSelect as soon as it is pressed. stayClicked keeps the clicked state after the
 * animation, and toggleOffOnClick lets a second press clear it, which turns the button into a
 * toggle. SetClicked and IsClicked let other scripts set and read that state without firing
 * onSelect. A child Image, if one exists, mirrors the inner color in a darker shade.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class Clickable2 : MonoBehaviour
{
    public OnSelect onSelect;
    public Color colorClicked;

    public object data;
    float hoverT = 0f;
    public float animationSpeed = 5f;
    float? clickTime = null;

    // pulled from the original background color in case
    // we need to force the clicked state to go away.
    Color? colorDefault;
    Image bgOuter;
    Image bgInner;
    Canvas canvas;
    Camera cam;
    InputAction actionClick;

    public delegate void OnSelect(object data);

    public bool stayClicked;
    public bool toggleOffOnClick;

    void OnEnable()
    {
        bgInner = GetComponent<Image>();
        // GetComponentsInChildren includes this object, so the outer image is the first other
        // Image found, or null.
        bgOuter = System.Array.Find(GetComponentsInChildren<Image>(), i => i != bgInner);
        actionClick = InputSystem.actions.FindAction("Select");
        // Captured only once, so re-enabling while clicked doesn't adopt the clicked tint as the
        // default.
        if (colorDefault == null)
        {
            colorDefault = bgInner.color;
        }
        cam = Camera.main;
        canvas = GetComponentInParent<Canvas>();
        hoverT = 0;
    }

    void OnDisable()
    {
        bgInner.color = colorDefault.Value;
    }

    public bool IsClicked => clickTime != null;

    public void SetClicked(bool b)
    {
        // A button that is already clicked keeps its timestamp. Otherwise, backdating by 10
        // seconds puts the animation straight at its end, so no transition plays. Without
        // stayClicked, the next Update clears the state.
        if (b && clickTime != null) { return; }
        clickTime = b ? Time.time - 10 : null;
    }

    void Update()
    {
        if (Cursor.lockState != CursorLockMode.None)
        {
            hoverT = 0;
            return;
        }
        RectTransform t = (RectTransform)transform;

        // The hit tolerance for MouseDist is 0.01 units on a world-space canvas and 10 otherwise.
        float allowance = canvas?.renderMode == RenderMode.WorldSpace ? 0.01f : 10f;
        bool contained = t.MouseDist(canvas, cam) <= allowance;
        hoverT = Mathf.Clamp01(
            hoverT + Time.deltaTime * (contained ? 1 : -1) * animationSpeed
        );
        float overshoot = 1.2f;

        if (clickTime != null)
        {
            float blend = Mathf.Clamp01((Time.time - clickTime.Value) * animationSpeed);

            bool done = blend == 1;

            blend = Mathf.Sin((Mathf.PI - Mathf.Asin(1 / overshoot)) * blend) * overshoot;

            bgInner.color = Color.LerpUnclamped(colorDefault.Value, colorClicked, blend);
            if (done)
            {
                if (!stayClicked)
                {
                    clickTime = null;
                }
            }
            // A press while clicked either clears the state and reports it, or replays the
            // animation without calling onSelect.
            if (stayClicked && contained && actionClick.WasPressedThisFrame())
            {
                clickTime = toggleOffOnClick ? null : Time.time;
                if (toggleOffOnClick)
                {
                    onSelect?.Invoke(data);
                }
            }
        }
        else
        {
            // Hover only reaches halfway to the clicked color.
            bgInner.color = Color.LerpUnclamped(colorDefault.Value, colorClicked, hoverT * 0.5f);
            if (contained && actionClick.WasPressedThisFrame())
            {
                // clickTime is set before onSelect, so handlers already see IsClicked as true.
                clickTime = Time.time;
                onSelect?.Invoke(data);
            }
        }
        if (bgOuter != null)
        {
            // The outer color is the inner color scaled to 80%, with the inner alpha kept.
            bgOuter.color = (bgInner.color * 0.8f).WithA(bgInner.color.a);
        }
    }
}
