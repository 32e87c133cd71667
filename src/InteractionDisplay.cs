/*
 * Each frame, builds the interaction hint from the interactable under the player's cursor. An
 * override string can replace it for one frame, and the cancel hint follows Seat.anyActiveSeats.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InteractionDisplay : MonoBehaviour
{
    public TMP_Text textInteract;
    public TMP_Text textCancel;

    public static string overrideActionText;
    string lastActionText;
    bool lastDragging;
    string totalActionText;
    void OnEnable() {
        
    }
    void Update() {
        var pcInteractor = PController_Interactor.me;
    
        string actionText = null;
        // A hint appears only when a hovered plain or networked interactable says it can be used.
        if (pcInteractor?.hoveredInteractable?.CanInteract() == true || pcInteractor?.hoveredNetInteractable?.CanInteract() == true) {
            PController_Interactor.Mod mod = pcInteractor.Modifier;
            if (PController_Alt.me?.IsDragging == true) {
                // While dragging, a hint is shown only if the target accepts items.
                if (pcInteractor?.hoveredInteractable?.CanTakeItems() == true || pcInteractor?.hoveredNetInteractable?.CanTakeItems() == true)
                    actionText = pcInteractor.hoveredInteractable?.ActionDisplayText(mod) ?? pcInteractor.hoveredNetInteractable?.ActionDisplayText(mod);
            } else {
                // The networked text is used only when the plain interactable is null; an empty
                // string from the plain one still wins.
                actionText = pcInteractor.hoveredInteractable?.ActionDisplayText(mod) ?? pcInteractor.hoveredNetInteractable?.ActionDisplayText(mod);
            }
        }
        // The override is cleared after one use, so callers must set it every frame to keep it
        // shown.
        if (overrideActionText != null) {
            actionText = overrideActionText;
            overrideActionText = null;
        }

        var draggingNow = PController_Alt.me?.IsDragging == true;
        // The label is rebuilt only when the drag state or the action text changes.
        if (draggingNow != lastDragging || actionText != lastActionText) {
            lastDragging = draggingNow;
            lastActionText = actionText;
            totalActionText = "";
            // Null or empty text leaves the label blank; otherwise the text gets the prefix
            // "Release:" while dragging or "LMB:" otherwise.
            if (actionText != "" && actionText != null) {
                if (draggingNow)
                    totalActionText = "Release: " + actionText + "\n";
                else
                    totalActionText = "LMB: " + actionText + "\n";
            }
        }

        textInteract.text = totalActionText;
        textCancel.enabled = Seat.anyActiveSeats;
    }
}
