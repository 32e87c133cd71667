/*
 * Drives a hosted game frame by frame to check each enemy: spawning from outpost tiles, the
 * leech's state sequence, latching, drilling, chasing and backing off, the pufferfish's drift
 * home, drone steering, and the defender's sight and strike. The constructor hosts with a fixed
 * random seed, so every test starts from the same enemies. Helpers find the single instance of a
 * type, compare positions, run frames until a condition holds, move the host's body into open
 * water and spawn an entity prefab on the server.
 */
using System;
using Random = UnityEngine.Random;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class EnemyTests
{
    // Seeded: the leech's start (its delay and heading) is random.
    public EnemyTests() { Game.Start(); Random.InitState(1); Play.Run("frames 2"); Play.Click("Host"); Play.Run("frames 10"); }

    /// <summary>
    /// Single throws unless exactly one object of the type exists, so a missing or duplicate enemy
    /// fails the test here.
    /// </summary>
    static T One<T>() where T : Object => Object.FindObjectsOfType<T>().Single();
    /// <summary>
    /// Compares by distance, not per axis: with the default 0.02, offsets of 0.015 on both x and z
    /// (about 0.021 apart) fail.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.02f) => Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

    /// <summary>Runs frames until done, at most the given seconds, calling each after every frame.</summary>
    static void Until(Func<bool> done, float seconds, Action each = null)
    {
        // Checks done before each frame and allows seconds * 60 frames, so Until(done, 15) runs at
        // most 900 frames and runs none if done already holds.
        for (int i = 0; i < seconds * 60 && !done(); i++)
        {
            Play.Run("frames 1");
            each?.Invoke();
        }
        // The loop ends silently when its frame budget runs out, so this reports the game clock on
        // a timeout.
        Assert.True(done(), $"not done by {Time.time}");
    }

    /// <summary>The host's printed body, put in open water at p.</summary>
    static PControllerManager Swimmer(Vector3 p)
    {
        Until(() => PControllerManager.me != null, 15);
        var body = PControllerManager.me;
        // The proxy is disabled while it and the body are both set to p, re-enabled, and
        // OnTeleport is called before two frames run.
        body.physicsProxy.enabled = false;
        body.transform.position = body.physicsProxy.transform.position = p;
        body.physicsProxy.enabled = true;
        body.GetComponent<PController_PosSync>().OnTeleport();
        Play.Run("frames 2");
        return body;
    }

    static GameObject Spawn(int entity, Vector3 p, NetworkConnection owner = null)
    {
        // owner stays null unless given, which the drone tests use to make an ownerless copy or a
        // client-owned one.
        var go = Object.Instantiate(EntityDefinition.definitions[entity].prefab, p, Quaternion.identity);
        InstanceFinder.ServerManager.Spawn(go, owner);
        return go;
    }

    [Fact]
    public void Spawning_each_outpost_tile_spawns_its_enemy_once_and_the_delayed_pufferfish_comes_after_its_delay()
    {
        // Maps each spawner tile's local grid position to its world position, so expected spots
        // can be named by grid cell.
        var tiles = Object.FindObjectsOfType<EnemySpawner>().ToDictionary(s => s.GetComponent<RenderedSubTile>().localPos.Value, s => s.transform.position);
        var leech = One<PC_Leech_Brain>();
        Near(tiles[new Vector3Int(0, 0, -3)] + Vector3.up * 0.5f, leech.transform.position);
        Near(tiles[new Vector3Int(1, 1, 1)], One<PC_Defender_Brain>().transform.position);
        Assert.False(leech.Owner.IsValid);
        var delayed = One<DelayedEnemySpawn>().transform.position;
        Until(() => Object.FindObjectOfType<PC_Pufferfish_Brain>() != null, 6);
        // The pufferfish must appear between 5 and 5.2 seconds of game time, at the delayed
        // spawner's spot, with that spawner gone.
        Assert.InRange(Time.time, 5, 5.2f);
        Near(delayed, One<PC_Pufferfish_Brain>().transform.position);
        Assert.Null(Object.FindObjectOfType<DelayedEnemySpawn>());
        // Still exactly one leech and one defender, so no tile spawned its enemy twice.
        Assert.Single(Object.FindObjectsOfType<PC_Leech_Brain>());
        Assert.Single(Object.FindObjectsOfType<PC_Defender_Brain>());
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void An_ownerless_drone_is_destroyed_after_its_delay_and_an_owned_one_stays()
    {
        var ownerless = Spawn(4, new Vector3(0, 5, 20));
        var owned = Spawn(4, new Vector3(0, 5, 25), InstanceFinder.ClientManager.Connection);
        // The ownerless drone must outlast 110 frames and be gone by frame 130, while the owned
        // one survives; a Unity object tests false once destroyed.
        Play.Run("frames 110");
        Assert.True(ownerless);
        Play.Run("frames 20");
        Assert.False(ownerless);
        Assert.True(owned);
    }

    [Fact]
    public void Leech_circles_turns_home_stages_beside_the_sub_closes_in_latches_drills_after_15_seconds_and_lets_go_at_30()
    {
        var leech = One<PC_Leech_Brain>();
        // Adds a state only when it differs from the last, so the list holds the order of
        // transitions without repeats.
        var states = new List<int> { leech.state };
        void Track() { if (states[^1] != leech.state) states.Add(leech.state); }
        Until(() => leech.state == 4, 40, Track);
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, states);
        var wall = leech.latchedHoleable;
        Assert.Same(SubBehaviour.idToSub.Values.Single(s => s.isPlayerSub.Value), wall.sub);
        // The hole must appear 15 to 15.1 seconds after latchTime, and state 5 must follow 30 to
        // 30.1 seconds after start, taken when state 4 was reached.
        float latched = leech.GetComponent<PC_Leech_Attack>().latchTime.Value, start = Time.time;
        Until(() => Object.FindObjectOfType<HoleBehavior>() != null, 16);
        Assert.InRange(Time.time - latched, 15, 15.1f);
        var hole = One<HoleBehavior>();
        Assert.True(hole.isRound);
        // The hole must be round and linked both ways to the latched wall, which holds no other
        // hole.
        Assert.Same(wall, hole.nearestHoleable.Value);
        Assert.Same(hole, wall.holes.Single());
        Until(() => leech.state == 5, 16, Track);
        Assert.InRange(Time.time - start, 30, 30.1f);
        Assert.Single(Object.FindObjectsOfType<HoleBehavior>());
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Leech_chases_a_visible_swimmer_nearer_than_any_sub_and_backs_off_once_its_tongue_has_bitten()
    {
        var swimmer = Swimmer(new Vector3(0, 0, 40));
        var leech = One<PC_Leech_Brain>();
        // Six units beyond the swimmer and reset to state 0, the leech must switch to state 6 and
        // flag a player chase within two frames.
        leech.transform.position = new Vector3(0, 0, 46);
        leech.state = 0;
        Play.Run("frames 2");
        Assert.Equal(6, leech.state);
        Assert.True(leech.chasingPlayer.Value);
        Until(() => leech.state == 5, 5);
        // Counting from 10, exactly one hurt-box hit may land.
        Assert.Equal(10 - leech.hurtBox.damage, swimmer.health.hp.Value);
        float Gap() => Vector3.Distance(leech.transform.position, swimmer.transform.position);
        // Measured at the bite, the gap must grow by more than a unit over the next 30 frames,
        // with the chase flag cleared.
        var bitten = Gap();
        Play.Run("frames 30");
        Assert.True(Gap() > bitten + 1);
        Assert.False(leech.chasingPlayer.Value);
    }

    [Fact]
    public void Leech_hurt_while_latched_backs_off_for_5_seconds_then_turns_home()
    {
        var leech = One<PC_Leech_Brain>();
        var t = leech.transform;
        t.position = new Vector3(12, 0, 1.5f);
        leech.state = 0;
        Until(() => leech.state == 4, 6);
        leech.GetComponent<Health>().TakeHit(1);
        Play.Run("frames 1");
        Assert.Equal(5, leech.state);
        float start = Time.time, x = t.position.x;
        // It must stay in state 5 for 5 to 5.1 seconds, gaining 20 to 30 units of x, then enter
        // state 1 with its latch time reset to 0.
        Until(() => leech.state != 5, 6);
        Assert.Equal(1, leech.state);
        Assert.InRange(Time.time - start, 5, 5.1f);
        Assert.InRange(t.position.x - x, 20, 30);
        Assert.Equal(0, leech.GetComponent<PC_Leech_Attack>().latchTime.Value);
    }

    [Fact]
    public void Pufferfish_drifts_forward_and_turns_back_home_once_more_than_8_units_away()
    {
        Until(() => Object.FindObjectOfType<PC_Pufferfish_Brain>() != null, 6);
        var fish = One<PC_Pufferfish_Brain>();
        var t = fish.transform;
        Vector3 start = t.position, forward = t.forward;
        Play.Run("frames 120");
        // The first 120 frames must carry it 2 units along its starting facing, within 0.05.
        Near(start + forward * 2, t.position, 0.05f);
        Until(() => fish.state == 1, 8);
        // State 1 must come only beyond 8 units from the start on the horizontal plane, y ignored.
        Assert.True((t.position - start).WithY(0).magnitude > 8);
        Until(() => fish.state == 0, 20);
        // Its home is where it was spawned.
        var home = (start - t.position).WithY(0);
        // A dot product of 0.9 between unit vectors allows about 26 degrees off the line back to
        // the spawn point.
        Assert.True(Vector3.Dot(t.forward, home.normalized) >= 0.9f);
        Play.Run("frames 1800");
        Assert.True((t.position - start).WithY(0).magnitude < 12);
    }

    [Fact]
    public void Drone_flies_where_its_owner_steers_faster_when_running_and_spins_its_propeller()
    {
        var drone = Spawn(4, new Vector3(0, 5, 20), InstanceFinder.ClientManager.Connection).GetComponent<PControllerManager>();
        // Holding Move forward for 60 frames must carry the drone from z 20 to 22 with Velocity at
        // 2; adding Sprint for 60 more reaches z 26 with Velocity at 4.
        Play.Run("action Move 0 1", "frames 60");
        Near(new Vector3(0, 5, 22), drone.transform.position);
        Assert.Equal(2, drone.animator.GetFloat("Velocity"), 2);
        Play.Run("action Sprint", "frames 60", "release Sprint", "release Move");
        Near(new Vector3(0, 5, 26), drone.transform.position);
        Assert.Equal(4, drone.animator.GetFloat("Velocity"), 2);
        Assert.Equal(1, drone.animator.GetFloat("VelClamp01"));
        var propeller = drone.GetComponent<PC_Drone_Animation>().propeller;
        var angle = propeller.localEulerAngles.y;
        Play.Run("frames 1");
        // One frame must turn the propeller 60 degrees; DeltaAngle keeps the measure right across
        // the 360 wrap.
        Assert.Equal(60, Mathf.DeltaAngle(angle, propeller.localEulerAngles.y), 1);
        Assert.Equal(drone.headCameraPoint.transform.position, Camera.main.transform.position);
    }

    [Fact]
    public void Defender_wakes_for_the_nearest_visible_human_and_its_strike_hurts_them()
    {
        var defender = One<PC_Defender_Brain>();
        var human = Swimmer(defender.transform.position + new Vector3(0, 0, -3));
        Assert.True(defender.GetComponent<PC_Defender_Animation>().awake.Value);
        Assert.Same(human.NetworkObject, defender.targetObj.Value);
        Until(() => human.health.hp.Value < 10, 2);
        Assert.Equal(10 - defender.GetComponent<PC_Defender_Attack>().damage, human.health.hp.Value);
    }

    [Fact]
    public void A_strike_hurts_each_health_near_the_attack_spot_once_however_many_colliders_it_has()
    {
        var defender = One<PC_Defender_Brain>();
        var human = Swimmer(defender.transform.position + new Vector3(0, 0, -3));
        // Two colliders but one Health, 0.8 above the human so the strike reaches it too.
        var crate = new GameObject("Crate", typeof(NetworkObject), typeof(Health), typeof(BoxCollider), typeof(SphereCollider));
        crate.transform.position = human.transform.position + Vector3.up * 0.8f;
        crate.GetComponent<Health>().initialMaxHp = 30;
        InstanceFinder.ServerManager.Spawn(crate);
        Until(() => human.health.hp.Value < 10, 2);
        // From 30 to 20: one loss of 10 in total, despite the two colliders.
        Assert.Equal(20, crate.GetComponent<Health>().hp.Value);
    }

    [Fact]
    public void Defender_does_not_see_a_human_through_a_player_subs_hull()
    {
        // The human starts at the sub's print spot with the defender moved outside; it must stay
        // asleep, then wake once the human swims to (0, -0.5, 4).
        var human = Swimmer(PlayerSpawner.instance.printSpot.position);
        var defender = One<PC_Defender_Brain>();
        var anim = defender.GetComponent<PC_Defender_Animation>();
        defender.transform.position = new Vector3(0, -0.5f, 8);
        Play.Run("frames 2");
        Assert.False(anim.awake.Value);
        Swimmer(new Vector3(0, -0.5f, 4));
        Assert.True(anim.awake.Value);
    }
}
