/*
 * Makes a UI Image on a world-space canvas into a clickable button. Each frame it casts the mouse
 * ray onto the canvas plane, tests the hit against the button's rect, and fades the image toward
 * hoverColor. A Select press while hovering sends a server RPC that runs onClick. The RPC does not
 * require ownership, so any client can press the button.
 */
using System;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class WorldCanvasButton : NetworkBehaviour
{
    private Canvas canvas;
    private Plane plane;
    private float hoverT;
    private Color baseColor;
    private Image img;
    public Color hoverColor = Color.green;
    public UnityAction onClick;
    private InputAction actionClick;

    private void OnEnable()
    {
        canvas = GetComponentInParent<Canvas>();
        plane = new Plane();
        img = GetComponent<Image>();
        baseColor = img.color;
        actionClick = InputSystem.actions.FindAction("Select");
    }

    private void OnDisable()
    {
        img.color = baseColor;
    }

    private void Update()
    {
        var ray = Camera.main.ScreenPointToRay(MouseFix.pos);
        plane.SetNormalAndPosition(canvas.transform.forward, canvas.transform.position);
        var rt = (RectTransform)transform;
        var hovering = false;
        if (plane.Raycast(ray, out var enter))
        {
            // Only hits between 0 and 2 units along the ray count.
            if (enter > 0 && enter < 2)
            {
                var pt = ray.GetPoint(enter);
                // The hit is projected onto the button's right and up axes around its position.
                // This matches the rect, whose x and y are offsets from the pivot.
                var ptLocal = pt - transform.position;
                var localPt =
                    new Vector2(Vector3.Dot(ptLocal, transform.right), Vector3.Dot(ptLocal, transform.up));
                // The rect is scaled by the world scale, the canvas's included, since the hit point is
                // measured in world units.
                var rect = new Rect(
                    rt.rect.x * transform.lossyScale.x,
                    rt.rect.y * transform.lossyScale.y,
                    rt.rect.width * transform.lossyScale.x,
                    rt.rect.height * transform.lossyScale.y);
                hovering = rect.Contains(localPt);
            }
        }

        // A full fade in or out takes 1 / 20 = 0.05 seconds.
        hoverT = Mathf.Clamp01(hoverT + Time.deltaTime * 20 * (hovering ? 1 : -1));
        img.color = Color.Lerp(baseColor, hoverColor, hoverT);

        if (hovering)
        {
            if (actionClick.WasPressedThisFrame())
            {
                // Hover and press are detected locally, and the click is sent to the server.
                ClickRPC();
            }
        }
    }

    [ServerRpc(RequireOwnership = false)]
    void ClickRPC()
    {
        // onClick is null wherever it was never assigned; TutorialScreenBehavior assigns it only
        // on its controller.
        onClick?.Invoke();
    }
}
