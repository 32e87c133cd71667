/*
 * Checks the weapons the way a player uses them: it drives inputs through Play, then reads synced
 * values and spawned objects. The constructor hosts with fast spawning, keeps the local body and
 * the only player sub, and counts the errors already logged, so NoNewErrors fails only on errors
 * logged after setup. Give places items straight into a container from the spawn source, Hold
 * builds on it for the hotbar, Bob adds a remote player, and Dummy spawns a box with health on the
 * server. One also acts as an assertion that exactly one object of a kind exists.
 */
using System.Linq;
using FishNet;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The gunner seat and hardpoint guns, the tank gun, the knife, the ping and the worn flashlight as a player uses
/// them, then their rules. Bodies print quickly (debug_fastspawn, in a settings folder of its own).</summary>
public class WeaponTests
{
    readonly PControllerManager body;
    readonly SubBehaviour sub;
    readonly int errorsBefore;

    public WeaponTests()
    {
        Game.Start();
        SettingsManager.Set("debug_fastspawn", "true");
        // With debug_fastspawn set before the host click, 120 frames are enough for the body to
        // print.
        Play.Run("frames 2", "mouse 260 640", "frames 2", "click", "frames 120");
        body = PControllerManager.me ?? throw new Xunit.Sdk.XunitException("no body was handed over");
        // Single throws unless exactly one sub is marked as the player's.
        sub = SubBehaviour.idToSub.Values.Single(s => s.isPlayerSub.Value);
        errorsBefore = Debug.Errors.Count;
    }

    /// <summary>
    /// Compares by the distance between the two points, so the tolerance is a radius (0.02 by
    /// default), not a per-axis limit.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.02f) => Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");
    void NoNewErrors() => Assert.Empty(Debug.Errors.Skip(errorsBefore));
    static T One<T>() where T : Object => Object.FindObjectsOfType<T>().Single();

    /// <summary>
    /// A refused action fails the test through the Result assertion. Durability defaults to 0
    /// unless a charge is given.
    /// </summary>
    static void Give(ItemContainer c, int ix, int id, float durability = 0) => Assert.True(ContainerManager.instance.TryPerformAction(new ContainerManager.InvAction
    { sourceContainerId = ContainerManager.SPECIALSOURCEID_SPAWN, sourceItem = new Item { id = id, count = 1, durability = durability }, destContainerId = c.id.Value, destIndex = ix }).Result);

    /// <summary>Puts the item in the first hotbar slot and selects it.</summary>
    void Hold(int id) { Give(body.GetComponent<P_PlayerInvController>().hotbar.container, 0, id); Play.Run("key 2", "frames 2"); }

    /// <summary>A remote player joins and is printed.</summary>
    static PControllerManager Bob()
    {
        Play.Run("peer Bob", "frames 90");
        // The remote body is the only one whose owner is valid and not the local client.
        return PControllerManager.ALL_PLAYER_BODIES.Single(m => m.Owner.IsValid && !m.Owner.IsLocalClient);
    }

    /// <summary>A box that has health (10), on the server.</summary>
    static Health Dummy(Vector3 p, Vector3 size)
    {
        var go = new GameObject("Dummy", typeof(FishNet.Object.NetworkObject), typeof(Health), typeof(BoxCollider));
        (go.transform.position, go.GetComponent<BoxCollider>().size) = (p, size);
        InstanceFinder.ServerManager.Spawn(go);
        return go.GetComponent<Health>();
    }

