/*
 * Lets the hotbar UI take input only while this controller's priority is above that of the active
 * look controller. With no look controller, int.MaxValue blocks it.
 */
using FishNet.Object.Synchronizing;
using UnityEngine;

public class PController_HotbarControls : PController
{
    public override bool ShouldRun() => mgr.NotNetOrIsOwner;

    public override void Perform()
    {
        if (HotbarUI.instance == null)
            return;

        HotbarUI.instance.enableInputs = (mgr.activeLookInputController?.priority ?? int.MaxValue) < priority;
    }
}
