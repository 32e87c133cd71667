/*
 * Orbits this camera around target using Look input and drives a zoom shared over the network.
 * Where the camera is active, scroll input changes zoomLocal and sends it to the server through
 * SetZoom; elsewhere zoomLocal follows the synced value. A smoothed zoom then scales target and
 * sets radar.zoom.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;

public class Prototype_OrbitCam : NetworkBehaviour
{
    static public readonly float ZOOM_MIN = 0.1f;
    static public readonly float ZOOM_MAX = 4.0f;

    public Transform target;
    Vector3 targetBaseScale;

    public float yRot = 30;
    public float camDist = 1.5f;
    public float xRot = 0;
    public InputAction lookAction;
    public InputAction zoomAction;

    public Prototype_RadarCamCubemapExtras radar;

    public readonly SyncVar<float> zoom = new SyncVar<float>(1);
    float zoomLocal = 1;
    /// <summary>
    /// Where the camera is active the local value is used, so input takes effect without waiting
    /// for the sync to come back.
    /// </summary>
    float Zoom => camControlPoint.IsCameraHere ? zoomLocal : zoom.Value;
    public float zoomSmoothed = 1;

    CameraPoint camControlPoint;
    
    /// <summary>
    /// RequireOwnership is false, so any client can set the shared zoom.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    void SetZoom(float newZoom) {
        zoom.Value = newZoom;
    }

    void OnEnable() {
        targetBaseScale = target.localScale;

        camControlPoint = GetComponent<CameraPoint>();
        lookAction = InputSystem.actions.FindAction("Look");
        zoomAction = InputSystem.actions.FindAction("Zoom");
        Cursor.lockState = CursorLockMode.Locked;
    }

    void LateUpdate()
    {
        // Position uses the angles from the previous frame; input read below only takes effect
        // next frame.
        var offset = new Vector3(0, 0, -camDist);
        offset = Quaternion.Euler(xRot, yRot, 0) * offset;
        transform.position = target.position + offset;
        transform.LookAt(target);

        if (!camControlPoint.IsCameraHere)
            zoomLocal = zoom.Value;
        
        var sense = EscapeMenuSettingsPage.sense;
        var look = CameraMgr.ReadInputIfActive<Vector2>(lookAction, camControlPoint);
        // Pitch is held within ±89 degrees so the camera never reaches straight above or below
        // target, where LookAt would flip.
        xRot = Mathf.Clamp(xRot - look.y * sense, -89, 89);
        yRot += look.x * sense;

        float zoomInput = CameraMgr.ReadInputIfActive<Vector2>(zoomAction, camControlPoint).y;
        if (zoomInput != 0) {
            // Each step scales by 25%: from 1, input +1 gives 1.25 and -1 gives 0.75, kept within
            // 0.1 to 4.
            zoomLocal = Mathf.Clamp(zoomLocal * (1 + zoomInput * 0.25f), ZOOM_MIN, ZOOM_MAX);
            SetZoom(zoomLocal);
        }

        // The factor is the smaller of the gap and deltaTime*5; for a gap of 2 at deltaTime 0.02
        // it moves 0.2, and small gaps close ever more slowly.
        zoomSmoothed += (Zoom - zoomSmoothed) * Mathf.Min(Mathf.Abs(Zoom - zoomSmoothed), Time.deltaTime * 5);
        radar.zoom = zoomSmoothed;
        target.localScale = targetBaseScale * zoomSmoothed;
    }
}
