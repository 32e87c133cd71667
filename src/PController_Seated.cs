using UnityEngine;

/// <summary>
/// While the local player sits (the camera is at a seat's camera point), holds the body at the
/// seat's spot, turned as the spot, and the hands at the seat's hand spots. It takes movement and
/// physics meanwhile, so the body neither walks nor falls until the player stands up.
/// </summary>
public class PController_Seated : PController
{
    Seat MySeat => mgr.NotNetOrIsOwner ? Seat.MySeat() : null;

    public override bool ShouldControlPhysics() => MySeat != null;
    public override bool ShouldMovementInputBeActive() => MySeat != null;

    public override void Perform()
    {
        var seat = MySeat;
        if (seat == null || mgr.activePhysicsController != this) return;
        if (seat.spot != null)
        {
            mgr.physicsProxy.enabled = false;
            mgr.physicsProxy.transform.position = seat.spot.position;
            mgr.physicsProxy.enabled = true;
            transform.SetPositionAndRotation(seat.spot.position, Quaternion.Euler(0, seat.spot.eulerAngles.y, 0));
        }
        if (seat.rightHandSpot != null) mgr.handSync?.MoveRightHandTo(seat.rightHandSpot.position);
        if (seat.leftHandSpot != null) mgr.handSync?.MoveLeftHandTo(seat.leftHandSpot.position);
    }
}
