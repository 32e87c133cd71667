/*
 * Drives a hosted game through the player sub's computer terminal. Each test sits at the computer,
 * presses arrow keys one frame apart, and checks the drawn screen text, the row labels and pips,
 * and the menu stack list. Several tests also write synced fields or call server RPCs directly, to
 * check that a player who is not sitting redraws from them. The Snake helpers share the head and
 * dir fields and read the 12 by 12 board back from its pixel colours to steer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet;
using FishNet.Object;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ComputerTests
{
    readonly SubBehaviour sub;
    /// <summary>
    /// Not readonly: the cabinet test points it at a second sub's computer, and Pip, Rows, Snake
    /// and Sit all read it.
    /// </summary>
    ComputerBehavior computer;

    /// <summary>
    /// Waits 700 frames after hosting before looking up the sub; Single throws if there is no
    /// player sub or more than one.
    /// </summary>
    public ComputerTests()
    {
        Game.Start();
        Play.Run("frames 2");
        Play.Click("Host");
        Play.Run("frames 700");
        sub = SubBehaviour.idToSub.Values.Single(s => s.isPlayerSub.Value);
        computer = Computer(sub);
    }

    /// <summary>
    /// Single fails the test if the tiler holds no computer tile or more than one.
    /// </summary>
    static ComputerBehavior Computer(SubBehaviour s) => s.tiler.allTiles.Single(t => t.typeId.Value == Computers.Computer).GetComponent<ComputerBehavior>();
    static string Screen => Device.ScreenText();
    /// <summary>
    /// Runs one frame after each key, so every press is handled before the next one.
    /// </summary>
    static void Keys(params string[] keys) { foreach (var k in keys) Play.Run("key " + k, "frames 1"); }
    /// <summary>
    /// Index of the first lit four-row pip, or -1 when none is lit; for example 3 after Up wraps
    /// from the top row.
    /// </summary>
    int Pip => computer.txt4RowPips.FindIndex(p => p.enabled);
    string[] Rows(List<TMPro.TMP_Text> labels) => labels.Select(l => l.text).ToArray();

    /// <summary>Walks up beside the computer's seat, faces it and clicks it.</summary>
    void Sit()
    {
        var seat = computer.seat.transform;
        // Stands 0.7 units against the seat's right axis and faces a point 0.3 above the seat, so
        // the prompt targets it.
        Play.Teleport(seat.position - seat.right * 0.7f + Vector3.up * 0.1f);
        Play.Face(seat.position + Vector3.up * 0.3f);
        Assert.Contains("LMB: Use Computer", Screen);
        Play.Run("click", "frames 30");
        // Seating is confirmed through the synced sitter connection id, which must be the local
        // client's.
        Assert.Equal(InstanceFinder.ClientManager.Connection.ClientId, computer.seat.sitterConnId.Value);
    }

    [Fact]
    public void Computer_sitting_shows_its_main_menu_an_entry_opens_its_screen_and_left_goes_back()
    {
        // The splash shows first; each Right opens the highlighted entry one level deeper, and
        // Left goes back one level.
        Sit();
        Assert.Contains("text \"SUB-OS\nRight: start\"", Screen);
        Keys("RightArrow");
        Assert.Contains("text \"Functions\"", Screen);
        Assert.Equal(new[] { "Power", "Microwave", "Snake", "B" }, Rows(computer.txt4RowLabels));
        Keys("RightArrow");
        Assert.Contains("text \"Select Room\"", Screen);
        Keys("LeftArrow");
        Assert.Contains("text \"Functions\"", Screen);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Screen_switching_wraps_the_menu_rows_follows_the_synced_stack_and_left_from_the_menu_shows_the_splash()
    {
        Sit();
        // Up from the top row wraps the pip to the last of the four rows.
        Keys("RightArrow", "UpArrow");
        Assert.Equal(3, Pip);
        Keys("RightArrow");
        // Right on that last row leaves the stack holding one entry, so that row opens nothing
        // here.
        Assert.Equal(new[] { 0 }, computer.menuStack);
        // Down wraps to row 0, then two Rights open Select Room and the first room's cabinet
        // devices, which are titled with the room's name.
        Keys("DownArrow", "RightArrow", "RightArrow");
        Assert.Equal(new[] { 0, 1, 2 }, computer.menuStack);
        Assert.Equal("Workshop", computer.txtTitle.text);
        Keys("LeftArrow");
        Assert.Equal("Select Room", computer.txtTitle.text);
        // Once the stack is empty, the splash is drawn.
        Keys("LeftArrow", "LeftArrow");
        Assert.Empty(computer.menuStack);
        Assert.True(computer.splash.enabled);
        Play.Run("key Tab", "frames 2");
        // After standing up, the entry is added straight to the list rather than by key presses;
        // facing the screen shows the redrawn Functions menu.
        computer.menuStack.Add(0);
        Play.Face(computer.txtTitle.transform.position);
        Assert.Contains("text \"Functions\"", Screen);
    }

    [Fact]
    public void Recipes_lists_the_printable_item_definitions_eight_at_a_time_and_right_sets_the_microwaves_recipe()
    {
        // A missing print cost component or list makes the comparison false, so those definitions
        // are left out; the later assertions need more than eight recipes.
        var recipes = ItemDefinition.definitions.Values.Where(d => d.Get<ItemDataPrintCost>()?.costs?.Count > 0).ToList();
        // The microwave is joined by its own area; until it is, the computer gets a bare one to set.
        var microwave = computer.microwaveBehavior;
        if (microwave == null)
        {
            var go = new GameObject("Microwave");
            // The object is created inactive, so Unity does not wake the added components; they
            // only serve as the field's target.
            go.SetActive(false);
            (microwave = computer.microwaveBehavior = go.AddComponent<MicrowaveBehavior>()).ingredientsBehavior = go.AddComponent<MicrowaveIngredientsBehavior>();
        }
        Sit();
        Keys("RightArrow", "DownArrow", "RightArrow");
        Assert.Contains("text \"Recipes\"", Screen);
        // The first eight recipes are shown, with the more-below marker lit.
        Assert.Equal(recipes.Take(8).Select(d => d.displayName), Rows(computer.txt8RowLabels));
        Assert.True(computer.pipMoreDown.enabled);
        Assert.Equal(recipes[0].description, ((ComputerScreenRecipes)computer.screenBehaviors[4]).desc.text);
        // Right stores the highlighted recipe's id in the microwave's printItemId and lights that
        // row's background.
        Keys("RightArrow");
        Assert.Equal(recipes[0].id, microwave.printItemId.Value);
        Assert.True(computer.txt8Bgs[0].enabled);
        // Up from the first row wraps to the last recipe: the window shows the final eight, the
        // pip sits on row 7 and the more-above marker lights.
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
        // Three devices leave the fourth label empty; the right-hand column shows each device's
        // power state.
        Assert.Equal(new[] { "Battery Charger", "Ceiling Light", "Ceiling Light", "" }, Rows(computer.txt4RowLabels));
        Assert.Equal("on", computer.txt4RowRs[1].text);
        Keys("DownArrow");
        // The pip and the synced selectedRow move together on the same press.
        Assert.Equal((1, 1), (Pip, devices.selectedRow.Value));
        Keys("RightArrow");
        Assert.Equal("off", computer.txt4RowRs[1].text);
        // A row set on the synced value does not move the sitter's own pip; after Tab stands the
        // player up, the pip follows the synced row.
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
        // Two cabinet rooms leave two empty rows and no more-below marker.
        Assert.Equal(new[] { "Workshop", "Bridge", "", "" }, Rows(computer.txt4RowLabels));
        Assert.False(computer.pipMoreDown.enabled);
        Play.Run("key Tab", "frames 2");

        // A second sub with six cabinets in a row and a computer.
        var spawner = new GameObject("Sub Spawner", typeof(NetworkObject)).AddComponent<SubSpawner>();
        spawner.transform.position = new Vector3(0, 0, 30);
        (spawner.subPrefab, spawner.initialHoles, spawner.debug_label) = (Assets.Find<GameObject>("Sub"), new List<Transform>(), "Cabinets");
        SubTiler.TilerPiece Piece(int id, int x) => new SubTiler.TilerPiece { id = id, pos = new Vector3Int(x, 0, 0), data = new List<SubTileData>() };
        // Six cabinet pieces at x 1 to 6, each passed to Room with i and "Room i", plus a computer
        // at x 0; the sub is found again by its debug label.
        spawner.pieces = Enumerable.Range(1, 6).Select(i => Piece(Power.Cabinet, i).Room(i, "Room " + i)).Append(Piece(Computers.Computer, 0)).ToList();
        InstanceFinder.ServerManager.Spawn(spawner.gameObject);
        Play.Run("frames 10");
        computer = Computer(SubBehaviour.idToSub.Values.Single(s => s.debug_label.Value == "Cabinets"));
        computer.seat.TakeSeat();
        Play.Run("frames 10");
        Keys("RightArrow", "RightArrow");
        Assert.Equal(new[] { "Room 1", "Room 2", "Room 3", "Room 4" }, Rows(computer.txt4RowLabels));
        Assert.Equal((true, false), (computer.pipMoreDown.enabled, computer.pipMoreUp.enabled));
        // With six rooms in four rows, Up from the top wraps to Room 6 on the last row, scrolling
        // the window to Rooms 3 to 6.
        Keys("UpArrow");
        Assert.Equal(new[] { "Room 3", "Room 4", "Room 5", "Room 6" }, Rows(computer.txt4RowLabels));
        Assert.Equal((3, false, true), (Pip, computer.pipMoreDown.enabled, computer.pipMoreUp.enabled));
        Keys("DownArrow");
        Assert.Equal(new[] { "Room 1", "Room 2", "Room 3", "Room 4" }, Rows(computer.txt4RowLabels));
        // Three Downs reach row 3, and the fourth scrolls the window by one row, so the pip rests
        // on Room 5.
        Keys("DownArrow", "DownArrow", "DownArrow", "DownArrow");
        Assert.Equal(("Room 2", 3), (computer.txt4RowLabels[0].text, Pip));
        Keys("RightArrow");
        Assert.Equal(5, ((ComputerScreenCabDevices)computer.screenBehaviors[2]).cabId.Value);
        Assert.Equal(new[] { 0, 1 }, computer.menuStack);
        Play.Run("key Tab", "frames 2");
        Assert.Empty(Debug.Errors);
    }

    /// <summary>A remote sitter's server RPC arriving: the server runs it, as the network would.</summary>
    static void FromPeer(object target, string rpc, params object[] args) => target.GetType().GetMethod(rpc, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

    ComputerScreenSnake Snake => (ComputerScreenSnake)computer.screenBehaviors[3];
    /// <summary>
    /// The snake tests start here because OpenSnake finds a one-cell snake at (6,6) heading right;
    /// Go keeps both fields in step with the board.
    /// </summary>
    Vector2Int head = new(6, 6), dir = Vector2Int.right; // board cells: x to the right, y down from the top row

    /// <summary>The board's cells drawn in that colour.</summary>
    HashSet<Vector2Int> Cells(Color c) => Enumerable.Range(0, 144).Where(i => Snake.pxRoot.GetChild(i).GetComponent<RawImage>().color == c.WithA(0.3f)).Select(i => new Vector2Int(i % 12, i / 12)).ToHashSet();

    /// <summary>Free cells straight ahead of the head that way.</summary>
    int Room(Vector2Int d)
    {
        int n = 0;
        // Stops at the board edge or a white cell; from (6,6) heading right on an empty row this
        // counts (7,6) to (11,6), which is 5.
        for (var c = head + d; c.x is >= 0 and < 12 && c.y is >= 0 and < 12 && !Cells(Color.white).Contains(c); c += d) n++;
        return n;
    }

    /// <summary>Presses the arrow for d (unless heading so) and waits a step: the new head, or null at the game's end.</summary>
    Vector2Int? Go(Vector2Int d)
    {
        var before = Cells(Color.white);
        if (d != dir) Play.Run("key " + (d.x > 0 ? "RightArrow" : d.x < 0 ? "LeftArrow" : d.y > 0 ? "DownArrow" : "UpArrow"));
        // The first check runs before any frame passes, and a frame follows each check, for up to
        // 40 frames.
        for (int n = 0; n < 40; n++, Play.Run("frames 1"))
        {
            if (Snake.deathScore.Value > 0) return null;
            var now = Cells(Color.white);
            if (now.SetEquals(before)) continue;
            // A step adds exactly one white cell, the new head, whether the tail moved or the
            // snake grew; dir is taken from the actual move, so a refused turn leaves the old
            // heading.
            var h = now.Except(before).Single();
            dir = h - head;
            return head = h;
        }
        throw new Xunit.Sdk.XunitException("no step");
    }

    /// <summary>Steers to the apple until the snake has eaten it.</summary>
    void Eat()
    {
        int length = Cells(Color.white).Count;
        var apple = Cells(Color.red).Single();
        while (Cells(Color.white).Count == length)
        {
            // Tries, in order, toward the apple along x, then along y, then straight on, then both
            // sideways; with the head at (6,5) heading up and the apple at (3,4), the first try is
            // (-1,0).
            var ds = new[] { new Vector2Int(Math.Sign(apple.x - head.x), 0), new Vector2Int(0, Math.Sign(apple.y - head.y)), dir, new Vector2Int(dir.y, dir.x), new Vector2Int(-dir.y, -dir.x) };
            // A zero candidate means the head is already level with the apple on that axis;
            // reversing and blocked directions are skipped, and a step that ends the game fails
            // the test.
            Assert.NotNull(Go(ds.First(d => d != Vector2Int.zero && d != -dir && Room(d) > 0)));
        }
        Assert.Equal(length + 1, Cells(Color.white).Count);
    }

    void OpenSnake()
    {
        Sit();
        UnityEngine.Random.InitState(5);
        // Functions, down twice to Snake, then open it.
        Keys("RightArrow", "DownArrow", "DownArrow", "RightArrow");
        Assert.Equal(new[] { head }, Cells(Color.white));
    }

    [Fact]
    public void Snake_the_arrows_steer_food_grows_it_the_wall_ends_it_and_observers_draw_the_synced_screen()
    {
        OpenSnake();
        Assert.Equal(new Vector2Int(6, 5), Go(new Vector2Int(0, -1))); // up
        Eat();
        int length;
        // Records the white count before each step and keeps heading straight until the wall ends
        // the game.
        do length = Cells(Color.white).Count; while (Go(dir) != null);
        Play.Run("frames 1");
        Assert.Contains($"text \"Score: {length}\"", Screen);
        Play.Run("frames 80");
        Keys("LeftArrow");
        Assert.Equal(new[] { 0 }, computer.menuStack);
        Play.Run("key Tab", "frames 2", "peer Bob");
        // A second client joins after the host stands up, and the seat goes to that client's
        // connection, so the host only watches.
        computer.seat.TakeSeat(InstanceFinder.ServerManager.Clients.Values.Single(c => !c.IsLocalClient));
        FromPeer(computer, "AddMenuStackRPC", 3);
        // Sets child 51, cell (3,4), to 4, which draws it red; every other cell stays black.
        FromPeer(Snake, "SetPixel", 4 * 12 + 3, (byte)4);
        Play.Run("frames 2");
        Assert.Equal(new[] { new Vector2Int(3, 4) }, Cells(Color.red));
        Assert.Equal(143, Cells(Color.black).Count);
        FromPeer(Snake, "SetDeathScore", 5);
        Play.Run("frames 2");
        Assert.Contains("text \"Score: 5\"", Screen);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Snake_grows_by_each_apple_cannot_reverse_once_three_long_and_running_into_itself_ends_the_game()
    {
        OpenSnake();
        // One step, then four apples, bring the snake to five cells.
        Go(dir);
        for (int i = 0; i < 4; i++) Eat();
        // Picks the non-reversing direction with the most free cells ahead.
        Vector2Int Widest(params Vector2Int[] ds) => ds.Where(x => x != -dir).OrderByDescending(Room).First();
        var d = Widest(Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right);
        Go(d);
        var ahead = head + d;
        // The opposite arrow is ignored and the snake carries on to the cell ahead.
        Assert.Equal(ahead, Go(-d)); // no reversal
        var p = Widest(new Vector2Int(d.y, d.x), new Vector2Int(-d.y, -d.x));
        Go(p);
        ahead = head + p;
        Assert.Equal(ahead, Go(-p));
        // After q and -p, the -q turn enters the cell the head held three steps earlier, which the
        // five-cell body still fills.
        var q = Widest(d, -d);
        Go(q);
        Go(-p);
        int length = Cells(Color.white).Count;
        Assert.Null(Go(-q));
        Play.Run("frames 1");
        Assert.Equal(length - 1, Snake.deathScore.Value);
        Assert.Contains($"text \"Score: {length - 1}\"", Screen);
    }

    [Fact]
    public void Tutorial_each_state_slides_the_panel_from_the_last_location_to_its_own_over_1_1_seconds()
    {
        var tutorial = sub.tiler.allTiles.Single(t => t.typeId.Value == Interaction.Tutorial).GetComponentInChildren<TutorialScreenBehavior>();
        Play.Teleport(new Vector3(-1.5f, -0.45f, -0.5f));
        Play.Face(tutorial.btnState0.transform.position);
        Play.Run("mouse 960 540", "click");
        // Waits frame by frame until t seconds have passed since the last state change.
        void Until(float t) { while (Time.time - tutorial.timeStateChanged < t) Play.Run("frames 1"); }
        Until(0.55f);
        var (from, to) = (tutorial.stateLocations[0].position, tutorial.stateLocations[1].position);
        // Halfway through the 1.1 s slide, the panel stands at the midpoint between the two
        // locations.
        Assert.True((Vector3.Lerp(from, to, 0.5f) - tutorial.transform.position).magnitude < 0.005f);
        Until(1.05f);
        // No state screen shows just before the slide ends; just after it, state 1's screen shows
        // and the panel has arrived.
        Assert.DoesNotContain(tutorial.stateScreens, s => s.activeSelf);
        Until(1.12f);
        Assert.True(tutorial.stateScreens[1].activeSelf);
        Assert.True((to - tutorial.transform.position).magnitude < 0.02f);
    }
}
