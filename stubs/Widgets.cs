// Stand-in of the host game's widgets, not the real ones: the tree, its layout and hit testing, and
// the few widget types that the mod uses. Nothing is drawn.
using System.Collections.ObjectModel;
using System.Xml.Linq;
using Engine;
using Engine.Input;

namespace Game;

public enum WidgetAlignment
{
    Near,
    Center,
    Far,
}

public class Widget
{
    public string Name { get; set; } = "";
    public Vector2 Size { get; set; }
    public Vector2 Margin { get; set; }
    public WidgetAlignment HorizontalAlignment { get; set; }
    public WidgetAlignment VerticalAlignment { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsEnabled { get; set; } = true;
    public bool IsHitTestVisible { get; set; } = true;
    public bool IsVisibleGlobal => IsVisible && (ParentWidget?.IsVisibleGlobal ?? true);
    public bool IsEnabledGlobal => IsEnabled && (ParentWidget?.IsEnabledGlobal ?? true);
    public ContainerWidget? ParentWidget { get; internal set; }

    /// <summary>The screen rectangle: the top-left its parent places it at, and its Size.</summary>
    public BoundingRectangle GlobalBounds
    {
        get
        {
            Vector2 min = ParentWidget?.PlaceChild(this) ?? new Vector2(0, 0);
            return new BoundingRectangle(min, new Vector2(min.X + Size.X, min.Y + Size.Y));
        }
    }

    /// <summary>The topmost visible, hit-testable widget of the whole tree at the point that the predicate accepts.</summary>
    public Widget? HitTestGlobal(Vector2 point, Func<Widget, bool> predicate)
    {
        Widget root = this;
        while (root.ParentWidget is not null)
            root = root.ParentWidget;
        return HitTest(root, point, predicate);
    }

    private static Widget? HitTest(Widget widget, Vector2 point, Func<Widget, bool> predicate)
    {
        if (!widget.IsVisible)
            return null;
        // Later children and children of a widget are drawn above it, so they are tried first.
        if (widget is ContainerWidget container)
        {
            for (int i = container.Children.Count - 1; i >= 0; i--)
            {
                if (HitTest(container.Children[i], point, predicate) is { } hit)
                    return hit;
            }
        }
        BoundingRectangle bounds = widget.GlobalBounds;
        bool inside = point.X >= bounds.Min.X && point.X < bounds.Max.X && point.Y >= bounds.Min.Y && point.Y < bounds.Max.Y;
        return inside && widget.IsHitTestVisible && predicate(widget) ? widget : null;
    }

    public virtual void Update()
    {
    }

    /// <summary>Builds widgets from XML: the element name is the widget type, the Name attribute its name.</summary>
    public static Widget LoadWidget(object? eventsTarget, XElement node, ContainerWidget? parentWidget)
    {
        Type type = typeof(Widget).Assembly.GetType("Game." + node.Name.LocalName)
            ?? throw new InvalidOperationException("Unknown widget type " + node.Name.LocalName);
        var widget = (Widget)Activator.CreateInstance(type)!;
        widget.Name = (string?)node.Attribute("Name") ?? "";
        parentWidget?.Children.Add(widget);
        foreach (XElement child in node.Elements())
            LoadWidget(eventsTarget, child, (ContainerWidget)widget);
        return widget;
    }
}

public class ContainerWidget : Widget
{
    public ContainerWidget()
    {
        Children = new WidgetsList(this);
    }

    public WidgetsList Children { get; }

    public IEnumerable<Widget> AllChildren => Children.SelectMany(child => child is ContainerWidget container ? container.AllChildren.Prepend(child) : [child]);

    /// <summary>The screen position of a child's top-left: the parent's own top-left unless it places the child.</summary>
    internal virtual Vector2 PlaceChild(Widget child) => GlobalBounds.Min;
}

/// <summary>The children of a container, keeping each child's ParentWidget in step.</summary>
public sealed class WidgetsList : Collection<Widget>
{
    private readonly ContainerWidget _owner;

    internal WidgetsList(ContainerWidget owner)
    {
        _owner = owner;
    }

    public T? Find<T>() where T : Widget => _owner.AllChildren.OfType<T>().FirstOrDefault();

    public T? Find<T>(string name, bool throwIfNotFound) where T : Widget =>
        _owner.AllChildren.OfType<T>().FirstOrDefault(widget => widget.Name == name)
            ?? (throwIfNotFound ? throw new KeyNotFoundException("Widget not found: " + name) : null);

    protected override void InsertItem(int index, Widget item)
    {
        item.ParentWidget?.Children.Remove(item);
        item.ParentWidget = _owner;
        base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
        this[index].ParentWidget = null;
        base.RemoveItem(index);
    }
}

public class CanvasWidget : ContainerWidget
{
    private readonly Dictionary<Widget, Vector2> _positions = [];

    public Vector2? GetWidgetPosition(Widget widget) => _positions.TryGetValue(widget, out Vector2 position) ? position : null;

    public void SetWidgetPosition(Widget widget, Vector2? position)
    {
        if (position is null)
            _positions.Remove(widget);
        else
            _positions[widget] = position.Value;
    }

