/*
 * Hides the owner's head model while the camera sits at the head camera point, by setting its
 * scale to zero in LatePerform. EarlyPerform puts the scale back to one, and a debug setting can
 * turn the hiding off.
 */
using FishNet.Object.Synchronizing;
using UnityEngine;

public class PController_HideMyHead : PController
{
    public GameObject headTransform;

    [Header("Pulled from mgr if null")]
    public CameraPoint headCamPoint;

    public override bool ShouldRun() => mgr.NotNetOrIsOwner;

    public override void EarlyPerform()
    {
        headTransform.transform.localScale = Vector3.one;
    }

    public bool NeverHide => SettingsManager.Get("debug_neverhidehead", "false") == "true";

    public override void LatePerform()
    {
        if (headCamPoint == null)
            headCamPoint = mgr.headTransform.GetComponent<CameraPoint>();

        // Hide head if we can see it
        if (headCamPoint.IsCameraHere && !NeverHide)
        {
            headTransform.transform.localScale = Vector3.zero;
        }
    }
}
