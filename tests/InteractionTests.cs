/*
 * Drives the host's printed body through the sub's interactables, checking the prompt on screen
 * and what each interaction changes. Each test hosts through Printed, which keeps the body and the
 * player sub, then aims with Play.Face, clicks or presses keys and runs frames before reading the
 * device's screen text and the interactable's synced values. Mine finds a component on the player
 * sub's tiles only. The last two tests place bare colliders with a counting Target to check which
 * interactable is hovered and when it is used.
 */
using System.Linq;
using FishNet;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class InteractionTests
{
    PControllerManager body;
    SubBehaviour sub;

    public InteractionTests() { Game.Start(); Play.Run("frames 2"); }

    /// <summary>Hosts and waits out the print of the host's body.</summary>
    void Printed()
    {
        Play.Click("Host");
        // 700 frames cover the print; if no body was handed over by then, the test fails here
        // rather than on a null later.
        Play.Run("frames 700");
        body = PControllerManager.me ?? throw new Xunit.Sdk.XunitException("no body was handed over");
        sub = SubBehaviour.idToSub.Values.Single(s => s.isPlayerSub.Value);
    }

    /// <summary>
    /// Single fails on zero or several matches; tile 0 accepts any tile type, otherwise only that
    /// type counts.
    /// </summary>
    T Mine<T>(int tile = 0) where T : Component => Object.FindObjectsOfType<T>().Single(c => c.GetComponentInParent<RenderedSubTile>() is RenderedSubTile t && t.Sub == sub && (tile == 0 || t.typeId.Value == tile));

    static string Screen => Device.ScreenText();
    static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.02f) => Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

    [Fact]
    public void Prompt_shows_what_the_hovered_interactable_does_after_its_input_and_nothing_out_of_reach_or_behind_a_blocker()
    {
        Printed();
        var door = Mine<DoorInteractable>().transform.position + Vector3.up * 0.8f;
        Play.Face(door);
        // The prompt reads input, colon, action text, then a newline.
        Assert.Contains("text \"LMB: Open Door\n\"", Screen);
        var blocker = new GameObject("Glass", typeof(BoxCollider), typeof(InteractionBlocker));
        // A blocker halfway between head and door hides the prompt; once it is removed, the spot
        // at (2.8, -0.45, 1.55) is out of reach and shows none either.
        blocker.transform.position = Vector3.Lerp(body.headTransform.position, door, 0.5f);
        Play.Run("frames 10");
        Assert.DoesNotContain("LMB:", Screen);
        Object.Destroy(blocker);
        Play.Teleport(new Vector3(2.8f, -0.45f, 1.55f));
        Play.Face(door);
        Play.Run("frames 10");
        Assert.DoesNotContain("LMB:", Screen);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Doors_open_and_close_for_every_peer_and_an_open_door_lets_the_water_through()
    {
        Printed();
        var door = Mine<DoorInteractable>();
        var collider = door.GetComponent<BoxCollider>();
        var model = door.GetComponentInChildren<Renderer>();
        var left = sub.waterGrid.segments[sub.waterGrid.tileToSegmentId[new Vector3Int(1, 0, 1)]];
        // 48 water holds while the door is shut; opened, its collider becomes a trigger and the
        // room drains to 40 or less within 300 frames.
        left.water = 48;
        Play.Face(door.transform.position + Vector3.up * 0.8f);
        Play.Run("frames 60");
        Assert.Equal(48, left.water);
        Play.Run("click", "frames 10");
        Assert.True(door.isOpen.Value);
        Assert.True(collider.isTrigger);
        Assert.True(model.enabled); // it phases out over its 4 s
        Play.Run("frames 300");
        Assert.False(model.enabled);
        Assert.InRange(left.water, 0, 40);
        Assert.Contains("LMB: Close Door", Screen);
        // Closing restores the solid collider and the model after 300 frames, and refilled water
        // holds again.
        Play.Run("click", "frames 300");
        Assert.False(door.isOpen.Value);
        Assert.False(collider.isTrigger);
        Assert.True(model.enabled);
        left.water = 48;
        Play.Run("frames 120");
        Assert.Equal(48, left.water);
    }

    [Fact]
    public void Light_switch_turns_its_channel_off_and_on()
    {
        Printed();
        var sw = Mine<LightSwitchBehavior>();
        Play.Face(sw.transform.position);
        Play.Run("click", "frames 2");
        // The first click puts channel 0 in the disabled set and offers Turn On; the second takes
        // it out.
        Assert.Contains(0, sub.disabledLightChannels);
        Assert.Contains("LMB: Turn On", Screen);
        Play.Run("click", "frames 2");
        Assert.DoesNotContain(0, sub.disabledLightChannels);
        Play.Face(body.headTransform.position + Vector3.down);
        Play.Run("frames 10"); // the hover lapses, so no later scene reads this switch through the static interactor
    }

    [Fact]
    public void Seats_sit_the_player_at_the_seats_camera_point_and_hand_spots_and_tab_stands_up()
    {
        Printed();
        var seat = Mine<Seat>(Interaction.Chair);
        Play.Teleport(new Vector3(-1.5f, -0.45f, 0.5f));
        Play.Face(seat.GetComponentInChildren<SeatInteractor>().transform.position + Vector3.up * 0.3f);
        Assert.Contains("LMB: Sit", Screen);
        Play.Run("click", "frames 30");
        // Sitting stores the local client id and moves the main camera to the seat's camera point
        // and the body and both hand proxies to the seat's spots.
        Assert.Equal(InstanceFinder.ClientManager.Connection.ClientId, seat.sitterConnId.Value);
        Assert.Equal(seat.cameraPoint.transform.position, Camera.main.transform.position);
        Near(seat.spot.position, body.transform.position);
        Near(seat.rightHandSpot.position, body.handSync.rhProxy.Value.WorldPos);
        Near(seat.leftHandSpot.position, body.handSync.lhProxy.Value.WorldPos);
        Assert.Contains("Tab: Stand Up", Screen);
        Play.Run("key Tab", "frames 5");
        // Tab sets the id back to -1, clears anyActiveSeats and returns the camera to the head.
        Assert.Equal(-1, seat.sitterConnId.Value);
        Assert.False(Seat.anyActiveSeats);
        Assert.Equal(body.headCameraPoint.transform.position, Camera.main.transform.position);
        Assert.DoesNotContain("Tab: Stand Up", Screen);
    }

    [Fact]
    public void Seats_a_taken_seat_refuses_a_second_sitter_until_its_sitter_leaves_the_session()
    {
        Printed();
        var seat = Mine<Seat>(Interaction.Chair);
        Play.Run("peer Bob");
        var bob = InstanceFinder.ServerManager.Clients.Values.Single(c => !c.IsLocalClient);
        // Bob is seated from the server side, so the host's click must leave Bob's id in place and
        // show Seat Taken.
        seat.TakeSeat(bob);
        Play.Teleport(new Vector3(-1.5f, -0.45f, 0.5f));
        Play.Face(seat.GetComponentInChildren<SeatInteractor>().transform.position + Vector3.up * 0.3f);
        Assert.Contains("LMB: Seat Taken", Screen);
        Play.Run("click", "frames 5");
        // A direct TakeSeat call must not displace Bob either.
        seat.TakeSeat();
        Assert.Equal(bob.ClientId, seat.sitterConnId.Value);
        Assert.False(Seat.anyActiveSeats);
        // Once Bob disconnects, the same click seats the host.
        bob.Disconnect(true);
        Play.Run("frames 2", "click", "frames 5");
        Assert.Equal(InstanceFinder.ClientManager.Connection.ClientId, seat.sitterConnId.Value);
        Play.Run("key Tab", "frames 2");
    }

    [Fact]
    public void Dragging_with_AltCursor_held_carries_a_plug_in_the_hand_and_letting_go_drops_it()
    {
        Printed();
        var cabinet = Object.FindObjectsOfType<ElectricalCabinetDoor>().Single(d => d.GetComponentInParent<RenderedSubTile>().Sub == sub && d.transform.position.x > 0);
        var plug = cabinet.transform.parent.GetComponentsInChildren<DragInteractable>().Last();
        // From in front of the cabinet at positive x, the click opens its door before the test
        // aims at its last plug.
        Play.Teleport(new Vector3(plug.transform.position.x - 0.15f, -0.45f, plug.transform.position.z - 0.9f));
        Play.Face(cabinet.transform.position + cabinet.transform.right * 0.35f + Vector3.up * 0.4f);
        Play.Run("click", "frames 30");
        Play.Face(plug.transform.position);
        Play.Run("mouse 960 540", "action AltCursor", "frames 2");
        Assert.Contains("LMB: Grab", Screen);
        // Select grabs while AltCursor is held, and stepping back 20 frames drags the plug along.
        Play.Run("action Select", "frames 2", "action Move 0 -1", "frames 20", "release Move", "frames 2");
        var inv = body.GetComponent<P_PlayerInvController>();
        Assert.Same(plug, inv.HeldDraggable);
        // Held, the plug stays within 0.05 of the third right-arm transform; releasing Select
        // clears HeldDraggable, and 60 frames later the plug is no longer at the hand.
        Near(body.handSync.rightArmTransforms[2].position, plug.transform.position, 0.05f);
        Play.Run("release Select", "frames 2");
        Assert.Null(inv.HeldDraggable);
        Play.Run("release AltCursor", "frames 60");
        Assert.NotEqual(body.handSync.rightArmTransforms[2].position, plug.transform.position);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Tutorial_its_buttons_clicked_at_the_locked_cursor_in_the_centre_step_it_on_and_the_shape_step_waits_until_each_deposit_slot_holds_a_shape()
    {
        Printed();
        var tutorial = Mine<TutorialScreenBehavior>();
        // The walk opens the door on the way and ends at the tutorial screen.
        Play.Walk(0.8f, -0.5f);
        Play.Face(Mine<DoorInteractable>().transform.position + Vector3.up * 0.8f);
        Play.Run("click", "frames 60");
        Play.Walk(-2.2f, -0.5f);
        Play.Face(tutorial.btnState0.transform.position);
        Assert.Contains("text \"Start\"", Screen);
        // Start must move the screen to state 1 and its second location within 90 frames.
        Play.Run("click", "frames 90");
        Assert.Equal(1, tutorial.state.Value);
        Near(tutorial.stateLocations[1].position, tutorial.transform.position);
        Assert.DoesNotContain("text \"Start\"", Screen);
        Play.Face(tutorial.btnState1.transform.position);
        Play.Run("click", "frames 90");
        Assert.Contains("text \"Deposit the shapes\"", Screen);
        for (int i = 0; i < 3; i++)
        {
            Assert.Equal(2, tutorial.state.Value);
            // Each round picks up shape slot i and clicks it into deposit slot i, whose first
            // entry must then hold id 14 + i; the state stays 2 until all three are filled.
            Play.Face(tutorial.shapeSlots[i].transform.position);
            Play.Run("click", "frames 10");
            Play.Face(tutorial.shapeDepositSlots[i].transform.position);
            Play.Run("click", "frames 10");
            Assert.Equal(14 + i, tutorial.shapeDepositSlots[i][0]?.id);
        }
        Play.Run("frames 90");
        Assert.Equal(3, tutorial.state.Value);
        Assert.Contains("text \"Pick an animal\"", Screen);
    }

    [Fact]
    public void Tutorial_button_on_a_scaled_down_canvas_takes_a_click_on_itself_and_none_beside_it()
    {
        Printed();
        var tutorial = Mine<TutorialScreenBehavior>();
        var (canvas, button) = ((RectTransform)tutorial.GetComponentInChildren<Canvas>().transform, (RectTransform)tutorial.btnState0.transform);
        // The usual world-space layout: the canvas in pixels scaled down, the button at unit scale, in the same place.
        (canvas.localScale, canvas.sizeDelta, button.localScale, button.anchoredPosition) = (Vector3.one * 0.001f, canvas.sizeDelta * 1000, Vector3.one, button.anchoredPosition * 1000);
        Play.Teleport(new Vector3(-1.5f, -0.45f, -0.5f));
        // A click 0.12 to the button's right must leave state 0; a click on its centre moves to
        // state 1.
        Play.Face(button.position + button.right * 0.12f);
        Play.Run("click", "frames 10");
        Assert.Equal(0, tutorial.state.Value);
        Play.Face(button.position);
        Play.Run("click", "frames 10");
        Assert.Equal(1, tutorial.state.Value);
    }

    /// <summary>Counts its interactions; takes items when told.</summary>
    class Target : Interactable
    {
        /// <summary>
        /// takes feeds CanTakeItems and used counts Interact calls.
        /// </summary>
        public bool takes;
        public int used;
        public override bool CanTakeItems() => takes;
        public override string ActionDisplayText(PController_Interactor.Mod modifier) => "Put";
        public override void Interact(PController_Interactor.Mod modifier) => used++;
    }

    /// <summary>A 0.2 box ahead of the eyes, a target unless it is a trigger.</summary>
    Target Place(float ahead, bool trigger = false)
    {
        var go = new GameObject("Thing", typeof(BoxCollider));
        go.transform.position = body.headTransform.position + body.headTransform.forward * ahead;
        (go.GetComponent<BoxCollider>().size, go.GetComponent<BoxCollider>().isTrigger) = (Vector3.one * 0.2f, trigger);
        // A trigger box gets no Target and returns null.
        return trigger ? null : go.AddComponent<Target>();
    }

    [Fact]
    public void Interactor_hovers_and_uses_the_nearest_interactable_in_view()
    {
        Printed();
        Play.Face(body.headTransform.position + Vector3.left);
        // Boxes at 1.2 and 0.8 and a trigger at 0.5 lie to the left: the 0.8 box must be hovered
        // and used once, so the nearer trigger is passed over and so is the farther box.
        Target far = Place(1.2f), near = Place(0.8f);
        Place(0.5f, trigger: true);
        Play.Run("frames 2");
        Assert.Same(near, body.GetComponent<PController_Interactor>().hoveredInteractable);
        Play.Run("click", "frames 2");
        Assert.Equal((1, 0), (near.used, far.used));
    }

    [Fact]
    public void Interactor_while_an_item_is_dragged_uses_only_what_takes_items_and_on_release()
    {
        Printed();
        Play.Face(body.headTransform.position + Vector3.left);
        var target = Place(0.8f);
        // Starts a drag from slot 0; a target that takes no items shows no Put prompt and ignores
        // the click.
        body.GetComponent<PController_Alt>().SetDragSourceSlot(0);
        Play.Run("frames 2");
        Assert.DoesNotContain(": Put", Screen);
        Play.Run("click", "frames 2");
        Assert.Equal(0, target.used);
        target.takes = true;
        body.GetComponent<PController_Alt>().SetDragSourceSlot(0);
        Play.Run("frames 2");
        Assert.Contains("text \"Release: Put\n\"", Screen);
        // With takes set the prompt reads Release: Put; pressing Select uses nothing, and the use
        // comes on release.
        Play.Run("action Select", "frames 2");
        Assert.Equal(0, target.used);
        Play.Run("release Select", "frames 2");
        Assert.Equal(1, target.used);
    }
}
