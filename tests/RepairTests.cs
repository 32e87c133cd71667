/*
 * Checks hole welding and part repair by a host body that holds, aims and uses tools as a player
 * would. The constructor hosts without the quick print, waits until the body is handed over, and
 * picks out the single player sub. Holes are made in the same order the server uses, while pump
 * failures are made by setting the tile's failure flags. Tools are spawned straight into the first
 * hotbar slot and selected, and aiming holds ADS and then moves the pointer onto the target's
 * screen position. The drill's charge is read from the scale of its progress bar.
 */
using System;
using System.Linq;
using FishNet;
using Host;
using UnityEngine;
using Xunit;
using static ContainerManager;

/// <summary>The host's body repairs as a player does: holds a tool from the hotbar, aims it with ADS held and the pointer
/// on the damage, and uses it with Select: the Sprayer Gun (a blowtorch) welds holes, the Hand Drill strikes failed parts.</summary>
public class RepairTests
{
    readonly PControllerManager body;
    readonly SubBehaviour sub;

    public RepairTests()
    {
        Game.Start();
        Play.Run("frames 2");
        Play.Click("Host");
        // Without the quick print, 700 frames let the body's full print finish.
        Play.Run("frames 700");
        body = PControllerManager.me ?? throw new Xunit.Sdk.XunitException("no body was handed over");
        sub = SubBehaviour.idToSub.Values.Single(s => s.isPlayerSub.Value);
    }

    /// <summary>
    /// Tiles sit on the sub's y = 0 layer; First throws if no tile of that type is at (x, z).
    /// </summary>
    RenderedSubTile Tile(int type, int x, int z) => sub.tiler.allTiles.First(t => t.typeId.Value == type && t.localPos.Value == new Vector3Int(x, 0, z));

    /// <summary>The item spawned into the first hotbar slot, then selected with the 2 key.</summary>
    Transform Hold(int id)
    {
        var inv = body.GetComponent<P_PlayerInvController>();
        // The spawn source creates the item rather than moving one, and .Result asserts that the
        // action was accepted.
        Assert.True(ContainerManager.instance.TryPerformAction(new InvAction { sourceContainerId = SPECIALSOURCEID_SPAWN,
            sourceItem = new Item { id = id, count = 1 }, destContainerId = inv.hotbar.containerId.Value, destIndex = 0 }).Result);
        Play.Run("key 2", "frames 2");
        // The held model is returned so tests can reach its tool components.
        return body.GetComponent<PController_HeldItemRenderer>().renderedGo.transform;
    }

    /// <summary>Turns toward target, holds ADS (which frees the pointer) and puts the pointer on it.</summary>
    void Aim(Vector3 target)
    {
        var d = target - body.headTransform.position;
        float s = EscapeMenuSettingsPage.sense, dx = Mathf.DeltaAngle(body.transform.eulerAngles.y, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg) / s;
        float dy = -Mathf.DeltaAngle(body.headTransform.localEulerAngles.x, -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg) / s;
        // ADS is pressed and never released here, so later steps aim and act with it held.
        Play.Run(FormattableString.Invariant($"action Look {dx} {dy}"), "frames 1", "release Look", "action ADS", "frames 2");
        // WorldToScreenPoint gives pixels from the bottom-left of the screen, which is where the
        // mouse command places the pointer.
        var p = Camera.main.WorldToScreenPoint(target);
        Play.Run(FormattableString.Invariant($"mouse {p.x} {p.y}"), "frames 2");
    }

    /// <summary>A hole in the floor at cell (x, z), as the server makes one.</summary>
    HoleBehavior Hole(int x, int z)
    {
        var h = Tile(StarterSub.Floor, x, z).GetComponent<Holeable>();
        var hole = UnityEngine.Object.Instantiate(Stuff.HolePrefab).GetComponent<HoleBehavior>();
        // Pre-spawn setup gives the hole its position, sub and floor before the network spawn; the
        // rest of its setup follows the spawn.
        hole.InitHoleServerPreSpawn(h.transform.position, sub, h);
        InstanceFinder.ServerManager.Spawn(hole.gameObject);
        hole.InitHoleServer();
        // The hole and the floor are linked both ways, so the floor's hole list empties when the
        // hole is welded.
        h.AddHole(hole);
        hole.serverHoleables.Add(h);
        Play.Run("frames 2");
        return hole;
    }

    /// <summary>Both of the pump's parts fail; the second is returned.</summary>
    MechRepairable FailedPump(out RenderedSubTile pump)
    {
        pump = Tile(StarterSub.Pump, 4, 3);
        // Both failure flags are set directly on the pump at (4, 3), and 2 frames let its failure
        // parts appear.
        pump.activeMechFailures[0] = pump.activeMechFailures[1] = true;
        Play.Run("frames 2");
        return pump.mechFailures[1].GetComponent<MechRepairable>();
    }

    /// <summary>
    /// 1 minus the fill bar's x scale over the back bar's: a fill of 0.4 against 1 gives a charge
    /// of 0.6.
    /// </summary>
    static float Charge(Transform drill) => 1 - drill.Find("ProgressBar").GetChild(1).localScale.x / drill.Find("ProgressBar").GetChild(0).localScale.x;

