using FishNet.Object;
using UnityEngine;

/// <summary>
/// One part of a body's behaviour. PControllerManager runs the phases each frame where ShouldRun
/// allows, and gives look input, movement input and physics each to the highest priority
/// controller that claims them.
/// </summary>
public class PController : NetworkBehaviour
{
    /// <summary>Higher wins when several controllers claim look, movement or physics.</summary>
    public int priority;
    [HideInInspector] public PControllerManager mgr;

    /// <summary>
    /// Finds the body's manager before OnEnable, which often needs it. A body without one (a
    /// preview) keeps mgr null.
    /// </summary>
    public virtual void Awake()
    {
        if (mgr == null) mgr = GetComponentInParent<PControllerManager>(true);
    }

    /// <summary>Only the owner, or offline play, runs a controller unless it says otherwise.</summary>
    public virtual bool ShouldRun() => mgr != null && mgr.NotNetOrIsOwner;
    public virtual bool ShouldControlPhysics() => false;
    public virtual bool ShouldLookInputBeActive() => false;
    public virtual bool ShouldMovementInputBeActive() => false;

    /// <summary>Start of the frame: reset per-frame values and read devices.</summary>
    public virtual void EarlyPerform() { }
    public virtual void Perform() { }
    /// <summary>After the animator has posed the body.</summary>
    public virtual void LatePerform() { }
    public virtual void FixedPerform() { }

    /// <summary>Once on the server when the body starts there: spawn helper objects.</summary>
    public virtual void ServerInit() { }
    /// <summary>On the server when the body stops there: despawn them.</summary>
    public virtual void ServerDestroy() { }

    public override void OnStartServer()
    {
        base.OnStartServer();
        ServerInit();
    }

    public override void OnStopServer()
    {
        ServerDestroy();
        base.OnStopServer();
    }
}
