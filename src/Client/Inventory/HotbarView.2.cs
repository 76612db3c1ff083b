/*
 * Builds a strip of nine slot views bound to main inventory slots 0 to 8, centred and anchored to
 * the bottom of the screen. It subscribes to the inventory's change and selection events and
 * redraws every slot's stack and selected flag. A selection change also shows the held item's name
 * in its rarity colour, which _Process then fades out. _ExitTree removes the subscriptions made in
 * _Ready.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// The always-visible quick-select strip along the bottom: nine slots, the selected one
/// marked, and the held item's name above it just after the selection changes. Read-only
/// presentation; selecting a slot is the inventory's one input.
/// </summary>
public sealed partial class HotbarView : Control
{
    public required PlayerInventory Inventory { get; init; }

    private readonly List<SlotView> _slots = [];
    private Label _name = null!;
    private double _nameFade;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Theme = InventoryTheme.ThemeInventory;

        const int slotCount = 9;
        const int slotSide = 50;
        // 9 × 50 + 8 × 4 gives 482 pixels, so offsets of ±241 centre the strip on the anchor.
        const int stripW = slotCount * slotSide
                         + (slotCount - 1) * 4;
        // 16 + 50 gives 66, so the strip is 50 pixels tall and sits 16 pixels above the screen's
        // bottom edge.
        const int bottom = 16 + slotSide;
        AnchorLeft = AnchorRight = 0.5f;
        AnchorTop = AnchorBottom = 1f;
        OffsetLeft = -stripW / 2f;
        OffsetRight = stripW / 2f;
        OffsetTop = -bottom;
        OffsetBottom = -16;

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        row.Fill();
        AddChild(row);
        for (var i = 0; i < slotCount; i++)
        {
            var view = new SlotView { Slot = SlotRef.Main(i), Key = (i + 1).ToString(), Side = slotSide };
            view.Clicked += (slot, _) => Inventory.Selected = slot.Slot.Index;
            _slots.Add(view);
            row.AddChild(view);
        }

        _name = InventoryTheme.Text(string.Empty, InventoryTheme.Ink, "InventoryTitle");
        _name.HorizontalAlignment = HorizontalAlignment.Center;
        _name.MouseFilter = MouseFilterEnum.Ignore;
        _name.AddThemeConstantOverride("outline_size", 5);
        _name.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
        _name.AnchorRight = 1;
        // Negative offsets place the label above the strip's top edge.
        _name.OffsetTop = -24;
        _name.OffsetBottom = -4;
        AddChild(_name);

        Inventory.Changed += Refresh;
        Inventory.SelectionChanged += OnSelectionChanged;
        Refresh();
    }

    public override void _ExitTree()
    {
        Inventory.Changed -= Refresh;
        Inventory.SelectionChanged -= OnSelectionChanged;
    }

    public override void _Process(double delta)
    {
        // Once the timer reaches zero, nothing runs until the next selection change.
        if (_nameFade <= 0) return;
        _nameFade -= delta;
        // Alpha stays clamped at 1 while more than a second remains, so from 2.5 the name holds
        // for 1.5 s and then fades over the last second.
        _name.Modulate = new Color(1, 1, 1, Mathf.Clamp((float)_nameFade, 0, 1));
    }

    private void OnSelectionChanged()
    {
        Refresh();
        var held = Inventory.SelectedStack;
        // An empty slot clears the name and resets its colour to Ink.
        _name.Text = held?.Definition.DisplayName ?? string.Empty;
        _name.AddThemeColorOverride("font_color", held?.Definition.RarityColour ?? InventoryTheme.Ink);
        _nameFade = 2.5;
        _name.Modulate = Colors.White;
    }

    private void Refresh()
    {
        foreach (var view in _slots)
        {
            view.Refresh(Inventory.Hotbar(view.Slot.Index));
            view.SetSelected(view.Slot.Index == Inventory.Selected);
        }
    }
}
