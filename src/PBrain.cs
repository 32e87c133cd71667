using FishNet.Object;
using UnityEngine;

/// <summary>
/// Scripted or AI input for a body. PController_BrainInput fills in brain and mgr, tries its brains
/// in ascending priority each frame and lets the first enabled one that wants control act.
/// </summary>
public abstract class PBrain : NetworkBehaviour
{
    /// <summary>Lower is tried first.</summary>
    public int priority;
    [HideInInspector] public PController_BrainInput brain;
    [HideInInspector] public PControllerManager mgr;

    public abstract bool ShouldControlBehavior();
    /// <summary>One step, on the peer that controls the body, through brain's Set and input fields.</summary>
    public abstract void Do();
}