    [Fact]
    public void Guns_the_seated_gunner_aims_the_hardpoint_guns_and_fires_ammo_with_the_subs_momentum_and_a_hit_hurts_what_is_near()
    {
        var seat = One<GunnerSeat>();
        Play.Teleport(new Vector3(-1.5f, -0.45f, -1.2f));
        Play.Face(seat.GetComponentInChildren<SeatInteractor>().transform.position + Vector3.up * 0.3f);
        // The prompt check proves the seat interactor is in view before the click, so a failed
        // approach is reported as a missing prompt.
        Assert.Contains("LMB: Use Guns", Device.ScreenText());
        Play.Run("click", "frames 30");
        var (top, bottom) = (seat.guns[0], seat.guns[1]);
        Assert.Equal(top.camControlPoint.transform.position, Camera.main.transform.position);
        Assert.True(Play.Find("Top Gun").Value.y > Play.Find("Bottom Gun").Value.y);
        // Looking right and up over 10 frames must turn the top gun between 2 and 40 degrees and
        // tilt the camera above the horizon.
        Play.Run("action Look 10 4", "frames 10", "release Look", "frames 2");
        Assert.InRange(top.transform.eulerAngles.y, 2, 40);
        Assert.InRange(Vector3.Angle(Vector3.up, Camera.main.transform.forward), 60, 89);
        var ahead = Camera.main.transform.position + Camera.main.transform.forward * 8;
        // The entity is spawned 8 units ahead along the gun camera's view and one unit lower, so
        // the shot reaches it.
        var defender = Object.Instantiate(EntityDefinition.definitions[2].prefab, ahead - Vector3.up, Quaternion.identity);
        InstanceFinder.ServerManager.Spawn(defender);
        Play.Run("frames 5");
        // The sub is given speed 2 along z before firing, and the bullet must carry that as
        // momentum with a z component above 1.
        sub.physics.rb.linearVelocity = new Vector3(0, 0, 2);
        Play.Run("click", "frames 1");
        var bullet = Object.FindObjectsOfType<BulletBehavior>().Single();
        Near(sub.velSync.Value.transform.position, bullet.momentum, 0.1f);
        Assert.True(bullet.momentum.z > 1);
        // One shot takes 0.01 from the ammo's durability: 1 becomes 0.99.
        Assert.Equal(0.99f, seat.ammoContainer[0].durability, 3);
        Play.Run("frames 30");
        Assert.Equal(49, defender.GetComponent<Health>().hp.Value);
        Assert.False(bullet.content.activeSelf);
        // Key 2 switches the view to the bottom gun. Tab stands up, and after 70 frames the gun
        // labels are gone.
        Play.Run("key 2", "frames 2");
        Assert.Equal(bottom.camControlPoint.transform.position, Camera.main.transform.position);
        Play.Run("key Tab", "frames 70");
        Assert.Null(Play.Find("Top Gun"));
        NoNewErrors();
    }

    [Fact]
    public void Guns_a_shot_with_a_peer_in_the_session_is_one_bullet_here_as_the_peers_shot_goes_to_the_peer_alone()
    {
        var seat = One<GunnerSeat>();
        Play.Run("peer Bob", "frames 2");
        Play.Teleport(new Vector3(-1.5f, -0.45f, -1.2f));
        Play.Face(seat.GetComponentInChildren<SeatInteractor>().transform.position + Vector3.up * 0.3f);
        // The first click takes the seat and the second fires. With a peer present, that shot
        // still makes exactly one local bullet, and it has a hit handler.
        Play.Run("click", "frames 30", "click", "frames 1");
        Assert.NotNull(Object.FindObjectsOfType<BulletBehavior>().Single().onHit);
        NoNewErrors();
    }

