/*
 * Hosts a game and drives it by frame counts to check a body's vitals: drowning, hit and hurt
 * boxes, death and the death camera. The constructor hosts, waits for the host's body and keeps it
 * and the oxygen UI for every test. Put moves that body together with its physics proxy, and Touch
 * drops a trigger at its middle. Each test then runs a set number of frames and reads the synced
 * health, the oxygen state and the UI, so the frame counts carry the timings being checked.
 */
using FishNet;
using FishNet.Object;
using Host;
using UnityEngine;
using Xunit;

public class VitalsTests
{
    /// <summary>
    /// The host's own body. Every helper and test acts on this one body.
    /// </summary>
    readonly PControllerManager body;
    readonly OxygenUI o2;
    /// <summary>Open water, out of the enemies' reach.</summary>
    static readonly Vector3 Sea = new(-60, -2, -40);

    /// <summary>Hosts and waits out the print of the host's body.</summary>
    public VitalsTests()
    {
        Game.Start();
        Play.Run("frames 2");
        Play.Click("Host");
        Play.Run("frames 700");
        // A body not yet handed over after the 700-frame wait fails here with a plain message, not
        // with a null reference later.
        body = PControllerManager.me ?? throw new Xunit.Sdk.XunitException("no body was handed over");
        o2 = Object.FindObjectOfType<OxygenUI>();
    }

    void Put(Vector3 p)
    {
        // The body and its physics proxy get the same point, then the position sync's OnTeleport
        // is called for the jump.
        body.transform.position = body.physicsProxy.transform.position = p;
        body.GetComponent<PController_PosSync>().OnTeleport();
    }

    /// <summary>A trigger of the given kind at the body's middle.</summary>
    T Touch<T>(Transform parent = null) where T : Component
    {
        var go = new GameObject("Touch");
        // The parent is set before the position is, so the world position 0.35 above the body's
        // origin holds under any parent. A null parent leaves the trigger at the scene root.
        go.transform.SetParent(parent);
        go.AddComponent<SphereCollider>().isTrigger = true;
        go.transform.position = body.transform.position + Vector3.up * 0.35f;
        return go.AddComponent<T>();
    }

    Health Hp => body.health;
    CameraPoint DeathCam => body.GetComponent<PController_HealthMgr>().deathCamera;

