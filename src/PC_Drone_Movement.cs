/*
 * Flies the drone in any direction relative to its head camera: it moves the physics proxy, then
 * copies the proxy's position onto this transform. It runs only on the controlling side, always
 * claims physics, and takes movement input unless some seat is active.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Vector2 = UnityEngine.Vector2;

public class PC_Drone_Movement : PController
{
    public Vector3 subRelativePos;
    public float moveSpeed, runSpeed;
    
    public override bool ShouldControlPhysics()
    {
        return true;
    }
    public override bool ShouldRun()
    {
        return IsController;
    }
    public override bool ShouldMovementInputBeActive()
    {
        return !Seat.anyActiveSeats;
    }

    public override void Perform()
    {
        // Input is read only when this controller holds movement input and the local side owns the
        // object; otherwise the drone stays still.
        var hasMovementpower = mgr.activeMovementInputController == this && IsOwner;
        var hasPhysicspower = mgr.activePhysicsController == this;

        var moveInput = hasMovementpower ? mgr.brain.MoveInput.XZ() : Vector2.zero;
        var moveInputVert = hasMovementpower ? mgr.brain.MoveInput.y : 0;

        if (hasPhysicspower)
        {
            var wishDir = (mgr.headCameraPoint.transform.right * moveInput.x + mgr.headCameraPoint.transform.forward * moveInput.y + mgr.headCameraPoint.transform.up * moveInputVert).normalized;
            if (wishDir.magnitude > 0)
            {
                var hMove = wishDir * Time.deltaTime * (mgr.brain.runInput ? runSpeed : moveSpeed);

                mgr.physicsProxy.Move(hMove);
                transform.position = mgr.physicsProxy.transform.position;
            }
        }
    }
}
