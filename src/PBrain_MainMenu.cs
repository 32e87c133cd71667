/*
 * Drives a player avatar on the main menu. Each Do call checks whether the mouse is over any menu
 * or join button, then walks the brain to a hover spot or an idle spot. At the hover spot the
 * right hand reaches toward the hovered point, and at the idle spot both hands rest on their
 * anchors. The hover pose lasts two seconds past the last hover, so short gaps don't snap the
 * avatar back.
 */
using System.Collections.Generic;
using UnityEngine;

public class PBrain_MainMenu : PBrain
{
    public MainMenu mainMenu;
    public Transform spotIdle, spotHover;
    public Transform idleLHSpot, idleRHSpot;

    List<Clickable2> clickables = new List<Clickable2>();
    Canvas canvas;
    Camera cam;
    float lastHoverTime = -100;
    private void OnEnable()
    {
        clickables.Add(mainMenu.buttonBack);
        clickables.Add(mainMenu.buttonExit);
        clickables.Add(mainMenu.buttonJoin);
        clickables.Add(mainMenu.buttonHost);

        // All four buttons are taken to share one canvas, found from the first one.
        canvas = clickables[0].GetComponentInParent<Canvas>();
        cam = Camera.main;
    }

    public override bool ShouldControlBehavior()
    {
        return true;
    }

    public override void Do()
    {
        if (!enabled)
            return;

        Vector3? overrideHover = null;
        foreach (var b in clickables)
        {
            // A distance under 0.01 counts as hovering, and hp receives the hovered point. A later
            // button in the loop overrides an earlier one.
            if (b.gameObject.activeInHierarchy && ((RectTransform)b.transform).MouseDist(canvas, cam, out var hp) < 0.01f)
            {
                overrideHover = hp;
                lastHoverTime = Time.time;
            }
        }

        foreach (var b in mainMenu.joinButtons)
        {
            if (b.gameObject.activeInHierarchy && ((RectTransform)b.transform).MouseDist(canvas, cam, out var hp) < 0.01f)
            {
                overrideHover = hp;
                lastHoverTime = Time.time;
            }
        }

        brain.runInput = true;
        if (lastHoverTime > Time.time - 2)
        {
            brain.SetLook(spotHover.position.WithY(mgr.headCameraPoint.transform.position.y + 0.2f));
            // The hand and look targets apply only on frames when SetMove returns true.
            if (brain.SetMove(spotHover, 0.15f))
            {
                if (overrideHover != null)
                {
                    mgr.handSync.MoveRightHandTo(overrideHover.Value);
                    brain.SetLook(overrideHover.Value);
                }
                else
                {
                    brain.SetLookDir(Vector3.back);
                }
            }
        }
        else
        {
            brain.SetLook(spotIdle.position.WithY(mgr.headCameraPoint.transform.position.y + 0.2f));
            if (brain.SetMove(spotIdle, 0.15f))
            {
                brain.SetLookDir(Vector3.forward);
                mgr.handSync.MoveLeftHandTo(idleLHSpot.position);
                mgr.handSync.MoveRightHandTo(idleRHSpot.position);
            }
        }
    }
}
