/*
 * Applies look input as pitch and yaw on this transform and keeps pitch within ±89 degrees.
 */
using UnityEngine;

public class PC_LookSimple : PController
{
    public override bool ShouldRun() => mgr.NotNetOrIsController;

    public override bool ShouldLookInputBeActive() => true;

    public override void Perform()
    {
        Vector2 rawLook = Vector2.zero;
        if (mgr.activeLookInputController == this)
        {
            rawLook = mgr.brain.LookInput;
        }
        // Euler x comes back in 0..360; values over 180 are shifted down, so 350 becomes -10
        // before clamping.
        var signedXAngle = transform.localEulerAngles.x - (transform.localEulerAngles.x > 180 ? 360 : 0);
        // Non-owners use a fixed sensitivity of 0.1.
        float sense = IsOwner ? EscapeMenuSettingsPage.sense : 0.1f;
        signedXAngle = Mathf.Clamp(signedXAngle - rawLook.y * sense, -89, 89);
        transform.localEulerAngles = transform.localEulerAngles.WithX(signedXAngle) + rawLook.x * sense * Vector3.up;
    }
}