    [Fact]
    public void Repairs_the_sprayer_welds_shut_the_hole_it_is_aimed_at_while_the_blowtorch_flames_and_loops_its_sound()
    {
        var hole = Hole(4, 1);
        var holeable = hole.nearestHoleable.Value;
        // The weld hint stays off until the torch is held.
        Assert.False(hole.weldHint.enabled);
        var torch = Hold(4).GetComponent<BlowTorchBehavior>();
        Assert.True(hole.weldHint.enabled);
        Assert.True(torch.particlesIdle.emitting && torch.audioFireClicks.isPlaying);
        Assert.False(torch.particlesFiring.emitting);
        Assert.Same(sub, torch.particlesFiring.sub);
        // Holding the torch in the sub leaves its low-pass filter at the clear cutoff.
        Assert.Equal(AudioEffectsManager.CUTOFF_CLEAR, torch.GetComponent<AudioLowPassFilter>().cutoffFrequency);

        Aim(hole.transform.position);
        // 250 frames of welding keep the base sound inside its loop segment.
        Play.Run("action Select", "frames 250");
        Assert.True(torch.particlesFiring.emitting);
        Assert.False(torch.particlesIdle.emitting);
        Assert.True(torch.audioTorchBase.isPlaying);
        Assert.InRange(torch.audioTorchBase.time, torch.torchBaseTimeLoopStart, torch.torchBaseTimeLoopEnd);
        Play.Run("frames 60");
        // 310 frames in all complete the weld, which destroys the hole.
        Assert.True(hole == null);
        Assert.Empty(holeable.holes);
        Play.Run("release Select", "frames 2");
        Assert.True(torch.particlesIdle.emitting);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Repairs_the_drill_reveals_failed_parts_and_a_full_charge_strike_repairs_the_part_it_hits()
    {
        var part = FailedPump(out var pump);
        Assert.False(part.rendererA.enabled);
        var drill = Hold(2);
        Play.Run("frames 20");
        Assert.True(part.rendererA.enabled && part.rendererB.enabled);
        Assert.Equal(1, part.rendererA.sharedMaterial.color.a);

        Aim(part.transform.position);
        Play.Run("action Select", "frames 30");
        // Half charge after 30 frames and full after 62, at which point the bit is pushed down.
        Assert.Equal(0.5f, Charge(drill), 1);
        Play.Run("frames 32");
        Assert.Equal(1, Charge(drill));
        Assert.True(drill.Find("DrillBit").localPosition.y < -0.06f);
        Play.Run("release Select", "frames 10");
        // The strike repairs only the part it hits; the pump's other failure stays.
        Assert.False(pump.activeMechFailures[1]);
        Assert.False(part.gameObject.activeSelf);
        Assert.True(pump.activeMechFailures[0]);
        Assert.NotNull(GameObject.Find("PlayFollowing Repair"));
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void The_sprayer_welds_0_075_a_tick_once_per_repair_delay_and_only_with_ADS_and_Select_both_held()
    {
        var hole = Hole(4, 1);
        Hold(4);
        Aim(hole.transform.position);
        // 60 frames with ADS alone, then Select for 60 frames without ADS: neither adds progress.
        Play.Run("frames 60", "release ADS", "action Select", "frames 60");
        Assert.Equal(0, hole.repairProgress.Value);
        Play.Run("release Select", "frames 2");
        Aim(hole.transform.position);
        Play.Run("action Select", "frames 60");
        // Both held for 60 frames give three ticks: 3 × 0.075 = 0.225.
        Assert.Equal(0.225f, hole.repairProgress.Value, 3);
    }

    [Fact]
    public void An_early_drill_release_strikes_nothing_the_charge_drains_and_the_hint_fades_out_once_the_drill_is_put_away()
    {
        var part = FailedPump(out var pump);
        var drill = Hold(2);
        var alpha = part.lastShowAlpha;
        Play.Run("frames 10");
        // The hint's alpha rises 0.5 in the first 10 frames of holding the drill.
        Assert.Equal(alpha + 0.5f, part.lastShowAlpha, 2);
        Aim(part.transform.position);
        Play.Run("action Select", "frames 48", "release Select", "frames 12");
        // Select held for 48 frames and then 12 frames of drain leave about 0.6; the strike never
        // fires, so the part stays failed.
        Assert.Equal(0.6f, Charge(drill), 1);
        Assert.True(pump.activeMechFailures[1]);
        Play.Run("frames 40");
        Assert.Equal(0, Charge(drill));
        // Key 3 switches to another slot, which puts the drill away.
        Play.Run("release ADS", "key 3", "frames 20");
        alpha = part.lastShowAlpha;
        Assert.InRange(alpha, 0.5f, 0.9f);
        Play.Run("frames 30");
        // Once the drill is away, the alpha falls 0.5 over 30 frames, slower than it rose, and the
        // renderer turns off once it is gone.
        Assert.Equal(alpha - 0.5f, part.lastShowAlpha, 2);
        Play.Run("frames 60");
        Assert.False(part.rendererA.enabled);
        Assert.True(pump.activeMechFailures[1]);
    }
}
