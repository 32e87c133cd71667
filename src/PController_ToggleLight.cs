/*
 * Each frame, flags the head camera point when any equipped item carries ItemLightData and passes
 * it the local on/off state. When no higher-priority movement controller is active, the toggle
 * action flips that state and sends it to the server for other clients.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;

public class PController_ToggleLight : PController
{
    InputAction actionToggleLight;
    P_PlayerInvController inv;

    void OnEnable()
    {
        inv = GetComponent<P_PlayerInvController>();
        actionToggleLight = InputSystem.actions.FindAction("ToggleLight");
    }

    bool lightsLitLocal;

    public readonly SyncVar<bool> _lightsLit = new SyncVar<bool>(false);
    public bool LightsLit => mgr.NotNetOrIsOwner ? lightsLitLocal : _lightsLit.Value;

    [ServerRpc]
    void SetLightsLit(bool lit) => _lightsLit.Value = lit;

    public override void Perform()
    {
        mgr.headCameraPoint.hasAttachedLight = false;
        // With no equipment list the comparison is false, so the loop is skipped and the flag
        // stays false.
        for (var i = 0; i < inv.equipment?.Count; i++)
        {
            if (inv.equipment[i]?.def?.Get<ItemLightData>() != null) { mgr.headCameraPoint.hasAttachedLight = true; }
        }
        mgr.headCameraPoint.attachedLightIsOn = lightsLitLocal;

        // Only toggling is blocked here; the camera-point flags above still update every frame.
        if (mgr.activeMovementInputController.priority > priority) return;

        if (actionToggleLight.WasPressedThisFrame())
        {
            lightsLitLocal = !lightsLitLocal;
            SetLightsLit(lightsLitLocal);
        }
    }
}
