/*
 * Hosts a game and works the escape menu's lobby, sound and settings pages. Each control's value
 * must be saved through SettingsManager under a fixed key and applied to the running game: the
 * audio mixer, a peer's voice, or the look speed. HostIn can write settings.json before hosting,
 * which lets the restart test check that saved keys are read back into the controls. Sliders are
 * clicked at a fraction of their width with ClickAt. Mixer levels are compared in decibels,
 * 20·log10 of the slider value, and a mute reads -80.
 */
using System;
using System.IO;
using System.Linq;
using FishNet;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

public class MenuTests
{
    /// <summary>
    /// Every test starts hosted, with the body already present.
    /// </summary>
    public MenuTests() => HostIn();

    /// <summary>Hosts, with these saved settings if given, and runs until the host's body is printed (the quick print).</summary>
    static void HostIn(string settings = null)
    {
        Game.Start();
        // The file is written after Game.Start and before Host is clicked; with settings null,
        // whatever file is already there is used.
        if (settings != null) File.WriteAllText(Path.Combine(Application.persistentDataPath, "settings.json"), settings);
        // With debug_fastspawn set, the body must exist after 120 frames, as the assertion below
        // checks; the other test files wait 700.
        SettingsManager.Set("debug_fastspawn", "true");
        Play.Run("frames 2");
        Play.Click("Host");
        Play.Run("frames 120");
        Assert.NotNull(PControllerManager.me);
    }

    static void Escape() => Play.Run("key Escape", "frames 10");

    /// <summary>Clicks where the screen shows the element, at a fraction of its width.</summary>
    static void ClickAt(Component c, float fx = 0.5f)
    {
        var rt = (RectTransform)c.transform;
        // The rect comes from the root canvas. fx 0.5 clicks the middle, and fx 0.8 on a slider
        // bar saves 0.8, as the lobby test shows.
        var r = Device.ScreenRect(rt, rt.GetComponentInParent<Canvas>().rootCanvas, Camera.main).Value;
        ClickScreen(new Vector2(r.x + r.width * fx, r.y + r.height / 2));
    }

    /// <summary>
    /// Takes a Vector3 so that Vector2 points convert to it as well; only x and y are sent.
    /// </summary>
    static void ClickScreen(Vector3 p) => Play.Run(FormattableString.Invariant($"mouse {p.x} {p.y}"), "frames 2", "click", "frames 2");

    /// <summary>
    /// Reads -1 when the key is missing, a value no slider here can save.
    /// </summary>
    static float Saved(string key) => SettingsManager.Get(key, -1f);

