/*
 * Drives the game the way a player would, through Game.Start, Play.Run command strings and clicks,
 * and reads inventory state back through Slots and S, which print each slot as countxid or a dash.
 * InventoryTests act only through input. Each test hosts and waits for a body with Printed, aims
 * and clicks with Use, and presses on one hotbar slot and lets go over another point with Drag.
 * InvActionRuleTests skip input altogether. They build InvAction values and hand them to
 * ContainerManager.TryPerformAction on containers they create, so merge, split, swap, restriction,
 * spawn and destroy rules are checked one action at a time.
 */
using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using static ContainerManager;
using Obj = UnityEngine.Object;

/// <summary>The host's body takes, selects, drags, equips, drops and trashes items as a player does: with the number keys,
/// the scroll wheel, the hotbar under the pointer (AltCursor) and the starter sub's crates, scrap box and trashcan.</summary>
public class InventoryTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test starts from its own fresh game on
    /// the menu.
    /// </summary>
    public InventoryTests() { Game.Start(); Play.Run("frames 2"); }

    /// <summary>
    /// Formats interpolated numbers with the invariant culture, so Play.Run always gets a dot as
    /// the decimal point whatever the machine's culture. Play.Run throws ArgumentException for a
    /// number it cannot read.
    /// </summary>
    static string F(FormattableString s) => FormattableString.Invariant(s);

    static P_PlayerInvController Printed()
    {
        Play.Click("Host");
        // If P_PlayerInvController.me is still null after 700 frames, the test fails here with a
        // plain message rather than with a NullReferenceException further on.
        Play.Run("frames 700");
        return P_PlayerInvController.me ?? throw new Xunit.Sdk.XunitException("no body was handed over");
    }

    /// <summary>Turns body and head to look at target, then clicks it (holding Ctrl when asked).</summary>
    static void Use(Component target, float height = 0.3f, bool ctrl = false)
    {
        var me = PControllerManager.me;
        // d runs from the main camera to a point height units above the target's pivot; picking up
        // a dropped item uses 0.5 instead of the default 0.3.
        var d = target.transform.position + Vector3.up * height - Camera.main.transform.position;
        // atan2(x, z) is Unity's heading, measured from +z toward +x; DeltaAngle gives the signed
        // shortest turn in -180..180, so a target at heading 350 seen from a body at 10 gives -20,
        // not 340.
        var yaw = Mathf.DeltaAngle(me.transform.eulerAngles.y, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
        // Elevation is negated because a positive local x rotation tips the head down; a point 1
        // up and 1 away from a level head gives -45.
        var pitch = Mathf.DeltaAngle(me.headTransform.localEulerAngles.x, -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg);
        // Look input is multiplied by the sensitivity (at sense 0.2, MenuTests sees Look 10 turn
        // the body 2 degrees), so dividing by sense makes the turn come out as yaw and pitch.
        var s = EscapeMenuSettingsPage.sense;
        // Look is held for one frame and released before the click. Without Ctrl, "frames 0" takes
        // the place of the Ctrl press so the sequence keeps its shape, and "release SelectCtl" is
        // sent either way.
        Play.Run(F($"action Look {yaw / s} {-pitch / s}"), "frames 1", "release Look", "frames 2", ctrl ? "action SelectCtl" : "frames 0", "click", "release SelectCtl", "frames 2");
    }

    /// <summary>
    /// With which null, any object of T matches; LINQ First throws when nothing matches, which
    /// fails the test.
    /// </summary>
    static T One<T>(Func<T, bool> which = null) where T : Obj => Obj.FindObjectsOfType<T>().First(which ?? (_ => true));
    /// <summary>
    /// A crate also matches when its first slot is empty, so the same crate is still found after
    /// its item has been taken; if several qualify, the first one found wins.
    /// </summary>
    static CrateBehavior Crate(int id) => One<CrateBehavior>(c => c.containerSpawner[0]?.id == id || c.containerSpawner[0] == null);

    /// <summary>The hands, hotbar and equipment slots in combined order, as "count id" or "-".</summary>
    static string Slots(P_PlayerInvController inv) => string.Join(" ", Enumerable.Range(0, 11).Select(i =>
    {
        // Maps combined index 0..10 to a container and an index within it; an empty slot reads as
        // null and prints as a dash.
        var (_, ix, c) = inv.CombinedIxToContainerIdAndIndex(i);
        return c[ix] is Item it ? $"{it.count}x{it.id}" : "-";
    }));

    static Vector2 Slot(int ix)
    {
        // hotbarIx on a UI slot is not always the combined index that Slots prints: a drag onto
        // Slot(9) lands in combined index 0.
        var slot = One<InvSlotUI>(s => s.hotbarIx == ix);
        // ScreenRect returns a nullable rect, and .Value throws when it gives none; the pointer
        // goes to the rect's centre.
        return Device.ScreenRect((RectTransform)slot.transform, slot.GetComponentInParent<Canvas>(), Camera.main).Value.center;
    }

    /// <summary>Presses over slot from, then lets go over the point to() gives once the drag has begun.</summary>
    static void Drag(int from, Func<Vector2> to)
    {
        var a = Slot(from);
        // The press is held for two frames before to() is called, so the drag is already under way
        // when the target is worked out.
        Play.Run(F($"mouse {a.x} {a.y}"), "frames 2", "action Select", "frames 2");
        // to() runs only now, so a target such as the Drop label is looked up during the drag.
        var b = to();
        Play.Run(F($"mouse {b.x} {b.y}"), "frames 2", "release Select", "frames 3");
    }

    [Fact]
    public void Number_keys_and_the_scroll_wheel_select_a_hotbar_slot_and_the_selected_item_is_drawn_in_the_hand()
    {
        var inv = Printed();
        var held = inv.GetComponent<PController_HeldItemRenderer>();
        // The first use of the scrap box fills slot 1 with 20 of id 1; number keys count from 1,
        // so "key 2" selects index 1.
        Use(One<Interactable_InfiniteItemBox>());
        Play.Run("key 2", "frames 2");
        Assert.Equal(1, inv.SelectedHotbarSlot);
        Assert.Equal("Held object - TMP - Item Scrap(Clone)", held.renderedGo.name);
        Assert.NotNull(Play.Find("Scrap"));
        Play.Run("scroll 1", "frames 2");
        Assert.Equal(2, inv.SelectedHotbarSlot);
        // Slot 2 is empty, so nothing is drawn. == null is used because Unity's overloaded == also
        // counts a destroyed object as null, which Assert.Null would not.
        Assert.True(held.renderedGo == null);
        Play.Run("scroll -1", "frames 2");
        Assert.Equal(1, inv.SelectedHotbarSlot);
        // Unity's Vector3 == compares within a small tolerance.
        Assert.True(held.handTransform.position == held.renderedGoParent.transform.position);
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void The_scrap_box_fills_the_selected_hotbar_slot_when_it_is_empty()
    {
        var inv = Printed();
        Play.Run("key 4", "frames 2");
        Use(One<Interactable_InfiniteItemBox>());
        // "key 4" selects index 3, and the box's 20 land there with every other combined slot
        // still empty.
        Assert.Equal("- - - 20x1 - - - - - - -", Slots(inv));
    }

    [Fact]
    public void Dragging_merges_stacks_up_to_the_stack_size_moves_swaps_and_a_restricted_slot_refuses_the_item()
    {
        var inv = Printed();
        var box = One<Interactable_InfiniteItemBox>();
        Use(box);
        // The plain use puts 20 of id 1 in slot 1; the Ctrl use adds 1 of id 1 in slot 2.
        Use(box, ctrl: true);
        Assert.Equal("- 20x1 1x1 - - - - - - - -", Slots(inv));
        // AltCursor frees the pointer from the centre so the hotbar can be pressed; it stays held
        // for all four drags.
        Play.Run("action AltCursor", "frames 2");
        // Dropping 20 onto 1 of the same id would make 21, over the stack size of 20, so slot 2
        // fills to 20 and slot 1 keeps the 1 left over.
        Drag(1, () => Slot(2));
        Assert.Equal("- 1x1 20x1 - - - - - - - -", Slots(inv));
        Drag(2, () => Slot(5));
        Assert.Equal("- 1x1 - - - 20x1 - - - - -", Slots(inv));
        // Slot 1 fills to 20 and the leftover 1 stays in slot 5, so the merge looks like a swap.
        Drag(5, () => Slot(1));
        Assert.Equal("- 20x1 - - - 1x1 - - - - -", Slots(inv));
        Drag(1, () => Slot(9));
        Assert.Equal("20x1 - - - - 1x1 - - - - -", Slots(inv));
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void The_ADS_press_moves_the_selected_item_into_the_equipment_slot_that_takes_it_and_a_worn_suit_shows_on_the_body()
    {
        var inv = Printed();
        Use(Crate(7));
        // ADS moves the selected id-7 item to combined index 9, where it is worn, which switches
        // dive_suit on and hair_01 off and leaves the head camera unblurred under water.
        Play.Run("key 2", "frames 2", "action ADS", "frames 2", "release ADS", "frames 2");
        Assert.Equal("- - - - - - - - - 1x7 -", Slots(inv));
        var character = PControllerManager.me.animator.transform;
        Assert.True(character.Find("dive_suit").gameObject.activeSelf);
        Assert.False(character.Find("hair_01").gameObject.activeSelf);
        Assert.False(PControllerManager.me.headCameraPoint.blurryUnderWater);
    }

    [Fact]
    public void An_item_let_go_over_the_drop_zone_lies_in_the_world_and_interacting_with_it_takes_it_back()
    {
        var inv = Printed();
        Use(One<Interactable_InfiniteItemBox>());
        Play.Run("action AltCursor", "frames 2");
        // Letting go over the Drop label empties every slot and puts all 20 into the world as one
        // DroppedItemBehavior.
        Drag(1, () => Play.Find("Drop").Value);
        var dropped = One<DroppedItemBehavior>();
        Assert.Equal(20, dropped.item.Value.count);
        Assert.Equal("- - - - - - - - - - -", Slots(inv));
        // Releasing AltCursor gives back the centred aim; the body then moves with Move 0 -1 for
        // 30 frames before aiming at the item 0.5 above its pivot.
        Play.Run("release AltCursor", "action Move 0 -1", "frames 30", "release Move");
        Use(dropped, 0.5f);
        // Taking the item back fills slot 1 and removes the object from the world.
        Assert.Equal("- 20x1 - - - - - - - - -", Slots(inv));
        Assert.Empty(Obj.FindObjectsOfType<DroppedItemBehavior>());
    }

    [Fact]
    public void A_crate_trades_with_the_selected_slot_the_trashcan_destroys_a_stack_or_one_with_ctrl_and_the_box_gives_a_full_stack()
    {
        var inv = Printed();
        var crate = Crate(7);
        // The first use takes the crate's 1 of id 7 into combined index 0 and empties the crate's
        // first slot; the second use puts it back.
        Use(crate);
        Assert.Equal("1x7 - - - - - - - - - -", Slots(inv));
        Assert.Null(crate.containerSpawner[0]);
        Use(crate);
        Assert.Equal(7, crate.containerSpawner[0].id);
        Assert.Equal("- - - - - - - - - - -", Slots(inv));

        Use(One<Interactable_InfiniteItemBox>());
        // "key 2" runs no frames of its own; the Use that follows runs its frames before it
        // clicks.
        Play.Run("key 2");
        var trashcan = One<Interactable_Trashcan>();
        // With Ctrl the trashcan destroys one item, turning 20 into 19; without Ctrl it destroys
        // the whole stack.
        Use(trashcan, ctrl: true);
        Assert.Equal("- 19x1 - - - - - - - - -", Slots(inv));
        Use(trashcan);
        Assert.Equal("- - - - - - - - - - -", Slots(inv));
    }
}

/// <summary>InvAction's rules, on containers the host's ContainerManager makes.</summary>
public class InvActionRuleTests
{
    /// <summary>
    /// The host's ContainerManager, taken after five frames of hosting; every container in these
    /// tests is created on it.
    /// </summary>
    readonly ContainerManager cm;

    public InvActionRuleTests()
    {
        Game.Start();
        Play.Run("frames 2");
        Play.Click("Host");
        Play.Run("frames 5");
        cm = ContainerManager.instance;
    }

    static Item I(int id, int count) => new() { id = id, count = count };

    /// <summary>
    /// One slot per item given and no slot restrictions; a null item is an empty slot.
    /// </summary>
    ItemContainer Cont(int multiplier, params Item[] items) => Cont(new ContainerData { slotCount = items.Length, slotRestrictions = new ItemSlotRestriction[0] }, multiplier, items);
    ItemContainer Cont(ContainerData data, int multiplier, params Item[] items) => cm.idToContainer[cm.SERVER_CreateContainer(0, data, items.ToList(), multiplier, "Test")];

    /// <summary>
    /// The slots' current items are copied into the action as the expected source and destination
    /// items; amt 0 is used for whole-stack moves.
    /// </summary>
    static InvAction Move(ItemContainer a, int ai, ItemContainer b, int bi, int amt = 0) => new()
    { sourceContainerId = a.id.Value, sourceIndex = ai, sourceItem = a[ai], sourceAmt = amt, destContainerId = b.id.Value, destIndex = bi, destExpectedItem = b[bi] };

    /// <summary>
    /// Waits on Result, so each action has finished before the next line reads the containers.
    /// </summary>
    bool Do(InvAction action) => cm.TryPerformAction(action).Result;

    static string S(ItemContainer c) => string.Join(" ", Enumerable.Range(0, c.Count).Select(i => c[i] is Item it ? $"{it.count}x{it.id}" : "-"));

    [Fact]
    public void Different_stacks_swap_whole_and_the_same_item_merges_up_to_its_stack_size_leaving_the_rest()
    {
        var c = Cont(1, I(1, 15), I(12, 30), I(1, 10));
        // The two stacks have different ids, so 15x1 and 30x12 swap whole.
        Assert.True(Do(Move(c, 0, c, 1)));
        Assert.Equal("30x12 15x1 10x1", S(c));
        // The action is built before neverCombineStacks is set, so it still holds the slots as
        // they are now. With the flag set, 10x1 onto 15x1 swaps instead of merging.
        var never = Move(c, 2, c, 1);
        never.neverCombineStacks = true;
        Assert.True(Do(never));
        Assert.Equal("30x12 10x1 15x1", S(c));
        // 15 onto 10 of the same id fills the destination to 20 and leaves 5 in slot 2.
        Assert.True(Do(Move(c, 2, c, 1)));
        Assert.Equal("30x12 20x1 5x1", S(c));
    }

    [Fact]
    public void Part_of_a_stack_splits_off_onto_an_empty_slot_or_the_same_item_but_never_swaps()
    {
        var c = Cont(1, I(1, 15), null, I(12, 30), I(1, 2));
        // 4 split off 15 go to the empty slot, leaving 11. One more goes onto the 2 of id 1 in
        // slot 3, leaving 10 and making 3.
        Assert.True(Do(Move(c, 0, c, 1, 4)));
        Assert.True(Do(Move(c, 0, c, 3, 1)));
        Assert.Equal("10x1 4x1 30x12 3x1", S(c));
        // A partial amount onto a different item is refused rather than swapped.
        Assert.False(Do(Move(c, 0, c, 2, 5)));
        // This asks for 11 from a stack of 10 and is refused, even though 4 + 11 would fit under
        // 20.
        Assert.False(Do(Move(c, 0, c, 1, 11)));
        Assert.Equal("10x1 4x1 30x12 3x1", S(c));
    }

    [Fact]
    public void A_slot_restriction_refuses_an_item_it_does_not_allow_also_as_the_other_half_of_a_swap()
    {
        var suitSlot = new ItemSlotRestriction { index = 0, spriteName = "suit", allowedTags = new[] { "equip-suit" } };
        var eq = Cont(new ContainerData { slotCount = 2, slotRestrictions = new[] { suitSlot } }, 1, null, I(1, 5));
        var c = Cont(1, I(1, 20), I(7, 1));
        // Slot 0 only allows the equip-suit tag; id 1 is refused there and id 7 is taken.
        Assert.False(Do(Move(c, 0, eq, 0)));
        Assert.True(Do(Move(c, 1, eq, 0)));
        // Moving 1x7 onto 5x1 would swap 5x1 into restricted slot 0, so the whole move is refused
        // and both slots stay as they were.
        Assert.False(Do(Move(eq, 0, eq, 1)));
        Assert.Equal("1x7 5x1", S(eq));
        Assert.False(Do(Move(eq, 0, eq.MGR_ONLY_RawItem(0).container, 0)));
    }

    [Fact]
    public void The_stack_size_is_the_items_times_the_containers_multiplier_and_a_spawn_must_fit_whole_in_any_open_slot()
    {
        // Multiplier 2 doubles the stack size of id 1 in this crate from 20 to 40.
        var crate = Cont(2, I(1, 30));
        var c = Cont(1, I(1, 15), null, I(1, 20));
        // 20 onto 30 in the crate fills it to 40 and leaves 10 in slot 2.
        Assert.True(Do(Move(c, 2, crate, 0)));
        Assert.Equal("40x1", S(crate));
        // Only 20 fit in an empty slot of a multiplier-1 container, so the crate keeps 20 and c
        // becomes 15, 20, 10.
        Assert.True(Do(Move(crate, 0, c, 1)));
        Assert.Equal("20x1", S(crate));
        Assert.Equal("15x1 20x1 10x1", S(c));
        var spawn = new InvAction { sourceContainerId = SPECIALSOURCEID_SPAWN, sourceItem = I(1, 5), destContainerId = c.id.Value, destExpectedItem = SPECIALITEM_ANYOPEN };
        // A spawn of 5 fits whole in slot 0 (15 + 5 = 20). Then 11 fits in no slot, since slot 2
        // has room for 10, and is refused. Then 10 fills slot 2.
        Assert.True(Do(spawn));
        spawn.sourceItem = I(1, 11);
        Assert.False(Do(spawn));
        spawn.sourceItem = I(1, 10);
        Assert.True(Do(spawn));
        Assert.Equal("20x1 20x1 20x1", S(c));
        // SPECIALDEST_DESTROY as the destination takes 15 off the crate's 20, leaving 5.
        var trash = Move(crate, 0, crate, 0, 15);
        trash.destContainerId = SPECIALDEST_DESTROY;
        Assert.True(Do(trash));
        Assert.Equal("5x1", S(crate));
    }

    [Fact]
    public void A_move_shows_at_once_as_an_override_until_the_server_answers_and_a_refused_one_is_taken_back()
    {
        var (a, b) = (Cont(1, I(1, 7)), Cont(1, new Item[] { null }));
        // synced starts non-null, so Assert.Null below can pass only if the handler ran; shown
        // starts null, so shown.count would throw if it never ran.
        Item shown = null, synced = I(0, 0);
        System.Threading.Tasks.Task<bool> back = null;
        // While the server applies the move (its source first), the client shows the destination's prediction and sends
        // the move back, which the server, whose destination is still empty, refuses.
        a.MGR_ONLY_items.OnChange += (_, _, _, _, _) =>
        {
            (shown, synced) = (b[0], b.MGR_ONLY_RawItem(0));
            // ??= sends the move back only once, however often OnChange fires.
            back ??= cm.TryPerformAction(Move(b, 0, a, 0));
        };
        Assert.True(Do(Move(a, 0, b, 0)));
        // Through its override, b showed 7 while b's raw item was still null.
        Assert.Equal(7, shown.count);
        Assert.Null(synced);
        // The move back is refused, the first move stands, and every override slot in both
        // containers is null again.
        Assert.False(back.Result);
        Assert.Equal("-", S(a));
        Assert.Equal("7x1", S(b));
        Assert.All(a.MGR_ONLY_overrides.Concat(b.MGR_ONLY_overrides), Assert.Null);
    }
}
