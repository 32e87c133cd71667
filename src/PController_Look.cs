/*
 * Turns the player's view from look input, with pitch on the head and yaw on the body. The
 * animator keeps its world facing during a turn, then swings back into line once it falls more
 * than 60 degrees behind or the player moves. Input is read only while this is the active look
 * controller or forceInputs is set.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class PController_Look : PController
{
    public static PController_Look me;

    public Transform headTransform;

    bool aligningYRot;

    public override void OnOwnershipClient(NetworkConnection prevOwner)
    {
        if (IsOwner)
        {
            me = this;
        }
        else if (me == this)
        {
            me = null;
        }
    }

    public override bool ShouldRun() => mgr.NotNetOrIsController;

    public override bool ShouldLookInputBeActive() => !Seat.anyActiveSeats && !DebugMenu.ShowDebugMenu;

    public override void Perform()
    {
        Vector2 lookInput = Vector2.zero;

        // forceInputs lets one reading through, and the owner then clears it.
        if (mgr.activeLookInputController == this || forceInputs)
        {
            if (mgr.NotNetOrIsOwner)
            {
                lookInput = mgr.brain.LookInput;
                forceInputs = false;
            }
        }

        // Maps the 0–360 euler x to a signed angle, for example 350 to -10, before clamping to
        // ±89.
        var pitch = headTransform.localEulerAngles.x - (headTransform.localEulerAngles.x > 180 ? 360 : 0);

        // Only the owner's look input is the mouse; another's is zero or, offline, a brain's
        // steering (the menu body's), which the fixed 0.1 scales.
        var sense = IsOwner ? EscapeMenuSettingsPage.sense : 0.1f;

        pitch = Mathf.Clamp(pitch - lookInput.y * sense, -89, 89);
        headTransform.localEulerAngles = new Vector3(pitch, 0, 0);

        // Hold the angle of animator.y to not make them face random direction
        var animatorAngles = mgr.animator.transform.eulerAngles;
        // Saving and restoring the animator's world angles keeps a body turn from carrying the
        // animator with it.
        transform.eulerAngles += Vector3.up * lookInput.x * sense;
        mgr.animator.transform.eulerAngles = animatorAngles;

        var animatorYaw = mgr.animator.transform.localEulerAngles.y - (mgr.animator.transform.localEulerAngles.y > 180 ? 360 : 0);
        var absAnimatorYaw = Mathf.Abs(animatorYaw);
        if (absAnimatorYaw > 60) aligningYRot = true;

        if (mgr.lastUpdateLocalMovementSpeed > 0.1f)
            aligningYRot = true;
        if (aligningYRot && absAnimatorYaw < 1) aligningYRot = false;
        if (aligningYRot)
            mgr.animator.transform.localEulerAngles -= Vector3.up * Mathf.Min(absAnimatorYaw, Time.deltaTime * 360) * Mathf.Sign(animatorYaw);
    }

    public bool forceInputs;
}
