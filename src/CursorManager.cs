/*
 * Decides the cursor lock mode and cursor texture from requestors registered through
 * SetCursorRequested, via a single static instance. Each change recomputes the state from every
 * remaining request. A chosen texture equal to reticleTexture is drawn by the cursorDecorator
 * image instead; LateUpdate moves that image to the mouse and feeds it a charge value that is
 * reset every frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    public Dictionary<object, (bool confined, Texture2D texture)> cursorRequestors =
        new Dictionary<object, (bool, Texture2D)>();

    public static float chargePercentage;
    public RawImage cursorDecorator;

    public Texture reticleTexture;

    void OnEnable()
    {
        instance = this;

        // Instantiate per-instance material so it can be animated
        cursorDecorator.material =
            Object.Instantiate(cursorDecorator.material);
    }

    public static void SetCursorRequested(object requestor, bool requested, bool confined, Texture2D texture = null)
    {
        // Calls made before any instance is enabled are dropped, not queued.
        if (instance == null) { return; }
        if (requested)
        {
            instance.cursorRequestors[requestor] = (confined, texture);
        }
        else
        {
            instance.cursorRequestors.Remove(requestor);
        }

        // An empty set stays Locked. Any confined request forces Confined; otherwise any request
        // unlocks to None. With several requests, the texture comes from the last matching entry
        // in dictionary enumeration order.
        CursorLockMode lockState = CursorLockMode.Locked;
        Texture2D tex = null;
        foreach (var kvp in instance.cursorRequestors)
        {
            if (kvp.Value.confined)
            {
                lockState = CursorLockMode.Confined;
                tex = kvp.Value.texture;
            }
            else if (lockState != CursorLockMode.Confined)
            {
                lockState = CursorLockMode.None;
                tex = kvp.Value.texture;
            }
        }
        instance.cursorDecorator.enabled = (tex == instance.reticleTexture);
        if (tex == instance.reticleTexture) { tex = null; }
        // The hotspot is the texture center, so a 32x32 texture gives (16,16); with no texture it
        // is (0,0).
        Cursor.SetCursor(
            tex,
            new Vector2(tex?.width / 2 ?? 0, tex?.height / 2 ?? 0),
            instance.cursorDecorator ? CursorMode.ForceSoftware : CursorMode.Auto
        );
        Cursor.lockState = lockState;
    }

    void LateUpdate()
    {
        cursorDecorator.transform.position = MouseFix.pos.WithZ(0);
        cursorDecorator.material.SetFloat("_Charge", chargePercentage);
        // Writers must set chargePercentage every frame for it to persist.
        chargePercentage = 0;
    }

    public static bool MouseAvailable => Cursor.lockState != CursorLockMode.Locked;
}
