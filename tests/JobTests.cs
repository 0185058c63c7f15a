/*
 * Drives the mod end to end through the Play harness, where each step sets keys, buttons, the
 * mouse position or the open panel, then runs host frames and checks the results. The checks cover
 * slot counts, player input flags, the crouch factor and the cursor preview text. JobTests follows
 * one user-visible behaviour per test. RuleTests covers the edge cases behind them: refused or
 * partial swaps, double shift-click, processing results and giving a stack back when its origin
 * slot is taken. Slot positions come from Play's fixed layout, and Wait runs enough frames to end
 * a double-click between clicks.
 */
using Engine.Input;
using Game;
using Xunit;
using static Game.BlocksManager;
using static MinecraftPcControls.Tests.Play;

namespace MinecraftPcControls.Tests;

/// <summary>One test a job of ../shared/jobs.md, through the mod as the host loads it.</summary>
public class JobTests
{
    [Fact]
    public void J1_LoadedModActsUntilUnloadedAndUnloadGivesHeldItemsBack()
    {
        // Holding Shift and C in one frame both crouches (factor 1) and leaves ToggleCrouch unset,
        // so the loaded mod has taken over both keys.
        var play = new Play();
        play.Chest.AddSlotItems(0, Stone, 40);
        play.Host.Input.KeysDown.UnionWith([Key.Shift, Key.C]);
        play.Host.Frame();
        Assert.Equal(1f, play.Host.Player.ComponentBody.TargetCrouchFactor);
        Assert.False(play.Host.ComponentInput.PlayerInput.ToggleCrouch);

        play.Host.Input.KeysDown.Clear();
        play.Open("chest");
        // Picking up the whole 40-stone stack empties the slot, so the count of 40 after OnUnload
        // shows that the held stack went back.
        play.Click(ChestSlot(0));
        Assert.Equal(0, play.Chest.GetSlotCount(0));
        play.Mod.OnUnload();
        Assert.Equal(40, play.Chest.GetSlotCount(0));

        // The panel is closed first because Shift only crouches with no panel open. With the mod
        // gone, the same keys now give no crouch and a set ToggleCrouch.
        play.Open(null);
        play.Host.Input.KeysDown.UnionWith([Key.Shift, Key.C]);
        play.Host.Frame();
        Assert.Equal(0f, play.Host.Player.ComponentBody.TargetCrouchFactor);
        Assert.True(play.Host.ComponentInput.PlayerInput.ToggleCrouch);
    }

    [Fact]
    public void J1_RefusedGuiRegistrationUndoesTheInputOneAndRethrows()
    {
        var host = new GameHost();
        // The bus wrapper throws only for the ComponentGui registration, so the input registration
        // has already happened. The C press afterwards setting ToggleCrouch shows that it was
        // undone.
        Assert.Throws<InvalidOperationException>(() => new MinecraftInventoryMod().OnLoad(new GuiRefusingBus(host.Bus), null!));
        host.Input.KeysDown.Add(Key.C);
        host.Frame();
        Assert.True(host.ComponentInput.PlayerInput.ToggleCrouch);
    }

    [Fact]
    public void J2_KeyboardAndMouseClearCrouchToggleAndPanelKeysButTouchKeepsThem()
    {
        var play = new Play();
        play.Open("chest");
        play.Host.Input.KeysDown.UnionWith([Key.C, Key.Q, Key.D1]);
        play.Host.Frame();
        PlayerInput input = play.Host.ComponentInput.PlayerInput;
        // With a panel open under keyboard and mouse, C, Q and 1 all reach the game cleared.
        Assert.Equal((false, false, null), (input.ToggleCrouch, input.Drop, input.SelectInventorySlot));

        play.Host.Input.Devices = WidgetInputDevice.Touch;
        // A frame with no keys runs before the press, so the keys go down afresh under the touch
        // device. There, key 1 selects inventory slot 0.
        play.Host.Input.KeysDown.Clear();
        play.Host.Frame();
        play.Host.Input.KeysDown.UnionWith([Key.C, Key.Q, Key.D1]);
        play.Host.Frame();
        input = play.Host.ComponentInput.PlayerInput;
        Assert.Equal((true, true, 0), (input.ToggleCrouch, input.Drop, input.SelectInventorySlot));
    }

