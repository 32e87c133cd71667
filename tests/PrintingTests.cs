/*
 * Drives the starter sub's company printer, drone bay, microwave and grinder through the same
 * input a player uses, then checks the networked state that results. The constructor turns the
 * quick print on before clicking Host, so the host's body is printed quickly, and it waits until
 * that body exists. Each test moves the body by teleporting it or by walking, turns the view onto
 * a target and clicks it, then runs frames and reads values on the machines. Scrap is counted
 * across the whole inventory, and dropped items are found by item id, so that costs and outputs
 * can be checked.
 */
using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using static ContainerManager;
using Object = UnityEngine.Object;

/// <summary>The company printer with its console, the drone bay, the microwave and the grinder in the starter sub, used as a
/// player would. The quick print (debug_fastspawn) is on for the host's body, in settings of the test's own.</summary>
public class PrintingTests
{
    /// <summary>
    /// Read once in the constructor. Tests that kill this body compare it with null, which Unity
    /// reports as true once the object is destroyed, and then use PControllerManager.me for the new
    /// body.
    /// </summary>
    readonly PControllerManager body;

    public PrintingTests()
    {
        Game.Start();
        // Set before hosting so that it is already on when the host's body is printed; the drone
        // bay test turns it off again for its own print.
        SettingsManager.Set("debug_fastspawn", "true");
        Play.Run("frames 2");
        Play.Click("Host");
        // 120 frames give time for the body to be printed and handed over; if there is still none,
        // every test fails here with one clear message.
        Play.Run("frames 120");
        body = PControllerManager.me ?? throw new Xunit.Sdk.XunitException("no body was handed over");
    }

    /// <summary>
    /// Single throws on zero or on several matches, so each use also checks that the scene holds
    /// exactly one such component.
    /// </summary>
    static T One<T>() where T : Component => Object.FindObjectsOfType<T>().Single();
    static string Screen => Device.ScreenText();
    /// <summary>
    /// The tolerance is a radius around the expected point: 0.05 by default for bodies, 0.6 where a
    /// dropped item may fall or roll.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.05f) => Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");
    /// <summary>
    /// Invariant formatting gives floats a dot as the decimal separator whatever the machine's
    /// culture, so the Look command text is the same everywhere.
    /// </summary>
    static string F(FormattableString s) => FormattableString.Invariant(s);

    /// <summary>Teleports the body, by way of the open sea so that it leaves the sub's frame and enters it again at p.</summary>
    void Put(Vector3 p)
    {
        // Two hops: first to a point in open water for 2 frames, then to p for 10 frames, so the
        // body leaves the sub's frame before it enters it again.
        foreach (var (at, frames) in new[] { (new Vector3(0, -2, -40), 2), (p, 10) })
        {
            // Body and physics proxy are set to the same point so they don't start apart.
            body.transform.position = body.physicsProxy.transform.position = at;
            body.GetComponent<PController_PosSync>().OnTeleport();
            Play.Run($"frames {frames}");
        }
    }

    /// <summary>Turns body and head until the view's centre is on target, then clicks (holding Ctrl when asked).</summary>
    void Use(Vector3 target, bool ctrl = false)
    {
        // Direction from the eyes, not the feet, so that the centre of the view lands on the
        // target.
        var d = target - body.headTransform.position;
        // Unity's forward is +z, so Atan2(x, z) gives 0 straight ahead and 90 for a target on +x;
        // pitch is negated because looking up is a negative x rotation.
        float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg, s = EscapeMenuSettingsPage.sense;
        // DeltaAngle gives the shortest signed turn, within -180 to 180: from 350 to 10 it is 20,
        // not -340. Dividing by the sensitivity means the look input turns by exactly that angle
        // once it is scaled.
        var dx = Mathf.DeltaAngle(body.transform.eulerAngles.y, yaw) / s;
        var dy = -Mathf.DeltaAngle(body.headTransform.localEulerAngles.x, pitch) / s;
        // Look is held for one frame and then released. "frames 0" takes the place of the Ctrl
        // press when none is asked for, so the click still follows after the same steps.
        Play.Run(F($"action Look {dx} {dy}"), "frames 1", "release Look", "frames 2", ctrl ? "action SelectCtl" : "frames 0", "click", "release SelectCtl", "frames 2");
    }

