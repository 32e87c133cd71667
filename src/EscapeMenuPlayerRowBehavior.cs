/*
 * Renders one remote player's row: name, host icon, voice volume slider, mute and kick buttons.
 * When boundConnection changes, Update looks up the player's info and voice follower, then loads
 * that player's saved volume and mute from SettingsManager and applies them. The slider and mute
 * handlers write changes back through the same keys. The kick button is shown only while the local
 * player is host.
 */
using FishNet.Connection;
using UnityEngine;
using UnityEngine.UI;

public class EscapeMenuPlayerRowBehavior : MonoBehaviour
{
    public Clickable2 btnMute;
    public Clickable2 btnKick;
    public TMPro.TMP_Text txtName;

    public SliderBar volumeDrag;
    public NetworkConnection boundConnection;

    public Image hostIcon;

    public Image mutedIcon;
    public Image notMutedIcon;

    VOIPFollower lastVoipFollower = null;
    string lastVolKey;
    string lastMuteKey;
    NetworkConnection lastRenderedConnection;
    bool lastHost = true;

    void OnEnable()
    {
        btnMute.onSelect = MuteClicked;
        btnKick.onSelect = KickClicked;
        // Starting from the button's current active state means SetActive runs only when host
        // status changes.
        lastHost = btnKick.gameObject.activeSelf;
    }

    void Update()
    {
        // lastRenderedConnection is set only on a successful lookup, so a failed one shows
        // "connecting..." and retries every frame.
        if (boundConnection != lastRenderedConnection)
        {
            if (!SessionInfo.TryGetPlayerInfo(boundConnection.ClientId, out var playerInfo) ||
                !VOIPFollower.TryGet(boundConnection, out lastVoipFollower))
            {
                // The label is stored in the GameObject name and reused below to build the
                // settings keys.
                name = "connecting...";
                lastVoipFollower = null;
            }
            else
            {
                name = playerInfo.isHost ? "  " + playerInfo.displayName : playerInfo.displayName;
                lastRenderedConnection = boundConnection;
            }
            txtName.text = name;

            if (lastVoipFollower != null)
            {
                // Keys follow the displayed name, including the two leading spaces a host gets, as
                // in "voice_vol_" + name.
                lastVolKey = "voice_vol_" + name;
                // The slider is set before OnChange is attached, so loading doesn't save back;
                // Volume is then pushed by hand.
                volumeDrag.t = SettingsManager.Get(lastVolKey, 0.5f);
                volumeDrag.OnChange = VolChanged;
                lastVoipFollower.Volume = volumeDrag.t;

                hostIcon.enabled = playerInfo.isHost;

                lastMuteKey = "voice_mute_" + name;
                lastVoipFollower.MuteOutput = SettingsManager.Get(lastMuteKey, "false") == "true";
                btnMute.SetClicked(lastVoipFollower.MuteOutput);
                mutedIcon.enabled = lastVoipFollower.MuteOutput;
                notMutedIcon.enabled = !lastVoipFollower.MuteOutput;
            }
        }

        bool host = SessionInfo.Me?.isHost ?? false;
        if (host != lastHost)
        {
            btnKick.gameObject.SetActive(host);
            lastHost = host;
        }
    }

    void VolChanged()
    {
        if (lastVoipFollower == null) { return; }
        SettingsManager.Set(lastVolKey, volumeDrag.t);
        lastVoipFollower.Volume = volumeDrag.t;
    }

    void MuteClicked(object data)
    {
        if (lastVoipFollower == null) { return; }
        // Clickable2 updates its clicked state before calling onSelect, so IsClicked already holds
        // the new mute state.
        lastVoipFollower.MuteOutput = btnMute.IsClicked;
        mutedIcon.enabled = lastVoipFollower.MuteOutput;
        notMutedIcon.enabled = !lastVoipFollower.MuteOutput;

        SettingsManager.Set(lastMuteKey, lastVoipFollower.MuteOutput ? "true" : "false");
    }

    void KickClicked(object data)
    {
        if (SessionInfo.Me?.isHost != true) { return; }
        if (boundConnection == null) { return; }
        SessionInfo.instance.Kick(boundConnection);
    }
}
