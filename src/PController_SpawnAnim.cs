/*
 * Takes over input and physics on the controlling side while the owner connection is not valid,
 * pinning the physics proxy to the transform every frame.
 */
using UnityEngine;







public class PController_SpawnAnim : PController
{

    public override bool ShouldRun() => (mgr?.NotNetOrIsController ?? false) && !Owner.IsValid;
    public override bool ShouldControlPhysics() => ShouldRun();
    public override bool ShouldLookInputBeActive() => ShouldRun();
    public override bool ShouldMovementInputBeActive() => ShouldRun();

    public override void Perform()
    {
        // snap physics
        mgr.physicsProxy.enabled = false;
        mgr.physicsProxy.transform.position = transform.position;
        mgr.physicsProxy.enabled = true;
    }
}