    [Fact]
    public void J3_ShiftCrouchesOnlyWhileNoPanelIsOpen()
    {
        var play = new Play();
        play.Host.Input.KeysDown.Add(Key.Shift);
        // Shift is already held as the panel opens, yet the body does not crouch until the panel
        // closes. Releasing Shift then drops the factor back to 0.
        play.Open("chest");
        Assert.Equal(0f, play.Host.Player.ComponentBody.TargetCrouchFactor);
        play.Open(null);
        Assert.Equal(1f, play.Host.Player.ComponentBody.TargetCrouchFactor);
        play.Host.Input.KeysDown.Clear();
        play.Host.Frame();
        Assert.Equal(0f, play.Host.Player.ComponentBody.TargetCrouchFactor);
    }

    [Fact]
    public void J4_OpeningReplacesPlainSlotsInPlaceAndStockSlotsStay()
    {
        var play = new Play();
        Widget[] Slots(string panel) => [.. play.Host.Panels[panel].AllChildren.OfType<InventorySlotWidget>(), .. play.Host.Gui.ShortInventoryWidget.Children];
        // The panel is set without running a frame, so the bounds are recorded before the mod has
        // replaced anything.
        play.Host.Gui.ModalPanelWidget = play.Host.Panels["chest"];
        var before = Slots("chest").Select(slot => slot.GlobalBounds).ToArray();
        play.Host.Frame();
        // Every slot in the chest panel and the short inventory becomes the mod's type at the same
        // global bounds.
        Assert.All(Slots("chest"), slot => Assert.Equal("MinecraftSlotWidget", slot.GetType().Name));
        Assert.Equal(before, Slots("chest").Select(slot => slot.GlobalBounds));

        // In the processing panel only the first slot is replaced, and the creative panel keeps
        // the stock slot type throughout.
        play.Open("processing");
        Assert.Equal(
            ["MinecraftSlotWidget", "InventorySlotWidget"],
            play.Host.Panels["processing"].AllChildren.OfType<InventorySlotWidget>().Take(2).Select(slot => slot.GetType().Name));
        play.Open("creative");
        Assert.All(play.Host.Panels["creative"].AllChildren.OfType<InventorySlotWidget>(), slot => Assert.Equal(typeof(InventorySlotWidget), slot.GetType()));
    }

    [Fact]
    public void J4_LeavingKeyboardAndMouseClosesTheSessionAndGivesTheHeldStackBack()
    {
        var play = new Play();
        play.Chest.AddSlotItems(0, Stone, 40);
        play.Open("chest");
        play.Click(ChestSlot(0));
        // Switching the device to touch while holding 40 stone puts them back in slot 0. The
        // second click leaving 40 there shows that the mod no longer picks up.
        play.Host.Input.Devices = WidgetInputDevice.Touch;
        play.Host.Frame();
        Assert.Equal(40, play.Chest.GetSlotCount(0));
        play.Click(ChestSlot(0));
        Assert.Equal(40, play.Chest.GetSlotCount(0));
    }

    [Fact]
    public void J4_FailingGuiUpdateWarnsOnceAndCloses()
    {
        var play = new Play();
        play.Chest.AddSlotItems(0, Stone, 40);
        // Removing the drag host makes the GUI extension fail. Splitting the log on the message
        // and skipping the first piece counts its occurrences, so exactly one warning is expected
        // even though the click runs further frames.
        play.Host.GameWidget.Children.Remove(play.Host.GameWidget.Children.Find<DragHostWidget>()!);
        string log = Logged(() =>
        {
            play.Open("chest");
            play.Click(ChestSlot(0));
        });
        Assert.Single(log.Split("GUI extension failed").Skip(1));
        // The click after the failure takes nothing, so the 40 stone stay put.
        Assert.Equal(40, play.Chest.GetSlotCount(0));
    }

