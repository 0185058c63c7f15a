/*
 * Stands in for an existing inventory slot widget: it binds itself to a given inventory and slot
 * and copies the source widget's layout and display settings. While a shared session is active for
 * this slot, it hands each update to that session instead of doing the normal slot handling.
 */
namespace MinecraftPcControls;

using System;
using Engine;
using Game;

internal sealed class MinecraftSlotWidget : InventorySlotWidget
{
    private readonly MinecraftInventorySession _session;

    internal IInventory SlotInventory { get; }
    internal int SlotIndex { get; }

    internal MinecraftSlotWidget(
        MinecraftInventorySession session,
        InventorySlotWidget source,
        IInventory inventory,
        int slotIndex)
    {
        _session = session;
        SlotInventory = inventory;
        SlotIndex = slotIndex;

        // Every setting not copied below keeps the base widget's default value.
        AssignInventorySlot(inventory, slotIndex);
        Name = source.Name;
        Size = source.Size;
        Margin = source.Margin;
        HorizontalAlignment = source.HorizontalAlignment;
        VerticalAlignment = source.VerticalAlignment;
        IsVisible = source.IsVisible;
        IsEnabled = source.IsEnabled;
        IsHitTestVisible = source.IsHitTestVisible;
        HideBlockIcon = source.HideBlockIcon;
        HideEditOverlay = source.HideEditOverlay;
        HideInteractiveOverlay = source.HideInteractiveOverlay;
        HideFoodOverlay = source.HideFoodOverlay;
        HideHighlightRectangle = source.HideHighlightRectangle;
        HideHealthBar = source.HideHealthBar;
        ProcessingOnly = source.ProcessingOnly;
        CenterColor = source.CenterColor;
        BevelColor = source.BevelColor;
        CustomViewMatrix = source.CustomViewMatrix;
    }

    public override void Update()
    {
        // Normal slot handling runs only when the session is not active for this widget. Otherwise
        // base.Update is skipped and the session drives input.
        if (!_session.IsActiveFor(this))
        {
            base.Update();
            return;
        }

        try
        {
            _session.UpdateOncePerFrame();
        }
        catch (Exception ex)
        {
            Engine.Log.Warning("[MinecraftInventory] Mouse input failed: " + ex);
            _session.ClosePanel();
        }
    }
}
