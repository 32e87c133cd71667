/*
 * Plays one session as a new player would: it hosts from the main menu, uses the starter sub's
 * stations, drives, opens the debug overlay and the escape menu, and requires that no error was
 * logged. The helpers look up the local body and the player sub afresh on each call. Use faces a
 * target and checks its prompt before clicking. Walk steps toward a point in the sub's frame, and
 * SitAndStand brackets an action between taking a seat and leaving it with Tab. Dispose clears the
 * static escape-menu flag so it does not carry over.
 */
using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The whole game in one run, as a new player tries it from the main menu.</summary>
public class WholeGameTests : IDisposable
{
    public WholeGameTests() { Game.Start(); Play.Run("frames 2"); }

    public void Dispose() => EscapeMenu2.showing = false;

    static PControllerManager Me => PControllerManager.me;
    static SubBehaviour Sub => SubBehaviour.idToSub.Values.Single(s => s.isPlayerSub.Value);
    static string Screen => Device.ScreenText();
    /// <summary>
    /// First rather than Single, so any one match serves. A component outside any sub tile yields a
    /// null sub and is skipped.
    /// </summary>
    static T Mine<T>() where T : Component => Object.FindObjectsOfType<T>().First(c => c.GetComponentInParent<RenderedSubTile>()?.Sub == Sub);

    /// <summary>Looks at the target, checks its prompt and clicks it.</summary>
    static void Use(Component target, string prompt, float height = 0)
    {
        Play.Face(target.transform.position + Vector3.up * height);
        // The prompt is checked before the click, so a target that is out of view fails with the
        // prompt text missing.
        Assert.Contains("LMB: " + prompt, Screen);
        Play.Run("click", "frames 10");
    }

    /// <summary>Walks to the point of the sub's frame, turning towards it as it goes.</summary>
    static void Walk(float x, float z)
    {
        var to = Sub.transform.TransformPoint(new Vector3(x, 0, z));
        // Takes at most 40 steps of 5 frames forward, refacing the point at head height each time.
        // Arrival means within 0.15 on the horizontal plane.
        for (int i = 0; i < 40 && Vector3.Distance(Me.transform.position.WithY(0), to.WithY(0)) > 0.15f; i++)
        {
            Play.Face(to.WithY(Me.headTransform.position.y));
            Play.Run("action Move 0 1", "frames 5", "release Move", "frames 1");
        }
        // On failure, the message gives the body's position in the sub's frame.
        Assert.True(Vector3.Distance(Me.transform.position.WithY(0), to.WithY(0)) <= 0.15f, $"stuck at {Sub.transform.InverseTransformPoint(Me.transform.position)}");
    }

    /// <summary>Takes the seat with a click on its prompt, then stands up with Tab.</summary>
    static void SitAndStand(string prompt, Action seated)
    {
        // The seat is found by its prompt text, among the seats of the player sub only.
        Use(Object.FindObjectsOfType<SeatInteractor>().First(s => s.seatDisplayText == prompt && s.GetComponentInParent<RenderedSubTile>().Sub == Sub), prompt);
        Play.Run("frames 30");
        Assert.True(Seat.anyActiveSeats);
        seated();
        Play.Run("key Tab", "frames 30");
        Assert.False(Seat.anyActiveSeats);
    }

    [Fact]
    public void Host_then_a_walk_through_the_starter_sub_using_its_stations_logs_no_error()
    {
        Play.Click("Host");
        Play.Run("frames 700");
        Assert.Equal(Me.headCameraPoint.transform.position, Camera.main.transform.position);

        // The box's prompt is empty, so only "LMB: " must show. Key 2 then selects the scrap it
        // gave.
        Use(Mine<Interactable_InfiniteItemBox>(), "", 0.3f);
        Play.Run("key 2", "frames 2");
        Assert.NotNull(Play.Find("Scrap"));

        var light = Mine<LightSwitchBehavior>();
        Use(light, "Turn Off");
        // Turning the switch off lists channel 0 as disabled, and turning it on empties that list.
        Assert.Contains(0, Sub.disabledLightChannels);
        Use(light, "Turn On");
        Assert.Empty(Sub.disabledLightChannels);

        SitAndStand("Use Printer Console", () => Assert.NotNull(Play.Find("Scrap")));

        var door = Mine<DoorInteractable>();
        Walk(0.8f, -0.5f);
        Use(door, "Open Door", 0.8f);
        Assert.True(door.isOpen.Value);
        Walk(-1, -0.5f);
        // The ammo container is taken beforehand, so its durability can be read after the shot.
        var ammo = Mine<GunnerSeat>().ammoContainer;
        SitAndStand("Use Computer", () => Assert.Equal(Mine<ComputerBehavior>().seat.cameraPoint.transform.position, Camera.main.transform.position));
        SitAndStand("Use Guns", () =>
        {
            Play.Run("click", "frames 10");
            Assert.True(ammo[0].durability < 1);
        });
        Walk(-2.5f, -0.4f);

        var seat = Mine<DriversSeat>();
        Use(seat.GetComponentInChildren<SeatInteractor>(), "Drive");
        Assert.Equal(seat.cameraPoint.transform.position, Camera.main.transform.position);
        // 60 frames of forward drive move the sub past 0.5 on z.
        Play.Run("action Move 0 1", "frames 60", "release Move");
        Assert.True(Sub.transform.position.z > 0.5f);
        Play.Run("key Tab", "frames 30");
        Assert.Equal(Me.headCameraPoint.transform.position, Camera.main.transform.position);

        // F1 opens the debug overlay, which must list the containers, and the second F1 closes it.
        // Then a peer joins, and the escape menu must show Bob.
        Play.Run("key F1", "frames 2");
        Assert.Contains("Containers", GUI.lines);
        Play.Run("key F1", "frames 2");
        Play.Run("peer Bob", "key Escape", "frames 10");
        Assert.NotNull(Play.Find("Bob"));
        Play.Run("key Escape", "frames 10");
        Assert.Empty(Debug.Errors);
    }
}
