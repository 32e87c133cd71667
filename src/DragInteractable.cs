/*
 * Lets the local player grab this object while holding the alt-cursor button, after which it
 * follows the holder's right hand each frame. Nothing is stored on the object itself: the holder
 * is found by scanning every player for one whose HeldDraggable is this object. Only the owning
 * client releases it, as soon as either the alt-cursor or the select button is let go.
 */
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.Rendering;

public class DragInteractable : NetInteractable
{
    InputAction rightClick;
    InputAction actionClick;

    /// <summary>
    /// Input actions are looked up when the component is enabled, so the other methods assume they
    /// exist.
    /// </summary>
    void OnEnable()
    {
        rightClick = InputSystem.actions.FindAction("AltCursor");
        actionClick = InputSystem.actions.FindAction("Select");
    }

    public override string ActionDisplayText(PController_Interactor.Mod modifier)
    {
        if (!rightClick.IsPressed()) return null;
        if (Holder != null) return null;
        return "Grab";
    }
    public override bool CanInteract()
    {
        return rightClick.IsPressed() && Holder == null;
    }
    public override void Interact(PController_Interactor.Mod modifier)
    {
        // Only the local player's HeldDraggable is set; the holder is then found through the
        // Holder scan.
        P_PlayerInvController.me.SetHeldDraggable(this);
    }

    void Update()
    {
        var holder = Holder;
        if (holder != null)
        {
            // Index 2 of the holder's right arm transforms is the point the object snaps to, in
            // both position and rotation.
            transform.position = holder.mgr.handSync.rightArmTransforms[2].position;
            transform.rotation = holder.mgr.handSync.rightArmTransforms[2].rotation;
        }
        // Every client moves the object, but only the holder's owning client decides the release.
        if (holder?.IsOwner == true)
        {
            if (!actionClick.IsPressed() || !rightClick.IsPressed()) holder.SetHeldDraggable(null);
        }
    }

    /// <summary>
    /// Returns the first player whose HeldDraggable is this object, or null if none is; this costs
    /// one pass over all players on each call.
    /// </summary>
    public P_PlayerInvController Holder
    {
        get
        {
            foreach (var player in P_PlayerInvController.all)
            {
                if (player.HeldDraggable == this)
                {
                    return player;
                }
            }
            return null;
        }
    }
}