    /// <summary>
    /// Throws when no transform, or more than one, has the name.
    /// </summary>
    static Vector3 At(string name) => Object.FindObjectsOfType<Transform>().Single(t => t.name == name).position;

    /// <summary>Scrap from the scrap box into the hotbar (one with Ctrl), selected in the hand.</summary>
    void TakeScrap(bool one = false)
    {
        // Stands beside the scrap box; aiming 0.3 above its centre hits the box's top.
        Put(new Vector3(1.5f, -0.45f, 0.45f));
        Use(One<Interactable_InfiniteItemBox>().transform.position + Vector3.up * 0.3f, one);
        Play.Run("key 2", "frames 2");
    }

    /// <summary>
    /// Maps combined indices 0 to 10 to their container and slot, then sums the counts of items
    /// with id 1. A full take from the box gives 20, and one Ctrl take gives 1.
    /// </summary>
    static int Scrap => Enumerable.Range(0, 11).Select(i => P_PlayerInvController.me.CombinedIxToContainerIdAndIndex(i)).Sum(s => s.container[s.index] is Item it && it.id == 1 ? it.count : 0);

    /// <summary>Sits at the printer's console seat, which opens the console.</summary>
    void SitAtConsole()
    {
        Put(new Vector3(1.2f, -0.45f, 0.2f));
        Use(At("Console Seat") + Vector3.up * 0.3f);
        Play.Run("frames 5");
    }

    /// <summary>
    /// Returns null when no dropped item has the id, and throws on two; the microwave test counts
    /// duplicates with Count for this reason.
    /// </summary>
    static DroppedItemBehavior Dropped(int id) => Object.FindObjectsOfType<DroppedItemBehavior>().SingleOrDefault(d => d.item.Value?.id == id);

