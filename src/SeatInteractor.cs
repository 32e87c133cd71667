/*
 * Interaction point that finds the Seat above it, shows the free or taken label from the seat's
 * sitter id, and requests the seat when it is free.
 */
using UnityEngine;

public class SeatInteractor : Interactable
{
    [HideInInspector]
    public Seat seat;

    public string seatDisplayText;
    public string seatDisplayTextTaken;
    
    private void OnEnable()
    {
        seat = GetComponentInParent<Seat>();
    }

    public override string ActionDisplayText(PController_Interactor.Mod modifier)
    {
        if (seat.sitterConnId.Value != -1)
        {
            return seatDisplayTextTaken;
        }

        return seatDisplayText;
    }

    public override void Interact(PController_Interactor.Mod modifier)
    {
        // The server checks again in TakeSeat, so simultaneous requests still yield one sitter.
        if (seat.sitterConnId.Value == -1)
        {
            seat.TakeSeat();
        }
    }
}
