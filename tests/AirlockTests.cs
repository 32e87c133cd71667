using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using Obj = UnityEngine.Object;

/// <summary>The way out as a player takes it: the dive suit and its tank from the crates, the airlock behind the right
/// room's wide door, its garage door to the sea, and what lives outside (the defender, a leech, the rocks the drill
/// mines).</summary>
public class AirlockTests
{
    readonly PControllerManager me;
    readonly SubBehaviour sub;
    readonly WideDoorInteractable wide;
    readonly WideDoorGarageInteractable garage;

    /// <summary>Hosts and waits out the print of the host's body.</summary>
    public AirlockTests()
    {
        Game.Start();
        UnityEngine.Random.InitState(1); // the leech's wandering
        Play.Run("frames 2");
        Play.Click("Host");
        Play.Run("frames 700");
        me = PControllerManager.me ?? throw new Xunit.Sdk.XunitException("no body was handed over");
        sub = me.sub;
        (wide, garage) = (One<WideDoorInteractable>(), One<WideDoorGarageInteractable>());
    }

    static T One<T>(Func<T, bool> which = null) where T : Obj => Obj.FindObjectsOfType<T>().First(which ?? (_ => true));
    int Water(int x, int z) => sub.waterGrid.segments[sub.waterGrid.tileToSegmentId[new Vector3Int(x, 0, z)]].water;
    Item Tank => P_PlayerInvController.me.equipment[0]?.container?[0];
    bool Drowning => me.GetComponent<PController_Oxygen>().isDrowning.Value;

    void Use(Component thing)
    {
        Play.Face(thing.transform.position + Vector3.up * 0.7f);
        Play.Run("click", "frames 2");
    }

    /// <summary>Takes the dive suit from its crate and wears it (ADS), then takes the tank and drags it into the suit's
    /// slot over the hotbar.</summary>
    void SuitUp()
    {
        Play.Face(One<CrateBehavior>(c => c.containerSpawner[0]?.id == 7).transform.position + Vector3.up * 0.3f);
        Play.Run("click", "frames 2", "key 2", "frames 2", "action ADS", "frames 2", "release ADS", "frames 2");
        Play.Walk(0.5f, 0.9f);
        Play.Face(One<CrateBehavior>(c => c.containerSpawner[0]?.id == 9).transform.position + Vector3.up * 0.3f);
        Play.Run("click", "frames 2");
        Vector2 Slot(int ix)
        {
            var slot = One<InvSlotUI>(s => s.hotbarIx == ix);
            return Device.ScreenRect((RectTransform)slot.transform, slot.GetComponentInParent<Canvas>(), Camera.main).Value.center;
        }
        var tank = Slot(1);
        Play.Run("action AltCursor", "frames 2", $"mouse {tank.x} {tank.y}", "frames 10", "action Select", "frames 2");
        var suitSlot = Slot(1900); // the worn suit's own slot, shown over it once the pointer is on the hotbar
        Play.Run($"mouse {suitSlot.x} {suitSlot.y}", "frames 2", "release Select", "frames 3", "release AltCursor", "frames 2");
    }

    /// <summary>Walks through the wide door into the airlock, shuts it behind and opens the garage door to the sea.</summary>
    void IntoTheAirlock()
    {
        Play.Walk(1.5f, 1.1f);
        Use(wide);
        Play.Run("frames 240");
        Play.Walk(1.5f, 2.5f);
        Use(wide);
        Play.Run("frames 240");
        Use(garage);
        Play.Run("frames 120");
    }

    /// <summary>A Hand Drill (printed at the console for scrap in play) handed into the second hotbar slot.</summary>
    static void HandDrill() => Assert.True(ContainerManager.instance.TryPerformAction(new ContainerManager.InvAction { sourceContainerId = ContainerManager.SPECIALSOURCEID_SPAWN,
        sourceItem = new Item { id = 2, count = 1 }, destContainerId = P_PlayerInvController.me.hotbar.containerId.Value, destIndex = 1 }).Result);

    /// <summary>Rises and swims straight out through the open garage door.</summary>
    void SwimOut()
    {
        Play.Run("action Rise 0 1", "action Move 0 1", "frames 300", "release Move", "release Rise", "frames 2");
        Assert.Null(me.sub);
    }

    /// <summary>Swims (Move held, faster with Sprint) towards a point in the world until it is within reach.</summary>
    void SwimTo(Vector3 p, float reach)
    {
        for (int i = 0; i < 100 && Vector3.Distance(me.headTransform.position, p) > reach; i++)
        {
            Play.Face(p);
            Play.Run("action Sprint", "action Move 0 1", "frames 20", "release Move", "release Sprint", "frames 1");
        }
        Assert.True(Vector3.Distance(me.headTransform.position, p) <= reach, $"stuck at {me.headTransform.position}");
    }