    [Fact]
    public void J5_LeftClickTakesPlacesSwapsAndDoubleClickGathersUpToCapacity()
    {
        var play = new Play();
        play.Chest.AddSlotItems(0, Stone, 40);
        play.Chest.AddSlotItems(1, Stone, 30);
        play.Chest.AddSlotItems(2, Dirt, 5);
        play.Open("chest");
        // Worked through: holding 40, clicking the 30 in slot 1 fills it to 64 and keeps 6.
        // Clicking the 5 Dirt swaps, leaving 6 Stone there, and clicking the empty slot 0 places
        // the Dirt.
        play.Click(ChestSlot(0));
        Assert.Equal("Stone x 40", play.Held);
        play.Wait();
        play.Click(ChestSlot(1));
        Assert.Equal((64, "Stone x 6"), (play.Chest.GetSlotCount(1), play.Held));
        play.Wait();
        play.Click(ChestSlot(2));
        Assert.Equal((Stone, 6, "Dirt x 5"), (play.Chest.GetSlotValue(2), play.Chest.GetSlotCount(2), play.Held));
        play.Wait();
        play.Click(ChestSlot(0));
        Assert.Equal((Dirt, 5, null), (play.Chest.GetSlotValue(0), play.Chest.GetSlotCount(0), play.Held));

        // Two quick clicks on slot 2: the first picks up its 6 Stone, and the second gathers 58
        // more from slot 1 to reach 64, leaving 6 there.
        play.Wait();
        play.Click(ChestSlot(2));
        play.Click(ChestSlot(2));
        Assert.Equal(("Stone x 64", 6), (play.Held, play.Chest.GetSlotCount(1)));
    }

    [Fact]
    public void J6_RightClickTakesHalfRoundedUpAndPutsOne()
    {
        var play = new Play();
        play.Chest.AddSlotItems(0, Stone, 7);
        play.Open("chest");
        // Right-clicking 7 takes 4 and leaves 3. Right-clicking the empty slot 1 then puts down
        // one of the held 4.
        play.Click(ChestSlot(0), MouseButton.Right);
        Assert.Equal((3, "Stone x 4"), (play.Chest.GetSlotCount(0), play.Held));
        play.Click(ChestSlot(1), MouseButton.Right);
        Assert.Equal((1, "Stone x 3"), (play.Chest.GetSlotCount(1), play.Held));
    }

    [Fact]
    public void J7_DragSpreadsEvenlyWithTheRemainderFirstInDragOrder()
    {
        var play = new Play();
        play.Chest.AddSlotItems(0, Stone, 10);
        play.Open("chest");
        play.Click(ChestSlot(0));
        // 10 over three slots is 3 each with 1 over. The extra goes to slot 3 because it was
        // entered first, giving 0, 3, 3, 4 for slots 0 to 3.
        play.Drag(MouseButton.Left, ChestSlot(3), ChestSlot(2), ChestSlot(1));
        Assert.Equal([0, 3, 3, 4], Enumerable.Range(0, 4).Select(play.Chest.GetSlotCount));
        Assert.Null(play.Held);

        play.Click(ChestSlot(3));
        // After picking the 4 back up, a right drag puts one in each of three slots and keeps 1.
        play.Drag(MouseButton.Right, ChestSlot(4), ChestSlot(5), ChestSlot(6));
        Assert.Equal([1, 1, 1], Enumerable.Range(4, 3).Select(play.Chest.GetSlotCount));
        Assert.Equal("Stone x 1", play.Held);
    }

    [Fact]
    public void J8_ShiftClickMovesToTheOtherInventoryToppingUpBeforeEmptySlots()
    {
        var play = new Play();
        play.Player.AddSlotItems(0, Dirt, 20);
        play.Chest.AddSlotItems(5, Dirt, 60);
        play.Open("chest");
        play.Host.Input.KeysDown.Add(Key.Shift);
        // Shift-clicking 20 Dirt first tops chest slot 5 from 60 to 64. The other 16 go to the
        // first empty chest slot, 0.
        play.Click(Hotbar(0));
        Assert.Equal((0, 64, 16), (play.Player.GetSlotCount(0), play.Chest.GetSlotCount(5), play.Chest.GetSlotCount(0)));
    }

