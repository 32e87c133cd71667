/*
 * A horizontal slider whose value t positions a pip along a bar and notifies OnChange. Update sets
 * t from the mouse while Select is held, but only once EscapeMenu2 reports its page as ready.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class SliderBar : MonoBehaviour
{
    public RectTransform bar;
    public RectTransform pip;

    InputAction actionClick;
    public UnityEngine.Events.UnityAction OnChange;

    float _t;
    public float t
    {
        get => _t;
        set
        {
            // Equal values return early, so OnChange fires only on real changes.
            if (value == _t) { return; }
            Vector2 size = Vector2.Scale(bar.rect.size, bar.transform.lossyScale);
            // The pip's center lands at value times the bar width: width 400, pip 20 and value 0.5
            // give an inset of 190.
            pip.SetInsetAndSizeFromParentEdge(
                RectTransform.Edge.Left,
                size.x * value - pip.sizeDelta.x * 0.5f,
                pip.sizeDelta.x
            );
            _t = value;
            OnChange?.Invoke();
        }
    }
    public int page;
    void OnEnable()
    {
        actionClick = InputSystem.actions.FindAction("Select");
    }

    void Update()
    {
        if (!EscapeMenu2.PageReady(page)) { return; }
        Vector2 mousePos = MouseFix.pos;

        Vector2 size = Vector2.Scale(bar.rect.size, bar.transform.lossyScale);
        Vector2 pos = bar.position.XY() - size;
        // x is 0 one bar width before bar.position and 1 at it. The check below allows 2% past
        // each end and two bar heights vertically.
        Vector2 ourPos = (mousePos - pos) / size;

        if (actionClick.IsPressed()
            && ourPos.x >= -0.02f && ourPos.x <= 1.02f
            && ourPos.y >= -2f && ourPos.y <= 2f)
        {
            t = Mathf.Clamp01(ourPos.x);
        }
    }
}
