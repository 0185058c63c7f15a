// Stand-in of the host game around the player, not the real one: the world, the player, the panels,
// loading a mod through the bus, and the frame loop. example/ and tests/ play the host with it.
using Engine;
using SuAPI;

namespace Game;

/// <summary>
/// The screen is 1280 x 720 and every slot 60 x 60 pixels. The hotbar (player slots 0-9) lies at
/// (340, 640), a panel at (340, 100): the chest's 16 slots in two rows of 8 at its top, the
/// processing slot and the "Result" slot at its top (at 0 and 120), the creative slots in a row at
/// its top, and the player's slots 10-39 in three rows of 10 from 200 below its top.
/// </summary>
public sealed class GameHost
{
    public const float FrameDuration = 1f / 60f;

    public GameHost()
    {
        Project = new Project(new SubsystemTerrain(), Pickables);
        GameWidget = new GameWidget { Size = new Vector2(1280, 720) };
        ShortInventoryWidget hotbar = Slots(new ShortInventoryWidget(), PlayerInventory, 0, 10, 10);
        GameWidget.Children.Add(hotbar);
        GameWidget.SetWidgetPosition(hotbar, new Vector2(340, 640));
        GameWidget.Children.Add(new DragHostWidget { Size = GameWidget.Size });
        Gui = new ComponentGui(hotbar);
        Player = new ComponentPlayer(GameWidget);
        _ = new Entity(Project, Player, new ComponentBody(), new ComponentMiner(), PlayerInventory, ComponentInput, Gui);
        _ = new Entity(Project, Chest);
        _ = new Entity(Project, Processing);
        var creative = new ComponentCreativeInventory(BlocksManager.Blocks.Length - 1);
        _ = new Entity(Project, creative);
        for (int i = 0; i < creative.SlotsCount; i++)
            creative.AddSlotItems(i, i + 1, 1);
        Processing.Recipes[BlocksManager.Sand] = BlocksManager.Glass;

        Panels = new Dictionary<string, ContainerWidget>
        {
            ["chest"] = Panel(new CanvasWidget(), (Slots(new GridPanelWidget(), Chest, 0, 16, 8), 0)),
            ["inventory"] = Panel(new FullInventoryWidget()),
            ["processing"] = Panel(new CanvasWidget(), (Slot(Processing, 0, "ProcessingSlot"), 0), (Slot(Processing, 1, "ResultSlot"), 120)),
            ["creative"] = Panel(new CreativeInventoryWidget(), (Slots(new GridPanelWidget(), creative, 0, creative.SlotsCount, 8), 0)),
        };
    }

    public Project Project { get; }
    public SubsystemPickables Pickables { get; } = new();
    public GameWidget GameWidget { get; }
    public WidgetInput Input => GameWidget.Input;
    public ComponentPlayer Player { get; }
    public ComponentInput ComponentInput { get; } = new();
    public ComponentGui Gui { get; }
    public ComponentInventory PlayerInventory { get; } = new(40);
    public ComponentInventory Chest { get; } = new(16);
    public ComponentProcessingInventory Processing { get; } = new();
    public ModEventBus Bus { get; } = new();

    /// <summary>The panels by name; one opens when it is set as Gui.ModalPanelWidget.</summary>
    public IReadOnlyDictionary<string, ContainerWidget> Panels { get; }

    public void Load(IMod mod) => mod.OnLoad(Bus, new Injector());

    /// <summary>One frame with the input as set: the player's components through the bus, then every widget.</summary>
    public void Frame()
    {
        Time.FrameStartTime += FrameDuration;
        Bus.Update(ComponentInput, FrameDuration);
        Bus.Update(Gui, FrameDuration);
        foreach (Widget widget in GameWidget.AllChildren.Prepend(GameWidget).ToArray())
            widget.Update();
        Input.EndFrame();
    }

    /// <summary>A panel with the player's slots 10-39 from 200 below its top, and the given parts at its top.</summary>
    private CanvasWidget Panel(CanvasWidget panel, params (Widget Widget, float X)[] parts)
    {
        foreach ((Widget widget, float x) in parts)
        {
            panel.Children.Add(widget);
            panel.SetWidgetPosition(widget, new Vector2(x, 0));
        }
        GridPanelWidget player = Slots(new GridPanelWidget(), PlayerInventory, 10, 30, 10);
        panel.Children.Add(player);
        panel.SetWidgetPosition(player, new Vector2(0, 200));
        GameWidget.SetWidgetPosition(panel, new Vector2(340, 100));
        return panel;
    }

    private static T Slots<T>(T grid, IInventory inventory, int first, int count, int columns) where T : GridPanelWidget
    {
        for (int i = 0; i < count; i++)
        {
            InventorySlotWidget slot = Slot(inventory, first + i, "");
            grid.Children.Add(slot);
            grid.SetWidgetCell(slot, new Point2(i % columns, i / columns));
        }
        return grid;
    }

    private static InventorySlotWidget Slot(IInventory inventory, int slotIndex, string name)
    {
        var slot = new InventorySlotWidget { Name = name, Size = new Vector2(60, 60) };
        slot.AssignInventorySlot(inventory, slotIndex);
        return slot;
    }

    private sealed class Injector : IModInjector
    {
    }
}
