// Stand-in of the host game's world, not the real one: the project, entities, components,
// inventories and blocks that the mod and the host's part use.
using Engine;
using Engine.Input;

namespace Game;

public class Project
{
    private readonly List<Subsystem> _subsystems;

    public Project(params Subsystem[] subsystems)
    {
        _subsystems = [.. subsystems];
    }

    public T FindSubsystem<T>(bool throwOnError) where T : Subsystem =>
        _subsystems.OfType<T>().FirstOrDefault() ?? (throwOnError ? throw new InvalidOperationException("No subsystem " + typeof(T).Name) : null!);
}

public class Subsystem
{
}

public class SubsystemTerrain : Subsystem
{
}

public class SubsystemPickables : Subsystem
{
    /// <summary>The dropped stacks, for the host to print.</summary>
    public List<(int Value, int Count)> Pickables { get; } = [];

    /// <summary>
    /// Records only value and count and ignores position, velocity and matrix, unlike the game's
    /// subsystem, which puts a pickable into the world at that position.
    /// </summary>
    public void AddPickable(int value, int count, Vector3 position, Vector3? velocity, Matrix? matrix) => Pickables.Add((value, count));
}

public class Entity
{
    private readonly Component[] _components;

    public Entity(Project project, params Component[] components)
    {
        Project = project;
        _components = components;
        foreach (Component component in components)
            component.Entity = this;
    }

    public Project Project { get; }

    public T? FindComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();
}

public abstract class Component
{
    public Entity Entity { get; internal set; } = null!;
    public Project Project => Entity.Project;

    public virtual void Update(float dt)
    {
    }
}

public class PlayerData
{
    public PlayerData(ComponentPlayer componentPlayer)
    {
        ComponentPlayer = componentPlayer;
    }

    public ComponentPlayer ComponentPlayer { get; }
}

public class ComponentPlayer : Component
{
    public ComponentPlayer(GameWidget gameWidget)
    {
        GameWidget = gameWidget;
        gameWidget.PlayerData = new PlayerData(this);
    }

    public GameWidget GameWidget { get; }
    public ComponentBody ComponentBody => Entity.FindComponent<ComponentBody>()!;
    public ComponentMiner ComponentMiner => Entity.FindComponent<ComponentMiner>()!;
}

public class ComponentBody : Component
{
    public float TargetCrouchFactor { get; set; }
    public Vector3 Position { get; set; }
    public Matrix Matrix { get; set; } = new(new Vector3(0, 0, -1));
}

public class ComponentMiner : Component
{
    public IInventory Inventory => Entity.FindComponent<ComponentInventory>()!;
}

public struct PlayerInput
{
    public bool ToggleCrouch;
    public bool Drop;
    public int? SelectInventorySlot;
}

public class ComponentInput : Component
{
    private PlayerInput m_playerInput;

    /// <summary>The player input of the last frame, for the host to read.</summary>
    public PlayerInput PlayerInput => m_playerInput;

    /// <summary>Fills the player input from the frame's keys: C toggles crouch, Q drops, 1-9 select slots 0-8.</summary>
    public override void Update(float dt)
    {
        WidgetInput input = Entity.FindComponent<ComponentPlayer>()!.GameWidget.Input;
        m_playerInput = new PlayerInput { ToggleCrouch = input.IsKeyDownOnce(Key.C), Drop = input.IsKeyDownOnce(Key.Q) };
        for (int i = 0; i < 9; i++)
        {
            if (input.IsKeyDownOnce(Key.D1 + i))
                m_playerInput.SelectInventorySlot = i;
        }
    }
}

public class ComponentGui : Component
{
    private Widget? m_modalPanelWidget;

    public ComponentGui(ShortInventoryWidget shortInventoryWidget)
    {
        ShortInventoryWidget = shortInventoryWidget;
    }

    public ShortInventoryWidget ShortInventoryWidget { get; }

    /// <summary>The open panel; setting it puts the panel into the game widget's tree, above the hotbar.</summary>
    public Widget? ModalPanelWidget
    {
        get => m_modalPanelWidget;
        set
        {
            m_modalPanelWidget?.ParentWidget?.Children.Remove(m_modalPanelWidget);
            m_modalPanelWidget = value;
            ContainerWidget game = ShortInventoryWidget.ParentWidget!;
            if (value is not null)
                game.Children.Insert(game.Children.IndexOf(ShortInventoryWidget) + 1, value);
        }
    }
}

public interface IInventory
{
    Project Project { get; }
    int SlotsCount { get; }
    int VisibleSlotsCount { get; set; }
    int ActiveSlotIndex { get; set; }
    int GetSlotValue(int slotIndex);
    int GetSlotCount(int slotIndex);
    int GetSlotCapacity(int slotIndex, int value);
    int GetSlotProcessCapacity(int slotIndex, int value);
    void AddSlotItems(int slotIndex, int value, int count);
    int RemoveSlotItems(int slotIndex, int count);
    void ProcessSlotItems(int slotIndex, int value, int count, int processCount, out int processedValue, out int processedCount);
    void DropAllItems(Vector3 position);
}

