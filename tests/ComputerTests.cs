using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Object;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ComputerTests : IDisposable
{
    readonly PControllerManager body;
    readonly SubBehaviour sub;
    ComputerBehavior computer;

    public ComputerTests()
    {
        Game.Start();
        Play.Run("frames 2");
        Play.Click("Host");
        Play.Run("frames 700");
        body = PControllerManager.me;
        sub = SubBehaviour.idToSub.Values.Single(s => s.isPlayerSub.Value);
        computer = Computer(sub);
    }

    public void Dispose() => Seat.anyActiveSeats = false;

    static ComputerBehavior Computer(SubBehaviour s) => s.tiler.allTiles.Single(t => t.typeId.Value == Computers.Computer).GetComponent<ComputerBehavior>();
    static string Screen => Device.ScreenText();
    static void Keys(params string[] keys) { foreach (var k in keys) Play.Run("key " + k, "frames 1"); }
    int Pip => computer.txt4RowPips.FindIndex(p => p.enabled);
    string[] Rows(List<TMPro.TMP_Text> labels) => labels.Select(l => l.text).ToArray();

    void Face(Vector3 target)
    {
        var d = target - body.headTransform.position;
        float s = EscapeMenuSettingsPage.sense;
        var dx = Mathf.DeltaAngle(body.transform.eulerAngles.y, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg) / s;
        var dy = -Mathf.DeltaAngle(body.headTransform.localEulerAngles.x, -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg) / s;
        Play.Run(FormattableString.Invariant($"action Look {dx} {dy}"), "frames 1", "release Look", "frames 2");
    }

    void Teleport(Vector3 p)
    {
        body.transform.position = body.physicsProxy.transform.position = p + Vector3.up * 0.1f;
        body.GetComponent<PController_PosSync>().OnTeleport();
        Play.Run("frames 30");
    }

    /// <summary>Walks up beside the computer's seat, faces it and clicks it.</summary>
    void Sit()
    {
        var seat = computer.seat.transform;
        Teleport(seat.position - seat.right * 0.7f);
        Face(seat.position + Vector3.up * 0.3f);
        Assert.Contains("LMB: Use Computer", Screen);
        Play.Run("click", "frames 30");
        Assert.Equal(InstanceFinder.ClientManager.Connection.ClientId, computer.seat.sitterConnId.Value);
    }

    [Fact]
    public void Computer_sitting_shows_its_main_menu_an_entry_opens_its_screen_and_left_goes_back()
    {
        Sit();
        Assert.Contains("text \"SUB-OS\nRight: start\"", Screen);
        Keys("RightArrow");
        Assert.Contains("text \"Functions\"", Screen);
        Assert.Equal(new[] { "Power", "Microwave", "Snake", "B" }, Rows(computer.txt4RowLabels));
        Keys("RightArrow");
        Assert.Contains("text \"Select Room\"", Screen);
        Keys("LeftArrow");
        Assert.Contains("text \"Functions\"", Screen);
        Assert.DoesNotContain("text \"Select Room\"", Screen);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Screen_switching_wraps_the_menu_rows_follows_the_synced_stack_and_left_from_the_menu_shows_the_splash()
    {
        Sit();
        Keys("RightArrow", "UpArrow");
        Assert.Equal(3, Pip);
        Keys("RightArrow");
        Assert.Equal(new[] { 0 }, computer.menuStack);
        Keys("DownArrow", "RightArrow", "RightArrow");
        Assert.Equal(new[] { 0, 1, 2 }, computer.menuStack);
        Assert.Equal("Workshop", computer.txtTitle.text);
        Keys("LeftArrow");
        Assert.Equal("Select Room", computer.txtTitle.text);
        Keys("LeftArrow", "LeftArrow");
        Assert.Empty(computer.menuStack);
        Assert.True(computer.splash.enabled);
        Assert.False(computer.txtTitle.enabled);
        Play.Run("key Tab", "frames 2");
        computer.menuStack.Add(0);
        Play.Run("frames 2");
        Assert.Contains("text \"Functions\"", Screen);
    }

    /// <summary>A microwave for the recipes screen to set, when the sub's own is not joined yet.</summary>
    MicrowaveBehavior Microwave()
    {
        if (computer.microwaveBehavior != null) return computer.microwaveBehavior;
        var go = new GameObject("Microwave");
        go.SetActive(false);
        var m = go.AddComponent<MicrowaveBehavior>();
        m.ingredientsBehavior = go.AddComponent<MicrowaveIngredientsBehavior>();
        return computer.microwaveBehavior = m;
    }

    [Fact]
    public void Recipes_lists_the_printable_item_definitions_eight_at_a_time_and_right_sets_the_microwaves_recipe()
    {
        var recipes = ItemDefinition.definitions.Values.Where(d => d.Get<ItemDataPrintCost>()?.costs?.Count > 0).ToList();
        var microwave = Microwave();
        Sit();
        Keys("RightArrow", "DownArrow", "RightArrow");
        Assert.Contains("text \"Recipes\"", Screen);
        Assert.Equal(recipes.Take(8).Select(d => d.displayName), Rows(computer.txt8RowLabels));
        Assert.True(computer.pipMoreDown.enabled);
        Assert.Equal(recipes[0].description, ((ComputerScreenRecipes)computer.screenBehaviors[4]).desc.text);
        Keys("RightArrow");
        Assert.Equal(recipes[0].id, microwave.printItemId.Value);
        Assert.True(computer.txt8Bgs[0].enabled);
        Keys("UpArrow");
        Assert.Equal(recipes.Skip(recipes.Count - 8).Select(d => d.displayName), Rows(computer.txt8RowLabels));
        Assert.True(computer.txt8RowPips[7].enabled);
        Assert.True(computer.pipMoreUp.enabled);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Cabinet_devices_the_sitters_row_moves_at_once_right_cycles_the_power_and_others_follow_the_synced_row()
    {
        Sit();
        Keys("RightArrow", "RightArrow", "RightArrow");
        var devices = (ComputerScreenCabDevices)computer.screenBehaviors[2];
        var powered = sub.tiler.allTiles.Where(t => t.Get<ElectricalCabinetBehavior.ElectricalRoomAssignmentTileData>()?.roomId == 2 && t.GetComponent<PoweredTileBehavior>() != null).ToList();
        Assert.Equal(new[] { "Battery Charger", "Ceiling Light", "Ceiling Light", "" }, Rows(computer.txt4RowLabels));
        Assert.Equal("on", computer.txt4RowRs[1].text);
        Keys("DownArrow");
        Assert.Equal((1, 1), (Pip, devices.selectedRow.Value));
        Keys("RightArrow");
        Assert.Equal(0, powered[1].GetComponent<PoweredTileBehavior>().configuredPower.Value);
        Assert.Equal("off", computer.txt4RowRs[1].text);
        devices.selectedRow.Value = 2;
        Play.Run("frames 2");
        Assert.Equal(1, Pip);
        Play.Run("key Tab", "frames 2");
        Assert.Equal(2, Pip);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Power_cabinets_lists_every_cabinet_tiles_room_four_at_a_time_scrolls_and_wraps()
    {
        Sit();
        Keys("RightArrow", "RightArrow");
        Assert.Equal(new[] { "Workshop", "Bridge", "", "" }, Rows(computer.txt4RowLabels));
        Assert.False(computer.pipMoreDown.enabled);
        Play.Run("key Tab", "frames 2");

        // A second sub with six cabinets in a row and a computer.
        var spawner = new GameObject("Sub Spawner", typeof(NetworkObject)).AddComponent<SubSpawner>();
        spawner.transform.position = new Vector3(0, 0, 30);
        (spawner.subPrefab, spawner.initialHoles, spawner.debug_label) = (Assets.Find<GameObject>("Sub"), new List<Transform>(), "Cabinets");
        SubTiler.TilerPiece Piece(int id, int x) => new SubTiler.TilerPiece { id = id, pos = new Vector3Int(x, 0, 0), data = new List<SubTileData>() };
        spawner.pieces = Enumerable.Range(1, 6).Select(i => Piece(Power.Cabinet, i).Room(i, "Room " + i)).Append(Piece(Computers.Computer, 0)).ToList();
        InstanceFinder.ServerManager.Spawn(spawner.gameObject);
        Play.Run("frames 10");
        computer = Computer(SubBehaviour.idToSub.Values.Single(s => s.debug_label.Value == "Cabinets"));
        computer.seat.TakeSeat();
        Play.Run("frames 10");
        Keys("RightArrow", "RightArrow");
        Assert.Equal(new[] { "Room 1", "Room 2", "Room 3", "Room 4" }, Rows(computer.txt4RowLabels));
        Assert.Equal((true, false), (computer.pipMoreDown.enabled, computer.pipMoreUp.enabled));
        Keys("UpArrow");
        Assert.Equal(new[] { "Room 3", "Room 4", "Room 5", "Room 6" }, Rows(computer.txt4RowLabels));
        Assert.Equal((3, false, true), (Pip, computer.pipMoreDown.enabled, computer.pipMoreUp.enabled));
        Keys("DownArrow");
        Assert.Equal(new[] { "Room 1", "Room 2", "Room 3", "Room 4" }, Rows(computer.txt4RowLabels));
        Keys("DownArrow", "DownArrow", "DownArrow", "DownArrow");
        Assert.Equal(("Room 2", 3), (computer.txt4RowLabels[0].text, Pip));
        Keys("RightArrow");
        Assert.Equal(5, ((ComputerScreenCabDevices)computer.screenBehaviors[2]).cabId.Value);
        Assert.Equal("Select Room", computer.txtTitle.text);
        Assert.Equal(new[] { 0, 1 }, computer.menuStack);
        Play.Run("key Tab", "frames 2");
        Assert.Empty(Debug.Errors);
    }
}
