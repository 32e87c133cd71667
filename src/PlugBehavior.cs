/*
 * Drives a draggable plug that must be held near its paired cabinet socket for two seconds before
 * it counts as plugged in. The client that owns the holder keeps local copies of the socket and
 * charge start time and pushes changes to the server, while other peers read the synced values.
 * The Socket and ChargeStartTime properties pick their source by that ownership. Each frame also
 * drives the charge bar, the sounds, the spring back to the socket or rest position, and the cord.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class PlugBehavior : NetworkBehaviour
{
    public readonly SyncVar<int> socket = new(-1);
    private int ownerSocket = -1;
    public readonly SyncVar<float> chargeStartTimeServer = new(-1);
    private float ownerChargeStartTimeServer;

    public Renderer chargeBar;
    private Material chargeBarMat;
    public Transform cord;

    public int pairedSocket;
    public bool startPaired;

    public AudioClip clipPlugin;
    public AudioClip clipUnplug;
    public AudioClip clipRelease;
    public AudioSource electricAudioSource;
    public AudioSource effectsAudioSource;

    public int Socket
    {
        get
        {
            // The holder's owner reads its local copy so its own changes apply at once instead of
            // after the sync round trip.
            if (dragInteractable?.Holder?.IsOwner == true)
                return ownerSocket;
            return socket.Value;
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void SetSocket(int s)
    {
        socket.Value = s;
    }

    float ChargeStartTime
    {
        get
        {
            if (dragInteractable?.Holder?.IsOwner == true)
                return ownerChargeStartTimeServer;
            return chargeStartTimeServer.Value;
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void SetChargeStartTime(float ts)
    {
        chargeStartTimeServer.Value = ts;
    }

    P_PlayerInvController lastHolder;
    bool initialized;

    private void OnEnable()
    {
        dragInteractable = GetComponent<DragInteractable>();
       
        cabinetBehavior = GetComponentInParent<ElectricalCabinetBehavior>();
        initialLP = transform.localPosition;
        initialLR = transform.localEulerAngles;

        // Instantiating gives this plug its own material, so emission changes don't recolor others
        // sharing it.
        chargeBarMat = chargeBar.sharedMaterial = UnityEngine.Object.Instantiate(chargeBar.sharedMaterial);
    }

    private ElectricalCabinetBehavior cabinetBehavior;
    private Vector3 initialLP, initialLR;
    private DragInteractable dragInteractable;

    private void Update()
    {
        // Only the controller seeds the synced socket, and only once, so a plug with startPaired
        // begins in pairedSocket.
        if (IsController && !initialized)
        {
            initialized = true;
            if (startPaired)
            {
                socket.Value = pairedSocket;
                ownerSocket = pairedSocket;
            }
        }
       
        // Charge fills over 2 s, so 1 s in gives 0.5; a start time of -1 reads as 0, and a plugged
        // plug always reads 1.
        float chargeT = (Time.time - ServerTimeManager.ToLocalTime(ChargeStartTime)) / 2f;
        
        chargeT = Mathf.Clamp01(chargeT);
        if (ChargeStartTime == -1)
            chargeT = 0;
        if (Socket != -1)
            chargeT = 1;
        
        chargeBar.transform.localScale = new Vector3(
            1 * 0.1f,
            0.82f * chargeT,
            1 * 0.05f
        );
        // The bar stays red up to half charge, then blends to green, so at 0.75 the blend factor
        // is 0.5.
        chargeBarMat.SetColor("_Emission", Color.Lerp(new Color(1, 0, 0), new Color(0, 1, 0), Mathf.Clamp01(-1 + chargeT * 2)));
        

        if (chargeT < 1)
        {
            if (!electricAudioSource.isPlaying)
                electricAudioSource.Play();
        }

        if (chargeT == 0 || chargeT == 1)
        {
            if (electricAudioSource.isPlaying)
                electricAudioSource.Stop();
        }
        
        // Volume fades from 1 at 0.9 charge to 0 at full.
        electricAudioSource.volume = 1 - Mathf.Clamp01((chargeT - 0.9f) * 10f);

        var holder = dragInteractable.Holder;
        // With nobody holding the plug, the controller clears any pending charge, so charging
        // restarts from zero on the next grab.
        if (IsController && holder == null && chargeStartTimeServer.Value != -1)
        {
            SetChargeStartTime(-1);
        }
        
        if (holder?.IsOwner == true)
        {
            var s = cabinetBehavior.sockets[pairedSocket];
            // Charging starts within 0.19 units of the paired socket and is cancelled on leaving;
            // the socket is claimed only once charge reaches 1 while still close.
            var distCheck = transform.DistTo(s) < 0.19f;
            if (!distCheck && ChargeStartTime != -1)
            {
                ownerChargeStartTimeServer = -1;
                SetChargeStartTime(ownerChargeStartTimeServer);
            }
            if (distCheck && ChargeStartTime == -1)
            {
                ownerChargeStartTimeServer = ServerTimeManager.ToServerTime(Time.time);
                SetChargeStartTime(ownerChargeStartTimeServer);
            }
            var newS = (distCheck && chargeT == 1) ? pairedSocket : -1;
            if (ownerSocket != newS)
            {
                ownerSocket = newS;
                SetSocket(ownerSocket);
            }
        }
        else
        {
            ownerSocket = socket.Value;
            ownerChargeStartTimeServer = chargeStartTimeServer.Value;
        }

        // Plug and unplug sounds fire when Socket changes from last frame's value.
        if (Socket == -1 && lastSocket != -1)
        {
            effectsAudioSource.PlayOneShot(clipUnplug);
        }
        if (Socket != -1 && lastSocket == -1)
        {
            effectsAudioSource.PlayOneShot(clipPlugin);
        }
        lastSocket = Socket;
        
        if (lastHolder != null && holder == null && Socket == -1)
        {
            // The release sound plays only if the plug was dropped more than 0.25 units from rest.
            if ((transform.localPosition - initialLP).magnitude > 0.25f)
            {
                effectsAudioSource.PlayOneShot(clipRelease);
            }
        }
        
        lastHolder = holder;
        if (holder == null)
        {
            var destLP = initialLP;
            if (Socket >= 0)
                destLP = cabinetBehavior.sockets[pairedSocket].transform.localPosition;

            var curToDest = destLP - transform.localPosition;
            if (curToDest != Vector3.zero)
            {
                // Moves at most 15 units per second toward the target, capped at the remaining
                // distance so it never overshoots.
                var maxChange = Mathf.Clamp(Time.deltaTime * 15f, 0, curToDest.magnitude);
                transform.localPosition += curToDest.normalized * maxChange;
                transform.localEulerAngles = (Socket >= 0) ? Vector3.right * 45 : initialLR;
            }
        }

        var dist = (transform.localPosition - initialLP).magnitude;
        // The cord sits midway between rest and the plug, faces the plug, and stretches along Z to
        // their distance.
        cord.transform.localPosition = initialLP * 0.5f + transform.localPosition * 0.5f;
        cord.transform.LookAt(transform);
        cord.transform.localScale = new Vector3(0.05f, 0.05f, dist);
    }

    private int lastSocket = -1;
}