/// <summary>A plain slot inventory: each slot holds one value up to its capacity.</summary>
public class ComponentInventory : Component, IInventory
{
    private readonly int[] _values;
    private readonly int[] _counts;
    private readonly int _capacity;

    public ComponentInventory(int slotsCount, int capacity = 64)
    {
        _values = new int[slotsCount];
        _counts = new int[slotsCount];
        _capacity = capacity;
        VisibleSlotsCount = slotsCount;
    }

    public int SlotsCount => _counts.Length;
    public int VisibleSlotsCount { get; set; }
    public int ActiveSlotIndex { get; set; }

    public int GetSlotValue(int slotIndex) => _values[slotIndex];
    public int GetSlotCount(int slotIndex) => _counts[slotIndex];
    /// <summary>
    /// Every slot takes the constructor's capacity, 64 unless given, whatever the value, while the
    /// game's inventories take the limit from the item's block.
    /// </summary>
    public int GetSlotCapacity(int slotIndex, int value) => _capacity;
    public virtual int GetSlotProcessCapacity(int slotIndex, int value) => 0;

    /// <summary>Adds nothing to a slot holding another value, and no more than its capacity.</summary>
    public virtual void AddSlotItems(int slotIndex, int value, int count)
    {
        // Where the game's inventory throws an InvalidOperationException on a mismatched value or
        // an overfull slot, this stub skips or caps the add without error.
        if (_counts[slotIndex] > 0 && _values[slotIndex] != value)
            return;
        _values[slotIndex] = value;
        _counts[slotIndex] = Math.Min(_counts[slotIndex] + count, GetSlotCapacity(slotIndex, value));
    }

    public int RemoveSlotItems(int slotIndex, int count)
    {
        int removed = Math.Clamp(count, 0, _counts[slotIndex]);
        _counts[slotIndex] -= removed;
        return removed;
    }

    public virtual void ProcessSlotItems(int slotIndex, int value, int count, int processCount, out int processedValue, out int processedCount)
    {
        processedValue = 0;
        processedCount = 0;
    }

    public void DropAllItems(Vector3 position)
    {
        SubsystemPickables pickables = Project.FindSubsystem<SubsystemPickables>(true);
        for (int i = 0; i < SlotsCount; i++)
        {
            if (_counts[i] > 0)
                pickables.AddPickable(_values[i], RemoveSlotItems(i, _counts[i]), position, null, null);
        }
    }
}

public class ComponentCreativeInventory : ComponentInventory
{
    public ComponentCreativeInventory(int slotsCount)
        : base(slotsCount)
    {
    }
}

public class ComponentFurnitureInventory : ComponentInventory
{
    public ComponentFurnitureInventory(int slotsCount)
        : base(slotsCount)
    {
    }
}

/// <summary>
/// The host's processing machine: slot 0 takes a held item that has a recipe, up to ProcessCapacity
/// at a time, uses it up and hands back one of the recipe's result for each; slot 1 is its result.
/// </summary>
public class ComponentProcessingInventory : ComponentInventory
{
    public const int ProcessCapacity = 4;

    public ComponentProcessingInventory()
        : base(2)
    {
    }

    /// <summary>Item value taken, item value handed back.</summary>
    public Dictionary<int, int> Recipes { get; } = [];

    public override int GetSlotProcessCapacity(int slotIndex, int value) => slotIndex == 0 && Recipes.ContainsKey(value) ? ProcessCapacity : 0;

    public override void ProcessSlotItems(int slotIndex, int value, int count, int processCount, out int processedValue, out int processedCount)
    {
        bool takes = GetSlotProcessCapacity(slotIndex, value) > 0 && processCount > 0;
        processedValue = takes ? Recipes[value] : 0;
        processedCount = takes ? processCount : 0;
    }
}

public class Block
{
    private readonly string _name;

    internal Block(string name)
    {
        _name = name;
    }

    /// <summary>
    /// Ignores both arguments and returns the fixed name; in the game the method is virtual and
    /// some blocks name an item by its value.
    /// </summary>
    public string GetDisplayName(SubsystemTerrain terrain, int value) => _name;
}

public static class BlocksManager
{
    public const int Dirt = 1, Stone = 2, Sand = 3, Glass = 4, Planks = 5;

    public static Block[] Blocks { get; } = [new("Air"), new("Dirt"), new("Stone"), new("Sand"), new("Glass"), new("Planks")];
}

/// <summary>An item value: contents in bits 0-9, light in bits 10-13.</summary>
public static class Terrain
{
    public static int ExtractContents(int value) => value & 0x3FF;
    public static int ReplaceLight(int value, int light) => (value & ~0x3C00) | (light << 10);
}
