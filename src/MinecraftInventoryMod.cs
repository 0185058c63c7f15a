/*
 * Registers two low-priority update extensions when the mod loads, one on each ComponentInput and
 * one on each ComponentGui, and disposes both tokens on unload. Both act only when the widget
 * input reports both keyboard and mouse. The input extension rewrites the player's PlayerInput
 * after each update: it clears crouch toggling and, while a modal panel is open, drop and slot
 * selection. The GUI extension makes held Shift crouch and passes the open modal panel to a
 * MinecraftInventorySession it creates once per GUI.
 */
using Engine;
using Game;
using SuAPI;

namespace MinecraftPcControls;

public sealed class MinecraftInventoryMod : IMod
{
    private UpdateExtensionToken? _guiToken;
    private UpdateExtensionToken? _inputToken;

    public string Name => "Minecraft-style Keyboard and Mouse Controls";
    public string Version => "1.0.3";
    public IEnumerable<string> Dependencies => Array.Empty<string>();
    public bool IsMergeLib => true;
    public bool IsEnabled { get; set; } = true;

    public void OnLoad(IModEventBus bus, IModInjector injector)
    {
        // The field reference is bound once and shared by every input extension created below.
        ModFieldRef<ComponentInput, PlayerInput> playerInput = Program.ModManager.ModParentField.BindFieldRef<ComponentInput, PlayerInput>("m_playerInput");
        _inputToken = bus.RegisterUpdateExtension<ComponentInput>(
            Name,
            input => new MinecraftKeyboardInputExtension(input, playerInput),
            priority: EventPriority.Low);
        // If the GUI registration throws, the input token is disposed before rethrowing, so a
        // failed load leaves nothing registered.
        try
        {
            _guiToken = bus.RegisterUpdateExtension<ComponentGui>(Name, gui => new MinecraftGuiExtension(gui), priority: EventPriority.Low);
        }
        catch
        {
            _inputToken.Dispose();
            _inputToken = null;
            throw;
        }
    }

    public void OnUnload()
    {
        // The null-conditional calls make unloading before a load, or unloading twice, do nothing.
        _guiToken?.Dispose();
        _guiToken = null;
        _inputToken?.Dispose();
        _inputToken = null;
    }
}

internal sealed class MinecraftKeyboardInputExtension : UpdateExtension<ComponentInput>
{
    private readonly ModFieldRef<ComponentInput, PlayerInput> _playerInput;

    public MinecraftKeyboardInputExtension(ComponentInput host, ModFieldRef<ComponentInput, PlayerInput> playerInput)
        : base(host)
    {
        _playerInput = playerInput;
    }

    public override void AfterUpdate(float dt, InvocationResult result)
    {
        WidgetInput? input = Host.Entity.FindComponent<ComponentPlayer>()?.GameWidget?.Input;
        const WidgetInputDevice keyboardMouse = WidgetInputDevice.Keyboard | WidgetInputDevice.Mouse;
        // Both flags must be set, so keyboard without mouse skips the rewrite.
        if (input is null || (input.Devices & keyboardMouse) != keyboardMouse)
        {
            return;
        }
        // The ref return lets the writes below change the host's field itself.
        ref PlayerInput playerInput = ref _playerInput.Invoke(Host);
        // Crouch is set through TargetCrouchFactor by the GUI extension instead.
        playerInput.ToggleCrouch = false;
        if (Host.Entity.FindComponent<ComponentGui>()?.ModalPanelWidget is not null)
        {
            playerInput.Drop = false;
            playerInput.SelectInventorySlot = null;
        }
    }
}

internal sealed class MinecraftGuiExtension : UpdateExtension<ComponentGui>
{
    /// <summary>
    /// Created on the first update that has keyboard, mouse and a player, then reused.
    /// </summary>
    private MinecraftInventorySession? _session;
    /// <summary>
    /// Limits logging to the first failure. Later failures only close the panel.
    /// </summary>
    private bool _warned;

    public MinecraftGuiExtension(ComponentGui host)
        : base(host)
    {
    }

    public override void AfterUpdate(float dt, InvocationResult result)
    {
        try
        {
            GameWidget? widget = GetGameWidget(Host.ShortInventoryWidget);
            if (widget is null)
            {
                return;
            }

            WidgetInput input = widget.Input;
            const WidgetInputDevice keyboardMouse = WidgetInputDevice.Keyboard | WidgetInputDevice.Mouse;
            if ((input.Devices & keyboardMouse) != keyboardMouse)
            {
                _session?.ClosePanel();
                return;
            }

            ComponentPlayer? player = widget.PlayerData?.ComponentPlayer;
            if (player is null)
            {
                return;
            }

            // Set every frame. Shift gives 1 only while no modal panel is open. Otherwise the
            // factor is 0.
            player.ComponentBody.TargetCrouchFactor = Host.ModalPanelWidget is null && input.IsKeyDown(Engine.Input.Key.Shift) ? 1f : 0f;
            _session ??= new MinecraftInventorySession(widget, player);
            Widget? panel = Host.ModalPanelWidget;
            // These panel types reach the session as null, the same as no open panel.
            if (panel is CreativeInventoryWidget or CreativeInventoryPanel or FurnitureInventoryPanel)
            {
                panel = null;
            }

            _session.SetPanel(panel, Host.ShortInventoryWidget);
        }
        catch (Exception ex)
        {
            if (!_warned)
            {
                Log.Warning("[MinecraftInventory] GUI extension failed: " + ex);
            }
            _warned = true;
            _session?.ClosePanel();
        }
    }

    public override void Detached()
    {
        _session?.ClosePanel();
    }

    /// <summary>
    /// Walks the parent chain from the given widget, itself included, and returns the first
    /// GameWidget found. It returns null for a null start or when no ancestor matches.
    /// </summary>
    private static GameWidget? GetGameWidget(Widget? widget)
    {
        for (Widget? current = widget; current is not null; current = current.ParentWidget)
        {
            if (current is GameWidget gameWidget)
            {
                return gameWidget;
            }
        }
        return null;
    }
}
