using Engine;
using Engine.Input;
using Game;
using SuAPI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MinecraftPcControls.Tests;

/// <summary>The host of stubs/ with the mod loaded through its bus, driven by frames of input.</summary>
internal sealed class Play
{
    public static readonly Vector2 Outside = new(100, 100);
    public static readonly Vector2 ProcessingSlot = new(370, 130);

    public Play()
    {
        Host.Load(Mod);
        Host.Frame();
    }

    public GameHost Host { get; } = new();
    public MinecraftInventoryMod Mod { get; } = new();
    public IInventory Player => Host.PlayerInventory;
    public IInventory Chest => Host.Chest;

    /// <summary>The cursor preview as "name x count", or null while it is hidden.</summary>
    public string? Held
    {
        get
        {
            LabelWidget? name = Host.GameWidget.Children.Find<LabelWidget>("InventoryDragWidget.Name", false);
            string? count = Host.GameWidget.Children.Find<LabelWidget>("InventoryDragWidget.Count", false)?.Text;
            return name?.ParentWidget?.IsVisible == true ? $"{name.Text} x {count}" : null;
        }
    }

    public static Vector2 Hotbar(int slot) => new(370 + 60 * slot, 670);
    public static Vector2 ChestSlot(int slot) => new(370 + 60 * (slot % 8), 130 + 60 * (slot / 8));
    public static Vector2 Bag(int slot) => new(370 + 60 * ((slot - 10) % 10), 330 + 60 * ((slot - 10) / 10));

    public void Open(string? panel)
    {
        Host.Gui.ModalPanelWidget = panel is null ? null : Host.Panels[panel];
        Host.Frame();
    }

    public void Move(Vector2 at)
    {
        Host.Input.MousePosition = at;
        Host.Frame();
    }

    public void Click(Vector2 at, MouseButton button = MouseButton.Left) => Drag(button, at);

    /// <summary>Presses at the first point, moves through the others and releases at the last.</summary>
    public void Drag(MouseButton button, params Vector2[] path)
    {
        Move(path[0]);
        Host.Input.ButtonsDown.Add(button);
        Host.Frame();
        foreach (Vector2 at in path.Skip(1))
            Move(at);
        Host.Input.ButtonsDown.Remove(button);
        Host.Frame();
    }

    public void Tap(Key key)
    {
        Host.Input.KeysDown.Add(key);
        Host.Frame();
        Host.Input.KeysDown.Remove(key);
        Host.Frame();
    }

    /// <summary>Lets the double-click times run out.</summary>
    public void Wait()
    {
        for (int i = 0; i < 30; i++)
            Host.Frame();
    }

    public static string Logged(Action act)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            act();
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString();
    }
}

/// <summary>The host's bus, refusing every GUI registration.</summary>
internal sealed class GuiRefusingBus : IModEventBus
{
    private readonly IModEventBus _bus;

    public GuiRefusingBus(IModEventBus bus)
    {
        _bus = bus;
    }

    public UpdateExtensionToken RegisterUpdateExtension<T>(string name, Func<T, UpdateExtension<T>> factory, EventPriority priority) =>
        typeof(T) == typeof(ComponentGui) ? throw new InvalidOperationException("GUI refused") : _bus.RegisterUpdateExtension(name, factory, priority);
}

/// <summary>An inventory of the host's kind that shows room for 64 but takes at most 10 at a time.</summary>
internal sealed class StingyInventory : ComponentInventory
{
    public StingyInventory()
        : base(1)
    {
    }

    public override void AddSlotItems(int slotIndex, int value, int count) => base.AddSlotItems(slotIndex, value, Math.Min(count, 10));
}
