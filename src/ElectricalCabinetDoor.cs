/*
 * Toggles a networked cabinet door. Any client's interaction asks the server to flip the synced
 * open flag, and every peer records when that flag last changed. Clients play the door sound on
 * each change. Each frame, the door swings to 135 degrees or back over a quarter second, measured
 * from that timestamp.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.Events;

public class ElectricalCabinetDoor : NetInteractable
{
    public readonly SyncVar<bool> doorOpen = new(false);

    private float doorChangeTime;
    private AudioSource audioSource;
    private SyncVar<bool>.OnChanged doorChanged;

    [ServerRpc(RequireOwnership = false)]
    private void SetDoor(bool val)
    {
        doorOpen.Value = val;
    }

    public override void Interact(PController_Interactor.Mod modifier)
    {
        SetDoor(!doorOpen.Value);
    }

    public override string ActionDisplayText(PController_Interactor.Mod modifier)
    {
        if (!doorOpen.Value)
            return "Open Cabinet";
        return "Close Cabinet";
    }

    public override bool CanInteract()
    {
        return true;
    }

    private void OnEnable()
    {
        // Starting far in the past makes the first Update treat the swing as finished, so the door
        // appears at its resting angle without animating.
        doorChangeTime = -9999;

        audioSource = GetComponent<AudioSource>();
        doorOpen.OnChange += doorChanged = (pval, nval, asserver) =>
        {
            doorChangeTime = Time.time;
            if (asserver)
                return;
            audioSource.Play();
        }; 
    }

    private void OnDisable()
    {
        doorOpen.OnChange -= doorChanged;
    }

    private void Update()
    {
        var d = Mathf.Clamp01((Time.time - doorChangeTime) / 0.25f);
        if (!doorOpen.Value)
            d = 1 - d;

        transform.localEulerAngles = Vector3.up * 135 * d;
    }
}