    [Fact]
    public void Air_a_head_in_the_sub_breathes_and_one_in_the_sea_runs_out_of_air_then_loses_10_health_a_tick()
    {
        var oxygen = body.GetComponent<PController_Oxygen>();
        Play.Run("frames 60");
        Assert.False(oxygen.isDrowning.Value);
        Assert.False(o2.lungsfg.enabled);
        Put(Sea);
        Play.Run("frames 300");
        Assert.True(oxygen.isDrowning.Value);
        Assert.True(o2.lungsfg.enabled);
        Assert.Equal(0.5f, o2.lungsfg.fillAmount, 1);
        Play.Run("frames 330");
        Assert.True(o2.outofoxygen.enabled);
        Assert.Equal(10, Hp.hp.Value);
        Play.Run("frames 100");
        Assert.Equal(0, Hp.hp.Value);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Health_a_hit_box_lowers_health_and_at_zero_the_body_dies_the_death_camera_takes_over_and_the_bar_goes_red()
    {
        var ui = Object.FindObjectOfType<HealthUI>();
        var hit = Touch<HitBox>();
        Play.Run("frames 10");
        Assert.Equal(9, Hp.hp.Value);
        Assert.Equal(Color.Lerp(ui.colorDead, ui.colorMax, 0.9f), ui.img.color);
        Object.Destroy(hit.gameObject);
        Touch<GrinderBehavior>();
        Play.Run("frames 30");
        Assert.Equal(0, Hp.hp.Value);
        Assert.True(body.animator.GetComponent<AnimationEffects>().animEffects[0].effects[0].triggered);
        Assert.Same(DeathCam, CameraMgr.instance.lastActivePoint);
        Assert.Equal(ui.colorDead, ui.img.color);
        Assert.True(ui.img.enabled);
    }

    [Fact]
    public void Drowning_starts_hurting_12_seconds_in_then_every_2_seconds_and_a_breath_of_air_refills_the_lungs()
    {
        Hp.maxHp.Value = 30;
        Hp.SetHP(30);
        var inSub = body.transform.position;
        Put(Sea);
        Play.Run("frames 715");
        Assert.Equal(30, Hp.hp.Value);
        Play.Run("frames 10");
        Assert.Equal(20, Hp.hp.Value);
        Play.Run("frames 115");
        Assert.Equal(20, Hp.hp.Value);
        Play.Run("frames 10");
        Assert.Equal(10, Hp.hp.Value);
        // Five frames back in the sub clear the drowning start time and hide the lungs. A second
        // dive must then wait the full 12 seconds again, so health is still 10 after 715 frames.
        Put(inSub);
        Play.Run("frames 5");
        Assert.Equal(0, body.GetComponent<PController_Oxygen>().drowningStartTime);
        Assert.False(o2.lungsfg.enabled);
        Put(Sea);
        Play.Run("frames 715");
        Assert.Equal(10, Hp.hp.Value);
    }

    [Fact]
    public void A_dead_body_does_not_drown()
    {
        // With health already 0, time in the sea neither sets the drowning flag nor shows the
        // lungs.
        Hp.SetHP(0);
        Put(Sea);
        Play.Run("frames 60");
        Assert.False(body.GetComponent<PController_Oxygen>().isDrowning.Value);
        Assert.False(o2.lungsfg.enabled);
    }

    [Fact]
    public void Each_hit_box_hurts_a_body_at_most_once_a_second()
    {
        Touch<HitBox>();
        Touch<HitBox>();
        Play.Run("frames 50");
        Assert.Equal(8, Hp.hp.Value);
        Play.Run("frames 20");
        Assert.Equal(6, Hp.hp.Value);
    }

    /// <summary>Another body with a hurt box touching the host's body.</summary>
    HurtBox Biter()
    {
        // The biter gets its own network object, body manager and health, so the hurt box belongs
        // to a body other than the host's. It is spawned only after the hurt box is attached.
        var go = new GameObject("Biter", typeof(NetworkObject), typeof(PControllerManager), typeof(Health));
        var hurt = Touch<HurtBox>(go.transform);
        hurt.damage = 3;
        InstanceFinder.ServerManager.Spawn(go);
        return hurt;
    }

    [Fact]
    public void A_hurt_box_bites_another_body_every_3_seconds_but_never_its_own_and_not_once_its_body_is_dead()
    {
        var hurt = Biter();
        Play.Run("frames 170");
        Assert.Equal(7, Hp.hp.Value);
        Play.Run("frames 20");
        Assert.Equal(4, Hp.hp.Value);
        var own = hurt.GetComponentInParent<Health>();
        Assert.Equal(10, own.hp.Value);
        own.SetHP(0);
        Play.Run("frames 200");
        Assert.Equal(4, Hp.hp.Value);
    }

    [Fact]
    public void The_death_camera_turns_with_look_stops_before_a_wall_sees_through_terrain_and_gives_back_the_head_on_healing()
    {
        Put(Sea);
        Hp.SetHP(0);
        Play.Run("frames 2");
        var back = -DeathCam.transform.forward;
        Assert.Equal(0, Vector3.Distance(body.transform.position + back * 3, DeathCam.transform.position), 3);
        var wall = new GameObject("Wall", typeof(BoxCollider));
        wall.transform.position = body.transform.position + back * 2;
        Play.Run("frames 2");
        Assert.Equal(1.5f, Vector3.Distance(body.transform.position, DeathCam.transform.position), 2);
        wall.AddComponent<PController_TerrainExclHandler>();
        Play.Run("frames 2");
        Assert.Equal(3, Vector3.Distance(body.transform.position, DeathCam.transform.position), 2);
        var yaw = DeathCam.transform.eulerAngles.y;
        Play.Run("action Look 100 0", "frames 1", "release Look");
        // One frame of Look at 100 turns the camera's yaw by 100 times the look sensitivity.
        Assert.Equal(yaw + 100 * EscapeMenuSettingsPage.sense, DeathCam.transform.eulerAngles.y, 2);
        // Healing turns the death camera off and makes the head camera point active again.
        Hp.SetHP(10);
        Play.Run("frames 2");
        Assert.False(DeathCam.gameObject.activeSelf);
        Assert.Same(body.headCameraPoint, CameraMgr.instance.lastActivePoint);
    }
}
