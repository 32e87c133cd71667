/*
 * Shows the owning player's name above their head, turned toward the main camera. It is hidden
 * while the camera sits at that player's own head point.
 */
using UnityEngine;
using TMPro;

public class NamePlate : MonoBehaviour
{
    public TMP_Text nameText;
    
    bool lastHidden = false;
    bool nameInitialized = false;
    PControllerManager mgr;
    CameraPoint headPoint;
    private void OnEnable()
    {
        mgr = GetComponentInParent<PControllerManager>();
        headPoint = mgr.headTransform.GetComponent<CameraPoint>();
    }

    private void LateUpdate()
    {
        var hidden = headPoint.IsCameraHere;
        if (lastHidden != hidden)
        {
            lastHidden = hidden;
            nameText.enabled = !hidden;
        }

        // The name is set only once; until SessionInfo returns it, the lookup is retried on every
        // visible frame.
        if (!hidden && !nameInitialized && SessionInfo.TryGetName(mgr.Owner.ClientId, out string name))
        {
            nameInitialized = true;
            nameText.text = name;
        }
        if (!hidden)
            transform.LookAt(Camera.main.transform);
    }

}