    internal override Vector2 PlaceChild(Widget child)
    {
        Vector2 min = GlobalBounds.Min;
        Vector2 offset = GetWidgetPosition(child) ?? new Vector2(0, 0);
        return new Vector2(min.X + offset.X, min.Y + offset.Y);
    }
}

public class GridPanelWidget : ContainerWidget
{
    private readonly Dictionary<Widget, Point2> _cells = [];

    public Point2 GetWidgetCell(Widget widget) => _cells.GetValueOrDefault(widget);

    public void SetWidgetCell(Widget widget, Point2 cell) => _cells[widget] = cell;

    /// <summary>A child sits at its cell times its own size.</summary>
    internal override Vector2 PlaceChild(Widget child)
    {
        Vector2 min = GlobalBounds.Min;
        Point2 cell = GetWidgetCell(child);
        return new Vector2(min.X + cell.X * child.Size.X, min.Y + cell.Y * child.Size.Y);
    }
}

/// <summary>Covers the game widget; its child is drawn at m_dragPosition.</summary>
public class DragHostWidget : ContainerWidget
{
    // Moved by the game's own drag, which the stand-in does not rebuild, and by mods.
#pragma warning disable CS0649
    private Vector2 m_dragPosition;
#pragma warning restore CS0649

    /// <summary>Set while the game's own drag runs; the stand-in starts none itself.</summary>
    public bool IsDragInProgress { get; set; }

    internal override Vector2 PlaceChild(Widget child) => m_dragPosition;
}

public class DrawBlockEnvironmentData
{
    public SubsystemTerrain? SubsystemTerrain { get; set; }
}

public class BlockIconWidget : Widget
{
    public int Value { get; set; }
    public DrawBlockEnvironmentData DrawBlockEnvironmentData { get; } = new();
}

public class LabelWidget : Widget
{
    public string Text { get; set; } = "";
}

public enum DragMode
{
    AllItems,
}

public class InventoryDragData
{
    public IInventory? Inventory { get; set; }
    public int SlotIndex { get; set; }
    public DragMode DragMode { get; set; }
}

/// <summary>A slot of an inventory. The game's own slot handling in Update is not rebuilt.</summary>
public class InventorySlotWidget : Widget
{
    private IInventory? m_inventory;
    private int m_slotIndex;
    private object? m_dragHighlight;

    public bool HideBlockIcon { get; set; }
    public bool HideEditOverlay { get; set; }
    public bool HideInteractiveOverlay { get; set; }
    public bool HideFoodOverlay { get; set; }
    public bool HideHighlightRectangle { get; set; }
    public bool HideHealthBar { get; set; }
    public bool ProcessingOnly { get; set; }
    public Color CenterColor { get; set; }
    public Color BevelColor { get; set; }
    public Matrix? CustomViewMatrix { get; set; }

    public void AssignInventorySlot(IInventory inventory, int slotIndex)
    {
        m_inventory = inventory;
        m_slotIndex = slotIndex;
    }

    /// <summary>Keeps the drag data as the slot's highlight.</summary>
    public void DragOver(Widget dragWidget, object data) => m_dragHighlight = data;
}

/// <summary>The hotbar: slot widgets for the player's slots 0-9.</summary>
public class ShortInventoryWidget : GridPanelWidget
{
}

public class FullInventoryWidget : CanvasWidget
{
}

public class CreativeInventoryWidget : CanvasWidget
{
}

public class CreativeInventoryPanel : CanvasWidget
{
}

public class FurnitureInventoryPanel : CanvasWidget
{
}

public class GameWidget : CanvasWidget
{
    public WidgetInput Input { get; } = new();
    public PlayerData? PlayerData { get; internal set; }
}

[Flags]
public enum WidgetInputDevice
{
    None = 0,
    Keyboard = 1,
    Mouse = 2,
    Touch = 4,
    Gamepad = 8,
}

/// <summary>Keyboard and mouse as the host set them for this frame.</summary>
public sealed class WidgetInput
{
    private HashSet<Key> _lastKeys = [];

    public HashSet<Key> KeysDown { get; } = [];
    public HashSet<MouseButton> ButtonsDown { get; } = [];
    public WidgetInputDevice Devices { get; set; } = WidgetInputDevice.Keyboard | WidgetInputDevice.Mouse;
    public bool IsMouseCursorVisible { get; set; } = true;
    public Vector2? MousePosition { get; set; }

    public bool IsKeyDown(Key key) => KeysDown.Contains(key);
    public bool IsKeyDownOnce(Key key) => KeysDown.Contains(key) && !_lastKeys.Contains(key);
    public bool IsMouseButtonDown(MouseButton button) => ButtonsDown.Contains(button);

    internal void EndFrame() => _lastKeys = [.. KeysDown];
}

public static class ContentManager
{
    /// <summary>Reads a content file shipped in stubs/; only XML is served.</summary>
    public static T Get<T>(string name) where T : class
    {
        using Stream stream = typeof(ContentManager).Assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException("No content " + name);
        return (T)(object)XElement.Load(stream);
    }
}
