/*
 * Underwater movement controller. It claims physics while the object is networked and there is no
 * air at its position, then moves along the head camera's axes at swimSpeed. Only
 * ShouldControlPhysics sets inWater, so ShouldMovementInputBeActive reports the result of its most
 * recent call.
 */
using UnityEngine;

public class PC_SwimSimple : PController
{
    public bool inWater;

    public float swimSpeed = 5;

    CharacterController charController;

    void OnEnable()
    {
        charController = GetComponent<CharacterController>();
    }

    public override bool ShouldControlPhysics()
    {
        inWater = NetworkObject != null && NetworkObject.GetIsNetworked() && !SubBehaviour.AnyAirAt(transform.position);
        return inWater;
    }

    public override bool ShouldRun() => mgr.NotNetOrIsController;

    public override bool ShouldMovementInputBeActive() => inWater;

    public override void Perform()
    {
        bool isInputConsumer = mgr.activeMovementInputController == this;
        bool isPhysicsConsumer = mgr.activePhysicsController == this;
        var input = isInputConsumer ? mgr.brain.MoveInput.XZ() : Vector2.zero;
        float y = isInputConsumer ? mgr.brain.MoveInput.y : 0;
        if (isPhysicsConsumer)
        {
            // Normalized so that diagonal input isn't faster; zero input stays zero and the
            // magnitude check skips the move. At swimSpeed 5 and a 0.02 s frame, this moves 0.1
            // units.
            var moveDir = (mgr.headCameraPoint.transform.right * input.x + mgr.headCameraPoint.transform.forward * input.y + mgr.headCameraPoint.transform.up * y).normalized;
            if (moveDir.magnitude > 0)
            {
                Vector3 move = moveDir * Time.deltaTime * swimSpeed;
                // With a physics proxy, the proxy is moved and this transform is snapped to the
                // proxy's position.
                if (mgr.physicsProxy != null)
                {
                    mgr.physicsProxy.Move(move);
                    transform.position = mgr.physicsProxy.transform.position;
                }
                else if (charController != null)
                {
                    charController.Move(move);
                }
            }
        }
    }
}
