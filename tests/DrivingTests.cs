/*
 * Drives the player sub from its seats in a hosted game and checks its physics, its instruments
 * and the synced values that observers follow. Parts of the driving station are found under the
 * driver's seat tile, and others as the single component of a type within the player sub. Drive
 * walks up and clicks into the seat, then input actions are held for set frame counts. Inputs is a
 * Vector4 whose x strafes, y rises, z throttles and w turns, and 60 frames count as one second in
 * the timed assertions.
 */
using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class DrivingTests
{
    readonly SubBehaviour sub;
    readonly RenderedSubTile station;

    /// <summary>Hosts and waits out the print of the host's body.</summary>
    public DrivingTests()
    {
        Game.Start();
        Play.Run("frames 2");
        Play.Click("Host");
        Play.Run("frames 700");
        sub = SubBehaviour.idToSub.Values.Single(s => s.isPlayerSub.Value);
        station = Mine<DriversSeat>().GetComponentInParent<RenderedSubTile>();
    }

    SubPhysics Physics => sub.physics;
    /// <summary>
    /// Single fails the test unless exactly one T sits on a tile of the player sub; tiles of other
    /// subs are excluded.
    /// </summary>
    T Mine<T>() where T : Component => Object.FindObjectsOfType<T>().Single(c => c.GetComponentInParent<RenderedSubTile>()?.Sub == sub);
    T AtStation<T>() where T : Component => station.GetComponentInChildren<T>();
    float Yaw => sub.transform.eulerAngles.y;
    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    static void Near(float expected, float actual, float tolerance) => Assert.InRange(actual, expected - tolerance, expected + tolerance);

    /// <summary>Stands at x, z, takes the seat with a click and checks the view moved to its camera point.</summary>
    void Sit(Seat seat, float x, float z, string prompt)
    {
        // x and z are in the sub's own space, so the stance follows the sub wherever it lies.
        Play.Teleport(sub.transform.TransformPoint(new Vector3(x, -0.45f, z)));
        Play.Face(seat.GetComponentInChildren<SeatInteractor>().transform.position);
        Assert.Contains($"LMB: {prompt}", Device.ScreenText());
        Play.Run("click", "frames 30");
        Assert.Equal(seat.cameraPoint.transform.position, Camera.main.transform.position);
    }

    void Drive() => Sit(Mine<DriversSeat>(), -2.5f, -0.4f, "Drive");

    [Fact]
    public void Driving_seated_the_move_rise_and_rotate_actions_push_forward_up_down_sideways_and_turn()
    {
        Drive();
        // One second of forward throttle moves the sub 0.5 to 2 units along z.
        Play.Run("action Move 0 1", "frames 60", "release Move");
        var z = sub.transform.position.z;
        Assert.InRange(z, 0.5f, 2);
        Play.Run("action Rise 0 1", "frames 60", "release Rise");
        var up = sub.transform.position.y;
        Assert.InRange(up, 0.4f, 2);
        Play.Run("action Rise 0 -1", "frames 180", "release Rise");
        Assert.True(sub.transform.position.y < up - 0.5f);
        // Rotate's x pushes the sub sideways, while Move's x turns it a few degrees.
        Play.Run("action Rotate 1 0", "frames 60", "release Rotate");
        Assert.InRange(sub.transform.position.x, 0.3f, 1);
        Play.Run("action Move 1 0", "frames 60", "release Move", "frames 2");
        Assert.InRange(Yaw, 3, 6);
        Assert.True(sub.transform.position.z > z + 2, "it coasts on");
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Driving_held_full_throttle_the_speed_display_rises_then_holds_and_once_let_go_falls_to_00()
    {
        var display = AtStation<SpeedDisplay>().GetComponent<TMPro.TMP_Text>();
        Drive();
        Play.Run("action Rise 0 -1", "frames 60", "release Rise", "action Move 0 1", "frames 240"); // under the target and the outpost ahead
        Assert.InRange(int.Parse(display.text), 4, 8);
        Play.Run("frames 900");
        // The speed text is two digits: it tops out at 10, holds there, and reads 00 once stopped.
        Assert.Equal("10", display.text);
        Play.Run("frames 300");
        Assert.Equal("10", display.text);
        Play.Run("release Move", "frames 600");
        Assert.Equal("00", display.text);
    }

    [Fact]
    public void Driving_at_speed_into_the_outpost_stops_the_sub_crashes_it_and_water_comes_in_through_holes_near_the_contact()
    {
        // Console output is captured around the run so the crash log line can be checked, then
        // restored.
        var (log, stdout) = (new System.IO.StringWriter(), Console.Out);
        Drive();
        Console.SetOut(log);
        // under the shooting target, then back up to the outpost's depth
        Play.Run("action Rise 0 -1", "frames 60", "release Rise", "action Move 0 1", "frames 300", "action Rise 0 1", "frames 60", "release Rise", "frames 420");
        Console.SetOut(stdout);
        Assert.Contains("Crash at velChange=", log.ToString());
        Near(Enemies.Outpost.z - 1.05f, sub.transform.position.z + 3.05f, 0.01f); // the bow, the airlock's, at the outpost's wall
        var contact = Physics.crashAudioSource.transform.position; // where the crash sound plays
        Near(Enemies.Outpost.z - 1, contact.z, 0.1f);
        var holes = Object.FindObjectsOfType<HoleBehavior>().Where(h => h.subId.Value == sub.id.Value).ToArray();
        // One to ten holes, each within 12 units of the crash sound.
        Assert.InRange(holes.Length, 1, 10);
        Assert.All(holes, h => Assert.InRange(Vector3.Distance(h.transform.position, contact), 0, 12));
        var water = sub.waterGrid.segments.Sum(s => s.water);
        Play.Run("frames 120");
        Assert.True(sub.waterGrid.segments.Sum(s => s.water) > water);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Driving_at_speed_and_turning_in_open_water_the_sub_meets_none_of_its_own_tiles()
    {
        var (log, stdout) = (new System.IO.StringWriter(), Console.Out);
        Drive();
        // The water total must be the same after twenty seconds of turning at speed.
        var water = sub.waterGrid.segments.Sum(s => s.water);
        Console.SetOut(log);
        Play.Run("action Rise 0 -1", "frames 60", "release Rise", "action Move 0 1", "frames 240", "action Move 1 1", "frames 1200");
        Console.SetOut(stdout);
        Assert.InRange(Yaw, 75, 180); // past every angle at which the sub's box stands widest
        Assert.DoesNotContain("Crash at", log.ToString());
        Assert.DoesNotContain(Object.FindObjectsOfType<HoleBehavior>(), h => h.subId.Value == sub.id.Value);
        Assert.Equal(water, sub.waterGrid.segments.Sum(s => s.water));
    }

    [Fact]
    public void Driving_into_the_outpost_at_a_crawl_stops_the_sub_at_it_with_no_crash()
    {
        Physics.rb.transform.position = Enemies.Outpost - new Vector3(0, 0, 5); // the bow a unit short of the outpost's wall
        Play.Run("frames 2");
        Drive();
        // A third of a second of throttle, then coasting: lastCollideTime shows contact was made,
        // yet no hole appears.
        Play.Run("action Move 0 1", "frames 20", "release Move", "frames 300");
        Near(Enemies.Outpost.z - 1.05f, sub.transform.position.z + 3.05f, 0.01f);
        Assert.True(Physics.rb.GetComponent<SubCollisionDetector>().lastCollideTime > 0);
        Assert.DoesNotContain(Object.FindObjectsOfType<HoleBehavior>(), h => h.subId.Value == sub.id.Value);
    }

    [Fact]
    public void Driving_the_persistent_mode_switch_keeps_the_set_levels_after_the_keys_are_let_go_until_reset()
    {
        var sw = AtStation<DrivingModeSwitch>();
        Play.Teleport(sub.transform.TransformPoint(new Vector3(-1.8f, -0.45f, 0.5f)));
        Play.Face(sw.transform.position);
        Assert.Contains("LMB: Enable Persistent Mode", Device.ScreenText());
        // The click sets the synced persistentMode and lights the indicator material.
        Play.Run("click", "frames 10");
        Assert.True(Physics.persistentMode.Value);
        Assert.Equal("Neon On", sw.indicator.sharedMaterial.name);
        Drive();
        // After holding both keys for 1.5 s and releasing them, the levels stay at throttle 1 in z
        // and rise -1 in y.
        Play.Run("action Move 0 1", "action Rise 0 -1", "frames 90", "release Move", "release Rise", "frames 60");
        Assert.Equal(new Vector4(0, -1, 1, 0), Physics.Inputs);
        var v = Physics.rb.linearVelocity;
        Play.Run("frames 60");
        // Within the next second, forward speed gains over 1 and the sub sinks over 0.5 faster.
        Assert.True(Physics.rb.linearVelocity.z > v.z + 1 && Physics.rb.linearVelocity.y < v.y - 0.5f);
        Play.Run("action Reset", "frames 2", "release Reset", "frames 2");
        Assert.Equal(Vector4.zero, Physics.Inputs);
        Assert.Equal(Vector4.zero, Physics.persistentInputs.Value);
    }

    [Fact]
    public void Levers_and_displays_follow_the_inputs_the_subs_speed_and_the_water()
    {
        var seat = Mine<DriversSeat>();
        Drive();
        Assert.True(seat.overlayCanvas.activeSelf);
        Transform throttle = AtStation<ThrottleLever>().transform, rise = AtStation<RiseLever>().transform, zoom = AtStation<ZoomLever>().transform;
        Vector3 t0 = throttle.localPosition, r0 = rise.localPosition, z0 = zoom.localPosition;
        Play.Run("action Move 0 1", "action Rise 0 -1", "frames 30");
        // Half a second in, the throttle lever has moved half of its 0.08 travel.
        Assert.Equal(t0.z + 0.04f, throttle.localPosition.z, 2);
        Play.Run("frames 150", "release Rise");
        Assert.Equal(t0.z + 0.08f, throttle.localPosition.z, 3);
        Assert.Equal(r0.y - 0.08f, rise.localPosition.y, 3);
        Play.Run("release Move", "frames 30");
        var speed = int.Parse(AtStation<SpeedDisplay>().GetComponent<TMPro.TMP_Text>().text);
        Near(Physics.rb.linearVelocity.magnitude, speed, 0.8f); // the display averages the last 0.4 s
        Assert.InRange(speed, 5, 7);
        Play.Run("scroll 4", "frames 120");
        Assert.True(zoom.localPosition.z > z0.z + 0.005f);

        var left = sub.waterGrid.segments[sub.waterGrid.tileToSegmentId[new Vector3Int(1, 0, 1)]];
        left.water = 100; // 100 of 25 cells x 16
        Play.Run("frames 2");
        // A quarter full: the water display's 0.4 height scales to 0.1 and the 100-unit bar to 25;
        // the airlock marker's 96 is 24/25 of that bar.
        Assert.Equal(0.4f * 0.25f, AtStation<WaterDisplay>().transform.localScale.y, 3);
        Assert.Equal(100 * 0.25f, seat.barFg.rect.height, 2);
        Assert.Equal(96, seat.airlockMarker.rect.height, 2); // the airlock's 24 units of the sub's 25 cells
        Play.Run("key Tab", "frames 5");
        // Standing up with Tab hides the overlay.
        Assert.False(seat.overlayCanvas.activeSelf);
    }

    [Fact]
    public void Water_display_disabled_and_enabled_again_still_scales_from_its_full_height()
    {
        var display = AtStation<WaterDisplay>();
        sub.waterGrid.segments[sub.waterGrid.tileToSegmentId[new Vector3Int(1, 0, 1)]].water = 100;
        Play.Run("frames 2");
        display.enabled = false;
        Play.Run("frames 2");
        display.enabled = true;
        Play.Run("frames 2");
        // Re-enabling must not take the shrunk scale as the full height, so it still scales 0.4 by
        // a quarter.
        Assert.Equal(0.4f * 0.25f, display.transform.localScale.y, 3);
    }

    [Fact]
    public void Engine_cylinders_beat_faster_as_the_sub_speeds_up()
    {
        var engine = Mine<EngineBehavior>();
        float Beat()
        {
            float travel = 0;
            var last = engine.cylinders.Select(c => c.localPosition.y).ToArray();
            for (int f = 0; f < 60; f++)
            {
                Play.Run("frames 1");
                // Sums all four cylinders' vertical travel; an idle engine that never moved would
                // make the ratio infinite and fail the range.
                for (int i = 0; i < 4; i++) { travel += Mathf.Abs(engine.cylinders[i].localPosition.y - last[i]); last[i] = engine.cylinders[i].localPosition.y; }
            }
            return travel;
        }
        var idle = Beat();
        Drive();
        Play.Run("action Move 0 1", "frames 150", "release Move");
        var running = Beat();
        Assert.InRange(running / idle, 3.5f, 7);
    }

    [Fact]
    public void Periscope_its_viewer_turns_and_zooms_it_and_the_others_follow_the_synced_values()
    {
        var periscope = Mine<PeriscopeBehaviour>();
        var head = periscope.camControlPoint.transform.parent;
        Sit(periscope.GetComponentInChildren<Seat>(), -1.5f, -0.7f, "Use Periscope");
        // Dividing by the look sensitivity makes the one-frame Look turn the periscope 30 degrees;
        // one scroll step sets zoom to 0.75.
        Play.Run(FormattableString.Invariant($"action Look {30 / EscapeMenuSettingsPage.sense} 0"), "frames 1", "release Look", "scroll 1", "frames 60");
        Assert.Equal(new Vector2(0, 30), periscope.rot.Value);
        Assert.Equal(30, head.localEulerAngles.y, 2);
        Assert.Equal(0.75f, periscope.zoom.Value);
        Assert.InRange(periscope.camControlPoint.fovMult, 0.75f, 0.8f);
        Play.Run("key Tab", "frames 5");
        (periscope.rot.Value, periscope.zoom.Value) = (new Vector2(-10, 90), 0.25f); // another viewer's turn reaches the server
        Play.Run("frames 120");
        // A pitch of -10 reads back as 350 in Euler angles.
        Assert.Equal(new Vector3(350, 90, 0), head.localEulerAngles);
        Assert.InRange(periscope.zoomSmoothed, 0.25f, 0.3f);
        // 40 × 2^-0.25 ≈ 33.6, which is above 0.8 × 40.
        Assert.True(periscope.spotLight.range > periscope.originalRange * 0.8f);
    }

    [Fact]
    public void Periscope_disabled_and_enabled_again_its_spotlight_still_scales_from_the_authored_values()
    {
        var periscope = Mine<PeriscopeBehaviour>();
        periscope.zoom.Value = 0.25f; // another viewer zoomed it
        Play.Run("frames 120");
        periscope.enabled = false;
        Play.Run("frames 2");
        periscope.enabled = true;
        Play.Run("frames 2");
        Assert.Equal(40, periscope.originalRange); // as the start authors it
        // The range is recomputed from the stored 40, not from the already-scaled range.
        Assert.Equal(40 * Mathf.Pow(2, -periscope.zoomSmoothed), periscope.spotLight.range, 3);
    }

    [Fact]
    public void Radar_zoom_is_shared_pips_carry_their_own_material_ids_and_the_course_marker_leads_the_sub()
    {
        var (orbit, radar, marker) = (AtStation<Prototype_OrbitCam>(), AtStation<Prototype_RadarCamCubemapExtras>(), AtStation<SubPredictionMarker>());
        Drive();
        Play.Run("scroll 1", "frames 60");
        // The radar's own zoom eases toward the orbit cam's synced zoom and scales the radar
        // target.
        Assert.Equal(1.25f, orbit.zoom.Value);
        Assert.InRange(radar.zoom, 1.2f, 1.25f);
        Assert.Equal(radar.zoom, orbit.target.localScale.x, 3);
        Play.Run("key Tab", "frames 5");
        orbit.zoom.Value = 2; // another viewer's zoom reaches the server
        Play.Run("frames 120");
        Assert.InRange(radar.zoom, 1.98f, 2);

        var pips = Object.FindObjectsOfType<LiveRadarPip>();
        Assert.Equal(3, pips.Length);
        // Each pip has a distinct _PipId and its own material, which is also its renderer's shared
        // material.
        Assert.Equal(3, pips.Select(p => p.mat.GetInt("_PipId")).Distinct().Count());
        Assert.All(pips, p => Assert.Same(p.mat, p.GetComponent<Renderer>().sharedMaterial));

        Physics.rb.linearVelocity = new Vector3(1, 0, 3);
        Play.Run("frames 1");
        var v = sub.velSync.Value.transform.position;
        // The marker leads the sub model by the synced velocity times dist times the radar zoom.
        Assert.True((marker.transform.position - marker.subModel.position - v * marker.dist * radar.zoom).magnitude < 0.001f);
    }

    [Fact]
    public void SubPhysics_drag_takes_a_fifth_of_the_speed_a_second_but_no_more_than_half_a_unit_and_the_waters_damping_a_fifth_more()
    {
        Physics.rb.linearVelocity = new Vector3(0, 0, 5);
        Play.Run("frames 60");
        // These are the one-second solutions of dv/dt = -0.2v - 0.5 from 5 (7.5e^-0.2 - 2.5 ≈
        // 3.64) and of dv/dt = -0.4v from 1 (e^-0.4 ≈ 0.67).
        Near(7.5f * Mathf.Exp(-0.2f) - 2.5f, Physics.rb.linearVelocity.z, 0.02f);
        Physics.rb.linearVelocity = new Vector3(0, 0, 1);
        Play.Run("frames 60");
        Near(Mathf.Exp(-0.4f), Physics.rb.linearVelocity.z, 0.02f);
    }

    [Fact]
    public void SubPhysics_idle_the_sub_bobs_rising_it_overshoots_the_surface_under_a_unit_and_above_it_sinks_back()
    {
        float surface = SubPhysics.WATER_SURFACE_Y, low = sub.transform.position.y, high = low;
        for (int i = 0; i < 480; i++) { Play.Run("frames 1"); low = Mathf.Min(low, sub.transform.position.y); high = Mathf.Max(high, sub.transform.position.y); }
        // Over eight idle seconds the sub must bob, but by less than 0.1 units.
        Assert.InRange(high - low, 0.005f, 0.1f);

        Physics.rb.transform.position = new Vector3(0, surface - 1, 0);
        Physics.inputs.Value = new Vector4(0, 1, 0, 0);
        float peak = -1, after = 1;
        for (int i = 0; i < 300; i++)
        {
            Play.Run("frames 1");
            var h = sub.transform.position.y - surface;
            // after resets at each new peak and then keeps the lowest point since.
            if (h > peak) (peak, after) = (h, h); else after = Mathf.Min(after, h);
        }
        Assert.InRange(peak, 0.5f, 1);
        Assert.True(after < 0, "it falls back under the surface");
        Physics.inputs.Value = Vector4.zero;
        Physics.rb.transform.position = new Vector3(0, surface + 1, 0);
        Physics.rb.linearVelocity = Vector3.zero;
        Play.Run("frames 120");
        // Dropped a unit above the surface with no input, the sub sinks below it within two
        // seconds.
        Assert.True(sub.transform.position.y < surface);
    }

    [Fact]
    public void SubPhysics_yaw_turns_the_sub_and_its_velocity_five_degrees_a_second_at_full_engine_power()
    {
        Physics.rb.linearVelocity = new Vector3(0, 0, 3);
        Physics.inputs.Value = new Vector4(0, 0, 0, 1);
        Play.Run("frames 60");
        var v = Physics.rb.linearVelocity;
        // One second of full yaw input turns both the velocity heading and the hull by about 5
        // degrees.
        Near(5, Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg, 0.2f);
        Near(5, Yaw, 1);
        var yaw = Yaw;
        Mine<EngineBehavior>().poweredTileBehavior.SetConfiguredPower(0);
        Play.Run("frames 60");
        // With the engine's power at zero, the turn slows to about 1 degree a second.
        Near(1, Yaw - yaw, 0.3f);
    }

    [Fact]
    public void Persistent_inputs_ramp_one_a_second_to_the_held_level_stay_on_release_and_strafe_follows_at_once()
    {
        Physics.SetPersistentMode(true);
        Drive();
        Play.Run("action Move 0 1", "frames 30", "release Move", "frames 60");
        // Half a second held at one unit a second reaches 0.5 and stays after release; a quarter
        // second in reverse lowers it to 0.25.
        Near(0.5f, Physics.Inputs.z, 0.03f);
        Play.Run("action Move 0 -1", "frames 15", "release Move", "frames 2");
        Near(0.25f, Physics.Inputs.z, 0.03f);
        Play.Run("action Rotate 1 0", "frames 2");
        // Strafe skips the ramp: it goes to full at once and to zero on release.
        Assert.Equal(1, Physics.Inputs.x);
        Play.Run("release Rotate", "frames 2");
        Assert.Equal(0, Physics.Inputs.x);
        Assert.Equal(Physics.Inputs, Physics.persistentInputs.Value); // what the others see
    }
}