    [Fact]
    public void J9_ClickOutsideDropsHeldAndQDropsFromTheSlot()
    {
        var play = new Play();
        play.Chest.AddSlotItems(0, Stone, 10);
        play.Chest.AddSlotItems(1, Dirt, 5);
        play.Open("chest");
        play.Click(ChestSlot(0));
        // Right-clicking outside drops one of the 10 held, and left-clicking drops the other 9. Q
        // over slot 1 drops one Dirt, and Control with Q drops the remaining 4, in that pickable
        // order.
        play.Click(Outside, MouseButton.Right);
        play.Click(Outside);
        play.Move(ChestSlot(1));
        play.Tap(Key.Q);
        play.Host.Input.KeysDown.Add(Key.Control);
        play.Tap(Key.Q);
        Assert.Equal([(Stone, 1), (Stone, 9), (Dirt, 1), (Dirt, 4)], play.Host.Pickables.Pickables);
        Assert.Null(play.Held);
    }

    [Fact]
    public void J10_NumberKeySwapsTheSlotWithThatHotbarSlot()
    {
        var play = new Play();
        play.Chest.AddSlotItems(0, Stone, 40);
        play.Player.AddSlotItems(2, Sand, 6);
        play.Open("chest");
        play.Move(ChestSlot(0));
        // Key 3 pairs with hotbar index 2, so the hovered chest slot and that hotbar slot swap
        // whole stacks.
        play.Tap(Key.D3);
        Assert.Equal((Sand, 6, Stone, 40), (play.Chest.GetSlotValue(0), play.Chest.GetSlotCount(0), play.Player.GetSlotValue(2), play.Player.GetSlotCount(2)));
    }

    [Fact]
    public void J11_ProcessingSlotTakesTheHeldStackAndItsResultIsHeld()
    {
        var play = new Play();
        play.Player.AddSlotItems(0, Sand, 3);
        play.Open("processing");
        play.Click(Hotbar(0));
        // The 3 Sand from the hotbar go into the processing slot, and the 3 Glass come back as the
        // held stack. Closing puts them into hotbar slot 0, which the Sand left empty.
        play.Click(ProcessingSlot);
        Assert.Equal("Glass x 3", play.Held);
        play.Open(null);
        Assert.Equal((Glass, 3), (play.Player.GetSlotValue(0), play.Player.GetSlotCount(0)));
    }

    [Fact]
    public void J12_CursorPreviewFollowsTheMouseInsideTheHostWhileAStackIsHeld()
    {
        var play = new Play();
        play.Chest.AddSlotItems(0, Stone, 40);
        play.Open("chest");
        play.Click(ChestSlot(0));
        Assert.Equal("Stone x 40", play.Held);
        // Moving to a point beyond the host puts the preview at 1279, 0 instead of following the
        // mouse there.
        play.Move(new Engine.Vector2(1500, -20));
        Widget preview = play.Host.GameWidget.Children.Find<LabelWidget>("InventoryDragWidget.Name", true)!.ParentWidget!;
        Assert.Equal((1279f, 0f), (preview.GlobalBounds.Min.X, preview.GlobalBounds.Min.Y));

        DragHostWidget dragHost = play.Host.GameWidget.Children.Find<DragHostWidget>()!;
        // While the host's own drag is in progress the preview hides, and it comes back with the
        // same stack when that drag ends. Closing then gives the stack back.
        dragHost.IsDragInProgress = true;
        play.Host.Frame();
        Assert.Null(play.Held);
        dragHost.IsDragInProgress = false;
        play.Host.Frame();
        Assert.Equal("Stone x 40", play.Held);
        play.Open(null);
        Assert.Null(play.Held);
    }

