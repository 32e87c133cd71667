/*
 * Defines matching interaction hooks for a plain component and a networked one.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class Interactable : MonoBehaviour
{
    /// <summary>
    /// The defaults do nothing on interact, allow interaction, return empty text and accept no
    /// items.
    /// </summary>
    public virtual void Interact(PController_Interactor.Mod modifier) {}
    public virtual bool CanInteract() { return true; }

    public virtual string ActionDisplayText(PController_Interactor.Mod modifier) { return ""; }
    public virtual bool CanTakeItems() { return false; }
}
/// <summary>
/// The networked twin has the same defaults, and InteractionDisplay queries both kinds.
/// </summary>
public class NetInteractable : FishNet.Object.NetworkBehaviour
{
    public virtual void Interact(PController_Interactor.Mod modifier) {}
    public virtual bool CanInteract() { return true; }

    public virtual string ActionDisplayText(PController_Interactor.Mod modifier) { return ""; }
    public virtual bool CanTakeItems() { return false; }
}
