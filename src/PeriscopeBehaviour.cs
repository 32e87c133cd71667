/*
 * Drives a networked periscope. While the camera is at camControlPoint, look and zoom input update
 * the local rotation and zoom, and ownership-free RPCs send them into SyncVars. Otherwise the
 * local values follow the SyncVars. Each LateUpdate then eases zoomSmoothed toward the active
 * zoom, rotates the camera point's parent, sets fovMult, and scales the spot light from the values
 * captured on enable.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;

public class PeriscopeBehaviour : NetworkBehaviour
{
    public CameraPoint camControlPoint;
    public readonly SyncVar<Vector2> rot = new SyncVar<Vector2>(Vector2.zero);
    public readonly SyncVar<float> zoom = new SyncVar<float>(1f);
    public float zoomSmoothed = 1f;
    public float originalRange;
    public float originalIntensity;
    public float originalInnerAngle;
    public float originalSpotAngle;
    public Light spotLight;
    private Vector2 localRot;
    private float zoomLocal = 1f;
    private float Zoom
    {
        get
        {
            // The viewing client uses its own value without waiting for the server round trip,
            // while others see the synced one.
            return camControlPoint.IsCameraHere ? zoomLocal : zoom.Value;
        }
    }
    private InputAction lookAction;
    private InputAction zoomAction;

    /// <summary>
    /// RequireOwnership = false lets any client steering the periscope write the shared state.
    /// </summary>
    [ServerRpc(RequireOwnership = false)] private void SetZoom(float newZoom) { zoom.Value = newZoom; }
    [ServerRpc(RequireOwnership = false)] private void SetRot(Vector2 r) { rot.Value = r; }

    private void OnEnable()
    {
        lookAction = InputSystem.actions.FindAction("Look");
        zoomAction = InputSystem.actions.FindAction("Zoom");
        // Light settings are captured on each enable and OnDisable puts them back, so zoom scaling
        // always starts from the authored values rather than compounding.
        originalRange = spotLight.range;
        originalIntensity = spotLight.intensity;
        originalInnerAngle = spotLight.innerSpotAngle;
        originalSpotAngle = spotLight.spotAngle;
    }

    private void OnDisable()
    {
        spotLight.range = originalRange;
        spotLight.intensity = originalIntensity;
        spotLight.innerSpotAngle = originalInnerAngle;
        spotLight.spotAngle = originalSpotAngle;
    }

    private void LateUpdate()
    {
        if (!camControlPoint.IsCameraHere)
        {
            zoomLocal = zoom.Value;
            localRot = rot.Value;
        }
        else
        {
            Vector2 look = CameraMgr.ReadInputIfActive<Vector2>(lookAction, camControlPoint);
            float x = localRot.x;
            float y = localRot.y;
            // Sensitivity shrinks as zoom narrows, e.g. a zoom of 0.25 gives a quarter of the turn
            // rate.
            float mult = EscapeMenuSettingsPage.sense * Mathf.Clamp01(zoomSmoothed);
            x = Mathf.Clamp(x - look.y * mult, -89f, 89f);
            y += look.x * mult;
            // An RPC is sent only when the view actually changed.
            if (x != localRot.x || y != localRot.y)
            {
                localRot = new Vector2(x, y);
                SetRot(localRot);
            }
            float zoomDiff = CameraMgr.ReadInputIfActive<Vector2>(zoomAction, camControlPoint).y;
            if (zoomDiff != 0f)
            {
                // Each scroll step scales zoom, e.g. a diff of 1 gives 0.75 times, kept within
                // 0.01 to 1.2.
                zoomLocal = Mathf.Clamp(zoomLocal * (1f - zoomDiff * 0.25f), 0.01f, 1.2f);
                SetZoom(zoomLocal);
            }
        }
        // The step is the gap times min(gap, 5·dt), so large gaps close at 5·dt of the gap per
        // frame and small ones settle more slowly.
        zoomSmoothed += (Zoom - zoomSmoothed) * Mathf.Min(Mathf.Abs(Zoom - zoomSmoothed), Time.deltaTime * 5f);
        camControlPoint.transform.parent.localEulerAngles = new Vector3(localRot.x, localRot.y, 0f);
        camControlPoint.fovMult = zoomSmoothed;
        // Range and intensity halve per unit of zoom, e.g. a zoom of 1 gives half the original
        // range.
        spotLight.range = originalRange * Mathf.Pow(2f, -zoomSmoothed);
        // Cone angles stay at full size for a zoom of 1 or more and halve at a zoom of 0.
        spotLight.innerSpotAngle = originalInnerAngle * Mathf.Min(1f, Mathf.Pow(2f, zoomSmoothed - 1f));
        spotLight.spotAngle = originalSpotAngle * Mathf.Min(1f, Mathf.Pow(2f, zoomSmoothed - 1f));
        spotLight.intensity = originalIntensity * Mathf.Pow(2f, -zoomSmoothed);
    }
}
