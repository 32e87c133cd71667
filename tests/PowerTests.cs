/*
 * Hosts a game and checks the player sub's power chain. The reactor powers the room cabinets, a
 * cabinet works while one of its first three plugs is seated, and each powered tile follows its
 * room's cabinet: lights, the battery charger and the power screen. Tiles are found on the sub's
 * grid by type and local position, so Bridge and Workshop are the cabinets at (2,3) and (5,3).
 * Most tests set state directly, by unseating plugs through their networked socket value or
 * zeroing item durability. The plug tests instead move the body to the workshop cabinet and drag
 * plugs with the pointer.
 */
using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class PowerTests
{
    readonly SubBehaviour sub;

    public PowerTests()
    {
        Game.Start();
        Play.Run("frames 2");
        Play.Click("Host");
        Play.Run("frames 90");
        // Single throws unless exactly one sub has isPlayerSub set.
        sub = SubBehaviour.idToSub.Values.Single(s => s.isPlayerSub.Value);
    }

    /// <summary>
    /// Matches the tile's typeId and its local grid position with y 0; First throws if no tile
    /// fits.
    /// </summary>
    T Tile<T>(int type, int x, int z) => sub.tiler.allTiles.First(t => t.typeId.Value == type && t.localPos.Value == new Vector3Int(x, 0, z)).GetComponent<T>();
    ElectricalCabinetBehavior Bridge => Tile<ElectricalCabinetBehavior>(Power.Cabinet, 2, 3);
    ElectricalCabinetBehavior Workshop => Tile<ElectricalCabinetBehavior>(Power.Cabinet, 5, 3);
    ReactorBehavior Reactor => Tile<ReactorBehavior>(Power.Reactor, 5, 0);
    /// <summary>
    /// Vectors must be within 0.001 of each other; on failure the message shows both.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.001f, $"expected {expected}, got {actual}");
    /// <summary>
    /// Writes -1 to the networked socket value directly, with no hand and no frame; -1 is the value
    /// an unseated plug reads.
    /// </summary>
    static void Unseat(ElectricalCabinetBehavior cab, params int[] plugs) { foreach (var i in plugs) cab.plugs[i].socket.Value = -1; }

    /// <summary>Spends the reactor's fuel as 900 seconds of burning would.</summary>
    void BurnOut()
    {
        var c = Reactor.GetComponent<ContainerSpawner>();
        // Every item of id 34 in the reactor's container gets durability 0; the container is then
        // marked dirty and two frames run.
        for (int i = 0; i < c.Count; i++) if (c[i]?.id == 34) c[i].durability = 0;
        ContainerManager.SERVER_MarkDirty(c.containerId.Value);
        Play.Run("frames 2");
    }

    /// <summary>The printed body stands before the workshop cabinet's third plug and socket, facing it.</summary>
    PControllerManager AtWorkshopCabinet()
    {
        Play.Run("frames 700");
        // Seeds Unity's random generator, so random-driven behaviour in the plug tests repeats
        // from run to run.
        UnityEngine.Random.InitState(8);
        var body = PControllerManager.me;
        // Places both the body and its physics proxy at (0.1, 0, -0.35) in the cabinet's local
        // space, then calls OnTeleport on its position sync.
        body.transform.position = body.physicsProxy.transform.position = Workshop.transform.TransformPoint(new Vector3(0.1f, 0, -0.35f));
        body.GetComponent<PController_PosSync>().OnTeleport();
        return body;
    }

    static void Point(Vector3 world)
    {
        // Gives screen pixels; only x and y are sent, and the 10 frames let the hand follow the
        // pointer.
        var p = Camera.main.WorldToScreenPoint(world);
        Play.Run(FormattableString.Invariant($"mouse {p.x} {p.y}"), "frames 10");
    }

    [Fact]
    public void Cabinet_door_opens_and_closes_by_hand()
    {
        AtWorkshopCabinet();
        var door = Workshop.GetComponentInChildren<ElectricalCabinetDoor>();
        // Facing a point on the door shows the open prompt. A click swings the door to 135 degrees
        // and a second click back to 0, both compared to one decimal.
        Play.Face(door.transform.TransformPoint(new Vector3(0.35f, 0.4f, 0)));
        Assert.Contains("LMB: Open Cabinet", Device.ScreenText());
        Play.Run("click", "frames 20");
        Assert.Equal(135, door.transform.localEulerAngles.y, 1);
        Play.Face(door.transform.TransformPoint(new Vector3(0.35f, 0.4f, 0)));
        Assert.Contains("LMB: Close Cabinet", Device.ScreenText());
        Play.Run("click", "frames 20");
        Assert.Equal(0, door.transform.localEulerAngles.y, 1);
        Assert.Empty(Debug.Errors);
    }

    /// <summary>With the door open, holds the cursor mode (which frees the pointer from the centre) and the button on the plug, so the hand takes it.</summary>
    static void Grab(PlugBehavior plug)
    {
        // Opens the door by setting its networked value, not by clicking.
        plug.GetComponentInParent<ElectricalCabinetBehavior>().GetComponentInChildren<ElectricalCabinetDoor>().doorOpen.Value = true;
        Play.Face(plug.transform.position);
        Play.Run("frames 30", "action AltCursor", "frames 1");
        Point(plug.transform.position);
        Play.Run("action Select", "frames 2");
        // The hand must be holding this plug's DragInteractable before the caller moves it.
        Assert.Same(plug.GetComponent<DragInteractable>(), P_PlayerInvController.me.HeldDraggable);
    }

    /// <summary>Points so that the hand, which hangs 0.2 below the cursor's point, holds the plug at the socket.</summary>
    static void ToSocket(SocketBehavior socket) => Point(socket.transform.position + Vector3.up * 0.2f);

    [Fact]
    public void Pulling_the_last_seated_plug_by_hand_stops_the_cabinet_and_seating_it_starts_it()
    {
        var body = AtWorkshopCabinet();
        var cab = Workshop;
        var plug = cab.plugs[2];
        // With plugs 0 and 1 out, plug 2 is the only one of the first three still seated.
        Unseat(cab, 0, 1);
        Grab(plug);
        // Holding the plug 0.4 to the body's left already counts as unseated, so the cabinet
        // stops.
        Point(plug.transform.position + body.transform.right * -0.4f);
        Assert.False(cab.Working);
        ToSocket(cab.sockets[2]);
        // After 130 frames held at its own socket, the plug is let go; it is then seated, the
        // cabinet works and the plug sits in the socket.
        Play.Run("frames 130", "release Select", "release AltCursor", "frames 30");
        Assert.True(cab.Working);
        Near(cab.sockets[2].transform.position, plug.transform.position);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void A_held_plug_seats_only_in_its_own_socket_after_2_seconds_there_and_falls_back_when_let_go_sooner()
    {
        AtWorkshopCabinet();
        var cab = Workshop;
        var plug = cab.plugs[2];
        Grab(plug);
        // 150 frames at another plug's socket never seat this one.
        ToSocket(cab.sockets[1]);
        Play.Run("frames 150");
        Assert.Equal(-1, plug.Socket);
        ToSocket(cab.sockets[2]);
        // After 80 frames at its own socket the charge has started but the plug is not yet seated.
        Play.Run("frames 80");
        Assert.Equal(-1, plug.Socket);
        Assert.NotEqual(-1, plug.chargeStartTimeServer.Value);
        // Let go too soon, socket and charge start both go back to -1 and the plug rests 0.3 below
        // its socket.
        Play.Run("release Select", "frames 30");
        Assert.Equal((-1, -1f), (plug.socket.Value, plug.chargeStartTimeServer.Value));
        Near(cab.sockets[2].transform.localPosition + Vector3.down * 0.3f, plug.transform.localPosition);
    }

    [Fact]
    public void Reactor_fuel_heats_and_glows_a_coolant_rod_damps_its_neighbour_and_it_reports_power()
    {
        var r = Reactor;
        // At the start: heat 5 with no frozen heat, and only cell 0 emitting.
        Assert.Equal((5, 0), (r.lastHeat, r.lastFrozenHeat));
        Assert.Equal(new[] { true, false, false, false, false, false }, r.cells.Select(c => c.particles.emitting));
        var shown = r.GetComponentsInChildren<Renderer>().Where(x => x.transform.parent.name.StartsWith("Reactor Indicator") && x.enabled);
        // The two visible indicators are sorted by material name, so the order of the children
        // does not matter.
        Assert.Equal(new[] { "Indicator Neighbor", "Indicator Control" }, shown.Select(x => x.sharedMaterial.name).OrderByDescending(n => n));
        Assert.Equal(5, r.heatBarSpot.GetComponentsInChildren<Renderer>().Count(b => b.enabled && b.sharedMaterial == r.heatBarsMat));
        Assert.True(r.cells[1].residue.Value > 0);
        Assert.True(r.GetComponent<ReactorSimple>().powered.Value);
        // Once every id-34 item's durability is 0, the reactor is no longer powered.
        BurnOut();
        Assert.False(r.GetComponent<ReactorSimple>().powered.Value);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Powered_tiles_run_only_while_their_rooms_cabinet_works()
    {
        var lights = Object.FindObjectsOfType<CeilingLightBehavior>().Select(l => l.GetComponentInParent<PoweredTileBehavior>()).ToList();
        Assert.All(lights, l => Assert.Equal(2, l.Power));
        Unseat(Bridge, 0, 1, 2, 3);
        Play.Run("frames 2");
        // Sorted by x, the two lights with the lowest x lose their power and the other two keep 2.
        Assert.Equal(new[] { 0, 0, 2, 2 }, lights.OrderBy(l => l.rst.localPos.Value.x).Select(l => l.Power));
    }

    [Fact]
    public void Battery_charger_charges_its_battery_while_powered()
    {
        var battery = Tile<ContainerSpawner>(Power.Charger, 3, 0)[0];
        var start = battery.durability;
        // 120 frames add 0.2 durability; with the workshop's first three plugs out, another 120
        // frames add nothing.
        Play.Run("frames 120");
        Assert.Equal(start + 0.2f, battery.durability, 2);
        Unseat(Workshop, 0, 1, 2);
        Play.Run("frames 120");
        Assert.Equal(start + 0.2f, battery.durability, 2);
    }

    [Fact]
    public void Power_screen_shows_the_next_room_every_5_seconds_with_its_sockets_and_devices()
    {
        var screen = Tile<PowerScreenBehavior>(Power.Screen, 0, 3).body;
        // With workshop plug 1 out, after 300 frames the screen shows room 1 with all four sockets
        // as O. 300 frames later it shows room 2, where the unseated plug 1 is the X in OXOO.
        Unseat(Workshop, 1);
        Play.Run("frames 300");
        Assert.Equal("1 Bridge OOOO\n1x Driver's Station 2/2\n1x Engine 2/2\n2x Ceiling Light 2/2\n1x Gunner Seat 1/1\n", screen.text);
        Play.Run("frames 300");
        Assert.Equal("2 Workshop OXOO\n1x Battery Charger 1/1\n2x Ceiling Light 2/2\n", screen.text);
    }

    [Fact]
    public void Ceiling_lights_are_lit_while_powered_and_their_channel_is_on_and_a_broken_one_sparks()
    {
        var light = Tile<PoweredTileBehavior>(Power.Light, 1, 1);
        var lamp = light.GetComponentInChildren<Light>();
        Assert.Equal(1.5f, lamp.intensity);
        // Disabling channel 0 puts the lamp out and leaves no BoxLight child; once the channel is
        // back on, pulling bridge plugs 0-2 puts it out again.
        sub.disabledLightChannels.Add(0);
        Play.Run("frames 2");
        Assert.Equal(0, lamp.intensity);
        Assert.Null(light.GetComponentInChildren<BoxLight>());
        sub.disabledLightChannels.Remove(0);
        Unseat(Bridge, 0, 1, 2);
        Play.Run("frames 2");
        Assert.Equal(0, lamp.intensity);

        var sparker = Tile<RenderedSubTile>(Power.Light, 4, 2).GetComponentInChildren<Sparker>();
        var sparks = sparker.GetComponent<TwoLayerParticleSystem>();
        int emitting = 0;
        // Over 240 single frames the sparks must emit in 24 to 120 of them, between 10 and 50
        // percent.
        for (int i = 0; i < 240; i++) { Play.Run("frames 1"); if (sparks.emitting) emitting++; }
        Assert.InRange(emitting, 24, 120);
    }

    [Fact]
    public void A_ceiling_light_disabled_and_enabled_again_while_dark_lights_fully_when_its_power_returns()
    {
        var lamp = Tile<PoweredTileBehavior>(Power.Light, 1, 1).GetComponentInChildren<CeilingLightBehavior>().gameObject;
        Unseat(Bridge, 0, 1, 2);
        Play.Run("frames 2");
        // The lamp object is switched off and on while unpowered; reseating plug 0 must still
        // bring it to the full 1.5.
        lamp.SetActive(false);
        lamp.SetActive(true);
        Bridge.plugs[0].socket.Value = 0;
        Play.Run("frames 2");
        Assert.Equal(1.5f, lamp.GetComponentInChildren<Light>().intensity);
    }

    [Fact]
    public void Cabinet_works_while_one_of_its_first_three_plugs_is_seated_and_the_reactor_is_powered()
    {
        var cab = Bridge;
        // Working is read with no frames in between, so it follows the socket values at once.
        Assert.True(cab.Working);
        // Plug 3 stays seated, yet the cabinet stops, because only plugs 0-2 count.
        Unseat(cab, 0, 1, 2);
        Assert.False(cab.Working);
        cab.plugs[1].socket.Value = 1;
        Assert.True(cab.Working);
        // With one plug seated, burning out the reactor still stops the cabinet.
        BurnOut();
        Assert.False(cab.Working);
    }

    [Fact]
    public void An_unseated_plug_rests_below_its_socket_and_a_seated_one_sits_in_it_with_its_bulb_green()
    {
        var cab = Workshop;
        var plug = cab.plugs[2];
        Unseat(cab, 2);
        Play.Run("frames 30");
        // Unseated, the plug rests at (0.1, 0.4, 0.3) in the cabinet's space and its bulb is red.
        Near(new Vector3(0.1f, 0.4f, 0.3f), plug.transform.localPosition);
        Assert.Same(cab.matStatusRed, cab.statusBulbs[2].sharedMaterial);
        // Seated again, the plug sits at its socket's local position and its bulb turns green.
        plug.socket.Value = 2;
        Play.Run("frames 30");
        Near(cab.sockets[2].transform.localPosition, plug.transform.localPosition);
        Assert.Same(cab.matStatusGreen, cab.statusBulbs[2].sharedMaterial);
    }
}