    [Fact]
    public void Guns_of_a_sub_whose_ammo_container_is_on_another_channel_only_click()
    {
        // The game starts again here, so the ammo tile can be changed before the 120-frame wait.
        Game.Start();
        SettingsManager.Set("debug_fastspawn", "true");
        Play.Run("frames 2", "mouse 260 640", "frames 2", "click");
        // The ammo container is laid on channel 1, as a piece's data is put on its tile, before the seat looks for it.
        var ammo = Object.FindObjectsOfType<RenderedSubTile>().Single(t => t.typeId.Value == Weapons.AmmoContainer);
        ammo.overrideDatas.Add(JsonUtility.ToJson(new HardpointChannelData { channel = 1 }));
        ammo.overrideDataTypes.Add(typeof(HardpointChannelData).FullName);
        Play.Run("frames 120");
        var seat = One<GunnerSeat>();
        Play.Teleport(new Vector3(-1.5f, -0.45f, -1.2f));
        Play.Face(seat.GetComponentInChildren<SeatInteractor>().transform.position + Vector3.up * 0.3f);
        Play.Run("click", "frames 30");
        Assert.Equal(seat.guns[0].camControlPoint.transform.position, Camera.main.transform.position);
        // With its ammo on channel 1, the seat finds no ammo container, so firing plays only the
        // trigger sound and makes no bullet.
        Assert.Null(seat.ammoContainer);
        Play.Run("click", "frames 1");
        Assert.Empty(Object.FindObjectsOfType<BulletBehavior>());
        Assert.True(seat.triggerAudio.isPlaying);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Gunner_seat_aims_fast_while_its_cabinet_powers_it_slowly_with_the_plugs_pulled_and_its_bottom_gun_hits_below_the_sub()
    {
        var seat = One<GunnerSeat>();
        // The route goes through the door so the seat is reached from the inside.
        Play.Walk(0.8f, -0.5f);
        Play.Face(One<DoorInteractable>().transform.position + Vector3.up * 0.8f);
        Play.Run("click", "frames 60");
        Play.Walk(-0.9f, -0.5f);
        Play.Face(seat.GetComponentInChildren<SeatInteractor>().transform.position + Vector3.up * 0.3f);
        Play.Run("click", "frames 30");
        // Measures the signed yaw change from one frame of Look at 200. DeltaAngle keeps a wrap
        // such as 355 to 5 as +10.
        float Turn()
        {
            var yaw = seat.guns[0].transform.eulerAngles.y;
            Play.Run("action Look 200 0", "frames 1", "release Look", "frames 2");
            return Mathf.DeltaAngle(yaw, seat.guns[0].transform.eulerAngles.y);
        }
        Assert.Equal(10, Turn(), 1);
        // A socket of -1 on every plug cuts the cabinet, and the same look then turns the gun
        // about 1.5 degrees instead of 10.
        foreach (var plug in seat.poweredTileBehavior.cab.plugs) plug.socket.Value = -1;
        Play.Run("frames 2");
        Assert.Equal(1.5f, Turn(), 1);

        // Holding Look down for 30 frames on the bottom gun tips its aim below -0.5 on y.
        Play.Run("key 2", "frames 2", "action Look 0 -40", "frames 30", "release Look", "frames 2");
        var eye = seat.guns[1].camControlPoint.transform;
        Assert.Equal(eye.position, Camera.main.transform.position);
        Assert.True(eye.forward.y < -0.5f, $"aims {eye.forward}");
        // A box 5 units along that aim must lie more than 2 below the sub's origin. The shot fired
        // 2 frames later takes it from 10 to 9 within 40 frames.
        var below = Dummy(eye.position + eye.forward * 5, Vector3.one);
        Assert.True(below.transform.position.y < sub.transform.position.y - 2);
        Play.Run("frames 2", "click", "frames 40");
        Assert.Equal(9, below.hp.Value);
        NoNewErrors();
    }

    [Fact]
    public void Target_a_shootable_target_spins_when_shot_off_centre_and_comes_to_rest()
    {
        var target = One<ShootableTarget>();
        // Standing 0.4 right of the centre and aiming 0.4 right makes the hit land off-centre. One
        // frame after the shot, the target has turned between -20 and -5 degrees.
        Play.Teleport(target.transform.position + new Vector3(0.4f, 0, -5));
        Hold(5);
        Play.Face(target.transform.position + Vector3.right * 0.4f);
        Play.Run("mouse 960 540", "action ADS", "frames 3", "click", "frames 1");
        Assert.InRange(Mathf.DeltaAngle(0, target.transform.eulerAngles.y), -20, -5);
        // After 300 frames the target must be at rest: its yaw stays the same over 30 more frames,
        // and its proxy shows the same yaw.
        Play.Run("frames 300");
        var rest = target.transform.eulerAngles.y;
        Play.Run("frames 30");
        Assert.Equal(rest, target.transform.eulerAngles.y);
        Assert.Equal(rest, target.proxy.Value.transform.eulerAngles.y);
        NoNewErrors();
    }

    [Fact]
    public void Mounted_gun_the_owners_shot_raycasts_and_spawns_its_effects_and_every_client_plays_the_shot_when_the_count_rises()
    {
        // Bob joins first, so a remote set of tank guns exists to check the sync.
        var bob = Bob().GetComponent<PController_TankGuns>();
        var guns = body.GetComponent<PController_TankGuns>();
        Play.Teleport(new Vector3(1, -0.45f, 1));
        Hold(5);
        var wall = new Vector3(1, 0.1f, 1.95f);
        Play.Face(wall);
        // The shot's explosion lands within 0.1 of the wall point aimed at, the flash within 0.4
        // of the right hand, and one shot clip plays.
        Play.Run("mouse 960 540", "action ADS", "frames 3", "click", "frames 2");
        Assert.Same(guns, body.activeLookInputController);
        Assert.Equal(1, guns.shotCount.Value);
        Near(wall, One<BulletExplosionBehavior>().transform.position, 0.1f);
        Assert.True((One<GunFlashBehavior>().transform.position - body.handSync.lastRenderedRHWP).magnitude < 0.4f);
        Assert.True(guns.GetComponents<AudioSource>().Single(a => guns.shotClips.Contains(a.clip)).isPlaying);
        // A click 2 frames later adds no shot. After 30 more frames a click counts again.
        Play.Run("click", "frames 2");
        Assert.Equal(1, guns.shotCount.Value);
        Play.Run("frames 30", "click", "frames 2");
        Assert.Equal(2, guns.shotCount.Value);
        Assert.DoesNotContain(bob.GetComponents<AudioSource>(), a => a.isPlaying && bob.shotClips.Contains(a.clip));
        // Bob's shot sound plays only once his count rises, which is done here directly on the
        // synced value.
        bob.shotCount.Value++;
        Play.Run("frames 1");
        Assert.Contains(bob.GetComponents<AudioSource>(), a => a.isPlaying && bob.shotClips.Contains(a.clip));
        NoNewErrors();
    }

    [Fact]
    public void Melee_mouse_moves_push_the_aim_dot_the_arrow_points_away_and_the_strike_eases_along_that_direction()
    {
        var melee = body.GetComponent<PController_Melee>();
        var aim = MeleeAimUI.instance;
        Hold(6);
        Play.Run("mouse 960 540", "frames 2", "action Select", "frames 2");
        Assert.True(melee.IsAiming);
        Assert.Equal(1, aim.GetComponent<CanvasGroup>().alpha);
        Play.Run("mouse 990 570", "frames 2");
        // Moving the mouse by (30, 30) from the screen centre puts the dot at (60, 60). The arrow
        // head sits on the opposite side at radius 100: 100/√2 = 70.71 on each axis, turned to 225
        // degrees.
        Assert.Equal(new Vector2(60, 60), aim.aimDot.rectTransform.anchoredPosition);
        Near(new Vector3(-70.71f, -70.71f), aim.arrowHead.rectTransform.anchoredPosition);
        Assert.Equal(225, aim.arrowHead.rectTransform.eulerAngles.z, 1);
        Play.Run("release Select");
        // The first frame after release reads 0.001 and starts the clock. After that, progress
        // follows an ease-in-out over 0.3 s, so t = 0.25 gives 2·0.0625 = 0.125 and t = 0.75 gives
        // 1 − 0.25/2 = 0.875. At t ≥ 1 it is back to 0 and the loop stops.
        float? t0 = null;
        for (int i = 0; i < 30; i++)
        {
            Play.Run("frames 1");
            var p = melee.networkSwingProgress.Value;
            if (t0 == null) { Assert.Equal(0.001f, p); t0 = Time.time; continue; }
            float t = Mathf.Clamp01((Time.time - t0.Value) / 0.3f), eased = t < 0.5f ? 2 * t * t : 1 - Mathf.Pow(-2 * t + 2, 2) / 2;
            if (t >= 1) { Assert.Equal(0, p); break; }
            Assert.Equal(Mathf.Max(0.001f, eased), p, 4);
            // The swing angle stays 45 degrees in radians, the direction of the (60, 60) dot.
            Assert.Equal(45 * Mathf.Deg2Rad, melee.networkSwingAngle.Value, 4);
        }
        Assert.False(melee.IsSwinging);
        Assert.Equal(0, aim.GetComponent<CanvasGroup>().alpha);
        NoNewErrors();
    }

    [Fact]
    public void Melee_another_players_stab_is_shown_as_a_thrust_along_their_own_view()
    {
        var bob = Bob();
        var melee = bob.GetComponent<PController_Melee>();
        // The local view is turned far, so it differs from Bob's. The shown thrust must then
        // follow Bob's head, not the local camera.
        Play.Run("action Look 1800 0", "frames 1", "release Look", "frames 2");
        (melee.networkStabbing.Value, melee.networkSwingProgress.Value) = (true, 0.5f);
        Play.Run("frames 1");
        var (held, head) = (bob.GetComponent<PController_HeldItemRenderer>(), bob.headCameraPoint.transform);
        // For the stab, the held item's forward is Bob's head right and its up is his head
        // forward, both in sub-local terms.
        Near(bob.SubLocalDir(head.right), held.overrideFwd);
        Near(bob.SubLocalDir(head.forward), held.overrideUp);
    }

    [Fact]
    public void Ping_the_owner_lasers_what_it_looks_at_every_peer_draws_the_beam_and_another_players_dot_dazzles()
    {
        var bob = Bob().GetComponent<PController_Ping>();
        var ping = body.GetComponent<PController_Ping>();
        Play.Teleport(new Vector3(1, -0.45f, 1));
        var wall = new Vector3(1, 0.1f, 1.95f);
        Play.Face(wall);
        Play.Run("action Ping", "frames 3");
        Assert.True(ping.isPinging.Value);
        // After 3 frames of Ping, the dot sits within 0.05 of the wall, and the beam's z scale
        // equals the distance from the pointer to the wall.
        Near(wall, ping.laserDot.transform.position, 0.05f);
        Assert.True(ping.laserBody.GetComponent<Renderer>().enabled);
        Assert.Equal((wall - ping.laserPointer.transform.position).magnitude, ping.laserBody.transform.localScale.z, 1);
        Play.Run("release Ping", "frames 2");
        Assert.False(ping.isPinging.Value || ping.laserPointer.activeSelf);

        // Bob's proxy is placed at the local player's eyes, so his dot lands there. That shows the
        // dot's renderer (the pointer's first child) and turns on the half-red blinder, and ending
        // his ping hides both.
        bob.proxy.Value.Set(sub, ping.eyeArea.position);
        bob.isPinging.Value = true;
        Play.Run("frames 3");
        Assert.True(bob.laserPointer.activeSelf && bob.laserBody.GetComponent<Renderer>().enabled);
        Near(ping.eyeArea.position, bob.laserDot.transform.position);
        Assert.True(bob.laserPointer.transform.GetChild(0).GetComponent<Renderer>().enabled);
        var blinder = LaserBlinder.instance.img;
        Assert.True(blinder.enabled);
        Assert.Equal(new Color(1, 0, 0, 0.5f), blinder.color);
        bob.isPinging.Value = false;
        Play.Run("frames 3");
        Assert.False(blinder.enabled || bob.laserPointer.activeSelf);
        NoNewErrors();
    }

    [Fact]
    public void Lights_toggling_the_head_worn_flashlight_is_synced_and_the_worn_light_and_the_held_light_icon_follow()
    {
        var inv = body.GetComponent<P_PlayerInvController>();
        var toggle = body.GetComponent<PController_ToggleLight>();
        var icon = One<HeldLightUI>().lightImg;
        Play.Run("frames 2");
        // The held light icon stays hidden until a light is worn.
        Assert.False(icon.enabled);
        // Equipment slot 1 gets item 17, whose own container then gets item 11 with a full charge
        // of 1.
        Give(inv.equipment.container, 1, 17);
        var flashlight = inv.equipment[1];
        Give(flashlight.container, 0, 11, 1);
        Play.Run("frames 3");
        var worn = One<WornFlashlightBehavior>();
        Assert.True(icon.enabled);
        Assert.Equal("Light Off", icon.texture.name);
        Play.Run("action ToggleLight", "frames 2", "release ToggleLight", "frames 2");
        Assert.True(toggle._lightsLit.Value);
        Assert.True(worn.flashlightLight.enabled && worn.clickSource.isPlaying);
        Assert.Equal("Lens Lit", worn.flashlightRenderer.sharedMaterials[1].name);
        Assert.Equal("Light On", icon.texture.name);
        // A lit light spends its charge. At 0 charge the light goes out before any toggle.
        Assert.True(flashlight.container[0].durability < 1);
        flashlight.container[0].durability = 0;
        Play.Run("frames 2");
        Assert.False(worn.flashlightLight.enabled);
        Play.Run("action ToggleLight", "frames 2", "release ToggleLight", "frames 2");
        Assert.False(toggle._lightsLit.Value);
        Assert.Equal("Light Off", icon.texture.name);
        NoNewErrors();
    }

    [Fact]
    public void Lights_a_lit_worn_flashlight_drains_a_full_battery_in_30_minutes_also_once_disabled_and_enabled_again()
    {
        var inv = body.GetComponent<P_PlayerInvController>();
        Give(inv.equipment.container, 1, 17);
        var flashlight = inv.equipment[1];
        Give(flashlight.container, 0, 11, 1);
        Play.Run("frames 3", "action ToggleLight", "frames 2", "release ToggleLight", "frames 2");
        var worn = One<WornFlashlightBehavior>();
        worn.enabled = false;
        worn.enabled = true;
        var charge = flashlight.container[0].durability;
        Play.Run("frames 60");
        Assert.Equal(charge - 1f / 1800, flashlight.container[0].durability, 5);
        NoNewErrors();
    }

    [Fact]
    public void Bullet_passes_triggers_without_health_hits_once_hurting_health_within_half_a_unit_and_an_empty_container_only_clicks()
    {
        var seat = One<GunnerSeat>();
        var gun = seat.guns[0];
        var eye = gun.camControlPoint.transform;
        var p = eye.position + eye.forward * 6;
        var ghost = new GameObject("Ghost", typeof(BoxCollider));
        (ghost.transform.position, ghost.GetComponent<BoxCollider>().isTrigger) = (eye.position + eye.forward * 3, true);
        var hit = Dummy(p, new Vector3(0.4f, 1, 1));
        var near = Dummy(p + eye.right * 0.35f, new Vector3(0.1f, 1, 1.6f));
        var far = Dummy(p + eye.right * 0.9f, new Vector3(0.1f, 1, 1.6f));
        Play.Run("frames 2");
        gun.ShootClicked();
        Play.Run("frames 40");
        Assert.Equal((9, 9, 10), (hit.hp.Value, near.hp.Value, far.hp.Value));
        // 200 more frames bring no second hit, and the bullet is gone.
        Play.Run("frames 200");
        Assert.Equal(9, hit.hp.Value);
        Assert.Empty(Object.FindObjectsOfType<BulletBehavior>());

        // With the ammo at 0 durability, a shot only plays the trigger sound. This is checked at
        // once, with no frame passing.
        seat.ammoContainer[0].durability = 0;
        gun.ShootClicked();
        Assert.Empty(Object.FindObjectsOfType<BulletBehavior>());
        Assert.True(seat.triggerAudio.isPlaying);
    }

    [Fact]
    public void Explosion_holes_the_nearest_hull_in_reach_once_and_not_again_beside_an_existing_hole_nor_in_open_water()
    {
        var prefab = Assets.Find<GameObject>("Bullet Explosion");
        // Spawns the explosion on the server and lets 2 frames pass so its effect lands before the
        // next check.
        void Explode(Vector3 at)
        {
            InstanceFinder.ServerManager.Spawn(Object.Instantiate(prefab, at, Quaternion.identity));
            Play.Run("frames 2");
        }
        Explode(new Vector3(0.5f, 0, 1.9f));
        var hole = One<HoleBehavior>();
        Assert.Contains(sub.tiler.allTiles.Select(t => t.GetComponent<Holeable>()).Where(h => h != null), h => h.holes.Contains(hole));
        // The second blast, 0.05 from the first, lands beside an existing hole, and the third, at
        // z 8, is in open water. Neither adds a hole. All explosion objects are gone within 130
        // frames.
        Explode(new Vector3(0.55f, 0, 1.9f));
        Explode(new Vector3(0, 0, 8));
        Assert.Single(Object.FindObjectsOfType<HoleBehavior>());
        Play.Run("frames 130");
        Assert.Empty(Object.FindObjectsOfType<BulletExplosionBehavior>());
    }

    [Fact]
    public void Melee_aim_clamps_the_dot_to_the_circle_and_the_overlays_meshes_are_a_ring_a_disc_a_line_quad_and_a_triangle()
    {
        var aim = MeleeAimUI.instance;
        aim.Show();
        // The dot is held on the circle of radius 100. The asserted values fit a doubled input:
        // (60, 0) would reach 120 and is clamped to 100. Adding (-50, 50) then gives (0, 100),
        // which is 90 degrees.
        aim.UpdateAimPosition(new Vector2(60, 0));
        Assert.Equal(new Vector2(100, 0), aim.aimDot.rectTransform.anchoredPosition);
        Assert.Equal(0, aim.GetCurrentAngle());
        aim.UpdateAimPosition(new Vector2(-50, 50));
        Assert.Equal(90, aim.GetCurrentAngle(), 3);
        Play.Run("frames 1");
        var line = aim.arrowLine.mesh;
        // The line is one quad, 3 wide, running across the whole circle from 100 to -100 along the
        // dot's direction.
        Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, line.indices);
        Near(new Vector3(-1.5f, 100), line.vertices[0].position);
        Near(new Vector3(1.5f, -100), line.vertices[2].position);
        Assert.Equal(new[] { new Vector3(7.5f, 0), new Vector3(-7.5f, 5), new Vector3(-7.5f, -5) }, aim.arrowHead.mesh.vertices.Select(v => v.position));
        var ring = aim.circleBounds.mesh;
        // The ring is 64 quads of 4 vertices and 6 indices each (256 and 384), between radii 100
        // and 98. The dot is a fan of 64 triangles (192 indices) of radius 8 around a centre
        // vertex, whose last rim vertex repeats the first.
        Assert.Equal((256, 384), (ring.currentVertCount, ring.currentIndexCount));
        Near(new Vector3(100, 0), ring.vertices[0].position);
        Near(new Vector3(98, 0), ring.vertices[3].position);
        var dot = aim.aimDot.mesh;
        Assert.Equal((66, 192), (dot.currentVertCount, dot.currentIndexCount));
        Near(new Vector3(8, 0), dot.vertices[1].position);
        Near(dot.vertices[1].position, dot.vertices[65].position, 0.001f);
        aim.ResetDot();
        Assert.Equal(0, aim.GetCurrentAngle());
        Play.Run("frames 1");
        // After the dot is reset, the next frame builds an empty line.
        Assert.Empty(aim.arrowLine.mesh.vertices);
    }
}
