/// <summary>
/// A body's animation driver. PControllerManager calls UpdateAnimator on every peer each frame
/// after the Perform phase, so it shows what the brain and the controllers set this frame.
/// </summary>
public abstract class PC_Animation : PController
{
    public abstract void UpdateAnimator();
}
