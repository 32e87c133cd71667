/*
 * Swims the character while its knees are out of air: it moves the physics proxy in head-camera
 * space and copies the proxy's position back. Checking for physics control also refreshes inWater,
 * which then gates movement input and drives the swimming animation.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class PController_WaterPhysics : PController
{
    public Transform headCameraTransform;
    public Transform kneesTransform;
    public float swimSpeedModifier = 0.4f;

    public bool inWater;
    private void OnEnable()
    {

    }

    public override bool ShouldControlPhysics()
    {
        // A non-networked object never counts as in water.
        inWater = NetworkObject != null && NetworkObject.GetIsNetworked() && SubBehaviour.AnyAirAt(kneesTransform.position, false) == false;
        return inWater;
    }
    public override bool ShouldRun()
    {
        return mgr.NotNetOrIsController;
    }
    public override bool ShouldMovementInputBeActive()
    {
        return inWater && !Seat.anyActiveSeats;
    }



    public override void Perform()
    {
        var hasMovementpower = mgr.activeMovementInputController == this;
        var hasPhysicspower = mgr.activePhysicsController == this;

        var moveInput = hasMovementpower ? mgr.brain.MoveInput.XZ() : Vector2.zero;
        var moveInputVert = hasMovementpower ? mgr.brain.MoveInput.y : 0;

        if (hasPhysicspower)
        {
            var wishDir = (headCameraTransform.right * moveInput.x + headCameraTransform.forward * moveInput.y + headCameraTransform.up * moveInputVert).normalized;
            if (wishDir.magnitude > 0)
            {
                // Running swims 1.5 times faster; with the default modifier that is 0.6 units per
                // second instead of 0.4.
                var mult = mgr.brain.runInput ? 1.5f : 1f;
                var hMove = wishDir * Time.deltaTime * swimSpeedModifier * mult;

                mgr.physicsProxy.Move(hMove);
                transform.position = mgr.physicsProxy.transform.position;
            }
        }
    }
}
