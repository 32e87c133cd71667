/*
 * While enabled, hooks the rendered item's after-body-update event to turn off the wearer's
 * underwater camera blur each time it fires. It unhooks on disable.
 */
using UnityEngine;

public class RenderedDiveSuit : MonoBehaviour
{
    private RenderedItem renderedItem;

    private void OnEnable()
    {
        renderedItem = GetComponent<RenderedItem>();
        renderedItem.afterBodyUpdate += AfterBodyUpdate;
    }

    private void OnDisable()
    {
        renderedItem.afterBodyUpdate -= AfterBodyUpdate;
    }

    void AfterBodyUpdate()
    {
        //Don't do blur underwater for the player (annoying)
        renderedItem.pControllerManager.headCameraPoint.blurryUnderWater = false;
    }
}