    [Fact]
    public void J13_ClosingPutsTheHeldStackBackInItsSlot()
    {
        var play = new Play();
        play.Chest.AddSlotItems(0, Stone, 40);
        play.Open("chest");
        // Right-clicking 40 holds 20, and closing puts them back on the 20 left, restoring 40.
        play.Click(ChestSlot(0), MouseButton.Right);
        play.Open(null);
        Assert.Equal(40, play.Chest.GetSlotCount(0));
    }
}

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>Opens the chest panel with its first slot on the given inventory, holding 5 Stone, and 20 Dirt in hotbar slot 0.</summary>
    private static Play ChestWithFirstSlot(ComponentInventory inventory)
    {
        var play = new Play();
        // Only the Entity constructor's effect on the inventory is wanted, so its result is
        // discarded.
        _ = new Entity(play.Host.Project, inventory);
        inventory.AddSlotItems(0, Stone, 5);
        // Pointing the chest panel's first slot at the given inventory makes ChestSlot(0) act on
        // it instead of the host chest.
        play.Host.Panels["chest"].AllChildren.OfType<InventorySlotWidget>().First().AssignInventorySlot(inventory, 0);
        play.Player.AddSlotItems(0, Dirt, 20);
        play.Open("chest");
        return play;
    }

    [Fact]
    public void SwapAndHotbarSwapAreRefusedWhenAStackDoesNotFit()
    {
        var small = new ComponentInventory(1, capacity: 10);
        Play play = ChestWithFirstSlot(small);
        // Holding the hotbar's 20 Dirt and clicking a slot of capacity 10 refuses the swap. The
        // slot keeps 5 Stone and the Dirt stays held.
        play.Click(Hotbar(0));
        play.Wait();
        play.Click(ChestSlot(0));
        Assert.Equal((Stone, 5, "Dirt x 20"), (small.GetSlotValue(0), small.GetSlotCount(0), play.Held));

        play.Wait();
        // After the Dirt goes back, key 1 over the small slot would swap in 20 Dirt. It is refused
        // quietly, with nothing logged and both slots unchanged.
        play.Click(Hotbar(0));
        play.Move(ChestSlot(0));
        Assert.Empty(Logged(() => play.Tap(Key.D1)));
        Assert.Equal((Stone, 5, Dirt, 20), (small.GetSlotValue(0), small.GetSlotCount(0), play.Player.GetSlotValue(0), play.Player.GetSlotCount(0)));
    }

    [Fact]
    public void SwapsRollBackWhenASlotTakesFewerAndAFailingSlotLogsAndCloses()
    {
        var stingy = new StingyInventory();
        Play play = ChestWithFirstSlot(stingy);
        play.Click(Hotbar(0));
        play.Wait();
        // The stingy slot takes only 10 of the 20 Dirt, so the swap is rolled back to 5 Stone
        // there and 20 Dirt held.
        play.Click(ChestSlot(0));
        Assert.Equal((Stone, 5, "Dirt x 20"), (stingy.GetSlotValue(0), stingy.GetSlotCount(0), play.Held));

        play.Player.AddSlotItems(1, Sand, 3);
        play.Wait();
        // The Dirt goes back to hotbar 0, and the 3 Sand from hotbar 1 are held while key 1 swaps.
        // The short add is logged as a failure and both slots roll back, and the closed session
        // returns the Sand to hotbar 1.
        play.Click(Hotbar(0));
        play.Click(Hotbar(1));
        play.Move(ChestSlot(0));
        string log = Logged(() => play.Tap(Key.D1));
        Assert.Contains("Mouse input failed", log);
        Assert.Equal((Stone, 5, Dirt, 20), (stingy.GetSlotValue(0), stingy.GetSlotCount(0), play.Player.GetSlotValue(0), play.Player.GetSlotCount(0)));
        Assert.Equal((3, null), (play.Player.GetSlotCount(1), play.Held));
    }

    [Fact]
    public void SecondShiftClickMovesEveryMatchingStackAndTheFullInventoryMovesBetweenHotbarAndBag()
    {
        var play = new Play();
        play.Player.AddSlotItems(1, Dirt, 7);
        play.Player.AddSlotItems(11, Dirt, 5);
        play.Player.AddSlotItems(12, Dirt, 6);
        play.Player.AddSlotItems(13, Stone, 4);
        play.Open("chest");
        play.Host.Input.KeysDown.Add(Key.Shift);
        // The second shift-click on Dirt, within double-click time, moves every Dirt stack. The 5,
        // 6 and 7 reach chest slot 0 as 18, and only the 4 Stone stay with the player.
        play.Click(Bag(11));
        play.Click(Bag(12));
        Assert.Equal((Dirt, 18), (play.Chest.GetSlotValue(0), play.Chest.GetSlotCount(0)));
        Assert.Equal(4, Enumerable.Range(0, 40).Sum(play.Player.GetSlotCount));

        // With only the player's panel open, shift-click moves between bag and hotbar. Stone from
        // bag slot 13 lands in hotbar 0, then goes back to slot 10, the first bag slot.
        play.Open("inventory");
        play.Click(Bag(13));
        Assert.Equal((Stone, 4), (play.Player.GetSlotValue(0), play.Player.GetSlotCount(0)));
        play.Wait();
        play.Click(Hotbar(0));
        Assert.Equal((Stone, 4), (play.Player.GetSlotValue(10), play.Player.GetSlotCount(10)));
    }

    [Fact]
    public void ProcessingResultJoinsTheHeldStackOrGoesIntoThePlayerInventoryOrIsDropped()
    {
        var play = new Play();
        // A recipe mapping Planks to itself makes the result the same kind as the held input.
        play.Host.Processing.Recipes[Planks] = Planks;
        play.Player.AddSlotItems(10, Planks, 10);
        play.Player.AddSlotItems(11, Sand, 10);
        play.Open("processing");
        // The 10 Planks go in and come back as a held Planks x 10, while the player still has the
        // 10 Sand.
        play.Click(Bag(10));
        play.Click(ProcessingSlot);
        Assert.Equal(("Planks x 10", 10), (play.Held, Enumerable.Range(0, 40).Sum(play.Player.GetSlotCount)));

        play.Click(Bag(10));
        // With Sand held, the Glass result cannot join the held stack, so it goes to player slot
        // 0.
        play.Click(Bag(11));
        play.Click(ProcessingSlot);
        Assert.Equal(("Sand x 6", Glass, 4), (play.Held, play.Player.GetSlotValue(0), play.Player.GetSlotCount(0)));

        // Filling all 40 slots with 64 Stone leaves no room. The one Glass from a right-click is
        // dropped as a pickable, while 5 Sand stay held.
        for (int i = 0; i < 40; i++)
        {
            play.Player.RemoveSlotItems(i, 64);
            play.Player.AddSlotItems(i, Stone, 64);
        }
        play.Click(ProcessingSlot, MouseButton.Right);
        Assert.Equal("Sand x 5", play.Held);
        Assert.Equal([(Glass, 1)], play.Host.Pickables.Pickables);
    }

    [Fact]
    public void ClosingWithTheOriginTakenFillsMatchingThenEmptyPlayerSlotsThenDrops()
    {
        var play = new Play();
        // Slots 1 to 39 are full except slot 5, which holds 60 Stone, and slot 0 is empty.
        for (int i = 1; i < 40; i++)
            play.Player.AddSlotItems(i, i == 5 ? Stone : Dirt, i == 5 ? 60 : 64);
        play.Chest.AddSlotItems(0, Stone, 40);
        play.Open("chest");
        play.Click(ChestSlot(0));
        // Putting Dirt into chest slot 0 takes the held stack's origin. Closing then tops slot 5
        // from 60 to 64 and puts the other 36 in empty slot 0.
        play.Chest.AddSlotItems(0, Dirt, 1);
        play.Open(null);
        Assert.Equal((64, Stone, 36), (play.Player.GetSlotCount(5), play.Player.GetSlotValue(0), play.Player.GetSlotCount(0)));

        play.Open("chest");
        play.Click(Hotbar(5));
        // The origin, hotbar 5, is taken again, and slot 0 drops to 6 Stone. Closing fills slot 0
        // by 58 to 64 and drops the remaining 6.
        play.Player.AddSlotItems(5, Dirt, 1);
        play.Player.RemoveSlotItems(0, 30);
        play.Open(null);
        Assert.Equal((Stone, 64), (play.Player.GetSlotValue(0), play.Player.GetSlotCount(0)));
        Assert.Equal([(Stone, 6)], play.Host.Pickables.Pickables);
    }
}