    [Fact]
    public void Choosing_an_item_on_the_printer_console_pays_its_cost_and_the_printer_drops_it_at_its_print_spot()
    {
        TakeScrap();
        SitAtConsole();
        Assert.NotNull(Play.Find("tool"));
        Play.Click("tool");
        Play.Click("Hammer (2 Scrap)");
        var printer = One<CompanyPrinterBehavior>();
        Assert.True(printer.printRunning.Value);
        // The 20 scrap taken, less the hammer's cost of 2.
        Assert.Equal(18, Scrap);
        // Starting the print leaves the seat and closes the console.
        Assert.Null(Seat.MySeat());
        Assert.False(PrinterUIRoot.instance.content.activeSelf);
        Play.Run("frames 60");
        Assert.False(printer.printRunning.Value);
        // 0.6 of leeway because the dropped hammer falls from the printer before it settles.
        Near(printer.printSpot.position, Dropped(3).transform.position, 0.6f);
        Assert.Equal(1, Dropped(3).item.Value.count);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void The_printers_carbon_blobs_free_both_their_material_copies_as_they_fade()
    {
        var printer = One<CompanyPrinterBehavior>();
        // Starts a print directly on the server, without the console or any cost.
        Assert.True(printer.StartPrintServer());
        Play.Run("frames 5");
        // Both the per-particle material and the child renderer's shared material are collected,
        // because both must be freed.
        var mats = printer.emitterL.particles.SelectMany(p => new[] { p.mat, p.obj.transform.GetChild(0).GetComponent<Renderer>().sharedMaterial }).ToList();
        Assert.NotEmpty(mats);
        Play.Run("frames 60");
        // Unity's == on a destroyed Material is true against null, which is how the freeing is
        // seen.
        Assert.All(mats, m => Assert.True(m == null));
    }

    [Fact]
    public void The_printers_buzz_fades_in_to_half_volume_while_a_player_stands_near_it()
    {
        var printer = One<CompanyPrinterBehavior>();
        // The body starts near the printer, and 150 frames let the buzz finish its fade-in.
        Play.Run("frames 150");
        Assert.True(printer.playerNearby.Value);
        Assert.Equal(0.5f, printer.audioSourceBuzzing.volume, 2);
    }

    [Fact]
    public void The_print_cost_must_be_carried_whole_a_busy_printer_takes_nothing_and_the_cost_is_paid_across_stacks()
    {
        // Only one scrap is taken, one short of the hammer's cost of 2.
        TakeScrap(one: true);
        SitAtConsole();
        Play.Click("tool");
        Play.Click("Hammer (2 Scrap)");
        // The cost is refused whole: the console shows the shortfall, stays open, and the printer
        // does not start.
        Assert.NotNull(Play.Find("Needs 2 Scrap"));
        Assert.True(PrinterUIRoot.instance.content.activeSelf);
        var printer = One<CompanyPrinterBehavior>();
        Assert.False(printer.printRunning.Value);
        // Tab closes the console.
        Play.Run("key Tab", "frames 5");
        Assert.False(PrinterUIRoot.instance.content.activeSelf);
        TakeScrap();
        // 1 + 20 = 21, held in two stacks.
        Assert.Equal(21, Scrap);
        SitAtConsole();
        Play.Click("tool");
        // A print started directly makes the printer busy before the console's choice is made.
        Assert.True(printer.StartPrintServer());
        Play.Click("Hammer (2 Scrap)");
        Assert.NotNull(Play.Find("The printer is busy"));
        // A busy printer takes no scrap.
        Assert.Equal(21, Scrap);
        // 60 frames let the direct print finish before the choice is made again.
        Play.Run("frames 60");
        Play.Click("Hammer (2 Scrap)");
        // 21 - 2 = 19, taken from the stacks together.
        Assert.Equal(19, Scrap);
        Assert.NotNull(Dropped(3));
    }

    [Fact]
    public void Without_a_body_the_tank_opens_the_console_and_its_body_button_prints_a_new_body_for_the_player()
    {
        body.health.SetHP(0);
        // After 200 frames the death screen takes a click, which puts the view at the tank.
        Play.Run("frames 200", "click", "frames 5");
        Assert.True(body == null);
        var tank = One<SpawnPlayerAction>();
        // Without a body, the camera sits on the tank itself.
        Assert.Equal(tank.transform.position, Camera.main.transform.position);
        Assert.Contains("Open Printer Console", Screen);
        Play.Run("key E", "frames 2");
        Play.Click("Print Body");
        var printer = One<CompanyPrinterBehavior>();
        // Printing a body moves the camera to the tank's print point.
        Assert.Equal(tank.printPoint.transform.position, Camera.main.transform.position);
        var printed = printer.printObject.Value.GetComponent<PControllerManager>();
        // The player has no body until the print completes, and then gets exactly the printed
        // object.
        Assert.Null(PControllerManager.me);
        Play.Run("frames 60");
        Assert.Same(printed, PControllerManager.me);
        Near(printer.printSpot.position, printed.transform.position);
        Assert.Equal(printed.headCameraPoint.transform.position, Camera.main.transform.position);
        Assert.False(PrinterUIRoot.instance.content.activeSelf);
    }

    [Fact]
    public void Drone_bay_a_player_walks_to_its_seat_and_it_prints_a_drone_over_its_print_time_that_the_player_flies()
    {
        // Quick print off, so the bay runs its full print time.
        SettingsManager.Set("debug_fastspawn", "false");
        var bay = One<DroneBayDroneSpawner>();
        Play.Walk(0.8f, -0.5f);
        // The door is clicked 0.8 above its origin, and 60 frames let it open before walking
        // through.
        Use(One<DoorInteractable>().transform.position + Vector3.up * 0.8f);
        Play.Run("frames 60");
        Play.Walk(-1, -0.5f);
        Play.Walk(-1.9f, 1.1f);
        Use(At("Bay Seat") + Vector3.up * 0.3f);
        Assert.Equal(bay.transform.position, Camera.main.transform.position);
        Play.Run("frames 2");
        Assert.Contains("Control Drone", Screen);
        Play.Run("click");
        var drone = PControllerManager.bodyTypeToBodies["drone"].Single();
        // Precision 1, so the recorded start and the current time agree to one decimal.
        Assert.Equal(Time.time, bay.printStartTimeServer.Value, 1);
        Play.Run("frames 28");
        // About halfway through after 28 frames, so the whole print takes roughly 56 frames and
        // ends before the 68 frames run by the next check.
        Assert.InRange(bay.PrintT, 0.4f, 0.6f);
        Assert.InRange(bay.dome1.localEulerAngles.x, 60, 80);
        // The drone is handed to the player only when the print ends.
        Assert.False(drone.IsOwner);
        Play.Run("frames 40");
        Assert.True(drone.IsOwner);
        Assert.Equal(drone.headCameraPoint.transform.position, Camera.main.transform.position);
        var (start, propeller) = (drone.transform.position, drone.GetComponent<PC_Drone_Animation>().propeller.localEulerAngles);
        // The Move input is held for 20 frames.
        Play.Run("key Tab", "action Move 1 0", "frames 20");
        Assert.True(drone.animator.GetFloat("Velocity") > 1);
        Play.Run("release Move", "frames 2");
        // Held for 20 frames, Move 1 0 carries the drone about 0.8 along its camera's right, with
        // 0.15 of leeway.
        Near(start + drone.headCameraPoint.transform.right * 0.8f, drone.transform.position, 0.15f);
        Assert.NotEqual(propeller, drone.GetComponent<PC_Drone_Animation>().propeller.localEulerAngles);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void The_drone_bay_prints_one_drone_at_a_time_however_often_its_asker_clicks_and_gives_it_the_askers_looks()
    {
        var bay = One<DroneBayDroneSpawner>();
        // Teleports to just in front of the bay, 1 back on z, instead of walking through the door.
        Put(bay.transform.position + new Vector3(0, -0.25f, -1));
        Use(At("Bay Seat") + Vector3.up * 0.3f);
        // Two clicks 5 frames apart; the second comes while the first print is still running.
        Play.Run("frames 2", "click", "frames 5", "click", "frames 1");
        var drones = PControllerManager.bodyTypeToBodies["drone"];
        var drone = drones.Single();
        // Waits at most 30 frames and stops as soon as the drone is owned.
        for (int i = 0; i < 30 && !drone.IsOwner; i++) Play.Run("frames 1");
        Assert.True(drone.IsOwner);
        // The second click did not start another drone during the first print.
        Assert.Single(drones);
        Assert.Same(SessionInfo.Me.customizationInfo, drone.playerCustomization.Value);
        Play.Run("frames 2");
        // drones is the registry's own list, so this count sees a body added after it was read.
        Assert.Equal(2, drones.Count);
    }

    [Fact]
    public void The_microwave_takes_what_the_recipe_still_misses_from_the_hand_and_its_button_cooks_the_recipe()
    {
        var mw = One<MicrowaveBehavior>();
        TakeScrap();
        // The Flashlight, by name: a recipe the computer offers, whatever its id.
        int flashlight = ItemDefinition.definitions.Single(d => d.Value.displayName == "Flashlight").Key;
        // The recipe is set directly on the networked value, not through the computer.
        mw.printItemId.Value = flashlight;
        Put(new Vector3(1.45f, -0.45f, -0.75f));
        // The Deposit takes what the recipe still lacks, 2 scrap, from the 20 in hand.
        Use(At("Deposit"));
        var ingredients = mw.ingredientsBehavior;
        // The pair is (required, present) for item id 1.
        Assert.Equal((2, 2), ingredients.idToReqAndPresent[1]);
        Assert.Equal(18, Scrap);
        Play.Run("frames 30");
        Assert.True(ingredients.requirementsMet);
        Use(At("Start Button"));
        Assert.True(mw.isPrinting.Value);
        // 450 frames put the cook near its midpoint, and the door stays shut while it runs.
        Play.Run("frames 450");
        Assert.InRange(mw.PrintT, 0.45f, 0.55f);
        Assert.False(mw.doorState.Value);
        // 910 frames in all take the cook past its end.
        Play.Run("frames 460");
        Assert.False(mw.isPrinting.Value);
        Near(mw.printOutputSpot.position, Dropped(flashlight).transform.position, 0.6f);
        // Cooking uses up the ingredients and clears the button's message.
        Assert.Null(ingredients.ingredients[0]);
        Assert.Equal("", mw.microwaveButton.message);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Microwave_ingredients_beyond_the_recipe_or_not_in_it_drop_out_and_a_new_recipe_empties_them()
    {
        var mw = One<MicrowaveBehavior>();
        var ing = mw.ingredientsBehavior;
        // Recipe 3 needs 2 of item 1, as the first check after an add shows.
        mw.printItemId.Value = 3;
        Play.Run("frames 2");
        // Spawns items straight into the ingredient container, into any open slot, without a
        // player.
        void Add(int id, int count) => ContainerManager.instance.TryPerformAction(new InvAction { sourceContainerId = SPECIALSOURCEID_SPAWN, sourceItem = new Item { id = id, count = count },
            destContainerId = ing.ingredients.containerId.Value, destExpectedItem = new Item { id = SPECIALDESTID_ANYOPEN } });
        Add(1, 1);
        Play.Run("frames 2");
        Assert.Equal((2, 1), ing.idToReqAndPresent[1]);
        Assert.False(ing.requirementsMet);
        // Only 1 of the 4 is needed, so 3 drop out (checked below); item 13 is not in the recipe
        // and drops whole.
        Add(1, 4);
        Add(13, 1);
        Play.Run("frames 2");
        Assert.Equal((2, 2), ing.idToReqAndPresent[1]);
        Assert.True(ing.requirementsMet);
        Assert.Equal(3, Dropped(1).item.Value.count);
        Assert.NotNull(Dropped(13));
        Assert.False(ing.idToReqAndPresent.ContainsKey(13));
        // Recipe 6 needs 1 of item 1, and it starts from empty: the 2 held items are emptied out.
        mw.printItemId.Value = 6;
        Play.Run("frames 2");
        Assert.Equal((1, 0), ing.idToReqAndPresent[1]);
        // Two stacks lie dropped: the earlier 3 and the 2 that were emptied.
        Assert.Equal(2, Object.FindObjectsOfType<DroppedItemBehavior>().Count(d => d.item.Value?.id == 1));
    }

    [Fact]
    public void Grinder_its_wheels_turn_and_a_body_that_walks_into_its_mouth_dies_and_is_printed_again()
    {
        var wheels = Object.FindObjectsOfType<GrinderWheelSet>();
        var angle = wheels[0].transform.localEulerAngles.x;
        Play.Run("frames 1");
        // The wheels turn every frame, whatever the players do.
        Assert.NotEqual(angle, wheels[0].transform.localEulerAngles.x);
        Play.Walk(0.8f, -0.5f);
        Use(One<DoorInteractable>().transform.position + Vector3.up * 0.8f);
        Play.Run("frames 60");
        Play.Walk(-0.5f, -0.8f);
        // The full health of a fresh body is 10.
        Assert.Equal(10, body.health.hp.Value);
        // WithY keeps the gaze level while facing the mouth.
        Play.Face(At("Grinder Mouth").WithY(body.headTransform.position.y));
        Play.Run("action Move 0 1", "frames 60", "release Move");
        Assert.Equal(0, body.health.hp.Value);
        // The click after 200 frames asks for a new body, and the loop polls for up to 2000 frames
        // until one exists.
        Play.Run("frames 200", "click");
        for (int i = 0; i < 200 && PControllerManager.me == null; i++) Play.Run("frames 10");
        // The new body is printed at the player spawner's print spot, with full health.
        Near(PlayerSpawner.instance.printSpot.position, PControllerManager.me.transform.position);
        Assert.Equal(10, PControllerManager.me.health.hp.Value);
    }
}
