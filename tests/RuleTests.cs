using Engine.Input;
using Game;
using Xunit;
using static Game.BlocksManager;
using static MinecraftPcControls.Tests.Play;

namespace MinecraftPcControls.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>Opens the chest panel with its first slot on the given inventory, holding 5 Stone, and 20 Dirt in hotbar slot 0.</summary>
    private static Play ChestWithFirstSlot(ComponentInventory inventory)
    {
        var play = new Play();
        _ = new Entity(play.Host.Project, inventory);
        inventory.AddSlotItems(0, Stone, 5);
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
        play.Click(Hotbar(0));
        play.Wait();
        play.Click(ChestSlot(0));
        Assert.Equal((Stone, 5, "Dirt x 20"), (small.GetSlotValue(0), small.GetSlotCount(0), play.Held));

        play.Wait();
        play.Click(Hotbar(0));
        play.Tap(Key.D1);
        Assert.Equal((Stone, 5, Dirt, 20), (small.GetSlotValue(0), small.GetSlotCount(0), play.Player.GetSlotValue(0), play.Player.GetSlotCount(0)));
    }

    [Fact]
    public void SwapsRollBackWhenASlotTakesFewerAndAFailingSlotLogsAndCloses()
    {
        var stingy = new StingyInventory();
        Play play = ChestWithFirstSlot(stingy);
        play.Click(Hotbar(0));
        play.Wait();
        play.Click(ChestSlot(0));
        Assert.Equal((Stone, 5, "Dirt x 20"), (stingy.GetSlotValue(0), stingy.GetSlotCount(0), play.Held));

        play.Player.AddSlotItems(1, Sand, 3);
        play.Wait();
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
        play.Click(Bag(11));
        play.Click(Bag(12));
        Assert.Equal((Dirt, 18), (play.Chest.GetSlotValue(0), play.Chest.GetSlotCount(0)));
        Assert.Equal(4, Enumerable.Range(0, 40).Sum(play.Player.GetSlotCount));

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
        play.Host.Processing.Recipes[Planks] = Planks;
        play.Player.AddSlotItems(10, Planks, 10);
        play.Player.AddSlotItems(11, Sand, 10);
        play.Open("processing");
        play.Click(Bag(10));
        play.Click(ProcessingSlot);
        Assert.Equal(("Planks x 10", 10), (play.Held, Enumerable.Range(0, 40).Sum(play.Player.GetSlotCount)));

        play.Click(Bag(10));
        play.Click(Bag(11));
        play.Click(ProcessingSlot);
        Assert.Equal(("Sand x 6", Glass, 4), (play.Held, play.Player.GetSlotValue(0), play.Player.GetSlotCount(0)));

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
        for (int i = 1; i < 40; i++)
            play.Player.AddSlotItems(i, i == 5 ? Stone : Dirt, i == 5 ? 60 : 64);
        play.Chest.AddSlotItems(0, Stone, 40);
        play.Open("chest");
        play.Click(ChestSlot(0));
        play.Chest.AddSlotItems(0, Dirt, 1);
        play.Open(null);
        Assert.Equal((64, Stone, 36), (play.Player.GetSlotCount(5), play.Player.GetSlotValue(0), play.Player.GetSlotCount(0)));

        play.Open("chest");
        play.Click(Hotbar(5));
        play.Player.AddSlotItems(5, Dirt, 1);
        play.Player.RemoveSlotItems(0, 30);
        play.Open(null);
        Assert.Equal((Stone, 64), (play.Player.GetSlotValue(0), play.Player.GetSlotCount(0)));
        Assert.Equal([(Stone, 6)], play.Host.Pickables.Pickables);
    }
}
