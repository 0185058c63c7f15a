/*
 * Replaces the stock inventory slot widgets of an open panel and its hotbar with
 * MinecraftSlotWidget instances, then runs its own click model over them. Items picked up sit in a
 * held stack (_heldValue, _heldCount, plus an origin slot), and a preview widget inside the game's
 * DragHostWidget follows the mouse. SetPanel collects the slots and attaches the preview.
 * UpdateOncePerFrame then compares mouse buttons with the previous frame to find presses and
 * releases, and sends them to click, drag-distribute, double-click gather, shift quick-move,
 * Q-drop and number-key swap handlers. ClosePanel returns any held items to their origin slot,
 * then into the player's inventory, and drops whatever is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Engine;
using Engine.Input;
using Game;

namespace MinecraftPcControls;

internal sealed class MinecraftInventorySession
{
    /// <summary>
    /// Resolved once in the type initializer; if a private field is not found,
    /// MissingFieldException is thrown on first use of the class rather than later, in the middle
    /// of a click.
    /// </summary>
    private static readonly FieldInfo InventoryField = typeof(InventorySlotWidget).GetField("m_inventory", BindingFlags.NonPublic | BindingFlags.Instance)
        ?? throw new MissingFieldException("InventorySlotWidget.m_inventory");

    private static readonly FieldInfo SlotField = typeof(InventorySlotWidget).GetField("m_slotIndex", BindingFlags.NonPublic | BindingFlags.Instance)
        ?? throw new MissingFieldException("InventorySlotWidget.m_slotIndex");

    /// <summary>
    /// Written by ShowCursor to place the host's drag preview at the mouse; both visibility flags
    /// are given so the field is found either way.
    /// </summary>
    private static readonly FieldInfo DragPositionField = typeof(DragHostWidget).GetField("m_dragPosition", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
        ?? throw new MissingFieldException("DragHostWidget.m_dragPosition");

    /// <summary>
    /// Reads the inventory and index a stock slot is bound to, so its replacement can be bound to
    /// the same place.
    /// </summary>
    private static IInventory GetInventory(InventorySlotWidget widget) => (IInventory)InventoryField.GetValue(widget)!;
    private static int GetSlotIndex(InventorySlotWidget widget) => (int)SlotField.GetValue(widget)!;

    private readonly GameWidget _game;
    private readonly ComponentPlayer _player;
    /// <summary>
    /// Every slot this session handles for the current panel plus hotbar, in collection order;
    /// HitSlot, GatherSimilar and QuickMove walk it in that order. Cleared on each new panel and on
    /// close.
    /// </summary>
    private readonly List<MinecraftSlotWidget> _slots = [];
    /// <summary>
    /// Slots the held stack has passed over during one press, in visit order; consumed by
    /// Distribute when the press ends.
    /// </summary>
    private readonly List<MinecraftSlotWidget> _dragSlots = [];

    private Widget? _panel;
    private DragHostWidget? _dragHost;
    private ContainerWidget? _cursorPreview;
    private BlockIconWidget? _cursorIcon;
    private LabelWidget? _cursorName;
    private LabelWidget? _cursorCount;
    /// <summary>
    /// FrameStartTime of the last processed frame; -1 makes the next call run no matter what time
    /// it is.
    /// </summary>
    private double _lastFrame = -1;
    /// <summary>
    /// Button states from the last processed frame, used to detect down and up edges.
    /// </summary>
    private bool _prevLeft;
    private bool _prevRight;
    private MinecraftSlotWidget? _pressSlot;
    private bool _pressActive;
    private MouseButton _pressButton;
    private Vector2 _pressPosition;
    private bool _moved;
    /// <summary>
    /// Starts far in the past so the first click can never fall inside the 0.32 s double-click
    /// window.
    /// </summary>
    private double _lastLeftClickTime = -10;
    private MinecraftSlotWidget? _lastLeftSlot;
    /// <summary>
    /// Remembers the last shift-click (inventory, item value, time) so a quick repeat can move
    /// every matching stack.
    /// </summary>
    private IInventory? _lastShiftInventory;
    private int _lastShiftItemValue;
    private double _lastShiftClickTime = -10;
    /// <summary>
    /// The held stack. An _originSlot of -1 means there is no slot to return it to, as for items
    /// produced by processing.
    /// </summary>
    private int _heldValue;
    private int _heldCount;
    private IInventory? _originInventory;
    private int _originSlot = -1;
    private CursorInventory? _cursorInventory;

    internal MinecraftInventorySession(GameWidget game, ComponentPlayer player)
    {
        _game = game;
        _player = player;
    }

    /// <summary>
    /// True only while a panel is open, the slot is still attached and it was collected for this
    /// panel.
    /// </summary>
    internal bool IsActiveFor(MinecraftSlotWidget slot) => _panel is not null && slot.ParentWidget is not null && _slots.Contains(slot);

    /// <summary>
    /// Does nothing for the panel already open. Any other panel first closes the current one,
    /// returning held items. A null panel or hotbar leaves the session closed. Button states are
    /// seeded from the current input so a button already held while opening is not read as a new
    /// press.
    /// </summary>
    internal void SetPanel(Widget? panel, ShortInventoryWidget? hotbar)
    {
        if (ReferenceEquals(panel, _panel))
            return;
        if (_panel is not null)
            ClosePanel();
        if (panel is null || hotbar is null)
            return;

        _panel = panel;
        _slots.Clear();
        ReplaceSlots(panel);
        ReplaceSlots(hotbar);
        _prevLeft = _game.Input.IsMouseButtonDown(MouseButton.Left);
        _prevRight = _game.Input.IsMouseButtonDown(MouseButton.Right);
        _lastFrame = -1;
        EnsureCursorOverlay();
    }

    /// <summary>
    /// Returns held items before dropping press and drag state, so nothing held is lost when the
    /// panel goes away.
    /// </summary>
    internal void ClosePanel()
    {
        if (_panel is null)
            return;
        RestoreHeldItems();
        _panel = null;
        _pressSlot = null;
        _pressActive = false;
        _dragSlots.Clear();
        _slots.Clear();
        if (_cursorPreview is not null)
            _cursorPreview.IsVisible = false;
    }

    /// <summary>
    /// Walks all descendants from a snapshot (ToArray), because the loop edits child lists. Slots
    /// already replaced are only registered again. Only the exact InventorySlotWidget type is
    /// replaced, so subclasses are left alone. Creative and furniture inventories, processing-only
    /// slots and slots whose name contains "Result" or "Remains" (any case) are skipped.
    /// </summary>
    private void ReplaceSlots(Widget root)
    {
        if (root is not ContainerWidget container)
            return;
        foreach (InventorySlotWidget slot in container.AllChildren.OfType<InventorySlotWidget>().ToArray())
        {
            if (slot is MinecraftSlotWidget existing)
            {
                _slots.Add(existing);
                continue;
            }
            if (slot.GetType() != typeof(InventorySlotWidget))
                continue;
            IInventory? backing = GetInventory(slot);
            if (backing is null || backing is ComponentCreativeInventory || backing is ComponentFurnitureInventory || slot.ProcessingOnly)
                continue;
            if (slot.Name?.Contains("Result", StringComparison.OrdinalIgnoreCase) == true)
                continue;
            if (slot.Name?.Contains("Remains", StringComparison.OrdinalIgnoreCase) == true)
                continue;
            ContainerWidget? parent = slot.ParentWidget;
            if (parent is null)
                continue;
            // The index keeps the replacement at the same place in the child order.
            int index = parent.Children.IndexOf(slot);
            if (index < 0)
                continue;

            // Grid cell and canvas position are read before removal, since the parent no longer
            // knows them once the slot is removed.
            Point2? gridCell = parent is GridPanelWidget grid ? grid.GetWidgetCell(slot) : null;
            Vector2? canvasPosition = parent is CanvasWidget canvas ? canvas.GetWidgetPosition(slot) : null;
            var replacement = new MinecraftSlotWidget(this, slot, backing, GetSlotIndex(slot));
            parent.Children.Remove(slot);
            parent.Children.Insert(index, replacement);
            if (gridCell is not null)
                ((GridPanelWidget)parent).SetWidgetCell(replacement, gridCell.Value);
            if (parent is CanvasWidget newCanvas && canvasPosition is not null)
                newCanvas.SetWidgetPosition(replacement, canvasPosition);
            _slots.Add(replacement);
        }
    }

    private void EnsureCursorOverlay()
    {
        // The vanilla drag host is looked up once. A GameWidget without one is treated as unusable
        // and throws.
        _dragHost ??= _game.Children.Find<DragHostWidget>();
        if (_dragHost is null)
            throw new InvalidOperationException("GameWidget is missing the vanilla DragHostWidget.");
        if (_cursorPreview is null)
        {
            // The drag widget template is loaded only once. Hit testing is turned off so the
            // preview never takes mouse hits from the slots under it.
            _cursorPreview = (ContainerWidget)Widget.LoadWidget(null, ContentManager.Get<XElement>("Widgets/InventoryDragWidget"), null);
            _cursorIcon = _cursorPreview.Children.Find<BlockIconWidget>("InventoryDragWidget.Icon", true);
            _cursorName = _cursorPreview.Children.Find<LabelWidget>("InventoryDragWidget.Name", true);
            _cursorCount = _cursorPreview.Children.Find<LabelWidget>("InventoryDragWidget.Count", true);
            _cursorPreview.IsHitTestVisible = false;
            _cursorPreview.IsVisible = false;
        }
        // Reattaches the preview if it was detached or moved to another parent.
        if (!ReferenceEquals(_cursorPreview.ParentWidget, _dragHost))
        {
            _cursorPreview.ParentWidget?.Children.Remove(_cursorPreview);
            _dragHost.Children.Add(_cursorPreview);
        }
    }

    /// <summary>
    /// Hidden when no panel is open, nothing is held, or a vanilla drag is in progress. The
    /// position is clamped to the host bounds minus one pixel, so with a host spanning 0..800 a
    /// mouse at x=805 gives 799. Without an origin inventory the position still moves but the icon
    /// and labels are not refreshed.
    /// </summary>
    private void ShowCursor(Vector2 mouse)
    {
        if (_cursorPreview is null || _dragHost is null || _cursorIcon is null || _cursorName is null || _cursorCount is null)
            return;
        bool visible = _panel is not null && _heldCount > 0 && !_dragHost.IsDragInProgress;
        _cursorPreview.IsVisible = visible;
        if (!visible)
            return;
        DragPositionField.SetValue(_dragHost, new Vector2(
            MathUtils.Clamp(mouse.X, _dragHost.GlobalBounds.Min.X, _dragHost.GlobalBounds.Max.X - 1f),
            MathUtils.Clamp(mouse.Y, _dragHost.GlobalBounds.Min.Y, _dragHost.GlobalBounds.Max.Y - 1f)));
        if (_originInventory is null)
            return;
        SubsystemTerrain terrain = _originInventory.Project.FindSubsystem<SubsystemTerrain>(true);
        Block block = BlocksManager.Blocks[Terrain.ExtractContents(_heldValue)];
        _cursorIcon.Value = Terrain.ReplaceLight(_heldValue, 15);
        _cursorIcon.DrawBlockEnvironmentData.SubsystemTerrain = terrain;
        _cursorName.Text = block.GetDisplayName(terrain, _heldValue);
        _cursorCount.Text = _heldCount.ToString();
        _cursorCount.IsVisible = true;
    }

    /// <summary>
    /// Repeated calls with the same FrameStartTime return early, so input edges are handled once
    /// per frame. Order matters: the preview, hover feedback and hotkeys come first, then press
    /// start, drag tracking and release, then the button states are stored and the preview is
    /// refreshed to show this frame's changes.
    /// </summary>
    internal void UpdateOncePerFrame()
    {
        if (_panel is null)
            return;
        double frame = Time.FrameStartTime;
        if (frame == _lastFrame)
            return;
        _lastFrame = frame;

        WidgetInput input = _game.Input;
        // With the cursor hidden or no position, button states are still updated, so presses or
        // releases made meanwhile are not replayed later.
        if (!input.IsMouseCursorVisible || input.MousePosition is not { } mouse)
        {
            _prevLeft = input.IsMouseButtonDown(MouseButton.Left);
            _prevRight = input.IsMouseButtonDown(MouseButton.Right);
            return;
        }
        ShowCursor(mouse);
        MinecraftSlotWidget? hover = HitSlot(mouse);
        // Passes the held stack to the hovered slot's DragOver through a one-slot CursorInventory,
        // created on first need.
        if (_heldCount > 0 && hover is not null && _cursorPreview is not null)
        {
            _cursorInventory ??= new CursorInventory(this);
            hover.DragOver(_cursorPreview, new InventoryDragData { Inventory = _cursorInventory, SlotIndex = 0, DragMode = DragMode.AllItems });
        }
        ProcessHotkeys(input, hover);

        bool left = input.IsMouseButtonDown(MouseButton.Left);
        bool right = input.IsMouseButtonDown(MouseButton.Right);
        if (left && !_prevLeft)
            BeginPress(MouseButton.Left, hover, mouse);
        if (right && !_prevRight)
            BeginPress(MouseButton.Right, hover, mouse);
        // While the pressing button stays down, movement over 4 pixels from the press point marks
        // a drag. Each hovered slot that can take the held stack is added once.
        if (_pressActive && (_pressButton == MouseButton.Left ? left : right))
        {
            if (Vector2.Distance(_pressPosition, mouse) > 4f)
                _moved = true;
            if (_heldCount > 0 && hover is not null && CanPlace(hover, _heldValue) && !_dragSlots.Contains(hover))
                _dragSlots.Add(hover);
        }
        if (!left && _prevLeft)
            EndPress(MouseButton.Left, hover, mouse, input, frame);
        if (!right && _prevRight)
            EndPress(MouseButton.Right, hover, mouse, input, frame);
        _prevLeft = left;
        _prevRight = right;
        ShowCursor(mouse);
    }

    /// <summary>
    /// Only one press is tracked at a time. A second button pressed meanwhile is ignored, and
    /// EndPress ignores its release because the button differs. The start slot joins the drag list
    /// if it can take the held stack.
    /// </summary>
    private void BeginPress(MouseButton button, MinecraftSlotWidget? slot, Vector2 mouse)
    {
        if (_pressActive)
            return;
        _pressActive = true;
        _pressSlot = slot;
        _pressButton = button;
        _pressPosition = mouse;
        _moved = false;
        _dragSlots.Clear();
        if (_heldCount > 0 && slot is not null && CanPlace(slot, _heldValue))
            _dragSlots.Add(slot);
    }

    /// <summary>
    /// A moved press across more than one slot distributes the held stack, one each for the right
    /// button. A moved press that ends on another slot does nothing. A click on one slot first
    /// tries processing, then handles shift-left, a left double-click within 0.32 s while holding
    /// (gather), a plain left click, or a right click. A press and release both off any slot drops
    /// one (right) or all (left) held items.
    /// </summary>
    private void EndPress(MouseButton button, MinecraftSlotWidget? hover, Vector2 mouse, WidgetInput input, double now)
    {
        if (!_pressActive || _pressButton != button)
            return;
        MinecraftSlotWidget? source = _pressSlot;
        _pressSlot = null;
        _pressActive = false;

        if (_heldCount > 0 && _dragSlots.Count > 1 && _moved)
        {
            Distribute(button == MouseButton.Right);
            _dragSlots.Clear();
            return;
        }
        _dragSlots.Clear();
        if (_moved && !ReferenceEquals(source, hover))
            return;
        if (source is not null && ReferenceEquals(source, hover))
        {
            if (_heldCount > 0 && TryProcessHeldItem(source, button == MouseButton.Right))
                return;
            if (button == MouseButton.Left)
            {
                if (input.IsKeyDown(Key.Shift))
                {
                    ShiftMove(source, now);
                    return;
                }
                if (_heldCount > 0 && _lastLeftSlot == source && now - _lastLeftClickTime < 0.32)
                    GatherSimilar();
                else
                    LeftClick(source);
                _lastLeftClickTime = now;
                _lastLeftSlot = source;
            }
            else
            {
                RightClick(source);
            }
        }
        else if (source is null && hover is null && _heldCount > 0)
        {
            DropCursor(button == MouseButton.Right ? 1 : _heldCount);
        }
    }

    /// <summary>
    /// Returns false when the slot's process capacity for the held value is 0, so normal click
    /// handling runs. Example: holding 10 with capacity 4 on a left click gives desired 10 and
    /// accepted 4, leaving 6 held. Output becomes the held stack if the hand emptied (origin:
    /// player inventory, no slot), merges if it matches, and otherwise goes into the player's empty
    /// or matching slots, with any rest dropped.
    /// </summary>
    private bool TryProcessHeldItem(MinecraftSlotWidget slot, bool single)
    {
        IInventory inventory = slot.SlotInventory;
        int capacity = inventory.GetSlotProcessCapacity(slot.SlotIndex, _heldValue);
        if (capacity <= 0)
            return false;
        int desired = single ? 1 : _heldCount;
        int accepted = Math.Min(desired, capacity);
        inventory.ProcessSlotItems(slot.SlotIndex, _heldValue, desired, accepted, out int processedValue, out int processedCount);
        _heldCount -= accepted;
        if (_heldCount == 0)
            ClearCursor();
        if (processedValue != 0 && processedCount > 0)
        {
            if (_heldCount == 0)
            {
                _heldValue = processedValue;
                _heldCount = processedCount;
                _originInventory = _player.ComponentMiner.Inventory;
                _originSlot = -1;
            }
            else if (_heldValue == processedValue)
            {
                _heldCount += processedCount;
            }
            else
            {
                IInventory destination = _player.ComponentMiner.Inventory;
                for (int i = 0; i < destination.SlotsCount && processedCount > 0; i++)
                {
                    int count = destination.GetSlotCount(i);
                    if (count <= 0 || destination.GetSlotValue(i) == processedValue)
                    {
                        int free = Math.Min(processedCount, destination.GetSlotCapacity(i, processedValue) - count);
                        if (free > 0)
                        {
                            destination.AddSlotItems(i, processedValue, free);
                            // Subtracts the real count increase, in case the slot took fewer than
                            // offered.
                            processedCount -= Math.Max(0, destination.GetSlotCount(i) - count);
                        }
                    }
                }
                if (processedCount > 0)
                    SpawnDrop(processedValue, processedCount, destination.Project);
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the first slot, in _slots order, whose global hit test (limited to
    /// MinecraftSlotWidget) yields that same slot. Detached, hidden, disabled or unbound slots are
    /// skipped.
    /// </summary>
    private MinecraftSlotWidget? HitSlot(Vector2 mouse)
    {
        foreach (MinecraftSlotWidget slot in _slots)
        {
            if (slot.ParentWidget is null || !slot.IsVisibleGlobal || !slot.IsEnabledGlobal || slot.SlotInventory is null)
                continue;
            if (ReferenceEquals(slot.HitTestGlobal(mouse, widget => widget is MinecraftSlotWidget), slot))
                return slot;
        }
        return null;
    }

    /// <summary>
    /// Empty hand: picks up the whole stack. Empty or matching slot: places as many as fit.
    /// Otherwise swaps, but only if the slot can take the entire held stack.
    /// </summary>
    private void LeftClick(MinecraftSlotWidget slot)
    {
        IInventory inventory = slot.SlotInventory;
        int index = slot.SlotIndex;
        int count = inventory.GetSlotCount(index);
        if (_heldCount == 0)
        {
            if (count > 0)
                PickUp(inventory, index, count);
            return;
        }
        if (count == 0 || inventory.GetSlotValue(index) == _heldValue)
        {
            Place(slot, _heldCount);
            return;
        }
        if (inventory.GetSlotCapacity(index, _heldValue) < _heldCount)
            return;
        // For the swap, the slot is emptied first, so the count read after adding equals the
        // number placed. A partial removal, a partial insert or an exception restores the slot and
        // leaves the hand unchanged; the exception is then rethrown.
        int originalValue = inventory.GetSlotValue(index);
        int originalCount = inventory.RemoveSlotItems(index, count);
        if (originalCount != count)
        {
            if (originalCount > 0)
                inventory.AddSlotItems(index, originalValue, originalCount);
            return;
        }
        int placedCount = 0;
        try
        {
            inventory.AddSlotItems(index, _heldValue, _heldCount);
            placedCount = inventory.GetSlotCount(index);
        }
        catch
        {
            if (placedCount > 0)
                inventory.RemoveSlotItems(index, placedCount);
            inventory.AddSlotItems(index, originalValue, originalCount);
            throw;
        }
        if (placedCount != _heldCount)
        {
            if (placedCount > 0)
                inventory.RemoveSlotItems(index, placedCount);
            inventory.AddSlotItems(index, originalValue, originalCount);
            return;
        }
        _heldValue = originalValue;
        _heldCount = originalCount;
        _originInventory = inventory;
        _originSlot = index;
    }

    /// <summary>
    /// Picks up half rounded up, so 7 takes 4 and leaves 3, and 1 takes 1. While holding, places a
    /// single item.
    /// </summary>
    private void RightClick(MinecraftSlotWidget slot)
    {
        IInventory inventory = slot.SlotInventory;
        int count = inventory.GetSlotCount(slot.SlotIndex);
        if (_heldCount == 0)
        {
            if (count > 0)
                PickUp(inventory, slot.SlotIndex, (count + 1) / 2);
        }
        else
        {
            Place(slot, 1);
        }
    }

    /// <summary>
    /// The value is read before removal while the slot still holds it. This overwrites the held
    /// stack, so callers only call it with an empty hand.
    /// </summary>
    private void PickUp(IInventory inventory, int slotIndex, int amount)
    {
        if (amount <= 0 || inventory.GetSlotCount(slotIndex) <= 0)
            return;
        int value = inventory.GetSlotValue(slotIndex);
        int removed = inventory.RemoveSlotItems(slotIndex, amount);
        if (removed <= 0)
            return;
        _heldValue = value;
        _heldCount = removed;
        _originInventory = inventory;
        _originSlot = slotIndex;
    }

    /// <summary>
    /// True when the slot is not processing-only and is empty or holds the same value with capacity
    /// above its current count.
    /// </summary>
    private static bool CanPlace(MinecraftSlotWidget slot, int value)
    {
        if (slot.ProcessingOnly || slot.SlotInventory is null)
            return false;
        int count = slot.SlotInventory.GetSlotCount(slot.SlotIndex);
        return (count == 0 || slot.SlotInventory.GetSlotValue(slot.SlotIndex) == value) && slot.SlotInventory.GetSlotCapacity(slot.SlotIndex, value) > count;
    }

    /// <summary>
    /// Returns the number actually added, measured from the change in count. Example: capacity 64,
    /// slot at 60, holding 10, amount 10 gives put = 4 and leaves 6 held.
    /// </summary>
    private int Place(MinecraftSlotWidget slot, int amount)
    {
        if (_heldCount == 0 || amount <= 0 || !CanPlace(slot, _heldValue))
            return 0;
        IInventory inventory = slot.SlotInventory;
        int index = slot.SlotIndex;
        int before = inventory.GetSlotCount(index);
        int put = Math.Min(Math.Min(amount, _heldCount), inventory.GetSlotCapacity(index, _heldValue) - before);
        if (put <= 0)
            return 0;
        inventory.AddSlotItems(index, _heldValue, put);
        int added = Math.Max(0, inventory.GetSlotCount(index) - before);
        if (added <= 0)
            return 0;
        _heldCount -= added;
        if (_heldCount == 0)
            ClearCursor();
        return added;
    }

    /// <summary>
    /// Targets are checked again because slot contents may have changed during the drag. Right-drag
    /// places one per slot in visit order until the hand is empty. Left-drag splits evenly with the
    /// remainder to the first slots, so 10 over 3 slots gives 4, 3, 3. Anything a slot refuses
    /// stays held.
    /// </summary>
    private void Distribute(bool single)
    {
        if (_heldCount <= 0)
            return;
        MinecraftSlotWidget[] targets = _dragSlots.Where(s => CanPlace(s, _heldValue)).Distinct().ToArray();
        if (targets.Length == 0)
            return;
        if (single)
        {
            foreach (MinecraftSlotWidget target in targets)
                if (_heldCount > 0)
                    Place(target, 1);
            return;
        }
        int each = _heldCount / targets.Length;
        int remainder = _heldCount % targets.Length;
        for (int i = 0; i < targets.Length; i++)
        {
            if (_heldCount == 0)
                break;
            Place(targets[i], each + (i < remainder ? 1 : 0));
        }
    }

    /// <summary>
    /// The target is the largest capacity any session slot reports for the held value, or 64 if
    /// none reports more than 0. It pulls matching items from each distinct inventory and index in
    /// _slots order until the hand reaches the target. Example: holding 20 with target 64 and two
    /// slots of 30 takes 30, then 14.
    /// </summary>
    private void GatherSimilar()
    {
        if (_heldCount <= 0)
            return;
        int capacity = 0;
        foreach (MinecraftSlotWidget slot in _slots)
            capacity = Math.Max(capacity, slot.SlotInventory.GetSlotCapacity(slot.SlotIndex, _heldValue));
        if (capacity <= 0)
            capacity = 64;
        foreach (MinecraftSlotWidget slot in _slots.DistinctBy(s => (s.SlotInventory, s.SlotIndex)))
        {
            if (_heldCount >= capacity)
                break;
            IInventory inventory = slot.SlotInventory;
            int index = slot.SlotIndex;
            if (inventory.GetSlotCount(index) > 0 && inventory.GetSlotValue(index) == _heldValue)
                _heldCount += inventory.RemoveSlotItems(index, capacity - _heldCount);
        }
    }

    /// <summary>
    /// A shift-click within 0.35 s of the last one, on the same inventory with the same item value,
    /// quick-moves every slot of that inventory holding that value; otherwise only this slot moves.
    /// The timestamp is always updated, so further quick clicks keep counting as repeats.
    /// </summary>
    private void ShiftMove(MinecraftSlotWidget slot, double now)
    {
        IInventory src = slot.SlotInventory;
        int slotIndex = slot.SlotIndex;
        int value = src.GetSlotValue(slotIndex);
        if (src.GetSlotCount(slotIndex) <= 0)
            return;
        bool same = ReferenceEquals(src, _lastShiftInventory) && value == _lastShiftItemValue && now - _lastShiftClickTime < 0.35;
        _lastShiftInventory = src;
        _lastShiftItemValue = value;
        _lastShiftClickTime = now;
        if (same)
        {
            foreach (int index in _slots.Where(s => ReferenceEquals(s.SlotInventory, src) && s.SlotInventory.GetSlotCount(s.SlotIndex) > 0 && s.SlotInventory.GetSlotValue(s.SlotIndex) == value).Select(s => s.SlotIndex).Distinct().ToArray())
                QuickMove(src, index);
            return;
        }
        QuickMove(src, slotIndex);
    }

    /// <summary>
    /// From the player's own inventory in a FullInventoryWidget, items move between indexes 0–9 and
    /// 10 upward of that same inventory: slot 3 of 40 targets 10..39, and slot 15 targets 0..9.
    /// Otherwise targets are session slots in any other inventory.
    /// </summary>
    private void QuickMove(IInventory src, int slotIndex)
    {
        if (src.GetSlotCount(slotIndex) <= 0)
            return;
        int value = src.GetSlotValue(slotIndex);
        (IInventory inventory, int index)[] allTargets;
        if (_panel is FullInventoryWidget && ReferenceEquals(src, _player.ComponentMiner.Inventory))
        {
            int count = src.SlotsCount;
            int from = slotIndex < 10 ? 10 : 0;
            int to = slotIndex < 10 ? count : Math.Min(count, 10);
            allTargets = Enumerable.Range(from, Math.Max(0, to - from)).Select(i => (src, i)).ToArray();
        }
        else
        {
            allTargets = _slots.Where(s => !ReferenceEquals(s.SlotInventory, src)).Select(s => (s.SlotInventory, s.SlotIndex)).Distinct().ToArray();
        }
        // The first pass tops up occupied matching slots and the second fills empty ones, so
        // existing stacks fill before new ones start.
        foreach (bool occupied in (bool[])[true, false])
        {
            foreach ((IInventory inventory, int index) in allTargets)
            {
                if (src.GetSlotCount(slotIndex) <= 0)
                    return;
                int count = inventory.GetSlotCount(index);
                if (occupied != count > 0 || count > 0 && inventory.GetSlotValue(index) != value)
                    continue;
                int room = inventory.GetSlotCapacity(index, value) - count;
                if (room <= 0)
                    continue;
                int want = Math.Min(src.GetSlotCount(slotIndex), room);
                // Items are removed before being added. The finally block puts back whatever the
                // target did not take, even if AddSlotItems throws.
                int taken = src.RemoveSlotItems(slotIndex, want);
                if (taken <= 0)
                    continue;
                int placed = 0;
                try
                {
                    inventory.AddSlotItems(index, value, taken);
                    placed = Math.Max(0, inventory.GetSlotCount(index) - count);
                }
                finally
                {
                    if (placed < taken)
                        src.AddSlotItems(slotIndex, value, taken - placed);
                }
            }
        }
    }

    /// <summary>
    /// Hotkeys act only over a slot. Q drops one item and Ctrl+Q drops the whole stack, taking
    /// priority over the number keys. Keys 1–9 swap with player inventory slots 0–8, and the first
    /// key found pressed this frame wins.
    /// </summary>
    private void ProcessHotkeys(WidgetInput input, MinecraftSlotWidget? hover)
    {
        if (hover is null)
            return;
        if (input.IsKeyDownOnce(Key.Q))
        {
            DropSlot(hover, input.IsKeyDown(Key.Control) ? hover.SlotInventory.GetSlotCount(hover.SlotIndex) : 1);
            return;
        }
        Key[] hotbarKeys = [Key.D1, Key.D2, Key.D3, Key.D4, Key.D5, Key.D6, Key.D7, Key.D8, Key.D9];
        for (int i = 0; i < hotbarKeys.Length; i++)
        {
            if (input.IsKeyDownOnce(hotbarKeys[i]))
            {
                HotbarSwap(hover, i);
                return;
            }
        }
    }

    /// <summary>
    /// Checks first that each side can hold the other's whole stack. It then empties both slots and
    /// adds each stack to the other, so counts read after adding equal what was inserted. Any
    /// mismatch throws, and the catch removes what was inserted, restores both originals and
    /// rethrows. Swapping between two indexes of one inventory is allowed.
    /// </summary>
    private void HotbarSwap(MinecraftSlotWidget hover, int hotbarSlot)
    {
        IInventory hotbar = _player.ComponentMiner.Inventory;
        IInventory inventory = hover.SlotInventory;
        int index = hover.SlotIndex;
        if (hotbarSlot < 0 || hotbarSlot >= hotbar.SlotsCount || (ReferenceEquals(hotbar, inventory) && hotbarSlot == index))
            return;
        int oldCount = inventory.GetSlotCount(index);
        int oldValue = inventory.GetSlotValue(index);
        int hotbarCount = hotbar.GetSlotCount(hotbarSlot);
        int hotbarValue = hotbar.GetSlotValue(hotbarSlot);
        if (hotbarCount > inventory.GetSlotCapacity(index, hotbarValue) || oldCount > hotbar.GetSlotCapacity(hotbarSlot, oldValue))
            return;
        int takenOld = inventory.RemoveSlotItems(index, oldCount);
        int takenHot = hotbar.RemoveSlotItems(hotbarSlot, hotbarCount);
        int insertedOld = 0;
        int insertedHot = 0;
        try
        {
            if (takenOld != oldCount || takenHot != hotbarCount)
                throw new InvalidOperationException("Hotbar slot changed during swap");
            if (takenHot > 0)
            {
                inventory.AddSlotItems(index, hotbarValue, takenHot);
                insertedOld = inventory.GetSlotCount(index);
            }
            if (takenOld > 0)
            {
                hotbar.AddSlotItems(hotbarSlot, oldValue, takenOld);
                insertedHot = hotbar.GetSlotCount(hotbarSlot);
            }
            if (insertedHot != takenOld || insertedOld != takenHot)
                throw new InvalidOperationException("Hotbar swap destination rejected items");
        }
        catch
        {
            if (insertedOld > 0)
                inventory.RemoveSlotItems(index, insertedOld);
            if (insertedHot > 0)
                hotbar.RemoveSlotItems(hotbarSlot, insertedHot);
            if (takenOld > 0)
                inventory.AddSlotItems(index, oldValue, takenOld);
            if (takenHot > 0)
                hotbar.AddSlotItems(hotbarSlot, hotbarValue, takenHot);
            throw;
        }
    }

    /// <summary>
    /// The value is read before removal, and only the number actually removed is spawned.
    /// </summary>
    private void DropSlot(MinecraftSlotWidget slot, int amount)
    {
        if (amount <= 0)
            return;
        IInventory inventory = slot.SlotInventory;
        int slotIndex = slot.SlotIndex;
        int value = inventory.GetSlotValue(slotIndex);
        int removed = inventory.RemoveSlotItems(slotIndex, amount);
        if (removed > 0)
            SpawnDrop(value, removed, inventory.Project);
    }

    private void DropCursor(int amount)
    {
        if (_heldCount <= 0)
            return;
        int remove = Math.Min(amount, _heldCount);
        // The drop goes to the origin inventory's project, or the player's when there is no
        // origin.
        SpawnDrop(_heldValue, remove, (_originInventory?.Project ?? _player.Project)!);
        _heldCount -= remove;
        if (_heldCount <= 0)
            ClearCursor();
    }

    /// <summary>
    /// Spawns the pickable 1.2 units above the player's body position, thrown along the body's
    /// forward direction at 2.8 with an upward 2.
    /// </summary>
    private void SpawnDrop(int value, int count, Project project)
    {
        if (count <= 0)
            return;
        Vector3 origin = _player.ComponentBody.Position + new Vector3(0, 1.2f, 0);
        Vector3 velocity = _player.ComponentBody.Matrix.Forward * 2.8f + new Vector3(0, 2f, 0);
        project.FindSubsystem<SubsystemPickables>(true).AddPickable(value, count, origin, velocity, null);
    }

    /// <summary>
    /// Held items go first to their origin slot, then onto the player's occupied slots, then into
    /// empty ones, and are dropped last. ClearCursor then resets the hand either way.
    /// </summary>
    private void RestoreHeldItems()
    {
        if (_heldCount <= 0)
            return;
        if (_originInventory is not null && _originSlot >= 0)
        {
            PlaceInto(_originInventory, _originSlot);
        }
        IInventory player = _player.ComponentMiner.Inventory;
        for (int i = 0; i < player.SlotsCount && _heldCount > 0; i++)
            if (player.GetSlotCount(i) > 0)
                PlaceInto(player, i);
        for (int i = 0; i < player.SlotsCount && _heldCount > 0; i++)
            if (player.GetSlotCount(i) == 0)
                PlaceInto(player, i);
        if (_heldCount > 0)
            DropCursor(_heldCount);
        ClearCursor();
    }

    /// <summary>
    /// Skips a slot holding a different value and reduces the held count by the real increase, not
    /// by the amount offered.
    /// </summary>
    private void PlaceInto(IInventory inventory, int slot)
    {
        int count = inventory.GetSlotCount(slot);
        if (count > 0 && inventory.GetSlotValue(slot) != _heldValue)
            return;
        int room = inventory.GetSlotCapacity(slot, _heldValue) - count;
        if (room <= 0)
            return;
        int put = Math.Min(room, _heldCount);
        inventory.AddSlotItems(slot, _heldValue, put);
        int actual = Math.Max(0, inventory.GetSlotCount(slot) - count);
        if (actual > 0)
            _heldCount -= actual;
    }

    /// <summary>
    /// Resets the held stack and its origin and hides the preview; every path that empties the hand
    /// ends here.
    /// </summary>
    private void ClearCursor()
    {
        _heldCount = 0;
        _heldValue = 0;
        _originInventory = null;
        _originSlot = -1;
        if (_cursorPreview is not null)
            _cursorPreview.IsVisible = false;
    }

    /// <summary>
    /// A one-slot, read-only view of the held stack. It reports the held value and count, zero
    /// capacities, and throws on every change, so nothing can be added to or taken from the cursor
    /// through it. Its project falls back to the player's when there is no origin inventory.
    /// </summary>
    private sealed class CursorInventory : IInventory
    {
        private readonly MinecraftInventorySession _owner;
        public int VisibleSlotsCount { get; set; } = 1;
        public CursorInventory(MinecraftInventorySession owner) => _owner = owner;
        public Project Project => _owner._originInventory?.Project ?? _owner._player.Project;
        public int SlotsCount => 1;
        public int ActiveSlotIndex { get; set; }
        public int GetSlotValue(int slotIndex) => _owner._heldValue;
        public int GetSlotCount(int slotIndex) => _owner._heldCount;
        public int GetSlotCapacity(int slotIndex, int value) => 0;
        public int GetSlotProcessCapacity(int slotIndex, int value) => 0;
        public void AddSlotItems(int slotIndex, int value, int count) => throw new NotSupportedException();
        public int RemoveSlotItems(int slotIndex, int count) => throw new NotSupportedException();
        public void ProcessSlotItems(int slotIndex, int value, int count, int processCount, out int processedValue, out int processedCount) => throw new NotSupportedException();
        public void DropAllItems(Vector3 position) => throw new NotSupportedException();
    }
}
