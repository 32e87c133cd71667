/*
 * Checks the main menu by its labels: Play.Find and Play.Click locate and press on-screen text,
 * and FishNet's InstanceFinder and the active scene show whether hosting or joining really
 * started. Each test starts a fresh game on the menu. Some first inject state with steam-friend or
 * steam-unavailable commands. The last test steps frames one by one with Engine.RunFrame to watch
 * the menu's fish and glow worm.
 */
using System.Linq;
using FishNet;
using Host;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class MainMenuTests
{
    /// <summary>
    /// xUnit builds a new instance, and so a fresh game, for every test.
    /// </summary>
    public MainMenuTests() { Game.Start(); Play.Run("frames 2"); }

    [Fact]
    public void Host_starts_server_and_client_and_loads_the_game()
    {
        Assert.NotNull(Play.Find("Host"));
        Assert.NotNull(Play.Find("Join"));
        Assert.NotNull(Play.Find("Exit"));
        Play.Click("Host");
        // Hosting starts both the server and the local client and makes Game the active scene; by
        // then the Host button is gone and no Vignette text is shown.
        Assert.True(InstanceFinder.IsServerStarted);
        Assert.True(InstanceFinder.IsClientStarted);
        Assert.Equal("Game", SceneManager.GetActiveScene().name);
        Assert.Null(Play.Find("Host"));
        Assert.DoesNotContain("Vignette", Device.ScreenText());
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void A_bad_number_in_a_command_is_refused_and_the_menu_runs_on()
    {
        // A non-number where a number is due makes Play.Run throw ArgumentException; later
        // commands still run and the menu stays up.
        Assert.Throws<System.ArgumentException>(() => Play.Run("frames x"));
        Assert.Throws<System.ArgumentException>(() => Play.Run("steam-friend A abc x"));
        Play.Run("frames 2");
        Assert.NotNull(Play.Find("Host"));
    }

    [Fact]
    public void Join_shows_the_join_content_and_back_returns()
    {
        Play.Click("Join");
        Assert.NotNull(Play.Find("Back"));
        Assert.Null(Play.Find("Host"));
        Play.Click("Back");
        Assert.NotNull(Play.Find("Host"));
        Assert.Null(Play.Find("Back"));
    }

    [Fact]
    public void Join_lists_only_friends_in_this_game_and_an_unreachable_one_stays_on_the_menu()
    {
        // The two injected friends differ only in their numeric fields, and only the first one is
        // listed under Join.
        Play.Run("steam-friend Alice 480 90000001", "steam-friend Bob 730 90000002");
        Play.Click("Join");
        Assert.NotNull(Play.Find("Alice"));
        Assert.Null(Play.Find("Bob"));
        // Clicking a listed friend who cannot be reached leaves the client stopped and MainMenu
        // active.
        Play.Click("Alice");
        Assert.False(InstanceFinder.IsClientStarted);
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Play.Click("Back");
        Play.Click("Join");
        // After leaving Join and opening it again there is exactly one join button, so reopening
        // does not add the friend a second time.
        Assert.Single(Object.FindObjectOfType<MainMenu>().joinButtons);
    }

    [Fact]
    public void Without_steam_host_and_join_are_disabled_and_the_warning_shows()
    {
        Assert.DoesNotContain("Steam is not running", Device.ScreenText());
        // Within one frame both buttons are disabled and the warning is shown; clicking Host then
        // starts no server.
        Play.Run("steam-unavailable", "frames 1");
        var menu = Object.FindObjectOfType<MainMenu>();
        Assert.False(menu.buttonHost.enabled);
        Assert.False(menu.buttonJoin.enabled);
        Assert.Contains("Steam is not running", Device.ScreenText());
        Play.Click("Host");
        Assert.False(InstanceFinder.IsServerStarted);
    }

    [Fact]
    public void Pointing_at_a_button_turns_the_menu_bodys_head_to_it_in_turn()
    {
        var menu = Object.FindObjectOfType<MainMenu>();
        var head = Object.FindObjectOfType<PBrain_MainMenu>().mgr.headTransform;
        foreach (var (label, button) in new[] { ("Join", menu.buttonJoin), ("Exit", menu.buttonExit) })
        {
            var p = Play.Find(label).Value;
            // The pointer stays on each label for 90 frames; the head must then face its button to
            // within 1 degree before the next label is tried.
            Play.Run($"mouse {p.x} {p.y}", "frames 90");
            Assert.InRange(Vector3.Angle(head.forward, button.transform.position - head.position), 0, 1);
        }
    }

    [Fact]
    public void Exit_ends_the_program()
    {
        Play.Click("Exit");
        Assert.True(Application.QuitRequested);
    }

    [Fact]
    public void Fish_swim_within_their_bounds_and_turn_and_glow_worms_light_at_trigger_times()
    {
        var fish = Object.FindObjectsOfType<FishBehavior>();
        var headings = fish.Select(f => f.goingRight).ToArray();
        var worm = Object.FindObjectsOfType<GlowWormBehavior>().First();
        var wormLight = worm.GetComponentInChildren<Light>();
        var music = MainMenuSceneStuff.instance.music;
        // The worm's light starts at range 0; the loop below steps frames until the music is 0.3
        // seconds past the worm's first trigger time.
        Assert.Equal(0, wormLight.range);
        while (music.time < worm.triggerTimes[0] + 0.3f) Engine.RunFrame();
        Assert.True(wormLight.range > 1.5f && wormLight.intensity > 0.3f);
        bool turned = false;
        // Over 600 frames every fish stays within 3 units of xOffset ± swimDist, and at least one
        // must change goingRight.
        for (int frame = 0; frame < 60 * 10; frame++)
        {
            Engine.RunFrame();
            turned |= fish.Where((f, i) => f.goingRight != headings[i]).Any();
            foreach (var f in fish)
                Assert.InRange(f.transform.localPosition.x, f.xOffset - f.swimDist - 3, f.xOffset + f.swimDist + 3);
        }
        Assert.True(turned);
        // After the loop the light's range must equal 1.5 to three decimals.
        Assert.Equal(1.5f, wormLight.range, 3);
    }
}
