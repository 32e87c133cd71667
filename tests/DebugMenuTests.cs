/*
 * Checks the F1 debug menu in a hosted game by toggling it with F1, reading the drawn GUI.lines,
 * and clicking entries from GUI.buttons by label with the mouse. Dispose hides the menu again
 * after each test.
 */
using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class DebugMenuTests : IDisposable
{
    public DebugMenuTests()
    {
        Game.Start();
        Play.Run("frames 2");
        Play.Click("Host");
        Play.Run("frames 90");
    }

    /// <summary>
    /// ShowDebugMenu is static, so a menu left open by one test would change how the next test
    /// starts.
    /// </summary>
    public void Dispose() => DebugMenu.ShowDebugMenu = false;

    static string Gui => string.Join("\n", GUI.lines);

    /// <summary>Clicks the n-th debug GUI control with that label, at a fraction of its width.</summary>
    static void GuiClick(string label, int n = 0, float fx = 0.5f)
    {
        var r = GUI.buttons.Where(b => b.label == label).ElementAt(n).rect;
        // Aims at fx of the width and the vertical middle; x 100, width 200 and fx 0.25 click at
        // 150. Invariant keeps a dot as the decimal mark in any culture.
        Play.Run(FormattableString.Invariant($"mouse {r.x + r.width * fx} {r.y + r.height / 2}"), "frames 1", "click", "frames 2");
    }

    [Fact]
    public void F1_shows_every_enabled_section_frees_the_cursor_stops_the_look_and_hides_again()
    {
        Play.Run("frames 600");
        Play.Run("key F1", "frames 2");
        // Filters the expected names by whether they are drawn, so equality means all three
        // headers appear.
        Assert.Equal(new[] { "Containers", "Catfish Music", "Enemy Cinematics" }, new[] { "Containers", "Catfish Music", "Enemy Cinematics" }.Where(GUI.lines.Contains));
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.Null(PControllerManager.me.activeLookInputController);
        // Disabling one section drops only its header.
        Object.FindObjectOfType<CatfishMusicDebugMenu>().enabled = false;
        Play.Run("frames 2");
        Assert.DoesNotContain("Catfish Music", GUI.lines);
        Play.Run("key F1", "frames 2");
        Assert.Empty(GUI.lines);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void Containers_section_steps_through_the_container_ids_and_lists_each_slot()
    {
        Play.Run("key F1", "frames 2");
        var ids = ContainerManager.instance.idToContainer.Keys.ToList();
        GuiClick(">");
        // The trailing space keeps, for example, cId=1 from matching cId=12.
        Assert.Contains($"cId={ids[0]} ", Gui);
        var first = ContainerManager.instance.idToContainer[ids[0]];
        Assert.Contains($"cont.Count={first.Count}", Gui);
        Assert.Contains($"{first.Count - 1}: ", Gui);
        GuiClick(">");
        Assert.Contains($"cId={ids[1]} ", Gui);
        GuiClick("<");
        Assert.Contains($"cId={ids[0]} ", Gui);
    }

    [Fact]
    public void Catfish_music_lists_its_layers_plays_one_and_saves_a_volume_that_it_reads_back()
    {
        var catfish = Object.FindObjectOfType<CatfishBehavior>();
        Play.Run("key F1", "frames 70");
        Assert.Contains($"t={CatfishBehavior.debugT}", Gui);
        Assert.Contains("Catfish Music 1    Catfish Music 2", Gui);
        // With the catfish away its layers are still; P plays one.
        catfish.enabled = false;
        // The third P button plays the second layer.
        GuiClick("P", 2);
        Assert.Contains("P Catfish Music 2", Gui);
        // A quarter along the slider sets layer 0 to about 0.25 and saves it; the -1 default makes
        // the match fail if nothing was stored.
        GuiClick("slider", 0, 0.25f);
        Assert.Equal(catfish.musicLayers[0].volume, SettingsManager.Get("debug_catfish_Catfish Music 0_volume", -1f), 3);
        Assert.InRange(catfish.musicLayers[0].volume, 0.2f, 0.3f);
        // Close by, its t is 1 and every layer plays.
        catfish.enabled = true;
        catfish.transform.position = Camera.main.transform.position + Vector3.forward * 5;
        Play.Run("frames 2");
        Assert.Contains("t=1", Gui);
        Assert.All(catfish.musicLayers, l => Assert.True(l.isPlaying));
        var section = Object.FindObjectOfType<CatfishMusicDebugMenu>();
        catfish.musicLayers[0].volume = 1;
        // Re-enabling the section reads the saved volume back over the 1 set here.
        section.enabled = false;
        section.enabled = true;
        Play.Run("frames 70");
        Assert.InRange(catfish.musicLayers[0].volume, 0.2f, 0.3f);
    }

    [Fact]
    public void Enemy_cinematics_orbits_the_next_type_and_body_and_turns_their_ai_off_and_on()
    {
        Play.Run("key F1", "frames 2");
        var cam = CinematicOrbitCamera.instance;
        GuiClick("Orbit Cam Enabled");
        Assert.True(cam.shouldBeActive);
        GuiClick("Next Type");
        // Next Type steps through defender, human and leech, orbiting each type's body in turn.
        Assert.Equal("defender", cam.target.GetComponent<PControllerManager>().bodyType);
        Assert.Contains("lastBody.name=" + cam.target.name, Gui);
        Play.Run("frames 2");
        Assert.Equal(cam.transform, CameraMgr.instance.lastActivePoint.transform);
        GuiClick("Next Type");
        Assert.Equal("human", cam.target.GetComponent<PControllerManager>().bodyType);
        GuiClick("Next Type");
        var leech = cam.target.GetComponent<PControllerManager>();
        Assert.Equal("leech", leech.bodyType);
        GuiClick("Disable AI");
        Assert.False(leech.GetComponent<PBrain>().enabled);
        // The same button turns PBrain back on.
        GuiClick("Disable AI");
        Assert.True(leech.GetComponent<PBrain>().enabled);
        GuiClick("Hightlight");
        Assert.True(Object.FindObjectOfType<EnemyCinematicsDebugMenu>().highlight.activeSelf);
    }
}
