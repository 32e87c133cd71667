/*
 * Scripted input commands and frame steps drive the running game to check player bodies: printing
 * after hosting, walking, sprinting and looking, riding and climbing in a moving sub, dying and
 * being printed again, swimming outside, late customisation and the main-menu body. Each class
 * calls Game.Start in its constructor, and xUnit builds a new instance for every test, so each
 * test starts the game anew. Positions are compared with Near, a distance check with a default
 * tolerance of 0.02. ControllerRuleTests instead builds a bare GameObject and adds test
 * controllers whose claims it sets field by field. It ends with a pure trace of AnimMgr's frame
 * blocks.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet;
using Host;
using UnityEngine;
using Xunit;

public class BodyTests
{
    /// <summary>
    /// Two frames run before any test clicks, so the main menu and its Host button are up first.
    /// </summary>
    public BodyTests() { Game.Start(); Play.Run("frames 2"); }

    static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.02f) => Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

    /// <summary>Hosts and waits out the print of the host's body.</summary>
    static PControllerManager Printed()
    {
        Play.Click("Host");
        // 700 frames cover the whole print: the first test still sees it running at 400 and the
        // body handed over by 700.
        Play.Run("frames 700");
        // Throws when no body has become the local one, so a test fails here rather than on a null
        // later.
        return PControllerManager.me ?? throw new Xunit.Sdk.XunitException("no body was handed over");
    }

    [Fact]
    public void Printing_holds_the_body_at_the_print_spot_then_hands_it_and_the_camera_to_its_owner()
    {
        Play.Click("Host");
        Play.Run("frames 400");
        // Hosting makes exactly one human body, and while the print runs it is not yet the local
        // body.
        var body = Assert.Single(PControllerManager.bodyTypeToBodies["human"]);
        Assert.True(PlayerSpawner.instance.printRunning.Value);
        Assert.Null(PControllerManager.me);
        Near(PlayerSpawner.instance.printSpot.position, body.transform.position);
        Play.Run("frames 300");
        Assert.Same(body, PControllerManager.me);
        // The body is still at the print spot after the handover, so ownership moves without a
        // jump.
        Near(PlayerSpawner.instance.printSpot.position, body.transform.position);
        var head = body.headCameraPoint.transform.position;
        // This is an exact match, not Near: the main camera sits at the head camera point itself,
        // and the screen text reports that position.
        Assert.Equal(head, Camera.main.transform.position);
        Assert.Contains($"camera: Main Camera at {head}", Device.ScreenText());
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Walking_goes_where_the_move_action_points_running_is_faster_and_looking_turns_body_and_head()
    {
        var body = Printed();
        // Move 0 -1 walks backwards, so the expected path runs along minus the facing direction.
        var back = -body.transform.forward;
        var start = body.transform.position;
        Play.Run("action Move 0 -1", "frames 15");
        var walked = body.transform.position;
        Play.Run("action Sprint", "frames 15", "release Sprint", "release Move");
        // Fifteen frames of walking cover 0.25 and the next fifteen sprinting cover 0.75, so
        // running goes three times as far in the same frames.
        Near(start + back * 0.25f, walked);
        Near(walked + back * 0.75f, body.transform.position);

        float sense = EscapeMenuSettingsPage.sense, yaw = body.transform.eulerAngles.y;
        Play.Run("action Look 200 -300", "frames 1", "release Look");
        // Horizontal look turns the body: yaw rises by 200 * sense, checked to 2 decimals. A look
        // of -300 upward shows as a head pitch of +300 * sense while the body's yaw is untouched.
        Assert.Equal(yaw + 200 * sense, body.transform.eulerAngles.y, 2);
        Assert.Equal(300 * sense, body.headTransform.localEulerAngles.x, 2);
    }

    [Fact]
    public void Ladder_and_body_printer_ride_with_the_sub_a_body_climbs_the_ladder_and_one_that_dies_is_printed_again_in_the_moved_sub()
    {
        var body = Printed();
        var sub = body.sub;
        // The print spot is kept in the sub's own space, so it can be compared after the sub has
        // moved.
        var spot = sub.transform.InverseTransformPoint(PlayerSpawner.instance.printSpot.position);
        Play.Walk(0.8f, -0.5f);
        Play.Face(sub.GetComponentInChildren<DoorInteractable>().transform.position + Vector3.up * 0.8f);
        Play.Run("click", "frames 60");
        Play.Walk(-1, -0.5f);
        Play.Walk(-2.5f, -0.4f);
        Play.Face(sub.GetComponentInChildren<DriversSeat>().GetComponentInChildren<SeatInteractor>().transform.position);
        Play.Run("click", "frames 10", "action Rise 0 -1", "frames 60", "release Rise", "action Move 0 1"); // under the target ahead
        // At most 100 steps of 10 frames, stopping as soon as the sub's z reaches 10. The assert
        // below reports where it stopped if it never got there.
        for (int i = 0; i < 100 && sub.transform.position.z < 10; i++) Play.Run("frames 10");
        Play.Run("release Move", "key Tab", "frames 10");
        Assert.True(sub.transform.position.z >= 10, $"the sub is at {sub.transform.position}");
        Play.Walk(-1, -0.5f);
        Play.Walk(0.5f, -0.5f);
        Play.Walk(0.6f, 0.5f);
        Play.Face(sub.transform.TransformPoint(new Vector3(0.15f, 0.9f, 0.5f)));
        Play.Run("action Move 0 1", "frames 100", "release Move");
        // Measured in the sub's space so it holds wherever the sub went; the climb shows as a
        // local height above -0.35.
        Assert.True(sub.transform.InverseTransformPoint(body.transform.position).y > -0.35f, $"at {sub.transform.InverseTransformPoint(body.transform.position)}");

        body.health.SetHP(0);
        Play.Run("frames 200", "click");
        // Waits up to 200 steps of 10 frames for a new local body after the death.
        for (int i = 0; i < 200 && PControllerManager.me == null; i++) Play.Run("frames 10");
        var again = PControllerManager.me;
        // body == null holds once the old body is destroyed, through UnityEngine.Object's
        // equality, and a different new body must exist.
        Assert.True(body == null && again != null);
        Assert.Same(sub, again.sub);
        // The new body appears at the same sub-local print spot even though the sub now sits at z
        // 10 or beyond.
        Near(spot, sub.transform.InverseTransformPoint(again.transform.position));
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Outside_the_sub_under_the_surface_the_body_swims_where_it_looks_without_sinking()
    {
        var body = Printed();
        var water = body.GetComponent<PController_WaterPhysics>();
        var outside = new Vector3(0, -0.5f, 8);
        // Body and physics proxy are both placed at the same point below the surface (y -0.5)
        // before OnTeleport and before any frame runs.
        body.transform.position = body.physicsProxy.transform.position = outside;
        body.GetComponent<PController_PosSync>().OnTeleport();
        Play.Run("action Move 0 1", "frames 60");
        Assert.Same(water, body.activePhysicsController);
        // After 60 frames of forward input the body has moved by exactly head forward times
        // swimSpeedModifier, with no extra downward drift. For example, a modifier of 2 puts it 2
        // units along the head's line of sight.
        Near(outside + body.headTransform.forward * water.swimSpeedModifier, body.transform.position);
    }

    [Fact]
    public void A_body_standing_in_the_sub_keeps_its_place_in_the_sub_as_the_sub_moves_and_turns()
    {
        var body = Printed();
        var sub = body.sub;
        var local = sub.transform.InverseTransformPoint(body.transform.position);
        var forward = sub.transform.InverseTransformDirection(body.transform.forward);
        // The sub jumps to (4, 2, -3) turned 90 degrees about up. The body's position and facing
        // in the sub's space must be unchanged after 30 frames.
        sub.transform.SetPositionAndRotation(new Vector3(4, 2, -3), Quaternion.Euler(0, 90, 0));
        Play.Run("frames 30");
        Assert.Same(sub, body.sub);
        Assert.True(sub.isPlayerSub.Value);
        Near(local, sub.transform.InverseTransformPoint(body.transform.position));
        Near(forward, sub.transform.InverseTransformDirection(body.transform.forward));
    }

    [Fact]
    public void Looks_that_reach_a_printed_body_later_show_on_it()
    {
        var body = Printed();
        var character = body.animator.transform;
        body.playerCustomization.Value = new PlayerCustomizationInfo { hairType = 1 };
        // Two frames let the changed customisation reach the body: hairType 1 shows hair_02 and
        // hides hair_01.
        Play.Run("frames 2");
        Assert.True(character.Find("hair_02").gameObject.activeSelf);
        Assert.False(character.Find("hair_01").gameObject.activeSelf);
    }

    [Fact]
    public void The_menu_body_walks_to_the_hovered_button_and_back_to_idle_two_seconds_after_the_last_hover()
    {
        var brain = Object.FindObjectOfType<PBrain_MainMenu>();
        Vector3 Feet() => brain.mgr.transform.position;
        var host = Play.Find("Host").Value;
        // The mouse rests over the Host button, and 60 frames bring the feet within 0.15 of the
        // hover spot.
        Play.Run($"mouse {host.x} {host.y}", "frames 60");
        Near(brain.spotHover.position, Feet(), 0.15f);
        // 100 frames after the mouse leaves, the body still stands at the hover spot; 60 frames
        // more and it is back at idle. Together these bracket the two-second wait.
        Play.Run("mouse 1900 10", "frames 100");
        Near(brain.spotHover.position, Feet(), 0.15f);
        Play.Run("frames 60");
        Near(brain.spotIdle.position, Feet(), 0.15f);
        Assert.Empty(Debug.Errors);
    }
}

public class ControllerRuleTests
{
    /// <summary>A controller that claims what it is told and notes each Perform with the brain's move input it saw.</summary>
    class Claim : PController
    {
        /// <summary>
        /// physics, look and move are the claims the manager arbitrates; everywhere lets ShouldRun
        /// pass even where the base rule would not.
        /// </summary>
        public bool physics, look, move, everywhere;
        public List<Vector3> seen = new();
        public override bool ShouldRun() => everywhere || base.ShouldRun();
        public override bool ShouldControlPhysics() => physics;
        public override bool ShouldLookInputBeActive() => look;
        public override bool ShouldMovementInputBeActive() => move;
        /// <summary>
        /// Records the brain's move input as seen during this Perform, or zero when the manager has
        /// no brain.
        /// </summary>
        public override void Perform() => seen.Add(mgr.brain?.MoveInput ?? Vector3.zero);
    }

    class Walker : PBrain
    {
        public override bool ShouldControlBehavior() => true;
        /// <summary>
        /// A forward move of Vector2.up, which the controllers must see as Vector3.forward.
        /// </summary>
        public override void Do() => brain.SetMove(Vector2.up, 0);
    }

    readonly GameObject go;
    public ControllerRuleTests() { Game.Start(); go = new GameObject("Body"); }

    Claim Add(int priority, bool physics = false, bool look = false, bool move = false)
    {
        var c = go.AddComponent<Claim>();
        (c.priority, c.physics, c.look, c.move) = (priority, physics, look, move);
        return c;
    }

    [Fact]
    public void The_highest_priority_claim_wins_physics_look_and_movement_and_the_first_wins_a_tie()
    {
        var mgr = go.AddComponent<PControllerManager>();
        var a = Add(1, physics: true, look: true);
        var b = Add(5, physics: true, move: true);
        Add(5, move: true);
        Add(9);
        Play.Run("frames 1");
        // Physics goes to b (5), not a (1); the priority-9 claim asks for nothing. Look has only a
        // as a claimant. Movement is a tie at 5, and b wins as the one added first.
        Assert.Same(b, mgr.activePhysicsController);
        Assert.Same(a, mgr.activeLookInputController);
        Assert.Same(b, mgr.activeMovementInputController);
    }

    [Fact]
    public void Brain_input_is_ready_before_the_other_controllers_perform()
    {
        new GameObject("Brain", typeof(Walker)).transform.SetParent(go.transform);
        go.AddComponent<PControllerManager>();
        var c = Add(0);
        // The brain input controller is added after c, yet c still sees the forward move on the
        // first frame, so add order does not decide this.
        go.AddComponent<PController_BrainInput>();
        Play.Run("frames 1");
        Assert.Equal(Vector3.forward, c.seen.Single());
    }

    [Fact]
    public void On_another_players_body_only_controllers_that_run_everywhere_run_and_none_is_chosen()
    {
        Play.Run("frames 2");
        Play.Click("Host");
        Play.Run("frames 10", "peer Bob", "frames 1");
        (PControllerManager mgr, Claim own, Claim all) Owned(FishNet.Connection.NetworkConnection owner)
        {
            var body = new GameObject("Body", typeof(FishNet.Object.NetworkObject), typeof(PControllerManager));
            var (own, all) = (body.AddComponent<Claim>(), body.AddComponent<Claim>());
            // One chained assignment sets both flags: own claims physics, and all runs on any
            // body.
            own.physics = all.everywhere = true;
            InstanceFinder.ServerManager.Spawn(body, owner);
            return (body.GetComponent<PControllerManager>(), own, all);
        }
        var mine = Owned(InstanceFinder.ClientManager.Connection);
        // Bob's body is owned by the second player's connection, whereas the first is owned by
        // this client.
        var bobs = Owned(SessionInfo.instance.playerInfos[1].conn);
        Play.Run("frames 1");
        Assert.Same(mine.own, mine.mgr.activePhysicsController);
        Assert.Single(mine.own.seen);
        // On Bob's body nothing gets physics and the claiming controller never performs; only the
        // run-everywhere one performs, once.
        Assert.Null(bobs.mgr.activePhysicsController);
        Assert.Empty(bobs.own.seen);
        Assert.Single(bobs.all.seen);
    }

    [Fact]
    public void AnimMgr_blocks_follow_each_other_the_last_holds_the_end_and_each_end_is_seen_once_a_pass()
    {
        var a = new AnimMgr();
        bool first, last;
        a.FrameBegin(0.2f, 10);
        // With 10 frames, t 0.2 is frame 2, halfway into the first block of 4: subT 0.5 and first
        // set. Block 6 starts at frame 4, so it is not in frame yet.
        Assert.True(a.IsInFrame(4, out first, out last) && first && !last);
        Assert.Equal(0.5f, a.subT);
        Assert.False(a.IsInFrame(6));
        Assert.Equal(10, a.frames);
        a.FrameBegin(0.7f, 10);
        // At t 0.7 (frame 7) block 4 has ended: it reports last once with subT 1. Block 6 enters
        // at 3 of 6, so subT is 0.5 and first is set.
        Assert.True(a.IsInFrame(4, out first, out last) && !first && last && a.subT == 1);
        Assert.True(a.IsInFrame(6, out first) && first && a.subT == 0.5f);
        a.FrameBegin(1, 10);
        Assert.False(a.IsInFrame(4));
        // At the end block 4 is out, and the last block holds at subT 1, reporting last.
        Assert.True(a.IsInFrame(6, out _, out last) && last && a.subT == 1);
        a.FrameBegin(1, 10);
        Assert.False(a.IsInFrame(4));
        // A second pass at t 1 keeps the last block in frame, but last is not reported again.
        Assert.True(a.IsInFrame(6, out _, out last) && !last);
        a.FrameBegin(0.1f, 10);
        // A lower t starts a new pass, so block 4 reports first again.
        Assert.True(a.IsInFrame(4, out first) && first);
    }
}
