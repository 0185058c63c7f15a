// Plays the host: builds the stand-in world of stubs/, loads the mod through the host's bus, then
// runs one frame after each typed line with the keyboard and mouse input that the line set.
using Engine;
using Engine.Input;
using Game;
using MinecraftPcControls;

// The start stacks go straight into the inventories before the mod loads, so the first frame
// already runs on them.
var host = new GameHost();
(IInventory Inventory, int Slot, int Value, int Count)[] start =
[
    (host.PlayerInventory, 0, BlocksManager.Dirt, 20), (host.PlayerInventory, 1, BlocksManager.Stone, 10),
    (host.PlayerInventory, 2, BlocksManager.Sand, 6), (host.PlayerInventory, 12, BlocksManager.Dirt, 30),
    (host.PlayerInventory, 20, BlocksManager.Planks, 64), (host.PlayerInventory, 25, BlocksManager.Dirt, 5),
    (host.Chest, 0, BlocksManager.Stone, 40), (host.Chest, 1, BlocksManager.Dirt, 12), (host.Chest, 5, BlocksManager.Sand, 10),
];
foreach ((IInventory inventory, int slot, int value, int count) in start)
    inventory.AddSlotItems(slot, value, count);
var mod = new MinecraftInventoryMod();
host.Load(mod);
// One frame before any input line lets the bus run its updates once against the starting state.
host.Frame();
Console.WriteLine("Loaded " + mod.Name + " " + mod.Version + ".");

while (Console.ReadLine() is { } line)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Empty lines and lines starting with # change nothing and run no frame, so a script can carry
    // comments.
    if (words.Length == 0 || words[0].StartsWith('#'))
        continue;
    int frames = 1;
    switch (words)
    {
        // A name missing from Panels falls through to default; setting a panel removes the
        // previously open one from the tree.
        case ["open", string name] when host.Panels.TryGetValue(name, out ContainerWidget? panel):
            host.Gui.ModalPanelWidget = panel;
            break;
        case ["close"]:
            host.Gui.ModalPanelWidget = null;
            break;
        case ["move", string x, string y] when float.TryParse(x, out float mouseX) && float.TryParse(y, out float mouseY):
            host.Input.MousePosition = new Vector2(mouseX, mouseY);
            break;
        case ["press" or "release", "left" or "right"]:
            MouseButton button = words[1] == "left" ? MouseButton.Left : MouseButton.Right;
            if (words[0] == "press")
                host.Input.ButtonsDown.Add(button);
            else
                host.Input.ButtonsDown.Remove(button);
            break;
        // A held key stays in KeysDown, but IsKeyDownOnce is true only in the first frame after
        // hold, so hold q then wait 1 gives one drop, not sixty.
        case ["hold" or "let", string name] when KeyOf(name) is { } key:
            if (words[0] == "hold")
                host.Input.KeysDown.Add(key);
            else
                host.Input.KeysDown.Remove(key);
            break;
        case ["device", "keyboard"]:
            host.Input.Devices = WidgetInputDevice.Keyboard | WidgetInputDevice.Mouse;
            break;
        case ["device", "touch"]:
            host.Input.Devices = WidgetInputDevice.Touch;
            break;
        case ["wait", string seconds] when double.TryParse(seconds, out double time) && time >= 0:
            // Rounding instead of truncating absorbs the float error of FrameDuration: wait 0.5
            // divides to about 29.99999 and gives 30 frames, not 29; under half a frame gives
            // zero.
            frames = (int)Math.Round(time / GameHost.FrameDuration);
            break;
        case ["show"]:
            Show();
            // continue skips the frame loop, so show reports the state without advancing time, as
            // unknown lines do.
            continue;
        default:
            Console.WriteLine("unknown line, nothing changed: " + line);
            continue;
    }
    for (int i = 0; i < frames; i++)
        host.Frame();
}
mod.OnUnload();
Show();

// The digit case matches only one-character strings, and D1 plus the offset needs D1 to D9
// consecutive: 3 gives D1 + 2 = D3, while 0 or 10 give null.
static Key? KeyOf(string name) => name switch
{
    "shift" => Key.Shift,
    "control" => Key.Control,
    "q" => Key.Q,
    "c" => Key.C,
    [>= '1' and <= '9'] => Key.D1 + (name[0] - '1'),
    _ => null,
};

// Only the contents bits index Blocks, which holds six entries, so contents of 6 or more throw an
// IndexOutOfRangeException.
string NameOf(int value) => BlocksManager.Blocks[Terrain.ExtractContents(value)].GetDisplayName(host.Project.FindSubsystem<SubsystemTerrain>(true), value);

void Show()
{
    foreach ((string name, IInventory inventory) in new[] { ("player", (IInventory)host.PlayerInventory), ("chest", host.Chest), ("processing", host.Processing) })
    {
        // Filtering on a positive count hides emptied slots, whose value RemoveSlotItems leaves in
        // place; an empty inventory prints just its name.
        IEnumerable<string> filled = Enumerable.Range(0, inventory.SlotsCount).Where(i => inventory.GetSlotCount(i) > 0)
            .Select(i => $"{i} {NameOf(inventory.GetSlotValue(i))} x {inventory.GetSlotCount(i)}");
        Console.WriteLine($"{name}: {string.Join(", ", filled)}");
    }
    // Find searches every descendant of the game widget; if no label has that name, the cursor
    // counts as hidden.
    LabelWidget? cursorName = host.GameWidget.Children.Find<LabelWidget>("InventoryDragWidget.Name", false);
    LabelWidget? cursorCount = host.GameWidget.Children.Find<LabelWidget>("InventoryDragWidget.Count", false);
    ContainerWidget? cursor = cursorName?.ParentWidget;
    Console.WriteLine(cursor is { IsVisibleGlobal: true }
        ? $"cursor: {cursorName!.Text} x {cursorCount!.Text} at {cursor.GlobalBounds.Min.X}, {cursor.GlobalBounds.Min.Y}"
        : "cursor: hidden");
    Console.WriteLine("dropped: " + string.Join(", ", host.Pickables.Pickables.Select(p => $"{NameOf(p.Value)} x {p.Count}")));
    Console.WriteLine($"crouch: {host.Player.ComponentBody.TargetCrouchFactor}");
    PlayerInput input = host.ComponentInput.PlayerInput;
    // ComponentInput rebuilds PlayerInput every frame, so these values come from the last frame
    // run only.
    Console.WriteLine($"input: ToggleCrouch {input.ToggleCrouch}, Drop {input.Drop}, SelectInventorySlot {input.SelectInventorySlot?.ToString() ?? "none"}");
}