    [Fact]
    public void Airlock_floods_alone_behind_the_shut_wide_door_a_diver_swims_out_on_the_suits_tank_and_back_and_the_shut_garage_door_keeps_the_sea_out()
    {
        SuitUp();
        Assert.Equal(1, Tank.durability);
        IntoTheAirlock();
        Assert.False(wide.IsOpen);
        Assert.True(garage.isOpen.Value);
        Assert.Equal(16, Water(4, 4));
        Assert.Equal(0, Water(4, 3) + Water(1, 1));
        var seat = sub.GetComponentInChildren<DriversSeat>();
        Assert.True(seat.barFg.rect.height > 0, "the driver's water display shows the airlock's water");

        SwimOut();
        Play.Run("frames 60");
        Assert.False(Drowning);
        var o2 = Obj.FindObjectOfType<OxygenUI>();
        float charge = Tank.durability, shown = o2.tankfg.fillAmount;
        Play.Run("frames 300");
        Assert.InRange(charge - Tank.durability, 4.5f / 60, 5.5f / 60);
        Assert.True(o2.tankfg.enabled && o2.tankfg.fillAmount < shown);

        Play.Run("action Move 0 -1", "frames 300", "release Move", "frames 2");
        Assert.Same(sub, me.sub);
        Use(garage);
        Play.Run("frames 60");
        Assert.False(garage.isOpen.Value);
        sub.waterGrid.segments[sub.waterGrid.tileToSegmentId[new Vector3Int(4, 0, 4)]].water = 0;
        Play.Run("frames 120");
        Assert.Equal(0, Water(4, 4));
        Assert.Empty(Debug.Errors);
        Assert.Empty(Debug.Warnings);
    }

    [Fact]
    public void Airlock_without_a_suit_the_swimmer_starts_drowning_and_12_seconds_later_loses_10_health()
    {
        IntoTheAirlock();
        Assert.True(Drowning);
        SwimOut();
        var since = Time.time - me.GetComponent<PController_Oxygen>().drowningStartTime;
        var hp = me.health.hp.Value;
        Play.Run($"frames {(int)((11.8f - since) * 60)}");
        Assert.Equal(hp, me.health.hp.Value);
        Play.Run("frames 20");
        Assert.Equal(hp - 10, me.health.hp.Value);
    }

    [Fact]
    public void Outside_the_defender_wakes_for_a_diver_coming_from_the_sub_and_its_strike_hurts_them()
    {
        // The sub parked before the outpost, as a drive there leaves it (the driving tests drive it).
        sub.physics.rb.transform.position = Enemies.Outpost + new Vector3(0, 0, -10);
        Play.Run("frames 5");
        SuitUp();
        IntoTheAirlock();
        SwimOut();
        var defender = One<PC_Defender_Brain>();
        var hp = me.health.hp.Value;
        SwimTo(defender.transform.position, 9);
        Assert.True(defender.GetComponent<PC_Defender_Animation>().awake.Value);
        Assert.Same(me.NetworkObject, defender.targetObj.Value);
        Assert.Equal(hp, me.health.hp.Value);
        Play.Run("action Move 0 1");
        for (int i = 0; i < 600 && me.health.hp.Value == hp; i++) Play.Run("frames 1");
        Assert.Equal(hp - defender.GetComponent<PC_Defender_Attack>().damage, me.health.hp.Value);
    }

    [Fact]
    public void Outside_a_leech_near_a_swimmer_out_of_the_airlock_chases_them()
    {
        IntoTheAirlock();
        SwimOut();
        var leech = One<PC_Leech_Brain>();
        leech.transform.position = me.transform.position + new Vector3(4, 0, 0);
        leech.GetComponent<PController_PosSync>().OnTeleport();
        leech.state = 0;
        Play.Run("frames 2");
        Assert.Equal(6, leech.state);
        Assert.True(leech.chasingPlayer.Value);
        var gap = Vector3.Distance(leech.transform.position, me.transform.position);
        Play.Run("frames 30");
        Assert.True(Vector3.Distance(leech.transform.position, me.transform.position) < gap - 0.5f);
    }

    [Fact]
    public void Mining_outside_the_drill_shows_the_rocks_and_a_full_strike_removes_one_for_every_peer_and_a_second_there_removes_nothing()
    {
        SuitUp();
        IntoTheAirlock();
        var rocks = One<MineableManager>();
        var rock = rocks.GetComponentsInChildren<Mineable>().First(m => m.id == 0);
        SwimOut();
        SwimTo(rock.transform.position, 1.3f);
        Assert.False(rock.GetComponentInChildren<Renderer>().enabled);
        HandDrill();
        Play.Run("key 3", "frames 30");
        Assert.True(rock.GetComponentInChildren<Renderer>().enabled);
        var at = rock.transform.position;
        void Strike()
        {
            var p = Camera.main.WorldToScreenPoint(at);
            Play.Run(FormattableString.Invariant($"mouse {p.x} {p.y}"), "frames 2", "action Select", "frames 70", "release Select", "frames 10");
        }
        Play.Face(at);
        Play.Run("action ADS", "frames 2"); // frees the pointer to aim
        Strike();
        Assert.False(rock);
        Assert.Equal(new[] { 0 }, rocks.removed.ToArray());
        Strike();
        Assert.Equal(new[] { 0 }, rocks.removed.ToArray());
        Assert.Equal(2, rocks.GetComponentsInChildren<Mineable>().Length);
    }
}
