using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using MetaVoiceChat;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// One per connection: that player's voice, which follows the head of the body they own. The local
/// player's instance sends the microphone unless muted or, in push-to-talk, while PushToTalk is
/// up; each listener sets another player's volume and mute for themselves.
/// </summary>
public class VOIPFollower : NetworkBehaviour
{
    public static VOIPFollower me;
    static readonly List<VOIPFollower> all = new List<VOIPFollower>();

    public MetaVc metaVc;
    public bool muteInput, ptt;
    public float Volume { get; set; } = 1;
    public bool MuteOutput { get; set; }
    InputAction talkAction;

    public static bool TryGet(NetworkConnection conn, out VOIPFollower follower)
    {
        follower = all.Find(f => f.Owner.IsValid && f.Owner == conn);
        return follower != null;
    }

    void Awake()
    {
        if (metaVc == null) metaVc = GetComponent<MetaVc>();
        if (metaVc == null) metaVc = gameObject.AddComponent<MetaVc>();
    }

    void OnEnable()
    {
        all.Add(this);
        talkAction = InputSystem.actions.FindAction("PushToTalk", false);
    }

    void OnDisable()
    {
        all.Remove(this);
        if (me == this) me = null;
    }

    /// <summary>The local player's instance starts with the saved microphone settings.</summary>
    public override void OnOwnershipClient(NetworkConnection prevOwner)
    {
        base.OnOwnershipClient(prevOwner);
        if (IsOwner)
        {
            me = this;
            muteInput = SettingsManager.Get("vc_mic_muted", "false") == "true";
            ptt = SettingsManager.Get("vc_ptt", "false") == "true";
        }
        else if (me == this) me = null;
    }

    void LateUpdate()
    {
        if (PControllerManager.TryGet(OwnerId, out var body) && body.headTransform != null)
            transform.position = body.headTransform.position;
        metaVc.isInputMuted = !IsOwner || muteInput || ptt && talkAction?.IsPressed() != true;
        metaVc.isOutputMuted = MuteOutput;
        metaVc.outputVolume = Volume;
    }
}