    [Fact]
    public void Pause_escape_slides_the_menu_in_and_frees_the_cursor_and_escape_again_closes_it()
    {
        Assert.Null(Play.Find("Lobby"));
        Escape();
        // Once open, the Lobby label sits between y 900 and 1080, the cursor is unlocked and there
        // is no Paused label.
        Assert.InRange(Play.Find("Lobby").Value.y, 900, 1080);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.Null(Play.Find("Paused"));
        Escape();
        Assert.Null(Play.Find("Lobby"));
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Lobby_has_a_row_per_other_player_with_volume_mute_and_kick_saved_by_name()
    {
        Escape();
        Assert.NotNull(Play.Find("Nobody else is here yet."));
        // "peer" adds another player, whose row replaces the empty-lobby text.
        Play.Run("peer Bob", "frames 5");
        Assert.NotNull(Play.Find("Bob"));
        Assert.Null(Play.Find("Nobody else is here yet."));
        var row = Object.FindObjectOfType<EscapeMenuPlayerRowBehavior>();
        Assert.True(VOIPFollower.TryGet(row.boundConnection, out var voice));
        // Volume and mute are saved under keys that end in the peer's name, and they are applied
        // to that peer's VOIPFollower.
        ClickAt(row.volumeDrag.bar, 0.8f);
        ClickAt(row.btnMute);
        Assert.Equal(0.8f, Saved("voice_vol_Bob"), 2);
        Assert.Equal("true", SettingsManager.Get("voice_mute_Bob", ""));
        Assert.True(voice.MuteOutput && Math.Abs(voice.Volume - 0.8f) < 0.01f);
        // After the kick only the host is left in playerInfos, and the empty-lobby text is back.
        ClickAt(row.btnKick);
        Play.Run("frames 2");
        Assert.Single(SessionInfo.instance.playerInfos);
        Assert.Null(Play.Find("Bob"));
        Assert.NotNull(Play.Find("Nobody else is here yet."));
    }

    [Fact]
    public void Lobby_disconnect_returns_cleanly_to_the_main_menu_and_the_next_session_starts_unpaused()
    {
        Play.Run("peer Bob", "frames 5");
        Escape();
        // Disconnect leads back to MainMenu with neither server nor client running and no errors,
        // warnings or "Failed to connect." text.
        Play.Click("Disconnect");
        Play.Run("frames 10");
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.False(InstanceFinder.IsServerStarted || InstanceFinder.IsClientStarted);
        Assert.NotNull(Play.Find("Host"));
        Assert.Null(Play.Find("Failed to connect."));
        Assert.Empty(Debug.Errors);
        Assert.Empty(Debug.Warnings);
        // A second session in the same process must start with the menu closed and the cursor
        // locked, and after 600 more frames no seat is active.
        Play.Click("Host");
        Play.Run("frames 120");
        Assert.Null(Play.Find("Lobby"));
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Play.Run("frames 600");
        Assert.NotNull(PControllerManager.me);
        Assert.False(Seat.anyActiveSeats);
    }

    [Fact]
    public void Lobby_quit_ends_the_program_cleanly()
    {
        Escape();
        Play.Click("Quit");
        Assert.True(Application.QuitRequested);
        Assert.False(InstanceFinder.IsServerStarted);
        Assert.Empty(Debug.Errors);
        Assert.Empty(Debug.Warnings);
    }

    [Fact]
    public void Sound_saves_the_microphone_toggles_and_each_row_sets_its_exposed_mixer_parameter()
    {
        Escape();
        Play.Click("Sound");
        Play.Run("frames 10");
        // Both toggles are saved as the strings "true" and "false"; a second click on Push to Talk
        // turns it off again, and hosting carries on.
        Play.Click("Mute Microphone");
        Play.Click("Push to Talk");
        Assert.Equal("true", SettingsManager.Get("vc_mic_muted", ""));
        Assert.True(VOIPFollower.me.muteInput && VOIPFollower.me.ptt);
        Play.Click("Push to Talk");
        Assert.Equal("false", SettingsManager.Get("vc_ptt", ""));
        Assert.True(InstanceFinder.IsServerStarted && InstanceFinder.IsClientStarted);
        var mixer = AudioSystem.instance.mixer;
        foreach (var row in Object.FindObjectsOfType<EscapeMenuSoundRow>())
        {
            // Each row clicked at 0.1 saves 0.1 under its volumeKey and sets the mixer parameter
            // of that same name to 20·log10(0.1) = -20 dB.
            ClickAt(row.sliderBar.bar, 0.1f);
            Assert.Equal(0.1f, Saved(row.volumeKey), 2);
            Assert.True(mixer.GetFloat(row.volumeKey, out var db));
            Assert.Equal(-20f, db, 0);
        }
        // There must be as many entries in Menus.Volumes as exposed mixer parameters.
        Assert.Equal(Menus.Volumes.Length, mixer.exposedParameters.Count);
    }

    [Fact]
    public void Settings_sensitivity_slider_is_saved_and_the_look_uses_it()
    {
        Escape();
        Play.Click("Settings");
        Play.Run("frames 10");
        // The slider at 0.4 saves 0.4, while the look sensitivity becomes 0.2.
        ClickAt(EscapeMenuSettingsPage.instance.senseSlider.bar, 0.4f);
        Assert.Equal(0.4f, Saved("mouse_sensitivity"), 2);
        Assert.Equal(0.2f, EscapeMenuSettingsPage.sense, 2);
        var body = PControllerManager.me.transform;
        float yaw = body.eulerAngles.y;
        // While the menu is open, Look input leaves the body's yaw unchanged.
        Play.Run("action Look 10 0", "frames 1", "release Look", "frames 1");
        Assert.Equal(yaw, body.eulerAngles.y, 3);
        Escape();
        // Once the menu is closed, Look 10 turns the body 10 × 0.2 = 2 degrees.
        Play.Run("action Look 10 0", "frames 1", "release Look", "frames 1");
        Assert.Equal(yaw + 10 * 0.2f, body.eulerAngles.y, 2);
    }

    [Fact]
    public void Settings_keys_read_back_after_a_restart()
    {
        SettingsManager.Set("mouse_sensitivity", 0.3f);
        SettingsManager.Set("volume_music", 0.25f);
        SettingsManager.Set("volume_sfx_mute", "true");
        SettingsManager.Set("vc_mic_muted", "true");
        SettingsManager.Set("vc_ptt", "true");
        SettingsManager.Set("voice_vol_Bob", 0.7f);
        SettingsManager.Set("voice_mute_Bob", "true");
        // Starts a new game with settings.json as it reads after the Set calls above, so
        // everything below is read back from the file.
        HostIn(File.ReadAllText(Path.Combine(Application.persistentDataPath, "settings.json")));
        Assert.Equal(0.3f, EscapeMenuSettingsPage.instance.senseSlider.t, 4);
        var mixer = AudioSystem.instance.mixer;
        float Db(string key) => mixer.GetFloat(key, out var v) ? v : float.NaN;
        // Music at 0.25 gives ≈ -12.04 dB. Master is never set here and is expected at 0.5's ≈
        // -6.02 dB. Muted sound effects give -80.
        Assert.Equal(Mathf.Log10(0.25f) * 20, Db("volume_music"), 2);
        Assert.Equal(Mathf.Log10(0.5f) * 20, Db("volume_master"), 2);
        Assert.Equal(-80, Db("volume_sfx"));
        var sound = Object.FindObjectOfType<EscapeMenuSoundPage>();
        Assert.True(sound.rowSoundFx.btnMute.IsClicked && sound.btnMicMute.IsClicked && sound.btnMicPTT.IsClicked);
        Assert.True(VOIPFollower.me.muteInput && VOIPFollower.me.ptt);
        // The peer's saved volume of 0.7 and mute are applied as soon as their row appears.
        Play.Run("peer Bob", "frames 5");
        var row = Object.FindObjectOfType<EscapeMenuPlayerRowBehavior>();
        VOIPFollower.TryGet(row.boundConnection, out var voice);
        Assert.Equal(0.7f, row.volumeDrag.t, 4);
        Assert.True(voice.MuteOutput && row.btnMute.IsClicked);
    }

    [Fact]
    public void Tabs_slide_one_page_in_at_a_time_and_hide_leaves_the_tabs_over_a_clear_backdrop()
    {
        Escape();
        Play.Click("Sound");
        Play.Run("frames 10");
        // Sound's Master label is on screen and the lobby's Disconnect is not, so only one page
        // has slid in.
        Assert.InRange(Play.Find("Master").Value.y, 0, 1080);
        Assert.Null(Play.Find("Disconnect"));
        // After Hide, Master is gone, the Hide tab is still on screen and the backdrop's alpha is
        // 0.
        Play.Click("Hide");
        Play.Run("frames 10");
        Assert.Null(Play.Find("Master"));
        Assert.InRange(Play.Find("Hide").Value.y, 0, 1080);
        Assert.Equal(0, EscapeMenu2.instance.bg.color.a);
    }

    [Fact]
    public void A_muted_sound_row_sets_minus_80_dB_and_moving_its_slider_unmutes_it()
    {
        Escape();
        Play.Click("Sound");
        Play.Run("frames 10");
        var row = Object.FindObjectOfType<EscapeMenuSoundPage>().rowMaster;
        // Mute saves "true" and sets the master level to -80.
        ClickAt(row.btnMute);
        Assert.Equal("true", SettingsManager.Get("volume_master_mute", ""));
        Assert.True(AudioSystem.instance.mixer.GetFloat("volume_master", out var db) && db == -80);
        // A click on the slider at 0.9 clears the mute, saves "false" and sets 20·log10(0.9) ≈
        // -0.92 dB.
        ClickAt(row.sliderBar.bar, 0.9f);
        Assert.False(row.btnMute.IsClicked);
        Assert.Equal("false", SettingsManager.Get("volume_master_mute", ""));
        Assert.True(AudioSystem.instance.mixer.GetFloat("volume_master", out db) && Math.Abs(db - Mathf.Log10(0.9f) * 20) < 0.1f);
    }
}
