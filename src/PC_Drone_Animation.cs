/*
 * Feeds movement speed to the drone animator on the controlling side and spins the propeller ten
 * turns per second. It keeps the animator transform upright by zeroing its pitch and roll.
 */
using UnityEngine;

public class PC_Drone_Animation : PC_Animation // specifically an animation for drones
{
    public Transform propeller;

    private void OnEnable()
    {
    }

    public override void UpdateAnimator()
    {
        if (mgr.IsController)
        {
            mgr.animator?.SetFloat("Velocity", mgr.lastUpdateLocalMovementSpeed);
            mgr.animator?.SetFloat("VelClamp01", Mathf.Clamp01(mgr.lastUpdateLocalMovementSpeed));
        }

        propeller.localEulerAngles = Vector3.up * Time.time * 360 * 10;
        mgr.animator.transform.localEulerAngles = new Vector3(0, mgr.animator.transform.localEulerAngles.y, 0);
    }
}
