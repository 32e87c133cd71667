using FishNet.Object;
using FishNet.Object.Synchronizing;

/// <summary>
/// The reactor tile's power output, which electrical cabinets read. With a ReactorBehavior on the
/// same object it is powered while some heat is not frozen; a reactor without one is powered while
/// enabled. The controller sets it and it syncs to everyone.
/// </summary>
public class ReactorSimple : NetworkBehaviour
{
    public readonly SyncVar<bool> powered = new SyncVar<bool>();
    ReactorBehavior reactor;

    void OnEnable()
    {
        reactor = GetComponent<ReactorBehavior>();
    }

    void Update()
    {
        if (!IsController) return;
        bool p = reactor == null || reactor.lastHeat - reactor.lastFrozenHeat > 0;
        if (p != powered.Value) powered.Value = p;
    }
}
